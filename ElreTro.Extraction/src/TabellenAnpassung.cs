/*
 * Turns clicks and dragged frames from the layout dialog into settings on a RechnungTemplate: the
 * head and end labels of the positions table, column bands, page edges and the page footer.
 * SetzeEntwurf is the main entry point. It maps the frame to text lines, then, in this order,
 * applies the range rule, MarkiereTabelle, UebernimmSpalten, margins, SeitenSetzeKante-style edge
 * updates, the footer and a single click. Bereich and Bereiche re-find the table from the stored
 * labels, so the dialog redraws from the template and not from the clicks. All coordinates treat Y
 * as growing upward, since a line's upper edge is Y plus Hoehe. UebernimmGedrucktenKopf and
 * BevorzugeGedrucktenKopf let the extraction switch learned columns to those of a printed header.
 */
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Anpassung der Positionstabelle im Layout-Dialog: Tabellenbereich, Spaltengrenzen, Seitenkanten und
/// Seitenfuß einer Vorlage festlegen.
/// </summary>
public static class TabellenAnpassung
{
    /// <summary>
    /// Column choices for the dialog, taken in the order of SpaltenTyp.Alle, with the first three
    /// tuple items renamed to Id, Anzeige and Pflicht.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Anzeige, bool Pflicht)> Spalten =
        SpaltenTyp.Alle.Select(t => (t.Item1, t.Item2, t.Item3)).ToArray();

    public static string Anzeige(string name) => SpaltenTyp.Anzeige(name);

    /// <summary>Die Textzeile unter der Klickstelle (bis 6 Pt daneben); -1, wenn dort keine ist.</summary>
    public static int ZeileBei(
        IReadOnlyList<List<TextWort>> zeilen, int seite, double y) {
        // Stays -1 when no line on the page has visible text, and the 6 pt check at the end then
        // returns -1.
        var naechste = -1;
        // Compared as a tuple, so the gap to the line is compared first and the distance to the
        // line's centre only breaks ties. For example, two lines that both contain the click are
        // separated by which centre is nearer.
        var abstand = (Oben: double.MaxValue, Mitte: double.MaxValue);
        for (var i = 0; i < zeilen.Count; i++) {
            List<TextWort> textWoerter = [.. zeilen[i].Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text))];
            if (textWoerter.Count == 0) {
                continue;
            }
            // The span covers the lowest baseline minus 2 up to the highest top. Each word counts
            // as at least 7 pt tall, so very thin words still give a clickable line.
            var oben = textWoerter.Min(w => w.Y) - 2;
            var unten = textWoerter.Max(w => w.Y + Math.Max(w.Hoehe, 7));
            // The gap is 0 inside the span and otherwise the distance to the nearer bound. For a
            // word at Y=100 with Hoehe 5, the span is 98 to 107, and a click at y=110 gives a gap
            // of 3.
            var d = (Oben: y < oben ? oben - y : y > unten ? y - unten : 0, Mitte: Math.Abs(y - ((oben + unten) / 2)));
            if (d.CompareTo(abstand) < 0) {
                abstand = d;
                naechste = i;
            }
        }
        return abstand.Oben <= 6 ? naechste : -1;
    }

    /// <summary>Kopf- und Endzeile (Textzeilen-Indizes); null, wenn kein Bereich gezogen und keine Tabelle erkannt ist.</summary>
    public static (int Kopf, int Ende)? Bereich(IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate vorlage) {
        // Without a head label, or without any end setting, the stored labels cannot describe a
        // range.
        if (string.IsNullOrWhiteSpace(vorlage.TabellenKopfLabel) || !vorlage.HatTabellenEnde) {
            return null;
        }
        List<int> koepfe = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, vorlage.TabellenKopfLabel);
        if (koepfe.Count == 0) {
            return null;
        }
        // Only the first head line counts as the start. Later matches of the head label are
        // repeated headers on later pages.
        var ende = RechnungsExtraktor.TabellenEndeIndex(zeilen, vorlage, koepfe);
        // An end at or above the first head means the stored end label was not found under the
        // head.
        return ende <= koepfe[0] ? null : (koepfe[0], ende);
    }

    /// <summary>
    /// Die Tabellenbänder je Seite: unter jedem Kopf bis zur letzten Position der Seite oder bis zur
    /// Endzeile; auf Folgeseiten ohne wiederholten Kopf die Tabellenzeilen ohne den oben wiederholten
    /// Text vor der Tabelle.
    /// </summary>
    public static IReadOnlyList<(int Seite, double Oben, double Unten)> Bereiche(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate vorlage) {
        var bereiche = new List<(int Seite, double Oben, double Unten)>();
        if (Bereich(zeilen, vorlage) is not (var kopf, var ende)) {
            return bereiche;
        }
        // The end line bounds a band only when it is a real text line and the end label, searched
        // from just below the head, lands exactly on it. When the end comes from a count or from
        // the page end, the band instead stops below the last positions.
        var eigenesEnde = !vorlage.EndeOhneText
                          && ende < zeilen.Count && zeilen[ende].Count > 0
                          && RechnungsExtraktor.FindeLabelZeile(
                              zeilen, vorlage.TabellenEndeLabel, kopf + 1).Item1 == ende;
        var endeSeite = eigenesEnde ? SeiteVon(zeilen[ende]) : 0;

        // Keeps one head per page, the first one on that page, and only those inside the table
        // range. A head label found again after the end line is ignored.
        List<int> kopfZeilen = [.. RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, vorlage.TabellenKopfLabel)
            .Where(k => k >= kopf && k < ende && zeilen[k].Count > 0)
            .GroupBy(k => SeiteVon(zeilen[k]))
            .Select(g => g.First())];
        foreach (var kopfZeile in kopfZeilen) {
            var seite = SeiteVon(zeilen[kopfZeile]);
            // Am Tabellenende: an der eigenen Endzeile, sonst unter den letzten Positionen der Seite
            double unten;
            if (eigenesEnde && endeSeite == seite) {
                unten = ObereKante(zeilen[ende]) + 1;
            } else {
                // Lines between this head and the end that lie on the same page. The smallest
                // baseline among them, minus 2, is the bottom of the band. A head with no
                // positions under it on its page gets a band that ends at its own baseline.
                List<int> positionen = [.. Enumerable.Range(kopfZeile + 1, Math.Max(0, ende - kopfZeile - 1))
                    .Where(i => zeilen[i].Count > 0 && SeiteVon(zeilen[i]) == seite)];
                unten = positionen.Count > 0
                    ? positionen.Min(i => zeilen[i].Min(w => w.Y)) - 2
                    : zeilen[kopfZeile].Min(w => w.Y);
            }
            // Über dem Kopf: über allen Zeilen einer mehrzeiligen Überschrift
            var kopfAnfang = KopfSpalten.KopfAnfang(zeilen, kopfZeile);
            // KopfAnfang gives the first line of a heading that may span several lines. Taking the
            // highest top over all of them keeps a two-line heading fully inside the band.
            var kopfOben = Enumerable.Range(kopfAnfang, kopfZeile - kopfAnfang + 1)
                .Max(i => ObereKante(zeilen[i]));
            bereiche.Add((seite, kopfOben + 2, unten));
        }

        // Folgeseiten ohne wiederholten Kopf
        var letzteKopfSeite = kopfZeilen.Count > 0 ? SeiteVon(zeilen[kopfZeilen[^1]]) : 0;
        // With its own end line, the bands stop at the end's page. Otherwise they reach the
        // highest page of any line in the range, and 0 if the range has no non-empty lines.
        var letzteSeite = eigenesEnde ? endeSeite
            : Enumerable.Range(kopf, ende - kopf)
                .Where(i => zeilen[i].Count > 0)
                .Select(i => SeiteVon(zeilen[i])).DefaultIfEmpty(0).Max();
        var ersteKopfZeile = kopfZeilen.Count > 0 ? kopfZeilen[0] : kopf;
        // Text vor der Tabelle, der oben auf Folgeseiten wiederholt gedruckt sein kann
        HashSet<string> vorText = new(Enumerable.Range(0, ersteKopfZeile)
            .Select(i => ZeilenText(zeilen[i])).Where(t => t.Length > 0), StringComparer.Ordinal);
        // Starts after the page of the last printed head, so only later pages without their own
        // head get a band here.
        for (var seite = letzteKopfSeite + 1; seite <= letzteSeite; seite++) {
            if (kopfZeilen.Any(k => SeiteVon(zeilen[k]) == seite)) {
                continue;
            }
            List<int> seitenZeilen = [.. Enumerable.Range(kopf, ende - kopf)
                .Where(i => zeilen[i].Count > 0 && SeiteVon(zeilen[i]) == seite)];
            if (seitenZeilen.Count == 0) {
                continue;
            }
            double? kopfEnde = null;
            // Walks the page's lines from the top down and stops at the first line not seen before
            // the table. kopfEnde then lies just under the last repeated line.
            foreach (var zeile in seitenZeilen.OrderByDescending(i => ObereKante(zeilen[i]))) {
                if (!vorText.Contains(ZeilenText(zeilen[zeile]))) {
                    break;
                }
                // Each repeated line moves the limit further down. The limit is the lowest
                // baseline of that line minus 2.
                kopfEnde = zeilen[zeile].Min(w => w.Y) - 2;
            }
            // Lines with a baseline under the limit form the table. With no repeated text, every
            // line of the page in the range counts.
            var tabelle = kopfEnde is { } grenze
                ? seitenZeilen.Where(i => zeilen[i].Min(w => w.Y) < grenze).ToList()
                : seitenZeilen;
            if (tabelle.Count == 0) {
                continue;
            }
            var oben = tabelle.Max(i => ObereKante(zeilen[i]));
            var unten = eigenesEnde && endeSeite == seite
                ? ObereKante(zeilen[ende]) + 1
                : tabelle.Min(i => zeilen[i].Min(w => w.Y)) - 2;
            bereiche.Add((seite, oben + 2, unten));
        }
        // Page-edge settings can still replace the top or raise the bottom of each band, and can
        // drop a band altogether.
        return MitRaendern(zeilen, vorlage, ende, bereiche);
    }

    /// <summary>
    /// Beschneidet die Bänder an den eingestellten Seitenkanten: oben unter der Anfangszeile einer
    /// Folgeseite, unten über der Zeile des Seitenendes. Bänder ohne Höhe fallen weg.
    /// </summary>
    private static List<(int Seite, double Oben, double Unten)> MitRaendern(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate vorlage, int ende,
        List<(int Seite, double Oben, double Unten)> bereiche) {
        // Upper text edge of a line with blank words ignored. It is used for the line holding the
        // page-end label.
        double Oben(List<TextWort> z) => z.Where(w => !string.IsNullOrWhiteSpace(w.Text)).Max(w => w.Y + w.Hoehe);
        double Unten(List<TextWort> z) => z.Where(w => !string.IsNullOrWhiteSpace(w.Text)).Min(w => w.Y);

        // When no margin or edge setting is present, the computed bands are returned unchanged.
        if (TabellenRaender.Aus(vorlage).Leer) {
            return bereiche;
        }
        var koepfe = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, vorlage.TabellenKopfLabel);
        var schnitte = RechnungsExtraktor.Seitenschnitte(zeilen, vorlage, koepfe, ende);
        List<(int Seite, double Oben, double Unten)> ergebnis = [];
        foreach (var (seite, oben, unten) in bereiche) {
            var neuOben = oben;
            var neuUnten = unten;
            if (schnitte.Anfang.TryGetValue(seite, out var anfang)) {
                // The top of the band is replaced, not combined, by a point 1 pt under the lowest
                // text of the page's start line. The band therefore begins right under that line.
                neuOben = Unten(zeilen[anfang]) - 1;
            }
            if (schnitte.Ende.TryGetValue(seite, out var endeZeile)) {
                // The bottom can only rise. It moves to 1 pt above the line with the page-end
                // label when that line is higher than the computed bottom.
                neuUnten = Math.Max(neuUnten, Oben(zeilen[endeZeile]) + 1);
            }
            // Top must stay above bottom. A band whose edges crossed is dropped, so a page can
            // lose its band entirely.
            if (neuOben > neuUnten) {
                ergebnis.Add((seite, neuOben, neuUnten));
            }
        }
        return ergebnis;
    }

    /// <summary>
    /// Words from left to right, trimmed, with blank ones removed and single spaces between them.
    /// Two lines therefore compare equal when they read the same even if their spacing differs.
    /// </summary>
    private static string ZeilenText(List<TextWort> zeile) => string.Join(" ",
        zeile.OrderBy(w => w.X).Select(w => w.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>
    /// Legt die Tabelle aus Kopf- und Endzeile fest; liefert eine Fehlermeldung oder null.
    /// </summary>
    public static string? MarkiereTabelle(
        RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende) {
        // This is cleared before any check runs, so it stays cleared even when an error message is
        // returned.
        vorlage.Musterposition = null; // eine geklickte Lage überschreibt die Musterposition
        if (vorlage.EndeOhneText && kopf >= 0 && kopf < zeilen.Count) {
            // When the end has no text, the clicked end line is ignored and the end is derived
            // from the head alone.
            ende = RechnungsExtraktor.TabellenEndeIndex(zeilen, vorlage, [kopf]);
        }
        // An end equal to the line count is allowed only for an end without text, which can reach
        // past the last line. In every other case the end must name an existing line.
        if (kopf < 0 || ende < 0 || kopf >= zeilen.Count
            || ende > (vorlage.EndeOhneText ? zeilen.Count : zeilen.Count - 1)) {
            return "Dort steht keine Zeile – bitte direkt auf den Text klicken.";
        }
        // Kopf auf der ersten Positionszeile: die Tabelle beginnt an der ersten Zeile mit Positionsnummer
        var kopfIstPositionsPraefix = RechnungsExtraktor.IstPositionszeile(zeilen, kopf)
            && RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, "(Zeilen mit Positionsnummer)").FirstOrDefault(-1) == kopf;
        // Steht darüber ein erkennbarer gedruckter Kopf, wird er genommen
        if (kopfIstPositionsPraefix && kopf > 0 && KopfLabel(zeilen, kopf - 1) != null
            && KopfSpalten.Zerlege(zeilen, kopf - 1, ende) is not null) {
            kopf--;
            kopfIstPositionsPraefix = false;
        }

        // A printed head needs at least one line between head and end. A position-prefix head is
        // itself the first row, so the end only has to be below it.
        if (ende <= (kopfIstPositionsPraefix ? kopf : kopf + 1)) {
            return "Die zweite Zeile muss unter der Tabelle liegen (unter der letzten Position, z. B. „Summe“).";
        }
        var kopfLabel = kopfIstPositionsPraefix ? "(Zeilen mit Positionsnummer)" : KopfLabel(zeilen, kopf);
        if (kopfLabel == null) {
            return "Die Überschrift lässt sich nicht eindeutig wiederfinden – bitte eine Zeile mit Spaltennamen wählen (oder die erste Position).";
        }
        // A text end first tries a word of the end line. It then tries the marker for an
        // unlabelled amount line, but only if that marker re-finds this exact line under the head.
        // An end without text keeps its stored label.
        var endeLabel = !vorlage.EndeOhneText
            ? EndeLabel(zeilen, kopf, ende)
              ?? (RechnungsExtraktor.FindeLabelZeile(
                      zeilen, "(Betragszeile ohne Beschriftung)", kopf + 1).Item1 == ende
                  ? "(Betragszeile ohne Beschriftung)" : null)
            : vorlage.TabellenEndeLabel;
        if (endeLabel == null && !vorlage.EndeOhneText) {
            return
                "Die Zeile unter der Tabelle lässt sich nicht eindeutig wiederfinden – bitte z. B. die Summenzeile wählen.";
        }

        // Nothing on the template changes before this point except the cleared Musterposition.
        // From here the labels are written before columns are learned, because LerneSpalten reads
        // the template.
        vorlage.TabellenKopfLabel = kopfLabel;
        vorlage.TabellenEndeLabel = endeLabel;
        vorlage.KopfIstPositionsPraefix = kopfIstPositionsPraefix;
        // Spalten aus dem gedruckten Kopf, sonst gelernt
        vorlage.Spalten = (kopfIstPositionsPraefix ? null : KopfSpalten.Zerlege(zeilen, kopf, ende))
                          ?? SpaltenLerner.LerneSpalten(zeilen, vorlage);
        return null;
    }

    /// <summary>
    /// Text for the dialog's description. The marker label is shown in words, and any other label
    /// is shown in quotes.
    /// </summary>
    public static string KopfText(RechnungTemplate vorlage) =>
        vorlage.TabellenKopfLabel?.Trim() == "(Zeilen mit Positionsnummer)"
            ? "der ersten Zeile mit Positionsnummer" : $"„{vorlage.TabellenKopfLabel}“";

    /// <summary>
    /// A missing TabellenEnde is read as its default value. A missing or non-positive row count is
    /// shown as 1.
    /// </summary>
    public static string EndeText(RechnungTemplate vorlage) =>
        vorlage.TabellenEnde.GetValueOrDefault() == TabellenEndeArt.Seitenende ? "zum Seitenende"
        : vorlage.TabellenEnde.GetValueOrDefault() == TabellenEndeArt.NachZeilen
            ? $"zur {Math.Max(1, vorlage.TabellenEndeZeilen ?? 1)}. Zeile unter der Überschrift"
            : vorlage.TabellenEndeLabel?.Trim() == "(Betragszeile ohne Beschriftung)"
                ? "zur ersten Betragszeile ohne Beschriftung"
                : $"„{vorlage.TabellenEndeLabel}“";

    /// <summary>
    /// Übernimmt die Spaltenbereiche aus dem Layoutdialog (auf eine Nachkommastelle gerundet);
    /// liefert eine Fehlermeldung oder null.
    /// </summary>
    public static string? UebernimmSpalten(
        RechnungTemplate vorlage, IReadOnlyList<SpaltenBand> spalten) {
        // Die Breite aus den unabgerundeten Grenzen messen
        foreach (var b in spalten.Where(b => b.Bis - b.Von < 4)) {
            return "Die Spalte „" + Anzeige(b.Name) + "“ ist zu schmal.";
        }
        // Jede Rolle außer den Mehrfachspalten gibt es nur einmal
        if (spalten.Where(b => !SpaltenTyp.MehrfachErlaubt(b.Name)).GroupBy(b => b.Rolle)
            .FirstOrDefault(g => g.Count() > 1) is { } doppelt) {
            return "„" + Anzeige(doppelt.Key) + "“ gibt es nur einmal – die andere Spalte bitte auf „Nie lesen“ stellen.";
        }

        // Die Grenzen auf eine Nachkommastelle runden
        vorlage.Spalten = [.. spalten.Select(b => {
            var kopie = b.Kopie();
            kopie.Von = Math.Round(b.Von, 1);
            kopie.Bis = Math.Round(b.Bis, 1);
            return kopie;
        })];

        return null;
    }

    /// <summary>
    /// Legt die Spalte an der angeklickten Stelle einer Tabellenzeile fest: Zahlen- und Kurzspalten
    /// umfassen die überlappenden Werte aller Tabellenzeilen, Textspalten reichen bis zur nächsten
    /// Spalte rechts oder bis zum Ende der Zeile.
    /// </summary>
    public static string? SetzeSpalte(
        RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, string name, int seite,
        double x, double y) {
        // Variant names such as "Einzelpreis#2" are reduced to their base role before the check.
        if (!SpaltenTyp.Bekannt(SpaltenTyp.Basis(name))) {
            return $"Unbekannte Spalte „{name}“.";
        }

        if (Bereich(zeilen, vorlage) is not (var kopf, var ende)) {
            return "Bitte zuerst einen Rahmen um die Tabelle ziehen.";
        }

        var zeile = ZeileBei(zeilen, seite, y);
        // The click must hit a line strictly between head and end. Clicks on the head or on the
        // total line are rejected.
        if (zeile <= kopf || zeile >= ende) {
            return "Bitte auf einen Wert innerhalb der Tabelle klicken (zwischen Überschrift und Summe).";
        }

        // Das Wort, das der Klickstelle am nächsten liegt
        var getroffen = zeilen[zeile]
            .Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => x < w.X ? w.X - x : x > w.X + w.Breite ? x - (w.X + w.Breite) : 0)
            .FirstOrDefault();
        // A gap of more than 6 pt means the click was beside every word.
        if (getroffen == null || Math.Max(getroffen.X - x, x - (getroffen.X + getroffen.Breite)) > 6) {
            return "Dort steht kein Wert – bitte direkt auf einen Wert der Spalte klicken.";
        }

        var rolle = SpaltenTyp.Basis(name);
        var textSpalte = rolle is "Bezeichnung" or "Langtext";
        // Short columns hold codes or units rather than amounts. They are sized like number
        // columns, but their words do not have to parse as numbers.
        var kurzSpalte = rolle is "Artikelnummer" or "Einheit" or "Steuerkennzeichen" or "Ignorieren";
        var istZahl = !textSpalte;
        if (istZahl && !kurzSpalte && !IstZahl(getroffen.Text)) {
            return
                $"„{getroffen.Text.Trim()}“ ist keine Zahl – für „{Anzeige(name)}“ bitte auf eine Zahl klicken.";
        }

        double links;
        double rechts;
        if (istZahl) {
            // Die Breite der Spalte: alle Werte der Tabelle, die sich mit dem getroffenen überlappen
            List<TextWort> gruppe = [getroffen];
            // The candidates are all visible words in every table row between head and end, on
            // every page. Number columns keep only numeric words, while short columns keep all
            // words.
            List<TextWort> rest =
                [.. Enumerable.Range(kopf + 1, ende - kopf - 1).SelectMany(i => zeilen[i])
                    .Where(w => !ReferenceEquals(w, getroffen) && !string.IsNullOrWhiteSpace(w.Text) && (kurzSpalte || IstZahl(w.Text)))];
            links = getroffen.X;
            rechts = getroffen.X + getroffen.Breite;
            var neu = true;
            // Passes repeat until a full pass adds nothing, so overlap spreads through chains. A
            // clicked word at 300–320, a word at 315–335 and one at 332–350 give 300–350, which
            // becomes 298–352 after the padding.
            while (neu) {
                neu = false;
                foreach (var w in rest.ToList()) {
                    if (w.X <= rechts && w.X + w.Breite >= links) {
                        gruppe.Add(w);
                        rest.Remove(w);
                        links = Math.Min(links, w.X);
                        rechts = Math.Max(rechts, w.X + w.Breite);
                        neu = true;
                    }
                }
            }

            links -= 2;
            rechts += 2;
        } else {
            // Textspalten reichen bis vor die nächste Spalte rechts, sonst bis zum Ende der Zeile
            links = getroffen.X - 2;
            // The column ends 1 pt before the left edge of the nearest column of another role
            // whose start lies right of the clicked word's centre. If there is none, it ends 2 pt
            // past the line's rightmost word on that page.
            rechts = vorlage.Spalten
                         .Where(s => s.Rolle != rolle && s.Von > getroffen.X + (getroffen.Breite / 2)).Min(s => (double?)s.Von) - 1
                     ?? zeilen[zeile].Where(w => w.Seite == seite).Max(w => w.X + w.Breite) + 2;
        }

        // Die neue Lage ersetzt eine vorhandene Spalte derselben Rolle
        if (!SpaltenTyp.MehrfachErlaubt(rolle)) {
            // Existing bands are matched by role, not by name, so "Menge#2" is also replaced.
            vorlage.Spalten.RemoveAll(s => s.Rolle == rolle);
        }

        vorlage.Spalten.Add(new SpaltenBand {
            Name = NeuerName(vorlage.Spalten, rolle), Von = Math.Round(links, 1), Bis = Math.Round(rechts, 1)
        });
        return null;
    }

    /// <summary>
    /// Die oberste Textzeile auf <paramref name="seite" />, deren Oberkante nicht über
    /// <paramref name="y" /> (+3 Pt) hinausragt; -1, wenn keine.
    /// </summary>
    public static int ErsteZeileAb(IReadOnlyList<List<TextWort>> zeilen, int seite, double y) {
        var zeile = -1;
        var hoechste = double.MinValue;
        for (var i = 0; i < zeilen.Count; i++) {
            // Only visible words on the requested page count, so a line spread over several pages
            // is judged by its part on this page.
            List<TextWort> textWoerter = [.. zeilen[i].Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text))];
            if (textWoerter.Count == 0) {
                continue;
            }

            var oberkante = textWoerter.Max(w => w.Y + w.Hoehe);
            if (oberkante <= y + 3 && oberkante > hoechste) {
                hoechste = oberkante;
                zeile = i;
            }
        }

        return zeile;
    }

    /// <summary>
    /// Übernimmt einen Entwurf aus dem Layoutdialog: den Rahmen um die Tabelle, optional Spalten,
    /// Bereichsregel, Ränder, Seitenkanten, Seitenfuß und einen Einzelklick. Liefert die erste
    /// Fehlermeldung oder null.
    /// </summary>
    public static string? SetzeEntwurf(
        RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, int kopfSeite, double oben,
        int endeSeite, double unten, IReadOnlyList<SpaltenBand>? spalten,
        (string Name, int Seite, double X, double Y)? klick = null, TabellenBereichsRegel? regel = null,
        TabellenRaender? raender = null, IReadOnlyList<SeitenKante>? kanten = null,
        bool? fusszeile = null) {
        vorlage.Musterposition = null;
        // The frame's upper and lower edges are each mapped to the first text line at or below
        // them. Either result can be -1.
        var kopfMitte = ErsteZeileAb(zeilen, kopfSeite, oben);
        var endeMitte = ErsteZeileAb(zeilen, endeSeite, unten);
        var bereich = Bereich(zeilen, vorlage);
        // When the frame starts in the upper lines of a stored multi-line heading, the stored head
        // line is kept, so the label stays on the line it was found on.
        if (bereich is (var gespeicherterKopf, _) && kopfMitte < gespeicherterKopf
            && kopfMitte >= KopfSpalten.KopfAnfang(zeilen, gespeicherterKopf)) {
            kopfMitte = gespeicherterKopf; // der Rahmen liegt in einer mehrzeiligen Überschrift
        }

        // Computed from the template before any change in this call, so the comparison below is
        // against the band as it was last drawn.
        var baender = Bereiche(zeilen, vorlage);

        // Der Rahmen endet noch am bisherigen Band
        var bandBleibt = baender.Count > 0
            && baender[^1].Seite == endeSeite && Math.Abs(baender[^1].Unten - unten) < 1;
        // A rule that differs from the one the template currently describes counts as a change,
        // even if the frame itself did not move.
        var randAlsZiel = regel != null && regel != TabellenBereichsRegel.Aus(vorlage);

        if (regel != null) {
            // A null or non-positive row count is rejected before the rule is written to the
            // template.
            if (regel.Ende == TabellenEndeArt.NachZeilen && regel.Zeilen is not > 0) {
                return "Bitte die Zahl der Zeilen unter der Überschrift angeben (mindestens 1).";
            }
            regel.Setze(vorlage);
        }

        // Bleibt das Band, gilt die erste Endzeile unter dem Kopf
        if (bandBleibt && !vorlage.EndeOhneText && !string.IsNullOrWhiteSpace(vorlage.TabellenEndeLabel) && kopfMitte >= 0) {
            var tiefer = RechnungsExtraktor.FindeLabelZeile(
                zeilen, vorlage.TabellenEndeLabel, kopfMitte + 1).Item1;
            if (tiefer >= 0) {
                endeMitte = tiefer;
            }
        }

        // Die Tabelle nur neu markieren, wenn sich der Rahmen änderte
        var neuMarkieren = vorlage.EndeOhneText
            ? bereich is not (var bereichKopf, _) || bereichKopf != kopfMitte || randAlsZiel
            : bereich is not (var kopfVorher, var endeVorher) || kopfVorher != kopfMitte
              || !(bandBleibt || endeVorher == endeMitte)
              || string.IsNullOrWhiteSpace(vorlage.TabellenEndeLabel);
        // Steps run in order and return the first error. Steps that already ran stay applied to
        // the template.
        if (neuMarkieren && MarkiereTabelle(vorlage, zeilen, kopfMitte, endeMitte) is { } fehler) {
            return fehler;
        }

        if (spalten is not null && UebernimmSpalten(vorlage, spalten) is { } spaltenFehler) {
            return spaltenFehler;
        }

        raender?.Setze(vorlage);
        foreach (var kante in kanten ?? []) {
            if (SetzeSeitenKante(vorlage, zeilen, kante) is { } kantenFehler) {
                return kantenFehler;
            }
        }

        if (fusszeile is { } nieLesen && SetzeFusszeile(vorlage, zeilen, nieLesen) is { } fussFehler) {
            return fussFehler;
        }

        return klick is (var name, var seite, var x, var y) ? SetzeSpalte(vorlage, zeilen, name, seite, x, y) : null;
    }

    /// <summary>Die Seiten, auf denen innerhalb der Tabelle ein Kopf steht.</summary>
    public static IReadOnlyList<int> SeitenMitKopf(IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate vorlage) =>
        Bereich(zeilen, vorlage) is (_, var ende)
            ? [.. RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, vorlage.TabellenKopfLabel)
                .Where(k => k < ende && zeilen[k].Count > 0).Select(k => zeilen[k][0].Seite).Distinct()]
            : Array.Empty<int>();

    /// <summary>Setzt den wiederkehrenden Seitenfuß als nicht zu lesenden Bereich; false löscht ihn.</summary>
    public static string? SetzeFusszeile(
        RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, bool nieLesen) {
        if (!nieLesen) {
            vorlage.FusszeileOben = null;
            return null;
        }

        // The footer is detected from this document alone. A document whose bottom text does not
        // repeat over several pages gives no position.
        if (RechnungsExtraktor.FindeFusszeile(zeilen) is not { } oben) {
            return "Auf diesem Beleg wiederholt sich unten keine Fußzeile auf mehreren Seiten – dafür einen Beleg mit mehreren Seiten öffnen oder das Ende auf der Seite über die Fußzeile ziehen.";
        }

        vorlage.FusszeileOben = oben;
        return null;
    }

    /// <summary>
    /// Setzt die gezogene Kante einer Seite: beim Anfang merkt sich die Vorlage ein Wort der Zeile
    /// darüber, beim Ende ein Wort der Zeile darunter. Eine Kante ohne Lage löscht die Einstellung.
    /// </summary>
    public static string? SetzeSeitenKante(
        RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, SeitenKante kante) {
        // NaN marks an edge without a position. Only the setting for that edge's kind is cleared.
        if (double.IsNaN(kante.Y)) {
            _ = kante.Art == SeitenKantenArt.Anfang
                ? vorlage.FolgeAnfangLabel = null : vorlage.SeitenEndeLabel = null;
            return null;
        }

        if (string.IsNullOrWhiteSpace(vorlage.TabellenKopfLabel) || !vorlage.HatTabellenEnde) {
            return "Bitte zuerst die Tabelle festlegen (Rahmen um die Positionen).";
        }

        var koepfe = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, vorlage.TabellenKopfLabel);
        // The end is computed with all head matches. An end at or above the first head, or no head
        // at all, means the table is not set up.
        var ende = koepfe.Count > 0 ? RechnungsExtraktor.TabellenEndeIndex(zeilen, vorlage, koepfe) : -1;
        if (ende <= (koepfe.Count > 0 ? koepfe[0] : 0)) {
            return "Bitte zuerst die Tabelle festlegen (Rahmen um die Positionen).";
        }

        // Indices of the lines with visible text on the edge's page, in line order. Despite the
        // name, this is a list of lines, not a page number.
        var seite = Enumerable.Range(0, zeilen.Count)
            .Where(i => zeilen[i].Any(w => !string.IsNullOrWhiteSpace(w.Text) && w.Seite == kante.Seite)).ToList();
        var kopf = koepfe.Where(k => k < ende && zeilen[k].Count > 0 && zeilen[k][0].Seite == kante.Seite)
            .DefaultIfEmpty(-1).First();
        if (kante.Art == SeitenKantenArt.Anfang) {
            if (kopf >= 0) {
                return $"Auf Seite {kante.Seite} beginnt die Tabelle unter ihrer Überschrift – dort bleibt der Anfang an der Überschrift.";
            }

            // The last line in line order whose lowest text is not below Y−3, that is, the line
            // just above a start edge.
            var darueber = seite.LastOrDefault(i => UntereTextKante(zeilen[i]) >= kante.Y - 3, -1);
            if (darueber < 0) {
                vorlage.FolgeAnfangLabel = null;
                return null;
            }

            // The chosen word must re-find this line when the page is searched from its first
            // line. Otherwise the stored label would later match a higher line.
            var anfangsWort = Kandidaten(zeilen[darueber]).FirstOrDefault(
                w => seite.First(i => RechnungsExtraktor.HatRandWort(zeilen[i], w)) == darueber);
            if (anfangsWort == null) {
                return "Die Zeile über dem Anfang lässt sich nicht eindeutig wiederfinden – bitte unter eine Zeile mit Text ziehen (z. B. „Übertrag von Seite 1“).";
            }

            // A trailing colon is dropped, so "Übertrag:" is stored as "Übertrag".
            vorlage.FolgeAnfangLabel = anfangsWort.TrimEnd(':');
            return null;
        }

        var schnitte = RechnungsExtraktor.Seitenschnitte(zeilen, vorlage, koepfe, ende);
        // The page's start is its own head or its stored start line, or -1 so that every line of
        // the page qualifies.
        var anfang = kopf >= 0 ? kopf : schnitte.Anfang.TryGetValue(kante.Seite, out var a) ? a : -1;
        var tabelle = seite.Where(i => i > anfang && i < ende).ToList();
        // The first line in table order whose top text edge is not above Y+3, that is, the line
        // just under an end edge.
        var unter = tabelle.FirstOrDefault(i => ObereTextKante(zeilen[i]) <= kante.Y + 3, -1);
        if (unter < 0) {
            vorlage.SeitenEndeLabel = null;
            return null; // keine Zeile unter der Kante – kein Ende
        }

        var erste = RechnungsExtraktor.ErstePositionDerSeite(zeilen, tabelle, anfang);
        // An end above or on the first position of the page would cut off every row.
        if (erste < 0 || unter <= erste) {
            return "Das Ende muss unter der ersten Position der Seite liegen.";
        }

        // The word must first re-find this line when searching after the first position. This
        // mirrors the lookup for the start edge.
        var wort = Kandidaten(zeilen[unter]).FirstOrDefault(
            w => tabelle.First(i => i > erste && RechnungsExtraktor.HatRandWort(zeilen[i], w)) == unter);
        if (wort == null) {
            return
                "Die Zeile unter dem Ende lässt sich nicht eindeutig wiederfinden – bitte über eine Zeile mit Text ziehen (z. B. „Übertrag“).";
        }

        vorlage.SeitenEndeLabel = wort.TrimEnd(':');
        return null;
    }

    /// <summary>
    /// Matches on the exact name. Removing "Menge" leaves "Menge#2" in place.
    /// </summary>
    public static string? EntferneSpalte(RechnungTemplate vorlage, string name) =>
        vorlage.Spalten.RemoveAll(s => s.Name == name) == 0
            ? $"Die Spalte „{Anzeige(name)}“ gibt es in diesem Layout nicht." : null;

    /// <summary>Name für eine neue Spalte des Typs: der Typname, sonst mit laufender Nummer (etwa „Einzelpreis#2“).</summary>
    public static string NeuerName(IEnumerable<SpaltenBand> vorhanden, string typ) {
        // Numbering starts at 2 and fills the first free slot. For example, with Einzelpreis and
        // Einzelpreis#3 present, the new name is Einzelpreis#2.
        HashSet<string> namen = [.. vorhanden.Select(s => s.Name)];
        if (!namen.Contains(typ)) {
            return typ;
        }

        var nummer = 2;
        while (namen.Contains($"{typ}#{nummer}")) {
            nummer++;
        }

        return $"{typ}#{nummer}";
    }

    /// <summary>Hinweise zu fehlenden Standardspalten.</summary>
    public static IReadOnlyList<string> Pruefe(IReadOnlyList<SpaltenBand> spalten) {
        // Matches on role, so numbered duplicates count as well.
        bool Hat(string typ) => spalten.Any(s => s.Rolle == typ);
        List<string> hinweise = [];
        if (!Hat("Gesamt")) {
            hinweise.Add("Ohne Betragsspalte findet das Programm keine Positionen – der Rechnungsbetrag würde als eine Position übernommen.");
        }

        if (!Hat("Bezeichnung")) {
            hinweise.Add("Ohne Bezeichnungsspalte haben die Positionen nur eine Nummer als Text.");
        }

        if (!Hat("Menge")) {
            hinweise.Add("Ohne Mengenspalte gilt die Menge 1 (angenommen).");
        }

        if (Hat("Einzelpreis") && !Hat("Menge")) {
            hinweise.Add("Der Einzelpreis wird ohne Mengenspalte nicht gelesen.");
        }

        return hinweise;
    }

    private static bool IstZahl(string text) {
        var wert = text.Trim();
        // The pattern accepts an optional leading minus, a digit, then any digits, dots or commas,
        // and an optional trailing minus. For example, "1.234,50-" passes.
        return RechnungsExtraktor.IstGeldwertPosition(wert) || RechnungsExtraktor.IstPlausibleMenge(wert)
                                                            || Regex.IsMatch(wert, @"^-?\d[\d.,]*-?$");
    }

    /// <summary>
    /// Übernimmt einen gedruckten Tabellenkopf aus den bis zu zwei ziffernfreien Zeilen über der ersten
    /// Tabellenzeile; bestehen die Tabellenzeilen überwiegend aus Rechenketten, nur mit Menge,
    /// Einzelpreis und Gesamt.
    /// </summary>
    internal static bool UebernimmGedrucktenKopf(
        RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, int ersteZeile, int ende) {
        if (ersteZeile <= 0 || ende <= ersteZeile || ende > zeilen.Count) {
            return false;
        }

        // Rows are lines from the first table line up to the end that hold a money value, read
        // with a trailing minus removed.
        List<int> tabzeilen = [.. Enumerable.Range(ersteZeile, ende - ersteZeile)
            .Where(i => zeilen[i].Any(w => SpaltenLerner.IstGeldwert(w.Text.Trim().TrimEnd('-'))))];
        // At least half of the rows must be calculation chains. With 3 of 5 rows, 6 ≥ 5 holds.
        // With no money rows at all, 0 ≥ 0 also holds.
        var rechenketten = tabzeilen.Count(i => SpaltenLerner.IstRechenkettenZeile(zeilen[i])) * 2 >= tabzeilen.Count;
        for (var d = ersteZeile - 1; d >= Math.Max(0, ersteZeile - 2); d--) {
            // Ein Kopf enthält keine Ziffern
            if (zeilen[d].Any(w => w.Text.Any(char.IsDigit))) {
                continue;
            }

            if (KopfLabel(zeilen, d) is not { } label) {
                continue;
            }

            var baender = KopfSpalten.Zerlege(zeilen, d, ende);
            if (baender == null) {
                continue;
            }

            // In chain tables, a head without Menge, Einzelpreis and Gesamt ends the search at
            // once. The line above it is not tried.
            if (rechenketten && !new[] { "Menge", "Einzelpreis", "Gesamt" }
                    .All(r => baender.Exists(b => b.Rolle == r))) {
                return false;
            }

            vorlage.TabellenKopfLabel = label;
            vorlage.KopfIstPositionsPraefix = false;
            vorlage.Spalten = baender;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Ersetzt die gelernten Spalten durch die des gedruckten Kopfes, wenn dieser alle gelernten
    /// Hauptspalten und zusätzlich eine weitere Spalte kennt, keine Bezeichnung in eine Zahlenspalte
    /// läuft und beide Lesungen dieselben Positionen ergeben.
    /// </summary>
    internal static bool BevorzugeGedrucktenKopf(RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen) {
        // Marker labels and position-prefix heads have no printed header to split.
        if (vorlage.KopfIstPositionsPraefix || string.IsNullOrWhiteSpace(vorlage.TabellenKopfLabel)
            || RechnungTemplate.IstMarker(vorlage.TabellenKopfLabel) || vorlage.Spalten.Count == 0) {
            return false;
        }

        var koepfe = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, vorlage.TabellenKopfLabel);
        if (koepfe.Count == 0) {
            return false;
        }

        var kopf = koepfe[0];
        var ende = RechnungsExtraktor.TabellenEndeIndex(zeilen, vorlage, koepfe);
        // A head line with digits is treated as a position line rather than a header.
        if (ende <= kopf + 1 || zeilen[kopf].Any(w => w.Text.Any(char.IsDigit)) || KopfSpalten.Zerlege(zeilen, kopf, ende) is not { } baender) {
            return false;
        }

        var gedruckt = baender.Select(b => b.Rolle).ToHashSet();
        var gelernt = vorlage.Spalten.Select(b => b.Rolle).ToHashSet();
        // Every main role that was learned must also be printed. In addition, the printed head
        // must bring at least one extra role that was not learned.
        if (!gelernt.Where(r => r is "Menge" or "Einzelpreis" or "Gesamt" or "Bezeichnung")
                .All(gedruckt.Contains)
            || !new[] { "Artikelnummer", "Einheit", "RabattProzent", "RabattBetrag", "Pos" }
                .Any(r => gedruckt.Contains(r) && !gelernt.Contains(r))) {
            return false;
        }

        var zahlenBaender = baender.Where(b =>
            b.Rolle is "Menge" or "Einzelpreis" or "Gesamt" or "RabattProzent"
                or "RabattBetrag" or "UstSatz").ToList();
        var bezeichnung = baender.FirstOrDefault(b => b.Rolle == "Bezeichnung");

        // A word belongs to a band when its horizontal centre lies within the band's edges,
        // inclusive at both ends.
        bool LiegtInSpalte(TextWort w, string rolle) =>
            baender.Any(b => b.Rolle == rolle && w.X + w.Breite / 2 >= b.Von && w.X + w.Breite / 2 <= b.Bis);

        bool IstPositionsZeile(List<TextWort> z) =>
            z.Any(w => w.Text.Any(char.IsDigit) && LiegtInSpalte(w, "Pos")
                       || SpaltenLerner.IstGeldwert(w.Text.Trim()) && LiegtInSpalte(w, "Gesamt"));

        // Eine Bezeichnung, die im gedruckten Kopf in eine Zahlenspalte läuft, spricht gegen ihn
        if (bezeichnung != null && Enumerable.Range(kopf + 1, ende - kopf - 1)
                .Any(i => IstPositionsZeile(zeilen[i]) && LaeuftInZahlenspalte(zeilen[i], bezeichnung, zahlenBaender))) {
            return false;
        }

        // Positions with a zero total are left out of both readings before they are compared.
        List<RechnungsExtraktor.PositionsZeile> zielwerte = [.. RechnungsExtraktor
            .ExtrahierePositionen(zeilen, vorlage, false).Where(p => p.Gesamt != 0)];
        // Probelesung mit den gedruckten Spalten
        var probe = vorlage.FlacheKopie();
        probe.Spalten = baender;
        List<RechnungsExtraktor.PositionsZeile> gedruckteWerte =
            [.. RechnungsExtraktor.ExtrahierePositionen(zeilen, probe, false).Where(p => p.Gesamt != 0)];
        // Pairs are compared in order. Totals must agree within half a cent, the probe's quantity
        // must not be 0, and the probe's description needs at least min(3, target letters)
        // letters. For example, a target of "Schraube" requires at least 3 letters.
        if (zielwerte.Count == 0 || gedruckteWerte.Count != zielwerte.Count
            || gedruckteWerte.Zip(zielwerte).Any(p => Math.Abs(p.Item1.Gesamt - p.Item2.Gesamt) > 0.005m
                                                   || p.Item1.Menge == 0
                                                   || p.Item1.Bezeichnung.Count(char.IsLetter) <
                                                   Math.Min(3, p.Item2.Bezeichnung.Count(char.IsLetter)))) {
            return false;
        }

        vorlage.Spalten = baender;
        return true;
    }

    /// <summary>
    /// Ob ein Wort mit Buchstaben (keine Einheit) in einer Zahlenspalte dicht an ein Wort der
    /// Bezeichnungsspalte anschließt – die Bezeichnung läuft dann in die Zahlenspalte hinein.
    /// </summary>
    private static bool LaeuftInZahlenspalte(
        List<TextWort> zeile, SpaltenBand bezeichnung, List<SpaltenBand> zahlenBaender) {
        List<TextWort> woerter = [.. zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X)];
        // Starts at the second word because each word is compared with its left neighbour.
        for (var i = 1; i < woerter.Count; i++) {
            var wort = woerter[i];
            var mitte = wort.X + wort.Breite / 2;
            if (!zahlenBaender.Any(b => mitte >= b.Von && mitte <= b.Bis)) {
                continue;
            }

            // Words with fewer than two letters, or units such as "Stk", can legitimately stand in
            // a number column.
            if (wort.Text.Count(char.IsLetter) < 2 || ElreTro.Core.Einheiten.IstEinheit(wort.Text.Trim())) {
                continue;
            }

            var vorher = woerter[i - 1];
            var vorherMitte = vorher.X + vorher.Breite / 2;
            // The left neighbour's centre must be in the description band, and the gap must be at
            // most the word's height or 4 pt. With a height of 8 and a gap of 5, the description
            // is treated as running into the column.
            if (vorherMitte >= bezeichnung.Von && vorherMitte <= bezeichnung.Bis
                && wort.X - (vorher.X + vorher.Breite) <= Math.Max(wort.Hoehe, 4)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>Ein Wort der Zeile, das die Zeile als ersten Kopf und höchstens einmal je Seite wiederfindet.</summary>
    private static string? KopfLabel(IReadOnlyList<List<TextWort>> zeilen, int kopf) {
        foreach (var kandidat in Kandidaten(zeilen[kopf])) {
            // Each candidate is searched across the whole document. It is accepted only if its
            // first hit is this line and its hits lie on pairwise different pages, so repeated
            // page headers still work.
            var treffer = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, kandidat);
            // An empty line is counted as page 0 here.
            List<int> seiten = [.. treffer.Select(i => zeilen[i].Count == 0 ? 0 : zeilen[i][0].Seite)];
            if (treffer.Count > 0 && treffer[0] == kopf && seiten.Distinct().Count() == seiten.Count) {
                return kandidat;
            }
        }

        return null;
    }

    /// <summary>Ein Wort der Endzeile, das unter dem Kopf zuerst in ihr gefunden wird.</summary>
    private static string? EndeLabel(IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende) {
        foreach (var kandidat in Kandidaten(zeilen[ende])) {
            // The search starts under the head, so matches of the same word above the table do not
            // count.
            if (RechnungsExtraktor.FindeLabelZeile(zeilen, kandidat, kopf + 1).Item1 == ende) {
                return kandidat;
            }
        }

        return null;
    }

    /// <summary>Die Wörter einer Zeile von links nach rechts, die mindestens zwei Zeichen und einen Buchstaben haben.</summary>
    private static IEnumerable<string> Kandidaten(List<TextWort> zeile) =>
        zeile.OrderBy(w => w.X).Select(w => w.Text.Trim())
            .Where(t => t.Length >= 2 && t.Any(char.IsLetter))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The page comes from the first word. An empty line reports page 0.
    /// </summary>
    internal static int SeiteVon(List<TextWort> z) => z.Count != 0 ? z[0].Seite : 0;

    /// <summary>
    /// Unlike ObereTextKante, this includes blank words in the maximum.
    /// </summary>
    internal static double ObereKante(List<TextWort> z) => z.Max(w => w.Y + w.Hoehe);

    internal static double ObereTextKante(List<TextWort> z) =>
        z.Where(w => !string.IsNullOrWhiteSpace(w.Text)).Max(w => w.Y + w.Hoehe);

    internal static double UntereTextKante(List<TextWort> z) =>
        z.Where(w => !string.IsNullOrWhiteSpace(w.Text)).Min(w => w.Y);
}
