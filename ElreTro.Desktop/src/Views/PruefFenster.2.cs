/*
 * Builds part of the check window in code: a left-click handler that opens a table menu, and data
 * templates for a view model of type PruefViewModel. The handler reads the click position stored
 * on the column object and asks the view model for the matching menu. Build_1 and Build_2 list the
 * ways a table might be read, with one row per entry from Build_3. Build_4 and Build_5 build a
 * confirmation card whose text and commands all come from bindings. Build_6 wraps Build_7 in the
 * same kind of template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    private sealed partial class ci
    {
        internal void ahc(object? a, PointerPressedEventArgs e)
        {
            // Only a left-button press counts, and none while the view model reports Laeuft. In
            // either case the method returns without marking the event handled, so other handlers
            // still see it.
            if (!e.GetCurrentPoint(this.feld).Properties.IsLeftButtonPressed || this.ahb!.vm.Laeuft)
            {
                return;
            }
            // Marks the press as handled before the menu opens, so the routed event does not reach
            // handlers further up the tree.
            e.Handled = true;
            // The menu is requested at the KlickX and KlickY coordinates stored on the column
            // object and is anchored to the field control.
            this.ahb.aha.ZeigeTabellenMenue(this.ahb.vm.TabellenMenueBei(this.spalte!.KlickX, this.spalte.KlickY, true), this.feld!);
        }
    }

    private partial class XamlClosure_12
    {
        public static IDataTemplate Build_1()
        {
            // Avalonia calls the lambda once for each PruefViewModel data context it needs to
            // display.
            return new FuncDataTemplate<PruefViewModel>((_, namen) => Build_2(namen));
        }

        public static Control Build_2(INameScope namen)
        {
            // Each item gets its own name scope from the template, so every row's controls are
            // registered separately.
            var lesarten = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<LesartZeile>((_, zeilenNamen) => Build_3(zeilenNamen)),
            };
            // The binding path resolves against the PruefViewModel data context. The row bindings
            // in Build_3 resolve against each LesartZeile instead.
            lesarten.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lesarten"));

            return new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        Text = "So könnte die Tabelle gelesen werden:",
                        FontSize = SeitenAbstand,
                        FontWeight = FontWeight.SemiBold,
                    },
                    lesarten,
                },
            };
        }

        public static Control Build_3(INameScope namen)
        {
            var bezeichnung = new Run { FontWeight = FontWeight.SemiBold };
            bezeichnung.Bind(Run.TextProperty, new Binding("Bezeichnung"));

            var beschreibung = new Run();
            beschreibung.Bind(Run.TextProperty, new Binding("Beschreibung"));

            // The label and the description share one wrapping TextBlock as two bold and plain
            // runs with a separator between them.
            var zeilenText = new TextBlock
            {
                FontSize = SeitenAbstand,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Inlines = new InlineCollection
                {
                    bezeichnung,
                    new Run { Text = " · " },
                    beschreibung,
                },
            };

            var ansehen = new Button
            {
                Name = "LesartAnsehen",
                Margin = new Thickness(6, 1, 0, 1),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(ansehen, 1);
            // The name is registered in the row's own scope, so repeating it in every row causes
            // no clash.
            namen.Register("LesartAnsehen", ansehen);
            ansehen.Bind(ContentControl.ContentProperty, new Binding("KnopfText"));
            ansehen.Classes.Add("Klein");
            ansehen.Bind(Button.CommandProperty, new Binding("AnsehenBefehl"));
            ToolTip.SetTip(ansehen, "Zeigt die Positionen so gelesen als Vorschau – gemerkt wird erst mit „Fürs Layout merken“.");

            // The "*,Auto" columns size the button to its content in column 1 and give the text
            // all the remaining width to wrap in.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    zeilenText,
                    ansehen,
                },
            };
        }

        public static IDataTemplate Build_4()
        {
            return new FuncDataTemplate<PruefViewModel>((_, namen) => Build_5(namen));
        }

        public static Control Build_5(INameScope namen)
        {
            var bestaetigungsText = new TextBlock
            {
                Name = "BestaetigungsText",
                TextWrapping = TextWrapping.Wrap,
            };
            namen.Register("BestaetigungsText", bestaetigungsText);
            bestaetigungsText.Bind(TextBlock.TextProperty, new Binding("BestaetigungsText"));

            var bestaetigenText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            bestaetigenText.Bind(TextBlock.TextProperty, new Binding("BestaetigenBeschriftung"));

            // The button content is a wrapping TextBlock rather than a plain bound string, so a
            // long confirm label can break across lines. The cancel button binds its content
            // directly.
            var bestaetigen = new Button
            {
                Name = "Bestaetigen",
                Content = bestaetigenText,
            };
            namen.Register("Bestaetigen", bestaetigen);
            bestaetigen.Bind(Button.CommandProperty, new Binding("BestaetigenBefehl"));

            var abbrechen = new Button { Name = "Abbrechen" };
            namen.Register("Abbrechen", abbrechen);
            abbrechen.Bind(ContentControl.ContentProperty, new Binding("AbbrechenBeschriftung"));
            abbrechen.Bind(Button.CommandProperty, new Binding("AbbrechenBefehl"));

            // A WrapPanel moves the cancel button onto a new line when the card is too narrow for
            // both buttons.
            var knoepfe = new WrapPanel
            {
                Name = "BestaetigungsKnoepfe",
                ItemSpacing = 8,
                LineSpacing = 6,
                Children =
                {
                    bestaetigen,
                    abbrechen,
                },
            };
            namen.Register("BestaetigungsKnoepfe", knoepfe);

            var karte = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFD64545),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "Bitte bestätigen",
                            FontWeight = FontWeight.SemiBold,
                        },
                        bestaetigungsText,
                        knoepfe,
                    },
                },
            };
            // The "Karte" class lets window styles supply the card's background, padding and
            // border thickness. Only the brush is set here.
            karte.Classes.Add("Karte");
            return karte;
        }

        public static IDataTemplate Build_6()
        {
            return new FuncDataTemplate<PruefViewModel>((_, namen) => Build_7(namen));
        }
    }
}
