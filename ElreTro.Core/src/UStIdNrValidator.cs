/*
 * Checks VAT identification numbers by format. IstGueltig accepts any two letters followed by nine
 * digits, IstGueltigEu matches per-country patterns, and IstGueltigSchweiz checks a Swiss UID and
 * its check digit. IstGueltigKunde tries the EU pattern first and falls back to the Swiss check;
 * both of these normalise their input first.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;

namespace ElreTro.Core;

public static class UStIdNrValidator
{
    public static bool IstGueltig(string ustIdNr)
    {
        if (string.IsNullOrWhiteSpace(ustIdNr))
        {
            return false;
        }
        string normalisiert = ustIdNr.Trim().ToUpperInvariant().Replace(" ", string.Empty);
        if (normalisiert.Length == 11 && normalisiert.Substring(0, 2).All(char.IsLetter))
        {
            return normalisiert.Substring(2).All(char.IsDigit);
        }
        return false;
    }

    private static readonly Regex EuFormat = new Regex(@"^(ATU\d{8}|BE[01]\d{9}|BG\d{9,10}|CY\d{8}[A-Z]|CZ\d{8,10}|DE\d{9}|DK\d{8}|EE\d{9}|EL\d{9}|ES[A-Z0-9]\d{7}[A-Z0-9]|FI\d{8}|FR[A-HJ-NP-Z0-9]{2}\d{9}|HR\d{11}|HU\d{8}|IE\d[A-Z0-9+*]\d{5}[A-Z]{1,2}|IT\d{11}|LT(\d{9}|\d{12})|LU\d{8}|LV\d{11}|MT\d{8}|NL\d{9}B\d{2}|PL\d{10}|PT\d{9}|RO\d{2,10}|SE\d{12}|SI\d{8}|SK\d{10}|XI(\d{9}|\d{12}))$");

    /// <summary>
    /// Removes whitespace, dots and hyphens and upper-cases the rest, so "che-123.456.788 mwst"
    /// becomes "CHE123456788MWST"; null yields an empty string.
    /// </summary>
    public static string Normalisiere(string ustIdNr)
    {
        return Regex.Replace(ustIdNr ?? string.Empty, @"[\s.\-]", string.Empty).ToUpperInvariant();
    }

    public static bool IstGueltigEu(string ustIdNr)
    {
        return EuFormat.IsMatch(Normalisiere(ustIdNr));
    }

    public static bool IstGueltigSchweiz(string uid)
    {
        Match match = Regex.Match(Normalisiere(uid), @"^CHE(\d{9})(?:MWST|TVA|IVA)?$");
        if (!match.Success)
        {
            return false;
        }
        string value = match.Groups[1].Value;
        // Weights the first eight digits. For 12345678 the sum is 168 and 168 % 11 = 3, giving
        // check digit 8, so CHE123456788 passes.
        int sum = new int[] { 5, 4, 3, 2, 7, 6, 5, 4 }.Select((int g, int i) => g * (value[i] - 48)).Sum();
        int pruefziffer = 11 - (sum % 11);
        if (pruefziffer == 11)
        {
            pruefziffer = 0;
        }
        // A computed 10 has no single digit, so such numbers always fail.
        if (pruefziffer != 10)
        {
            return pruefziffer == value[8] - 48;
        }
        return false;
    }

    public static bool IstGueltigKunde(string ustIdNr)
    {
        if (!IstGueltigEu(ustIdNr))
        {
            return IstGueltigSchweiz(ustIdNr);
        }
        return true;
    }
}
