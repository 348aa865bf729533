using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>Eine einzelne Änderung an den Positionen einer Rechnung.</summary>
public sealed record PositionsAenderung
{
    /// <summary>Die laufende Nummer der Änderung.</summary>
    public string Nr { get; init; } = string.Empty;
    /// <summary>Die Operation, die die Position ändert.</summary>
    public PositionsOperation Operation { get; init; }
    /// <summary>Kennung der betroffenen Position.</summary>
    public string Id { get; init; } = string.Empty;
    /// <summary>Verschieben: die Position steht NACH dieser Kennung.</summary>
    public string? Nach { get; init; }
    /// <summary>Das zu ändernde Feld.</summary>
    public string? Feld { get; init; }
    /// <summary>Neuer Wert für das Feld.</summary>
    public string? Wert { get; init; }
    /// <summary>Mehrere Feldwerte auf einmal. Kann auch fehlen.</summary>
    public Dictionary<string, string>? Werte { get; init; }
    /// <summary>Ziel einer Verschiebung.</summary>
    public string? Zu { get; init; }
    /// <summary>Zuschlag oder Nachlass — die Art.</summary>
    public string? Art { get; init; }
    /// <summary>Zusätzliche Angabe zur Operation.</summary>
    public string? Parameter { get; init; }
    /// <summary>Zweite Kennung, etwa für das Zusammenführen zweier Positionen.</summary>
    public string? Id2 { get; init; }
    /// <summary>Alle Kennungen, etwa für eine neue Reihenfolge.</summary>
    public List<string>? Ids { get; init; }
    /// <summary>Seite der Position.</summary>
    public int Seite { get; init; }
    /// <summary>X der Position.</summary>
    public double X { get; init; }
    /// <summary>Y der Position.</summary>
    public double Y { get; init; }
    /// <summary>Breite des Bereichs der Position.</summary>
    public double Breite { get; init; }
    /// <summary>Höhe des Bereichs der Position.</summary>
    public double Hoehe { get; init; }
    /// <summary>Der Text, wie er auf dem Papier steht.</summary>
    public string? Gedruckt { get; init; }
    /// <summary>Der Text, unter dem die Änderung angezeigt wird. Kann fehlen.</summary>
    public string? Anzeige { get; init; }
}

/// <summary>
/// Eine Änderung, die sich nicht anwenden ließ — und warum.
/// </summary>
public sealed record VerwaisteAenderung(PositionsAenderung Aenderung, string Grund)
{
    /// <summary>Die verwaiste Änderung, als ein einziger Satz zur Ansicht.</summary>
    public string Text => $"{Aenderung.Anzeige ?? Aenderung.Id}: {Grund}";
}

/// <summary>
/// Ergebnis des Anwendens.
///
/// <para>
/// Was sich nicht anwenden lässt, geht in <see cref="Verwaist"/> mit seinem Grund.
/// </para>
/// </summary>
public sealed record PositionsAnwendung(
    IReadOnlyList<PositionsAenderung> Angewendet,
    IReadOnlyList<VerwaisteAenderung> Verwaist,
    IReadOnlyList<string> Reihenfolge,
    IReadOnlyDictionary<string, PositionsKorrekturAktion> Entfernt,
    IReadOnlyList<string> NeueIds,
    IReadOnlyCollection<string> Ersetzt,
    IReadOnlyDictionary<string, InvoiceLine> Linien);
