using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt eine Sammelposition, deren Nettowert sich als Menge × Preis aus zwei
/// Angabezeilen ergibt: eine Zeile mit Menge und Einheit, eine mit dem Preis.
/// </summary>
public static class SammelpositionErkenner
{
    /// <summary>
    /// Price-line keywords; a candidate without a currency sign still counts as a price when its
    /// label contains one of these, "je" and "pro" only as whole words.
    /// </summary>
    private static readonly Regex PreisWort = new("preis|lohn|satz|tarif|miete|pauschale|je\\b|pro\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts German number format only: dot thousands groups of exactly three digits and up to
    /// four decimals after a comma, so "1.250,50" matches but "1250.50" does not.
    /// </summary>
    private static readonly Regex Zahl = new(@"^(?:\d{1,3}(?:\.\d{3})+|\d+)(?:,\d{1,4})?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Die Zusammensetzung <c>(Menge, Einheit, Preis)</c>, mit der <paramref name="netto"/>
    /// übereinstimmt – und nur, wenn sie eindeutig ist; sonst bleibt das Ergebnis leer.
    /// </summary>
    public static (decimal Menge, string Einheit, decimal Preis)? Erkenne(
        IReadOnlyList<List<TextWort>> zeilen, decimal netto)
    {
        // Zero or negative totals cannot be split into quantity × price.
        if (netto <= 0m)
        {
            return null;
        }

        // A line whose value equals the net total is the total itself, not a factor.
        var kandidaten = zeilen.Select(Lies).OfType<Angabe>()
            .Where(a => a.Wert > 0m && a.Wert != netto).ToList();

        // A set, so the same triple found through two line pairs still counts as one match.
        var gefunden = new HashSet<(decimal, string, decimal)>();
        foreach (var angabe in kandidaten)
        {
            var einheit = angabe.NachEinheit
                          ?? angabe.Beschriftung.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                              .Select(w => w.Trim(':', '.', ',')).LastOrDefault(Einheiten.IstEinheit);
            // Quantity lines need a unit and no currency; a quantity of 1 would turn any price
            // equal to the total into a match.
            if (einheit is null || angabe.MitWaehrung || angabe.Wert == 1m)
            {
                continue;
            }

            foreach (var andere in kandidaten)
            {
                if (ReferenceEquals(andere, angabe)
                    || (!andere.MitWaehrung && !PreisWort.IsMatch(andere.Beschriftung)))
                {
                    continue;
                }

                // One-cent tolerance absorbs rounding, e.g. 3 h × 33,33 = 99,99 against 100,00.
                if (Math.Abs(angabe.Wert * andere.Wert - netto) <= 0.01m)
                {
                    gefunden.Add((angabe.Wert, einheit, andere.Wert));
                }
            }
        }

        // Several different triples are ambiguous, so nothing is returned.
        return gefunden.Count == 1 ? gefunden.First() : null;
    }

    /// <summary>
    /// Eine Zeile als "Beschriftung  Menge  Einheit" bzw. "… Preis [EUR|€]":
    /// alles, bevor die erste Zahl steht, ist die Beschriftung.
    /// </summary>
    private static Angabe? Lies(List<TextWort> zeile)
    {
        var worte = zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0 && t != ":").ToList();
        var i = worte.FindIndex(t => Zahl.IsMatch(t));
        // Needs a label before the number, at most one word after it, and no second number.
        if (i < 1 || worte.Count - i > 2 || worte.Skip(i + 1).Any(t => Zahl.IsMatch(t)))
        {
            return null;
        }

        var beschriftung = string.Join(" ", worte.Take(i));
        if (!beschriftung.Any(char.IsLetter) || !RechnungsExtraktor.TryParseDezimal(worte[i], out var wert))
        {
            return null;
        }

        var nach = i + 1 < worte.Count ? worte[i + 1] : null;
        var waehrung = nach is "€" or "EUR" || beschriftung.Contains('€', StringComparison.Ordinal);
        // A trailing word that is neither currency nor unit rejects the line.
        return nach is not null && !waehrung && !Einheiten.IstEinheit(nach)
            ? null
            : new Angabe(beschriftung, wert, waehrung ? null : nach, waehrung);
    }

    private sealed record Angabe(string Beschriftung, decimal Wert, string? NachEinheit, bool MitWaehrung);
}
