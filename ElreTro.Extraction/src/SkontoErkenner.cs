using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt Skontostufen aus dem Zahlungsziel-Text ("3% Skonto innerhalb 10 Tagen").
/// </summary>
public static class SkontoErkenner
{
    /// <summary>
    /// Commas between digits are kept so "2,5 %" stays in one part.
    /// </summary>
    private static readonly Regex Teiler = new(@"(?<!\d),|,(?!\d)|;|\boder\b|\bbzw\.?", RegexOptions.IgnoreCase);
    private static readonly Regex Prozent = new(@"(\d{1,2}(?:[,.]\d{1,2})?)\s*%");
    /// <summary>
    /// Matches "Tag", "Tage", "Tagen" and "Kalendertagen".
    /// </summary>
    private static readonly Regex Tage = new(@"(\d{1,3})\s*(?:Kalender)?tage?n?\b", RegexOptions.IgnoreCase);
    private static readonly Regex Datum = new(@"\b(\d{1,2}\.\d{1,2}\.\d{2,4})\b");

    /// <summary>
    /// For duplicate periods the first tier found wins; tiers are sorted from shortest period up.
    /// </summary>
    public static IReadOnlyList<Skonto> Erkenne(IReadOnlyList<List<TextWort>> zeilen, DateTime rechnungsDatum) =>
        ZahlungsZielErkenner.SatzTexte(zeilen)
            .Where(t => t.Contains("skonto", StringComparison.OrdinalIgnoreCase))
            .SelectMany(t => ErkenneAusZeile(t, rechnungsDatum))
            .GroupBy(s => s.Tage).Select(g => g.First())
            .OrderBy(s => s.Tage).ToList();

    /// <summary>
    /// Der Skonto-Wortlaut als eigenes Ausgabefeld: alle Sätze mit erkannter
    /// Skontostufe, Leerraum zusammengefasst; leer oder über 300 Zeichen ergibt null.
    /// </summary>
    public static string? Wortlaut(IReadOnlyList<List<TextWort>> zeilen, DateTime rechnungsDatum)
    {
        // Only sentences that yield at least one tier go into the wording; '#' is replaced by a
        // space before whitespace is collapsed.
        var saetze = ZahlungsZielErkenner.SatzTexte(zeilen)
            .Where(t => t.Contains("skonto", StringComparison.OrdinalIgnoreCase)
                        && ErkenneAusZeile(t, rechnungsDatum).Any())
            .Select(t => Regex.Replace(t.Replace('#', ' '), @"\s+", " ").Trim()).Distinct().ToList();
        var wortlaut = string.Join(" ", saetze);
        return wortlaut.Length is > 0 and <= 300 ? wortlaut : null;
    }

    /// <summary>
    /// Ob ein Teil einer Zeile über Skonto redet: er nennt Skonto oder eine Prozentangabe.
    /// </summary>
    public static bool IstSkontoTeil(string teil) =>
        teil.Contains("skonto", StringComparison.OrdinalIgnoreCase) || Prozent.IsMatch(teil);

    /// <summary>
    /// Teilt eine Zeile in Stufenteile: an Kommas (außer zwischen Ziffern wie in
    /// "2,5 %"), Semikolons, "oder" und "bzw.".
    /// </summary>
    public static IEnumerable<string> Teile(string zeile) => Teiler.Split(zeile);

    /// <summary>
    /// Die Skontostufen eines Satzes. Ein Teil ohne Prozentangabe hinterlässt seine
    /// Frist für den nächsten Teil mit Prozentangabe, der selbst keine nennt.
    /// </summary>
    internal static IEnumerable<Skonto> ErkenneAusZeile(string text, DateTime rechnungsDatum)
    {
        int? offeneFrist = null;
        foreach (var teil in Teile(text))
        {
            var frist = Frist(teil, rechnungsDatum);
            var treffer = Prozent.Match(teil);
            if (!treffer.Success)
            {
                // A period named before its percentage, as in "innerhalb 10 Tagen, 2 %", is kept
                // for the next part.
                offeneFrist = frist;
                continue;
            }

            if (!decimal.TryParse(treffer.Groups[1].Value.Replace(',', '.'), NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var satz) || satz <= 0m || satz >= 50m)
            {
                continue;
            }

            frist ??= offeneFrist;
            // A pending period is used by one tier only.
            offeneFrist = null;
            // "skonto" may appear anywhere in the sentence, so parts like "2 % bei 8 Tagen" still
            // qualify.
            if (frist is { } tage
                && (teil.Contains("skonto", StringComparison.OrdinalIgnoreCase)
                    || text.Contains("skonto", StringComparison.OrdinalIgnoreCase)))
            {
                yield return new Skonto(tage, satz);
            }
        }
    }

    /// <summary>
    /// Die Frist eines Teils in Tagen: aus einem Datum ab Rechnungsdatum, sonst
    /// aus einer Tagesangabe zwischen 1 und 365.
    /// </summary>
    private static int? Frist(string teil, DateTime rechnungsDatum)
    {
        var datum = Datum.Match(teil);
        // A deadline before the invoice date is ignored and the day count is tried instead.
        if (datum.Success && RechnungsExtraktor.ParseDatum(datum.Groups[1].Value) is { } bis && bis >= rechnungsDatum)
        {
            // Counts whole days, e.g. invoice 01.03. and deadline 11.03. gives 10.
            return (int)(bis.Date - rechnungsDatum.Date).TotalDays;
        }

        var tage = Tage.Match(teil);
        return tage.Success && int.TryParse(tage.Groups[1].Value, out var anzahl) && anzahl is > 0 and <= 365
            ? anzahl
            : null;
    }
}
