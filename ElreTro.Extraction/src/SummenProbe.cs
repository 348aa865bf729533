namespace ElreTro.Extraction;

using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;

/// <summary>
/// Die SummenProbe deutet die Summenkette einer Rechnung im PDF nach: Netto, Steuer und
/// Brutto werden unter den gelesenen Geldzahlen daran erkannt, dass sie mit einem
/// Steuersatz ineinander aufgehen.
///
/// <para>Stimmen die gelesenen Summen bereits, wird nur eine gedruckte Aufschlüsselung
/// mit mehreren Sätzen berücksichtigt. Sonst wird zuerst eine Steueraufstellung zum
/// Brutto gesucht, dann ein Trio aus Netto, Steuer und Brutto, dann ein als enthalten
/// ausgewiesener Steuerbetrag und zuletzt eine ganze Zahl als Netto.</para>
/// </summary>
public static class SummenProbe
{
    /// <summary>Konfidenz eines sicher belegten Werts.</summary>
    private const double Konfidenz = 0.80;

    /// <summary>Konfidenz eines Werts, der allein aus einem aufgehenden Trio stammt.</summary>
    internal const double TrioKonfidenz = 0.60;

    /// <summary>Die auftretenden Steuersätze.</summary>
    private static readonly decimal[] Saetze = Steuersaetze.Deutsch;

    /// <summary>Rundungstoleranz, innerhalb derer eine Summe als aufgehend gilt.</summary>
    private const decimal Toleranz = 0.02m;

    /// <summary>Die Wörter, die einen im Betrag enthaltenen Steuerbetrag kenntlich machen.</summary>
    private static readonly Regex EnthaltenLabel = new(
        @"enth(?:ä|ae)lt|enthalten|inkl\.?|incl\.?|inklusive|darin|im\s+gesamtbetrag",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Ganze Zahl mit Tausenderpunkt oder mit mindestens zwei Ziffern.</summary>
    private static readonly Regex GanzeZahl = new(
        @"^(?:\d{1,3}(?:\.\d{3})+|\d{2,})$",
        RegexOptions.CultureInvariant);

    public static bool Pruefe(ExtraktionsErgebnis extraktion, IReadOnlyList<List<TextWort>> zeilen)
    {
        decimal? n = Lies(extraktion, RegionRolle.NettoSumme);
        decimal? s = Lies(extraktion, RegionRolle.SteuerSumme);
        decimal? b = Lies(extraktion, RegionRolle.BruttoSumme);
        // A positive read net together with tax and gross that add up within 0.02 counts as a
        // consistent chain; only a printed multi-rate breakdown can then replace it.
        if (n is > 0m && s is decimal sg && b is decimal bg && Math.Abs(n.Value + sg - bg) <= Toleranz)
        {
            return NurEineSatzzeile(extraktion, zeilen, n.Value, sg, bg);
        }

        // Erklärt eine Rundung die Differenz der gelesenen Summen, bleibt es bei ihnen.
        if (n is not null && s is decimal sAbzug && b is decimal bAbzug
            && RundungsErkenner.ErklaertDifferenz(
                RundungsErkenner.Finde(zeilen), n.Value, sAbzug, bAbzug, int.MaxValue))
        {
            return false;
        }

        // This step needs a positive read gross; it is also the only path that reads the stored
        // gross entry directly.
        if (b is > 0m)
        {
            IReadOnlyList<GedruckteSteuerZeile>? aufstellung = SteuerAufschluesselung.AuswahlZumBrutto(
                SteuerAufschluesselung.Finde(zeilen), b.Value);
            if (aufstellung is not null)
            {
                ExtrahierterWert bruttoWert = extraktion.Werte[RegionRolle.BruttoSumme];
                TextWort bruttoStelle = new(bruttoWert.Wert, bruttoWert.Seite, bruttoWert.X, bruttoWert.Y, 0, 0);
                // Every line of the chosen breakdown is expected to carry a base, since the base
                // is read without a null check.
                decimal nettoSumme = aufstellung.Sum(z => z.Basis!.Value);
                Betrag netto = new(
                    nettoSumme,
                    Betraege(zeilen).LastOrDefault(x => x.Wert == nettoSumme)?.Wort
                        ?? bruttoStelle,
                    0);
                // Both derived values take the confidence of the gross they rest on: high if the
                // gross was read with confidence, otherwise the trio level.
                double konfidenzAbzug = Sicher(bruttoWert) ? Konfidenz : TrioKonfidenz;
                Setze(extraktion, RegionRolle.NettoSumme, netto, konfidenzAbzug);
                Setze(extraktion, RegionRolle.SteuerSumme, new Betrag(aufstellung.Sum(z => z.Steuer), bruttoStelle, 0), konfidenzAbzug);
                return true;
            }
        }

        // This check runs only when no positive tax was read.
        if (s is not > 0m)
        {
            // Ohne gelesene Steuer: ein erkannter Steuerhinweis schließt die Probe aus.
            if (SteuerhinweisErkenner.Erkenne(zeilen).Item1 != Steuerkategorie.Standard)
            {
                return false;
            }
        }

        List<Betrag> betraege = Betraege(zeilen);
        List<(Betrag Netto, Betrag Steuer, Betrag Brutto)> trios = [];

        // Die Indizes der Beträge nach ihrem Centbetrag.
        Dictionary<long, List<int>> nachCent = NachCent(betraege);
        foreach (Betrag nb in betraege)
        {
            // For each net candidate, only amounts whose cent value lies near net times a rate are
            // tried as tax, so the search avoids pairing every amount with every other.
            IOrderedEnumerable<int> kandidaten = Saetze
                .SelectMany(satz => Nahe(nachCent, nb.Wert * satz / 100m, Toleranz))
                .Distinct()
                .Order();
            // The tax must be smaller than the net and lie within 0.02 of net times one of the
            // rates; for example 100.00 at 19 gives 19.00, so printed tax from 18.98 to 19.02
            // qualifies.
            foreach (Betrag sb in kandidaten.Select(i => betraege[i]).Where(x =>
                x.Wert < nb.Wert && Saetze.Any(satz => Math.Abs(nb.Wert * satz / 100m - x.Wert) <= Toleranz)))
            {
                // The gross must equal net plus tax within one cent; duplicates of the same value
                // on the page each give their own trio, which are merged later.
                foreach (int i in Nahe(nachCent, nb.Wert + sb.Wert, 0.01m).Order())
                {
                    if (Math.Abs(nb.Wert + sb.Wert - betraege[i].Wert) <= 0.01m)
                    {
                        trios.Add((nb, sb, betraege[i]));
                    }
                }
            }
        }

        if (trios.Count == 0)
        {
            // Ein als enthalten ausgewiesener Steuerbetrag: das Netto ergibt sich als Brutto minus Steuer.
            foreach (Betrag sb in betraege.Where(x => EnthaltenLabel.IsMatch(ZeilenText(zeilen[x.Zeile]))))
            {
                foreach (Betrag b2 in betraege)
                {
                    // Included tax is gross times rate over 100 plus rate; for example 119.00 at
                    // 19 gives 19.00, so the net becomes 100.00.
                    if (b2.Wert > sb.Wert && Saetze.Any(m =>
                        Math.Abs(b2.Wert * m / (100m + m) - sb.Wert) <= 0.01m))
                    {
                        // The derived net has no word of its own on the page, so it takes the
                        // position of the tax word.
                        trios.Add((new Betrag(b2.Wert - sb.Wert, sb.Wort, sb.Zeile), sb, b2));
                    }
                }
            }
        }

        if (trios.Count == 0)
        {
            // Eine ganze Zahl hinter einem Wort als Netto, die mit einer passenden Steuer genau einen Betrag ergibt.
            foreach (Betrag nb in GanzeBetraege(zeilen))
            foreach (Betrag sb in betraege.Where(x =>
                x.Wert < nb.Wert && Saetze.Any(satz => Math.Abs(nb.Wert * satz / 100m - x.Wert) <= 0.02m)))
            foreach (Betrag b2 in betraege)
            {
                // Here the sum must hold exactly, with no tolerance, because the whole-number net
                // carries no cents that rounding could explain.
                if (nb.Wert + sb.Wert == b2.Wert)
                {
                    trios.Add((nb, sb, b2));
                }
            }
        }

        if (trios.Count == 0)
        {
            return false;
        }

        // Vorn steht das Trio, das das gelesene Brutto und das gelesene Netto bestätigt, danach das größte Brutto.
        List<(Betrag Netto, Betrag Steuer, Betrag Brutto)> treffer = trios.GroupBy(t => (
                t.Netto.Wert, t.Steuer.Wert, t.Brutto.Wert))
            .Select(g => g.First())
            .OrderByDescending(t => ((b is decimal bg && t.Brutto.Wert == bg) ? 2 : 0)
                + ((n is decimal ng && t.Netto.Wert == ng) ? 1 : 0))
            .ThenByDescending(t => t.Brutto.Wert)
            .ToList();
        (Betrag Netto, Betrag Steuer, Betrag Brutto) trio = treffer[0];
        // Two leading trios with the same gross but a different net split the same total in
        // different ways, so none of them is taken.
        if (treffer.Count > 1 && treffer[1].Brutto.Wert == trio.Brutto.Wert && treffer[1].Netto.Wert != trio.Netto.Wert)
        {
            // Gleiche Summe, verschiedene Anteile: welches Trio gilt, ist nicht zu entscheiden.
            return false;
        }

        // Bestätigt das Trio keinen gelesenen Wert, muss sein Brutto unter allen Treffern eindeutig sein.
        if (!(b is decimal bruttoPaar && trio.Brutto.Wert == bruttoPaar)
            && !(n is decimal nettoPaar && trio.Netto.Wert == nettoPaar)
            && treffer.Select(t => t.Brutto.Wert).Distinct().Count() > 1)
        {
            return false;
        }

        SetzeAusTrio(extraktion, RegionRolle.NettoSumme, trio.Netto, n);
        SetzeAusTrio(extraktion, RegionRolle.SteuerSumme, trio.Steuer, s);
        SetzeAusTrio(extraktion, RegionRolle.BruttoSumme, trio.Brutto, b);
        return true;
    }

    /// <summary>
    /// Stimmen die gelesenen Summen, gehören sie aber nur zu einer Zeile einer gedruckten
    /// Aufschlüsselung mit mehreren Sätzen, werden die Summen aus der Aufstellung zu einem
    /// eindeutig als Brutto bezeichneten, größeren Betrag übernommen.
    /// </summary>
    private static bool NurEineSatzzeile(
        ExtraktionsErgebnis extraktion, IReadOnlyList<List<TextWort>> zeilen,
        decimal n, decimal s, decimal b)
    {
        List<GedruckteSteuerZeile> aufstellung = SteuerAufschluesselung.Finde(zeilen);
        // A single-line case is only possible with at least two distinct rates that have a base,
        // and with one line whose base and tax equal the read net and tax.
        if (aufstellung.Where(z => z.Basis is not null).Select(z => z.Satz).Distinct().Count() < 2
            || !aufstellung.Any(z => z.Basis == n && z.Steuer == s))
        {
            return false;
        }
        // Candidates are larger amounts in lines labelled as gross whose breakdown contains the
        // line of the read net and tax.
        List<(Betrag Brutto, IReadOnlyList<GedruckteSteuerZeile>? Aufstellung)> aufgefuehrte = [.. Betraege(zeilen)
            .Where(x => x.Wert > b && SummenBlockErkenner.ErkenneLabel(ZeilenText(zeilen[x.Zeile]), out RegionRolle r)
                && r == RegionRolle.BruttoSumme)
            .Select(x => (Brutto: x, Aufstellung: SteuerAufschluesselung.AuswahlZumBrutto(aufstellung, x.Wert)))
            .Where(t => t.Aufstellung is not null
                && t.Aufstellung.Any(z => z.Basis == n && z.Steuer == s))];
        // All candidates must share one value; none, or several different grosses, leave the read
        // totals as they are.
        if (aufgefuehrte.Select(t => t.Brutto.Wert).Distinct().Count() != 1)
        {
            return false;
        }
        (Betrag db, IReadOnlyList<GedruckteSteuerZeile>? da) = aufgefuehrte[^1];
        decimal netto = da!.Sum(z => z.Basis!.Value);
        TextWort stelle = Betraege(zeilen).LastOrDefault(x => x.Wert == netto)?.Wort
            ?? db.Wort;
        // The high confidence is given only when both the read net and the read tax were already
        // confident.
        double konfidenz = Sicher(extraktion.Werte[RegionRolle.NettoSumme])
            && Sicher(extraktion.Werte[RegionRolle.SteuerSumme])
            ? Konfidenz : TrioKonfidenz;
        Setze(extraktion, RegionRolle.NettoSumme, new Betrag(netto, stelle, 0), konfidenz);
        Setze(extraktion, RegionRolle.SteuerSumme, new Betrag(da.Sum(z => z.Steuer), db.Wort, 0), konfidenz);
        Setze(extraktion, RegionRolle.BruttoSumme, db, konfidenz);
        return true;
    }

    /// <summary>Ein Wert gilt ab einer Konfidenz von 0,7 als sicher gelesen.</summary>
    private static bool Sicher(ExtrahierterWert wert) => wert.Konfidenz >= 0.7;

    private static decimal? Lies(ExtraktionsErgebnis extraktion, RegionRolle rolle)
        => extraktion.Werte.TryGetValue(rolle, out ExtrahierterWert? wert)
            && RechnungsExtraktor.TryParseDezimal(wert.Wert, out decimal zahl)
            ? zahl
            : null;

    /// <summary>
    /// Values are written in German format with two decimals, for example 1234.5 becomes "1234,50".
    /// </summary>
    private static void Setze(
        ExtraktionsErgebnis extraktion, RegionRolle rolle, Betrag betrag, double konfidenz = Konfidenz)
        => extraktion.Werte[rolle] = new ExtrahierterWert(
            betrag.Wert.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")),
            betrag.Wort.Seite, betrag.Wort.X, betrag.Wort.Y, konfidenz);

    /// <summary>
    /// Setzt den Betrag aus dem Trio mit der Trio-Konfidenz. Steht die Rolle bereits auf
    /// demselben Betrag, bleibt der gelesene Wert samt seiner Fundstelle.
    /// </summary>
    private static void SetzeAusTrio(
        ExtraktionsErgebnis extraktion, RegionRolle rolle, Betrag betrag, decimal? gelesen)
    {
        // A value already stored for that role and equal to the trio keeps its own position and
        // confidence.
        if (gelesen == betrag.Wert && extraktion.Werte.ContainsKey(rolle))
        {
            return;
        }

        Setze(extraktion, rolle, betrag, TrioKonfidenz);
    }

    private static List<Betrag> Betraege(IReadOnlyList<List<TextWort>> zeilen)
    {
        List<Betrag> liste = [];
        for (int y = 0; y < zeilen.Count; y++)
        {
            foreach (TextWort wort in zeilen[y])
            {
                string zahl = wort.Text.Trim().Trim('(', ')', ':', '=')
                    .Replace("€", string.Empty, StringComparison.Ordinal)
                    .Replace("EUR", string.Empty, StringComparison.Ordinal).Trim();
                if (ZuschlagErkenner.IstGeld(zahl) && ZuschlagErkenner.TryParseGeld(zahl, out decimal wert)
                    && wert > 0m)
                {
                    liste.Add(new Betrag(wert, wort, y));
                }
            }
        }

        return liste;
    }

    /// <summary>Die Indizes der Beträge, gruppiert nach ihrem Centbetrag.</summary>
    private static Dictionary<long, List<int>> NachCent(List<Betrag> betraege)
    {
        Dictionary<long, List<int>> nachCent = [];
        for (int i = 0; i < betraege.Count; i++)
        {
            // Cents are rounded down, so 12.345 falls into key 1234.
            long cent = (long)Math.Floor(betraege[i].Wert * 100);
            if (!nachCent.TryGetValue(cent, out List<int>? liste))
            {
                nachCent[cent] = liste = [];
            }

            liste.Add(i);
        }

        return nachCent;
    }

    /// <summary>
    /// Die Indizes der Beträge, deren Centbetrag im Bereich der Toleranz um das Ziel liegt,
    /// mit einem Cent Rand zu beiden Seiten.
    /// </summary>
    private static IEnumerable<int> Nahe(Dictionary<long, List<int>> nachCent, decimal ziel, decimal toleranz)
    {
        // One extra cent on each side makes up for rounding down in NachCent, so a value lying
        // just past the tolerance edge is still returned; callers test the exact difference again.
        long von = (long)Math.Floor((ziel - toleranz) * 100) - 1;
        long bis = (long)Math.Floor((ziel + toleranz) * 100) + 1;
        for (long cent = von; cent <= bis; cent++)
        {
            if (nachCent.TryGetValue(cent, out List<int>? liste))
            {
                foreach (int i in liste)
                {
                    yield return i;
                }
            }
        }
    }

    private static List<Betrag> GanzeBetraege(IReadOnlyList<List<TextWort>> zeilen)
    {
        // Ganze Zahlen, denen in ihrer Zeile ein Wort mit Buchstaben vorangeht.
        List<Betrag> liste = [];
        for (int y = 0; y < zeilen.Count; y++)
        {
            List<TextWort> wl = [.. zeilen[y].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X)];
            // Starts at the second word because the number needs a word before it in the line.
            for (int i = 1; i < wl.Count; i++)
            {
                string zahl = wl[i].Text.Trim().Trim(':', '=')
                    .Replace("€", string.Empty, StringComparison.Ordinal)
                    .Replace("EUR", string.Empty, StringComparison.Ordinal).Trim();
                // NumberStyles.None accepts digits only, once the thousands dots are removed; a
                // leading "1" alone is excluded by the pattern.
                if (GanzeZahl.IsMatch(zahl)
                    && wl[i - 1].Text.Any(char.IsLetter)
                    && decimal.TryParse(zahl.Replace(".", string.Empty), NumberStyles.None,
                        CultureInfo.InvariantCulture, out decimal wert))
                {
                    liste.Add(new Betrag(wert, wl[i], y));
                }
            }
        }

        return liste;
    }

    private static string ZeilenText(List<TextWort> zeile) => string.Join(" ", zeile.Select(w => w.Text));

    /// <param name="Zeile">Zeilennummer, damit sich die Stelle des Betrags im Beleg ermitteln lässt.</param>
    private sealed record Betrag(decimal Wert, TextWort Wort, int Zeile);
}
