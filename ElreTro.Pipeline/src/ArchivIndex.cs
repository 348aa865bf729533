/*
 * Keeps a SQLite search index over the archive chain entries: one row per computer and entry
 * number holding the fingerprint, key fields and the full entry as JSON, plus a table with the
 * highest synchronised number per computer. Oeffne creates the folder and schema and runs an
 * integrity check; on a SqliteException it deletes the file and recreates it empty, and Abgleiche
 * or NeuAufbauen then fill it from the chain folders. Abgleiche reads, per subfolder, only the
 * files numbered consecutively after the stored number. Queries match on the lowercased document
 * number and turn the stored JSON back into ArchivEintrag.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>Suchindex aller Archiv-Einträge – SQLite neben <c>archiv.sqlite</c>.
/// Die Kettendateien bleiben die Wahrheit: der Index überlebt seinen eigenen Verlust (<see cref="NeuAufbauen"/>).</summary>
internal sealed class ArchivIndex : IDisposable
{
    private readonly SqliteConnection _db;

    /// <summary>
    /// SQL condition that limits queries to the entry kinds that count as a version; NeuesteFassung
    /// and Kennt append it, while Zahlen repeats the same list literally, so both places have to
    /// change together.
    /// </summary>
    private const string NurFassungen = "art IN ('Erstellt', 'ErneutErstellt', 'Uebernommen')";

    private ArchivIndex(SqliteConnection db) => _db = db;

    /// <summary>Öffnet den Index. Ist er beschädigt, wird er gelöscht und leer neu angelegt.</summary>
    public static ArchivIndex Oeffne(string datei)
    {
        // Resolving to a full path first means a bare file name still yields a directory, the
        // working directory, to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei))!);
        try
        {
            // A damaged file shows up as a SqliteException, either from SQLite itself or thrown by
            // Erzeuge when the integrity check does not report ok.
            return Erzeuge(datei);
        }
        catch (SqliteException e)
        {
            // Die Kettendateien sind die Wahrheit – der Index wird daraus neu aufgebaut.
            Protokoll.Warnung("Belegarchiv: Suchindex beschädigt (" + e.Message + ") – wird aus den Kettendateien neu aufgebaut.");
            // Releases any pooled handles so File.Delete can remove the file; if the second
            // Erzeuge fails too, its exception propagates to the caller.
            SqliteConnection.ClearAllPools();
            File.Delete(datei);
            return Erzeuge(datei);
        }
    }

    private static ArchivIndex Erzeuge(string datei)
    {
        SqliteConnection db = new(new SqliteConnectionStringBuilder
        {
            DataSource = datei,
            DefaultTimeout = 30,
            Pooling = false,   // sonst hält ein Pool die Datei über den Ablaufschlupf hinaus offen
        }.ToString());
        try
        {
            db.Open();
            using SqliteCommand kopf = db.CreateCommand();
            // All statements are idempotent, so opening an existing index keeps its rows;
            // quick_check returns the single row ok for an intact file, and only the first row it
            // returns is examined.
            kopf.CommandText = """
                CREATE TABLE IF NOT EXISTS kette (rechner TEXT PRIMARY KEY, letzte_nr INTEGER NOT NULL);
                CREATE TABLE IF NOT EXISTS eintrag (
                    rechner TEXT NOT NULL, nr INTEGER NOT NULL, fingerabdruck TEXT NOT NULL,
                    art TEXT NOT NULL, zeit TEXT NOT NULL, belegart TEXT NOT NULL, beleg TEXT NOT NULL,
                    version INTEGER NOT NULL, xml TEXT NOT NULL, json TEXT NOT NULL,
                    PRIMARY KEY (rechner, nr));
                CREATE INDEX IF NOT EXISTS eintrag_beleg ON eintrag (belegart, beleg);
                PRAGMA quick_check;
                """;
            using SqliteDataReader pruefung = kopf.ExecuteReader();
            if (pruefung.Read() && !string.Equals(pruefung.GetString(0), "ok", StringComparison.OrdinalIgnoreCase))
                throw new SqliteException("Index-Prüfung: " + pruefung.GetString(0), 11);
            return new ArchivIndex(db);
        }
        catch
        {
            // Closes the connection on any failure so the file is no longer held when Oeffne
            // deletes it.
            db.Dispose();
            throw;
        }
    }

    /// <summary>Schließt die Verbindung – sonst bleibt die Datei unter Windows gesperrt.</summary>
    public void Dispose() => _db.Dispose();

    /// <summary>Alle Ketten im Ordner abgleichen – nur Einträge hinter der zuletzt bekannten Nummer werden gelesen,
    /// der Normalfall bleibt günstig. Ohne den Ordner geschieht nichts.</summary>
    public void Abgleiche(string kettenOrdner)
    {
        if (!Directory.Exists(kettenOrdner))
            return;
        foreach (string verzeichnis in Directory.GetDirectories(kettenOrdner))
        {
            // The subfolder name is the computer key in both tables.
            string rechner = Path.GetFileName(verzeichnis);
            int letzte = LetzteNummer(rechner);
            SortedDictionary<int, string> nummern = Belegarchiv.KettenNummern(verzeichnis);
            using SqliteTransaction transaktion = _db.BeginTransaction();
            int aktuell = letzte;
            // Walks strictly consecutive numbers: with a stored 4 and files 5, 6 and 8, it indexes
            // 5 and 6, stops at the missing 7 and stores 6; entry 8 follows once 7 exists.
            while (nummern.TryGetValue(aktuell + 1, out string? datei))
            {
                byte[] rohdaten = File.ReadAllBytes(datei);
                ArchivEintrag? eintrag = Belegarchiv.LeseEintrag(rohdaten);
                // An unreadable entry ends this chain's pass; the entries before it are still
                // committed.
                if (eintrag == null)
                    break;
                // The fingerprint is the checksum of the raw file bytes, which Fingerabdruck later
                // returns.
                Fuege(rechner, eintrag, Belegarchiv.Pruefsumme(rohdaten), transaktion);
                aktuell++;
            }
            // Fuege already raises the stored number through MAX; this sets it exactly, and only
            // when at least one entry was read.
            if (aktuell != letzte)
                SetzeLetzte(rechner, aktuell, transaktion);
            transaktion.Commit();
        }
    }

    /// <summary>Den Index leeren und aus allen Kettendateien neu aufbauen – der Ausweg nach einer Beschädigung.</summary>
    public void NeuAufbauen(string kettenOrdner)
    {
        using (SqliteCommand leeren = _db.CreateCommand())
        {
            // Emptying both tables makes LetzteNummer return 0 for every computer, so Abgleiche
            // reads each chain from number 1 again.
            leeren.CommandText = "DELETE FROM eintrag; DELETE FROM kette;";
            leeren.ExecuteNonQuery();
        }
        Abgleiche(kettenOrdner);
    }

    /// <summary>Einen geschriebenen Eintrag einsortieren – auf Wunsch in einer laufenden Transaktion.</summary>
    public void Fuege(string rechner, ArchivEintrag eintrag, string fingerabdruck, SqliteTransaction? transaktion = null)
    {
        using SqliteCommand befehl = _db.CreateCommand();
        befehl.Transaction = transaktion;
        // INSERT OR REPLACE lets the same computer and number be written again without a key
        // conflict; the MAX in the upsert never lowers letzte_nr, so a direct call with Nr 7 over
        // a stored 4 stores 7, and the next Abgleiche starts at 8.
        befehl.CommandText = """
            INSERT OR REPLACE INTO eintrag (rechner, nr, fingerabdruck, art, zeit, belegart, beleg, version, xml, json)
            VALUES ($rechner, $nr, $fingerabdruck, $art, $zeit, $belegart, $beleg, $version, $xml, $json);
            INSERT INTO kette (rechner, letzte_nr) VALUES ($rechner, $nr)
                ON CONFLICT (rechner) DO UPDATE SET letzte_nr = MAX(letzte_nr, excluded.letzte_nr);
            """;
        befehl.Parameters.AddWithValue("$rechner", rechner);
        befehl.Parameters.AddWithValue("$nr", eintrag.Nr);
        befehl.Parameters.AddWithValue("$fingerabdruck", fingerabdruck);
        befehl.Parameters.AddWithValue("$art", eintrag.Art.ToString());
        // Time is stored as round-trip text, and ORDER BY zeit sorts that text as a string.
        befehl.Parameters.AddWithValue("$zeit", eintrag.Zeit.ToString("o", CultureInfo.InvariantCulture));
        befehl.Parameters.AddWithValue("$belegart", eintrag.Belegart);
        // The document number is lowercased here and in every lookup, so it matches regardless of
        // case; belegart is compared exactly.
        befehl.Parameters.AddWithValue("$beleg", eintrag.Beleg.ToLowerInvariant());
        befehl.Parameters.AddWithValue("$version", eintrag.Version);
        befehl.Parameters.AddWithValue("$xml", eintrag.XmlPruefsumme);
        // The full entry is serialised so Lies can rebuild it without reading the chain file.
        befehl.Parameters.AddWithValue("$json", JsonSerializer.Serialize(eintrag, Belegarchiv.JsonOptionen));
        befehl.ExecuteNonQuery();
    }

    /// <summary>Zahl des zuletzt abgeglichenen Eintrags je Rechner – Quelle der Lückenprüfung.</summary>
    public int LetzteNummer(string rechner)
    {
        using SqliteCommand befehl = _db.CreateCommand();
        befehl.CommandText = "SELECT letzte_nr FROM kette WHERE rechner = $rechner";
        befehl.Parameters.AddWithValue("$rechner", rechner);
        // No row gives null, so an unknown computer counts as 0; SQLite returns integers as long.
        return befehl.ExecuteScalar() is long n ? (int)n : 0;
    }

    private void SetzeLetzte(string rechner, int nr, SqliteTransaction transaktion)
    {
        using SqliteCommand befehl = _db.CreateCommand();
        befehl.Transaction = transaktion;
        // Unlike the upsert in Fuege, this overwrites the stored number without MAX.
        befehl.CommandText = "INSERT INTO kette (rechner, letzte_nr) VALUES ($rechner, $nr) ON CONFLICT (rechner) DO UPDATE SET letzte_nr = excluded.letzte_nr";
        befehl.Parameters.AddWithValue("$rechner", rechner);
        befehl.Parameters.AddWithValue("$nr", nr);
        befehl.ExecuteNonQuery();
    }

    /// <summary>Fingerabdruck eines Eintrags aus dem Index – <see langword="null"/>, wenn der Index ihn nicht kennt.</summary>
    public string? Fingerabdruck(string rechner, int nr)
    {
        using SqliteCommand befehl = _db.CreateCommand();
        befehl.CommandText = "SELECT fingerabdruck FROM eintrag WHERE rechner = $rechner AND nr = $nr";
        // The name goes through Bereinige here, while Fuege and Abgleiche store it as given.
        befehl.Parameters.AddWithValue("$rechner", OrdnerKonventionen.Bereinige(rechner));
        befehl.Parameters.AddWithValue("$nr", nr);
        return befehl.ExecuteScalar() as string;
    }

    /// <summary>Neueste annehmende Fassung eines Belegs – Version, bei Gleichstand die spätere Zeit.</summary>
    public ArchivEintrag? NeuesteFassung(string belegart, string beleg) => Lies(
        "SELECT json FROM eintrag WHERE belegart = $belegart AND beleg = $beleg AND " + NurFassungen + " ORDER BY version DESC, zeit DESC LIMIT 1",
        ("$belegart", belegart), ("$beleg", beleg.ToLowerInvariant()))
        .FirstOrDefault();

    /// <summary>Liegt dieses XML schon annehmend im Archiv?</summary>
    public bool Kennt(string belegart, string beleg, string xmlPruefsumme)
    {
        using SqliteCommand befehl = _db.CreateCommand();
        // True when at least one accepting version of this document carries the same XML checksum.
        befehl.CommandText = "SELECT COUNT(*) FROM eintrag WHERE belegart = $belegart AND beleg = $beleg AND xml = $xml AND " + NurFassungen;
        befehl.Parameters.AddWithValue("$belegart", belegart);
        befehl.Parameters.AddWithValue("$beleg", beleg.ToLowerInvariant());
        befehl.Parameters.AddWithValue("$xml", xmlPruefsumme);
        return befehl.ExecuteScalar() is long n && n > 0;
    }

    /// <summary>Alle Einträge – quer über Rechner und Ketten, Zeitfolge.</summary>
    public IReadOnlyList<ArchivEintrag> Alle() => Lies("SELECT json FROM eintrag ORDER BY zeit, rechner, nr");

    /// <summary>Zahlen für den Überblick – ohne jede JSON-Auflösung.</summary>
    public (int Abdrucke, int Belege) Zahlen()
    {
        using SqliteCommand befehl = _db.CreateCommand();
        // Concatenating belegart and beleg with a separator counts each document once across all
        // its versions.
        befehl.CommandText = "SELECT COUNT(*), COUNT(DISTINCT belegart || '|' || beleg) FROM eintrag WHERE art IN ('Erstellt', 'ErneutErstellt', 'Uebernommen')";
        using SqliteDataReader zeile = befehl.ExecuteReader();
        return zeile.Read() ? (zeile.GetInt32(0), zeile.GetInt32(1)) : (0, 0);
    }

    /// <summary>
    /// Runs the query, reads the JSON from the first column and skips rows that deserialise to
    /// null.
    /// </summary>
    private List<ArchivEintrag> Lies(string sql, params (string Name, object Wert)[] parameter)
    {
        using SqliteCommand befehl = _db.CreateCommand();
        befehl.CommandText = sql;
        foreach ((string name, object wert) in parameter)
            befehl.Parameters.AddWithValue(name, wert);
        List<ArchivEintrag> treffer = [];
        using SqliteDataReader zeilen = befehl.ExecuteReader();
        while (zeilen.Read())
            if (JsonSerializer.Deserialize<ArchivEintrag>(zeilen.GetString(0), Belegarchiv.JsonOptionen) is { } eintrag)
                treffer.Add(eintrag);
        return treffer;
    }
}
