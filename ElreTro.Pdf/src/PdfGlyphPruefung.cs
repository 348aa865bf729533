/*
 * Counts, for each page of a PDF, the character codes shown in text operators whose font yields no
 * glyph for them, and also finds and rewrites Type 3 fonts whose Differences name .notdef. Pruefe
 * walks the pages and starts one Lauf per page, and every Lauf shares two dictionaries: the
 * accumulated findings and a per-font cache of counting functions. Lauf follows the current font
 * through the content stream and descends into form XObjects. For each text operator it builds or
 * reuses a counting function, chosen by font subtype, that returns how many bytes or codes lack a
 * glyph. Type3MitNotdef and OhneNotdef form a separate path: the first enumerates the affected
 * Type 3 fonts by indirect reference, and the second produces a rewritten copy of one of them.
 */
using System.Text;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Parser;
using UglyToad.PdfPig.Fonts.TrueType.Tables.CMapSubTables;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.TextState;
using UglyToad.PdfPig.Graphics.Operations.TextShowing;
using UglyToad.PdfPig.Logging;
using UglyToad.PdfPig.Parser;
using UglyToad.PdfPig.Tokens;
namespace ElreTro.Pdf;

/// <summary>
/// Prüft, ob der Seitenstrom einer PDF Zeichen aus einer Schrift zeichnet, die weder ein Glyph noch eine Glyph-Beschreibung
/// hat oder deren Code kein Glyph findet. Eine solche Glyph-Verwendung ist ein <c>.notdef</c>-Ereignis und verletzt PDF/A
/// (Regel 6.2.11.8); Zählgrundlage ist der Seitenstrom, nicht nur die Schriftressourcen.
/// </summary>
public static class PdfGlyphPruefung
{
    /// <summary>
    /// Die PDF/A-Regel, die verletzt wird.
    /// </summary>
    public const string Regel = "PDFA-6.2.11.8-1";

    /// <summary>
    /// Der Glyph-Name im neu eingebundenen <c>CharProcs</c>-Eintrag, der <c>.notdef</c> in den Differenzen ersetzt.
    /// </summary>
    internal const string ErsatzName = "braritoLeer";

    /// <summary>
    /// Liest die Datei und prüft sie; ist sie nicht lesbar, gibt es keine Funde.
    /// </summary>
    public static IReadOnlyList<Fund> PruefeDatei(string pfad)
    {
        // Any exception except OutOfMemoryException, raised while opening or checking, yields an
        // empty list, so an unreadable file cannot be told apart from one without findings.
        try
        {
            Messzaehler.PdfGeoeffnet();
            using PdfDocument dokument = PdfDocument.Open(pfad);
            return Pruefe(dokument);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return [];
        }
    }

    /// <summary>
    /// Unlike PruefeDatei, exceptions from opening or checking reach the caller here.
    /// </summary>
    public static IReadOnlyList<Fund> Pruefe(byte[] pdf)
    {
        Messzaehler.PdfGeoeffnet();
        using PdfDocument dokument = PdfDocument.Open(pdf);
        return Pruefe(dokument);
    }

    public static IReadOnlyList<Fund> Pruefe(PdfDocument dokument)
    {
        // Findings are keyed by "Subtype/BaseFont" across all pages; Seite stays the first page
        // found and Anzahl adds up, so 3 misses on page 2 and 1 on page 5 for one TrueType font
        // give one entry with Seite 2 and Anzahl 4.
        Dictionary<string, (string Schrift, string Art, int Seite, int Anzahl)> funde = new(StringComparer.Ordinal);
        // Counting functions are cached by object identity of the font dictionary and shared
        // across pages, so a font object met repeatedly is analysed once; a second dictionary
        // instance with equal content gets its own entry.
        Dictionary<DictionaryToken, Func<byte[], int>> pruefer = new(ReferenceEqualityComparer.Instance);

        // Encrypted documents are rejected before any page is loaded.
        if (dokument.IsEncrypted)
        {
            return [];
        }

        for (int seite = 1; seite <= dokument.NumberOfPages; seite++)
        {
            Page page = dokument.GetPage(seite);
            IToken? ressourcenToken = PdfSeitenMontage.Geerbt(dokument, page.Dictionary, NameToken.Resources);
            // If the inherited Resources entry does not resolve to a dictionary, ressourcen stays
            // null, no font can be set on this page and nothing is counted there.
            DictionaryToken? ressourcen = ressourcenToken is null ? null : PdfSeitenMontage.Aufloesen(dokument, ressourcenToken) as DictionaryToken;
            new Lauf(dokument, seite, funde, pruefer).Gehe(page.Operations, ressourcen, 0);
        }

        // The result order follows the enumeration order of the findings dictionary.
        return funde.Values
            .Select(f => new Fund(f.Schrift, f.Art, f.Seite, f.Anzahl))
            .ToList();
    }

    public static string Text(IReadOnlyList<Fund> funde)
    {
        // An empty list gives 0 uses and an empty font list; Distinct removes only pairs with the
        // same font name and page.
        int verwendungen = funde.Sum(f => f.Anzahl);
        string schriften = string.Join(", ", funde.Select(f => $"{f.Schrift} (Seite {f.Seite})").Distinct());
        return $"Die PDF benutzt {verwendungen} Mal das Ersatzzeichen „.notdef“ (Zeichen fehlt in der Schrift): {schriften}. " +
               "Das verletzt PDF/A (Regel 6.2.11.8); strenge Prüfprogramme melden die PDF deshalb als nicht PDF/A-konform. " +
               "Die Rechnungsdaten (XML) sind davon nicht betroffen.";
    }

    /// <summary>
    /// Die Type-3-Schriften der Seiten, ihrer Formen und Type-3-Ressourcen, deren Differenzen <c>.notdef</c> nennen,
    /// je Objektkennung einmal.
    /// </summary>
    internal static IEnumerable<(IndirectReference Kennung, DictionaryToken Schrift)> Type3MitNotdef(PdfDocument dokument)
    {
        // gesehen ensures each font object is yielded once; besucht keeps cyclic or shared
        // resource dictionaries from being walked twice.
        HashSet<IndirectReference> gesehen = [];
        HashSet<IToken> besucht = new(ReferenceEqualityComparer.Instance);
        Stack<IToken> offen = new();
        for (int seite = 1; seite <= dokument.NumberOfPages; seite++)
        {
            IToken? ressourcenToken = PdfSeitenMontage.Geerbt(dokument, dokument.GetPage(seite).Dictionary, NameToken.Resources);
            if (ressourcenToken is not null)
            {
                offen.Push(ressourcenToken);
            }
        }

        while (offen.Count > 0)
        {
            IToken aufgeloest = PdfSeitenMontage.Aufloesen(dokument, offen.Pop());
            if (aufgeloest is not DictionaryToken ressourcen || !besucht.Add(ressourcen))
            {
                continue;
            }

            if (Eintrag(dokument, ressourcen, NameToken.Font) is DictionaryToken schriften)
            {
                foreach (IToken schriftToken in schriften.Data.Values)
                {
                    // Fonts stored directly rather than by indirect reference are skipped, since
                    // every result needs a Kennung.
                    if (schriftToken is not IndirectReferenceToken referenz || !gesehen.Add(referenz.Data))
                    {
                        continue;
                    }

                    if (PdfSeitenMontage.Aufloesen(dokument, schriftToken) is DictionaryToken schrift
                        && Name(dokument, schrift, NameToken.Subtype) == "Type3"
                        && Unterschiede(dokument, schrift).ContainsValue(".notdef"))
                    {
                        yield return (referenz.Data, schrift);
                    }
                }
            }

            if (Eintrag(dokument, ressourcen, NameToken.Xobject) is DictionaryToken xobjekte)
            {
                foreach (IToken xobjektToken in xobjekte.Data.Values)
                {
                    // Only XObjects whose stream dictionary has a Resources entry are followed,
                    // and that entry is pushed unresolved.
                    if (PdfSeitenMontage.Aufloesen(dokument, xobjektToken) is StreamToken strom
                        && strom.StreamDictionary.Data.TryGetValue(NameToken.Resources.Data, out IToken? formressourcen))
                    {
                        offen.Push(formressourcen);
                    }
                }
            }

            // Eine Type-3-Schrift kann eigene Ressourcen für ihre Zeichenprozeduren tragen; auch dort wird gesucht.
            if (Name(dokument, ressourcen, NameToken.Subtype) == "Type3"
                && ressourcen.Data.TryGetValue(NameToken.Resources.Data, out IToken? descriptorRessourcen))
            {
                offen.Push(descriptorRessourcen);
            }
        }
    }

    /// <summary>
    /// Ersetzt <c>.notdef</c> im <c>/Differences</c>-Array einer Type-3-Schrift durch <see cref="ErsatzName"/> und trägt
    /// dafür in den Zeichenprozeduren die bisherige <c>.notdef</c>-Prozedur oder eine leere neue ein.
    /// </summary>
    internal static DictionaryToken OhneNotdef(PdfDocument dokument, DictionaryToken schrift, Func<IndirectReference> leereGlyphe)
    {
        // Precondition: the font has an Encoding dictionary with a Differences array; otherwise
        // this throws. The fonts from Type3MitNotdef meet this because their Differences contain
        // .notdef.
        DictionaryToken encoding = PdfSeitenMontage.Aufloesen(dokument, schrift.Data[NameToken.Encoding.Data]) as DictionaryToken
            ?? throw new InvalidOperationException("Type3-Schrift ohne Kodierung.");
        // Elements are resolved only for the comparison, and every other token is kept as it was,
        // so numbers keep their positions and codes stay the same: [32 /a /.notdef] becomes [32 /a
        // ErsatzName].
        List<IToken> differenzen = ((ArrayToken)PdfSeitenMontage.Aufloesen(dokument, encoding.Data[NameToken.Differences.Data])).Data
            .Select(t => PdfSeitenMontage.Aufloesen(dokument, t) is NameToken n && n.Data == ".notdef" ? NameToken.Create(ErsatzName) : t)
            .ToList();

        DictionaryToken? prozeduren = schrift.Data.TryGetValue("CharProcs", out IToken? token)
            ? PdfSeitenMontage.Aufloesen(dokument, token) as DictionaryToken
            : null;
        // All existing CharProcs entries are copied, .notdef included; without CharProcs the new
        // dictionary starts empty.
        Dictionary<NameToken, IToken> neueProzeduren = (prozeduren?.Data ?? new Dictionary<string, IToken>())
            .ToDictionary(e => NameToken.Create(e.Key), e => e.Value);
        // The existing .notdef procedure is reused when present; leereGlyphe is called only when
        // it is missing.
        neueProzeduren[NameToken.Create(ErsatzName)] = prozeduren is not null && prozeduren.Data.TryGetValue(".notdef", out IToken? notdef)
            ? notdef!
            : new IndirectReferenceToken(leereGlyphe());

        return schrift
            .With(NameToken.Encoding, encoding.With(NameToken.Differences, new ArrayToken(differenzen)))
            .With(NameToken.Create("CharProcs"), new DictionaryToken(neueProzeduren));
    }

    private static Func<byte[], int> Pruefer(PdfDocument dokument, DictionaryToken schrift)
    {
        try
        {
            // Subtypes other than Type3, Type0 and TrueType count nothing. A failure while the
            // function is being built also gives a function that always returns 0.
            return Name(dokument, schrift, NameToken.Subtype) switch
            {
                "Type3" => Type3(dokument, schrift),
                "Type0" => Type0(dokument, schrift),
                "TrueType" => TrueType(dokument, schrift),
                _ => _ => 0,
            };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return _ => 0;
        }
    }

    private static Func<byte[], int> Type3(PdfDocument dokument, DictionaryToken schrift)
    {
        Dictionary<int, string> namen = Unterschiede(dokument, schrift);
        DictionaryToken? prozeduren = schrift.Data.TryGetValue("CharProcs", out IToken? token)
            ? PdfSeitenMontage.Aufloesen(dokument, token) as DictionaryToken
            : null;
        // A byte is one code and counts as missing if it has no name in Differences or is named
        // .notdef. It also counts if CharProcs exists but lacks the name; without CharProcs the
        // last test compares null with false and never fires. Example: Differences [65 /A] with
        // CharProcs {A}, bytes 65 66 give 1.
        return text => text.Count(code => !namen.TryGetValue(code, out string? name) || name == ".notdef" || prozeduren?.Data.ContainsKey(name) == false);
    }

    private static Func<byte[], int> Type0(PdfDocument dokument, DictionaryToken schrift)
    {
        string? kodierung = Name(dokument, schrift, NameToken.Encoding);
        // Only Identity-H and Identity-V with at least one descendant font are checked; every
        // other Type 0 setup counts nothing.
        bool identity = kodierung is "Identity-H" or "Identity-V";
        DictionaryToken? abkoemmling = identity && Eintrag(dokument, schrift, NameToken.DescendantFonts) is ArrayToken schriften && schriften.Data is { Count: > 0 }
            ? PdfSeitenMontage.Aufloesen(dokument, schriften.Data[0]) as DictionaryToken
            : null;
        if (!identity || abkoemmling is null)
        {
            return _ => 0;
        }

        // When CIDToGIDMap is not a stream, daten stays null and the CID itself is taken as the
        // glyph index.
        StreamToken? karte = Eintrag(dokument, abkoemmling, NameToken.CidToGidMap) as StreamToken;
        byte[]? daten = karte is null ? null : PdfSeitenMontage.Dekodiere(dokument, karte);
        return text =>
        {
            int anzahl = 0;
            // Codes are two bytes, big-endian; a trailing odd byte is ignored.
            for (int i = 0; i + 1 < text.Length; i += 2)
            {
                int cid = (text[i] << 8) | text[i + 1];
                // The map holds two bytes per CID: CID 65 reads bytes 130 and 131. A CID beyond
                // the map, or a mapped glyph 0, counts as missing, and so does CID 0 without a
                // map.
                int glyphe = daten is null ? cid : 2 * cid + 1 < daten.Length ? (daten[2 * cid] << 8) | daten[2 * cid + 1] : 0;
                if (glyphe == 0)
                {
                    anzahl++;
                }
            }
            return anzahl;
        };
    }

    private static Func<byte[], int> TrueType(PdfDocument dokument, DictionaryToken schrift)
    {
        // Die Schriftdatei wird je Schriftressource nur einmal gelesen: `Pruefer` wird je Schrift gepuffert.
        DictionaryToken? descriptor = Eintrag(dokument, schrift, NameToken.FontDescriptor) as DictionaryToken;
        // Only an embedded FontFile2 program is examined; parse errors propagate to Pruefer, which
        // then counts nothing.
        if (descriptor is null || Eintrag(dokument, descriptor, NameToken.FontFile2) is not StreamToken programm)
        {
            return _ => 0;
        }

        TrueTypeFont font = TrueTypeFontParser.Parse(new TrueTypeDataBytes(PdfSeitenMontage.Dekodiere(dokument, programm)));
        IReadOnlyList<ICMapSubTable> kartentabellen = font.TableRegister.CMapTable?.SubTables ?? Array.Empty<ICMapSubTable>();
        ICMapSubTable? unicode = Tabelle(kartentabellen, TrueTypeCMapPlatform.Windows, 1);
        ICMapSubTable? symbol = Tabelle(kartentabellen, TrueTypeCMapPlatform.Windows, 0);
        ICMapSubTable? mac = Tabelle(kartentabellen, TrueTypeCMapPlatform.Macintosh, 0);
        // Flag bit value 4 is the Symbolic flag of the PDF font descriptor; when it is set,
        // GlypheIn skips the Unicode table.
        bool symbolisch = Eintrag(dokument, descriptor, NameToken.Flags) is NumericToken fl && (fl.Int & 4) != 0;
        Dictionary<int, string> namen = Unterschiede(dokument, schrift);
        // WinAnsi counts when given as the Encoding name or as the BaseEncoding of an encoding
        // dictionary.
        bool winAnsi = Name(dokument, schrift, NameToken.Encoding) == "WinAnsiEncoding"
            || Eintrag(dokument, schrift, NameToken.Encoding) is DictionaryToken kodierung && Name(dokument, kodierung, NameToken.BaseEncoding) == "WinAnsiEncoding";
        // Code page 1252 comes from CodePagesEncodingProvider, with Latin-1 as fallback if it
        // returns null.
        Encoding cp1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252) ?? Encoding.Latin1;
        // Die gefundene Glyphe je Zeichencode, solange der Prüfer dieser Schrift lebt.
        int?[] gepuffert = new int?[256];
        bool Fehlt(byte code)
        {
            // Each of the 256 byte codes is looked up once and then served from the array, which
            // lives in the cached closure across pages.
            int glyphe = gepuffert[code] ??= GlypheIn(unicode, symbol, mac, symbolisch, code, namen, winAnsi, cp1252);
            return glyphe == 0;
        }
        return text => text.Count(Fehlt);
    }

    /// <summary>
    /// Die Glyphe einer Schriftdatei für einen Zeichencode: bei nicht symbolischer Schrift über die Unicode-Tabelle
    /// (Microsoft/Unicode) mit dem Zeichen aus Differenzen, WinAnsi oder Latin-1; dann über die Symbol-Tabelle mit
    /// <c>c</c>, <c>c | 0xF000</c>, <c>c | 0xF100</c> und <c>c | 0xF200</c>; zuletzt über die Apple-Tabelle.
    /// </summary>
    private static int GlypheIn(ICMapSubTable? unicode, ICMapSubTable? symbol, ICMapSubTable? mac, bool symbolisch, byte code, Dictionary<int, string> namen, bool winAnsi, Encoding cp1252)
    {
        // Only the first UTF-16 unit of the derived text is looked up, and only a glyph index
        // above 0 is accepted before falling back.
        if (!symbolisch && unicode is not null)
        {
            string? zeichen = namen.TryGetValue(code, out string? name) ? GlyphList.AdobeGlyphList.NameToUnicode(name)
                : winAnsi ? cp1252.GetString(new[] { code })
                : Encoding.Latin1.GetString(new[] { code });
            if (!string.IsNullOrEmpty(zeichen))
            {
                int glyphe = unicode.CharacterCodeToGlyphIndex(zeichen[0]);
                if (glyphe > 0)
                {
                    return glyphe;
                }
            }
        }

        if (symbol is not null)
        {
            // For code 0x41 the symbol table is asked for 0x41, 0xF041, 0xF141 and 0xF241 in that
            // order.
            foreach (int prefix in new[] { 0, 0xF000, 0xF100, 0xF200 })
            {
                int glyphe = symbol.CharacterCodeToGlyphIndex(prefix + code);
                if (glyphe > 0)
                {
                    return glyphe;
                }
            }
        }

        // Last resort is the raw code in the Macintosh table; 0 means missing.
        return mac?.CharacterCodeToGlyphIndex(code) ?? 0;
    }

    private static ICMapSubTable? Tabelle(IReadOnlyList<ICMapSubTable> tabellen, TrueTypeCMapPlatform plattform, int kodierung)
        => tabellen.FirstOrDefault(t => t.PlatformId == plattform && t.EncodingId == kodierung);

    /// <summary>
    /// Die Zuordnung von Zeichencodes zu Glyph-Namen über das <c>/Differences</c>-Array der Kodierung einer Schrift.
    /// </summary>
    private static Dictionary<int, string> Unterschiede(PdfDocument dokument, DictionaryToken schrift)
    {
        Dictionary<int, string> namen = [];
        // An Encoding given as a plain name has no Differences, so the map stays empty.
        if (Eintrag(dokument, schrift, NameToken.Encoding) is DictionaryToken kodierung
            && Eintrag(dokument, kodierung, NameToken.Differences) is ArrayToken differenzen)
        {
            int code = 0;
            // A number sets the next code and each name takes the current code, then increments
            // it: [32 /space /a 65 /A] maps 32, 33 and 65. A repeated code keeps the later name,
            // and other token kinds are ignored.
            foreach (IToken token in differenzen.Data)
            {
                switch (PdfSeitenMontage.Aufloesen(dokument, token))
                {
                    case NumericToken n:
                        code = n.Int;
                        break;
                    case NameToken name:
                        namen[code++] = name.Data;
                        break;
                }
            }
        }

        return namen;
    }

    private static IToken? Eintrag(PdfDocument dokument, DictionaryToken? dict, NameToken schluessel)
        => dict is not null && dict.Data.TryGetValue(schluessel.Data, out IToken? wert)
            ? PdfSeitenMontage.Aufloesen(dokument, wert)
            : null;

    /// <summary>
    /// Der Wert eines Namens in einem Wörterbuch, sonst <c>null</c>.
    /// </summary>
    private static string? Name(PdfDocument dokument, DictionaryToken? dict, NameToken schluessel)
        => Eintrag(dokument, dict, schluessel) is NameToken name ? name.Data : null;

    /// <summary>
    /// Schrift is the BaseFont or a fallback label, Art the font subtype, Seite the first page
    /// found, Anzahl the total over all pages.
    /// </summary>
    public sealed record Fund(string Schrift, string Art, int Seite, int Anzahl);

    /// <summary>
    /// Der Seitenlauf: verfolgt die gesetzte Schrift, zählt fehlende Glyphen der Textvorgänge und steigt in Formen ab.
    /// </summary>
    private sealed class Lauf
    {
        private PdfDocument dokument;
        private int seite;
        /// <summary>
        /// Shared with every other Lauf of the same Pruefe call, so each page adds to the same
        /// findings and cache.
        /// </summary>
        private Dictionary<string, (string Schrift, string Art, int Seite, int Anzahl)> funde;
        private Dictionary<DictionaryToken, Func<byte[], int>> pruefer;
        /// <summary>
        /// The page runs at depth 0 and forms are entered while the depth is below 16, which bounds
        /// recursion for forms that invoke themselves.
        /// </summary>
        private const int MaxTiefe = 16;

        public Lauf(PdfDocument dokument, int seite, Dictionary<string, (string Schrift, string Art, int Seite, int Anzahl)> funde, Dictionary<DictionaryToken, Func<byte[], int>> pruefer)
        {
            this.dokument = dokument;
            this.seite = seite;
            this.funde = funde;
            this.pruefer = pruefer;
        }

        public void Gehe(IReadOnlyList<IGraphicsStateOperation> befehle, DictionaryToken? ressourcen, int tiefe)
        {
            // The current font is local to each call: a form starts without a font, ignores text
            // before its own Tf and passes no font back to its caller.
            DictionaryToken? schrift = null;
            foreach (IGraphicsStateOperation befehl in befehle)
            {
                switch (befehl)
                {
                    case SetFontAndSize g:
                        // The font name is looked up in the Font subdictionary of the current
                        // resources; an unknown name leaves schrift null until the next Tf.
                        schrift = Eintrag(dokument, Eintrag(dokument, ressourcen, NameToken.Font) as DictionaryToken, g.Font) as DictionaryToken;
                        break;
                    case ShowText t:
                        Zaehle(schrift, t.Bytes, t.Text);
                        break;
                    case MoveToNextLineShowText t:
                        Zaehle(schrift, t.Bytes, t.Text);
                        break;
                    case MoveToNextLineShowTextWithSpacing t:
                        Zaehle(schrift, t.Bytes, t.Text);
                        break;
                    case ShowTextsWithPositioning t:
                        // Only string elements of a TJ array are counted; numeric spacing values
                        // are skipped.
                        foreach (IToken element in t.Array)
                        {
                            if (element is StringToken s)
                            {
                                Zaehle(schrift, s.GetBytes());
                            }
                            else if (element is HexToken h)
                            {
                                Zaehle(schrift, h.Bytes.ToArray());
                            }
                        }
                        break;
                    // A Do at the depth limit is ignored without error.
                    case InvokeNamedXObject xo when tiefe < MaxTiefe:
                        Form(xo.Name, ressourcen, tiefe);
                        break;
                }
            }
        }

        private void Form(NameToken name, DictionaryToken? ressourcen, int tiefe)
        {
            DictionaryToken? xobjekte = Eintrag(dokument, ressourcen, NameToken.Xobject) as DictionaryToken;
            if (xobjekte is null || !xobjekte.Data.TryGetValue(name.Data, out IToken? token))
            {
                return;
            }

            // Only Form XObjects are parsed; images and other subtypes are skipped.
            if (PdfSeitenMontage.Aufloesen(dokument, token) is not StreamToken strom || Name(dokument, strom.StreamDictionary, NameToken.Subtype) != "Form")
            {
                return;
            }

            DictionaryToken? eigene = strom.StreamDictionary.Data.TryGetValue(NameToken.Resources.Data, out IToken? res)
                ? PdfSeitenMontage.Aufloesen(dokument, res) as DictionaryToken
                : null;
            byte[] daten = PdfSeitenMontage.Dekodiere(dokument, strom);
            // Parse messages for the form go to StillesLog and are discarded.
            PageContentParser parser = new(ReflectionGraphicsStateOperationFactory.Instance, StackDepthGuard.Infinite, true);
            IReadOnlyList<IGraphicsStateOperation> formbefehle = parser.Parse(seite, new MemoryInputBytes(daten), StillesLog.Instanz);
            // Eine Form ohne eigene Ressourcen erbt jene der umfassenden Seite/Form (ISO 32000 8.10.3: „shall inherit the
            // resource dictionary of the graphics object in effect for the graphics object invoking the form“).
            Gehe(formbefehle, eigene ?? ressourcen, tiefe + 1);
        }

        private void Zaehle(DictionaryToken? schrift, ReadOnlyMemory<byte> bytes, string? text)
            => Zaehle(schrift, bytes.Length > 0 ? bytes.ToArray() : Encoding.Latin1.GetBytes(text ?? string.Empty));

        private void Zaehle(DictionaryToken? schrift, byte[] text)
        {
            // Text before any resolvable Tf, and empty strings, are not counted.
            if (schrift is null || text.Length == 0)
            {
                return;
            }

            if (!pruefer.TryGetValue(schrift, out Func<byte[], int>? schriftPruefer))
            {
                // The counting function is built on first use of this font object and kept in the
                // shared cache.
                pruefer[schrift] = schriftPruefer = PdfGlyphPruefung.Pruefer(dokument, schrift);
            }

            int anzahl = schriftPruefer(text);
            if (anzahl == 0)
            {
                return;
            }

            string schriftName = Name(dokument, schrift, NameToken.BaseFont) ?? "ohne Namen (Type3)";
            string art = Name(dokument, schrift, NameToken.Subtype) ?? "?";
            // Merging changes only Anzahl, so the page of the first finding for this key is kept.
            funde[art + "/" + schriftName] = funde.TryGetValue(art + "/" + schriftName, out var bisher)
                ? bisher with { Anzahl = bisher.Anzahl + anzahl }
                : (schriftName, art, seite, anzahl);
        }
    }

    /// <summary>
    /// A logger that discards every message, passed to the form content parser.
    /// </summary>
    internal sealed class StillesLog : ILog
    {
        public static readonly StillesLog Instanz = new();
        public void Debug(string message) { }
        public void Debug(string message, Exception ex) { }
        public void Warn(string message) { }
        public void Error(string message) { }
        public void Error(string message, Exception ex) { }
    }
}
