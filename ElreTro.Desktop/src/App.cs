using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.Dienste;
using ElreTro.Desktop.ViewModels;
using ElreTro.Desktop.Views;
using ElreTro.Pdf;

namespace ElreTro.Desktop;

/// <summary>
/// Oberfläche mit Tray-Symbol. «Beenden» im Tray-Menü beendet das Programm.
/// </summary>
public class App : Application
{
    public App()
    {
    }

    /// <summary>
    /// A full refresh runs every fifth tick; at a 2-second interval that is one full refresh every
    /// 10 seconds, while waiting receipts are opened on every tick.
    /// </summary>
    private const int RundenJeVolltakt = 5;

    private static readonly TimeSpan Intervall = TimeSpan.FromSeconds(2);

    private HauptFenster? _fenster;
    private HauptViewModel? _vm;
    private DispatcherTimer? _takt;
    private IDisposable? _archivPflege;
    private int _runde;
    private UpdateHinweisFenster? _hinweis;

    internal static EinzigeInstanz? Instanz { get; set; }

    /// <summary>
    /// Pfad einer E-Rechnung, die allein geprüft werden soll; dann startet nur das
    /// Prüffenster.
    /// </summary>
    internal static string? NurPruefen { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // A file path given for checking alone takes precedence: then neither tray, timer nor main
        // window is set up.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime dl
            && NurPruefen is { } pruefPfad)
        {
            PruefenAllein.Starte(dl, OrdnerKonventionen.Umgebung(), pruefPfad, LadeIcon("symbol.ico"));
        }
        else if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Das Tray-Symbol ist in der Axaml unsichtbar angelegt und wird erst hier
            // eingeblendet.
            var tray = TrayIcon.GetIcons(this)?.FirstOrDefault();
            if (tray is not null) tray.IsVisible = true;

            var umgebung = OrdnerKonventionen.Umgebung();

            Erscheinungsbild.Anwenden(OberflaechenEinstellungen.Lade(umgebung).Design);

            // Auf Windows steuert die Oberfläche den Dienst und den Autostart über das
            // Betriebssystem, anderswo ohne Dienst und mit gespeichertem Autostart.
            IDienstSteuerung dienstInfo = OperatingSystem.IsWindows()
                ? new ScDienstSteuerung() : new OhneDienst();
            IAutostart autostart = OperatingSystem.IsWindows()
                ? new RegistryAutostart() : new SpeicherAutostart();

            // Einmalige Einrichtung beim ersten Start.
            ErsterStart.RichteEin(umgebung, autostart);

            // Das Prüfprogramm wird im Hintergrund vorbereitet, damit es beim ersten
            // Beleg bereitliegt.
            ERechnungValidator.VorbereitenImHintergrund();

            var verwaltung = new VerwaltungsFassade(umgebung);
            _archivPflege = ArchivPflegeOberflaeche.Starte(umgebung, verwaltung.LadeProfile,
                TimeSpan.FromMinutes(1));
            _vm = new HauptViewModel(verwaltung, WindowsDrucker.LegeAn, WindowsDrucker.Entferne,
                dienstInfo, autostart);
            _fenster = new HauptFenster { DataContext = _vm, Icon = LadeIcon("symbol.ico") };

            FensterGedaechtnis.Verbinde(umgebung, _fenster, "Haupt");

            _vm.Start.BeendenAngefordert += Beende;
            // Vor einem Neustart gibt diese Instanz ihren Platz frei.
            _vm.Start.NormalNeustarten = () =>
            {
                // The instance is released before the new process starts, so the new one can take
                // its place instead of handing over to this one.
                Instanz?.Dispose();
                Instanz = null;
                return NormalNeustart.Starte();
            };

            // Als Autostart beim Anmelden bleibt das Fenster versteckt; über den
            // Tray öffnet es sich.
            if (!ImHintergrund(desktop.Args)) desktop.MainWindow = _fenster;

            // Eine beim Start mitgegebene E-Rechnung wird geprüft; ein weiterer Start
            // zeigt das Fenster oder prüft seine Datei in dieser Instanz.
            var mitgegeben = EinzigeInstanz.PruefWunsch(desktop.Args);
            if (mitgegeben is not null)
            {
                // Posted to the UI thread so the check runs only after startup has finished and
                // the main window exists.
                Dispatcher.UIThread.Post(() => PruefeERechnung(mitgegeben));
            }

            // Further starts reach this instance on another thread; both callbacks therefore go
            // through the dispatcher.
            Instanz?.Empfange(
                () => Dispatcher.UIThread.Post(ZeigeFenster),
                pfad => Dispatcher.UIThread.Post(() => PruefeERechnung(pfad)));

            _takt = new DispatcherTimer { Interval = Intervall };
            _takt.Tick += async (_, _) =>
            {
                // The counter is taken before the await, so a tick that starts while an earlier
                // one is still awaiting counts on and does not wait for it.
                var runde = ++_runde;
                var voll = runde >= RundenJeVolltakt;

                // Resetting here keeps the counter between 0 and RundenJeVolltakt.
                if (voll)
                    _runde = 0;
                await TakteImHintergrund(voll);
            };
            _takt.Start();
            // One synchronous refresh right away, so tray, menu and start page do not wait for the
            // first full tick.
            Aktualisiere();
        }

        // Runs for both startup paths as well as for other lifetimes.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Öffnet wartende Belege im Hintergrund; bei einem vollen Takt werden zusätzlich
    /// Startseite, Belege und Tray aufgefrischt. Fehler landen im Protokoll.
    /// </summary>
    private async Task TakteImHintergrund(bool voll)
    {
        if (_vm is null)
        {
            return;
        }

        try
        {
            await _vm.OeffneWartendeImHintergrund();
            if (!voll)
            {
                return;
            }

            await _vm.Start.AktualisiereImHintergrund();
            await _vm.AktualisiereBelegeWennGeaendertImHintergrund();
            AktualisiereTray();
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Takt der Oberfläche fehlgeschlagen: " + ex.Message);
        }
    }

    private void Aktualisiere()
    {
        if (_vm is null)
        {
            return;
        }

        _vm.Start.Aktualisiere();
        _vm.AktualisiereBelegeWennGeaendert();
        AktualisiereTray();
    }

    private void AktualisiereTray()
    {
        if (_vm is null)
        {
            return;
        }

        var tray = TrayIcon.GetIcons(this)?.FirstOrDefault();
        if (tray is null)
        {
            return;
        }

        var symbol = _vm.Start.TrayDatei;
        // The icon is reloaded only when the file name changes, not on every refresh.
        if (symbol != _symbol)
        {
            tray.Icon = LadeIcon(symbol);
            _symbol = symbol;
        }

        tray.ToolTipText = "E-Rechnungsfux – " + (_vm.Start.HatWartende
            ? _vm.Start.WartendText
            : _vm.Start.HatUpdate
                ? "neue Version verfügbar"
                : _vm.Start.DienstText);

        AktualisiereMenue(tray);
        ErinnereAnUpdate();
    }

    /// <summary>
    /// Erinnert an eine gefundene neue Version, sobald die Erinnerung fällig ist, mit einem
    /// eigenen Hinweisfenster. Steht das Hauptfenster sichtbar offen, unterbleibt der Hinweis.
    /// </summary>
    private void ErinnereAnUpdate()
    {
        // Only one reminder window at a time; Closed clears the field so a later reminder can
        // appear.
        if (_vm?.Start.UpdateVersion is not { } vorliegend || _hinweis is not null)
        {
            return;
        }

        var umgebung = OrdnerKonventionen.Umgebung();
        var jetzt = DateTime.Now;
        if (!UpdateErinnerung.Faellig(umgebung, vorliegend, jetzt))
        {
            return;
        }
        // The reminder is recorded as shown even when it stays hidden because the main window is
        // open, so it only comes back once it is due again.
        UpdateErinnerung.Gezeigt(umgebung, vorliegend, jetzt);

        if (_fenster is { IsVisible: true, WindowState: not WindowState.Minimized })
        {
            return;
        }

        _hinweis = new UpdateHinweisFenster(_vm.Start.UpdateAnzeigeText, InstalliereUpdate)
        {
            Icon = LadeIcon("symbol.ico"),
        };
        _hinweis.Closed += (_, _) => _hinweis = null;
        _hinweis.Show();
    }

    /// <summary>
    /// Geht zur Seite «Belege» und startet die Installation der neuen Version, sofern der
    /// Befehl das gerade zulässt.
    /// </summary>
    private void InstalliereUpdate()
    {
        if (_vm is null)
        {
            return;
        }

        ZeigeFenster();
        // First throws if no page has the title "Belege", so this title must match the page list.
        _vm.AktuelleSeite = _vm.Seiten.First(s => s.Titel == "Belege");

        var befehl = _vm.Start.UpdateInstallierenBefehl;
        if (befehl.CanExecute(null))
        {
            befehl.Execute(null);
        }
    }

    private void UpdateInstallieren_Click(object? sender, EventArgs e) => InstalliereUpdate();

    /// <summary>
    /// Der Autostart des Betriebssystems startet ohne Fenster, damit nicht bei
    /// jeder Anmeldung ein Programmfenster aufgeht; öffnen tut es sich über den
    /// Tray.
    /// </summary>
    internal static bool ImHintergrund(string[] args) =>
        args is not null && args.Contains("--im-hintergrund", StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The file is loaded from the embedded Assets folder; a missing name throws.
    /// </summary>
    private static WindowIcon LadeIcon(string datei)
    {
        var strom = AssetLoader.Open(new Uri($"avares://BRARITO-ZUGFeRD/Assets/{datei}"));
        return new WindowIcon(strom);
    }

    private void AktualisiereMenue(TrayIcon tray)
    {
        // The menu entries are addressed by position, so the order in App.axaml has to stay:
        // waiting receipts, service, update.
        if (_vm is null || tray.Menu is not { Items.Count: >= 2 } menue)
        {
            return;
        }

        // Erster Eintrag: «Zu prüfen» mit der Zahl der Wartenden; ohne Wartende
        // ausgegraut.
        if (menue.Items[0] is NativeMenuItem pruefen)
        {
            pruefen.Header = _vm.Start.HatWartende
                ? $"Zu prüfen ({_vm.Start.AnzahlWartend}) …"
                : "Keine Belege zu prüfen";
            pruefen.IsEnabled = _vm.Start.HatWartende;
        }

        if (menue.Items[1] is NativeMenuItem dienst)
        {
            dienst.IsVisible = _vm.Start.KannStarten;
            dienst.IsEnabled = _vm.Start.KannStarten;
        }

        // The update entry is optional; with only two entries the rest still works.
        if (menue.Items.Count > 2 && menue.Items[2] is NativeMenuItem update)
        {
            update.IsVisible = _vm.Start.HatUpdate;
            update.IsEnabled = _vm.Start.HatUpdate;
            update.Header = _vm.Start.HatUpdate
                ? $"Neue Version {_vm.Start.UpdateAnzeigeText} installieren …"
                : "Neue Version installieren …";
        }
    }

    private void ZuPruefen_Click(object? sender, EventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        ZeigeFenster();
        _vm.Start.Aktualisiere();

        // Je Klick der erste wartende Beleg; die nächsten folgen auf den nächsten Klick.
        _vm.Start.Wartend.FirstOrDefault()?.PruefenBefehl.Execute(null);
    }

    private void Dienst_Click(object? sender, EventArgs e)
    {
        if (_vm is { Start.StartenBefehl: { } befehl } && befehl.CanExecute(null))
        {
            befehl.Execute(null);
        }

        Aktualisiere();
    }

    /// <summary>
    /// Menüpunkt «E-Rechnung prüfen …»: zeigt die Prüfseite im Hauptfenster und öffnet
    /// dort die Dateiauswahl.
    /// </summary>
    private void ERechnungPruefen_Click(object? sender, EventArgs e)
    {
        // An empty path means showing the check page in the main window rather than a separate
        // check window.
        PruefeERechnung(string.Empty);
        _vm?.ERechnungOeffnenBefehl.Execute(null);
    }

    /// <summary>
    /// Mit einem Pfad öffnet sich ein eigenes Prüffenster für diese Datei; ohne Pfad
    /// zeigt das Hauptfenster seine Prüfseite.
    /// </summary>
    private void PruefeERechnung(string pfad)
    {
        if (_vm is null)
        {
            return;
        }

        // A non-empty path opens its own window; results are passed back via Merke.
        if (pfad.Length > 0)
        {
            var fenster = PruefenAllein.Fenster(pfad, _vm.ERechnungPruefen.Merke);
            fenster.Icon = _fenster?.Icon;
            fenster.Show();
            fenster.Activate();
            return;
        }

        ZeigeFenster();
        _vm.ZeigeERechnungPruefen();
    }

    private void Tray_Clicked(object? sender, EventArgs e) => ZeigeFenster();

    private void Oeffnen_Click(object? sender, EventArgs e) => ZeigeFenster();

    private void Beenden_Click(object? sender, EventArgs e)
    {
        // Bei ungespeicherten Änderungen oder offener Prüfarbeit wird erst nachgefragt.
        if (_vm?.HatUngespeicherteAenderungen == true || _vm?.HatOffenePruefarbeit == true)
        {
            ZeigeFenster();
            // If leaving is not allowed yet, the callback calls this method again once the user
            // decides, and the check starts over.
            if (!_vm.DarfProgrammVerlassen("das Programm beenden",
                () => Beenden_Click(sender, e)))
            {
                return;
            }
        }

        Beende();
    }

    /// <summary>
    /// The order matters: the instance is released and the timer and archive upkeep stopped before
    /// the window is allowed to close and the lifetime shuts down.
    /// </summary>
    private void Beende()
    {
        Instanz?.Dispose();
        Instanz = null;
        _takt?.Stop();
        _archivPflege?.Dispose();
        // Without this the main window would not close on shutdown.
        _fenster?.ErlaubeSchliessen();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }

    private void ZeigeFenster()
    {
        if (_fenster is null)
        {
            return;
        }

        _fenster.Show();
        // Show alone does not restore a minimized window.
        if (_fenster.WindowState == WindowState.Minimized)
        {
            _fenster.WindowState = WindowState.Normal;
        }

        _fenster.Activate();
    }

    private string _symbol = string.Empty;
}
