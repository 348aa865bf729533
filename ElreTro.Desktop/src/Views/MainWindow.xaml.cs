/*
 * Builds one Registerliste entry in code as a four-column grid of icon, title, count badge and
 * unsaved-changes dot. Each part binds by name to a property of the data context it inherits.
 * Colours come from the Warnfarbe and WarnfarbeText resource lookups.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Hauptfenster.
/// </summary>
public partial class HauptFenster : Window
{
    /// <summary>
    /// Baut einen Eintrag der Registerliste: Symbol, Titel, Zähler der zu prüfenden Belege
    /// und ein Punkt für ungespeicherte Änderungen.
    /// </summary>
    private static Control BaueRegisterEintrag()
    {
        // The Auto columns size to the icon, badge and dot, and the star column gives the title
        // all remaining width.
        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
        };

        var symbol = new Path
        {
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Margin = new Thickness(0, 0, 10, 0)
        };
        symbol.Bind(Path.DataProperty, new Binding("Symbol"));
        // The icon stroke follows the enclosing ListBoxItem's current Foreground. Outside a
        // ListBoxItem this binding finds no ancestor, and the stroke stays unset.
        symbol.Bind(Shape.StrokeProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ListBoxItem)
            }
        });
        // The icon has no Grid.SetColumn call, so it sits in the default column 0.
        raster.Children.Add(symbol);

        var titel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titel, 1);
        titel.Bind(TextBlock.TextProperty, new Binding("Titel"));
        raster.Children.Add(titel);

        // With Height 18 and CornerRadius 9, the ends are fully round. A single digit within
        // MinWidth 18 shows as a circle, and longer counts widen into a pill.
        var zaehler = new Border
        {
            CornerRadius = new CornerRadius(9),
            MinWidth = 18,
            Height = 18,
            Padding = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(zaehler, 2);
        zaehler.Bind(Border.BackgroundProperty, zaehler.GetResourceObservable("Warnfarbe"));
        // The badge is hidden entirely when HatZahl is false, rather than showing zero.
        zaehler.Bind(Visual.IsVisibleProperty, new Binding("HatZahl"));
        ToolTip.SetTip(zaehler, "Belege zu prüfen");

        var anzahl = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // HatZahl, not Zahl, decides whether the badge is shown.
        anzahl.Bind(TextBlock.TextProperty, new Binding("Zahl"));
        anzahl.Bind(TextBlock.ForegroundProperty, anzahl.GetResourceObservable("WarnfarbeText"));
        zaehler.Child = anzahl;
        raster.Children.Add(zaehler);

        var ungespeichert = new Ellipse
        {
            Width = 9,
            Height = 9,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(ungespeichert, 3);
        ungespeichert.Bind(Shape.FillProperty, ungespeichert.GetResourceObservable("Warnfarbe"));
        // When Ungespeichert is false, the hidden dot takes no layout space, so its Auto column
        // collapses to zero width.
        ungespeichert.Bind(Visual.IsVisibleProperty, new Binding("Ungespeichert"));
        ToolTip.SetTip(ungespeichert, "Ungespeicherte Änderungen");
        raster.Children.Add(ungespeichert);

        // The grid gets no data context here, so every binding resolves against the context
        // inherited where the entry is placed.
        return raster;
    }
}
