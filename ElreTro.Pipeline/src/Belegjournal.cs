/*
 * Keeps a per-profile journal of processed print jobs as JSON lines in the journal folder's .jsonl
 * files, and reads it back for display. Every writer builds a BelegJournalEintrag and passes it to
 * Haenge: successes, holds and errors, test prints, rejections and hand-overs (both through
 * SchreibeAbgang), and retrieved failures. Lese and LeseDatei collect the entries from all files
 * since a given time, skipping blank or unparsable lines. NurNeuesterStandMitAnzahl reduces this
 * raw history to one current state per input file, merges repeated created receipts of the same
 * name, and flags created receipts that were later recognised as not being an invoice. Stand gives
 * a cheap fingerprint of the journal files, so callers can detect changes without parsing them.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Belegjournal je Profil: ein Satz je Vorgang als JSON-Zeile in den <c>*.jsonl</c>-Dateien des Journalordners.
/// </summary>
public static partial class BelegJournal
{
    private static readonly object Sperre = new();
    /// <summary>
    /// Enums are read as their names, and null properties are left out when written with these
    /// options, so entries without a hold carry no hold kind or parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Optionen = new()
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Hängt den Ausgang einer Verarbeitung an das Journal an.</summary>
    public static void Schreibe(
        Arbeitsumgebung umgebung, string profilName, string druckerName, string eingangsPdf, VerarbeitungsBericht bericht)
    {
        // Halt: Art und Parameter nur bei einem Haltgrund
        var eintrag = new BelegJournalEintrag(
            DateTime.Now, profilName, druckerName, Path.GetFileName(eingangsPdf),
            bericht.Erfolgreich ? BelegStatus.Erstellt
                : bericht.WartetAufPruefung ? BelegStatus.Wartet
                : BelegStatus.Fehler,
            bericht.Belegname, bericht.KundeName, bericht.Brutto, bericht.Erfolgreich ? bericht.ZielPdf : string.Empty,
            bericht.Erfolgreich ? string.Empty : bericht.Fehler, bericht.VerwendetesTemplate ?? string.Empty,
            bericht.Erfolgreich ? bericht.ArchivDatei ?? string.Empty : string.Empty,
            Arbeitsplatz.Rechner, Arbeitsplatz.Benutzer(),
            bericht.Erfolgreich ? bericht.Pruefung : string.Empty,
            bericht.Erfolgreich ? ArchivVersionen.Pruefsumme(bericht.ZielPdf) : string.Empty,
            bericht.Erfolgreich ? bericht.ArchivVersion : 0,
            bericht.Erfolgreich ? null : ArtVon(bericht.Halt),
            bericht.Erfolgreich || ArtVon(bericht.Halt) is null ? null : bericht.Halt.Parameter,
            bericht.ZuZahlen);
        // The entry above sets the status from the report: success gives Erstellt, otherwise a
        // pending review gives Wartet, and anything else gives Fehler. The target path, archive
        // file, check text, checksum of the target PDF and archive version are filled only on
        // success, and the error text only on failure.
        Haenge(umgebung, profilName, eintrag);
    }

    /// <summary>
    /// A missing hold and HaltArt.Keine both become null. Schreibe uses that null to drop the hold
    /// parameters as well.
    /// </summary>
    private static HaltArt? ArtVon(HaltGrund halt)
        => halt is null || halt.Art == HaltArt.Keine ? null : halt.Art;

    /// <summary>
    /// Testdruck: hält fest, dass ein Druck angekommen ist und Port und Dienst arbeiten.
    /// </summary>
    public static void SchreibeTestdruck(Arbeitsumgebung umgebung, string profilName, string druckerName, string eingangsPdf)
        => Haenge(umgebung, profilName, new BelegJournalEintrag(DateTime.Now, profilName, druckerName, Path.GetFileName(eingangsPdf),
            BelegStatus.Testdruck, "Testdruck", string.Empty, 0, string.Empty,
            "Testdruck angekommen – Port und Dienst arbeiten.", string.Empty, string.Empty, Arbeitsplatz.Rechner, Arbeitsplatz.Benutzer(), string.Empty, string.Empty, 0, null, null, null));

    /// <summary>Ein im Prüffenster verworfener Beleg.</summary>
    public static void SchreibeVerworfen(Arbeitsumgebung umgebung, string profilName, string druckerName, string eingangsPdf, string grund)
        => SchreibeAbgang(umgebung, profilName, druckerName, eingangsPdf,
            string.IsNullOrWhiteSpace(grund) ? "Im Prüffenster verworfen." : "Im Prüffenster verworfen – " + grund);

    /// <summary>Ein an eine andere Firma zur Prüfung übergebener Beleg.</summary>
    public static void SchreibeUebergeben(Arbeitsumgebung umgebung, string profilName, string druckerName, string eingangsPdf, string zielFirma)
        => SchreibeAbgang(umgebung, profilName, druckerName, eingangsPdf,
            "An Firma „" + zielFirma + "“ übergeben (dort in „Zu prüfen“).");

    /// <summary>Ein fehlgeschlagener Beleg, der zur erneuten Prüfung zurückgeholt wurde.</summary>
    public static void SchreibeZurueckgeholt(Arbeitsumgebung umgebung, BelegJournalEintrag fehler, string neuerEingang, string grund)
        => Haenge(umgebung, fehler.Profil, fehler with
        {
            Zeit = DateTime.Now, Eingang = neuerEingang, Status = BelegStatus.Wartet, Datei = string.Empty, Hinweis = grund,
            Rechner = Arbeitsplatz.Rechner, Benutzer = Arbeitsplatz.Benutzer()
        });

    /// <summary>
    /// Used by both SchreibeVerworfen and SchreibeUebergeben, so a hand-over is also journaled with
    /// status Verworfen and told apart only by its note.
    /// </summary>
    private static void SchreibeAbgang(Arbeitsumgebung umgebung, string profilName, string druckerName, string eingangsPdf, string hinweis)
    {
        var eingang = Path.GetFileName(eingangsPdf);
        BelegJournalEintrag wartend = null;
        try
        {
            // Looks for the newest waiting entry of the same input file name within the last 60
            // days, ignoring case, to copy its receipt data. Lese already catches IO errors
            // itself, so this catch covers any other failure; it only warns, and the entry is
            // still written.
            wartend = Lese(umgebung, profilName, DateTime.Now.AddDays(-60))
                .Where(e => e.Status == BelegStatus.Wartet && string.Equals(e.Eingang, eingang, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.Zeit)
                .FirstOrDefault();
        }
        catch (Exception ex)
        {
            Protokoll.Warnung("Belegjournal nicht lesbar: " + ex.Message);
        }
        // Without a matching waiting entry, receipt name, customer and template stay empty and the
        // gross amount is 0.
        var eintrag = new BelegJournalEintrag(DateTime.Now, profilName, druckerName, eingang, BelegStatus.Verworfen,
            wartend?.Belegname ?? string.Empty, wartend?.Kunde ?? string.Empty, wartend?.Brutto ?? 0, string.Empty, hinweis,
            wartend?.Vorlage ?? string.Empty, string.Empty, Arbeitsplatz.Rechner, Arbeitsplatz.Benutzer(), string.Empty, string.Empty, 0, null, null, null);
        Haenge(umgebung, profilName, eintrag);
    }

    /// <summary>Je Eingangsdatei nur der neueste Stand.</summary>
    public static IReadOnlyList<BelegJournalEintrag> NurNeuesterStand(IEnumerable<BelegJournalEintrag> eintraege)
        => NurNeuesterStandMitAnzahl(eintraege).Select(t => t.Item1).ToList();

    /// <summary>
    /// Je Eingangsdatei nur der neueste Stand; erstellte Belege gleichen Namens werden zum jüngsten zusammengefasst und gezählt.
    /// </summary>
    public static IReadOnlyList<(BelegJournalEintrag, int)> NurNeuesterStandMitAnzahl(IEnumerable<BelegJournalEintrag> eintraege)
    {
        // Starts from one state per input file, newest first.
        var staende = NurNeuesterStandJeDatei(eintraege);
        // Created entries are grouped by profile and lower-cased receipt name, keeping the newest
        // entry and the group size. For example, three files that each created "RE-100" in one
        // profile give a single row with count 3.
        var erstellt = staende
            .Where(e => e.Status == BelegStatus.Erstellt && !string.IsNullOrWhiteSpace(e.Belegname))
            .GroupBy(e => (e.Profil, e.Belegname.ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => (g.OrderByDescending(e => e.Zeit).First(), g.Count()));
        // For each profile and receipt name, this keeps the latest time a waiting entry was held
        // as KeinRechnungsbeleg.
        var keinBeleg = staende
            .Where(e => e.Status == BelegStatus.Wartet && !string.IsNullOrWhiteSpace(e.Belegname) && e.Halt.Art == HaltArt.KeinRechnungsbeleg)
            .GroupBy(e => (e.Profil, e.Belegname.ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => g.Max(e => e.Zeit));
        // Entries that are not created, or have no name, pass with count 1. A created entry passes
        // only if it is the exact instance picked as newest. ReferenceEquals is needed because
        // records compare by value.
        return staende
            .Where(e => e.Status != BelegStatus.Erstellt || string.IsNullOrWhiteSpace(e.Belegname)
                || ReferenceEquals(erstellt[(e.Profil, e.Belegname.ToLowerInvariant())].Item1, e))
            .Select(e => (MitWiderruf(e, keinBeleg),
                e.Status == BelegStatus.Erstellt && !string.IsNullOrWhiteSpace(e.Belegname)
                    ? erstellt[(e.Profil, e.Belegname.ToLowerInvariant())].Item2
                    : 1))
            .ToList();
    }

    /// <summary>
    /// Returns a copy of a created entry with a warning put in front of its note. This happens only
    /// when the same profile and name was held as KeinRechnungsbeleg strictly after the creation
    /// time; a hold at or before creation leaves the entry unchanged.
    /// </summary>
    private static BelegJournalEintrag MitWiderruf(BelegJournalEintrag e, Dictionary<(string, string), DateTime> keinBeleg)
    {
        if (e.Status != BelegStatus.Erstellt || string.IsNullOrWhiteSpace(e.Belegname)
            || !keinBeleg.TryGetValue((e.Profil, e.Belegname.ToLowerInvariant()), out var erkannt) || erkannt <= e.Zeit)
            return e;
        var warnung = $"Später als kein Rechnungsbeleg erkannt ({erkannt:dd.MM. HH:mm}) - "
            + "die erzeugte E-Rechnung ist vermutlich falsch, bitte prüfen und ggf. löschen";
        return e with { Hinweis = string.IsNullOrWhiteSpace(e.Hinweis) ? warnung : warnung + " – " + e.Hinweis };
    }

    /// <summary>
    /// Groups by profile, printer and base name, so "Rechnung.pdf" and "rechnung (2).pdf" count as
    /// one input, and keeps the newest entry of each group.
    /// </summary>
    private static List<BelegJournalEintrag> NurNeuesterStandJeDatei(IEnumerable<BelegJournalEintrag> eintraege)
    {
        var staende = eintraege
            .GroupBy(e => (e.Profil, e.Drucker, Grundname(e.Eingang)))
            .Select(g => g.OrderByDescending(e => e.Zeit).First())
            .ToList();
        // Latest creation time per profile and lower-cased receipt name.
        var erstellt = staende
            .Where(e => e.Status == BelegStatus.Erstellt && !string.IsNullOrWhiteSpace(e.Belegname))
            .GroupBy(e => (e.Profil, e.Belegname.ToLowerInvariant()))
            .ToDictionary(g => g.Key, g => g.Max(e => e.Zeit));
        // Drops named entries that are not created when their receipt was created at or after
        // their own time. For example, a waiting "RE-1" at 10:00 disappears once "RE-1" was
        // created at 10:05 from another file, but an error at 10:10 stays.
        return staende
            .Where(e => e.Status == BelegStatus.Erstellt || string.IsNullOrWhiteSpace(e.Belegname)
                || !erstellt.TryGetValue((e.Profil, e.Belegname.ToLowerInvariant()), out var zeit) || zeit < e.Zeit)
            .OrderByDescending(e => e.Zeit)
            .ToList();
    }

    /// <summary>
    /// Lower-cases the name and removes a " (n)" suffix only when it sits directly before the last
    /// extension. "Beleg (3).PDF" becomes "beleg.pdf", while "a (1) b.pdf" keeps its number.
    /// </summary>
    private static string Grundname(string datei)
        => Regex.Replace(datei.ToLowerInvariant(), @" \(\d+\)(?=\.[^.]+$)", string.Empty);

    public static bool IstNochOffen(Arbeitsumgebung umgebung, BelegJournalEintrag eintrag)
        => OffenerBeleg(umgebung, eintrag) != null;

    /// <summary>Die noch im Ordner „Zu prüfen“ liegende Datei eines wartenden Satzes, sonst <see langword="null"/>.</summary>
    public static string OffenerBeleg(Arbeitsumgebung umgebung, BelegJournalEintrag eintrag)
    {
        // Only waiting entries can still have a file awaiting review.
        if (eintrag.Status != BelegStatus.Wartet)
            return null;
        var ordner = umgebung.ZuPruefenOrdnerVon(eintrag.Profil, eintrag.Drucker);
        if (!Directory.Exists(ordner))
            return null;
        var gesucht = Grundname(eintrag.Eingang);
        // Matches by base name, so a numbered copy in the folder counts as well. If several files
        // match, the first one in enumeration order is returned.
        return Directory.EnumerateFiles(ordner, "*.pdf").FirstOrDefault(d => Grundname(Path.GetFileName(d)) == gesucht);
    }

    /// <summary>Kennung des Journalstands aus Name, Länge und Schreibzeit der Journaldateien.</summary>
    public static string Stand(Arbeitsumgebung umgebung, string profilName)
    {
        try
        {
            var ordner = new DirectoryInfo(umgebung.BelegJournalOrdner(profilName));
            if (!ordner.Exists)
                return string.Empty;
            // Sorting ordinally keeps the string stable regardless of the file system's listing
            // order. Appending to a file changes its length and write time, and therefore the
            // string.
            return string.Join("|", ordner.GetFiles("*.jsonl")
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .Select(f => $"{f.Name}:{f.Length}:{f.LastWriteTimeUtc.Ticks}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An IO or access error gives the same empty string as a missing folder.
            return string.Empty;
        }
    }

    /// <summary>Liest alle Sätze des Profils ab <paramref name="seit"/>, neueste zuerst.</summary>
    public static IReadOnlyList<BelegJournalEintrag> Lese(Arbeitsumgebung umgebung, string profilName, DateTime seit)
    {
        var ordner = umgebung.BelegJournalOrdner(profilName);
        var eintraege = new List<BelegJournalEintrag>();
        string[] dateien;
        try
        {
            // A missing folder yields no files and an empty result, without a warning.
            dateien = Directory.Exists(ordner) ? Directory.GetFiles(ordner, "*.jsonl") : Array.Empty<string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Belegjournal nicht lesbar: " + ex.Message);
            // If the folder cannot be listed, this warns and returns an empty list.
            return eintraege;
        }
        foreach (var datei in dateien)
            LeseDatei(datei, seit, eintraege);
        // Entries from all files are merged and sorted by time, newest first.
        return eintraege.OrderByDescending(e => e.Zeit).ToList();
    }

    private static void LeseDatei(string datei, DateTime seit, List<BelegJournalEintrag> eintraege)
    {
        try
        {
            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using var strom = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var leser = new StreamReader(strom);
            string zeile;
            while ((zeile = leser.ReadLine()) != null)
            {
                if (zeile.Length == 0)
                    continue;
                try
                {
                    var eintrag = JsonSerializer.Deserialize<BelegJournalEintrag>(zeile, Optionen);
                    // The start time is inclusive. A line that deserializes to null is skipped.
                    if (eintrag != null && eintrag.Zeit >= seit)
                        eintraege.Add(eintrag);
                }
                catch (JsonException)
                {
                    // beschädigte Zeile überspringen
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If a file fails partway, entries already read from it stay in the list, and the
            // remaining files are still read.
            Protokoll.Warnung("Belegjournal " + Path.GetFileName(datei) + " nicht lesbar: " + ex.Message);
        }
    }
}
