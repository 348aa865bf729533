/*
 * Provides label texts shared by several places and keeps a list of recently checked documents as
 * JSON in a file of the workspace. Lade reads that file. Merke, Entferne and Leere each pass a
 * transform to Aendere, which under one lock reloads the file, applies the transform, writes the
 * result back and returns it. Caught read failures give an empty list, and caught write failures
 * only log a warning.
 */
using System.Text.Json;

using ElreTro.Core;

namespace ElreTro.Betrieb;

// ============================================================
// Wörter, an denen mehrere Stellen dieselbe Bedeutung tragen
// ----------------------------------------
public static class Wortmarken
{
	public const string FuersLayoutMerken = "Fürs Layout merken";

	public const string NurDieserBeleg = "Nur dieser Beleg";
	public const string NurDieserBelegKlammer = "(nur dieser Beleg)";
	public const string GiltFuerDiesenBelegKlammer = "(gilt für diesen Beleg)";
	public const string Weglassen = "Weglassen";
	public const string NieLesen = "Nie lesen";

	public const string ZurPositionDarueber = "Zur Position darüber";
	public const string ZurPositionDarunter = "Zur Position darunter";

	public const string WieGelesen = "Wie gelesen";

	public const string KeineERechnung = "Keine E-Rechnung";

	public const string OhneERechnung = "Ohne E-Rechnung";

	public const string Abbrechen = "Abbrechen";
	public const string Spaeter = "Später";
	public const string Uebernehmen = "Übernehmen";

	public const string BereitZumErstellen = "Bereit – bitte prüfen und erstellen";
	public const string SummenStimmen = "Summen stimmen";
	public const string PruefregelVerletzt = "E-Rechnung: Prüfregel verletzt";

	/// <summary>
	/// True only if the hint ends with one of the two bracketed suffixes, compared ordinally; null
	/// gives false. For example, "Betrag (nur dieser Beleg)" gives true.
	/// </summary>
	public static bool IstEigeneKorrektur(string? hinweis)
	{
		return hinweis != null && (hinweis.EndsWith(NurDieserBelegKlammer, StringComparison.Ordinal)
			|| hinweis.EndsWith(GiltFuerDiesenBelegKlammer, StringComparison.Ordinal));
	}
}
// ============================================================
// Zuletzt geprüft
// ----------------------------------------
// Die zuletzt geprüften Belege werden in einer Datei der Arbeitsumgebung gehalten.
public sealed record ZuletztGeprueftEintrag(DateTime Zeit, string Pfad, string Absender,
	string Nummer, string Betrag, ERechnungStufe Stufe, string Ergebnis);

public static class ZuletztGeprueft
{
	public const int Hoechstens = 20;

	/// <summary>
	/// Aendere calls Lade while holding this lock. That works because a C# lock can be re-entered
	/// by the same thread.
	/// </summary>
	private static readonly object Sperre = new();

	/// <summary>
	/// Enums are written by name, so Stufe is stored as "Gelb" and not as 2.
	/// </summary>
	private static readonly JsonSerializerOptions Optionen = new()
	{
		Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
	};

	public static IReadOnlyList<ZuletztGeprueftEintrag> Lade(Arbeitsumgebung umgebung)
	{
		lock (Sperre)
		{
			try
			{
				string datei = umgebung.ZuletztGeprueftDatei();
				if (!File.Exists(datei)) return new List<ZuletztGeprueftEintrag>();
				// A file containing only JSON null deserializes to null and becomes an empty list.
				return JsonSerializer.Deserialize<List<ZuletztGeprueftEintrag>>(File.ReadAllText(datei), Optionen)
					?? new List<ZuletztGeprueftEintrag>();
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
			{
				Protokoll.Warnung($"Liste „Zuletzt geprüft“ nicht lesbar: {ex.Message}");
				return new List<ZuletztGeprueftEintrag>();
			}
		}
	}

	// Neuester zuerst; derselbe Beleg erscheint nur einmal.
	public static IReadOnlyList<ZuletztGeprueftEintrag> Merke(Arbeitsumgebung umgebung,
		ZuletztGeprueftEintrag eintrag)
	{
		// Any entry with the same path is dropped before the new one goes to the front. A known
		// path therefore moves up without growing the list, and a new path on a full list of 20
		// pushes out the last entry.
		return Aendere(umgebung, liste => liste
			.Where(e => !GleicherPfad(e.Pfad, eintrag.Pfad)).Prepend(eintrag).Take(Hoechstens));
	}

	// Nimmt den Beleg aus der Liste.
	public static IReadOnlyList<ZuletztGeprueftEintrag> Entferne(Arbeitsumgebung umgebung, string pfad)
	{
		return Aendere(umgebung, liste => liste.Where(e => !GleicherPfad(e.Pfad, pfad)));
	}

	public static IReadOnlyList<ZuletztGeprueftEintrag> Leere(Arbeitsumgebung umgebung)
	{
		return Aendere(umgebung, _ => Enumerable.Empty<ZuletztGeprueftEintrag>());
	}

	private static List<ZuletztGeprueftEintrag> Aendere(Arbeitsumgebung umgebung,
		Func<IReadOnlyList<ZuletztGeprueftEintrag>, IEnumerable<ZuletztGeprueftEintrag>> aenderung)
	{
		lock (Sperre)
		{
			// The list is reloaded inside the lock so that each change applies to the current file
			// content.
			var ergebnis = aenderung(Lade(umgebung)).ToList();
			try
			{
				string datei = umgebung.ZuletztGeprueftDatei();
				Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
				DateiSicher.SchreibeText(datei, JsonSerializer.Serialize(ergebnis, Optionen));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				Protokoll.Warnung($"Liste „Zuletzt geprüft“ nicht gespeichert: {ex.Message}");
			}
			return ergebnis;
		}
	}

	private static bool GleicherPfad(string a, string b)
	{
		// Both paths are made absolute against the current directory and compared
		// case-insensitively, so relative and absolute forms of one file match.
		return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
	}
}
