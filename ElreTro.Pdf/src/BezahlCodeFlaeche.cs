/*
 * Immutable area part with position, size, a radius, an optional fill and a stroke width that
 * defaults to zero.
 */
namespace ElreTro.Pdf;

public sealed record BezahlCodeFlaeche(double Links, double Oben, double Breite, double Hoehe,
    double Radius, BezahlCodeFarbe? Fuellung, double Strich = 0) : BezahlCodeTeil;
