/*
 * Builds in code the visual tree for one row of the error scan, binding every value by path to the
 * row's data context so that one builder serves any row. The row stacks a separator, a framed
 * four-column grid and a field editor. The grid holds a colour bar, a label column, a stretching
 * column of texts and buttons, and a trailing pen button. A private name scope lets each row
 * register its own buttons under fixed names. Two data templates are looked up as window resources
 * while the row is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
	/// <summary>
	/// Baut eine Zeile des Fehlerscans. Oben steht eine Trennlinie. Darunter
	/// folgt der Zeilenrahmen mit dem farbigen Balken und der Feldbezeichnung
	/// links. Rechts stehen Einstufung, Meldung, Hinweis und die Eingabe an
	/// ihrer Stelle, am Ende der Stift zum Ändern. Unter der Zeile liegt der
	/// Feldeditor.
	/// </summary>
	/// <returns>Die aufgebaute Zeile.</returns>
	private Control BaueFehlerzeile()
	{
		var zeile = new StackPanel();
		// A fresh name scope per row lets "WertPunkt" and "WertStimmt" be registered in every row
		// without clashing with the same names in other rows.
		var namen = new NameScope();
		NameScope.SetNameScope(zeile, namen);

		var trenner = new Border
		{
			Height = 1,
			Margin = new Thickness(8, 3, 0, 3),
		};
		// A resource observable keeps the separator colour tied to "KarteRand", so a later change
		// of that resource reaches existing rows.
		trenner.Bind(Border.BackgroundProperty, trenner.GetResourceObservable("KarteRand"));
		trenner.Bind(Visual.IsVisibleProperty, new Binding("HatTrenner"));
		zeile.Children.Add(trenner);

		var rahmen = new Border();
		rahmen.Classes.Add("Zeile");
		// BindClass adds or removes the "Gewaehlt" style class as IstGewaehlt changes, so
		// selection and hover look come from styles, not from properties set here.
		rahmen.BindClass("Gewaehlt", new Binding("IstGewaehlt"), null!);
		rahmen.BindClass("Hover", new Binding("IstHover"), null!);
		rahmen.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
		zeile.Children.Add(rahmen);

		var raster = new Grid();
		raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		// Through SharedSizeGroup, this column can take the width of the widest label across rows
		// when an ancestor enables a shared size scope, which lines up all labels.
		raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "InfoBezeichnung" });
		// The star column takes all remaining width, so the right-aligned texts sit against the
		// pen column.
		raster.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
		raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		rahmen.Child = raster;

		var balken = new Border();
		balken.Classes.Add("Balken");
		balken.Bind(Border.BackgroundProperty, new Binding("BalkenFarbe"));
		// The bar sets no column, so it lands in column 0.
		raster.Children.Add(balken);

		var links = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(6, 0, 14, 0),
		};
		Grid.SetColumn(links, 1);
		raster.Children.Add(links);

		var punkt = new Button
		{
			Name = "WertPunkt",
			Content = "●",
		};
		namen.Register("WertPunkt", punkt);
		AutomationProperties.SetName(punkt, "Zum Punkt unter „Zu klären“");
		punkt.Classes.Add("WertPunkt");
		punkt.Bind(Button.ForegroundProperty, new Binding("PunktFarbe"));
		punkt.Bind(Button.CommandProperty, new Binding("ZuPunktCommand"));
		punkt.Bind(Visual.IsVisibleProperty, new Binding("HatPunkt"));
		punkt.Bind(ToolTip.TipProperty, new Binding("PunktTooltip"));
		links.Children.Add(punkt);

		var feld = new TextBlock { FontSize = 12.5 };
		feld.Bind(TextBlock.TextProperty, new Binding("Feld"));
		feld.Classes.Add("Hinweis");
		feld.Bind(TextBlock.FontWeightProperty, new Binding("Gewicht"));
		links.Children.Add(feld);

		var rechts = new StackPanel();
		Grid.SetColumn(rechts, 2);
		raster.Children.Add(rechts);

		var einstufung = new TextBlock
		{
			FontSize = 12.5,
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Right,
		};
		einstufung.Bind(TextBlock.FontWeightProperty, new Binding("Gewicht"));
		// The classification is a bold run inside the same wrapping block as Zusatz and Wert, so
		// all three flow as one text; the later runs take their weight from the block's Gewicht
		// binding.
		var einstufungText = new Run
		{
			FontWeight = FontWeight.Bold,
			FontSize = SeitenAbstand,
		};
		einstufungText.Bind(Run.TextProperty, new Binding("Einstufung"));
		einstufungText.Bind(TextElement.ForegroundProperty, new Binding("StatusFarbe"));
		einstufung.Inlines!.Add(einstufungText);
		var zusatz = new Run();
		zusatz.Bind(Run.TextProperty, new Binding("Zusatz"));
		einstufung.Inlines.Add(zusatz);
		var wert = new Run();
		wert.Bind(Run.TextProperty, new Binding("Wert"));
		einstufung.Inlines.Add(wert);
		rechts.Children.Add(einstufung);

		var meldung = new TextBlock
		{
			FontSize = SeitenAbstand,
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Right,
		};
		meldung.Bind(TextBlock.TextProperty, new Binding("Meldung"));
		meldung.Bind(TextBlock.ForegroundProperty, new Binding("StatusFarbe"));
		meldung.Bind(Visual.IsVisibleProperty, new Binding("HatMeldung"));
		rechts.Children.Add(meldung);

		var hinweis = new TextBlock
		{
			FontSize = SeitenAbstand,
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Right,
		};
		hinweis.Bind(TextBlock.TextProperty, new Binding("Hinweis"));
		hinweis.Classes.Add("Hinweis");
		hinweis.Bind(Visual.IsVisibleProperty, new Binding("HatHinweis"));
		rechts.Children.Add(hinweis);

		var wertStimmt = new Button
		{
			Name = "WertStimmt",
			Content = PruefViewModel.WertStimmtText,
			FontSize = SeitenAbstand,
			Padding = new Thickness(0),
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		namen.Register("WertStimmt", wertStimmt);
		wertStimmt.Classes.Add("Link");
		// The path steps through the row's Pruefung property to reach a command held there, not on
		// the row itself.
		wertStimmt.Bind(Button.CommandProperty, new Binding("Pruefung.WertStimmtCommand"));
		wertStimmt.Bind(Visual.IsVisibleProperty, new Binding("KannWertStimmen"));
		ToolTip.SetTip(wertStimmt, PruefViewModel.WertStimmtTipp);
		rechts.Children.Add(wertStimmt);

		var eingabe = new ContentControl
		{
			ContentTemplate = this.FindResource("EingabeAnStelle") as IDataTemplate,
		};
		eingabe.Bind(ContentControl.ContentProperty, new Binding("Eingabe"));
		eingabe.Bind(Visual.IsVisibleProperty, new Binding("HatEingabe"));
		rechts.Children.Add(eingabe);

		var stift = new Button { Content = "✎" };
		AutomationProperties.SetName(stift, "Ändern");
		Grid.SetColumn(stift, 3);
		stift.Classes.Add("Stift");
		// The pen's visibility depends on the "Sichtbar" style class, so the button stays in the
		// grid even while hidden.
		stift.BindClass("Sichtbar", new Binding("StiftSichtbar"), null!);
		stift.Bind(Button.CommandProperty, new Binding("Pruefung.BearbeitenCommand"));
		// An empty Binding passes the row's data context itself, so the shared BearbeitenCommand
		// knows which row to edit.
		stift.Bind(Button.CommandParameterProperty, new Binding());
		ToolTip.SetTip(stift, "Ändern (auch Doppelklick oder Enter)");
		raster.Children.Add(stift);

		var editor = new ContentControl
		{
			ContentTemplate = this.FindResource("FeldEditor") as IDataTemplate,
			MaxWidth = 400,
			HorizontalAlignment = HorizontalAlignment.Right,
		};
		// The editor is bound to Pruefung, not to the row, so the FeldEditor template renders
		// against that object and appears only while IstInBearbeitung is true.
		editor.Bind(ContentControl.ContentProperty, new Binding("Pruefung"));
		editor.Bind(Visual.IsVisibleProperty, new Binding("IstInBearbeitung"));
		zeile.Children.Add(editor);

		return zeile;
	}
}
