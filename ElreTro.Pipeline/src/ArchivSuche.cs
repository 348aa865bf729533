namespace ElreTro.Pipeline;

/// <summary>Suchkriterien für den Archiv-Bestand.</summary>
public sealed record ArchivSuche
{
    /// <summary>Freitext-Suche.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>Belegdatum von.</summary>
    public DateTime? Von { get; init; }

    /// <summary>Belegdatum bis.</summary>
    public DateTime? Bis { get; init; }

    /// <summary>Gesamtbetrag von.</summary>
    public decimal? BetragVon { get; init; }

    /// <summary>Gesamtbetrag bis.</summary>
    public decimal? BetragBis { get; init; }

    /// <summary>Belegart; leer = alle.</summary>
    public string Belegart { get; init; } = string.Empty;

    /// <summary>Bearbeitungs-Status (optional).</summary>
    public ArchivBelegStatus? Status { get; init; }
}
