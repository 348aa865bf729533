/*
 * Holds two layout flags and an optional supplier.
 */
namespace ElreTro.Betrieb;

public sealed record LayoutEinstellung(bool AbsenderPruefen, bool NurLesbar, string? Lieferant = null);
