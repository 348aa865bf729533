/*
 * Keeps learned invoice templates, their version history, lexicon entries, correction counters,
 * learning documents and learning states in one SQLite database, with each template stored as JSON
 * and a few readable columns beside it. The constructor decides whether the database lies on a
 * share; if it does, a per-user local copy is opened instead, and Schreibe wraps every change in a
 * file lock, an in-memory snapshot for rollback and a publish step that copies the local database
 * back to the share. Read methods take the same in-process lock and call Abgleichen before
 * querying. Format versions guard the data: Speichere and Benenne refuse to rewrite states stored
 * in a format newer than this build reads, and readers fall back to older, read-only states.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// SQLite-Ablage der gelernten Vorlagen. Die Vorlage liegt als JSON-Spalte, lesbare Felder
/// als eigene Spalten daneben – so bleiben sie filterbar.
/// </summary>
/// <remarks>
/// Liegt die Ablage auf einer Freigabe, wird mit einer örtlichen Kopie gearbeitet. Änderungen
/// werden unter einer Dateisperre ausgeführt und danach auf der Freigabe veröffentlicht; schlägt
/// eine Änderung fehl, wird der vorherige Stand wiederhergestellt.
/// </remarks>
public sealed partial class SqliteTemplateStore : IDisposable
{
    /// <summary>
    /// One connection, opened in the constructor, serves every query. It is not thread-safe by
    /// itself, so every public method goes through the _sperre lock, either directly or inside
    /// Schreibe.
    /// </summary>
    private readonly SqliteConnection _verbindung;

    /// <summary>
    /// These options are used for every template JSON written here. Speichere decides whether to
    /// add a history entry by comparing the serialized text with the last stored text, so
    /// serializing with different options would make identical content look changed. Relaxed
    /// escaping leaves characters such as umlauts readable in the stored JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptionen = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// This is the highest template format this build can read. Stored states above it are kept but
    /// never rewritten here: Speichere, Benenne and EntferneAlteWortlisten compare against it, and
    /// Kompatibel uses it to pick a readable older state.
    /// </summary>
    private readonly int _bekannteFormatVersion;

    /// <summary>Ordnerkonvention der örtlichen Zwischenspeicherung der Vorlagen-Ablage.</summary>
    public const string ZwischenspeicherOrdnerName = ".vorlagen";

    /// <summary>Pfad der Ablage auf der Freigabe, null wenn die Ablage nicht geteilt ist.</summary>
    private readonly string? _freigabe;
    /// <summary>Pfad der örtlich geöffneten Datenbank: die Ablage selbst oder ihre örtliche Kopie.</summary>
    private readonly string _lokal;

    /// <summary>
    /// This is the nesting depth of Schreibe calls. When it is above zero, a nested change runs
    /// directly, so only the outermost call takes the file lock, takes the snapshot and publishes.
    /// </summary>
    private int _schreibTiefe;
    /// <summary>
    /// The in-process lock shared by readers and Schreibe. Monitor locks are re-entrant, so
    /// SetzeZurueck can call LadeVersion and Speichere while it already holds the lock.
    /// </summary>
    private readonly object _sperre = new();

    /// <summary>
    /// When geteilt is null, IstGeteilt decides. The working directory for the copy comes from
    /// zwischenspeicherOrdner or, failing that, from umgebung, and LokalePfad throws when a shared
    /// store has neither.
    /// </summary>
    public SqliteTemplateStore(string datenbankPfad, int bekannteFormatVersion = 12, bool? geteilt = null,
                               string? zwischenspeicherOrdner = null, Arbeitsumgebung? umgebung = null)
    {
        ArgumentNullException.ThrowIfNull(datenbankPfad);
        _bekannteFormatVersion = bekannteFormatVersion;
        // Liegt die Ablage auf einer Freigabe, wird mit einer örtlichen Kopie gearbeitet.
        _freigabe = (geteilt ?? IstGeteilt(datenbankPfad, umgebung))
            ? Path.GetFullPath(datenbankPfad) : null;
        // On a share, SQLite works on the local copy and the share path is kept only for
        // publishing. Otherwise the given path is opened as it is.
        _lokal = _freigabe is null ? datenbankPfad : LokalePfad(_freigabe, zwischenspeicherOrdner, umgebung);
        // The parent folder of the local file is created first, because opening a SQLite file in a
        // folder that does not exist fails. Example: the default copy folder .vorlagen/<user> may
        // not exist yet on a new workstation.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_lokal)) ?? ".");

        // Pooling is off, so disposing the connection really closes the file handle.
        // DefaultTimeout gives each command up to 30 seconds.
        _verbindung = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = _lokal,
            DefaultTimeout = 30,
            Pooling = false,
        }.ToString());
        _verbindung.Open();
        // The schema is prepared on the opened local file before Abgleichen runs for the first
        // time.
        Vorbereiten();
        Abgleichen(fangeAb: false);
    }

    // ── Schema + erstmaliges Füllen ──

    /// <summary>Richtet die Ablage ein: Schema, Lexikon-Spalte, Bereinigung alter Wortlisten und fehlende Versionen.</summary>
    private void Vorbereiten()
    {
        // The order matters. The tables must exist before the lexikon column is checked, and the
        // word lists are removed before LegeFehlendeVersionenAn copies the current JSON into
        // version 1, so that first version is already the cleaned JSON.
        ErzeugeSchema();
        ErgaenzeLexikonVorlage();
        EntferneAlteWortlisten();
        LegeFehlendeVersionenAn();
    }

    /// <summary>
    /// This is idempotent. A template gets a version 1 only when it has no versions at all, so
    /// running it on every open adds nothing once the history exists. The entry carries the
    /// description 'Bestand' and the template's change time.
    /// </summary>
    private void LegeFehlendeVersionenAn()
    {
        // Vorlagen ohne gespeicherte Versionen (etwa vor der Versionierung angelegt) bekommen
        // ihren aktuellen Stand als Version 1.

        using var cmd = _verbindung.CreateCommand();
        cmd.CommandText = """
            INSERT INTO template_versionen (template_name, version, json, beschreibung, gespeichert_am)
            SELECT t.name, 1, t.json, 'Bestand', t.geaendert_am FROM templates t
            WHERE NOT EXISTS (SELECT 1 FROM template_versionen v WHERE v.template_name = t.name);
            """;
        cmd.ExecuteNonQuery();
    }

    private void ErgaenzeLexikonVorlage()
    {
        // Ältere Datenbanken bekommen die Spalte für vorlagenbezogene Lexikon-Einträge nachgerüstet.
        bool vorhanden = false;
        using (var cmd = _verbindung.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(lexikon)";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                vorhanden |= string.Equals(reader.GetString(1), "vorlage", StringComparison.OrdinalIgnoreCase);
        }

        using var befehl = _verbindung.CreateCommand();
        // The old unique index on (label, rolle) is replaced by one on (label, rolle, vorlage), so
        // one label and role can exist once in general (vorlage '') and once more for each
        // template. The new column defaults to '' rather than NULL because SQLite treats NULLs in
        // a unique index as distinct, and the ON CONFLICT upsert in SpeichereLexikonEintrag would
        // then never fire.
        befehl.CommandText =
            (vorhanden ? "" : "ALTER TABLE lexikon ADD COLUMN vorlage TEXT NOT NULL DEFAULT '';")
            + """
            DROP INDEX IF EXISTS ix_lexikon_label_rolle;
            CREATE UNIQUE INDEX IF NOT EXISTS ix_lexikon_label_rolle_vorlage ON lexikon (label, rolle, vorlage);
            """;
        befehl.ExecuteNonQuery();
    }

    /// <summary>
    /// All matching rows are collected first and the reader is closed; only then are the UPDATE
    /// commands run on the same connection.
    /// </summary>
    private void EntferneAlteWortlisten()
    {
        // Die Wortlisten in Vorlagen sind entfallen; ältere Vorlagen werden einmal neu
        // geschrieben, damit sie nicht mehr im JSON stehen.
        var alle = new List<(long Id, string Json)>();
        using (var cmd = _verbindung.CreateCommand())
        {
            // LIKE is only a cheap pre-filter for JSON that still contains the property name. Rows
            // where the text appears elsewhere are rewritten too, and a round-trip through
            // RechnungTemplate leaves them otherwise as the model reads them.
            cmd.CommandText = "SELECT id, json FROM templates WHERE json LIKE '%\"Woerter\"%'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) alle.Add((reader.GetInt64(0), reader.GetString(1)));
        }
        foreach (var (id, json) in alle)
        {
            var t = JsonSerializer.Deserialize<RechnungTemplate>(json, JsonOptionen); // Woerter ignoriert (entfallene Eigenschaft)
            // States written by a newer format are skipped so this build does not rewrite JSON it
            // cannot fully read. A null result from deserializing, for example the text "null", is
            // skipped as well.
            if (t is null || t.FormatVersion > _bekannteFormatVersion) continue;
            using var upd = _verbindung.CreateCommand();
            upd.CommandText = "UPDATE templates SET json = $json WHERE id = $id";
            upd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(t, JsonOptionen));
            upd.Parameters.AddWithValue("$id", id);
            upd.ExecuteNonQuery();
        }
    }

    private void ErzeugeSchema()
    {
        using var cmd = _verbindung.CreateCommand();
        // Every statement uses IF NOT EXISTS, so opening an existing database leaves its data
        // alone. Several later upserts depend on keys declared here: the UNIQUE name of templates,
        // the unique (template_name, version) index, the composite key of korrektur_zaehler, and
        // lernstand's one row per template.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS templates (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL UNIQUE,
                json TEXT NOT NULL,
                belegart TEXT,
                formular TEXT,
                seitenzahl INTEGER,
                angelegt_am TEXT NOT NULL,
                geaendert_am TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS lerndokumente (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                template_name TEXT NOT NULL,
                dateiname TEXT NOT NULL,
                sha256 TEXT NOT NULL,
                selbsttest_ok INTEGER NOT NULL,
                selbsttest_meldungen TEXT NOT NULL DEFAULT '[]',
                gelernt_am TEXT NOT NULL,
                FOREIGN KEY (template_name) REFERENCES templates(name) ON DELETE CASCADE
            );

            CREATE TABLE IF NOT EXISTS lexikon (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                label TEXT NOT NULL,
                rolle TEXT NOT NULL,
                gruppen TEXT NOT NULL,
                synonyme TEXT NOT NULL DEFAULT '[]',
                erfordert TEXT NOT NULL DEFAULT '[]',
                ausschluss TEXT NOT NULL DEFAULT '[]',
                nur_exakt INTEGER NOT NULL DEFAULT 0,
                angelegt_am TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS template_versionen (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                template_name TEXT NOT NULL,
                version INTEGER NOT NULL,
                json TEXT NOT NULL,
                beschreibung TEXT NOT NULL DEFAULT '',
                gespeichert_am TEXT NOT NULL
            );

            CREATE UNIQUE INDEX IF NOT EXISTS ix_template_versionen
                ON template_versionen (template_name, version);

            CREATE TABLE IF NOT EXISTS korrektur_zaehler (
                template_name TEXT NOT NULL,
                feld TEXT NOT NULL,
                signatur TEXT NOT NULL,
                anzahl INTEGER NOT NULL,
                zuletzt TEXT NOT NULL,
                PRIMARY KEY (template_name, feld, signatur)
            );
            CREATE TABLE IF NOT EXISTS lernstand (
                template_name TEXT NOT NULL,
                fingerabdruck TEXT NOT NULL,
                gespeichert_am TEXT NOT NULL,
                PRIMARY KEY (template_name)
            );
            """;
        cmd.ExecuteNonQuery();
    }

    // ── Vorlagen ──

    public bool Speichere(RechnungTemplate template, string beschreibung = "", bool nurUnveraendert = false)
    {
        // The checks and writes run inside Schreibe. On a share this means they see the state that
        // was just synchronized, under the file lock. A false return means nothing was written.
        return Schreibe(() =>
        {
            // A template marked NurLesbar comes from Kompatibel's fallback to an older state. A
            // stored format above what this build knows means another workstation saved something
            // newer. GespeicherteFormatVersion returns 0 for a new name, so new templates pass
            // this check.
            if (template.NurLesbar || GespeicherteFormatVersion(template.Name) > _bekannteFormatVersion)
            {
                Protokoll.Warnung($"Vorlage '{template.Name}' nicht gespeichert: Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");
                return false;
            }
            // Formatstand auf das setzen, was die Vorlage wirklich braucht.
            template.FormatVersion = template.ErforderlicheFormatVersion();
            // The JSON is produced after FormatVersion has been set, so the stored format is the
            // one the content needs and not whatever the caller had.
            var json = JsonSerializer.Serialize(template, JsonOptionen);
            var jetzt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            // If anything below throws before Commit, disposing the transaction rolls back the
            // upsert and any version rows together.
            using var transaktion = _verbindung.BeginTransaction();

            // GeleseneVersion is the version the caller loaded, or null for a template it believes
            // to be new. AktuelleVersion returns null when the template is missing and the highest
            // version number otherwise. Example: the caller read version 4 and another save added
            // version 5, so 5 != 4 and the save throws.
            if (nurUnveraendert)
            {
                // Optimistische Sperre: Hat in der Zwischenzeit jemand anderes gespeichert,
                // wird nichts überschrieben.
                if (AktuelleVersion(template.Name, transaktion) != template.GeleseneVersion)
                    throw new VorlageGeaendertException(template.Name, template.GeleseneVersion is null);
            }

            using (var cmd = _verbindung.CreateCommand())
            {
                // ON CONFLICT DO UPDATE statt INSERT OR REPLACE, damit angelegt_am erhalten bleibt.
                cmd.CommandText = """
                    INSERT INTO templates (name, json, belegart, formular, seitenzahl, angelegt_am, geaendert_am)
                    VALUES ($name, $json, $belegart, $formular, $seitenzahl, $jetzt, $jetzt)
                    ON CONFLICT(name) DO UPDATE SET
                        json = excluded.json,
                        belegart = excluded.belegart,
                        formular = excluded.formular,
                        seitenzahl = excluded.seitenzahl,
                        geaendert_am = excluded.geaendert_am;
                    """;
                cmd.Parameters.AddWithValue("$name", template.Name);
                cmd.Parameters.AddWithValue("$json", json);
                // belegart is nullable and is stored as SQL NULL. A null FingerprintDaten gives a
                // page count of 1.
                cmd.Parameters.AddWithValue("$belegart", (object?)template.Belegart?.ToString() ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$formular", template.Formular.ToString());
                cmd.Parameters.AddWithValue("$seitenzahl", template.FingerprintDaten?.Seitenzahl ?? 1);
                cmd.Parameters.AddWithValue("$jetzt", jetzt);
                cmd.Transaction = transaktion;
                cmd.ExecuteNonQuery();
            }

            // Versionshistorie: neuer Eintrag nur, wenn sich der Inhalt geändert hat; davor je
            // Formatstufe ein Stand für ältere Programmversionen, solange es noch keinen gibt.
            int letzte;
            string? letzterJson;
            // letzte and letzterJson describe the newest history entry. They stay 0 and null when
            // the template has no history yet.
            using (var cmd = _verbindung.CreateCommand())
            {
                cmd.Transaction = transaktion;
                cmd.CommandText = """
                    SELECT version, json FROM template_versionen
                    WHERE template_name = $name ORDER BY version DESC LIMIT 1
                    """;
                cmd.Parameters.AddWithValue("$name", template.Name);
                letzte = 0;
                letzterJson = null;
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        letzte = reader.GetInt32(0);
                        letzterJson = reader.GetString(1);
                    }
                }
            }

            // For each format stage this records, before anything is inserted, whether the history
            // has no state below that stage. Because it is computed up front, entries added by the
            // loop below do not affect the checks for later stages in the same call.
            var hat = RechnungTemplate.FormatStufen.ToDictionary(
                stufe => stufe.Version, stufe => !HatVersionUnter(template.Name, stufe.Version, transaktion));
            foreach (var stufe in RechnungTemplate.FormatStufen)
            {
                // A compatibility state for a stage is written only if the content changed, the
                // template actually needs at least that stage's format, no state below that stage
                // exists yet, and OhneFormat can produce one. Example: with no history, a template
                // of format 6 and a stage of version 5 gets its reduced state as version 1 first.
                if (letzterJson == json || template.FormatVersion < stufe.Version
                    || !hat[stufe.Version] || template.OhneFormat(stufe.Version, JsonOptionen) is not { } alterStand)
                {
                    continue;
                }
                using var cmd = _verbindung.CreateCommand();
                cmd.Transaction = transaktion;
                cmd.CommandText = """
                    INSERT INTO template_versionen (template_name, version, json, beschreibung, gespeichert_am)
                    VALUES ($name, $version, $json, $beschreibung, $jetzt)
                    """;
                cmd.Parameters.AddWithValue("$name", template.Name);
                // Incrementing letzte here keeps the numbering continuous, so the current state
                // written after this loop gets the next free number.
                cmd.Parameters.AddWithValue("$version", ++letzte);
                cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(alterStand, JsonOptionen));
                cmd.Parameters.AddWithValue("$beschreibung", $"Stand für ältere Programmversionen ({stufe.Beschreibung})");
                cmd.Parameters.AddWithValue("$jetzt", jetzt);
                cmd.ExecuteNonQuery();
            }

            // An unchanged save adds no history entry. Only the templates row and its geaendert_am
            // were updated.
            if (letzterJson != json)
            {
                using var vor = _verbindung.CreateCommand();
                vor.Transaction = transaktion;
                vor.CommandText = """
                    INSERT INTO template_versionen (template_name, version, json, beschreibung, gespeichert_am)
                    VALUES ($name, $version, $json, $beschreibung, $jetzt)
                    """;
                vor.Parameters.AddWithValue("$name", template.Name);
                vor.Parameters.AddWithValue("$version", letzte + 1);
                vor.Parameters.AddWithValue("$json", json);
                // The description defaults to 'Angelernt' only when letzte is still 0, meaning no
                // history and no compatibility state was just inserted; in every other case it
                // defaults to 'Geändert'.
                vor.Parameters.AddWithValue("$beschreibung", string.IsNullOrWhiteSpace(beschreibung)
                    ? (letzte == 0 ? "Angelernt" : "Geändert") : beschreibung);
                vor.Parameters.AddWithValue("$jetzt", jetzt);
                vor.ExecuteNonQuery();
            }

            transaktion.Commit();
            // After commit the template object reflects the version now stored: the new entry's
            // number if one was added, otherwise the previous newest, so the next optimistic save
            // compares against the right value.
            template.GeleseneVersion = letzterJson != json ? letzte + 1 : letzte;
            return true;
        });
    }

    /// <summary>
    /// This returns true as soon as any stored state of the template has a format below the given
    /// one. It is run inside the caller's transaction, so it sees that transaction's own inserts.
    /// </summary>
    private bool HatVersionUnter(string name, int format, SqliteTransaction transaktion)
    {
        using var cmd = _verbindung.CreateCommand();
        cmd.Transaction = transaktion;
        cmd.CommandText = "SELECT json FROM template_versionen WHERE template_name = $name";
        cmd.Parameters.AddWithValue("$name", name);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            if (FormatVersionVon(reader.GetString(0)) < format) return true;
        return false;
    }

    /// <summary>Formatstand des aktuellen Stands, 0 wenn es die Vorlage noch gar nicht gibt.</summary>
    private int GespeicherteFormatVersion(string name)
    {
        using var cmd = _verbindung.CreateCommand();
        cmd.CommandText = "SELECT json FROM templates WHERE name = $name";
        cmd.Parameters.AddWithValue("$name", name);
        // A template that exists always reports at least 1 because FormatVersionVon clamps to 1.
        // Benenne relies on that to treat 0 as 'no such template'.
        return cmd.ExecuteScalar() is string json ? FormatVersionVon(json) : 0;
    }

    /// <summary>
    /// Formatstand aus dem JSON – per JsonDocument, ohne die Vorlage voll einzulesen.
    /// Ohne lesbare Angabe gilt 1.
    /// </summary>
    private static int FormatVersionVon(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only the top-level FormatVersion property is read. Values that are missing, not a
            // JSON number, outside Int32, or below 1 all become 1. Example: 0 or -3 gives 1, 7
            // gives 7.
            return doc.RootElement.TryGetProperty("FormatVersion", out var wert) && wert.TryGetInt32(out var nummer)
                ? Math.Max(1, nummer) : 1;
        }
        catch (JsonException)
        {
            // Text that is not JSON also counts as format 1 instead of failing the caller.
            return 1;
        }
    }

    /// <summary>
    /// Vorlage in einem Stand, den diese Programmversion lesen kann: Ist der aktuelle Stand neuer,
    /// wird der jüngste lesbare ältere Stand (nur lesbar) geliefert, gibt es keinen, null.
    /// </summary>
    private RechnungTemplate? Kompatibel(string name, string json)
    {
        var frisch = Deserialisiere(json);
        // A null result or a readable format is returned as it is, without touching the history.
        if (frisch is null || frisch.FormatVersion <= _bekannteFormatVersion) return frisch;

        using (var versionen = _verbindung.CreateCommand())
        {
            // The history is searched newest first, so the first state that is readable and
            // deserializes is the most recent one this build can use. It is marked NurLesbar,
            // which makes Speichere refuse to write it back over the newer state.
            versionen.CommandText = "SELECT json FROM template_versionen WHERE template_name = $name ORDER BY version DESC";
            versionen.Parameters.AddWithValue("$name", name);
            using var reader = versionen.ExecuteReader();
            while (reader.Read())
            {
                var frueher = reader.GetString(0);
                if (FormatVersionVon(frueher) > _bekannteFormatVersion) continue;
                if (Deserialisiere(frueher) is { } alt) { alt.NurLesbar = true; return alt; }
            }
            // This is reached only when every stored version is too new or fails to deserialize.
            // The caller then gets null, the same as for a missing template.
            Protokoll.Warnung($"Vorlage '{name}' wird nicht verwendet: Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen (kein kompatibler Stand).");
            return null;
        }
    }

    // ── Lernkorrekturen ──

    /// <summary>Zählt eine Korrektur eines Felds mit dieser Signatur und liefert den neuen Zählerstand.</summary>
    public int ZaehleKorrektur(string vorlage, string feld, string signatur)
    {
        // The upsert and the following SELECT run as one command inside Schreibe, so the count
        // returned is the one after this increment. Example: the first correction of a field and
        // signature returns 1, and the third returns 3.
        return Schreibe(() =>
        {
            using var cmd = _verbindung.CreateCommand();
            cmd.CommandText = """
                INSERT INTO korrektur_zaehler (template_name, feld, signatur, anzahl, zuletzt)
                VALUES ($vorlage, $feld, $signatur, 1, $jetzt)
                ON CONFLICT(template_name, feld, signatur) DO UPDATE SET
                    anzahl = anzahl + 1, zuletzt = excluded.zuletzt;
                SELECT anzahl FROM korrektur_zaehler
                WHERE template_name = $vorlage AND feld = $feld AND signatur = $signatur;
                """;
            cmd.Parameters.AddWithValue("$vorlage", vorlage);
            cmd.Parameters.AddWithValue("$feld", feld);
            cmd.Parameters.AddWithValue("$signatur", signatur);
            cmd.Parameters.AddWithValue("$jetzt", DateTime.UtcNow.ToString("o"));
            // ExecuteScalar yields the value from the trailing SELECT, because the INSERT produces
            // no rows.
            return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        });
    }

    /// <summary>Vergisst alle Korrekturstände eines Felds.</summary>
    public void VergissKorrekturen(string vorlage, string feld)
    {
        Schreibe(() =>
        {
            using var cmd = _verbindung.CreateCommand();
            // This removes the counters for every signature of the field in that template.
            // Counting starts again at 1 afterwards.
            cmd.CommandText = "DELETE FROM korrektur_zaehler WHERE template_name = $vorlage AND feld = $feld";
            cmd.Parameters.AddWithValue("$vorlage", vorlage);
            cmd.Parameters.AddWithValue("$feld", feld);
            cmd.ExecuteNonQuery();
        });
    }

    // ── Versionshistorie ──

    /// <summary>Alle Versionen des Formular-Layouts, älteste zuerst.</summary>
    public IReadOnlyList<VorlagenVersion> LadeVersionen(string name)
    {
        lock (_sperre)
        {
            // Every reader calls Abgleichen with fangeAb false before querying, under the same
            // lock that Schreibe uses.
            Abgleichen(fangeAb: false);
            var liste = new List<VorlagenVersion>();
            using var cmd = _verbindung.CreateCommand();
            cmd.CommandText = """
                SELECT version, gespeichert_am, beschreibung FROM template_versionen
                WHERE template_name = $name ORDER BY version
                """;
            cmd.Parameters.AddWithValue("$name", name);
            using var reader = cmd.ExecuteReader();
            // gespeichert_am is written with the round-trip format "o" from UtcNow, so
            // RoundtripKind gives back DateTimes of kind Utc.
            while (reader.Read())
                liste.Add(new VorlagenVersion(
                    name,
                    reader.GetInt32(0),
                    DateTime.Parse(reader.GetString(1), null, DateTimeStyles.RoundtripKind),
                    reader.GetString(2)));
            return liste;
        }
    }

    /// <summary>Eine bestimmte Version einer Vorlage.</summary>
    public RechnungTemplate? LadeVersion(string name, int version)
    {
        lock (_sperre)
        {
            Abgleichen(fangeAb: false);
            using var cmd = _verbindung.CreateCommand();
            cmd.CommandText = "SELECT json FROM template_versionen WHERE template_name = $name AND version = $version";
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$version", version);
            // The JSON is deserialized as it is, without a format check and without NurLesbar.
            // ZuruecksetzenGehtNicht is the check callers use before restoring.
            return cmd.ExecuteScalar() is string json ? Deserialisiere(json) : null;
        }
    }

    /// <summary>Grund, warum nicht auf diese Version zurückgesetzt werden kann (Stand aus einer neueren Programmversion), sonst null.</summary>
    public string? ZuruecksetzenGehtNicht(string name, int version)
    {
        lock (_sperre)
        {
            Abgleichen(fangeAb: false);
            using var cmd = _verbindung.CreateCommand();
            cmd.CommandText = "SELECT json FROM template_versionen WHERE template_name = $name AND version = $version";
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$version", version);
            // A missing version also returns null, so null here does not prove the version exists.
            // SetzeZurueck handles that through LadeVersion.
            return cmd.ExecuteScalar() is string json && FormatVersionVon(json) > _bekannteFormatVersion
                ? $"Version {version} stammt aus einer neueren Programmversion – bitte dort zurücksetzen"
                : null;
        }
    }

    /// <summary>
    /// Setzt die Vorlage auf einen früheren Stand zurück. Der alte Stand bleibt in der Historie
    /// erhalten und kommt als neue Version hinzu. <c>true</c>, wenn zurückgesetzt wurde,
    /// <c>false</c>, wenn diese Version nicht lesbar ist oder es sie gar nicht gibt.
    /// </summary>
    public bool SetzeZurueck(string name, int version) => SetzeZurueck(name, version, null) is not null;

    /// <summary>
    /// Prüft und setzt in einem Schritt unter der Schreibsperre auf eine frühere Version zurück.
    /// <paramref name="erwartet"/> ist die Version, von der der Aufrufer ausgeht: hat die Ablage eine andere,
    /// wurde sie in der Zwischenzeit anderswo geändert – dann wird nichts überschrieben (Exception).
    /// Liefert die nun gültige Version, null beim Misserfolg (Grund im Protokoll).
    /// </summary>
    public int? SetzeZurueck(string name, int version, int? erwartet)
    {
        // Check, load and save all happen inside one Schreibe call. The nested Speichere therefore
        // runs at a write depth above zero, without taking the file lock again or publishing
        // separately.
        return Schreibe(() =>
        {
            if (ZuruecksetzenGehtNicht(name, version) is { } grund)
            {
                Protokoll.Warnung($"Vorlage '{name}' nicht auf Version {version} zurückgesetzt: {grund}.");
                return null;
            }

            // A version that does not exist, or whose JSON deserializes to null, ends the reset
            // with null and nothing is written.
            if (LadeVersion(name, version) is not { } alt) return null;
            // The caller's expected version replaces the number carried in the old JSON, so the
            // optimistic check in Speichere compares the store against what the caller last saw.
            if (erwartet is { } letzte) alt.GeleseneVersion = letzte;

            // The old state is written as a new history entry through the normal save path.
            // Example: resetting from version 7 to version 3 stores version 3's JSON as version 8,
            // unless it equals version 7's JSON, and returns 8.
            return Speichere(alt, $"Zurückgesetzt auf Version {version}", nurUnveraendert: erwartet is not null)
                ? alt.GeleseneVersion
                : null;
        });
    }

    /// <summary>Ersetzt die Lerndokumente einer Vorlage.</summary>
    public void SpeichereLerndokumente(string templateName, IReadOnlyList<(string Datei, string Sha256, bool SelbsttestOk, IReadOnlyList<string> Meldungen)> dokumente)
    {
        Schreibe(() =>
        {
            // The delete and all inserts share one transaction, so readers never see a template
            // with only part of its learning documents. An empty list just clears them.
            using var transaktion = _verbindung.BeginTransaction();
            using (var del = _verbindung.CreateCommand())
            {
                del.Transaction = transaktion;
                del.CommandText = "DELETE FROM lerndokumente WHERE template_name = $name";
                del.Parameters.AddWithValue("$name", templateName);
                del.ExecuteNonQuery();
            }

            var jetzt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            foreach (var dokument in dokumente)
            {
                using var cmd = _verbindung.CreateCommand();
                cmd.Transaction = transaktion;
                cmd.CommandText = """
                    INSERT INTO lerndokumente
                        (template_name, dateiname, sha256, selbsttest_ok, selbsttest_meldungen, gelernt_am)
                    VALUES ($name, $datei, $sha, $ok, $meldungen, $jetzt);
                    """;
                cmd.Parameters.AddWithValue("$name", templateName);
                cmd.Parameters.AddWithValue("$datei", dokument.Datei);
                cmd.Parameters.AddWithValue("$sha", dokument.Sha256);
                cmd.Parameters.AddWithValue("$ok", dokument.SelbsttestOk ? 1 : 0);
                // The messages are stored as a JSON array, matching the column default '[]'.
                cmd.Parameters.AddWithValue("$meldungen", JsonSerializer.Serialize(dokument.Meldungen, JsonOptionen));
                cmd.Parameters.AddWithValue("$jetzt", jetzt);
                cmd.ExecuteNonQuery();
            }

            transaktion.Commit();
        });
    }

    /// <summary>
    /// Aktuelle Versionsnummer einer Vorlage (für offene Ansichten),
    /// null wenn es die Vorlage nicht gibt.
    /// </summary>
    public int? VersionVon(string name)
    {
        lock (_sperre)
        {
            Abgleichen(fangeAb: false);
            return AktuelleVersion(name);
        }
    }

    /// <summary>Höchste Versionsnummer der Vorlage, null wenn es die Vorlage nicht gibt.</summary>
    private int? AktuelleVersion(string name, SqliteTransaction? transaktion = null)
    {
        // A missing templates row yields no row at all, so the result is null. A template with no
        // history yields 0 through COALESCE. Example: a template just created outside Speichere
        // reports 0, and an unknown name reports null.
        using var cmd = _verbindung.CreateCommand();
        cmd.Transaction = transaktion;
        cmd.CommandText = """
            SELECT (SELECT COALESCE(MAX(version), 0) FROM template_versionen WHERE template_name = $name)
            FROM templates WHERE name = $name
            """;
        cmd.Parameters.AddWithValue("$name", name);
        return cmd.ExecuteScalar() is {} ergebnis and not DBNull
            ? Convert.ToInt32(ergebnis, CultureInfo.InvariantCulture) : null;
    }

    public RechnungTemplate? Lade(string name)
    {
        lock (_sperre)
        {
            Abgleichen(fangeAb: false);
            using var cmd = _verbindung.CreateCommand();
            cmd.CommandText = "SELECT json FROM templates WHERE name = $name";
            cmd.Parameters.AddWithValue("$name", name);
            // Only the current JSON is read here. If it is too new, Kompatibel may return an older
            // read-only state instead.
            if (cmd.ExecuteScalar() is not string json) return null;
            var vorlage = Kompatibel(name, json);
            // GeleseneVersion is the store's newest version number even when Kompatibel returned
            // an older read-only state, so the number describes the store and not the state
            // returned.
            if (vorlage is not null) vorlage.GeleseneVersion = AktuelleVersion(name);
            return vorlage;
        }
    }

    /// <summary>Alle lesbaren Vorlagen mit ihrer aktuellen Versionsnummer.</summary>
    public IReadOnlyList<RechnungTemplate> LadeAlle()
    {
        lock (_sperre)
        {
            Abgleichen(fangeAb: false);
            var liste = new List<RechnungTemplate>();
            // The newest version number is queried together with the templates, instead of one
            // AktuelleVersion call per template.
            using var cmd = _verbindung.CreateCommand();
            // Je Vorlage die höchste Versionsnummer gleich mit abfragen.
            cmd.CommandText = """
                SELECT t.name, t.json, (SELECT COALESCE(MAX(v.version), 0) FROM template_versionen v WHERE v.template_name = t.name)
                FROM templates t ORDER BY t.name
                """;
            var roh = new List<(string Name, string Json, int Version)>();
            // The whole list is read into memory first. Kompatibel issues its own queries on the
            // same connection for templates that are too new.
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) roh.Add((reader.GetString(0), reader.GetString(1), reader.GetInt32(2)));

            foreach (var (name, json, version) in roh)
            {
                // Skipping removes templates with no readable state from the result, so the list
                // can be shorter than the templates table.
                if (Kompatibel(name, json) is not { } vorlage) continue; // neuer als die App → nicht verwendbar
                vorlage.GeleseneVersion = version;
                liste.Add(vorlage);
            }

            return liste;
        }
    }

    /// <summary>
    /// Benennt ein Layout um, samt Historie, Korrekturzählern, Lerndokumenten, Lernstand und
    /// Lexikon-Einträgen. Liefert null bei Erfolg, sonst den Grund.
    /// </summary>
    public string? Benenne(string alt, string neu)
    {
        // A null or whitespace-only name is refused before anything is locked or written.
        neu = (neu ?? string.Empty).Trim();
        if (neu.Length == 0)
            return "Bitte einen Namen eingeben.";
        return Schreibe(() =>
        {
            // Renaming to the identical name does nothing and counts as success, but a change only
            // in case goes on through the full rename.
            if (string.Equals(alt, neu, StringComparison.Ordinal)) return null;
            // FormatVersionVon never returns 0 for a stored template, so 0 means the old name does
            // not exist, for example because another workstation deleted it.
            if (GespeicherteFormatVersion(alt) == 0)
                return "Das Layout gibt es nicht mehr.";

            using (var cmd = _verbindung.CreateCommand())
            {
                // Names collide case-insensitively, but the template itself is excluded, so
                // "Muster" can become "MUSTER" while another template called "muster" would block
                // it.
                cmd.CommandText = "SELECT COUNT(*) FROM templates WHERE name = $neu COLLATE NOCASE AND name <> $alt";
                cmd.Parameters.AddWithValue("$neu", neu);
                cmd.Parameters.AddWithValue("$alt", alt);
                if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                    return "Es gibt schon ein Layout mit diesem Namen.";
            }

            // Every history entry is collected for rewriting because each stored JSON carries the
            // template name inside it as well.
            var versionen = new List<(long Id, string Json)>();
            using (var cmd = _verbindung.CreateCommand())
            {
                cmd.CommandText = "SELECT id, json FROM template_versionen WHERE template_name = $alt";
                cmd.Parameters.AddWithValue("$alt", alt);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) versionen.Add((reader.GetInt64(0), reader.GetString(1)));
            }

            string? aktuell;
            using (var cmd = _verbindung.CreateCommand())
            {
                cmd.CommandText = "SELECT json FROM templates WHERE name = $alt";
                cmd.Parameters.AddWithValue("$alt", alt);
                aktuell = cmd.ExecuteScalar() as string;
            }

            // Renaming rewrites every stored JSON through this build's model, so it is refused
            // when the current state or any history entry is in a newer format.
            if (aktuell is null
                || FormatVersionVon(aktuell) > _bekannteFormatVersion
                || versionen.Any(v => FormatVersionVon(v.Json) > _bekannteFormatVersion))
                return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";

            // All renames below share one transaction, so the template, its history, counters,
            // learning documents, learning state and lexicon entries move together or not at all.
            using var transaktion = _verbindung.BeginTransaction();

            // Every statement gets both $alt and $neu. Callers add further parameters through the
            // callback.
            void Aendere(string sql, Action<SqliteCommand>? parameter = null)
            {
                using var cmd = _verbindung.CreateCommand();
                cmd.Transaction = transaktion;
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$alt", alt);
                cmd.Parameters.AddWithValue("$neu", neu);
                parameter?.Invoke(cmd);
                cmd.ExecuteNonQuery();
            }

            string UmNamen(string stand)
            {
                var vorlage = Deserialisiere(stand);
                // A state that deserializes to null is kept as it is; only its row's template_name
                // changes.
                if (vorlage is null) return stand;
                vorlage.Name = neu;
                return JsonSerializer.Serialize(vorlage, JsonOptionen);
            }

            Aendere(
                "UPDATE templates SET name = $neu, json = $json, geaendert_am = $jetzt WHERE name = $alt",
                b =>
                {
                    b.Parameters.AddWithValue("$json", UmNamen(aktuell));
                    b.Parameters.AddWithValue("$jetzt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                });
            foreach (var (id, json) in versionen)
                Aendere("UPDATE template_versionen SET template_name = $neu, json = $json WHERE id = $id",
                    b =>
                    {
                        b.Parameters.AddWithValue("$json", UmNamen(json));
                        b.Parameters.AddWithValue("$id", id);
                    });
            Aendere("UPDATE lerndokumente SET template_name = $neu WHERE template_name = $alt");
            Aendere("UPDATE korrektur_zaehler SET template_name = $neu WHERE template_name = $alt");
            Aendere("UPDATE lernstand SET template_name = $neu WHERE template_name = $alt");
            // OR REPLACE settles a clash on the unique (label, rolle, vorlage) index: if the new
            // name already owns an entry with the same label and role, that existing row is
            // deleted and the renamed one takes its place.
            Aendere("UPDATE OR REPLACE lexikon SET vorlage = $neu WHERE vorlage = $alt");

            transaktion.Commit();
            return null;
        });
    }

    /// <summary>Löscht ein Layout samt Lerndokumenten, Versionshistorie, Korrekturzählern und Lernstand; auch die ihm vorbehaltenen Lexikon-Einträge gehen damit unter.</summary>
    public bool Loesche(string name)
    {
        return Schreibe(() =>
        {
            // History, counters, learning state, documents and template-specific lexicon entries
            // are deleted explicitly in one transaction, before the templates row itself.
            using var transaktion = _verbindung.BeginTransaction();
            using var cmd = _verbindung.CreateCommand();
            cmd.Transaction = transaktion;
            // The condition $name <> '' keeps an empty name from matching the general lexicon
            // entries, which are stored with vorlage ''.
            cmd.CommandText = """
                DELETE FROM template_versionen WHERE template_name = $name;
                DELETE FROM korrektur_zaehler WHERE template_name = $name;
                DELETE FROM lernstand WHERE template_name = $name;
                DELETE FROM lerndokumente WHERE template_name = $name;
                DELETE FROM lexikon WHERE vorlage = $name AND $name <> '';
                DELETE FROM templates WHERE name = $name;
                """;
            cmd.Parameters.AddWithValue("$name", name);
            // The result is true only when ExecuteNonQuery reports a positive row count for the
            // batch. A name with nothing stored reports false.
            var ok = cmd.ExecuteNonQuery() > 0;
            transaktion.Commit();
            return ok;
        });
    }

    // ── Lexikon ──

    private static RechnungTemplate? Deserialisiere(string json) => JsonSerializer.Deserialize<RechnungTemplate>(json, JsonOptionen);

    /// <summary>Gelernte Lexikon-Einträge.</summary>
    public IReadOnlyList<LexikonEintrag> LadeLexikon()
    {
        lock (_sperre)
        {
            Abgleichen(fangeAb: false);
            var liste = new List<LexikonEintrag>();
            using var cmd = _verbindung.CreateCommand();
            // Ordering by id returns entries in insertion order. An upsert keeps the row's id, so
            // updated entries keep their place.
            cmd.CommandText = "SELECT label, rolle, gruppen, synonyme, erfordert, ausschluss, nur_exakt, vorlage FROM lexikon ORDER BY id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Enum.TryParse also accepts numeric strings, so a stored "99" would parse to an
                // undefined value. IsDefined drops such rows, together with names that do not
                // parse.
                if (!Enum.TryParse<LexikonRolle>(reader.GetString(1), out var rolle)
                    || !Enum.IsDefined(rolle)) continue;
                // The four list columns hold JSON string arrays. A stored JSON null becomes an
                // empty list in LeseStringListe, and vorlage '' becomes null again.
                liste.Add(new LexikonEintrag
                {
                    Label = reader.GetString(0),
                    Rolle = rolle,
                    Gruppen = LeseStringListe(reader.GetString(2)),
                    Synonyme = LeseStringListe(reader.GetString(3)),
                    Erfordert = LeseStringListe(reader.GetString(4)),
                    Ausschluss = LeseStringListe(reader.GetString(5)),
                    NurExakt = reader.GetInt32(6) != 0,
                    Vorlage = reader.GetString(7) is { Length: > 0 } v ? v : null,
                });
            }

            return liste;
        }
    }

    public void SpeichereLexikonEintrag(LexikonEintrag eintrag)
    {
        Schreibe(() =>
        {
            // Validation runs inside the write, so on a share it happens under the file lock.
            ArgumentNullException.ThrowIfNull(eintrag);
            if (string.IsNullOrWhiteSpace(eintrag.Label))
                throw new ArgumentException("Lexikon-Eintrag ohne Label.", nameof(eintrag));
            using var cmd = _verbindung.CreateCommand();
            // A conflict on (label, rolle, vorlage) updates the existing row and leaves
            // angelegt_am as first written.
            cmd.CommandText = """
                INSERT INTO lexikon (label, rolle, gruppen, synonyme, erfordert, ausschluss, nur_exakt, angelegt_am, vorlage)
                VALUES ($label, $rolle, $gruppen, $synonyme, $erfordert, $ausschluss, $nurExakt, $jetzt, $vorlage)
                ON CONFLICT(label, rolle, vorlage) DO UPDATE SET
                    gruppen = excluded.gruppen,
                    synonyme = excluded.synonyme,
                    erfordert = excluded.erfordert,
                    ausschluss = excluded.ausschluss,
                    nur_exakt = excluded.nur_exakt;
                """;
            cmd.Parameters.AddWithValue("$label", eintrag.Label.Trim());
            cmd.Parameters.AddWithValue("$rolle", eintrag.Rolle.ToString());
            cmd.Parameters.AddWithValue("$gruppen", JsonSerializer.Serialize(eintrag.Gruppen, JsonOptionen));
            cmd.Parameters.AddWithValue("$synonyme", JsonSerializer.Serialize(eintrag.Synonyme, JsonOptionen));
            cmd.Parameters.AddWithValue("$erfordert", JsonSerializer.Serialize(eintrag.Erfordert, JsonOptionen));
            cmd.Parameters.AddWithValue("$ausschluss", JsonSerializer.Serialize(eintrag.Ausschluss, JsonOptionen));
            cmd.Parameters.AddWithValue("$nurExakt", eintrag.NurExakt ? 1 : 0);
            cmd.Parameters.AddWithValue("$jetzt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            // A missing template is stored as '' rather than NULL, so general entries also take
            // part in the unique index and the upsert.
            cmd.Parameters.AddWithValue("$vorlage", eintrag.Vorlage?.Trim() ?? string.Empty);
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Löscht den Lexikon-Eintrag zu Label und Rolle, der für <paramref name="vorlage"/> bzw.
    /// (ohne Vorlagenangabe) allgemein gilt.
    /// </summary>
    public bool LoescheLexikonEintrag(string label, LexikonRolle rolle, string? vorlage = null)
    {
        return Schreibe(() =>
        {
            using var cmd = _verbindung.CreateCommand();
            // The trimming matches SpeichereLexikonEintrag. A null vorlage targets the general
            // entry stored with ''.
            cmd.CommandText = "DELETE FROM lexikon WHERE label = $label AND rolle = $rolle AND vorlage = $vorlage";
            cmd.Parameters.AddWithValue("$label", label.Trim());
            cmd.Parameters.AddWithValue("$rolle", rolle.ToString());
            cmd.Parameters.AddWithValue("$vorlage", vorlage?.Trim() ?? string.Empty);
            return cmd.ExecuteNonQuery() > 0;
        });
    }

    private static List<string> LeseStringListe(string json)
        => JsonSerializer.Deserialize<List<string>>(json, JsonOptionen) ?? [];

    // ── Lernstände ──

    /// <summary>Gespeicherter Lernstand (Fingerabdruck) einer Vorlage, null wenn keiner vorliegt.</summary>
    public IReadOnlyList<string>? LadeLernStand(string vorlage)
    {
        lock (_sperre)
        {
            Abgleichen(fangeAb: false);
            using var cmd = _verbindung.CreateCommand();
            cmd.CommandText = "SELECT fingerabdruck FROM lernstand WHERE template_name = $vorlage";
            cmd.Parameters.AddWithValue("$vorlage", vorlage);
            // A row that exists but holds JSON null returns an empty list, while a missing row
            // returns null. Callers can tell 'never stored' from 'stored empty'.
            return cmd.ExecuteScalar() is string json
                ? JsonSerializer.Deserialize<List<string>>(json) ?? []
                : null;
        }
    }

    public void SpeichereLernStand(string vorlage, IReadOnlyList<string> fingerabdruck)
    {
        Schreibe(() =>
        {
            using var cmd = _verbindung.CreateCommand();
            cmd.CommandText = """
                INSERT INTO lernstand (template_name, fingerabdruck, gespeichert_am)
                VALUES ($vorlage, $fingerabdruck, $jetzt)
                ON CONFLICT(template_name) DO UPDATE SET
                    fingerabdruck = excluded.fingerabdruck, gespeichert_am = excluded.gespeichert_am;
                """;
            cmd.Parameters.AddWithValue("$vorlage", vorlage);
            // The list is stored as a JSON array using the default serializer options.
            // LadeLernStand reads it back the same way.
            cmd.Parameters.AddWithValue("$fingerabdruck", JsonSerializer.Serialize(fingerabdruck));
            cmd.Parameters.AddWithValue("$jetzt", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Only the connection is released. Nothing is published here; publishing happens at the end of
    /// each change in Schreibe.
    /// </summary>
    public void Dispose() => _verbindung.Dispose();

    // ══════════════════════════════════════════════════════════════════════════════════════
    // Gemeinsame Ablage auf einer Freigabe
    //
    // SQLite arbeitet auf Netzlaufwerken nicht verlässlich. Daher wird örtlich auf einer Kopie
    // gelesen und geschrieben; jede Änderung wird unter einer Dateisperre auf der Freigabe
    // veröffentlicht, und der zuletzt veröffentlichte Stand (Zeitstempel und Länge) wird gemerkt.
    // ══════════════════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Liegt die Datei auf einer Freigabe? UNC-Pfade und Netzlaufwerke gelten als geteilt,
    /// außerdem alles unter dem gewählten Datenordner der Arbeitsumgebung.
    /// </summary>
    public static bool IstGeteilt(string datenbankPfad, Arbeitsumgebung? umgebung = null)
    {
        // UNC-Pfad (\\server\share\..., //server/share/...) ist unter Windows wie Unix immer eine Freigabe.
        if (datenbankPfad.StartsWith(@"\\", StringComparison.Ordinal) || datenbankPfad.StartsWith("//", StringComparison.Ordinal))
            return true;

        // The full path resolves relative paths against the current directory, so the drive and
        // the folder checks below look at the actual location.
        var absolut = Path.GetFullPath(datenbankPfad);

        if (OperatingSystem.IsWindows())
        {
            // Only plain drive roots of length 3 such as "D:\" are asked for their drive type.
            // Other roots skip straight to the working-environment check.
            var wurzel = Path.GetPathRoot(absolut); // "D:\"
            if (wurzel is { Length: 3 } && char.IsLetter(wurzel[0]))
            {
                try
                {
                    // If the drive cannot be queried, the exceptions listed are swallowed and the
                    // decision falls to the chosen data folder.
                    if (new DriveInfo(wurzel).DriveType == DriveType.Network)
                        return true;
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
                {
                    // nicht abfragbares Laufwerk → weiter mit der Arbeitsumgebung
                }
            }
        }

        // Oder liegt die Datei unter dem gewählten Datenordner der Arbeitsumgebung?
        var grund = umgebung?.GewaehlterDatenordner();
        // Without an environment or a chosen data folder, a local, non-UNC path counts as not
        // shared.
        if (grund is null)
            return false;
        // A separator is appended so the prefix test matches whole folder names. Example: a data
        // folder D:\Daten does not claim D:\Daten2\vorlagen.db, but it does claim
        // D:\Daten\x\vorlagen.db.
        var wurzelAbs = Path.GetFullPath(grund).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        // The comparison ignores case only on Windows, where paths are case-insensitive.
        return absolut.StartsWith(wurzelAbs, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    // ── Örtliche Kopie je Arbeitsplatz ──

    /// <summary>Pfad der örtlichen Kopie einer Ablage auf der Freigabe, je Benutzer und Freigabepfad eindeutig.</summary>
    private static string LokalePfad(string freigabe, string? ordner, Arbeitsumgebung? umgebung)
    {
        // The default folder is <ArbeitsplatzBasis>/.vorlagen/<cleaned user name>, which separates
        // users who share a workstation base.
        ordner ??= Path.Combine(
            (umgebung ?? throw new InvalidOperationException(
                "Vorlagen-Datenbank auf der Freigabe ohne Arbeitsumgebung: Ordner der lokalen Kopie unbekannt."))
                .ArbeitsplatzBasis(),
            ZwischenspeicherOrdnerName,
            OrdnerKonventionen.Bereinige(Environment.UserName));
        // The share path is upper-cased before hashing, so spellings that differ only in case map
        // to the same local copy. The first 12 hex characters of the SHA-256 digest are kept.
        var zeichen = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(freigabe.ToUpperInvariant())))[..12];
        // Den Namen des übergeordneten Ordners mitführen, damit die Kopien lesbar unterscheidbar bleiben.
        var oberordner = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(freigabe)) ?? string.Empty);
        // The readable part is the name of the folder two levels above the file. Example:
        // \\srv\daten\Firma\Vorlagen\vorlagen.db gives "Firma-" followed by the 12 hash characters
        // and ".db". Without such a folder, only the hash is used.
        var name = string.IsNullOrWhiteSpace(oberordner) ? zeichen : OrdnerKonventionen.Bereinige(oberordner) + "-" + zeichen;
        return Path.Combine(ordner, name + ".db");
    }

    // ── Gemerkter Stand der Freigabe ──

    private void ErzeugeStandTabelle()
    {
        // The table is created lazily on every access. It lives only in the local copy and holds
        // one row per share path.
        using var cmd = _verbindung.CreateCommand();
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS freigabe_stand (quelle TEXT PRIMARY KEY, stand TEXT NOT NULL)";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Zuletzt mit der Freigabe abgeglichener Stand, leer wenn noch keiner gemerkt ist.</summary>
    private string LokalerStand()
    {
        // An empty string means no synchronized state has been recorded yet for this share path.
        ErzeugeStandTabelle();
        using var cmd = _verbindung.CreateCommand();
        cmd.CommandText = "SELECT stand FROM freigabe_stand WHERE quelle = $quelle";
        // _freigabe is the key, so a local copy only recognizes stand values recorded for that
        // share path.
        cmd.Parameters.AddWithValue("$quelle", _freigabe);
        return cmd.ExecuteScalar() as string ?? string.Empty;
    }

    private void SetzeLokalenStand(string stand)
    {
        // The value is either the stand text from StandVon, empty when the share file was missing,
        // or the marker "veraltet" written by Schreibe after a failed change.
        ErzeugeStandTabelle();
        using var cmd = _verbindung.CreateCommand();
        cmd.CommandText = """
            INSERT INTO freigabe_stand (quelle, stand) VALUES ($quelle, $stand)
            ON CONFLICT(quelle) DO UPDATE SET stand = excluded.stand
            """;
        cmd.Parameters.AddWithValue("$quelle", _freigabe);
        cmd.Parameters.AddWithValue("$stand", stand);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A file's stand is its last write time in UTC ticks and its length, joined by a colon. A
    /// missing file gives null. Refresh makes sure the values are read from disk now.
    /// </summary>
    private static string? StandVon(string pfad)
    {
        var info = new FileInfo(pfad);
        info.Refresh();
        return info.Exists ? $"{info.LastWriteTimeUtc.Ticks}:{info.Length}" : null;
    }

    /// <summary>Sichert die örtliche Datenbank in eine Sicherungsdatei daneben und liefert deren Pfad.</summary>
    private string SichereLokaleKopie()
    {
        // Existing backups are never overwritten: if the plain name is taken, a name with a local
        // timestamp down to milliseconds is used.
        var ziel = _lokal + ".vor-leeren.bak";
        // Gibt es die Sicherung schon, bekommt die neue einen Zeitstempel im Namen.
        if (File.Exists(ziel))
            ziel = _lokal + ".vor-leeren-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".bak";
        // The variable opened here is the backup target. BackupDatabase copies the open local
        // database into it through SQLite's online backup.
        using var quelle = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ziel, Pooling = false }.ToString());
        quelle.Open();
        _verbindung.BackupDatabase(quelle);
        return ziel;
    }

    /// <summary>
    /// The source is opened with read, write and delete sharing so the copy succeeds while others
    /// hold the file. FileMode.CreateNew throws if the target already exists.
    /// </summary>
    private static void KopiereGeteilt(string quelle, string ziel)
    {
        // Auch lesbar, während andere die Datei offen haben.
        using var datei = new FileStream(quelle, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var hinein = new FileStream(ziel, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        datei.CopyTo(hinein);
    }

    /// <summary>
    /// Only IO and access errors are swallowed. A file that cannot be deleted simply stays behind.
    /// </summary>
    private static void LoescheStill(string pfad)
    {
        try { File.Delete(pfad); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Aufräumen ist nicht entscheidend.
        }
    }

    /// <summary>Zahl der Änderungen seit dem Öffnen der Verbindung.</summary>
    private long Aenderungen()
    {
        // total_changes() counts the rows changed by INSERT, UPDATE and DELETE since the
        // connection opened. Schreibe compares two readings to tell whether a change wrote
        // anything.
        using var cmd = _verbindung.CreateCommand();
        cmd.CommandText = "SELECT total_changes()";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This adapts a change without a result to the generic Schreibe so both take the same lock,
    /// nesting and publish path.
    /// </summary>
    private void Schreibe(Action aenderung)
    {
        Schreibe(() =>
        {
            aenderung();
            return true;
        });
    }

    /// <summary>
    /// Führt eine Änderung aus. Liegt die Ablage auf einer Freigabe, geschieht das unter einer
    /// Dateisperre nach einem Abgleich; hat die Änderung etwas geändert, wird die Datenbank danach
    /// veröffentlicht.
    /// <para>
    /// Schlägt die Änderung fehl, wird der gemerkte Stand als veraltet markiert und der Ausgangsstand
    /// wiederhergestellt; die Ausnahme wird weitergegeben.
    /// </para>
    /// </summary>
    private T Schreibe<T>(Func<T> aenderung)
    {
        lock (_sperre)
        {
            // In the unshared case, and for nested calls, the depth is still counted. Inner
            // Schreibe calls made by this change then also run directly.
            if (_freigabe is null || _schreibTiefe > 0)
            {
                // Nicht geteilt oder schon innerhalb einer Änderung: direkt ausführen.
                _schreibTiefe++;
                try { return aenderung(); }
                finally { _schreibTiefe--; }
            }

            // The file lock on the share is held until the method returns, covering the
            // synchronization, the change and publishing. Abgleichen runs with fangeAb true here,
            // unlike the readers.
            using var sperre = DateiSicher.Sperre(_freigabe);
            Abgleichen(fangeAb: true);
            // Ausgangsstand im Speicher sichern, um ihn bei einem Fehlschlag wiederherzustellen.
            using var arbeitskopie = new SqliteConnection("Data Source=:memory:");
            // The snapshot is an in-memory SQLite database filled through the online backup. It
            // exists only for the duration of this change.
            arbeitskopie.Open();
            _verbindung.BackupDatabase(arbeitskopie);
            // The baseline is taken after Abgleichen, so rows written while synchronizing do not
            // count as changes and do not trigger publishing.
            var ausgangslage = Aenderungen();
            _schreibTiefe++;
            try
            {
                var ergebnis = aenderung();
                // Only a change that altered rows is published. Example: Speichere refusing a
                // newer layout, or deleting a name that does not exist, leaves the share
                // untouched.
                if (Aenderungen() != ausgangslage)
                    Veroeffentliche();
                return ergebnis;
            }
            catch
            {
                // Gemerkten Stand als veraltet markieren, dann den Ausgangsstand zurückholen.
                try { SetzeLokalenStand("veraltet"); }
                catch (SqliteException)
                {
                    // Markieren fehlgeschlagen: trotzdem zurückholen.
                }
                // The marker was written once before the restore so it survives if the restore
                // fails. The restore copies the whole snapshot back, including the freigabe_stand
                // row from before the change, so the marker has to be written a second time.
                try
                {
                    arbeitskopie.BackupDatabase(_verbindung);
                    SetzeLokalenStand("veraltet");
                }
                catch (SqliteException)
                {
                    // Zurückholen fehlgeschlagen: die ursprüngliche Ausnahme wird weitergegeben.
                }
                // The original exception always reaches the caller; failures while marking or
                // restoring are swallowed.
                throw;
            }
            finally
            {
                // The depth is lowered in every case, so a later call from the same thread takes
                // the full locked path again.
                _schreibTiefe--;
            }
        }
    }

    /// <summary>
    /// Schreibt die örtliche Datenbank über eine Zwischendatei auf die Freigabe und merkt sich
    /// deren neuen Stand.
    /// </summary>
    private void Veroeffentliche()
    {
        // The temporary file lives next to the local copy and gets a GUID name, so concurrent
        // publishes on one workstation do not collide.
        var veroeffentlichPfad = Path.Combine(Path.GetDirectoryName(_lokal)!, "senden-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // The local database is first written to a complete standalone file through the online
            // backup, and that file, not the live database, is then copied.
            using (var quelle = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = veroeffentlichPfad, Pooling = false,
            }.ToString()))
            {
                quelle.Open();
                _verbindung.BackupDatabase(quelle);
            }

            if (File.Exists(_freigabe + "-journal"))
                File.Delete(_freigabe + "-journal"); // DELETE-Modus-Reste am Ziel stören sonst eine Folgemessung
            // After DateiSicher.Kopiere, the share's new time and length are recorded, so the
            // stand recorded locally matches the file just published. A file missing at that point
            // records an empty stand.
            DateiSicher.Kopiere(veroeffentlichPfad, _freigabe!);
            SetzeLokalenStand(StandVon(_freigabe!) ?? string.Empty);
        }
        finally
        {
            // The temporary file is removed whether or not publishing succeeded. An exception from
            // the copy still reaches Schreibe, whose catch path restores the snapshot.
            LoescheStill(veroeffentlichPfad);
        }
    }
}
