namespace ElreTro.Pdf;

/// <summary>
/// Die Farbe des Bezahlcodes.
/// </summary>
public enum BezahlCodeFarbe
{
    /// <summary>
    /// Schwarz.
    /// </summary>
    Schwarz,

    /// <summary>
    /// Weiss.
    /// </summary>
    Weiss,

    /// <summary>
    /// Grau.
    /// </summary>
    Grau,
}
