/*
 * Builds, in code, the controls for the check window's list rows: link buttons, plain text lines,
 * the per-entry check row with its conflict flyout, and full-width choice buttons. Each factory is
 * static and binds by property name against whatever DataContext the control ends up with, so the
 * bound objects must expose those names. The names are not checked when the code compiles, so a
 * misspelled name only leaves the value empty.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    private static Control ErstelleLinkKnopf()
    {
        var knopf = new Button
        {
            FontSize = SeitenAbstand,
            Margin = new Thickness(0, 1, 10, 1)
        };
        knopf.Classes.Add("Link");
        // Label, command and tooltip all come from the bound item, so one factory serves any item
        // exposing Beschriftung, Befehl and Erklaerung.
        knopf.Bind(ContentControl.ContentProperty, new Binding("Beschriftung"));
        knopf.Bind(Button.CommandProperty, new Binding("Befehl"));
        knopf.Bind(ToolTip.TipProperty, new Binding("Erklaerung"));
        return knopf;
    }

    private static Control ErstelleTextZeile()
    {
        var text = new TextBlock
        {
            FontSize = SeitenAbstand,
            TextWrapping = TextWrapping.Wrap
        };
        // A Binding with no path shows the DataContext itself, so the item is expected to be the
        // display text, such as a string.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    private static Control ErstellePruefZeile()
    {
        var zeile = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };

        var vormerken = new CheckBox();
        vormerken.Bind(ToggleButton.IsCheckedProperty, new Binding("Vormerken"));
        // MitHaken both enables this box and, further down, shows the "for all layouts" box, so
        // one flag controls both.
        vormerken.Bind(InputElement.IsEnabledProperty, new Binding("MitHaken"));
        ToolTip.SetTip(vormerken, "Mit Haken lernt das Layout es beim Erstellen – ohne gilt es nur für diesen Beleg");
        var text = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        // The TextBlock is placed inside the CheckBox so that long entry text wraps and clicking
        // the text also toggles the box.
        vormerken.Content = text;
        zeile.Children.Add(vormerken);

        var einwand = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(28, 0, 0, 0)
        };
        var hinweis = new TextBlock
        {
            FontSize = SeitenAbstand,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        hinweis.Bind(TextBlock.TextProperty, new Binding("EinwandHinweis"));
        hinweis.Classes.Add("Hinweis");
        einwand.Children.Add(hinweis);

        var ansehen = new Button
        {
            Content = "ansehen",
            FontSize = SeitenAbstand
        };
        ansehen.Classes.Add("Link");
        // The "ansehen" link appears only when IsEinwandVorhanden is true, while the hint text
        // beside it stays bound regardless.
        ansehen.Bind(Visual.IsVisibleProperty, new Binding("IsEinwandVorhanden"));
        ToolTip.SetTip(ansehen, "Frühere Belege, die mit diesem Eintrag anders gelesen würden – bisher und danach");
        var liste = new ItemsControl
        {
            MaxWidth = 460,
            ItemTemplate = new FuncDataTemplate<string>((_, _) => ErstelleEinwandZeile())
        };
        liste.Bind(ItemsControl.ItemsSourceProperty, new Binding("EinwandZeilen"));
        ansehen.Flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = liste
        };
        einwand.Children.Add(ansehen);
        zeile.Children.Add(einwand);

        var fuerAlle = new CheckBox
        {
            Content = "für alle Layouts der Firma",
            FontSize = SeitenAbstand,
            Margin = new Thickness(28, 0, 0, 0)
        };
        fuerAlle.Bind(ToggleButton.IsCheckedProperty, new Binding("BatchFuerAlleLayouts"));
        fuerAlle.Bind(Visual.IsVisibleProperty, new Binding("MitHaken"));
        ToolTip.SetTip(fuerAlle, "Das Wort gilt dann auch für die anderen Layouts dieser Firma – sonst nur für dieses Layout");
        zeile.Children.Add(fuerAlle);

        return zeile;
    }

    private static Control ErstelleEinwandZeile()
    {
        var text = new TextBlock
        {
            FontSize = SeitenAbstand,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    private static Control ErstelleAuswahlKnopf()
    {
        var knopf = new Button
        {
            FontSize = SeitenAbstand,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // Stretch plus left content alignment gives full-width buttons with left-aligned text, and
        // the inner TextBlock lets long WeiterBeschriftung text wrap.
        knopf.Bind(Button.CommandProperty, new Binding("Weiter"));
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding("WeiterBeschriftung"));
        knopf.Content = text;
        return knopf;
    }
}
