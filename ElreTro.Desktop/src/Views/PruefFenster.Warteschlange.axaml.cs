/*
 * Builds three row controls entirely in code: an entry of the queue, a row for one editing step
 * and a row for one amount column's tax rate. Each static method returns a new control tree that
 * holds no data of its own. Every text, colour and command comes from bindings that resolve
 * against the row's DataContext, so the object set there must offer the bound property names.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Das kompakte Prüf-Fenster: Liste der Warteschlange + Info-Panel der gewählten Rechnung.
/// </summary>
public partial class PruefFenster : Window
{
    /// <summary>
    /// Eintrag der Warteschlange: Statuspunkt, Titel und Hinweiszeile; ein Klick wählt die Rechnung.
    /// </summary>
    private static Control BaueWarteschlangenEintrag()
    {
        // A transparent, borderless button makes the whole entry clickable without looking like a
        // button; Stretch with left-aligned content spans the full width while the texts stay
        // left.
        var knopf = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Clicking runs the DataContext's AuswaehlenBefehl; no CommandParameter is set, so the
        // command itself must know which invoice it selects.
        knopf.Bind(Button.CommandProperty, new Binding("AuswaehlenBefehl"));

        // A fixed 18-unit column holds the status dot, and the rest of the width goes to the
        // texts.
        var raster = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*") };
        knopf.Content = raster;

        var punkt = new TextBlock
        {
            Text = "●",
            FontSize = SeitenAbstand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // Only the dot's colour follows StatusFarbe; the title and hint keep their own foreground.
        punkt.Bind(TextBlock.ForegroundProperty, new Binding("StatusFarbe"));
        raster.Children.Add(punkt);

        var texte = new StackPanel();
        // The dot stays in the default column 0, and the text stack moves to column 1.
        Grid.SetColumn(texte, 1);
        raster.Children.Add(texte);

        var titel = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        };
        titel.Bind(TextBlock.TextProperty, new Binding("Titel"));
        // Both the title's text and its weight come from the item, so Schriftstaerke must yield a
        // value usable as a FontWeight.
        titel.Bind(TextBlock.FontWeightProperty, new Binding("Schriftstaerke"));
        texte.Children.Add(titel);

        var hinweis = new TextBlock { FontSize = SeitenAbstand };
        hinweis.Bind(TextBlock.TextProperty, new Binding("Hinweis"));
        // The "Hinweis" class lets styles format the hint line apart from the title.
        hinweis.Classes.Add("Hinweis");
        texte.Children.Add(hinweis);

        return knopf;
    }

    /// <summary>
    /// Zeile eines Bearbeitungsschritts mit Knopf zum Zurücknehmen.
    /// </summary>
    private static Control BaueSchrittZeile()
    {
        // Column 1 stays empty here; the undo button sits in column 2, at the far right.
        var zeile = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 1, 0, 1),
        };

        var beschreibung = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        beschreibung.Bind(TextBlock.TextProperty, new Binding("Beschreibung"));
        zeile.Children.Add(beschreibung);

        var zurueck = new Button
        {
            Content = "↶",
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The button shows only an arrow symbol, so the automation name gives assistive tools a
        // readable label.
        AutomationProperties.SetName(zurueck, "Zurücknehmen");
        Grid.SetColumn(zurueck, 2);
        zurueck.Bind(Button.CommandProperty, new Binding("ZuruecknehmenBefehl"));
        ToolTip.SetTip(zurueck, "Diesen Schritt zurücknehmen – baut ein späterer darauf auf, sagt das Fenster, welcher zuerst zurück muss");
        zeile.Children.Add(zurueck);

        return zeile;
    }

    /// <summary>
    /// Zeile einer Betragsspalte: Farbmarke, Spaltenname und Eingabe des Steuersatzes.
    /// </summary>
    private static Control BaueSpaltenSteuersatzZeile()
    {
        var zeile = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 1, 0, 1),
        };

        var marke = new Border
        {
            Width = SeitenAbstand,
            Height = 10,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The colour swatch takes its background from the column's Farbe.
        marke.Bind(Border.BackgroundProperty, new Binding("Farbe"));
        zeile.Children.Add(marke);

        var spalte = new TextBlock
        {
            FontSize = SeitenAbstand,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The column name is inserted into the label, e.g. Spalte "B" gives Spalte „B“:
        // Steuersatz.
        spalte.Bind(TextBlock.TextProperty, new Binding("Spalte") { StringFormat = "Spalte „{0}“: Steuersatz" });
        zeile.Children.Add(spalte);

        var steuersatz = new TextBox
        {
            Name = "SpaltenSteuersatz",
            PlaceholderText = "USt %",
            Width = 58,
            FontSize = SeitenAbstand,
            TextAlignment = TextAlignment.Right,
        };
        // Each row gets its own NameScope, so every row can register its text box under the same
        // name "SpaltenSteuersatz" without clashing with other rows.
        var namen = new NameScope();
        namen.Register("SpaltenSteuersatz", steuersatz);
        NameScope.SetNameScope(zeile, namen);
        // With LostFocus, the rate is written back only when the box loses focus, not after every
        // keystroke, so typing "19" never passes the partial "1" on.
        steuersatz.Bind(TextBox.TextProperty, new Binding("Steuersatz") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        ToolTip.SetTip(steuersatz, "Steuersatz dieser Betragsspalte in % (z. B. 19) – die Beträge darin haben diesen Satz.");
        zeile.Children.Add(steuersatz);

        zeile.Children.Add(new TextBlock
        {
            Text = "%",
            VerticalAlignment = VerticalAlignment.Center,
        });

        return zeile;
    }
}
