namespace ElreTro.Extraction;

/// <summary>
/// Die drei Beträge einer Abrechnungszeile: Netto, Umsatzsteuer und Brutto,
/// jeweils mit dem Wort auf dem Beleg, aus dem der Betrag gelesen wurde.
/// </summary>
public sealed record AbrechnungsDreier(decimal Netto, decimal Steuer, decimal Brutto,
    TextWort? NettoWort, TextWort? SteuerWort, TextWort? BruttoWort)
{
    /// <summary>Kein Posten bringt Umsatzsteuer ein: Netto und Brutto fallen damit zusammen.</summary>
    public bool OhneSteuer { get; init; }

    /// <summary>
    /// Stimmen die Beträge in sich? Netto muss belegt sein, die Steuer ebenso, außer es
    /// fällt keine an; Netto und Steuer ergeben bis auf zwei Cent den Bruttobetrag.
    /// </summary>
    public bool Stimmig => NettoWort is not null
                         && (SteuerWort is not null || OhneSteuer)
                         && Math.Abs(Netto + Steuer - Brutto) <= 0.02m;

    /// <summary>
    /// Tax-free line: gross equals net and the same word stands for both amounts, so the sum check
    /// passes with no tax word, e.g. 100 + 0 = 100.
    /// </summary>
    internal static AbrechnungsDreier NurNetto(decimal netto, TextWort wort) =>
        new(netto, 0m, netto, wort, null, wort) { OhneSteuer = true };
}
