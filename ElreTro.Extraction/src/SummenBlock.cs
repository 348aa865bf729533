namespace ElreTro.Extraction;

/// <summary>
/// Ein Summenblock einer Seite: die Beschriftungen mit ihrer Lage und die
/// zugehörigen Werte im senkrechten Bereich von YVon bis YBis.
/// </summary>
public sealed class SummenBlock
{
    /// <summary>
    /// Describes one block on one page only; labels and values are matched by their Y position.
    /// </summary>
    public int Seite { get; set; }
    public double YVon { get; set; }
    public double YBis { get; set; }
    public List<(string Label, double X, double Y)> Labels { get; } = [];
    public List<(string Wert, double Y)> Werte { get; } = [];
}
