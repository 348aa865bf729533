/*
 * Code-behind for the main window that turns view-model requests into windows, file dialogs and
 * menus. When a HauptViewModel becomes the DataContext, OnDataContextChanged subscribes handlers
 * to its events. Those handlers open the check, e-invoice, log and about windows, or run the
 * company import, export and e-invoice file pickers. The company button's flyout is rebuilt from
 * the view model's company list when the button is pressed and when FirmenKnopfText changes.
 * Dropped files are filtered with ERechnungBetrachter.IstUnterstuetzt and passed to
 * OeffneERechnung, and fields keep the open log, about and check windows so repeated requests
 * reuse them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.Dienste;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Hauptfenster: links die Navigation, rechts der Inhaltsbereich. Prüfung, E-Rechnung, Protokoll und Über
/// werden in eigenen Fenstern dargestellt.
/// </summary>
public partial class HauptFenster : Window
{
    /// <summary>
    /// Becomes true only through ErlaubeSchliessen and is never reset in this class.
    /// </summary>
    private bool _schliessenErlaubt;
    /// <summary>
    /// Holds the open log window; the Closed handler added in ZeigeDiagnose sets it back to null,
    /// so the next request builds a new window instead of reusing a closed one.
    /// </summary>
    private Window? _protokollFenster;
    /// <summary>
    /// Same role as _protokollFenster, for the about window.
    /// </summary>
    private Window? _ueberFenster;

    /// <summary>
    /// Minimum sizes given to the log and about windows that ZeigeDiagnose builds.
    /// </summary>
    public const double ProtokollMindestBreite = 600;
    public const double ProtokollMindestHoehe = 400;
    public const double UeberMindestBreite = 480;
    public const double UeberMindestHoehe = 360;

    /// <summary>
    /// The check window currently shown; ZeigePruefung sets it and clears it on Closed, and
    /// HolePruefungNachVorn reads it. A second ZeigePruefung while one is open replaces the
    /// reference.
    /// </summary>
    private PruefFenster? _pruefFenster;

    public HauptFenster()
    {
        InitializeComponent();
        // The navigation entry is built in code (MainWindow.xaml.cs).
        Navigation.ItemTemplate = new FuncDataTemplate<Seite>((_, _) => BaueRegisterEintrag());

        // E-Rechnungen lassen sich auf das Fenster ziehen und werden dann angezeigt.
        DragDrop.SetAllowDrop(this, true);
        // Direct plus Bubble lets the window receive drag events raised on itself as well as those
        // bubbling up from any child control.
        AddHandler(DragDrop.DragOverEvent, ErechnungUeber, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, ERechnungAblegen, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        
        // The handler is attached in the tunnel phase, so the flyout is rebuilt from current data
        // before the press reaches the button itself.
        if (this.FindControl<Button>("FirmenAuswahl") is { } firmenAuswahl)
        {
            firmenAuswahl.AddHandler(InputElement.PointerPressedEvent,
                (_, _) => BaueFirmenMenue(),
                RoutingStrategies.Tunnel);
        }
    }

    private void UpdateKopf_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not HauptViewModel vm) return;
        // Switches to the page titled "Belege" first; Seiten must hold such a page, because First
        // has no fallback.
        vm.AktuelleSeite = vm.Seiten.First(s => s.Titel == "Belege");
        // The install command runs only when CanExecute allows it, otherwise the click just
        // changes the page.
        if (vm.Start.UpdateInstallierenBefehl.CanExecute(null))
            vm.Start.UpdateInstallierenBefehl.Execute(null);
    }

    private void FirmenGeaendert(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of FirmenKnopfText triggers a rebuild; all other property changes of the
        // view model are ignored.
        if (e.PropertyName == nameof(HauptViewModel.FirmenKnopfText))
            BaueFirmenMenue();
    }

    /// <summary>
    /// Baut das Menü der Firmenauswahl neu aus den aktuellen Firmeneinträgen auf.
    /// </summary>
    internal void BaueFirmenMenue()
    {
        if (this.FindControl<Button>("FirmenAuswahl") is not { } schalter)
            return;

        // A fresh flyout replaces the old one on every call, so removed companies and old check
        // marks never carry over.
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var eintrag in FirmenMenueEintraege())
            flyout.Items.Add(eintrag);
        schalter.Flyout = flyout;
    }

    /// <summary>
    /// Die Einträge des Firmenmenüs: je Firma ein Auswahlpunkt, danach die Befehle der Firmenverwaltung.
    /// </summary>
    internal List<Control> FirmenMenueEintraege()
    {
        var eintraege = new List<Control>();
        // Without a HauptViewModel the list stays empty and the flyout shows no entries.
        if (DataContext is not HauptViewModel vm)
            return eintraege;

        foreach (var firma in vm.Firmen)
        {
            // The command captures this company and passes it to WaehleFirma when the item is
            // chosen.
            var gewaehlt = firma;
            eintraege.Add(new MenuItem
            {
                Header = firma.Name,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = ReferenceEquals(firma, vm.Firma),
                Command = new Befehl(() => vm.WaehleFirma(gewaehlt))
            });
        }

        // Example: two companies give two radio items, a separator, then new, import, export and
        // remove, six entries in all; no companies give just new and import.
        if (eintraege.Count > 0)
            eintraege.Add(new Separator());

        eintraege.Add(new MenuItem
        {
            Name = "FirmaNeu",
            Header = "+ Neue Firma …",
            Command = vm.FirmenVerwaltung.NeuBefehl
        });
        eintraege.Add(new MenuItem
        {
            Name = "FirmaImportieren",
            Header = "Firma importieren …",
            Command = vm.FirmenVerwaltung.ImportWaehlenBefehl
        });
        if (vm.Firmen.Count > 0)
        {
            eintraege.Add(new MenuItem
            {
                Name = "FirmaExportieren",
                Header = "Firma exportieren …",
                Command = vm.FirmenVerwaltung.ExportWaehlenBefehl
            });
            eintraege.Add(new MenuItem
            {
                Name = "FirmaEntfernen",
                Header = "Firma entfernen …",
                Command = vm.FirmenVerwaltung.EntfernenBefehl
            });
        }

        return eintraege;
    }

    private static void ErechnungUeber(object? sender, DragEventArgs e)
    {
        var dateien = e.DataTransfer.TryGetFiles();
        // Copy is offered when at least one file has a local path that IstUnterstuetzt accepts;
        // None signals that the drop is refused.
        var nutzbar = dateien is not null && dateien.Any(f => ERechnungBetrachter.IstUnterstuetzt(f.TryGetLocalPath()));
        e.DragEffects = nutzbar ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void ERechnungAblegen(object? sender, DragEventArgs e)
    {
        // Marked handled before the checks, so the drop ends here even when nothing gets opened.
        e.Handled = true;
        if (DataContext is not HauptViewModel vm || e.DataTransfer.TryGetFiles() is not { } dateien)
            return;

        // Each supported file opens separately; unsupported files and those without a local path
        // are skipped without notice.
        foreach (var pfad in dateien.Select(f => f.TryGetLocalPath()).Where(ERechnungBetrachter.IstUnterstuetzt))
            vm.OeffneERechnung(pfad);
    }

    private void WaehleERechnung()
    {
        // The picker is awaited inside Sicher.Lauf, with the label naming the action.
        Sicher.Lauf(async () =>
        {
            if (DataContext is not HauptViewModel vm)
                return;

            var dateien = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "E-Rechnung prüfen",
                AllowMultiple = false,
                FileTypeFilter = DateiFilter.NurERechnung
            });
            // A cancelled picker gives no entry or no local path; a blank result opens nothing.
            var pfad = dateien is { Count: > 0 } wahl ? wahl[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
                vm.OeffneERechnung(pfad);
        }, "E-Rechnung prüfen");
    }

    /// <summary>
    /// Zeigt eine E-Rechnung in einem eigenen Fenster an.
    /// </summary>
    private void ZeigeERechnung(ERechnungAnsichtViewModel pruefung)
    {
        // The window is not kept in a field, so each call opens a new independent window centred
        // on the screen.
        var fenster = new ERechnungAnsicht(pruefung)
        {
            Icon = Icon, WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        FensterGedaechtnis.PasseAnArbeitsbereichAn(fenster);
        fenster.Show();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Firmenmenü und die Ereignisse des neuen HauptViewModel verbinden
        if (DataContext is not HauptViewModel vm) return;
        
        BaueFirmenMenue();
        // Removing each handler before adding it keeps exactly one subscription when the same view
        // model is assigned again.
        vm.PropertyChanged -= FirmenGeaendert;
        vm.PropertyChanged += FirmenGeaendert;
        vm.PruefFensterOeffnen -= ZeigePruefung;
        vm.PruefFensterOeffnen += ZeigePruefung;
        vm.PruefFensterNachVorn -= HolePruefungNachVorn;
        vm.PruefFensterNachVorn += HolePruefungNachVorn;
        vm.FirmenVerwaltung.ImportDateiGewuenscht -= WaehleFirmenImport;
        vm.FirmenVerwaltung.ImportDateiGewuenscht += WaehleFirmenImport;
        vm.FirmenVerwaltung.ExportDateiGewuenscht -= WaehleFirmenExport;
        vm.FirmenVerwaltung.ExportDateiGewuenscht += WaehleFirmenExport;
        vm.ERechnungDateiGewuenscht -= WaehleERechnung;
        vm.ERechnungDateiGewuenscht += WaehleERechnung;
        vm.ERechnungAnzeigen -= ZeigeERechnung;
        vm.ERechnungAnzeigen += ZeigeERechnung;
        vm.DiagnoseFensterOeffnen -= ZeigeDiagnose;
        vm.DiagnoseFensterOeffnen += ZeigeDiagnose;
    }

    /// <summary>
    /// Öffnet das Protokollfenster (Reiter 0) oder das Über-Fenster. Ein offenes Fenster kommt wieder
    /// nach vorn, ein geschlossenes wird neu aufgebaut.
    /// </summary>
    private void ZeigeDiagnose(int reiter)
    {
        if (DataContext is not HauptViewModel vm)
            return;

        // Tab 0 selects the log window; any other value opens the about window.
        var protokoll = reiter == 0;
        var fenster = protokoll ? _protokollFenster : _ueberFenster;
        if (fenster is null)
        {
            fenster = protokoll
                ? new Window
                {
                    Title = "E-Rechnungsfux – Protokoll",
                    Width = 980,
                    Height = 680,
                    MinWidth = ProtokollMindestBreite,
                    MinHeight = ProtokollMindestHoehe,
                    Content = new DiagnoseAnsicht { DataContext = vm.Diagnose }
                }
                : new Window
                {
                    Title = "Über E-Rechnungsfux",
                    Width = 640,
                    Height = 520,
                    MinWidth = UeberMindestBreite,
                    MinHeight = UeberMindestHoehe,
                    Content = new UeberAnsicht { DataContext = vm.Diagnose }
                };
            fenster.Icon = Icon;
            // CenterOwner works together with Show(this) below, which makes the main window the
            // owner.
            fenster.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            if (protokoll)
            {
                _protokollFenster = fenster;
                fenster.Closed += (_, _) => _protokollFenster = null;
            }
            else
            {
                _ueberFenster = fenster;
                fenster.Closed += (_, _) => _ueberFenster = null;
            }
            // The key differs per window, so log and about windows keep separate remembered
            // placement.
            FensterGedaechtnis.Verbinde(vm.Umgebung, fenster, protokoll ? "Diagnose" : "Ueber");
            fenster.Show(this);
        }
        else
        {
            // A minimized window is restored to normal before activation so it becomes visible
            // again.
            if (fenster.WindowState == WindowState.Minimized)
                fenster.WindowState = WindowState.Normal;
            fenster.Activate();
        }
    }
    
    private void WaehleFirmenExport()
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not HauptViewModel vm)
                return;
            var firmen = vm.FirmenVerwaltung;

            var datei = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Firma exportieren",
                SuggestedFileName = firmen.ExportDateiname,
                FileTypeChoices = DateiFilter.NurFirmenExport
            });
            // A cancelled save dialog gives null, and the blank check below then skips the export.
            var pfad = datei?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(pfad))
                firmen.Exportiere(pfad);
        }, "Firmen-Export");
    }
    
    private void WaehleFirmenImport()
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not HauptViewModel vm)
                return;
            var firmen = vm.FirmenVerwaltung;

            var dateien = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Firma importieren",
                AllowMultiple = false,
                FileTypeFilter = DateiFilter.NurFirmenExport
            });
            var pfad = dateien is { Count: > 0 } wahl ? wahl[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
                firmen.Importiere(pfad, null);
        }, "Firmen-Import");
    }

    /// <summary>
    /// Holt das geöffnete Prüffenster nach vorn.
    /// </summary>
    private void HolePruefungNachVorn(PruefViewModel _)
    {
        // The parameter is ignored; only the stored window counts, and nothing happens when none
        // is open.
        if (_pruefFenster is null)
            return;
        if (_pruefFenster.WindowState == WindowState.Minimized)
            _pruefFenster.WindowState = WindowState.Normal;
        _pruefFenster.Activate();
    }

    /// <summary>
    /// Zeigt die Prüfung in einem eigenen Fenster und meldet sie nach dem Schließen dem HauptViewModel zurück.
    /// </summary>
    private void ZeigePruefung(PruefViewModel pruefung)
    {
        if (DataContext is not HauptViewModel vm)
            return;
        Sicher.Lauf(async () =>
        {
            var fenster = new PruefFenster(pruefung) { Icon = Icon };
            _pruefFenster = fenster;
            // Completed by the Closed handler, so the async body waits for the window to close
            // without blocking the UI.
            var geschlossen = new TaskCompletionSource();
            fenster.Closed += (_, _) =>
            {
                _pruefFenster = null;
                // TrySetResult does not throw if Closed is raised more than once.
                geschlossen.TrySetResult();
            };
            fenster.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FensterGedaechtnis.Verbinde(vm.Umgebung, fenster, "Pruefen");
            fenster.Show();
            await geschlossen.Task;
            // Runs only after the window has closed, handing the finished check back to the view
            // model.
            vm.NachPruefung(pruefung);
        }, "Prüffenster öffnen");
    }

    /// <summary>
    /// Erlaubt das Schließen des Fensters.
    /// </summary>
    public void ErlaubeSchliessen() => _schliessenErlaubt = true;
}
