using Avalonia.Controls;
using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;
using ElreTro.Desktop.Views;
using ElreTro.Tests.Desktop;
using Xunit;

namespace ElreTro.Tests.Update;

/// <summary>das Nachbau-Fenster zu einem gehaltenen Beleg, bis „Senden“ möglich ist.</summary>
public sealed class NachbauFensterTests
{
    [Fact]
    public void Das_fenster_baut_den_nachbau_und_sendet_nur_mit_gueltiger_adresse()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var beleg = Assert.Single(WartendeBelege.Finde(d.Umgebung, [d.Profil]));
            var vm = new NachbauViewModel(new PruefAnsichtDienst(d.Umgebung), beleg, sofort: true);
            var fenster = new NachbauFenster(vm);

            // Opening the window builds the copy and draws its pages.
            fenster.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.True(vm.Vorschau!.Sauber);
            Assert.NotEmpty(fenster.FindControl<StackPanel>("SeitenStapel")!.Children);

            // The confirmation can be given once the copy is there; the contact is checked by the code's own rule.
            var bestaetigt = fenster.FindControl<CheckBox>("Bestaetigt")!;
            Assert.True(bestaetigt.IsEnabled);
            bestaetigt.IsChecked = true;
            vm.Kontakt = "kunde@beispiel";
            Dispatcher.UIThread.RunJobs();
            Assert.False(vm.SendenBefehl.CanExecute(null));
            Assert.True(fenster.FindControl<TextBlock>("KontaktFehler")!.IsVisible);

            vm.Kontakt = "kunde@beispiel.de";
            Assert.True(vm.SendenBefehl.CanExecute(null));
            fenster.Close();
        });
    }
}
