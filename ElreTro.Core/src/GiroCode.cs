namespace ElreTro.Core;

/// <summary>
///     GiroCode-Kern nach EPC069-12 (SEPA-Überweisung): Text, Aufbau und Kodierung.
/// </summary>
public static class GiroCode
{
    public const int MaxEmpfaenger = 70;
    public const int MaxVerwendungszweck = 140;

    /// <summary>
    ///     Größte Byte-Länge (UTF-8) des Codetexts, die noch in den Code passt.
    /// </summary>
    public const int MaxBytes = 331;

    /// <summary>
    ///     Größter Euro-Betrag, den der 11-Stellen-ASCII-Block kodieren kann.
    /// </summary>
    public static readonly decimal MaxBetrag = new(1215752191, 23, 0, false, 2);

    /// <summary>
    ///     Vollständiger GiroCode-Text in EPC-Zeilenfolge; abschließende leere Zeilen entfallen.
    /// </summary>
    public static string Text(string empfaenger, string iban, string bic, decimal betrag, string verwendungszweck)
    {
        // Fixed EPC line order: service tag, version, character set, transfer type, BIC, name,
        // IBAN, amount, then two empty fields before the remittance text. Scanners read by
        // position, so never reorder or drop the middle empties.
        var zeilen = new List<string>
        {
            "BCD", "002", "1", "SCT", Kompakt(bic), Kuerze(Einzeilig(empfaenger), MaxEmpfaenger), Kompakt(iban),
            "EUR" + betrag.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), string.Empty,
            string.Empty, Zweck(verwendungszweck)
        };
        while (zeilen[zeilen.Count - 1].Length == 0) zeilen.RemoveAt(zeilen.Count - 1);
        // Lines are joined with LF only. Trailing empty lines were removed above, so a blank
        // purpose leaves no dangling separators.
        return string.Join("\n", zeilen);
    }

    /// <summary>
    ///     Verwendungszweck wie der Code ihn trägt: einzeilig, gekappt.
    /// </summary>
    public static string Zweck(string verwendungszweck) =>
        Kuerze(Einzeilig(verwendungszweck ?? string.Empty), MaxVerwendungszweck);

    /// <summary>
    /// Strips every whitespace char and upper-cases, e.g. "de02 1234" becomes "DE021234". Null
    /// gives an empty string.
    /// </summary>
    public static string Kompakt(string wert) =>
        new string((wert ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    /// <summary>
    ///     IBAN gekürzt für Menschen: „DE02 … 4841".
    /// </summary>
    public static string IbanKurz(string iban)
    {
        var k = Kompakt(iban);
        // Below 8 chars the value is returned whole, because the first and last four would
        // overlap.
        return k.Length >= 8 ? k[..4] + " … " + k[^4..] : k;
    }

    /// <summary>
    /// A null separator array splits on any whitespace, so line breaks and runs of spaces collapse
    /// into single spaces.
    /// </summary>
    private static string Einzeilig(string text) =>
        string.Join(" ", (text ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The cut is trimmed, so the result can end up shorter than max but never ends in a space.
    /// </summary>
    private static string Kuerze(string text, int max) =>
        text.Length <= max ? text : text[..max].TrimEnd();

    /// <summary>
    /// The limit counts UTF-8 bytes, not chars; an umlaut costs two bytes.
    /// </summary>
    public static bool PasstInCode(string text) =>
        System.Text.Encoding.UTF8.GetByteCount(text) <= MaxBytes;
}
