namespace ElreTro.Betrieb;

/// <summary>
/// Eine Markierung im PDF-Muster: eine rechteckige Fläche auf einer Seite.
/// </summary>
/// <param name="Seite">Die Seitenzahl.</param>
/// <param name="X">Die waagerechte Lage.</param>
/// <param name="Y">Die senkrechte Lage.</param>
/// <param name="Breite">Die Breite.</param>
/// <param name="Hoehe">Die Höhe.</param>
public sealed record Markierung(int Seite, double X, double Y, double Breite, double Hoehe);
