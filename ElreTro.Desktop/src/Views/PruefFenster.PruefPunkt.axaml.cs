/*
 * Builds in code the card for one check point. Every control binds by path to the card's data
 * context, so one view model object supplies the colour, the texts, the commands and the
 * visibility flags. The card stacks a header row, an explanatory sentence, a note on consequences,
 * tool links, a two-button question, answer and data lists, and an input area with a save button.
 * Named controls are registered in the passed scope so they can be looked up by name. The answer
 * and data lists draw their panel from BaueAntwortenPanel and their rows from BaueAntwortZeile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Core;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    /// <summary>
    /// The scope parameter matches the build callback of a data template, which gives each built
    /// card its own scope. Each name is registered once per call, so one scope must serve only one
    /// card.
    /// </summary>
    private static Control BauePruefPunkt(INameScope scope)
    {
        // Only the left edge has a border, 3 px wide. Its brush comes from Farbe, the same brush
        // that colours the symbol, so the stripe and the symbol always match.
        var punktOffen = new Border
        {
            Name = "PunktOffen",
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(7, 3, 0, 3),
            Margin = new Thickness(0, 1, 0, 1),
        };
        scope.Register("PunktOffen", punktOffen);
        punktOffen.Bind(Border.BorderBrushProperty, new Binding("Farbe"));

        var inhalt = new StackPanel { Spacing = 3 };
        punktOffen.Child = inhalt;

        // Kopfzeile: Symbol, Titel zum Springen, Bestätigen
        var kopf = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        inhalt.Children.Add(kopf);

        // The symbol sits in the Auto column. When HatSymbol is false the column shrinks to zero
        // width and the title moves to the left edge.
        var symbol = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        symbol.Bind(TextBlock.TextProperty, new Binding("Symbol"));
        symbol.Bind(TextBlock.ForegroundProperty, new Binding("Farbe"));
        symbol.Bind(Visual.IsVisibleProperty, new Binding("HatSymbol"));
        kopf.Children.Add(symbol);

        // A transparent, borderless button makes the whole title clickable without looking like a
        // button. It stretches across the star column, so the click area fills all the space
        // between the symbol and the confirm button.
        var springen = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 1, 0, 1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        Grid.SetColumn(springen, 1);
        springen.Bind(Button.CommandProperty, new Binding("SpringenBefehl"));
        ToolTip.SetTip(springen, "Zur Stelle springen");
        var titel = new TextBlock
        {
            Name = "PunktTitel",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        scope.Register("PunktTitel", titel);
        titel.Bind(TextBlock.TextProperty, new Binding("Titel"));
        springen.Content = titel;
        kopf.Children.Add(springen);

        // The header's confirm button takes its text, command, visibility and tip from the Stimmt
        // properties. The recommended answer further down binds to the same properties, so one set
        // of view model values drives both buttons.
        var stimmt = new Button
        {
            Name = "AufgabeStimmt",
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(stimmt, 2);
        scope.Register("AufgabeStimmt", stimmt);
        stimmt.Classes.Add("Klein");
        stimmt.Bind(ContentControl.ContentProperty, new Binding("StimmtText"));
        stimmt.Bind(Button.CommandProperty, new Binding("StimmtBefehl"));
        stimmt.Bind(Visual.IsVisibleProperty, new Binding("StimmtSichtbar"));
        stimmt.Bind(ToolTip.TipProperty, new Binding("StimmtHinweis"));
        kopf.Children.Add(stimmt);

        var satz = new TextBlock
        {
            Name = "PunktSatz",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        };
        scope.Register("PunktSatz", satz);
        satz.Bind(TextBlock.TextProperty, new Binding("Satz"));
        satz.Bind(Visual.IsVisibleProperty, new Binding("HatSatz"));
        inhalt.Children.Add(satz);

        // SeitenAbstand is defined elsewhere in the class. Here it sets a font size, while the
        // tool links use it as spacing, so changing it affects both.
        var folgen = new TextBlock
        {
            Name = "AufgabeFolgen",
            FontSize = SeitenAbstand,
            TextWrapping = TextWrapping.Wrap,
        };
        scope.Register("AufgabeFolgen", folgen);
        folgen.Classes.Add("Hinweis");
        folgen.Bind(TextBlock.TextProperty, new Binding("Folgen"));
        folgen.Bind(Visual.IsVisibleProperty, new Binding("HatFolgen"));
        inhalt.Children.Add(folgen);

        // Werkzeuge als Links
        var werkzeuge = new WrapPanel { ItemSpacing = SeitenAbstand };
        werkzeuge.Bind(Visual.IsVisibleProperty, new Binding("HatWerkzeug"));
        inhalt.Children.Add(werkzeuge);

        var werkzeug = new Button { Name = "AufgabeWerkzeug" };
        scope.Register("AufgabeWerkzeug", werkzeug);
        werkzeug.Classes.Add("Link");
        werkzeug.Bind(ContentControl.ContentProperty, new Binding("WerkzeugText"));
        werkzeug.Bind(Button.CommandProperty, new Binding("WerkzeugBefehl"));
        werkzeug.Bind(Visual.IsVisibleProperty, new Binding("HatWerkzeug"));
        werkzeug.Bind(ToolTip.TipProperty, new Binding("WerkzeugHinweis"));
        werkzeuge.Children.Add(werkzeug);

        var werkzeug2 = new Button { Name = "AufgabeWerkzeug2" };
        scope.Register("AufgabeWerkzeug2", werkzeug2);
        werkzeug2.Classes.Add("Link");
        werkzeug2.Bind(ContentControl.ContentProperty, new Binding("Werkzeug2Text"));
        werkzeug2.Bind(Button.CommandProperty, new Binding("Werkzeug2Befehl"));
        werkzeug2.Bind(Visual.IsVisibleProperty, new Binding("HatWerkzeug2"));
        werkzeug2.Bind(ToolTip.TipProperty, new Binding("Werkzeug2Hinweis"));
        werkzeuge.Children.Add(werkzeug2);

        // Frage mit empfohlener und anderer Antwort
        var frage = new UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0, 2, 0, 2),
            MaxWidth = 560,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        frage.Bind(Visual.IsVisibleProperty, new Binding("IstFrage"));
        inhalt.Children.Add(frage);

        var empfohlen = new Button
        {
            Name = "FrageEmpfohlen",
            Margin = new Thickness(0, 0, 6, 0),
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        scope.Register("FrageEmpfohlen", empfohlen);
        empfohlen.Bind(Button.CommandProperty, new Binding("StimmtBefehl"));
        empfohlen.Bind(ToolTip.TipProperty, new Binding("StimmtHinweis"));
        var empfohlenText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        empfohlenText.Bind(TextBlock.TextProperty, new Binding("StimmtText"));
        empfohlen.Content = empfohlenText;
        frage.Children.Add(empfohlen);

        // The other answer reuses the first tool's text, command and tip. In question mode the
        // tool action therefore becomes the alternative answer.
        var andere = new Button
        {
            Name = "FrageAndere",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        scope.Register("FrageAndere", andere);
        andere.Bind(Button.CommandProperty, new Binding("WerkzeugBefehl"));
        andere.Bind(ToolTip.TipProperty, new Binding("WerkzeugHinweis"));
        var andereText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        andereText.Bind(TextBlock.TextProperty, new Binding("WerkzeugText"));
        andere.Content = andereText;
        frage.Children.Add(andere);

        // Antworten und Angaben
        var antworten = new ItemsControl { Name = "AufgabeAntworten" };
        scope.Register("AufgabeAntworten", antworten);
        antworten.Bind(ItemsControl.ItemsSourceProperty, new Binding("Antworten"));
        antworten.Bind(Visual.IsVisibleProperty, new Binding("HatAntworten"));
        // The panel factory runs once for each items control, so each list gets its own WrapPanel
        // instead of sharing one instance.
        antworten.ItemsPanel = new FuncTemplate<Panel?>(() => BaueAntwortenPanel());
        antworten.ItemTemplate = new FuncDataTemplate<AntwortZeile>((_, zeilenScope) => BaueAntwortZeile(zeilenScope));
        inhalt.Children.Add(antworten);

        // The data list repeats the answer list's layout for AngabenAntwort items. It is not
        // registered, so no name lookup can reach it.
        var angaben = new ItemsControl();
        angaben.Bind(ItemsControl.ItemsSourceProperty, new Binding("Angaben"));
        angaben.Bind(Visual.IsVisibleProperty, new Binding("HatAngaben"));
        angaben.ItemsPanel = new FuncTemplate<Panel?>(() => BaueAntwortenPanel());
        angaben.ItemTemplate = new FuncDataTemplate<AngabenAntwort>((_, zeilenScope) => BaueAntwortZeile(zeilenScope));
        inhalt.Children.Add(angaben);

        // Eingaben mit Speichern
        var eingabeBereich = new StackPanel
        {
            Spacing = 4,
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        eingabeBereich.Bind(Visual.IsVisibleProperty, new Binding("HatEingaben"));
        // As a shared size scope, grid columns with the same SharedSizeGroup inside the input
        // template line up across all rows of this area.
        Grid.SetIsSharedSizeScope(eingabeBereich, true);
        inhalt.Children.Add(eingabeBereich);

        var eingaben = new ContentControl { Name = "Eingaben" };
        scope.Register("Eingaben", eingaben);
        eingaben.Bind(ContentControl.ContentProperty, new Binding("Eingabe"));
        // The resource lookup waits until attachment because a detached control cannot see any
        // resources of its parents or the application. The handler runs on every attach. If the
        // resource is missing or is not a data template, ContentTemplate is left unchanged or set
        // to null, and the content falls back to default presentation.
        eingaben.AttachedToLogicalTree += (_, _) =>
        {
            if (eingaben.TryFindResource("EingabeInKarte", out var vorlage))
                eingaben.ContentTemplate = vorlage as IDataTemplate;
        };
        eingabeBereich.Children.Add(eingaben);

        var speichern = new Button
        {
            Name = "EingabeSpeichern",
            Content = "Speichern",
            FontSize = SeitenAbstand,
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        scope.Register("EingabeSpeichern", speichern);
        speichern.Bind(Button.CommandProperty, new Binding("SpeichernBefehl"));
        // The tip names the effect of saving and the next step the user is expected to take.
        ToolTip.SetTip(speichern, "Speichert die eingetragenen Angaben beim Kunden bzw. bei der Firma und frischt die Ansicht auf. Danach erstellt „E-Rechnung erstellen“ die Rechnung.");
        eingabeBereich.Children.Add(speichern);

        // Only the outer border is returned. All other controls hang below it and stay reachable
        // through the registered names.
        return punktOffen;
    }

    /// <summary>Die Antworten und Angaben stehen nebeneinander und brechen um.</summary>
    private static Panel BaueAntwortenPanel() => new WrapPanel();

    /// <summary>Eine wählbare Antwort oder Angabe als Link-Knopf mit Text, Tipp und Befehl der Zeile.</summary>
    private static Control BaueAntwortZeile(INameScope zeilenScope)
    {
        // The right margin of 10 separates neighbouring links in the wrapping panel. The vertical
        // margin of 1 keeps wrapped lines slightly apart.
        var knopf = new Button { Margin = new Thickness(0, 1, 10, 1) };
        knopf.Classes.Add("Link");
        knopf.Bind(ContentControl.ContentProperty, new Binding("Text"));
        knopf.Bind(Button.CommandProperty, new Binding("Befehl"));
        knopf.Bind(ToolTip.TipProperty, new Binding("Tipp"));
        return knopf;
    }
}
