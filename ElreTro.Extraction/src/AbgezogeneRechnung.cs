namespace ElreTro.Extraction;

/// <summary>Eine bereits abgerechnete Vorrechnung mit Bezeichnung, Referenz und ihren Beträgen.</summary>
public sealed record AbgezogeneRechnung(string Bezeichnung, string Referenz, AbrechnungsDreier Werte);
