/*
 * Value-type record pairing an overall width and height with the code's left and top offsets.
 */
namespace ElreTro.Pdf;

public readonly record struct BezahlCodeMasse(double Breite, double Hoehe, double CodeLinks, double CodeOben);
