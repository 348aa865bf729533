using ElreTro.Core;

namespace ElreTro.Betrieb;

/// <summary>
/// Eine Position, wie das Prüffenster sie zeigt: die gelesenen oder von Hand gesetzten Werte,
/// ihre Stellen im Beleg, ihre Kennung im Korrektur-Protokoll und woher sie stammt.
/// </summary>
public sealed record PruefPosition(int Nummer, string ArtikelNummer, string Bezeichnung, string Beschreibung,
    decimal Menge, decimal Gesamt, Markierung? Stelle, IReadOnlyList<Markierung>? Stellen, string Merkmale,
    string Einheit, decimal? Steuersatz, string Id, PositionsHerkunft Herkunft, decimal? Einzelpreis = null,
    decimal? Rabatt = null, string GedrucktNr = "", Steuerkategorie? Steuerkategorie = null, decimal Preiseinheit = 1m)
{
    /// <summary>Die Stellen im Beleg; ohne Stelle (von Hand angelegt) eine leere Liste.</summary>
    public IReadOnlyList<Markierung> Stellen { get; init; } = Stellen ?? [];
}
