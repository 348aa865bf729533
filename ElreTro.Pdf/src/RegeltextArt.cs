namespace ElreTro.Pdf;

/// <summary>
/// Die Herkunft eines Regeltextes.
/// </summary>
public enum RegeltextArt
{
    /// <summary>
    /// Der Text der KoSIT.
    /// </summary>
    Kosit,

    /// <summary>
    /// Ein eigener Text.
    /// </summary>
    Eigen,

    /// <summary>
    /// Ein Mustertext.
    /// </summary>
    Muster,

    /// <summary>
    /// Der Originaltext.
    /// </summary>
    Original,
}
