namespace ElreTro.Pipeline;

/// <summary>Ergebnis einer Archiv-Löschung.</summary>
/// <param name="Geloescht">Anzahl der gelöschten Belege.</param>
/// <param name="Dateien">Anzahl der gelöschten Belegdateien.</param>
/// <param name="Uebersprungen">Belegnummern, die nicht gelöscht wurden.</param>
public sealed record ArchivLoeschErgebnis(int Geloescht, int Dateien, IReadOnlyList<string> Uebersprungen)
{
    /// <summary>Deutsche Zusammenfassung für die Bestätigung.</summary>
    public string Zusammenfassung =>
        (Geloescht == 1 ? "1 Beleg" : $"{Geloescht} Belege")
        + " gelöscht"
        + (Uebersprungen.Count > 0 ? $", {Uebersprungen.Count} übersprungen ({Uebersprungen[0]})" : string.Empty)
        + ".";
}
