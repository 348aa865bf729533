using UglyToad.PdfPig.Core;

namespace ElreTro.Pdf.Nachbau;

/// <summary>
/// Eine Stelle auf einer Seite eines bestehenden PDFs.
/// </summary>
/// <param name="Seite">Die Seite; beginnend bei 1.</param>
/// <param name="X">Der linke Rand in Punkt.</param>
/// <param name="Y">Der untere Rand in Punkt.</param>
/// <param name="Breite">Die Breite in Punkt.</param>
/// <param name="Hoehe">Die Hoehe in Punkt.</param>
public sealed record NachbauStelle(
    int Seite, double X, double Y, double Breite, double Hoehe)
{
    /// <summary>
    /// Ob der Mittelpunkt des angegebenen Rechtecks in dieser Stelle liegt.
    /// </summary>
    /// <param name="seite">Die Seite des Rechtecks.</param>
    /// <param name="r">Das zu testende Rechteck.</param>
    /// <returns>Ob es drin liegt.</returns>
    public bool Enthaelt(int seite, PdfRectangle r) =>
        seite == Seite &&
        r.Centroid.X >= X && r.Centroid.X <= X + Breite &&
        r.Centroid.Y >= Y && r.Centroid.Y <= Y + Hoehe;
}

/// <summary>
/// Ein Wort des nachgebauten PDFs mit seiner Lage.
/// </summary>
/// <param name="Seite">Die Seite; beginnend bei 1.</param>
/// <param name="X">Der linke Rand in Punkt.</param>
/// <param name="Y">Der untere Rand in Punkt.</param>
/// <param name="Breite">Die Breite in Punkt.</param>
/// <param name="Hoehe">Die Hoehe in Punkt.</param>
/// <param name="Ersetzt">Ob es ersetzt wurde.</param>
public sealed record NachbauWort(
    int Seite, double X, double Y, double Breite, double Hoehe, bool Ersetzt);

/// <summary>
/// Die Optionen des Nachbaus.
/// </summary>
/// <param name="Beschriftungen">Die Beschriftungen.</param>
/// <param name="Zusaetzlich">Weitere zu verfremdende Stellen.</param>
/// <param name="Startwert">Der Startwert.</param>
/// <param name="Versuch">Der Versuch.</param>
public sealed record NachbauOptionen(
    IReadOnlyCollection<string>? Beschriftungen = null,
    IReadOnlyCollection<NachbauStelle>? Zusaetzlich = null,
    int? Startwert = null,
    int Versuch = 0)
{
    /// <summary>
    /// Ob ausschliesslich die Standardschriften verwendet werden.
    /// </summary>
    public bool NurStandardschriften { get; init; }
}

/// <summary>
/// Das Ergebnis eines Nachbaus.
/// </summary>
/// <param name="Pdf">Das nachgebaute PDF als Bytes.</param>
/// <param name="Woerter">Die Woerter des nachgebauten PDFs.</param>
/// <param name="Reste">Was sich nicht hat abbilden lassen; leer, wenn alles abgebildet wurde.</param>
/// <param name="Bilder">Die Anzahl der Bilder.</param>
/// <param name="Seiten">Die Seitenzahl des nachgebauten PDFs.</param>
public sealed record NachbauErgebnis(
    byte[] Pdf,
    IReadOnlyList<NachbauWort> Woerter,
    IReadOnlyList<string> Reste,
    int Bilder,
    int Seiten)
{
    /// <summary>
    /// Der Faktor, mit dem die Betraege umgerechnet wurden.
    /// </summary>
    internal decimal Faktor { get; init; } = 1m;

    /// <summary>
    /// Die Tage, um die die Daten verschoben wurden.
    /// </summary>
    internal int Tage { get; init; }

    /// <summary>
    /// Ordnet einen im Original gefundenen Betrag dem verfremdeten Betrag zu.
    /// </summary>
    internal ILookup<decimal, decimal> Zuordnung { get; init; } = Array.Empty<decimal>().ToLookup(b => b);

    /// <summary>
    /// Der verfremdete Betrag zu einem im Original gefundenen Betrag.
    /// </summary>
    /// <param name="original">Der im Original gefundene Betrag.</param>
    /// <returns>Die verfremdeten Betraege; mehr als einer, wenn der Betrag doppelt vorkam.</returns>
    public IEnumerable<decimal> Umgerechnet(decimal original) =>
        this.Zuordnung.Contains(original) ? Zuordnung[original] : [original * Faktor];

    /// <summary>
    /// Ob die Betraege verfremdet wurden.
    /// </summary>
    public bool BetraegeVerfremdet => Faktor != 1m;

    /// <summary>
    /// Die Seitengroessen des Nachbaus in Punkt, in der Reihenfolge der Seiten.
    /// </summary>
    public IReadOnlyList<(double Breite, double Hoehe)> SeitenGroessen { get; init; } =
        Array.Empty<(double, double)>();

    /// <summary>
    /// Ob keine Reste blieben.
    /// </summary>
    public bool Sauber => this.Reste.Count == 0;
}
