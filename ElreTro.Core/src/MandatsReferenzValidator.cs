/*
 * Checks a mandate reference and returns a German message for the first rule it breaks, or null
 * when it passes. IstGueltig turns that result into a bool.
 */
namespace ElreTro.Core;

public static class MandatsReferenzValidator
{
    private const string Sonderzeichen = "/-?:().,'+";

    public static string? Pruefe(string? referenz)
    {
        if (string.IsNullOrWhiteSpace(referenz))
        {
            return "Bitte eine Mandatsreferenz eingeben.";
        }
        string value = referenz.Trim();
        if (value.Length > 35)
        {
            return $"Die Mandatsreferenz ist {value.Length} Zeichen lang, erlaubt sind höchstens 35.";
        }
        if (value.Contains(' '))
        {
            return "Die Mandatsreferenz darf keine Leerzeichen enthalten.";
        }
        // Collects each character outside ASCII letters, digits and Sonderzeichen, once each, so
        // umlauts or tabs are named; "Ä1Ä" lists only "Ä".
        char[] unerlaubt = value.Where((char c) => !((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) && !Sonderzeichen.Contains(c)).Distinct().ToArray();
        if (unerlaubt.Length != 0)
        {
            return "Nicht erlaubte Zeichen in der Mandatsreferenz: " + string.Join(" ", unerlaubt) + " (erlaubt: A–Z, a–z, 0–9 und / - ? : ( ) . , ' +, keine Umlaute).";
        }
        // The slash rules run only after the character check, so "A//B" gets this far and fails
        // here.
        if (value.StartsWith('/') || value.EndsWith('/') || value.Contains("//"))
        {
            return "Die Mandatsreferenz darf nicht mit „/“ beginnen oder enden und kein „//“ enthalten.";
        }

        return null;
    }

    public static bool IstGueltig(string? referenz) => Pruefe(referenz) == null;
}
