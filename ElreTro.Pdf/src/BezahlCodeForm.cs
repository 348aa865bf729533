namespace ElreTro.Pdf;

/// <summary>
/// Die Form des Bezahlcodes.
/// </summary>
public enum BezahlCodeForm
{
    /// <summary>
    /// Als Kopfband.
    /// </summary>
    Kopfband,

    /// <summary>
    /// Quer.
    /// </summary>
    Quer,

    /// <summary>
    /// Unten.
    /// </summary>
    Unten,

    /// <summary>
    /// Rechts.
    /// </summary>
    Rechts,

    /// <summary>
    /// Fuer das Handy.
    /// </summary>
    Handy,
}
