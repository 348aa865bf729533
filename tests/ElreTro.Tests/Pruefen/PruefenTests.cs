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
}
