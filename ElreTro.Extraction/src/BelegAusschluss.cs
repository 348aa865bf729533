namespace ElreTro.Extraction;

/// <summary>
/// Ein verworfener Beleg mit seinem Merkmal und dem Ausschlussgrund.
/// </summary>
public sealed record BelegAusschluss(string Merkmal, string Grund);
