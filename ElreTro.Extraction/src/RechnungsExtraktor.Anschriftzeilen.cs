using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ElreTro.Extraction;

/// <summary>Holt alle Rechnungsfelder und den Originalbeleg aus einer PDF.</summary>
public static partial class RechnungsExtraktor
{
	/// <summary>Ob die Zeile eine Positionszeile ist: Positionsnummer am Anfang und ein Betrag in der Zeile oder kurz darunter.</summary>
	internal static bool IstPositionszeile(IReadOnlyList<List<TextWort>> zeilen, int index)
	{
		// A null result means the line does not start like an item line, so it is rejected before
		// any amount is looked for.
		if (index < 0 || index >= zeilen.Count || BeginntMitPositionsnummer(zeilen[index]) is not { } positionszeile)
		{
			return false;
		}

		if (HatBetrag(zeilen[index]))
		{
			return true;
		}

		// False marks a bare leading number such as "3" or "3.". Such a line counts only if the
		// amount is on the same line, since a bare number alone is too weak a sign.
		if (!positionszeile)
		{
			return false;
		}

		// Der Betrag kann einige Zeilen tiefer stehen, aber vor der nächsten Positionszeile.
		var grenze = System.Math.Min(zeilen.Count - 1, index + MarkerBetragsFenster);
		// The search ends at the next item line, so an item never borrows the amount of the item
		// below it.
		for (var naechste = index + 1; naechste <= grenze; naechste++)
		{
			if (BeginntMitPositionsnummer(zeilen[naechste]) != null)
			{
				return false;
			}

			if (HatBetrag(zeilen[naechste]))
			{
				return true;
			}
		}

		return false;
	}

	private static bool HatBetrag(List<TextWort> zeile) =>
		zeile.Any(w => SpaltenLerner.IstGeldwert(w.Text.Trim().TrimEnd('-')));

	/// <summary><c>null</c> = keine Positionszeile; sonst ob nicht mit einer nackten Nummer begonnen wird.</summary>
	private static bool? BeginntMitPositionsnummer(List<TextWort> zeile)
	{
		var woerter = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
			.OrderBy(w => w.X).Select(w => w.Text.Trim()).ToList();
		// An item number alone on a line is not an item line. A second word is always needed, also
		// for joining "Pos" and its number.
		if (woerter.Count < 2)
		{
			return null;
		}

		var erstesWort = woerter[0];
		// A leading date would otherwise pass as a prefixed number, so dated lines never count as
		// item lines.
		if (IstDatumWort(erstesWort))
		{
			return null;
		}

		// The second check covers "Pos" and its number read as two separate words, e.g. "Pos." and
		// "3".
		if (Regex.IsMatch(erstesWort, @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase) ||
			Regex.IsMatch(erstesWort + " " + woerter[1], @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase))
		{
			return true;
		}

		if (!IstPositionsPraefixNummer(erstesWort))
		{
			return null;
		}

		// True for prefixed numbers such as "Pos3" or other accepted prefixes. False for "12" or
		// "12.".
		return !Regex.IsMatch(erstesWort, @"^\d+\.?$");
	}

	/// <summary>Indizes aller Positionszeilen.</summary>
	internal static List<int> Positionszeilen(IReadOnlyList<List<TextWort>> zeilen) =>
		Enumerable.Range(0, zeilen.Count).Where(i => IstPositionszeile(zeilen, i)).ToList();

	/// <summary>Zeile, die außer Währungszeichen und Strichen genau einen Betrag und sonst nichts enthält.</summary>
	internal static bool IstBetragszeileOhneBeschriftung(List<TextWort> zeile)
	{
		var geld = 0;
		foreach (var w in zeile)
		{
			var stueck = w.Text.Trim();
			// Currency signs and dashes are ignored, so "€ 12,50" still counts as a line with only
			// an amount.
			if (stueck.Length == 0 || stueck == "€" || stueck == "-" ||
				stueck.Equals("EUR", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			// A trailing minus is allowed, so "12,50-" counts as an amount. Any other word makes
			// the line labeled.
			if (!SpaltenLerner.IstGeldwert(stueck.TrimEnd('-')))
			{
				return false;
			}

			geld++;
		}

		// An empty line gives 0 and two amounts give 2. Both are rejected, so only a line with
		// exactly one amount qualifies.
		return geld == 1;
	}

	/// <summary>Erste Summenzeile ohne Label ab Zeilen-Index ab; -1, wenn keine gefunden wird.</summary>
	internal static int ErsteBetragszeileOhneBeschriftung(IReadOnlyList<List<TextWort>> zeilen, int ab)
	{
		for (var index = System.Math.Max(0, ab); index < zeilen.Count; index++)
		{
			if (IstBetragszeileOhneBeschriftung(zeilen[index]))
			{
				return index;
			}
		}

		return -1;
	}

	/// <summary>Prüft, ob die Qualitätsmerkmale der Vorlage (Positionsnummern, Betragszeile ohne Beschriftung) zum Beleg passen.</summary>
	public static bool MarkerPassen(IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template)
	{
		const decimal Toleranz = 0.02m; // Rundungsunterschiede bei Einzelpreisen
		var zeilenmerkmal = template.TabellenKopfLabel?.Trim() == "(Zeilen mit Positionsnummer)";
		var endeOhneBeschriftung = template.TabellenEndeLabel?.Trim() == "(Betragszeile ohne Beschriftung)";
		if (!zeilenmerkmal && !endeOhneBeschriftung)
		{
			// Templates without either quality marker always pass this check.
			return true;
		}

		// Ohne Kopfmarker beginnt die Summensuche am Anfang des Belegs
		var koepfe = string.IsNullOrWhiteSpace(template.TabellenKopfLabel)
			? new List<int>()
			: FindeAlleLabelZeilen(zeilen, template.TabellenKopfLabel);
		// A template that expects item-number lines fails when no matching header line is found.
		if (zeilenmerkmal && koepfe.Count == 0)
		{
			return false;
		}

		if (!endeOhneBeschriftung)
		{
			return true;
		}

		// Die Summe steht unter der ersten Kopfzeile
		var ab = koepfe.Count > 0 ? koepfe[0] + 1 : 0;
		var betragIndex = ErsteBetragszeileOhneBeschriftung(zeilen, ab);
		if (betragIndex < 0)
		{
			return false;
		}
		// Two unlabeled amount lines in a row are taken as a total block and accepted without
		// comparing sums.
		if (betragIndex + 1 < zeilen.Count && IstBetragszeileOhneBeschriftung(zeilen[betragIndex + 1]))
		{
			return true;
		}

		// Betragswort always finds a word here, because the line was confirmed to hold exactly one
		// amount.
		if (!TryParseDezimal(Betragswort(zeilen[betragIndex]), out var summe))
		{
			return false;
		}

		var positionen = ExtrahierePositionen(zeilen, template, false, null);
		// The items must add up to the total within 0.02. For example, items summing to 99.99 fit
		// a total of 100.00, while 99.97 does not. With no items the check always fails.
		return positionen.Count > 0 &&
			Math.Abs(positionen.Sum(p => p.Gesamt) - summe) <= Toleranz;
	}

	private static string Betragswort(List<TextWort> zeile) =>
		zeile.Select(w => w.Text.Trim()).First(t => SpaltenLerner.IstGeldwert(t.TrimEnd('-')));

	/// <summary>Erste Ankerzeile zum Markerlabel: "(Zeilen mit Positionsnummer)"/"(Betragszeile ohne Beschriftung)" sind Qualitätsmerkmale.</summary>
	private static (int Index, bool PositionsModell)? FindeMarker(IReadOnlyList<List<TextWort>> zeilen, string label, int ab)
	{
		var normiert = label.Trim();
		if (normiert == "(Zeilen mit Positionsnummer)")
		{
			// -1 when no item line follows ab. Both markers report the item model.
			return (Positionszeilen(zeilen).FirstOrDefault(i => i >= System.Math.Max(0, ab), -1), true);
		}

		return normiert == "(Betragszeile ohne Beschriftung)"
			? (ErsteBetragszeileOhneBeschriftung(zeilen, ab), true)
			: null;
	}

	/// <summary>Ob die Zeile die darüber fortsetzt (Trennstrich, "&amp;", "und" am Ende oder Kleinbuchstabe/"&amp;" am Anfang).</summary>
	internal static bool SetztFort(string oben, string zeile)
	{
		var obenText = oben.TrimEnd();
		var zeileText = zeile.TrimStart();
		return obenText.EndsWith('-') || obenText.EndsWith('&') ||
			obenText.EndsWith(" und", StringComparison.OrdinalIgnoreCase) ||
			(zeileText.Length > 0 && (char.IsLower(zeileText[0]) || zeileText[0] == '&'));
	}

	/// <summary>Entfernt Namensvorsätze, Dubletten, GLN-Nummern, Anreden und Zusätze aus den Namenszeilen; liefert, ob eine Zielperson vor der Firma stand.</summary>
	internal static bool BereinigeNamensZeilen(List<string> zeilen)
	{
		// The loop runs backwards so that RemoveAt does not shift lines still to be visited. Lines
		// for the attention of someone are left as they are.
		for (var i = zeilen.Count - 1; i >= 0; i--)
		{
			if (ZuHaenden.IsMatch(zeilen[i].Trim()))
			{
				continue;
			}

			var ohnePraefix = NamensPraefix.Replace(zeilen[i].Trim(), string.Empty, 1);
			if (ohnePraefix != zeilen[i].Trim())
			{
				// A line that was only a prefix is dropped, unless it is the last remaining line.
				if (!ohnePraefix.Any(char.IsLetter) && zeilen.Count > 1)
				{
					zeilen.RemoveAt(i);
				}
				else if (ohnePraefix.Any(char.IsLetter))
				{
					zeilen[i] = ohnePraefix;
				}
			}
		}

		// The earlier copy of a duplicate is kept and later copies are removed.
		for (var i = zeilen.Count - 1; i > 0; i--)
		{
			if (zeilen.Take(i).Any(z => Gleich(z, zeilen[i])))
			{
				zeilen.RemoveAt(i);
			}
		}

		for (var i = 0; i < zeilen.Count; i++)
		{
			zeilen[i] = GlnVorn.Replace(zeilen[i].Trim(), string.Empty);
		}

		zeilen.RemoveAll(z => z.Length == 0);
		// Anrede(n) vor dem Namen entfernen – außer der Block bestünde nur aus der Anrede
		string anrede = null;
		// Leading salutation lines are removed, but at least one line always remains. The last one
		// removed is kept for the check further below.
		while (zeilen.Count > 1 && AnredeZeile.IsMatch(zeilen[0].Trim()))
		{
			anrede = zeilen[0].Trim();
			zeilen.RemoveAt(0);
		}

		if (zeilen.Count > 0)
		{
			zeilen[0] = SchraegAnrede.Replace(zeilen[0].Trim(), string.Empty);
		}

		// Personennamen vor einer eigenständigen Firmenzeile gehören zur Zielperson, nicht zum Firmennamen
		var zielpersonVorFirma = false;
		if (zeilen.Count > 1 && zeilen.Skip(1).Any(EigenstaendigeFirmenzeile))
		{
			// Person-name lines are dropped from the top only while a separate company line still
			// follows. Lines ending in a hyphen or carrying a legal form stay, since they belong
			// to the company name.
			while (zeilen.Count > 1 && !zeilen[0].TrimEnd().EndsWith('-') && Personenname.IsMatch(AnredeVorFirma.Replace(zeilen[0].Trim(), string.Empty)) && !Rechtsform.IsMatch(zeilen[0]) && zeilen.Skip(1).Any(EigenstaendigeFirmenzeile))
			{
				// A dropped name counts as a target person only if neither the line nor the
				// removed salutation marks it as attention of. Such a block is later rated
				// ambiguous.
				zielpersonVorFirma |= !ZuHaenden.IsMatch(zeilen[0].Trim()) && (anrede == null || !ZuHaenden.IsMatch(anrede + " "));
				// The salutation applies only to the first name that was dropped.
				anrede = null;
				zeilen.RemoveAt(0);
			}
		}

		if (zeilen.Count > 0 && Rechtsform.IsMatch(zeilen[0]))
		{
			zeilen[0] = AnredeVorFirma.Replace(zeilen[0].Trim(), string.Empty);
		}

		for (var i = 1; i < zeilen.Count; i++)
		{
			// Nach einer Firmenzeile beginnt mit einem Personennamen, einer Anrede oder einem Zusatz der Rest des Blocks
			var firmenzeile = zeilen.Take(i).Any(z => Rechtsform.IsMatch(z));
			var zeile = zeilen[i].Trim();
			if (ZuHaenden.IsMatch(zeile) || AnredeZeile.IsMatch(zeile) || AbteilungZeile.IsMatch(zeile) ||
				(firmenzeile && Personenname.IsMatch(zeile)))
			{
				// Everything from the first attention line, salutation, department line, or person
				// name after a company line onward is cut off.
				zeilen.RemoveRange(i, zeilen.Count - i);
				break;
			}
		}

		return zielpersonVorFirma;
	}

	/// <summary>Zeile direkt unter einer Rücksendezeile, die mit einer PLZ endet und eng darüber steht.</summary>
	internal static bool IstRuecksendeFortsetzung(IReadOnlyList<List<TextWort>> zeilen, int index)
	{
		// Empty lines are ruled out first, because the checks below read their first word.
		if (index < 1 || zeilen[index].Count == 0 || zeilen[index - 1].Count == 0 || !IstRuecksendezeile(zeilen[index - 1]))
		{
			return false;
		}

		var oben = zeilen[index - 1];
		var spalte = AdressSpalte(oben, oben.Min(w => w.X));
		if (spalte.Count > 0 && Regex.IsMatch(spalte[^1].Text.Trim(), @"^\d{5}$"))
		{
			// Y gets smaller further down the page, so a positive gap means the line lies below.
			// Only gaps under 16 count as directly beneath.
			var abstand = oben[0].Y - zeilen[index][0].Y;
			return abstand > 0 && abstand < 16;
		}

		return false;
	}

	/// <summary>Ob der Name außerhalb des Blocks wie ein Absender auftaucht (Rücksendezeile, Impressum) oder der Block rechts viele Kontaktangaben trägt.</summary>
	internal static bool WirktWieAbsender(IReadOnlyList<List<TextWort>> zeilen, int blockStart, int plzOrtIndex, string name, double startX)
	{
		var ziel = Norm(name);
		TextWort blockName = null;
		// Names under five letters or digits skip this search, since they would match too many
		// lines.
		for (var i = 0; i < zeilen.Count && ziel.Length >= 5; i++)
		{
			if (i >= blockStart && i <= plzOrtIndex)
			{
				continue;
			}

			if (zeilen[i].Count == 0 || !Norm(ZeilenText(zeilen[i])).Contains(ziel, StringComparison.Ordinal))
			{
				continue;
			}

			if (IstRuecksendezeile(zeilen[i]))
			{
				return true;
			}

			// Computed once, on the first hit outside the block. It holds the first word of the
			// name within the block.
			blockName ??= Enumerable.Range(blockStart, System.Math.Max(0, plzOrtIndex - blockStart))
				.Where(j => j >= 0 && j < zeilen.Count && Norm(ZeilenText(zeilen[j])).Contains(ziel, StringComparison.Ordinal))
				.Select(j => AdressSpalte(zeilen[j], startX).FirstOrDefault())
				.FirstOrDefault(w => w != null);

			// Besides the line with the name, the next five lines are searched for sender marks,
			// but only when the name does not appear solely under a recipient label.
			if (!NurAlsEmpfaengerAnschrift(zeilen, i, ziel, blockName) &&
				Enumerable.Range(i, 6).Any(k => k >= 0 && k < zeilen.Count && AbsenderMerkmal.IsMatch(ZeilenText(zeilen[k]))))
			{
				return true;
			}
		}

		var kontakte = 0;
		// The line after the postcode line is included, because contact details often continue
		// there.
		for (var i = blockStart; i <= plzOrtIndex + 1 && i < zeilen.Count; i++)
		{
			if (zeilen[i].Count == 0)
			{
				continue;
			}

			// Only words more than 20 points right of the address column count as side contacts.
			var rand = AdressSpalte(zeilen[i], startX).Max(w => w.X + w.Breite) + 20;
			var rechts = zeilen[i].Where(w => w.X > rand).OrderBy(w => w.X).ToList();
			if (KontaktAnfang.IsMatch(ZeilenText(rechts)))
			{
				kontakte++;
			}
		}

		// Three or more lines with contact details next to the block make it look like a
		// letterhead.
		return kontakte >= 3;
	}

	/// <summary>Nur Buchstaben und Ziffern, klein geschrieben.</summary>
	private static string Norm(string t) =>
		new(t.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

	/// <summary>Ob der Name in Zeile <paramref name="i"/> nur in Spalten steht, über denen eine Empfänger-Beschriftung steht.</summary>
	private static bool NurAlsEmpfaengerAnschrift(IReadOnlyList<List<TextWort>> zeilen, int i, string ziel, TextWort blockName)
	{
		var spalten = new List<List<TextWort>>();
		foreach (var wort in zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X))
		{
			if (spalten.Count == 0 || wort.X - spalten[^1].Max(v => v.X + v.Breite) > SpaltenLuecke)
			{
				spalten.Add(new List<TextWort>());
			}

			spalten[^1].Add(wort);
		}

		var namenspalten = spalten.Where(sp => Norm(ZeilenText(sp)).Contains(ziel, StringComparison.Ordinal)).ToList();
		if (namenspalten.Count == 0)
		{
			return false;
		}

		foreach (var namensspalte in namenspalten)
		{
			var erstes = namensspalte[0];
			// A name at the same spot on another page is the repeated address block and does not
			// count.
			if (blockName != null && erstes.Seite != blockName.Seite &&
			    Math.Abs(erstes.X - blockName.X) < 15 && Math.Abs(erstes.Y - blockName.Y) < 15)
			{
				continue;
			}

			var von = erstes.X - 15;
			var bis = namensspalte.Max(w => w.X + w.Breite);
			var empfaenger = false;
			// Up to three lines above are checked. The first one with words over the name column
			// decides, and a missing label fails the whole check.
			for (var k = i - 1; k >= 0 && k >= i - 3; k--)
			{
				var davor = zeilen[k]
					.Where(w => w.Seite == erstes.Seite && !string.IsNullOrWhiteSpace(w.Text) &&
					            w.X + w.Breite >= von && w.X <= bis)
					.OrderBy(w => w.X).ToList();
				if (davor.Count > 0)
				{
					empfaenger = EmpfaengerBeschriftung.IsMatch(ZeilenText(davor).Trim());
					break;
				}
			}

			if (!empfaenger)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>Ob die Namenszeilen einen einzigen Namen bilden: jede Zeile setzt die vorige fort, oder die letzte trägt nur die Rechtsform.</summary>
	internal static bool EindeutigerName(IReadOnlyList<string> zeilen) =>
		Enumerable.Range(1, System.Math.Max(0, zeilen.Count - 1)).All(i =>
			SetztFort(zeilen[i - 1], zeilen[i]) ||
			(i == zeilen.Count - 1 && NurRechtsform(zeilen[i]) && !zeilen.Take(i).Any(z => Rechtsform.IsMatch(z))));

	/// <summary>
	/// A legal-form line continues a name only if the line above does not already carry one.
	/// </summary>
	private static bool KannNamenFortsetzen(string oben, string zeile) =>
		SetztFort(oben, zeile) || (Rechtsform.IsMatch(zeile) && !Rechtsform.IsMatch(oben));

	private static bool IstZusatzZeile(string zeile) => AbteilungZeile.IsMatch(zeile.Trim()) || ZuHaenden.IsMatch(zeile.Trim());

	/// <summary>Nur die Rechtsform als eigene Zeile (z. B. "e. K.").</summary>
	private static bool NurRechtsform(string zeile)
	{
		if (!Rechtsform.IsMatch(zeile))
		{
			return false;
		}

		var woerter = Rechtsform.Replace(zeile, " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
		return woerter.All(w => RechtsformZusatz.IsMatch(w));
	}

	/// <summary>Firmenzeile mit Rechtsform, großem Anfangsbuchstaben und mindestens einem weiteren Wort aus drei Buchstaben.</summary>
	private static bool EigenstaendigeFirmenzeile(string zeile)
	{
		var t = zeile.Trim();
		// The emptiness check must come after the regex test, because t[0] would fail on an empty
		// string.
		if (!Rechtsform.IsMatch(t) || t.Length == 0 || !char.IsUpper(t[0]))
		{
			return false;
		}

		return Rechtsform.Replace(t, " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
			.Any(w => w.Count(char.IsLetter) >= 3);
	}

	private static bool Gleich(string a, string b) =>
		string.Equals(Regex.Replace(a, @"\s+", " ").Trim(), Regex.Replace(b, @"\s+", " ").Trim(), StringComparison.OrdinalIgnoreCase);

	// Rücksendezeile des Absenders über der Anschrift ("Firma | 12345 Ort | Postfach 1")
	internal static bool IstRuecksendezeile(List<TextWort> zeile)
	{
		string text = ZeilenText(zeile);
		if (!Regex.IsMatch(text, @"\b\d{5}\b"))
		{
			return false;
		}

		// PLZ mit Ort und dazu Rechtsform, Postfach oder Straße in derselben Zeile
		if (Regex.IsMatch(text, @"\b(?:D-|DE-)?\d{5}\s+\p{L}"))
		{
			if (Regex.IsMatch(text, @"\b(?:GmbH|AG|KG|e\.\s?K\.|e\.\s?V\.|Postfach|Str\.|Straße|straße|str\.)", RegexOptions.IgnoreCase) ||
				Rechtsform.IsMatch(text))
			{
				return true;
			}
		}

		// Ein als "I" gelesener Trennstrich mit PLZ und Ort
		if (Regex.Count(text, @"\sI\s") >= 1 && Regex.IsMatch(text, @"\b\d{5}\s+\p{L}"))
		{
			return true;
		}

		// Separator characters, two commas, or two spaced dashes mark a sender line as long as it
		// contains a five-digit postcode.
		return text.Count(c => c is '·' or '|' or '•' or '–' or 'ª') >= 1 ||
		       text.Count(c => c == ',') >= 2 ||
		       Regex.Count(text, @"\s-\s") >= 2;
	}

	/// <summary>Wörter der Spalte, die am Anker beginnt, bis zur nächsten großen Lücke.</summary>
	internal static List<TextWort> AdressSpalte(List<TextWort> zeile, double startX)
	{
		var sortiert = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
		var spalte = new List<TextWort>();
		foreach (var wort in sortiert)
		{
			if (wort.X + wort.Breite < startX - 15)
			{
				continue; // Wörter links vom Anker
			}

			if (spalte.Count > 0)
			{
				var vorher = spalte[^1];
				if (wort.X - (vorher.X + vorher.Breite) > SpaltenLuecke)
				{
					break; // ab der zweiten Spalte
				}
			}

			spalte.Add(wort);
		}

		// With no word at the anchor, the whole line is returned, so callers never get an empty
		// column from a non-empty line.
		return spalte.Count > 0 ? spalte : zeile;
	}

	/// <summary>Index der Zeile, die <paramref name="schritte"/> Adresszeilen über dem Anker liegt; -1, wenn der Block vorher abreißt.</summary>
	internal static int ZeileUeberInSpalte(IReadOnlyList<List<TextWort>> zeilen, int anker, int schritte, double startX)
	{
		var ohneAdresse = 0;
		var letzterTreffer = anker;
		var i = anker;
		for (; schritte > 0 && i > 0; i--)
		{
			if (AdressWoerter(zeilen[i - 1], startX, double.MaxValue).Count > 0)
			{
				schritte--;
				ohneAdresse = 0;
				letzterTreffer = i - 1;
				continue;
			}

			// Up to two lines without address words are skipped. Beyond that the block ends,
			// unless the line still sits closely above the last hit.
			if (++ohneAdresse > 2 && !EngDarueber(zeilen, letzterTreffer, i - 1))
			{
				return -1;
			}
		}

		// Running out of lines before all steps are taken also gives -1.
		return schritte == 0 ? i : -1;
	}

	/// <summary>Ob die obere Zeile auf derselben Seite höchstens eine Spaltenlücke über der unteren steht.</summary>
	private static bool EngDarueber(IReadOnlyList<List<TextWort>> zeilen, int unten, int oben) =>
		zeilen[unten].Count > 0 && zeilen[oben].Count > 0 &&
		zeilen[unten][0].Seite == zeilen[oben][0].Seite &&
		zeilen[oben][0].Y - zeilen[unten][0].Y <= SpaltenLuecke;

	/// <summary>Wörter des Adressblocks in der Spalte am Anker, begrenzt durch den rechten Rand.</summary>
	internal static List<TextWort> AdressWoerter(List<TextWort> zeile, double startX, double rechterRand)
	{
		var spalte = AdressSpalte(zeile, startX);
		// Die Spalte muss nahe am Anker beginnen (bis 15 Punkt links, bis 40 Punkt rechts).
		if (spalte.Count == 0 || spalte[0].X > startX + 40 || spalte[0].X + spalte[0].Breite < startX - 15)
		{
			return new List<TextWort>();
		}

		var woerter = new List<TextWort>();
		foreach (var wort in spalte)
		{
			if (wort.X > rechterRand)
			{
				// Jenseits des Randes nur noch dicht anschließende Namenswörter
				var luecke = woerter.Count > 0
					? wort.X - (woerter[^1].X + woerter[^1].Breite)
					: 0;
				// Beyond the margin, only name words that follow within 8 points are kept.
				if (woerter.Count == 0 || luecke > 8 || !NamensWort.IsMatch(wort.Text.Trim()))
				{
					break;
				}
			}

			woerter.Add(wort);
		}

		return woerter;
	}

	/// <summary>X-Position des ersten nicht leeren Worts der Zeile.</summary>
	internal static double TextAnfang(List<TextWort> zeile) =>
		zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).Select(w => w.X).DefaultIfEmpty(
			zeile.Count > 0 ? zeile[0].X : 0).Min();

	/// <summary>Liest den Kundennamen aus dem Adressblock über der PLZ-/Ortszeile.</summary>
	private static ExtrahierterWert LeseKundennameBlock(IReadOnlyList<List<TextWort>> zeilen, int plzOrtIndex, List<string> probleme, int grenze = -1, NamensAufbau aufbau = null)
	{
		var adressblock = LeseAdressblock(zeilen, plzOrtIndex, probleme, grenze);
		if (adressblock == null)
		{
			return null;
		}

		var blockStart = adressblock.Start;
		var kandidaten = NamensKandidaten(adressblock);

		// Ein gelernter Namensaufbau hat Vorrang
		ExtrahierterWert ausAufbau;
		// A learned name layout, when it matches, replaces the automatic name cleanup.
		if (aufbau != null && (ausAufbau = NameNachAufbau(zeilen, adressblock, aufbau)) != null)
		{
			return new ExtrahierterWert(ausAufbau.Wert, ausAufbau.Seite, ausAufbau.X, ausAufbau.Y, ausAufbau.Konfidenz)
			{
				Grund = ausAufbau.Grund, Kandidaten = kandidaten
			};
		}

		var namen = adressblock.Zeilen.Select(z => z.Item2).ToList();
		var zielpersonVorFirma = BereinigeNamensZeilen(namen);
		if (namen.Count == 0)
		{
			probleme.Add("Kundenblock: keine Namenszeile ueber dem Anker gefunden.");
			return null;
		}

		// An empty start line has no position, and then no name is returned.
		var x = zeilen[blockStart].FirstOrDefault()?.X;
		if (x == null)
		{
			return null;
		}

		// WirktWieAbsender is only checked for unambiguous names. Either finding lowers the
		// confidence from 0.5 to 0.45.
		var mehrdeutig = zielpersonVorFirma || !EindeutigerName(namen);
		// Ein eindeutiger Name, der anderswo wie ein Absender auftaucht, ist womöglich nicht der Kunde
		var wirktWieAbsender = !mehrdeutig &&
		                       WirktWieAbsender(zeilen, blockStart, plzOrtIndex, namen[0], adressblock.StartX);
		return new ExtrahierterWert(
			string.Join(" ", namen),
			zeilen[blockStart][0].Seite,
			x.Value,
			zeilen[blockStart][0].Y,
			mehrdeutig || wirktWieAbsender ? 0.45 : 0.5)
		{
			Grund = mehrdeutig ? MehrereNamenszeilenGrund : wirktWieAbsender ? NameWieAbsenderGrund : string.Empty,
			Kandidaten = kandidaten
		};
	}
}
