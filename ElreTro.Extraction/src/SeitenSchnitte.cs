/*
 * Holds one integer set and two integer-to-integer maps, with no logic.
 */
namespace ElreTro.Extraction;

internal sealed class SeitenSchnitte
{
    public HashSet<int> Weg { get; } = [];
    public Dictionary<int, int> Anfang { get; } = [];
    public Dictionary<int, int> Ende { get; } = [];
}
