using System.Globalization;

namespace ElreTro.Core;

/// <summary>
/// Die Zahlungsdaten für den Überweisungs-Code (GiroCode).
/// </summary>
public sealed record BezahlCodeInhalt(string Empfaenger, string Iban, string Bic,
    decimal Betrag, string Verwendungszweck, IReadOnlyList<string> Skonto)
{
    /// <summary>Der Inhalt des GiroCodes.</summary>
    public string GiroCodeText => GiroCode.Text(Empfaenger, Iban, Bic, Betrag, Verwendungszweck);

    /// <summary>Kurzzeile für die Anzeige, deutsch gesetzt.</summary>
    public string Kurz => $"{Betrag.ToString("N2", BezahlCodeRegeln.De)} € an {GiroCode.IbanKurz(Iban)}, „{Verwendungszweck}“";

    /// <summary>Der Betrag als Anzeigetext.</summary>
    public string BetragText => Betrag.ToString("N2", BezahlCodeRegeln.De) + " EUR";
}

/// <summary>
/// Der Platz des Codes auf dem Beleg: Links, Oben und Größe.
/// </summary>
public sealed record BezahlCodePlatz(double Links, double Oben, double Groesse);

/// <summary>
/// Der Wert des BezahlCode-Profilfeldes: <b>aus</b> oder ein <see cref="Platz"/>.
/// </summary>
/// <param name="Aus">Der Code ist abgeschaltet.</param>
/// <param name="Platz">Der Platz des Codes auf dem Beleg.</param>
public sealed record BezahlCodeBeleg(bool Aus, BezahlCodePlatz? Platz)
{
    /// <summary>Der Feldname im Profil.</summary>
    public const string Feld = "BezahlCode";

    /// <summary>Der Profilfeldwert: „aus“, leer oder „Links;Oben;Größe“.
    /// </summary>
    public string Wert => Aus
        ? "aus"
        : Platz is null ? string.Empty
            : string.Create(CultureInfo.InvariantCulture, $"{Platz.Links:0.#};{Platz.Oben:0.#};{Platz.Groesse:0.#}");

    /// <summary>Liest den Profilfeldwert — <c>null</c>, wenn er nicht lesbar ist.
    /// </summary>
    public static BezahlCodeBeleg? Lies(string? wert)
    {
        // Only the exact lowercase "aus" switches off; "Aus" falls through to number parsing and
        // fails.
        if (string.Equals(wert, "aus", StringComparison.Ordinal))
            return new BezahlCodeBeleg(Aus: true, Platz: null);
        // A null or empty value yields one unparsable piece and therefore returns null; an empty
        // Wert does not read back.
        var stuecke = (wert ?? string.Empty).Split(';')
            .Select(t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var z) ? (double?)z : null).ToList();
        // Exactly three numbers are required; "z is not >= 0" rejects both failed parses (null)
        // and negatives, and NaN, since it is not >= 0. Example: "12,5;3;20" is rejected because
        // "12,5" does not parse with the invariant culture.
        return stuecke.Count != 3 || stuecke.Any(z => z is not >= 0)
            ? null
            : new BezahlCodeBeleg(Aus: false, new BezahlCodePlatz(stuecke[0]!.Value, stuecke[1]!.Value, stuecke[2]!.Value));
    }
}
