using System.Globalization;
using System.Text;

namespace ElreTro.Core;

/// <summary>
/// Der <b>Testausdruck</b>: ein einseitiges PDF, das wie ein Beleg gedruckt wird – keine E-Rechnung, kein PDF/A.
/// Prüft die Verbindung zum Dienst.
/// </summary>
public static class Testdruck
{
    /// <summary>Die Kennung auf dem Testausdruck, gefolgt vom Zeitstempel.</summary>
    public const string Kennung = "BRARITO-ZUGFERD-TESTDRUCK";

    /// <summary>Der Beleg-Dateiname im Druckverlauf und in den Job-Meldungen des Dienstes.</summary>
    public const string Belegname = "Testdruck";

    /// <summary>
    /// Der Hinweis im Ergebnisfenster: bestätigt <b>nicht</b> den physischen Ausdruck, sondern nur, dass der
    /// Auftrag beim Dienst angekommen ist.
    /// </summary>
    public const string AngekommenHinweis = "Testdruck angekommen – Port und Dienst arbeiten.";

    /// <summary>Das PDF: Kopfzeile, Kennung mit Zeitstempel, Firma, Drucker und der Hinweis, dass keine E-Rechnung entsteht.</summary>
    public static byte[] Erzeuge(string firma, string drucker, DateTime zeit)
    {
        // Each line is a font size and text; the font size also sets the vertical step below.
        var zeilen = new (int Font, string Text)[]
        {
            (18, Belegname),
            (11, $"{Kennung} {zeit.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}"),
            (11, "Firma: " + firma),
            (11, "Drucker: " + drucker),
            (11, "Dieser Beleg prueft nur die Verbindung zum Dienst. Es entsteht keine E-Rechnung."),
        };
        var inhalt = new StringBuilder();
        // Starts near the top of an A4 page (842 pt high); each line moves down font + 12, e.g.
        // 760, then 730, 707, 684.
        var y = 760.0;
        foreach (var (font, text) in zeilen)
        {
            // Coordinates are formatted with invariant culture so a German decimal comma never
            // enters the content stream.
            inhalt.Append(CultureInfo.InvariantCulture, $"BT /F1 {font} Tf 60 {y} Td ({Maskiere(text)}) Tj ET\n");
            y -= font + 12;
        }
        var stream = inhalt.ToString();
        var objekte = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(stream)} >>\nstream\n{stream}endstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objekte.Count; i++)
        {
            // Each offset is the byte position of "n 0 obj"; the xref table needs these exact
            // values, so objects must be numbered 1.. in list order.
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objekte[i]}\nendobj\n");
        }
        // startxref must point to the byte where the xref table begins.
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        // Entry 0 is the mandatory free-list head; Size is one more than the object count.
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objekte.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objekte.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>PDF-Zeichenketten-Maskierung – auf das 8-Bit-Sieb (Helvetica/WinAnsiEncoding, Zeichen &gt; U+00FF als ?):</summary>
    private static string Maskiere(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            // Parentheses and backslash are escaped so the literal string in Tj stays balanced.
            if (c is '(' or ')' or '\\') sb.Append('\\');
            // Characters beyond Latin-1 become '?', keeping the output byte-for-byte consistent
            // with Encoding.Latin1.
            sb.Append(c <= 255 ? c : '?');
        }
        return sb.ToString();
    }
}

/// <summary>
/// Der Fortschritt einer Update-Prüfung und eines Updates als Anzeigewert: Text und Prozentzahl für die
/// Ansichten der Apps.
/// </summary>
public sealed record UpdateFortschritt(UpdatePhase Phase, string? Version = null, long Geladen = 0, long? Gesamt = null)
{
    /// <summary>Der Ladeanteil in Prozent (nur beim Laden mit bekannter Gesamtgröße) – sonst <c>null</c> (unbestimmt).</summary>
    public int? Prozent => Phase == UpdatePhase.Laden && Gesamt is > 0
        ? (int)Math.Clamp(Geladen * 100L / Gesamt.Value, 0, 100) : null;

    /// <summary>Die Anzeigezeile (MB gerundet; fehlt die Gesamtgröße: nur die geladene Menge).</summary>
    public string Text => Phase switch
    {
        UpdatePhase.Laden when Gesamt is > 0 =>
            $"Version {Version} wird heruntergeladen … {MB(Geladen)} von {MB(Gesamt.Value)} MB",
        UpdatePhase.Laden => $"Version {Version} wird heruntergeladen … {MB(Geladen)} MB",
        UpdatePhase.Pruefen => "Version " + Version + " wird geprüft (Prüfsumme und digitale Signatur) …",
        _ => "Es wird nach einer neuen Version gesucht …",
    };

    /// <summary>
    /// Rounds to the nearest MB by adding half a MB before integer division, e.g. 1.5 MB shows as 2
    /// and 0.4 MB as 0.
    /// </summary>
    private static string MB(long bytes) => ((bytes + 512 * 1024) / (1024 * 1024)).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
