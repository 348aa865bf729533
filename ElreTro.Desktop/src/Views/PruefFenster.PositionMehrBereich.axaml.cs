/*
 * Builds in code the Avalonia control tree for the expanded detail area of one position in the
 * review window. Both template factories return a template bound to PruefViewModel whose content
 * comes from PositionMehrBereichErstellen. An outer box holds a vertical stack. The stack contains
 * a six-column grid with long text, article number, discount and tax type, then a calculation hint
 * line and a tax hint line. Each control is registered in the template's name scope under its
 * Name, and view-model properties drive its values and visibility.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster
{
    /// <summary>
    /// Vorlage für den erweiterten Bereich einer Position: Langtext, Artikelnummer,
    /// Rabatt und Steuerart, darunter Rechen- und Steuerhinweis.
    /// </summary>
    private static IDataTemplate PositionMehrVorlageErstellen() =>
        new FuncDataTemplate<PruefViewModel>((_, namen) => PositionMehrBereichErstellen(namen));

    /// <summary>Vorlage, deren Inhalt <see cref="PositionMehrBereichErstellen"/> aufbaut.</summary>
    private static IDataTemplate FolgeVorlageErstellen() =>
        new FuncDataTemplate<PruefViewModel>((_, namen) => PositionMehrBereichErstellen(namen));

    /// <summary>
    /// Builds a new control tree on each call. All bindings resolve against the template's data
    /// context. The name scope passed in receives every control that gets a Name.
    /// </summary>
    private static Control PositionMehrBereichErstellen(INameScope namen)
    {
        var kasten = new Border();
        kasten.Classes.Add("Editor");
        kasten.Classes.Add("Kasten");
        // The whole box, including both hint lines, appears only while ErweiterteAnsicht is true.
        kasten.Bind(Visual.IsVisibleProperty, new Binding("ErweiterteAnsicht"));

        var stapel = new StackPanel { Spacing = 3d };
        kasten.Child = stapel;

        var bereich = new Grid { Name = "PositionMehrBereich" };
        namen.Register("PositionMehrBereich", bereich);
        // The grid has its own visibility switch, PositionMehrSichtbar. It can hide the input
        // fields while the hint lines below stay governed by their own bindings.
        bereich.Bind(Visual.IsVisibleProperty, new Binding("PositionMehrSichtbar"));
        // Columns 0 and 1 stay empty and act as an indent. Column 1 shares its width through the
        // "PosNr" group with other grids in a shared size scope, so the long text lines up with
        // the position rows. Column 2 takes the remaining width, and columns 3 to 5 are fixed at
        // 96, 80 and 98.
        bereich.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SeitenAbstand) });
        bereich.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 34d, SharedSizeGroup = "PosNr" });
        bereich.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        bereich.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96d) });
        bereich.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80d) });
        bereich.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(98d) });
        stapel.Children.Add(bereich);

        // AcceptsReturn makes Enter insert a line break instead of leaving the field. MaxHeight
        // caps growth at 160 so long texts scroll instead of stretching the row.
        var langtext = new TextBox
        {
            Name = "PositionLangtext",
            PlaceholderText = "Langtext",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 160d,
            Margin = new Thickness(0d, 0d, 4d, 0d),
        };
        Grid.SetColumn(langtext, 2);
        namen.Register("PositionLangtext", langtext);
        langtext.Bind(TextBox.TextProperty, new Binding("Langtext"));
        ToolTip.SetTip(langtext, "Langtext (Enter: neue Zeile)");
        bereich.Children.Add(langtext);

        var artikelNummer = new TextBox
        {
            Name = "PositionArtikelNummer",
            PlaceholderText = "Artikelnr.",
            Margin = new Thickness(0d, 0d, 2d, 0d),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(artikelNummer, 3);
        namen.Register("PositionArtikelNummer", artikelNummer);
        artikelNummer.Bind(TextBox.TextProperty, new Binding("ArtikelNummer"));
        ToolTip.SetTip(artikelNummer, "Artikelnummer");
        bereich.Children.Add(artikelNummer);

        var rabatt = new TextBox
        {
            Name = "PositionRabatt",
            PlaceholderText = "Rabatt %",
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(2d, 0d, 2d, 0d),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(rabatt, 4);
        namen.Register("PositionRabatt", rabatt);
        rabatt.Bind(TextBox.TextProperty, new Binding("Rabatt"));
        ToolTip.SetTip(rabatt, "Rabatt in %");
        bereich.Children.Add(rabatt);

        // The font size reuses SeitenAbstand, the same value as the width of the first column.
        var steuerart = new ComboBox
        {
            Name = "PositionSteuerart",
            FontSize = SeitenAbstand,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(2d, 0d, 0d, 0d),
        };
        Grid.SetColumn(steuerart, 5);
        namen.Register("PositionSteuerart", steuerart);
        steuerart.Bind(ItemsControl.ItemsSourceProperty, new Binding("Steuerarten"));
        // The selection is bound by index, so SteuerartIndex counts positions in the Steuerarten
        // list.
        steuerart.Bind(ComboBox.SelectedIndexProperty, new Binding("SteuerartIndex"));
        ToolTip.SetTip(steuerart, "Steuerart dieser Position (z. B. § 13b oder steuerfrei neben normal besteuerten). Kleinunternehmer und „nicht steuerbar“: in der Karte „Steuer“ für den ganzen Beleg.");
        bereich.Children.Add(steuerart);

        var rechenHinweis = new TextBlock
        {
            Name = "PositionRechenHinweis",
            FontSize = SeitenAbstand,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(46d, 0d, 0d, 0d),
        };
        namen.Register("PositionRechenHinweis", rechenHinweis);
        rechenHinweis.Bind(TextBlock.TextProperty, new Binding("RechenHinweis"));
        // The colour comes from the "Warnfarbe" resource as an observable, so it follows later
        // changes of that resource.
        rechenHinweis.Bind(TextBlock.ForegroundProperty, rechenHinweis.GetResourceObservable("Warnfarbe"));
        // A null or empty RechenHinweis hides the line, so the stack leaves no blank gap.
        rechenHinweis.Bind(Visual.IsVisibleProperty,
            new Binding("RechenHinweis") { Converter = StringConverters.IsNotNullOrEmpty });
        stapel.Children.Add(rechenHinweis);

        // Unlike the calculation hint, this line does not wrap. Its visibility comes from a
        // separate flag, not from its text.
        var steuerHinweis = new TextBlock
        {
            Name = "PositionSteuerHinweisZeile",
            FontSize = SeitenAbstand,
            Margin = new Thickness(46d, 0d, 0d, 0d),
        };
        steuerHinweis.Classes.Add("Hinweis");
        namen.Register("PositionSteuerHinweisZeile", steuerHinweis);
        steuerHinweis.Bind(TextBlock.TextProperty, new Binding("SteuerHinweis"));
        steuerHinweis.Bind(Visual.IsVisibleProperty, new Binding("SteuerHinweisSichtbar"));
        stapel.Children.Add(steuerHinweis);

        // The outer box is the template's root, so its visibility binding controls everything
        // built above.
        return kasten;
    }
}
