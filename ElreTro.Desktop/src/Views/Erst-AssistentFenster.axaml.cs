/*
 * Builds three row templates in code for the window. Each call returns new controls whose texts
 * are bound to the DataContext of wherever the row is placed. So the caller must give each row an
 * item with Name and Wert, and also Gewicht for amount rows, or a plain value for hint rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ElreTro.Desktop.Views;

public partial class ERechnungAnsicht : Window
{
    private static class ZeilenVorlagen
    {
        /// <summary>
        /// Zeile mit Bezeichnung links und rechtsbündigem Wert; das Schriftgewicht kommt aus der Zeile.
        /// </summary>
        public static Grid ErstelleBetragsZeile()
        {
            // "*,Auto" sizes the value column to its content and gives the rest to the label, so a
            // long label wraps instead of pushing the amount out of view.
            Grid zeile = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 2, 0, 2)
            };

            TextBlock bezeichnung = new TextBlock();
            bezeichnung.Bind(TextBlock.TextProperty, new Binding("Name"));
            bezeichnung.Bind(TextBlock.FontWeightProperty, new Binding("Gewicht"));
            bezeichnung.TextWrapping = TextWrapping.Wrap;
            zeile.Children.Add(bezeichnung);

            TextBlock wert = new TextBlock();
            Grid.SetColumn(wert, 1);
            wert.Bind(TextBlock.TextProperty, new Binding("Wert"));
            wert.Margin = new Thickness(16, 0, 0, 0);
            wert.TextAlignment = TextAlignment.Right;
            // Both texts bind the same Gewicht, so the label and the amount in one row always
            // share one font weight.
            wert.Bind(TextBlock.FontWeightProperty, new Binding("Gewicht"));
            zeile.Children.Add(wert);

            return zeile;
        }

        /// <summary>
        /// Blasse Textzeile, die direkt an das Element gebunden ist.
        /// </summary>
        public static TextBlock ErstelleHinweisZeile()
        {
            TextBlock hinweis = new TextBlock();
            hinweis.Classes.Add("Blass");
            // A Binding with no path binds to the DataContext itself, so the item is shown as its
            // own text.
            hinweis.Bind(TextBlock.TextProperty, new Binding());
            hinweis.TextWrapping = TextWrapping.Wrap;
            return hinweis;
        }

        /// <summary>
        /// Zeile mit blasser Bezeichnung in fester Breite und auswählbarem Wert.
        /// </summary>
        public static Grid ErstelleDetailZeile()
        {
            // The fixed 150-pixel label column lines up the values across rows; labels here do not
            // wrap.
            Grid zeile = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*"),
                Margin = new Thickness(0, 1, 0, 1)
            };

            TextBlock bezeichnung = new TextBlock();
            bezeichnung.Classes.Add("Blass");
            bezeichnung.Bind(TextBlock.TextProperty, new Binding("Name"));
            bezeichnung.VerticalAlignment = VerticalAlignment.Center;
            zeile.Children.Add(bezeichnung);

            // A SelectableTextBlock lets the user select and copy the value.
            SelectableTextBlock wert = new SelectableTextBlock();
            Grid.SetColumn(wert, 1);
            wert.Bind(TextBlock.TextProperty, new Binding("Wert"));
            // The brush and weight are set directly rather than bound, so every detail row looks
            // the same.
            wert.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1F2328));
            wert.FontWeight = FontWeight.SemiBold;
            zeile.Children.Add(wert);

            return zeile;
        }
    }
}
