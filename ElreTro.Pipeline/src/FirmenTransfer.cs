using System.IO.Compression;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Eine Firma mit allem, was dazugehört, als Datei zum Mitnehmen — für den Wechsel auf einen anderen
/// Rechner.
/// <para>
/// Mit geht der ganze Firmenordner (Profil, Vorlagen, Zuordnungen, Lernstatistik …), das Belegjournal nur,
/// wenn erbeten, und auf Wunsch der Ausgabeordner.
/// </para>
/// <para>Der Import legt die Firma unter dem exportierten oder einem neuen Namen an. Drucker, deren Name schon bei
/// einer anderen Firma vorkommt, werden ausgeschaltet; belegte Ports bekommen einen freien. Die Windows-Drucker
/// selbst gehören zum Rechner und sind dort nachträglich anzulegen.</para>
/// <para>Die Datenbank wandert als konsistente Kopie (SQLite-Sicherung), nicht mit zusammengekniffenen
/// Augen von der Platte — eine laufende Firma des alten Rechners blockiert die Datei nicht.</para>
/// </summary>
public static class FirmenTransfer
{
    /// <summary>
    /// Name of the identification entry at the archive root; its presence is what makes a zip count
    /// as a company export at import.
    /// </summary>
    public const string KennungsDatei = "brarito-firma.json";
    public const string Endung = ".nitfirma.zip";
    /// <summary>
    /// Import refuses archives whose Format is higher than this, so raise it only when the archive
    /// layout changes incompatibly.
    /// </summary>
    private const int Formatversion = 1;
    private const string AusgabeEintrag = "Ausgabe/";
    private static readonly JsonSerializerOptions Indentiert = new() { WriteIndented = true };

    private sealed record Kennung(
        int Format, string Firma, string Programmversion, DateTime Exportiert, string Rechner);

    public static void Exportiere(Arbeitsumgebung umgebung, string firma, string zielZip,
        FirmenExportOptionen? optionen = null)
    {
        // Without options the journal goes along and the output folder stays behind.
        optionen ??= new FirmenExportOptionen(true, false);
        var firmenOrdner = umgebung.ProfilOrdner(firma);
        if (!File.Exists(umgebung.ProfilDateiFuer(firma)))
            throw new InvalidOperationException($"Firma '{firma}' gibt es nicht.");
        var firmenDb = umgebung.TemplateDbFuer(firma);

        string? db = null;
        try
        {
            // Erst die DB als stimmiges Bild ziehen, dann packen — ein Abgleich zwischen Kopie und Original
            // könnte sonst mitten in einer Schreibtransaktion zu sehen sein.
            if (File.Exists(firmenDb))
            {
                // A fresh temp file per export, so two exports running at once never share a
                // backup target.
                db = Path.Combine(Path.GetTempPath(), $"brarito-export-{Guid.NewGuid():N}.db");
                SichereDatenbank(firmenDb, db);
            }
            // ZipArchiveMode.Create needs a new file; an old archive at this path is replaced, not
            // merged.
            if (File.Exists(zielZip)) File.Delete(zielZip);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zielZip))!);
            using var archiv = ZipFile.Open(zielZip, ZipArchiveMode.Create);

            var kennung = new Kennung(Formatversion, firma, ProgrammVersion.Aktuell(), DateTime.Now, Arbeitsplatz.Rechner);
            using (var kkStream = archiv.CreateEntry(KennungsDatei).Open())
            using (var writer = new StreamWriter(kkStream))
                writer.Write(JsonSerializer.Serialize(kennung, Indentiert));

            // Rohdaten komplett mit, samt Unterordnern — ohne die DB selbst und ohne Journal- und Temp-Dateien.
            var bjOrdner = umgebung.BelegJournalOrdner(firma);
            foreach (var datei in Directory.EnumerateFiles(firmenOrdner, "*", SearchOption.AllDirectories))
            {
                // The live database file is skipped here because the backup copy is added under
                // the same entry name below.
                if (Path.GetFullPath(datei).Equals(Path.GetFullPath(firmenDb), StringComparison.OrdinalIgnoreCase)) continue;
                // Journal and temp files belong to open transactions or half-written saves and
                // would be inconsistent on the other machine.
                if (datei.EndsWith("-journal", StringComparison.OrdinalIgnoreCase)
                    || datei.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                if (!optionen.MitBelegjournal && IstUnter(datei, bjOrdner)) continue;
                FuegeHinzu(archiv, datei, "Firma/" + Path.GetRelativePath(firmenOrdner, datei).Replace('\\', '/'));
            }
            // Entry name comes from the original database path, so the copy lands where the
            // company expects its database after import.
            if (db != null)
                FuegeHinzu(archiv, db, "Firma/" + Path.GetRelativePath(firmenOrdner, firmenDb).Replace('\\', '/'));

            var ausgabe = umgebung.AusgabeVorschlagFuer(firma);
            if (optionen.MitAusgabe && Directory.Exists(ausgabe))
                foreach (var datei in Directory.EnumerateFiles(ausgabe, "*", SearchOption.AllDirectories))
                    FuegeHinzu(archiv, datei, AusgabeEintrag + Path.GetRelativePath(ausgabe, datei).Replace('\\', '/'));
        }
        finally
        {
            // Cleanup failure is swallowed so it cannot hide an exception from the export itself.
            if (db != null) { try { File.Delete(db); } catch (IOException) { } }
        }
        Protokoll.Info($"Firma '{firma}' exportiert: {zielZip}");
    }

    /// <summary>Der Name, unter dem die Firma exportiert wurde — für den Importdialog, der bei Namenskonflikt fragt.</summary>
    public static string LeseFirmenname(string zip)
    {
        using var archiv = ZipFile.OpenRead(zip);
        return LeseKennung(archiv).Firma;
    }

    public static FirmenImportErgebnis Importiere(Arbeitsumgebung umgebung, string zip,
        string? neuerName = null)
    {
        using var archiv = ZipFile.OpenRead(zip);
        var kennung = LeseKennung(archiv);

        // An empty or whitespace-only new name falls back to the exported name.
        var name = string.IsNullOrWhiteSpace(neuerName) ? kennung.Firma : neuerName.Trim();
        var firmenOrdner = umgebung.ProfilOrdner(name);
        if (File.Exists(umgebung.ProfilDateiFuer(name)))
            throw new InvalidOperationException(
                $"Die Firma '{name}' gibt es schon. Bitte einen anderen Namen wählen.");

        // Die Drucker der übrigen Firmen, bevor die neue dazukommt.
        var verwaltung = new ProfilVerwaltung(umgebung);
        // Loaded before extraction, so the imported company's own printers are not counted as
        // clashes with themselves.
        var alleDrucker = verwaltung.LadeAlleDrucker();

        var hinweise = new List<string>();

        // Jeder Pfad muss in seinem Ordner bleiben (Zip-Slip).
        foreach (var eintrag in archiv.Entries)
        {
            // Directory entries carry no data; folders are created from file paths.
            if (eintrag.FullName.EndsWith('/')) continue;
            string ziel, rest;
            if (eintrag.FullName.StartsWith("Firma/", StringComparison.Ordinal))
            {
                ziel = firmenOrdner;
                rest = eintrag.FullName["Firma/".Length..];
            }
            else if (eintrag.FullName.StartsWith(AusgabeEintrag, StringComparison.Ordinal))
            {
                ziel = umgebung.AusgabeVorschlagFuer(name);
                rest = eintrag.FullName[AusgabeEintrag.Length..];
            }
            else continue;
            var zielDatei = Path.GetFullPath(Path.Combine(ziel, rest));
            // The trailing separator stops a sibling such as "FirmaX" from passing as inside
            // "Firma"; a path escaping via ".." throws before anything is written.
            if (!zielDatei.StartsWith(Path.GetFullPath(ziel) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Ungültiger Pfad im Export: {eintrag.FullName}");
            Directory.CreateDirectory(Path.GetDirectoryName(zielDatei)!);
            eintrag.ExtractToFile(zielDatei, overwrite: true);
        }

        var zielProfil = ProfilDatei.Lade(umgebung.ProfilDateiFuer(name));
        zielProfil.Name = name;
        // Grows inside the loop, so two printers in the same import with the same port also get
        // separated.
        var belegtePorts = alleDrucker.Select(d => d.Item2.Port).ToHashSet();
        foreach (var drucker in zielProfil.Drucker)
        {
            if (alleDrucker.Any(d => string.Equals(d.Item2.Name, drucker.Name, StringComparison.OrdinalIgnoreCase)))
            {
                drucker.Aktiv = false;
                hinweise.Add($"Drucker '{drucker.Name}' gibt es schon bei einer anderen Firma – er ist ausgeschaltet. Bitte umbenennen und einschalten.");
            }
            // Port 0 is never treated as taken or reassigned.
            if (drucker.Port != 0 && belegtePorts.Contains(drucker.Port))
            {
                var alterPort = drucker.Port;
                // Search for a free port starts at 9610.
                var neuerPort = verwaltung.FreierPort(WindowsDruckerVerwaltung.StandardPort);
                while (belegtePorts.Contains(neuerPort)) neuerPort = verwaltung.FreierPort(neuerPort + 1);
                drucker.Port = neuerPort;
                hinweise.Add($"Drucker '{drucker.Name}': Port {alterPort} war belegt, neu: {drucker.Port}.");
            }
            belegtePorts.Add(drucker.Port);
            foreach (var ordner in new[] { drucker.Ausgabeordner?.Pfad, drucker.Archiv?.Pfad, drucker.LastschriftOrdner })
            {
                if (!string.IsNullOrWhiteSpace(ordner) && !Directory.Exists(ordner))
                    hinweise.Add($"Drucker '{drucker.Name}': Ordner '{ordner}' gibt es hier nicht – bitte prüfen.");
            }
        }
        // Saved even without conflicts, because the name in the profile must match the name it was
        // imported under.
        zielProfil.Speichere(umgebung.ProfilDateiFuer(name));
        if (zielProfil.Drucker.Count > 0)
            hinweise.Add("Die Windows-Drucker gehören zum PC: unter Einstellungen → Drucker je Drucker „Windows-Drucker einrichten“.");

        Protokoll.Info($"Firma '{name}' importiert aus {Path.GetFileName(zip)} (exportiert {kennung.Exportiert:dd.MM.yyyy} auf {kennung.Rechner}).");
        return new FirmenImportErgebnis(name, hinweise);
    }

    private static Kennung LeseKennung(ZipArchive archiv)
    {
        var eintrag = archiv.GetEntry(KennungsDatei)
                      ?? throw new InvalidDataException("Die Datei ist kein Firmen-Export des E-Rechnungsfux.");
        using var reader = new StreamReader(eintrag.Open());
        var kennung = JsonSerializer.Deserialize<Kennung>(reader.ReadToEnd())
                      ?? throw new InvalidDataException("Firmen-Export ohne Kennung.");
        // Older or equal formats are read; only newer ones are refused.
        if (kennung.Format > Formatversion)
            throw new InvalidDataException("Der Export stammt aus einer neueren Programmversion. Bitte zuerst aktualisieren.");
        // Checked here so that both reading the name and importing fail before any file is
        // extracted.
        if (archiv.GetEntry("Firma/profil.json") == null)
            throw new InvalidDataException("Im Export fehlen die Einstellungen der Firma (profil.json).");
        return kennung;
    }

    /// <summary>Konsistente Datei-zu-Datei-Kopie (SQLite-Backup) — danach werden die Pools geleert.</summary>
    private static void SichereDatenbank(string quelle, string ziel)
    {
        // Read-only and without pooling so the source is not held open after the backup.
        var quellString = new SqliteConnectionStringBuilder { DataSource = quelle, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
        var zielString = new SqliteConnectionStringBuilder { DataSource = ziel, Pooling = false }.ToString();
        using (var from = new SqliteConnection(quellString))
        using (var to = new SqliteConnection(zielString))
        {
            from.Open();
            to.Open();
            from.BackupDatabase(to);
        }
        // Clears pooled handles that could still lock the temp copy, which is deleted right after.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>„Unter" heißt: direkt darin oder in einem Ordner darin (ein Ordner „Beleg" darf nicht als Prefix von „Belege" durchgehen).</summary>
    private static bool IstUnter(string datei, string ordner)
    {
        var d = Path.GetFullPath(datei);
        var o = Path.GetFullPath(ordner);
        return d.StartsWith(o + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ohne File.Exists-Abfrage: zwischen Prüfung und Lesen kann die -journal-Datei verschwinden.</summary>
    private static void FuegeHinzu(ZipArchive archiv, string datei, string name)
    {
        FileStream quelle;
        // FileShare.ReadWrite lets files still opened for writing by a running company be read.
        try { quelle = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return; }
        using (quelle)
        using (var ziel = archiv.CreateEntry(name, CompressionLevel.Optimal).Open())
            quelle.CopyTo(ziel);
    }
}
