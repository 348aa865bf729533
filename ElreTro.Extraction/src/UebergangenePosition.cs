namespace ElreTro.Extraction;

/// <summary>Eine Position, die bei der Auslese übergangen wurde.</summary>
public sealed record UebergangenePosition(
    int Seite,
    double X,
    double Y,
    string Nummer,
    string Bezeichnung,
    string Langtext,
    string Einheit,
    decimal? Menge,
    int NachIndex,
    UebergangenerRahmen Rahmen,
    IReadOnlyList<string> Zeilen);
