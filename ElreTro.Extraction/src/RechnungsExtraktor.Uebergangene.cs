/*
 * Finds two things in a PDF's words, which arrive already grouped into text rows: amount rows
 * printed below the position table, and table rows that carry a position number but were not read
 * as positions. FindeUebergangene uses the template to choose a path. A learned sample block is
 * handed to PositionsMuster, and a header that acts as a position prefix is handed to
 * FindePraefixUebergangene. In every other case it scans the rows between the table header and the
 * table end. That scan checks each row against the positions already read, the payment and sum
 * blocks, and the numbering sequence. It then builds each hit, with optional long text and a
 * highlight frame.
 */
using ElreTro.Core;
using Pdfpig = UglyToad.PdfPig;

namespace ElreTro.Extraction;

/// <summary>Baut ein <see cref="ExtraktionsErgebnis"/> aus einem PDF, gesteuert per Template.</summary>
public static partial class RechnungsExtraktor
{
    /// <summary>Die <c>nummer</c>-te Betragszeile unterhalb der letzten Positionszeile: das Zahlwort am
    /// rechten Spaltenende <paramref name="rechts"/>.</summary>
    public static TextWort? BetragszeileUnterTabelle(
        IReadOnlyList<List<TextWort>> geordnet, IReadOnlyList<PositionsZeile> positionen, double rechts, int nummer)
    {
        // The last position read is the one on the highest page with the smallest Y, so the lowest
        // one on that page. Positions with page 0 or less are ignored.
        var letzte = positionen.Where(p => p.Seite > 0).OrderBy(p => p.Seite).ThenByDescending(p => p.Y).LastOrDefault();
        if (letzte == null || nummer < 1)
            return null;

        var gefunden = 0;
        foreach (var zeile in geordnet)
        {
            // Only rows lying entirely below the last position count, with 1 point of tolerance,
            // plus all rows on later pages.
            if (zeile[0].Seite < letzte.Seite
                || (zeile[0].Seite == letzte.Seite && zeile.Max(w => w.Y) >= letzte.Y - 1))
                continue;
            // A word counts as an amount when its right edge lies within 8 points of the column
            // edge and it parses as a decimal once the currency is removed. For example, with
            // nummer 2 the second such row below the table is returned.
            var betrag = zeile.FirstOrDefault(w => Math.Abs(w.X + w.Breite - rechts) <= 8
                                                   && TryParseDezimal(OhneWaehrung(w.Text), out _));
            if (betrag != null && ++gefunden == nummer)
                return betrag;
        }

        return null;
    }

    private static bool IstBetragsRolle(RegionRolle rolle) =>
        rolle is RegionRolle.Einzelpreis or RegionRolle.Gesamtpreis or RegionRolle.BruttoSumme;

    /// <summary>
    /// Removes "€" and "EUR" anywhere in the text, so "1.234,50 €" becomes "1.234,50".
    /// </summary>
    private static string OhneWaehrung(string text) =>
        text.Replace("€", string.Empty, StringComparison.Ordinal).Replace("EUR", string.Empty, StringComparison.Ordinal).Trim();

    /// <summary>
    /// Übergangene Positionen: Zeilen innerhalb der Tabelle, die eine Positionsnummer tragen, aber nicht
    /// als Position gelesen wurden. Nummer, Bezeichnung, Menge und Einheit werden gelesen; mit
    /// <paramref name="positionLangtext"/> wandern die Folgezeilen als Langtext mit.
    /// </summary>
    public static List<UebergangenePosition> FindeUebergangene(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template, IReadOnlyList<PositionsZeile> positionen,
        bool positionLangtext = false, Blockmodell? blockmodell = null)
    {
        // Angelernter Musterblock: die übergangenen Positionen kommen aus dem Positionsmuster.
        var posMuster0 = template.Musterposition;
        // A learned sample position takes priority and skips every template check below.
        if (posMuster0 != null)
            return PositionsMuster.Uebergangene(zeilen, posMuster0, positionen, positionLangtext);

        var uebergangenePositionen = new List<UebergangenePosition>();
        template = MitBetragJeSatz(template);
        // The column scan runs only for standard forms that have a table-header label, a table
        // end, and either a "Pos" column or a prefix header. Otherwise the result is an empty
        // list.
        if (template.Formular != FormularTyp.Standard
            || !template.KopfIstPositionsPraefix
               && template.Spalten.All(s => s.Rolle != "Pos")  // 10.os: keine Positionsspalte
            || string.IsNullOrWhiteSpace(template.TabellenKopfLabel) || !template.HatTabellenEnde)
            return uebergangenePositionen;

        var tabellenkopf = FindeAlleLabelZeilen(zeilen, template.TabellenKopfLabel);
        var tabellenende = TabellenEndeIndex(zeilen, template, tabellenkopf);
        // An empty list also results when no header row is found or the table end does not come
        // after the first header.
        if (tabellenkopf.Count == 0 || tabellenende <= tabellenkopf[0])
            return uebergangenePositionen;
        var kopfJeSeite = KopfJeSeite(zeilen, template, tabellenkopf);  // 10/22/23.os: Folgeseiten tragen den Kopf neu

        // 14.os: Seitenschnitte mit Fortsetzung — eine Zeile des Fortsetzungskopfblocks ist kein Positionskandidat.
        var schnitt = Seitenschnitte(zeilen, template, tabellenkopf, tabellenende);
        // TryAdd keeps the header index already found for a page, so page-cut starts fill in only
        // the pages that have none.
        foreach (var (seite, kopf) in schnitt.Anfang)
            kopfJeSeite.TryAdd(seite, kopf);
        var wegFort = schnitt.Weg;

        // Sorting by page and then by descending Y puts the read positions in top-to-bottom
        // reading order, which LiegtVor and FindLastIndex rely on.
        var gelesen = positionen.OrderBy(p => p.Seite).ThenByDescending(p => p.Y).ToList();
        // A row counts as read when its first word lies on the same page as a read position and
        // within 2.5 points of it vertically.
        bool IstGelesen(List<TextWort> f) => gelesen.Any(p =>
            p.Seite == f[0].Seite && Math.Abs(p.Y - f[0].Y) <= 2.5);

        // Kopf als Positionspräfix: eigener Pfad ohne Spaltenanker.
        if (template.KopfIstPositionsPraefix)
            return FindePraefixUebergangene(zeilen, template, positionen, gelesen, tabellenkopf[0], tabellenende, kopfJeSeite, wegFort);

        // Only positions whose printed number is greater than 0 take part in the sequence checks
        // further down.
        var gelesenNummern = gelesen.Select(p => (Pos: p, Nummer: GedruckteNummer(p))).Where(g => g.Nummer > 0).ToList();
        var positionsNummernGelesen = gelesenNummern.Count > 0;
        var positionsRegeln = template.PositionsRegeln;
        var gefunden = new List<(int Index, string Nummer, string Bezeichnung, string Einheit, decimal? Betrag, string Text)>();
        var imZahlungstext = false;
        var gelesenGesehen = false;  // 16.os: Kopf-Rahmen nur vor der ersten gelesenen Position
        // The first header row is excluded and the table-end row is not scanned.
        for (var zIdx = tabellenkopf[0] + 1; zIdx < tabellenende; zIdx++)
        {
            if (tabellenkopf.Contains(zIdx) || zeilen[zIdx].Count == 0)
                continue;
            var zeile = zeilen[zIdx];
            // Rows above a page's continuation header, or rows inside a cut-away block, are never
            // candidates.
            if (kopfJeSeite.TryGetValue(zeile[0].Seite, out var fort) && zIdx < fort
                || wegFort.Contains(zIdx))
                continue;
            // Blank words and the "·" separator are dropped. The rest are sorted by their
            // horizontal centre so that column lookups and joined text follow the left-to-right
            // order.
            var fragmente = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·")
                                 .Select(w => (Wort: w, Mitte: w.X + w.Breite / 2)).OrderBy(t => t.Mitte).ToList();
            // The flags work as a small state machine. A read row ends any payment or sum block,
            // and once such a block starts, no candidates are taken until the next read row.
            if (IstGelesen(zeile))
            {
                gelesenGesehen = true;
                imZahlungstext = false;
            }
            else if (IstZahlungstextzeile(fragmente) || IstSummenblockZeile(fragmente))
                // Zahlungs-/Summenblock hinter der Tabelle.
                imZahlungstext = true;
            else if (!imZahlungstext && fragmente.Count >= 2 && !IstRahmenzeile(fragmente)
                         && !(!gelesenGesehen && KopfdatenRahmen(fragmente))     // 16.os: unzerlegter Kopf-Rahmen
                         && !fragmente.Any(t => IstGeldwertPosition(t.Wort.Text.Trim()))   // Summen-/Saldozeile
                         && PositionsKopf(zeilen, zIdx, tabellenende, fragmente, template, blockmodell) == null)
            {
                // A row becomes a candidate only if it passes all of these: at least two
                // fragments, no frame row, no header frame before the first read position, no
                // money value, and no position header.
                var posWort = FindeWert(fragmente, template.Spalten, "Pos", blockmodell);
                if (posWort != null && IstPositionsNummer(posWort.Text.Trim()))
                {
                    var posNummer = posWort.Text.Trim();
                    var menge = FindeWert(fragmente, template.Spalten, "Menge", blockmodell);
                    // The quantity is discarded if it is the same word as the number, is
                    // implausible, or does not parse.
                    if (menge != null && (ReferenceEquals(menge, posWort) || !IstPlausibleMenge(menge.Text)
                                          || !TryParseDezimal(menge.Text.Trim(), out _)))
                        menge = null;
                    decimal? mengeWert = menge != null && TryParseDezimal(menge.Text.Trim(), out var mv) ? mv : null;
                    var reste = fragmente.Select(t => t.Wort).Where(w => w != posWort && w != menge).ToList();
                    var einheit = string.Empty;
                    // The last remaining word becomes the unit only if at least one other word is
                    // left to form the description.
                    if (reste.Count >= 2)
                    {
                        var letzter = reste[^1].Text.Trim();
                        if (ElreTro.Core.Einheiten.Code(letzter) != null || EinheitsToken.IsMatch(letzter))
                        {
                            einheit = letzter;
                            reste.RemoveAt(reste.Count - 1);  // Einheit aus der Bezeichnung lösen
                        }
                    }
                    var bezeichnung = string.Join(" ", reste.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
                    // Descriptions with fewer than three letters are skipped. So are rows matched
                    // by any position rule whose action is not BetragloseUebernehmen.
                    if (bezeichnung.Count(char.IsLetter) < 3 || positionsRegeln.Any(r => r.Aktion != PositionsRegelAktion.BetragloseUebernehmen && PositionsRegeln.Passt(r, bezeichnung)))
                        continue;
                    var folgeNummer = TryNummer(posNummer, out var nummerInt) ? nummerInt : (int?)null;
                    // Zeilen ohne Menge und Einheit zählen nur, wenn die Nummer lückenlos zwischen zwei
                    // gelesenen Positionen liegt — sonst kämen Überschriften als Phantome.
                    var blockOk = einheit.Length > 0 || mengeWert.HasValue;
                    // Once numbered positions have been read, a candidate needs an integer number
                    // that is not already read and lies strictly between its neighbours.
                    if (positionsNummernGelesen)
                    {
                        if (folgeNummer == null)
                            continue;
                        // The default tuple has a null Pos, so a missing neighbour on either side
                        // leaves that bound open.
                        var vorher = gelesenNummern.LastOrDefault(g => LiegtVor(g.Pos, zeile));
                        var nachher = gelesenNummern.FirstOrDefault(g => !LiegtVor(g.Pos, zeile));
                        if (gelesenNummern.Any(g => g.Nummer == folgeNummer))
                            continue;   // Nummer schon gelesen: nicht verdoppeln
                        if (vorher.Pos != null && folgeNummer <= vorher.Nummer)
                            continue;
                        if (nachher.Pos != null && folgeNummer >= nachher.Nummer)
                            continue;
                        // A row that fills a single gap exactly is accepted even without unit or
                        // quantity. With neighbours 4 and 6, number 5 qualifies, while with 3 and
                        // 7 it needs a unit or quantity.
                        var luecke = vorher.Pos != null && nachher.Pos != null
                                     && folgeNummer == vorher.Nummer + 1 && nachher.Nummer == folgeNummer + 1;
                        blockOk |= luecke;
                    }
                    if (blockOk)
                        gefunden.Add((zIdx, posNummer, bezeichnung, einheit, mengeWert, string.Join(" ", fragmente.Select(t => t.Wort.Text.Trim()).Where(t => t.Length > 0))));
                }
            }
        }

        // The element called betragWert holds the parsed quantity taken from the first loop.
        foreach (var (index, nummer, bezeichnung, einheit, betragWert, vorschauText) in gefunden)
        {
            var zeile = zeilen[index];
            var rahmenWoerter = new List<TextWort>(zeile);
            var langtextTeile = new List<string>();
            if (positionLangtext)
            {
                var letzterIndex = index;
                // Long text collection stops at the first empty row, at the table end, or at a
                // page change.
                for (var j = index + 1; j < tabellenende && zeilen[j].Count > 0; j++)
                {
                    var folge = zeilen[j];
                    var folgeFragmente = folge.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·")
                                              .Select(w => (Wort: w, Mitte: w.X + w.Breite / 2)).ToList();
                    // The allowed vertical gap is 3.5 times the tallest word in the last accepted
                    // row, with a floor of 7. A height of 10 therefore allows 35 points.
                    var schrittMax = Math.Max(zeilen[letzterIndex].Max(w => w.Hoehe), 7);
                    if (folge[0].Seite != zeile[0].Seite || zeilen[letzterIndex][0].Y - folge[0].Y > schrittMax * 3.5)
                        break;
                    // Collection also stops at another candidate, a read row, a frame row, a
                    // payment row, or a sum row, so none of these get merged into the long text.
                    if (gefunden.Any(k => k.Index == j) || IstGelesen(folge) || folgeFragmente.Count == 0
                        || IstRahmenzeile(folgeFragmente) || IstZahlungstextzeile(folgeFragmente) || IstSummenblockZeile(folgeFragmente))
                        break;
                    if (folgeFragmente.Any(t => IstGeldwertPosition(t.Wort.Text.Trim())))
                        break;
                    // Eine Folgezeile mit Positionsnummer ist eine neue «Position» — die Zeile davor darf
                    // nicht ihren Titel als Langtext einverleiben (17.os).
                    var folgePos = FindeWert(folgeFragmente, template.Spalten, "Pos", blockmodell);
                    if (folgePos != null && IstPositionsNummer(folgePos.Text.Trim()))
                        break;
                    langtextTeile.Add(string.Join(" ", folgeFragmente.Select(f => f.Wort.Text.Trim()).Where(t => t.Length > 0)));
                    rahmenWoerter.AddRange(folge);
                    letzterIndex = j;
                }
            }
            // Sichtbare Fehlerbox: Rahmen um den übersehenen Positionsblock, bei Langtext inklusive Folgezeilen.
            var minX = rahmenWoerter.Min(w => w.X);
            var maxX = rahmenWoerter.Max(w => w.X + w.Breite);
            // The frame grows by 1 point on each side horizontally and by 2 below, and each word
            // counts with a height of at least 7.
            var minY = rahmenWoerter.Min(w => w.Y) - 2;
            var maxY = rahmenWoerter.Max(w => w.Y + Math.Max(w.Hoehe, 7));
            var rahmen = new UebergangenerRahmen(zeile[0].Seite, minX - 1, minY, maxX - minX + 2, maxY - minY + 1);
            // The index of the preceding read position is mapped back into the unsorted positionen
            // list. It is −1 when no read position comes before the row.
            var vorgaenger = gelesen.FindLastIndex(p => LiegtVor(p, zeile));
            uebergangenePositionen.Add(new UebergangenePosition(
                zeile[0].Seite, zeile.Min(w => w.X), zeile[0].Y,
                nummer, bezeichnung, string.Join("\n", langtextTeile), einheit, betragWert,
                vorgaenger < 0 ? -1 : positionen.ToList().IndexOf(gelesen[vorgaenger]), rahmen,
                Zeilen: [vorschauText, .. langtextTeile]));
        }

        return uebergangenePositionen;
    }
}
