/*
 * Immutable record of four flags, two string collections and a count, changed only by copying it
 * with `with`.
 */
namespace ElreTro.Betrieb;

public sealed record PruefLage
{
    public bool Laedt { get; init; }
    public bool VorschauAktiv { get; init; }
    public bool KopfVerglichen { get; init; }
    public bool PositionenVerglichen { get; init; }
    public IReadOnlyCollection<string> Gesehen { get; init; } = Array.Empty<string>();
    public int Lesarten { get; init; }
    public IReadOnlyCollection<string> Eingetragen { get; init; } = Array.Empty<string>();

    /// <summary>
    /// One shared start value, with every flag false, both collections empty and Lesarten zero.
    /// </summary>
    public static PruefLage Frisch { get; } = new();
}
