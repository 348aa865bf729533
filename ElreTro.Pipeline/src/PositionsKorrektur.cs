/*
 * Immutable record pairing a position number with a correction action, compared by value rather
 * than by reference.
 */
namespace ElreTro.Pipeline;

public sealed record PositionsKorrektur(int Nummer, PositionsKorrekturAktion Aktion);
