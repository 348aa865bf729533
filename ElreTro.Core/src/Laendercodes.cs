namespace ElreTro.Core;

/// <summary>
/// Ländercodes nach ISO 3166-1 alpha-2 (BT-40, BT-55, BT-80) und ihre Schreibweisen auf
/// Belegen: Postvorsatz vor der PLZ, Landeszeile, Präfix der Umsatzsteuer-Nummer.
/// </summary>
public static class Laendercodes
{
    /// <summary>
    /// Lookups ignore case, so "de" and "DE" both count. IstGueltig trims before it looks up.
    /// </summary>
    private static readonly HashSet<string> Iso = new(StringComparer.OrdinalIgnoreCase)
    {
        "AD", "AE", "AF", "AG", "AI", "AL", "AM", "AO", "AQ", "AR", "AS", "AT", "AU", "AW", "AX", "AZ",
        "BA", "BB", "BD", "BE", "BF", "BG", "BH", "BI", "BJ", "BL", "BM", "BN", "BO", "BQ", "BR", "BS",
        "BT", "BV", "BW", "BY", "BZ", "CA", "CC", "CD", "CF", "CG", "CH", "CI", "CK", "CL", "CM", "CN",
        "CO", "CR", "CU", "CV", "CW", "CX", "CY", "CZ", "DE", "DJ", "DK", "DM", "DO", "DZ", "EC", "EE",
        "EG", "EH", "ER", "ES", "ET", "FI", "FJ", "FK", "FM", "FO", "FR", "GA", "GB", "GD", "GE", "GF",
        "GG", "GH", "GI", "GL", "GM", "GN", "GP", "GQ", "GR", "GS", "GT", "GU", "GW", "GY", "HK", "HM",
        "HN", "HR", "HT", "HU", "ID", "IE", "IL", "IM", "IN", "IO", "IQ", "IR", "IS", "IT", "JE", "JM",
        "JO", "JP", "KE", "KG", "KH", "KI", "KM", "KN", "KP", "KR", "KW", "KY", "KZ", "LA", "LB", "LC",
        "LI", "LK", "LR", "LS", "LT", "LU", "LV", "LY", "MA", "MC", "MD", "ME", "MF", "MG", "MH", "MK",
        "ML", "MM", "MN", "MO", "MP", "MQ", "MR", "MS", "MT", "MU", "MV", "MW", "MX", "MY", "MZ", "NA",
        "NC", "NE", "NF", "NG", "NI", "NL", "NO", "NP", "NR", "NU", "NZ", "OM", "PA", "PE", "PF", "PG",
        "PH", "PK", "PL", "PM", "PN", "PR", "PS", "PT", "PW", "PY", "QA", "RE", "RO", "RS", "RU", "RW",
        "SA", "SB", "SC", "SD", "SE", "SG", "SH", "SI", "SJ", "SK", "SL", "SM", "SN", "SO", "SR", "SS",
        "ST", "SV", "SX", "SY", "SZ", "TC", "TD", "TF", "TG", "TH", "TJ", "TK", "TL", "TM", "TN", "TO",
        "TR", "TT", "TV", "TW", "TZ", "UA", "UG", "UM", "US", "UY", "UZ", "VA", "VC", "VE", "VG", "VI",
        "VN", "VU", "WF", "WS", "YE", "YT", "ZA", "ZM", "ZW"
    };

    /// <summary>
    /// Holds the 27 member states only. GB is in Iso but not here, and Greece is listed as GR, not
    /// EL.
    /// </summary>
    private static readonly HashSet<string> Eu = new(StringComparer.OrdinalIgnoreCase)
    {
        "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU", "IE", "IT",
        "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK"
    };

    // Postal prefixes that differ from the ISO code (the old international licence plates).
    private static readonly Dictionary<string, string> Postvorsatz = new(StringComparer.OrdinalIgnoreCase)
    {
        ["D"] = "DE", ["A"] = "AT", ["B"] = "BE", ["F"] = "FR", ["I"] = "IT", ["L"] = "LU", ["E"] = "ES",
        ["P"] = "PT", ["S"] = "SE", ["N"] = "NO", ["H"] = "HU", ["FL"] = "LI", ["DK"] = "DK", ["CZ"] = "CZ",
        ["SK"] = "SK", ["PL"] = "PL", ["SLO"] = "SI", ["FIN"] = "FI", ["GB"] = "GB", ["IRL"] = "IE"
    };

    /// <summary>
    /// Full names compared without regard to case, so "AUSTRIA" matches "Austria". Names not listed
    /// give null.
    /// </summary>
    private static readonly Dictionary<string, string> Namen = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Deutschland"] = "DE", ["Germany"] = "DE", ["Österreich"] = "AT", ["Austria"] = "AT",
        ["Schweiz"] = "CH", ["Switzerland"] = "CH", ["Suisse"] = "CH", ["Liechtenstein"] = "LI",
        ["Niederlande"] = "NL", ["Netherlands"] = "NL", ["Belgien"] = "BE", ["Belgium"] = "BE",
        ["Luxemburg"] = "LU", ["Luxembourg"] = "LU", ["Frankreich"] = "FR", ["France"] = "FR",
        ["Italien"] = "IT", ["Italy"] = "IT", ["Spanien"] = "ES", ["Spain"] = "ES",
        ["Portugal"] = "PT", ["Dänemark"] = "DK", ["Denmark"] = "DK", ["Schweden"] = "SE",
        ["Sweden"] = "SE", ["Norwegen"] = "NO", ["Norway"] = "NO", ["Finnland"] = "FI", ["Finland"] = "FI",
        ["Polen"] = "PL", ["Poland"] = "PL", ["Tschechien"] = "CZ", ["Czech Republic"] = "CZ",
        ["Slowakei"] = "SK", ["Slovakia"] = "SK", ["Ungarn"] = "HU", ["Hungary"] = "HU",
        ["Slowenien"] = "SI", ["Slovenia"] = "SI", ["Kroatien"] = "HR", ["Croatia"] = "HR",
        ["Rumänien"] = "RO", ["Romania"] = "RO", ["Bulgarien"] = "BG", ["Bulgaria"] = "BG",
        ["Griechenland"] = "GR", ["Greece"] = "GR", ["Irland"] = "IE", ["Ireland"] = "IE",
        ["Großbritannien"] = "GB", ["Vereinigtes Königreich"] = "GB", ["United Kingdom"] = "GB",
        ["Estland"] = "EE", ["Estonia"] = "EE", ["Lettland"] = "LV", ["Latvia"] = "LV",
        ["Litauen"] = "LT", ["Lithuania"] = "LT", ["Malta"] = "MT", ["Zypern"] = "CY", ["Cyprus"] = "CY",
        ["USA"] = "US", ["Vereinigte Staaten"] = "US", ["United States"] = "US", ["Türkei"] = "TR",
        ["Turkey"] = "TR", ["China"] = "CN", ["Japan"] = "JP", ["Kanada"] = "CA", ["Canada"] = "CA"
    };

    /// <summary>Ein gültiger Code nach ISO 3166-1 alpha-2; Groß-/Kleinschreibung und Leerzeichen zählen nicht.</summary>
    public static bool IstGueltig(string? land) => land is not null && Iso.Contains(land.Trim());

    /// <summary>Angegeben, aber kein Ländercode. Leer gilt als Deutschland und ist bekannt.</summary>
    public static bool IstUnbekannt(string? land) => !string.IsNullOrWhiteSpace(land) && !IstGueltig(land);

    /// <summary>Mitgliedsstaat der EU.</summary>
    public static bool IstEu(string land) => Eu.Contains(land.Trim());

    /// <summary>Land aus dem Präfix einer Umsatzsteuer-Nummer; Griechenland führt „EL“.</summary>
    public static string? AusUStIdNr(string? ustid)
    {
        // Null becomes empty and fails the length check. Upper-casing makes the "EL" comparison
        // below exact.
        var text = (ustid ?? string.Empty).Trim().ToUpperInvariant();
        if (text.Length < 2) return null;
        var praefix = text[..2];
        // EL is not in Iso, so it must be mapped before the ISO test, which would reject it.
        if (praefix == "EL") return "GR";
        // Example: "ATU12345678" gives AT. "12345" gives null, because digits form no ISO code.
        return IstGueltig(praefix) ? praefix : null;
    }

    /// <summary>Land aus einem Vorsatz vor der PLZ („D-“, „A-“, „CH-“) oder einem Ländercode; null, wenn unbekannt.</summary>
    public static string? AusKuerzel(string kuerzel)
    {
        // " D - " becomes "D". The dash is cut only at the end, and the second Trim removes the
        // space it leaves behind.
        var text = kuerzel.Trim().TrimEnd('-').Trim();
        // Prefixes are tried first, so "D" gives DE and "A" gives AT. "CH" is no prefix key and is
        // found by the ISO test.
        if (Postvorsatz.TryGetValue(text, out var code)) return code;
        // Upper-cased because Iso ignores case, so "ch" still yields "CH".
        return IstGueltig(text) ? text.ToUpperInvariant() : null;
    }

    /// <summary>Land aus einer Landeszeile („Österreich“, „AUSTRIA“); null, wenn unbekannt.</summary>
    public static string? AusName(string zeile)
    {
        // A trailing dot is dropped, so "Österreich." still matches.
        var text = zeile.Trim().TrimEnd('.').Trim();
        return Namen.TryGetValue(text, out var code) ? code : null;
    }
}
