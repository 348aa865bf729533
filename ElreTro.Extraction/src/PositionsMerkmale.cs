/*
 * Reads customs tariff number, country of origin and GTIN from a multi-line item description by
 * matching each trimmed line against a labelled pattern per attribute. Lies walks the lines once,
 * and each attribute keeps the first value that passes its check: the tariff must reduce to 6–11
 * digits, the origin must resolve through Land, and the GTIN must pass PruefzifferOk. If none of
 * the three is found, the result is null instead of an empty record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Die Positions-Merkmale einer Bestellposition (GTIN, Warentarifnummer, Ursprungsland), aus der gelesenen
/// Freitext-Beschreibung. Nur lesen — die Beschreibung bleibt unverändert.
/// </summary>
public static class PositionsMerkmale
{
    public sealed record Werte(string Gtin, string Warentarifnummer, string Ursprungsland)
    {
        /// <summary>Sind alle Merkmale leer.</summary>
        public bool Leer => Gtin.Length == 0 && Warentarifnummer.Length == 0 && Ursprungsland.Length == 0;
    }

    /// <summary>
    /// The label must start the line; group 1 allows spaces and dots between digits, which are
    /// stripped later.
    /// </summary>
    private static readonly Regex TarifRegex = new(
        @"^(?:Warentarif|Zolltarif|Statistische\s+Waren|Zoll|Commodity|Customs\s+tariff|HS)\s*-?\s*(?:nummer|nr\.?|code|number|tarifnummer)?\s*:?\s*([\d][\d\s.]{5,14}\d)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex UrsprungRegex = new(
        @"^(?:Ursprungsland|Herkunftsland|Ursprung|Country\s+of\s+origin|Origin)\s*:?\s*(\S.*?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex GtinRegex = new(
        @"^(?:EAN|GTIN|EAN\s*/\s*GTIN|EAN-?Code|Barcode)\s*(?:-?\s*(?:Nr\.?|Nummer|Code))?\s*:?\s*(\d{8}|\d{12,14})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keys are compared case-insensitively, so "GERMANY" and "germany" both give DE; names not
    /// listed yield no origin.
    /// </summary>
    private static readonly Dictionary<string, string> Laender = new(StringComparer.OrdinalIgnoreCase)
    {
        ["deutschland"] = "DE", ["germany"] = "DE", ["china"] = "CN", ["volksrepublik china"] = "CN",
        ["taiwan"] = "TW", ["japan"] = "JP", ["usa"] = "US", ["vereinigte staaten"] = "US",
        ["united states"] = "US", ["malaysia"] = "MY", ["vietnam"] = "VN", ["thailand"] = "TH",
        ["korea"] = "KR", ["südkorea"] = "KR", ["south korea"] = "KR", ["indien"] = "IN", ["india"] = "IN",
        ["polen"] = "PL", ["poland"] = "PL", ["tschechien"] = "CZ", ["czech republic"] = "CZ",
        ["ungarn"] = "HU", ["hungary"] = "HU", ["italien"] = "IT", ["italy"] = "IT",
        ["frankreich"] = "FR", ["france"] = "FR", ["niederlande"] = "NL", ["netherlands"] = "NL",
        ["österreich"] = "AT", ["austria"] = "AT", ["schweiz"] = "CH", ["switzerland"] = "CH",
        ["mexiko"] = "MX", ["mexico"] = "MX", ["philippinen"] = "PH", ["philippines"] = "PH",
        ["indonesien"] = "ID", ["indonesia"] = "ID", ["großbritannien"] = "GB", ["vereinigtes königreich"] = "GB",
        ["united kingdom"] = "GB", ["spanien"] = "ES", ["spain"] = "ES", ["rumänien"] = "RO", ["romania"] = "RO",
        ["slowakei"] = "SK", ["türkei"] = "TR", ["turkey"] = "TR", ["schweden"] = "SE", ["dänemark"] = "DK",
        ["belgien"] = "BE", ["irland"] = "IE", ["israel"] = "IL", ["singapur"] = "SG", ["singapore"] = "SG",
        ["hongkong"] = "HK", ["hong kong"] = "HK", ["kanada"] = "CA",
    };

    /// <summary>Liest die Positions-Merkmale aus einer (mehrzeiligen) Beschreibung; <see langword="null"/>, falls keine gefunden.</summary>
    public static Werte? Lies(string beschreibung)
    {
        if (string.IsNullOrWhiteSpace(beschreibung))
        {
            return null;
        }

        string gtin = string.Empty, tarif = string.Empty, ursprung = string.Empty;

        foreach (string zeile in beschreibung.Split('\n'))
        {
            // Removes leading quote, dash and bullet markers, so "• Ursprungsland: China" still
            // matches the anchored patterns.
            string t = zeile.Trim().TrimStart('>', '-', '•', '*').Trim();

            if (tarif.Length == 0)
            {
                Match m = TarifRegex.Match(t);

                if (m.Success)
                {
                    // Example: "Zolltarifnummer: 8471 30 00" gives "84713000", eight digits, which
                    // is accepted.
                    string ziffern = new(m.Groups[1].Value.Where(char.IsDigit).ToArray());

                    // 6–11 Ziffern — eine 12-stellige Zahl ist eher ein GTIN oder eine Sonderkennung, kein Tarif.
                    if (ziffern.Length is >= 6 and <= 11)
                    {
                        tarif = ziffern;
                    }
                }
            }

            if (ursprung.Length == 0)
            {
                Match m = UrsprungRegex.Match(t);

                if (m.Success)
                {
                    // If Land cannot resolve the text, the origin stays empty, so a later line can
                    // still supply it.
                    ursprung = Land(m.Groups[1].Value) ?? string.Empty;
                }
            }

            if (gtin.Length == 0)
            {
                Match m = GtinRegex.Match(t);

                // Ein GTIN führt eine Prüfziffer mit. Ist sie nicht gültig, ist die Zahl etwas anderes
                // (etwa eine Artikelnummer) — dann kein GTIN vortäuschen.
                if (m.Success && PruefzifferOk(m.Groups[1].Value))
                {
                    gtin = m.Groups[1].Value;
                }
            }
        }

        var werte = new Werte(gtin, tarif, ursprung);

        return werte.Leer ? null : werte;
    }

    /// <summary>Wandelt einen Herkunftslands-Freitext in den ISO-3166-Alpha-2-Code.</summary>
    internal static string? Land(string text)
    {
        string code = text.Trim().TrimEnd('.', ',');

        // A leading two-letter code counts when it stands alone or is followed by "(", "-", "–",
        // "/" or ","; "cn (China)" gives "CN", while "China" fails because a third letter follows.
        System.Text.RegularExpressions.Match von = System.Text.RegularExpressions.Regex.Match(code, @"^([A-Za-z]{2})(?:$|\s*[(\-–/,])");

        if (von.Success)
        {
            return von.Groups[1].Value.ToUpperInvariant();
        }

        // Strips a trailing parenthesis before the name lookup, so "Deutschland (DE)" becomes
        // "Deutschland" and maps to DE.
        string gefunden = System.Text.RegularExpressions.Regex.Replace(code, @"\s*\(.*\)$", string.Empty);

        return Laender.GetValueOrDefault(gefunden);
    }

    /// <summary>GS1-Prüfsumme — GTIN-8/-12/-13/-14 (Gewichte im 3:1-Muster von rechts, Mod-10).</summary>
    internal static bool PruefzifferOk(string gtin)
    {
        bool passendeLaenge = gtin.Length is 8 or 12 or 13 or 14;
        if (!passendeLaenge || !gtin.All(char.IsDigit))
        {
            return false;
        }

        int summe = 0;
        int gewicht = 3;
        // Skips the last digit, the check digit, and weights the rest 3,1,3,… from the right.
        // Example "40170725": 2·3+7+0·3+7+1·3+0+4·3 = 35.
        for (int i = gtin.Length - 2; i >= 0; i--)
        {
            summe += (gtin[i] - '0') * gewicht;
            gewicht = gewicht == 3 ? 1 : 3;
        }

        // The outer modulo turns a sum ending in 0 into check digit 0 instead of 10; for 35 it
        // gives 5, matching the last digit of "40170725".
        int pruefziffer = (10 - summe % 10) % 10;
        return pruefziffer == gtin[^1] - '0';
    }
}
