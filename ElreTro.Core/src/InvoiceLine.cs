namespace ElreTro.Core;

/// <summary>
/// Zeilen-Berechnung: <c>GelesenesNetto</c> (vom Lesen gesetzt), sonst Rechnen –
/// mit <c>BetragIstNull</c> (Stringkonvention <c>""</c>=0 explizit).
/// Einheitspreise mit Rundungserkennung; <c>NettoEinzelpreis</c> aus <c>PositionsNetto</c>.
/// </summary>
public sealed class InvoiceLine
{
    public string Position { get; set; } = string.Empty;
    public string GedruckteNummer { get; set; } = string.Empty;
    public string Bezeichnung { get; set; } = string.Empty;
    public string ArtikelNummer { get; set; } = string.Empty;
    public string Beschreibung { get; set; } = string.Empty;
    public string Einheit { get; set; } = "Stk";
    /// <summary>
    /// Menge feeds both PositionsNetto and NettoEinzelpreis; a value of 0 switches the unit price
    /// to the Einzelpreis fallback.
    /// </summary>
    public decimal Menge { get; set; }
    public decimal Preiseinheit { get; set; } = 1m;
    public decimal Einzelpreis { get; set; }
    public decimal Steuersatz { get; set; }
    public Steuerkategorie? Steuerkategorie { get; set; }
    /// <summary>True = Ersatzposition.</summary>
    public bool IstErsatz { get; set; }
    public string Gtin { get; set; } = string.Empty;
    public string Warentarifnummer { get; set; } = string.Empty;
    public string Ursprungsland { get; set; } = string.Empty;
    /// <summary>Vom Lesen gesetzt: zeilenweises Netto wie aus BG-25-&lt;Betrag&gt; gelesen (ggf. negativ).</summary>
    public decimal GelesenesNetto { get; set; }
    /// <summary>True, wenn das BG-25-Pflicht-&lt;Betrag&gt; "" (=0) war – bewusst 0,00 (Stringkonvention).</summary>
    public bool BetragIstNull { get; set; }

    /// <summary>Zeilen-Nettobetrag (BT-131, ggf. negativ): gelesen oder Rechnung.</summary>
    public decimal PositionsNetto => GelesenesNetto != 0m
        ? GelesenesNetto
        : (BetragIstNull ? 0m : Math.Round(Menge * Einzelpreis, 2, MidpointRounding.AwayFromZero));

    /// <summary>
    /// BT-146 Netto-Einzelpreis (nie 0 als Wert erfinden):
    /// Menge != 0 → PreisZuBetrag(PositionsNetto, Menge); sonst BT-132-Fallback.
    /// </summary>
    public decimal NettoEinzelpreis => Menge != 0m ? PreisZuBetrag(PositionsNetto, Menge) : Einzelpreis;

    /// <summary>
    /// Einheitspreis-Rundung: bevorzugt 2 Nkst – aber nur genommen, wenn sie Betrag
    /// MIT menge exakt reproduziert; sonst 4 Nkst. Menge 0 → 0.
    /// </summary>
    public static decimal PreisZuBetrag(decimal betrag, decimal menge)
    {
        // Menge 0 returns 0 here; NettoEinzelpreis never reaches this case because it falls back
        // to Einzelpreis when Menge is 0.
        if (menge == 0m) return 0m;
        decimal genau = betrag / menge, r4 = Math.Round(genau, 4, MidpointRounding.AwayFromZero);
        // r2 is rounded from r4, not from the exact quotient, so both roundings share the same
        // AwayFromZero step at four decimals.
        decimal r2 = Math.Round(r4, 2, MidpointRounding.AwayFromZero);
        // The two-decimal price is kept only if it reproduces the amount exactly; e.g. 10.00 / 3
        // gives r2 3.33, 3 × 3.33 = 9.99 ≠ 10.00, so r4 3.3333 is returned.
        return Math.Round(menge * r2, 2, MidpointRounding.AwayFromZero) == betrag ? r2 : r4;
    }
}
