using System.Collections.Generic;

namespace ElreTro.Betrieb;

/// <summary>
/// Ergebnis des Eingabe-Checks: <see cref="Fehler"/> sind die Eingabe-Fehler,
/// <see cref="Nacharbeit"/> trägt die Nacharbeit der Positionen.
/// </summary>
public sealed record EingabeErgebnis(
    IReadOnlyList<string> Fehler,
    NacharbeitErgebnis? Nacharbeit = null);
