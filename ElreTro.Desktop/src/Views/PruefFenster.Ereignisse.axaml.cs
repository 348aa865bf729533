/*
 * These handlers turn the review window's pointer, key, size and property-change events into calls
 * on PruefViewModel, and turn view model changes back into layout, focus and scroll updates. Many
 * of them defer work with Dispatcher.UIThread.Post, often at Loaded priority, so it runs only
 * after the visual tree reflects the change. Row dragging shares the _gezogen field across three
 * handlers: a press on the handle sets it and captures the pointer, a move shows the insertion
 * target, and a release clears it and moves the row. Closing is blocked while vm.Laeuft is set,
 * and otherwise depends on _schliessenErlaubt and vm.DarfSchliessen.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElreTro.Betrieb;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

/// <summary>Das Prüf- und Nachbearbeitungs-Fenster mit den PDF-Seiten und den
/// strukturierten Antworten.</summary>
public partial class PruefFenster : Window
{
    // ---------------- Rahmen und Leiste ----------------

    /// <summary>Ein Druck in den Rahmen hebt das Halten der Seite auf und nimmt den Fokus vom Knopf.</summary>
    private void RahmenGedrueckt(Border rahmen)
    {
        // The hold flag is cleared first, and then the border is passed on so that focus can leave
        // the button.
        _haltSeite = false;
        NimmFokusVomKnopf(rahmen);
    }

    /// <summary>Das Raster wird nie schmaler als der Inhalt mindestens braucht.</summary>
    private static void PasseRasterAn(Grid raster, SizeChangedEventArgs e)
        => raster.Width = Math.Max(InhaltMindestens, e.NewSize.Width);

    /// <summary>Die dritte Spalte der Leiste bekommt 30 % der Breite (260 bis 360); ist sie zu
    /// schmal, rückt der Nebenknopf daneben.</summary>
    private void PasseLeisteAn(Grid leiste, SizeChangedEventArgs e)
    {
        // Examples: a width of 1000 gives 300, a width of 800 gives 240, which is raised to 260,
        // and a width of 1400 gives 420, which is cut to 360; the result is rounded to whole
        // units.
        var breite = Math.Round(Math.Clamp(e.NewSize.Width * 0.3, 260d, 360d));
        // The column is only reassigned when the width changes by at least one unit, so an equal
        // value does not set the column width again.
        if (Math.Abs(leiste.ColumnDefinitions[2].Width.Value - breite) >= 1d)
            leiste.ColumnDefinitions[2].Width = new GridLength(breite);
        // The side button's position is recomputed from the calculated width on every size change,
        // even when the column itself was left unchanged.
        StelleNebenKnopf(breite < NebenKnopfDaneben);
    }

    // ---------------- Fenster ----------------

    private void ZeigeNachbau(NachbauViewModel nachbau)
        => new NachbauFenster(nachbau) { Icon = Icon }.Show(this);

    /// <summary>
    /// Loaded priority delays the scroll until newly set content has been laid out.
    /// </summary>
    private void ScrolleSpaeterZuSeite(int seite)
        => Dispatcher.UIThread.Post(() => ScrolleZuSeite(seite), DispatcherPriority.Loaded);

    private void ScrolleSpaeterZuStelle(Markierung stelle)
        => Dispatcher.UIThread.Post(() => ScrolleZuStelle(stelle), DispatcherPriority.Loaded);

    /// <summary>
    /// Once the manual-column flag is cleared, WendeAnsichtAn can compute the view layout again on
    /// its own.
    /// </summary>
    private void SpalteZuruecksetzen()
    {
        _spalteVonHand = false;
        WendeAnsichtAn();
    }

    private void BeimSeitenwechsel(NotifyCollectionChangedEventArgs e)
    {
        // Only a full Reset of the page collection reapplies the view; single adds or removes are
        // ignored.
        if (e.Action == NotifyCollectionChangedAction.Reset)
            Dispatcher.UIThread.Post(WendeAnsichtAn, DispatcherPriority.Loaded);
    }

    /// <summary>Ein Tippen auf eine Miniatur zeigt deren Seite an.</summary>
    private static void MiniaturGetippt(PruefViewModel vm, TappedEventArgs e)
    {
        // Walks up the Parent chain from the tapped element to the first one whose DataContext is
        // a MiniaturSeite; if none is found, nothing happens.
        for (var element = e.Source as StyledElement; element is not null; element = element.Parent)
        {
            if (element.DataContext is MiniaturSeite seite)
            {
                vm.ZeigeSeiteAn(seite.Nummer);
                return;
            }
        }
    }

    /// <summary>Während eines Laufs bleibt das Fenster offen; sonst wird bei offenen Änderungen gefragt.</summary>
    private void BeimSchliessen(PruefViewModel vm, WindowClosingEventArgs e)
    {
        // While a run is active, closing is always cancelled without asking.
        if (vm.Laeuft)
        {
            e.Cancel = true;
            return;
        }
        // When _schliessenErlaubt is set, the view model check is skipped. Otherwise the close is
        // cancelled and Close is passed to the view model, which can call it later once the
        // question is answered.
        if (!_schliessenErlaubt && !vm.DarfSchliessen())
        {
            e.Cancel = true;
            vm.FrageVorSchliessen(Close);
        }
    }

    private void HoleNachVorn()
    {
        // Topmost is set only briefly to lift the window, and is reset at Background priority
        // after activation so the window does not stay above others.
        Topmost = true;
        Activate();
        Dispatcher.UIThread.Post(() => Topmost = false, DispatcherPriority.Background);
    }

    /// <summary>
    /// The load is started and not awaited by the caller, so the window opens while loading
    /// continues.
    /// </summary>
    private static async void LadeBeimOeffnen(PruefViewModel vm)
    {
        await vm.LadeAsync();
    }

    // ---------------- Zeilen ----------------

    private void ZeileGetippt(PruefViewModel vm, TappedEventArgs e)
    {
        // The tap's key modifiers are passed to the selection, and focus then moves to
        // DatenBereich whether or not a row was hit.
        if (e.Source is StyledElement quelle)
            WaehleZeile(vm, quelle, e.KeyModifiers);
        NimmFokusVomKnopf(this.FindControl<Control>("DatenBereich"));
    }

    private static void ZeileDoppeltGetippt(PruefViewModel vm, TappedEventArgs e)
    {
        if (e.Source is StyledElement quelle)
            BearbeiteZeile(vm, quelle);
    }

    private static void ZeileUeberfahren(PruefViewModel vm, PointerEventArgs e)
        => vm.Hover = ZeileVon(e.Source as StyledElement);

    private static void ZeileVerlassen(PruefViewModel vm) => vm.Hover = null;

    /// <summary>Das Kontextmenü per Tastatur gilt der gewählten Position, sonst der gewählten Antwort.</summary>
    private void ObjektMenueAnfordern(PruefViewModel vm, ContextRequestedEventArgs e)
    {
        // Only keyboard requests are handled here: TryGetPosition succeeds for pointer requests,
        // which are left to the row handlers, and text boxes keep their own menu.
        if (e.Handled || e.TryGetPosition(null, out _) || e.Source is TextBox)
            return;
        // A selected position takes precedence over a selected answer.
        object? ziel = (object?)vm.PositionsAuswahl ?? vm.Auswahl;
        if (ziel is null)
            return;
        e.Handled = true;
        // The menu is anchored on the target's container, or on DatenBereich if there is no
        // container.
        ZeigeObjektMenue(vm, ziel, ContainerVon(ziel) ?? this.FindControl<Control>("DatenBereich"));
    }

    /// <summary>
    /// The answer's Stelle is preferred; if the source is not inside an answer, an Angabe's Stelle
    /// is used instead.
    /// </summary>
    private static void AntwortUeberfahren(PruefViewModel vm, PointerEventArgs e)
        => vm.AntwortVorschau = AntwortVon(e.Source as StyledElement)?.Antwort.Stelle
                                ?? AngabeVon(e.Source as StyledElement)?.Stelle;

    private static void AntwortVerlassen(PruefViewModel vm) => vm.AntwortVorschau = null;

    /// <summary>Ein Druck auf den Griff einer verschiebbaren Position beginnt das Ziehen.</summary>
    private void GriffGedrueckt(PruefViewModel vm, PointerPressedEventArgs e)
    {
        if (e.Source is not TextBlock griff || griff.Name != "Griff")
            return;
        if (griff.DataContext is not PositionsZeileAnzeige zeile || !zeile.KannVerschieben)
            return;
        // Only the left button starts a drag, and never while a run is active.
        if (!e.GetCurrentPoint(griff).Properties.IsLeftButtonPressed || vm.Laeuft)
            return;
        vm.PositionsAuswahl = zeile;
        e.Handled = true;
        // The view model may reject or replace the selection; the drag starts only if this row is
        // still selected. The press is already marked handled either way.
        if (!ReferenceEquals(vm.PositionsAuswahl, zeile))
            return;
        _gezogen = zeile;
        // Capturing the pointer keeps move and release events coming to the handle even when the
        // pointer leaves it.
        e.Pointer.Capture(griff);
    }

    private void ZeileGezogen(PruefViewModel vm, ItemsControl positionen, PointerEventArgs e)
    {
        // Pointer moves with no drag in progress are ignored.
        if (_gezogen is not null)
            vm.ZeigeEinfuegeZiel(ZielBei(vm, positionen, e.GetPosition(positionen).Y));
    }

    private void ZeileLosgelassen(PruefViewModel vm, ItemsControl positionen, PointerReleasedEventArgs e)
    {
        // The field is cleared and capture released before the move, so later events do not see a
        // finished drag. The target is computed from the release Y in the same way as during the
        // move.
        var gezogen = _gezogen;
        if (gezogen is null)
            return;
        _gezogen = null;
        e.Pointer.Capture(null);
        vm.VerschiebeVor(gezogen, ZielBei(vm, positionen, e.GetPosition(positionen).Y));
    }

    /// <summary>Kontextmenü einer Positions- oder Zuschlagszeile, nicht für Entwürfe.</summary>
    private void PositionsMenueAnfordern(PruefViewModel vm, ItemsControl liste, ContextRequestedEventArgs e)
    {
        // Drafts and non-position rows get no menu, and the event stays unhandled.
        if (ZeileVon(e.Source as StyledElement) is not PositionsZeileAnzeige zeile || zeile.IstEntwurf)
            return;
        e.Handled = true;
        ZeigePositionsMenue(vm, zeile, liste.ContainerFromItem(zeile) ?? liste);
    }

    /// <summary>Kontextmenü einer Feld- oder übergangenen Zeile.</summary>
    private void FeldMenueAnfordern(PruefViewModel vm, ItemsControl liste, ContextRequestedEventArgs e)
    {
        var zeile = ZeileVon(e.Source as StyledElement);
        if (zeile is not (FeldZeile or UebergangeneZeileAnzeige))
            return;
        e.Handled = true;
        // The anchor falls back from the row's container to the source control, and then to the
        // list itself.
        ZeigeObjektMenue(vm, zeile, liste.ContainerFromItem(zeile) ?? e.Source as Control ?? liste);
    }

    /// <summary>Merkt, ob zuletzt in den oberen Bereich geklickt wurde; Klicks in die Rückfragen zählen nicht.</summary>
    private static void MerkeKlickOben(PruefViewModel vm, Control oben, object? quelle)
    {
        if (quelle is not Visual ziel)
            return;
        // Clicks inside the RueckfrageOben or RueckfrageUnten content leave KlickOben as it was.
        if (ziel.GetVisualAncestors().OfType<ContentControl>()
            .Any(c => c.Name is "RueckfrageOben" or "RueckfrageUnten"))
            return;
        // KlickOben is true when the click hit the upper area itself or any visual descendant of
        // it.
        vm.KlickOben = ReferenceEquals(ziel, oben) || ziel.GetVisualAncestors().Contains(oben);
    }

    private static void PasseBandAn(ScrollViewer roller, SizeChangedEventArgs e)
        => roller.MaxHeight = BandHoehe(e.NewSize.Height);

    // ---------------- Strg+Enter ----------------

    private static void StrgEnterGedrueckt(StrgEnterSperre sperre, KeyEventArgs e)
    {
        // Keys the lock refuses are marked handled, so they go no further.
        if (!sperre.Erlaubt(e.Key, e.KeyModifiers))
            e.Handled = true;
    }

    private static void StrgEnterLosgelassen(StrgEnterSperre sperre, KeyEventArgs e)
        => sperre.Losgelassen(e.Key);

    private static void StrgEnterZuruecksetzen(StrgEnterSperre sperre)
        => sperre.Zuruecksetzen();

    // ---------------- Fokus ----------------

    private TextBox? SichtbaresTextfeld(string name)
        => this.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(t => t.Name == name && t.IsEffectivelyVisible);

    /// <summary>Setzt den Fokus in das sichtbare Textfeld mit diesem Namen und markiert seinen Text.</summary>
    private void FokussiereFeld(string name)
    {
        // Posted so the search runs after pending UI updates; if no matching field is visible,
        // nothing is focused.
        Dispatcher.UIThread.Post(() =>
        {
            var feld = SichtbaresTextfeld(name);
            if (feld is null)
                return;
            feld.Focus();
            feld.SelectAll();
        });
    }

    private void FokussiereLangtext()
        => Dispatcher.UIThread.Post(() => SichtbaresTextfeld("PositionLangtext")?.Focus());

    private void FokussiereEingabe()
    {
        // Focus is never taken away from a text box that already has it.
        if (FocusManager?.GetFocusedElement() is TextBox)
            return;
        SichtbaresTextfeld("EingabeWert")?.Focus();
    }

    /// <summary>Schließt sich der Positions-Editor, verlässt der Fokus dessen Felder.</summary>
    private void BeimBearbeitenWechsel(PruefViewModel vm, PropertyChangedEventArgs e)
    {
        // This reacts only when the editor has just been hidden.
        if (e.PropertyName != "PositionBearbeitenSichtbar" || vm.PositionBearbeitenSichtbar)
            return;
        // Focus is handed back twice, once after the current dispatch and once more a round later,
        // so focus that lands late is also caught.
        Dispatcher.UIThread.Post(() =>
        {
            GibEditorFokusAb(vm);
            Dispatcher.UIThread.Post(() => GibEditorFokusAb(vm));
        });
    }

    private void GibEditorFokusAb(PruefViewModel vm)
    {
        // This is checked again because the editor may have reopened before the posted call ran.
        if (vm.PositionBearbeitenSichtbar)
            return;
        if (FocusManager?.GetFocusedElement() is not TextBox feld || feld.Name is not { } name)
            return;
        // Focus moves to DatenBereich when the focused field is hidden, is a field whose name
        // starts with Position, or is EingabeWert.
        if (!feld.IsEffectivelyVisible || name.StartsWith("Position", StringComparison.Ordinal) || name == "EingabeWert")
            this.FindControl<Control>("DatenBereich")?.Focus(NavigationMethod.Pointer);
    }

    private void BeimEditorWechsel(PruefViewModel vm, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not ("FeldOffen" or "PositionKastenSichtbar"))
            return;
        // The nested post delays HoleEditorInsBild by two dispatcher rounds, giving the opened
        // editor time to appear.
        if (vm.FeldOffen || vm.PositionKastenSichtbar)
            Dispatcher.UIThread.Post(() => Dispatcher.UIThread.Post(HoleEditorInsBild));
    }

    private void BeimAuswahlWechsel(PruefViewModel vm, PropertyChangedEventArgs e)
    {
        // A null target, whether from an unrelated property or an empty selection, scrolls
        // nothing.
        object? ziel = e.PropertyName switch
        {
            "Auswahl" => vm.Auswahl,
            "PositionsAuswahl" => vm.PositionsAuswahl,
            "UebergangeneGezeigt" => vm.UebergangeneGezeigt,
            _ => null,
        };
        if (ziel is not null)
            Dispatcher.UIThread.Post(() => ZeigeZeile(ziel));
    }

    // ---------------- Tasten ----------------

    private static void TasteGedrueckt(PruefViewModel vm, KeyEventArgs e)
        => e.Handled = BehandleTaste(vm, e.Key, e.KeyModifiers,
            e.Source is TextBox feld && feld.IsEffectivelyVisible);

    /// <summary>Enter und Leertaste auf einem Leistenknopf laufen über die eigene Tastenbehandlung.</summary>
    private void LeistenTasteGedrueckt(PruefViewModel vm, KeyEventArgs e)
    {
        // Ctrl combinations and all other keys pass through untouched.
        if (!IstLeistenKnopf(e.Source) || e.KeyModifiers == KeyModifiers.Control
            || e.Key is not (Key.Enter or Key.Space))
            return;
        e.Handled = true;
        // With modifiers other than none, such as Shift, the key is swallowed and no action is
        // taken.
        if (e.KeyModifiers == KeyModifiers.None)
            BehandleTaste(vm, e.Key, KeyModifiers.None, false);
    }

    private static void PfeilGedrueckt(PruefViewModel vm, KeyEventArgs e)
    {
        if (e.Key is not (Key.Up or Key.Down)
            || e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Control))
            return;
        // Sources that use the arrow keys themselves keep them; otherwise the key is handled only
        // when BehandleTaste reports success.
        if (!GehoertDenPfeilen(e.Source))
            e.Handled = BehandleTaste(vm, e.Key, e.KeyModifiers, false);
    }

    private void LeistenTasteLosgelassen(KeyEventArgs e)
    {
        // The release of Enter or Space on a toolbar button is swallowed as well, matching the
        // press handler.
        if (IstLeistenKnopf(e.Source) && e.Key is Key.Enter or Key.Space)
            e.Handled = true;
    }

    // ---------------- Kopfleiste und Ansicht ----------------

    private void BeimKopfleistenWechsel(PruefViewModel vm, PropertyChangedEventArgs e)
    {
        // The header is rebuilt at Loaded priority, after the changed page or layout is in place.
        if (e.PropertyName is "Kopfleiste" or "Seite" or "SeitenJeZeile")
            Dispatcher.UIThread.Post(() => BaueKopfleiste(vm), DispatcherPriority.Loaded);
    }

    private void BeimAnsichtWechsel(PruefViewModel vm, PropertyChangedEventArgs e)
    {
        // Because && binds tighter than ||, the menu closes on any Titel change, or when Laeuft
        // turns true.
        if (e.PropertyName == "Titel" || e.PropertyName == "Laeuft" && vm.Laeuft)
            SchliesseTabellenMenue();
        if (e.PropertyName is "BreiteFuellen" or "SeitenJeZeile")
            WendeAnsichtAn();
        if (e.PropertyName == "HauptAktion" && vm.HatEingaben)
            Dispatcher.UIThread.Post(FokussiereEingabe);
        if (e.PropertyName == "TabelleGewaehlt" && vm.TabelleGewaehlt)
            Dispatcher.UIThread.Post(() => this.FindControl<Border>("TabellenKarte")?.BringIntoView());
        // The page frame shows a cross cursor while any of the three modes is active, and the
        // default cursor otherwise.
        if (e.PropertyName is "ZeigeModus" or "EingabeZeigeModus" or "RahmenModus")
            this.FindControl<Border>("Seitenrahmen")!.Cursor = vm.ZeigeModus || vm.EingabeZeigeModus || vm.RahmenModus
                ? new Cursor(StandardCursorType.Cross)
                : Cursor.Default;
    }
}
