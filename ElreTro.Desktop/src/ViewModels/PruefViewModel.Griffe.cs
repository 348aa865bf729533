/*
 * Handles pointer work on the table overlay of the review view: finding the handle under the
 * pointer, tracking a drag, and turning the release into a changed table draft that is passed to
 * ZeigeVorschau. It also turns a drawn rectangle into a new table or pattern frame, and builds the
 * context-menu entries for columns, borders and positions. ZieheGriff is expected on each move and
 * GriffLosgelassen at the end. Together they share _aktiverGriff, the pending drag coordinates
 * _ziehX/_ziehY and the draft _entwurf. Payment-code handles skip all of this and go to
 * BezahlCode.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using ElreTro.Betrieb;
using ElreTro.Pdf;
using ElreTro.Pipeline;
using System;
using System.Collections.Generic;
using System.Linq;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels
{
    public sealed partial class PruefViewModel : ViewModelBasis
    {
        /// <summary>
        /// Returns a handle only when x lies within 7 units of the bracket column. It then collects
        /// the start and end of every bracket and keeps those within 4 units of y, and the nearest
        /// one wins. End handles get distance MaxValue unless long text is active, so they can
        /// never match. Example: a bracket with Oben=300 and Unten=250 and y=298 gives the start of
        /// that block (distance 2).
        /// </summary>
        private TabellenGriff? KlammerGriffBei(double x, double y)
            => Tabellenbild is not null && Math.Abs(x - KlammerX) <= 7
                ? Klammern().SelectMany(k => new[] { (TabellenGriffArt.PositionsAnfang, k.Block.Nummer, Math.Abs(y - k.Oben)),
                    (TabellenGriffArt.PositionsEnde,   k.Block.Nummer,
                        Tabellenbild.LangtextAktiv ? Math.Abs(y - k.Unten) : double.MaxValue) })
                    .Where(t => t.Item3 <= 4).OrderBy(t => t.Item3)
                    .Select(t => new TabellenGriff(t.Item1, t.Item2)).FirstOrDefault()
                : null;

        public void TabellenHover(TabellenGriff? griff)
        {
            // Repeated hover events for the same handle cause no notification and no rebuild.
            if (Equals(_aktiverGriff, griff))
                return;
            _aktiverGriff = griff;
            Melde(nameof(BelegHinweis));
            BaueMarkierungen();
        }

        public void HebeSpalteHervor(SpaltenZeile? zeile)
        {
            // A highlight is not shown while a handle is active, so it cannot replace the markings
            // of a drag. Passing null clears the highlight.
            if (_aktiverGriff is not null || _hervorgehobeneSpalte == zeile?.Spalte.Name)
                return;
            _hervorgehobeneSpalte = zeile?.Spalte.Name;
            // Every column's flag is reset, so at most one column stays highlighted.
            foreach (var spalte in TabellenSpalten)
                spalte.IstHervorgehoben = spalte.Spalte.Name == _hervorgehobeneSpalte;
            BaueMarkierungen();
        }

        /// <summary>
        /// Gives the help text for the active handle, or an empty string when none is active. The
        /// default branch covers PositionsEnde; both position texts show the block number taken
        /// from griff.Index.
        /// </summary>
        public string GriffText => _aktiverGriff is not { } griff
            ? string.Empty
            : griff.Art switch
            {
                TabellenGriffArt.Oben => "Tabellenanfang: nach oben oder unten auf die Zeile mit den Spaltennamen ziehen.",
                TabellenGriffArt.Unten => "Tabellenende: auf die erste Zeile unter der letzten Position ziehen (z. B. „Summe“).",
                TabellenGriffArt.SeitenEnde => "Ende auf dieser Seite: über die Zeile ziehen, vor der die Tabelle hier endet (z. B. „Übertrag“). Gemerkt wird ihr Text – er gilt auf jeder Seite. Ganz nach unten = bis zum Seitenende.",
                TabellenGriffArt.FolgeAnfang => "Anfang auf dieser Seite: unter die Zeile ziehen, nach der die Tabelle beginnt (z. B. „Übertrag von Seite 1“). Gemerkt wird ihr Text – er gilt auf allen Folgeseiten.",
                TabellenGriffArt.Grenze => "Spaltengrenze: nach links oder rechts ziehen – sie rastet in der grünen Lücke ein. Rechtsklick: Grenze entfernen.",
                TabellenGriffArt.BezahlCode => "Bezahl-Code: an eine freie Stelle ziehen (violett = frei, rot = dort liegt schon etwas).",
                TabellenGriffArt.BezahlCodeGroesse => "Größe des Bezahl-Codes: an der Ecke ziehen (mindestens so groß, dass ihn jede Banking-App liest).",
                TabellenGriffArt.PositionsAnfang => $"Anfang von Position {griff.Index}: nach oben ziehen = Zeilen darüber vorn in die Bezeichnung nehmen (auch von der Position davor), nach unten = abgeben (Nur dieser Beleg).",
                _ => $"Ende von Position {griff.Index}: nach oben ziehen = Langtextzeilen weglassen, nach unten = Zeilen darunter dazunehmen (auch von der Position danach, nur dieser Beleg).",
            };

        public void ZieheGriff(TabellenGriff griff, double x, double y)
        {
            // Payment-code handles keep their own drag state, so they return before the table
            // draft is checked.
            if (griff.Art is TabellenGriffArt.BezahlCode or TabellenGriffArt.BezahlCodeGroesse)
            {
                BezahlCode.Ziehe(griff, x, y);
                return;
            }
            if (_entwurf is not { } entwurf)
                return;
            // Makes a drag that starts without a prior hover still count as the active handle for
            // the hint text.
            if (!Equals(_aktiverGriff, griff))
            {
                _aktiverGriff = griff;
                Melde(nameof(BelegHinweis));
            }
            switch (griff.Art)
            {
                // Larger y is higher on the page. On a single-page table the top edge stays at
                // least 8 units above the bottom. Example: Unten=100 and y=105 gives Oben=108.
                case TabellenGriffArt.Oben:
                    _entwurf = entwurf with { Oben = Math.Max(y, entwurf.KopfSeite == entwurf.EndeSeite ? entwurf.Unten + 8 : y) };
                    break;
                // Mirrors the top case: on one page the bottom stays at least 8 units below Oben.
                case TabellenGriffArt.Unten:
                    _entwurf = entwurf with { Unten = Math.Min(y, entwurf.KopfSeite == entwurf.EndeSeite ? entwurf.Oben - 8 : y) };
                    break;
                // The top and bottom edges change the draft live. Borders and text edges only
                // record the pointer here and are applied on release.
                case TabellenGriffArt.Grenze:
                    _ziehX = x;
                    break;
                default:
                    _ziehY = y;
                    break;
            }
            BaueMarkierungen();
        }

        public void GriffLosgelassen(TabellenGriff griff, bool gezogen = true)
        {
            if (griff.Art is TabellenGriffArt.BezahlCode or TabellenGriffArt.BezahlCodeGroesse)
            {
                BezahlCode.Losgelassen(gezogen);
                return;
            }
            if (_entwurf is not { } entwurf)
                return;
            // Reads the pending coordinates before clearing them, so the next drag starts fresh
            // even when this one returns early.
            var ziehX = _ziehX;
            var ziehY = _ziehY;
            _ziehX = _ziehY = null;
            _aktiverGriff = null;
            // A release without movement restores the last previewed draft. This undoes any live
            // top or bottom changes made during the drag.
            if (!gezogen)
            {
                _entwurf = _gezeigterEntwurf ?? entwurf;
                Melde(nameof(BelegHinweis));
                BaueMarkierungen();
                return;
            }
            switch (griff.Art)
            {
                case TabellenGriffArt.Oben:
                    // Moving the top edge drops the column borders, so they are found again for
                    // the new area.
                    ZeigeVorschau(entwurf with { Spalten = null }, null, false);
                    return;
                case TabellenGriffArt.Unten:
                    // Moving the bottom edge also resets how the rule ends and its stored lines,
                    // besides dropping the columns.
                    ZeigeVorschau(entwurf with
                    {
                        Spalten = null,
                        Regel = entwurf.Regel is null ? null : entwurf.Regel with { Ende = default(TabellenEndeArt), Zeilen = null },
                    }, null, false);
                    return;
                // Applies only if the border was actually moved. The new x is first snapped into a
                // gap, then the border at griff.Index is moved within the table width.
                case TabellenGriffArt.Grenze when ziehX is double grenzeX:
                {
                    var (links, rechts) = TabellenBreite(Seite);
                    ZeigeVorschau(entwurf with
                    {
                        Spalten = VerschiebeGrenze(entwurf.Spalten ?? Array.Empty<SpaltenGrenze>(), links, rechts, griff.Index, RasteEin(grenzeX), WerteHier),
                    }, null, false);
                    return;
                }
                case TabellenGriffArt.PositionsEnde when ziehY is double zielY:
                    AendereLangtextBis(griff.Index, zielY);
                    return;
                case TabellenGriffArt.SeitenEnde when ziehY is double zielY:
                    // The page-end and following-start edges are stored as a SeitenKante for the
                    // page in griff.Index at the dropped y.
                    ZeigeVorschau(MitKante(entwurf, new SeitenKante(SeitenKantenArt.Ende, griff.Index, zielY)), null, false);
                    return;
                case TabellenGriffArt.FolgeAnfang when ziehY is double zielY:
                    ZeigeVorschau(MitKante(entwurf, new SeitenKante(SeitenKantenArt.Anfang, griff.Index, zielY)), null, false);
                    return;
                case TabellenGriffArt.PositionsAnfang when ziehY is double zielY:
                    AenderePositionsAnfang(griff.Index, zielY);
                    return;
            }
            // Reached when the matching case had no recorded coordinate. Only the markings are
            // redrawn, to drop the drag display.
            BaueMarkierungen();
        }

        /// <summary>
        /// Snaps a border into the nearest gap on the current page. Gaps count if x lies within 6
        /// units beyond either side, and the one whose centre is nearest wins. Example: a gap
        /// 100–120 with x=97 gives 101.
        /// </summary>
        private double RasteEin(double x)
        {
            var (_, von, bis) = (Tabellenbild?.Luecken ?? Array.Empty<(int, double, double)>())
                .Where(l => l.Item1 == Seite && x >= l.Item2 - 6 && x <= l.Item3 + 6)
                .OrderBy(l => Math.Abs(x - (l.Item2 + l.Item3) / 2))
                .FirstOrDefault();
            // With no matching gap the default tuple (0, 0, 0) comes back, and x is kept
            // unchanged.
            if (bis <= von)
                return x;
            // Keeps the border 1 unit inside the gap, away from the text on either side.
            return Math.Clamp(x, von + 1, bis - 1);
        }

        public void TabelleAufgezogen(double x1, double y1, double x2, double y2)
        {
            if (_tabelle is null)
                return;
            // Treated as a pattern frame when framing was requested, or when a draft exists and
            // table drawing was not requested. Both flags are one-shot and get cleared.
            bool nurRahmen = _umrahmen || !_aufziehen && _entwurf is not null;
            _aufziehen = false;
            double oben = Math.Max(y1, y2);
            double unten = Math.Min(y1, y2);
            if (nurRahmen)
            {
                _umrahmen = false;
                var rahmen = new MusterRahmen(Seite, oben, unten, Math.Min(x1, x2), Math.Max(x1, x2));
                // Without a draft, the frame starts a draft that covers just the drawn rectangle
                // on this page.
                var basis = _entwurf ?? new TabellenEntwurf(Seite, oben, Seite, unten, null, null, null, null, null, null, null, null, null);
                ZeigeVorschau(basis with { Muster = rahmen }, null, false);
                return;
            }
            // A rectangle lower than PunktSchild is rejected with an error message instead of a
            // draft.
            if (oben - unten < PunktSchild)
            {
                Meldung = "Der Rahmen ist zu klein – bitte von der Überschrift bis unter die letzte Position ziehen.";
                MeldungIstFehler = true;
                MeldeTabelle();
                return;
            }
            // Keeps the table's rule but resets its ending and stored lines, because the new area
            // decides them again.
            var regel = _tabelle.Regel is null ? null : _tabelle.Regel with { Ende = default(TabellenEndeArt), Zeilen = null };
            var neu = new TabellenEntwurf(Seite, oben, Seite, unten, null, null, regel, null, null, null, null, null, null);
            // The preview only appears when ImRahmen returns false.
            if (!GedruckteSpaltenSicht.ImRahmen(neu))
                ZeigeVorschau(neu, null, false);
        }

        /// <summary>
        /// True inside a band 8 units high that begins 1 unit above the table's top edge and spans
        /// the table width. Example: oben=500 means y from 501 to 509. It is checked only on the
        /// page holding the table head.
        /// </summary>
        public bool IstSpaltenkopf(double x, double y)
        {
            if (_tabelle is null || BezahlCode.BezahlCodeSicht
                || _entwurf is not { } entwurf || entwurf.KopfSeite != Seite
                || TabellenHoehe(Seite) is not { } hoehe)
                return false;
            double oben = hoehe.Item1;
            var (links, rechts) = TabellenBreite(Seite);
            return y >= oben + 1 && y <= oben + 1 + 8 && x >= links && x <= rechts;
        }

        public IReadOnlyList<TabellenMenuePunkt> TabellenMenueBei(double x, double y, bool nurSpalte = false)
        {
            var punkte = new List<TabellenMenuePunkt>();
            if (_tabelle is null || BezahlCode.BezahlCodeSicht
                || _entwurf is not { } entwurf
                || TabellenHoehe(Seite) is not { } hoehe)
                return punkte;
            var (oben, unten) = hoehe;
            var (links, rechts) = TabellenBreite(Seite);
            IReadOnlyList<SpaltenGrenze> spalten = entwurf.Spalten ?? Array.Empty<SpaltenGrenze>();
            var abschnitte = Abschnitte(spalten, links, rechts, WerteHier);
            var grenzen = Grenzen(abschnitte);
            // The section index is the number of borders left of x. Example: borders at 150 and
            // 300 with x=200 give section 1. More than 2 units outside the table gives no section.
            SpaltenAbschnitt? abschnitt = x < links - 2 || x > rechts + 2 || abschnitte.Count == 0
                ? null
                : abschnitte[grenzen.Count(g => g < x)];
            bool gedruckt = TabelleGedruckt;
            bool mitPositionen = !nurSpalte;
            string? titel = abschnitt is null ? null : spalten.FirstOrDefault(sp => sp.Name == abschnitt.Name)?.Titel;

            // Column mode: a heading, one entry per meaning that is read (the current meaning is
            // checked), then "never read", and removal for named columns of tables that are not
            // printed.
            if (nurSpalte && abschnitt is not null)
            {
                punkte.Add(new TabellenMenuePunkt(
                    gedruckt && !string.IsNullOrWhiteSpace(titel) ? "Bedeutung der Spalte „" + Kurz(titel) + "“" : "Was steht in dieser Spalte?",
                    null, false, false));
                foreach (var (name, anzeige, _) in TabellenAnpassung.Spalten.Where(t => !IstNichtLesen(t.Item1)))
                {
                    punkte.Add(new TabellenMenuePunkt(anzeige, () =>
                    {
                        // If another column already holds the chosen meaning, it loses it, and
                        // _spaltenHinweis tells the user which column is now not read.
                        var verdraengt = spalten.FirstOrDefault(sp => sp.Name == name && sp.Name != abschnitt.Name);
                        _spaltenHinweis = verdraengt is null
                            ? null
                            : "„" + (string.IsNullOrWhiteSpace(verdraengt.Titel) ? TabellenAnpassungAnzeige(verdraengt.Name) : verdraengt.Titel) + "“ wird jetzt nicht gelesen.";
                        ZeigeVorschau(entwurf with { Spalten = SetzeBedeutung(spalten, abschnitt, name) }, null, false);
                    }, abschnitt.Name == name, false));
                }
                punkte.Add(new TabellenMenuePunkt(AktionsKatalog.Text(ObjektArt.Spalte, KatalogAktion.NieLesen), () =>
                {
                    _spaltenHinweis = null;
                    ZeigeVorschau(entwurf with { Spalten = SetzeBedeutung(spalten, abschnitt, "Ignorieren") }, null, false);
                }, IstNichtLesen(abschnitt.Name), false));
                if (abschnitt.Name != null && !gedruckt)
                {
                    punkte.Add(new TabellenMenuePunkt("Spalte entfernen", () =>
                    {
                        _spaltenHinweis = null;
                        ZeigeVorschau(entwurf with { Spalten = SetzeBedeutung(spalten, abschnitt, null) }, null, false);
                    }, false, false));
                }
            }

            // Column mode stops here. A click outside any section gives an empty list.
            if (nurSpalte)
            {
                // A split is offered only more than 4 units inside a named section, so a new
                // border never sits on an old one.
                if (abschnitt?.Name != null && x > abschnitt.Von + 4 && x < abschnitt.Bis - 4)
                {
                    punkte.Add(gedruckt
                        ? SpaltenAktion(KatalogAktion.HierTeilen, () => TeileSpalteBei(x, y), null)
                        : new TabellenMenuePunkt("Neue Spaltengrenze hier (rechts davon nicht lesen)", () => TeileSpalteBei(x, y), false, false));
                }
                int rechtsDavon = abschnitt is null ? -1 : abschnitte.IndexOf(abschnitt);
                // A merge with the right neighbour needs one to exist; rechtsDavon is also the
                // index of the border between the two.
                if (gedruckt && abschnitt?.Name != null && rechtsDavon + 1 < abschnitte.Count)
                {
                    punkte.Add(SpaltenAktion(KatalogAktion.MitRechterZusammenfuehren, () =>
                    {
                        _spaltenHinweis = null;
                        ZeigeVorschau(entwurf with { Spalten = EntferneGrenze(spalten, links, rechts, rechtsDavon, WerteHier) }, null, false);
                    }, null));
                }
                return punkte;
            }

            // The table menu applies only between the bottom edge and 1 unit above the top edge.
            if (y > oben + 1 || y < unten)
                return punkte;
            if (mitPositionen)
                PositionenMenueBei(punkte, entwurf, x, y, links, rechts);

            int naechste = Enumerable.Range(0, grenzen.Count)
                .OrderBy(i => Math.Abs(grenzen[i] - x))
                .DefaultIfEmpty(-1)
                .First();
            // Within 6 units of the nearest border, border actions win over the column actions of
            // the section beneath.
            if (naechste >= 0 && Math.Abs(grenzen[naechste] - x) <= 6)
            {
                punkte.Add(new TabellenMenuePunkt("Spaltengrenze", null, false, false));
                punkte.Add(new TabellenMenuePunkt(MitGeltung(gedruckt ? "Spalten hier zusammenführen" : "Spaltengrenze hier entfernen"), () =>
                {
                    _spaltenHinweis = null;
                    ZeigeVorschau(entwurf with { Spalten = EntferneGrenze(spalten, links, rechts, naechste, WerteHier) }, null, false);
                }, false, false));
            }
            else if (abschnitt?.Name != null && x > abschnitt.Von + 4 && x < abschnitt.Bis - 4)
            {
                punkte.Add(new TabellenMenuePunkt("Spalte", null, false, false));
                punkte.Add(gedruckt
                    ? SpaltenAktion(KatalogAktion.HierTeilen, () => TeileSpalteBei(x, y), MitGeltung)
                    : new TabellenMenuePunkt(MitGeltung("Neue Spaltengrenze hier (rechts davon nicht lesen)"), () => TeileSpalteBei(x, y), false, false));
                int index = abschnitte.IndexOf(abschnitt);
                if (gedruckt && index + 1 < abschnitte.Count)
                {
                    punkte.Add(SpaltenAktion(KatalogAktion.MitRechterZusammenfuehren, () =>
                    {
                        _spaltenHinweis = null;
                        ZeigeVorschau(entwurf with { Spalten = EntferneGrenze(spalten, links, rechts, index, WerteHier) }, null, false);
                    }, MitGeltung));
                }
            }

            // The closing hint on scope is added only if at least one entry is not a heading.
            if (mitPositionen && punkte.Any(p => !p.IstUeberschrift))
                punkte.Add(new TabellenMenuePunkt(IstLayoutModus ? NurDieserBelegHinweis : TabelleGiltHinweis, null, false, true));
            return punkte;
        }
    }
}
