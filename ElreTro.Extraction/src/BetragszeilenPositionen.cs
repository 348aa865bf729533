/*
 * Turns a plain list of amount lines into invoice positions by anchoring on a total line whose
 * value equals the net amount. Finde scans lines top to bottom, and for each candidate total walks
 * upward, using Zerlege to split each line into a label and its rightmost money value. The walk
 * ends at a column header, an empty line or another line without an amount. A single subtotal over
 * surcharge rows may change the target. The block is accepted only if its amounts add up to the
 * target within two cents; each row then becomes a position, priced by MengeMalPreis when
 * possible, else with quantity one.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Positionsextraktion für reine Betragslisten ohne Menge Einheit Preis.
///
/// Gesucht wird eine Summenzeile, deren Wert dem Rechnungsnetto entspricht.
/// Die Betragszeilen darüber bilden die Positionen, sofern ihre Summe den
/// Summenwert trifft.
/// </summary>
public static class BetragszeilenPositionen
{
    public static List<RechnungsExtraktor.PositionsZeile>? Finde(
        IReadOnlyList<List<TextWort>> zeilen, decimal netto)
    {
        // A zero net amount is never searched for; null means no balanced block was found.
        if (netto == 0) return null;
        for (int i = 0; i < zeilen.Count; i++)
        {
            var summenzeile = Zerlege(zeilen[i]);
            if (summenzeile is null) continue;
            (string label, decimal wert, List<TextWort> summenSpan) = summenzeile.Value;
            // The total must equal the net exactly and carry a recognized total label; the rows
            // above are later checked with a two-cent tolerance.
            if (wert != netto || !SummenBlockErkenner.ErkenneLabel(label, out _)) continue;

            // Index 0 is always the topmost row found so far, because the walk runs upward and
            // inserts at the front.
            var reihen = new List<(string Nummer, decimal Betrag, List<TextWort> Zeile)>();
            string? gruppe = null;
            // Target the rows must add up to; a subtotal may lower it.
            decimal summe = netto;
            bool zuschlaege = false;
            // Text lines seen before the next row above them; collected bottom-up and appended to
            // that row's label.
            var ueber = new List<string>();
            for (int j = i - 1; j >= 0; j--)
            {
                var zeile = Zerlege(zeilen[j]);
                if (zeile is null)
                {
                    string text = Text(zeilen[j]);
                    // Spaltenüberschriften beenden den Block.
                    if (NurSpaltenwoerter(text)) break;
                    // Reine Textzeilen sind umgebrochene Bezeichnungen.
                    if (text.Length > 0 && !text.Any(char.IsDigit) && !text.Contains(':'))
                    {
                        // Above a row, a pure text line begins that row's wrapped label, so it is
                        // prepended.
                        if (reihen.Count > 0)
                            reihen[0] = (Verbinde([text, reihen[0].Nummer]),
                                reihen[0].Betrag, reihen[0].Zeile);
                        else ueber.Add(text);
                        continue;
                    }
                    // Ein kurzer Gruppentitel über einer einzelnen Betragszeile
                    // wird der Bezeichnung vorangestellt; der Block endet hier.
                    if (reihen.Count == 1 && ueber.Count == 0 && text.Length > 0
                        && !text.Any(char.IsDigit) && !Spaltenwort.IsMatch(text)
                        && !text.Contains(':') && text.Split(' ').Length <= 3)
                    {
                        gruppe = text;
                        break;
                    }
                    // Any other line without an amount, such as an empty line or one with digits
                    // or a colon, ends the block.
                    break;
                }
                (string zeileLabel, decimal zeileWert, List<TextWort> span) = zeile.Value;
                if (SummenBlockErkenner.ErkenneLabel(zeileLabel, out _) || Zwischensumme.IsMatch(zeileLabel))
                {
                    // Eine Zwischensumme über reinen Zuschlagszeilen setzt den
                    // Block fort, wenn Zwischensumme und Zuschläge zusammen das
                    // Netto ergeben.
                    if (zuschlaege || reihen.Count == 0 || ueber.Count > 0) break;
                    if (!reihen.All(r => ZuschlagZeile.IsMatch(r.Nummer)))
                        break;
                    // Example: net 1.100,00 with the row "zzgl. Fahrtkosten" 100,00 below
                    // "Zwischensumme" 1.000,00 gives 1.000 + 100 = 1.100, so the block continues
                    // and the rows above must now total 1.000,00.
                    if (Math.Abs(zeileWert + reihen.Sum(r => r.Betrag) - netto) > 0.02m)
                        break;
                    zuschlaege = true;
                    summe = zeileWert;
                    // The surcharge rows are dropped and only rows above the subtotal become
                    // positions; the flag makes a second subtotal end the block.
                    reihen.Clear();
                    continue;
                }
                // Reversing restores reading order for the bottom-up ueber lines after the row's
                // own label.
                string nummer = ueber.Count > 0
                    ? Verbinde(new[] { zeileLabel }.Concat(ueber.AsEnumerable().Reverse()))
                    : zeileLabel;
                reihen.Insert(0, (nummer, zeileWert, span));
                ueber.Clear();
            }
            // Rows missing the target by more than two cents discard this total, and the scan
            // moves on to later lines.
            if (reihen.Count == 0
                || Math.Abs(reihen.Sum(r => r.Betrag) - summe) > 0.02m) continue;
            int nummerZaehler = 0;
            var positionen = reihen.Select(r =>
            {
                // Positions are numbered 1, 2, 3 in row order, ignoring any numbers printed in the
                // document.
                string nummer = (++nummerZaehler).ToString(CultureInfo.InvariantCulture);
                // The leftmost word supplies page and coordinates; Zerlege kept at least two
                // non-blank words, so First cannot fail.
                var anker = r.Zeile.OrderBy(w => w.X).First();
                string bezeichnung = gruppe is not null && reihen.Count == 1
                    ? gruppe + " " + r.Nummer
                    : r.Nummer;
                if (MengeMalPreis(r.Zeile, r.Betrag) is var (mengenText, menge, einheit, preis))
                    return new RechnungsExtraktor.PositionsZeile(nummer, mengenText, string.Empty,
                        menge, preis, r.Betrag, anker.Seite, anker.X, anker.Y)
                    {
                        Einheit = einheit
                    };
                // Quantity is 1 and unit price equals the amount; the unit is the first
                // description word that Einheiten.Code maps to "LS", or empty.
                string einheitCode = bezeichnung.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .FirstOrDefault(w => Einheiten.Code(w) == "LS") ?? string.Empty;
                return new RechnungsExtraktor.PositionsZeile(nummer, bezeichnung, string.Empty,
                    1m, r.Betrag, r.Betrag, anker.Seite, anker.X, anker.Y)
                {
                    Einheit = einheitCode
                };
            }).ToList();
            // The first balanced block, scanning top-down, is returned.
            return positionen;
        }
        return null;
    }

    /// <summary>Zerlegt die Zeile in Beschriftung und Geldwert ganz rechts.</summary>
    private static (string Label, decimal Wert, List<TextWort> Span)? Zerlege(
        List<TextWort> zeile)
    {
        // The returned span keeps standalone currency words; only the label and value search
        // ignore them.
        var spans = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.X).ToList();
        // Alleinstehende Währungsangaben zählen nicht; die Beschriftung endet
        // vor dem ersten Geldwert.
        var sp = spans.Where(w => w.Text.Trim() != "€" && w.Text.Trim() != "EUR").ToList();
        if (sp.Count < 2) return null;
        string text = sp[^1].Text.Trim().TrimEnd('€').Trim();
        if (!RechnungsExtraktor.IstGeldwertPosition(text)) return null;
        // The label stops at the first money-like word, so an earlier value cuts it short;
        // MengeMalPreis therefore rereads the whole row.
        int wert = sp.FindIndex(w => RechnungsExtraktor.IstGeldwertPosition(
            w.Text.Trim().TrimEnd('€').Trim()));
        string label = string.Join(" ", sp.Take(wert).Select(w => w.Text.Trim()));
        // A line without letters before its value is not a labeled amount.
        if (!label.Any(char.IsLetter)) return null;
        return (label, RechnungsExtraktor.ParseGeldPosition(text), spans);
    }

    /// <summary>
    /// Menge, Einheit und Einzelpreis aus der Beschriftung einer Betragszeile:
    /// "7,600 h* 95,00€". Das Produkt muss den Betrag treffen; der übrige Text
    /// wird zur Bezeichnung.
    /// </summary>
    private static (string Mengentext, decimal Menge, string Einheit, decimal Preis)? MengeMalPreis(
        List<TextWort> zeile, decimal betrag)
    {
        // Nachgestellte Währungsangaben gehören nicht zur Beschriftung.
        var segmente = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.X).Select(w => w.Text.Trim()).ToList();
        while (segmente.Count > 0 && segmente[^1] is "€" or "EUR")
            segmente.RemoveAt(segmente.Count - 1);
        if (segmente.Count < 2) return null;
        // All segments but the last, which is the amount itself.
        string label = string.Join(" ", segmente.Take(segmente.Count - 1));
        var m = MengePreis.Match(label);
        if (!m.Success
            || !RechnungsExtraktor.TryParseDezimal(m.Groups["menge"].Value, out decimal menge)
            || !RechnungsExtraktor.TryParseDezimal(m.Groups["preis"].Value, out decimal preis)
            || menge <= 0
            || Math.Abs(menge * preis - betrag) > 0.02m) return null;
        // Removing the match leaves the description; "Leistung" is used when no letters remain.
        string rest = Regex.Replace(label.Remove(m.Index, m.Length), @"\s+", " ").Trim();
        return (rest.Any(char.IsLetter) ? rest : "Leistung", menge,
            m.Groups["einheit"].Value.TrimEnd('.'), preis);
    }

    /// <summary>
    /// True only when every word is a column word; an empty line gives false.
    /// </summary>
    private static bool NurSpaltenwoerter(string zeilenText)
    {
        var text = zeilenText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return text.Length > 0 && text.All(w => Spaltenwort.IsMatch(w.Trim()));
    }

    private static string Text(List<TextWort> zeile) =>
        string.Join(" ", zeile.OrderBy(w => w.X).Select(w => w.Text.Trim())
            .Where(t => t.Length > 0));

    /// <summary>Fügt zeilengebrochene Bezeichnungen wieder zusammen.</summary>
    private static string Verbinde(IEnumerable<string> zeilen)
    {
        var teile = zeilen.Where(t => t.Length > 0).ToList();
        if (teile.Count == 0) return string.Empty;
        string ergebnis = teile[0];
        for (int i = 1; i < teile.Count; i++)
        {
            var folge = teile[i];
            // Example: "Fenster-" then "einbau" gives "Fenstereinbau", while "Nord-" then "Süd"
            // stays "Nord- Süd" because the next part starts uppercase.
            if (ergebnis.EndsWith('-') && folge.Length > 0 && char.IsLower(folge[0]))
                ergebnis = ergebnis[..^1] + folge;
            else ergebnis += " " + folge;
        }
        return ergebnis;
    }

    /// <summary>
    /// A subtotal is accepted only over rows whose label starts with zzgl, zuzüglich or plus
    /// followed by whitespace.
    /// </summary>
    private static readonly Regex ZuschlagZeile = new(
        @"^(?:zzgl\.?|zuzüglich|plus)\s", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Menge, optionale Einheit, Malzeichen und Einzelpreis: „7,600 h* 95,00€"
    /// oder „9,500 m³ x 23,80 €/m³".
    /// </summary>
    private static readonly Regex MengePreis = new(
        @"(?<![\d.,])(?<menge>\d{1,3}(?:\.\d{3})*(?:,\d{1,3})?)\s*" +
        @"(?<einheit>[\p{L}²³]{1,6}\.?)?\s*[*x×]\s*" +
        @"(?<preis>\d{1,3}(?:\.\d{3})*,\d{2,4})\s*(?:€|EUR)?" +
        @"(?:\s*/\s*[\p{L}²³]+\.?)?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Anchored at the label start, so "Zwischensumme netto" matches but "Endsumme" does not.
    /// </summary>
    private static readonly Regex Zwischensumme = new(
        @"^(?:zwischen)?summe\b|^warenwert\b|^gesamt\b|^übertrag\b|^uebertrag\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Tested against each whole word; a line made only of these words is treated as a column
    /// header.
    /// </summary>
    private static readonly Regex Spaltenwort = new(
        @"^(?:euro?|€|betrag|summe(?:\s*\(netto\))?|gesamt(?:preis|wert)?|preis|einzelpreis|" +
        @"stückpreis|stueckpreis|menge|leistung|netto|brutto|mwst|artikel|art\.?-?nr\.?|" +
        @"pos\.?|position(?:s?-?nr\.?)?|bezeichnung|einheit|gewerk|operative|subcontractor|" +
        @"fremdleistung|wert|€)$",
        RegexOptions.IgnoreCase);
}
