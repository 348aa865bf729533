using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
	/// <summary>
	/// Scans rows start to endeIndex for prefixed headings, groups each heading with the rows below
	/// it into a block, and returns one entry for each block the table pass did not read that still
	/// looks like an item.
	/// </summary>
	private static List<UebergangenePosition> FindePraefixUebergangene(IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template, IReadOnlyList<PositionsZeile> positionen, List<PositionsZeile> gelesen, int start, int endeIndex, Dictionary<int, int> kopfSeiten, HashSet<int> weg)
	{
		List<UebergangenePosition>	uebergangene			= new List<UebergangenePosition>();
		List<(int Start, int Ende, string Praefix, int? Knotenwert, string Pfad, string Suchtext, bool Untergliedert)> bloecke	= new List<(int, int, string, int?, string, string, bool)>();
		(int Start, string Praefix, int? Knotenwert, string Pfad, string Titel)? offen	= null;

		void BlockAbschliessen(int ende)
		{
			if (offen is not { } o) return;
			bloecke.Add((o.Start, ende, o.Praefix, o.Knotenwert, o.Pfad, o.Titel, false));
			offen = null;
		}

		for (int i = start; i < endeIndex; i++)
		{
			List<TextWort> zeile = zeilen[i];
			if (zeile.Count == 0) continue;
			// A block never spans pages; on a page change it ends at its last non-empty row on the
			// starting page.
			if (offen != null && zeile[0].Seite != zeilen[offen.Value.Start][0].Seite) BlockAbschliessen(LetzteZeileDerSeite(zeilen, offen.Value.Start, i));
			if (kopfSeiten.TryGetValue(zeile[0].Seite, out int kopfAb) && i < kopfAb) continue;
			if (weg.Contains(i)) continue;
			List<string> tokens = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·").OrderBy(w => w.X).Select(w => w.Text.Trim()).ToList();
			if (tokens.Count == 0) continue;
			List<(TextWort Wort, double Center)> werte = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·").Select(w => (Wort: w, Center: w.X + w.Breite / 2)).OrderBy(t => t.Center).ToList();
			// Payment or totals rows end the open block at the previous row without starting a new
			// one.
			if (IstZahlungstextzeile(werte) || IstSummenblockZeile(werte)) BlockAbschliessen(i - 1);
			else if (IstPraefixKopfZeile(tokens, false) && NachtragsKopfUeberDatum(zeilen, i, start) < 0)
			{
				BlockAbschliessen(i - 1);
				int kopfToken = 0;
				while (kopfToken < tokens.Count && IstPraefixKopfToken(tokens[kopfToken])) kopfToken++;
				string praefix = tokens[Math.Max(0, kopfToken - 1)];
				Match praefixZahl = Regex.Match(praefix, "(\\d+(?:\\.\\d+)*)\\.?$");
				string praefixNummer = praefixZahl.Success ? praefixZahl.Groups[1].Value : praefix.TrimEnd('.');
				string titel = string.Join(" ", tokens.Take(Math.Max(0, kopfToken - 1))).ToLowerInvariant();
				// Tuple order matters: Praefix gets the lowercased words before the number, Pfad
				// the number text, Knotenwert its integer value, Titel the words after it. "3.2."
				// gives Pfad "3.2" but a null Knotenwert, because NumberStyles.None rejects the
				// dot; "4." gives 4.
				offen = (i, titel, int.TryParse(praefixNummer, NumberStyles.None, CultureInfo.InvariantCulture, out int praefixInt) ? praefixInt : null, praefixNummer, string.Join(" ", tokens.Skip(kopfToken)));
			}
		}
		BlockAbschliessen(endeIndex - 1);
		for (int blockIndex = 0; blockIndex < bloecke.Count; blockIndex++)
		{
			var block = bloecke[blockIndex];
			if (block.Untergliedert || IstBlockGelesen(zeilen, block.Start, block.Ende, gelesen)) continue;
			string einheit = string.Empty;
			decimal? menge = null;
			List<string> bezeichnung = new List<string>();
			if (block.Suchtext.Length > 0) bezeichnung.Add(block.Suchtext);
			List<string> langtext = new List<string> { string.Join(" ", zeilen[block.Start].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).Select(w => w.Text.Trim())) };
			for (int i = block.Start + 1; i <= block.Ende; i++)
			{
				List<TextWort> zeile = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·").OrderBy(w => w.X).ToList();
				if (zeile.Count == 0) continue;
				string text = string.Join(" ", zeile.Select(w => w.Text.Trim()));
				langtext.Add(text);
				List<TextWort> einheitstokens = zeile.Where(w => Core.Einheiten.Code(w.Text.Trim().TrimEnd('.')) != null || EinheitsToken.IsMatch(w.Text.Trim())).ToList();
				List<TextWort> mengentokens = zeile.Where(w => IstPlausibleMenge(w.Text) && TryParseDezimal(w.Text.Trim(), out _)).ToList();
				if (zeile.Count == einheitstokens.Count + mengentokens.Count && einheitstokens.Count + mengentokens.Count > 0 && einheitstokens.Count + mengentokens.Count == zeile.Count && (einheitstokens.Count > 0 || mengentokens.Count > 0))
				{
					// More than three pure unit/quantity tokens are taken as description rather
					// than as one quantity and unit.
					if (zeile.Count > 3)
					{
						bezeichnung.Add(text);
						continue;
					}
					// Only the first unit and the first quantity found in the block are kept.
					if (einheitstokens.Count > 0 && einheit.Length == 0) einheit = einheitstokens[0].Text.Trim().TrimEnd('.');
					if (mengentokens.Count > 0 && !menge.HasValue && TryParseDezimal(mengentokens[0].Text.Trim(), out decimal erkannteMenge)) menge = erkannteMenge;
				}
				else bezeichnung.Add(text);
			}
			string bezeichnungText = string.Join(" ", bezeichnung).Trim();
			// Blocks with fewer than three letters, or matched by any rule other than
			// BetragloseUebernehmen, are dropped.
			if (bezeichnungText.Count(char.IsLetter) < 3 || template.PositionsRegeln.Any(r => r.Aktion != PositionsRegelAktion.BetragloseUebernehmen && PositionsRegeln.Passt(r, bezeichnungText))) continue;
			bool nummerlos = false;
			if (block.Knotenwert is int knotenwert)
			{
				var benachbarterKnoten = bloecke.Take(blockIndex).LastOrDefault(x => x.Praefix == block.Praefix && x.Knotenwert.HasValue);
				var naechsterKnoten = bloecke.Skip(blockIndex + 1).FirstOrDefault(x => x.Praefix == block.Praefix && x.Knotenwert.HasValue);
				// A block counts as a numbering gap only if the nearest same-prefix blocks before
				// and after carry exactly knotenwert-1 and knotenwert+1. A missing neighbour is a
				// default tuple with null Knotenwert and yields false.
				nummerlos = benachbarterKnoten.Knotenwert == knotenwert - 1 && naechsterKnoten.Knotenwert == knotenwert + 1;
			}
			// A block is only reported if it has a unit, a quantity or fills a numbering gap.
			if (einheit.Length == 0 && !menge.HasValue && !nummerlos) continue;
			List<TextWort> ersteZeile = zeilen[block.Start];
			var inhalt = Enumerable.Range(block.Start, block.Ende - block.Start + 1).SelectMany(i => zeilen[i]).ToList();
			// Words with a height below 7 are counted as 7, and the box gets 2 units above and 1
			// on each side so thin text stays covered.
			double links = inhalt.Min(w => w.X), rechts = inhalt.Max(w => w.X + w.Breite), oben = inhalt.Min(w => w.Y) - 2, unten = inhalt.Max(w => w.Y + Math.Max(w.Hoehe, 7));
			UebergangenerRahmen rahmen = new UebergangenerRahmen(ersteZeile[0].Seite, links - 1, oben, rechts - links + 2, unten - oben + 1);
			// -1 means no read position lies before the block; it is then placed before all
			// positions.
			int indexDatei = gelesen.FindLastIndex(p => LiegtVor(p, ersteZeile));
            // Except for "pos"/"pos.", each word of the prefix is capitalised and put before the
            // number, e.g. "titel" and "4" give "Titel 4".
            string datenPraefix = block.Praefix.Length > 0 && block.Praefix != "pos." && block.Praefix != "pos" ? (string.Join(" ", block.Praefix.Split(' ').Select(g => g.Length > 0 ? char.ToUpperInvariant(g[0]) + g[1..] : g)) + " " + block.Pfad).Trim() : block.Pfad;
			uebergangene.Add(new UebergangenePosition(ersteZeile[0].Seite, ersteZeile.Min(w => w.X), ersteZeile[0].Y, datenPraefix, bezeichnungText, string.Empty, einheit, menge, indexDatei < 0 ? -1 : positionen.ToList().IndexOf(gelesen[indexDatei]), rahmen, langtext));
		}
		return uebergangene;
	}

	private static int LetzteZeileDerSeite(IReadOnlyList<List<TextWort>> zeilen, int blockStart, int naechste)
	{
		int seite = zeilen[blockStart][0].Seite, ende = blockStart;
		for (int i = blockStart; i < naechste; i++) if (zeilen[i].Count > 0 && zeilen[i][0].Seite == seite) ende = i;
		return ende;
	}

	private static bool IstBlockGelesen(IReadOnlyList<List<TextWort>> zeilen, int von, int bis, List<PositionsZeile> gelesen)
	{
		int seite = zeilen[von][0].Seite;
		// PDF Y grows upward, so oben is the first row plus 2.5 and unten the lowest row minus
		// 2.5; any read position on the same page within that band marks the block as read.
		double oben = zeilen[von][0].Y + 2.5, unten = Enumerable.Range(von, bis - von + 1).Where(j => zeilen[j].Count > 0).Min(j => zeilen[j][0].Y) - 2.5;
		return gelesen.Any(p => p.Seite == seite && p.Y <= oben && p.Y >= unten);
	}

	/// <summary>
	/// True if the position is on an earlier page, or on the same page more than 2.5 units higher
	/// than the row.
	/// </summary>
	private static bool LiegtVor(PositionsZeile position, List<TextWort> zeile) => position.Seite < zeile[0].Seite || (position.Seite == zeile[0].Seite && position.Y > zeile[0].Y + 2.5);

	private static int GedruckteNummer(PositionsZeile position)
	{
		if (position.NummerAusPdf && TryNummer(position.Position, out int nummerZahl)) return nummerZahl;
		string erstesWort = position.Bezeichnung.Split(' ', 2)[0];
		// The first word is used as a number only when more words follow, so a bare number as
		// description returns 0.
		return position.Bezeichnung.Contains(' ') && IstPositionsNummer(erstesWort) && TryNummer(erstesWort, out nummerZahl) ? nummerZahl : 0;
	}

	private static bool TryNummer(string text, out int nummer) => int.TryParse(text.Trim().TrimEnd('.', ')'), NumberStyles.None, CultureInfo.InvariantCulture, out nummer);

	public static List<UebergangenePosition> FuegeBetragloseEin(List<PositionsZeile> positionen, List<UebergangenePosition> uebergangene, RechnungTemplate template)
	{
		// Without a BetragloseUebernehmen rule the list is returned unchanged and positionen is
		// not modified.
		if (uebergangene.Count == 0 || template.PositionsRegeln.All(r => r.Aktion != PositionsRegelAktion.BetragloseUebernehmen)) return uebergangene;
		// Inserted items get a printed number only if every existing position has one.
		bool nummeriert = positionen.Count > 0 && positionen.All(p => p.GedruckteNummer.Length > 0);

		// Descending NachIndex keeps earlier insertion points valid while inserting. Entries
		// sharing an index are pushed down by each later insert, so the later page goes first and,
		// within a page, lower Y (further down) goes first, leaving them top to bottom.
		foreach (var u in uebergangene.OrderByDescending(u => u.NachIndex).ThenByDescending(u => u.Seite).ThenBy(u => u.Y))
            positionen.Insert(u.NachIndex + 1, new PositionsZeile(u.Nummer.TrimEnd('.', ')'), u.Bezeichnung, u.Langtext, u.Menge ?? 1m, 0m, 0m, u.Seite, u.X, u.Y, true) { Einheit = u.Einheit, GedruckteNummer = nummeriert ? NormalisierteNummer(u.Nummer) : string.Empty });
		// Every position is renumbered 1-based after the inserts, so earlier Position values are
		// overwritten.
		for (int i = 0; i < positionen.Count; i++) positionen[i] = positionen[i].MitPosition((i + 1).ToString(CultureInfo.InvariantCulture));
		// All entries are now part of positionen, so nothing is left to report as skipped.
		return new List<UebergangenePosition>();
	}

	private static bool IstTextDerLetztenPosition(Zeilenklasse klasse) => klasse is Zeilenklasse.KurzeZeile or Zeilenklasse.OhneMenge or Zeilenklasse.Fliesstext or Zeilenklasse.Nullzeile or Zeilenklasse.Textzahl or Zeilenklasse.PraefixText;

	private static ZeilenBefund KlassifiziereZeile(PositionsLauf lauf, int i)
	{
		ZeilenBefund befund = new ZeilenBefund(i, lauf.Zeilen[i]);
		befund.Klasse = Klassifiziere(lauf, befund);
		return befund;
	}

	private static Zeilenklasse Klassifiziere(PositionsLauf lauf, ZeilenBefund befund)
	{
		var zeilen = lauf.Zeilen; var template = lauf.Template; int i = befund.Index;
		if (!template.KopfIstPositionsPraefix && lauf.KopfIndizes.Contains(i)) return Zeilenklasse.Tabellenkopf;
		List<TextWort> zeile = befund.Zeile;

		// Zeilen auf Seiten vor dem Tabellenkopf der Seite (Überschrift, Anschrift) sind keine Positionen.
		if (zeile.Count > 0 && lauf.KopfSeiten.TryGetValue(zeile[0].Seite, out int kopfAb) && i < kopfAb) return Zeilenklasse.FolgeseitenRahmen;
		if (lauf.Schnitte.Weg.Contains(i)) return Zeilenklasse.FolgeseitenRahmen;
		// Once a carry-over row is found, every later row on that page is treated as page frame.
		if (zeile.Count > 0 && zeile[0].Seite == lauf.UebertragSeite) return Zeilenklasse.FolgeseitenRahmen;
		if (lauf.LetztePosition >= 0 && IstUebertragAmSeitenende(lauf, befund)) lauf.UebertragSeite = zeile[0].Seite;
		var leiste = SpaltenLerner.Seitenleiste(zeile, lauf.TabelleLinks);
		var werte = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·" && !leiste.Contains(w)).Select(w => (Wort: w, Center: w.X + w.Breite / 2)).OrderBy(t => t.Center).ToList();
		befund.Werte = werte;
		if (IstGruppentitel(zeilen, i, lauf.EndeIndex, werte) || IstAuftragsTitel(zeilen, i, lauf.EndeIndex, werte, template)) return Zeilenklasse.Gruppentitel;

		if (PositionsKopf(zeilen, i, lauf.EndeIndex, werte, template, lauf.Blockmodell) is var kopf && kopf != null) { befund.Kopf = kopf; return Zeilenklasse.Positionskopf; }
		// A date alone at the start of a row is not taken as a prefix heading unless the template
		// treats the head as a position prefix.
		bool praefixKopf = IstPraefixKopfZeile(werte.Select(t => t.Wort.Text.Trim()).Where(t => t.Length > 0).ToList(), template.KopfIstPositionsPraefix && werte.Count > 0 && ReferenceEquals(FindeWert(werte, template.Spalten, "Pos", lauf.Blockmodell), werte[0].Wort)) && (template.KopfIstPositionsPraefix || werte.Count != 1 || !DatumAmZeilenanfang.IsMatch(werte[0].Wort.Text.Trim())) && !DatumSetztSatzFort(zeilen, i, lauf.SchleifenStart);
		lauf.MerkeZeilenlage(zeile, werte, praefixKopf);
		befund.UnterPosition = lauf.LetztePosition >= 0 && !IstRahmenzeile(werte) && !lauf.BelegfussGesehen && !lauf.LangtextGeschlossen && FindeWert(werte, template.Spalten, "Gesamt", lauf.Blockmodell) is var wertGesamt && (wertGesamt == null || !IstGeldwertPosition(wertGesamt.Text.Trim())) && !praefixKopf && !lauf.NaechsterKopfGesehen && LiegtImTabellenbereich(lauf.Positionen[lauf.LetztePosition], zeile, lauf.KopfSeiten, i);
		befund.Folgezeile = lauf.PositionLangtext && befund.UnterPosition;
		return KlassifiziereWerte(lauf, befund);
	}

	private static bool IstUebertragAmSeitenende(PositionsLauf lauf, ZeilenBefund befund)
	{
		var kopf = befund.Zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
		// The first word must be "Übertrag" or "Uebertrag", optionally with a colon, and the row
		// must contain a money value.
		if (kopf.Count < 2 || !Regex.IsMatch(kopf[0].Text.Trim(), "^(?:übertrag|uebertrag):?$", RegexOptions.IgnoreCase) || !kopf.Any(w => IstGeldwertPosition(w.Text.Trim()))) return false;
		int seite = kopf[0].Seite;
		var zeilen = Enumerable.Range(befund.Index + 1, Math.Max(0, lauf.EndeIndex - befund.Index - 1)).Select(i => lauf.Zeilen[i]).Where(z => z.Count > 0).ToList();
		// It is a page-end carry-over only if a later page follows and no further row on this page
		// holds a money value.
		return zeilen.Any(z => z[0].Seite > seite) && !zeilen.Any(z => z[0].Seite == seite && z.Any(w => IstGeldwertPosition(w.Text.Trim())));
	}
}
