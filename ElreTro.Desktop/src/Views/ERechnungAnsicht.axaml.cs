/*
 * Builds the whole e-invoice review window in code rather than markup and wires each control to a
 * view model through bindings by property name. OberflaecheAufbauen creates one NameScope, adds
 * the window styles, and then calls the builder methods in order: header bar, result band, then
 * the content area, which itself builds the white invoice paper. Each builder registers its named
 * controls in that shared scope through Benennen, and the scope is attached to the window and
 * closed only after every builder has run. Visibility, tab selection and column placement all come
 * from view model flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class ERechnungAnsicht : Window
{
    void OberflaecheAufbauen()
    {
        // One scope is handed to every builder so that all named controls end up in a single
        // lookup for the window. It has to stay open until the last builder has registered its
        // elements.
        var namen = new NameScope();

        Title = "E-Rechnung prüfen";
        Width = 1400;
        Height = 950;
        MinWidth = 720;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The styles go into the window's own Styles collection, so they reach every control built
        // below without any per-control setup.
        StileAnlegen();

        // The DockPanel docks children in the order they are listed. The header goes first at the
        // top and the result band goes directly beneath it. The content area is undocked and comes
        // last, so it fills the remaining space.
        var kopf = KopfleisteAufbauen(namen);
        DockPanel.SetDock(kopf, Dock.Top);

        var ergebnis = ErgebnisAufbauen(namen);
        DockPanel.SetDock(ergebnis, Dock.Top);

        var inhalt = InhaltAufbauen(namen);

        Content = new DockPanel
        {
            Children = { kopf, ergebnis, inhalt }
        };

        // Complete closes the scope. From then on the scope accepts no further registration, so
        // every Benennen call must happen before this line.
        NameScope.SetNameScope(this, namen);
        namen.Complete();
    }

    /// <summary>
    /// Gives the element its Name and registers it under the same string. The element is returned
    /// so the call can wrap a constructor inline. The scope rejects a second, different element
    /// under a name it already holds.
    /// </summary>
    static T Benennen<T>(NameScope namen, string name, T element) where T : StyledElement
    {
        element.Name = name;
        namen.Register(name, element);
        return element;
    }

    void StileAnlegen()
    {
        // The colours are ARGB literals with a full alpha byte.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("Erfolg"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF2E9E44)),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        // Any text inside a Border with the "Papier" class gets a fixed dark foreground. The paper
        // background is set to white in PapierAufbauen, so this keeps text readable whatever the
        // window theme is.
        Styles.Add(new Style(x => x.OfType<Border>().Class("Papier").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF1F2328))
            }
        });

        // This is added after the general paper rule and sets the same Foreground property. The
        // later style wins, so "Blass" text on the paper comes out lighter and at 12 px. If the
        // order is swapped, the general rule takes over again.
        Styles.Add(new Style(x => x.OfType<Border>().Class("Papier").Descendant().OfType<TextBlock>().Class("Blass"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF59636E)),
                new Setter(TextBlock.FontSizeProperty, 12d)
            }
        });

        // Only the weight is changed here, so "Kopf" cells keep the paper foreground from the rule
        // above.
        Styles.Add(new Style(x => x.OfType<Border>().Class("Papier").Descendant().OfType<TextBlock>().Class("Kopf"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });

        // Gives the three view tabs in the header the same horizontal padding.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("Reiter"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 6, 16, 6))
            }
        });
    }

    Border KopfleisteAufbauen(NameScope namen)
    {
        // Shows the same "Titel" property that the paper heading in PapierAufbauen binds to.
        var ueberschrift = Benennen(namen, "Ueberschrift", new TextBlock
        {
            Margin = new Thickness(0)
        });
        ueberschrift.Classes.Add("Titel");
        ueberschrift.Bind(TextBlock.TextProperty, new Binding("Titel"));

        // Two runs inside one TextBlock let the file name and the subtitle share a line and one
        // trimming rule.
        var quelleLauf = new Run();
        quelleLauf.Bind(Run.TextProperty, new Binding("Dateiname"));
        var formatLauf = new Run();
        formatLauf.Bind(Run.TextProperty, new Binding("Untertitel"));

        var quelleZeile = Benennen(namen, "QuelleZeile", new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        quelleZeile.Classes.Add("Hinweis");
        // With Dateiname "A" and Untertitel "B", the line reads "A · B". If space runs out, the
        // end of the line is cut off with an ellipsis.
        quelleZeile.Inlines = new InlineCollection { quelleLauf, new Run(" · "), formatLauf };

        var titelStapel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { ueberschrift, quelleZeile }
        };

        // The side-by-side tab appears only when IstPdf is true.
        var reiterNebeneinander = Benennen(namen, "ReiterNebeneinander", new ToggleButton
        {
            Content = "Nebeneinander"
        });
        reiterNebeneinander.Classes.Add("Reiter");
        reiterNebeneinander.Bind(Visual.IsVisibleProperty, new Binding("IstPdf"));
        // IsChecked flows only from the view model into the control. Which tab shows as selected
        // is therefore decided by the view model's flags, not by the click itself. The click only
        // runs the command.
        reiterNebeneinander.Bind(ToggleButton.IsCheckedProperty, new Binding("NebeneinanderGewaehlt") { Mode = BindingMode.OneWay });
        reiterNebeneinander.Bind(Button.CommandProperty, new Binding("NebeneinanderBefehl"));
        ToolTip.SetTip(reiterNebeneinander, "Links die PDF, rechts was in den Daten steht");

        var reiterAnsicht = Benennen(namen, "ReiterAnsicht", new ToggleButton());
        reiterAnsicht.Classes.Add("Reiter");
        // This tab's caption comes from the view model, unlike the other two, which have fixed
        // text.
        reiterAnsicht.Bind(ContentControl.ContentProperty, new Binding("DatenReiterText"));
        reiterAnsicht.Bind(ToggleButton.IsCheckedProperty, new Binding("DatenGewaehlt") { Mode = BindingMode.OneWay });
        reiterAnsicht.Bind(Button.CommandProperty, new Binding("AnsichtBefehl"));
        ToolTip.SetTip(reiterAnsicht, "Die Rechnung so, wie sie in den Daten steht (verbindlich)");

        var reiterXml = Benennen(namen, "ReiterXml", new ToggleButton
        {
            Content = "XML"
        });
        reiterXml.Classes.Add("Reiter");
        reiterXml.Bind(ToggleButton.IsCheckedProperty, new Binding("XmlSichtbar") { Mode = BindingMode.OneWay });
        reiterXml.Bind(Button.CommandProperty, new Binding("XmlBefehl"));
        ToolTip.SetTip(reiterXml, "Die Datei, wie sie der Absender geschickt hat");

        // Spacing 0 places the tabs edge to edge as one group.
        var reiterStapel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            Margin = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { reiterNebeneinander, reiterAnsicht, reiterXml }
        };
        Grid.SetColumn(reiterStapel, 1);

        var pdfSpeichern = Benennen(namen, "PdfSpeichern", new Button
        {
            Content = "Als PDF speichern …",
            VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetColumn(pdfSpeichern, 2);
        pdfSpeichern.Bind(Button.CommandProperty, new Binding("PdfBefehl"));
        ToolTip.SetTip(pdfSpeichern, "Speichert eine lesbare PDF der Daten (für Kolleginnen und Kollegen ohne XRechnung-Programm).");

        // Columns "*,Auto,Auto": the title stack has no column set, so it sits in column 0 and
        // takes whatever width the tabs and the save button leave. That is where its ellipsis
        // trimming applies.
        var kopf = new Border
        {
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(20, 12, 20, 12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Children = { titelStapel, reiterStapel, pdfSpeichern }
            }
        };
        kopf.Classes.Add("Karte");
        return kopf;
    }

    StackPanel ErgebnisAufbauen(NameScope namen)
    {
        // The result symbol is drawn white so it shows on the coloured seal behind it.
        var ergebnisZeichen = Benennen(namen, "ErgebnisZeichen", new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        ergebnisZeichen.Bind(TextBlock.TextProperty, new Binding("ErgebnisZeichen"));

        // A corner radius of 24 on a 48 × 48 box is half the side length, so the seal is drawn as
        // a circle.
        var ergebnisSiegel = Benennen(namen, "ErgebnisSiegel", new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 16, 0),
            Child = ergebnisZeichen
        });
        // The seal's fill, the band's background and the band's border all come from separate view
        // model brushes.
        ergebnisSiegel.Bind(Border.BackgroundProperty, new Binding("ErgebnisFarbe"));

        var ergebnisTitel = Benennen(namen, "ErgebnisTitel", new TextBlock
        {
            FontSize = 17,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        ergebnisTitel.Bind(TextBlock.TextProperty, new Binding("ErgebnisTitel"));

        var ergebnisText = Benennen(namen, "ErgebnisText", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        });
        ergebnisText.Bind(TextBlock.TextProperty, new Binding("ErgebnisText"));

        // The template ignores its arguments and builds a fresh control tree for each finding.
        // That tree's bindings then resolve against the finding row, which is its DataContext.
        var befundListe = Benennen(namen, "BefundListe", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ERechnungBefundZeile>((_, _) => ErstellePruefungsMeldung())
        });
        befundListe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Befunde"));

        // With MaxHeight 170, a long list of findings scrolls instead of pushing the content area
        // down.
        var befundRolle = new ScrollViewer
        {
            MaxHeight = 170,
            Margin = new Thickness(0, 4, 0, 0),
            Content = befundListe
        };
        // The findings list and the "Technische Details" button both depend on HatBefunde, so they
        // appear and disappear together.
        befundRolle.Bind(Visual.IsVisibleProperty, new Binding("HatBefunde"));

        var abgleichListe = Benennen(namen, "AbgleichListe", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ERechnungAbgleichZeile>((_, _) => ErstelleZusammenfassungsZeile())
        });
        abgleichListe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Abgleich"));

        // The comparison block is a heading plus a list, and HatAbgleich shows or hides both
        // together.
        var abgleichBlock = Benennen(namen, "AbgleichBlock", new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 0),
            Spacing = 2,
            Children =
            {
                new TextBlock
                {
                    Text = "Abgleich PDF ↔ Daten",
                    FontWeight = FontWeight.SemiBold
                },
                abgleichListe
            }
        });
        abgleichBlock.Bind(Visual.IsVisibleProperty, new Binding("HatAbgleich"));

        // The middle column holds title, text, findings and comparison. Its grid column is "*", so
        // it takes the width between the seal and the buttons.
        var mitte = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { ergebnisTitel, ergebnisText, befundRolle, abgleichBlock }
        };
        Grid.SetColumn(mitte, 1);

        // "accent" is the only class added to this button.
        var rueckfrage = Benennen(namen, "Rueckfrage", new Button
        {
            Content = "Rückfrage an Absender …",
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        rueckfrage.Classes.Add("accent");
        rueckfrage.Bind(Button.CommandProperty, new Binding("RueckfrageBefehl"));
        // The query button has its own visibility flag, KannRueckfrage, separate from the findings
        // flag.
        rueckfrage.Bind(Visual.IsVisibleProperty, new Binding("KannRueckfrage"));
        ToolTip.SetTip(rueckfrage, "Öffnet Ihr Mailprogramm mit einer vorbereiteten Nachricht an den Absender; die Fehler stehen darin. Gesendet wird erst dort.");

        var technischeDetails = Benennen(namen, "TechnischeDetails", new Button
        {
            Content = "Technische Details",
            HorizontalAlignment = HorizontalAlignment.Stretch
        });
        technischeDetails.Bind(Button.CommandProperty, new Binding("DetailsBefehl"));
        technischeDetails.Bind(Visual.IsVisibleProperty, new Binding("HatBefunde"));
        ToolTip.SetTip(technischeDetails, "Zeigt Regel und Stelle in der Datei je Befund (für die IT oder den Absender).");

        var knoepfe = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Children = { rueckfrage, technischeDetails }
        };
        Grid.SetColumn(knoepfe, 2);

        // Columns "Auto,*,Auto" put the seal on the left, the middle stack in the centre and the
        // buttons on the right.
        var ergebnisBand = Benennen(namen, "ErgebnisBand", new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children = { ergebnisSiegel, mitte, knoepfe }
            }
        });
        ergebnisBand.Bind(Border.BackgroundProperty, new Binding("ErgebnisGrund"));
        ergebnisBand.Bind(Border.BorderBrushProperty, new Binding("ErgebnisRand"));

        // Shows the status text from Meldung.
        var speicherMeldung = Benennen(namen, "SpeicherMeldung", new TextBlock());
        speicherMeldung.Bind(TextBlock.TextProperty, new Binding("Meldung"));
        speicherMeldung.Classes.Add("Hinweis");
        // The "Fehler" class is switched on and off by the MeldungIstFehler flag, so a failed save
        // is styled differently from a successful one.
        speicherMeldung.BindClass("Fehler", new Binding("MeldungIstFehler"), null!);
        // The converter hides the line when Meldung is null or an empty string, so no blank gap is
        // left under the band.
        speicherMeldung.Bind(Visual.IsVisibleProperty, new Binding("Meldung")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });

        return new StackPanel
        {
            Margin = new Thickness(20, 12, 20, 0),
            Spacing = 6,
            Children = { ergebnisBand, speicherMeldung }
        };
    }

    Grid InhaltAufbauen(NameScope namen)
    {
        // The XML viewer and the invoice grid share one Grid cell below. Each has its own
        // visibility flag, XmlSichtbar and AnsichtSichtbar, so the view model chooses which one is
        // visible.
        var xmlAnsicht = Benennen(namen, "XmlAnsicht", new XmlBetrachter
        {
            Margin = new Thickness(20, 10, 20, 20)
        });
        xmlAnsicht.Bind(XmlBetrachter.XmlProperty, new Binding("Xml"));
        xmlAnsicht.Bind(Visual.IsVisibleProperty, new Binding("XmlSichtbar"));

        // A fixed label above the page images.
        var pdfHinweis = new TextBlock
        {
            Text = "PDF (wie gedruckt)"
        };
        pdfHinweis.Classes.Add("Hinweis");

        var seitenHinweis = Benennen(namen, "SeitenHinweis", new TextBlock());
        seitenHinweis.Classes.Add("Hinweis");
        seitenHinweis.Bind(TextBlock.TextProperty, new Binding("SeitenHinweis"));
        seitenHinweis.Bind(Visual.IsVisibleProperty, new Binding("HatSeitenHinweis"));

        // Each item is a Bitmap. As with the other lists, the template gets its content through
        // the item as DataContext.
        var seitenListe = Benennen(namen, "SeitenListe", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<Bitmap>((_, _) => ErstelleSeitenBild())
        });
        seitenListe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Seiten"));

        // Horizontal scrolling is off, so the column's content is limited to the viewport width
        // instead of growing sideways. The column sits in grid column 0 by default.
        var pdfSpalte = Benennen(namen, "PdfSpalte", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(20, 10, 10, 20),
            Content = new StackPanel
            {
                Spacing = 12,
                Children = { pdfHinweis, seitenHinweis, seitenListe }
            }
        });
        pdfSpalte.Bind(Visual.IsVisibleProperty, new Binding("PdfSpalteSichtbar"));

        var datenHinweis = new TextBlock
        {
            Text = "Daten der E-Rechnung (verbindlich)",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        datenHinweis.Classes.Add("Hinweis");
        // This label is tied to the same flag as the PDF column. It only appears when the two
        // views are shown side by side.
        datenHinweis.Bind(Visual.IsVisibleProperty, new Binding("PdfSpalteSichtbar"));

        var ansichtBlatt = Benennen(namen, "AnsichtBlatt", new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(10, 10, 20, 20),
            Content = new StackPanel
            {
                Spacing = 12,
                Children = { datenHinweis, PapierAufbauen(namen) }
            }
        });
        // Both column and span come from the view model. For example, DatenSpalte 1 with
        // DatenSpalten 1 puts the data next to the PDF column. DatenSpalte 0 with DatenSpalten 2
        // stretches it across both "*" columns.
        ansichtBlatt.Bind(Grid.ColumnProperty, new Binding("DatenSpalte"));
        ansichtBlatt.Bind(Grid.ColumnSpanProperty, new Binding("DatenSpalten"));

        // Two equal star columns, so side by side each view gets half the width.
        var ansichtGitter = Benennen(namen, "AnsichtGitter", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children = { pdfSpalte, ansichtBlatt }
        });
        ansichtGitter.Bind(Visual.IsVisibleProperty, new Binding("AnsichtSichtbar"));

        // Neither child sets a row or column, so both occupy the single cell of this grid.
        return new Grid
        {
            Children = { xmlAnsicht, ansichtGitter }
        };
    }

    Border PapierAufbauen(NameScope namen)
    {
        // A light sender line at the top of the paper.
        var absenderZeile = Benennen(namen, "AbsenderZeile", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        });
        absenderZeile.Classes.Add("Blass");
        absenderZeile.Bind(TextBlock.TextProperty, new Binding("Absender"));

        var empfaengerText = Benennen(namen, "EmpfaengerText", new TextBlock
        {
            FontSize = 14
        });
        empfaengerText.Bind(TextBlock.TextProperty, new Binding("Empfaenger"));

        var lieferLauf = new Run();
        lieferLauf.Bind(Run.TextProperty, new Binding("Lieferanschrift"));

        // The delivery address line is a fixed label run plus a bound run, and it is hidden when
        // HatLieferanschrift is false.
        var lieferText = Benennen(namen, "LieferText", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        });
        lieferText.Classes.Add("Blass");
        lieferText.Bind(Visual.IsVisibleProperty, new Binding("HatLieferanschrift"));
        lieferText.Inlines = new InlineCollection { new Run("Lieferanschrift: "), lieferLauf };

        var angabenListe = Benennen(namen, "AngabenListe", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ERechnungWertZeile>((_, _) => ZeilenVorlagen.ErstelleDetailZeile())
        });
        // The details list goes in the right half. The address stack stays in column 0.
        Grid.SetColumn(angabenListe, 1);
        angabenListe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Angaben"));

        // Two equal columns: addresses on the left and the list of details on the right.
        var anschriften = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 6,
                    Children = { empfaengerText, lieferText }
                },
                angabenListe
            }
        };

        var belegTitel = Benennen(namen, "BelegTitel", new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.SemiBold
        });
        belegTitel.Bind(TextBlock.TextProperty, new Binding("Titel"));

        // The column widths must match the position row template so that headings line up with the
        // values. The first column is fixed at 36 px, the second takes the rest, and the
        // amount columns are fixed width (90, 100, 70, 100).
        var kopfZeile = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,90,100,70,100")
        };
        // A worked example of the widths: the paper is at most 820 wide, minus 2 for the border
        // and 80 for the padding, leaving 738. The fixed columns take 36+90+100+70+100 = 396, so
        // Bezeichnung gets 342 at full width.
        kopfZeile.Children.Add(KopfZelle("Pos", 0, false));
        kopfZeile.Children.Add(KopfZelle("Bezeichnung", 1, false));
        kopfZeile.Children.Add(KopfZelle("Menge", 2, true));
        kopfZeile.Children.Add(KopfZelle("Einzelpreis", 3, true));
        kopfZeile.Children.Add(KopfZelle("Steuer", 4, true));
        kopfZeile.Children.Add(KopfZelle("Betrag", 5, true));

        var positionsListe = Benennen(namen, "PositionsListe", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ERechnungPositionZeile>((_, _) => PositionVorlage())
        });
        positionsListe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Positionen"));

        var positionen = new StackPanel
        {
            Children =
            {
                new Border
                {
                    // Only the top and bottom borders are drawn, which sets the header row off as
                    // a band above the positions.
                    BorderBrush = new ImmutableSolidColorBrush(0xFF1F2328),
                    BorderThickness = new Thickness(0, 1, 0, 1),
                    Padding = new Thickness(0, 4, 0, 4),
                    Child = kopfZeile
                },
                positionsListe
            }
        };

        // Totals use the amount-row template, while the details and payment lists use the
        // detail-row template.
        var summenListe = Benennen(namen, "SummenListe", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ERechnungWertZeile>((_, _) => ZeilenVorlagen.ErstelleBetragsZeile())
        });
        summenListe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Summen"));

        // The items are plain strings from Befreiungen. The list is hidden when HatBefreiungen is
        // false.
        var summenHinweise = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => ZeilenVorlagen.ErstelleHinweisZeile())
        };
        summenHinweise.Bind(ItemsControl.ItemsSourceProperty, new Binding("Befreiungen"));
        summenHinweise.Bind(Visual.IsVisibleProperty, new Binding("HatBefreiungen"));

        // The totals block sits on the right with a minimum width of 380, so short totals still
        // form a consistent column.
        var summen = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 380,
            Spacing = 2,
            Children = { summenListe, summenHinweise }
        };

        var zahlungKopf = new TextBlock
        {
            Text = "Zahlung",
            FontSize = 14
        };
        zahlungKopf.Classes.Add("Kopf");

        // Payment details reuse the same detail-row template as the details list at the top.
        var zahlungListe = Benennen(namen, "ZahlungListe", new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ERechnungWertZeile>((_, _) => ZeilenVorlagen.ErstelleDetailZeile())
        });
        zahlungListe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Zahlung"));

        var zahlungsBedingung = Benennen(namen, "ZahlungsBedingung", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        });
        zahlungsBedingung.Bind(TextBlock.TextProperty, new Binding("Zahlungsbedingung"));
        zahlungsBedingung.Bind(Visual.IsVisibleProperty, new Binding("HatZahlungsbedingung"));

        // HatZahlung hides the whole payment block, heading included, even if its inner parts have
        // their own flags.
        var zahlungBlock = Benennen(namen, "ZahlungBlock", new StackPanel
        {
            Spacing = 4,
            Children = { zahlungKopf, zahlungListe, zahlungsBedingung }
        });
        zahlungBlock.Bind(Visual.IsVisibleProperty, new Binding("HatZahlung"));

        var hinweisText = Benennen(namen, "HinweisText", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        });
        hinweisText.Bind(TextBlock.TextProperty, new Binding("Hinweise"));
        hinweisText.Bind(Visual.IsVisibleProperty, new Binding("HatHinweise"));

        var verkaeuferAngaben = Benennen(namen, "VerkaeuferAngaben", new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        });
        verkaeuferAngaben.Classes.Add("Blass");
        verkaeuferAngaben.Bind(TextBlock.TextProperty, new Binding("Verkaeuferangaben"));
        verkaeuferAngaben.Bind(Visual.IsVisibleProperty, new Binding("HatVerkaeuferangaben"));

        // A centred white sheet with a maximum width of 820. The shadow string gives x 0, y 2,
        // blur 10 and spread 0.
        var papier = Benennen(namen, "Papier", new Border
        {
            Background = Brushes.White,
            BorderBrush = new ImmutableSolidColorBrush(0xFFC9CED4),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(40, 36, 40, 36),
            MaxWidth = 820,
            HorizontalAlignment = HorizontalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 2 10 0 #33000000"),
            Child = new StackPanel
            {
                Spacing = 18,
                Children =
                {
                    absenderZeile,
                    anschriften,
                    belegTitel,
                    positionen,
                    summen,
                    zahlungBlock,
                    hinweisText,
                    verkaeuferAngaben
                }
            }
        });
        // This class is what the descendant selectors in StileAnlegen match. Without it, the text
        // on the white sheet would keep the theme foreground.
        papier.Classes.Add("Papier");
        return papier;
    }

    /// <summary>
    /// Builds one header cell for the column index given. The call sites right-align the four
    /// amount columns and leave "Pos" and "Bezeichnung" left-aligned.
    /// </summary>
    static TextBlock KopfZelle(string text, int spalte, bool rechtsbuendig)
    {
        var zelle = new TextBlock
        {
            Text = text
        };
        if (rechtsbuendig)
        {
            zelle.TextAlignment = TextAlignment.Right;
        }
        // Inside the paper, the "Kopf" class makes the heading semibold through the style in
        // StileAnlegen.
        zelle.Classes.Add("Kopf");
        Grid.SetColumn(zelle, spalte);
        return zelle;
    }
}
