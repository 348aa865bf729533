using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

// Zahlendarstellung einer Rechnungsvorlage: Beträge im englischen Format oder in Cent
// werden in den Betragsspalten auf das deutsche Format (1.234,56) gebracht. Deutsch und
// "automatisch" bleiben unverändert.
public static class Zahlformate
{
    public const string Deutsch = "de";
    public const string Englisch = "en";
    public const string Cent = "cent";

    /// <summary>
    /// The prefix allows a minus before the currency sign or after it, as in "-€12" and "€-12".
    /// </summary>
    private const string Vorn = "^(?<vor>-?[€$£]?|[€$£]-)";
    private const string Hinten = "(?<nach>[€$£%]?)$";

    public static readonly IReadOnlyList<string> Alle = [Deutsch, Englisch, Cent];

    // Englische Zahl mit Tausender-Kommas und/oder Dezimalpunkt: "1,234.56".
    private static readonly Regex EnglischeZahl = new Regex(
        "^(?<vor>-?[€$£]?|[€$£]-)(?<ganz>\\d{1,3}(?:,\\d{3})+|\\d+)(?<dez>\\.\\d+)?(?<nach>[€$£%]?)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // Mindestens vier Ziffern, ein Punkt und genau zwei Nachkommastellen ("1027557.99"):
    // der Punkt ist hier Dezimaltrenner.
    private static readonly Regex LangerPunktBetrag = new Regex(
        "^(?<vor>-?[€$£]?|[€$£]-)(?<ganz>\\d{4,})\\.(?<dez>\\d{2})(?<nach>[€$£%]?)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // "Cent": Beträge ohne Komma ("6900" = 69,00) — ausschließlich in Betragsspalten.
    private static readonly Regex GanzeZahl = new Regex(
        "^-?\\d+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly IReadOnlyList<string> NurBetraege = ["Gesamt", "Einzelpreis", "RabattBetrag", "BetragUst"];
    private static readonly IReadOnlyList<string> MitMenge =
        [.. NurBetraege, "Menge", "RabattProzent", "UstSatz"];

    /// Anzeigetext eines Zahlformats für die Auswahl.
    public static string Anzeige(string format)
    {
        switch (format)
        {
            case Deutsch:
                return "1.234,56";
            case Englisch:
                return "1,234.56";
            case Cent:
                return "in Cent (ohne Komma)";
            default:
                return "automatisch";
        }
    }

    /// Die gemäß dem Zahlformat der Vorlage normalisierten Wörter/Zeilen. Englisch
    /// betrifft Betrags- und Mengenspalten samt Summen, Cent nur ganze Zahlen in den
    /// Betragsspalten ohne Summen; andere Formate bleiben unverändert.
    public static (IReadOnlyList<TextWort> Woerter, IReadOnlyList<List<TextWort>> Zeilen) Wende(
        IReadOnlyList<TextWort> woerter, IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template)
    {
        // Keyed by reference: two words with equal content at different positions must be replaced
        // independently.
        Dictionary<TextWort, TextWort> neu = new(ReferenceEqualityComparer.Instance);
        switch (template.Zahlformat)
        {
            case Englisch:
                foreach (TextWort wort in BetragsWoerter(zeilen, template, MitMenge))
                {
                    string normiert = AusEnglisch(wort.Text);
                    if (normiert != null)
                        neu[wort] = Mit(wort, normiert);
                }
                break;
            case Cent:
                // Cent rewrites only whole numbers in the amount columns and skips the totals
                // after the table, so quantities and percentages are never divided by 100.
                foreach (TextWort wort in BetragsWoerter(zeilen, template, NurBetraege, mitSummen: false)
                    .Where(w => GanzeZahl.IsMatch(w.Text.Trim())))
                    neu[wort] = Mit(wort, AusCent(wort.Text.Trim()));
                break;
            default:
                return (woerter, zeilen);
        }
        return Ersetze(woerter, zeilen, neu);
    }

    /// Enthält die Rechnung Beträge mit Dezimalpunkt hinter einem langen Ziffernblock.
    public static bool HatLangePunktBetraege(IReadOnlyList<TextWort> woerter)
        => woerter.Any(w => LangerPunktBetrag.IsMatch(w.Text.Trim()));

    /// Schreibt Beträge wie "1027557.99" in den Betrags- und Mengenspalten als
    /// "1027557,99".
    public static (IReadOnlyList<TextWort> Woerter, IReadOnlyList<List<TextWort>> Zeilen) LangePunktBetraege(
        IReadOnlyList<TextWort> woerter, IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template)
    {
        Dictionary<TextWort, TextWort> neu = new(ReferenceEqualityComparer.Instance);
        foreach (TextWort wort in BetragsWoerter(zeilen, template, MitMenge))
        {
            Match m = LangerPunktBetrag.Match(wort.Text.Trim());
            // Only words matching the long-point pattern are rewritten; "vor" and "nach" keep the
            // currency sign and minus, e.g. "-1027557.99€" → "-1027557,99€".
            if (m is { Success: true })
                neu[wort] = Mit(wort, $"{m.Groups["vor"].Value}{m.Groups["ganz"].Value},{m.Groups["dez"].Value}{m.Groups["nach"].Value}");
        }
        return Ersetze(woerter, zeilen, neu);
    }

    /// "1,234.56" → "1.234,56"; Zahlen ohne Dezimalpunkt und ohne Tausender-Komma
    /// bleiben unangerührt (null).
    internal static string AusEnglisch(string text)
    {
        Match m = EnglischeZahl.Match(text.Trim());
        // A bare group of digits such as "1234" or "12" matches but carries neither a decimal
        // point nor a thousands comma, so it is left alone; otherwise a German "1.234" would be
        // misread.
        if (!m.Success || (!m.Groups["dez"].Success && !m.Groups["ganz"].Value.Contains(',', StringComparison.Ordinal)))
            return null;
        string ganz = m.Groups["ganz"].Value.Replace(',', '.');
        string dez = m.Groups["dez"].Success ? "," + m.Groups["dez"].Value[1..] : string.Empty;
        return m.Groups["vor"].Value + ganz + dez + m.Groups["nach"].Value;
    }

    /// "6900" → "69,00" — Vorzeichen erhalten, mindestens drei Stellen.
    internal static string AusCent(string text)
    {
        // Only a leading minus is handled; the Cent pattern allows no other prefix or suffix.
        bool negativ = text.StartsWith('-');
        // Leading zeros are dropped and the digits padded to three so there is always at least one
        // integer digit: "5" becomes "005" → "0,05", "0" → "0,00", "6900" → "69,00".
        string ziffern = (negativ ? text[1..] : text).TrimStart('0').PadLeft(3, '0');
        return (negativ ? "-" : string.Empty)
            + ziffern[..^2] + "," + ziffern[^2..];
    }

    /// Die Betragswörter der Rechnung anhand der Spaltenbänder: ohne Tabellenkopf oder
    /// Tabellenende keine. Bei Positionszeilen ohne Kopf nur Zeilen mit Betrag (und, wenn
    /// vorhanden, Bezeichnung), sonst alle Zeilen zwischen Kopf und Tabellenende; mit
    /// Summen zusätzlich das rechtsbündige letzte Wort der Zeilen danach.
    internal static IEnumerable<TextWort> BetragsWoerter(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template, IReadOnlyCollection<string> rollen,
        bool mitSummen = true)
    {
        if (string.IsNullOrWhiteSpace(template.TabellenKopfLabel) || !template.HatTabellenEnde)
            yield break;

        List<SpaltenBand> baender = [.. template.Spalten.Where(s => rollen.Contains(s.Rolle))];

        int ende;
        // A table without a header row counts a row only if an amount column holds a whole number
        // or money value and, when a description column exists, that column has at least two
        // letters.
        if (template.KopfIstPositionsPraefix || template.TabellenKopfLabel.Trim() == "(Zeilen mit Positionsnummer)")
        {
            // Tabelle ohne Kopfzeile: eine Zeile zählt, wenn sie in einer Betragsspalte
            // einen Betrag und in der Bezeichnungsspalte Text trägt.
            ende = template.EndeOhneText
                ? RechnungsExtraktor.TabellenEndeIndex(zeilen, template, RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, template.TabellenKopfLabel))
                : RechnungsExtraktor.FindeLabelZeile(zeilen, template.TabellenEndeLabel, 0, null).Item1;
            if (ende < 0)
                yield break;
            List<SpaltenBand> betragsBaender = [.. template.Spalten.Where(s => s.Rolle is "Gesamt" or "BetragUst")];
            List<SpaltenBand> textBaender = [.. template.Spalten.Where(s => s.Rolle == "Bezeichnung")];
            for (int i = 0; i < ende; i++)
            {
                // The trailing minus is trimmed so a value with the sign written after it still
                // counts as money.
                if (zeilen[i].Any(w => zv(w, betragsBaender) && (GanzeZahl.IsMatch(w.Text.Trim()) || SpaltenLerner.IstGeldwert(w.Text.Trim().TrimEnd('-'))))
                    && (textBaender.Count == 0 || zeilen[i].Any(w => zv(w, textBaender) && w.Text.Count(char.IsLetter) >= 2)))
                    foreach (TextWort wort in zeilen[i].Where(w => zv(w, baender)))
                        yield return wort;
            }
        }
        else
        {
            // Die Zeilen ab dem ersten Tabellenkopf bis zum Tabellenende.
            List<int> kopf = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, template.TabellenKopfLabel);
            if (kopf.Count == 0)
                yield break;
            ende = RechnungsExtraktor.TabellenEndeIndex(zeilen, template, kopf);
            if (ende < 0)
                yield break;
            // The header row itself is skipped; only the rows after the first header and before
            // the table end are taken.
            for (int i = kopf[0] + 1; i < ende; i++)
                foreach (TextWort wort in zeilen[i].Where(w => zv(w, baender)))
                    yield return wort;
        }

        List<SpaltenBand> summenBaender = [.. template.Spalten.Where(s => s.Rolle is "Gesamt" or "BetragUst")];
        if (mitSummen)
        {
            // Without Gesamt or BetragUst columns there is no right edge to align the totals with,
            // so none are taken.
            if (summenBaender.Count == 0)
                yield break;
            double rechts = summenBaender.Max(s => s.Bis);
            // Totals below the table are taken only as the rightmost word of each row whose right
            // edge lies within 25 units of the rightmost edge of the Gesamt/BetragUst bands.
            for (int i = ende; i < zeilen.Count; i++)
            {
                TextWort letztes = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).LastOrDefault();
                if (letztes != null && Math.Abs((letztes.X + letztes.Breite) - rechts) <= 25)
                    yield return letztes;
            }
        }
    }

    static TextWort Mit(TextWort wort, string text)
        => new(text, wort.Seite, wort.X, wort.Y, wort.Breite, wort.Hoehe);

    static (IReadOnlyList<TextWort> Woerter, IReadOnlyList<List<TextWort>> Zeilen) Ersetze(
        IReadOnlyList<TextWort> woerter, IReadOnlyList<List<TextWort>> zeilen,
        Dictionary<TextWort, TextWort> neu)
    {
        // With nothing to replace, the original lists are returned unchanged instead of copied.
        if (neu.Count == 0)
            return (woerter, zeilen);
        TextWort Wort(TextWort w) => neu.TryGetValue(w, out TextWort n) ? n : w;
        return (
            [.. woerter.Select(Wort)],
            [.. zeilen.Select(z => z.Select(Wort).ToList())]);
    }

    internal static bool zv(TextWort wort, IEnumerable<SpaltenBand> auswahl)
    {
        // A word belongs to a band by its horizontal centre, with 5 units of tolerance on each
        // side of the band.
        double mitte = wort.X + (wort.Breite / 2);
        return auswahl.Any(b => mitte >= b.Von - 5 && mitte <= b.Bis + 5);
    }
}
