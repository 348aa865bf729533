/*
 * Code-behind for a window that shows document pages in a grid beside editable rows, and that
 * routes pointer, key and view-model events to handlers. Pointer positions are mapped to a 1-based
 * page and to a point on it, and then to PDF coordinates with the origin at the bottom left. Rows
 * and objects get menus built from lists of menu points, with at most one menu open at a time. The
 * constructor taking a view model first runs the parameterless constructor, which loads the markup
 * and wires the page frame, and then connects the view model's events. Key presses map to
 * view-model commands, and each handler returns whether it used the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    /// <summary>
    /// The view model's Geschlossen handler calls this just before Close().
    /// </summary>
    public void ErlaubeSchliessen() => _schliessenErlaubt = true;

    /// <summary>
    /// Reads false when no menu has been built yet.
    /// </summary>
    internal bool TabellenMenueOffen => _tabellenMenue?.IsOpen ?? false;

    private void SchliesseTabellenMenue()
    {
        // The reference is cleared after hiding, so TabellenMenueOffen turns false and the next
        // menu starts fresh.
        _tabellenMenue?.Hide();
        _tabellenMenue = null;
    }

    /// <summary>
    /// The null-forgiving operator assumes the markup always defines these names.
    /// </summary>
    private ScrollViewer Scroller => this.FindControl<ScrollViewer>("Seitenscroller")!;
    private Grid Stapel => this.FindControl<Grid>("Seitenstapel")!;

    /// <summary>
    /// Vertical distance from one row of pages to the next, including the gap.
    /// </summary>
    private static double Schritt(PruefViewModel vm) => vm.SeitenHoehe + SeitenAbstand;

    /// <summary>
    /// Top-left corner of a 1-based page in the stack. For example, with 3 columns, width 600, gap
    /// 20 and page 5, index 4 gives column 1 and row 1, so the corner is at x 620, y Schritt.
    /// </summary>
    private static Point Ursprung(PruefViewModel vm, int seite)
    {
        int index = seite - 1;
        int spalten = Math.Max(1, vm.SeitenJeZeile);
        return new Point(index % spalten * (vm.SeitenBreite + SeitenAbstand), index / spalten * Schritt(vm));
    }

    // Seite und Punkt auf dieser Seite (von oben links) unter dem Zeiger; mit festeSeite auf deren Flaeche begrenzt.
    private (int, double, double)? ImStapel(PointerEventArgs e, PruefViewModel vm, int? festeSeite = null)
    {
        // With a zero size the grid arithmetic below has no meaning, so nothing is hit.
        if (vm.SeitenHoehe <= 0 || vm.SeitenBreite <= 0) return null;
        Point punkt = e.GetPosition(Stapel);
        int spalten = Math.Max(1, vm.SeitenJeZeile);
        // The gap to the right of a page counts as part of that page's column.
        int spalte = (int)Math.Floor(punkt.X / (vm.SeitenBreite + SeitenAbstand));
        // Points left of the first column or right of the last one hit nothing, unless the page is
        // fixed.
        if (festeSeite is null && (spalte < 0 || spalte >= spalten)) return null;
        // For example, with 3 columns, a point in the second row (row 1) and column 2 gives page
        // 1*3+2+1 = 6.
        int seite = festeSeite ?? (int)Math.Floor(punkt.Y / Schritt(vm)) * spalten + spalte + 1;
        // This also rejects points below the last page and empty slots in the last row.
        if (seite < 1 || seite > vm.SeitenListe.Count) return null;
        Point ursprung = Ursprung(vm, seite);
        double x = punkt.X - ursprung.X;
        double y = punkt.Y - ursprung.Y;
        // With a fixed page, the point is clamped to the page edges, so a drag that leaves the
        // page keeps the nearest edge.
        if (festeSeite is not null)
            return (seite, Math.Clamp(x, 0, vm.SeitenBreite), Math.Clamp(y, 0, vm.SeitenHoehe));
        // Points in the gaps between pages hit nothing.
        if (x < 0 || x > vm.SeitenBreite || y < 0 || y > vm.SeitenHoehe) return null;
        return (seite, x, y);
    }

    // Punkt in PDF-Koordinaten (Ursprung unten links); auf Wunsch wird die getroffene Seite zur aktuellen.
    private (double, double)? PdfPunkt(PointerEventArgs e, PruefViewModel vm, bool uebernehmen, int? festeSeite = null)
    {
        if (ImStapel(e, vm, festeSeite) is not { } treffer) return null;
        (int seite, double x, double y) = treffer;
        // The view model is told about the page only when it differs from the current one.
        if (uebernehmen && seite != vm.Seite) vm.SeiteAusAnsicht(seite);
        // The y axis is flipped because the hit point is measured from the top. For example,
        // height 842 and y 42 give 800.
        return (x, vm.SeitenHoehe - y);
    }

    public PruefFenster()
    {
        // The markup is loaded first so that every FindControl call below can find its named
        // control.
        AvaloniaXamlLoader.Load(this);

        Border rahmen = this.FindControl<Border>("Seitenrahmen")!;
        // As a tunnelling handler, Rad sees the wheel before the page scroller or any child
        // handles it.
        rahmen.AddHandler(InputElement.PointerWheelChangedEvent,
            new EventHandler<PointerWheelEventArgs>(Rad), RoutingStrategies.Tunnel, false);
        // Because handledEventsToo is set, every press in the frame clears _haltSeite and pulls
        // focus off a bottom-bar button, even when a child handles the press.
        rahmen.AddHandler(InputElement.PointerPressedEvent,
            new EventHandler<PointerPressedEventArgs>((_, _) => { _haltSeite = false; NimmFokusVomKnopf(rahmen); }),
            RoutingStrategies.Tunnel, handledEventsToo: true);
        rahmen.PointerPressed += ZiehenBeginnt;
        rahmen.PointerMoved += Ziehe;
        rahmen.PointerReleased += Losgelassen;

        // A double tap anywhere in the frame reapplies the current view.
        rahmen.DoubleTapped += (_, _) => WendeAnsichtAn();

        // Die Aktionsleiste unten passt in jeder Breite: schmale Fenster scrollen waagerecht
        // (statt in eine dreizeilige Spalte umzufallen), breite Fenster bekommen sie voellig.
        // Unter InhaltMindestens kommt ein waagerechter Bildlauf fuers ganze Fenster mit.
        Grid raster = this.FindControl<Grid>("Hauptraster")!;
        // The grid follows the scroller's width but never drops below InhaltMindestens.
        this.FindControl<ScrollViewer>("Fensterscroller")!.SizeChanged += (_, e) =>
            raster.Width = Math.Max(InhaltMindestens, e.NewSize.Width);

        // Rechter Bereich je Breite: unter NebenKnopfDaneben steht „Verwerfen…“ unter „Speichern“.
        Grid leiste = this.FindControl<Grid>("Aktionsleiste")!;
        this.FindControl<Grid>("RechterBereich")!.SizeChanged += (_, e) =>
        {
            // Column 2 gets 30% of the right area, clamped to 260..360. For example, width 1000
            // gives 300, and width 700 gives 210, which is raised to 260.
            double breit = Math.Round(Math.Clamp(e.NewSize.Width * 0.3, 260, 360));
            // The width is only re-set when it changes by at least one unit.
            if (Math.Abs(leiste.ColumnDefinitions[2].Width.Value - breit) >= 1)
                leiste.ColumnDefinitions[2].Width = new GridLength(breit);
            StelleNebenKnopf(breit < NebenKnopfDaneben);
        };
        // Wer die Trennlinie zieht, hat selbst entschieden.
        this.FindControl<GridSplitter>("Trennlinie")!.DragCompleted += (_, _) => _spalteVonHand = true;

        raster.SizeChanged += (_, _) =>
        {
            // Refitting the column is skipped in manual mode and when no view model is attached.
            if (!_manuell && DataContext is PruefViewModel pv) PasseBelegspalteAn(pv);
        };

        ScrollViewer scroller = Scroller;
        // In manual mode, resizing keeps the current view instead of reapplying it.
        scroller.SizeChanged += (_, _) => { if (!_manuell) WendeAnsichtAn(); };
        scroller.ScrollChanged += Gescrollt;

        rahmen.PointerExited += (_, _) =>
        {
            // When the pointer leaves the pages, hover state and the pointer marker are cleared.
            if (DataContext is PruefViewModel pv) { pv.Hover = null; pv.ZeigerAusDemBild(); }
        };
    }

    /// <summary>
    /// Öffnet das Fenster für eine Prüfung: verbindet die Ereignisse der Prüfung, der Zeilenlisten,
    /// der Leiste und des Fensters mit ihren Behandlungen.
    /// </summary>
    public PruefFenster(PruefViewModel vm) : this()
    {
        // The DataContext is set before any subscription, so the handlers below find the view
        // model.
        DataContext = vm;

        // Loading waits until the window has opened.
        Opened += (_, _) => LadeBeimOeffnen(vm);
        Closing += (_, e) => BeimSchliessen(vm, e);
        KeyDown += (_, e) => TasteGedrueckt(vm, e);
        ContextRequested += (_, e) => ObjektMenueAnfordern(vm, e);

        // Tunnel, so a held Ctrl+Enter is stopped before any button or text box acts on it again.
        StrgEnterSperre sperre = new();
        AddHandler(KeyDownEvent, (_, e) => StrgEnterGedrueckt(sperre, e), RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => StrgEnterLosgelassen(sperre, e), RoutingStrategies.Tunnel);
        // Losing activation resets the lock, because the matching key-up may then go to another
        // window.
        Deactivated += (_, _) => StrgEnterZuruecksetzen(sperre);

        // Closing is allowed first, then the window closes itself.
        vm.Geschlossen += () => { ErlaubeSchliessen(); Close(); };
        vm.NachbauGewuenscht += ZeigeNachbau;
        vm.SeiteAngefordert += ScrolleSpaeterZuSeite;
        vm.StelleAngefordert += ScrolleSpaeterZuStelle;
        vm.AnsichtVoreinstellungGewaehlt += SpalteZuruecksetzen;
        vm.ZelleGewuenscht += FokussiereFeld;
        vm.LangtextGewuenscht += FokussiereLangtext;
        vm.SeitenListe.CollectionChanged += (_, e) => BeimSeitenwechsel(e);
        // One subscription passes every property change to all five handlers, always in this
        // order.
        vm.PropertyChanged += (_, e) =>
        {
            BeimBearbeitenWechsel(vm, e);
            BeimEditorWechsel(vm, e);
            BeimAuswahlWechsel(vm, e);
            BeimKopfleistenWechsel(vm, e);
            BeimAnsichtWechsel(vm, e);
        };

        // Every row list gets the same tap, hover and menu handlers.
        foreach (string name in Zeilenlisten)
        {
            ItemsControl liste = this.FindControl<ItemsControl>(name)!;
            // Only the two position lists get the position menu; the others get the field menu.
            bool positionen = name is "Positionen" or "ZuschlagZeilen";
            liste.Tapped += (_, e) => ZeileGetippt(vm, e);
            liste.DoubleTapped += (_, e) => ZeileDoppeltGetippt(vm, e);
            liste.PointerMoved += (_, e) => ZeileUeberfahren(vm, e);
            liste.PointerExited += (_, _) => ZeileVerlassen(vm);
            liste.ContextRequested += (_, e) =>
            {
                if (positionen) PositionsMenueAnfordern(vm, liste, e);
                else FeldMenueAnfordern(vm, liste, e);
            };
        }

        // The grip captures the pointer, so moves and the release reach the list while dragging.
        ItemsControl zeilen = this.FindControl<ItemsControl>("Positionen")!;
        zeilen.PointerPressed += (_, e) => GriffGedrueckt(vm, e);
        zeilen.PointerMoved += (_, e) => ZeileGezogen(vm, zeilen, e);
        zeilen.PointerReleased += (_, e) => ZeileLosgelassen(vm, zeilen, e);

        this.FindControl<ListBox>("Miniaturen")!.Tapped += (_, e) => MiniaturGetippt(vm, e);

        ItemsControl aufgaben = this.FindControl<ItemsControl>("Aufgaben")!;
        aufgaben.PointerMoved += (_, e) => AntwortUeberfahren(vm, e);
        aufgaben.PointerExited += (_, _) => AntwortVerlassen(vm);

        // Tunnel: the scroller of the data would otherwise take the arrow keys for scrolling.
        this.FindControl<Control>("DatenBereich")!
            .AddHandler(KeyDownEvent, (_, e) => PfeilGedrueckt(vm, e), RoutingStrategies.Tunnel);

        Control leiste = this.FindControl<Control>("LeisteUnten")!;
        // Tunnelling handlers give the bottom bar its keys before its buttons act on them.
        leiste.AddHandler(KeyDownEvent, (_, e) => LeistenTasteGedrueckt(vm, e), RoutingStrategies.Tunnel);
        leiste.AddHandler(KeyUpEvent, (_, e) => LeistenTasteLosgelassen(e), RoutingStrategies.Tunnel);

        Grid rechts = this.FindControl<Grid>("RechterBereich")!;
        Control oben = this.FindControl<Control>("ObererBereich")!;
        // Because handledEventsToo is set, a click is recorded even when a child control handles
        // it.
        rechts.AddHandler(PointerPressedEvent, (_, e) => MerkeKlickOben(vm, oben, e.Source),
            RoutingStrategies.Tunnel, handledEventsToo: true);
        ScrollViewer band = this.FindControl<ScrollViewer>("ZuKlaerenBand")!;
        rechts.SizeChanged += (_, e) => PasseBandAn(band, e);
    }

    // Pfeiltasten bleiben Eingabefeldern, Auswahllisten, Reglern und Menues, in denen sie gedrueckt werden.
    private static bool GehoertDenPfeilen(object quelle)
    {
        // Walks up the logical parents from the control that raised the key.
        for (Avalonia.StyledElement? e = quelle as Avalonia.StyledElement; e != null; e = e.Parent)
        {
            // RangeBase covers sliders and other range controls.
            if (e is TextBox or ComboBox or ListBox or ListBoxItem
                  or Avalonia.Controls.Primitives.RangeBase or MenuItem)
                return true;
        }
        return false;
    }

    // „Verwerfen…“ steht neben „Speichern“ in der Leiste; bei schmaler Spalte rueckt es darunter.
    private void StelleNebenKnopf(bool darunter)
    {
        Button knopf = this.FindControl<Button>("VerwerfenNebenKnopf")!;
        // Underneath means row 1 across both columns; beside means row 0, column 1.
        Grid.SetRow(knopf, darunter ? 1 : 0);
        Grid.SetColumn(knopf, darunter ? 0 : 1);
        Grid.SetColumnSpan(knopf, darunter ? 2 : 1);
        knopf.Margin = darunter ? new Thickness(0, 6, 0, 0) : new Thickness(6, 0, 0, 0);
        knopf.HorizontalAlignment = darunter ? Avalonia.Layout.HorizontalAlignment.Stretch : Avalonia.Layout.HorizontalAlignment.Left;
        knopf.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        knopf.Padding = darunter ? new Thickness(10, 4) : new Thickness(10);
    }

    /// <summary>
    /// True only for a Button that lies inside the visual tree of LeisteUnten.
    /// </summary>
    private bool IstLeistenKnopf(object? quelle) =>
        quelle is Button && this.FindControl<Control>("LeisteUnten") is { } leiste
        && ((Control)quelle).GetVisualAncestors().Contains(leiste);

    // Steht der Fokus auf einem Knopf der unteren Leiste, geht er beim Klick ins Papier auf das Ziel ueber.
    private void NimmFokusVomKnopf(Control? ziel)
    {
        // Focus on anything other than a bottom-bar button is left where it is; FocusManager may
        // be null.
        if (FocusManager?.GetFocusedElement() is Button knopf && IstLeistenKnopf(knopf))
            ziel?.Focus(NavigationMethod.Pointer);
    }

    // Erste verschiebbare Position, deren Mitte unterhalb von y liegt; null heisst: ans Ende.
    internal static PositionsZeileAnzeige? ZielBei(PruefViewModel vm, ItemsControl liste, double y)
    {
        // Only movable rows are checked, in list order, so the first midpoint below y wins.
        foreach (PositionsZeileAnzeige zeile in vm.Positionen.Where(p => p.KannVerschieben))
        {
            // Rows with no realised container are skipped.
            if (liste.ContainerFromItem(zeile) is not { } c) continue;
            // The row's midpoint is converted into list coordinates, so y must be given in the
            // list's coordinates too.
            if (c.TranslatePoint(new Point(0, c.Bounds.Height / 2), liste) is { } mitte && y < mitte.Y)
                return zeile;
        }
        return null;
    }

    // Holt den sichtbaren Editor-Rahmen ins Bild.
    internal void HoleEditorInsBild()
    {
        // Takes the first visible Border with class "Editor" and a nonzero height, in visual-tree
        // order.
        Border? editor = this.GetVisualDescendants().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("Editor") && b.IsEffectivelyVisible && b.Bounds.Height > 0);
        editor?.BringIntoView();
    }

    internal void ZelleFokus(object? sender, Avalonia.Input.FocusChangedEventArgs e)
    {
        // Only a TextBox that has a name reports focus, and that name is what the view model
        // receives.
        if (sender is not TextBox { Name: { } name }) return;
        if (DataContext is PruefViewModel vm) vm.ZelleFokussiert(name);
    }

    // Der Stift an einer Position oeffnet deren Menue.
    private void PositionsStift(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not PruefViewModel vm) return;
        if (sender is not Control stift || stift.DataContext is not PositionsZeileAnzeige zeile) return;
        ZeigePositionsMenue(vm, zeile, stift);
    }

    internal MenuFlyout ZeigePositionsMenue(PruefViewModel vm, PositionsZeileAnzeige zeile, Control anker)
    {
        // The view model may refuse the selection, so the check is repeated after setting it.
        if (!ReferenceEquals(vm.PositionsAuswahl, zeile)) vm.PositionsAuswahl = zeile;
        if (!ReferenceEquals(vm.PositionsAuswahl, zeile)) return null; // Auswahl wurde nicht uebernommen
        IReadOnlyList<TabellenMenuePunkt> punkte = vm.PositionsMenue(zeile);
        // A position with no menu points opens straight for editing.
        if (punkte.Count == 0) { vm.Bearbeite(zeile); return null; }
        return ZeigeKatalogMenue(punkte, anker);
    }

    internal MenuFlyout ZeigeObjektMenue(PruefViewModel vm, object zeile, Control anker)
    {
        switch (zeile)
        {
            // Draft positions get no menu.
            case PositionsZeileAnzeige p when p.IstEntwurf: return null;
            case PositionsZeileAnzeige p: return ZeigePositionsMenue(vm, p, anker);
            case FeldZeile f:
                // The field is selected first, as for positions, and the menu is shown only if the
                // selection took hold.
                if (!ReferenceEquals(vm.Auswahl, f)) vm.Auswahl = f;
                if (!ReferenceEquals(vm.Auswahl, f)) return null; // Auswahl wurde nicht uebernommen
                return ZeigeKatalogMenue(vm.WertMenue(f), anker);
            case UebergangeneZeileAnzeige u: return ZeigeKatalogMenue(vm.ZeilenMenue(u), anker);
        }
        return null;
    }

    /// <summary>
    /// Returns the container from the first row list that has one for the row.
    /// </summary>
    private Control? ContainerVon(object zeile)
        => Zeilenlisten.Select(n => this.FindControl<ItemsControl>(n)?.ContainerFromItem(zeile))
                       .OfType<Control>().FirstOrDefault();

    // Baut das Menue aus den Punkten: „-“ trennt, Ueberschriften sind nicht waehlbar.
    private MenuFlyout? ZeigeKatalogMenue(IReadOnlyList<TabellenMenuePunkt> punkte, Control anker)
    {
        if (punkte.Count == 0) return null;
        // Any open menu is closed first, so only one stays open.
        SchliesseTabellenMenue();
        MenuFlyout menue = new()
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            OverlayInputPassThroughElement = this.FindControl<Button>("Hauptknopf"),
        };
        menue.FlyoutPresenterClasses.Add("Kompakt");
        _tabellenMenue = menue;
        foreach (TabellenMenuePunkt punkt in punkte)
        {
            if (punkt.Text == "-")
            {
                // A separator is added only after an item that is not a separator, so leading and
                // doubled ones are dropped. For example, "-", A, "-", "-", B, "-" becomes A,
                // separator, B.
                if (menue.Items.Count > 0 && menue.Items[menue.Items.Count - 1] is not Separator)
                    menue.Items.Add(new Separator { Margin = new Thickness(0, 2) });
            }
            else if (punkt.IstUeberschrift)
            {
                menue.Items.Add(new MenuItem
                {
                    Header = punkt.Text,
                    IsEnabled = false,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12,
                    Padding = new Thickness(8, 3),
                    MinHeight = 24,
                });
            }
            else
            {
                menue.Items.Add(MenueEintrag(punkt, punkt.Text));
            }
        }
        // A trailing separator is removed as well.
        if (menue.Items.Count > 0 && menue.Items[menue.Items.Count - 1] is Separator)
            menue.Items.RemoveAt(menue.Items.Count - 1);
        menue.ShowAt(anker);
        return menue;
    }

    // Die Taste steht abgeblendet rechts neben dem Text.
    private static MenuItem MenueEintrag(TabellenMenuePunkt punkt, string kopf)
    {
        MenuItem eintrag = new()
        {
            Header = kopf,
            Padding = new Thickness(8, 3),
            MinHeight = 24,
            FontSize = 12,
        };
        // Items without a key get a plain text header.
        if (punkt.Taste.Length > 0)
        {
            // The key text is copied to a local that the template captures.
            string taste = punkt.Taste;
            eintrag.HeaderTemplate = new FuncDataTemplate<string>((text, _) =>
            {
                TextBlock tastenText = new() { Text = taste, Opacity = 0.6, Margin = new Thickness(18, 0, 0, 0) };
                // Docked to the right, the key sits at the far edge while the label fills the rest
                // of the row.
                DockPanel.SetDock(tastenText, Dock.Right);
                DockPanel zeile = new();
                zeile.Children.Add(tastenText);
                zeile.Children.Add(new TextBlock { Text = text });
                return zeile;
            }, false);
        }
        if (punkt.Tipp.Length > 0)
            ToolTip.SetTip(eintrag, punkt.Tipp);
        // Clicking runs the menu point's action.
        eintrag.Click += (_, _) => punkt.Aktion();
        return eintrag;
    }

    // true: die Taste ist behandelt.
    internal static bool BehandleTaste(PruefViewModel vm, Key taste, KeyModifiers umschalt, bool inEingabefeld)
    {
        if (taste == Key.Escape)
        {
            // Was gerade bearbeitet wird, gilt zuerst: abbrechen, nicht schliessen.
            if (vm.RahmenModus) { vm.PositionRahmenAbbrechen(); vm.Sperrbereiche.SperrRahmenAbbrechen(); return true; }
            // The result is whether a card was closed; otherwise the key stays unhandled.
            return vm.SchliesseKarte();
        }
        // Hilfe immer erreichbar, auch aus einem Eingabefeld
        if (taste == Key.F1 && umschalt == KeyModifiers.None) { vm.OeffneHandbuch(); return true; }

        if (inEingabefeld) return false; // Schreibtext hat Vorrang vor den Tastenbefehlen

        switch (taste)
        {
            // When the command cannot run, the case does not match and the key falls through to
            // default as unhandled.
            case Key.PageDown when umschalt is KeyModifiers.None && vm.NaechsterBelegBefehl.CanExecute(null):
                vm.NaechsterBelegBefehl.Execute(null); return true;
            case Key.PageUp when umschalt is KeyModifiers.None && vm.VorigerBelegBefehl.CanExecute(null):
                vm.VorigerBelegBefehl.Execute(null); return true;

            case Key.Enter or Key.F2 when umschalt is KeyModifiers.None: return vm.BearbeiteAuswahl();

            // Felder untereinander: Pfeile statt Tab
            case Key.Down when umschalt is KeyModifiers.None: return vm.WaehleNachbar(1);
            case Key.Up when umschalt is KeyModifiers.None: return vm.WaehleNachbar(-1);
            case Key.Down when umschalt is KeyModifiers.Control: return vm.SpringeZuPunkt(1);
            case Key.Up when umschalt is KeyModifiers.Control: return vm.SpringeZuPunkt(-1);

            // Alt+Pfeil verschiebt die gewaehlte Position
            case Key.Down when umschalt is KeyModifiers.Alt && vm.PositionsAuswahl is { KannVerschieben: true } unten:
                vm.VerschiebeNachUnten(unten); return true;
            case Key.Up when umschalt is KeyModifiers.Alt && vm.PositionsAuswahl is { KannVerschieben: true } oben:
                vm.VerschiebeNachOben(oben); return true;

            case Key.Delete when umschalt is KeyModifiers.None:
                // Removing a position is tried first, then removing a value.
                return vm.LasseGewaehltePositionWeg() || vm.LasseGewaehltenWertWeg();

            case Key.Space when umschalt is KeyModifiers.None: return vm.StimmtAmGewaehltenWert();

            // Ziffern-Antworten: 1..9 auf der Zeile und dem Ziffernblock
            case >= Key.D1 and <= Key.D9 when umschalt is KeyModifiers.None: return vm.WaehleAntwort(taste - Key.D0);
            case >= Key.NumPad1 and <= Key.NumPad9 when umschalt is KeyModifiers.None: return vm.WaehleAntwort(taste - Key.NumPad0);

            // Berichtigung: einen Schritt zurueck / einen vor
            case Key.Z when umschalt == KeyModifiers.Control: return vm.BearbeitungZurueck() || vm.NimmLetzteAenderungZurueck();
            // Both Ctrl+Shift+Z and Ctrl+Y redo.
            case Key.Z when umschalt == (KeyModifiers.Control | KeyModifiers.Shift):
            case Key.Y when umschalt == KeyModifiers.Control:
                return vm.StelleLetzteAenderungWiederHer();

            default: return false;
        }
    }
}
