using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Findet Abschläge (Anzahlungen, Vorauszahlungen) mit Datum, Rechnungsnummer und Betrag.
/// Steht der Betrag einer Abzugszeile nicht auf ihr selbst, wird er in der Folgezeile oder
/// nach einem Seitenwechsel gesucht.
/// </summary>
public static class VorauszahlungsErkenner
{
	/// <summary>Marker einer Abschlagszeile: Abschlag, Vorauszahlung, Anzahlung, AZ, R.-Nr oder "bereits gezahlt".</summary>
	private static readonly Regex AzMarkerRegex = new(@"(?:abschlag|vorauszahlung|anzahlung|(?<![a-z])az(?![a-z])|(?<![a-z])r\.?\s*-?\s*nr(?![a-z])|bereits\s*gezahlt)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>Abzugsvermerk: "abzüglich", "abzgl.", "./.", "bereits gezahlt" oder ein
	/// mit Minuszeichen gedruckter Betrag.</summary>
	private static readonly Regex AbzugRegex = new(@"(?:abz(?:ü|ue)glich|abzgl\.?|(?<!\S)\./\.|bereits\s*(?:gezahlt|bezahlt|geleistet|erhalten)|(?<!\S)-\s*\d|\d,\d{2}\s*(?:€|EUR)?\s*-(?!\S))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	private static readonly Regex ReferenzRegex = new(@"(?:RNR|Rnr|Rnr\.|RE-?NR|Rechnungs-?Nr\.?|Nr\.?)\s*:?\s*([A-Za-z0-9][A-Za-z0-9\-/.]*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>Zahlungsweg-Schlüsselwörter als eigenständige Tokens.</summary>
	private static readonly Regex ZahlungswegRegex = new(@"(?<![\p{L}])(girocard|ec[- ]?karte|electronic\s+cash|kartenzahlung|kreditkarte|debitkarte|visa|mastercard|maestro|american\s+express|amex|paypal|barzahlung|bar\s+(?:erhalten|bezahlt|gezahlt))(?![\p{L}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>Am Zeilenanfang gedruckter Zahlbetrag der Schlussrechnung: "verbleibender Rechnungsbetrag 2.961,00"</summary>
	private static readonly Regex ZahlbetragAmAnfang = new(@"^\s*(?:rechnungsbetrag|zahlbetrag|endbetrag|restbetrag|zu\s+zahlen)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	private static readonly Regex NettoRegex = new(@"netto", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	// "inkl"/"incl" genügt auch als Wortbestandteil
	private static readonly Regex BruttoRegex = new(@"brutto|inkl|incl", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>Toleranz beim Wiederfinden des gedruckten Zahlbetrags nach der Netto-Umrechnung</summary>
	private static readonly decimal ZahlbetragToleranz = 0.02m;

	/// <summary>Zahlbetrag-Zeile: «verbleibender Rechnungsbetrag ... X», «zu zahlen ...», «noch offen ...»</summary>
	private static readonly Regex ZahlbetragRegex = new(@"\bzu\s+zahl|zahlbetrag|restbetrag|endbetrag|rechnungsbetrag|offener\s+betrag|noch\s+offen|f(?:ä|ae)llig(?:er)?\s+betrag", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	private static readonly Regex AzZeileRegex = new(@"\bAZ\b|\d\s*\.?\s*AZ|abschlag|anzahlung|vorauszahlung", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	/// <summary>Abschlagsnummer eingebettet in die Zeile: «1. AZ», «7. Abschlag»,
	/// «Vorauszahlung 3», «AZ-2»</summary>
	private static readonly Regex AzOrdinalRegex =
		new(@"(?:(?<![\d.,])([0-9]{1,2})\s*[.\-:]?\s*(?:AZ|Abschlag|Anzahlung|Vorauszahlung)|(?:Abschlag|AZ|Anzahlung|Vorauszahlung)s?\s*:?[\s\-]*([0-9]{1,2})(?![\d]|[.,]\d))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	private static readonly Regex DatumRegex = new(@"(?<![\d.])(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2}))(?!\d)");

	/// <summary>Anzahl Zeilen, in denen nach einem Seitenwechsel die nächste Geldzeile gesucht wird.</summary>
	private const int SeitenwechselZeilen = 40;

	internal static bool HatAbschlagsMarker(string text) => AzMarkerRegex.IsMatch(text);

	public static List<Vorauszahlung> Erkenne(IReadOnlyList<List<TextWort>> zeilen, string eigeneNummer = "")
		=> [..ErkenneMitArt(zeilen, eigeneNummer).Select(t => t.Vorauszahlung)];

	/// <summary>Wie <see cref="Erkenne"/>, zusätzlich mit der Angabe je Abschlagszeile, ob ihr Betrag als Netto beschriftet ist.</summary>
	public static List<(Vorauszahlung Vorauszahlung, bool ArtMetaPfadZulaessig)> ErkenneMitArt(IReadOnlyList<List<TextWort>> zeilen, string eigeneNummer = "")
	{
		var ergebnis = new List<(Vorauszahlung, bool)>();
		// nach einer Abzugszeile können Datum und Betrag in Folgezeilen stehen
		bool detailErwartet = false;

		// The index is advanced inside the loop when a detail line or a line after a page break
		// has already been consumed.
		for (int zi = 0; zi < zeilen.Count; zi++)
		{
			string text = Zeilentext(zeilen[zi]);

			// Zeile ohne Abschlagsmarker mit Zahlungsweg und abgezogenem Betrag: bereits bezahlter Betrag
			if (!AzMarkerRegex.IsMatch(text) && ZahlungswegZeile(zeilen[zi], text) is { } zw)
			{
				ergebnis.Add((zw, false));
				detailErwartet = false;
				continue;
			}

			if (!AzMarkerRegex.IsMatch(text))
			{
				// Datum und Betrag der Aufstellung können in eigenen Detailzeilen stehen
				if (SummenBlockErkenner.IstVorauszahlungsDetailZeile(zeilen[zi]))
					continue;
				// After a deduction line, an advance line on the next page is jumped to so the
				// pending detail survives the page break; otherwise the pending state ends.
				if (detailErwartet)
				{
					int? n = FortsetzungNachSeitenwechsel(zeilen, zi);
					if (n is { } naechsteZeile)
					{
						zi = naechsteZeile - 1;
						continue;
					}
				}
				detailErwartet = false;
				continue;
			}
			// Verweis auf die eigene Rechnungsnummer oder Zahlbetragszeile ist kein Abschlag
			if (!AbzugRegex.IsMatch(text) && (EnthaeltNummer(text, eigeneNummer)
				|| ZahlbetragAmAnfang.IsMatch(text)))
			{
				detailErwartet = false;
				continue;
			}

			// A marker line directly after a deduction line also counts as a deduction, because
			// its detail was still expected.
			bool istAbzug = detailErwartet || AbzugRegex.IsMatch(text);
			detailErwartet = false;
			if (!istAbzug || text.Contains('%')) continue; // Prozentangaben sind keine Abschlagsbeträge

			detailErwartet = true;
			var worte = GeldWorte(zeilen[zi]);
			// The amount is taken from the next line when it is a detail line without a marker,
			// or, when this line has no amount, from a detail line after a page break; -1 means
			// none.
			int geldZeile = zi + 1 < zeilen.Count && AzInFolgezeile(zeilen[zi + 1])
				? zi + 1 : worte.Count == 0 ? DetailNachSeitenwechsel(zeilen, zi) : -1;
			if (worte.Count == 0 && geldZeile > zi)
			{
				if (AusDetailZeile(zeilen[geldZeile]) is { Item1: var brutto } && brutto != 0)
					ergebnis.Add((new Vorauszahlung
					{
						Betrag = Math.Abs(brutto),
						ReferenzNummer = Referenz(text),
						Datum = DatumAus(text),
					}, false));
				// The detail line has been consumed, so scanning resumes after it.
				zi = geldZeile;
			}
			else if (worte.Count != 0)
			{
				// bei mehreren Geldwörtern zählt das letzte
				if (worte.Count >= 2)
				{
					if (SummenBlockErkenner.TryParseGeld(worte[^1].Text, out decimal b))
						ergebnis.Add((new Vorauszahlung
						{
							Betrag = Math.Abs(b),
							ReferenzNummer = Referenz(text),
							Datum = DatumAus(text),
						}, IstNetto(text)));
				}
				else if (SummenBlockErkenner.TryParseGeld(worte[0].Text, out decimal einzeln))
					ergebnis.Add((new Vorauszahlung
					{
						Betrag = Math.Abs(einzeln),
						ReferenzNummer = Referenz(text),
						Datum = DatumAus(text),
					}, IstNetto(text)));
			}
		}
		return ergebnis;
	}

	/// <summary>Zeile mit Zahlungsweg und genau einem als Abzug (mit Minuszeichen) gedruckten
	/// Betrag: der Betrag ist bereits bezahlt.</summary>
	private static Vorauszahlung ZahlungswegZeile(List<TextWort> zeile, string text)
	{
		var m = ZahlungswegRegex.Match(text);
		if (!m.Success || text.Contains('%')) return null;
		var worte = GeldWorte(zeile);
		if (worte.Count != 1) return null;
		string akk = worte[0].Text.Trim();
		// The minus may be part of the word or a separate token before the amount; an amount
		// without it is not a deduction.
		if (!akk.StartsWith('-') && !akk.EndsWith('-')
			&& !Regex.IsMatch(text, @"(?<!\S)-\s*" + Regex.Escape(akk.Trim('-')) + @"(?!\S)"))
			return null;                 // Betrag ohne Minuszeichen ist kein Abzug
		if (!SummenBlockErkenner.TryParseGeld(akk.Trim('-'), out decimal betrag) || betrag == 0) return null;
		string weg = m.Groups[1].Value;
		if (weg.StartsWith("bar", StringComparison.OrdinalIgnoreCase)) weg = "bar";
		return new Vorauszahlung { Betrag = Math.Abs(betrag), Datum = DatumAus(text), Zahlungsweg = weg };
	}

	private static bool EnthaeltNummer(string text, string nummer)
		=> !string.IsNullOrWhiteSpace(nummer)
			&& Regex.IsMatch(text, @"(?<![\w-])" + Regex.Escape(nummer.Trim()) + @"(?![\w-])", RegexOptions.IgnoreCase);

	private static bool IstNetto(string text) => NettoRegex.IsMatch(text) && !BruttoRegex.IsMatch(text);

	/// <summary>
	/// Als netto beschriftete Abschläge werden mit dem einzigen Steuersatz der Rechnung auf
	/// brutto hochgerechnet, wenn nicht der fällige Betrag, wohl aber der Rest nach Abzug der
	/// hochgerechneten Abschläge als Zahlbetrag gedruckt ist.
	/// </summary>
	public static bool RechneNettoAbschlaegeHoch(Invoice rechnung, IReadOnlyList<bool> netto,
		IReadOnlyList<List<TextWort>> zeilen)
	{
		// Only applies when one net flag exists per advance payment and at least one is set.
		if (netto.Count != rechnung.Vorauszahlungen.Count || !netto.Any(n => n)) return false;
		var steuersaetze = rechnung.SteuerAufstellung().Select(t => t.Satz).Distinct().ToList();
		// Grossing up needs exactly one positive tax rate; 19 gives factor 1.19, so 1,000.00 net
		// becomes 1,190.00.
		if (steuersaetze.Count != 1 || steuersaetze[0] <= 0) return false;
		decimal faktor = 1m + steuersaetze[0] / 100m;
		var hoch = rechnung.Vorauszahlungen.Select((v, k) => netto[k] ? Math.Round(v.Betrag * faktor, 2, MidpointRounding.AwayFromZero) : v.Betrag).ToList();
		decimal aufbrutto = Math.Round(rechnung.BruttoGesamt - hoch.Sum(), 2, MidpointRounding.AwayFromZero);
		// Gross-up is applied only if the current amount due is not printed but the gross total
		// minus the grossed-up advances is, within 0.02.
		if (Gedruckt(zeilen, rechnung.FaelligerBetrag, 0) || !Gedruckt(zeilen, aufbrutto, 0.02m)) return false;
		for (int k = 0; k < hoch.Count; k++)
		{
			var v = rechnung.Vorauszahlungen[k];
			v.AusNettoHochgerechnet = netto[k];
			if (netto[k])
			{
				v.Netto = v.Betrag;
				v.Steuer = hoch[k] - v.Betrag;
			}
			// Net and tax are stored before the amount is overwritten with the gross value.
			v.Betrag = hoch[k];
		}
		return true;
	}

	private static bool Gedruckt(IReadOnlyList<List<TextWort>> zeilen, decimal betrag, decimal toleranz)
		=> zeilen.Any(z => ZahlbetragRegex.IsMatch(Zeilentext(z)) && !AzZeileRegex.IsMatch(Zeilentext(z))
			&& GeldWorte(z).Any(w => SummenBlockErkenner.TryParseGeld(w.Text, out decimal g) && Math.Abs(Math.Abs(g) - betrag) <= toleranz));

	/// <summary>Betrag hinter der Brutto-Beschriftung einer Detailzeile.</summary>
	private static (decimal Wert, int Darunter)? AusDetailZeile(List<TextWort> zeile)
	{
		var worte = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
		// Searches from the right, so the last gross label decides; only the first money value
		// after it is used.
		for (int k = worte.Count - 1; k >= 0; k--)
		{
			if (!SummenBlockErkenner.ErkenneRolle(worte[k].Text, out var rolle) || rolle != RegionRolle.BruttoSumme) continue;
			string geld = worte.Skip(k + 1).Select(w => w.Text.Trim()).FirstOrDefault(t => IstGeldwert(t));
			return geld != null && SummenBlockErkenner.TryParseGeld(geld.TrimEnd('-'), out decimal wert)
				? (wert, 0) : null;
		}
		return null;
	}

	/// <summary>Erste Geldzeile nach einem Seitenwechsel, sofern sie eine Abschlagszeile ohne
	/// Prozentangabe ist.</summary>
	private static int? FortsetzungNachSeitenwechsel(IReadOnlyList<List<TextWort>> zeilen, int index)
	{
		int naechste = NaechsteGeldzeileNachSeitenwechsel(zeilen, index);
		if (naechste < 0) return null;
		string text = Zeilentext(zeilen[naechste]);
		return AzMarkerRegex.IsMatch(text) && !text.Contains('%') ? naechste : null;
	}

	/// <summary>Detailzeile mit dem Betrag einer Abzugszeile, die erst nach einem
	/// Seitenwechsel gedruckt ist.</summary>
	private static int DetailNachSeitenwechsel(IReadOnlyList<List<TextWort>> zeilen, int index)
	{
		int naechste = NaechsteGeldzeileNachSeitenwechsel(zeilen, index + 1);
		return naechste > index && AzInFolgezeile(zeilen[naechste]) ? naechste : -1;
	}

	private static int NaechsteGeldzeileNachSeitenwechsel(IReadOnlyList<List<TextWort>> zeilen, int index)
	{
		// The page of the line before the index is the reference; an empty preceding line ends the
		// search.
		if (index < 1 || index >= zeilen.Count || Seite(zeilen[index - 1]) is not { } seite) return -1;
		// Only the first money line within the next 40 lines counts, and only if it is on a later
		// page.
		for (int k = index; k < zeilen.Count && k < index + SeitenwechselZeilen; k++)
		{
			if (GeldWorte(zeilen[k]).Count == 0) continue;
			return Seite(zeilen[k]) > seite ? k : -1;
		}
		return -1;
	}

	private static int? Seite(List<TextWort> zeile) => zeile.Count == 0 ? null : zeile[0].Seite;

	private static bool AzInFolgezeile(List<TextWort> zeile)
	{
		string text = Zeilentext(zeile);
		return !AzMarkerRegex.IsMatch(text) && SummenBlockErkenner.IstVorauszahlungsDetailZeile(zeile);
	}

	private static DateTime? DatumAus(string zeilenText)
	{
		var m = DatumRegex.Match(zeilenText);
		return m.Success ? RechnungsExtraktor.ParseDatum(m.Groups[1].Value) : null;
	}

	private static string Referenz(string zeilenText)
	{
		var m = ReferenzRegex.Match(zeilenText);
		if (m.Success) return m.Groups[1].Value;
		var o = AzOrdinalRegex.Match(zeilenText);
		// Without a reference number, an ordinal such as "2. AZ" or "AZ-2" gives "Abschlag 2";
		// otherwise the reference is empty.
		return o.Success ? "Abschlag " + (o.Groups[1].Value.Length > 0 ? o.Groups[1].Value : o.Groups[2].Value) : string.Empty;
	}

	// Einzelner Text, der als Geldwert erkannt wird
	private static bool IstGeldwert(string text) => SummenBlockErkenner.GeldWorte(new List<TextWort>{new(text,1,0,0,text.Length*5,9)}).Count>0;
	private static List<TextWort> GeldWorte(List<TextWort> zeile) => SummenBlockErkenner.GeldWorte(zeile);

	private static string Zeilentext(List<TextWort> zeile)
		=> string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
}
