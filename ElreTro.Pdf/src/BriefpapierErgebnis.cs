namespace ElreTro.Pdf;

/// <summary>Ergebnis einer Briefpapier-Anwendung – nie null, mit allen nicht-fatalen Hinweisen.</summary>
public sealed class BriefpapierErgebnis
{
    /// <summary>
    /// Empty defaults keep both properties non-null even when not set.
    /// </summary>
    public string ZielPdf { get; init; } = string.Empty;
    public IReadOnlyList<string> Warnungen { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Eine im Hintergrund erkannte, aber nicht übernommene Briefpapier-Beschreibung. Meldung bleibt null, wenn nichts
/// zu melden ist. Blockiert bedeutet: andere Form als gemeldet.
/// </summary>
public sealed class BriefpapierPruefung
{
    public string? Meldung { get; init; }
    /// <summary>
    /// Set when the recognised letterhead has a different form than reported; independent of
    /// whether Meldung is set.
    /// </summary>
    public bool Blockiert { get; init; }
}
