namespace ElreTro.Betrieb;

/// <summary>
/// Eine Behebung: <paramref name="Text"/>, das <paramref name="Ziel"/> und der
/// <paramref name="Knopf"/> der Gegenseite.
/// </summary>
public sealed record Behebung(string Text, UebersichtZiel Ziel, string Knopf)
{
    /// <summary>
    /// Set only via initializer; defaults to false, but still counts toward record equality.
    /// </summary>
    public bool ImFenster { get; init; }
}
