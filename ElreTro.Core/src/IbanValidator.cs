namespace ElreTro.Core;

/// <summary>Einfache IBAN-Prüfung – Länge und Prüfziffern nach ISO 13616 (nicht das Kreditinstitut).</summary>
public static class IbanValidator
{
    public static bool IstGueltig(string? iban)
    {
        if (string.IsNullOrWhiteSpace(iban))
            return false;

        // Spaces from grouped input such as "DE89 3704 ..." are removed and letters upper-cased
        // before checking.
        var normalisiert = new string(iban.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        // 15 to 34 characters is the accepted length span; only letters and digits are allowed
        // after normalising.
        if (normalisiert.Length is < 15 or > 34 || !normalisiert.All(char.IsLetterOrDigit))
            return false;

        if (!char.IsLetter(normalisiert[0]) || !char.IsLetter(normalisiert[1])
            || !char.IsDigit(normalisiert[2]) || !char.IsDigit(normalisiert[3]))
            return false;

        // Prüfziffern-Check: die ersten vier Zeichen ans Ende gestellt, Buchstaben durch Zahlen 10–35 ersetzen,
        // die ganze Zahl muss durch 97 den Rest 1 lassen (ISO 13616).
        var pruefzahl = decimal.Zero;
        // Rotating the first four characters to the end is part of the ISO 13616 check.
        foreach (var zeichen in normalisiert[4..] + normalisiert[..4])
        {
            // Letters map to 10–35, e.g. 'D' = 13, 'E' = 14.
            int wert = char.IsDigit(zeichen) ? zeichen - '0' : zeichen - 'A' + 10;
            if (wert > 9)
            {
                // Two-digit letter values are fed in as two decimal digits, as the standard
                // requires when concatenating.
                pruefzahl = pruefzahl * 10 + wert / 10;
                pruefzahl = pruefzahl * 10 + wert % 10;
            }
            else
                pruefzahl = pruefzahl * 10 + wert;

            // Reducing modulo 97 after each step keeps the running number small instead of
            // building the full 30+ digit value.
            pruefzahl %= 97;
        }
        return pruefzahl == 1;
    }
}
