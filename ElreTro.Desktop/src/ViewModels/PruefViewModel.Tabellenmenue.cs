/*
 * Builds the context menu for a click on the table view and provides the drawing helpers for the
 * page overlay. PositionenMenueBei looks in turn at the position bracket under the click, a
 * long-text line, a title line of a position, and a free line. Each match adds a header entry plus
 * actions whose lambdas capture the hit objects and act when chosen. Abschnitte and Kontur turn
 * row rectangles, in page coordinates with y growing upward, into grouped sections and a rounded
 * outline path, while Y flips values for screen drawing.
 */
using System.Linq;
using Avalonia;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Extraction;
namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Appends to the caller's list and returns that same list, so every section whose test matches
    /// contributes in the order shown. x and y are page coordinates, and links and rechts are the
    /// horizontal bounds used for a pattern frame.
    /// </summary>
    private List<TabellenMenuePunkt> PositionenMenueBei(List<TabellenMenuePunkt> punkte, TabellenEntwurf e, double x, double y, double links, double rechts)
    {
        // Finds the first bracket whose vertical span holds y, with one unit of slack. With no
        // match the default tuple leaves block null, and the bracket section is skipped.
        var (block, obenBlock, untenBlock) = KlammernAuf(Seite).FirstOrDefault(k => y <= k.Oben + 1 && y >= k.Unten - 1);
        // Per-position actions come only from a real, non-draft position with the same number, and
        // never while a preview is shown.
        var echt = block == null || _vorschauAktiv
            ? null : Positionen.FirstOrDefault(p => p.Position.Nummer == block.Nummer && !p.IstEntwurf);
        var aktionen = echt != null ? PositionsMenue(echt) : Array.Empty<TabellenMenuePunkt>();
        // The header is only worth adding when at least one entry can follow it.
        if (block != null && (PositionUmrahmenSichtbar || aktionen.Count > 0))
        {
            punkte.Add(new TabellenMenuePunkt($"Position {block.Nummer}"));
            punkte.AddRange(aktionen);
            if (PositionUmrahmenSichtbar)
            {
                var blk = block;
                // The pattern frame is drawn 1.5 units inside the bracket's top and bottom and
                // spans the given horizontal bounds.
                punkte.Add(new TabellenMenuePunkt(MitGeltung("Muster für alle Positionen"), () =>
                {
                    _spaltenHinweis = $"Position {blk.Nummer} ist das Muster – alle Positionen werden so gelesen.";
                    ZeigeVorschau(e with
                    {
                        Muster = new MusterRahmen(Seite, obenBlock + 1.5, untenBlock - 1.5, links, rechts),
                    });
                }));
            }
        }
        if (Tabellenbild is { LangtextAktiv: true } bild)
        {
            // Takes the first long-text line under the click. A missing hit gives a default tuple
            // whose Block is null, which the next check relies on.
            var treffer = bild.Positionen.SelectMany(b => b.Zeilen.Select(z => (Block: b, Zeile: z))).FirstOrDefault(t =>
                t.Zeile.Rolle == ZeilenRolle.Langtext && TrifftZeile(t.Zeile, Seite, x, y));
            if (treffer.Block != null)
            {
                punkte.Add(new TabellenMenuePunkt("Zeile „" + Kurz(treffer.Zeile.Text) + "“"));
                punkte.Add(ZeilenAktion(KatalogAktion.Weglassen, "",
                    () => AendereLangtext(treffer.Block.Nummer, new[] { treffer.Zeile }, [])));
                var folgende = BlockDarunter(treffer.Zeile);
                // Moving a position's start here needs a different block below the line that has
                // an anchor on this page. The new start sits half a unit above the line's top.
                if (folgende != null && folgende.Nummer != treffer.Block.Nummer && AnfangAuf(folgende, Seite) is { })
                {
                    punkte.Add(new TabellenMenuePunkt($"Position {folgende.Nummer} beginnt hier", () => AenderePositionsAnfang(folgende.Nummer, treffer.Zeile.Oben + .5)));
                }
                if (folgende != null && folgende.Nummer != treffer.Block.Nummer && _ansicht.Vorlage.Length > 0)
                {
                    punkte.Add(new TabellenMenuePunkt("Text zwischen Positionen zur Position darunter", MerkeTextZurPositionDarunter));
                }
                // Only the text before the first colon is tested. A line without a colon is tested
                // whole, for example "Zulage: 5 %" gives "Zulage".
                var wort = treffer.Zeile.Text.Split(':')[0];
                if (PositionsRegeln.Anfang(wort) is { } anfang)
                {
                    punkte.Add(new TabellenMenuePunkt("Alle Zeilen „" + anfang + " …“ weglassen", () => UebernimmLangtextRegel([anfang])));
                }
            }
        }
        // The property pattern on Block rejects the default tuple, so this branch runs only when a
        // title line was actually hit.
        if (Tabellenbild is { } bild2 && bild2.Positionen.SelectMany(b => TitelZeilen(b, Seite).Select(z => (Block: b, Zeile: z)))
                .FirstOrDefault(t => TrifftZeile(t.Zeile, Seite, x, y)) is { Block: { } } zeileOben)
        {
            // Keeps the hit title line and every title line above it, with half a unit of
            // tolerance. The hit line always qualifies, so abgeben[0] exists.
            var abgeben = TitelZeilen(zeileOben.Block, Seite)
                .Where(z => z.Oben >= zeileOben.Zeile.Oben - .5).ToList();
            punkte.Add(new TabellenMenuePunkt($"Zeile „{Kurz(zeileOben.Zeile.Text)}“ (Position {zeileOben.Block.Nummer})"));
            if (LangtextDarueber(bild2, zeileOben.Block, abgeben[0]) is { } davor)
            {
                punkte.Add(ZeilenAktion(KatalogAktion.ZurPositionDarueber, $" ({davor.Nummer})",
                    () => GibVornAb(zeileOben.Block.Nummer, abgeben, davor.Nummer)));
            }
            punkte.Add(ZeilenAktion(KatalogAktion.Weglassen, "", () => GibVornAb(zeileOben.Block.Nummer, abgeben, null)));
        }
        // Free lines belong to no position, so they can be given to the nearest block above or
        // below.
        if (Tabellenbild is { } bild3 && bild3.Freie.FirstOrDefault(z => TrifftZeile(z, Seite, x, y)) is { } frei)
        {
            var darueber = BlockDarueber(frei);
            var darunter = BlockDarunter(frei);
            if (darueber != null || darunter != null)
            {
                punkte.Add(new TabellenMenuePunkt("Zeile „" + Kurz(frei.Text) + "“"));
            }
            if (darunter != null)
            {
                punkte.Add(new TabellenMenuePunkt($"Vorn in die Bezeichnung von Position {darunter.Nummer}", () => NimmZurBezeichnung(darunter.Nummer, frei, true)));
            }
            // Offered only when more than one line lies between the block's anchor and the click.
            if (darunter != null && AnfangAuf(darunter, Seite) is { } u && ZeilenDarueber(bild3, darunter, u, frei.Oben + .5).Count > 1)
            {
                punkte.Add(new TabellenMenuePunkt($"Position {darunter.Nummer} beginnt hier (mit den Zeilen bis dahin)", () => AenderePositionsAnfang(darunter.Nummer, frei.Oben + .5)));
            }
            if (darueber != null)
            {
                if (bild3.LangtextAktiv)
                {
                    punkte.Add(ZeilenAktion(KatalogAktion.ZurPositionDarueber, $" ({darueber.Nummer})",
                        () => AendereLangtext(darueber.Nummer, [], [frei])));
                }
                punkte.Add(new TabellenMenuePunkt($"Hinten an die Bezeichnung von Position {darueber.Nummer}", () => NimmZurBezeichnung(darueber.Nummer, frei, false)));
            }
        }
        return punkte;
    }
    /// <summary>
    /// In layout mode the label says that the action applies to the layout.
    /// </summary>
    private string MitGeltung(string text) => IstLayoutModus ? text + " · fürs Layout" : text;
    /// <summary>
    /// Caps labels at 32 characters: a 40-character text becomes its first 31 characters plus "…".
    /// </summary>
    internal static string Kurz(string text) => text.Length > 32 ? text[..31] + "…" : text;
    /// <summary>
    /// Labels come from the column catalog entry. The optional wort can reword that text, and
    /// shortcut key and tip are copied over.
    /// </summary>
    private static TabellenMenuePunkt SpaltenAktion(KatalogAktion aktion, System.Action ausfuehren, Func<string, string>? wort = null)
    {
        var eintrag = AktionsKatalog.Eintrag(ObjektArt.Spalte, aktion);
        var text = wort?.Invoke(eintrag.Text) ?? eintrag.Text;
        return new TabellenMenuePunkt(text, ausfuehren) { Taste = eintrag.Taste, Tipp = eintrag.Hinweis };
    }
    private static TabellenMenuePunkt ZeilenAktion(KatalogAktion aktion, string zusatz, System.Action ausfuehren)
    {
        var eintrag = AktionsKatalog.Eintrag(ObjektArt.ZeileOhnePosition, aktion);
        return new TabellenMenuePunkt(eintrag.Text + zusatz, ausfuehren) { Tipp = eintrag.Hinweis };
    }
    /// <summary>
    /// Vertical hit is exact, while horizontally the line counts four units wider on each side.
    /// </summary>
    private static bool TrifftZeile(ZeilenStueck z, int seite, double x, double y) =>
        z.Seite == seite && y >= z.Unten && y <= z.Oben && x >= z.Links - 4 && x <= z.Rechts + 4;
    /// <summary>
    /// Each block's start is its highest line on its first page, with the head rectangle added as a
    /// line so blocks without lines still count. The result is the nearest start on a later page,
    /// or one on the same page lying below the line with one unit of slack.
    /// </summary>
    private PositionsBlock? BlockDarunter(ZeilenStueck zeile) =>
        Tabellenbild?.Positionen.Select(b => (Block: b, Zeile: b.Zeilen
                .Append(new ZeilenStueck(b.Kopf.Seite, b.Kopf.X, b.Kopf.X + b.Kopf.Breite, b.Kopf.Y, b.Kopf.Y + b.Kopf.Hoehe, ZeilenRolle.Bezeichnung, ""))
                .OrderBy(z => z.Seite).ThenByDescending(z => z.Oben).First()))
            .Where(t => t.Zeile.Seite > zeile.Seite || t.Zeile.Seite == zeile.Seite && t.Zeile.Oben < zeile.Unten + 1)
            .OrderBy(t => t.Zeile.Seite).ThenByDescending(t => t.Zeile.Oben).Select(t => t.Block).FirstOrDefault();
    /// <summary>
    /// Keeps heads on earlier pages or above the line's top, less one unit. Sorting by page, then Y
    /// falling, puts the nearest head last. For example, heads at 700 and 650 above a line topping
    /// at 600 give 650.
    /// </summary>
    private PositionsBlock? BlockDarueber(ZeilenStueck zeile) =>
        Tabellenbild?.Positionen
            .Where(b => b.Kopf.Seite < zeile.Seite || b.Kopf.Seite == zeile.Seite && b.Kopf.Y > zeile.Oben - 1)
            .OrderBy(b => b.Kopf.Seite).ThenByDescending(b => b.Kopf.Y).LastOrDefault();
    /// <summary>
    /// Page y grows upward and screen y downward, so every drawn coordinate passes through here.
    /// </summary>
    private double Y(double y) => SeitenHoehe - y;
    private static SolidColorBrush Farbe(string farbe, double deckkraft = 1) => new(Color.Parse(farbe), deckkraft);
    private void Fuege(Geometry geometrie, string strich, double dicke, string? fuellung = null, double fuellDeckkraft = 0,
        bool gestrichelt = false, string tipp = "", double deckkraft = 1)
    {
        Formen.Add(TabellenForm.Neu(geometrie, strich, dicke, fuellung, fuellDeckkraft, gestrichelt, tipp, deckkraft));
    }
    private LineGeometry Linie(double x1, double y1, double x2, double y2) => new(new Point(x1, Y(y1)), new Point(x2, Y(y2)));
    private RectangleGeometry Rechteck(double links, double unten, double rechts, double oben, double radius = 0) =>
        TabellenForm.Rechteck(SeitenHoehe, links, unten, rechts, oben, radius);
    /// <summary>
    /// Groups rows into sections by vertical gaps, with rows sorted from bottom to top.
    /// </summary>
    internal static List<List<(double Links, double Rechts, double Unten, double Oben)>> Abschnitte(
        IReadOnlyList<(double Links, double Rechts, double Unten, double Oben)> zeilen)
    {
        var abschnitte = new List<List<(double Links, double Rechts, double Unten, double Oben)>>();
        var alle = zeilen.OrderBy(z => z.Unten).ToList();
        // Returns early because Average would throw on an empty list.
        if (alle.Count == 0)
        {
            return abschnitte;
        }
        var schrittMittel = alle.Average(z => z.Oben - z.Unten);
        foreach (var zeile in alle)
        {
            // A new section starts when the gap to the previously added row's top exceeds max(14,
            // 2.5 × average row height). With an average height of 10 the limit is 25, so a gap of
            // 20 stays in the same section.
            if (abschnitte.Count == 0 ||
                zeile.Unten - abschnitte[^1][^1].Oben > Math.Max(14, schrittMittel * 2.5))
            {
                abschnitte.Add([]);
            }
            abschnitte[^1].Add(zeile);
        }
        return abschnitte;
    }
    /// <summary>Umriss um die Zeilen als Pfadangabe: rechts hinauf, links zurück, jede Ecke als Kurve.</summary>
    internal static string Kontur(IReadOnlyList<(double Links, double Rechts, double Unten, double Oben)> zeilen, double rand = 2, double radius = 3)
    {
        var alle = zeilen.OrderBy(t => t.Unten).ToList();
        var weite = new List<(double X, double Y)>();
        var enge = new List<(double X, double Y)>();
        for (var i = 0; i < alle.Count; i++)
        {
            // Inner edges meet in the middle of the gap between neighbouring rows, so the outline
            // has no breaks, while the outer ends get rand of padding. A top at 100 and the next
            // bottom at 104 meet at 102.
            var unten = i == 0 ? alle[i].Unten - rand : (alle[i - 1].Oben + alle[i].Unten) / 2;
            var oben = i == alle.Count - 1 ? alle[i].Oben + rand : (alle[i].Oben + alle[i + 1].Unten) / 2;
            weite.Add((alle[i].Rechts + rand, unten));
            weite.Add((alle[i].Rechts + rand, oben));
            enge.Add((alle[i].Links - rand, unten));
            enge.Add((alle[i].Links - rand, oben));
        }
        var umriss = new List<(double X, double Y)>();
        // Runs up the right edges, then down the reversed left edges, giving one closed ring.
        foreach (var punkt in weite.Concat(enge.AsEnumerable().Reverse()))
        {
            // Drops points within 0.3 of the previous one, as happens where neighbouring rows
            // share an edge.
            if (umriss.Count > 0 && Math.Abs(umriss[^1].X - punkt.X) < .3 && Math.Abs(umriss[^1].Y - punkt.Y) < .3)
            {
                continue;
            }
            // When three points in a row share an x, the middle one is replaced, so a straight
            // vertical run keeps only its ends.
            if (umriss.Count >= 2 && Math.Abs(umriss[^1].X - punkt.X) < .3 && Math.Abs(umriss[^2].X - punkt.X) < .3)
            {
                umriss[^1] = punkt;
                continue;
            }
            umriss.Add(punkt);
        }
        var pfad = new System.Text.StringBuilder();
        for (var i = 0; i < umriss.Count; i++)
        {
            // Indices wrap around, so the first and last corners are rounded against each other
            // too.
            var davor = umriss[(i + umriss.Count - 1) % umriss.Count];
            var ecke = umriss[i];
            var danach = umriss[(i + 1) % umriss.Count];
            var start = Eckpunkt(davor, ecke, radius);
            var ziel = Eckpunkt(danach, ecke, radius);
            // Each corner becomes a line to a point near it and a quadratic curve with the corner
            // as control point. Coordinates have at most two decimals.
            pfad.Append(i == 0 ? "M" : " L").Append(start.X.ToString("0.##", Inv)).Append(',').Append(start.Y.ToString("0.##", Inv));
            pfad.Append(" Q").Append(ecke.X.ToString("0.##", Inv)).Append(',').Append(ecke.Y.ToString("0.##", Inv)).Append(' ')
                .Append(ziel.X.ToString("0.##", Inv)).Append(',').Append(ziel.Y.ToString("0.##", Inv));
        }
        // The path is closed; with no rows it is just " Z".
        return pfad.Append(" Z").ToString();
    }
}
