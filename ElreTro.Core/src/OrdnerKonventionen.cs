/*
 * Works out where the program keeps its data. The base folder comes from the start parameter, then
 * the environment variable, then an OS-dependent default. The filing folder is resolved separately
 * and only moves when one of those two overrides is set. Each path helper builds a fresh
 * Arbeitsumgebung from both values and hands the call to it, so SetzeBasis must run before the
 * first path is read. The file also holds the folder-name constants, a short hash ID for archive
 * folders and a cleaner that makes names usable as folder names.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ElreTro.Core;

/// <summary>Standard-Ablageorte – per Startparameter oder Umgebungsvariable steuerbar.</summary>
public static class OrdnerKonventionen
{
    /// <summary>
    /// Ablage returns this fixed path unchanged whenever there is no override; unlike
    /// StandardBasis, it does not depend on the operating system.
    /// </summary>
    public const string StandardAblage = @"C:\BRARITO-ZUGFeRD";

    /// <summary>Umgebungsvariable, die die Basis übersteuert.</summary>
    public const string UmgebungsVariable = "BRARITO_ZUGFERD_BASIS";

    public const string DatenordnerDatei = "datenordner.json";

    public const string FirmenOrdnerName = "Firmen";
    public const string ArbeitsplatzOrdnerName = "Dieser PC";
    public const string ProgrammdatenOrdnerName = "Programmdaten";
    public const string ERechnungenOrdnerName = "E-Rechnungen";
    public const string ArchivOrdnerName = "Archiv";
    public const string ProtokollOrdnerName = "Protokolle";
    public const string NichtVerarbeitetOrdnerName = "Nicht verarbeitet";
    public const string LiesMichDatei = "LIES MICH.txt";

    /// <summary>
    /// Shared by the whole process and written only by SetzeBasis, already trimmed; null means no
    /// start parameter was given.
    /// </summary>
    static string? _basisAusStartparameter;
    public const string ZuPruefenOrdnerName = "Zu prüfen";

    /// <summary>Die Basis ohne Übersteuerung: unter Windows im gemeinsamen Anwendungsdatenordner, sonst im lokalen Anwendungsdatenordner.</summary>
    public static string StandardBasis => Path.Combine(
        System.Environment.GetFolderPath(OperatingSystem.IsWindows()
            ? System.Environment.SpecialFolder.CommonApplicationData
            : System.Environment.SpecialFolder.LocalApplicationData),
        "BRARITO-ZUGFeRD");

    /// <summary>Der Programmdaten-Ordner innerhalb eines Datenordners.</summary>
    public static string ProgrammdatenIn(string datenordner) => Path.Combine(datenordner, ProgrammdatenOrdnerName);

    /// <summary>Kurze Kennung eines Archivordners: die ersten 12 Hex-Zeichen des SHA-256 über den vollen, normalisierten Pfad.</summary>
    public static string BelegarchivKennung(string archivordner)
    {
        // Trimming and GetFullPath make " Archiv " and a relative "Archiv" give the same ID as its
        // absolute path, resolved against the current directory.
        var vollstaendig = Path.GetFullPath(archivordner.Trim());
        // All trailing separators are removed and the path is lowercased, so "C:\Archiv\" and
        // "c:\archiv" hash to the same value.
        var normalisiert = vollstaendig.TrimEnd('\\', '/').ToLowerInvariant();
        // SHA-256 gives 32 bytes, which is 64 uppercase hex characters; only the first 12 (48
        // bits) are kept as the ID.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalisiert)))[..12];
    }

    /// <summary>Basis aus dem Startparameter: ein gesetzter Pfad geht vor der Umgebungsvariable und der Standardbasis.</summary>
    public static void SetzeBasis(string? basis)
        => _basisAusStartparameter = string.IsNullOrWhiteSpace(basis) ? null : basis.Trim();

    /// <summary>Startparameter, sonst Umgebungsvariable, sonst <see cref="StandardBasis"/>.</summary>
    public static string Basis()
        => Uebersteuerung() ?? StandardBasis;

    /// <summary>Ohne Übersteuerung <see cref="StandardAblage"/>, sonst der Unterordner „Ablage“ der übersteuerten Basis.</summary>
    public static string Ablage()
    {
        // Uses the override rather than Basis(), so the default base never moves the filing
        // folder; with an override of "D:\X" the result is "D:\X\Ablage".
        var basis = Uebersteuerung();
        return basis == null ? StandardAblage : Path.Combine(basis, "Ablage");
    }

    static string? Uebersteuerung()
    {
        // A start parameter wins even when the environment variable is also set.
        if (_basisAusStartparameter != null)
            return _basisAusStartparameter;
        // The variable is read again on every call, so a change during the run takes effect on the
        // next path lookup.
        var aus = System.Environment.GetEnvironmentVariable(UmgebungsVariable);
        // An empty or whitespace-only value counts as unset.
        if (!string.IsNullOrWhiteSpace(aus))
            return aus.Trim();
        // Hier nur der Startparameter und die Umgebungsvariable – kein Rückgriff auf die Datenordner-Zeigerdatei.
        return null;
    }

    /// <summary>
    /// Nothing is cached: this wrapper and every one below it create a new Arbeitsumgebung per
    /// call, so each call resolves the base and filing folder again.
    /// </summary>
    public static Arbeitsumgebung Umgebung() => new(Basis(), Ablage());
    public static string DatenBasis() => Umgebung().DatenBasis();
    public static string GewaehlterDatenordner() => Umgebung().GewaehlterDatenordner();
    public static void SetzeDatenordner(string pfad) => Umgebung().SetzeDatenordner(pfad);

    public static string AblageBasis() => Umgebung().AblageBasis();
    public static string ArbeitsplatzBasis() => Umgebung().ArbeitsplatzBasis();
    public static string LogsOrdner() => Umgebung().LogsOrdner();
    public static string ProtokollDatei() => Umgebung().ProtokollDatei();
    public static string ProtokollErsatzDatei() => Umgebung().ProtokollErsatzDatei();
    public static string OberflaechenDatei() => Umgebung().OberflaechenDatei();
    public static string DienstStatusDatei() => Umgebung().DienstStatusDatei();
    public static string UpdatePruefungOrdner() => Umgebung().UpdatePruefungOrdner();
    public static string ProfileBasis() => Umgebung().ProfileBasis();
    public static string ProfilOrdner(string profilName) => Umgebung().ProfilOrdner(profilName);
    public static string ProfilDateiFuer(string profilName) => Umgebung().ProfilDateiFuer(profilName);
    public static string MailVorlageVon(string profilName, string druckerName) => Umgebung().MailVorlageVon(profilName, druckerName);
    public static string StammdatenDateiFuer(string profilName) => Umgebung().StammdatenDateiFuer(profilName);
    public static string KundenDateiFuer(string profilName) => Umgebung().KundenDateiFuer(profilName);
    public static string TemplateDbFuer(string profilName) => Umgebung().TemplateDbFuer(profilName);
    public static string BelegJournalOrdner(string profilName) => Umgebung().BelegJournalOrdner(profilName);
    public static string BelegarchivLokalOrdner(string profilName) => Umgebung().BelegarchivLokalOrdner(profilName);
    public static string LernbelegeOrdner(string profilName) => Umgebung().LernbelegeOrdner(profilName);
    public static string BelegJournalFuer(string profilName) => Umgebung().BelegJournalFuer(profilName);
    public static string DruckerBasisFuer(string profilName) => Umgebung().DruckerBasisFuer(profilName);
    public static string HotfolderVon(string profilName, string druckerName) => Umgebung().HotfolderVon(profilName, druckerName);
    public static string FehlerordnerVon(string profilName, string druckerName) => Umgebung().FehlerordnerVon(profilName, druckerName);
    public static string AusgabeVorschlagFuer(string profilName) => Umgebung().AusgabeVorschlagFuer(profilName);
    public static string ArchivVorschlagFuer(string profilName) => Umgebung().ArchivVorschlagFuer(profilName);
    public static string BriefpapierOrdnerVon(string profilName, string druckerName) => Umgebung().BriefpapierOrdnerVon(profilName, druckerName);
    public static string ZuPruefenOrdnerVon(string profilName, string druckerName) => Umgebung().ZuPruefenOrdnerVon(profilName, druckerName);

    /// <summary>Macht einen Namen als Ordnernamen tauglich; ein leerer Name wird „Unbenannt“.</summary>
    public static string Bereinige(string name)
    {
        // A null name is treated as empty, and the name is trimmed before characters are replaced.
        var schoen = WindowsName.ErsetzeZeichen((name ?? string.Empty).Trim());
        // A name made only of dots, such as "..", would trim to nothing, so it returns "__"
        // instead and skips the device-name check.
        if (schoen.Trim('.').Length == 0 && schoen.Length > 0)
            return schoen.Replace('.', '_');
        // Trailing dots and spaces are stripped, so "Firma." becomes "Firma".
        schoen = schoen.TrimEnd('.', ' ');
        // A name that is empty after cleaning becomes "Unbenannt"; any other name still goes
        // through the device-name check.
        return schoen.Length == 0 ? "Unbenannt" : WindowsName.OhneGeraetenamen(schoen);
    }
}
