using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Core;

/// <summary>
/// Haelt die fachlichen Klartexte des Rechnungslaufs sauber: technische Nummern gehoeren
/// nicht auf Rechnung, Protokoll und Meldung.
/// </summary>
public static class Klartext
{
    /// <summary>
    /// Nummern wie "BT-16", "BT-30-1", "BR-DE-27". Die Nummern nach Komma verschluckt
    /// <see cref="NummerNachKomma"/> vorher, damit ihre Reste nicht als einzelne Nummern erscheinen.
    /// </summary>
    private const string Nummer = @"(?:BT|BG|BR(?:-[A-Z]+)*)-\d+";

    /// <summary>Deutsche Zahlenschreibweise fuer die Betraege.</summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>" (BT-27)", auch mit Zusatz wie " (BT-27, rabattierter Betrag)" - aber nie
    /// in die zweite Klammer hinein, die eine Angabe wie "(20.00 EUR, 10 Einheiten * 2.50 EUR)" traegt.</summary>
    private static readonly Regex NummerInKlammern = new(@"\s*\(" + Nummer + @"[^)]*\)", RegexOptions.CultureInvariant);

    /// <summary>", BT-16" direkt vor der schliessenden Klammer: nur die Nummer geht, der Text in der
    /// Klammer davor bleibt stehen.</summary>
    private static readonly Regex NummerNachKomma = new(@",\s*" + Nummer + @"(?=\s*\))", RegexOptions.CultureInvariant);

    /// <summary>Ein englisch geschriebener Betrag mit genau zwei Dezimalstellen.</summary>
    private static readonly Regex EnglischerBetrag = new(@"(?<![\d.,])\d+\.\d{2}(?![\d]|[.,]\d)", RegexOptions.CultureInvariant);

    /// <param name="text">Klartext mit technischen Nummern und englisch geschriebenen Betraegen.</param>
    /// <returns>Derselbe Text ohne Nummern und mit deutschen Betraegen.</returns>
    public static string Bereinige(string? text)
    {
        // A null text comes back as an empty string, so callers never receive null from this
        // method.
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // The comma form must go first, otherwise the parenthesis pattern would swallow the whole
        // bracket from "(BT-27" up to the closing parenthesis, including the text that should
        // stay.
        text = NummerNachKomma.Replace(text, string.Empty);
        text = NummerInKlammern.Replace(text, string.Empty);

        // Only amounts with exactly two decimals and no neighbouring digit, dot or comma are
        // rewritten, so "1234.50" becomes "1.234,50" while version-like "1.2.30" stays untouched.
        return EnglischerBetrag.Replace(
            text,
            m => decimal.Parse(m.Value, NumberStyles.Number, CultureInfo.InvariantCulture).ToString("N2", De));
    }

    /// <summary>Wie <see cref="Bereinige"/>, ohne die Zahlen anzufassen - etwa fuer Rundungswerte.</summary>
    public static string OhneNummern(string text)
        => NummerInKlammern.Replace(NummerNachKomma.Replace(text, string.Empty), string.Empty);
}
