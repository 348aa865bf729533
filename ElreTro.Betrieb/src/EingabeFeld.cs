using ElreTro.Core;

namespace ElreTro.Betrieb;

/// <summary>Ein Eingabefeld mit Schlüssel, Bezeichnung und Ziel.</summary>
public sealed record EingabeFeld(string Schluessel, string Bezeichnung, EingabeZiel Ziel);
