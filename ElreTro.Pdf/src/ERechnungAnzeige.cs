using System.Globalization;

namespace ElreTro.Pdf;

/// <summary>
///      Formatiert E-Rechnungs-Werte für die Anzeige in der Zugferd-Seite und der Vorschau.
///      Die Werte selbst werden unverändert aus dem EN16931-Kern übernommen.
/// </summary>
public static class ERechnungAnzeige
{
    /// <summary>
    /// Fixed German culture so output does not depend on the thread culture; "N2" gives 1234.5 as
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    ///      Betrag mit zwei Nachkommastellen und Währung, sonst leer.
    ///      </summary>
    /// <param name="betrag">Betrag</param>
    /// <param name="waehrung">Währungscode</param>
    /// <returns>Formatierter Betrag oder leer.</returns>
    public static string Geld(decimal? betrag, string waehrung = "EUR")
        => betrag.HasValue ? $"{betrag.Value.ToString("N2", De)} {Waehrungszeichen(waehrung)}" : string.Empty;

    /// <summary>
    ///      Preis mit bis zu vier Nachkommastellen und Währung, sonst leer.
    ///      </summary>
    /// <param name="betrag">Preis</param>
    /// <param name="waehrung">Währungscode</param>
    /// <returns>Formatierter Preis oder leer.</returns>
    public static string Preis(decimal? betrag, string waehrung = "EUR")
        => betrag.HasValue ? $"{betrag.Value.ToString("#,##0.00##", De)} {Waehrungszeichen(waehrung)}" : string.Empty;

    /// <summary>
    ///      Preis im Klartext: Listenpreis abzüglich des Rabatts in Prozent. Ohne Listenpreis, ohne Einzelpreis oder bei Rabatt ≤ 0 leer.<para />
    /// Wird weder gerechnet noch nachgerechnet: Einzelpreis und Listenpreis sind die Werte der Datei, der Prozentsatz wird daraus auf zwei Stellen gerundet.
    /// </summary>
    /// <param name="p">Position.</param>
    /// <param name="waehrung">Währungscode.</param>
    /// <returns>Formatierter Preis oder leer.</returns>
    public static string Rabatt(ERechnungBelegPosition p, string waehrung = "EUR")
    {
        // Without both prices there is nothing to compare. A list price ≤ 0 would divide by zero,
        // and a unit price at or above the list price means no discount.
        if (p.Listenpreis is not { } laut || p.Einzelpreis is not { } netto || laut <= 0 || netto >= laut) return string.Empty;
        // Example: list price 10, unit price 8.5 gives 100 × (1 − 0.85) = 15.00 %.
        decimal prozent = Math.Round(100m * (1m - netto / laut), 2, MidpointRounding.AwayFromZero);
        // A very small difference can round to 0 %, which also yields an empty string rather than
        // "0 % Rabatt".
        return prozent > 0 ? $"Listenpreis {Preis(laut, waehrung)}, abzüglich {prozent.ToString("0.##", De)} % Rabatt" : string.Empty;
    }

    /// <summary>
    ///      Menge ohne feste Nachkommastellen, sonst leer.
    ///      </summary>
    /// <param name="menge">Menge</param>
    /// <returns>Formatierte Menge oder leer.</returns>
    public static string Menge(decimal? menge) => menge.HasValue ? menge.Value.ToString("#,##0.####", De) : string.Empty;

    /// <summary>
    ///      Steuersatz mit Prozentzeichen, sonst leer.
    ///      </summary>
    /// <param name="satz">Steuersatz</param>
    /// <returns>Formatierter Steuersatz oder leer.</returns>
    public static string Satz(decimal? satz) => satz.HasValue ? $"{satz.Value.ToString("0.##", De)} %" : string.Empty;

    /// <summary>
    ///      Datum im deutschen Format, sonst leer.
    ///      </summary>
    /// <param name="datum">Datum</param>
    /// <returns>Formatiertes Datum oder leer.</returns>
    public static string Datum(DateTime? datum) => datum?.ToString("dd.MM.yyyy", De) ?? string.Empty;

    /// <summary>
    /// Only EUR, in any case, becomes the euro sign. Every other code is shown exactly as passed.
    /// </summary>
    private static string Waehrungszeichen(string waehrung) => waehrung.Equals("EUR", StringComparison.OrdinalIgnoreCase) ? "€" : waehrung;

    /// <summary>
    ///      Bezeichnung der Umsatzsteuer-Kategorie (EN16931) in Worten.
    ///      </summary>
    /// <param name="code">Kategorie-Code</param>
    /// <returns>Bezeichnung oder der Code selbst.</returns>
    public static string Kategorie(string code) => code switch {
        "S" => "Normalsatz",
        "Z" => "Satz 0 %",
        "E" => "steuerfrei",
        "AE" => "Steuerschuldnerschaft des Empfängers",
        "K" => "innergemeinschaftliche Lieferung",
        "G" => "Ausfuhr",
        "O" => "nicht steuerbar",
        "L" => "Kanarische Inseln",
        "M" => "Ceuta und Melilla",
        _ => code,
    };

    /// <summary>
    ///      Angabe zur Umsatzsteuer: bei Regelbesteuerung der Satz, sonst die Kategorie (und der Satz, falls vorhanden).
    ///      </summary>
    /// <param name="kategorie">Umsatzsteuer-Kategorie-Code</param>
    /// <param name="satz">Steuersatz</param>
    /// <returns>Formatierter Text oder leer.</returns>
    public static string Steuer(string kategorie, decimal? satz)
    {
        // An empty category is treated like the standard rate, so only the rate is shown. A
        // missing rate then yields an empty string.
        if (kategorie is "S" or "")
            return Satz(satz);
        // A missing or zero rate shows the category in words. A nonzero rate is followed by the
        // raw code, not the wording.
        return !satz.HasValue || satz.GetValueOrDefault() == 0 ? Kategorie(kategorie) : $"{Satz(satz)} {kategorie}";
    }
}
