namespace ElreTro.Core;

/// <summary>
/// Ob eine Firmendatei zur Einspielung an diesem PC zugelassen ist, nebst dem Text dazu.
/// </summary>
public sealed record FirmenPruefung( bool Erlaubt, string Text )
{
    /// <summary>Der Standardfall: ohne Prüfung nimmt jeder PC die Datei.</summary>
    public static FirmenPruefung Passt { get; } = new( true, string.Empty );
}
