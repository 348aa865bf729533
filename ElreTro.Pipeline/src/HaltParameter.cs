namespace ElreTro.Pipeline;

/// <summary>Ein Regel-Zitat: Name und Wortlaut der Regel.</summary>
public sealed record HaltRegel(string Regel, string Text);

/// <summary>
/// Die Angaben zu einem Halt. Die Ursache nennt <see cref="HaltGrund"/>; hier wird sie bloß belegt.
/// </summary>
public sealed record HaltParameter
{
    public string? Layout { get; init; }

    public string? Firma { get; init; }

    public string? Kunde { get; init; }

    public string? Meldung { get; init; }

    public string? Zusatz { get; init; }

    public IReadOnlyList<string>? Angaben { get; init; }

    public IReadOnlyList<string>? Felder { get; init; }

    /// <summary>Die Regeln — Name und Wortlaut.</summary>
    public IReadOnlyList<HaltRegel>? Regeln { get; init; }

    /// <summary>
    /// Optional like every other field; each halt fills only the members it needs.
    /// </summary>
    public int? Zahl { get; init; }

    public bool? Einstellungen { get; init; }

    /// <summary>
    /// A second reason that can accompany the main one, carried as its own HaltGrund.
    /// </summary>
    public HaltGrund? Ausserdem { get; init; }
}
