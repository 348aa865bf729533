namespace ElreTro.Pdf;

/// <summary>
///      E-Rechnungs-Inhalt eines zugferd:-Anhangs fuer die Anzeige in der Zugferd-Seite. Werte unveraendert aus dem EN16931-Kern.
/// </summary>
public sealed class ERechnungBeleg
{
    /// <summary>
    ///      Syntax.
    ///      CII oder UBL
    /// </summary>
    public string Syntax { get; init; } = string.Empty;

    /// <summary>
    ///      Kennung.
    ///      </summary>
    public string Kennung { get; init; } = string.Empty;

    /// <summary>
    ///      Nummer.
    ///      </summary>
    public string Nummer { get; init; } = string.Empty;

    /// <summary>
    ///      Typcode.
    ///      </summary>
    public string Typcode { get; init; } = string.Empty;

    /// <summary>
    ///      Belegart: Rechnung oder Gutschrift (aus Typcode und Kreditrechnungs-Kennzeichen).
    ///      </summary>
    public string Belegart { get; init; } = "Rechnung";

    /// <summary>Die Kennung enthält die XRechnung-Spezifikation.</summary>
    public bool IstXRechnung => Kennung.Contains("urn:xeinkauf.de:kosit:xrechnung", StringComparison.Ordinal);

    /// <summary>
    ///      Datum.
    ///      </summary>
    public DateTime? Datum { get; init; }

    /// <summary>
    ///      Faelligkeit.
    ///      </summary>
    public DateTime? Faelligkeit { get; init; }

    /// <summary>
    ///      Leistungsdatum.
    ///      </summary>
    public DateTime? Leistungsdatum { get; init; }

    /// <summary>
    ///      Waehrung.
    ///      </summary>
    public string Waehrung { get; init; } = "EUR";

    /// <summary>
    ///      Verkaeufer.
    ///      </summary>
    public ERechnungBelegPartei Verkaeufer { get; init; } = new();

    /// <summary>Kaeufer.</summary>
    public ERechnungBelegPartei Kaeufer { get; init; } = new();

    /// <summary>Liefer- oder Empfangsanschrift, falls vorhanden.</summary>
    public ERechnungBelegPartei? Lieferanschrift { get; init; }

    /// <summary>
    ///      Positionen.
    ///      </summary>
    public IReadOnlyList<ERechnungBelegPosition> Positionen { get; init; } = [];

    /// <summary>Positionssumme (BT-106 ).</summary>
    public decimal? Positionssumme { get; init; }

    /// <summary>
    ///      Zu-/Abschlaege.
    ///      </summary>
    public IReadOnlyList<ERechnungBelegZuAbschlag> ZuAbschlaege { get; init; } = [];

    /// <summary>Summe der Zuschläge (BT-108).</summary>
    public decimal? Zuschlaege { get; init; }

    /// <summary>Summe der Abschläge (BT-107).</summary>
    public decimal? Abschlaege { get; init; }

    /// <summary>
    ///      Netto.
    ///      </summary>
    public decimal? Netto { get; init; }

    /// <summary>
    ///      Steuer.
    ///      </summary>
    public decimal? Steuer { get; init; }

    /// <summary>
    ///      Steuern.
    ///      </summary>
    public IReadOnlyList<ERechnungBelegSteuer> Steuern { get; init; } = [];

    /// <summary>
    ///      Brutto.
    ///      </summary>
    public decimal? Brutto { get; init; }

    /// <summary>
    ///      Vorauszahlung.
    ///      </summary>
    public decimal? Vorauszahlung { get; init; }

    /// <summary>
    ///      Rundung.
    ///      </summary>
    public decimal? Rundung { get; init; }

    /// <summary>
    ///      Zahlbetrag.
    ///      </summary>
    public decimal? Zahlbetrag { get; init; }

    /// <summary>
    ///      Zahlungen.
    ///      </summary>
    public IReadOnlyList<ERechnungBelegZahlung> Zahlungen { get; init; } = [];

    /// <summary>
    ///      Zahlungsbedingung.
    ///      </summary>
    public string Zahlungsbedingung { get; init; } = string.Empty;

    /// <summary>
    ///      Verwendungszweck.
    ///      </summary>
    public string Verwendungszweck { get; init; } = string.Empty;

    /// <summary>
    ///      Leitweg.
    ///      </summary>
    public string Leitweg { get; init; } = string.Empty;

    /// <summary>
    ///      Referenzen.
    ///      </summary>
    public IReadOnlyList<(string Art, string Wert)> Referenzen { get; init; } = [];

    /// <summary>
    ///      Hinweise.
    ///      </summary>
    public IReadOnlyList<string> Hinweise { get; init; } = [];

    /// <summary>Beginn des Leistungszeitraums (BG-14).</summary>
    public DateTime? LeistungVon { get; init; }

    /// <summary>Ende des Leistungszeitraums (BG-14).</summary>
    public DateTime? LeistungBis { get; init; }
}
