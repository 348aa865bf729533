using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>
/// Die laufenden Ordner und Ausgabevorgaben eines eingerichteten Profils:
/// alle Ordner hängen am Profil, die Zielordner am Drucker.
/// </summary>
public sealed class ProfilBetrieb
{
    /// <summary>
    /// Every argument is required, so every path property below can rely on all three being set.
    /// </summary>
    public ProfilBetrieb(
        ProfilDatei profil,
        DruckerEinstellungen drucker,
        Arbeitsumgebung umgebung)
    {
        Profil = profil
            ?? throw new System.ArgumentNullException(nameof(profil));
        Drucker = drucker
            ?? throw new System.ArgumentNullException(nameof(drucker));
        Umgebung = umgebung
            ?? throw new System.ArgumentNullException(nameof(umgebung));
    }

    public ProfilDatei Profil { get; }

    public DruckerEinstellungen Drucker { get; }

    public Arbeitsumgebung Umgebung { get; }

    /// <summary>Stammdatendatei des Profils.</summary>
    public string StammdatenDatei =>
        Umgebung.StammdatenDateiFuer(Profil.Name);

    /// <summary>Vorlagendatenbank des Profils.</summary>
    public string TemplateDbDatei =>
        Umgebung.TemplateDbFuer(Profil.Name);

    /// <summary>
    /// The hotfolder, error folder and review folder depend on the profile and the printer. The
    /// master data and template files above depend only on the profile.
    /// </summary>
    public string Hotfolder =>
        Umgebung.HotfolderVon(Profil.Name, Drucker.Name);

    public string Fehlerordner =>
        Umgebung.FehlerordnerVon(Profil.Name, Drucker.Name);

    public string ZuPruefenOrdner =>
        Umgebung.ZuPruefenOrdnerVon(Profil.Name, Drucker.Name);

    /// <summary>
    /// Öffnet die Vorlagendatenbank des Profils.
    /// </summary>
    public SqliteTemplateStore OeffneVorlagen()
    {
        // The numeric and null arguments are passed through unchanged. Each call opens a new
        // store, and the caller owns it.
        return new SqliteTemplateStore(
            TemplateDbDatei,
            12,
            null,
            null,
            Umgebung);
    }

    /// <summary>Der feste Ausgabeordner des Druckers, sofern gesetzt.</summary>
    public string? Ausgabeordner =>
        string.IsNullOrWhiteSpace(Drucker.Ausgabeordner?.Pfad)
            ? null
            : Drucker.Ausgabeordner.Pfad;

    /// <summary>Der feste Ordner der Lastschrifteinzüge des Druckers, sofern gesetzt.</summary>
    public string? LastschriftOrdner =>
        string.IsNullOrWhiteSpace(Drucker.LastschriftOrdner)
            ? null
            : Drucker.LastschriftOrdner;

    /// <summary>Der Archivordner des Druckers, sofern gesetzt.</summary>
    public string? Archivordner =>
        string.IsNullOrWhiteSpace(Drucker.Archiv?.Pfad)
            ? null
            : Drucker.Archiv.Pfad;

    /// <summary>Ob der Drucker ein Ausgabeziel hat.</summary>
    public bool HatZiel => ProfilVerwaltung.HatZiel(Drucker);

    /// <summary>Das Dateiformat der Ausgabe.</summary>
    public ZugferdFormat Zielformat => Drucker.Zielformat;

    /// <summary>
    /// Übersetzt die Ausgabevorgaben des Druckers für den Seitengenerator.
    /// </summary>
    public AusgabeOptionen AusgabeOptionen()
    {
        // A printer without mail settings still gets complete options. Each mail field falls back
        // to off or empty, except the Outlook signature, which defaults to on.
        MailEinstellungen? mail = Drucker.Mail;
        // A blank file pattern or subject pattern falls back to "[Belegart] [RG-Nr]". Whitespace
        // counts as blank.
        return new AusgabeOptionen
        {
            DateiMuster = string.IsNullOrWhiteSpace(Drucker.DateiMuster)
                ? "[Belegart] [RG-Nr]"
                : Drucker.DateiMuster,
            ErzeugeZusatzPdf = Drucker.Ausgabeform != AusgabeForm.NurXml,
            MailAktiv = mail?.Aktiv ?? false,
            MailBetreffMuster = string.IsNullOrWhiteSpace(mail?.BetreffMuster)
                ? "[Belegart] [RG-Nr]"
                : mail.BetreffMuster,
            MailEmpfaenger = mail?.Empfaenger ?? string.Empty,
            MailUeberOutlook = mail?.UeberOutlook ?? false,
            MailText = mail?.Text ?? string.Empty,
            MailHtml = mail?.Html ?? false,
            MailAbsender = mail?.Absender ?? string.Empty,
            MailOutlookSignatur = mail?.OutlookSignatur ?? true,
            MailOutlookVorlage = mail?.OutlookVorlage == true
                ? Umgebung.MailVorlageVon(Profil.Name, Drucker.Name)
                : string.Empty
        };
    }
}
