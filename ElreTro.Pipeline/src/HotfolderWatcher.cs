using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>
/// Überwacht die Hotfolder aller aktiven Drucker unabhängig voneinander (eigener Watcher,
/// eigener Fehler- und Prüfordner je Drucker). Zusätzlich ein periodischer Sweep (Standard
/// jede Minute), der verpasste Dateiereignisse nachholt: beim Start wird jede vorhandene PDF
/// verarbeitet, danach jede verbliebene PDF einmal im Intervall gemeldet – bereits entschiedene
/// Dateien wiederholt <c>VerarbeiteEreignis</c> nur in ihrer Ablage. Verarbeitet wird immer mit
/// den Einstellungen (Stammdaten, Archiv, Fixwerte, Zielformat) des jeweiligen Druckers.
/// </summary>
public sealed class HotfolderWatcher : IDisposable
{
    /// <summary>
    /// The lock map is static, so two watcher instances or two printers sharing one hotfolder still
    /// serialize on the same full path; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> HotfolderSperren = new(StringComparer.OrdinalIgnoreCase);

    private readonly IReadOnlyList<ProfilBetrieb> _drucker;
    private readonly Func<ProfilBetrieb, VerarbeitungsDienst> _dienstFabrik;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly ManualResetEvent _stopp = new(false);
    // Je Datei die getroffene Entscheidung: wird die Eingangs-PDF nicht aus dem Hotfolder entfernt
    // (Ordner gesperrt), kommt sie wieder – dann wird nur die Ablage der vorigen Entscheidung
    // wiederholt, nicht der Beleg neu verarbeitet.
    private readonly ConcurrentDictionary<string, VerarbeitungsBericht> _verarbeitete =
        new(StringComparer.OrdinalIgnoreCase);

    // Periodischer Hotfolder-Sweep und tägliche Pflege der Belegarchive.
    private Timer? _sweepTimer;
    private Timer? _pflegeTimer;

    /// <summary>Intervall des periodischen Hotfolder-Sweeps (Standard: jede Minute).</summary>
    public TimeSpan SweepIntervall { get; set; } = TimeSpan.FromSeconds(60); // configurable default


    /// <param name="drucker">Alle konfigurierten Drucker mit ihrem Rechnungsprofil. Jeder aktive
    /// Drucker wird unabhängig überwacht.</param>
    /// <param name="dienstFabrik">Erzeugt den für einen Drucker passenden Verarbeitungsdienst.</param>
    public HotfolderWatcher(IReadOnlyList<ProfilBetrieb> drucker,
        Func<ProfilBetrieb, VerarbeitungsDienst> dienstFabrik)
    {
        _drucker = drucker ?? [];
        _dienstFabrik = dienstFabrik;
    }

    /// <summary>Meldet jeden verarbeiteten Beleg (auch Testdrucke) – je Drucker.</summary>
    public event Action<ProfilBetrieb, string, VerarbeitungsBericht> BelegVerarbeitet;

    /// <summary>
    /// Meldet Belege, die NICHT umgewandelt, sondern in den Ordner "zu pruefen" des Druckers
    /// verschoben wurden – gemeinsam mit einer Hinweisdatei gleichen Namens mit Endung .txt,
    /// die sagt, was geprüft werden muss (siehe <see cref="PruefHinweis"/>).
    /// Achtung: Es wird auf dem Thread des Watchers bzw. des Sweeps ausgeführt.
    /// </summary>
    public event Action<ProfilBetrieb, string, VerarbeitungsBericht> BelegWartet;

    /// <summary>Gemeldet, wenn ein Beleg verarbeitet wurde, das Verschieben aber fehlschlug.</summary>
    public event Action<ProfilBetrieb, string, Exception> VerschiebenFehlgeschlagen;

    /// <summary>Startet die Überwachung aller Hotfolder (und verarbeitet vorhandene PDFs sofort).</summary>
    public void Starte()
    {
        // Pflege der Belegarchive beim Start und danach alle 24 Stunden.
        _ = Task.Run(() => PflegeBelegarchive(pruefen: true));
        _pflegeTimer = new Timer(_ => PflegeBelegarchive(pruefen: true), null,
            TimeSpan.FromHours(24), TimeSpan.FromHours(24));

        foreach (var betrieb in _drucker)
        {
            if (!betrieb.Drucker.Aktiv) continue; // abgeschaltete Drucker verarbeiten keine Belege
            var hotfolder = betrieb.Hotfolder;
            Directory.CreateDirectory(hotfolder);
            var watcher = new FileSystemWatcher(hotfolder, "*.pdf")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            // Each watcher's handlers capture a copy of the loop variable, so each one processes
            // with its own printer.
            var captured = betrieb;
            watcher.Created += (_, e) => VerarbeiteEreignisGesichert(captured, e.FullPath);
            watcher.Changed += (_, e) => VerarbeiteEreignisGesichert(captured, e.FullPath);
            watcher.Renamed += (_, e) => VerarbeiteEreignisGesichert(captured, e.FullPath);
            _watchers.Add(watcher);
            using (Protokoll.FuerProfil(betrieb.Profil.Name))
                Protokoll.Info($"Watcher gestartet für Drucker '{betrieb.Drucker.Name}' " +
                               $"(Profil '{betrieb.Profil.Name}'): {hotfolder}"); // startup log

            // PDFs, die bereits im Hotfolder liegen.
            var vorhandene = Directory.GetFiles(hotfolder, "*.pdf");
            if (vorhandene.Length > 0)
                _ = Task.Run(() =>
                {
                    foreach (var pdf in vorhandene)
                        VerarbeiteEreignisGesichert(captured, pdf);
                });
        }

        // Periodischer Hotfolder-Sweep: verarbeitet jedes verbleibende PDF erneut,
        // z. B. falls Watcher-Ereignisse verpasst wurden, und reicht die Belegarchive nach.
        var alleDrucker = _drucker.Where(d => d.Drucker.Aktiv).ToArray();
        if (alleDrucker.Length > 0)
        {
            // The first sweep runs only after one interval; files that were already there at start
            // are handled by the task above.
            _sweepTimer = new Timer(_ =>
            {
                try
                {
                    foreach (var betrieb in alleDrucker)
                        foreach (var pdf in Directory.GetFiles(betrieb.Hotfolder, "*.pdf"))
                            VerarbeiteEreignisGesichert(betrieb, pdf);

                    // Sweeps only catch up on archive submissions; the due check runs only on the
                    // 24-hour maintenance timer.
                    PflegeBelegarchive(pruefen: false);
                }
                catch (Exception ex)
                {
                    Protokoll.Warnung($"Sweep fehlgeschlagen ({ex.GetType().Name}: {ex.Message}).");
                }
            }, null, SweepIntervall, SweepIntervall);
        }
    }

    // Pflege der Belegarchive je Archivordner: Nachreichen und, falls verlangt, die fällige
    // Prüfung. Fehler eines Archivs werden protokolliert und brechen die übrigen nicht ab.
    private void PflegeBelegarchive(bool pruefen)
    {
        var ziele = _drucker
            .Where(d => !string.IsNullOrWhiteSpace(d.Drucker.Archiv?.Pfad))
            .Select(d => (Profil: d.Profil.Name, Pfad: d.Drucker.Archiv.Pfad!.Trim(), d.Umgebung))
            .Distinct()
            .ToList();
        foreach (var (profil, pfad, umgebung) in ziele)
        {
            using var profilScope = Protokoll.FuerProfil(profil);
            try
            {
                // A folder that the service cannot see and that does not exist is skipped silently
                // instead of being logged as a failure every minute.
                if (DienstOrdnerSicht.DienstSiehtNicht(pfad) && !Directory.Exists(pfad))
                    continue;
                var archiv = Belegarchiv.FuerArchivordner(umgebung, profil, pfad);
                archiv.Nachreichen();
                if (pruefen)
                    archiv.PruefeWennFaellig(Belegarchiv.PruefIntervall);
            }
            catch (Exception ex)
            {
                Protokoll.Warnung(
                    $"Belegarchiv: Pflege fehlgeschlagen ({ex.GetType().Name}: {ex.Message}).");
            }
        }
    }

    // Fängt Ausnahmen aus der Ereignis-Verarbeitung ab und protokolliert sie; die Eingangsdatei
    // bleibt liegen und wird vom periodischen Sweep wieder aufgenommen.
    internal void VerarbeiteEreignisGesichert(ProfilBetrieb betrieb, string pdfPfad)
    {
        try
        {
            VerarbeiteEreignis(betrieb, pdfPfad);
        }
        catch (Exception ex)
        {
            using var scope = Protokoll.FuerProfil(betrieb.Profil.Name);
            Protokoll.Fehler($"Ereignis-Verarbeitung für '{Path.GetFileName(pdfPfad)}' abgebrochen " +
                $"({ex.GetType().Name}: {ex.Message}) – der periodische Sweep nimmt die Datei wieder auf."); // event handler exception
        }
    }

    internal VerarbeitungsBericht? VerarbeiteEreignis(ProfilBetrieb betrieb, string pdfPfad)
    {
        using var profilScope = Protokoll.FuerProfil(betrieb.Profil.Name);
        if (!File.Exists(pdfPfad))
            return null;
        WarteAufStabileDatei(pdfPfad);
        if (!File.Exists(pdfPfad))
            return null; // zwischen Ereignis und Stabilität wurde die Datei bereits verarbeitet
        // Only files not yet decided wait for the read lock; a file that is already decided just
        // has its filing step repeated, so the 30-second wait is skipped there.
        if (!_verarbeitete.ContainsKey(pdfPfad))
            WarteAufFreieDatei(pdfPfad);

        // The file is re-checked inside the lock because another thread may have processed and
        // removed it while this one waited.
        lock (SperreFuer(betrieb)) // je Ordner eine Bearbeitung (gleichzeitig Watcher, Sweep, GUI-Taste)
        {
            if (!File.Exists(pdfPfad))
                return null; // erneute Prüfung nach der Sperrerlangung
            // Dieselbe Datei kommt wieder, wenn sie nicht entfernt werden konnte – sie ist schon
            // entschieden, nur die Ablage wird wiederholt.
            if (_verarbeitete.TryGetValue(pdfPfad, out var bisher))
            {
                RaeumeEingangsPdfAusHotfolder(betrieb, pdfPfad, bisher);
                if (!File.Exists(pdfPfad))
                    _verarbeitete.TryRemove(pdfPfad, out _);
                return null;
            }
            var bericht = VerarbeiteDateiInSperre(betrieb, pdfPfad);
            // The decision is recorded before filing, so if deleting or moving fails, the next
            // event or sweep repeats only the filing and never the conversion.
            _verarbeitete[pdfPfad] = bericht;
            RaeumeEingangsPdfAusHotfolder(betrieb, pdfPfad, bericht);
            // After a successful removal the entry is dropped, so a later file with the same name
            // is processed as a new receipt.
            if (!File.Exists(pdfPfad)) // nicht im Wörterbuch halten, wenn die Quelle tatsächlich gelöscht wurde
                _verarbeitete.TryRemove(pdfPfad, out _);
            return bericht;
        }
    }

    // Eine Sperre je Hotfolder (voller Pfad, ohne Groß-/Kleinschreibung).
    private static object SperreFuer(ProfilBetrieb betrieb) =>
        HotfolderSperren.GetOrAdd(Path.GetFullPath(betrieb.Hotfolder), _ => new object());

    // Entfernt die Eingangs-PDF aus dem Hotfolder: nach Erfolg gelöscht, sonst in den Prüf- bzw.
    // Fehlerordner verschoben. Scheitert das, bleibt die Datei liegen und es wird gemeldet.
    private void RaeumeEingangsPdfAusHotfolder(ProfilBetrieb betrieb, string pdfPfad,
        VerarbeitungsBericht bericht)
    {
        try
        {
            if (bericht.Erfolgreich)
            {
                LoescheMitWiederholung(pdfPfad);
                Protokoll.Info("Eingangs-PDF nach Erfolg gelöscht: " + Path.GetFileName(pdfPfad) +
                               " (Beleg vollständig im Rechnungsordner und Archiv).");
                return;
            }
            var zielOrdner = bericht.WartetAufPruefung ? betrieb.ZuPruefenOrdner : betrieb.Fehlerordner;
            // A redirected target folder aborts filing with an IOException; the outer catch logs
            // it and the PDF stays in the hotfolder.
            var dienstweg = OrdnerUmleitung.Finde(betrieb.Umgebung.Basis, zielOrdner);
            if (dienstweg != null)
                throw new IOException(OrdnerUmleitung.Meldung(dienstweg, "Ablegen des Belegs"));
            Directory.CreateDirectory(zielOrdner);
            var name = Path.GetFileNameWithoutExtension(pdfPfad);
            var endung = Path.GetExtension(pdfPfad);
            // Liegt schon eine inhaltsgleiche Kopie im Zielordner, wird nur die Quelle gelöscht.
            string? schonDa = FindeInhaltsgleiche(zielOrdner, name, endung, pdfPfad);
            // A content-identical copy counts as already filed: only the source is deleted, and a
            // missing note is recreated next to the existing copy.
            if (schonDa != null)
            {
                // The note is written only when it is missing, so an existing note next to the
                // copy is not overwritten.
                if (bericht.WartetAufPruefung && !File.Exists(Path.ChangeExtension(schonDa, ".txt")))
                    SchreibeBegleittext(betrieb, pdfPfad, bericht, schonDa);
                LoescheMitWiederholung(pdfPfad);
                if (bericht.WartetAufPruefung)
                    BelegWartet?.Invoke(betrieb, schonDa, bericht);
                Protokoll.Info($"Eingangs-PDF {Path.GetFileName(pdfPfad)} liegt schon inhaltsgleich als " +
                               $"{Path.GetFileName(schonDa)} in {zielOrdner} – nur die Quelle gelöscht, keine zweite Kopie."); // fault-copy duplicate
                return;
            }
            // Freien Namen im Zielordner suchen (bei Prüfbelegen auch für den Begleittext).
            string ziel = Path.Combine(zielOrdner, name + endung);
            int nummer = 0;
            // With review receipts, the .txt name must be free too, so the PDF and its note always
            // share a stem; for example, "a.pdf" existing leads to "a (1).pdf" and "a (1).txt".
            while (File.Exists(ziel) || bericht.WartetAufPruefung && File.Exists(Path.ChangeExtension(ziel, ".txt")))
                ziel = Path.Combine(zielOrdner, $"{name} ({++nummer}){endung}");
            var txtZiel = Path.ChangeExtension(ziel, ".txt");
            // The note is written before the move; if the move fails, the catch below deletes the
            // note again so no orphaned note stays in the review folder.
            if (bericht.WartetAufPruefung)
                SchreibeBegleittext(betrieb, pdfPfad, bericht, ziel);
            try
            {
                VerschiebeMitWiederholung(pdfPfad, ziel);
            }
            catch
            {
                if (bericht.WartetAufPruefung && File.Exists(txtZiel))
                {
                    try { File.Delete(txtZiel); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    { Protokoll.Warnung($"Begleittext {Path.GetFileName(txtZiel)} nicht gelöscht ({ex.Message})."); }
                }
                throw;
            }
            if (bericht.WartetAufPruefung)
            {
                var grund = "Beleg angehalten: " + Path.GetFileName(pdfPfad) + " → " + ziel + ". Grund: ";
                var details = string.IsNullOrWhiteSpace(bericht.Fehler)
                    ? $"{bericht.Nachfragen.Count} unsicher erkannte(s) Feld/Felder"
                    : bericht.Fehler;
                var vorlage = bericht.VerwendetesTemplate;
                Protokoll.Warnung(grund + details
                    + (vorlage != null ? $" | Vorlage '{vorlage}' (Ähnlichkeit {bericht.MatchAehnlichkeit:0.00})" : " | kein Vorlagen-Treffer"));
                BelegWartet?.Invoke(betrieb, ziel, bericht);
            }
            else
            {
                Protokoll.Info("Eingangs-PDF nach Fehler verschoben: " + Path.GetFileName(pdfPfad) + " → " + ziel); // note
            }
        }
        catch (Exception ex)
        {
            // Every filing failure ends here: the PDF stays put and the recorded decision makes
            // the next run repeat only the filing.
            Protokoll.Warnung("Eingangs-PDF konnte nicht aus dem Hotfolder entfernt werden " +
                              $"({Path.GetFileName(pdfPfad)}): {ex.GetType().Name}: {ex.Message} - " +
                              "die Datei bleibt liegen und wird erneut verarbeitet, sobald ein weiteres " +
                              "Ereignis sie findet (oder beim nächsten Start).");
            VerschiebenFehlgeschlagen?.Invoke(betrieb, pdfPfad, ex);
        }
    }

    /// <summary>Schreibt den Begleittext zum PDF; technische Fehler (gesperrte Datei) werden nur
    /// protokolliert – das PDF liegt dann trotzdem im Prüfordner.</summary>
    private static void SchreibeBegleittext(ProfilBetrieb betrieb, string pdfPfad,
        VerarbeitungsBericht bericht, string ziel)
    {
        try { File.WriteAllText(Path.ChangeExtension(ziel, ".txt"), PruefHinweis(betrieb, pdfPfad, bericht)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Protokoll.Warnung($"Begleittext zu {Path.GetFileName(ziel)} nicht geschrieben ({ex.Message})."); }
    }

    /// <summary>
    /// Sucht im <paramref name="ordner"/> eine schon abgelegte Kopie der PDF: gleicher Name oder
    /// gleicher Name mit Nummer " (n)", gleiche Größe und gleiche SHA-256-Prüfsumme.
    /// </summary>
    private static string? FindeInhaltsgleiche(string ordner, string name, string endung, string quelle)
    {
        try
        {
            long groesse = new FileInfo(quelle).Length;
            var nummer = new System.Text.RegularExpressions.Regex(
                "^" + System.Text.RegularExpressions.Regex.Escape(name) + @" \(\d+\)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // The source hash is computed lazily, only when a candidate with the same name and
            // size exists.
            string prüfsumme = null!;
            foreach (var datei in Directory.EnumerateFiles(ordner, "*" + endung))
            {
                var kandidat = Path.GetFileNameWithoutExtension(datei);
                // The extension is checked again because EnumerateFiles patterns with a
                // three-letter extension can also match longer extensions.
                if (!string.Equals(Path.GetExtension(datei), endung, StringComparison.OrdinalIgnoreCase))
                    continue; // nur genau dieselbe Endung
                if (!string.Equals(kandidat, name, StringComparison.OrdinalIgnoreCase) &&
                    !nummer.IsMatch(kandidat))
                    continue; // eine andere Datei ist keine Kopie dieser Eingangs-PDF
                if (new FileInfo(datei).Length != groesse)
                    continue;
                prüfsumme ??= Pruefsumme(quelle);
                if (Pruefsumme(datei) == prüfsumme)
                    return datei;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Protokoll.Warnung($"Dublettenprüfung in {ordner} nicht möglich ({ex.Message})."); }
        return null;
    }

    // SHA-256 des Dateiinhalts als Hex-Text.
    private static string Pruefsumme(string pfad)
    {
        // The file is opened with ReadWrite and Delete sharing, so hashing does not block other
        // processes that are writing or deleting it.
        using var stream = new FileStream(pfad, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Inhalt der Hinweisdatei zu einem angehaltenen Beleg (Begleittext im Prüfordner).
    /// </summary>
    internal static string PruefHinweis(ProfilBetrieb betrieb, string pdfPfad, VerarbeitungsBericht bericht)
    {
        var text = new StringBuilder();
        text.Append(bericht.Halt?.Kopfzeilen());
        text.AppendLine(CultureInfo.InvariantCulture, $"Beleg: {Path.GetFileName(pdfPfad)}");
        text.AppendLine(CultureInfo.InvariantCulture, $"Drucker: {betrieb.Drucker.Name} (Profil {betrieb.Profil.Name})");
        text.AppendLine(CultureInfo.InvariantCulture, $"Angehalten: {DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}");
        if (!string.IsNullOrWhiteSpace(bericht.VerwendetesTemplate))
            text.AppendLine(CultureInfo.InvariantCulture, $"Vorlage: {bericht.VerwendetesTemplate}");
        text.AppendLine();
        if (bericht.Nachfragen.Count == 0)
        {
            text.AppendLine("Grund:");
            text.AppendLine(CultureInfo.InvariantCulture, $"- {bericht.Fehler}");
        }
        else
        {
            text.AppendLine("Diese Felder wurden nur unsicher erkannt und werden nicht still übernommen:");
        }
        foreach (var n in bericht.Nachfragen)
        {
            text.AppendLine(CultureInfo.InvariantCulture, $"- {n.Bezeichnung} ({n.Bt}): '{n.Wert}', " +
                            $"Konfidenz {n.Konfidenz.ToString("0.00", CultureInfo.InvariantCulture)}");
            text.AppendLine(CultureInfo.InvariantCulture, $"  {n.Meldung}");
        }
        text.AppendLine();
        text.AppendLine("Weiter: Beleg in der GUI mit Prueffenster verarbeiten (Werte bestaetigen");
        text.AppendLine("oder korrigieren). Danach PDF und diese Datei hier loeschen.");
        return text.ToString();
    }

    // Löscht die Eingangs-PDF; ist sie gesperrt, bis zu zehn Versuche mit wachsender Wartezeit.
    private static void LoescheMitWiederholung(string pfad)
    {
        for (int versuch = 1; ; versuch++)
        {
            // On the tenth failure the exception filter no longer matches, so the IOException
            // reaches the caller.
            try { File.Delete(pfad); return; }
            catch (IOException) when (versuch < 10)
            {
                Thread.Sleep(WartezeitFuerVersuch(versuch));
            }
        }
    }

    // Wartezeit je Wiederholung: von 250 ms bis 2 000 ms.
    private static int WartezeitFuerVersuch(int versuch) =>
        Math.Min(250 << Math.Min(versuch - 1, 3), 2000);

    // Wie LoescheMitWiederholung: dieselben zehn Versuche. Wird eine Kopie angelegt, aber die
    // Quelle bleibt gesperrt, wird die Kopie wieder entfernt und erneut versucht.
    private static void VerschiebeMitWiederholung(string quelle, string ziel)
    {
        for (int versuch = 1; ; versuch++)
        {
            try
            {
                // Copy then delete, not Move, so a locked source leaves no half-moved state; a
                // copy left after a failed delete is removed before the next try.
                File.Copy(quelle, ziel, true);
                File.Delete(quelle);
                return;
            }
            catch (IOException) when (versuch < 10)
            {
                if (File.Exists(ziel))
                {
                    try { File.Delete(ziel); }
                    catch (IOException ex)
                    { Protokoll.Warnung($"Unvollständige Kopie {Path.GetFileName(ziel)} nicht gelöscht ({ex.Message})."); }
                }
                Thread.Sleep(WartezeitFuerVersuch(versuch));
            }
        }
    }

    /// <summary>Öffentlicher Einstieg für die manuelle Verarbeitung einer PDF. Ein Testdruck
    /// (siehe <see cref="IstTestdruck"/>) wird nicht gewandelt, sondern nur im Belegjournal
    /// vermerkt.</summary>
    public VerarbeitungsBericht VerarbeiteDatei(ProfilBetrieb betrieb, string pdfPfad)
    {
        using var profilScope = Protokoll.FuerProfil(betrieb.Profil.Name);
        WarteAufFreieDatei(pdfPfad);
        // Sperre je Ordner, damit GUI-Taste, Watcher und Sweep nicht dieselbe PDF doppelt verarbeiten.
        lock (SperreFuer(betrieb))
        {
            return VerarbeiteDateiInSperre(betrieb, pdfPfad);
        }
    }

    private VerarbeitungsBericht VerarbeiteDateiInSperre(ProfilBetrieb betrieb, string pdfPfad)
    {
        using var profilScope = Protokoll.FuerProfil(betrieb.Profil.Name);
        VerarbeitungsBericht bericht;
        // Test prints are only logged and reported as successful, so the filing step then deletes
        // them without any conversion or direct-debit copy.
        if (IstTestdruck(pdfPfad))
        {
            var testdruck = new VerarbeitungsBericht { Erfolgreich = true, Belegname = "Testdruck" };
            BelegJournal.SchreibeTestdruck(betrieb.Umgebung, betrieb.Profil.Name, betrieb.Drucker.Name, pdfPfad);
            Protokoll.Info("Testdruck auf Drucker '" + betrieb.Drucker.Name + "' angekommen.");
            BelegVerarbeitet?.Invoke(betrieb, pdfPfad, testdruck);
            return testdruck;
        }
        // The direct-debit copy and the journal entry always follow processing, in that order,
        // before the event is raised.
        bericht = VerarbeiteFuerDrucker(_dienstFabrik(betrieb), betrieb, pdfPfad, null);
        LastschriftAblage.Kopiere(bericht, betrieb.LastschriftOrdner);
        BelegJournal.Schreibe(betrieb.Umgebung, betrieb.Profil.Name, betrieb.Drucker.Name, pdfPfad, bericht);
        BelegVerarbeitet?.Invoke(betrieb, pdfPfad, bericht);
        return bericht;
    }

    /// <summary>
    /// Erkennt den Testdruck: nur eine Seite, und das Kennwort steht (als Teiltext) darauf.
    /// </summary>
    public static bool IstTestdruck(string pdfPfad)
    {
        try
        {
            using var extrakteur = PdfTextExtraktor.AusDatei(pdfPfad);
            var woerter = extrakteur.ExtrahiereAlleWoerter();
            // All words on page 1 stands in for "one page only"; a PDF with no words at all fails
            // the Any check.
            return woerter.All(w => w.Seite == 1) &&
                   woerter.Any(w => w.Text.Contains("BRARITO-ZUGFERD-TESTDRUCK",
                        StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            Protokoll.Warnung(
                $"Testdruck-Prüfung für '{Path.GetFileName(pdfPfad)}' nicht möglich ({ex.GetType().Name}: {ex.Message}).");
            // If the PDF cannot be read, it is treated as a normal receipt, and processing decides
            // how it fails.
            return false;
        }
    }

    /// <summary>
    /// Verarbeitet ein PDF mit dem gegebenen Verarbeitungsdienst nach den Einstellungen des
    /// Druckers (Stammdaten, Archiv, Fixwerte, Zielformat) –
    /// gemeinsam verwendet vom Hotfolder-Watcher und der Verarbeitungs-Taste in der GUI.
    /// </summary>
    public static VerarbeitungsBericht VerarbeiteFuerDrucker(VerarbeitungsDienst dienst,
        ProfilBetrieb betrieb, string pdfPfad, BelegAusnahmen? ausnahmen = null)
    {
        return dienst.Verarbeite(pdfPfad, betrieb.StammdatenDatei, betrieb.Ausgabeordner, betrieb.TemplateDbDatei,
            new VerarbeitungsOptionen
        {
            ArchivZiel = betrieb.Archivordner,
            Zielformat = betrieb.Zielformat,
            Ausgabe = betrieb.AusgabeOptionen(),
            ProfilName = betrieb.Profil.Name,
            DruckerName = betrieb.Drucker.Name,
            Briefpapier = betrieb.Drucker.Briefpapier,
            BezahlCode = betrieb.Drucker.BezahlCode,
            BezahlCodeDesign = betrieb.Drucker.BezahlCodeDesign,
            BezahlCodeText = betrieb.Drucker.BezahlCodeText,
            Fixwerte = FixwerteFuerDrucker(betrieb),
            PositionLangtext = betrieb.Drucker.Langtext,
            UnterordnerJeJahr = betrieb.Drucker.UnterordnerJeJahr,
            Ausgabeform = betrieb.Drucker.Ausgabeform,
            Ausnahmen = ausnahmen ?? ImDienst(betrieb)
        });
    }

    /// <summary>
    /// Ausnahmen für einen Lauf im Dienst (Standard, wenn der Aufrufer keine angibt).
    /// </summary>
    public static BelegAusnahmen ImDienst(ProfilBetrieb betrieb) =>
        new() { ImDienst = true };

    /// <summary>
    /// Fixwerte, die für den Drucker bei der Wandlung gesetzt werden.
    /// </summary>
    public static IReadOnlyList<FixDefinition> FixwerteFuer(ProfilBetrieb betrieb) =>
        FixwerteFuerDrucker(betrieb);

    // Fixwert bei Ausgabe als XRechnung: die LeitwegID aus dem Kundenstamm.
    private static FixDefinition[] FixwerteFuerDrucker(ProfilBetrieb betrieb)
    {
        // ZUGFeRD needs no routing ID; for XRechnung it comes from the customer's master data.
        if (betrieb.Zielformat == ZugferdFormat.ZugferdEn16931)
            return [];
        return
        [
            new FixDefinition { Feld = "LeitwegId", Quelle = FixQuelle.Kunde, Verweis = "LeitwegId" },
        ];
    }

    /// <summary>Beendet die Überwachung aller Hotfolder.</summary>
    public void Stoppe()
    {
        foreach (var w in _watchers) { w.EnableRaisingEvents = false; w.Dispose(); }
        _watchers.Clear();
        _pflegeTimer?.Dispose(); _pflegeTimer = null;
        _sweepTimer?.Dispose(); _sweepTimer = null;
        _stopp.Set();
    }

    /// <summary>
    /// Wartet, bis die Datei nicht mehr wächst (Druckausgaben / Kopiervorgänge).
    /// </summary>
    private static void WarteAufStabileDatei(string pfad)
    {
        long letzteGröße = -1;
        // 15 Sekunden Geduld: Kopiervorgänge (z. B. Netzwerklaufwerk) können länger dauern.
        for (int i = 0; i < 150; i++)
        {
            try
            {
                var info = new FileInfo(pfad);
                // Stable means the same length on two readings 100 ms apart; the first reading can
                // never match because the start value is -1.
                if (info.Length == letzteGröße)
                    return;
                letzteGröße = info.Length;
            }
            catch (IOException)
            {
                // Noch nicht lesbar – weiter warten.
            }
            Thread.Sleep(100);
        }
        Protokoll.Warnung("'" + Path.GetFileName(pfad) + "' wurde nach 15 Sekunden nicht stabil – die Verarbeitung läuft trotzdem."); // unstable warning
    }

    /// <summary>
    /// Wartet, bis die Datei lesbar (nicht mehr gesperrt) ist.
    /// </summary>
    private static void WarteAufFreieDatei(string pfad)
    {
        for (int i = 0; i < 30; i++) // bis zu 30 Sekunden
        {
            if (!File.Exists(pfad))
                return;
            try
            {
                // Opening with FileShare.Read fails while a writer still holds the file, which is
                // used here as the sign that it is still locked.
                using var stream = File.Open(pfad, FileMode.Open, FileAccess.Read, FileShare.Read);
                return;
            }
            catch (IOException)
            {
                Thread.Sleep(1000);
            }
        }
        Protokoll.Warnung("'" + Path.GetFileName(pfad) + "' blieb 30 Sekunden gesperrt – die Verarbeitung läuft trotzdem."); // locked warning
    }

    public void Dispose()
    {
        Stoppe();
        // Stoppe must run first, because it sets the stop event before that event is disposed.
        _stopp.Dispose();
    }

}
