/*
 * Checks each captured position line of a template whose form type is Zaehler against the numbers
 * read from the document and collects warnings for a human. Pruefe groups the read words into
 * lines, finds the line at each position's page and height, and runs its checks in a fixed order,
 * stopping at the first warning for that position. ZahlenDerZeile picks the numbers to compare.
 * Zahlenprobe tries to explain each of them from quantity, price and amount. Wert parses
 * German-formatted numbers for all of them, and Gleich is the shared tolerant comparison.
 */
using System.Globalization;
using System.Text.RegularExpressions;

using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>Gleicht erfasste Positionszeilen mit den gelesenen Zahlen des Originals ab.</summary>
public static class PositionsAbgleich
{
    /// <summary>
    /// Steht die Menge als eigenes Wort mitten im Text, also mit Buchstaben davor und dahinter?
    /// </summary>
    internal static bool MengeMittenImText(IReadOnlyList<TextWort> zeile, decimal menge, SpaltenBand? bez)
    {
        // Keeps words whose horizontal centre lies at or right of the label column start, with 2
        // units of slack, and orders them left to right so that neighbours follow reading order.
        var text = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)
            && (bez == null || w.X + w.Breite / 2 >= bez.Von - 2)).OrderBy(w => w.X).ToList();
        // The first and last words are skipped because a number there cannot have text on both
        // sides.
        for (var z = 1; z < text.Count - 1; z++)
        {
            decimal wert;
            // Wert yields null for anything that is not a number in German money form, so such
            // words are passed over.
            var roh = Wert(text[z].Text.Trim());
            if (roh is null) continue;
            wert = roh.Value;
            // The letters only need to be somewhere to the left and somewhere to the right, not
            // adjacent; "Schraube 4 Stück" with quantity 4 returns true.
            if (Gleich(wert, menge)
                && text.Take(z).Any(w => w.Text.Any(char.IsLetter))
                && text.Skip(z + 1).Any(w => w.Text.Any(char.IsLetter))) return true;
        }
        return false;
    }

    /// <summary>
    /// Prüft die erfassten Positionszeilen gegen das Original und liefert, was einem Menschen auffällt.
    /// </summary>
    public static IReadOnlyList<PositionsWarnung> Pruefe(VerarbeitungsErgebnis ergebnis, IReadOnlyList<TextWort> woerter)
    {
        var warnungen = new List<PositionsWarnung>();
        var vorlage = ergebnis.VerwendetesTemplate;
        var zeilen = ergebnis.PositionsZeilen;
        if (vorlage is null || vorlage.Formular != FormularTyp.Zaehler || zeilen.Count == 0) return warnungen;
        // Without read words no line can match, so every position then only gets the sum-line
        // check.
        var woerterZeilen = woerter.Count == 0 ? new List<List<TextWort>>() : PruefAnsichtDienst.Zeilen(woerter).ToList();
        // Das Zahlformat der Vorlage gilt auf demselben Weg wie in der Prüfansicht.
        if (vorlage.Zahlformat != null && woerterZeilen.Count > 0)
            woerterZeilen = Zahlformate.Wende(woerter, woerterZeilen, vorlage).Item2.ToList();
        // With no label column, bez is null and the column filters apply no left bound.
        var bez = vorlage.Spalten.FirstOrDefault(s => s.Name == "Bezeichnung");
        for (var z = 0; z < zeilen.Count; z++)
        {
            var p = zeilen[z];
            var nr = z + 1;
            var bezeichnung = (p.Bezeichnung ?? string.Empty).Trim();
            // Labels longer than 32 characters are shortened by Kuerze for the message.
            var anzeige = bezeichnung.Length > 0 ? $"Position {nr} („{Kuerze(bezeichnung)}“)" : $"Position {nr}";
            // Each check ends with continue or break, so a position gets at most one warning; sum
            // and title lines are reported before any number check.
            if (IstSummenzeile(bezeichnung))
            {
                warnungen.Add(new PositionsWarnung(nr, "Summenzeile",
                    $"{anzeige}: sieht wie eine Summen-, Titel- oder Übertragszeile aus, nicht wie eine Leistung – richtig gelesen?"));
                continue;
            }
            // A read line belongs to the position when it is on the same page and its first word
            // is within 2.5 units vertically; the first such line wins, and with none the position
            // is not checked further.
            var gelesenZ = woerterZeilen.FirstOrDefault(v => v.Count > 0 && v[0].Seite == p.Seite
                && Math.Abs(v[0].Y - p.Y) <= 2.5);
            if (gelesenZ is null) continue;
            // Label, article number and position number are passed as already-read text, so words
            // contained in them are not counted again.
            var zahlenDerZeile = ZahlenDerZeile(gelesenZ, vorlage, bezeichnung + " " + p.ArtikelNummer + " " + p.Position);
            // Ohne Preis und Betrag muss die Menge als Zahl in der Zeile stehen.
            if (p.Gesamt == decimal.Zero && p.Einzelpreis == decimal.Zero && p.Menge > decimal.One
                && !zahlenDerZeile.Any(z => Gleich(z, p.Menge)))
            {
                // Quantities of 0 and 1 never reach this warning.
                warnungen.Add(new PositionsWarnung(nr, "Zahlen",
                    $"{anzeige}: ohne Preis und Betrag, die Menge {p.Menge.ToString("0.####", De)} steht so nicht im Beleg – gehört die Zeile zur Tabelle?"));
                continue;
            }
            // Parses every word of the read line without column or already-read filters;
            // Zahlenprobe only uses it as a fallback for finding the quantity.
            var ganzeZeile = gelesenZ.Select(w => Wert(w.Text)).Where(z => z.HasValue).Select(z => z!.Value).ToList();
            // Takes only comma-decimal numbers from the label, such as "2,5" in "Kabel 2,5 mm²";
            // plain integers and pieces of "1.234,5" do not match.
            var textZahlen = Regex.Matches(bezeichnung, @"(?<![\d,.])\d+,\d+(?![\d,])").Select(m => Wert(m.Value)).Where(z => z.HasValue).Select(z => z!.Value).ToList();
            var fremd = Zahlenprobe(p, zahlenDerZeile, bezeichnung, ganzeZeile);
            if (fremd.Length > 0)
            {
                warnungen.Add(new PositionsWarnung(nr, "Zahlen", $"{anzeige}: {fremd} – richtig gelesen?"));
                continue;
            }
            // Only reached when Zahlenprobe found nothing; quantities 0 and 1 are excluded.
            if (p.Gesamt == decimal.Zero && p.Einzelpreis == decimal.Zero && p.Menge != decimal.Zero
                && p.Menge != decimal.One && MengeMittenImText(gelesenZ, p.Menge, bez))
            {
                warnungen.Add(new PositionsWarnung(nr, "Zahlen", $"{anzeige}: ohne Preis und Betrag, die Menge {p.Menge.ToString("0.####", De)} steht mitten im Text – gehört die Zeile zur Rechnung?"));
                continue;
            }
            // Quantity is tested before unit price, and break reports only the first hit: a value
            // that occurs among the label's comma numbers but not among the line's numbers.
            foreach (var wert in new[] { (Wert: p.Menge, Was: "Menge"), (Wert: p.Einzelpreis, Was: "Einzelpreis") })
            {
                if (wert.Wert != decimal.Zero && textZahlen.Any(t => Gleich(t, wert.Wert))
                    && !zahlenDerZeile.Any(t => Gleich(t, wert.Wert)))
                {
                    warnungen.Add(new PositionsWarnung(nr, "Zahlen", $"{anzeige}: {wert.Was} {wert.Wert.ToString("0.####", De)} steht nur in der Bezeichnung – richtig gelesen?"));
                    break;
                }
            }
        }
        return warnungen;
    }

    /// <summary>
    /// Die Zahlen der gelesenen Zeile ab der Bezeichnungsspalte, ohne zu ignorierende Spalten und ohne
    /// Wörter, die schon als Bezeichnung, Artikelnummer oder Position gelesen sind.
    /// </summary>
    internal static List<decimal> ZahlenDerZeile(IReadOnlyList<TextWort> zeile, RechnungTemplate vorlage, string schonGelesen)
    {
        var bez = vorlage.Spalten.FirstOrDefault(s => s.Name == "Bezeichnung");
        var nieLesen = vorlage.Spalten.Where(s => s.Rolle == "Ignorieren").ToList();
        var ohne = OhneLeerraum(schonGelesen);
        return zeile.Where(w => (bez == null || w.X + w.Breite / 2 >= bez.Von - 2)
                && !nieLesen.Any(s => w.X + w.Breite / 2 >= s.Von && w.X + w.Breite / 2 <= s.Bis))
            .Select(w => w.Text.Trim()).Where(t => !ohne.Contains(OhneLeerraum(t), StringComparison.Ordinal)).Select(Wert)
            .Where(z => z.HasValue).Select(z => z!.Value).ToList();
    }

    /// <summary>
    /// Die Zahlenprobe: jede Zahl der Zeile muss sich aus Menge, Preis, Betrag, Steuersatz, Rabatt oder
    /// Preiseinheit erklären lassen. Liefert sonst einen Hinweistext, leer wenn alles passt.
    /// </summary>
    /// <param name="zahlen">Die Zahlen der gelesenen Zeile.</param>
    internal static string Zahlenprobe(RechnungsExtraktor.PositionsZeile p, IReadOnlyList<decimal> zahlen, string bezeichnung = "", IReadOnlyList<decimal>? ganzeZeile = null)
    {
        // With no numbers there is nothing to explain, so no warning.
        if (zahlen.Count == 0) return string.Empty;
        var menge = p.Menge;
        var preis = p.Einzelpreis;
        var betrag = p.Gesamt;
        // Marks are kept per index, so duplicate numbers are tracked separately.
        var erklaert = new bool[zahlen.Count];

        // Every number may match any of these values; menge * preis also covers a printed product
        // that differs from the amount.
        var bekannt = new List<decimal> { menge, preis, betrag, menge * preis };
        if (p.Steuersatz is { } steuer) bekannt.Add(steuer);
        if (p.RabattProzent is { } rabPct) bekannt.Add(rabPct);
        if (p.RabattBetrag is { } rabBtr) bekannt.Add(rabBtr);
        // With a printed price, each number strictly between 0 and 100 is tried as a discount
        // rate: price 20, quantity 5 and rate 10 give 20 · 5 · 0,9 = 90, matching amount 90, so
        // 20, 10 and 100 become known.
        if (p.GedruckterPreis is { } gep && menge != decimal.Zero)
            foreach (var rab in zahlen.Where(z => z > decimal.Zero && z < 100))
                if (Gleich(gep * menge * (1 - rab / 100), betrag)) bekannt.AddRange(new[] { gep, rab, gep * menge });
        // Bruttopreis und Rabattsatz, die zusammen den Einzelpreis ergeben.
        foreach (var rab in zahlen.Where(z => z > decimal.Zero && z < 100))
            foreach (var brutto in zahlen.Where(l => l > preis && preis != decimal.Zero))
                if (Gleich(brutto * (1 - rab / 100), preis)) bekannt.AddRange(new[] { brutto, rab });
        // Teilbeträge, die zusammen den Betrag ergeben.
        var teile = zahlen.Where(z => z != decimal.Zero && z != betrag).Distinct().Take(8).ToList();
        // Tries every subset of up to eight distinct parts (at most 255 masks). The first subset
        // that sums to the amount is added and the search stops, e.g. 40 and 2,50 for amount
        // 42,50.
        for (var maske = 1; maske < 1 << teile.Count; maske++)
        {
            // Single numbers are skipped, so only combinations count as partial sums.
            if (System.Numerics.BitOperations.PopCount((uint)maske) < 2) continue;
            decimal teilsumme = default;
            for (var zi = 0; zi < teile.Count; zi++) if ((maske & (1 << zi)) != 0) teilsumme += teile[zi];
            if (betrag != decimal.Zero && Gleich(teilsumme, betrag))
            {
                for (var zi = 0; zi < teile.Count; zi++) if ((maske & (1 << zi)) != 0) bekannt.Add(teile[zi]);
                break;
            }
        }
        // Preis je Preiseinheit, wenn die Preiseinheit selbst in der Zeile steht.
        foreach (var pe in Preiseinheiten)
            if (preis != decimal.Zero && zahlen.Any(z => Gleich(z, preis * pe)) && zahlen.Any(z => z == pe))
            {
                // Price 0,125 with both 12,50 and 100 in the line explains both numbers.
                bekannt.Add(preis * pe);
                bekannt.Add(pe);
            }
        // If the price equals the amount, a single occurrence may be the amount, so a second
        // occurrence is required.
        var preisSteht = p.PreisGelesen && preis != decimal.Zero && zahlen.Count(z => Gleich(z, preis)) > (Gleich(preis, betrag) ? 1 : 0);
        // Marks each still-open index whose value satisfies the predicate; it never removes a
        // mark.
        void erklaren(Func<decimal, bool> passt)
        {
            for (var z = 0; z < zahlen.Count; z++) if (!erklaert[z] && passt(zahlen[z])) erklaert[z] = true;
        }
        // 0 and 1 always count as explained; the fixed tax rates count only when the price stands
        // in the line.
        erklaren(z => bekannt.Any(b => Gleich(z, b)) || z == decimal.Zero || z == decimal.One
            || preisSteht && Steuersaetze.Contains(z));
        if (erklaert.All(e => e)) return string.Empty;

        // When numbers remain open, the line still passes if quantity, price and arithmetic agree.
        // Here the quantity may appear among the filtered numbers, anywhere in the whole line, or
        // exactly as the label's first word, or it may be 1 with the price printed.
        var mengeSteht = zahlen.Any(z => Gleich(z, menge))
            || ganzeZeile != null && ganzeZeile.Any(z => Gleich(z, menge))
            || bezeichnung.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(1).Any(w => Wert(w) is { } erste && erste == menge)
            || menge == decimal.One && preisSteht;
        // The price also counts as explained when it appears scaled by 10, 100 or 1000, even
        // without the unit itself.
        var preisErklaert = preisSteht || p.PreisGelesen && preis != decimal.Zero
            && Preiseinheiten.Any(pe => zahlen.Any(z => Gleich(z, preis * pe)));
        var rechnet = menge != decimal.Zero && Gleich(menge * preis, betrag)
            || p.RabattProzent is { } rabattSatz && Gleich(menge * preis * (1 - rabattSatz / 100), betrag);
        if (mengeSteht && preisErklaert && rechnet) return string.Empty;
        // With quantity and amount both zero, the line passes when a zero stands in it.
        if (menge == decimal.Zero && betrag == decimal.Zero && mengeSteht) return string.Empty;

        // Lists at most three distinct open numbers in line order, with German thousands grouping.
        var offen = zahlen.Where((z, k) => !erklaert[k]).Distinct().Take(3).Select(z => z.ToString("#,0.####", De));
        return $"in der Zeile stehen Zahlen ({string.Join("; ", offen)}), die nicht zu Menge {menge.ToString("0.####", De)}, "
            + $"Einzelpreis {preis.ToString("#,0.00##", De)} und Betrag {betrag.ToString("#,0.00", De)} passen";
    }

    /// <summary>Erkennt Summen-, Titel- und Übertragszeilen an ihrer Bezeichnung.</summary>
    internal static bool IstSummenzeile(string bezeichnung) => SummenZeile.IsMatch(bezeichnung ?? string.Empty);

    /// <summary>Liest eine Geldzahl in deutscher Schreibweise, Euro- und Prozentzeichen werden übergangen.</summary>
    internal static decimal? Wert(string text)
    {
        // Euro and percent signs are removed wherever they occur before matching.
        var t = text.Trim().Replace("€", string.Empty, StringComparison.Ordinal).Replace("%", string.Empty, StringComparison.Ordinal).Trim();
        if (t.Length == 0 || !Zahl.IsMatch(t)) return null;
        // Integers with a leading zero such as "007" give null; "0" and "0,50" pass.
        if (t.Length > 1 && t[0] == '0' && !t.Contains(',', StringComparison.Ordinal)) return null;
        // The minus may be leading, as a hyphen or Unicode minus, or trailing, as in "44,00-".
        var negativ = t.StartsWith('-') || t.StartsWith('−') || t.EndsWith('-');
        t = t.Trim('-', '−');
        // Without a comma, only plain integers up to five digits are accepted: "12345" parses,
        // while "123456" and "1.234" give null.
        if (!t.Contains(',', StringComparison.Ordinal) && (t.Length > 5 || t.Contains('.', StringComparison.Ordinal))) return null;
        // Parsing with de-DE turns "1.234,56" into 1234.56, and "44,00-" returns -44.
        if (!decimal.TryParse(t, NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, De, out var wert)) return null;
        return negativ ? -wert : wert;
    }

    /// <summary>
    /// Compares magnitudes, so the sign is ignored. The tolerance is 0,011 or 0,05 % of |b|,
    /// whichever is larger: b = 10 allows 0,011, b = 1000 allows 0,5. The relative part dominates
    /// above |b| = 22.
    /// </summary>
    private static bool Gleich(decimal a, decimal b) => Math.Abs(Math.Abs(a) - Math.Abs(b)) <= Math.Max(0.011m, Math.Abs(b) * 0.0005m);
    /// <summary>
    /// Removing all whitespace lets "1 234" match "1234" in the already-read check.
    /// </summary>
    private static string OhneLeerraum(string text) => Regex.Replace(text ?? string.Empty, @"\s", string.Empty);

    /// <summary>
    /// The result has at most 32 characters: 31 kept plus the ellipsis.
    /// </summary>
    private static string Kuerze(string text) => text.Length > 32 ? text.Substring(0, 31) + "…" : text;

    /// <summary>
    /// Supplies comma decimals and dot grouping both for parsing and for every number in the
    /// messages.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Case-insensitive. It matches sum words at the start such as "Zwischensumme" or
    /// "Gesamtbetrag", "Übertrag von/aus/auf" anywhere, "Titel" followed by digits or Roman
    /// numerals, and English carried or brought forward lines.
    /// </summary>
    private static readonly Regex SummenZeile = new(@"^\s*(zwischen|titel|gesamt|end|netto)?summen?\b|^\s*(zusammenstellung|übertrag|uebertrag|zwischentotal|subtotal|sub-total|total|gesamt(betrag|netto|leistung)?)\b|\b(übertrag|uebertrag)\s+(von|aus|auf)\b|^\s*titel\s+[\dIVX]+\b|^\s*(carried|brought)\s+forward\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Geldzahlform ohne Kurzzeichen: "1.234,56", "598,00", "120.000,00", "44,00-".</summary>
    private static readonly Regex Zahl = new(@"^[-−]?(\d{1,3}(\.\d{3})+|\d+)(,\d+)?-?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Steuersätze, die als erklärt gelten, wenn der Preis der Zeile im Beleg steht.
    /// </summary>
    private static readonly HashSet<decimal> Steuersaetze = new() { 2.5m, 2.6m, 3.8m, 5m, 7m, 7.7m, 8.1m, 10m, 13m, 16m, 19m, 20m, 21m };

    /// <summary>Preiseinheiten, auf die sich ein gedruckter Preis beziehen kann.</summary>
    private static readonly decimal[] Preiseinheiten = { 10m, 100m, 1000m };
}
