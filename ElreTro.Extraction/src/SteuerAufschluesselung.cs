using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Die gedruckte Steuer-Aufschlüsselung eines Belegs: pro ausgewiesenem Steuersatz die Bemessungsgrundlage
/// (Netto) und die darauf berechnete Steuer — der Steuersatz (§ 14 Abs. 4 Nr. 8 UStG), den manche Betriebs-
/// software nicht pro Position erfasst. Die Zeilen werden im Summenblock gefunden (<see cref="Finde"/>) und von
/// der Arbeitsoberfläche in die Rechnung übernommen (<see cref="UebernimmGedruckte(VerarbeitungsErgebnis, bool)"/>).
/// </summary>
public static class SteuerAufschluesselung
{
    // höchstens 2 Cent Abweichung der gedruckten gegen die berechnete Steuer
    private static readonly decimal Toleranz = 0.02m;

    /// <summary>
    /// The lookbehind keeps "1.19 %" or "100,5 %" from being read as a rate taken from the middle
    /// of a longer number. The pattern allows one or two integer digits and up to three decimals,
    /// for example "7 %", "19,0 %" or "5.5%".
    /// </summary>
    private static readonly Regex SatzRegex = new(@"(?<![\d,.])(\d{1,2}(?:[,.]\d{1,3})?)\s*%", RegexOptions.Compiled);
    /// <summary>
    /// Discount lines without any tax keyword carry a percentage that is not a tax rate. A line
    /// such as "MwSt-Rabatt" still passes the filter because of the negative lookahead.
    /// </summary>
    private static readonly Regex RabattOhneSteuer = new(@"^(?!.*(?:ust|mwst|steuer|vat|tax)).*(?:rabatt|nachlass|discount)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<GedruckteSteuerZeile> Finde(IReadOnlyList<List<TextWort>> zeilen)
    {
        var ergebnis = new List<GedruckteSteuerZeile>();
        foreach (var zeile in zeilen)
        {
            if (SummenBlockErkenner.IstVorauszahlungsDetailZeile(zeile))
            {
                continue;
            }

            var text = string.Join(" ", zeile.Select(w => w.Text));
            // ein Skonto ist kein Steuersatz, ebenso wenig der Prozentwert einer Rabattzeile ohne Steuerbezug
            if (text.Contains("skonto", StringComparison.OrdinalIgnoreCase) || RabattOhneSteuer.IsMatch(text))
            {
                continue;
            }

            // Only rates above 0 and up to 27 count. A line that names several different rates is
            // skipped, because its amounts cannot be assigned to a single rate.
            var saetze = SatzRegex.Matches(text).Select(m => decimal.Parse(m.Groups[1].Value.Replace(',', '.'),
                    CultureInfo.InvariantCulture)).Where(s => s > 0 && s <= 27).Distinct().ToList();
            if (saetze.Count != 1)
            {
                continue;
            }

            var satz = saetze[0];

            // Bemessungsgrundlage × Satz = Steuer (auf Cent gerundet)
            var betraege = new List<decimal>();
            foreach (var wort in SummenBlockErkenner.GeldWorte(zeile))
            {
                try
                {
                    betraege.Add(Math.Abs(SummenBlockErkenner.ParseGeld(wort.Text)));
                }
                catch (Exception ex) when (ex is FormatException or OverflowException)
                {
                }
            }

            var paar = PassendesPaar(satz, betraege);
            if (paar is { } p)
            {
                ergebnis.Add(new GedruckteSteuerZeile(satz, p.Item1, p.Item2, zeile[0].Seite, zeile[0].Y));
            }
            else if (betraege.Count == 1 && betraege[0] > 0)
            {
                // A line with a single amount is taken to show only the tax, so its base stays
                // null for Auswahl to fill in.
                ergebnis.Add(new GedruckteSteuerZeile(satz, null, betraege[0], zeile[0].Seite, zeile[0].Y));
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Looks for a pair in which the larger amount times the rate, rounded commercially to the
    /// cent, gives the smaller one within the tolerance. For example, 100.00 at 19 % gives 19.00.
    /// The first pair found wins, in list order.
    /// </summary>
    private static (decimal, decimal)? PassendesPaar(decimal satz, List<decimal> betraege)
    {
        for (var i = 0; i < betraege.Count; i++)
        {
            for (var j = 0; j < betraege.Count; j++)
            {
                if (i != j && betraege[i] > betraege[j] && betraege[j] != 0
                    && Math.Abs(decimal.Round(betraege[i] * satz / 100, 2, MidpointRounding.AwayFromZero) - betraege[j]) <= Toleranz)
                {
                    return (betraege[i], betraege[j]);
                }
            }
        }

        return null;
    }

    /// <summary>Übernimmt die gedruckten Steuerbeträge je Satz in die Rechnung — aber nur solche, die von der
    /// berechneten Steuer höchstens um die zulässige Rundung abweichen; andernfalls wäre die Rechnung in sich
    /// unschlüssig, was schlimmer ist als die Lücke.</summary>
    public static void UebernimmGedruckte(IReadOnlyList<GedruckteSteuerZeile> kandidaten, decimal? steuerSumme,
        Invoice rechnung)
    {
        // die Zuordnung gilt je Rechnung neu
        rechnung.GedruckteSteuerJeSatz.Clear();
        if (rechnung.Positionen.Count == 0)
        {
            return;
        }

        var saetze = rechnung.SteuerAufstellung().Where(t => t.Basis != 0 && t.Satz != 0).ToList();
        var aufschluesselung = kandidaten.Count == 0 ? null : Auswahl(kandidaten, rechnung.NettoGesamt);

        if (aufschluesselung is not null)
        {
            foreach (var z in aufschluesselung)
            {
                var (_, netto, steuer) = saetze.FirstOrDefault(t => t.Satz == z.Satz);
                // A printed line without a base is accepted on the tax alone; one with a base must
                // also match the computed net. Identical amounts are never adopted, because
                // Rundungscent requires a difference greater than 0.
                if (netto != 0 && (z.Basis is null || Math.Abs(Math.Abs(netto) - z.Basis.Value) <= Toleranz)
                    && Rundungscent(rechnung, z.Satz, steuer, z.Steuer))
                {
                    rechnung.GedruckteSteuerJeSatz[z.Satz] = z.Steuer;
                }
            }
        }
        else if (saetze.Count == 1 && steuerSumme is { } summe)
        {
            // Nur ein Steuersatz: die gedruckte Steuersumme gilt für ihn, wenn sie nur um Rundungscent abweicht
            if (Rundungscent(rechnung, saetze[0].Satz, saetze[0].Steuer, summe))
            {
                rechnung.GedruckteSteuerJeSatz[saetze[0].Satz] = Math.Abs(summe);
            }
        }
    }

    /// <summary>Gedruckte und berechnete Steuer weichen voneinander ab, aber höchstens um die für den Satz
    /// zulässige Rundung.</summary>
    private static bool Rundungscent(Invoice rechnung, decimal satz, decimal berechnet, decimal gedruckt)
    {
        var differenz = Math.Abs(Math.Abs(berechnet) - Math.Abs(gedruckt));
        // Difference 0 means false, so only real rounding deviations are adopted, within the limit
        // RechnungsValidator allows for this rate.
        return differenz > 0 && differenz <= RechnungsValidator.SteuerRundungFuer(rechnung, satz);
    }

    public static void UebernimmGedruckte(VerarbeitungsErgebnis ergebnis, bool steuerVonHand = false)
    {
        // When tax was entered by hand, the printed lines are ignored and only the printed tax
        // total can still be adopted.
        var kandidaten = steuerVonHand ? [] : ergebnis.GedruckteSteuer;
        decimal? steuerSumme = ergebnis.ExtrahierteWerte.TryGetValue(RegionRolle.SteuerSumme, out var s)
                               && RechnungsExtraktor.TryParseDezimal(s.Wert, out var v)
            ? v
            : null;
        UebernimmGedruckte(kandidaten, steuerSumme, ergebnis.Rechnung);
    }

    public static IReadOnlyList<GedruckteSteuerZeile>? Auswahl(IReadOnlyList<GedruckteSteuerZeile> kandidaten, decimal netto)
    {
        var (mitBasis, unsicher) = EindeutigeAuswahl(
            kandidaten, (basis, _) => Math.Abs(basis - Math.Abs(netto)) <= Toleranz);
        if (mitBasis is not null)
        {
            return mitBasis;
        }

        // Several matching combinations with a base means the choice is ambiguous. Falling back to
        // lines without a base would then be a guess.
        if (unsicher)
        {
            return null;
        }

        // Ohne Basis: die gedruckte Steuer muss zum Netto des Belegs passen
        var ohneBasis = kandidaten.Where(k => k.Basis is null).ToList();
        // The fallback applies only when every candidate lacks a base and exactly one rate is
        // present. The base is then the document net, for example 200.00 at 7 % gives tax 14.00.
        if (ohneBasis.Select(k => k.Satz).Distinct().Count() != 1 || kandidaten.Any(k => k.Basis is not null))
        {
            return null;
        }

        var treffer = ohneBasis.Where(k => Math.Abs(decimal.Round(Math.Abs(netto) * k.Satz / 100, 2,
                MidpointRounding.AwayFromZero) - k.Steuer) <= Toleranz)
            .Select(k => k with { Basis = Math.Abs(netto) })
            .FirstOrDefault();
        return treffer is null ? null : new List<GedruckteSteuerZeile> { treffer };
    }

    /// <summary>Wie <see cref="Auswahl"/>, aber zum Brutto: Basis plus Steuer über die gewählten Zeilen ergibt
    /// eindeutig den Bruttobetrag, mit mindestens zwei Zeilen.</summary>
    public static IReadOnlyList<GedruckteSteuerZeile>? AuswahlZumBrutto(IReadOnlyList<GedruckteSteuerZeile> kandidaten, decimal brutto) =>
        EindeutigeAuswahl(kandidaten, (basis, steuer) => Math.Abs(basis + steuer - Math.Abs(brutto)) <= Toleranz, 2).mitBasis;

    /// <summary>
    /// Exhaustive search over subsets that take at most one printed line per rate; a result is only
    /// returned when exactly one subset fits. The search stops as soon as a second solution
    /// appears, because two solutions already make the choice ambiguous and unsicher reports that
    /// to the caller.
    /// </summary>
    private static (IReadOnlyList<GedruckteSteuerZeile>? mitBasis, bool unsicher) EindeutigeAuswahl(
        IReadOnlyList<GedruckteSteuerZeile> kandidaten, Func<decimal, decimal, bool> passt, int mindestens = 1)
    {
        // Duplicate (Basis, Steuer) pairs of the same rate collapse to one line, so a breakdown
        // printed twice on a page does not count as two different solutions. With at most 5 rates
        // and 8 lines each, the search visits at most 9^5 combinations.
        var jeSatz = kandidaten.Where(k => k.Basis is not null).GroupBy(k => k.Satz)
            .Select(g => g.GroupBy(k => (k.Basis, k.Steuer)).Select(v => v.First()).Take(8).ToList())
            // die Begrenzung auf wenige Sätze und Zeilen je Satz hält die folgende Teilmengen-Suche klein
            .Take(5).ToList();
        var loesungen = new List<List<GedruckteSteuerZeile>>();

        void Suche(int index, List<GedruckteSteuerZeile> gewaehlt, decimal basis, decimal steuer)
        {
            if (loesungen.Count > 1) return;
            // The fit is checked only once all rates have been decided, because partial sums say
            // nothing about the final total.
            if (index == jeSatz.Count) { if (gewaehlt.Count >= mindestens && passt(basis, steuer)) loesungen.Add([.. gewaehlt]); return; }
            // First skip this rate entirely, then try each of its lines, so that rates missing
            // from the breakdown are allowed.
            Suche(index + 1, gewaehlt, basis, steuer);
            foreach (var z in jeSatz[index])
            {
                gewaehlt.Add(z);
                Suche(index + 1, gewaehlt, basis + z.Basis!.Value, steuer + z.Steuer);
                gewaehlt.RemoveAt(gewaehlt.Count - 1);
            }
        }

        Suche(0, [], 0m, 0m);
        return loesungen.Count == 1 ? (loesungen[0], false) : (null, loesungen.Count > 1);
    }

    /// <summary>Scans, deren Steuersatz-Spalte fehlte: Positionen, deren Bezeichnung den Satz als letztes
    /// Wort nennt, werden auf die gedruckten Sätze verteilt, sobald die Summen der gedruckten Bemessungsgrundlagen
    /// je Satz aufgehen — die Zuordnung ist dann eindeutig, nicht geraten. Andernfalls wird für einen Zwei-Satz-Beleg
    /// gesucht, welche Teilmenge der Positionen auf die eine Bemessungsgrundlage passt (der Rest liegt zwangsläufig
    /// im anderen Satz); beides eindeutig oder gar nicht.</summary>
    public static bool VerteileSaetze(IReadOnlyList<GedruckteSteuerZeile> kandidaten, Invoice rechnung)
    {
        var positionen = rechnung.Positionen;
        // Surcharges or deductions change the base per rate, so the line sums would no longer have
        // to match the printed bases.
        if (positionen.Count < 2 || kandidaten.Count < 2 || rechnung.Zuschlaege.Count > 0 || rechnung.Abzuege.Count > 0)
        {
            return false;
        }

        // Tragen die Positionen schon verschiedene Sätze, ist nichts zu verteilen
            if (positionen.Select(p => p.Steuersatz).Distinct().Count() > 1)
            {
                return false;
            }

            // Die gedruckte Aufschlüsselung muss zur Netto-Summe der Positionen passen
        var gedruckt = Auswahl(kandidaten, positionen.Sum(p => p.PositionsNetto));
        if (gedruckt is null)
        {
            return VerteileNachSteuerJeSatz(kandidaten, positionen);
        }

        if (gedruckt.Count < 2)
        {
            return false;
        }
        var saetze = gedruckt.Select(z => z.Satz).ToList();

        // Nennt jede Bezeichnung einen der gedruckten Sätze als letztes Wort, wird er übernommen und aus der
        // Bezeichnung entfernt
        var letzter = positionen.Select(p => LetzterSatz(p.Bezeichnung, saetze)).ToList();
        // Rates are taken from the descriptions only if every item names one and the resulting
        // sums match the printed bases.
        if (letzter.All(x => x is not null) && VerteilungAufgeht(letzter.Select(x => x!.Value).ToList()))
        {
            for (var i = 0; i < positionen.Count; i++)
            {
                positionen[i].Steuersatz = letzter[i]!.Value;
                positionen[i].Bezeichnung = OhneLetztesWort(positionen[i].Bezeichnung);
            }

            return true;
        }

        // The subset search is limited to two rates and at most 16 items, that is at most 65536
        // masks.
        if (gedruckt.Count != 2 || positionen.Count > 16)
        {
            return false;
        }

        List<decimal>? gewaehlt = null;
        // A set bit i assigns item i to the first rate. A second matching mask means the
        // assignment is not unique, so nothing is changed.
        for (var maske = 0; maske < 1 << positionen.Count; maske++)
        {
            var vorschlag = Enumerable.Range(0, positionen.Count).Select(i => (maske & (1 << i)) != 0 ? saetze[0] : saetze[1]).ToList();
            if (!VerteilungAufgeht(vorschlag))
            {
                continue;
            }

            if (gewaehlt is not null)
            {
                return false; // nicht eindeutig
            }

            gewaehlt = vorschlag;
        }

        if (gewaehlt is null)
        {
            return false;
        }

        for (var i = 0; i < positionen.Count; i++)
        {
            positionen[i].Steuersatz = gewaehlt[i];
        }

        return true;

        // Die Positionen je Satz müssen bis auf die Toleranz die Bemessungsgrundlage des Satzes ergeben
        bool VerteilungAufgeht(IReadOnlyList<decimal> zuordnung) => gedruckt.All(z =>
            Math.Abs(positionen.Where((_, i) => zuordnung[i] == z.Satz).Sum(p => p.PositionsNetto) - z.Basis!.Value)
            <= Toleranz);
    }

    /// <summary>Ohne gedruckte Bemessungsgrundlagen: bei genau zwei Sätzen mit je einem gedruckten Steuerbetrag
    /// wird die einzige Aufteilung der Positionen gesucht, deren Netto je Satz genau diese Steuer ergibt; ist sie
    /// eindeutig, werden die Sätze übernommen.</summary>
    private static bool VerteileNachSteuerJeSatz(IReadOnlyList<GedruckteSteuerZeile> kandidaten, List<InvoiceLine> positionen)
    {
        var jeSatz = kandidaten.Where(k => k.Basis is null).GroupBy(k => k.Satz)
            .Select(g => (Satz: g.Key, Steuern: g.Select(k => k.Steuer).Distinct().ToList())).ToList();
        // Exactly two rates are required, each with a single distinct tax amount, and no candidate
        // may carry a base.
        if (jeSatz.Count != 2 || jeSatz.Any(g => g.Steuern.Count != 1) || positionen.Count > 16
            || kandidaten.Any(k => k.Basis is not null))
        {
            return false;
        }

        // index 1 checks the items with set bits against jeSatz[0], index 0 checks the rest
        // against jeSatz[1]. This matches the assignment made further down.
        bool Passt(int maske, int index) => Math.Abs(decimal.Round(
            positionen.Where((_, i) => ((maske >> i) & 1) == index).Sum(p => p.PositionsNetto) * jeSatz[1 - index].Satz / 100,
            2, MidpointRounding.AwayFromZero) - jeSatz[1 - index].Steuern[0]) <= 0.01m;

        int? gewaehlt = null;
        // The masks with all bits clear and all bits set are skipped, because each rate must
        // receive at least one item.
        for (var maske = 1; maske < (1 << positionen.Count) - 1; maske++)
        {
            if (Passt(maske, 1) && Passt(maske, 0))
            {
                if (gewaehlt is not null)
                {
                    return false;
                }

                gewaehlt = maske;
            }
        }

        if (gewaehlt is not { } ausgewaehlt)
        {
            return false;
        }

        for (var i = 0; i < positionen.Count; i++)
        {
            positionen[i].Steuersatz = (ausgewaehlt & (1 << i)) != 0 ? jeSatz[0].Satz : jeSatz[1].Satz;
        }

        return true;
    }

    /// <summary>Der Steuersatz als letztes Wort der Bezeichnung, sofern er einer der gedruckten Sätze ist.</summary>
    private static decimal? LetzterSatz(string bezeichnung, IReadOnlyList<decimal> saetze)
    {
        var letztes = bezeichnung.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
        return decimal.TryParse(letztes.TrimEnd('%').Trim().Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var satz) && saetze.Contains(satz)
            ? satz
            : null;
    }

    private static string OhneLetztesWort(string text)
    {
        var kurz = text.TrimEnd();
        var trenner = kurz.LastIndexOf(' ');
        // A text without a space, or one whose only space is at the start, is returned unchanged.
        return trenner > 0 ? kurz[..trenner].TrimEnd() : kurz;
    }

    /// <summary>Vergleicht die gedruckten Zeilen mit dem, was der Extraktor im selben Beleg daraus abgeleitet
    /// hat, und meldet jede Abweichung als Prüfhinweis.</summary>
    public static List<ValidierungsFehler> Vergleiche(IReadOnlyList<GedruckteSteuerZeile> kandidaten, Invoice rechnung)
    {
        var fehler = new List<ValidierungsFehler>();
        if (rechnung.Positionen.Count == 0 || kandidaten.Count == 0)
        {
            return fehler;
        }

        var gedruckt = Auswahl(kandidaten, rechnung.NettoGesamt);
        if (gedruckt is null)
        {
            return fehler;
        }

        // Amounts are compared as absolute values, so credit notes with negative amounts compare
        // the same way.
        var berechnet = rechnung.SteuerAufstellung().Where(t => t.Basis != 0)
            .ToDictionary(t => t.Satz, t => (Netto: Math.Abs(t.Basis), Steuer: Math.Abs(t.Steuer)));

        foreach (var z in gedruckt)
        {
            var stelle = $"Seite {z.Seite}, Position (y {z.Y:0})";
            if (!berechnet.TryGetValue(z.Satz, out var r))
            {
                fehler.Add(new ValidierungsFehler(
                    $"Steuer-Aufschlüsselung: {z.Satz:0.##} % auf {z.Basis:0.00} laut Beleg, " +
                    "aber keine Position mit diesem Steuersatz erkannt.", stelle));
            }
            else if (Math.Abs(r.Netto - z.Basis!.Value) > Toleranz
                     || Math.Abs(r.Steuer - z.Steuer) > Toleranz)
            {
                fehler.Add(new ValidierungsFehler(
                    $"Steuer-Aufschlüsselung: {z.Satz:0.##} % laut Beleg Basis {z.Basis:0.00} / " +
                    $"Steuer {z.Steuer:0.00}, aus den Positionen {r.Netto:0.00} / {r.Steuer:0.00}.", stelle));
            }
        }

        // Rates computed from the items that the printed breakdown does not show are also
        // reported; rate 0 is left out of this check.
        foreach (var satz in berechnet.Keys.Where(s => s != 0 && gedruckt.All(g => g.Satz != s)))
        {
            fehler.Add(new ValidierungsFehler(
                $"Steuer-Aufschlüsselung: Positionen mit {satz:0.##} % ({berechnet[satz].Netto:0.00}), " +
                "der Beleg weist diesen Steuersatz nicht aus.", null));
        }

        return fehler;
    }
}
