namespace ElreTro.Betrieb;

/// <summary>Ein Hinweis zu einer Position – kein Halt: die Rechnung wird geschrieben, der Mensch entscheidet.</summary>
/// <param name="Nummer">Die Nummer der Position.</param>
/// <param name="Art">Die Art der Warnung ("Betrag", "Bezeichnung", "Menge", "Rechnung").</param>
/// <param name="Meldung">Der lesbare Text der Warnung.</param>
public sealed record PositionsWarnung(int Nummer, string Art, string Meldung);
