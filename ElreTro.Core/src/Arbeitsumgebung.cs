using System.Text.Json;

namespace ElreTro.Core;

/// <summary>
/// Bildet die Ordnerstruktur ab: Basis (Programmordner), Belegablage und ein optional
/// gewählter Datenordner.
/// </summary>
public sealed class Arbeitsumgebung : IEquatable<Arbeitsumgebung>
{
    /// <summary>
    /// basis must not be null, empty or whitespace; a blank ablage counts as absent.
    /// </summary>
    public Arbeitsumgebung(string basis, string? ablage = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(basis);
        Basis = basis;
        // Without an explicit Ablage the storage lies under the base, e.g. base "C:\P" gives
        // "C:\P\Ablage".
        Ablage = string.IsNullOrWhiteSpace(ablage) ? Path.Combine(basis, "Ablage") : ablage;
    }

    /// <summary>Mitglied der Gleichheit: Basis UND Ablage — Umgebungen mit gleicher
    /// Basis, aber verschiedener Ablage gelten als verschieden.</summary>
    public bool Equals(Arbeitsumgebung? other) =>
        other is not null
        && string.Equals(Basis, other.Basis, StringComparison.Ordinal)
        && string.Equals(Ablage, other.Ablage, StringComparison.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as Arbeitsumgebung);
    /// <summary>
    /// The hash uses only Basis; that is consistent with Equals, since equal instances always share
    /// Basis, and instances differing only in Ablage just collide.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Basis);

    /// <summary>Diagnose-Hinweis: die Basis.</summary>
    public override string ToString() => Basis;

    public string Basis { get; }

    /// <summary>Wurzel der Belegablage, solange kein Datenordner gewählt ist.</summary>
    public string Ablage { get; }

    /// <summary>
    /// Die Datenbasis: die Programmdaten des gewählten Datenordners, ohne Wahl die Basis.
    /// </summary>
    public string DatenBasis() => ProgrammdatenVon(GewaehlterDatenordner() ?? Basis);

    /// <summary>Die Programmdaten eines Datenordners: ist er die Basis selbst, die Basis,
    /// sonst sein Programmdaten-Unterordner.</summary>
    public string ProgrammdatenVon(string datenordner) =>
        (!string.Equals(Path.GetFullPath(datenordner).TrimEnd('\\', '/'),
                        Path.GetFullPath(Basis).TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase))
            ? OrdnerKonventionen.ProgrammdatenIn(datenordner) : Basis;

    /// <summary>
    /// Die Belegablage: der gewählte Datenordner, ohne Wahl die <see cref="Ablage"/>.
    /// </summary>
    public string AblageBasis() => GewaehlterDatenordner() ?? Ablage;

    private static readonly JsonSerializerOptions Indentiert =
        new() { WriteIndented = true };

    /// <summary>Cache der Verweisdatei je Pfad: Schreibzeit der Datei und gelesener Ordner
    /// (null, wenn keiner gesetzt ist).</summary>
    private static readonly object CacheSperre = new();
    /// <summary>
    /// Keyed by the full file path, so instances with different bases share the lock but not
    /// entries; the write time decides whether the cached value is still current.
    /// </summary>
    private static readonly Dictionary<string, (DateTime Marke, string? Ordner)> DatenordnerCache =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Der in der Oberfläche gewählte Datenordner aus der Verweisdatei in der Basis;
    /// null bei fehlender oder fehlerhafter Datei.
    /// </summary>
    public string? GewaehlterDatenordner()
    {
        var datei = Path.Combine(Basis, "datenordner.json");
        DateTime marke;
        lock (CacheSperre)
        {
            try
            {
                // DateTime.MinValue stands for a missing file, so a file that disappears changes
                // the mark and invalidates the cache.
                marke = File.Exists(datei) ? File.GetLastWriteTimeUtc(datei) : DateTime.MinValue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Vorübergehend nicht lesbar: der zuletzt bekannte Stand gilt weiter.
                return DatenordnerCache.TryGetValue(datei, out var zwischenspeicher) ? zwischenspeicher.Ordner : null;
            }
            // An unchanged write time returns the cached result without reading the file again.
            if (DatenordnerCache.TryGetValue(datei, out var gemerkt) && gemerkt.Marke == marke)
                return gemerkt.Ordner;
            var ordner = (string?)null;
            if (marke != DateTime.MinValue)              // keine Datei: kein Datenordner
            {
                try
                {
                    using var schriftstueck = JsonDocument.Parse(File.ReadAllText(datei));
                    if (schriftstueck.RootElement.TryGetProperty("Pfad", out var pfad)
                        && pfad.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(pfad.GetString()))
                        ordner = pfad.GetString()!.Trim();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file locked during writing keeps the last known folder instead of
                    // switching to none for a moment.
                    return DatenordnerCache.TryGetValue(datei, out var zwischenspeicher) ? zwischenspeicher.Ordner : null;
                }
                catch (JsonException) { ordner = null; }
            }
            // An unreadable JSON or a missing or blank "Pfad" is cached as null under the current
            // mark, so it is not parsed again until the file changes.
            DatenordnerCache[datei] = (marke, ordner);
            return ordner;
        }
    }

    /// <summary>Setzt den Datenordner in der Verweisdatei; ein leerer Wert oder die Basis
    /// selbst löscht den Verweis.</summary>
    public void SetzeDatenordner(string? pfad)
    {
        var datei = Path.Combine(Basis, "datenordner.json");
        Directory.CreateDirectory(Basis);
        // The comparison ignores case and resolves relative paths, so "c:\p" and "C:\P" both count
        // as the base and clear the setting.
        if (string.IsNullOrWhiteSpace(pfad)
            || string.Equals(
                Path.GetFullPath(pfad.Trim()), Path.GetFullPath(Basis),
                StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(datei)) File.Delete(datei);  // der Basis-Ordner selbst ist kein Datenordner — „aus"
        }
        else
        {
            File.WriteAllText(datei, JsonSerializer.Serialize(new { Pfad = pfad.Trim() }, Indentiert));
        }
        // The file's write time may not change within its resolution, so the entry is removed
        // rather than trusting the mark.
        lock (CacheSperre) DatenordnerCache.Remove(datei);   // eigener Schreibweg: Cache sofort verwerfen
    }

    /// <summary>Arbeitsplatzgebundener Ordner — fest im Programmordner.</summary>
    public string ArbeitsplatzBasis() => Path.Combine(Basis, "Dieser PC");

    /// <summary>Der Protokollordner unter der Datenbasis.</summary>
    public string LogsOrdner() => Path.Combine(DatenBasis(), "Protokolle");

    /// <summary>Das Protokoll des Arbeitsplatzes, benannt nach dem Rechner.</summary>
    public string ProtokollDatei() => Path.Combine(LogsOrdner(), OrdnerKonventionen.Bereinige(Arbeitsplatz.Rechner) + ".log");

    public string ProtokollErsatzDatei() => Path.Combine(ArbeitsplatzBasis(), "protokoll.log");
    public string OberflaechenDatei() => Path.Combine(ArbeitsplatzBasis(), "oberflaeche.json");
    public string ZuletztGeprueftDatei() => Path.Combine(ArbeitsplatzBasis(), "zuletzt-geprueft.json");
    public string DienstStatusDatei() => Path.Combine(ArbeitsplatzBasis(), "dienst-status.json");
    public string UpdatePruefungOrdner() => Path.Combine(ArbeitsplatzBasis(), "Update-Prüfung");

    // Profile liegen unter der Datenbasis, je Profil ein eigener Ordner.
    public string ProfileBasis() => Path.Combine(DatenBasis(), "Firmen");
    /// <summary>
    /// Names pass through Bereinige so the profile name can serve as a folder name.
    /// </summary>
    public string ProfilOrdner(string profilName) => Path.Combine(ProfileBasis(), OrdnerKonventionen.Bereinige(profilName));

    public string ProfilDateiFuer(string profilName) => Path.Combine(ProfilOrdner(profilName), "profil.json");

    /// <summary>Die Outlook-Mailvorlage eines Druckers.</summary>
    public string MailVorlageVon(string profilName, string druckerName) =>
        Path.Combine(ProfilOrdner(profilName), "Mailvorlagen",
            OrdnerKonventionen.Bereinige(druckerName) + ".oft");

    public string StammdatenDateiFuer(string profilName) => Path.Combine(ProfilOrdner(profilName), "stammdaten.json");
    public string KundenDateiFuer(string profilName) => Path.Combine(ProfilOrdner(profilName), "kunden.json");
    public string TemplateDbFuer(string profilName) => Path.Combine(ProfilOrdner(profilName), "Vorlagen", "vorlagen.db");

    /// <summary>Der Belegjournal-Ordner des Profils.</summary>
    public string BelegJournalOrdner(string profilName) => Path.Combine(ProfilOrdner(profilName), "Belegjournal");

    /// <summary>Lokaler Belegarchiv-Ordner des Profils am Arbeitsplatz.</summary>
    public string BelegarchivLokalOrdner(string profilName) => Path.Combine(ArbeitsplatzBasis(), ".belegarchiv", OrdnerKonventionen.Bereinige(profilName));

    /// <summary>Der Lernbelege-Ordner des Profils.</summary>
    public string LernbelegeOrdner(string profilName) => Path.Combine(ProfilOrdner(profilName), "Lernbelege");
    /// <summary>
    /// One journal file per machine, so several workstations can write into a shared profile folder
    /// side by side.
    /// </summary>
    public string BelegJournalFuer(string profilName) => Path.Combine(BelegJournalOrdner(profilName), OrdnerKonventionen.Bereinige(Arbeitsplatz.Rechner) + ".jsonl");

    /// <summary>Die Drucker-Ordner eines Profils liegen am Arbeitsplatz.</summary>
    public string DruckerBasisFuer(string profilName) => Path.Combine(ArbeitsplatzBasis(), OrdnerKonventionen.Bereinige(profilName));
    public string HotfolderVon(string profilName, string druckerName) => Path.Combine(DruckerBasisFuer(profilName), OrdnerKonventionen.Bereinige(druckerName), "Eingang");
    public string FehlerordnerVon(string profilName, string druckerName) => Path.Combine(DruckerBasisFuer(profilName), OrdnerKonventionen.Bereinige(druckerName), "Nicht verarbeitet");
    public string AusgabeVorschlagFuer(string profilName) => Path.Combine(AblageBasis(), "E-Rechnungen", OrdnerKonventionen.Bereinige(profilName));
    public string ArchivVorschlagFuer(string profilName) => Path.Combine(AblageBasis(), "Archiv", OrdnerKonventionen.Bereinige(profilName));
    public string BriefpapierOrdnerVon(string profilName, string druckerName) => Path.Combine(ProfilOrdner(profilName), "Briefpapier", OrdnerKonventionen.Bereinige(druckerName));
    public string ZuPruefenOrdnerVon(string profilName, string druckerName) => Path.Combine(DruckerBasisFuer(profilName), OrdnerKonventionen.Bereinige(druckerName), "Zu prüfen");
}
