namespace ElreTro.Desktop.Views {
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;

    public partial class PruefFenster : Avalonia.Controls.Window {
        /// <summary>
        /// Baut eine Positionszeile der Prüfliste (Anzeige, Bearbeitung, Fuge und Zusatzkarten).
        /// </summary>
        private Control BauePositionsZeile() {
            var namen = new NameScope();

            void Benenne(StyledElement element, string name) {
                element.Name = name;
                namen.Register(name, element);
            }

            var wurzel = new StackPanel();
            NameScope.SetNameScope(wurzel, namen);
            wurzel.Bind(Visual.IsVisibleProperty, new Binding("IstSichtbar"));

            var zeilenFlaeche = new Panel();
            wurzel.Children.Add(zeilenFlaeche);

            var zeile = new Border();
            zeilenFlaeche.Children.Add(zeile);
            zeile.Classes.Add("Zeile");
            zeile.BindClass("Gewaehlt", new Binding("Gewaehlt"), null);
            zeile.BindClass("Hover", new Binding("Hover"), null);
            zeile.BindClass("Markiert", new Binding("Markiert"), null);
            ToolTip.SetTip(zeile, "Klick: Position wählen (voller Langtext, Stelle im Beleg) · ✎ oder Rechtsklick: Menü · Doppelklick oder Enter: Werte bearbeiten · ⠿ ziehen: sortieren · Strg/Umschalt+Klick: markieren (mehrere auf einmal ändern)");

            var raster = new Grid();
            zeile.Child = raster;
            raster.ColumnDefinitions.Add(new ColumnDefinition(SeitenAbstand, GridUnitType.Pixel));
            raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { MinWidth = 34d, SharedSizeGroup = "PosNr" });
            raster.ColumnDefinitions.Add(new ColumnDefinition(1d, GridUnitType.Star));
            raster.ColumnDefinitions.Add(new ColumnDefinition(56d, GridUnitType.Pixel));
            raster.ColumnDefinitions.Add(new ColumnDefinition(46d, GridUnitType.Pixel));
            raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            raster.ColumnDefinitions.Add(new ColumnDefinition(96d, GridUnitType.Pixel));
            raster.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            raster.ColumnDefinitions.Add(new ColumnDefinition(70d, GridUnitType.Pixel));

            // Farbbalken links
            var balken = new Border { HorizontalAlignment = HorizontalAlignment.Left };
            raster.Children.Add(balken);
            balken.Classes.Add("Balken");
            balken.Bind(Border.BackgroundProperty, new Binding("ZeileFarbe"));

            // Griff zum Sortieren
            var griff = new TextBlock {
                Text = "⠿",
                FontSize = SeitenAbstand,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0d, 1d, 0d, 0d),
                Cursor = new Cursor(StandardCursorType.SizeAll),
            };
            raster.Children.Add(griff);
            Benenne(griff, "Griff");
            griff.Classes.Add("Griff");
            griff.BindClass("Sichtbar", new Binding("GriffSichtbar"), null);
            ToolTip.SetTip(griff, "Ziehen: Position an eine andere Stelle setzen (nur dieser Beleg)");

            // Positionsnummer
            var nummerAnzeige = new TextBlock {
                FontSize = 13d,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new Thickness(3d, 0d, 6d, 0d),
            };
            raster.Children.Add(nummerAnzeige);
            Grid.SetColumn(nummerAnzeige, 1);
            nummerAnzeige.Bind(TextBlock.TextProperty, new Binding("PositionNummer"));
            nummerAnzeige.Classes.Add("Hinweis");
            nummerAnzeige.Bind(Visual.OpacityProperty, new Binding("Deckkraft"));
            nummerAnzeige.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var nummerFlaeche = new Panel();
            raster.Children.Add(nummerFlaeche);
            Grid.SetColumn(nummerFlaeche, 1);
            nummerFlaeche.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));

            var nummerFeld = new TextBox {
                Width = 34d,
                Margin = new Thickness(0d, 0d, 4d, 0d),
            };
            nummerFlaeche.Children.Add(nummerFeld);
            Benenne(nummerFeld, "PositionNummer");
            nummerFeld.Classes.Add("Zelle");
            nummerFeld.Bind(TextBox.TextProperty, new Binding("Bearbeitung.PositionNummer"));
            nummerFeld.Bind(Visual.IsVisibleProperty, new Binding("Bearbeitung.NummerSichtbar"));
            nummerFeld.GotFocus += ZelleFokus;
            AutomationProperties.SetName(nummerFeld, "Positionsnummer");
            ToolTip.SetTip(nummerFeld, "Positionsnummer in der E-Rechnung – wie gedruckt; gilt, wenn jede Position eine eigene hat (sonst 1, 2, 3).");

            // Bezeichnung, Langtext und Hinweise
            var textSpalte = new StackPanel { Margin = new Thickness(0d, 0d, 8d, 0d) };
            raster.Children.Add(textSpalte);
            Grid.SetColumn(textSpalte, 2);

            var bezeichnungAnzeige = new TextBlock {
                FontSize = 13d,
                TextWrapping = TextWrapping.Wrap,
                Tag = "PositionBezeichnung",
            };
            textSpalte.Children.Add(bezeichnungAnzeige);
            bezeichnungAnzeige.Bind(TextBlock.TextProperty, new Binding("PositionBezeichnung"));
            bezeichnungAnzeige.Bind(Visual.OpacityProperty, new Binding("Deckkraft"));
            bezeichnungAnzeige.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var bezeichnungFeld = new TextBox { TextWrapping = TextWrapping.Wrap };
            textSpalte.Children.Add(bezeichnungFeld);
            Benenne(bezeichnungFeld, "PositionBezeichnung");
            bezeichnungFeld.Classes.Add("Zelle");
            bezeichnungFeld.Bind(TextBox.TextProperty, new Binding("Bearbeitung.PositionBezeichnung"));
            bezeichnungFeld.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));
            bezeichnungFeld.GotFocus += ZelleFokus;
            AutomationProperties.SetName(bezeichnungFeld, "Bezeichnung");
            ToolTip.SetTip(bezeichnungFeld, "Bezeichnung – auch ein Klick auf das Wort im Beleg übernimmt es");

            var langtextZeile = new TextBlock {
                FontSize = SeitenAbstand,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            textSpalte.Children.Add(langtextZeile);
            Benenne(langtextZeile, "PositionLangtextZeile");
            langtextZeile.Bind(TextBlock.TextProperty, new Binding("PositionLangtext"));
            langtextZeile.Classes.Add("Hinweis");
            langtextZeile.Bind(TextBlock.MaxLinesProperty, new Binding("LangtextMaxZeilen"));
            langtextZeile.Bind(ToolTip.TipProperty, new Binding("PositionLangtext"));
            langtextZeile.Bind(Visual.IsVisibleProperty, new Binding("LangtextSichtbar"));

            var langtextRest = new TextBlock { FontSize = SeitenAbstand };
            textSpalte.Children.Add(langtextRest);
            Benenne(langtextRest, "PositionLangtextRest");
            langtextRest.Bind(TextBlock.TextProperty, new Binding("PositionLangtextRest"));
            langtextRest.Classes.Add("Hinweis");
            langtextRest.Bind(Visual.IsVisibleProperty, new Binding("LangtextRestSichtbar"));

            var langtextExtras = new TextBlock {
                FontSize = SeitenAbstand,
                TextWrapping = TextWrapping.Wrap,
            };
            textSpalte.Children.Add(langtextExtras);
            langtextExtras.Bind(TextBlock.TextProperty, new Binding("PositionLangtextExtras"));
            langtextExtras.Classes.Add("Hinweis");
            langtextExtras.Bind(Visual.IsVisibleProperty, new Binding("ExtrasSichtbar"));
            ToolTip.SetTip(langtextExtras, "Aus dem Langtext gelesen – eigene Felder der E-Rechnung: EAN, Zolltarifnummer, Herkunftsland.");

            var punktZeile = new DockPanel();
            textSpalte.Children.Add(punktZeile);
            punktZeile.Bind(Visual.IsVisibleProperty, new Binding("PunktZeileSichtbar"));

            var punkt = new Button { Content = "●" };
            punktZeile.Children.Add(punkt);
            DockPanel.SetDock(punkt, Dock.Left);
            Benenne(punkt, "PositionPunkt");
            AutomationProperties.SetName(punkt, "Zum Punkt unter „Zu klären“");
            punkt.Classes.Add("WertPunkt");
            punkt.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new Binding("PunktFarbe"));
            punkt.Bind(Button.CommandProperty, new Binding("ZumPunktBefehl"));
            punkt.Bind(Visual.IsVisibleProperty, new Binding("HatPunkt"));
            punkt.Bind(ToolTip.TipProperty, new Binding("PunktHinweis"));

            var warnung = new TextBlock {
                FontSize = SeitenAbstand,
                TextWrapping = TextWrapping.Wrap,
            };
            punktZeile.Children.Add(warnung);
            Benenne(warnung, "PositionWarnung");
            warnung.Bind(TextBlock.TextProperty, new Binding("PositionWarnungen"));
            warnung.Bind(TextBlock.ForegroundProperty, warnung.GetResourceObservable("Warnfarbe"));
            warnung.Bind(Visual.IsVisibleProperty, new Binding("WarnungSichtbar"));
            ToolTip.SetTip(warnung, "Nur ein Hinweis: Ansehen (Position wählen) genügt, dann ist der Punkt erledigt.");

            var rueckmeldung = new TextBlock { FontSize = SeitenAbstand };
            textSpalte.Children.Add(rueckmeldung);
            rueckmeldung.Classes.Add("Fehler");
            rueckmeldung.Bind(TextBlock.TextProperty, new Binding("PositionRueckmeldung"));
            rueckmeldung.Bind(Visual.IsVisibleProperty, new Binding("RueckmeldungSichtbar"));
            ToolTip.SetTip(rueckmeldung, "Nur für diesen Beleg gespeichert – ↶ nimmt es zurück.");

            // Menge
            var mengeAnzeige = new TextBlock {
                FontSize = 13d,
                HorizontalAlignment = HorizontalAlignment.Right,
                Tag = "PositionMenge",
            };
            raster.Children.Add(mengeAnzeige);
            Grid.SetColumn(mengeAnzeige, 3);
            mengeAnzeige.Bind(TextBlock.TextProperty, new Binding("PositionMenge"));
            mengeAnzeige.Bind(Visual.OpacityProperty, new Binding("Deckkraft"));
            mengeAnzeige.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var mengeFeld = new TextBox { TextAlignment = TextAlignment.Right };
            raster.Children.Add(mengeFeld);
            Grid.SetColumn(mengeFeld, 3);
            Benenne(mengeFeld, "PositionMenge");
            mengeFeld.Classes.Add("Zelle");
            mengeFeld.Bind(TextBox.TextProperty, new Binding("Bearbeitung.PositionMenge"));
            mengeFeld.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));
            mengeFeld.GotFocus += ZelleFokus;
            AutomationProperties.SetName(mengeFeld, "Menge");
            ToolTip.SetTip(mengeFeld, "Menge");

            // Einheit
            var einheitAnzeige = new TextBlock {
                FontSize = SeitenAbstand,
                Margin = new Thickness(6d, 0d, 0d, 0d),
                Tag = "PositionEinheit",
            };
            raster.Children.Add(einheitAnzeige);
            Grid.SetColumn(einheitAnzeige, 4);
            einheitAnzeige.Bind(TextBlock.TextProperty, new Binding("PositionEinheit"));
            einheitAnzeige.Classes.Add("Hinweis");
            einheitAnzeige.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var einheitFeld = new TextBox { Margin = new Thickness(2d, 0d, 0d, 0d) };
            raster.Children.Add(einheitFeld);
            Grid.SetColumn(einheitFeld, 4);
            Benenne(einheitFeld, "PositionEinheit");
            einheitFeld.Classes.Add("Zelle");
            einheitFeld.Bind(TextBox.TextProperty, new Binding("Bearbeitung.PositionEinheit"));
            einheitFeld.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));
            einheitFeld.GotFocus += ZelleFokus;
            AutomationProperties.SetName(einheitFeld, "Einheit");
            ToolTip.SetTip(einheitFeld, "Einheit");

            // Einzelpreis, Preiseinheit, Rabatt
            var preisSpalte = new StackPanel { Width = 80d };
            raster.Children.Add(preisSpalte);
            Grid.SetColumn(preisSpalte, 5);
            preisSpalte.Bind(Visual.IsVisibleProperty, new Binding("Bearbeitung.PreisSichtbar"));

            var preisAnzeige = new TextBlock {
                FontSize = 13d,
                TextAlignment = TextAlignment.Right,
                Tag = "PositionEinzelpreis",
            };
            preisSpalte.Children.Add(preisAnzeige);
            preisAnzeige.Bind(TextBlock.TextProperty, new Binding("PositionEinzelpreis"));
            preisAnzeige.Bind(Visual.OpacityProperty, new Binding("Deckkraft"));
            preisAnzeige.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var preisFeld = new TextBox { TextAlignment = TextAlignment.Right };
            preisSpalte.Children.Add(preisFeld);
            Benenne(preisFeld, "PositionEinzelpreis");
            preisFeld.Classes.Add("Zelle");
            preisFeld.Bind(TextBox.TextProperty, new Binding("Bearbeitung.PositionEinzelpreis"));
            preisFeld.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));
            preisFeld.GotFocus += ZelleFokus;
            AutomationProperties.SetName(preisFeld, "Einzelpreis");
            ToolTip.SetTip(preisFeld, "Einzelpreis (netto)");

            var preiseinheit = new TextBlock {
                FontSize = SeitenAbstand,
                TextAlignment = TextAlignment.Right,
            };
            preisSpalte.Children.Add(preiseinheit);
            Benenne(preiseinheit, "PositionPreiseinheit");
            preiseinheit.Bind(TextBlock.TextProperty, new Binding("PositionPreiseinheit"));
            preiseinheit.Classes.Add("Hinweis");
            preiseinheit.Bind(Visual.IsVisibleProperty, new Binding("IstPreiseinheitSichtbar"));
            ToolTip.SetTip(preiseinheit, "Preiseinheit: Der Preis gilt wie gedruckt für so viele Einheiten");

            var rabatt = new TextBlock {
                FontSize = SeitenAbstand,
                TextAlignment = TextAlignment.Right,
            };
            preisSpalte.Children.Add(rabatt);
            Benenne(rabatt, "PositionRabatt");
            rabatt.Bind(TextBlock.TextProperty, new Binding("PositionRabatt"));
            rabatt.Classes.Add("Hinweis");
            rabatt.Bind(Visual.IsVisibleProperty, new Binding("IstRabattSichtbar"));
            ToolTip.SetTip(rabatt, "Rabatt der Position: Einzelpreis wie gedruckt, Betrag nach Rabatt");

            // Betrag
            var betragAnzeige = new TextBlock {
                FontSize = 13d,
                HorizontalAlignment = HorizontalAlignment.Right,
                Tag = "PositionBetrag",
            };
            raster.Children.Add(betragAnzeige);
            Grid.SetColumn(betragAnzeige, 6);
            betragAnzeige.Bind(TextBlock.TextProperty, new Binding("PositionBetrag"));
            betragAnzeige.Bind(Visual.OpacityProperty, new Binding("Deckkraft"));
            betragAnzeige.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var betragFeld = new TextBox {
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(2d, 0d, 0d, 0d),
            };
            raster.Children.Add(betragFeld);
            Grid.SetColumn(betragFeld, 6);
            Benenne(betragFeld, "PositionBetrag");
            betragFeld.Classes.Add("Zelle");
            betragFeld.Bind(TextBox.TextProperty, new Binding("Bearbeitung.PositionBetrag"));
            betragFeld.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));
            betragFeld.GotFocus += ZelleFokus;
            AutomationProperties.SetName(betragFeld, "Betrag");
            ToolTip.SetTip(betragFeld, "Betrag (netto) – läuft bei Menge × Einzelpreis mit; ein von Hand getippter Betrag bleibt maßgeblich (leer = wieder aus Menge × Preis).");

            // USt-Satz
            var steuerFlaeche = new Panel { Width = 46d };
            raster.Children.Add(steuerFlaeche);
            Grid.SetColumn(steuerFlaeche, 7);
            steuerFlaeche.Bind(Visual.IsVisibleProperty, new Binding("Bearbeitung.PreisSichtbar"));

            var steuerAnzeige = new TextBlock {
                FontSize = SeitenAbstand,
                TextAlignment = TextAlignment.Right,
                Tag = "PositionSteuersatz",
            };
            steuerFlaeche.Children.Add(steuerAnzeige);
            steuerAnzeige.Bind(TextBlock.TextProperty, new Binding("PositionSteuersatz"));
            steuerAnzeige.Classes.Add("Hinweis");
            steuerAnzeige.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var steuerFeld = new TextBox {
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(2d, 0d, 0d, 0d),
            };
            steuerFlaeche.Children.Add(steuerFeld);
            Benenne(steuerFeld, "PositionSteuersatz");
            steuerFeld.Classes.Add("Zelle");
            steuerFeld.Bind(TextBox.TextProperty, new Binding("Bearbeitung.PositionSteuersatz"));
            steuerFeld.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));
            steuerFeld.GotFocus += ZelleFokus;
            AutomationProperties.SetName(steuerFeld, "USt-Satz");
            ToolTip.SetTip(steuerFeld, "USt-Satz in %");

            // Tasten während der Bearbeitung
            var bearbeitenTasten = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            raster.Children.Add(bearbeitenTasten);
            Grid.SetColumn(bearbeitenTasten, 8);
            bearbeitenTasten.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));

            var mehr = new Button {
                Margin = new Thickness(0d, 0d, 3d, 0d),
                Padding = new Thickness(2d, 0d, 2d, 0d),
                FontSize = SeitenAbstand,
                VerticalAlignment = VerticalAlignment.Center,
            };
            bearbeitenTasten.Children.Add(mehr);
            Benenne(mehr, "PositionMehr");
            mehr.Classes.Add("Link");
            mehr.Bind(ContentControl.ContentProperty, new Binding("Bearbeitung.MehrText"));
            mehr.Bind(Button.CommandProperty, new Binding("Bearbeitung.MehrBefehl"));
            AutomationProperties.SetName(mehr, "Mehr");
            ToolTip.SetTip(mehr, "Mehr bzw. weniger: Artikelnummer, Rabatt und Langtext");

            var speichern = new Button {
                Content = "✓",
                HotKey = KeyGesture.Parse("Enter"),
            };
            bearbeitenTasten.Children.Add(speichern);
            AutomationProperties.SetName(speichern, "Übernehmen");
            Benenne(speichern, "PositionSpeichern");
            speichern.Classes.Add("Kompakt");
            speichern.Classes.Add("accent");
            speichern.Bind(Button.CommandProperty, new Binding("Bearbeitung.SpeichernBefehl"));
            speichern.Bind(ToolTip.TipProperty, new Binding("Bearbeitung.SpeichernHinweis"));

            var schliessen = new Button {
                Content = "✕",
                Margin = new Thickness(2d, 0d, 0d, 0d),
            };
            bearbeitenTasten.Children.Add(schliessen);
            AutomationProperties.SetName(schliessen, "Schließen");
            Benenne(schliessen, "PositionSchliessen");
            schliessen.Classes.Add("Kompakt");
            schliessen.Bind(Button.CommandProperty, new Binding("Bearbeitung.SchliessenBefehl"));
            schliessen.Bind(ToolTip.TipProperty, new Binding("Bearbeitung.SchliessenHinweis"));

            // Tasten in der Anzeige
            var anzeigeTasten = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };
            raster.Children.Add(anzeigeTasten);
            Grid.SetColumn(anzeigeTasten, 8);
            anzeigeTasten.Bind(Visual.IsVisibleProperty, new Binding("!InBearbeitung"));

            var zuruecknehmen = new Button {
                Content = "↶",
                Padding = new Thickness(6d, 0d, 6d, 0d),
                Margin = new Thickness(4d, 0d, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Top,
            };
            anzeigeTasten.Children.Add(zuruecknehmen);
            AutomationProperties.SetName(zuruecknehmen, "Zurücknehmen");
            zuruecknehmen.Bind(Visual.IsVisibleProperty, new Binding("IstGeaendert"));
            ToolTip.SetTip(zuruecknehmen, "Zurücknehmen – wieder wie gelesen");
            zuruecknehmen.Bind(Button.CommandProperty, new Binding("DataContext.PositionZuruecknehmenBefehl") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            });
            zuruecknehmen.Bind(Button.CommandParameterProperty, new Binding());

            var stift = new Button { Content = "✎" };
            anzeigeTasten.Children.Add(stift);
            AutomationProperties.SetName(stift, "Menü zur Position");
            Benenne(stift, "PositionsStift");
            stift.Classes.Add("Stift");
            stift.BindClass("Sichtbar", new Binding("StiftSichtbar"), null);
            stift.Click += PositionsStift;
            ToolTip.SetTip(stift, "Menü: bearbeiten, zur Position darüber/darunter, teilen, zusammenführen, Zu-/Abschlag, nach oben/unten, markieren, weglassen (auch Rechtsklick)");

            // Fuge zum Einfügen zwischen zwei Positionen
            var fuge = new Border {
                VerticalAlignment = VerticalAlignment.Top,
                Height = 8d,
                Margin = new Thickness(0d, -5d, 0d, 0d),
            };
            zeilenFlaeche.Children.Add(fuge);
            Benenne(fuge, "Fuge");
            fuge.Classes.Add("Fuge");
            fuge.Bind(Visual.IsVisibleProperty, new Binding("!OhneFuge"));

            var fugenFlaeche = new Panel();
            fuge.Child = fugenFlaeche;

            var fugenLinie = new Border {
                Height = 1.5,
                Background = new ImmutableSolidColorBrush(0xFF3B82F6),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(SeitenAbstand, 0d, 0d, 0d),
            };
            fugenFlaeche.Children.Add(fugenLinie);

            var einfuegen = new Button {
                Content = "＋",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(14d, 0d, 0d, 0d),
            };
            fugenFlaeche.Children.Add(einfuegen);
            AutomationProperties.SetName(einfuegen, "Position einfügen");
            Benenne(einfuegen, "HierEinfuegen");
            einfuegen.Classes.Add("Fuge");
            einfuegen.Bind(Button.CommandProperty, new Binding("Bearbeitung.HierEinfuegenBefehl"));
            einfuegen.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(einfuegen, "Hier eine Position einfügen (nur dieser Beleg)");

            // Markierung der Ablagestelle beim Ziehen
            var ablage = new Border {
                Height = 2d,
                Background = new ImmutableSolidColorBrush(0xFF3B82F6),
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false,
            };
            zeilenFlaeche.Children.Add(ablage);
            ablage.Bind(Visual.IsVisibleProperty, new Binding("ZeigtAblage"));

            // Zusatzkarten unter der Zeile
            var rest = new ContentControl {
                ContentTemplate = this.FindResource("PositionsRest") as IDataTemplate,
            };
            wurzel.Children.Add(rest);
            rest.Bind(ContentControl.ContentProperty, new Binding("Bearbeitung"));
            rest.Bind(Visual.IsVisibleProperty, new Binding("InBearbeitung"));

            var teilen = new ContentControl {
                ContentTemplate = this.FindResource("TeilenKarte") as IDataTemplate,
            };
            wurzel.Children.Add(teilen);
            teilen.Bind(ContentControl.ContentProperty, new Binding("Bearbeitung"));
            teilen.Bind(Visual.IsVisibleProperty, new Binding("TeilenOffen"));

            return wurzel;
        }
    }
}
