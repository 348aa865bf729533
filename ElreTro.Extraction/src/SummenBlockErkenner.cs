using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Layout-gestuetzte Erkennung der Summenbloecke einer Rechnungsseite, in diesen Formen:
/// - vertikal: Label links, Geldwert rechts in derselben Zeile;
/// - zweizeilig: Labelzeile ueber Wertzeile, Zuordnung nach der X-Mitte;
/// - einzeilig-quer: je Geldwert das naechste Summenlabel links davon;
/// - depotenziert: Restbetrags-/Skontozeilen, die nur nachrangig als Brutto gelten.
/// Unter allen Kandidaten gewinnt eine kohaerente Auswahl Netto + Steuer = Brutto.
/// </summary>
public static class SummenBlockErkenner
{
    private const string FormVertikal = "vertikal";
    private const string FormZweizeilig = "zweizeilig";
    private const string FormQuer = "einzeilig-quer";
    private const string FormDepotenziert = "depotenziert";

    private static readonly Regex SatzRegex = new("^\\d{1,2}(?:,\\d{1,2})?\\s*%$", RegexOptions.Compiled);
    private static readonly Regex SatzOhneZeichenRegex = new("^\\d{1,2}(?:,\\d{1,2})?$", RegexOptions.Compiled);
    private static readonly Regex GeldRegex = new("^-?(?:\\d{1,3}(?:\\.\\d{3})+|\\d+),\\d{2}$", RegexOptions.Compiled);
    private static readonly Regex GeldRegexUs = new("^-?\\d{1,3}(?:,\\d{3})*\\.\\d{2}$", RegexOptions.Compiled);

    /// <summary>Toleranz der Kohaerenz Netto + Steuer = Brutto.</summary>
    private static readonly decimal KohaerenzToleranz = 0.02m;
    private const int MaxSpaltenQuer = 8;

    public static List<SummenBlockErgebnis> Erkenne(IReadOnlyList<List<TextWort>> zeilen)
    {
        var kandidaten = new List<SummenBlockErgebnis>();
        for (int i = 0; i < zeilen.Count; i++)
        {
            ErkenneZeile(zeilen, i, kandidaten);
        }

        // Steuer je Satz (je eine Summen-Zeile pro USt-Satz) -> eine Steuersumme
        kandidaten.AddRange(SteuerzeilenJeSatz(zeilen, kandidaten));

        // Bedingter Zuschlag (ZZGL. ... BEI ZAHLUNG NACH ...): sind die Summen davor
        // kohaerent, bleiben die Kandidaten ab dieser Zeile unberuecksichtigt
        int bedingt = ErsteBedingteZuschlagZeile(zeilen);
        if (bedingt >= 0)
        {
            // Only candidates above the first conditional surcharge row are checked here. If they
            // do not cohere, all candidates including the surcharge rows go into the normal choice
            // below.
            var vor = WaehleKohaerente(kandidaten.Where(k => k.ZeilenIndex < bedingt).ToList());
            if (IstKohaerent(vor))
            {
                return vor;
            }
        }
        // Rundungszeilen koennen Abweichungen jenseits der Toleranz erklaeren
        var rundungen = RundungsErkenner.Finde(zeilen);
        return WaehleKohaerente(kandidaten, rundungen);
    }

    /// <summary>
    /// Fasst aufeinander folgende Steuer-Kandidaten (Summen-Zeilen je USt-Satz) zu einer
    /// Steuersumme zusammen. Voraussetzung: die Satzzeilen tragen den %-Satz im Zeilentext
    /// (vertikale Form) und es folgen mindestens zwei solche Zeilen direkt aufeinander.
    /// </summary>
private static IEnumerable<SummenBlockErgebnis> SteuerzeilenJeSatz(
        IReadOnlyList<List<TextWort>> zeilen, List<SummenBlockErgebnis> kandidaten)
    {
        var summen = kandidaten
            .Where(k => k.Rolle == RegionRolle.SteuerSumme && k.Form.StartsWith(FormVertikal, StringComparison.Ordinal)
                      && Zeilentext(zeilen[k.ZeilenIndex]).Contains('%'))
            // gleiche Zeile doppelt gefunden -> eine Steuerzeile
            .GroupBy(k => k.ZeilenIndex)
            .Select(g => g.First())
            .OrderBy(k => k.ZeilenIndex)
            .ToList();

        var satz = new List<SummenBlockErgebnis>();
        // A trailing null closes the last run, so a final group of consecutive rows is still
        // emitted.
        foreach (var k in summen.Append((SummenBlockErgebnis?)null))
        {
            // Only directly adjacent rows form one run; a gap of one row or more starts a new run.
            if (k != null && (satz.Count == 0 || k.ZeilenIndex == satz[^1].ZeilenIndex + 1))
            {
                satz.Add(k);
                continue;
            }
            // A single rate row stays as it is; only runs of two or more become an extra summed
            // tax candidate, so the single rows remain candidates beside the sum.
            if (satz.Count >= 2)
            {
                yield return new SummenBlockErgebnis(
                    RegionRolle.SteuerSumme, satz.Sum(x => x.Wert), satz[^1].ZeilenIndex, FormVertikal);
            }
            // The row that broke the run starts the next run; after the null terminator the run is
            // empty.
            satz = k != null ? [k] : [];
        }
    }

    /// <summary>Erste Zeile mit bedingtem Zuschlag (zzgl. ... bei Zahlung ab/nach ...).</summary>
    private static int ErsteBedingteZuschlagZeile(IReadOnlyList<List<TextWort>> zeilen)
    {
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (BedingterZuschlagRegex.IsMatch(Zeilentext(zeilen[i])))
            {
                return i;
            }
        }
        return -1;
    }

    private static readonly Regex BedingterZuschlagRegex = new(
        "^\\s*zzgl\\.?\\b.*\\bbei\\s+zahlung\\s+(nach|ab)\\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Kohaerent: Netto + Steuer = Brutto (bis auf die Kohaerenz-Toleranz).</summary>
    private static bool IstKohaerent(List<SummenBlockErgebnis> werte)
    {
        var netto = werte.FirstOrDefault(w => w.Rolle == RegionRolle.NettoSumme);
        var steuer = werte.FirstOrDefault(w => w.Rolle == RegionRolle.SteuerSumme);
        var brutto = werte.FirstOrDefault(w => w.Rolle == RegionRolle.BruttoSumme);
        // All three roles must be present; the first candidate of each role in list order is
        // compared.
        return netto != null && steuer != null && brutto != null
            && Math.Abs(netto.Wert + steuer.Wert - brutto.Wert) <= KohaerenzToleranz;
    }

    private static void ErkenneZeile(IReadOnlyList<List<TextWort>> zeilen, int index,
        List<SummenBlockErgebnis> kandidaten)
    {
        var zeile = zeilen[index];
        if (zeile.Count == 0)
        {
            return;
        }

        // Zeilen mit USt-Ausschluss tragen keine Summen
        var zeilenText = Zeilentext(zeile);
        if (RechnungsExtraktor.EnthaeltUStAusschluss(zeilenText))
        {
            return;
        }

        if (IstVorauszahlungsDetailZeile(zeile))
        {
            return;
        }

        var gelder = GeldWorte(zeile);

        // Zweizeilige Summenspalte: Label-Zeile uber der Wert-Zeile
        if (IstKopfzeile(zeile) && index + 1 < zeilen.Count)
        {
            var paare = ErkenneZweizeilig(zeile, zeilen[index + 1], index + 1);
            if (paare.Count > 0)
            {
                kandidaten.AddRange(paare);
                return;
            }
        }

        if (gelder.Count >= 2)
        {
            // Einzeilige Querspalte: je Geldwert das naechste Label links davon
            var querPaare = ErkenneQuer(zeile, gelder, index);
            if (querPaare.Count > 0)
            {
                kandidaten.AddRange(querPaare);
                return;
            }
        }

        if (gelder.Count >= 2)
        {
            // Wertzeile unter einer Kopfzeile bis zu fuenf Zeilen darueber
            for (int k = index - 1; k >= 0 && k >= index - 5; k--)
            {
                if (IstKopfzeile(zeilen[k]))
                {
                    var zweizeilig = ErkenneZweizeilig(zeilen[k], zeile, index);
                    if (zweizeilig.Count > 0)
                    {
                        kandidaten.AddRange(zweizeilig);
                        return;
                    }
                    break;
                }
            }
        }

        kandidaten.AddRange(ErkenneVertikal(zeile, gelder, index));
    }

    /// <summary>
    /// Vorauszahlungs-Detailzeile: mehrere Labels, deren Gegenglieder mit Minus stehen,
    /// nur ein negativer Brutto-Wert am rechten Rand oder minus-getrennte Geldsegmente —
    /// kein vertrauenswuerdiger Summengegenstand.
    /// </summary>
    internal static bool IstVorauszahlungsDetailZeile(List<TextWort> zeile)
    {
        var worte = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.X)
            .Select(w => OhneWaehrung((w.Text ?? string.Empty).Trim()))
            .Where(t => t.Length > 0)
            .ToList();

        int labels = 0, labelsMitMinus = 0;
        for (int i = 0; i < worte.Count; i++)
        {
            if (!ErkenneLabel(worte[i], out _))
            {
                continue;
            }
            labels++;
            if (i + 1 < worte.Count && worte[i + 1] == "-")
            {
                labelsMitMinus++;
            }
        }
        if (labels >= 2 && labelsMitMinus == labels)
        {
            return true;
        }

        // mehrere Labels, am rechten Rand nur Brutto negativ
        if (labels >= 2 && NurBruttoNegativ(worte))
        {
            return true;
        }

        // mehrere Labels, Geldsegmente durch Minus getrennt — Detailzeile, keine Summen
        return labels >= 2
            && IstMinusGetrennteSegmentZeile(worte);
    }

    private static bool NurBruttoNegativ(List<string> worte)
    {
        var geldIndizes = Enumerable.Range(0, worte.Count)
            .Where(k => IstGeldwert(worte[k].TrimStart('-')) && !SatzOhneZeichenRegex.IsMatch(worte[k]))
            .ToList();
        if (geldIndizes.Count < 2)
        {
            return false;
        }
        var letzter = geldIndizes[^1];
        // The last money value must be negative, either with a leading minus or with a separate
        // "-" word in front of it.
        if (!(worte[letzter].StartsWith('-') || (letzter > 0 && worte[letzter - 1] == "-")))
        {
            return false;
        }
        // All earlier money values must not be negative.
        if (geldIndizes.Take(geldIndizes.Count - 1).Any(k =>
                worte[k].StartsWith('-') || (k > 0 && worte[k - 1] == "-")))
        {
            return false;
        }
        var labelIdx = letzter - 1;
        // Steps over a separate minus word so that the word before the minus is checked as the
        // label. At index 0 the lookup has no earlier word.
        if (worte[letzter - 1] == "-")
        {
            labelIdx = letzter - 2;
        }
        return labelIdx >= 0 && ErkenneRolle(worte[labelIdx], out var rolle)
                              && rolle == RegionRolle.BruttoSumme;
    }

    private static bool IstMinusGetrennteSegmentZeile(List<string> worte)
    {
        int gelder = worte.Count(t =>
            IstGeldwert(t.TrimStart('-')) && !SatzOhneZeichenRegex.IsMatch(t));
        if (gelder < 2)
        {
            return false;
        }
        int minus = worte.Count(t => t == "-");
        if (minus == 0)
        {
            return false;
        }
        // Gegenglieder mit Minus dominieren (nicht jedes Label braucht eins)
        int labels = worte.Count(t => ErkenneLabel(t, out _));
        // Needs at least labels - 1 money values and at least gelder - 1 minus signs. Example: 3
        // money values with 2 minus signs passes, with 1 minus sign it fails.
        return gelder >= labels - 1 && !(minus < gelder - 1);
    }

    /// <summary>
    /// Kopfzeile einer zweizeiligen Summenspalte: mindestens zwei Labels; Geldwerte nur,
    /// wenn alle wie Prozentsaetze aussehen und rechts davon noch ein Label steht.
    /// </summary>
    internal static bool IstKopfzeile(List<TextWort> zeile)
    {
        if (zeile.Count == 0)
        {
            return false;
        }

        var gelder = GeldWorte(zeile);
        if (gelder.Count > 0)
        {
            bool wertzeileMitProzenten = gelder.All(g =>
                SatzOhneZeichenRegex.IsMatch(WortText(g) ?? string.Empty));
            var letzter = gelder.OrderByDescending(g => g.X).First();
            bool rechtsLabelOderProzent = zeile.Any(w =>
                w.X > letzter.X + letzter.Breite && ErkenneLabel(WortText(w) ?? string.Empty, out _));
            if (!wertzeileMitProzenten || !rechtsLabelOderProzent)
            {
                return false;
            }
        }

        int labels = 0;
        foreach (var w in zeile)
        {
            var t = WortText(w);
            if (t != null && ErkenneLabel(t, out _))
            {
                labels++;
            }
        }
        return labels >= 2;
    }

    /// <summary>Label links, ein Geldwert rechts (vertikale Form).</summary>
    private static List<SummenBlockErgebnis> ErkenneVertikal(List<TextWort> zeile, List<TextWort> gelder,
        int index)
    {
        var ergebnis = new List<SummenBlockErgebnis>();
        if (gelder.Count == 0)
        {
            return ergebnis;
        }

        var labels = LabelWorte(zeile, gelder);

        // Einzelner Geldwert mit Summenlabel rechts davon: der Wert gehoert nicht zu diesem Label
        if (gelder.Count == 1)
        {
            var einziger = gelder[0];
            bool labelRechtsVomGeld = zeile.Any(w =>
                w.X > einziger.X + einziger.Breite && ErkenneLabel(WortText(w) ?? string.Empty, out _));
            if (labelRechtsVomGeld)
            {
                return ergebnis;
            }
        }

        var labelText =
            string.Join(" ", labels.Select(w => w.Text.Trim()));
        if (!ErkenneLabelMitEnde(labelText, out var rolle, out var matchEnde))
        {
            return ergebnis;
        }

        // Label-Wort, in dem das Synonym endet; steht der linke Geldwert direkt dahinter,
        // gehoert er zum Label, sonst gilt der rechte Geldwert
        var alle = zeile.OrderBy(w => w.X).ToList();
        var links = gelder.OrderBy(w => w.X).First();
        TextWort? geldRechts = null;
        int gz = 0;
        foreach (var w in labels)
        {
            var wt = w.Text.Trim();
            // Finds the label word in which the matched synonym ends: gz is the start of word w in
            // the space-joined label text, and the word covers positions gz to gz + length. The "+
            // 1" below accounts for the single joining space.
            if (geldRechts == null && wt.Length > 0 && gz < matchEnde && gz + wt.Length >= matchEnde)
            {
                geldRechts = w;
            }

            gz += wt.Length + 1;
        }

        int idxGeld = geldRechts != null ? alle.IndexOf(geldRechts) : -1;
        // When the leftmost money value sits directly after the word that ends the synonym, the
        // value belongs to this label; otherwise the rightmost value of the row is taken.
        bool geldRechtsImLabel = idxGeld >= 0 && idxGeld + 1 < alle.Count
                                  && alle[idxGeld + 1] == links;
        var geld = geldRechtsImLabel ? links : gelder.OrderByDescending(w => w.X).First();
        ergebnis.Add(new SummenBlockErgebnis(rolle, ParseGeld(WortText(geld)), index, FormFuer(zeile, FormVertikal)));

        // Bei einer Steuersumme mit mehreren Geldwerten auch den zur Steuer gehoerenden Netto-Wert
        // erkennen: ein Geldwert links der Steuer, dessen Anteil zum Satz der Zeile die Steuer ergibt
        if (rolle == RegionRolle.SteuerSumme && gelder.Count >= 2)
        {
            var steuer = ParseGeld(WortText(geld));
            // The lookbehind keeps the rate from starting inside a longer number, so "119,00 %"
            // does not yield "19,00".
            var satz = Regex.Match(Zeilentext(zeile), @"(?<![\d.,])(\d{1,2}(?:,\d{1,3})?)\s*%");
            if (satz.Success && decimal.TryParse(satz.Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Number, CultureInfo.InvariantCulture, out var prozent) && prozent > 0)
            {
            // The net value must be larger than the tax and, times the rate rounded to cents,
            // match the tax within 0.02. Example: 19 % of 100,00 gives 19,00 against a tax of
            // 19,00. Only values left of the chosen tax value are tried, and the first match is
            // used.
            var netto = gelder.Where(g => g.X < geld.X).Select(g => ParseGeld(WortText(g)))
                .FirstOrDefault(b => b > steuer
                    && Math.Abs(Math.Round(b * prozent / 100m, 2) - steuer) <= 0.02m);
            // A net value of 0 also stands for "none found" from FirstOrDefault, so net amounts of
            // zero or below are never added.
            if (netto > 0)
            {
                ergebnis.Add(new SummenBlockErgebnis(RegionRolle.NettoSumme, netto, index,
                    FormVertikal));
            }
            }
        }
        return ergebnis;
    }

    /// <summary>Label-Zeile ueber Wert-Zeile, in der X-Mitte zugeordnet.</summary>
    private static List<SummenBlockErgebnis> ErkenneZweizeilig(List<TextWort> labelZeile,
        List<TextWort> wertZeile, int index)
    {
        var ergebnis = new List<SummenBlockErgebnis>();
        var spalten = GeldWorte(wertZeile).OrderBy(w => w.X).ToList();
        if (spalten.Count < 2)
        {
            return ergebnis;
        }

        // jede Spalte bekommt das naechstliegende Label (nach X-Mitte)
        foreach (var spalte in spalten)
        {
            var mitte = spalte.X + spalte.Breite / 2;
            string? label = null;
            double naeheste = double.MaxValue;
            foreach (var w in labelZeile)
            {
                var t = WortText(w);
                if (t == null || !ErkenneLabel(t, out _))
                {
                    continue;
                }
                var d = Math.Abs(w.X + w.Breite / 2 - mitte);
                if (d < naeheste)
                {
                    naeheste = d;
                    label = t;
                }
            }
            if (label != null && ErkenneLabel(label, out var rolle))
            {
                ergebnis.Add(new SummenBlockErgebnis(rolle, ParseGeld(WortText(spalte)), index, FormFuer(labelZeile, FormZweizeilig)));
            }
        }

        // doppelte Rollen => die letzte gewinnt
        return ergebnis.Count == 0 ? ergebnis
            : [.. ergebnis.GroupBy(e => e.Rolle).Select(g => g.Last())];
    }

    /// <summary>
    /// Einzeilige Querspalte: fuer jeden der ersten Geldwerte gilt das naechste Summenlabel
    /// links davon. Ergeben sich weniger als zwei verschiedene Rollen, ist es keine Querspalte;
    /// doppelte Rollen => die letzte gewinnt.
    /// </summary>
    private static List<SummenBlockErgebnis> ErkenneQuer(List<TextWort> zeile,
        List<TextWort> gelder, int index)
    {
        var ergebnis = new List<SummenBlockErgebnis>();
        // Only the first MaxSpaltenQuer values, in X order, are paired. Each pairs with the
        // nearest summary label left of it.
        foreach (var geld in gelder.Take(MaxSpaltenQuer))
        {
            var label = zeile.Where(w => w.X < geld.X).OrderByDescending(w => w.X)
                             .Select(w => WortText(w)).FirstOrDefault(t => t != null && ErkenneLabel(t, out _));
            if (label != null && ErkenneLabel(label, out var rolle))
            {
                ergebnis.Add(new SummenBlockErgebnis(rolle, ParseGeld(WortText(geld)), index, FormFuer(zeile, FormQuer)));
            }
        }

        // mehrere Spalten muessen verschiedene Rollen liefern (Netto/Steuer/Brutto)
        if (ergebnis.Select(e => e.Rolle).Distinct().Count() < 2)
        {
            return new List<SummenBlockErgebnis>();
        }
        return
        [
            .. ergebnis.GroupBy(e => e.Rolle)
                                 .Select(g => g.Last())
        ];
    }

    /// <summary>
    /// Kohaerenz-gepruefte Wahl: unter allen Kombinationen mit Netto + Steuer = Brutto
    /// (Toleranz 0,02 oder durch Rundungszeilen erklaert) gewinnt die am weitesten unten
    /// stehende. Ohne kohaerente Kombination je Rolle der unterste Kandidat, depotenzierte
    /// Brutto-Kandidaten nur ersatzweise.
    /// </summary>
    private static List<SummenBlockErgebnis> WaehleKohaerente(List<SummenBlockErgebnis> kandidaten,
        IReadOnlyList<RundungsZeile>? rundungen = null)
    {
        if (kandidaten.Count == 0)
        {
            return kandidaten;
        }

        SummenBlockErgebnis? netto = null, steuer = null, brutto = null;
        long besterSatz = -1;
        foreach (var n in kandidaten.Where(k => k.Rolle == RegionRolle.NettoSumme))
        {
            foreach (var s in kandidaten.Where(k => k.Rolle == RegionRolle.SteuerSumme))
            {
                var sumNetSt = n.Wert + s.Wert;
                foreach (var b in kandidaten.Where(k => k.Rolle == RegionRolle.BruttoSumme))
                {
                    var diff = Math.Abs(b.Wert - sumNetSt);
                    // Abweichungen jenseits der Toleranz nur, wenn eine Rundungszeile sie erklaert
                    if (diff > KohaerenzToleranz
                        && (rundungen == null
                            || !RundungsErkenner.ErklaertDifferenz(rundungen, n.Wert, s.Wert, b.Wert,
                                b.ZeilenIndex)))
                    {
                        continue;
                    }
                    // Zeilenpositionen als Rangfolge: Brutto vor Steuer vor Netto
                    var satz = b.ZeilenIndex * 1000000L + s.ZeilenIndex * 1000L + n.ZeilenIndex;
                    if (satz > besterSatz)
                    {
                        besterSatz = satz;
                        netto = n;
                        steuer = s;
                        brutto = b;
                    }
                }
            }
        }

        if (netto != null && steuer != null && brutto != null)
        {
            return [netto, steuer, brutto];
        }

        // je Rolle der unterste Kandidat; depotenzierte nur, wenn sonst keiner da ist
        var unterste = new Dictionary<RegionRolle, SummenBlockErgebnis>();
        // First pass: the lowest row per role among candidates that are not discounted wins,
        // because later rows overwrite earlier ones.
        foreach (var k in kandidaten.Where(k => !IstDepotenziert(k)).OrderBy(k => k.ZeilenIndex))
        {
            unterste[k.Rolle] = k;
        }
        // Second pass fills only roles still missing, taking the topmost discounted candidate,
        // since the first one found is kept.
        foreach (var k in kandidaten.OrderBy(k => k.ZeilenIndex))
        {
            if (!unterste.ContainsKey(k.Rolle))
            {
                unterste[k.Rolle] = k;
            }
        }
        return [.. unterste.Values];
    }

    /// <summary>
    /// Depotenzierte Brutto-Kandidaten: Restbetrags- oder Skontozeilen wie
    /// "Offener Betrag ohne Abzug" oder "Restbetrag nach Skonto".
    /// </summary>
    private static bool IstDepotenziert(SummenBlockErgebnis kandidat) =>
        kandidat.Rolle == RegionRolle.BruttoSumme && kandidat.Form == FormDepotenziert;

    private static string FormFuer(List<TextWort> zeile, string form) =>
        IstDepotenziertLabel(Zeilentext(zeile)) ? FormDepotenziert : form;

    /// <summary>
    /// Depotenzierter Betrag: "Offener Betrag ...", "... Skonto ...", "... bei Abzug ...".
    /// </summary>
    internal static bool IstDepotenziertLabel(string labelText)
    {
        var norm = NormalisiereLabel(labelText);
        return norm.Contains("offenerbetrag") || norm.Contains("skonto") || norm.Contains("beiabzug");
    }

    /// <summary>Ordnet einem Label-Text die Summen-Rolle aus dem Label-Lexikon zu.</summary>
    internal static bool ErkenneRolle(string labelText, out RegionRolle rolle) =>
        ErkenneRolle(labelText, out rolle, out _);

    /// <summary>
    /// Summen-Rolle aus dem Label-Lexikon; <paramref name="matchEnde"/> ist die Position
    /// hinter dem Treffer im getrimmten Label-Text.
    /// </summary>
    internal static bool ErkenneRolle(string labelText, out RegionRolle rolle, out int matchEnde)
    {
        rolle = RegionRolle.NettoSumme;
        matchEnde = -1;
        if (string.IsNullOrWhiteSpace(labelText))
        {
            return false;
        }

        // Klammern raus, die Indexkarte fuehrt zurueck auf die Originalpositionen
        var original = labelText.Trim().ToLowerInvariant();
        var indexKarte = Enumerable.Range(0, original.Length)
            .Where(i => original[i] != '(' && original[i] != ')').ToList();
        var s = new string(indexKarte.Select(i => original[i]).ToArray());

        var bester = RegionRolle.NettoSumme;
        int besterIndex = int.MaxValue, besterLaenge = 0;
        // es gewinnt das frueheste Synonym im Text; beim gleichen Index das laengere
        foreach (var eintrag in LabelLexikon.Aktuell.Eintraege("SummenRolle"))
        {
            var i = Fundstelle(s, eintrag.Label);
            // The earliest match in the text wins; at the same position the longer synonym wins,
            // and an equally long later entry does not replace it.
            if (i < 0 || i > besterIndex || (i == besterIndex && eintrag.Label.Length <= besterLaenge))
            {
                continue;
            }
            besterIndex = i;
            besterLaenge = eintrag.Label.Length;
            bester = eintrag.Rolle switch
            {
                LexikonRolle.SteuerSumme => RegionRolle.SteuerSumme,
                LexikonRolle.BruttoSumme => RegionRolle.BruttoSumme,
                _ => RegionRolle.NettoSumme,
            };
        }

        if (besterIndex == int.MaxValue)
        {
            return false;
        }

        rolle = bester;
        // Maps the end of the match in the parenthesis-free text back to the trimmed original: the
        // index map holds the original position of every kept character, so the last matched
        // character's position plus one is the end. Example: in "netto (eur)" a match of "eur"
        // ends at 10 in the original, not at 9 as in "netto eur".
        matchEnde = indexKarte[besterIndex + besterLaenge - 1] + 1;
        return true;
    }

    /// <summary>
    /// Fundstelle des Label-Synonyms im Text; kurze Synonyme (bis 4 Zeichen) zaehlen
    /// nur am Wortanfang.
    /// </summary>
    private static int Fundstelle(string text, string label)
    {
        var i = text.IndexOf(label, StringComparison.Ordinal);
        // Short synonyms must not start inside a word, so a preceding letter moves the search to
        // the next occurrence. A match at index 0 is always accepted.
        if (label.Length <= 4)
        {
            while (i > 0 && char.IsLetter(text[i - 1]))
            {
                i = text.IndexOf(label, i + 1, StringComparison.Ordinal);
            }
        }
        return i;
    }

    /// <summary>
    /// Normalisierung fuer Zusatzmuster: Kleinschreibung, nur a-z und Ziffern bleiben.
    /// </summary>
    private static string NormalisiereLabel(string text) =>
        Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]", string.Empty);

    /// <summary>
    /// Summen-Label: Rolle aus dem Lexikon, sonst "Zahlbetrag"/"zu zahlender Betrag" als Brutto.
    /// </summary>
internal static bool ErkenneLabel(string labelText, out RegionRolle rolle)
    {
        if (ErkenneRolle(labelText, out rolle))
        {
            return true;
        }

        var norm = NormalisiereLabel(labelText);
        // Fallback patterns give the gross role only after no lexicon synonym has matched.
        if (norm.Contains("zahlbetrag") || norm.Contains("zuzahlenderbetrag") || norm.Contains("zuzahlend"))
        {
            rolle = RegionRolle.BruttoSumme;
            return true;
        }

        return false;
    }

    /// <summary>
    /// ErkenneLabel mit Match-Ende im Original-String; fuer die Zusatzmuster gilt das Ende
    /// des getrimmten Label-Texts.
    /// </summary>
private static bool ErkenneLabelMitEnde(string labelText, out RegionRolle rolle, out int matchEnde)
    {
        if (ErkenneRolle(labelText, out rolle, out matchEnde))
        {
            return true;
        }

        var norm = NormalisiereLabel(labelText);
        if (norm.Contains("zahlbetrag") || norm.Contains("zuzahlenderbetrag") || norm.Contains("zuzahlend"))
        {
            rolle = RegionRolle.BruttoSumme;
            // For fallback patterns the match end is the full trimmed label length, so the
            // rightmost money value is chosen.
            matchEnde = labelText.Trim().Length;
            return true;
        }

        return false;
    }

    internal static decimal ParseGeld(string text)
    {
        return TryParseGeld(text, out var wert) ? wert : 0m;
    }

    /// <summary>
    /// "19562,00-" = -19562,00 (nachgestelltes Minus als Abzug). Validiert wie ParseDezimal.
    /// </summary>
    internal static bool TryParseGeld(string text, out decimal wert)
    {
        var bereinigt = OhneWaehrung(text.Trim());
        // A trailing minus counts as a deduction only when there is no leading minus as well; a
        // lone "-" is no value.
        var abzug = bereinigt.Length > 1 && bereinigt.EndsWith('-') && !bereinigt.StartsWith('-');
        var ok = RechnungsExtraktor.TryParseDezimal(bereinigt, out wert);
        if (abzug)
        {
            wert = -wert;
        }

        return ok;
    }

    internal static List<TextWort> GeldWorte(List<TextWort> zeile)
    {
        var ergebnis = new List<TextWort>();
        var worte = zeile.OrderBy(w => w.X).ToList();
        for (int i = 0; i < worte.Count; i++)
        {
            var t = WortText(worte[i]) ?? string.Empty;
            if (!IstGeldwert(t))
            {
                continue;
            }

            // ein Satz mit "%" als naechstem Wort ist kein Geldwert
            if (SatzOhneZeichenRegex.IsMatch(t) && (i + 1 < worte.Count
                                                     && (WortText(worte[i + 1]) == "%"
                                                         || (WortText(worte[i + 1]) ?? string.Empty).StartsWith('%'))))
            {
                continue;
            }

            ergebnis.Add(worte[i]);
        }

        return ergebnis;
    }

    internal static bool IstGeldwert(string text)
    {
        var t = text.Trim();
        if (SatzRegex.IsMatch(t))
        {
            return false;
        }

        // IBAN-/USt-ID-artige Texte mit "DE" am Anfang sind keine Geldwerte;
        // ein nachgestelltes Minus (Abzug) wird vor der Erkennung entfernt
        if (t.StartsWith("DE", StringComparison.OrdinalIgnoreCase) && t.Length >= 9)
        {
            return false;
        }

        if (t.Length > 1 && t.EndsWith('-') && !t.StartsWith('-'))
        {
            t = t[..^1];
        }

        return GeldRegex.IsMatch(t) || GeldRegexUs.IsMatch(t);
    }

    private static string? WortText(TextWort wort)
    {
        var t = OhneWaehrung(wort.Text.Trim());
        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// Loest ein voran- oder nachgestelltes Waehrungszeichen vom Wert, sofern der Rest ein
    /// Geldwert ist; alles andere bleibt unveraendert.
    /// </summary>
    internal static string OhneWaehrung(string text)
    {
        var m = Regex.Match(text, @"^(?:€|\$|EUR|USD)\s*(-?[\d.,]+)$|^(-?[\d.,]+)\s*(?:€|\$|EUR)$");
        if (!m.Success)
        {
            return text;
        }
        var zahl = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        // The currency is removed only if the rest is a valid money value; "€ 12,5" stays
        // unchanged.
        return GeldRegex.IsMatch(zahl) || GeldRegexUs.IsMatch(zahl) ? zahl : text;
    }

    private static string Zeilentext(List<TextWort> zeile)
    {
        return string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
    }

    private static List<TextWort> LabelWorte(List<TextWort> zeile, List<TextWort> gelder)
    {
        // Despite the name this is the X of the leftmost money value; label words must end at or
        // before it.
        var rechtsteGeld = gelder.OrderBy(w => w.X).First().X;
        return zeile.Where(w => w.X + w.Breite <= rechtsteGeld && w.Text.Trim().Length > 0)
                    .OrderBy(w => w.X)
                    .ToList();
    }
}
