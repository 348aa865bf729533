/*
 * Builds UI pieces in code rather than XAML: a data template for FeldZeile rows, a page thumbnail
 * with its number below, and a uniform grid for switches. Each piece binds by property name to its
 * DataContext, so it works only when that object has the named properties (for example
 * Anzeigetext, Vorschauabbild or Spalten). The row template builds new controls for every item it
 * renders.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    public static IDataTemplate XamlVorlageFeldZeile()
    {
        // Both lambda parameters are ignored; the row reads everything through bindings to its
        // DataContext.
        return new FuncDataTemplate<FeldZeile>((_, _) =>
        {
            var stift = new Button
            {
                [AutomationProperties.NameProperty] = "Ändern",
                Classes = { "Stift" },
                Content = "✎",
                [!Button.CommandProperty] = new Binding("FokussiereCommand.OeffneFeldAendernBefehl"),
                [!Button.CommandParameterProperty] = new Binding(),
                [ToolTip.TipProperty] = "Ändern (auch Doppelklick oder Enter)"
            };
            // The "Sichtbar" style class is switched on and off with the item's Sichtbar value, so
            // styles decide how the pencil button looks in each state.
            stift.BindClass("Sichtbar", new Binding("Sichtbar"), null);

            var zeile = new Border
            {
                Classes = { "Zeile" },
                [!ToolTip.TipProperty] = new Binding("ToolTip"),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new Border
                        {
                            Classes = { "Balken" },
                            [!Border.BackgroundProperty] = new Binding("StammfarbeArgb")
                        },
                        new TextBlock
                        {
                            FontSize = SeitenAbstand,
                            Opacity = 0.8,
                            Margin = new Thickness(5, 0, 0, 0),
                            [!TextBlock.TextProperty] = new Binding("Anzeigetext"),
                            [!TextBlock.FontWeightProperty] = new Binding("FontWeight")
                        },
                        stift
                    }
                }
            };
            // Selection and hover are shown by style classes that follow the item's Gewaehlt and
            // Hover values, not by setting visual properties here.
            zeile.BindClass("Gewaehlt", new Binding("Gewaehlt"), null);
            zeile.BindClass("Hover", new Binding("Hover"), null);
            return zeile;
        });
    }

    public static StackPanel XamlVorlageSeitenmarke()
    {
        return new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new Border
                {
                    // uint.MaxValue is ARGB 0xFFFFFFFF, so the thumbnail background is opaque
                    // white.
                    Background = new ImmutableSolidColorBrush(uint.MaxValue),
                    Height = 66,
                    Width = 47,
                    BoxShadow = BoxShadows.Parse("0 1 4 0 #80000000"),
                    Child = new Image
                    {
                        [!Image.SourceProperty] = new Binding("Vorschauabbild"),
                        Stretch = Stretch.Uniform
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Seitennummer"),
                    FontSize = SeitenAbstand,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            }
        };
    }

    public static UniformGrid XamlVorlageSchalterRaster()
    {
        // The column count comes from the DataContext's Spalten value, so the number of rows
        // follows from how many children the grid holds.
        var raster = new UniformGrid
        {
            [!UniformGrid.ColumnsProperty] = new Binding("Spalten")
        };
        // These values are set at Template priority rather than as local values, so local values
        // and style triggers can still override them.
        raster.SetValue(UniformGrid.ColumnSpacingProperty, SeitenAbstand, BindingPriority.Template);
        raster.SetValue(UniformGrid.RowSpacingProperty, SeitenAbstand, BindingPriority.Template);
        raster.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
        return raster;
    }
}
