/*
 * Runs processing for every printer profile below one profile base folder. Starte takes an
 * exclusive lock file, loads the printers from the profil.json files and starts one
 * HotfolderWatcher over all of them. It then starts a DruckPortListener for each active printer
 * with a positive port, reports the state and may start a background template check. A
 * FileSystemWatcher on profil.json re-arms a debounce timer; when the timer fires,
 * LadeNeuWennGeaendert compares a path-and-content snapshot and, if it differs, calls Stoppe and
 * then Starte. A non-null _watcher marks the running state, and all shared fields are guarded by
 * _sperre.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Betriebs-Steuereinheit: Sie überwacht die Eingangsordner, startet je aktivem Drucker einen Druck-Listener,
/// meldet verarbeitete Belege und den Betriebszustand und startet neu, wenn sich die Profildateien ändern.
/// </summary>
public sealed class BetriebsZentrale : IDisposable
{
    /// <summary>
    /// Kept for the object's whole life; passed into each ProfilBetrieb and used to place the lock
    /// file.
    /// </summary>
    private readonly Arbeitsumgebung _umgebung;
    /// <summary>
    /// Resolved once in the constructor; the lock path, the configuration watcher and the snapshot
    /// all use this value.
    /// </summary>
    private readonly string _basisOrdner;
    /// <summary>
    /// Monitor guarding every field below; it is reentrant, so Starte, Stoppe and ZustandMelden can
    /// call each other while it is held.
    /// </summary>
    private readonly object _sperre = new();
    /// <summary>
    /// Filled in Starte, and stopped, disposed and cleared in Stoppe.
    /// </summary>
    private readonly List<DruckPortListener> _listeners = new();
    /// <summary>
    /// Only ever appended to, so entries survive a Stoppe/Starte restart.
    /// </summary>
    private readonly List<BelegEintrag> _belege = new();

    /// <summary>
    /// Non-null exactly while running; Starte, Stoppe, Laufend and the reload check all test it.
    /// </summary>
    private HotfolderWatcher? _watcher;
    /// <summary>
    /// Open exclusive stream; keeping it open is what blocks a second operation on the same lock
    /// file.
    /// </summary>
    private FileStream? _betriebsSperre;
    private FileSystemWatcher? _konfigWatcher;
    private Timer? _neuladeTimer;
    /// <summary>
    /// Baseline snapshot of the profile files; empty until the first successful start.
    /// </summary>
    private string _konfigStand = string.Empty;

    /// <summary>
    /// Wird nach jedem verarbeiteten Beleg ausgelöst.
    /// </summary>
    public event Action<BelegEintrag>? BelegVerarbeitet;

    /// <summary>
    /// Wird ausgelöst, wenn sich der Betriebszustand ändert.
    /// </summary>
    public event Action<BetriebsZustand>? ZustandGeaendert;

    /// <summary>
    /// Verzögerung zwischen einer erkannten Änderung der Profildateien und dem Neuladen (<see cref="LadeNeuWennGeaendert"/>).
    /// </summary>
    public TimeSpan NeuladeVerzoegerung { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Gibt an, ob beim Start die Update-Prüfung der Vorlagen läuft.
    /// </summary>
    public bool UpdatePruefungAktiv { get; init; } = true;

    public BetriebsZentrale(Arbeitsumgebung umgebung)
    {
        _umgebung = umgebung ?? throw new ArgumentNullException(nameof(umgebung));
        _basisOrdner = umgebung.ProfileBasis();
    }

    public Arbeitsumgebung Umgebung => _umgebung;
    public string ProfileBasis => _basisOrdner;

    /// <summary>
    /// <c>true</c>, wenn gerade gearbeitet wird.
    /// </summary>
    public bool Laufend
    {
        get
        {
            lock (_sperre)
            {
                return _watcher is not null;
            }
        }
    }

    /// <summary>
    /// Kopie der bisher verarbeiteten Belege.
    /// </summary>
    public IReadOnlyList<BelegEintrag> Belege
    {
        get
        {
            lock (_sperre)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while watcher
                // callbacks keep adding entries.
                return _belege.ToList();
            }
        }
    }

    /// <summary>
    /// Startet die Überwachung der Eingangsordner und die Druck-Listener aller aktiven Drucker.
    /// </summary>
    /// <exception cref="InvalidOperationException">Wenn auf diesem Rechner bereits ein Betrieb läuft.</exception>
    public void Starte()
    {
        lock (_sperre)
        {
            // A second Starte while running does nothing, so the lock file is not opened again.
            if (_watcher is not null)
            {
                return;
            }

            // Taken first, so a second operation fails with InvalidOperationException before any
            // watcher or listener exists.
            _betriebsSperre = BelegeSperre(_umgebung, _basisOrdner);
            List<ProfilBetrieb> betriebe;
            try
            {
                betriebe = LadeDrucker();
            }
            catch
            {
                // Releases the lock when profiles cannot be loaded, so a later Starte can try
                // again.
                GibSperreFrei();
                throw;
            }

            try
            {
                _watcher = new HotfolderWatcher(betriebe, ErzeugeDienst);
                _watcher.BelegVerarbeitet += WatcherBeleg;
                _watcher.BelegWartet += BewerteFuerListe;
                _watcher.VerschiebenFehlgeschlagen += WatcherVerschiebenFehlgeschlagen;
                _watcher.Starte();
            }
            catch
            {
                // A half-started watcher is undone and the lock file released, so Laufend stays
                // false and a later start runs again instead of returning at once.
                _watcher?.Dispose();
                _watcher = null;
                GibSperreFrei();
                throw;
            }
            // Reached only after the watcher has started successfully.
            ERechnungValidator.VorbereitenImHintergrund();

            int listeners = 0;
            List<DruckerStatus> statusZeilen = new();
            foreach (ProfilBetrieb betrieb in betriebe)
            {
                DruckerEinstellungen drucker = betrieb.Drucker;
                // Inactive printers get no listener and no status row.
                if (!drucker.Aktiv)
                {
                    continue;
                }

                // Port zero or negative: the hotfolder is still handled by the watcher, but there
                // is no listener, and the status row carries a warning instead.
                if (drucker.Port <= 0)
                {
                    statusZeilen.Add(new DruckerStatus
                    {
                        DruckerName = drucker.Name,
                        ProfilName = betrieb.Profil.Name,
                        Port = drucker.Port,
                        ListenerAktiv = false,
                        Warnung = $"Kein Druckanschluss (Port) eingetragen – Rechnungen, die die Warenwirtschaft auf diesen Drucker druckt, kommen nicht beim Programm an " +
                                  $"(Dateien im Eingangsordner werden trotzdem verarbeitet). Abhilfe: In der Datei profil.json die Nummer des Druckanschlusses " +
                                  $"eintragen (dieselbe wie beim Windows-Druckeranschluss BRARITO_IP_<Nummer>, z. B. 9611) und den Dienst neu starten.",
                    });
                    continue;
                }

                // A listener that fails, for example on a port already in use, is logged and
                // reported in its status row; the other printers and the operation keep running.
                try
                {
                    DruckPortListener listener = new(drucker.Port, betrieb.Hotfolder, betrieb.Profil.Name, null, null, betrieb.Umgebung.Basis, null);
                    // The lambda captures this iteration's drucker, so each log line shows its own
                    // printer's port.
                    listener.JobVerarbeitet += job => Protokoll.Info(
                        $"Druckjob {job.Bytes} Bytes -> {job.ZielPdf} " +
                        $"(Port {drucker.Port}, {(job.Erfolgreich ? "ok" : "Fehler: " + job.Fehler)})");
                    listener.Starte();
                    _listeners.Add(listener);
                    listeners++;
                    statusZeilen.Add(new DruckerStatus { DruckerName = drucker.Name, ProfilName = betrieb.Profil.Name, Port = drucker.Port, ListenerAktiv = true });
                }
                catch (Exception ex)
                {
                    Protokoll.Warnung(
                        $"Druck-Listener fuer Drucker '{drucker.Name}' (Port {drucker.Port}) " +
                        $"konnte nicht gestartet werden ({ex.GetType().Name}: {ex.Message}) " +
                        $"– Rechnungen, die die Warenwirtschaft auf diesen Drucker druckt, kommen nicht an, bis der Port frei ist.");
                    statusZeilen.Add(new DruckerStatus
                    {
                        DruckerName = drucker.Name,
                        ProfilName = betrieb.Profil.Name,
                        Port = drucker.Port,
                        ListenerAktiv = false,
                        Warnung = $"Der Druckanschluss (Port) {drucker.Port} konnte nicht geöffnet werden " +
                                  $"(läuft das Programm vielleicht schon einmal?). Solange kommen Rechnungen, die die Warenwirtschaft auf diesen Drucker druckt, nicht an.",
                    });
                }
            }

            // Baseline for LadeNeuWennGeaendert, read after the profiles have been loaded.
            _konfigStand = KonfigStand();
            BeobachteKonfiguration();
            // Counts every active printer, including those without a listener; three active
            // printers with one port 0 and one busy port give "3 Drucker, 1 Druck-Listener".
            ZustandMelden(aktiveDrucker: betriebe.Count(d => d.Drucker.Aktiv), listeners, statusZeilen);

            if (UpdatePruefungAktiv)
            {
                // Profiles with several printers appear once here, compared case-insensitively.
                StarteUpdatePruefung(betriebe.Select(d => d.Profil.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            }
        }
    }

    /// <summary>Prüft im Hintergrund die Vorlagen aller Profile, für die eine Update-Prüfung fällig ist.</summary>
    private void StarteUpdatePruefung(IReadOnlyList<string> profile)
    {
        string version = ProgrammVersion.Aktuell();
        // The due check runs synchronously inside Starte's lock; only the check itself moves to
        // the background.
        List<string> faellig = profile.Where(p => UpdatePruefung.IstFaellig(_umgebung, p, version)).ToList();
        if (faellig.Count == 0)
        {
            return;
        }

        // Fire-and-forget task; each profile has its own try/catch, so one failing profile does
        // not stop the others.
        _ = Task.Run(() =>
        {
            foreach (string profil in faellig)
            {
                try
                {
                    using IDisposable bereich = Protokoll.FuerProfil(profil);
                    IReadOnlyList<UpdatePruefVorlage> vorlagen = UpdatePruefung.Pruefe(_umgebung, profil, version, 10, null);
                    // Counts the templates with at least one NeuAnders entry; the report file is
                    // named only when this is above zero.
                    int abweichend = vorlagen.Count(v => v.NeuAnders.Count > 0);
                    string ende = abweichend > 0
                        ? $", {abweichend} lesen frühere Belege anders - siehe {UpdatePruefung.BerichtDatei(_umgebung, profil)}."
                        : ", keine neuen Abweichungen.";
                    Protokoll.Info($"Update-Prüfung ({version}): {vorlagen.Count} Vorlage(n) geprüft" + ende);
                }
                catch (Exception ex)
                {
                    Protokoll.Warnung($"Update-Prüfung für '{profil}' abgebrochen ({ex.GetType().Name}: {ex.Message}).");
                }
            }
        });
    }

    private void BeobachteKonfiguration()
    {
        // Only one configuration watcher exists at a time; if the base folder is missing, changes
        // are not watched at all.
        if (_konfigWatcher is not null || !Directory.Exists(_basisOrdner))
        {
            return;
        }

        // Created without a due time, so it fires only after an event arms it with Change.
        _neuladeTimer = new Timer(_ => LadeNeuWennGeaendert());
        _konfigWatcher = new FileSystemWatcher(_basisOrdner, "profil.json")
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // Every event pushes the single firing further out by NeuladeVerzoegerung with no period,
        // so a burst of saves gives one reload; saves at 0 s and 0.5 s with the 2 s default reload
        // at 2.5 s.
        FileSystemEventHandler geaendert = (_, _) => _neuladeTimer?.Change(NeuladeVerzoegerung, Timeout.InfiniteTimeSpan);
        _konfigWatcher.Changed += geaendert;
        _konfigWatcher.Created += geaendert;
        _konfigWatcher.Deleted += geaendert;
        // Needs its own lambda because Renamed uses RenamedEventHandler, not
        // FileSystemEventHandler.
        _konfigWatcher.Renamed += (_, _) => _neuladeTimer?.Change(NeuladeVerzoegerung, Timeout.InfiniteTimeSpan);
        _konfigWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Startet den Betrieb neu, wenn sich eine der Profildateien geändert hat. Ist eine Datei gerade nicht lesbar,
    /// wird es später erneut versucht.
    /// </summary>
    internal void LadeNeuWennGeaendert()
    {
        lock (_sperre)
        {
            // A timer callback that arrives after Stoppe, or after a failed restart, does nothing.
            if (_watcher is null)
            {
                return;
            }

            string stand = KonfigStand(out bool gelesen);
            if (!gelesen)
            {
                // A locked or unreadable file re-arms the timer for another try, instead of
                // restarting with partial content.
                _neuladeTimer?.Change(NeuladeVerzoegerung, Timeout.InfiniteTimeSpan);
                return;
            }

            // Events that leave paths and contents unchanged, such as a rewrite with the same
            // text, cause no restart.
            if (stand == _konfigStand)
            {
                return;
            }

            Protokoll.Info("Druckereinstellungen geändert - Betrieb wird mit den neuen Einstellungen neu gestartet.");
            // Stoppe disposes this timer and the config watcher and releases the lock; Starte then
            // creates them again, re-entering _sperre on the same thread.
            Stoppe();
            try
            {
                Starte();
            }
            catch (Exception ex)
            {
                Protokoll.Fehler($"Neue Druckereinstellungen konnten nicht geladen werden: {ex.Message}");
                // After a failed restart _watcher stays null and the config watcher is not
                // recreated, so nothing reloads until Starte is called again; this message follows
                // the "Betrieb gestoppt." that Stoppe already sent.
                ZustandGeaendert?.Invoke(new BetriebsZustand
                {
                    Laufend = false,
                    Meldung = $"Betrieb gestoppt - neue Einstellungen ungültig: {ex.Message}",
                });
            }
        }
    }

    /// <summary>Pfade und Inhalte aller Profildateien als ein Vergleichswert.</summary>
    private string KonfigStand() => KonfigStand(out _);

    /// <summary>
    /// Wie <see cref="KonfigStand()"/>; <paramref name="gelesen"/> ist <c>false</c>, wenn eine Datei nicht gelesen werden konnte.
    /// Dann wird der bisherige Stand zurückgegeben.
    /// </summary>
    private string KonfigStand(out bool gelesen)
    {
        gelesen = true;
        try
        {
            // A missing folder gives an empty snapshot and still counts as read.
            if (!Directory.Exists(_basisOrdner))
            {
                return string.Empty;
            }

            // Sorting makes the result independent of enumeration order, and each file adds its
            // path plus its text; files a/profil.json "X" and b/profil.json "Y" give
            // "a/profil.json\nX\nb/profil.json\nY", so a move or a content change alters it.
            return string.Join(
                "\n",
                Directory.EnumerateFiles(_basisOrdner, "profil.json", SearchOption.AllDirectories)
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .Select(d => d + "\n" + File.ReadAllText(d)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            gelesen = false;
            // Returning the previous snapshot makes a failed read look unchanged to any caller
            // that ignores gelesen.
            return _konfigStand;
        }
    }

    /// <summary>
    /// Stoppt die Überwachung und alle Druck-Listener und gibt die Betriebs-Sperre frei.
    /// </summary>
    public void Stoppe()
    {
        lock (_sperre)
        {
            if (_watcher is null)
            {
                return;
            }

            // The reload sources are removed first; a callback already waiting on _sperre finds
            // _watcher null afterwards and returns.
            _konfigWatcher?.Dispose();
            _konfigWatcher = null;
            _neuladeTimer?.Dispose();
            _neuladeTimer = null;

            _watcher.Stoppe();
            _watcher.Dispose();
            _watcher = null;

            foreach (DruckPortListener listener in _listeners)
            {
                listener.Stoppe();
                listener.Dispose();
            }

            _listeners.Clear();
            // Released only after every listener is closed, so a new operation cannot start while
            // ports are still held.
            GibSperreFrei();
            // _watcher is already null here, so the state is reported as stopped, with no
            // printers.
            ZustandMelden(0, 0, []);
        }
    }

    /// <summary>Lädt alle Drucker aus den Profildateien.</summary>
    private List<ProfilBetrieb> LadeDrucker()
    {
        ProfilVerwaltung verwaltung = new(_basisOrdner);
        return verwaltung.LadeAlleDrucker()
            .Select(d => new ProfilBetrieb(d.Firma, d.Drucker, _umgebung))
            .ToList();
    }

    /// <summary>
    /// Factory handed to the watcher; each call builds a new service with an SQLite template store
    /// and a PdfPig writer for that profile's environment.
    /// </summary>
    private static VerarbeitungsDienst ErzeugeDienst(ProfilBetrieb betrieb)
        => new(
            betrieb.Umgebung,
            db => new SqliteTemplateStore(db, RechnungTemplate.BekannteFormatVersion, null, null, betrieb.Umgebung),
            () => new PdfPigZugferdWriter());

    private void WatcherBeleg(ProfilBetrieb betrieb, string datei, VerarbeitungsBericht bericht)
    {
        // Timestamp uses local time.
        BelegEintrag eintrag = new()
        {
            Zeitstempel = DateTime.Now,
            DruckerName = betrieb.Drucker.Name,
            DateiName = Path.GetFileName(datei),
            Erfolgreich = bericht.Erfolgreich,
            ZielPdf = bericht.ZielPdf,
            Fehler = bericht.Fehler,
            QuellPdf = datei,
            AnlernVorschlagVorhanden = bericht.AnlernVorschlag is not null,
            WartetAufPruefung = bericht.WartetAufPruefung,
        };

        lock (_sperre)
        {
            _belege.Add(eintrag);
        }

        // Raised outside the lock, so subscriber code does not run while _sperre is held.
        BelegVerarbeitet?.Invoke(eintrag);
    }

    /// <summary>
    /// Bewertet einen wartenden Beleg für die Belegliste (<see cref="PruefAnsichtDienst.BewerteFuerListe"/>).
    /// Fehler dabei werden nur protokolliert.
    /// </summary>
    private void BewerteFuerListe(ProfilBetrieb betrieb, string datei, VerarbeitungsBericht bericht)
    {
        try
        {
            // The entry's time is the file's last write time, not the time of this call.
            WartenderBeleg vorschlag = new(
                betrieb.Profil.Name,
                betrieb.Drucker.Name,
                datei,
                File.GetLastWriteTime(datei),
                bericht.Fehler,
                bericht.Halt);
            new PruefAnsichtDienst(_umgebung).BewerteFuerListe(vorschlag);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            Protokoll.Warnung($"{betrieb.Drucker.Name}: Ampel für die Belegliste nicht ermittelt " +
                              $"({Path.GetFileName(datei)}): {ex.Message}");
        }
    }

    private void WatcherVerschiebenFehlgeschlagen(ProfilBetrieb betrieb, string datei, Exception ex)
        => Protokoll.Warnung($"{betrieb.Drucker.Name}: {Path.GetFileName(datei)} konnte nicht aus dem " +
                             $"Hotfolder verschoben werden ({ex.GetType().Name}: {ex.Message}).");

    private void ZustandMelden(int aktiveDrucker, int listenerGestartet, List<DruckerStatus> druckerStatuses)
    {
        bool laufend;
        lock (_sperre)
        {
            // Reads the state itself rather than taking it from the caller.
            laufend = _watcher is not null;
        }

        BetriebsZustand zustand = new()
        {
            Laufend = laufend,
            DruckerAnzahl = aktiveDrucker,
            Drucker = druckerStatuses,
            Meldung = laufend
                ? $"Betrieb aktiv ({aktiveDrucker} Drucker, {listenerGestartet} Druck-Listener)."
                : "Betrieb gestoppt.",
        };
        ZustandGeaendert?.Invoke(zustand);
    }

    public void Dispose() => Stoppe();

    /// <summary>
    /// Pfad der Sperrdatei: Für die Profilbasis der Arbeitsumgebung liegt sie in <see cref="Arbeitsumgebung.ArbeitsplatzBasis"/>,
    /// sonst in der angegebenen Profilbasis.
    /// </summary>
    public static string SperrDatei(Arbeitsumgebung umgebung, string profileBasis)
    {
        // Compares full paths case-insensitively, so a relative path that resolves to the
        // environment's own profile base puts the lock in the workplace base; any other base holds
        // its own lock.
        string gesperrteBasis = string.Equals(
            Path.GetFullPath(profileBasis),
            Path.GetFullPath(umgebung.ProfileBasis()),
            StringComparison.OrdinalIgnoreCase)
            ? umgebung.ArbeitsplatzBasis()
            : profileBasis;
        return Path.Combine(gesperrteBasis, ".betrieb.lock");
    }

    /// <summary>
    /// Öffnet die Sperrdatei exklusiv, damit nur ein Betrieb die Belege verarbeitet.
    /// </summary>
    private static FileStream BelegeSperre(Arbeitsumgebung umgebung, string profileBasis)
    {
        Directory.CreateDirectory(profileBasis);
        // The lock folder can differ from profileBasis, so it is created separately.
        Directory.CreateDirectory(Path.GetDirectoryName(SperrDatei(umgebung, profileBasis))!);
        try
        {
            // With FileShare.None, any further open of this file fails with IOException while this
            // stream stays open; OpenOrCreate keeps an existing file, and its content is not used.
            return new FileStream(
                SperrDatei(umgebung, profileBasis),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            // Every IOException from opening is reported with this message.
            throw new InvalidOperationException(
                "Auf diesem Rechner verarbeitet bereits ein Betrieb die Belege (z. B. der Windows-Dienst). Es darf nur einer laufen.");
        }
    }

    private void GibSperreFrei()
    {
        // Disposing closes the handle and ends the exclusivity; the file stays on disk.
        _betriebsSperre?.Dispose();
        _betriebsSperre = null;
    }
}
