using System;

namespace ElreTro.Extraction;

/// <summary>
/// Gespeicherte Version einer Vorlage.
/// </summary>
public sealed record VorlagenVersion(
	string Vorlage,
	int Version,
	DateTime GespeichertAm,
	string Beschreibung);
