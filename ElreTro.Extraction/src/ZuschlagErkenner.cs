using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt Kostenzeilen, die zwischen Summe der Positionen und Nettobetrag liegen.
/// Kein Lexikon, kein Lernen: Der Abgleich lautet Netto minus Summe
/// der Positionen, und die Wortspalten geben vor, wo Beschriftung und
/// Betrag stehen. Die Betraege kommen ausschliesslich aus den Zeichen,
/// kein Wert wird gerechnet.
/// </summary>
public static class ZuschlagErkenner
{
    /// <summary>
    /// Kostenbegriffe. Ein Label mit einem solchen Wort gilt nie als Zwischensumme.
    /// </summary>
    private static readonly Regex KostenWort = new(
        "versand|fracht|porto|verpackung|transport|liefer(?:kosten|pauschale)|zustell|maut|mindermenge|nachnahme|handling",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unterwoerter einer Zwischensumme: Netto der zuvor benannten Gruppe, kein Zuschlag.
    /// </summary>
    private static readonly Regex ZwischensummeLabel = new(
        "warenwert|zwischensumme|summe|positionen|netto|gesamt|übertrag|uebertrag|rabatt|skonto",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches German-format amounts such as 1.234,56 or 12,50, with an optional leading or
    /// trailing minus sign. Exactly two decimals are required, so 12,5 does not count as money.
    /// </summary>
    private static readonly Regex Geld =
        new(@"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}-?$");
    /// <summary>
    /// Matches US-format amounts such as 1,234.56. Both formats are accepted because a page may use
    /// either.
    /// </summary>
    private static readonly Regex GeldUs =
        new(@"^-?(?:\d{1,3}(?:,\d{3})+|\d+)\.\d{2}-?$");

    /// <summary>Label nennt eine Steuer.</summary>
    private static readonly Regex Steuer =
        new(@"steuer|mwst|mw\.?\s*-?\s*st|mehrwertst|ust|vat|tax", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a label that is only a common tax rate, such as "zzgl. 19 %". Such a line is a tax
    /// line even when it contains no tax word.
    /// </summary>
    private static readonly Regex NurSteuersatz = new(@"^(?:zzgl\.?|zuzüglich|plus|inkl\.?)?\s*(?:19|16|7|5)(?:[.,]0+)?\s*%$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A cost word overrides a subtotal word, so "Versand netto" still counts as a surcharge.
    /// </summary>
    internal static bool IstZwischensumme(string label)
        => ZwischensummeLabel.IsMatch(label) && !KostenWort.IsMatch(label);
    internal static bool IstGeld(string t) => Geld.IsMatch(t) || GeldUs.IsMatch(t);
    internal static bool TryParseGeld(string t, out decimal wert) => RechnungsExtraktor.TryParseDezimal(t, out wert);

    /// <summary>
    /// Liefert die Kostenzeilen, die die Summe der Positionen auf den
    /// Nettobetrag hebt, oder leer, falls der Abgleich nicht stimmt.
    /// </summary>
    public static List<Zuschlag> Erkenne(
        IReadOnlyList<List<TextWort>> zeilen, ExtrahierterWert netto,
        decimal positionenSumme, decimal steuersatz)
    {
        var leer = new List<Zuschlag>();
        if (!RechnungsExtraktor.TryParseDezimal(netto.Wert, out var nettoWert))
        {
            return leer;
        }

        var differenz = nettoWert - positionenSumme;
        // A gap of one cent or less is treated as rounding, so no surcharge line is looked for.
        if (differenz <= 0.01m)
        {
            return leer;
        }

        var werteIndex = -1;
        for (var i = 0; i < zeilen.Count; i++)
        {
            // The net row is found by page and a vertical tolerance under 2 units, not by text.
            // Only the first word of each row is compared.
            if (zeilen[i].Count > 0 && zeilen[i][0].Seite == netto.Seite
                && Math.Abs(zeilen[i][0].Y - netto.Y) < 2)
            {
                werteIndex = i;
                break;
            }
        }

        // Index 0 also ends the search, because there is no row above the net row to read.
        if (werteIndex < 1)
        {
            return leer;
        }

        var kandidaten = new List<Zuschlag>();

        // Untereinander: bis zu acht Zeilen oberhalb der Nettozeile werden
        // geprueft; Zeilen ohne Geldbetrag werden uebersprungen, eine
        // Geldzeile ohne sauberes Label-Betrag-Muster beendet die Suche.
        for (var i = werteIndex - 1; i >= 0 && i >= werteIndex - 8; i--)
        {
            if (zeilen[i].Any(w => IstGeld(w.Text.Trim())))
            {
                // A money row that does not fit the label-then-amount pattern ends the search.
                // This stops at item rows instead of collecting them as surcharges.
                if (!LabelMitBetraegen(zeilen[i], out var paare))
                {
                    break;
                }

                // Inserting at the front keeps the candidates in top-to-bottom order, because the
                // scan runs upward.
                kandidaten.InsertRange(0, paare
                    .Where(p => !IstZwischensumme(p.Label))
                    .Select(p => new Zuschlag
                    {
                        Bezeichnung = p.Label,
                        Betrag = p.Betrag,
                        Steuersatz = steuersatz
                    }));
            }
        }

        // The side-by-side layout is tried only if the vertical scan found nothing.
        if (kandidaten.Count == 0)
        {
            kandidaten = Waagerecht(zeilen, werteIndex, nettoWert, steuersatz);
        }

        var summe = kandidaten.Sum(z => z.Betrag);
        // The result is used only if the candidates close the gap within one cent. Example: net
        // 110,00, items 100,00, freight 7,50 and packaging 2,50 sum to 10,00, so both are
        // returned.
        if (kandidaten.Count > 0 && Math.Abs(summe - differenz) <= 0.01m)
        {
            return kandidaten;
        }

        return leer;
    }

    /// <summary>
    /// Waagerechte Belege mit Beschriftungszeile ueber der Betragszeile:
    /// alle Betraege links vom Nettowert in derselben Zeile sind Zuschlaege
    /// mit dem naechstgelegenen Label aus der Zeile darueber. Die
    /// Summenpruefung in <see cref="Erkenne"/> gilt auch hier.
    /// </summary>
    private static List<Zuschlag> Waagerecht(IReadOnlyList<List<TextWort>> zeilen,
        int werteIndex, decimal nettoWert, decimal steuersatz)
    {
        var leer = new List<Zuschlag>();
        if (werteIndex < 1)
        {
            return leer;
        }

        // The net word is found by its parsed value, so a row holding several amounts still gives
        // the right right-hand cut-off.
        var netto = zeilen[werteIndex].FirstOrDefault(
            w => IstGeld(w.Text.Trim()) && TryParseGeld(w.Text.Trim(), out var v) && v == nettoWert);
        if (netto == null)
        {
            return leer;
        }

        var nettoX = netto.X;
        var labels = zeilen[werteIndex - 1].Where(w =>
            w.Text.Trim().Length > 1 && w.Text.Any(char.IsLetter)
            && !w.Text.Trim().Equals("EUR", StringComparison.OrdinalIgnoreCase)).ToList();
        // Die Zeile darueber muss mindestens zwei Labels und keinen
        // Geldbetrag enthalten, sonst ist sie keine Beschriftungszeile.
        if (labels.Count < 2
            || zeilen[werteIndex - 1].Any(w => IstGeld(w.Text.Trim())))
        {
            return leer;
        }

        var kandidaten = new List<Zuschlag>();
        foreach (var betrag in zeilen[werteIndex].Where(
                     w => w.X < nettoX - 1.0 && IstGeld(w.Text.Trim())))
        {
            // Each amount takes the label whose horizontal centre is nearest to its own centre.
            // Example: an amount at X 100 and width 40 has its centre at 120.
            var mitte = betrag.X + betrag.Breite / 2.0;
            var label = labels.OrderBy(w => Math.Abs(w.X + w.Breite / 2.0 - mitte))
                .First().Text.Trim().TrimEnd(':');
            if (!IstZwischensumme(label) && TryParseGeld(betrag.Text.Trim(), out var wert))
            {
                kandidaten.Add(new Zuschlag { Bezeichnung = label, Betrag = wert, Steuersatz = steuersatz });
            }
        }

        return kandidaten;
    }

    /// <summary>
    /// Zeile, die mindestens ein Label mit zugehoerigem Geldbetrag (oder
    /// Steuersatz) enthaelt. Mehrere Paare pro Zeile (z. B. Versand + Paketpauschale).
    /// </summary>
    private static bool LabelMitBetraegen(List<TextWort> zeile, out List<(string Label, decimal Betrag)> paare)
    {
        paare = [];
        var label = new List<string>();
        var texte = zeile.OrderBy(w => w.X).Select(w => w.Text.Trim()).Where(t => t.Length > 0).ToList();
        // Eine einzelne Ziffer hinter dem letzten Geldbetrag gehoert nicht
        // zur Kostenzeile.
        if (texte.Count > 2 && texte[^1].Length == 1 && char.IsDigit(texte[^1][0])
            && IstGeld(texte[^2]))
        {
            texte.RemoveAt(texte.Count - 1);
        }
        for (var i = 0; i < texte.Count; i++)
        {
            var t = texte[i];
            if (t.Any(char.IsDigit))
            {
                // Percentages become part of the label so that "MwSt 19 %" can later be recognised
                // as a tax line.
                if (IstProzent(texte, i))
                {
                    label.Add(t);
                    continue;
                }

                // A number that is not money, or money with no letter in the label before it,
                // rejects the whole row.
                if (!IstGeld(t) || label.All(w => !w.Any(char.IsLetter))
                    || !TryParseGeld(t, out var wert))
                {
                    return false;
                }

                paare.Add((string.Join(" ", label).TrimEnd(':'), wert));
                label.Clear();
            }
            else if (!t.Equals("EUR", StringComparison.OrdinalIgnoreCase) && t != "€" && t != ":")
            {
                label.Add(t);
            }
        }
        // Ein Label mit Prozentsatz, das eine Steuer nennt, ist eine
        // Steuerzeile und keine Kostenzeile.
        return paare.Count > 0 && !paare.Any(p => p.Label.Contains('%')
            && (Steuer.IsMatch(p.Label) || NurSteuersatz.IsMatch(p.Label)));
    }

    /// <summary>
    /// Accepts "19%" as one token, or "19" followed by a separate "%" token.
    /// </summary>
    private static bool IstProzent(List<string> texte, int i)
        => Regex.IsMatch(texte[i], @"^\d+(?:[.,]\d+)?%$")
        || (i + 1 < texte.Count && texte[i + 1] == "%"
            && Regex.IsMatch(texte[i], @"^\d+(?:[.,]\d+)?$"));
}
