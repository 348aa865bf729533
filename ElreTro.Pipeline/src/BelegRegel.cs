namespace ElreTro.Pipeline;

using ElreTro.Extraction;

/// <summary>Eine Layout-Regel fuer einen Belegtyp. Sie gilt fuer das
/// LAYOUT des Belegs, nicht fuer einen einzelnen Wert einer PDF.</summary>
public sealed record BelegRegel
{
    /// <summary>
    /// Only the member matching Art is read; the others stay null and are ignored when the rule is
    /// applied.
    /// </summary>
    public BelegRegelArt Art { get; init; }
    public string Text { get; init; } = string.Empty;
    public SummenzeilenRegel? Summenzeile { get; init; }
    public SummenzeilenZuordnung? Zuordnung { get; init; }
    public SteuerRegel? Steuer { get; init; }
    public PositionsRegel? Zeilenregel { get; init; }
    public bool? Brutto { get; init; }
    public string? Zahlformat { get; init; }
    /// <summary>
    /// Keys are stored as given; existing template keys are normalised before these are merged over
    /// them.
    /// </summary>
    public Dictionary<string, decimal>? Kennzeichen { get; init; }
    /// <summary>
    /// Required for the two area kinds, since Schluessel dereferences it with a null-forgiving
    /// operator.
    /// </summary>
    public SperrBereich? Bereich { get; init; }
    public TabellenFassung? Tabelle { get; init; }

    /// <summary>Name der Regel fuer die Speicherung: zwei Regeln desselben
    /// Typs mit verschiedenen Beschriftungen bzw. verschiedenen Bereichen
    /// duerfen nicht dieselbe Speicherzeile miteinander tauschen.</summary>
    public string Schluessel => Art switch
    {
        BelegRegelArt.Summenzeile => $"Summenzeile|{Summenzeile?.Beschriftung}",
        BelegRegelArt.SummenzeilenZuordnung => $"Summenzeile|{Zuordnung?.Beschriftung}",
        BelegRegelArt.Zeilenregel => $"Zeilenregel|{Zeilenregel?.Aktion}|{Zeilenregel?.Beginnt}",
        BelegRegelArt.BereichNieLesen or BelegRegelArt.BereichWiederLesen => $"Bereich|{BelegRegeln.BereichSchluessel(Bereich!)}",
        _ => Art.ToString(),
    };
}
