using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ElreTro.Core;
using ElreTro.Betrieb;

namespace ElreTro.WatcherService;

/// <summary>ElreTro als Hintergrunddienst: dieselbe Betriebszentrale wie
/// die Oberflaeche, nur ohne Fenster.</summary>
public sealed partial class WatcherWorker : BackgroundService
{
    private readonly ILogger<WatcherWorker>? _logger;
    private readonly Arbeitsumgebung _umgebung;

    public WatcherWorker(Arbeitsumgebung umgebung, ILogger<WatcherWorker>? logger = null)
    {
        _umgebung = umgebung;
        _logger = logger;
    }

    /// <summary>Takt, in dem der Dienst einen nicht erreichbaren Datenordner
    /// erneut prueft.</summary>
    public static readonly TimeSpan DatenordnerTakt = TimeSpan.FromSeconds(30);

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        // Task.Run: die Schleife blockiert bis zum Herunterfahren und laeuft darum
        // auf einem Hintergrund-Thread.
        => Task.Run(() =>
        {
            try
            {
                // Ist der Datenordner nicht erreichbar, wartet der Dienst, ohne schon
                // zu verarbeiten.
                if (!WarteAufDatenordner(_umgebung, stoppingToken, _logger))
                {
                    // Stopped while still waiting for the data folder: the status is set to ended
                    // so it no longer shows the stopped-with-remedy message.
                    DienstStatus.Schreibe(_umgebung, DienstLage.Beendet, "");
                    return;
                }

                using var zentrale = StarteBetrieb(_umgebung,
                    eintrag =>
                    {
                        // Both handlers return early without a logger; results and warnings then
                        // reach only the center's own handling.
                        if (_logger is null) return;
                        if (eintrag.Erfolgreich)
                            LogBelegt(_logger, eintrag.DruckerName, eintrag.DateiName, eintrag.ZielPdf);
                        else if (eintrag.WartetAufPruefung)
                            LogAngehalten(_logger, eintrag.DruckerName, eintrag.DateiName, "Zu prüfen");
                        else
                            LogBelegFehler(_logger, eintrag.DruckerName, eintrag.DateiName, eintrag.Fehler);
                    },
                    zustand =>
                    {
                        if (_logger is null) return;
                        if (!string.IsNullOrWhiteSpace(zustand.Meldung)) LogMeldung(_logger, zustand.Meldung);
                        // Only printers carrying a nonblank warning are logged, one line each.
                        foreach (var drucker in zustand.Drucker.Where(d => !string.IsNullOrWhiteSpace(d.Warnung)))
                            LogDruckerWarnung(_logger, drucker.DruckerName, drucker.Warnung);
                    });

                DienstStatus.Schreibe(_umgebung, DienstLage.Laeuft, "");
                // Der Dienst meldet sich als Arbeitsplatz an.
                ElreTro.Pipeline.ArbeitsplatzRegister.Melde(_umgebung, "Dienst");
                DateTime zuletztArbeitsplatzGemeldet = DateTime.UtcNow;
                // Bis zum Herunterfahren gleicht der Dienst im Takt die Programmverteilung ab,
                // sucht nach Online-Updates und erneuert seine Anmeldung als Arbeitsplatz.
                do
                {
                    var meldung = ElreTro.Pipeline.ProgrammVerteilung.Abgleichen(_umgebung);
                    if (meldung is not null) Protokoll.Info(meldung);
                    // Nach einem gefundenen Online-Update wird erneut abgeglichen.
                    var online = ElreTro.Pipeline.OnlineUpdate.Suchen(_umgebung, null, null, null, null, false,
                        null, stoppingToken);
                    if (online is not null)
                    {
                        Protokoll.Info(online);
                        // A second sync right after an update picks up the files the update just
                        // delivered instead of waiting a full interval.
                        var nachher = ElreTro.Pipeline.ProgrammVerteilung.Abgleichen(_umgebung);
                        if (nachher is not null) Protokoll.Info(nachher);
                    }
                    // Anmeldung als Arbeitsplatz im Takt des Registers erneuern.
                    if (DateTime.UtcNow - zuletztArbeitsplatzGemeldet >= ElreTro.Pipeline.ArbeitsplatzRegister.Takt)
                    {
                        ElreTro.Pipeline.ArbeitsplatzRegister.Melde(_umgebung, "Dienst");
                        zuletztArbeitsplatzGemeldet = DateTime.UtcNow;
                    }
                } while (!stoppingToken.WaitHandle.WaitOne(ElreTro.Pipeline.ProgrammVerteilung.Takt));

                // The center is stopped explicitly before the status is set to ended; the using
                // declaration then disposes it when the block is left.
                zentrale.Stoppe();
                DienstStatus.Schreibe(_umgebung, DienstLage.Beendet, "");

                if (_logger is not null) LogGestoppt(_logger);
            }
            catch (Exception ex)
            {
                // Ein Fehler beim Start wuerde sonst im Hintergrund-Task untergehen.
                if (_logger is not null) LogStartFehler(_logger, ex, ex.Message);
                Protokoll.Fehler("Dienst konnte nicht starten: " + ex.Message);
                DienstStatus.Schreibe(_umgebung, DienstLage.Fehler, ex.Message);
                // Environment.Exit ends the process with code 1, so the service manager sees a
                // failure instead of a host that stays up with a dead worker.
                Environment.Exit(1);
            }
        }, stoppingToken);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Drucker}: {Datei} -> {Ziel}")]
    private static partial void LogBelegt(ILogger Logger, string Drucker, string Datei, string Ziel);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Drucker}: {Datei} angehalten (unsichere Felder) - liegt in '{Ordner}'")]
    private static partial void LogAngehalten(ILogger Logger, string Drucker, string Datei, string Ordner);

    [LoggerMessage(Level = LogLevel.Error, Message = "{Drucker}: {Datei} - {Fehler}")]
    private static partial void LogBelegFehler(ILogger Logger, string Drucker, string Datei, string Fehler);

    [LoggerMessage(Level = LogLevel.Information, Message = "{Meldung}")]
    private static partial void LogMeldung(ILogger Logger, string Meldung);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Drucker}: {Warnung}")]
    private static partial void LogDruckerWarnung(ILogger Logger, string Drucker, string Warnung);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dienst gestoppt.")]
    private static partial void LogGestoppt(ILogger Logger);

    [LoggerMessage(Level = LogLevel.Critical, Message = "Dienst konnte nicht starten: {Meldung}")]
    private static partial void LogStartFehler(ILogger Logger, Exception Ausnahme, string Meldung);

    /// <summary>Prueft den Zugriff auf den Datenordner und wartet im Takt, bis er erreichbar
    /// ist. Jede neue Fehlerursache wird einmal protokolliert und mit Abhilfe als Dienststatus
    /// geschrieben. Gibt false zurueck, wenn der Dienst waehrend des Wartens gestoppt
    /// wird.</summary>
    public static bool WarteAufDatenordner(Arbeitsumgebung umgebung, CancellationToken stoppingToken,
        ILogger? logger = null, TimeSpan? takt = null)
    {
        string? gemeldeteFehlerklasse = null;
        while (true)
        {
            var fehler = DienstStatus.PruefeDatenzugriff(umgebung);
            if (fehler is null)
            {
                // The recovery message is logged only if a failure was reported before, so a
                // normal start stays quiet.
                if (gemeldeteFehlerklasse is not null)
                    Protokoll.Info("Datenordner wieder erreichbar - Dienst startet.");
                return true;
            }
            // The same cause is reported only once; the status is rewritten only when the error
            // text changes, so a long outage does not flood the log every 30 seconds.
            if (fehler != gemeldeteFehlerklasse)
            {
                var konto = DienstStatus.DiesesKonto();
                if (logger is not null) LogDatenordner(logger, fehler, konto);
                Protokoll.Warnung(fehler + " Dienstkonto: " + konto);
                DienstStatus.Schreibe(umgebung, DienstLage.Gestoppt, fehler + " " + DienstStatus.Abhilfe(konto));
                gemeldeteFehlerklasse = fehler;
            }
            // WaitOne returns true when the token is cancelled, which ends the wait with false;
            // otherwise it returns after the interval and the check repeats.
            if (stoppingToken.WaitHandle.WaitOne(takt ?? DatenordnerTakt)) return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Grund} (Konto: {Konto})")]
    private static partial void LogDatenordner(ILogger Logger, string Grund, string Konto);

    /// <summary>Startet die BetriebsZentrale des Dienstes. Gibt die laufende Zentrale zurueck;
    /// der Aufrufer stoppt sie (<see cref="BetriebsZentrale.Stoppe"/> / Dispose) beim
    /// Herunterfahren.</summary>
    public static BetriebsZentrale StarteBetrieb(Arbeitsumgebung umgebung,
        Action<BelegEintrag>? beiBeleg = null, Action<BetriebsZustand>? beiZustand = null)
    {
        var zentrale = new BetriebsZentrale(umgebung);
        // Handlers are attached before Starte so no event raised during start-up is missed.
        if (beiBeleg is not null) zentrale.BelegVerarbeitet += beiBeleg;
        if (beiZustand is not null) zentrale.ZustandGeaendert += beiZustand;
        // If starting fails, the center is disposed here because the caller never receives it, and
        // the exception is rethrown unchanged.
        try { zentrale.Starte(); }
        catch { zentrale.Dispose(); throw; }
        return zentrale;
    }
}
