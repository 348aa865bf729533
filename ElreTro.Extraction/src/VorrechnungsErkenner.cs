using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>Verweis eines Belegs auf eine Vorrechnung. Inhalt siehe <see cref="VorrechnungsErkenner.Erkenne"/>.</summary>
public sealed record VorrechnungsBezug(string Nummer, DateTime? Datum, TextWort Wort, bool Sicher);

public static partial class VorrechnungsErkenner
{
    /// <summary>
    /// The lookbehind stops a match inside a longer word; the number must start with a letter or
    /// digit and contain at least one digit.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}])(?:zu[rm]?|der|für\s+die|auf\s+die|aus|bezug(?:nehmend)?(?:\s+auf)?|bzgl\.?|bezüglich|betr\.?|betrifft|referenz)\s*:?\s+(?:unserer?\s+|ihrer?\s+|die\s+|der\s+)?(?:original-?|ursprungs-?)?rechnung(?:s?-?(?:nummer|nr\.?))?\s*(?:(?:nr|no)\.?|nummer|#)?\s*:?\s*(?<nr>[A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/.]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MitBezugswort();

    // Die reine Beschriftung („Ursprungsrechnung: RE‑…") ist eindeutig genug für die sichere Zeile.
    [GeneratedRegex(@"(?<![\p{L}])(?:ursprungsrechnung|originalrechnung|ursprüngliche\s+rechnung|vorrechnung|ausgangsrechnung|bezugsrechnung|korrigierte\s+rechnung|stornierte\s+rechnung)(?:s?-?(?:nummer|nr\.?))?\s*(?:(?:nr|no)\.?|nummer|#)?\s*:?\s*(?<nr>[A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/.]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Beschriftung();

    [GeneratedRegex(@"^\s*[,(]?\s*(?:vom|v\.|von|dated|datiert)?\s*:?\s*(?<d>\d{1,2}\.\s?\d{1,2}\.\s?\d{2,4}|\d{4}-\d{2}-\d{2}|\d{1,2}\.?\s+\p{L}+\.?\s+\d{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DatumDanach();

    private static Regex[] Muster() => [MitBezugswort(), Beschriftung()];

    /// <summary>
    /// <c>true</c>, wenn der Text einen Bezug zu einer anderen Rechnung trägt – die Zeile, die ein
    /// Korrekturbeleg stattdessen nennt, wo normalerweise die eigene Nummer stünde.
    /// </summary>
    public static bool IstBezugszeile(string text) =>
        Muster().Any(regex => regex.Matches(text).Any(m => GueltigeNummer(NummerVon(m))));

    /// <summary>
    /// Trailing punctuation such as a closing parenthesis or a sentence full stop is not part of
    /// the number.
    /// </summary>
    private static string NummerVon(Match m) => m.Groups["nr"].Value.TrimEnd('.', ',', ';', ':', ')', '/', '-');

    /// <summary>
    /// Anything that parses as a date is rejected, so a date after the reference word is not taken
    /// as the number.
    /// </summary>
    private static bool GueltigeNummer(string nr) =>
        nr.Length >= 3 && nr.Any(char.IsDigit) && RechnungsExtraktor.ParseDatum(nr) is null;

    /// <summary>
    /// Sucht in den Zeilen den Hinweis auf die Vorrechnung, zeilenweise (Zeilen aus
    /// <see cref="PdfTextExtraktor.GruppiereNachZeilen"/>) – so bindet sich ein Datum nur an die
    /// Nummer derselben Zeile.
    /// </summary>
    public static VorrechnungsBezug? Erkenne(IReadOnlyList<List<TextWort>> zeilen, string eigeneNummer)
    {
        var funde = new List<VorrechnungsBezug>();
        foreach (var zeile in zeilen)
        {
            // links nach rechts ordnen – das Datum steht nach der Nummer („RE‑…  vom  01.02.2026")
            var ws = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
            // Lines holding only blank words are skipped, so ws[0] below always exists.
            if (ws.Count == 0) continue;
            var text = string.Join(" ", ws.Select(w => w.Text.Trim()));
            foreach (var muster in Muster())
                foreach (Match m in muster.Matches(text))
                {
                    var nr = NummerVon(m);
                    // The document's own number is never reported as the earlier invoice.
                    if (!GueltigeNummer(nr) || string.Equals(nr, eigeneNummer.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    DateTime? datum = null;
                    // The date is searched only in the text after the number on the same line, so
                    // it cannot attach to another line's number.
                    var nach = DatumDanach().Match(text[(m.Groups["nr"].Index + m.Groups["nr"].Length)..]);
                    if (nach.Success) datum = RechnungsExtraktor.ParseDatum(nach.Groups["d"].Value);
                    // If the number is spread over several words, the first word of the line
                    // stands in as the position.
                    var wort = ws.FirstOrDefault(w => w.Text.Contains(nr, StringComparison.Ordinal)) ?? ws[0];
                    funde.Add(new VorrechnungsBezug(nr, datum, wort, Sicher: true));
                }
        }
        if (funde.Count == 0) return null;
        var erster = funde[0];
        // Only dates found next to the first number are gathered; duplicates collapse to one.
        var datumsliste = funde.Where(f => f.Nummer == erster.Nummer && f.Datum is not null).Select(f => f.Datum).Distinct().ToList();
        // The result is only marked sure when every match names the same number and no two
        // different dates appear.
        var eindeutig = funde.Select(f => f.Nummer).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 && datumsliste.Count <= 1;
        return erster with { Datum = datumsliste.Count == 1 ? datumsliste[0] : null, Sicher = eindeutig };
    }
}
