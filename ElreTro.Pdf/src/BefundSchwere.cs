namespace ElreTro.Pdf;

/// <summary>
/// Die Schwere eines Befunds.
/// </summary>
public enum BefundSchwere
{
    /// <summary>
    /// Ein fataler Befund.
    /// </summary>
    Fatal,

    /// <summary>
    /// Eine Warnung.
    /// </summary>
    Warnung,
}
