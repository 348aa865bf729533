/*
 * Builds a five-column grid row in code, whose text cells bind by property name to the row's data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace ElreTro.Desktop.Views;

public partial class EinstellungenAnsicht : UserControl
{
    private static Control ErstelleEintragsZeile()
    {
        // The first column takes the leftover width, while the other four are fixed at 90, 150, 90
        // and 80.
        var zeile = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,90,150,90,80"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        // No column is set here, so this cell stays in column 0.
        var bezeichnung = new TextBlock();
        // Bindings have no source, so they resolve against the inherited DataContext.
        bezeichnung.Bind(TextBlock.TextProperty, new Binding("Bezeichnung"));
        zeile.Children.Add(bezeichnung);

        var bereich = new TextBlock();
        Grid.SetColumn(bereich, 1);
        bereich.Bind(TextBlock.TextProperty, new Binding("Bereich"));
        zeile.Children.Add(bereich);

        var wert = new TextBlock();
        Grid.SetColumn(wert, 2);
        wert.Bind(TextBlock.TextProperty, new Binding("Wert"));
        zeile.Children.Add(wert);

        var hinweis = new TextBlock();
        Grid.SetColumn(hinweis, 3);
        hinweis.Bind(TextBlock.TextProperty, new Binding("Hinweis"));
        // Lets styles with a .Hinweis selector target this cell only.
        hinweis.Classes.Add("Hinweis");
        zeile.Children.Add(hinweis);

        var status = new TextBlock();
        Grid.SetColumn(status, 4);
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        status.FontWeight = FontWeight.SemiBold;
        zeile.Children.Add(status);

        return zeile;
    }
}
