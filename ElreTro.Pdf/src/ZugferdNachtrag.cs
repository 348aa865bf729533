/*
 * Appends a Factur-X invoice to an existing PDF as an incremental update that leaves the original
 * bytes in place. Haenge reads the trailer and catalog with PdfPig, reserves three object numbers
 * starting at the old Size for the XMP stream, the compressed XML and the filespec, and rewrites
 * the catalog under its old number so readers see the new Metadata, Names and AF entries. Type 3
 * fonts returned by PdfGlyphPruefung are rewritten, and any replacement glyphs get numbers after
 * those three. The new objects, a cross-reference section chained to the old one and a fresh
 * trailer follow the original bytes.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.CrossReference;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Pdf;

/// <summary>
/// Anhang der Factur-X-Bausteine als inkrementelle Aktualisierung: die
/// Bytes des Stammdokuments bleiben unverändert, angehängt werden
/// XMP-Metadatenstrom, komprimierter XML-Anhang, Filespec und eine
/// Katalog-Kopie unter der alten Root-Nummer. Type-3-Schriften mit
/// notdef-Verweis erhalten eine leere Ersatzglyphe.
/// </summary>
internal static class ZugferdNachtrag
{
    public static byte[] Haenge(byte[] pdf, byte[] xml, PdfPigZugferdWriter.Metadaten meta)
    {
        List<IndirectReference> leereGlyphen = [];
        Messzaehler.PdfGeoeffnet();
        using PdfDocument dokument = PdfDocument.Open(pdf);
        TrailerDictionary trailer = dokument.Structure.Trailer;
        DictionaryToken katalogAlt = dokument.Structure.Catalog.CatalogDictionary;
        if (katalogAlt.TryGet(NameToken.Names, out IndirectReferenceToken namesRef)
            && dokument.Structure.GetObject(namesRef.Data).Data is DictionaryToken namesDirekt)
        {
            // When Names is an indirect reference, its dictionary is copied into the catalog so
            // NeuerKatalog can edit it directly; the old Names object itself is left untouched.
            katalogAlt = katalogAlt.With(NameToken.Names, namesDirekt);
        }
        IndirectReference rootAlt = trailer.Root;
        IToken? infoAlt = trailer.Info;
        // Size is one past the highest object number in use, so numbers from Size on cannot
        // collide with existing objects.
        int size = trailer.Size;
        long prev = dokument.Structure.XrefOffset;
        IToken? idAlt = trailer.Identifier is { Count: > 0 } ? trailer.Identifier[0] : null;

        // Numbers size, size+1 and size+2 are taken below, so replacement glyphs start at size+3;
        // with Size 10 and two glyphs they get 13 and 14.
        int naechste = size + 3;
        // ToList runs the rewrite eagerly, so leereGlyphen is complete before the object list and
        // the trailer Size are built from it.
        List<(IndirectReference Nr, DictionaryToken Inhalt)> neue =
            new List<(IndirectReference Nr, DictionaryToken Inhalt)>(
                PdfGlyphPruefung.Type3MitNotdef(dokument)).Select(s =>
                (s.Nr, PdfGlyphPruefung.OhneNotdef(dokument, s.Inhalt, () =>
                {
                    // Each factory call claims the next free number and records it, so an empty
                    // glyph stream is written for it later.
                    IndirectReference add = new(naechste++, 0);
                    leereGlyphen.Add(add);
                    return add;
                }))).ToList();

        int xmpNr = size;
        int dateiNr = xmpNr + 1;
        // Despite its name this number holds the filespec, and katalogRef refers to it; the
        // catalog copy keeps the old root number.
        int neuerKatalog = xmpNr + 2;
        IndirectReferenceToken katalogRef = Verweis(neuerKatalog);

        // The catalog copy reuses the old root number and generation, so in this update it
        // supersedes the original catalog without changing the trailer's Root.
        List<(IndirectReference, IToken)> hinzu = new()
        {
            (new IndirectReference(xmpNr, 0), XmpStrom(meta)),
            (new IndirectReference(dateiNr, 0), DateiStrom(xml, meta)),
            (new IndirectReference(neuerKatalog, 0), Filespec(dateiNr)),
            (rootAlt, NeuerKatalog(katalogAlt, xmpNr, katalogRef))
        };
        foreach ((IndirectReference nr, DictionaryToken inhalt) in neue)
        {
            hinzu.Add((nr, inhalt));
        }
        foreach (IndirectReference leere in leereGlyphen)
        {
            hinzu.Add((leere, LeereGlyphe()));
        }

        using MemoryStream o = new();
        o.Write(pdf);
        // Makes each appended object begin on a fresh line when the original file ends without a
        // newline.
        if (pdf.Length != 0 && pdf[^1] != (byte)'\n')
        {
            o.WriteByte((byte)'\n');
        }
        // Keyed by object number so the cross-reference subsections come out in ascending order;
        // the positions are absolute file offsets because the stream starts with the whole
        // original file.
        SortedDictionary<long, (int Gen, long Offset)> offsets = new();
        foreach ((IndirectReference Nr, IToken Inhalt) in hinzu)
        {
            offsets[Nr.ObjectNumber] = (Nr.Generation, o.Position);
            using MemoryStream inhalt = new();
            TokenWriter.Instance.WriteToken(Inhalt, inhalt);
            TokenWriter.Instance.WriteObject(Nr.ObjectNumber, Nr.Generation, inhalt.ToArray(), o);
        }

        long xrefOffset = o.Position;
        // The free head entry for object 0 is always written first, in a subsection of its own.
        StringBuilder xref = new("xref\n0 1\n0000000000 65535 f \n");
        // Each run of consecutive numbers becomes one subsection; with keys 1, 4, 10, 11 and 12
        // the headers are "1 1", "4 1" and "10 3".
        foreach (List<long> lauf in Abschnitte(offsets.Keys))
        {
            xref.Append(CultureInfo.InvariantCulture,
                $"{lauf[0]} {lauf.Count}\n");
            foreach (long nr in lauf)
            {
                // Each entry is exactly 20 bytes: ten-digit offset, five-digit generation, the n
                // marker, then a space and a line feed.
                xref.Append(CultureInfo.InvariantCulture,
                    $"{offsets[nr].Offset:D10} {offsets[nr].Gen:D5} n \n");
            }
        }
        o.Write(Encoding.ASCII.GetBytes(xref.ToString()));
        // Size is size+3 plus the glyph count, one past the highest new number; for Size 10 with
        // two glyphs that is 15. The first ID keeps the original identifier when present and the
        // second is fresh, while Prev chains to the previous cross-reference so unchanged objects
        // still resolve.
        Dictionary<NameToken, IToken> trailerInhalt = new()
        {
            [NameToken.Size] = new NumericToken(
                neuerKatalog + 1 + leereGlyphen.Count),
            [NameToken.Root] = new IndirectReferenceToken(rootAlt),
            [NameToken.Id] = new ArrayToken(new[]
                { idAlt ?? NeueId(), NeueId() }),
            [NameToken.Prev] = new NumericToken(prev)
        };
        if (infoAlt != null)
        {
            trailerInhalt[NameToken.Info] = infoAlt;
        }
        o.Write("trailer\n"u8);
        TokenWriter.Instance.WriteToken(new DictionaryToken(
            trailerInhalt), o);
        // startxref gives the offset of the new cross-reference section, so readers start from
        // this revision.
        o.Write(Encoding.ASCII.GetBytes(
            $"\nstartxref\n{xrefOffset}\n%%EOF\n"));
        return o.ToArray();
    }

    private static IndirectReferenceToken Verweis(long nr) =>
        new(new IndirectReference(nr, 0));

    /// <summary>
    /// Sixteen random bytes rendered as 32 hex digits.
    /// </summary>
    private static HexToken NeueId() => new(Convert.ToHexString(
        RandomNumberGenerator.GetBytes(16)).AsSpan());

    /// <summary>
    /// Pure ASCII values are stored as single-byte strings; any character from 128 upward switches
    /// the whole string to UTF-16BE.
    /// </summary>
    private static StringToken Text(string wert) => wert.All(c => c < 128)
        ? new StringToken(wert, StringToken.Encoding.Iso88591)
        : new StringToken(wert, StringToken.Encoding.Utf16BE);

    /// <summary>
    /// Splits ascending numbers into runs of consecutive values; the input must already be sorted,
    /// as the SortedDictionary keys are. Empty input yields no runs.
    /// </summary>
    private static List<List<long>> Abschnitte(IEnumerable<long> nummern)
    {
        List<List<long>> laeufe = new();
        foreach (long nr in nummern)
        {
            if (laeufe.Count == 0 ||
                laeufe[^1][^1] != nr - 1)
            {
                laeufe.Add(new List<long>());
            }
            laeufe[^1].Add(nr);
        }
        return laeufe;
    }

    /// <summary>
    /// Leere, unsichtbare Type-3-Glyphe mit Breite 0 als Ersatz für eine
    /// fehlende notdef-Glyphe.
    /// </summary>
    private static StreamToken LeereGlyphe()
    {
        // d0 with width 0 declares a glyph that advances by nothing and draws nothing.
        byte[] inhalt = "0 0 d0\n"u8.ToArray();
        return new StreamToken(new DictionaryToken(
            new Dictionary<NameToken, IToken>
            {
                [NameToken.Length] = new NumericToken(inhalt.Length)
            }), inhalt);
    }

    /// <summary>XMP-Metadatenstrom des Katalogs.</summary>
    private static StreamToken XmpStrom(PdfPigZugferdWriter.Metadaten meta)
    {
        byte[] daten = Encoding.UTF8.GetBytes(ZugferdXmp.Erzeuge(meta));
        return new StreamToken(new DictionaryToken(
            new Dictionary<NameToken, IToken>
            {
                [NameToken.Type] = NameToken.Metadata,
                [NameToken.Subtype] = NameToken.Create("XML"),
                [NameToken.Length] = new NumericToken(daten.Length)
            }), daten);
    }

    /// <summary>
    /// Komprimierter XML-Anhang (FlateDecode) mit Größe, CreationDate und ModDate.
    /// </summary>
    private static StreamToken DateiStrom(byte[] xml,
        PdfPigZugferdWriter.Metadaten meta)
    {
        byte[] kompr;
        using (MemoryStream sink = new())
        {
            // ZLibStream writes the zlib header and checksum that FlateDecode expects; leaveOpen
            // keeps sink readable after disposing zl flushes the compressed tail.
            using (ZLibStream zl = new(sink, CompressionLevel.Optimal, leaveOpen: true))
            {
                zl.Write(xml);
            }
            kompr = sink.ToArray();
        }
        // Size records the uncompressed XML length, while the stream's Length below is the
        // compressed one.
        Dictionary<NameToken, IToken> parameter = new()
        {
            [NameToken.Size] = new NumericToken(xml.Length),
            [NameToken.CreationDate] = Text(meta.PdfDatum),
            [NameToken.ModDate] = Text(meta.PdfDatum)
        };
        return new StreamToken(new DictionaryToken(
            new Dictionary<NameToken, IToken>
            {
                [NameToken.Type] = NameToken.Create("EmbeddedFile"),
                [NameToken.Subtype] = NameToken.Create("text/xml"),
                [NameToken.Params] = new DictionaryToken(parameter),
                [NameToken.Filter] = NameToken.FlateDecode,
                [NameToken.Length] = new NumericToken(kompr.Length)
            }), kompr);
    }

    private static DictionaryToken Filespec(int dateiNr)
    {
        // F and UF inside EF both point at the same embedded stream.
        Dictionary<NameToken, IToken> ef = new()
        {
            [NameToken.F] = Verweis(dateiNr),
            [NameToken.Create("UF")] = Verweis(dateiNr)
        };
        return new DictionaryToken(new Dictionary<NameToken, IToken>
        {
            [NameToken.Type] = NameToken.Filespec,
            [NameToken.F] = Text("factur-x.xml"),
            [NameToken.Create("UF")] = Text("factur-x.xml"),
            [NameToken.Create("Desc")] = Text("Factur-X/ZUGFeRD-Rechnung"),
            [NameToken.Create("AFRelationship")] =
                NameToken.Create("Alternative"),
            [NameToken.Create("EF")] = new DictionaryToken(ef)
        });
    }

    /// <summary>
    /// Katalog-Kopie mit Metadata und AF; ein vorhandenes Names-Verzeichnis
    /// bleibt erhalten, sein EmbeddedFiles-Eintrag wird durch den neuen ersetzt.
    /// </summary>
    private static DictionaryToken NeuerKatalog(DictionaryToken alt,
        int xmpNr, IndirectReferenceToken spec)
    {
        // A name tree with a single pair mapping the file name to the filespec reference.
        Dictionary<NameToken, IToken> neuerNamesBaum = new()
        {
            [NameToken.Names] = new ArrayToken(new IToken[]
            {
                Text("factur-x.xml"), spec
            })
        };
        DictionaryToken namesBaum = new(neuerNamesBaum);
        DictionaryToken namesAlt;
        // TryGet only succeeds when Names is a direct dictionary, which Haenge ensures by inlining
        // a resolvable reference; its other entries are kept. Otherwise a fresh Names dictionary
        // holding only EmbeddedFiles is created.
        DictionaryToken neuerNames =
            alt.TryGet(NameToken.Names, out namesAlt)
                ? namesAlt.With(NameToken.EmbeddedFiles, namesBaum)
                : new DictionaryToken(new Dictionary<NameToken, IToken>
                {
                    [NameToken.EmbeddedFiles] = namesBaum
                });
        // Metadata points at the XMP stream and AF lists the filespec as the document's associated
        // file.
        return alt.With(NameToken.Metadata, Verweis(xmpNr))
            .With(NameToken.Names, neuerNames)
            .With(NameToken.Create("AF"), new ArrayToken(new IToken[] { spec }));
    }
}
