/*
 * Abstract base record that the area, line, Muster and text part records all derive from.
 */
namespace ElreTro.Pdf;

public abstract record BezahlCodeTeil;
