namespace ElreTro.Pipeline;

/// <summary>
/// Was über das Belegarchiv bekannt ist: der Ordner, die Anzahl der Einträge, der Belege,
/// der noch wartenden und der defekten, der zuletzt vermerkte Prüflauf und die letzte
/// Übernahme. Tut nichts am Archiv.
/// </summary>
public sealed record ArchivUeberblick(
    string Ordner,
    int Eintraege,
    int Belege,
    int Wartend,
    int Defekt,
    DateTimeOffset? ZuletztGeprueft,
    bool? ZuletztInOrdnung,
    string? ZuletztErgebnis,
    string? ZuletztBericht,
    DateTimeOffset? UebernahmeAm,
    int UebernahmeAnzahl);
