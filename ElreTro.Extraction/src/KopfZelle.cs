namespace ElreTro.Extraction;

/// <summary>Eine Spaltenzelle der Kopfzeile einer Tabellenzeile.</summary>
public sealed class KopfZelle(double von, double bis, string titel, int seite, double y,
    bool ausVektor = true)
{
    /// <summary>
    /// Left and right edge of the cell in page x coordinates; EnthaeltX assumes Von is not greater
    /// than Bis.
    /// </summary>
    public double Von { get; } = von;
    public double Bis { get; } = bis;
    public string Titel { get; } = titel;
    public int Seite { get; } = seite;
    public double Y { get; } = y;

    /// <summary>
    /// Die Grenze entstammt den vektorgezeichneten Rasterlinien.
    /// </summary>
    public bool AusVektor { get; } = ausVektor;

    /// <summary>
    /// Liegt x innerhalb der Zellgrenzen, die Ränder eingeschlossen?
    /// </summary>
    public bool EnthaeltX(double x) => x >= Von && x <= Bis;
}
