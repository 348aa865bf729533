/*
 * Builds parts of the review window in code: a row for each position with its editor beneath it, a
 * link button for flyouts, and a panel that wraps its entries. Most bindings read properties of
 * the row's own item, such as IstGewaehlt, Hinweis, BetragText and Editor. The undo button instead
 * reaches the window's data context and passes the item along. The pencil's clicks go to
 * PositionsStift, and link clicks go to SchliesseFlyout.
 */
#nullable enable

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Fenster zum Durchsehen der ausgelesenen Rechnungen.
/// </summary>
public partial class PruefFenster : Window
{
    /// <summary>Eine Position: Zeile mit Balken, Hinweis, Betrag und Knöpfen, darunter der Editor.</summary>
    private Control BauePositionsZeile()
    {
        var zeile = new Border { Classes = { "Zeile" } };
        // The "Gewaehlt" and "Hover" classes follow the item's flags, so styles can mark selection
        // and hover without code touching the row.
        zeile.BindClass("Gewaehlt", new Binding("IstGewaehlt"), null);
        zeile.BindClass("Hover", new Binding("IstHover"), null);
        ToolTip.SetTip(zeile, "Zu- bzw. Abschlag, nur dieser Beleg · ✎ oder Rechtsklick: Menü · Doppelklick oder Enter: bearbeiten");

        // The columns are the bar strip, the hint, which takes the remaining width, then the
        // amount and the buttons. For example, with SeitenAbstand at 14, a 400-pixel row leaves
        // 400 − 14 − 96 − 70 = 220 pixels for the hint.
        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(SeitenAbstand, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(96, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(70, GridUnitType.Pixel)),
            },
        };
        zeile.Child = raster;

        var balken = new Border { Classes = { "Balken" } };
        balken.Bind(Border.BackgroundProperty, new Binding("BalkenFarbe"));
        balken.HorizontalAlignment = HorizontalAlignment.Left;
        // No column is set, so the bar stays in column 0, the strip as wide as SeitenAbstand.
        raster.Children.Add(balken);

        var hinweis = new TextBlock();
        Grid.SetColumn(hinweis, 1);
        hinweis.Bind(TextBlock.TextProperty, new Binding("Hinweis"));
        hinweis.FontSize = 12.5;
        hinweis.Classes.Add("Hinweis");
        hinweis.TextAlignment = TextAlignment.Right;
        // Wrapping lets a long hint make the row taller instead of running into the amount column,
        // and the right margin keeps 8 pixels between them.
        hinweis.TextWrapping = TextWrapping.Wrap;
        hinweis.Margin = new Thickness(0, 0, 8, 0);
        raster.Children.Add(hinweis);

        var betrag = new TextBlock();
        Grid.SetColumn(betrag, 2);
        betrag.Bind(TextBlock.TextProperty, new Binding("BetragText"));
        betrag.FontSize = 12.5;
        betrag.HorizontalAlignment = HorizontalAlignment.Right;
        raster.Children.Add(betrag);

        var knoepfe = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(knoepfe, 3);
        raster.Children.Add(knoepfe);

        var zuruecknehmen = new Button
        {
            Content = "↶",
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(zuruecknehmen, "Zurücknehmen");
        // The button shows only while the item reports a change, so an unchanged position offers
        // nothing to undo.
        zuruecknehmen.Bind(Visual.IsVisibleProperty, new Binding("IstGeaendert"));
        ToolTip.SetTip(zuruecknehmen, "Zurücknehmen – wieder wie gelesen");
        // The command belongs to the window's data context, not to the item, so the binding climbs
        // to the Window ancestor. The empty binding that follows passes the row's item itself as
        // the parameter, telling the command which position to revert.
        zuruecknehmen.Bind(Button.CommandProperty, new Binding("DataContext.ZuruecknehmenBefehl")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
        });
        zuruecknehmen.Bind(Button.CommandParameterProperty, new Binding());
        knoepfe.Children.Add(zuruecknehmen);

        var stift = new Button { Name = "ZuschlagStift", Classes = { "Stift" } };
        AutomationProperties.SetName(stift, "Menü zum Zuschlag");
        // Visibility is switched through the "Sichtbar" class rather than IsVisible, so the styles
        // decide how a hidden pencil looks.
        stift.BindClass("Sichtbar", new Binding("StiftSichtbar"), null);
        stift.Content = "✎";
        stift.Click += PositionsStift;
        ToolTip.SetTip(stift, "Menü: bearbeiten, weglassen (auch Rechtsklick)");
        knoepfe.Children.Add(stift);

        var editor = new ContentControl();
        editor.Bind(ContentControl.ContentProperty, new Binding("Editor"));
        // The template is looked up in the resources; if nothing of that type is found, the cast
        // gives null and the editor content is shown without it.
        editor.ContentTemplate = this.FindResource("PositionsEditor") as IDataTemplate;
        editor.Bind(Visual.IsVisibleProperty, new Binding("EditorOffen"));

        // Stacking the row and the editor makes an opened editor appear directly below its row and
        // push later rows down.
        var stapel = new StackPanel();
        stapel.Children.Add(zeile);
        stapel.Children.Add(editor);
        return stapel;
    }

    /// <summary>Verweisknopf in einem Flyout; ein Klick schließt das Flyout.</summary>
    private Control BaueVerweisKnopf()
    {
        var knopf = new Button { Classes = { "Link" } };
        knopf.Bind(ContentControl.ContentProperty, new Binding("Text"));
        knopf.Bind(Button.CommandProperty, new Binding("Befehl"));
        knopf.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        knopf.FontSize = SeitenAbstand;
        knopf.Margin = new Thickness(0, 2, 0, 2);
        // The Click handler runs in addition to the bound command, so choosing a link also closes
        // the flyout that holds it.
        knopf.Click += SchliesseFlyout;
        return knopf;
    }

    /// <summary>Fläche, die ihre Einträge umbricht.</summary>
    private static Panel BaueUmbruchFlaeche() => new WrapPanel();
}
