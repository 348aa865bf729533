using System;
using System.Collections.Generic;
using System.IO;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Die mitgelieferten deutschen Regeltexte, einmalig aus der eingebetteten Tabelle <c>Validierung/regeltexte-de.tsv</c> geladen.
/// </summary>
public static class Regeltexte
{
	/// <summary>Die Ressource wie sie im Programm mitgeht.</summary>
	private const string Ressource = "Validierung/regeltexte-de.tsv";

	/// <summary>Die Meldung bei einem Schemafehler (Regel <c>XSD</c>).</summary>
	public const string SchemaText =
		"Die XML entspricht nicht dem Schema der E-Rechnung. Das liegt am Programm, nicht an den Angaben – bitte den Beleg an den Support geben (Einzelheiten im Protokoll).";
	/// <summary>
	/// Loaded on first lookup only; a missing resource throws from every lookup that forces the
	/// value, not at type initialization.
	/// </summary>
	private static readonly Lazy<Dictionary<string, Regeltext>> Tabelle = new(Lade);

	/// <summary>Zur Regelkennung der deutsche Eintrag, <c>null</c> wenn er nicht vorkommt.</summary>
	public static Regeltext? Suche(string? regel) =>
		regel != null && Tabelle.Value.TryGetValue(regel, out var eintrag) ? eintrag : null;

	/// <summary>Die im Eintrag genannten Bereiche der Regel — leer, wenn die Regel unbekannt ist oder keine Bereiche nennt.</summary>
	public static IReadOnlyList<string> Bt(string? regel) => Suche(regel)?.Bt ?? Array.Empty<string>();

	/// <summary>Der deutsche Text zur Regel (bei <c>XSD</c> <see cref="SchemaText"/>), sonst <paramref name="original"/>.</summary>
	public static string Deutsch(string? regel, string original) =>
		regel == "XSD" ? SchemaText :
		Suche(regel)?.Text is { Length: > 0 } t ? t : original;

	private static Dictionary<string, Regeltext> Lade()
	{
		// Der Ressourcenname kann je nach Build / oder \ als Trenner enthalten.
		var asm = typeof(Regeltexte).Assembly;
		// Matches the resource name after normalizing backslashes, so the lookup works whichever
		// separator the build used.
		var name = Array.Find(asm.GetManifestResourceNames(),
			n => n.Replace('\\', '/') == Ressource);
		using var stream = name != null ? asm.GetManifestResourceStream(name) : null;
		if (stream is null)
			throw new InvalidOperationException("Regeltexte fehlen im Programm: " + Ressource);
		using var reader = new StreamReader(stream);
		var tabelle = new Dictionary<string, Regeltext>(StringComparer.Ordinal);
		// Lines are expected to be tab-separated with at least four fields. Shorter lines and
		// lines with an unknown type are dropped without a message.
		while (reader.ReadLine() is { } zeile)
		{
			// Leere und #-Zeilen überspringen; Felder: Regelkennung, Art, Bereiche (durch Komma getrennt), deutscher Text.
			if (zeile.Length == 0 || zeile[0] == '#') continue;
			var feld = zeile.Split('\t');
			// A rule ID that appears twice keeps its last line, because the indexer overwrites the
			// earlier entry.
			if (feld.Length >= 4 && Enum.TryParse<RegeltextArt>(feld[1], ignoreCase: true, out var art))
				tabelle[feld[0]] = new Regeltext(feld[0], art,
					feld[2].Split(',', StringSplitOptions.RemoveEmptyEntries),
					feld[3].Length > 0 ? feld[3] : null);
		}
		// Keys compare ordinally, so a lookup must match the rule ID exactly, including case.
		return tabelle;
	}
}
