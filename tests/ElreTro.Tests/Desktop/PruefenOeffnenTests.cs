using Avalonia.Headless;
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
    public void D45_der_takt_oeffnet_einen_neu_gehaltenen_beleg_nur_mit_der_einstellung(bool automatisch)
    {
        Lauf(async () =>
        {
            using var d = new Datenordner();
            var vm = Oberflaeche.Haupt(d);
            vm.Einstellungen.Allgemein.PrueffensterAutomatisch = automatisch;
            var geoeffnet = new List<PruefViewModel>();
            vm.PruefFensterOeffnen += geoeffnet.Add;
            // The first tick sees the receipts already waiting at start; the service holds a new one
            // after it.
            await vm.OeffneWartendeImHintergrund();
            var betrieb = d.Betrieb;
            using (var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst()))
                watcher.VerarbeiteEreignis(betrieb, d.LegeRechnung(betrieb.Hotfolder));

            await vm.OeffneWartendeImHintergrund();

            Assert.Equal(automatisch ? 1 : 0, geoeffnet.Count);
            Assert.Equal(automatisch, vm.PruefungOffen);
        });
    }
}
