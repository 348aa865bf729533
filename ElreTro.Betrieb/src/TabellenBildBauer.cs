/*
 * Builds the line picture for the review view of a Standard-form invoice from a processing result
 * and the page's words. Baue groups the words into text lines. For each read position row it asks
 * PruefAnsichtDienst for the head line and the lines that belong to it, cuts them into pieces with
 * roles and attaches a recompute check. After all blocks exist, Gassen derives white column gaps
 * from the head lines. Freie then reports unclaimed lines in the position area, and Vorschlag
 * looks for runs of key/value long-text lines. The set of used lines links the block loop to Freie
 * and depends on reference identity of the line lists.
 */
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Baut aus dem Ergebnis eines frei gestalteten Formulars das Liniennetz der Prüfansicht:
/// Positionsblöcke, weiße Gassen zwischen den Spalten und die nicht übernommenen Zeilen.
/// </summary>
public static class TabellenBildBauer
{
	// Mindestbreite einer weißen Gasse zwischen zwei Spalten
	public const double MinLuecke = 6;

	/// <summary>
	/// Returns null when there is no template, the form is not Standard, or there are no position
	/// rows or words, and also when no position finds a head line.
	/// </summary>
	public static TabellenBild? Baue(VerarbeitungsErgebnis ergebnis, IReadOnlyList<TextWort> woerter, bool langtextAktiv)
	{
		var t = ergebnis.VerwendetesTemplate;
		var kopf = ergebnis.PositionsZeilen;
		if (t is null || t.Formular != FormularTyp.Standard || kopf.Count == 0 || woerter.Count == 0) return null;

		// Blank words are removed and lines left empty are dropped, so every later z[0] or Min/Max
		// over a line has at least one word.
		var textZeilen = PruefAnsichtDienst.Zeilen(woerter)
			.Select(z => z.Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList())
			.Where(z => z.Count > 0).ToList();
		var bez = t.Spalten.FirstOrDefault(s => s.Name == "Bezeichnung");
		var gesamt = t.Spalten.FirstOrDefault(s => s.Name == "Gesamt");

		// Nur wenn jede gelesene Zeile eine Position ergeben hat, passen Index und Position zusammen
		var linien = ergebnis.Rechnung.Positionen.Count == kopf.Count ? ergebnis.Rechnung.Positionen : null;

		var bloecke = new List<PositionsBlock>();
		// A List has no value equality, so this set matches only the very list instances taken
		// from textZeilen, which is what Freie later checks against.
		var benutzt = new HashSet<List<TextWort>>();
		var kopfIndex = new List<int>();
		for (var i = 0; i < kopf.Count; i++)
		{
			var p = kopf[i];
			var naechste = i + 1 < kopf.Count ? kopf[i + 1] : null;

			var langtext = Langtext(p, linien?[i], textZeilen);

			// A negative k means no head line was found; the position is skipped, but the block
			// number stays i + 1, so numbers can have gaps.
			var (k, zeilen) = PruefAnsichtDienst.PositionsZeilen(textZeilen, p, naechste, langtext, linien?[i].Bezeichnung, RabattZeile.Grenze(t));
			if (k < 0) continue;
			var kopfZeile = textZeilen[k];
			foreach (var z in zeilen) benutzt.Add(z);
			kopfIndex.Add(k);

			var stuecke = new List<ZeilenStueck>();
			var kopfPos = zeilen.IndexOf(kopfZeile);
			var bezeichnung = OhneLeerraum(linien?[i].Bezeichnung ?? p.Bezeichnung ?? string.Empty);
			// Zeilen vor dem Kopf, die auf einer anderen Seite oder darüber stehen
			var vorKopf = zeilen.Take(kopfPos).Any(z => z[0].Seite != kopfZeile[0].Seite || z[0].Y > kopfZeile[0].Y + 2);

			foreach (var zeile in zeilen)
			{
				if (ReferenceEquals(zeile, kopfZeile))
				{
					// Without a Bezeichnung column, the description words are those with letters
					// that are not amounts; otherwise they are the words whose centre lies within
					// the column bounds widened by 2 on each side.
					var bezWoerter = bez is null
						? zeile.Where(w => !IstGeld(w.Text) && w.Text.Any(char.IsLetter)).ToList()
						: zeile.Where(w => Mitte(w) >= bez.Von - 2 && Mitte(w) <= bez.Bis + 2).ToList();
					var gelesen = OhneLeerraum(p.Bezeichnung ?? string.Empty);
					// When lines come before the head, the head line gets a description piece only
					// if it contains the first 12 non-space characters of the read description.
					if (vorKopf)
					{
						if (gelesen.Length == 0) continue;
						if (!OhneLeerraum(string.Concat(zeile.Select(w => w.Text))).Contains(gelesen.Length > 12 ? gelesen[..12] : gelesen, StringComparison.Ordinal)) continue;
					}

					// Article number tokens are split on spaces; a word whose trimmed text equals
					// a token, and which is not an amount, becomes an article piece and is removed
					// from the description words.
					var nummer = (linien?[i].ArtikelNummer ?? p.ArtikelNummer ?? string.Empty)
						.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
					var artikel = nummer.Count == 0 ? new List<TextWort>() : zeile.Where(w => nummer.Contains(w.Text.Trim()) && !IstGeld(w.Text)).ToList();
					if (artikel.Count > 0) { stuecke.Add(Stueck(artikel, ZeilenRolle.Artikelnummer)); bezWoerter = [.. bezWoerter.Where(w => !artikel.Contains(w))]; }

					var gelesenText = OhneLeerraum(p.Bezeichnung ?? string.Empty);
					// Keeps words with letters or words contained in the read description, which
					// drops stray numbers such as quantities; the filter applies only if at least
					// one word survives.
					var mitText = bezWoerter.Where(w => w.Text.Any(char.IsLetter) || gelesenText.Contains(OhneLeerraum(w.Text), StringComparison.Ordinal)).ToList();
					if (gelesenText.Length > 0 && mitText.Count > 0) bezWoerter = mitText;
					if (bezWoerter.Count > 0) stuecke.Add(Stueck(bezWoerter, ZeilenRolle.Bezeichnung));
				}
				else
				{
					var text = OhneLeerraum(string.Concat(zeile.Select(w => w.Text)));
					// vor dem Kopf oder das Ende der Bezeichnung: gehört zur Bezeichnung, sonst Langtext
					var zurBezeichnung = zeilen.IndexOf(zeile) < kopfPos || text.Length >= 6 && bezeichnung.EndsWith(text, StringComparison.Ordinal);
					var rolle = zurBezeichnung ? ZeilenRolle.Bezeichnung : ZeilenRolle.Langtext;

					var (artText, artGeld, rabattProzent) = RabattZeile.Teile(zeile, RabattZeile.Grenze(t));
					if (Trennlinie.IsMatch(string.Concat(zeile.Select(w => w.Text)))) continue;
					// A discount line is split only when its percentage equals the position's
					// RabattProzent: its text part keeps the line's role, and its amount becomes
					// the Rabatt piece.
					if (rabattProzent is not null && p.RabattProzent == rabattProzent)
					{
						if (artText.Count > 0) stuecke.Add(Stueck(artText, rolle));
						stuecke.Add(Stueck(artGeld, ZeilenRolle.Rabatt));
						continue;
					}
					stuecke.Add(Stueck(zeile, rolle));
				}
			}

			// The total is the rightmost amount on the head line whose centre lies in the Gesamt
			// column, with a tolerance of 2.
			var summe = gesamt is null
				? null
				: kopfZeile.Where(w => Mitte(w) >= gesamt.Von - 2 && Mitte(w) <= gesamt.Bis + 2 && IstGeld(w.Text)).OrderByDescending(w => w.X).FirstOrDefault();
			bloecke.Add(new PositionsBlock(
				i + 1,
				Umfasse(kopfZeile),
				stuecke.OrderBy(s => s.Seite).ThenByDescending(s => s.Oben).ToList(),
				summe is null ? null : Umfasse(new List<TextWort> { summe }),
				Rechenprobe(p, linien?[i], stuecke)));
		}
		if (bloecke.Count == 0) return null;
		var gassen = Gassen(textZeilen, kopfIndex, bloecke);
		var freie = Freie(woerter, textZeilen, t, benutzt, bloecke);
		return new TabellenBild(gassen, bloecke, freie, Vorschlag(bloecke, t), langtextAktiv)
		{
			Werte = kopfIndex.SelectMany(k => textZeilen[k]).Select(w => (w.Seite, w.X, w.X + w.Breite)).ToList(),
		};
	}

	static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
	static readonly Regex Trennlinie = new(@"^[-_=.·\s]+$", RegexOptions.Compiled);
	/// <summary>
	/// Matches key/value text such as "Farbe: rot": a letter, 2 to 41 letters, spaces or -./, then
	/// a colon followed by whitespace or the end.
	/// </summary>
	static readonly Regex SchluesselWert = new(@"^[\p{L}][\p{L}\s\-./]{1,40}:(\s|$)", RegexOptions.Compiled);
	/// <summary>
	/// German amounts with an optional leading or trailing minus: "1.234,50" and "12,5000" match,
	/// while "12,5" and "1234.50" do not.
	/// </summary>
	static readonly Regex Geld = new(@"^-?\d{1,3}(\.\d{3})*,\d{2,4}-?$|^-?\d+,\d{2,4}-?$", RegexOptions.Compiled);

	static readonly Regex Spaltenname = new(@"^(pos\.?|position|art(ikel)?(-?nr\.?)?|art\.-?nr\.?|bezeichnung|beschreibung|artikelbezeichnung|leistung|menge|anzahl|me|einh(eit)?\.?|preis|einzelpreis|e-?preis|vk\.?preis|ep|betrag|gesamt|gesamtpreis|g-?preis|summe|netto(wert)?|rab(att)?\.?|mwst\.?|ust\.?)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

	/// <summary>
	/// A trailing euro sign is removed first, so "12,50 €" counts as an amount.
	/// </summary>
	static bool IstGeld(string text) => Geld.IsMatch(text.Trim().TrimEnd('€').Trim());
	static double Mitte(TextWort w) => w.X + w.Breite / 2;

	/// <summary>
	/// Langtext einer Position: Steht die Beschreibung der Rechnungszeile vollständig gedruckt auf der Seite,
	/// gilt sie allein, sonst wird sie an den gelesenen Langtext angehängt.
	/// </summary>
	internal static string Langtext(RechnungsExtraktor.PositionsZeile p, InvoiceLine? linie, IReadOnlyList<List<TextWort>> textZeilen)
	{
		var anhalt = linie?.Beschreibung;
		// The row's own description is kept when there is no invoice line or when both
		// descriptions are equal.
		if (anhalt is null || anhalt == p.Beschreibung) return p.Beschreibung;
		if (!AlleGedruckt(anhalt, textZeilen)) return p.Beschreibung + "\n" + anhalt;
		return anhalt;
	}

	static bool AlleGedruckt(string langtext, IReadOnlyList<List<TextWort>> textZeilen)
	{
		// jede nicht leere Zeile des Langtexts steht in einer gedruckten Zeile
		var gedruckt = textZeilen.Select(z => OhneTrennung(string.Concat(z.Select(w => w.Text)))).ToList();
		// Lines that become empty after OhneTrennung are ignored, so a description made only of
		// blank lines counts as fully printed.
		return langtext.Split('\n').Select(OhneTrennung).Where(z => z.Length > 0).All(z => gedruckt.Any(g => g.Contains(z, StringComparison.Ordinal)));
	}

	static string OhneLeerraum(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\s", string.Empty);

	/// <summary>
	/// Needs at least one word, since First, Min and Max fail on an empty collection. The box
	/// reaches 2 below the lowest baseline, and its text is joined from left to right.
	/// </summary>
	static ZeilenStueck Stueck(IReadOnlyCollection<TextWort> woerter, ZeilenRolle rolle) => new(
		Seite: woerter.First().Seite,
		Links: woerter.Min(w => w.X),
		Rechts: woerter.Max(w => w.X + w.Breite),
		Unten: woerter.Min(w => w.Y) - 2,
		// mindestens eine Linienhöhe, auch bei flachen Wörtern
		Oben: woerter.Max(w => w.Y + Math.Max(w.Hoehe, 7)),
		Rolle: rolle,
		Text: string.Join(" ", woerter.OrderBy(w => w.X).Select(w => w.Text.Trim())));

	static Markierung Umfasse(IReadOnlyCollection<TextWort> woerter)
	{
		var s = Stueck(woerter, ZeilenRolle.Bezeichnung);
		// Converts the piece into a box given as page, left, bottom, width and height.
		return new Markierung(s.Seite, s.Links, s.Unten, s.Rechts - s.Links, s.Oben - s.Unten);
	}

	/// <summary>
	/// Rechnet Menge × Einzelpreis (abzüglich Rabatt, zuzüglich Zuschlag) nach und meldet,
	/// wenn das Ergebnis vom gedruckten Nettobetrag abweicht.
	/// </summary>
	static string Rechenprobe(RechnungsExtraktor.PositionsZeile p, InvoiceLine? linie, IReadOnlyList<ZeilenStueck> stuecke)
	{
		// No check is made without an invoice line, without a read price, for zero quantity or
		// net, or when a discount piece exists or the description contains '%'.
		if (linie is null || !p.PreisGelesen || linie.Menge == 0 || linie.GelesenesNetto == 0 || (stuecke.Any(s => s.Rolle == ZeilenRolle.Rabatt) || linie.Beschreibung?.Contains('%') == true)) return string.Empty;
		var brutto = linie.Menge * linie.Einzelpreis;
		// Example: quantity 3 × 10,00 with 5 % discount gives 28,50; adding a Zuschlag of 0 leaves
		// 28,50, and any read net within 0,01 of that passes.
		var erwartet = Math.Round(brutto * (1 - (p.RabattProzent ?? 0) / 100m), 2, MidpointRounding.AwayFromZero) + p.Zuschlag;
		if (Math.Abs(erwartet - linie.GelesenesNetto) <= 0.01m) return string.Empty;
		return $"gelesen: {linie.Menge.ToString("0.###", De)} × {linie.Einzelpreis.ToString("N2", De)} = {erwartet.ToString("N2", De)}, gedruckt {linie.GelesenesNetto.ToString("N2", De)} – bitte prüfen";
	}

	/// <summary>
	/// Weiße Gassen zwischen den Spalten, je Seite aus den Kopfzeilen der Positionen ermittelt und
	/// für jeden zusammenhängenden Bereich von Kopfzeilen senkrecht begrenzt.
	/// </summary>
	static List<TabellenGasse> Gassen(List<List<TextWort>> textZeilen, IReadOnlyList<int> kopfIndex, IReadOnlyList<PositionsBlock> bloecke)
	{
		List<TabellenGasse> liste = [];
		foreach (var seite in kopfIndex.Select(k => textZeilen[k][0].Seite).Distinct())
		{
			List<int> zeilen = [.. kopfIndex.Where(k => textZeilen[k][0].Seite == seite).OrderBy(k => k)];
			List<TextWort> wort = [.. zeilen.SelectMany(k => textZeilen[k])];
			var von = wort.Min(w => w.X);
			// Positions are measured on a half-point grid. Example: if the words span 50 to 250,
			// that gives 400 cells plus 1.
			var bis = (int)Math.Ceiling((wort.Max(w => w.X + w.Breite) - von) * 2) + 1;
			var belegt = new bool[bis];
			// Each word marks every cell from the floor of its left edge to the ceiling of its
			// right edge, so a gap must be empty in all head lines of the page.
			foreach (var w in wort) for (var x = (int)Math.Floor((w.X - von) * 2); x <= (int)Math.Ceiling((w.X + w.Breite - von) * 2) && x < bis; x++) belegt[Math.Max(0, x)] = true;
			List<(double Links, double Rechts)> gassen = [];
			// Each run of free cells becomes one gap, converted back to points; at least 12 free
			// cells are needed to reach MinLuecke.
			for (var x = 0; x < bis; x++) if (!belegt[x])
			{
				var s = x;
				while (x < bis && !belegt[x]) x++;
				var links = von + s / 2.0;
				var rechts = von + x / 2.0;
				if (rechts - links >= MinLuecke) gassen.Add((links, rechts));
			}
			List<(int kopf, double unten, double oben)> kopfBereiche = [];
			foreach (var k in zeilen)
			{
				var unten = textZeilen[k].Min(w => w.Y) - 2;
				var oben = textZeilen[k].Max(w => w.Y + Math.Max(w.Hoehe, 7));
				// Head lines with consecutive indices merge into one vertical range: the first
				// line's top is kept and the bottom moves to the latest line; each gap is then
				// emitted once per range.
				if (kopfBereiche.Count > 0 && kopfBereiche[kopfBereiche.Count - 1].kopf == k - 1) kopfBereiche[kopfBereiche.Count - 1] = (k, unten, kopfBereiche[kopfBereiche.Count - 1].oben);
				else kopfBereiche.Add((k, unten, oben));
			}
			foreach (var b in kopfBereiche)
				foreach (var g in gassen) liste.Add(new TabellenGasse(seite, Math.Round(g.Links, 1), Math.Round(g.Rechts, 1), b.unten, b.oben));
		}
		return liste;
	}

	static bool IstUeberschrift(List<TextWort> zeile) => zeile.Count(w => Spaltenname.IsMatch(w.Text.Trim().TrimEnd(':'))) >= 2;

	/// <summary>
	/// Zeilen im Positionsbereich, die keinem Block angehören. Oberhalb der Spaltenüberschrift
	/// (oder des Tabellenkopfs) und unterhalb des Bereichs wird nichts gemeldet.
	/// </summary>
	static List<ZeilenStueck> Freie(IReadOnlyList<TextWort> woerter, IReadOnlyList<List<TextWort>> textZeilen, RechnungTemplate vorlage, HashSet<List<TextWort>> belegt, IReadOnlyList<PositionsBlock> bloecke)
	{
		// The words are grouped again with tolerance 2, because the range finders work on this
		// grouping and not on textZeilen.
		var zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter, 2);
		var bereiche = vorlage.Musterposition is { } m ? PositionsMuster.Bereiche(zeilen, m) : TabellenAnpassung.Bereiche(zeilen, vorlage);
		// Seiten, auf denen das Kopf-Label des Templates steht
		var am = vorlage.KopfIstPositionsPraefix || string.IsNullOrWhiteSpace(vorlage.TabellenKopfLabel)
			? (HashSet<int>?)null
			: RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, vorlage.TabellenKopfLabel).Where(k => zeilen[k].Count > 0).Select(k => zeilen[k][0].Seite).ToHashSet();
		var freie = new List<ZeilenStueck>();
		foreach (var (seite, oben, unten) in bereiche)
		{
			// erste is the highest top of any block piece on this page, falling back to the head's
			// top; on a page without blocks it is the range's top.
			var erste = bloecke.Where(b => b.Kopf.Seite == seite).Select(b => b.Zeilen.Where(z => z.Seite == seite).Select(z => z.Oben).DefaultIfEmpty(b.Kopf.Y + b.Kopf.Hoehe).Max()).DefaultIfEmpty(oben).Max();
			// Column headings are lines that contain at least two known column names and start
			// between erste - 2 and the range's top.
			var kopfZeilen = textZeilen.Where(z => z[0].Seite == seite && z.Min(w => w.Y) > erste - 2 && z.Min(w => w.Y) <= oben && IstUeberschrift(z)).ToList();
			var posKopfAuf = am?.Contains(seite) == true;
			// ohne erkannte Überschrift: die Zeilen direkt über dem Bereich, wenn das Kopf-Label auf der Seite steht
			if (kopfZeilen.Count == 0 && posKopfAuf)
				kopfZeilen = textZeilen.Where(z => z[0].Seite == seite && z.Max(w => w.Y + w.Hoehe) <= oben + 1 && z.Max(w => w.Y + w.Hoehe) >= oben - 16).ToList();
			// Lines are reported only below the heading, and this value marks where the heading
			// starts. Without a heading it is 2 below the range top when the label is on the page,
			// otherwise 8 above it.
			var unten0 = kopfZeilen.Count > 0 ? kopfZeilen.Min(z => z.Min(w => w.Y)) : posKopfAuf ? oben - 2 : oben + 8;
			foreach (var zeile in textZeilen)
			{
				if (zeile[0].Seite != seite || belegt.Contains(zeile)) continue;
				if (Trennlinie.IsMatch(string.Concat(zeile.Select(w => w.Text)))) continue;
				var y = zeile.Min(w => w.Y);
				// Example: with unten0 = 700, only lines starting below 692 and at or above the
				// range's lower bound are reported.
				if (y >= unten0 - 8 || y < unten) continue;
				freie.Add(Stueck(zeile, ZeilenRolle.NichtUebernommen));
			}
		}
		return freie;
	}

	static WeglassVorschlag? Vorschlag(IReadOnlyList<PositionsBlock> bloecke, RechnungTemplate vorlage)
	{
		var bekannt = vorlage.PositionsRegeln.Select(r => r.Beginnt).ToHashSet(StringComparer.Ordinal);
		foreach (var block in bloecke)
		{
			List<ZeilenStueck> folge = [];
			// The appended null ends the last run, so a run that reaches the end of the block is
			// also evaluated.
			foreach (var zeile in block.Zeilen.Append(null))
			{
				if (zeile is not null && zeile.Rolle == ZeilenRolle.Langtext && SchluesselWert.IsMatch(zeile.Text)) { folge.Add(zeile); continue; }
				if (folge.Count >= 3)
				{
					// Takes the key before the first colon of each line in the run and keeps the
					// distinct rule beginnings that the template does not already know.
					var unbekannt = folge.Select(z => z.Text.Split(':')[0]).Select(PositionsRegeln.Anfang).Where(a => a is not null && !bekannt.Contains(a!)).Select(a => a!).Distinct().ToList();
					// The first block whose run of at least 3 lines yields at least 2 unknown
					// beginnings produces the suggestion; no later blocks are examined.
					if (unbekannt.Count >= 2) return new WeglassVorschlag(block.Nummer, unbekannt, folge.ToList());
				}
				folge.Clear();
			}
		}
		return null;
	}

	// entfernt Leerraum, weiche Trennstriche und einen Trennstrich am Zeilenende
	internal static string OhneTrennung(string t) => Regex.Replace(t, @"[\s\u00ad]|-(?=\s*$)", string.Empty);
}
