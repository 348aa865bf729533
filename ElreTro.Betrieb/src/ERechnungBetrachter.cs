using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;

namespace ElreTro.Betrieb;

/// <summary>
/// Eine empfangene E-Rechnung öffnen, anzeigen und prüfen lassen.
///
/// Gewählt werden kann eine XRechnung (.xml) oder eine ZUGFeRD-/Factur-X-PDF: In der steht die
/// E-Rechnung als XML im Anhang.
///
/// Reine Anzeige- und Prüflogik ohne UI, gut testbar.
/// </summary>
public sealed class ERechnungBetrachter
{
    /// <summary>Obergrenze für die Dateigröße; die Datei wird ganz in den Arbeitsspeicher gelesen.</summary>
    public const long MaxDateiBytes = 50L * 1024 * 1024;

    private ERechnungBetrachter(string pfad, ERechnungQuelleArt art, byte[] xml, ERechnungBeleg beleg)
    {
        Pfad = pfad;
        Art = art;
        XmlBytes = xml;
        Beleg = beleg;
    }

    /// <summary>Der Pfad der geöffneten Datei, also bei einer PDF der der PDF.</summary>
    public string Pfad { get; }
    public string Dateiname => Path.GetFileName(Pfad);

    public ERechnungQuelleArt Art { get; }

    /// <summary>Das XML der E-Rechnung, Byte für Byte, wie es geprüft wird.</summary>
    public byte[] XmlBytes { get; }

    public ERechnungBeleg Beleg { get; }

    /// <summary>Die Datei als Text, BOM entfernt, ursprüngliche Bytes unverändert.</summary>
    public string Xml =>
        new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            .GetString(XmlBytes).TrimStart('\uFEFF');

    /// <summary>
    /// Anything that is not XRechnung is treated as ZUGFeRD EN 16931; only syntax 'UBL' selects the
    /// UBL variant.
    /// </summary>
    public ZugferdFormat Format => Beleg.IstXRechnung
        ? Beleg.Syntax == "UBL" ? ZugferdFormat.XRechnungUbl : ZugferdFormat.XRechnungCii
        : ZugferdFormat.ZugferdEn16931;

    /// <summary>Nur Dateien, die dieses Programm öffnen kann: per Endung prüfen.</summary>
    public static bool IstUnterstuetzt(string? pfad)
    {
        // A null path gives an empty extension and so counts as unsupported.
        var endung = Path.GetExtension(pfad ?? string.Empty);
        return endung.Equals(".xml", StringComparison.OrdinalIgnoreCase) ||
               endung.Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Öffnet eine E-Rechnung, gleich ob XRechnung (.xml) oder ZUGFeRD-/Factur-X-PDF (.pdf).
    /// Bei einer PDF wird die eingebettete Rechnung herausgelesen.
    /// </summary>
    public static ERechnungBetrachter Oeffne(string pfad)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pfad);

        if (!IstUnterstuetzt(pfad))
            throw new ERechnungLeseException(
                "Diese Datei kann nicht geöffnet werden. Gewählt werden kann eine XRechnung (.xml) " +
                "oder eine ZUGFeRD-PDF (.pdf).");

        byte[] xml;
        ERechnungQuelleArt art;
        try
        {
            var info = new FileInfo(pfad);
            if (!info.Exists)
                throw new ERechnungLeseException("Die Datei wurde nicht gefunden: " + pfad);
            // The size is checked before reading because the whole file is loaded into memory.
            if (info.Length > MaxDateiBytes)
                throw new ERechnungLeseException(
                    "Die Datei ist zu groß für eine E-Rechnung (über 50 MB).");

            if (Path.GetExtension(pfad).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                art = ERechnungQuelleArt.ZugferdPdf;
                xml = LesePdf(pfad) ?? throw new ERechnungLeseException(
                    "In dieser PDF ist keine E-Rechnung eingebettet (kein XML-Anhang). Sie zeigt nur das " +
                    "Bild einer Rechnung. Bitte fordern Sie beim Absender eine ZUGFeRD-PDF oder eine XRechnung an.");
            }
            else
            {
                art = ERechnungQuelleArt.Xml;
                xml = File.ReadAllBytes(pfad);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ERechnungLeseException("Die Datei kann nicht gelesen werden: " + ex.Message, ex);
        }

        // The XML is parsed only after reading, so parse errors are not wrapped by the catch
        // above.
        return new ERechnungBetrachter(pfad, art, xml, ERechnungBelegLeser.Lese(xml));
    }

    /// <summary>
    /// Das XML der E-Rechnung aus einer ZUGFeRD-/Factur-X-PDF. Eine beschädigte PDF wird
    /// als Lesefehler gemeldet.
    /// </summary>
    private static byte[]? LesePdf(string pfad)
    {
        try
        {
            return EingebetteteDateien.ErstesXml(pfad);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not (IOException or UnauthorizedAccessException))
        {
            throw new ERechnungLeseException("Die PDF-Datei kann nicht gelesen werden (beschädigt oder kein gültiges PDF).", ex);
        }
    }

    /// <summary>Die amtlichen Schematron- und Syntaxregeln gegen den Inhalt, Byte für Byte.</summary>
    public ValidatorBericht Pruefe()
    {
        var bericht = ERechnungValidator.Pruefe(XmlBytes);
        // For plain XML only the XML rules apply; the font check needs a PDF.
        if (Art != ERechnungQuelleArt.ZugferdPdf)
            return bericht;

        // Bei einer PDF zusätzlich die Schriften nach PDF/A prüfen.
        var zeichenvorrat = PdfGlyphPruefung.PruefeDatei(Pfad);
        // An empty result means no glyph problems, so the report stays as it is.
        if (zeichenvorrat.Count == 0)
            return bericht;

        var befund = new ValidatorBefund(
            "PDFA-6.2.11.8-1",
            BefundSchwere.Fatal,
            PdfGlyphPruefung.Text(zeichenvorrat),
            "PDF", "PDF/A");
        // The report is a record; a copy with the extra finding is returned rather than changing
        // the original list.
        return bericht with { Befunde = [.. bericht.Befunde, befund] };
    }

    /// <summary>
    /// Der Hinweis für einen fehlerfreien Bericht, sonst null.
    /// </summary>
    public string? Siegel(ValidatorBericht bericht)
    {
        // The seal is shown only for a report without errors and names the rule set for the
        // detected format.
        if (!bericht.IstGueltig)
            return null;
        return "✓ Geprüft mit den offiziellen Prüfregeln: " +
            ERechnungValidator.RegelwerkText([Format], true);
    }

    /// <summary>
    /// Die Rechnung als lesbarer Sicht-Beleg im PDF-Format.
    /// </summary>
    public byte[] AlsPdf() => ERechnungBelegPdf.Erzeuge(Beleg, Dateiname);

    /// <summary>Wie viele Seiten die empfangene PDF-Rechnung hat. 0, wenn sie fehlerhaft ist.</summary>
    public int Seitenzahl
    {
        get
        {
            if (Art != ERechnungQuelleArt.ZugferdPdf)
                return 0;
            try
            {
                using var extraktor = PdfTextExtraktor.AusDatei(Pfad);
                return extraktor.Seitenzahl;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Protokoll.Warnung($"E-Rechnung prüfen: Seiten von {Dateiname} nicht lesbar ({ex.Message}).");
                return 0;
            }
        }
    }

    /// <summary>
    /// Eine Seite der empfangenen PDF als Bild. Null, wenn die Datei keine PDF ist.
    /// Die Seite wird nur angezeigt, nie ausgedruckt.
    /// </summary>
    public string? Seitenbild(int seite, int dpi = 110)
    {
        if (Art != ERechnungQuelleArt.ZugferdPdf)
            return null;
        return SeitenRenderer.Rendere(Pfad, seite, dpi);
    }

    /// <summary>
    /// Der ganze Text der empfangenen PDF, durch Leerzeichen getrennt. Leer, wenn die
    /// Datei keine PDF ist oder sich nicht lesen lässt.
    /// </summary>
    public string PdfText()
    {
        if (Art != ERechnungQuelleArt.ZugferdPdf)
            return string.Empty;
        try
        {
            using var extraktor = PdfTextExtraktor.AusDatei(Pfad);
            return string.Join(" ", extraktor.ExtrahiereAlleWoerter().Select(w => w.Text));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Protokoll.Warnung($"E-Rechnung prüfen: Text von {Dateiname} nicht lesbar ({ex.Message}).");
            return string.Empty;
        }
    }

    /// <summary>
    /// Gleicht die Werte im XML mit dem Text der PDF ab.
    /// </summary>
    public IReadOnlyList<AbgleichZeile> Abgleich() => ERechnungPruefung.Abgleich(Beleg, PdfText());

    /// <summary>Der vorgeschlagene Dateiname für den lesbaren Beleg.</summary>
    public string PdfDateiname => Path.GetFileNameWithoutExtension(Pfad) + " (lesbar).pdf";
}
