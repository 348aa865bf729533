/*
 * Resolves a fixed value for a data-sheet field from one of four sources chosen by FixQuelle: a
 * sender or customer property looked up by name through reflection, the literal Verweis text, or a
 * rule computed from the invoice. Every failure throws InvalidOperationException with a message
 * naming the bad entry: a missing customer, an unknown property, an unknown rule or an unknown
 * source. The result is always a string.
 */
using System.Globalization;
using System.Reflection;

namespace ElreTro.Core;

/// <summary>
/// Eine feste Vorgabe für ein Datenblatt-Feld, die nicht aus dem Beleg gelesen wird.
/// </summary>
public sealed class FixDefinition
{
    /// <summary>Woher der Wert kommt.</summary>
    public FixQuelle Quelle { get; set; }
    /// <summary>Schlüssel des Feldes im <see cref="FeldKatalog"/>.</summary>
    public string Feld { get; set; } = string.Empty;
    /// <summary>Je nach Quelle: Eigenschaftsname, wörtlicher Wert oder Berechnungsregel.</summary>
    public string Verweis { get; set; } = string.Empty;
}

/// <summary>
/// Löst <see cref="FixDefinition"/> gegen Stammdaten, Kunde und Beleg auf.
/// </summary>
public static class FixwertAufloeser
{
    /// <summary>
    /// Only the Kunde source needs a recognized customer, so a null kunde is fine for every other
    /// source. A Literal returns Verweis unchanged, even when it is empty.
    /// </summary>
    public static string Aufloesen(FixDefinition definition, Stammdaten absender, Kunde? kunde, Invoice beleg) =>
        definition.Quelle switch
        {
            FixQuelle.Stammdaten => StammdatenWert(absender, definition.Verweis),
            FixQuelle.Kunde => kunde is null
                ? throw new InvalidOperationException(
                    $"Fixwert für '{definition.Feld}' aus Kunden-Stamm, aber kein Kunde erkannt – bitte Kundeneintrag anlegen oder Feld anders zuweisen.")
                : KundenWert(kunde, definition.Verweis),
            FixQuelle.Literal => definition.Verweis,
            FixQuelle.Berechnet => BerechneterWert(definition.Verweis, beleg),
            _ => throw new InvalidOperationException($"Unbekannte Fixwert-Quelle: {definition.Quelle}"),
        };

    private static string StammdatenWert(Stammdaten absender, string verweis)
    {
        // GetProperty matches public properties by exact, case-sensitive name, so the spelling in
        // Verweis must match the property name exactly.
        var info = typeof(Stammdaten).GetProperty(verweis)
            ?? throw new InvalidOperationException($"Unbekanntes Stammdatenfeld '{verweis}' – bitte Feldnamen prüfen.");
        // A null property value becomes an empty string. Any other value goes through its own
        // ToString, so numbers follow the current culture.
        return info.GetValue(absender)?.ToString() ?? string.Empty;
    }

    private static string KundenWert(Kunde kunde, string verweis)
    {
        // Uses the same exact-name reflection lookup as for the sender, here against the
        // customer's properties.
        var info = typeof(Kunde).GetProperty(verweis)
            ?? throw new InvalidOperationException($"Unbekanntes Kunden-Stammdatenfeld '{verweis}' – bitte Feldnamen prüfen.");
        return info.GetValue(kunde)?.ToString() ?? string.Empty;
    }

    private static string BerechneterWert(string regel, Invoice beleg)
    {
        // This is the only known rule, and its name is compared without regard to case. The
        // invariant culture keeps the yyyy-MM-dd form on any machine.
        if (string.Equals(regel, "RechnungsdatumAlsLieferdatum", StringComparison.OrdinalIgnoreCase))
            return beleg.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Any other rule name throws rather than quietly leaving the field empty.
        throw new InvalidOperationException($"Unbekannte Berechnungsregel '{regel}'.");
    }
}
