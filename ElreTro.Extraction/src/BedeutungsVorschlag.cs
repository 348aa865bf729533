namespace ElreTro.Extraction;

/// <summary>Ein vorgeschlagener Geldwert aus einem Beleg: der Label-Text, die vorgeschlagene Bedeutung,
///  der Wert, die Seiten-Position und eine Begruendung fuer die Bedeutung.</summary>
public sealed class BedeutungsVorschlag(string label, RegionRolle rolle, decimal wert, int seite, double x, double y, string begruendung)
{
    public string Label { get; } = label;
    public RegionRolle Rolle { get; } = rolle;
    public decimal Wert { get; } = wert;
    public int Seite { get; } = seite;
    public double X { get; } = x;
    public double Y { get; } = y;
    public string Begruendung { get; } = begruendung;
}
