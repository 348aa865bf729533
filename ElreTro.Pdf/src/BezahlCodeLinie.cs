/*
 * Immutable line part holding an indexed, read-only list of X,Y points plus one stroke width.
 */
namespace ElreTro.Pdf;

public sealed record BezahlCodeLinie(IReadOnlyList<(double X, double Y)> Punkte, double Strich) : BezahlCodeTeil;
