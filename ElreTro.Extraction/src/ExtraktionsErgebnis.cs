namespace ElreTro.Extraction;

/// <summary>
/// Ein extrahierter Kandidatenwert mit seiner Herkunftsposition (Seite, X, Y, Breite, Höhe).
/// </summary>
public sealed record WertKandidat(string Wert, string Beschriftung, int Seite, double X, double Y, double Breite, double Hoehe, string Anzeige = "");

/// <summary>
/// A value read from the page with its page number and position; confidence defaults to 1.0 when
/// the reader is certain.
/// </summary>
public sealed class ExtrahierterWert(string wert, int seite, double x, double y, double konfidenz = 1.0)
{
    public string Wert { get; } = wert;
    public int Seite { get; } = seite;
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Konfidenz { get; } = konfidenz;
    public string Grund { get; init; } = string.Empty;

    /// <summary>
    /// Prüfkandidaten zu diesem Wert, jeweils mit Seite und Position aus <see cref="WertKandidat"/>.
    /// </summary>
    public IReadOnlyList<WertKandidat> Kandidaten { get; init; } = [];

    /// <summary>
    /// Returns a copy instead of mutating, so a value already stored elsewhere keeps its old
    /// confidence; a null reason keeps the current reason and the candidates carry over.
    /// </summary>
    public ExtrahierterWert MitKonfidenz(double konfidenz, string? grund = null)
        => new(Wert, Seite, X, Y, konfidenz) { Grund = grund ?? Grund, Kandidaten = Kandidaten };
}

/// <summary>
/// Collects all values of one invoice by role, at most one value per role, plus the problems noted
/// while reading.
/// </summary>
public sealed class ExtraktionsErgebnis
{
    public bool OhneBetragszeilenRueckfall { get; set; }
    public bool PositionenAusBetragszeilen { get; set; }

    public Dictionary<RegionRolle, ExtrahierterWert> Werte { get; } = [];
    public List<string> Probleme { get; } = [];

    /// <summary>
    /// Rollen, deren Wert aus dem generischen Fallback stammt und nicht aus einer gelernten Region.
    /// </summary>
    public HashSet<RegionRolle> AusGenerischemFallback { get; } = [];

    /// <summary>
    /// Kopfangaben, die der Extraktor gelernt hat, jeweils mit ihrer Lexikon-Rolle.
    /// </summary>
    public List<(LexikonRolle Rolle, KopfAngabe Angabe)> GelernteKopfAngaben { get; } = [];
}
