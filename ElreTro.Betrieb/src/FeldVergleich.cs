namespace ElreTro.Betrieb;

/// <summary>Ein Feld im Soll-Ist-Vergleich: der erwartete und der gelesene Wert und ob sie übereinstimmen.</summary>
public sealed record FeldVergleich(string Feld, string Soll, string Ist, bool Treffer);
