using System.Globalization;
using System.Text.Json;
using System.IO.Compression;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Datensicherung: eine einzige ZIP-Datei, die die Arbeitsumgebung eines Rechners enthält
/// – Einstellungen, den Lizenzschlüssel und jede Firma, die das Programm kennt, mit Kunden,
/// Belegverlauf und angelernten Layouts. Sie ist für den Rückholfall (Rechner verloren, Platte
/// kaputt, neue Hardware) gedacht und nutzt die bestehende, geprüfte Firmenübergabe
/// (<see cref="FirmenTransfer"/>) als Bausteine: gleiche Namen, gleiche Prüfungen, gleicher Schutz
/// beim Zurückholen.</summary>
public static class Datensicherung
{
    /// <summary>Eintrag im ZIP, an dessen Anwesenheit eine Sicherung erkannt wird.</summary>
    public const string KennungsDatei = "brarito-sicherung.json";

    /// <summary>Endung der Sicherungsdateien.</summary>
    public const string Endung = ".nitsicherung.zip";

    /// <summary>Nach so vielen Tagen ohne Sicherung erinnert das Programm.</summary>
    public const int ErinnerungNachTagen = 30;

    /// <summary>Formatversion der Kennungsdatei.</summary>
    private const int Formatversion = 1;

    private const string FirmenPfad = "Firmen/";
    private const string LizenzEintrag = "Lizenz/lizenz.txt";

    /// <summary>Dateiname für „Backup jetzt“: erkennbar datiert.</summary>
    public static string Dateiname(DateTime? jetzt = null)
        => FormattableString.Invariant($"BRARITO-Sicherung {(jetzt ?? DateTime.Now):yyyy-MM-dd HHmm}{Endung}");

    /// <summary>Datei im Datenumfeld, die den Zeitpunkt der letzten Sicherung hält.</summary>
    public static string StandDatei(Arbeitsumgebung umgebung)
        => Path.Combine(umgebung.DatenBasis(), "letzte-sicherung.txt");

    /// <summary>Schreibt eine Sicherung aller Firmen in <paramref name="zielZip"/>.
    /// Ergebnis: Anzahl gesicherter Firmen.</summary>
    public static int Sichere(Arbeitsumgebung umgebung, string zielZip, DateTime? jetzt = null)
    {
        var firmen = new ProfilVerwaltung(umgebung).LadeAlle().Select(p => p.Name).ToList();

        // The archive is built in a private temp folder and only copied to the target once
        // complete, so a failure midway never leaves a half-written backup at the destination.
        string arbeit = Path.Combine(Path.GetTempPath(), "brarito-sicherung-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(arbeit);
        string tempZip = Path.Combine(arbeit, "sicherung.zip");
        try
        {
            using (var archiv = ZipFile.Open(tempZip, ZipArchiveMode.Create))
            {
                var kennung = new Kennung(Formatversion, ProgrammVersion.Aktuell(), jetzt ?? DateTime.Now,
                                          Arbeitsplatz.Rechner, firmen);
                using (var stream = archiv.CreateEntry(KennungsDatei).Open())
                using (var writer = new StreamWriter(stream))
                    writer.Write(JsonSerializer.Serialize(kennung, Indentiert));

                // Company archives are stored under their index, not their name, so names with
                // characters that are illegal in paths or duplicate in case cannot collide; the
                // real name is read back from each archive on restore.
                for (int i = 0; i < firmen.Count; i++)
                {
                    string firmenzip = Path.Combine(arbeit, $"{i}.nitfirma.zip");
                    FirmenTransfer.Exportiere(umgebung, firmen[i], firmenzip,
                        new FirmenExportOptionen(MitBelegjournal: true, MitAusgabe: false));
                    // The entry goes in uncompressed because the company archive is already
                    // (partly) compressed.
                    archiv.CreateEntryFromFile(firmenzip, FirmenPfad + i + ".nitfirma.zip",
                                               CompressionLevel.NoCompression); // es steckt sowieso (teil-)komprimiertes drin
                }

                string schluessel = Lizenz.SchluesselDatei(umgebung);
                // Without a licence key file the backup is still written, just without the licence
                // entry.
                if (File.Exists(schluessel))
                    archiv.CreateEntryFromFile(schluessel, LizenzEintrag);
            }

            // GetFullPath makes a bare file name resolve to the current directory, so the
            // null-forgiving directory name is not empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zielZip))!);
            File.Copy(tempZip, zielZip, overwrite: true);
        }
        finally
        {
            // Only IOException is swallowed; other cleanup errors still propagate.
            try { Directory.Delete(arbeit, recursive: true); } catch (IOException) { /* Aufräumen ist kein Grund zum Scheitern */ }
        }

        // The timestamp is recorded only after the copy succeeded, so a failed backup never resets
        // the reminder.
        MerkeSicherung(umgebung, jetzt ?? DateTime.Now);
        Protokoll.Info($"Datensicherung geschrieben: {zielZip} ({firmen.Count} Firma/Firmen).");
        return firmen.Count;
    }

    /// <summary>Firmenliste einer Sicherung, ohne sie zu entpacken.</summary>
    public static IReadOnlyList<string> LeseFirmen(string zip)
    {
        using var archiv = ZipFile.OpenRead(zip);
        return LeseKennung(archiv).Firmen;
    }

    /// <summary>Holt alle Firmen aus <paramref name="zip"/> zurück; Firmen, deren Name hier schon
    /// belegt ist, bleiben unberührt und werden als Hinweis gemeldet.</summary>
    public static SicherungsErgebnis HoleZurueck(Arbeitsumgebung umgebung, string zip)
    {
        var angelegt = new List<string>();
        var uebersprungen = new List<string>();
        string arbeit = Path.Combine(Path.GetTempPath(), "brarito-zurueck-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(arbeit);

        try
        {
            using (var archiv = ZipFile.OpenRead(zip))
            {
                var kennung = LeseKennung(archiv);

                // Matching is case-insensitive, so "Muster GmbH" in the backup is skipped when
                // "muster gmbh" already exists.
                var vorhandene = new ProfilVerwaltung(umgebung).LadeAlle().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var eintrag in archiv.Entries.Where(e => e.FullName.StartsWith(FirmenPfad, StringComparison.Ordinal)
                                                              && e.FullName.EndsWith(".nitfirma.zip", StringComparison.OrdinalIgnoreCase)))
                {
                    // A fresh GUID name keeps entry names from the archive out of the local path.
                    string datei = Path.Combine(arbeit, Guid.NewGuid().ToString("N") + ".nitfirma.zip");
                    eintrag.ExtractToFile(datei);
                    string firmenname = FirmenTransfer.LeseFirmenname(datei);
                    if (vorhandene.Contains(firmenname))
                    {
                        uebersprungen.Add("Firma „" + firmenname + "“ gibt es schon – sie bleibt unverändert.");
                        continue;
                    }
                    FirmenImportErgebnis e = FirmenTransfer.Importiere(umgebung, datei, null);
                    angelegt.Add(e.Firma);
                    // Adding the imported name prevents a second entry with the same company from
                    // being imported twice in one run.
                    vorhandene.Add(e.Firma);
                    uebersprungen.AddRange(e.Hinweise.Select(h => e.Firma + ": " + h));
                }

                var lizenzEintrag = archiv.GetEntry(LizenzEintrag);
                // An existing licence key is never overwritten by the one in the backup.
                if (lizenzEintrag is not null && !File.Exists(Lizenz.SchluesselDatei(umgebung)))
                {
                    using var stream = lizenzEintrag.Open();
                    using var reader = new StreamReader(stream);
                    if (Lizenz.SpeichereSchluessel(umgebung, reader.ReadToEnd().Trim(), out _))
                        uebersprungen.Add("Lizenzschlüssel aus der Sicherung übernommen.");
                }
            }
        }
        finally
        {
            try { Directory.Delete(arbeit, recursive: true); } catch (IOException) { /* Aufräumen ist kein Grund zum Scheitern */ }
        }

        Protokoll.Info($"Datensicherung zurückgeholt aus {Path.GetFileName(zip)}: {angelegt.Count} Firma/Firmen angelegt.");
        return new SicherungsErgebnis(angelegt, uebersprungen);
    }

    /// <summary>Zeitpunkt der letzten Sicherung, sonst null.</summary>
    public static DateTime? LetzteSicherung(Arbeitsumgebung umgebung)
    {
        try
        {
            string datei = StandDatei(umgebung);
            // RoundtripKind reads back the "o" format written by MerkeSicherung and keeps its
            // DateTimeKind; an unreadable file counts as no backup.
            return File.Exists(datei) && DateTime.TryParse(File.ReadAllText(datei).Trim(),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var zeit)
                ? zeit : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Meldung, falls nach <see cref="ErinnerungNachTagen"/> Tagen wieder eine Sicherung fällig ist;
    /// sonst null. Entfällt bei gewähltem Datenordner und solange keine Firma eine Vorlagen-Datenbank hat.</summary>
    public static string? Erinnerung(Arbeitsumgebung umgebung, IReadOnlyList<ProfilDatei> firmen, DateTime jetzt)
    {
        // No reminder while a data folder has been chosen, or while no company has a template
        // database yet.
        if (umgebung.GewaehlterDatenordner() is not null
            || !firmen.Any(f => File.Exists(umgebung.TemplateDbFuer(f.Name)))) return null;

        var letzte = LetzteSicherung(umgebung);
        if (letzte is null)
            return "Noch keine Datensicherung: Einstellungen, Kunden und angelernte Layouts liegen nur auf diesem PC. " +
                   "Unter Einstellungen → Programm → „Alles sichern …“.";

        // Counting whole calendar days: backed up on the 1st, today the 31st gives 30, which still
        // needs no reminder; the 32nd gives 31 and does.
        int tage = (int)(jetzt.Date - letzte.Value.Date).TotalDays;
        return tage <= ErinnerungNachTagen ? null
            : $"Letzte Datensicherung vor {tage} Tagen ({letzte.Value:dd.MM.yyyy}). " +
              "Unter Einstellungen → Programm → „Alles sichern …“.";
    }

    private static void MerkeSicherung(Arbeitsumgebung umgebung, DateTime zeit)
    {
        try { DateiSicher.SchreibeText(StandDatei(umgebung), zeit.ToString("o", CultureInfo.InvariantCulture)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Zeitpunkt der Datensicherung nicht gespeichert: " + e.Message);
        }
    }

    private static Kennung LeseKennung(ZipArchive archiv)
    {
        var eintrag = archiv.GetEntry(KennungsDatei)
            ?? throw new InvalidDataException("Die Datei ist keine Datensicherung des E-Rechnungsfux.");
        using var reader = new StreamReader(eintrag.Open());
        var kennung = JsonSerializer.Deserialize<Kennung>(reader.ReadToEnd())
                      ?? throw new InvalidDataException("Datensicherung ohne Kennung.");
        // Older or equal format versions are accepted; only newer ones are refused, because their
        // content may not be understood.
        if (kennung.Format > Formatversion)
            throw new InvalidDataException(
                "Die Sicherung stammt aus einer neueren Programmversion. Bitte zuerst aktualisieren.");
        return kennung;
    }

    private static readonly JsonSerializerOptions Indentiert = new() { WriteIndented = true };

    private sealed record Kennung(int Format, string Programmversion, DateTime Gesichert, string Rechner,
                                  List<string> Firmen);
}
