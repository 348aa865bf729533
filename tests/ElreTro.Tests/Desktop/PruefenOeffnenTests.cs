/*
 * Tests how the main desktop model opens the check window for receipts that the service holds back
 * for review. Each test builds a data folder and runs generated invoices through a short-lived
 * HotfolderWatcher so they wait for checking. It then builds the main model and records, through
 * its events, every window the model asks the view to open or bring to the front. Only one check
 * window is open at a time: asking for another waiting receipt reuses the open window instead of
 * opening a second one.
 */
using Avalonia.Headless;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;
using ElreTro.Pipeline;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Desktop;

public class PruefenOeffnenTests
{
    /// <summary>Führt einen asynchronen Test auf dem UI-Thread der Headless-App aus.</summary>
    private static void Lauf(Func<Task> test) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Oberflaeche).Assembly)
            .Dispatch(async () => { await test(); return true; }, CancellationToken.None).GetAwaiter().GetResult();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Der_takt_oeffnet_einen_neu_gehaltenen_beleg_nur_mit_der_einstellung(bool automatisch)
    {
        // This uses the private async Lauf because OeffneWartendeImHintergrund is awaited on the
        // UI thread.
        Lauf(async () =>
        {
            using var d = new Datenordner();
            var vm = Oberflaeche.Haupt(d);
            vm.Einstellungen.Allgemein.PrueffensterAutomatisch = automatisch;
            var geoeffnet = new List<PruefViewModel>();
            // The list stands in for the view and collects every check window the model asks to
            // open.
            vm.PruefFensterOeffnen += geoeffnet.Add;
            // The first tick sees the receipts already waiting at start; the service holds a new one
            // after it.
            await vm.OeffneWartendeImHintergrund();
            var betrieb = d.Betrieb;
            // The watcher lives for this one event only; it hands the invoice to the service,
            // which holds it for checking.
            using (var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst()))
                watcher.VerarbeiteEreignis(betrieb, d.LegeRechnung(betrieb.Hotfolder));

            await vm.OeffneWartendeImHintergrund();

            // With the setting off, the new receipt opens nothing and no check counts as open.
            Assert.Equal(automatisch ? 1 : 0, geoeffnet.Count);
            Assert.Equal(automatisch, vm.PruefungOffen);
        });
    }

    [Fact]
    public void Jetzt_pruefen_oeffnet_den_ersten_wartenden_und_der_tray_holt_dasselbe_fenster_nach_vorn()
    {
        Oberflaeche.Lauf(() =>
        {
            // MitWartendemBeleg already holds one receipt; the next lines add a second one with
            // number 1002, so two receipts wait.
            using var d = Oberflaeche.MitWartendemBeleg();
            var betrieb = d.Betrieb;
            using (var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst()))
                watcher.VerarbeiteEreignis(betrieb, d.LegeRechnung(betrieb.Hotfolder, "Rechnung 1002.pdf", "1002"));
            var vm = Oberflaeche.Haupt(d);
            var geoeffnet = new List<PruefViewModel>();
            var nachVorn = new List<PruefViewModel>();
            vm.PruefFensterOeffnen += geoeffnet.Add;
            vm.PruefFensterNachVorn += nachVorn.Add;
            // The start page lists waiting receipts only after this refresh.
            vm.Start.Aktualisiere(vollstaendig: true, dienstWarten: true);
            Assert.Equal(2, vm.Start.Wartend.Count);

            vm.Start.JetztPruefenBefehl.Execute(null);

            var fenster = Assert.Single(geoeffnet);
            // "Jetzt prüfen" takes the first entry of the waiting list.
            Assert.Equal(vm.Start.Wartend[0].Beleg.PdfPfad, fenster.Beleg.PdfPfad);
            // Belegliste gives the window the whole waiting list, here both receipts.
            Assert.Equal(2, fenster.Belegliste!().Count);
            // The tray entry asks for a waiting receipt again: only one check window at a time, so the
            // open one takes it and comes to the front.
            vm.Start.Wartend[1].PruefenBefehl.Execute(null);
            Assert.Single(geoeffnet);
            Assert.Same(fenster, Assert.Single(nachVorn));
            // The same window object now shows the second receipt instead of the first.
            Assert.Equal(vm.Start.Wartend[1].Beleg.PdfPfad, fenster.Beleg.PdfPfad);
        });
    }

    [Fact]
    public void Ein_verschwundener_beleg_laesst_das_offene_prueffenster_das_einzige()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var betrieb = d.Betrieb;
            using (var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst()))
                watcher.VerarbeiteEreignis(betrieb, d.LegeRechnung(betrieb.Hotfolder, "Rechnung 1002.pdf", "1002"));
            var vm = Oberflaeche.Haupt(d);
            var geoeffnet = new List<PruefViewModel>();
            vm.PruefFensterOeffnen += geoeffnet.Add;
            vm.Start.Aktualisiere(vollstaendig: true, dienstWarten: true);
            var erster = vm.Start.Wartend[0];
            var zweiter = vm.Start.Wartend[1];
            erster.PruefenBefehl.Execute(null);

            // The second receipt vanishes before the user asks for it; the open window stays the only one.
            File.Delete(zweiter.Beleg.PdfPfad);
            zweiter.PruefenBefehl.Execute(null);
            erster.PruefenBefehl.Execute(null);

            Assert.True(vm.PruefungOffen);
            Assert.Single(geoeffnet);
        });
    }

    [Fact]
    public void Erneut_pruefen_oeffnet_das_prueffenster_und_im_ordner_zeigen_nimmt_die_erstellte_datei()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var betrieb = d.Betrieb;
            // The first receipt is created as the check window does; a second one fails in the service
            // and is readable afterwards.
            var gehalten = WartendeBelege.Finde(d.Umgebung, [d.Profil]).Single();
            // Running ErneutVerarbeiten directly creates the e-invoice the same way the check
            // window does. The report's error text is the message shown if the assertion fails.
            var erstellt = new PruefAnsichtDienst(d.Umgebung).Fuehre(gehalten, BelegAktion.ErneutVerarbeiten);
            Assert.True(erstellt.Erledigt, erstellt.Bericht.Fehler);
            var kaputt = Path.Combine(betrieb.Hotfolder, "Kaputt.pdf");
            // The content starts like a PDF but cannot be read, so the service fails and moves the
            // file to the error folder.
            File.WriteAllText(kaputt, "%PDF-1.4 kaputt");
            using (var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst()))
                watcher.VerarbeiteEreignis(betrieb, kaputt);
            // Replacing the error-folder copy with a real invoice makes the retry succeed.
            File.WriteAllBytes(Directory.EnumerateFiles(betrieb.Fehlerordner, "Kaputt*.pdf").Single(),
                Datenordner.Rechnung("1002"));
            var vm = Oberflaeche.Haupt(d);
            var geoeffnet = new List<PruefViewModel>();
            vm.PruefFensterOeffnen += geoeffnet.Add;

            var fehler = vm.Belege.Belege.Single(z => z.Eintrag.Status == BelegStatus.Fehler);
            // A failed receipt has no created file, so the folder command stays disabled.
            Assert.False(fehler.OrdnerBefehl.CanExecute(null));
            fehler.ErneutPruefenBefehl.Execute(null);

            var fenster = Assert.Single(geoeffnet);
            // The retry puts the receipt into the folder for checking, and the window shows it
            // from there.
            Assert.Equal(betrieb.ZuPruefenOrdner, Path.GetDirectoryName(fenster.Beleg.PdfPfad));
            Assert.True(vm.PruefungOffen);

            var gezeigt = new List<string>();
            // A separate page model gets a callback that records paths instead of showing a
            // folder.
            var belege = new BelegeViewModel(new VerwaltungsFassade(d.Umgebung), ordnerZeigen: gezeigt.Add);
            belege.Aktualisiere();
            belege.Belege.Single(z => z.Eintrag.Status == BelegStatus.Erstellt).OrdnerBefehl.Execute(null);
            // The folder command hands over the created target PDF, not the source receipt.
            Assert.Equal([erstellt.Bericht.ZielPdf], gezeigt);
        });
    }

    [Fact]
    public void Die_startseite_zaehlt_die_im_prueffenster_erstellte_e_rechnung_und_hakt_die_einrichtung_ab()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var gehalten = WartendeBelege.Finde(d.Umgebung, [d.Profil]).Single();
            // One e-invoice is created the way the check window does it; nothing is left waiting
            // or failed.
            Assert.True(new PruefAnsichtDienst(d.Umgebung).Fuehre(gehalten, BelegAktion.ErneutVerarbeiten).Erledigt);
            var start = Oberflaeche.Haupt(d).Start;

            start.Aktualisiere(vollstaendig: true, dienstWarten: true);

            // The heading counts today's receipts per state: one created, none waiting, none
            // failed.
            Assert.Equal("Heute: 1 E-Rechnung(en) erstellt, 0 warten, 0 mit Fehler.", start.HeuteText);
            Assert.True(start.Einrichtung.Single(s => s.Text.Contains("erste E-Rechnung")).Erledigt);
        });
    }
}
