/*
 * Turns free-text quantity units from invoices into UN/ECE Recommendation 20 codes using one
 * case-insensitive dictionary. Code cleans the word of surrounding blanks and trailing punctuation
 * before the lookup. IstEinheit only asks whether Code found anything. Many spellings, German and
 * English, share one code, and unknown words give null rather than a default.
 */
namespace ElreTro.Core;

/// <summary>
/// Mengeneinheiten als UN/ECE-Recommendation-20-Code.
/// </summary>
public static class Einheiten
{
    /// <summary>
    /// This is the code the dictionary returns for "stk", "stück", "piece", "each" and the other
    /// piece spellings, so comparing against it treats all of them alike.
    /// </summary>
    public const string Stueck = "H87";
    /// <summary>
    /// No dictionary entry maps to this code, so Code never returns it; it is only reachable
    /// through this constant.
    /// </summary>
    public const string Einheit = "C62";

    // Schlüssel ohne abschließenden Punkt/Doppelpunkt – Code() schneidet ihn ab.
    private static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        // Deutsch:
        ["stk"] = "H87", ["st"] = "H87", ["stck"] = "H87", ["stück"] = "H87", ["stueck"] = "H87", ["pcs"] = "H87", ["pc"] = "H87",
        ["std"] = "HUR", ["h"] = "HUR", ["stunde"] = "HUR", ["stunden"] = "HUR",
        ["min"] = "MIN", ["minute"] = "MIN", ["minuten"] = "MIN",
        ["tag"] = "DAY", ["tage"] = "DAY", ["tg"] = "DAY",
        ["woche"] = "WEE", ["wochen"] = "WEE", ["wo"] = "WEE",
        ["monat"] = "MON", ["monate"] = "MON", ["mon"] = "MON", ["mt"] = "MON", ["mtl"] = "MON",
        ["jahr"] = "ANN", ["jahre"] = "ANN", ["jhr"] = "ANN",
        ["kg"] = "KGM", ["g"] = "GRM", ["gr"] = "GRM", ["t"] = "TNE", ["to"] = "TNE",
        ["l"] = "LTR", ["ltr"] = "LTR", ["liter"] = "LTR", ["ml"] = "MLT",
        ["m"] = "MTR", ["mtr"] = "MTR", ["meter"] = "MTR", ["lfm"] = "MTR", ["lfdm"] = "MTR",
        ["cm"] = "CMT", ["mm"] = "MMT", ["km"] = "KMT",
        ["m2"] = "MTK", ["m²"] = "MTK", ["qm"] = "MTK", ["m3"] = "MTQ", ["m³"] = "MTQ", ["cbm"] = "MTQ",
        ["paar"] = "PR", ["pr"] = "PR", ["satz"] = "SET", ["set"] = "SET", ["sets"] = "SET",
        ["pausch"] = "LS", ["pauschal"] = "LS", ["psch"] = "LS", ["pschl"] = "LS", ["pau"] = "LS", ["paus"] = "LS", ["pauschale"] = "LS",
        ["pck"] = "XPK", ["pak"] = "XPK", ["pack"] = "XPK", ["paket"] = "XPK", ["pkt"] = "XPK", ["vpe"] = "XPK",
        ["ries"] = "RM", ["rm"] = "RM",
        ["rolle"] = "XRO", ["rollen"] = "XRO", ["rl"] = "XRO",
        ["karton"] = "XCT", ["krt"] = "XCT", ["ktn"] = "XCT",
        ["flasche"] = "XBO", ["fl"] = "XBO",
        ["kiste"] = "XBX", ["box"] = "XBX",
        ["sack"] = "XSA",
        ["kwh"] = "KWH",
        // Englisch:
        ["piece"] = "H87", ["pieces"] = "H87", ["each"] = "H87", ["unit"] = "H87", ["units"] = "H87",
        ["hour"] = "HUR", ["hours"] = "HUR", ["hrs"] = "HUR", ["minutes"] = "MIN",
        ["day"] = "DAY", ["days"] = "DAY", ["month"] = "MON", ["months"] = "MON", ["year"] = "ANN", ["years"] = "ANN",
        ["litre"] = "LTR", ["litres"] = "LTR", ["liters"] = "LTR", ["milliliter"] = "MLT", ["millilitre"] = "MLT",
        ["kilogram"] = "KGM", ["kilograms"] = "KGM", ["kgs"] = "KGM", ["gram"] = "GRM", ["grams"] = "GRM",
        ["metre"] = "MTR", ["metres"] = "MTR", ["meters"] = "MTR",
    };

    /// <summary>UN/ECE-Recommendation-20-Code bei bekanntem Wort – sonst <c>null</c>.</summary>
    public static string? Code(string einheit)
    {
        // Null, empty or blank input returns null here, so the Trim below never runs on null.
        if (string.IsNullOrWhiteSpace(einheit))
            return null;
        // Trims blanks, then strips any run of trailing '.', ':' or ',', then trims again. For
        // example, "Std ." becomes "Std " and then "Std", which is found as "HUR". Input such as
        // "..." ends up empty and finds nothing.
        var bereinigt = einheit.Trim().TrimEnd('.', ':', ',').Trim();
        // The lookup ignores case, so "KG" and "kg" both give "KGM". Any word not listed, such as
        // "Stk.x", gives null.
        return Codes.TryGetValue(bereinigt, out var code) ? code : null;
    }

    /// <summary>Steht das Wort für eine bekannte Mengeneinheit?</summary>
    public static bool IstEinheit(string wort) => Code(wort) is not null;
}
