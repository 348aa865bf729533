namespace ElreTro.Pipeline;

/// <summary>
/// Ergebnis eines Druckports: ein angenommener Druckjob (als PDF im Hotfolder) oder eine Ablehnung.
/// </summary>
public sealed class DruckJobBericht
{
    public int Port { get; set; }
    public long Bytes { get; set; }
    /// <summary>
    /// False for both transfer failures and deliberate rejections; Fehler then holds exception type
    /// and message.
    /// </summary>
    public bool Erfolgreich { get; set; }
    public string Hotfolder { get; set; } = string.Empty;
    public string? ZielPdf { get; set; }
    public string? Fehler { get; set; }
}
