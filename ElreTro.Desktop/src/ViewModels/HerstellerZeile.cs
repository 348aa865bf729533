namespace ElreTro.Desktop.ViewModels;

/// <summary>Eine Zeile der Hersteller-Ansicht: Beschriftung und Wert.</summary>
public sealed record HerstellerZeile(string Beschriftung, string Wert);
