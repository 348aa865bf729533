/*
 * Classifies a page's tax note and separately finds the legal basis for a zero rate. Each method
 * joins every line's words into one text and tests it against regular expressions. Each returns
 * the joined text of the first matching line. Erkenne loops over categories outside the loop over
 * lines, so pattern order outranks line order: the first category whose pattern hits any line
 * wins. If nothing hits, the result is Standard with an empty text.
 */
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt den Steuer-Hinweistext unterhalb des Summen-Blocks (Kap.9-04 §3.4) und die Nullsatz-Rechtsgrundlage
/// (§12 Abs.3 UStG).</summary>
public static class SteuerhinweisErkenner
{
    /// <summary>
    /// Order sets precedence. For example, "Reverse Charge" on the last line beats
    /// "Kleinunternehmer" on the first, because ReverseCharge is tried first against every line.
    /// </summary>
    private static readonly (Steuerkategorie Kategorie, Regex Muster)[] Hinweise =
    [
        (Steuerkategorie.ReverseCharge, new Regex(@"§\s*13\s*b|steuerschuldnerschaft\s+des\s+leistungsempf|reverse[\s-]*charge|umkehr\s+der\s+steuerschuld|übergang\s+der\s+steuerschuld", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
        (Steuerkategorie.Kleinunternehmer, new Regex(@"§\s*19\s*(?:abs\.?\s*1\s*)?ustg|kleinunternehmer", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
        (Steuerkategorie.InnergemeinschaftlicheLieferung, new Regex(@"innergemeinschaftliche\s+(?:waren)?lieferung|§\s*4\s*nr\.?\s*1\s*b|§\s*6\s*a\s*ustg|intra[\s-]*community\s+(?:supply|delivery)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
        (Steuerkategorie.Ausfuhr, new Regex(@"ausfuhrlieferung|steuerfreie\s+ausfuhr|§\s*4\s*nr\.?\s*1\s*a|§\s*6\s*ustg|ausfuhr\s+in\s+(?:ein\s+)?drittland|(?:tax|vat)[\s-]*(?:free|exempt)\s+export|export\s+delivery|zero[\s-]*rated\s+export", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
        (Steuerkategorie.NichtSteuerbar, new Regex(@"nicht\s+(?:im\s+inland\s+)?steuerbar", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
        (Steuerkategorie.Steuerfrei, new Regex(@"§\s*25\s*a\s*(?:abs\.?\s*\d+\s*)?ustg|differenzbesteuerung", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
    ];

    /// <summary>
    /// Matches "§ 12 Abs. 3 UStG" with optional Satz and Nr parts, or "Nullsteuersatz". The \b
    /// after the 3 keeps "Abs. 31" from matching.
    /// </summary>
    public static readonly Regex NullsatzMuster = new(@"§\s*12\s*abs(?:atz|\.)?\s*3\b(?:\s*(?:satz|s\.)\s*\d+)?(?:\s*nr\.?\s*\d+)?\s*ustg|null[\s-]*steuersatz", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Erste Zeile, die das erste zutreffende Steuer-Hinweis-Muster trifft, samt erkannter Kategorie.
    /// </summary>
    public static (Steuerkategorie Kategorie, string Hinweistext) Erkenne(IReadOnlyList<List<TextWort>> zeilen)
    {
        foreach (var (kategorie, muster) in Hinweise)
        {
            foreach (var zeile in zeilen)
            {
                // Words are trimmed, blank ones dropped and joined with single spaces, so \s+ in a
                // pattern can span word boxes; the returned text is this joined form.
                var text = string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
                if (muster.IsMatch(text)) return (kategorie, text);
            }
        }
        // No line matched any pattern: Standard with an empty text, never null.
        return (Steuerkategorie.Standard, string.Empty);
    }

    /// <summary>
    /// Nullsatz-Rechtsgrundlage (§12 Abs.3 UStG) aus Freitext; leer bei Nichtvorhandensein.
    /// </summary>
    public static string NullsatzHinweis(IReadOnlyList<List<TextWort>> zeilen)
    {
        foreach (var zeile in zeilen)
        {
            var text = string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
            // Lines are checked in list order, so the earliest matching line is returned.
            if (NullsatzMuster.IsMatch(text)) return text;
        }
        return string.Empty;
    }
}
