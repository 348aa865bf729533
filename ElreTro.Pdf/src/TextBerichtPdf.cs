using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Pdf;

/// <summary>
/// Textbericht-PDF (reiner Text), geschrieben mit PdfPig. Verwendet werden die Arial-TrueType-Schriften aus <c>Windows\Fonts</c>
/// (eingebettet); ohne lesbare Schriften greifen die Standard-14-Schriften Helvetica/Helvetica-Bold, dann ohne Umlaute.
/// </summary>
public static class TextBerichtPdf
{
	private const double Rand = 50;
	private const double Schrift = 9.5;
	private const double TitelSchrift = 15;
	private const double Zeilenabstand = 13;
	/// <summary>
	/// This is a character count, not a measured width, so proportional text can come out wider or
	/// narrower.
	/// </summary>
	private const int ZeichenJeZeile = 100; // am Wortende trennen
	private const string Einzug = "    ";

	/// <summary>Erzeugt die Berichts-PDF: <paramref name="titel"/> als Überschrift, dann die Zeilen (eine voran mit
	/// <c>"# "</c> markiert als Unterüberschrift), Umbrüche am Wortende auf
	/// <see cref="ZeichenJeZeile"/> Zeichen, neue Seiten bei Bedarf. Was die Schriften nicht tragen (Emojis, Steuerzeichen), wird ersetzt.</summary>
	public static byte[] Erzeuge(string titel, IEnumerable<string> zeilen)
	{
		// The input is materialized once because a failed embedded attempt enumerates it a second
		// time.
		var liste = zeilen.ToList();
		try
		{
			return Erzeuge(titel, liste, eingebettet: true);
		}
		catch (Exception e) when (e is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
		{
			// Beschädigte/unvollständige Schriftdatei: vollständig auf die Standard-14-Schriften umschalten
			return Erzeuge(titel, liste, eingebettet: false);
		}
	}

	private static byte[] Erzeuge(string titel, List<string> zeilen, bool eingebettet)
	{
		var builder = new PdfDocumentBuilder
		{
			DocumentInformation = { Title = titel, Producer = "E-Rechnungsfux" },
		};
		// Which font pair is chosen also decides whether umlauts have to be transliterated.
		var (schrift, fett, umlaute) = Schriften(builder, eingebettet);
		// Lesbar runs first, so characters it turns into "?" are never passed to OhneUmlaute.
		string Text(string t) => umlaute ? Lesbar(t) : OhneUmlaute(Lesbar(t));

		var seite = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
		// All pages are A4, so the first page's height is valid for every new page.
		var seitenhoehe = seite.PageSize.Height;
		var y = seitenhoehe - Rand - TitelSchrift;

		seite.AddText(Text(titel), TitelSchrift,
			new PdfPoint(Rand, y), fett);
		// The 26-point gap leaves room for the 15-point title before the first line.
		y -= 26;

		foreach (var eintrag in zeilen)
		{
			var unterueberschrift = eintrag.StartsWith("# ", StringComparison.Ordinal);
			var text = unterueberschrift ? eintrag[2..] : eintrag;
			if (unterueberschrift)
				y -= 6.5; // Vorabstand

			// Umbruch nach Zeichen: Unterüberschriften fett, sonst normal
			foreach (var teilzeile in Umbreche(Text(text)))
			{
				// The page check comes before each line, so a line is never drawn below the bottom
				// margin. Subheading spacing can still push y under it, and the next line then
				// starts a new page.
				if (y < Rand)
				{
					seite = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
					y = seitenhoehe - Rand;
				}
				// Leere Teilzeilen halten nur den Zeilenabstand
				if (teilzeile.Length > 0)
					seite.AddText(teilzeile, Schrift, new PdfPoint(Rand, y), unterueberschrift ? fett : schrift);
				y -= Zeilenabstand;
			}
		}

		return builder.Build();
	}

	/// <summary>Wählt die Schriften: bei <paramref name="eingebettet"/> und vorhandenen, lesbaren Dateien Arial/Arial Fett aus
	/// <c>Windows\Fonts</c> (mit Umlauten; fehlt Arial Fett, zweimal Arial), sonst Helvetica/Helvetica-Bold als Standard-14-Schriften
	/// (ohne Umlaute).</summary>
	private static (PdfDocumentBuilder.AddedFont Normal, PdfDocumentBuilder.AddedFont Fett, bool mitUmlauten) Schriften(
		PdfDocumentBuilder builder, bool eingebettet)
	{
		var verzeichnis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
		var normalPfad = ErsteDatei(Path.Combine(verzeichnis, "arial.ttf"));
		// If the bold face is missing, the regular face is used for both, which keeps umlauts at
		// the cost of bold.
		var fettPfad = ErsteDatei(Path.Combine(verzeichnis, "arialbd.ttf")) ?? normalPfad;
		// When eingebettet is false, Standard-14 is always used, even if Arial exists, so a retry
		// after a font error cannot fail the same way.
		if (eingebettet && normalPfad is not null && fettPfad is not null)
		{
			try
			{
				return (builder.AddTrueTypeFont(File.ReadAllBytes(normalPfad)),
						builder.AddTrueTypeFont(File.ReadAllBytes(fettPfad)),
						mitUmlauten: true);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException
					or InvalidOperationException or ArgumentException) { /* Fallback unten */ }
		}
		return (builder.AddStandard14Font(Standard14Font.Helvetica),
				builder.AddStandard14Font(Standard14Font.HelveticaBold),
				mitUmlauten: false);
	}

	/// <summary>
	/// The call passes a single path, so this amounts to an existence check that returns the path
	/// or null.
	/// </summary>
	private static string? ErsteDatei(params string[] pfade) => pfade.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));

	/// <summary>Ersetzt Umlaute, ß, € und · für die Standard-14-Schriften.</summary>
	private static string OhneUmlaute(string text) => text
		.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
		.Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss")
		.Replace("€", "EUR").Replace("·", "-");

	/// <summary>Typografische Anführungen, Binde-/Geviertstriche, Pfeil, Auslassungszeichen und Tabulatoren werden ersetzt;
	/// Zeichen bis U+00FF und € bleiben, alles Übrige (Emojis, Steuerzeichen) erscheint als ?.</summary>
	private static string Lesbar(string text)
	{
		var ersetzt = text
			.Replace('„', '"').Replace('“', '"').Replace('”', '"')
			.Replace('‚', '\'').Replace('‘', '\'').Replace('’', '\'')
			.Replace('–', '-').Replace('—', '-').Replace("→", "->")
			.Replace("…", "...").Replace("\t", " ");
		// Characters U+0020 to U+00FF (Latin-1) and € pass through. Newlines also become "?".
		return new string(ersetzt.Select(c => c is >= ' ' and (<= 'ÿ' or '€')
			? c : '?').ToArray());
	}

	/// <summary>Eine Zeile am Wortende auf <see cref="ZeichenJeZeile"/> Zeichen umbrechen, Folgezeilen mit dem Einzug;
	/// ein Wort ohne Trenner wird hart gebrochen.</summary>
	private static IEnumerable<string> Umbreche(string text)
	{
		if (text.Length <= ZeichenJeZeile)
		{
			yield return text;
			yield break;
		}
		var rest = text;
		while (rest.Length > ZeichenJeZeile)
		{
			// The search runs backwards from index 100, so a line can be up to 100 characters
			// long.
			var bruch = rest.LastIndexOf(' ', ZeichenJeZeile);
			// A space inside or just after the indent gives no usable break and could loop
			// forever. In that case the word is cut hard at 100.
			if (bruch <= Einzug.Length)
				bruch = ZeichenJeZeile;
			yield return rest[..bruch].TrimEnd();
			// The indent counts toward the 100 characters of the next line.
			rest = Einzug + rest[bruch..].TrimStart();
		}
		yield return rest;
	}
}
