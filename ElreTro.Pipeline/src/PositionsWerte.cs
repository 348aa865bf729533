/*
 * Immutable values for one numbered position: omitted text defaults to empty strings, while
 * quantity and amount stay null when unset.
 */
namespace ElreTro.Pipeline;

public sealed record PositionsWerte(
    int Nummer,
    string Bezeichnung = "",
    string Beschreibung = "",
    decimal? Menge = null,
    decimal? Betrag = null);
