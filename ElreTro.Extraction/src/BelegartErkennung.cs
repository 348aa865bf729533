namespace ElreTro.Extraction;

/// <summary>
/// Ergebnis der Belegart-Erkennung: die Belegart, ein Konfidenzwert (0–1) und ein kurzer Herkunftshinweis.
/// </summary>
public sealed class BelegartErkennung
{
    /// <summary>
    /// Confidence is between 0 and 1; the values used are 1.0 for a clear title, 0.9 for an invoice
    /// keyword and 0.3 for the default.
    /// </summary>
    public BelegartErkennung(Core.Belegart belegart, double konfidenz, string herkunft)
    {
        Belegart = belegart;
        Konfidenz = konfidenz;
        Herkunft = herkunft;
    }

    public Core.Belegart Belegart { get; }

    public double Konfidenz { get; }

    public string Herkunft { get; }
}
