/*
 * Builds one input row for a review window, in code. The row holds a grid with a label column of
 * shared width, a stretching text box and a selection button, followed by a hint line and an error
 * line. Each part binds by name to properties of the row's data context, so any item with those
 * properties can drive it. The text box is registered in the given name scope as "EingabeWert". A
 * second method supplies a data template for AufgabeZeile items.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    private partial class XamlClosure_12
    {
        /// <summary>
        /// Each row needs its own name scope, since the text box is always registered under the
        /// same name.
        /// </summary>
        public static Control EingabeZeileBauen(INameScope namen)
        {
            var zeile = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };

            var raster = new Grid();
            // SharedSizeGroup sizes this column to the widest label across rows, provided an
            // ancestor enables a shared size scope.
            raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "EingabeName" });
            // The star column takes whatever width the label and button leave.
            raster.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            zeile.Children.Add(raster);

            var bezeichnung = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
                FontSize = 13
            };
            bezeichnung.Bind(TextBlock.TextProperty, new Binding("Bezeichnung"));
            raster.Children.Add(bezeichnung);

            var wert = new TextBox { Name = "EingabeWert" };
            Grid.SetColumn(wert, 1);
            namen.Register("EingabeWert", wert);
            // With LostFocus, Wert changes once when the box loses focus rather than on every
            // keystroke.
            wert.Bind(TextBox.TextProperty, new Binding("Wert") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            wert.Bind(TextBox.PlaceholderTextProperty, new Binding("Platzhalter"));
            // The placeholder doubles as tooltip, so it stays readable once text hides it.
            wert.Bind(ToolTip.TipProperty, new Binding("Platzhalter"));
            raster.Children.Add(wert);

            var auswahl = new Button
            {
                Margin = new Thickness(6, 0, 0, 0),
                FontSize = SeitenAbstand,
                Padding = new Thickness(8, 4, 8, 4),
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Grid.SetColumn(auswahl, 2);
            auswahl.Bind(ContentControl.ContentProperty, new Binding("AuswahlText"));
            auswahl.Bind(Button.CommandProperty, new Binding("AuswahlCommand"));
            ToolTip.SetTip(auswahl, "Statt zu tippen: danach im Beleg links auf den Wert klicken oder einen Rahmen darum ziehen.");
            raster.Children.Add(auswahl);

            var hinweis = new TextBlock
            {
                Classes = { "Hinweis" },
                FontSize = SeitenAbstand,
                Margin = new Thickness(0, 1, 0, 0)
            };
            hinweis.Bind(TextBlock.TextProperty, new Binding("Hinweis"));
            zeile.Children.Add(hinweis);

            var fehler = new TextBlock
            {
                Classes = { "Fehler" },
                FontSize = SeitenAbstand,
                TextWrapping = TextWrapping.Wrap
            };
            fehler.Bind(TextBlock.TextProperty, new Binding("Fehler"));
            // The error line is shown only while HatFehler is true.
            fehler.Bind(Visual.IsVisibleProperty, new Binding("HatFehler"));
            zeile.Children.Add(fehler);

            return zeile;
        }

        public static IDataTemplate AufgabeVorlage(IServiceProvider dienste)
        {
            // Both lambda arguments are ignored, and each item gets a new control tree from
            // Build_17 with the same service provider.
            return new FuncDataTemplate<AufgabeZeile>((_, _) => Build_17(dienste) as Control);
        }
    }
}
