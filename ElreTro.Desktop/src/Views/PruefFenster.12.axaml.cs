/*
 * Static factory methods here create the controls for the check window's lists: two return
 * WrapPanels, two return small answer buttons, and two return FuncDataTemplates that call another
 * builder for each displayed item. Each control is assembled between BeginInit and EndInit. Its
 * properties are bound by path, such as Command, Text or SprungCommand, to the DataContext it
 * receives. Build_23 lays out one AufgabeZeile row as a three-column grid with a heading,
 * clickable text and a jump button.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Prüf-Fenster: die Ablauf-Checkliste führt durch die Schritte, jeweils mit
/// Erledigt-Markierung und direktem Sprungziel für nachzubessernde Schritte.
/// </summary>
public partial class PruefFenster : Window
{
    private partial class XamlClosure_12
    {
        public static object Build_18(IServiceProvider param)
        {
            var panel = new WrapPanel();
            panel.BeginInit();
            panel.ItemSpacing = 6.0;
            panel.LineSpacing = 4.0;
            panel.EndInit();
            return panel;
        }

        public static object Build_19(IServiceProvider param)
        {
            var button = new Button();
            button.BeginInit();
            button.Name = "Antwort";
            button.Classes.Add("Klein");
            button.Bind(Button.CommandProperty, new Binding("Command"));
            button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            // The 420 px cap, together with the wrapping TextBlock below, makes long text break
            // onto further lines instead of widening the button.
            button.MaxWidth = 420.0;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;

            var text = new TextBlock();
            text.BeginInit();
            button.Content = text;
            text.Bind(TextBlock.TextProperty, new Binding("Text"));
            text.TextWrapping = TextWrapping.Wrap;
            text.EndInit();

            button.EndInit();
            return button;
        }

        public static object Build_20(IServiceProvider param)
        {
            var panel = new WrapPanel();
            panel.BeginInit();
            panel.ItemSpacing = 6.0;
            panel.LineSpacing = 4.0;
            panel.EndInit();
            return panel;
        }

        public static object Build_21(IServiceProvider param)
        {
            var button = new Button();
            button.BeginInit();
            button.Name = "AngabeAntwort";
            button.Classes.Add("Klein");
            // Text is bound straight to Content here, so unlike Build_19 no wrapping TextBlock and
            // no width cap are set.
            button.Bind(ContentControl.ContentProperty, new Binding("Text"));
            button.Bind(Button.CommandProperty, new Binding("Command"));
            button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
            button.EndInit();
            return button;
        }

        public static object Build_22(IServiceProvider param)
        {
            // The lambda runs each time the template builds a control for an AufgabeZeile item, so
            // every row gets its own grid. The lambda's parameters are ignored, and the bindings
            // resolve through the DataContext.
            return new FuncDataTemplate<AufgabeZeile>((_, _) => (Control)Build_23(param));
        }

        public static object Build_23(IServiceProvider param)
        {
            var grid = new Grid();
            grid.BeginInit();
            grid.Margin = new Thickness(0.0, 1.0, 10.0, 1.0);
            // Column 0 is a fixed 20 px for the heading. Column 1 is a star column that takes the
            // remaining width but never less than 60 px. Column 2 is sized automatically to fit
            // the jump button.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20.0, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star), MinWidth = 60.0 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.0, GridUnitType.Auto) });

            var ueberschrift = new TextBlock();
            ueberschrift.BeginInit();
            // No column is set, so the heading sits in column 0.
            grid.Children.Add(ueberschrift);
            ueberschrift.Bind(TextBlock.TextProperty, new Binding("Ueberschrift"));
            // The heading colour follows the row's ErledigtPinsel value.
            ueberschrift.Bind(TextBlock.ForegroundProperty, new Binding("ErledigtPinsel"));
            ueberschrift.FontWeight = FontWeight.Bold;
            ueberschrift.FontSize = SeitenAbstand;
            ueberschrift.VerticalAlignment = VerticalAlignment.Center;
            ueberschrift.EndInit();

            var punktButton = new Button();
            punktButton.BeginInit();
            grid.Children.Add(punktButton);
            Grid.SetColumn(punktButton, 1);
            punktButton.Bind(Button.CommandProperty, new Binding("Command"));
            // A transparent background, no border and a hand cursor make this button look like
            // clickable text. It runs the row's Command, while the button in column 2 runs
            // SprungCommand. Both buttons show the same SprungTooltip.
            punktButton.Background = new ImmutableSolidColorBrush(Colors.Transparent);
            punktButton.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
            punktButton.Padding = new Thickness(2.0, 1.0, 2.0, 1.0);
            punktButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            punktButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            punktButton.Cursor = new Cursor(StandardCursorType.Hand);
            punktButton.Bind(ToolTip.TipProperty, new Binding("SprungTooltip"));

            var punktText = new TextBlock();
            punktText.BeginInit();
            punktButton.Content = punktText;
            punktText.Name = "PunktText";
            punktText.Bind(TextBlock.TextProperty, new Binding("Text"));
            punktText.FontSize = 13.0;
            punktText.TextWrapping = TextWrapping.Wrap;
            // The text wraps to at most two lines, and anything beyond is cut with an ellipsis; a
            // text needing four lines shows two, ending in an ellipsis.
            punktText.MaxLines = 2;
            punktText.TextTrimming = TextTrimming.CharacterEllipsis;
            punktText.EndInit();
            // The inner TextBlock is ended before its parent button, matching the nested BeginInit
            // calls.
            punktButton.EndInit();

            var punktKnopf = new Button();
            punktKnopf.BeginInit();
            grid.Children.Add(punktKnopf);
            Grid.SetColumn(punktKnopf, 2);
            punktKnopf.Name = "PunktKnopf";
            punktKnopf.Bind(ContentControl.ContentProperty, new Binding("SprungText"));
            punktKnopf.Classes.Add("Klein");
            punktKnopf.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
            punktKnopf.Bind(Button.CommandProperty, new Binding("SprungCommand"));
            punktKnopf.VerticalAlignment = VerticalAlignment.Center;
            punktKnopf.Bind(ToolTip.TipProperty, new Binding("SprungTooltip"));
            punktKnopf.EndInit();

            grid.EndInit();
            return grid;
        }

        public static object Build_24(IServiceProvider param)
        {
            // This follows the same pattern as Build_22, but for EingabeZeile items, with each row
            // control coming from Build_25.
            return new FuncDataTemplate<EingabeZeile>((_, _) => (Control)Build_25(param));
        }
    }
}
