/*
 * These tests check that Avalonia views show what their view models hold. Each test runs its body
 * through Oberflaeche.Lauf, creates a temporary Datenordner, builds the models from it, shows a
 * window through Zeige and then finds controls by name or by walking the visual tree.
 * Dispatcher.UIThread.RunJobs is called after each model change, so queued UI work (binding
 * updates, layout, posted continuations) has run before anything is checked. WarteAuf is used
 * where the model loads in the background and the test must poll instead of running the jobs once.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;
using ElreTro.Desktop.Views;
using ElreTro.Tests.Betrieb;
using ElreTro.Tests.Desktop;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Markup;

/// <summary>Die Ansichten, deren Markup neu geschrieben ist, über den Modellen, wie die App sie baut.</summary>
public class AnsichtenTests
{
    /// <summary>Lässt die Oberfläche arbeiten, bis die Bedingung gilt (Laden im Hintergrund).</summary>
    private static void WarteAuf(Func<bool> bedingung)
    {
        // The poll stops after 20 seconds at most, so a model that never reaches the condition
        // fails the test instead of hanging it.
        var bis = DateTime.UtcNow.AddSeconds(20);
        while (!bedingung() && DateTime.UtcNow < bis)
        {
            // Jobs posted to the UI thread only run when the queue is pumped; without this, a
            // condition that depends on them could never become true while the test thread loops.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        // The condition is evaluated once more after the loop, so running out of time ends in a
        // failed assertion and not in a silent pass.
        Assert.True(bedingung());
    }

    /// <summary>
    /// Showing the window and then running the queued jobs lets the window build its visual tree,
    /// so FindControl and GetVisualDescendants can find the controls right after this returns.
    /// </summary>
    private static T Zeige<T>(T fenster) where T : Window
    {
        fenster.Show();
        Dispatcher.UIThread.RunJobs();
        return fenster;
    }

    [Fact]
    public void Das_pruefFenster_zeigt_seite_felder_und_positionen_des_gehaltenen_belegs()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var beleg = PruefAnsichtTests.ImDienstGehalten(d);
            var vm = new PruefViewModel(new PruefAnsichtDienst(d.Umgebung), beleg);

            var fenster = Zeige(new PruefFenster(vm));
            // Loading has to be finished and have produced at least one line item; otherwise the
            // count comparison below could pass on two empty lists.
            WarteAuf(() => !vm.Laedt && vm.Positionen.Count > 0);
            // One more run lets the ItemsControl take up the final state of the collection before
            // its item count is compared.
            Dispatcher.UIThread.RunJobs();

            var positionen = fenster.FindControl<ItemsControl>("Positionen")!;
            Assert.Equal(vm.Positionen.Count, positionen.ItemCount);
            Assert.True(fenster.FindControl<ItemsControl>("KopfFelder")!.ItemCount > 0);
            Assert.True(fenster.FindControl<Button>("Hauptknopf")!.IsVisible);

            // Opening a line item shows the position editor with the line's values.
            vm.Bearbeite(vm.Positionen[0]);
            Dispatcher.UIThread.RunJobs();
            // Assert.Single fails on zero editors and also on two, so opening a line must produce
            // exactly one editor in the tree.
            var editor = Assert.Single(fenster.GetVisualDescendants().OfType<PositionsEditor>());
            Assert.True(editor.IsEffectivelyVisible);
            Assert.Equal(vm.PositionWerteBezeichnung, editor.FindControl<TextBox>("PositionBezeichnung")!.Text);

            // A page change rebuilds the column header strip; it must not fail before any header exists.
            vm.SeiteAusAnsicht(1);
            vm.ZweiSeiten = !vm.ZweiSeiten;
            Dispatcher.UIThread.RunJobs();

            fenster.ErlaubeSchliessen();
            fenster.Close();
        });
    }

    [Fact]
    public void Ein_platzhalter_knopf_fuegt_sein_zeichen_in_das_dateimuster_des_druckers()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var einstellungen = Oberflaeche.Haupt(d).Einstellungen;
            // The printer tab and a selected printer are set before the jobs run, so the search
            // below runs against the view in that state.
            einstellungen.Reiter = EinstellungenViewModel.DruckerReiter;
            var fenster = Zeige(new Window { Content = new EinstellungenAnsicht { DataContext = einstellungen } });
            var drucker = einstellungen.Drucker;
            drucker.Auswahl = drucker.Drucker.First();
            Dispatcher.UIThread.RunJobs();

            var muster = fenster.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "DateiMuster");
            var platzhalter = drucker.PlatzhalterListe.First();
            // The pattern box is emptied first, so after one click its text must equal the
            // placeholder text exactly, with nothing left over.
            muster.Text = "";
            // A button counts only if its Tag equals the placeholder text and it carries the class
            // Platzhalter, so another button with the same Tag is not picked.
            var knopf = fenster.GetVisualDescendants().OfType<Button>()
                .First(b => Equals(b.Tag, platzhalter.Text) && b.Classes.Contains("Platzhalter"));
            // Raising the routed click event runs the button's handler without real pointer input.
            knopf.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            // The text box and the model's DateiMuster must both hold the inserted text, so the
            // change made in the view has to reach the model through the binding.
            Assert.Equal(platzhalter.Text, muster.Text);
            Assert.Equal(platzhalter.Text, drucker.DateiMuster);
            fenster.Close();
        });
    }

    [Fact]
    public void Der_assistent_zeigt_genau_den_schritt_des_modells()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var haupt = Oberflaeche.Haupt(d);
            var assistent = haupt.Start.Assistent;
            Assert.NotNull(assistent);
            var ansicht = new EinrichtungsAssistentAnsicht { DataContext = assistent };
            var fenster = Zeige(new Window { Content = ansicht });

            // The names are in the order of the step index: Schritt 0 stands for
            // SchrittWillkommen, Schritt 2 for SchrittDrucker.
            string[] schritte = ["SchrittWillkommen", "SchrittFirma", "SchrittDrucker", "SchrittRechnung", "SchrittDanach", "SchrittTestdruck"];
            var sichtbar = schritte.Where(n => ansicht.FindControl<Control>(n)!.IsVisible).ToList();
            // Comparing lists means exactly one step panel is visible and it is the one at index
            // Schritt; with Schritt 1, only SchrittFirma may be visible.
            Assert.Equal([schritte[assistent.Schritt]], sichtbar);
            Assert.Equal(assistent.Ueberschrift, ansicht.FindControl<TextBlock>("AssistentUeberschrift")!.Text);
            fenster.Close();
        });
    }

    [Fact]
    public void Die_archivseite_zeigt_liste_oder_hinweis_wie_das_modell()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var archiv = Oberflaeche.Haupt(d).Archiv;
            var ansicht = new ArchivAnsicht { DataContext = archiv };
            var fenster = Zeige(new Window { Content = ansicht });

            // The list is found by its ItemsSource being the same object as archiv.Belege, not by
            // a control name.
            var liste = ansicht.GetVisualDescendants().OfType<ListBox>().First(l => ReferenceEquals(l.ItemsSource, archiv.Belege));
            // Visibility must follow ListeSichtbar whichever way it goes, so the check also holds
            // for the empty archive of a fresh data folder.
            Assert.Equal(archiv.ListeSichtbar, liste.IsVisible);
            Assert.Equal(archiv.Belege.Count, liste.ItemCount);
            fenster.Close();
        });
    }
}
