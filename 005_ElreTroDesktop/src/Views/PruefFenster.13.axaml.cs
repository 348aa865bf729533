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
    /// Builds one field row: the value box with its save button, then the pick link with the hint,
    /// then the error text.
    /// </summary>
    private static Control BlockZeile(FeldZeile zeile)
    {
        // None of these bindings names a source, so each one resolves against the inherited
        // DataContext, which has to be a FeldZeile.
        return new StackPanel
        {
            Margin = new Thickness(0, 1, 0, 1),
            Spacing = 1,
            Children =
            {
                new Grid
                {
                    // The star column gives the text box all the width left over after the button
                    // takes its natural size.
                    ColumnDefinitions = { new ColumnDefinition(new GridLength(1, GridUnitType.Star)), new ColumnDefinition(GridLength.Auto) },
                    Children =
                    {
                        new TextBox
                        {
                            // LostFocus writes the typed text back to EingabeWert only when the
                            // box loses focus, not on every keystroke.
                            Name = "EingabeWert",
                            [!TextBox.TextProperty] = new Binding(nameof(FeldZeile.EingabeWert)) { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus },
                            [!TextBox.PlaceholderTextProperty] = new Binding(nameof(FeldZeile.Platzhalter)),
                            [!ToolTip.TipProperty] = new Binding(nameof(FeldZeile.ErklaerungPruefung)),
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Name = "EingabeUebernehmen",
                            Content = "✓ Übernehmen",
                            Classes = { "Klein" },
                            Margin = new Thickness(6, 0, 0, 0),
                            [!Button.CommandProperty] = new Binding(nameof(FeldZeile.AendernCommand)),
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
                            // The link caption is bound rather than fixed, so the row supplies its
                            // text.
                            [!ContentControl.ContentProperty] = new Binding(nameof(FeldZeile.ImBelegWaehlenText)),
                            [!Button.CommandProperty] = new Binding(nameof(FeldZeile.ImBelegWaehlenCommand)),
                            Classes = { "Link" },
                            [ToolTip.TipProperty] = "Statt zu tippen: danach im Beleg links auf den Wert klicken oder einen Rahmen darum ziehen.",
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding(nameof(FeldZeile.Erklaerung)),
                            Classes = { "Hinweis" },
                            FontSize = SeitenAbstand,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                        },
                    },
                },

                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(nameof(FeldZeile.Pruefung)),
                    Classes = { "Fehler" },
                    FontSize = SeitenAbstand,
                    TextWrapping = TextWrapping.Wrap,
                    [!Visual.IsVisibleProperty] = new Binding(nameof(FeldZeile.PruefungHinweis)),
                },
            },
        };
    }

    private static IDataTemplate FeldZeilenVorlage()
    {
        // A new control tree is built for each FeldZeile item, and that item becomes its
        // DataContext.
        return new FuncDataTemplate<FeldZeile>((zeile, _) => FeldZeilenInhalt(zeile));
    }
}
