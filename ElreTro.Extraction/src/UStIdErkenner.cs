using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Findet beschriftete Umsatzsteuer-ID-Nummern (UStIdNr / USt-ID / UID / VAT / TVA /
/// BTW / IVA / MWSt) im Drucklayout. Die Nummer wird hinter der Beschriftung in derselben
/// Zeile oder in den folgenden Zeilen unter der Beschriftung gesucht.
/// </summary>
public static class UStIdErkenner
{
	/// <summary>
	/// Beschriftungen, die eine USt-IdNr ankuendigen.
	/// </summary>
	private static readonly Regex Beschriftung = new(
		@"(ust\.?[\s-]*id|umsatzsteuer[\s-]*id|\buid\b|\bvat\b|\btva\b|\bbtw\b|\biva\b|\bmwst\b)",
		RegexOptions.IgnoreCase);

	/// <summary>
	/// Alle gueltigen UStIdNr aus den Zeilen, dedupliziert und in
	/// Leseordnung. Leer, wenn keine beschriftete Nummer vorhanden ist.
	/// </summary>
	public static IReadOnlyList<string> Erkenne(IReadOnlyList<List<TextWort>> zeilen)
	{
		// Collects results in reading order; a number found both under and beside a label is added
		// only once.
		var id = new List<string>();
		for (int z = 0; z < zeilen.Count; z++)
		{
			var zeile = zeilen[z];
			// Numbers printed below a label in this line are taken before the same-line search, so
			// they keep their place in reading order.
			foreach (var kandidat in UnterBeschriftung(zeilen, z))
				if (!id.Contains(kandidat))
					id.Add(kandidat);

			string zeilentext = string.Join(" ", zeile.Select(w => w.Text));
			foreach (Match m in Beschriftung.Matches(zeilentext))
			{
				// Splitter hinter der Beschriftung einsammeln - Nummern werden im
				// Drucklayout oft zerlegt. Fuehrende Satzzeichen und "Nr."-Woerter
				// gehoeren nicht zur Nummer.
				var splitter = zeilentext[(m.Index + m.Length)..]
					.Split(' ', StringSplitOptions.RemoveEmptyEntries)
					.Select(w => w.Trim(':', ',', ';', '(', ')')).Where(w => w.Length > 0)
					.SkipWhile(w => !char.IsLetterOrDigit(w[0])
						|| Regex.IsMatch(w, @"^(nr|no|nummer|number|\.)\.?:?$", RegexOptions.IgnoreCase))
					.Take(5).ToList();

				// Each start position grows the joined fragments and keeps the longest valid
				// prefix, so "DE 123 456 789" split into pieces is still found as one number.
				for (int i = 0; i < splitter.Count; i++)
				{
					string? kandidat = null;
					int verbraucht = i;
					string akk = string.Empty;
					for (int j = i; j < splitter.Count; j++)
					{
						akk += splitter[j];
						if (UStIdNrValidator.IstGueltigKunde(akk))
						{
							kandidat = UStIdNrValidator.Normalisiere(akk);
							verbraucht = j;
						}
					}
					if (kandidat is null)
					{
						// If nothing valid starts at the first fragment, the label is not followed
						// by a number and later fragments are not tried.
						if (i == 0) break;   // keine Nummer hinter dieser Beschriftung
						continue;
					}
					if (!id.Contains(kandidat)) id.Add(kandidat);
					// Skips the fragments used by the match; the loop increment then moves to the
					// first fragment after it.
					i = verbraucht;
				}
			}
		}
		return id;
	}

	/// <summary>
	/// Unter einer Beschriftung gedruckte Nummer: Woerter der folgenden Zeilen auf derselben
	/// Seite, deren Mitte im Spaltenbereich des Beschriftungsworts liegt, werden zusammengesetzt
	/// und als USt-IdNr geprueft.
	/// </summary>
	private static IEnumerable<string> UnterBeschriftung(IReadOnlyList<List<TextWort>> zeilen, int index)
	{
		var woerter = zeilen[index].Where(w => !string.IsNullOrWhiteSpace(w.Text))
			.OrderBy(w => w.X).ToList();
		for (int k = 0; k < woerter.Count; k++)
		{
			var wort = woerter[k];
			// A label with digits within 40 units to its right has its number on the same line, so
			// the search below is skipped.
			if (!Beschriftung.IsMatch(wort.Text)) continue;
			// Ziffern direkt rechts der Beschriftung: die Nummer steht dort nicht darunter.
			if (woerter.Skip(k + 1).Any(w => w.X - (wort.X + wort.Breite) < 40
				&& w.Text.Any(char.IsDigit))) continue;

			// Looks at most four lines down and stops at the first valid number for this label.
			for (int n = index + 1; n < Math.Min(zeilen.Count, index + 5); n++)
			{
				// Words count as below the label only on the same page, within three label heights
				// vertically (at least 3 units), and with their centre within 40 units of the
				// label's column.
				var darunter = zeilen[n].Where(w => w.Seite == wort.Seite
					&& Math.Abs(w.Y - wort.Y) <= 3 * Math.Max(wort.Hoehe, 1)
					&& w.X + w.Breite / 2 >= wort.X - 40
					&& w.X + w.Breite / 2 <= wort.X + wort.Breite + 40)
					.OrderBy(w => w.X).Select(w => w.Text.Trim()).ToList();
				string akk = string.Concat(darunter);
				if (darunter.Count > 0 && UStIdNrValidator.IstGueltigKunde(akk))
				{
					yield return UStIdNrValidator.Normalisiere(akk);
					break;
				}
			}
		}
	}
}
