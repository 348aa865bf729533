using System;
using System.IO;

namespace ElreTro.Pdf;

/// <summary>
/// Wählt das Ziel für eine zu schreibende Datei: das Ziel selbst, wenn es nicht existiert oder überschreibbar ist, sonst <c>Name_1</c>,
/// <c>_2</c>, … bis <c>_9</c>, bis eines frei oder überschreibbar ist. Die Prüfung ist ein Probelauf mit exklusivem
/// <see cref="FileMode.Open"/>-Schreibzugriff: von einem anderen Programm offen gehaltene Dateien gelten als nicht überschreibbar.
/// </summary>
public static class SchreibbaresZiel
{
	/// <summary>Hält ein anderer Prozess die Datei offen oder fehlt die Berechtigung, scheitert der Probelauf
	/// (<see cref="FileShare.None"/>).</summary>
	private static bool IstUeberschreibbar(string pfad)
	{
		try
		{
			// Opening and closing at once with FileShare.None only tests whether the file could be
			// taken exclusively. The file is not changed, but the result can be out of date by the
			// time the caller writes.
			using (new FileStream(pfad, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
			return true;
		}
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}

	/// <summary>Das erste Ziel (<paramref name="zielPdf"/>, sonst <c>Name_1</c> bis <c>Name_9</c>), das frei oder überschreibbar ist;
	/// ist keines davon frei, wird eine <see cref="InvalidOperationException"/> geworfen.</summary>
	public static string Finde(string zielPdf)
	{
		// The target is returned when it does not exist. The caller then creates it, and the
		// directory itself is not checked.
		if (!File.Exists(zielPdf) || IstUeberschreibbar(zielPdf))
			return zielPdf;
		// A bare file name has no directory part. "." makes the alternatives relative to the
		// working directory.
		var ordner = Path.GetDirectoryName(zielPdf) ?? ".";
		var stamm = Path.GetFileNameWithoutExtension(zielPdf);
		var endung = Path.GetExtension(zielPdf);
		for (var k = 1; k <= 9; k++)
		{
			// For example, "C:\out\Rechnung.pdf" yields "C:\out\Rechnung_1.pdf" up to
			// "Rechnung_9.pdf".
			var alt = Path.Combine(ordner, $"{stamm}_{k}{endung}");
			if (!File.Exists(alt) || IstUeberschreibbar(alt))
				return alt;
		}
		throw new InvalidOperationException(
			"Ziel-PDF ist gesperrt und auch 9 Alternativnamen sind belegt/gesperrt:\n" + zielPdf +
			"\nDie Datei ist vermutlich noch in einem anderen Programm geöffnet (z. B. PDF-Viewer oder Browser). Datei dort schließen und erneut versuchen.");
	}
}
