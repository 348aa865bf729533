/*
 * Builds in code the control tree that shows one EingabeZeile: a text box with an apply button
 * beside it, a row with a show link and a hint, and an error line. FeldZeilenVorlage wraps
 * BlockZeile in a data template, so an items control can build one such tree per EingabeZeile
 * item. Every value shown and every command run reaches the view model through bindings, so the
 * view holds no state of its own.
 */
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
    /// <summary>
    /// The three children of the StackPanel stack top to bottom with one pixel between them: the
    /// input row, then the link-and-hint row, then the error text. The error text takes up no space
    /// unless HatFehler is true.
    /// </summary>
    private static Control BlockZeile(EingabeZeile zeile)
    {
        // None of these bindings names a source, so each one resolves against the inherited
        // DataContext, which has to be an EingabeZeile.
        return new StackPanel
        {
            Margin = new Thickness(0, 1, 0, 1),
            Spacing = 1,
            Children =
            {
                new Grid
                {
                    // The star column gives the text box whatever width the auto column leaves
                    // over. The button's left margin counts toward that auto column. For example,
                    // in a 300-pixel row with a 100-pixel button, the auto column takes 106 and
                    // the box gets 194.
                    ColumnDefinitions = { new ColumnDefinition(new GridLength(1, GridUnitType.Star)), new ColumnDefinition(GridLength.Auto) },
                    Children =
                    {
                        new TextBox
                        {
                            // LostFocus writes the typed text back to Wert only when the
                            // box loses focus, not on every keystroke.
                            Name = "EingabeWert",
                            [!TextBox.TextProperty] = new Binding(nameof(EingabeZeile.Wert)) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                            [!TextBox.PlaceholderTextProperty] = new Binding(nameof(EingabeZeile.Bezeichnung)),
                            [!ToolTip.TipProperty] = new Binding(nameof(EingabeZeile.Ziel)),
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Name = "EingabeUebernehmen",
                            Content = "✓ Übernehmen",
                            Classes = { "Klein" },
                            Margin = new Thickness(6, 0, 0, 0),
                            [!Button.CommandProperty] = new Binding(nameof(EingabeZeile.UebernehmenBefehl)),
                            VerticalAlignment = VerticalAlignment.Stretch,
                            [ToolTip.TipProperty] = "Speichert die Angabe beim Kunden bzw. bei der Firma und frischt die Ansicht auf",
                        },
                    },
                },

                new WrapPanel
                {
                    Children =
                    {
                        new Button
                        {
                            // The label comes from ZeigenText rather than being fixed, so the view
                            // model can change it by raising a change notification.
                            [!ContentControl.ContentProperty] = new Binding(nameof(EingabeZeile.ZeigenText)),
                            [!Button.CommandProperty] = new Binding(nameof(EingabeZeile.ZeigenBefehl)),
                            Classes = { "Link" },
                            [ToolTip.TipProperty] = "Statt zu tippen: danach im Beleg links auf den Wert klicken oder einen Rahmen darum ziehen.",
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding(nameof(EingabeZeile.Hinweis)),
                            Classes = { "Hinweis" },
                            FontSize = SeitenAbstand,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },

                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(EingabeZeile.Fehler)),
                    Classes = { "Fehler" },
                    FontSize = SeitenAbstand,
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding(nameof(EingabeZeile.HatFehler)),
                },
            },
        };
    }

    /// <summary>
    /// The template is typed to EingabeZeile, so items of any other type don't match it and fall to
    /// another template or the default display.
    /// </summary>
    private static IDataTemplate FeldZeilenVorlage()
    {
        // A new control tree is built for each EingabeZeile item, and that item becomes its
        // DataContext.
        return new FuncDataTemplate<EingabeZeile>((zeile, _) => BlockZeile(zeile));
    }
}
