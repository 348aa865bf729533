namespace ElreTro.Core;

/// <summary>Wie die fertige E-Rechnung am Ende ausgegeben wird. Gilt je Drucker.</summary>
public sealed class AusgabeOptionen
{
    /// <summary>Erzeugt zusätzlich eine eigene PDF-Datei.</summary>
    public bool ErzeugeZusatzPdf { get; set; }

    /// <summary>Dateinamens-Muster der ausgegebenen Rechnung mit [Platzhaltern] (ohne Endung).</summary>
    public string DateiMuster { get; set; } = "[Belegart] [RG-Nr]";

    /// <summary>Betreff-Muster des Mailentwurfs mit [Platzhaltern].</summary>
    public string MailBetreffMuster { get; set; } = "[Belegart] [RG-Nr]";
    /// <summary>
    /// Switches the mail draft on; the other Mail settings only matter when it is set.
    /// </summary>
    public bool MailAktiv { get; set; }

    /// <summary>Erzeugt den Mailentwurf über das installierte Outlook.</summary>
    public bool MailUeberOutlook { get; set; }

    /// <summary>Mailtext als HTML.</summary>
    public bool MailHtml { get; set; }
    /// <summary>
    /// Empty by default, so a new instance carries no recipient until one is set.
    /// </summary>
    public string MailEmpfaenger { get; set; } = string.Empty;

    /// <summary>
    /// Plain text or HTML, depending on MailHtml.
    /// </summary>
    public string MailText { get; set; } = string.Empty;
    public string MailAbsender { get; set; } = string.Empty;

    /// <summary>Hängt die Outlook-Signatur an.</summary>
    public bool MailOutlookSignatur { get; set; } = true;

    /// <summary>Name einer Outlook-Vorlage für den Mailentwurf.</summary>
    public string MailOutlookVorlage { get; set; } = string.Empty;
}
