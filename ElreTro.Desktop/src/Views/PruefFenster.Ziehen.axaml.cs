/*
 * Handles pointer input over the page stack of the review window and builds its context menus. A
 * left press chooses one of three mutually exclusive drag states: a grabbed handle in _griff, a
 * rectangle start in _rahmenAb with its page in _rahmenSeite, or a pan start in _ziehenAb. Pointer
 * moves then act on whichever state is set, and otherwise only update hover and cursor. Right
 * clicks ask the view model for menu lists in a fixed priority order and pass the first non-empty
 * one to ZeigeTabellenMenue, which turns the item list into a flyout and keeps it in
 * _tabellenMenue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    private void ZeigeTabellenMenue(IReadOnlyList<TabellenMenuePunkt> punkte, Control? anker = null)
    {
        // An empty list returns before the previous menu is closed, so an already open menu stays
        // open.
        if (punkte.Count == 0)
        {
            return;
        }
        // Runs before _tabellenMenue is overwritten, so the field only ever refers to the newest
        // menu.
        SchliesseTabellenMenue();
        // The pass-through element lets pointer input reach the Hauptknopf button while this
        // flyout's overlay is open.
        var menue = new MenuFlyout
        {
            OverlayInputPassThroughElement = this.FindControl<Button>("Hauptknopf"),
        };
        menue.FlyoutPresenterClasses.Add("Kompakt");
        _tabellenMenue = menue;
        foreach (var punkt in punkte)
        {
            // A "-" item becomes a separator, but never as the first item or directly after
            // another separator. For example, the list "-", A, "-", "-", B yields A, one
            // separator, B.
            if (punkt.Text == "-")
            {
                if (menue.Items.Count > 0 &&
                    menue.Items[^1] is not Separator)
                {
                    menue.Items.Add(new Separator { Margin = new Thickness(0, 2) });
                }
                continue;
            }
            if (punkt.IstHinweis)
            {
                // Kommentarzeile unter einer Liste: eingerückt und kleiner,
                // mit Linie vom Eintrag getrennt und ohne Zwischenraum zum Text.
                menue.Items.Add(new Separator { Margin = new Thickness(0, 2) });
                // The hint is disabled so it shows as text and cannot be clicked.
                menue.Items.Add(new MenuItem
                {
                    Header = punkt.Text,
                    IsEnabled = false,
                    FontSize = 11,
                    Padding = new Thickness(8, 2),
                    MinHeight = 20,
                });
                continue;
            }
            if (punkt.IstUeberschrift)
            {
                // A heading gets a separator above it only when something is already in the menu,
                // so the menu never starts with a line.
                if (menue.Items.Count > 0)
                {
                    menue.Items.Add(new Separator { Margin = new Thickness(0, 2) });
                }
                menue.Items.Add(new MenuItem
                {
                    Header = punkt.Text,
                    IsEnabled = false,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12,
                    Padding = new Thickness(8, 3),
                    MinHeight = 24,
                });
                continue;
            }
            // Selected items get a check mark prefix, and unselected ones get spaces so their text
            // roughly lines up with the checked ones.
            menue.Items.Add(MenueEintrag(punkt, (punkt.Gewaehlt ? "✓ " : "    ") + punkt.Text));
        }
        if (anker != null)
        {
            menue.ShowAt(anker);
        }
        else
        {
            // Without an anchor, the flyout opens at the pointer position over the page frame,
            // because showAtPointer is true.
            menue.ShowAt(this.FindControl<Border>("Seitenrahmen")!, true);
        }
    }

    /// <summary>
    /// Builds a new flyout on each click from the view model's step list. Every item takes its
    /// command and tooltip from its step. This flyout is not stored in _tabellenMenue, so
    /// SchliesseTabellenMenue does not track it.
    /// </summary>
    private void IstUnserBelegMenue(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PruefViewModel vm ||
            sender is not Control anker)
        {
            return;
        }
        var menue = new MenuFlyout
        {
            Placement = PlacementMode.TopEdgeAlignedRight,
            OverlayDismissEventPassThrough = true,
        };
        foreach (var schritt in vm.EigenerBelegAktionen)
        {
            var eintrag = new MenuItem { Header = schritt.KurzText, Command = schritt.Befehl };
            ToolTip.SetTip(eintrag, schritt.Erklaerung);
            menue.Items.Add(eintrag);
        }
        menue.ShowAt(anker);
    }

    private void TabellenGesamtMenue(object? sender, RoutedEventArgs e)
    {
        // Ignored while the view model reports Laeuft.
        if (DataContext is PruefViewModel vm &&
            sender is Control anker &&
            !vm.Laeuft)
        {
            ZeigeTabellenMenue(vm.TabellenMenue(), anker);
        }
    }

    private void PositionHinzufuegen(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PruefViewModel vm &&
            sender is Control anker)
        {
            ZeigeTabellenMenue(vm.NeuePositionMenue(), anker);
        }
    }

    private void SteuerBelegAbbrechen(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PruefViewModel vm)
        {
            vm.Layoutwerkzeuge.SteuerBelegOffen = false;
        }
    }

    /// Schließt das Popup, in dem das angeklickte Element steckt.
    /// Der Aufruf wird zurückgestellt, sonst zerstört sich das Element
    /// mitten in seinem eigenen Ereignis.
    private void SchliesseFlyout(object? sender, RoutedEventArgs e)
    {
        if (sender is Control wo &&
            wo.FindLogicalAncestorOfType<Popup>() is { } popup)
        {
            Dispatcher.UIThread.Post(popup.Close);
        }
    }

    private void ZiehenBeginnt(object? sender, PointerPressedEventArgs e)
    {
        var properties = e.GetCurrentPoint(this).Properties;
        if (properties.IsRightButtonPressed &&
            DataContext is PruefViewModel rechts &&
            PdfPunkt(e, rechts, true) is var (rx, ry))
        {
            // The click counts as inside the table only when a table is selected and the point
            // lies in its body or on a column header.
            var inTabelle = rechts.TabelleGewaehlt && (rechts.IstInTabelle(rx, ry) || rechts.IstSpaltenkopf(rx, ry));
            var menueCode = rechts.BezahlCode.CodeMenueBei(rx, ry, () => rechts.BezahlCodeLinseBefehl.Execute(null));
            // Menus are tried in this order: payment-code menu, then the object menu (only with no
            // table selected), then the table or row menu, then the sum menu, and finally the
            // table menu again. Example: with a table selected and a click outside it where the
            // code, row and sum menus are all empty, the last step supplies TabellenMenueBei.
            if (!rechts.TabelleGewaehlt && menueCode.Count == 0)
            {
                menueCode = rechts.ObjektMenueBei(rx, ry);
            }
            var menue = menueCode.Count > 0 ? menueCode :
                inTabelle ? rechts.TabellenMenueBei(rx, ry, false) : rechts.Layoutwerkzeuge.ZeilenMenueBei(rx, ry);
            if (!inTabelle && menue.Count == 0)
            {
                menue = rechts.SteuerUndSummen.SummenMenueBei(rx, ry);
            }
            if (menue.Count == 0 && rechts.TabelleGewaehlt && !inTabelle)
            {
                menue = rechts.TabellenMenueBei(rx, ry, false);
            }
            ZeigeTabellenMenue(menue);
            // With a table selected, the right click is consumed even when no menu was shown.
            // Otherwise it falls through to the left-button checks below.
            if (menue.Count > 0 || rechts.TabelleGewaehlt)
            {
                e.Handled = true;
                return;
            }
        }
        if (!properties.IsLeftButtonPressed ||
            DataContext is not PruefViewModel vm)
        {
            return;
        }
        // Stored in window coordinates, unlike the Scroller and Stapel positions used further
        // down.
        _gedruecktBei = e.GetPosition(this);
        if (vm.TabelleGewaehlt)
        {
            if (PdfPunkt(e, vm, true) is var (tx, ty))
            {
                // With a table selected, a handle hit takes precedence. A rectangle starts only
                // when no handle was hit and either the drawing mode is active or UmrahmenMoeglich
                // allows it.
                _griff = vm.GriffBei(tx, ty);
                if (_griff == null && (vm.TabelleAufziehenAktiv || vm.UmrahmenMoeglich(tx, ty)))
                {
                    BeginneRahmen(e, vm);
                }
            }
        }
        else if (vm.ZeigeModus || vm.EingabeZeigeModus || vm.RahmenModus)
        {
            BeginneRahmen(e, vm);
        }
        else if (PdfPunkt(e, vm, false) is var (bx, by) &&
            vm.BezahlCode.BelegCodeGriffBei(bx, by) is { } belegGriff)
        {
            _griff = belegGriff;
        }
        else
        {
            // Panning is the fallback when no mode or handle applies. The start is taken relative
            // to Scroller, the same reference Ziehe uses for its deltas.
            _ziehenAb = e.GetPosition(Scroller);
        }
    }

    private void BeginneRahmen(PointerEventArgs e, PruefViewModel vm)
    {
        // A rectangle starts only when the press lies over a page. The start point is kept in
        // Stapel coordinates and the page index in _rahmenSeite, so Ziehe can keep the rectangle
        // on that page.
        if (ImStapel(e, vm) is var (stapel, _, _))
        {
            _rahmenAb = e.GetPosition(Stapel);
            _rahmenSeite = stapel;
        }
    }

    private void Ziehe(object? sender, PointerEventArgs e)
    {
        if (DataContext is not PruefViewModel vm)
        {
            return;
        }
        var seite = this.FindControl<Border>("Seitenrahmen")!;
        // The last argument is true while any of the three drag states is active.
        vm.ZeigerImBild(e.GetPosition(seite).X, seite.Bounds.Width,
            _rahmenAb != null || _ziehenAb != null || _griff != null);
        // Eine gewählte Tabelle zeigt Zeiger, Griffe und Aufziehrahmen.
        if (vm.TabelleGewaehlt)
        {
            if (PdfPunkt(e, vm, false, festeSeite: _griff == null ? null : vm.Seite) is var (tx, ty))
            {
                if (_griff is { } gezogen)
                {
                    vm.ZieheGriff(gezogen, tx, ty);
                    return;
                }
                if (_rahmenAb == null)
                {
                    var ueber = ImStapel(e, vm)?.Item1;
                    // Handles are hit-tested only while the pointer is over the current page, so
                    // hovering another page clears the table hover.
                    var griff = ueber == vm.Seite ? vm.GriffBei(tx, ty) : null;
                    vm.TabellenHover(griff);
                    // A payment-code move handle gets the SizeAll cursor and its resize handle a
                    // corner cursor. Horizontal lines get a north-south cursor and vertical ones a
                    // west-east cursor. Without a handle, the cursor is a cross where a rectangle
                    // could start, a hand over a column header, and the default elsewhere.
                    seite.Cursor = griff != null
                        ? (griff.Art == TabellenGriffArt.BezahlCode
                            ? new Cursor(StandardCursorType.SizeAll)
                            : griff.Art == TabellenGriffArt.BezahlCodeGroesse
                                ? new Cursor(StandardCursorType.BottomRightCorner)
                                : new Cursor(griff.Waagrecht
                                    ? StandardCursorType.SizeNorthSouth
                                    : StandardCursorType.SizeWestEast))
                        : vm.WartetAufTabellenKlick || vm.TabelleAufziehenAktiv || vm.UmrahmenMoeglich(tx, ty)
                            ? new Cursor(StandardCursorType.Cross)
                            : vm.IstSpaltenkopf(tx, ty)
                                ? new Cursor(StandardCursorType.Hand)
                                : Cursor.Default;
                }
            }
        }
        else if (_griff is { } ziehe &&
            PdfPunkt(e, vm, false, festeSeite: vm.Seite) is var (zx, zy))
        {
            vm.ZieheGriff(ziehe, zx, zy);
            return;
        }
        else if (_rahmenAb == null && _ziehenAb == null &&
            !(vm.ZeigeModus || vm.EingabeZeigeModus || vm.RahmenModus) &&
            PdfPunkt(e, vm, false) is var (ax, ay))
        {
            seite.Cursor = vm.BezahlCode.BelegCodeGriffBei(ax, ay)?.Art switch
            {
                TabellenGriffArt.BezahlCode => new Cursor(StandardCursorType.SizeAll),
                TabellenGriffArt.BezahlCodeGroesse => new Cursor(StandardCursorType.BottomRightCorner),
                _ => Cursor.Default,
            };
        }
        // Hover is reported only when nothing is being dragged. The y value is flipped against the
        // page height, so wy 100 on a page 842 high is passed as 742, counted from the page
        // bottom.
        if (_rahmenAb == null && _ziehenAb == null && _griff == null &&
            ImStapel(e, vm) is var (index, wx, wy))
        {
            vm.HoverImPdf(wx, vm.SeitenHoehe - wy, index);
        }
        if (_rahmenAb is { } ab)
        {
            var ziel = e.GetPosition(Stapel);
            // Der Rahmen bleibt auf seiner Seite.
            var ursprung = Ursprung(vm, _rahmenSeite);
            // Example: with a page origin of (0, 900) and a page width of 600, a pointer at x 650
            // is clamped to 600, and a y of 850 is clamped up to 900.
            ziel = new Point(Math.Clamp(ziel.X, ursprung.X, ursprung.X + vm.SeitenBreite),
                Math.Clamp(ziel.Y, ursprung.Y, ursprung.Y + vm.SeitenHoehe));
            var rahmen = this.FindControl<Border>("Aufziehrahmen")!;
            Canvas.SetLeft(rahmen, Math.Min(ab.X, ziel.X));
            Canvas.SetTop(rahmen, Math.Min(ab.Y, ziel.Y));
            rahmen.Width = Math.Abs(ziel.X - ab.X);
            rahmen.Height = Math.Abs(ziel.Y - ab.Y);
            // The rectangle stays hidden until it is wider or taller than 3, so a plain click
            // shows no rectangle.
            rahmen.IsVisible = rahmen.Width > 3 || rahmen.Height > 3;
            return;
        }
        if (_ziehenAb is not { } start)
        {
            return;
        }
        var jetzt = e.GetPosition(Scroller);
        // Each move scrolls by the distance since the last event. Resetting _ziehenAb afterwards
        // keeps the deltas incremental rather than measured from the press.
        Verschiebe(jetzt.X - start.X, jetzt.Y - start.Y);
        _ziehenAb = jetzt;
    }

    public void Verschiebe(double dx, double dy)
    {
        _haltSeite = false;
        // The offset moves opposite to the pointer, so dragging right scrolls left. It is clamped
        // at zero, for example an offset of 50 with dx 80 gives 0.
        Scroller.Offset = new Vector(Math.Max(0, Scroller.Offset.X - dx), Math.Max(0, Scroller.Offset.Y - dy));
    }
}
