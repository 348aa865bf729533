/*
 * Tests the main window and its view model inside Oberflaeche.Lauf: the opening page, the handover
 * from a second program start, the questions asked before quitting, the route from a configuration
 * hint to the diagnosis, the saved design and the help menu. Where views or queued UI work matter,
 * Dispatcher.UIThread.RunJobs runs before the asserts.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElreTro.Desktop.Dienste;
using ElreTro.Desktop.ViewModels;
using ElreTro.Desktop.Views;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Desktop;

public class HauptfensterTests
{
    [Fact]
    public void Das_hauptfenster_oeffnet_auf_belege()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var vm = Oberflaeche.Haupt(d);
            var fenster = new HauptFenster { DataContext = vm };
            fenster.Show();
            // RunJobs runs the queued UI work, so the navigation selection and the visual tree
            // exist when they are inspected.
            Dispatcher.UIThread.RunJobs();

            var navigation = fenster.FindControl<ListBox>("Navigation")!;
            Assert.Equal(HauptViewModel.BelegeTitel, Assert.IsType<Seite>(navigation.SelectedItem).Titel);
            // On the Belege page the start view and the receipt list are both in the tree, each
            // exactly once.
            Assert.Single(fenster.GetVisualDescendants().OfType<StartAnsicht>());
            Assert.Single(fenster.GetVisualDescendants().OfType<BelegeAnsicht>());
            fenster.ErlaubeSchliessen();
            fenster.Close();
        });
    }

    [Fact]
    public void Ein_zweiter_start_gibt_an_die_laufende_oberflaeche_ab_und_endet()
    {
        // A fresh temporary basis gives NameFuer a name that no other run shares, and the second
        // process gets the same basis.
        var basis = Path.Combine(Path.GetTempPath(), "elretro-test-" + Guid.NewGuid().ToString("N"));
        // This test holds the place of the running app; the second start is the real program.
        using var erste = EinzigeInstanz.HoleOderGibWeiter(EinzigeInstanz.NameFuer(basis), null, TimeSpan.FromSeconds(5));
        Assert.NotNull(erste);
        using var gezeigt = new ManualResetEventSlim();
        erste.Empfange(gezeigt.Set, _ => { });

        // The program is started through dotnet with the same --basis. Finding the name already
        // held, it must hand over and exit with code 0 within 30 seconds, and the show callback
        // above must fire.
        using var zweite = System.Diagnostics.Process.Start("dotnet",
            [Path.Combine(AppContext.BaseDirectory, "BRARITO-ZUGFeRD.dll"), "--basis", basis]);

        Assert.True(zweite.WaitForExit(TimeSpan.FromSeconds(30)));
        Assert.Equal(0, zweite.ExitCode);
        Assert.True(gezeigt.Wait(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public void Beenden_fragt_bei_ungespeicherten_kunden_erst_nach()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var vm = Oberflaeche.Haupt(d);
            Assert.True(vm.DarfProgrammVerlassen("das Programm beenden", () => { }));

            vm.Kunden.NeuBefehl.Execute(null);
            vm.Kunden.Name = "Neukunde GmbH";

            Assert.True(vm.HatUngespeicherteAenderungen);
            // A new customer with a name counts as unsaved, so leaving is refused. The customer
            // page becomes current and shows a question bar.
            Assert.False(vm.DarfProgrammVerlassen("das Programm beenden", () => { }));
            Assert.True(vm.Kunden.Leiste.IstFrage);
            Assert.Same(vm.Kunden, vm.AktuelleSeite.Inhalt);
        });
    }

    [Fact]
    public void Beenden_fragt_nach_den_ungespeicherten_kunden_auch_nach_der_offenen_pruefarbeit()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var vm = Oberflaeche.Haupt(d);
            var geoeffnet = new List<PruefViewModel>();
            vm.PruefFensterOeffnen += geoeffnet.Add;
            vm.Start.Aktualisiere(vollstaendig: true, dienstWarten: true);
            vm.Start.JetztPruefenBefehl.Execute(null);
            // RunJobs lets the queued UI work run, after which exactly one check window must have
            // been requested.
            Dispatcher.UIThread.RunJobs();
            var pruefung = Assert.Single(geoeffnet);
            var zeile = pruefung.Ablage.First(z => z.KannWaehlen);
            // Toggling a selectable row leaves unconfirmed work in the check window.
            zeile.Gewaehlt = !zeile.Gewaehlt;
            Assert.True(vm.HatOffenePruefarbeit);
            vm.Kunden.NeuBefehl.Execute(null);
            vm.Kunden.Name = "Neukunde GmbH";

            var beendet = false;
            Assert.False(vm.DarfProgrammVerlassen("das Programm beenden", () => beendet = true));
            // Discarding answers only the customer question, and the exit callback stays pending.
            vm.Kunden.Leiste.VerwerfenBefehl.Execute(null);

            // The open ticks in the check window are asked about before the program ends.
            Assert.False(beendet);
            Assert.NotNull(pruefung.OffeneBestaetigung);
        });
    }

    [Fact]
    public void Ansehen_am_konfigurationshinweis_zeigt_den_diagnoseblock_mit_dem_problem()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // A second, inactive printer on the same port is a configuration problem of the profile.
            d.Drucker.Port = 9123;
            // The inactive printer shares port 9123 with the active one, and the diagnosis line
            // must name this port and printer.
            d.Profil.Drucker.Add(new ElreTro.Core.DruckerEinstellungen { Name = "Zweitdrucker", Port = 9123, Aktiv = false });
            new ElreTro.Core.ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
            var vm = Oberflaeche.Haupt(d);
            vm.Start.Aktualisiere(vollstaendig: true);

            // The hint about the configuration leads to the program tab of the settings with the
            // diagnosis shown.
            vm.Start.Hinweise.Single(h => h.Text.StartsWith("Die Konfiguration hat")).GeheBefehl.Execute(null);

            Assert.Same(vm.Einstellungen, vm.AktuelleSeite.Inhalt);
            Assert.Equal(EinstellungenViewModel.ProgrammReiter, vm.Einstellungen.Reiter);
            Assert.True(vm.Einstellungen.DiagnoseZeigen);
            Assert.StartsWith("✗ Port 9123 von Drucker 'Zweitdrucker'", vm.Einstellungen.Diagnose!.KonfigurationText);
        });
    }

    [Fact]
    public void Das_dunkle_design_bleibt_in_oberflaeche_json()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var vm = Oberflaeche.Haupt(d);

            // Each run switches between Dunkel and Hell and saves the choice at once, and the
            // button text then names the other design.
            vm.DesignBefehl.Execute(null);

            Assert.Equal("Dunkel", OberflaechenEinstellungen.Lade(d.Umgebung).Design);
            Assert.Equal("Helles Design", vm.DesignText);
            vm.DesignBefehl.Execute(null);
            Assert.Equal("Hell", OberflaechenEinstellungen.Lade(d.Umgebung).Design);
        });
    }

    [Fact]
    public void Hilfemenue_protokoll_ueber_support_und_fehlendes_handbuch()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var vm = Oberflaeche.Haupt(d);
            var fenster = new List<int>();
            vm.DiagnoseFensterOeffnen += fenster.Add;
            // A null manual path makes the help command set an error message on FirmenVerwaltung
            // instead of opening a window.
            vm.HandbuchPfad = () => null;

            vm.ProtokollBefehl.Execute(null);
            vm.UeberBefehl.Execute(null);
            vm.HandbuchBefehl.Execute(null);

            // Only Protokoll and Ueber open the diagnosis window, on its log and program tabs.
            Assert.Equal([DiagnoseViewModel.ProtokollReiter, DiagnoseViewModel.ProgrammReiter], fenster);
            Assert.True(vm.FirmenVerwaltung.MeldungIstFehler);
            Assert.StartsWith("mailto:support@", vm.SupportMail());
            Assert.Contains(Uri.EscapeDataString("Firma: " + Datenordner.Firma), vm.SupportMail());

            // "Ordner öffnen" hands the folder of the chosen company to the shell.
            var geoeffnet = new List<string>();
            var diagnose = new DiagnoseViewModel(new ElreTro.Betrieb.VerwaltungsFassade(d.Umgebung), geoeffnet.Add);
            diagnose.FirmaGewechselt(d.Profil);
            diagnose.ERechnungenBefehl.Execute(null);
            diagnose.ProtokollOrdnerBefehl.Execute(null);
            // The opener gets the chosen company's e-invoice folder, then the logs folder, in call
            // order.
            Assert.Equal([diagnose.ERechnungenOrdner(), d.Umgebung.LogsOrdner()], geoeffnet);
        });
    }
}
