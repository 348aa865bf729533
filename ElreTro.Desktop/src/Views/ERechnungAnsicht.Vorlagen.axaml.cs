/*
 * Builds, in code, the controls that show items in the e-invoice window: validation findings,
 * summary rows, page images and invoice position rows. Three static FuncDataTemplate fields wrap
 * factory methods, so each displayed item gets its own new control tree. Every value arrives
 * through a binding by property name against the item's DataContext, so item types must expose
 * matching properties. PositionVorlage is a plain method that returns one row and is not wrapped
 * in a template here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ElreTro.Desktop.Views;

public partial class ERechnungAnsicht : Window
{
    /// <summary>
    /// The lambda ignores both of its arguments. The control it returns gets the item as
    /// DataContext from the presenter, and its bindings read from that. Typed as object, the
    /// template accepts any item type.
    /// </summary>
    public static readonly FuncDataTemplate<object> PruefungsMeldungVorlage =
        new((_, _) => ErstellePruefungsMeldung());

    public static readonly FuncDataTemplate<object> ZusammenfassungsZeileVorlage =
        new((_, _) => ErstelleZusammenfassungsZeile());

    public static readonly FuncDataTemplate<object> SeitenBildVorlage =
        new((_, _) => ErstelleSeitenBild());

    private static Control ErstellePruefungsMeldung()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2)
        };

        // A 26-pixel column for the finding number, and a star column that takes the remaining
        // width for the wrapping message.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(26, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            }
        };
        panel.Children.Add(grid);

        var nr = new TextBlock();
        nr.Bind(TextBlock.TextProperty, new Binding("Nr"));
        nr.FontWeight = FontWeight.SemiBold;
        grid.Children.Add(nr);

        var meldung = new TextBlock();
        Grid.SetColumn(meldung, 1);
        meldung.TextWrapping = TextWrapping.Wrap;

        // Art and Text are Runs inside one TextBlock rather than separate blocks, so a long
        // message wraps under its kind instead of beside it.
        var art = new Run();
        art.Bind(Run.TextProperty, new Binding("Art"));
        art.FontWeight = FontWeight.SemiBold;
        meldung.Inlines!.Add(art);

        // A fixed separator keeps the kind and message in one wrapping text flow.
        meldung.Inlines.Add(new Run(": "));

        var text = new Run();
        text.Bind(Run.TextProperty, new Binding("Text"));
        meldung.Inlines.Add(text);

        grid.Children.Add(meldung);

        // This block is a second row of the StackPanel, below the number and message grid, and
        // shows the technical output from Technik in a small monospace font.
        var hinweis = new TextBlock();
        hinweis.Classes.Add("Hinweis");
        // The left margin equals the 26-pixel number column, so the raw output lines up under the
        // message text.
        hinweis.Margin = new Thickness(26, 0, 0, 0);
        hinweis.Bind(TextBlock.TextProperty, new Binding("Technik"));
        hinweis.FontFamily = new FontFamily("Cascadia Mono,Consolas,monospace");
        hinweis.FontSize = 11;
        hinweis.TextWrapping = TextWrapping.Wrap;
        // Visibility follows DetailsSichtbar on the enclosing Window's DataContext, not on the item,
        // so raw output is shown or hidden for all findings at once. Outside a Window the binding
        // finds no source.
        hinweis.Bind(IsVisibleProperty, new Binding("DataContext.DetailsSichtbar")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        });
        panel.Children.Add(hinweis);

        return panel;
    }

    private static Control ErstelleZusammenfassungsZeile()
    {
        // A 22-pixel column holds the symbol, and the star column holds the wrapping text, with 1
        // pixel of space above and below each row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(22, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            Margin = new Thickness(0, 1, 0, 1)
        };

        var symbol = new TextBlock();
        symbol.Bind(TextBlock.TextProperty, new Binding("Zeichen"));
        // Farbe is a colour text such as "#2E9E44", which the binding turns into a brush.
        symbol.Bind(TextBlock.ForegroundProperty, new Binding("Farbe"));
        symbol.FontWeight = FontWeight.Bold;
        grid.Children.Add(symbol);

        var text = new TextBlock();
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.TextWrapping = TextWrapping.Wrap;
        // Gewicht must provide a FontWeight.
        text.Bind(TextBlock.FontWeightProperty, new Binding("Gewicht"));
        grid.Children.Add(text);

        return grid;
    }

    private static Control ErstelleSeitenBild()
    {
        // Each page sits in a frame with a 1-pixel grey border and a soft drop shadow. The
        // 12-pixel bottom margin separates consecutive pages in a list.
        var rahmen = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFC9CED4),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 12),
            BoxShadow = BoxShadows.Parse("0 2 10 0 #33000000")
        };

        var bild = new Image();
        // A Binding with no path binds to the DataContext itself, so the item must be usable as an
        // image source. Uniform scaling keeps the page's aspect ratio within the available width.
        bild.Bind(Image.SourceProperty, new Binding());
        bild.Stretch = Stretch.Uniform;
        rahmen.Child = bild;

        return rahmen;
    }

    /// <summary>
    /// Eine Positionszeile im Blatt; die Spalten stimmen mit der Kopfzeile überein.
    /// </summary>
    private static Control PositionVorlage()
    {
        // Same column widths as the header row in PapierAufbauen, so values sit under their
        // headings.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,90,100,70,100"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        var nr = new TextBlock();
        nr.Bind(TextBlock.TextProperty, new Binding("Nr"));
        grid.Children.Add(nr);

        var bezeichnung = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        bezeichnung.Bind(TextBlock.TextProperty, new Binding("Bezeichnung"));

        var zusatz = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        zusatz.Classes.Add("Blass");
        zusatz.Bind(TextBlock.TextProperty, new Binding("Zusatz"));
        // The secondary line takes no space unless HatZusatz is true.
        zusatz.Bind(IsVisibleProperty, new Binding("HatZusatz"));

        // The right margin of 8 keeps wrapped description text clear of the right-aligned quantity
        // column.
        var beschreibung = new StackPanel
        {
            Margin = new Thickness(0, 0, 8, 0),
            Children = { bezeichnung, zusatz }
        };
        Grid.SetColumn(beschreibung, 1);
        grid.Children.Add(beschreibung);

        // The array order decides the column: index i goes to column i + 2. For example, Menge (i
        // = 0) lands in the 90-pixel column 2, and Betrag (i = 3) lands in the 100-pixel column 5.
        // Reordering the names moves values under the wrong headings.
        string[] zahlen = ["Menge", "Einzelpreis", "Steuer", "Betrag"];
        for (var i = 0; i < zahlen.Length; i++)
        {
            // Numbers are right-aligned, so amounts of different lengths line up at their last
            // digit.
            var zelle = new TextBlock
            {
                TextAlignment = TextAlignment.Right
            };
            zelle.Bind(TextBlock.TextProperty, new Binding(zahlen[i]));
            Grid.SetColumn(zelle, i + 2);
            grid.Children.Add(zelle);
        }

        return grid;
    }
}
