/*
 * Sender master data: switches that steer processing, the sender's address, bank, tax and register
 * details, and settings for the document archive and the payment code. RegisternummerFuerXml is
 * the one method; it reads Registernummer together with the Rechtsform key through
 * Rechtsformen.Zu.
 */
namespace ElreTro.Core;

public sealed class Stammdaten
{
    public bool Kleinunternehmer { get; set; }
    public bool FaelligkeitAbfragen { get; set; }
    public bool LeistungsdatumAbfragen { get; set; }
    public bool MandatsreferenzIstKundennummer { get; set; }
    public bool KundenAutomatischAnlegen { get; set; }
    public bool BezahlCode { get; set; }

    /// <summary>Registernummer für die E-Rechnung (BT-30) – nur, wenn eine eingetragen ist und
    /// die gewählte Rechtsform ein Register kennt; sonst null.</summary>
    public string? RegisternummerFuerXml() =>
        !string.IsNullOrWhiteSpace(Registernummer) && Rechtsformen.Zu(Rechtsform).Register is not null
            ? Registernummer.Trim()
            : null;

    public string AbsenderName { get; set; } = string.Empty;
    public string AbsenderStrasse { get; set; } = string.Empty;
    public string AbsenderPlz { get; set; } = string.Empty;
    public string AbsenderOrt { get; set; } = string.Empty;
    public string AbsenderLand { get; set; } = "DE";
    public string Iban { get; set; } = string.Empty;
    public string Bic { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string UStIdNr { get; set; } = string.Empty;
    public string Steuernummer { get; set; } = string.Empty;
    /// <summary>
    /// Stored as entered; RegisternummerFuerXml trims it, so " HRB 12345 " becomes "HRB 12345", and
    /// drops it for keys like Einzelunternehmen or GbR, whose Register is null.
    /// </summary>
    public string Registernummer { get; set; } = string.Empty;
    /// <summary>
    /// Holds a Schluessel from Rechtsformen.Liste, matched ignoring case; an unknown key resolves
    /// to the "Bitte wählen" entry, whose Register is "Registernummer", so a set number is still
    /// output.
    /// </summary>
    public string Rechtsform { get; set; } = string.Empty;
    public string KontaktEmail { get; set; } = string.Empty;
    public string KontaktTelefon { get; set; } = string.Empty;
    public string AnsprechpartnerName { get; set; } = string.Empty;
    public string AnsprechpartnerAbteilung { get; set; } = string.Empty;
    public string GlaeubigerId { get; set; } = string.Empty;
    public bool NullZaehlerAlsPosition { get; set; } = true;
    public bool Nullpositionen { get; set; } = true;
    public bool BelegarchivMitOriginaldruck { get; set; } = true;
    public int BelegarchivAufbewahrungJahre { get; set; } = 8;
    public string Kontoinhaber { get; set; } = string.Empty;
    public string BezahlCodeZweck { get; set; } = "Rechnung [RG-Nr], Kd-Nr. [Kundennummer]";
    public string BezahlCodeText { get; set; } = "GiroCode: mit Banking-App bezahlen";
    public bool BezahlCodeSkontoHinweis { get; set; } = true;
}
