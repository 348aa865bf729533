using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;
using ElreTro.Tests.Betrieb;
using ElreTro.Tests.Desktop;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Pruefen;

/// <summary>Die Arbeit im Prüffenster über dem PruefViewModel, wie die App es zum gehaltenen Beleg baut.</summary>
public class PruefenTests
{
    /// <summary>Das Modell des Prüffensters über dem ersten wartenden Beleg, so wie HauptViewModel es öffnet.</summary>
    private static PruefViewModel Oeffne(Datenordner d)
    {
        var haupt = Oberflaeche.Haupt(d);
        PruefViewModel? offen = null;
        haupt.PruefFensterOeffnen += vm => offen = vm;
        haupt.Start.Aktualisiere(vollstaendig: true);
        haupt.Start.JetztPruefenBefehl.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(offen);
        return offen!;
    }

    private static string ZuPruefen(Datenordner d) => d.Betrieb.ZuPruefenOrdner;

    [Fact]
    public void D6_jetzt_pruefen_oeffnet_den_wartenden_beleg_und_nur_ein_fenster()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var beleg = PruefAnsichtTests.ImDienstGehalten(d);
            var haupt = Oberflaeche.Haupt(d);
            var geoeffnet = new List<PruefViewModel>();
            haupt.PruefFensterOeffnen += geoeffnet.Add;
            haupt.Start.Aktualisiere(vollstaendig: true);

            // The tray entry runs the first waiting row's command, the start page "Jetzt prüfen".
            haupt.Start.Wartend.First().PruefenBefehl.Execute(null);
            haupt.Start.JetztPruefenBefehl.Execute(null);

            var vm = Assert.Single(geoeffnet);
            Assert.Equal(beleg.PdfPfad, vm.Beleg.PdfPfad);
        });
    }

    [Fact]
    public void D12_der_neue_layout_beleg_zeigt_ampeln_und_die_punkte_zu_klaeren()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            Assert.Equal(Ampel.Gruen, vm.Felder.Single(f => f.Feld.Schluessel == "Belegnummer").Feld.Ampel);
            Assert.Equal(2, vm.Positionen.Count);
            Assert.Contains(vm.Felder, f => f.Feld.Schluessel == "BruttoSumme" && f.Feld.Wert == "297,50");
            Assert.NotEmpty(vm.Aufgaben);
        });
    }

    [Fact]
    public void D13_e_rechnung_erstellen_legt_zugferd_pdf_ab_und_der_beleg_verlaesst_zu_pruefen()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var beleg = PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);
            var erledigt = new List<WartenderBeleg>();
            vm.BelegErledigt += erledigt.Add;

            vm.KopfVerglichen = true;
            vm.PositionenVerglichen = true;
            vm.HauptAktion!.Befehl.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(vm.Erledigt, vm.Meldung);
            Assert.True(vm.FertigSichtbar);
            Assert.Equal(beleg.PdfPfad, Assert.Single(erledigt).PdfPfad);
            Assert.False(File.Exists(beleg.PdfPfad));
            Assert.Single(Directory.GetFiles(d.Drucker.Ausgabeordner.Pfad, "*.pdf", SearchOption.AllDirectories));
            Assert.Contains("Erstellt", File.ReadAllText(Directory.GetFiles(Path.Combine(d.Basis, "Firmen"), "*.jsonl", SearchOption.AllDirectories).Single()));
        });
    }

    [Fact]
    public void D14_ein_eingetragener_kopfwert_bietet_wie_gelesen_und_nimmt_sich_zurueck()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);
            FeldZeile Kundennummer() => vm.Felder.Single(f => f.Feld.Schluessel == "KundenNummer");

            vm.Bearbeite(Kundennummer());
            vm.FeldWertEingabe = "K-4712";
            vm.FeldWertSpeichernBefehl.Execute(null);
            Assert.Equal("K-4712", Kundennummer().Feld.Wert);

            // An own correction is offered back "as read".
            var wieGelesen = vm.WertMenue(Kundennummer()).Single(p => p.Text.Contains("Wie gelesen"));
            wieGelesen.Aktion!();
            Assert.Equal("K-4711", Kundennummer().Feld.Wert);
        });
    }
}
