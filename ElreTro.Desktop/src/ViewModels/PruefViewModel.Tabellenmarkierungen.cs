/*
 * Builds the on-page overlays that show, for one page, how the table is being read. It darkens
 * everything outside the table, then adds column boundaries, column fills and header tabs,
 * per-position outlines, brackets and warnings, unassigned rows, the omission proposal, the
 * net-sum check, and the drag grips for the table's start and end. Flat rectangles go into
 * Markierungen and vector shapes go through Fuege or Formen. Drag state from _aktiverGriff, _ziehX
 * and _ziehY only affects the page equal to Seite, where it replaces stored positions with the
 * live pointer position.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Page coordinates grow upwards, so oben is greater than unten throughout; every overlay for
    /// the page is appended in a single pass.
    /// </summary>
    private void BaueTabellenMarkierungen(int seite)
    {
        // Nothing is drawn when there is no table, or when TabellenHoehe gives no vertical span
        // for this page.
        if (_tabelle is null || TabellenHoehe(seite) is not (var oben, var unten)) return;

        var entwurf = _entwurf;
        var (von, bis) = TabellenBreite(seite);
        var bild = Tabellenbild;
        var kopf = seite == entwurf.KopfSeite;

        // Coordinates grow upwards: the header tab strip sits just above the table top, and on the
        // header page the columns reach 12 points above that strip, otherwise 2 points above the
        // top.
        var kopfOben = oben + 1d;
        // Example: with oben 500 the tab strip runs from 501 to 509, and the columns start at 521
        // on the header page and at 502 elsewhere.
        var kopfUnten = kopfOben + 8d;
        var spaltenOben = kopf ? kopfUnten + 12d : oben + 2d;

        // Oberhalb der Spalten und unterhalb der Tabelle abdunkeln.
        if (spaltenOben < SeitenHoehe)
            Markierungen.Add(Abgedunkelt(seite, spaltenOben, SeitenHoehe));

        // Both guards skip a shade whose height would be zero or negative, which happens when the
        // columns reach the page top or the table reaches the page bottom.
        if (unten - 2 > 0)
            Markierungen.Add(Abgedunkelt(seite, 0, unten - 2));

        // Zu schmale Lücken zwischen zwei Spalten kennzeichnen.
        var gassen = bild?.Gassen.Where(g => g.Seite == seite).ToList() ?? [];

        // Narrow gaps get a 35 % yellow fill without a border, so the page text stays readable
        // beneath it.
        foreach (var gasse in gassen.Where(g => g.Eng))
        {
            Markierungen.Add(new MarkierungsRahmen(
                new Markierung(seite, gasse.Von, gasse.Unten, gasse.Bis - gasse.Von, gasse.Oben - gasse.Unten),
                SeitenHoehe, GasseGelb,
                "Sehr schmale Lücke – hier bitte prüfen, ob die Spalten richtig getrennt sind.",
                position: false)
            {
                Dicke = new Thickness(0),
                Fuellung = Farbe(GasseGelb, 0.35),
            });
        }

        var abschnitte = AktuelleAbschnitte(seite);
        // Grenzen yields one x per boundary between sections, and its list index is the Index a
        // Grenze grip carries while it is dragged.
        var linien = Grenzen(abschnitte);

        // Die senkrechten Strecken, über die die Spaltengrenzen gezeichnet werden. Ohne Lücken die ganze Tabelle.
        var strecken = gassen.Select(g => (g.Unten, g.Oben)).Distinct().ToList();
        // Distinct keeps spans shared by several gaps from being drawn twice.
        if (strecken.Count == 0) strecken.Add((unten, oben));

        for (var i = 0; i < linien.Count; i++)
        {
            // A line counts as being dragged only on the displayed page, for a Grenze grip whose
            // index matches this line; its x then follows the pointer.
            var ziehen = seite == Seite && _aktiverGriff is { Art: TabellenGriffArt.Grenze } griff && griff.Index == i;
            var x = ziehen && _ziehX is { } zx ? zx : linien[i];
            var farbe = ziehen ? Aktiv : TabellenFarbe;

            // Idle boundaries are dashed once per span, so they appear only where gaps exist.
            if (ziehen)
                // Eine gezogene Linie reicht über die ganze Tabelle
                Fuege(Linie(x, oben, x, unten), farbe, 2.2);
            else
                foreach (var (u, o) in strecken)
                    Fuege(Linie(x, o, x, u), farbe, 1.1, gestrichelt: true);

            // Die Griffe nur auf der Seite mit dem Tabellenkopf.
            if (kopf)
                Fuege(new PolylineGeometry(
                    [new Point(x - 3.5, Y(kopfUnten)), new Point(x + 3.5, Y(kopfUnten)), new Point(x, Y(kopfOben))],
                    true),
                    farbe, 0.5, farbe, 1,
                    tipp: "Spaltengrenze – nach links oder rechts ziehen");
        }

        // Jede gelesene Spalte bekommt eine farbige Fläche.
        foreach (var feld in abschnitte.Where(a => a.Name is not null))
            foreach (var (u, o) in strecken)
                Markierungen.Add(new MarkierungsRahmen(
                    new Markierung(seite, feld.Von + 1, u, Math.Max(0.5, feld.Bis - feld.Von - 2), o - u),
                    SeitenHoehe, SpaltenFarbe(feld.Name!), $"Spalte „{TabellenAnpassungAnzeige(feld.Name!)}“",
                    position: false)
                {
                    // The fill has no border and sits at 13 % opacity. Its area is inset 1 point
                    // on each side with a minimum width of 0.5, so a section from 100 to 150
                    // covers 101 to 149.
                    Dicke = new Thickness(0),
                    Fuellung = Farbe(SpaltenFarbe(feld.Name!), 0.13),
                });

        // Die Reiter über den Spalten gibt es nur auf der Seite des Kopfes. Ungelesene Spalten sind blass.
        var spaltenkopf = entwurf.Spalten;

        if (kopf)
            foreach (var a in abschnitte)
            {
                // A section counts as read only when it has a name that IstNichtLesen does not
                // reject; unnamed sections are labelled "nicht lesen" and drawn grey.
                var gelesen = a.Name is not null && !IstNichtLesen(a.Name);
                var kennung = a.Name is null ? "nicht lesen" : TabellenAnpassungAnzeige(a.Name);
                // The printed header title is looked up by name ignoring case; without a match the
                // tooltip falls back to the display name.
                var spalte = spaltenkopf?.FirstOrDefault(s => string.Equals(s.Name, a.Name, StringComparison.OrdinalIgnoreCase));
                var titel = spalte?.Titel;
                var farbe = a.Name is null ? Grau : SpaltenFarbe(a.Name);
                // The tab is 1.5 narrower than its section and shifted by 0.75, which leaves a
                // small gap between neighbouring tabs.
                var reiterBreite = a.Bis - a.Von - 1.5;

                var tipp = !string.IsNullOrWhiteSpace(titel)
                    ? $"Spalte „{titel}“ (gelesen als: {kennung})"
                    : $"Spalte „{kennung}“";
                // Tabs of unread columns are drawn at 0.75 opacity instead of 1.
                Markierungen.Add(MarkierungsRahmen.Reiter(
                    new Markierung(seite, a.Von + 0.75, kopfOben, reiterBreite, 4),
                    SeitenHoehe,
                    farbe,
                    string.Empty,
                    !gelesen
                        ? $"{(string.IsNullOrWhiteSpace(titel) ? "Diese Spalte" : $"Spalte „{titel}“")} wird nicht gelesen – anklicken, um die Bedeutung zu wählen."
                        : $"{tipp} – anklicken, um die Bedeutung zu wählen.",
                    gelesen ? 1 : 0.75));
            }

        // This is null when there is no image, which the pattern on the next condition treats as
        // "no rows".
        var zeilen = bild?.Positionen.SelectMany(p => p.Zeilen).Where(z => z.Seite == seite).ToList();

        // Ohne eigene Spalte für die Artikelnummer wird sie aus der Bezeichnung gelesen.
        if (kopf && zeilen is { Count: > 0 } && abschnitte.All(a => a.Name != "Pos"))
        {
            // The tab spans all rows on the page, padded by 2 points on each side.
            var links = zeilen.Min(z => z.Links) - 2;
            var rechts = zeilen.Max(z => z.Rechts) + 2;

            // The width is at least 22 points so the tab stays clickable over very narrow rows.
            Markierungen.Add(MarkierungsRahmen.Reiter(
                new Markierung(seite, links, kopfOben, Math.Max(rechts - links, 22), 4),
                SeitenHoehe, SpaltenFarben["Pos"], string.Empty,
                "Artikelnummer – wird getrennt von der Bezeichnung gelesen."));
        }

        foreach (var block in bild?.Positionen ?? [])
        {
            // Each block is filtered to this page, because a position can continue over a page
            // break.
            var zeilenAufSeite = block.Zeilen.Where(z => z.Seite == seite).ToList();

            // Fenster: Bezeichnung und Langtext, wie sie übernommen werden.
            foreach (var abschnitt in Abschnitte(zeilenAufSeite.Where(z => z.Rolle is ZeilenRolle.Bezeichnung or ZeilenRolle.Langtext).Select(z => (z.Links, z.Oben, z.Rechts, z.Unten)).ToList()))
                Formen.Add(new TabellenForm
                {
                    Geometrie = Geometry.Parse(Kontur(abschnitt, 2, 3)),
                    Strich = Farbe(Langtextblau, 1),
                    Dicke = 1.2,
                    Fuellung = Farbe(Langtextblau, 0.07),
                    Tipp = $"Position {block.Nummer}: Bezeichnung und Langtext, wie sie übernommen werden",
                });

            foreach (var zeile in zeilenAufSeite.Where(z => z.Rolle == ZeilenRolle.Artikelnummer))
                Fuege(Rechteck(zeile.Links - 2, zeile.Unten, zeile.Rechts + 2, zeile.Oben, 2.5),
                    SpaltenFarben["Pos"], 1.2, SpaltenFarben["Pos"], 0.08, tipp:
                    $"Artikelnummer der Position {block.Nummer}: {zeile.Text} – eigenes Feld der E-Rechnung, nicht Teil der Bezeichnung");

            // Discount rows are stroked in orange with a fill in the drag colour, which sets them
            // apart from item numbers.
            foreach (var zeile in zeilenAufSeite.Where(z => z.Rolle == ZeilenRolle.Rabatt))
                Fuege(Rechteck(zeile.Links - 2, zeile.Unten, zeile.Rechts + 2, zeile.Oben, 2.5),
                    "#EA580C", 1.2, Aktiv, 0.08, tipp: $"Rabatt der Position {block.Nummer}: {zeile.Text}");

            // The warning appears only on the page that holds the position's amount.
            if (block.HatWarnung && block.Betrag is { } betrag && betrag.Seite == seite)
            {
                Fuege(Rechteck(betrag.X - 2, betrag.Y, betrag.X + betrag.Breite + 2, betrag.Y + betrag.Hoehe, 2),
                    Warnrot, 1.6, tipp: $"Position {block.Nummer}: {block.Warnung}");

                // Die Bemerkung steht links vom Betrag, jenseits der Pfeilzone.
                var breite = Math.Min(260, block.Warnung.Length * 4.1 + PunktSchild);
                // Example: a 40-character warning is 164 + PunktSchild wide (capped at 260). It is
                // placed left of the amount beyond the arrow zone, but never starts left of the
                // table's left edge von.
                var links = Math.Max(von, betrag.X - breite - PfeilZone);

                Markierungen.Add(new MarkierungsRahmen(
                    new Markierung(seite, links, betrag.Y - 0.5, breite, Math.Max(PunktSchild, betrag.Hoehe + 1)),
                    SeitenHoehe, Warnrot, $"Position {block.Nummer}: {block.Warnung}",
                    position: false)
                {
                    // Unlike the other frames, the warning box keeps a 1-point border and carries
                    // its text as a visible label.
                    Dicke = new Thickness(1),
                    Fuellung = Farbe("#FEE2E2"),
                    Beschriftung = $"⚠ {block.Warnung}",
                    BeschriftungFarbe = Farbe("#991B1B"),
                    BeschriftungGroesse = 7.5,
                });
            }
        }

        // Die Klammern der Positionen mit ihren Griffen für Anfang und Ende.
        var kastenX = KlammerXAuf(seite);

        foreach (var (position, anfang, ende) in KlammernAuf(seite))
        {
            // The grip only counts when it is dragged on the displayed page and its Index equals
            // this position's number; for these grips the index is the position number, not a list
            // position.
            var gezogen = seite == Seite
                          && _aktiverGriff is { Art: TabellenGriffArt.PositionsAnfang or TabellenGriffArt.PositionsEnde } griff
                          && griff.Index == position.Nummer
                ? _aktiverGriff
                : null;
            var zieht = gezogen is not null;
            var farbe = zieht ? Aktiv : position.HatWarnung ? Warnrot : TabellenFarbe;

            // While a start or end grip is dragged, only that end follows _ziehY; the other end
            // keeps its stored value.
            var yu = gezogen?.Art == TabellenGriffArt.PositionsEnde && _ziehY is { } ze ? ze : ende;
            var yo = gezogen?.Art == TabellenGriffArt.PositionsAnfang && _ziehY is { } za ? za : anfang;

            // Einzeilige Positionen ohne Warnung treten zurück.
            var deckkraft = position.MehrZeilig || position.HatWarnung || zieht ? 1 : 0.45;

            // Min and Max keep the bar upright when a dragged start passes its end. The 1-point
            // inset leaves room for the grips at both ends.
            Fuege(Rechteck(kastenX - 1.25, Math.Min(yo, yu) + 1, kastenX + 1.25, Math.Max(yo, yu) - 1, 1),
                farbe, 0.5, farbe, 1, false, "", deckkraft);

            // The start grip is always drawn. The end grip appears only when Langtext is active,
            // because only then can an end differ from the start rows.
            Fuege(Rechteck(kastenX - 3.5, yo - 1.5, kastenX + 3.5, yo + 1.5, 1),
                farbe, 1, "#FFFFFF", 1, false,
                $"Anfang von Position {position.Nummer} – nach oben oder unten ziehen", deckkraft);

            if (bild?.LangtextAktiv == true)
                Fuege(Rechteck(kastenX - 3.5, yu - 1.5, kastenX + 3.5, yu + 1.5, 1),
                    farbe, 1, "#FFFFFF", 1, false,
                    $"Ende von Position {position.Nummer} – nach oben oder unten ziehen", deckkraft);

            // Die Nummer nur auf der Seite, auf der die Position beginnt.
            if (position.Kopf.Seite != seite && (position.Zeilen is not { Count: > 0 } teile || teile[0].Seite != seite))
                continue;

            // The number tab is placed 15 points left of the bracket, at the stored start anfang,
            // so it does not move while the start is dragged.
            Markierungen.Add(MarkierungsRahmen.Reiter(
                new Markierung(seite, kastenX - 15, anfang - 9, PunktSchild, 9),
                SeitenHoehe, farbe, position.Nummer.ToString(Inv),
                $"Position {position.Nummer}"));
        }

        // Zeilen, die zu keiner Position gehören.
        var freie = bild?.Freie.Where(z => z.Seite == seite) ?? [];

        // freie is empty when there is no image, so the null-forgiving bild! in the tooltip is
        // only reached when bild exists.
        foreach (var streifen in freie)
            Fuege(Rechteck(streifen.Links - 2, streifen.Unten, streifen.Rechts + 2, streifen.Oben, 2),
                Grau, 1, "#FFFFFF", 0.35, gestrichelt: true,
                tipp: bild!.LangtextAktiv
                    ? "Wird nicht übernommen – Rechtsklick: als Langtext zur Position darüber nehmen."
                    : "Wird nicht übernommen (Langtext ist beim Drucker ausgeschaltet).");

        if (HatTabellenVorschlag && bild?.Vorschlag is { } vorschlag)
        {
            var sichtbar = vorschlag.Zeilen.Where(z => z.Seite == seite).ToList();

            if (sichtbar.Count > 0)
            {
                // The proposal box is the bounding box of its rows on this page, padded 4 points
                // sideways and 1.5 points vertically; the "Weglassen?" tab sits 4 points to its
                // right, top-aligned.
                var vorschlagLinks = sichtbar.Min(z => z.Links) - 4;
                var vorschlagRechts = sichtbar.Max(z => z.Rechts) + 4;
                var vorschlagOben = sichtbar.Max(z => z.Oben) + 1.5;
                var vorschlagUnten = sichtbar.Min(z => z.Unten) - 1.5;

                Fuege(Rechteck(vorschlagLinks, vorschlagUnten, vorschlagRechts, vorschlagOben, 3),
                    GestricheltGrau, 1.2, "#FFFFFF", 0.45, gestrichelt: true,
                    tipp: "Vorschlag: solche Zeilen immer weglassen – rechts „Ja“ oder „Nein“ wählen.");

                Markierungen.Add(MarkierungsRahmen.Reiter(
                    new Markierung(seite, vorschlagRechts + 4, vorschlagOben - PunktSchild, 64, PunktSchild),
                    SeitenHoehe, GestricheltGrau, "Weglassen?",
                    "Vorschlag: solche Zeilen immer weglassen – rechts „Ja“ oder „Nein“ wählen."));
            }
        }

        // Summenprobe: die gelesenen Positionszeilen gegen den bekannten Nettobetrag.
        var netto = _ansicht.Felder.FirstOrDefault(f => f.Schluessel == "NettoSumme")?.Stelle;

        if (netto is not null && netto.Seite == seite)
        {
            var kultur = CultureInfo.GetCultureInfo("de-DE");
            // Discount positions (IstNachlass) are left out, and surcharges and deductions are
            // added, so the total is comparable to the net figure on the document.
            var gesamt = Positionen.Where(p => !p.IstNachlass).Sum(p => p.Position.Gesamt)
                         + _ansicht.ZuUndAbschlaege.Sum(p => p.Wert);
            // Any position warning makes the box red, even when SummenProbeOk holds; the message
            // then reports how many positions need checking instead of a tick.
            var passt = SummenProbeOk && Tabellenbild?.Positionen.Any(p => p.HatWarnung) != true;

            var offen = Tabellenbild?.Positionen.Count(p => p.HatWarnung) ?? 0;
            // German formatting, so 1234.5 reads "1.234,50".
            var meldung = $"Σ gelesen {gesamt.ToString("N2", kultur)}"
                          + (SummenProbeOk
                              ? (offen > 0 ? $" – {offen} prüfen" : " ✓ passt zum Netto laut Beleg")
                              : " ✗ passt nicht zum Netto laut Beleg");

            Fuege(Rechteck(netto.X - 2.5, netto.Y - 1.5, netto.X + netto.Breite + 2.5, netto.Y + netto.Hoehe + 1.5, 2.5),
                passt ? "#16A34A" : Warnrot, 1.6, passt ? "#22C55E" : Warnrot, 0.10,
                tipp: $"{meldung} – Summe der gelesenen Positionen (mit Zu- und Abschlägen) gegen das Netto laut Beleg");
        }

        // Auf Folgeseiten mit wiederholter Überschrift den Anfang der Tabelle zeigen.
        if (!kopf && seite > entwurf.KopfSeite && KopfAufSeite(seite) && _tabelle.Bereich.Any(r => r.Seite == seite))
        {
            // This marks the start on follow pages whose header repeats. Such pages get no
            // FolgeAnfang grip below, which requires the header to be absent.
            Fuege(Linie(von, oben, bis, oben), TabellenFarbe, 1, gestrichelt: true, tipp: "");

            // The tab sits in the left margin, ending 1 point before von. For example, von 70
            // gives a tab from 14 that is 55 wide, while von 40 clamps to 2 and gives a width of
            // 37.
            var rechts = Math.Max(2d, von - 56);

            Markierungen.Add(MarkierungsRahmen.Reiter(
                new Markierung(seite, rechts, oben - 5.75, von - rechts - 1, 11.5),
                SeitenHoehe, TabellenFarbe, "Anfang",
                $"Hier beginnt die Tabelle auf Seite {seite} – an ihrer Überschrift, die sich wiederholt. " +
                $"Den Anfang ziehen Sie auf Seite {entwurf.KopfSeite}; " +
                "wie die Tabelle auf weiteren Seiten weitergeht, steht im Menü an „Anfang“ dort."));
        }

        // Die Griffe für Anfang und Ende der Tabelle, jeweils mit einem Zeiger im Seitenrand.
        foreach (var art in new[] { TabellenGriffArt.Oben, TabellenGriffArt.Unten, TabellenGriffArt.FolgeAnfang, TabellenGriffArt.SeitenEnde })
        {
            // Oben appears on the header page and Unten on the end page. FolgeAnfang appears on
            // table pages without a repeated header, and SeitenEnde (the default arm) on every
            // page before the end page.
            var zeigt = art switch
            {
                TabellenGriffArt.Oben       => entwurf.KopfSeite == seite,
                TabellenGriffArt.Unten      => entwurf.EndeSeite == seite,
                TabellenGriffArt.FolgeAnfang => !KopfAufSeite(seite) && _tabelle.Bereich.Any(r => r.Seite == seite),
                _                           => seite < entwurf.EndeSeite,
            };

            if (!zeigt) continue;

            // Oben and Unten exist once per table, so a matching kind is enough. The per-page
            // grips must also carry this page as their Index.
            var zeitweise = seite == Seite && _aktiverGriff is { } griff && griff.Art == art
                            && (art is TabellenGriffArt.Oben or TabellenGriffArt.Unten || griff.Index == seite);
            var istAnfang = art is TabellenGriffArt.Oben or TabellenGriffArt.FolgeAnfang;
            // Start grips sit on the table top and end grips on its bottom. An active grip is
            // drawn solid and thicker, an idle one dashed.
            var y = istAnfang ? oben : unten;
            var farbe = zeitweise ? Aktiv : TabellenFarbe;

            Fuege(Linie(von, y, bis, y), farbe, zeitweise ? 2.5 : 1.2, gestrichelt: !zeitweise);

            var rechts = Math.Max(2d, von - 56);

            Markierungen.Add(MarkierungsRahmen.Reiter(
                new Markierung(seite, rechts, y - 5.75, von - rechts - 1, 11.5),
                SeitenHoehe, farbe, istAnfang ? "Anfang ↕" : "Ende ↕",
                RandTipp(art)));
        }
    }
}
