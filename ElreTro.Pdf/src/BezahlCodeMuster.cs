/*
 * Immutable part placed by a left and top position, with one size value for its extent.
 */
namespace ElreTro.Pdf;

public sealed record BezahlCodeMuster(double Links, double Oben, double Groesse) : BezahlCodeTeil;
