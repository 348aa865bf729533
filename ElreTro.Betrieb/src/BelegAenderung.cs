namespace ElreTro.Betrieb;

/// <summary>
/// Eine Änderung an einem Beleg: die <see cref="Art"/>, das berührte Feld
/// <see cref="Feld"/>, die <see cref="Nummer"/> mit ihrem <see cref="Text"/> und
/// optional <see cref="Nr"/> (leer, wenn nicht gesetzt).
/// </summary>
public sealed record BelegAenderung(
    AenderungsArt Art,
    string Feld,
    int Nummer,
    string Text,
    string Nr = "");
