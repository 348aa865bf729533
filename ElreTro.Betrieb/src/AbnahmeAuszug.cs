namespace ElreTro.Betrieb;

/// <summary>
/// Eine praegnante Position: Nummer, Bezeichnung, Betrag, Differenz und Meldung.
/// </summary>
public sealed record PraegnantePosition(
    int Nummer,
    string Bezeichnung,
    decimal Betrag,
    decimal Differenz,
    string Meldung);

/// <summary>
/// Ein Aktionsangebot: die <paramref name="Aktion"/>, ihr <paramref name="Text"/>,
/// eine <paramref name="Warnung"/> und ein optionaler <paramref name="Kurz"/>-Text.
/// </summary>
public sealed record AktionsAngebot(
    BelegAktion Aktion,
    string Text,
    string Warnung,
    string Kurz = "");

/// <summary>
/// Ergebnis einer Stimmt-Probe: Fehler, ob es das Layout betrifft, und ein Hinweis.
/// </summary>
public sealed record StimmtErgebnis(
    string Fehler,
    bool FuersLayout,
    string Hinweis);
