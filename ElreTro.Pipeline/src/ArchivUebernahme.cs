namespace ElreTro.Pipeline;

/// <summary>
/// Ergebnis der Übernahme von E-Rechnungen in das derzeitige Belegarchiv.
/// </summary>
public sealed record ArchivUebernahme(
    int Uebernommen,
    int SchonImArchiv,
    int KeineERechnung,
    IReadOnlyList<string> Fehler)
{
    /// <summary>Ein Satz für den Bericht und eine Anzeige.</summary>
    public string Zusammenfassung =>
        $"{(Uebernommen == 1 ? "1 E-Rechnung" : $"{Uebernommen} E-Rechnungen")} übernommen"
        + (SchonImArchiv > 0 ? $", {SchonImArchiv} lagen schon im Belegarchiv" : string.Empty)
        + (KeineERechnung > 0 ? $", {KeineERechnung} Dateien ohne E-Rechnung übergangen" : string.Empty)
        + (Fehler.Count > 0 ? $", {Fehler.Count} nicht lesbar" : string.Empty) + ".";
}
