/*
 * Two immutable records that carry an import result and the export settings.
 */
namespace ElreTro.Pipeline;

public sealed record FirmenImportErgebnis(string Firma, IReadOnlyList<string> Hinweise);

/// <summary>
/// With no arguments given, MitBelegjournal is on and MitAusgabe is off.
/// </summary>
public sealed record FirmenExportOptionen(bool MitBelegjournal = true, bool MitAusgabe = false);
