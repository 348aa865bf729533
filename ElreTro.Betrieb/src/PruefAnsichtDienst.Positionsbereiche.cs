/*
 * Works out which rectangles on the rendered page to highlight for a recognised invoice item, as
 * data for the check view. It also builds the text of a held document's reason and the offers
 * shown when a document looks like the user's own. The text lines are lists of words with page and
 * Y position. Each search first finds the item's own line by page and Y, then bounds the search at
 * the next item's line. It then grows the set of lines upward and downward by rules about device
 * words, label pieces, description text and amounts. The found lines are merged into one
 * `Markierung` per page.
 */
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
///     Die Datenschicht der Ansichts-Seite „Daten prüfen“: verarbeitet die Daten eines einzelnen Belegs in eine
///     Darstellungsform.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle,
    INachbauQuelle
{
    /// <summary>
    /// Returns at most one rectangle: the meter block around the item line, or the item line alone
    /// when no meter block is found above it. Every line in `textZeilen` must hold at least one
    /// word, because the tests read `zeile[0]`.
    /// </summary>
    private static Markierung[] ZaehlerBereiche(
        List<List<TextWort>> textZeilen,
        RechnungsExtraktor.PositionsZeile p,
        RechnungsExtraktor.PositionsZeile? naechste,
        IReadOnlyList<string> geraeteWoerter)
    {
        // A line matches a position when it is on the same page and its first word lies within 2.5
        // units of the expected Y. For example, Y 401.9 matches a position at Y 400.0, and Y 402.6
        // does not.
        bool Trifft(List<TextWort> zeile, int seite, double y) =>
            zeile[0].Seite == seite && Math.Abs(zeile[0].Y - y) <= 2.5;

        // A device line names a learned device word, or starts with a two to four digit number
        // followed by text, as the meter reader in Extraction reads it.
        bool IstGeraeteZeile(List<TextWort> zeile)
        {
            var texte = zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0).ToList();
            return texte.Any(t => geraeteWoerter.Any(g => string.Equals(t, g, StringComparison.OrdinalIgnoreCase)))
                   || (texte.Count >= 2 && Regex.IsMatch(texte[0], @"^\d{2,4}$") && texte.Skip(1).Any(t => Regex.IsMatch(t, "[A-Za-z]")));
        }

        // The head line of a meter block: meter number, readings or consumption.
        bool IstZaehlerKopf(List<TextWort> zeile) =>
            Regex.IsMatch(ZeilenText(zeile), @"Z(ä|ae)hler|Ablesung|Verbrauch", RegexOptions.IgnoreCase);

        // A line that separates two blocks: a new delivery point or billing period.
        bool IstBlockGrenze(List<TextWort> zeile) =>
            Regex.IsMatch(ZeilenText(zeile), @"^(Verbrauchsstelle|Lieferstelle|Abnahmestelle|Marktlokation|Messlokation|Abrechnungszeitraum)", RegexOptions.IgnoreCase);

        // The first matching line wins, so when two lines lie within the tolerance the upper one
        // in list order becomes the item line.
        var start = -1;
        for (var idx = 0; idx < textZeilen.Count && start < 0; idx++)
        {
            if (Trifft(textZeilen[idx], p.Seite, p.Y))
            {
                start = idx;
            }
        }

        if (start < 0)
        {
            return [];
        }

        // Without a next item, the search may run to the end of the list; otherwise it stops
        // before the next item's line.
        var ende = textZeilen.Count;
        if (naechste is not null)
        {
            for (var idx = start + 1; idx < textZeilen.Count; idx++)
            {
                if (Trifft(textZeilen[idx], naechste.Seite, naechste.Y))
                {
                    ende = idx;
                    break;
                }
            }
        }

        bool HatGeld(List<TextWort> zeile) =>
            zeile.Any(w => GeldBetrag.IsMatch(w.Text.Trim()));
        var wertLinks = textZeilen.Skip(start).TakeWhile(IstGeraeteZeile)
            .Concat(textZeilen.Take(start).Reverse().TakeWhile(IstGeraeteZeile))
            .SelectMany(NichtLeereWoerter)
            .Select(w => w.X)
            .DefaultIfEmpty(textZeilen[start][0].X)
            .Min();
        // Walks upward from the item line. Device lines extend the block. A line with an amount
        // belongs to an earlier item and stops the walk without being taken. Any other line is
        // taken and ends the walk if it is a meter head or block boundary.
        var oben = start;
        for (var j = start - 1; j >= 0; j--)
        {
            List<TextWort> zeile = textZeilen[j];
            // Stops on a page change or a large Y jump. With `oben` at Y 500, a line at Y 531
            // gives 500 − 531 = −31, which is below −30, so the walk ends there.
            if (zeile[0].Seite != p.Seite || textZeilen[oben][0].Y - zeile[0].Y < -30)
            {
                break;
            }

            if (IstGeraeteZeile(zeile))
            {
                oben = j;
            }
            else if (HatGeld(zeile))
            {
                break;
            }
            else
            {
                oben = j;
                if (IstZaehlerKopf(zeile) || IstBlockGrenze(zeile))
                {
                    break;
                }
            }
        }

        // The upward walk may end on a plain text line. Unless the topmost line is a head,
        // boundary or device line, the block is dropped back to the item line alone.
        if (!IstZaehlerKopf(textZeilen[oben]) && !IstBlockGrenze(textZeilen[oben]) && !IstGeraeteZeile(textZeilen[oben]))
        {
            oben = start;
        } // kein Zählerblock – nur die Positionszeile markieren

        var unten = start;
        var untenY = textZeilen[start][0].Y;
        // Walks downward up to the next item. Device lines always extend the block, even across a
        // gap. Any other line ends it when its Y distance exceeds `ZaehlerblockLuecke` or it is a
        // head, boundary or amount line.
        for (var j = start + 1; j < ende; j++)
        {
            List<TextWort> zeile = textZeilen[j];
            if (zeile[0].Seite != p.Seite || (!IstGeraeteZeile(zeile) &&
                                              (untenY - zeile[0].Y > ZaehlerblockLuecke ||
                                               IstZaehlerKopf(zeile) || IstBlockGrenze(zeile) || HatGeld(zeile))))
            {
                break;
            }

            unten = j;
            untenY = zeile[0].Y;
        }

        List<List<TextWort>> gefunden = [];
        // The range runs from `oben` to `unten`; the `ende` bound also keeps it from reaching the
        // next item's line.
        for (var j = oben; j <= unten && j < ende; j++)
        {
            gefunden.Add(textZeilen[j]);
        }

        // All collected lines lie on the item's page, so a single rectangle on the first line's
        // page covers them.
        return gefunden.Count == 0
            ? []
            : [Umfasse(gefunden[0][0].Seite, gefunden.SelectMany(z => z).ToList())];
    }

    /// <summary>
    /// Compares whole trimmed words, ignoring case, so a word that only contains `wort` does not
    /// count.
    /// </summary>
    private static bool HatWort(List<TextWort> zeile, string wort) =>
        zeile.Any(w => string.Equals(w.Text.Trim(), wort, StringComparison.OrdinalIgnoreCase));

    /// <summary>Der Rahmen einer Position: die Zeilen von der erkannten bis zur nächsten.</summary>
    public static IReadOnlyList<Markierung> PositionsBereiche(
        IReadOnlyList<TextWort> woerter, RechnungsExtraktor.PositionsZeile p, RechnungsExtraktor.PositionsZeile? naechste) =>
        PositionsBereiche([..Zeilen(woerter)], p, naechste);

    /// <summary>
    /// `rabattGrenze` and the two texts only pass through to `PositionsZeilen`. When they are left
    /// at their defaults, the discount line is not searched and the item's own description is used.
    /// </summary>
    private static IReadOnlyList<Markierung> PositionsBereiche(
        List<List<TextWort>> textZeilen,
        RechnungsExtraktor.PositionsZeile p,
        RechnungsExtraktor.PositionsZeile? naechste,
        double rabattGrenze = double.MaxValue,
        string? beschreibung = null,
        string? bezeichnung = null)
    {
        (var start, List<List<TextWort>> gefunden) = PositionsZeilen(
            textZeilen, p, naechste, beschreibung ?? p.Beschreibung, bezeichnung, rabattGrenze);
        if (start >= 0)
        {
            // Each page gets its own rectangle, widened sideways to cover the item line. For
            // example, an item line from X 50 to 450 and a page group from X 70 to 370 give X 50
            // with width 400. Top and height come from the group alone.
            var kopf = Umfasse(p.Seite, textZeilen[start]);
            return gefunden.GroupBy(z => z[0].Seite)
                .Select(g =>
                {
                    var hb = Umfasse(g.Key, [.. g.SelectMany(z => z)]);
                    var links = Math.Min(hb.X, kopf.X);
                    var rechts = Math.Max(hb.X + hb.Breite, kopf.X + kopf.Breite);
                    return new Markierung(g.Key, links, hb.Y, rechts - links, hb.Hoehe);
                }).ToList();
        }

        return [];
    }

    /// <summary>Eine Zeile beginnt mit einer Positionsnummer.</summary>
    private static bool BeginntMitNummer(List<TextWort> zeile)
    {
        // Takes the leftmost non-empty word by X, not the first word in list order. An empty line
        // yields the empty string.
        var vorn = zeile.OrderBy(w => w.X).Select(w => w.Text.Trim()).FirstOrDefault(t => t.Length > 0) ?? string.Empty;
        // `&&` binds before `||`. An extractor prefix number counts only when it is not plain
        // digits, while "Pos 3", "NT", "N.T." and "Nachtrag" count on their own.
        return RechnungsExtraktor.IstPositionsPraefixNummer(vorn) && !Regex.IsMatch(vorn, @"^\d+$") ||
               Regex.IsMatch(vorn, @"^(Pos\.?\s?\d+|NT|N\.T\.?|Nachtrag)$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Die Zeilen einer erkannten Position – die Positionszeile, die Zeilen der Beschreibung und, wenn die Position
    /// einen Rabattsatz nennt, die Folgezeile mit demselben Satz. <c>Anfang</c> ist -1, wo die Positionszeile nicht
    /// zu finden ist.
    /// </summary>
    internal static (int Anfang, List<List<TextWort>> Zeilen) PositionsZeilen(
        IReadOnlyList<List<TextWort>> textZeilen,
        RechnungsExtraktor.PositionsZeile p,
        RechnungsExtraktor.PositionsZeile? naechste,
        string? beschreibung,
        string? bezeichnung = null,
        double rabattGrenze = double.MaxValue)
    {
        bool Trifft(List<TextWort> zeile, int seite, double y) =>
            zeile[0].Seite == seite && Math.Abs(zeile[0].Y - y) <= 2.5;

        var start = -1;
        for (var idx = 0; idx < textZeilen.Count && start < 0; idx++)
        {
            if (Trifft(textZeilen[idx], p.Seite, p.Y))
            {
                start = idx;
            }
        }

        if (start < 0)
        {
            return (-1, []);
        }

        // The next item's line is searched only after the start, so it also bounds the description
        // and discount searches below.
        var ende = textZeilen.Count;
        if (naechste is not null)
        {
            for (var idx = start + 1; idx < textZeilen.Count; idx++)
            {
                if (Trifft(textZeilen[idx], naechste.Seite, naechste.Y))
                {
                    ende = idx;
                    break;
                }
            }
        }

        // Steht der Anfang der Bezeichnung nicht in der Positionszeile, liegt er in den Zeilen darüber.
        var bez = MusterWort(bezeichnung ?? p.Bezeichnung ?? string.Empty);
        List<List<TextWort>> gefunden = [textZeilen[start]];
        if (bez.Length > 0)
        {
            var zeile = MusterWort(string.Concat(textZeilen[start].Select(w => w.Text)));
            // Only the first 12 characters of the normalised label are looked for in the item
            // line. A longer label whose beginning is there counts as starting on this line.
            if (!zeile.Contains(bez.Length > 12 ? bez[..12] : bez, StringComparison.Ordinal))
            {
                var prev = start - 1;
                // Takes up to six same-page lines directly above, as long as each is a
                // continuation of the label. Each one is prepended, so `gefunden` keeps
                // top-to-bottom order.
                while (prev >= 0 && prev >= start - 6 && textZeilen[prev][0].Seite == p.Seite && IstFortsetzung(prev))
                {
                    gefunden.Insert(0, textZeilen[prev]);
                    prev--;
                }

                // This runs only when no continuation was found above and the item line has no
                // leading number. The label may then sit in description text above a numbered
                // line.
                if (prev == start - 1 && !BeginntMitNummer(textZeilen[start]) &&
                    beschreibung is { Length: > 0 })
                {
                    var erwartet = MusterWort(beschreibung!);
                    var unter = new List<List<TextWort>>();
                    // Scans up to eight lines upward. Lines are gathered in `unter`, but they are
                    // kept only if a numbered continuation line is reached. Otherwise `gefunden`
                    // is left unchanged.
                    for (var j = start - 1; j >= 0 && j >= start - 8 && textZeilen[j][0].Seite == p.Seite; j--)
                    {
                        var zeile2 = MusterWort(string.Concat(textZeilen[j].Select(w => w.Text)));
                        if (BeginntMitNummer(textZeilen[j]) && IstFortsetzung(j))
                        {
                            unter.Insert(0, textZeilen[j]);
                            gefunden.InsertRange(0, unter);
                            prev = j - 1;
                            break;
                        }

                        // A line shorter than three characters, or one that is not part of the
                        // expected description, ends the scan.
                        if (zeile2.Length < 3 || !erwartet.Contains(zeile2, StringComparison.Ordinal))
                        {
                            break;
                        }

                        if (textZeilen[j].Any(w => Betragswort.IsMatch(w.Text.Trim())))
                        {
                            break; // m² am Preis, Gesamt o. ä. = eine andere Position
                        }

                        unter.Insert(0, textZeilen[j]);
                    }
                }

                // If the topmost found line still has no number, the label may begin on the
                // previous page. It first checks that every line from here to the top of the page
                // is free of amounts, within `LueckenZeilenMax` lines.
                var seite = gefunden[0][0].Seite;
                var hoch = 0;
                var obere = !BeginntMitNummer(gefunden[0]);
                // The loop keeps going only while `obere` is true. One line over the limit, or one
                // line with an amount, sets it false and ends the walk. The lines walked over are
                // not added to `gefunden`.
                while (obere && prev >= 0 && textZeilen[prev][0].Seite == seite)
                {
                    if (++hoch <= LueckenZeilenMax && !textZeilen[prev].Any(w => Betragswort.IsMatch(w.Text.Trim())))
                    {
                        obere = true;
                    }
                    else
                    {
                        obere = false;
                    }

                    prev--;
                }

                // This is reached only when the walk came to a line on the previous page with
                // `obere` still true.
                if (obere && prev >= 0 && textZeilen[prev][0].Seite == seite - 1)
                {
                    var lueckig = 0;
                    // Skips up to three lines at the bottom of the previous page that are neither
                    // label pieces nor amount lines.
                    while (prev >= 0 && lueckig < 3 && textZeilen[prev][0].Seite == seite - 1 &&
                           !IstFortsetzung(prev) && !textZeilen[prev].Any(w => Betragswort.IsMatch(w.Text.Trim())))
                    {
                        prev--;
                        lueckig++;
                    }

                    List<List<TextWort>> folge = [];
                    // Gathers up to six lines, upward, whose normalised text has at least six
                    // characters once any leading item number is removed. Each must lie inside the
                    // label and carry no amount.
                    while (prev >= 0 && folge.Count < 6 && textZeilen[prev][0].Seite == seite - 1)
                    {
                        var zeile2 = PositionsNummerVorn.Replace(
                            MusterWort(string.Concat(textZeilen[prev].Select(w => w.Text))), string.Empty);
                        if (zeile2.Length < 6 || !bez.Contains(zeile2, StringComparison.Ordinal))
                        {
                            break;
                        }

                        if (textZeilen[prev].Any(w => Betragswort.IsMatch(w.Text.Trim())))
                        {
                            break;
                        }

                        folge.Insert(0, textZeilen[prev]);
                        if (BeginntMitNummer(textZeilen[prev]))
                        {
                            break; // die Position ist angelegt – was darüber liegt, ist die vorige
                        }

                        prev--;
                    }

                    // The gathered lines are kept only when the topmost one starts with an item
                    // number. A label piece without its own numbered line is not joined across the
                    // page.
                    if (folge.Count > 0 && BeginntMitNummer(folge[0]))
                    {
                        gefunden.InsertRange(0, folge);
                    }
                }
            }
        }

        // Zeilen zwischen den erkannten Zeilen der Beschreibung (Umbrüche) mit ins Feld nehmen.
        var suchAb = start + 1;
        var danach = start;
        // Each description line is matched in order, at most 60 lines past the last match.
        // suchAb only moves forward, so one text line is never matched twice.
        foreach (var zeile in (beschreibung ?? string.Empty).Split('\n'))
        {
            var erwartet = MusterWort(zeile);
            if (erwartet.Length == 0)
            {
                continue;
            }

            // A description line with no match inside the window is skipped and leaves `suchAb`
            // where it was. The next description line is then searched from the same place.
            for (var j = suchAb; j < ende && j < suchAb + 60; j++)
            {
                if (!MusterWort(string.Concat(textZeilen[j].Select(w => w.Text))).Contains(erwartet, StringComparison.Ordinal))
                {
                    continue;
                }

                // keine Zeilen anderer Seiten dazwischen
                for (var k = suchAb; k < j; k++)
                {
                    // Gap lines between two matches are taken only when the previous match, the
                    // gap line and the new match all lie on the same page. Footer lines at a page
                    // break are left out this way.
                    if (textZeilen[k][0].Seite == textZeilen[j][0].Seite && k > danach &&
                        textZeilen[k][0].Seite == textZeilen[danach][0].Seite)
                    {
                        gefunden.Add(textZeilen[k]);
                    }
                }

                gefunden.Add(textZeilen[j]);
                suchAb = j + 1;
                danach = j;
                break;
            }
        }

        // Das Ende der Bezeichnung, wenn es in keiner gefundenen Zeile steht: die Zeile nach der letzten Beschreibungszeile.
        var verworfen = MusterWort(string.Concat(gefunden.Where(IstBeschreibungsZeile).Select(z => string.Concat(z.Select(w => w.Text)))));
        // `verworfen` joins the text of the found lines that have letters and no amount. If the
        // last 12 label characters are missing from it, the line right after the last description
        // match is added, but only if it has at least six characters and the label ends with it.
        var folgeIndex = danach + 1;
        if (bez.Length > 0 && folgeIndex < ende)
        {
            string bezEnde;
            if (bez.Length > 12)
            {
                bezEnde = bez.Substring(bez.Length - 12);
            }
            else
            {
                bezEnde = bez;
            }

            if (!verworfen.Contains(bezEnde, StringComparison.Ordinal))
            {
                var zeile = MusterWort(string.Concat(textZeilen[folgeIndex].Select(w => w.Text)));
                if (zeile.Length >= 6 && bez.EndsWith(zeile, StringComparison.Ordinal) &&
                    !gefunden.Contains(textZeilen[folgeIndex]))
                {
                    gefunden.Add(textZeilen[folgeIndex]);
                }
            }
        }

        // Die Folgezeile mit dem Rabattsatz derselben Position einsammeln.
        if (p.RabattProzent is { } rabattSoll && rabattGrenze < double.MaxValue)
        {
            // Looks at most 60 lines ahead on the item's page. It takes the first line whose
            // discount percentage, as parsed by `RabattZeile.Teile` with the given limit, equals
            // the item's own.
            for (var zeilenIndex = start + 1; zeilenIndex < ende && zeilenIndex < start + 60; zeilenIndex++)
            {
                if (textZeilen[zeilenIndex][0].Seite != p.Seite ||
                    RabattZeile.Teile(textZeilen[zeilenIndex], rabattGrenze).Prozent != rabattSoll)
                {
                    continue;
                }

                // If that line is already in the result, nothing more is added.
                if (gefunden.Contains(textZeilen[zeilenIndex]))
                {
                    break;
                }

                gefunden.Add(textZeilen[zeilenIndex]);
                // Up to here the lines were prepended and appended. Sorting by position in
                // `textZeilen` puts the added discount line into reading order.
                gefunden = [..gefunden.OrderBy(z => IndexVon(textZeilen, z))];
                break;
            }
        }

        return (start, gefunden);

        // A continuation line carries a piece of the label (at least three characters, without a
        // leading item number) and no amount.
        bool IstFortsetzung(int index)
        {
            // A leading item number is removed first, so a numbered line whose remaining text lies
            // inside the label still counts as a continuation.
            var teil = PositionsNummerVorn.Replace(MusterWort(string.Concat(textZeilen[index].Select(w => w.Text))), string.Empty);
            return teil.Length >= 3 && bez.Contains(teil, StringComparison.Ordinal)
                   && !textZeilen[index].Any(w => Betragswort.IsMatch(w.Text.Trim()));
        }
    }

    /// <summary>Eine Zeile der Beschreibung: Text ohne Betrag.</summary>
    private static bool IstBeschreibungsZeile(List<TextWort> zeile) =>
        zeile.Any(w => w.Text.Any(char.IsLetter)) && !zeile.Any(w => Betragswort.IsMatch(w.Text.Trim()));

    /// <summary>Die Stelle einer Zeile in der Zeilenliste, -1 wo sie fehlt.</summary>
    private static int IndexVon(IReadOnlyList<List<TextWort>> zeilen, List<TextWort> zeile)
    {
        // Compares by reference, so a line with the same words in another list object is not
        // found. Each lookup scans the whole list.
        for (var j = 0; j < zeilen.Count; j++)
        {
            if (ReferenceEquals(zeilen[j], zeile))
            {
                return j;
            }
        }

        return -1;
    }

    /// <summary>
    ///     Die Begründung eines angehaltenen Belegs, ergänzt um einen Hinweis, wenn die Prüffelder zeigen, dass der
    ///     Stand beim Druck inzwischen überholt ist.
    /// </summary>
    public static string AktuellerGrund(string grund, HaltGrund halt, IReadOnlyList<PruefFeld> felder)
    {
        // The first matching case wins. With no check fields at all, the reason is returned
        // unchanged.
        if (halt.Enthaelt(HaltArt.ZielsicherheitPruefung) && felder.Count > 0 &&
            felder.All(f => f.Schluessel != SteuerAngabeFeld))
        {
            return grund + " (Stand beim Druck – inzwischen geklärt; „E-Rechnung erstellen“ prüft den Beleg neu.)";
        }

        // This note is added only when every field shows green; a single field of any other colour
        // keeps the reason as it is.
        if ((halt.Enthaelt(HaltArt.NummernPruefungGrenze) || halt.Enthaelt(HaltArt.SollMehrdeutig)) &&
            felder.Count > 0 && felder.All(f => f.Ampel == Ampel.Gruen))
        {
            return grund + " (Stand beim Druck – inzwischen passen alle erkannten Werte; „E-Rechnung erstellen“ prüft den Beleg neu.)";
        }

        return grund;
    }

    /// <summary>
    ///     Ist die Empfänger-Firma dieselbe wie die des Absenders? Ohne Firma oder ohne erkennbare Namen gilt der
    ///     Beleg als eigener.
    /// </summary>
    /// <param name="rechnung">Die Daten des angefangenen Belegs</param>
    /// <param name="firma">Die Firma, wie sie für den Beleg gilt</param>
    public static bool EmpfaengerIstEigeneFirma(Invoice rechnung, Stammdaten? firma)
    {
        // Both names go through `SperrbereichText` before comparing. Names shorter than four
        // characters after that are treated as not recognisable.
        var absender = SperrbereichText(firma?.AbsenderName);
        var empfaenger = SperrbereichText(rechnung.Kunde.Name);

        // Returns true without comparing when there is no company or either name is too short.
        if (firma is null || absender.Length < 4 || empfaenger.Length < 4)
        {
            return true; // Ort der Verarbeitung ungeklärt (keine Erkennung, kein Absender) – bisheriges Verhalten
        }

        // a) Anzeigeart: Ihr Name im Empfänger oder umgekehrt. b) Anschriftenart: dieselbe Straße + Postleitzahl.
        if (empfaenger.Contains(absender, StringComparison.Ordinal) ||
            absender.Contains(empfaenger, StringComparison.Ordinal))
        {
            return true;
        }

        // The address test needs a non-empty sender street. Both the street and the postcode must
        // be equal after normalisation; a matching street with a different postcode gives false.
        var strasse = SperrbereichText(firma.AbsenderStrasse);
        return strasse.Length > 0
               && strasse == SperrbereichText(rechnung.Kunde.Strasse) && SperrbereichText(firma.AbsenderPlz) == SperrbereichText(rechnung.Kunde.Plz);
    }

    /// <summary>Die Angebote der Nachfrage auf Ihren eigenen Beleg (§9.15.1): nur dieser Beleg, oder auch das Layout merken.</summary>
    private static IEnumerable<AktionsAngebot> EigenerBelegAngebote(string anfang, bool layoutBekannt, string warum)
    {
        // The offers are produced lazily. For an unknown layout only the learn-as-new-layout offer
        // is given, and `yield break` skips the two offers below.
        if (!layoutBekannt)
        {
            yield return new AktionsAngebot(
                BelegAktion.IstEigenerBelegFuerLayout,
                anfang + " – als neues Layout anlernen und merken",
                warum + " Bei einer Lieferantenrechnung entstünde eine E-Rechnung mit Ihrer Firma als Rechnungssteller. "
                + "Nur fortfahren, wenn es sicher Ihr eigener Beleg ist (z. B. zum Testen mit Fremdrechnungen). Das neue Layout prüft den Absender nicht. Zurücknehmbar "
                + "unter „Änderungen“ oder unter Layouts → Versionen (Einstellung „Absender prüfen“).", "Als neues Layout anlernen und merken");
            yield break;
        }

        // For a known layout the user gets two choices: approve just this document, or remember
        // the answer for the layout. Both texts are built as `anfang` or `warum` plus a fixed
        // suffix.
        yield return new AktionsAngebot(
            BelegAktion.IstEigenerBeleg,
            anfang + " – Nur dieser Beleg",
            warum + " Bei einer Lieferantenrechnung entstünde eine E-Rechnung mit Ihrer Firma als Rechnungssteller. "
            + "Nur fortfahren, wenn es sicher Ihr eigener Beleg ist. Gilt nur für diesen Beleg. Ist danach nichts mehr offen, wird die E-Rechnung gleich erstellt.", "Nur dieser Beleg");
        yield return new AktionsAngebot(
            BelegAktion.IstEigenerBelegFuerLayout,
            anfang + " – Fürs Layout merken",
            warum + " Bei einer Lieferantenrechnung entstünde eine E-Rechnung mit Ihrer Firma als Rechnungssteller. "
            + "Richtig z. B. zum Testen mit Fremdrechnungen: Das Layout prüft den Absender danach nicht mehr, alle Belege dieses Layouts laufen ohne diese Frage. Zurücknehmbar "
            + "unter „Änderungen“ oder unter Layouts → Versionen (Einstellung „Absender prüfen“). Ist danach nichts mehr offen, wird die E-Rechnung gleich erstellt.", "Fürs Layout merken");
    }
}
