using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
	private static RechnungsExtraktor.PositionsZeile ErzeugePositionsZeile(PositionsLauf lauf,
		RechnungsExtraktor.PositionsEntwurf e)
	{
		var template = lauf.Template;
		var werte = e.Werte;
		var menge = e.Menge;
		var gesamt = e.Gesamt;
		var z = new RechnungsExtraktor.PositionsZeile(e.Pos, string.Join(" ", e.Bezeichnung), lauf.Zusatz.Text(werte, "Langtext"),
			e.MengeWert, e.EinzelpreisWert, e.GesamtWert, menge.Seite, menge.X, menge.Y, e.PosGueltig)
		{
			Steuersatz = LeseZeilenSteuersatz(werte, menge, lauf.RabattSpalten),
			PreisGelesen = e.PreisGueltig,
			BetragGelesen = gesamt != null && IstGeldwertPosition(gesamt.Text.Trim()),
			GedruckterPreis = e.GedruckterPreis,
			Preiseinheit = e.Preiseinheit
		};
		lauf.Zusatz.Fuelle(z, werte);
		// The discount is applied only when quantity, printed price and percentage give back the
		// printed total, so a stray percentage cannot change the line.
		if (z.RabattProzent is { } rp && z.GedruckterPreis is { } gp && RabattZeile.GehtAuf(z.Menge, gp, rp, z.Gesamt))
		{
			z = z.MitRabatt(rp);
		}
		// MwSt.-Kennzeichen, das als Stern am Betrag klebt.
		if (z.Steuerkennzeichen.Length == 0 && gesamt != null && lauf.SternKennzeichen.Count > 0 &&
		    Regex.Match(gesamt.Text.Trim(), @"\d(\*{1,2})$") is { Success: true } ks &&
		    lauf.SternKennzeichen.Contains(ks.Groups[1].Value))
		{
			z.Steuerkennzeichen = ks.Groups[1].Value;
			// The star code sticks even if the legend has no rate for it; the rate read from the
			// row stays in that case.
			if (SatzFuerKennzeichen(template.Steuerkennzeichen, ks.Groups[1].Value) is { } ksatz)
			{
				z.Steuersatz = ksatz;
			}
		}
		// Runs last on purpose: a single filled rate column overrides both the row rate and the
		// star rate.
		if (lauf.SatzBaender.Count > 0 && SatzAusBetragsspalte(werte, lauf.SatzBaender) is { } band)
		{
			z.Steuersatz = band;
		}
		return z;
	}

	// ==================================================================================================
	//  Wie ein Mensch die Seiten liest.
	//  Die Tabelle wird von Seite zu Seite verfolgt; Fusszeile und Kopfzeile werden erkannt;
	//  und Werte an gelernten Stellen werden genau dort gelesen.
	// ==================================================================================================

	private static double ZeilenOben(List<TextWort> zeile) =>
		zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).Select(w => w.Y + w.Hoehe).DefaultIfEmpty(double.MinValue).Max();

	/// Hat die Zeile das Wort ganz für sich? Also nicht als Teil eines Textes.
	internal static bool HatRandWort(List<TextWort> zeile, string wort)
	{
		var gesucht = wort.Trim().TrimEnd(':');
		return zeile.Any(w => string.Equals(w.Text.Trim().TrimEnd(':'), gesucht, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>Schneidet je Seite den Tabellenbereich zu: auf Folgeseiten fallen die Zeilen bis zur Anfangsmarke
	/// weg, und ab dem Belegende oder der Fusszeile fällt der Rest der Seite weg.</summary>
	internal static SeitenSchnitte Seitenschnitte(IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template,
		IReadOnlyList<int> kopfIndizes, int ende)
	{
		var schnitte = new SeitenSchnitte();
		var raender = TabellenRaender.Aus(template);
		// With no learned margins, no header line, or an end before the first header, nothing is
		// cut.
		if (raender.Leer || kopfIndizes.Count == 0 || ende <= kopfIndizes[0])
		{
			return schnitte;
		}
		var grenze = Math.Min(ende, zeilen.Count);
		var ersteZeileJeSeite = new Dictionary<int, int>();
		foreach (var k in kopfIndizes)
		{
			if (k < grenze && zeilen[k].Count > 0)
			{
				// TryAdd keeps the first header line per page when a page repeats the header.
				ersteZeileJeSeite.TryAdd(zeilen[k][0].Seite, k);
			}
		}
		foreach (var seite in Enumerable.Range(kopfIndizes[0], grenze - kopfIndizes[0]).Where(i => zeilen[i].Count > 0)
			         .GroupBy(i => zeilen[i][0].Seite))
		{
			var block = seite.ToList();
			int start = ersteZeileJeSeite.TryGetValue(seite.Key, out var k0) ? k0 : -1;
			// Only pages without their own header use the learned start marker.
			if (start < 0 && raender.FolgeAnfang is { } anfang)
			{
				// Folgeseite ohne Kopfzeile: die Tabelle beginnt an der gelernten Anfangsmarke, alles bis dahin fällt weg.
				var iAnfang = block.FirstOrDefault(i => HatRandWort(zeilen[i], anfang), -1);
				if (iAnfang >= 0)
				{
					schnitte.Anfang[seite.Key] = iAnfang;
					// Uses <=, so the marker line itself is dropped too, not only the lines above
					// it.
					foreach (var i in block.Where(i => i <= iAnfang))
					{
						schnitte.Weg.Add(i);
					}
					start = iAnfang;
				}
			}
			// Das Belegende zählt erst, wenn die Seite eine Position trägt.
			var erste = ErstePositionDerSeite(zeilen, block, start);
			var endZeile = int.MaxValue;
			// The end word counts only below the first position, as SetzeSeitenKante learns it, so an
			// end word in a preamble or carry-over line does not cut off the table.
			if (raender.SeitenEnde is { } ende2 && erste >= 0)
			{
				if (block.FirstOrDefault(i => i > erste && HatRandWort(zeilen[i], ende2), -1) is >= 0 and var iEnde)
				{
					endZeile = iEnde;
				}
			}
			if (raender.FusszeileOben is { } fuss)
			{
				if (block.FirstOrDefault(i => ZeilenOben(zeilen[i]) <= fuss, -1) is >= 0 and var iFuss)
				{
					// Whichever comes first, the end marker or the footer, ends the page.
					endZeile = Math.Min(endZeile, iFuss);
				}
			}
			if (endZeile != int.MaxValue)
			{
				schnitte.Ende[seite.Key] = endZeile;
				// Everything from the end line on is dropped, the end line included.
				foreach (var i in block.Where(i => i >= endZeile))
				{
					schnitte.Weg.Add(i);
				}
			}
		}
		return schnitte;
	}

	/// <summary>Die erste Position der Seite nach dem Start: eine Zeile mit einem Betrag, die keine
	/// Zwischensumme ist.</summary>
	internal static int ErstePositionDerSeite(IReadOnlyList<List<TextWort>> zeilen, IEnumerable<int> indizes, int start) =>
		indizes.FirstOrDefault(i => i > start && HatBetrag(zeilen[i]) && !IstZwischensumme(zeilen[i]), -1);

	public static double? FindeFusszeile(IReadOnlyList<List<TextWort>> zeilen)
	{
		string Maske(List<TextWort> zeile) =>
			Regex.Replace(string.Join(" ", zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).Select(w => w.Text.Trim())), @"\d", "#");
		var seiten = zeilen.Where(z => z.Any(w => !string.IsNullOrWhiteSpace(w.Text))).GroupBy(z => z[0].Seite)
			.Select(g => g.OrderBy(ZeilenOben).Take(8).ToList()).ToList();
		// A footer is only recognisable as something repeated, so at least two pages are needed.
		if (seiten.Count < 2)
		{
			return null;
		}

		// Die Fusszeile setzt am unteren Rand an; jede Zeile wird gegen alle anderen Seiten abgeglichen.
		double? obere = null;
		for (var i = 0; i < seiten.Count; i++)
		{
			var andere = seiten.Where((_, j) => j != i).SelectMany(x => x).Select(Maske).ToHashSet(StringComparer.Ordinal);
			foreach (var zeile in seiten[i])
			{
				// Digits are masked, so "Seite 1 von 3" and "Seite 2 von 3" both become "Seite #
				// von #" and match. The first line from the bottom that no other page has ends the
				// footer of that page.
				if (!andere.Contains(Maske(zeile)))
				{
					break;
				}
				obere = Math.Max(obere ?? double.MinValue, ZeilenOben(zeile));
			}
		}
		// One point of margin above the highest footer line. For example, a top of 52.34 gives
		// 53.3.
		return obere is { } o ? Math.Round(o + 1, 1) : null;
	}

	/// <summary>Das Kennzeichen ohne Leerraum, Klammern und Punkte, in Großbuchstaben.</summary>
	public static string NormalisiereKennzeichen(string text) =>
		new string(text.Where(c => !(char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '.')).ToArray()).ToUpperInvariant();

	/// <summary>Liest die Legende der Steuerkennzeichen (Kennzeichen → Satz) aus den Zeilen. Es bleiben nur
	/// Kennzeichen mit einem eindeutigen Satz bis 30 %.</summary>
	public static Dictionary<string, decimal> SteuerkennzeichenLegende(IReadOnlyList<List<TextWort>> zeilen)
	{
		var paare = new List<(string Kenner, decimal Satz)>();
		foreach (var z in zeilen)
		{
			var flach = string.Join(" ", z.OrderBy(w => w.X).Select(w => w.Text.Trim()));
			foreach (Match m in KennzeichenLegende.Matches(flach))
			{
				// Rates above 30 are taken as misreads, not tax rates.
				if (TryParseDezimal(m.Groups["satz"].Value, out var satz) && satz <= 30)
				{
					paare.Add((NormalisiereKennzeichen(m.Groups["k"].Value), satz));
				}
			}
		}
		// A code that shows up with different rates is dropped entirely rather than guessing one.
		return paare.GroupBy(f => f.Kenner).Where(g => g.Select(f => f.Satz).Distinct().Count() == 1)
			.ToDictionary(g => g.Key, g => g.First().Satz, StringComparer.Ordinal);
	}

	public static decimal? SatzFuerKennzeichen(IReadOnlyDictionary<string, decimal>? zuordnung, string kennzeichen)
	{
		var k = NormalisiereKennzeichen(kennzeichen);
		// Both sides are normalised, so "(A)" in the template matches "A." on the page. A null
		// mapping gives null.
		return zuordnung?.Where(z => NormalisiereKennzeichen(z.Key) == k).Select(z => (decimal?)z.Value).FirstOrDefault();
	}

	/// <summary>Hat das Template Betragsspalten je Steuersatz, aber keine Gesamtspalte, werden diese zu einer
	/// Gesamtspalte über ihre ganze Breite zusammengefasst.</summary>
	internal static RechnungTemplate MitBetragJeSatz(RechnungTemplate template)
	{
		var betragsSpalten = template.Spalten.Where(s => s.Rolle == "BetragUst").ToList();
		if (betragsSpalten.Count == 0 || template.Spalten.Any(s => s.Rolle == "Gesamt"))
		{
			return template;
		}
		var kopie = template.FlacheKopie();
		// The columns are copied so the caller's template stays unchanged.
		kopie.Spalten = template.Spalten.Where(s => s.Rolle != "BetragUst").Select(s => s.Kopie()).ToList();
		kopie.Spalten.Add(new SpaltenBand
		{
			Name = "Gesamt",
			Von = betragsSpalten.Min(b => b.Von),
			Bis = betragsSpalten.Max(b => b.Bis)
		});
		return kopie;
	}

	/// <summary>Der Satz der Zeile aus dem einzigen Satzband, in dem sie einen Betrag ungleich null trägt.</summary>
	private static decimal? SatzAusBetragsspalte(
		List<(TextWort Wort, double Mitte)> werte, IReadOnlyList<SpaltenBand> satzBaender)
	{
		var belegteSaetze = satzBaender
			.Where(b => werte.Any(t => t.Mitte >= b.Von - 5 && t.Mitte <= b.Bis + 5 &&
			                           IstGeldwertPosition(t.Wort.Text.Trim()) && ParseGeldPosition(t.Wort.Text) != 0))
			.ToList();
		return belegteSaetze.Count == 1 ? belegteSaetze[0].Steuersatz : null; // nur bei genau einem belegten Satzband
	}

	public static void LeseStellen(IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template,
		IReadOnlyList<PositionsZeile> positionen, ExtraktionsErgebnis ergebnis)
	{
		foreach (var region in template.Regionen.Where(r => r.Typ == RegionTyp.Stelle))
		{
			var wert = LeseStelle(zeilen, region, positionen);
			if (wert == null)
			{
				ergebnis.Probleme.Add($"Wert für {region.Rolle} steht nicht an der gelernten Stelle.");
			}
			else if (!(wert.Konfidenz < 0.7 && ergebnis.Werte.ContainsKey(region.Rolle)))
			{
				// An gelernter Stelle gefundener Wert übersteuert das Raten.
				ergebnis.Werte[region.Rolle] = Vorlaeufig(wert, region);
				// Ein Wert von fester Stelle stammt nicht mehr aus dem generischen Fallback.
				ergebnis.AusGenerischemFallback.Remove(region.Rolle);
			}
		}
	}

	public static ExtrahierterWert? LeseStelle(IReadOnlyList<List<TextWort>> zeilen, TemplateRegion region,
		IReadOnlyList<PositionsZeile> positionen)
	{
		if (region.StelleLinks is not { } links || region.StelleRechts is not { } rechts)
		{
			return null;
		}
		var keyed = zeilen.Where(z => z.Count > 0).OrderBy(z => z[0].Seite).ThenByDescending(z => z.Max(w => w.Y)).ToList();

		if (region.StelleBezug == "Tabelle")
		{
			// Bezug Tabelle: der Betrag in der gelernten Zeile unter der Positionstabelle.
			if (BetragszeileUnterTabelle(keyed, positionen, rechts, region.StelleZeile ?? 0) is { } tw)
			{
				return new ExtrahierterWert(OhneWaehrung(tw.Text), tw.Seite, tw.X, tw.Y, StelleKonfidenz);
			}
			return null;
		}

		int maxSeite = keyed.Count == 0 ? 1 : keyed.Max(z => z[0].Seite);
		// Any value other than -1 reads from page 1.
		int seite = region.StelleSeiteNr == -1 ? maxSeite : 1; // -1: die letzte Seite
		double zeileMitte = region.StelleY ?? double.NaN;
		// Only rows within 4 points of the learned height count, and the closest one wins.
		var zeile = keyed.Where(z => z[0].Seite == seite && Math.Abs(z.Max(w => w.Y) - zeileMitte) <= 4)
			.OrderBy(z => Math.Abs(z.Max(w => w.Y) - zeileMitte)).FirstOrDefault();
		if (zeile == null)
		{
			return null;
		}
		var woerter = zeile.OrderBy(w => w.X).ToList();

		// The word must start within 8 points of the learned left edge.
		var start = woerter.FindIndex(w => Math.Abs(w.X - links) <= 8);
		if (start < 0)
		{
			// Sonst ein Wort, das rechtsbündig an der gelernten Stelle endet.
			start = woerter.FindIndex(w => Math.Abs(w.X + w.Breite - rechts) <= 8);
		}
		if (start < 0)
		{
			// Without an anchor word, all words touching the learned range are joined and marked
			// with the lower confidence of 0.5.
			var ueber = woerter.Where(w => w.X + w.Breite >= links - 8 && w.X <= rechts + 8).ToList();
			return ueber.Count == 0
				? null
				: new ExtrahierterWert(string.Join(" ", ueber.Select(w => w.Text.Trim())), ueber[0].Seite, ueber[0].X, ueber[0].Y, 0.5);
		}
		var ersteWort = woerter[start];

		// Beträge: nur das erste Wort, ohne Währung.
		if (IstBetragsRolle(region.Rolle))
		{
			// An amount that does not parse is still returned, but with confidence 0.5.
			return TryParseDezimal(OhneWaehrung(ersteWort.Text), out _)
				? new ExtrahierterWert(OhneWaehrung(ersteWort.Text), ersteWort.Seite, ersteWort.X, ersteWort.Y, StelleKonfidenz)
				: new ExtrahierterWert(ersteWort.Text.Trim(), ersteWort.Seite, ersteWort.X, ersteWort.Y, 0.5);
		}

		var wortlaut = new List<TextWort> { ersteWort };
		// Words are collected until the first gap wider than StelleWortluecke, so a neighbouring
		// column is not taken in.
		for (var n = start + 1; n < woerter.Count && woerter[n].X - (woerter[n - 1].X + woerter[n - 1].Breite) <= StelleWortluecke; n++)
		{
			wortlaut.Add(woerter[n]);
		}
		var text = string.Join(" ", wortlaut.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
		if (!string.IsNullOrEmpty(region.Muster))
		{
			// The pattern is anchored at the start of the text, and group 1 holds the whole
			// pattern match. Without a match the full text is returned with confidence 0.5.
			var m = MusterTreffer(text, "^(" + region.Muster + ")", RegexOptions.CultureInvariant);
			return m.Success
				? new ExtrahierterWert(m.Groups[1].Value.Trim(), ersteWort.Seite, ersteWort.X, ersteWort.Y, StelleKonfidenz)
				: new ExtrahierterWert(text, ersteWort.Seite, ersteWort.X, ersteWort.Y, 0.5);
		}
		return new ExtrahierterWert(text, ersteWort.Seite, ersteWort.X, ersteWort.Y, StelleKonfidenz);
	}
}
