using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>Die Regel, die die gewählte Stelle einlesen wird – fertig als Vorlagen-Eintrag, und mit dem Ergebnis
/// des Gegentests.</summary>
public sealed record VorlagenVorschlag(string Feld, string Vorlage, TemplateRegion? Region, string Beschreibung,
    GegentestErgebnis Gegentest, int NeuAnders, HinweisStufe Stufe, string? Hinweis, string? Fehler,
    KorrekturUrsache Ursache = KorrekturUrsache.AndereStelle, string? LexikonLabel = null)
{
    /// <summary>Ohne Fehler und mit einer Region oder einem Lexikon-Label lässt sich der Vorschlag übernehmen.</summary>
    public bool Moeglich => Fehler is null && (Region is not null || LexikonLabel is not null);

    /// <summary>Die Belege, die der Gegentest mit der neuen Regel anders liest.</summary>
    public IReadOnlyList<GegentestAbweichung> NeuAndersBelege { get; init; } = [];
    /// <summary>
    /// Defaults to true, so a proposal built without setting it is treated as covering variants.
    /// </summary>
    public bool MitVarianten { get; init; } = true;

    /// <summary>
    /// Defaults to false, so proposals are final unless marked otherwise.
    /// </summary>
    public bool Vorlaeufig { get; init; }
}
