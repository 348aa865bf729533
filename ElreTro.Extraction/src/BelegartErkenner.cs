using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt Rechnung, Korrekturbeleg oder Gutschrift allein aus dem Belegtext; die Merkmale stammen aus dem
/// Label-Lexikon. Gutschrift und Korrekturbeleg haben Vorrang vor der Rechnung.
/// </summary>
public static class BelegartErkenner
{
    /// <remarks>Geldbetrag mit zwei Nachkommastellen (Komma oder Punkt)</remarks>
    private static readonly Regex Geldbetrag = new(@"\d,\d{2}\b|\d\.\d{2}\b(?!\.\d)", RegexOptions.CultureInvariant);

    /// <remarks>Ab dieser Wortzahl gilt eine Zeile als Fliesstext, nicht als Titel</remarks>
    private const int FliesstextWoerter = 8;
    private static string[] GutschriftMerkmale => LabelLexikon.Aktuell.Labels("BelegartGutschrift").ToArray();
    private static string[] RechnungsMerkmale => LabelLexikon.Aktuell.Labels("BelegartRechnung").ToArray();

    /// <summary>
    /// Allows only a number suffix after a correction keyword, such as "nr.", "nummer", "no" with
    /// optional colon or a plural s, or nothing at all.
    /// </summary>
    private static readonly Regex NummernZusatz = new(@"^s?(?:nr\.?|nummer|no\.?)?:?$", RegexOptions.CultureInvariant);
    private static string[] KorrekturMerkmale => LabelLexikon.Aktuell.Labels("BelegartKorrektur").ToArray();

    /// <param name="zeilen">Textzeilen des Beleges</param>
    public static BelegartErkennung Erkenne(IReadOnlyList<List<TextWort>> zeilen)
    {
        // The whole text is lowercased once, so glossary keywords are matched in lower case by
        // ordinal comparison.
        string alleText = string.Join(" ", zeilen.SelectMany(z => z).Select(w => w.Text)).ToLowerInvariant();
        bool rechnungsMerkmal = RechnungsMerkmale.Any(alleText.Contains);

        // Kommt ein Rechnungsmerkmal vor, zaehlt ein Gutschriftmerkmal nur in einer kurzen Zeile (Titel),
        // nicht im Fliesstext.
        if (rechnungsMerkmal
            ? zeilen.Any(z => z.Count < FliesstextWoerter && HatGutschriftMerkmal(ZeilenText(z)))
            : GutschriftMerkmale.Any(alleText.Contains))
            return new BelegartErkennung(Core.Belegart.Gutschrift, 1.0, "Textmerkmal 'Gutschrift'");

        // Correction is checked only after credit note, so a document with both keywords is
        // classed as a credit note.
        var korrekturTitel = zeilen.FirstOrDefault(IstKorrekturTitel);
        if (korrekturTitel != null)
            return new BelegartErkennung(Core.Belegart.Rechnungskorrektur, 1.0, $"Textmerkmal '{ZeilenText(korrekturTitel)}'");

        if (rechnungsMerkmal)
            return new BelegartErkennung(Core.Belegart.Rechnung, 0.9, "Textmerkmal 'Rechnung'");
        // Without any keyword the result is still an invoice, at low confidence 0.3.
        return new BelegartErkennung(Core.Belegart.Rechnung, 0.3, "kein eindeutiges Merkmal – Default Rechnung");
    }

    private static string ZeilenText(List<TextWort> zeile) =>
        string.Join(" ", zeile.Select(w => w.Text)).ToLowerInvariant();

    /// <summary>
    /// Ein Korrekturtitel ist eine kurze Zeile ohne Geldbetrag (Datumsangaben zaehlen nicht als Betrag), in der ein
    /// Wort mit einem Korrekturmerkmal beginnt, hoechstens gefolgt von einem Nummernzusatz.
    /// </summary>
    private static bool IstKorrekturTitel(List<TextWort> zeile)
    {
        if (zeile.Count == 0 || zeile.Count >= FliesstextWoerter) return false;
        string original = string.Join(" ", zeile.Select(w => w.Text));
        // Dates like 1.12.24 are blanked first so they do not count as an amount and disqualify a
        // title row.
        if (Geldbetrag.IsMatch(Regex.Replace(original, @"\d{1,2}\.\d{1,2}\.\d{2,4}", " "))) return false;

        foreach (string wort in original.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Brackets, quotes and separators are trimmed and hyphens removed, so
            // "Rechnungs-Korrektur" and "(Korrektur)" still match.
            string gereinigt = wort.Trim('(', ')', '[', ']', '*', '"', '„', '“', ',', ';')
                .Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
            foreach (string merkmal in KorrekturMerkmale)
            {
                if (gereinigt.StartsWith(merkmal, StringComparison.Ordinal)
                    && NummernZusatz.IsMatch(gereinigt[merkmal.Length..]))
                    return true;
            }
        }
        return false;
    }

    private static bool HatGutschriftMerkmal(string zeile)
    {
        foreach (string merkmal in GutschriftMerkmale)
        {
            int position = zeile.IndexOf(merkmal, StringComparison.Ordinal);
            // Ein Treffer, auf den 'en' folgt (Plural wie 'Gutschriften'), zaehlt nicht als Merkmal.
            while (position >= 0)
            {
                // A match followed by "en", e.g. a plural, is skipped and the search continues
                // from the next position.
                if (!zeile.AsSpan(position + merkmal.Length).StartsWith("en", StringComparison.Ordinal))
                    return true;
                position = zeile.IndexOf(merkmal, position + 1, StringComparison.Ordinal);
            }
        }
        return false;
    }
}
