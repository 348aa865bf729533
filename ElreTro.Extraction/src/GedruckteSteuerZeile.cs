namespace ElreTro.Extraction;

/// <summary>
/// Eine im PDF gedruckte Steuerzeile: Steuersatz, optionale Bemessungsgrundlage,
/// Steuerbetrag sowie Seite und vertikale Position der Zeile.
/// </summary>
public sealed record GedruckteSteuerZeile(decimal Satz, decimal? Basis, decimal Steuer, int Seite, double Y);
