namespace ElreTro.Betrieb;

/// <summary>Die geklärte Stelle eines Klicks: das Feld, der vorgeschlagene Wert, die gelesene Zeile und die
/// Markierung auf dem Beleg.</summary>
public sealed record KlickAuswahl(string Feld, string Vorschlag, string Zeile, Markierung Stelle);
