/*
 * Immutable text part: the string, its left position, baseline, width, size, bold flag, a
 * BezahlCodeFarbe value and a Mitte flag.
 */
namespace ElreTro.Pdf;

public sealed record BezahlCodeSchrift(string Text, double Links, double Grundlinie, double Breite,
    double Groesse, bool Fett, BezahlCodeFarbe Farbe, bool Mitte) : BezahlCodeTeil;
