using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;

namespace ElreTro.Pdf;

/// <summary>
/// Montage von PDF-Seiten.
/// </summary>
/// <remarks>
/// Seiten werden als Formobjekte (<c>/Type /XObject /Subtype /Form</c>, ISO 32000-2 §8.10) rekonstruiert
/// und auf neue Seiten gezeichnet. Die Inhaltsströme einer Quellseite werden dekodiert und zu einem Strom
/// zusammengefasst, ihre (ggf. geerbten) Ressourcen samt aller erreichbaren Objekte in die Ausgabe kopiert.
/// </remarks>
internal sealed class PdfSeitenMontage : IDisposable
{
    private readonly MemoryStream _aus = new();
    private readonly List<long> _versatz = [0]; // Objektnummer → Byte-Versatz (−1 = offen)
    private readonly Dictionary<(PdfDocument, IndirectReference), long> _kopiert = []; // Quell-Objekt → Ziel-Nummer
    private readonly Queue<(PdfDocument Quelle, IndirectReference Objekt, long Nummer)> _offen = new();
    private readonly List<long> _seiten = []; // Seitenobjekte — die /Kids
    private readonly long _seitenbaum;

    public PdfSeitenMontage()
    {
        _aus.Write(System.Text.Encoding.Latin1.GetBytes("%PDF-1.7\n%âãÏÓ\n")); // Binärmarker (ISO 32000-2 §7.5.2)
        // Reserved first so pages can name their /Parent before the tree itself is written in
        // Abschliessen.
        _seitenbaum = Reserviere();
    }

    public void Dispose() => _aus.Dispose();

    /// <summary>
    /// Eine Form aus einer Seite (1-basiert) eines Quelldokuments.
    /// </summary>
    /// <param name="quelle">Das Dokument, aus dem die Seite kommt — <b>nicht</b> dieses Montagedokument;
    /// seine Objekte gelangen nur über <see cref="Kopiere"/> in die Ausgabe.</param>
    /// <param name="seitenNummer">1-basiert.</param>
    /// <param name="filter">Optionale Bearbeitung des dekodierten Inhaltsstroms.</param>
    public Form FormAusSeite(PdfDocument quelle, int seitenNummer, System.Func<byte[], byte[]>? filter = null)
    {
        var seite = quelle.GetPage(seitenNummer);
        var box = seite.MediaBox.Bounds;

        var inhalt = new MemoryStream();
        foreach (var strom in Inhaltsstroeme(quelle, seite.Dictionary))
        {
            inhalt.Write(Dekodiere(quelle, strom));
            // Content streams may split an operator at a stream boundary only at token edges; the
            // newline keeps the last token of one stream from merging with the first of the next.
            inhalt.WriteByte((byte)'\n'); // /Contents sind als ein Strom zu lesen
        }

        var daten = inhalt.ToArray();
        if (filter is not null)
            daten = filter(daten);

        // Ressourcen: sofern die Seite (auch geerbt) welche hat, kopieren; sonst eine leere
        // Form-Ressource schreiben (§8.10.3).
        var res = Geerbt(quelle, seite.Dictionary, NameToken.Resources);
        var dict = new Dictionary<NameToken, IToken>
        {
            [NameToken.Type] = NameToken.Xobject,
            [NameToken.Subtype] = NameToken.Form,
            [NameToken.Bbox] = Rechteck(box),
            [NameToken.Resources] = res is not null ? Kopiere(quelle, res) : new DictionaryToken(new Dictionary<NameToken, IToken>()),
        };

        var nummer = Reserviere();
        Schreibe(nummer, Komprimiert(dict, daten));
        return new Form(nummer, box);
    }

    /// <summary>
    /// Eine Form aus von Hand geschriebenem Inhaltsstrom, bereit, um mit <see cref="Seite"/> gezeichnet zu werden.
    /// </summary>
    public Form FormAusInhalt(PdfRectangle box, string inhalt)
    {
        var dict = new Dictionary<NameToken, IToken>
        {
            [NameToken.Type] = NameToken.Xobject,
            [NameToken.Subtype] = NameToken.Form,
            [NameToken.Bbox] = Rechteck(box),
            [NameToken.Resources] = new DictionaryToken(new Dictionary<NameToken, IToken>()),
        };

        var nummer = Reserviere();
        // The hand-written content must be ASCII; other characters become '?'.
        Schreibe(nummer, Komprimiert(dict, System.Text.Encoding.ASCII.GetBytes(inhalt)));
        return new Form(nummer, box);
    }

    /// <summary>
    /// Eine Ausgabeseite aus 0, einer oder mehreren Formen.
    /// </summary>
    /// <param name="breite">MediaBox-Breite in PDF-Punkten.</param>
    /// <param name="hoehe">MediaBox-Höhe in PDF-Punkten.</param>
    /// <param name="zeichnung">Jeder Eintrag: die Form, ihr Maßstab und die Position der <b>linken unteren</b>
    /// Ecke ihrer BBox auf der Seite.</param>
    public void Seite(double breite, double hoehe, int drehung, IReadOnlyList<(Form Form, double Maßstab, double X, double Y)> zeichnung)
    {
        var ressourcen = new Dictionary<NameToken, IToken>();
        var ins = new System.Text.StringBuilder();
        for (int i = 0; i < zeichnung.Count; i++)
        {
            var (form, maßstab, x, y) = zeichnung[i];
            // Names are unique per page only; each page has its own /XObject dictionary, so
            // "Brarito0" may name different forms on different pages.
            var name = "Brarito" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ressourcen[NameToken.Create(name)] = Verweis(form.Nummer);
            // Die linke untere Ecke der BBox soll auf (x, y) landen.
            double abgeleiteteX = x - form.Box.Left * maßstab;
            double abgeleiteteY = y - form.Box.Bottom * maßstab;
            ins.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"q {Zahl(maßstab)} 0 0 {Zahl(maßstab)} {Zahl(abgeleiteteX)} {Zahl(abgeleiteteY)} cm /{name} Do Q\n");
        }

        var inhalt = Reserviere();
        Schreibe(inhalt, Komprimiert(new Dictionary<NameToken, IToken>(), System.Text.Encoding.ASCII.GetBytes(ins.ToString())));

        var seite = new Dictionary<NameToken, IToken>
        {
            [NameToken.Type] = NameToken.Page,
            [NameToken.Parent] = Verweis(_seitenbaum),
            [NameToken.MediaBox] = Rechteck(new PdfRectangle(0, 0, breite, hoehe)),
            [NameToken.Resources] = new DictionaryToken(new Dictionary<NameToken, IToken> { [NameToken.Xobject] = new DictionaryToken(ressourcen) }),
            [NameToken.Contents] = Verweis(inhalt),
        };
        // Only a rotation that is not a multiple of 360 is written, since 0, 360 or −360 leave the
        // page unrotated.
        if (drehung % 360 != 0)
            seite[NameToken.Rotate] = new NumericToken(drehung);

        var nummer = Reserviere();
        // /Parent verweist auf den Seitenbaum; der wird erst im Abschluss geschrieben.
        Schreibe(nummer, new DictionaryToken(seite));
        _seiten.Add(nummer); // Abschluss reicht diese Seiten in die /Kids
    }

    public byte[] Abschliessen(string? titel)
    {
        // Must run before the page tree and catalog are reserved: objects reached while copying
        // get numbers in queue order, and copying one may enqueue more, so the loop runs until
        // nothing is pending.
        Abarbeiten(); // was die Zeichnungen an Fremdobjekten berührt haben

        // Seitenbaum (§7.7.3.2 verlangt ihn mit /Kids), Katalog, Informationswörterbuch.
        Schreibe(_seitenbaum, new DictionaryToken(new Dictionary<NameToken, IToken>
        {
            [NameToken.Type] = NameToken.Pages,
            [NameToken.Kids] = new ArrayToken(_seiten.Select(s => (IToken)Verweis(s)).ToList()),
            [NameToken.Count] = new NumericToken(_seiten.Count),
        }));
        var katalog = Reserviere();
        Schreibe(katalog, new DictionaryToken(new Dictionary<NameToken, IToken>
        {
            [NameToken.Type] = NameToken.Catalog,
            [NameToken.Pages] = Verweis(_seitenbaum),
        }));
        long? info = null;
        if (!string.IsNullOrEmpty(titel))
        {
            info = Reserviere();
            Schreibe(info.Value, new DictionaryToken(new Dictionary<NameToken, IToken>
            {
                // §7.9.2.2: UTF-16BE mit BOM für Nicht-ASCII, PDFDocEncoding sonst.
                [NameToken.Title] = titel.All(c => c < 128) ? new StringToken(titel) : new StringToken(titel, StringToken.Encoding.Utf16BE),
            }));
        }

        // Querverweistabelle und Trailer (§7.5.4, §7.5.5).
        var qback = _aus.Position;
        // Entry 0 is the head of the free list with generation 65535; _versatz[0] is the
        // placeholder that makes object numbers equal list indices.
        var xref = new System.Text.StringBuilder(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"xref\n0 {_versatz.Count}\n0000000000 65535 f \n"));
        for (int i = 1; i < _versatz.Count; i++)
            xref.Append(System.Globalization.CultureInfo.InvariantCulture, $"{_versatz[i]:D10} 00000 n \n");
        _aus.Write(System.Text.Encoding.ASCII.GetBytes(xref.ToString()));

        // Both /ID halves are the same 16 random bytes, as for a newly created file.
        var id = new UglyToad.PdfPig.Tokens.HexToken(System.Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).AsSpan());
        var trailer = new Dictionary<NameToken, IToken>
        {
            [NameToken.Size] = new NumericToken(_versatz.Count),
            [NameToken.Root] = Verweis(katalog),
            [NameToken.Id] = new ArrayToken([id, id]),
        };
        if (info.HasValue) trailer[NameToken.Info] = Verweis(info.Value);

        _aus.Write("trailer\n"u8.ToArray());
        UglyToad.PdfPig.Writer.TokenWriter.Instance.WriteToken(new DictionaryToken(trailer), _aus);
        // startxref gives the byte offset of the "xref" keyword, taken before the table was
        // written.
        _aus.Write(System.Text.Encoding.ASCII.GetBytes(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"\nstartxref\n{qback}\n%%EOF\n")));

        return _aus.ToArray();
    }

    // ---------------------------------------------------------------- Quellseiten rekonstruieren

    /// <summary>Ein Eintrag der Seite oder, wenn er dort fehlt, des nächsten Elternknotens, der ihn hat.</summary>
    internal static IToken? Geerbt(PdfDocument quelle, DictionaryToken seite, NameToken schluessel)
    {
        DictionaryToken? knoten = seite;
        // The depth limits of 64 and 32 stop cyclic /Parent chains or reference loops from running
        // forever; past them the result is null or the last unresolved token.
        for (int i = 0; knoten is not null && i < 64; i++)
        {
            if (knoten.Data.TryGetValue(schluessel.Data, out var wert)) return wert;
            knoten = knoten.Data.TryGetValue(NameToken.Parent.Data, out var eltern) ? Aufloesen(quelle, eltern) as DictionaryToken : null;
        }
        return null;
    }

    internal static IToken Aufloesen(PdfDocument quelle, IToken token)
    {
        for (int i = 0; i < 32 && token is IndirectReferenceToken r; i++)
            token = quelle.Structure.TokenScanner.Get(r.Data)?.Data ?? NullToken.Instance;
        return token;
    }

    /// <summary>Die Inhaltsströme einer Seite — /Contents als Strom oder Array.</summary>
    internal static IEnumerable<StreamToken> Inhaltsstroeme(PdfDocument quelle, DictionaryToken seite)
    {
        if (!seite.Data.TryGetValue(NameToken.Contents.Data, out var c)) yield break;

        // Aufloesen is called twice on the same token; the second call only runs when the first
        // did not yield a stream.
        if (Aufloesen(quelle, c) is StreamToken s) { yield return s; yield break; }
        if (Aufloesen(quelle, c) is ArrayToken arr)
            foreach (var ele in arr.Data)
                if (Aufloesen(quelle, ele) is StreamToken t) yield return t;
    }

    /// <summary>Einen Strom entsprechend seiner Filter dekodieren (Flate, LZW, od.ä.).</summary>
    internal static byte[] Dekodiere(PdfDocument quelle, StreamToken strom)
    {
        // Verweise im Strom-Dictionary auflösen, damit die Filter ihre Parameter finden.
        var dict = new Dictionary<NameToken, IToken>();
        foreach (var (k, v) in strom.StreamDictionary.Data)
            dict[NameToken.Create(k)] = Aufloesen(quelle, v);
        var stromDict = new DictionaryToken(dict);

        // Filters are applied in array order, and each gets its index so it can pick its matching
        // /DecodeParms entry.
        System.Memory<byte> daten = strom.Data.ToArray();
        var filter = UglyToad.PdfPig.Filters.DefaultFilterProvider.Instance.GetFilters(stromDict);
        for (int i = 0; i < filter.Count; i++)
            daten = filter[i].Decode(daten, stromDict, UglyToad.PdfPig.Filters.DefaultFilterProvider.Instance, i);
        return daten.ToArray();
    }

    // ---------------------------------------------------------------- Objekte

    /// <summary>Eine neue Objektnummer, deren Versatz erst beim Schreiben feststeht.</summary>
    private long Reserviere()
    {
        _versatz.Add(-1);
        return _versatz.Count - 1;
    }

    /// <summary>Ein Objekt unter der reservierten Nummer an die Ausgabe anhängen und seinen Versatz merken.</summary>
    private void Schreibe(long nummer, IToken inhalt)
    {
        // The offset must be taken before anything is written, because the xref entry has to point
        // at the "n 0 obj" header; every reserved number must be written before the xref is built,
        // or it keeps the offset −1.
        _versatz[(int)nummer] = _aus.Position;
        using var puffer = new MemoryStream();
        UglyToad.PdfPig.Writer.TokenWriter.Instance.WriteToken(inhalt, puffer);
        UglyToad.PdfPig.Writer.TokenWriter.Instance.WriteObject(nummer, 0, puffer.ToArray(), _aus);
    }

    /// <summary>
    /// Ein Token aus einem Quelldokument in die Ausgabe übernehmen. Verweise bekommen eine neue Nummer
    /// (je Quellobjekt nur einmal) und werden zum Abarbeiten vorgemerkt; Ströme, Dictionaries und Arrays
    /// werden rekursiv kopiert, Stromdaten roh.
    /// </summary>
    private IToken Kopiere(PdfDocument quelle, IToken token)
    {
        switch (token)
        {
            case IndirectReferenceToken verweis:
                if (!_kopiert.TryGetValue((quelle, verweis.Data), out var nummer))
                {
                    nummer = Reserviere();
                    _kopiert[(quelle, verweis.Data)] = nummer;
                    _offen.Enqueue((quelle, verweis.Data, nummer));
                }
                return Verweis(nummer);

            case StreamToken strom:
                var stromDict = new Dictionary<NameToken, IToken>();
                // /Length is dropped and recomputed because the source value may be an indirect
                // reference whose object would otherwise be copied as well.
                foreach (var (k, v) in strom.StreamDictionary.Data)
                    if (k != NameToken.Length.Data)
                        stromDict[NameToken.Create(k)] = Kopiere(quelle, v);
                stromDict[NameToken.Length] = new NumericToken(strom.Data.Length);
                // The raw, still-encoded bytes are copied with their /Filter and /DecodeParms, so
                // no decoding is needed here.
                return new StreamToken(new DictionaryToken(stromDict), strom.Data.ToArray());

            case DictionaryToken dictionary:
                var kopie = new Dictionary<NameToken, IToken>();
                foreach (var (k, v) in dictionary.Data)
                    kopie[NameToken.Create(k)] = Kopiere(quelle, v);
                return new DictionaryToken(kopie);

            case ArrayToken array:
                return new ArrayToken(array.Data.Select(t => Kopiere(quelle, t)).ToList());

            default:
                return token;
        }
    }

    // ---------------------------------------------------------------- Abarbeiter

    /// <summary>
    /// Schreibt die von <see cref="Kopiere"/> vorgemerkten Fremdobjekte.
    /// </summary>
    /// <remarks>
    /// Seiten- und Seitenbaumobjekte der Quelle werden als <c>null</c> geschrieben, damit kein fremder
    /// Seitenbaum in die Ausgabe gezogen wird.
    /// </remarks>
    private void Abarbeiten()
    {
        // Each source object is written once: _kopiert maps (document, reference) to one target
        // number, so cycles such as /Parent links end here instead of recursing forever.
        while (_offen.Count > 0)
        {
            var (quelle, alt, nummer) = _offen.Dequeue();
            var objekt = quelle.Structure.TokenScanner.Get(alt)?.Data ?? NullToken.Instance;

            // Source pages and page-tree nodes reached through references (e.g. an annotation's /P
            // or a /Parent) become null, so no foreign /Kids pull whole documents in.
            bool seite = objekt is DictionaryToken fd
                && fd.Data.TryGetValue(NameToken.Type.Data, out var typ)
                && typ is NameToken t && (t == NameToken.Page || t == NameToken.Pages);

            Schreibe(nummer, seite ? NullToken.Instance : Kopiere(quelle, objekt));
        }
    }

    // ---------------------------------------------------------------- Serialisierung

    /// <summary>
    /// Ein Flate-komprimierter Strom mit dem gegebenen Dictionary (ergänzt um /Filter und /Length).
    /// </summary>
    private static StreamToken Komprimiert(Dictionary<NameToken, IToken> dict, byte[] daten)
    {
        using var packet = new MemoryStream();
        // leaveOpen is true so the zlib stream can be disposed, flushing its final block, before
        // packet is read.
        using (var z = new System.IO.Compression.ZLibStream(packet, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(daten);
        var komprimiert = packet.ToArray();

        dict[NameToken.Filter] = NameToken.FlateDecode;
        // /Length is the compressed size, not the size of daten.
        dict[NameToken.Length] = new NumericToken(komprimiert.Length);
        return new StreamToken(new DictionaryToken(dict), komprimiert);
    }

    private static IndirectReferenceToken Verweis(long nummer) =>
        new(new IndirectReference(nummer, 0));

    private static ArrayToken Rechteck(PdfRectangle r) => new(
    [
        new NumericToken(r.Left), new NumericToken(r.Bottom), new NumericToken(r.Right), new NumericToken(r.Top)
    ]);

    private static string Zahl(double wert) =>
        System.Math.Round(wert, 5).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Eine in die Ausgabe geschriebene Form: ihre Objektnummer und ihre BBox.
    /// </summary>
    internal readonly record struct Form(long Nummer, PdfRectangle Box);
}
