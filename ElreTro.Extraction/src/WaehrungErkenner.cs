using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Liest fremde Währungskennungen aus den Zeilen auf. Reines EUR, EUR neben
/// fremden Beträgen und Belege ohne erkennbare Währung ergeben <c>null</c>.
/// Inhalt siehe <see cref="FremdeWaehrung"/>.
/// </summary>
public static class WaehrungErkenner
{
    /// <summary>Der EUR-Code.</summary>
    public const string Euro = "EUR";

    /// <summary>Zeichen und Codes zu ISO-Code.</summary>
    private static readonly Dictionary<string, string> Zeichen = new(StringComparer.OrdinalIgnoreCase)
    {
        ["$"] = "USD", ["US$"] = "USD", ["£"] = "GBP", ["¥"] = "JPY", ["CHF"] = "CHF", ["SFr"] = "CHF", ["SFr."] = "CHF",
        ["USD"] = "USD", ["GBP"] = "GBP", ["PLN"] = "PLN", ["CZK"] = "CZK", ["Kč"] = "CZK", ["DKK"] = "DKK", ["SEK"] = "SEK",
        ["NOK"] = "NOK", ["HUF"] = "HUF", ["JPY"] = "JPY", ["CNY"] = "CNY", ["CAD"] = "CAD", ["AUD"] = "AUD",
    };

    /// <summary>
    /// The symbol may sit before or after the digits; a bare "€" is only recognised behind the
    /// number.
    /// </summary>
    private static readonly Regex AmBetrag = new(@"^(?<vor>US\$|\$|£|¥|CHF|USD|GBP)?(?<zahl>-?\d[\d.,']*\d|\d)(?<nach>\$|£|¥|€|CHF)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// ISO-Code der im Beleg geführten fremden Währung – <c>null</c>, wo es keine ist. Der häufigste
    /// fremde Code gewinnt; schon eine EUR-Angabe oder kein erkennbares Zeichen ergibt <c>null</c>.
    /// </summary>
    public static string? FremdeWaehrung(IReadOnlyList<List<TextWort>> zeilen)
    {
        var zaehler = new Dictionary<string, int>(StringComparer.Ordinal);
        var euro = false;
        foreach (var zeile in zeilen)
        {
            // Words are trimmed once here, so the neighbour lookups below compare clean text.
            var wort = zeile.Select(w => w.Text.Trim()).ToList();
            for (var i = 0; i < wort.Count; i++)
            {
                var m = AmBetrag.Match(wort[i]);
                if (!m.Success || !IstBetrag(m.Groups["zahl"].Value)) continue;
                // The symbol before the number wins over one after it; without either, sym is
                // empty.
                var sym = m.Groups["vor"].Success ? m.Groups["vor"].Value : m.Groups["nach"].Value;
                // Every symbol the pattern can capture besides "€" is a key in Zeichen, so this
                // lookup cannot miss.
                if (sym == "€") euro = true;
                else if (sym.Length > 0) Zaehle(zaehler, Zeichen[sym]);
                else
                {
                    // frei stehender Betrag: das Umfeld entscheidet – erst links, dann rechts
                    var code = Waehrung(i > 0 ? wort[i - 1] : null) ?? Waehrung(i + 1 < wort.Count ? wort[i + 1] : null);
                    // One euro sign anywhere is enough to make the whole document yield null,
                    // however many foreign amounts it has.
                    if (code == Euro) euro = true;
                    else if (code is not null) Zaehle(zaehler, code);
                }
            }
        }
        // reines EUR, EUR neben fremden Beträgen und Belege ohne erkennbare Währung ergeben nichts
        return euro || zaehler.Count == 0 ? null : zaehler.OrderByDescending(p => p.Value).First().Key;
    }

    /// <summary>
    /// "EUR" and "Euro" are matched case-insensitively, as is every key in Zeichen.
    /// </summary>
    private static string? Waehrung(string? wort) =>
        wort is null ? null
        : wort == "€" || wort.Equals(Euro, StringComparison.OrdinalIgnoreCase) || wort.Equals("Euro", StringComparison.OrdinalIgnoreCase) ? Euro
        : Zeichen.TryGetValue(wort, out var code) ? code : null;

    /// <summary>
    /// Nur echte Beträge (zwei Nachkommastellen) – sonst zählen auch Ziffern aus anderen Spalten mit.
    /// </summary>
    private static bool IstBetrag(string zahl) => Regex.IsMatch(zahl, @"[.,]\d{2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Counts start at 1 for the first sighting of a code.
    /// </summary>
    private static void Zaehle(Dictionary<string, int> zaehler, string code) => zaehler[code] = zaehler.TryGetValue(code, out var n) ? n + 1 : 1;
}
