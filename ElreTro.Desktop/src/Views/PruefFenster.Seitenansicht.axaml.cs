using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    /// <summary>
    /// Wählt die Zeile, zu der das getroffene Element gehört: eine Feldzeile, eine
    /// Positionszeile (mit Strg oder Umschalt markiert statt gewählt) oder eine übergangene
    /// Zeile. Knöpfe und Eingabefelder antworten selbst.
    /// </summary>
    internal static void WaehleZeile(PruefViewModel vm, StyledElement element,
        KeyModifiers umschalt = KeyModifiers.None)
    {
        // Walks from the hit element up through its parents, so a click on any nested part of a
        // row still finds the row's data context.
        for (StyledElement? quelle = element; quelle is not null; quelle = quelle.Parent)
        {
            // Knöpfe und Eingabefelder antworten selbst.
            if (quelle.DataContext is PruefViewModel || quelle is Button or TextBox)
            {
                // A PruefViewModel context means the walk has passed every row and reached the
                // window's own context, so the click did not land on a row and nothing is
                // selected.
                return;
            }

            if (quelle.DataContext is FeldZeile zeile)
            {
                vm.Auswahl = zeile;
                return;
            }

            if (quelle.DataContext is PositionsZeileAnzeige position)
            {
                if (umschalt.HasFlag(KeyModifiers.Control)
                    || umschalt.HasFlag(KeyModifiers.Shift))
                {
                    // Control and Shift both mark instead of select; only Shift is passed on as
                    // the flag, so Markiere can tell the two apart.
                    vm.Markiere(position, umschalt.HasFlag(KeyModifiers.Shift));
                }
                else
                {
                    // A plain click replaces the line-item selection instead of adding to any
                    // marking.
                    vm.PositionsAuswahl = position;
                }

                return;
            }

            if (quelle.DataContext is UebergangeneZeileAnzeige altzeile)
            {
                // A skipped row is only shown; it never becomes the field or line-item selection.
                vm.ZeigeUebergangene(altzeile);
                return;
            }
        }
    }

    /// <summary>
    /// Öffnet die Zeile, zu der das getroffene Element gehört, zum Bearbeiten. Trägt ein
    /// Element auf dem Weg ein Positions-Tag, wird bei einer Positionszeile zusätzlich diese
    /// Zelle angefordert. Knöpfe und Eingabefelder antworten selbst.
    /// </summary>
    internal static void BearbeiteZeile(PruefViewModel vm, StyledElement element)
    {
        // Keeps the first "Position…" tag met on the way up, i.e. the one closest to the hit cell.
        // Tags found higher up in the tree are ignored.
        string? muster = null;
        for (StyledElement? quelle = element; quelle is not null; quelle = quelle.Parent)
        {
            if (quelle.DataContext is PruefViewModel || quelle is Button or TextBox)
            {
                return;
            }

            // Das Tag der getroffenen Zelle sagt, welche Spalte gemeint ist.
            if (muster is null && quelle is Control control && control.Tag is string tag
                && tag.StartsWith("Position", StringComparison.Ordinal))
            {
                // Only a tag found below or on the row element counts, because the walk returns as
                // soon as the row is reached.
                muster = tag;
            }

            if (quelle.DataContext is FeldZeile or PositionsZeileAnzeige)
            {
                vm.Bearbeite(quelle.DataContext);
                // The cell is requested only for line-item rows; for a field row any tag found is
                // dropped.
                if (muster is not null && quelle.DataContext is PositionsZeileAnzeige)
                {
                    vm.FordereZelle(muster);
                }

                return;
            }
        }
    }

    /// <summary>
    /// Die Antwortzeile, zu der das getroffene Element gehört.
    /// </summary>
    internal static AntwortZeile? AntwortVon(StyledElement element)
    {
        for (StyledElement? quelle = element; quelle is not null; quelle = quelle.Parent)
        {
            if (quelle.DataContext is AntwortZeile zeile)
            {
                return zeile;
            }
        }

        return null;
    }

    /// <summary>
    /// Die Angabe der Aufgabenzeile, zu der das getroffene Element gehört.
    /// </summary>
    internal static AngabenZeile? AngabeVon(StyledElement element)
    {
        for (StyledElement? quelle = element; quelle is not null; quelle = quelle.Parent)
        {
            // An AufgabeZeile without an AngabenZeile does not stop the walk, so an enclosing task
            // row further up can still supply one.
            if (quelle.DataContext is AufgabeZeile aufgabe && aufgabe.Angabe is AngabenZeile angabe)
            {
                return angabe;
            }
        }

        return null;
    }

    /// <summary>
    /// Die Höhe eines Bandes im rechten Bereich: ein Drittel abzüglich Rand, mindestens 84.
    /// </summary>
    internal static double BandHoehe(double rechterBereich)
        => Math.Max(84, rechterBereich / 3 - 44);

    /// <summary>Die Zeile zum Doppelklick und zum Scrollziel.</summary>
    internal static object? ZeileVon(StyledElement element)
    {
        for (StyledElement? quelle = element; quelle is not null; quelle = quelle.Parent)
        {
            // Uses the same row types as the selection above, so a double-click and a scroll
            // target resolve to the same row.
            if (quelle.DataContext is FeldZeile or PositionsZeileAnzeige or UebergangeneZeileAnzeige)
            {
                return quelle.DataContext;
            }
        }

        return null;
    }

    private void ZeigeZeile(object ziel)
    {
        // A row may appear in several lists, so every list that holds a container for it is
        // scrolled, not just the first one.
        foreach (string liste in Zeilenlisten)
        {
            if (this.FindControl<ItemsControl>(liste) is not { } listenElement)
            {
                continue;
            }

            // Only lists that have already created a container for the item can bring it into
            // view; the others are skipped.
            if (listenElement.ContainerFromItem(ziel) is not { } zeile)
            {
                continue;
            }

            // Die Liste scrollt die Zeile ins Bild.
            zeile.BringIntoView();
        }
    }

    private LayoutTransformControl Transformer =>
        this.FindControl<LayoutTransformControl>("Seitenansicht")!;

    /// <summary>Der nutzbare Ausschnitt des Scrollbereichs ohne Rand.</summary>
    private Size Ausschnitt => new(
        Math.Max(0, Scroller.Bounds.Width - 2 * Rand - 1),
        Math.Max(0, Scroller.Bounds.Height - 2 * Rand - 1));

    /// <summary>Der Ganze-Seite-Maßstab: die größte Seite, die der Ausschnitt faßt.</summary>
    private double GanzeSeiteMassstab(PruefViewModel vm)
    {
        // The scroll area loses an 8-pixel margin on each side and one more pixel, e.g. a
        // 1017-pixel width leaves 1000.
        Size ausschnitt = Ausschnitt;
        if (vm.SeitenBreite <= 0 || vm.SeitenHoehe <= 0
            || ausschnitt.Width <= 0 || ausschnitt.Height <= 0)
        {
            // Zero means the page or the view has no size yet. Callers treat it as "cannot
            // measure" and leave zoom and scrolling unchanged.
            return 0;
        }

        return Math.Min(
            ausschnitt.Width / vm.SeitenBreite,
            ausschnitt.Height / vm.SeitenHoehe);
    }

    /// <summary>Wendet die vorgegebene Ansicht an: Seitenbreite, ganze Seite oder zwei Seiten.</summary>
    private void WendeAnsichtAn()
    {
        // Applying a preset view leaves manual zoom mode, even if the view cannot be measured yet.
        _manuell = false;
        if (DataContext is not PruefViewModel vm)
        {
            return;
        }

        // Die Spalte passt ihre Breite an, bevor Zoom und Ausschnitt vermessen werden.
        PasseBelegspalteAn(vm);
        double ganzeSeite = GanzeSeiteMassstab(vm);
        if (ganzeSeite <= 0)
        {
            return;
        }

        // Fill width never goes below whole page. Two pages never go above it. Example: a
        // 1000-pixel view, 500-unit pages and the gap of 12 give 1000 / 1012 ≈ 0.99 for two pages.
        double vorgabe = vm.BreiteFuellen
            ? Math.Max(ganzeSeite, Ausschnitt.Width / vm.SeitenBreite)
            : vm.ZweiSeitenAktiv
                ? Math.Min(ganzeSeite, Ausschnitt.Width / (2 * vm.SeitenBreite + SeitenAbstand))
                : ganzeSeite;
        // A null anchor zooms about the middle of the view; the page scroll right after sets the
        // final position anyway.
        SetzeMassstab(vorgabe, null);
        ScrolleZuSeite(vm.Seite);
    }

    /// <summary>Passt die Breite der Belegspalte an die Seiten an, solange sie nicht von Hand
    /// gezogen wurde; beim Füllen der Breite nimmt sie den übrigen Platz.
    /// </summary>
    private void PasseBelegspalteAn(PruefViewModel vm)
    {
        double breite = this.FindControl<Grid>("Hauptraster")!.Bounds.Width;
        // Once the column has been dragged by hand it is never resized here again.
        if (_spalteVonHand || vm.SeitenBreite <= 0 || vm.SeitenHoehe <= 0 || breite <= 0)
        {
            return;
        }

        Grid raster = this.FindControl<Grid>("Hauptraster")!;
        ColumnDefinition spalte = raster.ColumnDefinitions[1];
        if (vm.BreiteFuellen)
        {
            if (!spalte.Width.IsStar)
            {
                spalte.Width = new GridLength(5, GridUnitType.Star);
                // The layout is updated right away so that Ausschnitt, which is read right after
                // this, already sees the new column width.
                UpdateLayout();
            }

            return;
        }

        // Sizes the column so the page or pages fit the view height, with the same 8-pixel margin
        // used in Ausschnitt.
        double hoehe = Scroller.Bounds.Height - 2 * Rand;
        if (hoehe <= 0)
        {
            return;
        }

        int seiten = vm.ZweiSeitenAktiv ? 2 : 1;
        // Example: two 600-unit-wide, 800-unit-high pages with the gap of 12 at a height of 400 give
        // (1200 + 12) × 400 / 800 = 606.
        double sichtbareBreite = (seiten * vm.SeitenBreite + (seiten - 1) * SeitenAbstand)
            * hoehe / vm.SeitenHoehe;
        DockPanel bereich = this.FindControl<DockPanel>("Belegbereich")!;
        // Keeps at least RechtsMindestens free for the right area, but the maximum never drops
        // below 40.
        double maximal = Math.Max(40,
            breite - raster.ColumnDefinitions[0].ActualWidth
            - raster.ColumnDefinitions[2].ActualWidth - RechtsMindestens);
        // The lower bound is capped at the maximum, because Math.Clamp throws when its minimum
        // exceeds its maximum.
        double breiteWollt = Math.Round(Math.Clamp(
            sichtbareBreite + 2 * Rand + bereich.Margin.Left + bereich.Margin.Right,
            Math.Min(NebenKnopfDaneben, maximal), maximal));
        // Nur umstellen, wenn sich die Breite merklich ändert.
        if (!spalte.Width.IsAbsolute || Math.Abs(spalte.Width.Value - breiteWollt) >= 1)
        {
            // An absolute width replaces a star width, so the column stops sharing space
            // proportionally.
            spalte.Width = new GridLength(breiteWollt);
            UpdateLayout();
        }
    }

    private void Verkleinere(object? sender, RoutedEventArgs e)
        => ZoomeUm(new Point(Scroller.Bounds.Width / 2, Scroller.Bounds.Height / 2), 0.8);

    private void Vergroessere(object? sender, RoutedEventArgs e)
        => ZoomeUm(new Point(Scroller.Bounds.Width / 2, Scroller.Bounds.Height / 2), 1.25);

    /// <summary>Die Zoomstufe relativ zur Ganze-Seite-Stufe (1 = Ganze Seite).</summary>
    public double Zoom => DataContext is PruefViewModel vm
        && GanzeSeiteMassstab(vm) is var gs && gs > 0 ? _massstab / gs : 1;

    /// <summary>Die obere Kante des Ausschnitts in Stapelkoordinaten.</summary>
    public double AusschnittOben =>
        Scroller.TranslatePoint(new Point(0, 0), Stapel) is { } p ? p.Y : 0;

    /// <summary>Der aktuelle Scrollversatz.</summary>
    public Vector Verschiebung => Scroller.Offset;

    /// <summary>Strg+Rad zoomt zum Zeiger; ohne Strg scrollt das Rad, und die Seitenanzeige
    /// folgt wieder der Ansicht.</summary>
    private void Rad(object? sender, PointerWheelEventArgs e)
    {
        // Any wheel turn, with or without Ctrl, lets the page display follow scrolling again.
        _haltSeite = false;
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Without Ctrl the event stays unhandled, so the ScrollViewer does the normal
            // scrolling.
            return;
        }

        ZoomeUm(e.GetPosition(Scroller), e.Delta.Y > 0 ? 1.25 : 0.8);
        e.Handled = true;
    }

    /// <summary>Zoomt um den Faktor; der Punkt bleibt auf dem Schirm stehen.
    /// </summary>
    public void ZoomeUm(Point p, double faktor)
    {
        _manuell = true;
        SetzeMassstab(_massstab * faktor, p);
    }

    /// <summary>Setzt einen Maßstab zwischen MinZoom und dem Achtfachen der ganzen Seite; der
    /// Anker (Bildschirmpunkt, sonst die Mitte) bleibt stehen.</summary>
    private void SetzeMassstab(double massstab, Point? anker)
    {
        if (DataContext is not PruefViewModel vm)
        {
            return;
        }

        double ganzeSeite = GanzeSeiteMassstab(vm);
        if (ganzeSeite <= 0)
        {
            return;
        }

        // Example: a whole-page scale of 0.5 allows at most 4.0. The lower limit is MinZoom times
        // 0.5.
        massstab = Math.Clamp(massstab, ganzeSeite * MinZoom, ganzeSeite * MaxZoom);
        Point ziel = anker ?? new Point(Scroller.Bounds.Width / 2, Scroller.Bounds.Height / 2);
        // The anchor is converted to page-stack coordinates before the transform changes, so the
        // same page point can be found again afterwards.
        Point? halten = Scroller.TranslatePoint(ziel, Stapel);

        _massstab = massstab;
        Transformer.LayoutTransform = new ScaleTransform(massstab, massstab);
        // Without a layout pass, TranslatePoint would still use the old scale and the correction
        // below would be wrong.
        Scroller.UpdateLayout();

        if (halten is { } p && Stapel.TranslatePoint(p, Scroller) is { } auf)
        {
            // Shifts the offset by how far the held point has moved on screen, which puts it back
            // under the anchor.
            Scroller.Offset = new Vector(
                Scroller.Offset.X + auf.X - ziel.X,
                Scroller.Offset.Y + auf.Y - ziel.Y);
        }
    }

    /// <summary>Scrollt die Seite an den oberen Rand des Ausschnitts.</summary>
    private void ScrolleZuSeite(int seite)
    {
        if (DataContext is not PruefViewModel vm || vm.SeitenListe.Count == 0)
        {
            return;
        }

        // Stops Gescrollt from setting the current page from the view while this scroll runs; a
        // wheel turn clears the flag again.
        _haltSeite = true;

        if (Stapel.TranslatePoint(new Point(0, Ursprung(vm, seite).Y), Scroller) is not { } auf)
        {
            return;
        }

        // Leaves 6 pixels above the page top. Page 1 goes to offset 0 so the top margin stays
        // visible.
        Scroller.Offset = new Vector(
            Scroller.Offset.X,
            // Die erste Seite ganz nach oben.
            seite == 1 ? 0 : Math.Max(0, Scroller.Offset.Y + auf.Y - 6));
    }

    /// <summary>Holt eine Stelle in PDF-Koordinaten ins Bild: in jeder Richtung nur dann,
    /// wenn sie dort aus dem Ausschnitt ragt, und dann mittig.</summary>
    private void ScrolleZuStelle(Markierung stelle)
    {
        if (DataContext is not PruefViewModel vm || vm.SeitenListe.Count == 0
            || stelle.Seite < 1 || stelle.Seite > vm.SeitenListe.Count)
        {
            return;
        }

        _haltSeite = true;
        Point u = Ursprung(vm, stelle.Seite);
        // PDF y counts from the bottom edge of the page, so the top of the mark on screen is page
        // height minus (y + height).
        double oben = u.Y + vm.SeitenHoehe - (stelle.Y + stelle.Hoehe);
        if (Stapel.TranslatePoint(new Point(u.X + stelle.X, oben), Scroller) is not { } links ||
            Stapel.TranslatePoint(new Point(u.X + stelle.X + stelle.Breite, oben + stelle.Hoehe), Scroller) is not { } rechts)
        {
            return;
        }

        Size ansicht = Scroller.Bounds.Size;
        double wagerecht = 0, senkrecht = 0;
        // The mark is centred only on an axis where it comes within 8 pixels of the edge or
        // crosses it. An axis where it already fits is left unchanged.
        if (links.Y < 8 || rechts.Y > ansicht.Height - 8)
        {
            senkrecht = (links.Y + rechts.Y) / 2 - ansicht.Height / 2;
        }

        if (links.X < 8 || rechts.X > ansicht.Width - 8)
        {
            wagerecht = (links.X + rechts.X) / 2 - ansicht.Width / 2;
        }

        if (wagerecht != 0 || senkrecht != 0)
        {
            // Offsets are clamped at 0 so centring near the top or left edge cannot scroll to a
            // negative position.
            Scroller.Offset = new Vector(
                Math.Max(0, Scroller.Offset.X + wagerecht),
                Math.Max(0, Scroller.Offset.Y + senkrecht));
        }
    }

    /// <summary>Baut die Spaltenköpfe der Kopfleiste neu, wenn sie sich geändert haben, und
    /// stellt sie an ihren Platz.</summary>
    private void BaueKopfleiste(PruefViewModel vm)
    {
        Canvas kopfleiste = this.FindControl<Canvas>("Kopfleiste")!;
        IReadOnlyList<KopfleistenSpalte> alleSpalten = vm.Kopfleiste;
        // The header borders are rebuilt only when the list of columns changes; otherwise they are
        // only repositioned, which keeps the handlers attached.
        if (!alleSpalten.SequenceEqual(_kopfleiste))
        {
            _kopfleiste = alleSpalten;
            kopfleiste.Children.Clear();
            foreach (KopfleistenSpalte spalte in alleSpalten)
            {
                Border feld = new()
                {
                    Classes = { "KopfleistenSpalte" },
                    BorderBrush = spalte.Pinsel,
                    Opacity = spalte.Deckkraft,
                    Tag = spalte,
                    Child = new TextBlock
                    {
                        Text = spalte.Text,
                        FontSize = 11,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = spalte.Pinsel
                    }
                };
                ToolTip.SetTip(feld, spalte.Tipp);
                // Ein Linksklick auf einen Spaltenkopf öffnet das Tabellenmenü dieser Spalte.
                feld.PointerPressed += (_, e) =>
                {
                    // The click is ignored while a run is in progress, and an unhandled click
                    // falls through to the normal page handling.
                    if (!e.GetCurrentPoint(feld).Properties.IsLeftButtonPressed || vm.Laeuft)
                    {
                        return;
                    }

                    e.Handled = true;
                    ZeigeTabellenMenue(vm.TabellenMenueBei(spalte.KlickX, spalte.KlickY, true), feld);
                };
                kopfleiste.Children.Add(feld);
            }
        }

        StelleKopfleiste(vm);
    }

    /// <summary>Ob der Text in der Schrift des Blocks in das Feld passt.</summary>
    private static bool PasstInSpalte(TextBlock block, string text, Border feld)
    {
        TextBlock messung = new()
            { Text = text, FontSize = block.FontSize, FontFamily = block.FontFamily };
        messung.Measure(Size.Infinity);
        // Padding and border take away from the usable width, so the text is compared with the
        // inner width of the field.
        return messung.DesiredSize.Width
            <= feld.Width - feld.Padding.Left - feld.Padding.Right
                        - feld.BorderThickness.Left - feld.BorderThickness.Right;
    }

    /// <summary>Stellt die Felder über ihre Spalten auf der aktuellen Seite.</summary>
    private void StelleKopfleiste(PruefViewModel vm)
    {
        Canvas kopfleiste = this.FindControl<Canvas>("Kopfleiste")!;
        if (kopfleiste.Children.Count == 0)
        {
            return;
        }

        Point ursprung = Ursprung(vm, vm.Seite);
        foreach (Border feld in kopfleiste.Children.OfType<Border>())
        {
            if (feld.Tag is not KopfleistenSpalte spalte)
            {
                continue;
            }

            if (Stapel.TranslatePoint(new Point(ursprung.X + spalte.Von, ursprung.Y), kopfleiste) is not { } links ||
                Stapel.TranslatePoint(new Point(ursprung.X + spalte.Bis, ursprung.Y), kopfleiste) is not { } rechts)
            {
                continue;
            }

            Canvas.SetLeft(feld, links.X);
            Canvas.SetTop(feld, 0);
            // One pixel is left between neighbouring headers, and the width never goes negative
            // when the column edges swap.
            feld.Width = Math.Max(0, rechts.X - links.X - 1);
            feld.Height = kopfleiste.Bounds.Height;

            // Was nicht in die Spalte passt, zeigt die Kurzfassung, sofern es eine gibt.
            if (feld.Child is TextBlock kopfleistenmeldung)
            {
                kopfleistenmeldung.Text = PasstInSpalte(kopfleistenmeldung, spalte.Text, feld)
                    || string.IsNullOrEmpty(spalte.Kurz)
                        ? spalte.Text
                        : spalte.Kurz;
            }
        }
    }

    private void Gescrollt(object? sender, ScrollChangedEventArgs e)
    {
        if (DataContext is PruefViewModel vm && vm.SeitenListe.Count != 0 && vm.SeitenHoehe > 0
            && Scroller.TranslatePoint(new Point(0, 0), Stapel) is { } oben
            && Scroller.TranslatePoint(new Point(0, Scroller.Bounds.Height), Stapel) is { } unten)
        {
            int erste = 0, letzte = 0;
            int fest = 1;
            double beste = -1;
            for (int seite = 1; seite <= vm.SeitenListe.Count; seite++)
            {
                double a = Ursprung(vm, seite).Y;
                // This is how much of the page's height lies inside the view; zero or less means
                // the page is not visible.
                double anteil = Math.Min(unten.Y, a + vm.SeitenHoehe) - Math.Max(oben.Y, a);
                if (anteil <= 0)
                {
                    continue;
                }

                erste = erste == 0 ? seite : erste;
                letzte = seite;
                // A page must show more than 0.5 units more than the current best to take over, so
                // an earlier page wins near-ties and the page display does not flicker.
                if (anteil <= beste + 0.5)
                {
                    continue;
                }

                beste = anteil;
                fest = seite;
            }

            if (erste == 0)
            {
                return;
            }

            // The visible range is always reported, even while the current page is held.
            vm.SeitenSichtbar(erste, letzte);

            if (!_haltSeite)
            {
                vm.SeiteAusAnsicht(fest);
            }
        }
    }

    private void Losgelassen(object? sender, PointerReleasedEventArgs e)
    {
        // Releasing always ends a drag-scroll, even if no press was recorded.
        _ziehenAb = null;

        if (_gedruecktBei is not { } druckpunkt || DataContext is not PruefViewModel vm)
        {
            return;
        }

        _gedruecktBei = null;
        Point ende = e.GetPosition(this);
        // Moving more than 4 pixels on either axis counts as dragging; less counts as a click.
        bool gezogen = Math.Abs(ende.X - druckpunkt.X) > 4 || Math.Abs(ende.Y - druckpunkt.Y) > 4;

        if (_griff is { } griff)
        {
            _griff = null;
            vm.GriffLosgelassen(griff, gezogen);
            // Dragging a handle only moves it; a click on a frame edge opens the frame menu
            // instead.
            if (gezogen)
            {
                return;
            }

            if (griff.IstRahmenKante)
            {
                ZeigeTabellenMenue(vm.RahmenMenue(griff.Art), null);
                return;
            }
        }

        // Ende des Aufziehrahmens: entweder eine Tabelle aufgezogen oder ein Rahmen im PDF.
        if (_rahmenAb is { } anker && gezogen)
        {
            // The page is taken from where the frame started, so a frame that ends over another
            // page is still measured against the starting page.
            int seite = _rahmenSeite;
            _rahmenAb = null;
            this.FindControl<Border>("Aufziehrahmen")!.IsVisible = false;
            if (PdfPunkt(e, vm, true, seite) is not var (qx, qy))
            {
                return;
            }

            Point u = Ursprung(vm, seite);
            // The starting point is in stack coordinates and is converted here; the end point
            // already comes from PdfPunkt in PDF units.
            double ax = anker.X - u.X;
            // PDF-Koordinaten zählen von der Unterkante der Seite.
            double ay = vm.SeitenHoehe - (anker.Y - u.Y);
            if (vm.TabelleAufziehenAktiv
                || (vm.RahmenUmrahmtPosition && vm.TabelleGewaehlt))
            {
                vm.TabelleAufgezogen(ax, ay, qx, qy);
            }
            else
            {
                vm.RahmenImPdf(ax, ay, qx, qy);
            }

            return;
        }

        // A frame that was started but not dragged is cleared and handled as a plain click.
        _rahmenAb = null;
        this.FindControl<Border>("Aufziehrahmen")!.IsVisible = false;
        if (gezogen)
        {
            return;
        }

        if (PdfPunkt(e, vm, true) is not var (x, y))
        {
            return;
        }

        // Alt-Klick in eine gewählte Tabelle teilt die Spalte an dieser Stelle.
        if (vm.TabelleGewaehlt && !vm.WartetAufTabellenKlick
            && e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && (vm.IstSpaltenkopf(x, y) || vm.IstInTabelle(x, y)))
        {
            vm.TeileSpalteBei(x, y);
            return;
        }

        if (vm.TabelleGewaehlt && vm.IstSpaltenkopf(x, y))
        {
            ZeigeTabellenMenue(vm.TabellenMenueBei(x, y, true), null);
            return;
        }

        if (vm.TabelleGewaehlt && !vm.WartetAufTabellenKlick && vm.IstInTabelle(x, y))
        {
            ZeigeTabellenMenue(vm.TabellenMenueBei(x, y, false), null);
            return;
        }

        // Tax and totals modes take a click only once the table checks above have not used it.
        if (vm.SteuerUndSummen.SteuerZeigenAktiv)
        {
            ZeigeTabellenMenue(vm.SteuerUndSummen.SteuerMenueBei(y), null);
            return;
        }

        if (vm.Layoutwerkzeuge.SummenZeigenAktiv)
        {
            ZeigeTabellenMenue(vm.SteuerUndSummen.SummenzeileGeklickt(x, y), null);
            return;
        }

        // Reached only when no table, tax or totals mode has used the click.
        vm.KlickImPdf(x, y);
    }
}
