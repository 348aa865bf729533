/*
 * Builds one list row entirely in code, binding each part by property name to whatever item
 * becomes the row's data context, so the same tree serves any row. A Border carries the selection
 * and hover classes and holds a three-column grid: a colored bar, a stacked content column, and a
 * pen button. Commands whose path starts with "Pruefung." resolve through a property of the row
 * item rather than on the item itself.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    /// <summary>
    /// The registered names are fixed, so a scope shared across rows would receive the same names
    /// more than once; each row needs its own scope.
    /// </summary>
    private Control ErstelleZeile(INameScope nameScope)
    {
        var zeile = new Border();
        zeile.Classes.Add("Zeile");
        // BindClass adds the class while IstGewaehlt is true and removes it when it is false,
        // leaving the look to styles that target the class.
        zeile.BindClass("Gewaehlt", new Binding("IstGewaehlt"), null);
        zeile.BindClass("Hover", new Binding("IstHover"), null);
        zeile.Bind(ToolTip.TipProperty, new Binding("ZeilenTipp"));

        var raster = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        zeile.Child = raster;

        var balken = new Border();
        balken.Classes.Add("Balken");
        balken.Bind(Border.BackgroundProperty, new Binding("BalkenFarbe"));
        raster.Children.Add(balken);

        var inhalt = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
        Grid.SetColumn(inhalt, 1);
        raster.Children.Add(inhalt);

        var kopf = new DockPanel();
        inhalt.Children.Add(kopf);

        var wertPunkt = new Button { Name = "WertPunkt", Content = "●" };
        DockPanel.SetDock(wertPunkt, Dock.Left);
        // Registering in the passed scope lets name lookups within this row find the button.
        nameScope.Register("WertPunkt", wertPunkt);
        AutomationProperties.SetName(wertPunkt, "Zum Punkt unter „Zu klären“");
        wertPunkt.Classes.Add("WertPunkt");
        wertPunkt.Bind(TemplatedControl.ForegroundProperty, new Binding("PunktFarbe"));
        wertPunkt.Bind(Button.CommandProperty, new Binding("ZuPunktCommand"));
        wertPunkt.Bind(Visual.IsVisibleProperty, new Binding("HatPunkt"));
        wertPunkt.Bind(ToolTip.TipProperty, new Binding("PunktTipp"));
        kopf.Children.Add(wertPunkt);

        var titel = new TextBlock { FontSize = SeitenAbstand, TextWrapping = TextWrapping.Wrap };
        // As the last DockPanel child, the title fills the space right of the left-docked dot.
        kopf.Children.Add(titel);

        var bezeichnung = new Run { FontWeight = FontWeight.Bold };
        bezeichnung.Bind(Run.TextProperty, new Binding("Bezeichnung"));
        bezeichnung.Bind(TextElement.ForegroundProperty, new Binding("TextFarbe"));
        titel.Inlines!.Add(bezeichnung);

        var zusatz = new Run();
        zusatz.Bind(Run.TextProperty, new Binding("Zusatz"));
        // The color follows the resource rather than the data, so it updates when the resource
        // value changes.
        zusatz.Bind(TextElement.ForegroundProperty, zusatz.GetResourceObservable("TextGedaempft"));
        titel.Inlines.Add(zusatz);

        // A literal space separates Zusatz from Wert inside the same wrapping text.
        titel.Inlines.Add(new Run(" "));

        var wert = new Run();
        wert.Bind(Run.TextProperty, new Binding("Wert"));
        titel.Inlines.Add(wert);

        var meldung = new TextBlock { FontSize = SeitenAbstand, TextWrapping = TextWrapping.Wrap };
        meldung.Bind(TextBlock.TextProperty, new Binding("Meldung"));
        meldung.Bind(TextBlock.ForegroundProperty, new Binding("TextFarbe"));
        meldung.Bind(Visual.IsVisibleProperty, new Binding("HatMeldung"));
        inhalt.Children.Add(meldung);

        var hinweis = new TextBlock { FontSize = SeitenAbstand, TextWrapping = TextWrapping.Wrap };
        hinweis.Bind(TextBlock.TextProperty, new Binding("Hinweis"));
        hinweis.Classes.Add("Hinweis");
        hinweis.Bind(Visual.IsVisibleProperty, new Binding("HatHinweis"));
        inhalt.Children.Add(hinweis);

        var wertStimmt = new Button
        {
            Name = "WertStimmt",
            Content = PruefViewModel.WertStimmtText,
            FontSize = SeitenAbstand,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        nameScope.Register("WertStimmt", wertStimmt);
        wertStimmt.Classes.Add("Link");
        // The path walks from the row item to its Pruefung property; no parameter is passed here,
        // unlike the pen.
        wertStimmt.Bind(Button.CommandProperty, new Binding("Pruefung.WertStimmtCommand"));
        wertStimmt.Bind(Visual.IsVisibleProperty, new Binding("KannWertBestaetigen"));
        ToolTip.SetTip(wertStimmt, PruefViewModel.WertStimmtTipp);
        inhalt.Children.Add(wertStimmt);

        var eingabe = new ContentControl
        {
            ContentTemplate = this.FindResource("EingabeAnStelle") as IDataTemplate
        };
        eingabe.Bind(ContentControl.ContentProperty, new Binding("Eingabe"));
        eingabe.Bind(Visual.IsVisibleProperty, new Binding("IstInBearbeitung"));
        inhalt.Children.Add(eingabe);

        var stift = new Button { Content = "✎" };
        AutomationProperties.SetName(stift, "Ändern");
        Grid.SetColumn(stift, 2);
        stift.Classes.Add("Stift");
        // Unlike the other parts, the pen stays visible and only toggles a class, so styles decide
        // how it appears.
        stift.BindClass("Sichtbar", new Binding("StiftSichtbar"), null);
        stift.Bind(Button.CommandProperty, new Binding("Pruefung.AendernCommand"));
        // A binding with no path yields the data context itself, so the command receives the row
        // item.
        stift.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(stift, "Ändern (auch Doppelklick oder Enter)");
        raster.Children.Add(stift);

        return zeile;
    }
}
