/*
 * Builds the code-only editor of a check card and lets the user copy two of its texts to the
 * clipboard by pressing on them. EditorAufbauen creates every control in code, binds each one by
 * path name to whatever DataContext it inherits, and registers the named controls in its own
 * NameScope on the returned Border, so they can be found by name there. The Steuerart, Zahlung and
 * Zu-/Abschlag rows bind against the Korrektur object, and the remaining rows bind against the
 * outer context. The pointer handlers read the current Text of the HerkunftText and KundenWert
 * controls and pass it to AlsKlickKopieren.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Das „hinter den Kulissen“-Fenster. Die Bedienelemente des Editors
/// bleiben unter ihren bekannten Namen erreichbar.
/// </summary>
public partial class PruefFenster : Window
{
    /// <summary>
    /// Fires on a pointer press on the origin text and copies whatever text it shows at that
    /// moment, so the copied value always matches the current binding.
    /// </summary>
    private async void NachStandortKopieren(object? sender, PointerPressedEventArgs e)
    {
        await AlsKlickKopieren(HerkunftText.Text);
    }

    /// <summary>
    /// Copies the current text of the customer value box, including any unsaved edits the user has
    /// typed.
    /// </summary>
    private async void NachKundenwert(object? sender, PointerPressedEventArgs e)
    {
        await AlsKlickKopieren(KundenWert.Text);
    }

    /// <summary>
    /// Writes the text to the clipboard of the top level that hosts this window. If the text is
    /// null or empty, or if no top level or clipboard is available, it returns without doing
    /// anything and raises no error.
    /// </summary>
    private async System.Threading.Tasks.Task AlsKlickKopieren(string? text)
    {
        // Both conditions must hold. An empty string is not copied, so an existing clipboard
        // content is not overwritten with nothing.
        if (!string.IsNullOrEmpty(text) &&
            TopLevel.GetTopLevel(this)?.Clipboard is { } zwischenablage)
            await zwischenablage.SetTextAsync(text);
    }

    /// <summary>
    /// Baut den Editor einer Prüfkarte: Herkunft des Werts, Korrektur des Werts,
    /// Steuerart, Zahlung, Zu-/Abschlagssatz und die Verweise darunter.
    /// </summary>
    private static Control EditorAufbauen()
    {
        // A private name scope for this editor instance. It is attached to the returned Border
        // only at the end, so lookups by name work from the editor downward.
        var namen = new NameScope();

        // Registers the element under its Name and returns it unchanged, so creation and
        // registration fit in one expression. The Name must already be set in the object
        // initializer, because it is read here at registration. Each name may occur only once per
        // scope.
        T Benannt<T>(T element) where T : StyledElement
        {
            namen.Register(element.Name!, element);
            return element;
        }

        // Herkunft des Werts
        var herkunftKarte = Benannt(new StackPanel { Name = "HerkunftKarte", Spacing = 3 });
        // The whole origin card, including the customer row and the settings hint, is hidden
        // whenever HerkunftSichtbar is false.
        herkunftKarte[!Visual.IsVisibleProperty] = new Binding("HerkunftSichtbar");

        // The first column holds the colour bar at its natural width, and the text takes the
        // remaining width so it can wrap.
        var herkunftZeile = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var balken = new Border { Margin = new Thickness(0, 0, 6, 0) };
        balken.Classes.Add("Balken");
        // The bar's colour follows HerkunftFarbe, so the origin is shown by colour as well as by
        // text.
        balken[!Border.BackgroundProperty] = new Binding("HerkunftFarbe");
        herkunftZeile.Children.Add(balken);

        var herkunftText = Benannt(new TextBlock { Name = "HerkunftText" });
        Grid.SetColumn(herkunftText, 1);
        herkunftText[!TextBlock.TextProperty] = new Binding("Herkunft");
        herkunftText.FontSize = SeitenAbstand;
        herkunftText.TextWrapping = TextWrapping.Wrap;
        herkunftText.Classes.Add("Hinweis");
        // The tooltip is bound and not fixed, so it changes along with the origin.
        herkunftText[!ToolTip.TipProperty] = new Binding("HerkunftTipp");
        herkunftZeile.Children.Add(herkunftText);
        herkunftKarte.Children.Add(herkunftZeile);

        // The text box stretches, and the save and cancel buttons keep their natural width at the
        // right.
        var kundenZeile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        kundenZeile[!Visual.IsVisibleProperty] = new Binding("KundenwertSichtbar");
        var kundenWert = Benannt(new TextBox { Name = "KundenWert" });
        kundenWert[!TextBox.TextProperty] = new Binding("Kundenwert");
        kundenZeile.Children.Add(kundenWert);

        var beimKundenSpeichern = Benannt(new Button { Name = "BeimKundenSpeichern" });
        Grid.SetColumn(beimKundenSpeichern, 1);
        beimKundenSpeichern.Classes.Add("Kompakt");
        beimKundenSpeichern.Classes.Add("accent");
        beimKundenSpeichern.Content = "Beim Kunden speichern";
        beimKundenSpeichern.Margin = new Thickness(4, 0, 0, 0);
        // The button has no visibility binding of its own and is shown together with its row
        // through KundenwertSichtbar.
        beimKundenSpeichern[!Button.CommandProperty] = new Binding("BeimKundenSpeichernBefehl");
        ToolTip.SetTip(beimKundenSpeichern, "Speichert den Wert unter „Kunden“ – gilt für alle Rechnungen an diesen Kunden.");
        kundenZeile.Children.Add(beimKundenSpeichern);

        // This button gets no Name and is not registered, so it cannot be found through the
        // editor's name scope. AutomationProperties still give it an accessible name because its
        // content is only a symbol.
        var kundeAbbrechen = new Button();
        AutomationProperties.SetName(kundeAbbrechen, "Abbrechen");
        Grid.SetColumn(kundeAbbrechen, 2);
        kundeAbbrechen.Classes.Add("Kompakt");
        kundeAbbrechen.Content = "✕";
        kundeAbbrechen.Margin = new Thickness(2, 0, 0, 0);
        kundeAbbrechen[!Button.CommandProperty] = new Binding("AbbrechenBefehl");
        ToolTip.SetTip(kundeAbbrechen, "Abbrechen (Esc)");
        // The "!" in the path negates the value. The button appears only while the
        // value-correction card is hidden, so the customer row and the correction row never both
        // show a cancel button bound to the same AbbrechenBefehl.
        kundeAbbrechen[!Visual.IsVisibleProperty] = new Binding("!FeldBearbeiten");
        kundenZeile.Children.Add(kundeAbbrechen);
        herkunftKarte.Children.Add(kundenZeile);

        var einstellungenHinweis = new TextBlock();
        einstellungenHinweis.Classes.Add("Hinweis");
        einstellungenHinweis.FontSize = SeitenAbstand;
        einstellungenHinweis.TextWrapping = TextWrapping.Wrap;
        einstellungenHinweis[!Visual.IsVisibleProperty] = new Binding("NurInEinstellungen");
        // The text is fixed. Only its visibility depends on NurInEinstellungen.
        einstellungenHinweis.Text = "Ändern im Hauptfenster unter Einstellungen – gilt dann für alle Belege.";
        herkunftKarte.Children.Add(einstellungenHinweis);

        // Wert korrigieren
        var feldKarte = new StackPanel { Spacing = 3 };
        // The correction card is shown only while FeldBearbeiten is true, which is the opposite of
        // the customer row's cancel button.
        feldKarte[!Visual.IsVisibleProperty] = new Binding("FeldBearbeiten");

        var feldZeile = new Grid();
        // The star column keeps at least 160 units of width, so the input box does not collapse
        // beside the two fixed-width buttons.
        feldZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });
        feldZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        feldZeile.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var feldWert = Benannt(new TextBox { Name = "FeldWert" });
        // The box edits Eingabe. EingabeHinweis serves both as its tooltip and as the hint text
        // below.
        feldWert[!TextBox.TextProperty] = new Binding("Eingabe");
        feldWert[!ToolTip.TipProperty] = new Binding("EingabeHinweis");
        feldZeile.Children.Add(feldWert);

        var feldUebernehmen = Benannt(new Button { Name = "FeldUebernehmen" });
        AutomationProperties.SetName(feldUebernehmen, "Übernehmen");
        Grid.SetColumn(feldUebernehmen, 1);
        feldUebernehmen.Classes.Add("Kompakt");
        feldUebernehmen.Classes.Add("accent");
        feldUebernehmen.Content = "✓";
        feldUebernehmen.Margin = new Thickness(4, 0, 0, 0);
        feldUebernehmen[!Button.CommandProperty] = new Binding("UebernehmenBefehl");
        // The Enter gesture is registered as a hot key, so the accept command can run from the
        // keyboard without this button having focus.
        feldUebernehmen.HotKey = KeyGesture.Parse("Enter");
        ToolTip.SetTip(feldUebernehmen, "Übernehmen – gilt nur für diesen Beleg (Enter)");
        feldZeile.Children.Add(feldUebernehmen);

        var feldSchliessen = Benannt(new Button { Name = "FeldSchliessen" });
        AutomationProperties.SetName(feldSchliessen, "Abbrechen");
        Grid.SetColumn(feldSchliessen, 2);
        feldSchliessen.Classes.Add("Kompakt");
        feldSchliessen.Content = "✕";
        feldSchliessen.Margin = new Thickness(2, 0, 0, 0);
        feldSchliessen[!Button.CommandProperty] = new Binding("AbbrechenBefehl");
        ToolTip.SetTip(feldSchliessen, "Abbrechen (Esc)");
        feldZeile.Children.Add(feldSchliessen);
        feldKarte.Children.Add(feldZeile);

        var editorHinweis = Benannt(new TextBlock { Name = "EditorHinweis" });
        editorHinweis.Classes.Add("Hinweis");
        editorHinweis.FontSize = SeitenAbstand;
        editorHinweis.TextWrapping = TextWrapping.Wrap;
        // The same hint as the tooltip of the input box is shown as visible text, and only while
        // HatEingabeHinweis is true.
        editorHinweis[!TextBlock.TextProperty] = new Binding("EingabeHinweis");
        editorHinweis[!Visual.IsVisibleProperty] = new Binding("HatEingabeHinweis");
        feldKarte.Children.Add(editorHinweis);

        // Steuerart
        var steuerartZeile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The row's DataContext is switched to Korrektur. All bindings on the row and on its
        // children, including SteuerartSichtbar on the next line, are then resolved against that
        // object.
        steuerartZeile[!StyledElement.DataContextProperty] = new Binding("Korrektur");
        steuerartZeile[!Visual.IsVisibleProperty] = new Binding("SteuerartSichtbar");

        var steuerartWahl = Benannt(new ComboBox { Name = "SteuerartWahl" });
        steuerartWahl[!ItemsControl.ItemsSourceProperty] = new Binding("Steuerarten");
        // The selection is bound by index into Steuerarten, so the view model's list order and its
        // index must match.
        steuerartWahl[!ComboBox.SelectedIndexProperty] = new Binding("SteuerartIndex");
        steuerartWahl.FontSize = SeitenAbstand;
        steuerartWahl.HorizontalAlignment = HorizontalAlignment.Stretch;
        steuerartWahl.PlaceholderText = "Steuerart wählen …";
        // The placeholder text appears while no index is selected.
        ToolTip.SetTip(steuerartWahl, "Steuerart der Positionen mit 0 % – hat der Beleg nur 0 %, gilt sie für den ganzen Beleg (nur dieser Beleg).");
        steuerartZeile.Children.Add(steuerartWahl);

        var steuerartUebernehmen = Benannt(new Button { Name = "SteuerartUebernehmen" });
        Grid.SetColumn(steuerartUebernehmen, 1);
        steuerartUebernehmen.Classes.Add("Kompakt");
        steuerartUebernehmen.Classes.Add("accent");
        steuerartUebernehmen.Content = "Übernehmen";
        steuerartUebernehmen.Margin = new Thickness(4, 0, 0, 0);
        steuerartUebernehmen[!Button.CommandProperty] = new Binding("SteuerartUebernehmenBefehl");
        ToolTip.SetTip(steuerartUebernehmen, "Gilt nur für diesen Beleg – zurück unter „Änderungen“.");
        steuerartZeile.Children.Add(steuerartUebernehmen);

        // Zahlung
        var zahlungZeile = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The row is rebound to Korrektur like the Steuerart row, so Zahlungsarten, ZahlungIndex
        // and ZahlungSichtbar are resolved there.
        zahlungZeile[!StyledElement.DataContextProperty] = new Binding("Korrektur");
        zahlungZeile[!Visual.IsVisibleProperty] = new Binding("ZahlungSichtbar");

        var zahlungWahl = Benannt(new ComboBox { Name = "ZahlungWahl" });
        zahlungWahl[!ItemsControl.ItemsSourceProperty] = new Binding("Zahlungsarten");
        zahlungWahl[!ComboBox.SelectedIndexProperty] = new Binding("ZahlungIndex");
        zahlungWahl.FontSize = SeitenAbstand;
        zahlungWahl.HorizontalAlignment = HorizontalAlignment.Stretch;
        zahlungWahl.PlaceholderText = "Zahlung wählen …";
        ToolTip.SetTip(zahlungWahl, "Bereits bezahlt: Die E-Rechnung fordert nichts mehr (fällig 0,00). Noch offen: Sie fordert den Betrag, der laut Beleg offen ist.");
        zahlungZeile.Children.Add(zahlungWahl);

        var zahlungUebernehmen = Benannt(new Button { Name = "ZahlungUebernehmen" });
        Grid.SetColumn(zahlungUebernehmen, 1);
        zahlungUebernehmen.Classes.Add("Kompakt");
        zahlungUebernehmen.Classes.Add("accent");
        zahlungUebernehmen.Content = "Übernehmen";
        zahlungUebernehmen.Margin = new Thickness(4, 0, 0, 0);
        zahlungUebernehmen[!Button.CommandProperty] = new Binding("ZahlungUebernehmenBefehl");
        ToolTip.SetTip(zahlungUebernehmen, "Gilt nur für diesen Beleg – zurück unter „Änderungen“.");
        zahlungZeile.Children.Add(zahlungUebernehmen);

        // Steuersatz eines Zu-/Abschlags
        var zuAbschlagZeile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // The row is rebound to Korrektur, so ZuAbschlagSatz refers to a property of that object.
        // In this context the name of the text box matches the property name.
        zuAbschlagZeile[!StyledElement.DataContextProperty] = new Binding("Korrektur");
        zuAbschlagZeile[!Visual.IsVisibleProperty] = new Binding("ZuAbschlagSichtbar");

        var zuAbschlagSatz = Benannt(new TextBox { Name = "ZuAbschlagSatz" });
        zuAbschlagSatz[!TextBox.TextProperty] = new Binding("ZuAbschlagSatz");
        zuAbschlagSatz.PlaceholderText = "USt %";
        // The box has a fixed width of 64 and right-aligned text, sized for a short percentage
        // figure.
        zuAbschlagSatz.Width = 64;
        zuAbschlagSatz.FontSize = SeitenAbstand;
        zuAbschlagSatz.TextAlignment = TextAlignment.Right;
        ToolTip.SetTip(zuAbschlagSatz, "Eigener Steuersatz dieses Zu-/Abschlags in % (leer = zurücknehmen) – nur wenn der gedruckte Gesamtbetrag damit aufgeht.");
        zuAbschlagZeile.Children.Add(zuAbschlagSatz);

        var zuAbschlagSatzUebernehmen = Benannt(new Button { Name = "ZuAbschlagSatzUebernehmen" });
        zuAbschlagSatzUebernehmen.Classes.Add("Kompakt");
        zuAbschlagSatzUebernehmen.Content = "Satz übernehmen";
        zuAbschlagSatzUebernehmen[!Button.CommandProperty] = new Binding("ZuAbschlagSatzUebernehmenBefehl");
        ToolTip.SetTip(zuAbschlagSatzUebernehmen, "Gilt nur für diesen Beleg – zurück unter „Änderungen“.");
        zuAbschlagZeile.Children.Add(zuAbschlagSatzUebernehmen);

        // Verweise
        var verweise = new WrapPanel();

        var gibtEsNicht = Benannt(new Button { Name = "GibtEsNicht" });
        gibtEsNicht.Classes.Add("Link");
        // The caption and tooltip come from constants on PruefViewModel and are shared with other
        // views.
        gibtEsNicht.Content = PruefViewModel.WertWeglassenText;
        gibtEsNicht[!Button.CommandProperty] = new Binding("WeglassenBefehl");
        gibtEsNicht[!Visual.IsVisibleProperty] = new Binding("KannWeglassen");
        ToolTip.SetTip(gibtEsNicht, PruefViewModel.WertWeglassenTipp);
        verweise.Children.Add(gibtEsNicht);

        var imBelegZeigen = Benannt(new Button { Name = "ImBelegZeigen" });
        imBelegZeigen.Classes.Add("Link");
        imBelegZeigen.Content = PruefViewModel.WertImBelegZeigenText;
        imBelegZeigen[!Button.CommandProperty] = new Binding("ImBelegZeigenBefehl");
        imBelegZeigen[!Visual.IsVisibleProperty] = new Binding("KannImBelegZeigen");
        ToolTip.SetTip(imBelegZeigen, PruefViewModel.WertImBelegZeigenTipp);
        verweise.Children.Add(imBelegZeigen);

        var zuruecknehmen = Benannt(new Button { Name = "Zuruecknehmen" });
        zuruecknehmen.Classes.Add("Link");
        zuruecknehmen.Content = PruefViewModel.WertWieGelesenText;
        zuruecknehmen[!Button.CommandProperty] = new Binding("ZuruecknehmenBefehl");
        // The undo link appears only while IstKorrigiert is true.
        zuruecknehmen[!Visual.IsVisibleProperty] = new Binding("IstKorrigiert");
        ToolTip.SetTip(zuruecknehmen, "Korrektur zurücknehmen – wieder wie gelesen.");
        verweise.Children.Add(zuruecknehmen);

        var keinAbschlag = Benannt(new Button { Name = "KeinAbschlag" });
        keinAbschlag.Classes.Add("Link");
        // This button uses the same caption as GibtEsNicht but runs a different command. The two
        // are told apart only by their visibility bindings, KannWeglassen and
        // Korrektur.KannKeinAbschlag.
        keinAbschlag.Content = PruefViewModel.WertWeglassenText;
        // The dotted path is needed here because, unlike the rows above, this button's DataContext
        // has not been switched to Korrektur.
        keinAbschlag[!Button.CommandProperty] = new Binding("Korrektur.KeinAbschlagBefehl");
        keinAbschlag[!Visual.IsVisibleProperty] = new Binding("Korrektur.KannKeinAbschlag");
        ToolTip.SetTip(keinAbschlag, "Diese Zeile ist keine Vorauszahlung (z. B. eine Rundung) – sie zählt für diesen Beleg nicht. Zurück unter „Änderungen“.");
        verweise.Children.Add(keinAbschlag);

        var steuerMerkenGrund = Benannt(new TextBox { Name = "SteuerMerkenGrund" });
        // The text box binds through SteuerHinweis. It shares its visibility path with the
        // SteuerMerken button, so the field and the link always appear and disappear together.
        steuerMerkenGrund[!TextBox.TextProperty] = new Binding("SteuerHinweis.Grund");
        steuerMerkenGrund.PlaceholderText = "Grund der Steuerbefreiung (optional)";
        steuerMerkenGrund.FontSize = SeitenAbstand;
        steuerMerkenGrund.MinWidth = 240;
        steuerMerkenGrund[!Visual.IsVisibleProperty] = new Binding("SteuerHinweis.Sichtbar");
        ToolTip.SetTip(steuerMerkenGrund, "Nur für Steuerarten ohne Umsatzsteuer: eigener Grund der Steuerbefreiung in der E-Rechnung (leer = Standardtext der Steuerart).");
        verweise.Children.Add(steuerMerkenGrund);

        var steuerMerken = Benannt(new Button { Name = "SteuerMerken" });
        steuerMerken.Classes.Add("Link");
        steuerMerken.Content = "Steuer laut Hinweis …";
        steuerMerken[!Button.CommandProperty] = new Binding("SteuerHinweis.MerkenBefehl");
        steuerMerken[!Visual.IsVisibleProperty] = new Binding("SteuerHinweis.Sichtbar");
        ToolTip.SetTip(steuerMerken, "Im Beleg auf den gedruckten Steuerhinweis klicken (z. B. „MwSt 19 %“, „Steuerfrei“) und wählen, was bei diesem Hinweis gilt – nur wenn der gedruckte Gesamtbetrag damit aufgeht. Gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.");
        verweise.Children.Add(steuerMerken);

        // The order in which children are added sets the top-to-bottom order of the sections in
        // the card.
        var inhalt = new StackPanel { Spacing = 3 };
        inhalt.Children.Add(herkunftKarte);
        inhalt.Children.Add(feldKarte);
        inhalt.Children.Add(steuerartZeile);
        inhalt.Children.Add(zahlungZeile);
        inhalt.Children.Add(zuAbschlagZeile);
        inhalt.Children.Add(verweise);

        var editor = new Border { Child = inhalt };
        editor.Classes.Add("Editor");
        // The scope is attached last, after every named control has been registered. Any lookup by
        // name on the returned editor searches this scope.
        NameScope.SetNameScope(editor, namen);
        return editor;
    }
}
