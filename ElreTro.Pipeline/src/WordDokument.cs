using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ElreTro.Pipeline;

/// <summary>
/// Ein kleines Word-Dokument (.docx, WordprocessingML) aus Titel, Überschriften, Absätzen,
/// Aufzählungen, nummerierten Schritten, Hinweiskästen und Tabellen. Stellen in doppelten eckigen
/// Klammern (<c>[[…]]</c>) sind auszufüllende Lücken und werden gelb hinterlegt.
/// </summary>
public sealed class WordDokument
{
    /// <summary>
    /// Every element and attribute is built in this namespace. Bytes declares it as the "w" prefix
    /// on the root, matching the prefixed XML of the styles part.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// The lazy match keeps "[[a]] und [[b]]" as two gaps rather than one. Singleline lets a gap
    /// span a line break.
    /// </summary>
    private static readonly Regex Luecke = new(@"\[\[.*?\]\]", RegexOptions.CultureInvariant | RegexOptions.Singleline);

    private readonly List<XElement> _inhalt = [];

    /// <summary>Der Titel des Dokuments.</summary>
    public WordDokument Titel(string text) => Absatz("Title", text);

    /// <summary>Die Zeile unter dem Titel.</summary>
    public WordDokument Untertitel(string text) => Absatz("Subtitle", text);

    /// <summary>Ein gewöhnlicher Absatz.</summary>
    public WordDokument Text(string text) => Absatz(null, text);

    /// <summary>Ein hervorgehobener Hinweis im Kasten.</summary>
    public WordDokument Hinweis(string text) => Absatz("Hinweis", text);

    /// <summary>Eine Überschrift der Ebene 1 bis 3.</summary>
    public WordDokument Ueberschrift(int ebene, string text) => Absatz("Heading" + Math.Clamp(ebene, 1, 3).ToString(CultureInfo.InvariantCulture), text);

    /// <summary>Ein Aufzählungspunkt.</summary>
    public WordDokument Punkt(string text) => Absatz("Aufzaehlung", text, "•\t");

    /// <summary>Ein nummerierter Arbeitsschritt.</summary>
    public WordDokument Schritt(int nummer, string text) => Absatz("Aufzaehlung", text, nummer.ToString(CultureInfo.InvariantCulture) + ".\t");

    /// <summary>Eine Tabelle mit Kopfzeile; die Spaltenbreiten in Prozent der Satzspiegelbreite.</summary>
    public WordDokument Tabelle(string[] kopf, IEnumerable<string[]> zeilen, int[] breitenProzent)
    {
        // The text area of an A4 page with 2 cm margins is about 9638 twentieths of a point.
        const int satzspiegel = 9638;
        // Each width is text width × percent / 100, multiplied first so integer division loses
        // less. Columns without a percentage get an equal share: with [50, 30] and three columns
        // the widths are 4819, 2891 and 3180 (100 / 3 = 33 %). An empty header gives no columns,
        // and the division is never reached.
        var breiten = kopf.Select((_, i) => satzspiegel * (i < breitenProzent.Length ? breitenProzent[i] : 100 / kopf.Length) / 100).ToArray();
        // Cells beyond the header count reuse the last column width. The header row is marked as a
        // repeating table header and shaded, and its text is bold.
        XElement Zeile(string[] zellen, bool istKopf) => new(W + "tr",
            istKopf ? new XElement(W + "trPr", new XElement(W + "tblHeader")) : null,
            zellen.Select((z, i) => new XElement(W + "tc",
                new XElement(W + "tcPr",
                    new XElement(W + "tcW", new XAttribute(W + "w", breiten[Math.Min(i, breiten.Length - 1)]), new XAttribute(W + "type", "dxa")),
                    istKopf ? new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "color", "auto"), new XAttribute(W + "fill", "D9E2F3")) : null),
                AbsatzElement(null, z, null, istKopf))));
        _inhalt.Add(new XElement(W + "tbl",
            new XElement(W + "tblPr",
                new XElement(W + "tblStyle", new XAttribute(W + "val", "Tabelle")),
                new XElement(W + "tblW", new XAttribute(W + "w", satzspiegel), new XAttribute(W + "type", "dxa"))),
            new XElement(W + "tblGrid", breiten.Select(b => new XElement(W + "gridCol", new XAttribute(W + "w", b)))),
            Zeile(kopf, true),
            zeilen.Select(z => Zeile(z, false))));
        // Word needs a paragraph between two tables, and after a table before the next heading it reads better.
        _inhalt.Add(new XElement(W + "p"));
        return this;
    }

    /// <summary>Das fertige Dokument als .docx; <paramref name="titel"/> steht in den Dokumenteigenschaften.</summary>
    public byte[] Bytes(string titel)
    {
        // sectPr comes after all content as the last child of body. Sizes are in twentieths of a
        // point: 11906 × 16838 is A4, and 11906 − 2 × 1134 gives the 9638 used for tables.
        var koerper = new XElement(W + "body", _inhalt,
            new XElement(W + "sectPr",
                new XElement(W + "pgSz", new XAttribute(W + "w", 11906), new XAttribute(W + "h", 16838)),
                new XElement(W + "pgMar", new XAttribute(W + "top", 1134), new XAttribute(W + "right", 1134), new XAttribute(W + "bottom", 1134),
                    new XAttribute(W + "left", 1134), new XAttribute(W + "header", 709), new XAttribute(W + "footer", 709), new XAttribute(W + "gutter", 0))));
        // ToString leaves out the declaration, which is why it is prepended when the part is
        // written.
        var dokument = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), koerper));

        using var puffer = new MemoryStream();
        // The archive leaves the stream open. It must be disposed before ToArray, because only
        // then is the zip directory written to the buffer.
        using (var zip = new ZipArchive(puffer, ZipArchiveMode.Create, true))
        {
            // The part names must match the targets in the relationship parts and the overrides in
            // Inhaltsarten.
            Schreibe(zip, "[Content_Types].xml", Inhaltsarten);
            Schreibe(zip, "_rels/.rels", Beziehungen);
            Schreibe(zip, "word/_rels/document.xml.rels", DokumentBeziehungen);
            Schreibe(zip, "word/document.xml", dokument.Declaration + dokument.ToString(SaveOptions.DisableFormatting));
            Schreibe(zip, "word/styles.xml", Formatvorlagen);
            Schreibe(zip, "docProps/core.xml", Eigenschaften(titel));
        }
        return puffer.ToArray();
    }

    private WordDokument Absatz(string? vorlage, string text, string? marke = null)
    {
        _inhalt.Add(AbsatzElement(vorlage, text, marke, false));
        return this;
    }

    /// <summary>
    /// Only table header cells pass fett as true. The mark run gets the same bold setting.
    /// </summary>
    private static XElement AbsatzElement(string? vorlage, string text, string? marke, bool fett)
    {
        var absatz = new XElement(W + "p");
        // pPr has to come before the runs of the paragraph.
        if (vorlage is not null)
            absatz.Add(new XElement(W + "pPr", new XElement(W + "pStyle", new XAttribute(W + "val", vorlage))));
        if (marke is not null)
            absatz.Add(Lauf(marke, false, fett));
        var stelle = 0;
        // Gaps in [[double brackets]] get their own run with yellow highlighting, brackets included.
        foreach (Match treffer in Luecke.Matches(text))
        {
            // Text between gaps becomes a plain run. An empty text gives a paragraph with no runs.
            if (treffer.Index > stelle)
                absatz.Add(Lauf(text[stelle..treffer.Index], false, fett));
            absatz.Add(Lauf(treffer.Value, true, fett));
            // Example: "Ort: [[Stadt]]." gives the runs "Ort: ", a highlighted "[[Stadt]]" and
            // ".".
            stelle = treffer.Index + treffer.Length;
        }
        if (stelle < text.Length)
            absatz.Add(Lauf(text[stelle..], false, fett));
        return absatz;
    }

    private static XElement Lauf(string text, bool gelb, bool fett)
    {
        var eigenschaften = new XElement(W + "rPr",
            fett ? new XElement(W + "b") : null,
            gelb ? new XElement(W + "highlight", new XAttribute(W + "val", "yellow")) : null);
        // The null children leave rPr empty when neither bold nor highlight is set, and an empty
        // rPr is not written.
        var lauf = new XElement(W + "r", eigenschaften.HasElements ? eigenschaften : null);
        // A tab inside the text (the list marks) is its own element in WordprocessingML.
        var teile = text.Split('\t');
        // Example: "1.\t" gives the text "1." followed by a tab. Empty parts add no text element,
        // so "\tX" starts with the tab.
        for (var i = 0; i < teile.Length; i++)
        {
            if (i > 0)
                lauf.Add(new XElement(W + "tab"));
            // Without preserve, leading and trailing spaces such as the one in "Ort: " would be
            // dropped.
            if (teile[i].Length > 0)
                lauf.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), teile[i]));
        }
        return lauf;
    }

    private static void Schreibe(ZipArchive zip, string name, string inhalt)
    {
        using var strom = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // UTF-8 without a byte order mark, matching the declaration at the start of each part.
        var bytes = new UTF8Encoding(false).GetBytes(inhalt);
        strom.Write(bytes, 0, bytes.Length);
    }

    private static string Eigenschaften(string titel)
    {
        XNamespace cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
        XNamespace dc = "http://purl.org/dc/elements/1.1/";
        XNamespace dcterms = "http://purl.org/dc/terms/";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        // The W3CDTF type expects this UTC form with a trailing Z. Created and modified get the
        // same time.
        var jetzt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
            new XElement(cp + "coreProperties",
                new XAttribute(XNamespace.Xmlns + "cp", cp), new XAttribute(XNamespace.Xmlns + "dc", dc),
                new XAttribute(XNamespace.Xmlns + "dcterms", dcterms), new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                new XElement(dc + "title", titel),
                new XElement(dc + "creator", "E-Rechnungsfux"),
                new XElement(dcterms + "created", new XAttribute(xsi + "type", "dcterms:W3CDTF"), jetzt),
                new XElement(dcterms + "modified", new XAttribute(xsi + "type", "dcterms:W3CDTF"), jetzt)));
        return doc.Declaration + doc.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Each part written in Bytes needs a content type here, so a new part needs a new Override.
    /// </summary>
    private const string Inhaltsarten =
        """<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/><Override PartName="/word/styles.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml"/><Override PartName="/docProps/core.xml" ContentType="application/vnd.openxmlformats-package.core-properties+xml"/></Types>""";

    /// <summary>
    /// rId1 points at the main document, rId2 at the core properties.
    /// </summary>
    private const string Beziehungen =
        """<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/><Relationship Id="rId2" Type="http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties" Target="docProps/core.xml"/></Relationships>""";

    /// <summary>
    /// Every style id the content uses must exist in Formatvorlagen: Title, Subtitle, Heading1 to
    /// Heading3, Hinweis, Aufzaehlung and Tabelle.
    /// </summary>
    private const string DokumentBeziehungen =
        """<?xml version="1.0" encoding="UTF-8" standalone="yes"?><Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles" Target="styles.xml"/></Relationships>""";

    /// <summary>
    /// Font sizes are in half points, so 22 is 11 pt. The list style sets a tab at 397 with a
    /// hanging indent of 397, so text after "•" or "1." lines up with the lines below it.
    /// </summary>
    private const string Formatvorlagen =
        """<?xml version="1.0" encoding="UTF-8" standalone="yes"?><w:styles xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii="Calibri" w:hAnsi="Calibri" w:cs="Calibri"/><w:sz w:val="22"/><w:lang w:val="de-DE"/></w:rPr></w:rPrDefault><w:pPrDefault><w:pPr><w:spacing w:after="120" w:line="264" w:lineRule="auto"/></w:pPr></w:pPrDefault></w:docDefaults><w:style w:type="paragraph" w:default="1" w:styleId="Normal"><w:name w:val="Normal"/></w:style><w:style w:type="paragraph" w:styleId="Title"><w:name w:val="Title"/><w:basedOn w:val="Normal"/><w:pPr><w:spacing w:after="60"/></w:pPr><w:rPr><w:b/><w:sz w:val="48"/><w:color w:val="1F3864"/></w:rPr></w:style><w:style w:type="paragraph" w:styleId="Subtitle"><w:name w:val="Subtitle"/><w:basedOn w:val="Normal"/><w:rPr><w:sz w:val="28"/><w:color w:val="44546A"/></w:rPr></w:style><w:style w:type="paragraph" w:styleId="Heading1"><w:name w:val="heading 1"/><w:basedOn w:val="Normal"/><w:pPr><w:keepNext/><w:spacing w:before="360" w:after="120"/><w:outlineLvl w:val="0"/></w:pPr><w:rPr><w:b/><w:sz w:val="30"/><w:color w:val="1F3864"/></w:rPr></w:style><w:style w:type="paragraph" w:styleId="Heading2"><w:name w:val="heading 2"/><w:basedOn w:val="Normal"/><w:pPr><w:keepNext/><w:spacing w:before="240" w:after="80"/><w:outlineLvl w:val="1"/></w:pPr><w:rPr><w:b/><w:sz w:val="26"/></w:rPr></w:style><w:style w:type="paragraph" w:styleId="Heading3"><w:name w:val="heading 3"/><w:basedOn w:val="Normal"/><w:pPr><w:keepNext/><w:outlineLvl w:val="2"/></w:pPr><w:rPr><w:b/></w:rPr></w:style><w:style w:type="paragraph" w:styleId="Hinweis"><w:name w:val="Hinweis"/><w:basedOn w:val="Normal"/><w:pPr><w:pBdr><w:left w:val="single" w:sz="18" w:space="6" w:color="2F5496"/></w:pBdr><w:shd w:val="clear" w:color="auto" w:fill="EDF2F9"/><w:ind w:left="170" w:right="170"/></w:pPr></w:style><w:style w:type="paragraph" w:styleId="Aufzaehlung"><w:name w:val="Aufzählung"/><w:basedOn w:val="Normal"/><w:pPr><w:tabs><w:tab w:val="left" w:pos="397"/></w:tabs><w:ind w:left="397" w:hanging="397"/><w:spacing w:after="60"/></w:pPr></w:style><w:style w:type="table" w:styleId="Tabelle"><w:name w:val="Tabelle"/><w:tblPr><w:tblBorders><w:top w:val="single" w:sz="4" w:color="8EAADB"/><w:left w:val="single" w:sz="4" w:color="8EAADB"/><w:bottom w:val="single" w:sz="4" w:color="8EAADB"/><w:right w:val="single" w:sz="4" w:color="8EAADB"/><w:insideH w:val="single" w:sz="4" w:color="8EAADB"/><w:insideV w:val="single" w:sz="4" w:color="8EAADB"/></w:tblBorders><w:tblCellMar><w:left w:w="85" w:type="dxa"/><w:right w:w="85" w:type="dxa"/></w:tblCellMar></w:tblPr></w:style></w:styles>""";
}
