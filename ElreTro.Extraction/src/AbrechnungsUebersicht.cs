namespace ElreTro.Extraction;

/// <summary>
/// Die Abrechnungsübersicht eines Belegs: Gesamtbeträge, eigene Beträge und die
/// bereits abgezogenen Vorrechnungen, aus denen sich der Rest ergibt.
/// </summary>
public sealed class AbrechnungsUebersicht
{
    public AbrechnungsDreier Gesamt { get; init; }
    public AbrechnungsDreier Eigene { get; init; }
    /// <summary>Das Wort des Zahlbetrags auf dem Beleg, sofern gefunden.</summary>
    public TextWort? Zahlbetrag { get; init; }
    public decimal Steuersatz { get; init; }
    public List<AbgezogeneRechnung> Vorige { get; } = new();
    public bool NurDieserAbschlag { get; init; }

    /// <summary>
    /// Remaining amounts subtract every prior invoice from the overall totals; with no prior
    /// invoices they equal the totals, e.g. 1000 net minus 300 and 200 leaves 500.
    /// </summary>
    public decimal RestNetto => Gesamt.Netto - Vorige.Sum(v => v.Werte.Netto);
    public decimal RestSteuer => Gesamt.Steuer - Vorige.Sum(v => v.Werte.Steuer);
    public decimal RestBrutto => Gesamt.Brutto - Vorige.Sum(v => v.Werte.Brutto);
}
