/*
 * Recognises the deduction table on a final invoice, where earlier invoices are listed and
 * subtracted. It also classifies the invoice type from short title lines and checks for
 * construction markers. Erkenne finds the first deduction header and collects consecutive
 * deduction rows with their amounts. It then reads the grand total above the block and the
 * invoice's own amount or amount due below it. The result is an AbrechnungsUebersicht only if the
 * tax rate and the remaining gross amount agree within a small tolerance; otherwise it is null.
 */
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

public static class AbrechnungsUebersichtErkenner
{
    /// <summary>
    /// Upper bound on how many lines NaechsteGeldzeile scans, counted from its start line, when
    /// looking for the next line with money amounts.
    /// </summary>
    private const int MaxLuecke = 40;
    /// <summary>
    /// Each summary block that GesamtVor uses must lie within this many lines above the first
    /// deduction header; a block at index start - 9 or earlier makes the total unusable.
    /// </summary>
    private const int MaxAbstandGesamt = 8;
    /// <summary>
    /// RechnungsartAus treats a line with more than this many words as body text rather than a
    /// title and skips it.
    /// </summary>
    private const int TitelWoerter = 12;

    private static readonly Regex AbzugWort = new(@"(?:abz(?:ü|ue)glich|abzgl\.?|(?<!\S)\./\.)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex VorigeMarker = new(
        @"(?:abschlag|vorauszahlung|anzahlung|teilrechnung|vorrechnung|(?<![a-z])az(?![a-z])|(?<![a-z])r\.?\s*-?\s*nr(?![a-z])|rechnung)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ReferenzRegex = new(
        @"(?:(?<![a-z])AZ|(?<![a-z])R\.?\s*-?\s*NR\.?|Rechnungs?-?\s*Nr\.?|Nr\.?)\s*:?\s*([A-Za-z0-9][A-Za-z0-9\-/]*\d)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex SchlussTitel = new(@"schlu(?:ss|ß)\s*-?\s*rechnung|endrechnung|schlu(?:ss|ß)abrechnung",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex AbschlagsTitel = new(
        @"abschlags?\s*-?\s*rechnung|teilrechnung|anzahlungsrechnung|^(?:hier|betreff|betr\.)\s*:?\s*\d+\s*\.\s*(?:az|abschlag)\b|rechnungsbetrag\s+\d+\s*\.\s*(?:az|abschlag)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ZahlbetragLabel = new(
        @"zu\s+zahl|zahlbetrag|restbetrag|endbetrag|rechnungsbetrag",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Largest allowed gap between the remaining gross amount the overview computes and the amount
    /// found below the table.
    /// </summary>
    private static readonly decimal Toleranz = 0.02m;

    private static readonly Regex TeilschlussTitel = new(@"teil\s*-?\s*schlu(?:ss|ß)\s*-?\s*rechnung",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Merkmale einer Baurechnung, wortbegrenzt.
    private static readonly Regex BauMerkmal = new(
        @"(?<![\p{L}])(?:bauvorhaben|bv\s*:|baustelle|gewerk|vob(?:/b)?|bauleistung(?:en)?|§\s*13\s*b)(?![\p{L}])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Erkennt den Abzugsblock einer Schlussrechnung: je Vorrechnung eine Zeile (oder eine Zeile mit
    /// dem Betrag darunter) mit Netto, Steuer und Brutto, davor die Gesamtsumme, danach der eigene
    /// Betrag oder der Zahlbetrag. Liefert <c>null</c>, wenn die Tafel nicht stimmig ist.
    /// </summary>
    public static AbrechnungsUebersicht? Erkenne(IReadOnlyList<List<TextWort>> zeilen, string eigeneNummer)
    {
        // Only the first deduction header in the document anchors the table; later headers are
        // reached only through the loop below.
        int start = -1;
        for (int i = 0; i < zeilen.Count && start < 0; i++)
            if (IstAbzugsKopf(Text(zeilen[i])))
                start = i;
        if (start < 0)
            return null;

        var vorige = new List<AbgezogeneRechnung>();
        int kopfIndex = start;
        int letzteWerteZeile = start;
        while (kopfIndex < zeilen.Count)
        {
            string kopf = Text(zeilen[kopfIndex]);
            // A header that names this invoice's own number ends the list and is not collected as
            // a previous invoice. So does any line that is not a deduction header.
            if (!IstAbzugsKopf(kopf) || Enthaelt(kopf, eigeneNummer))
                break;

            var werte = Dreier(zeilen[kopfIndex]);
            int werteZeile = kopfIndex;
            // The next line is tried only if it is not itself a header. A header with no usable
            // amounts that is followed directly by another header makes the whole table fail.
            if (werte is null && kopfIndex + 1 < zeilen.Count && !IstAbzugsKopf(Text(zeilen[kopfIndex + 1])))
            {
                // Betrag eine Zeile tiefer unter der Bezeichnung.
                werte = Dreier(zeilen[kopfIndex + 1]);
                werteZeile = kopfIndex + 1;
            }
            if (werte is null)
                return null;
            vorige.Add(new AbgezogeneRechnung(Bezeichnung(zeilen[kopfIndex]), Referenz(kopf), werte));
            letzteWerteZeile = werteZeile;

            // Leerzeilen überspringen; folgt direkt ein weiterer Abzugskopf, geht es mit ihm weiter,
            // sonst mit der nächsten Zeile, die Geldbeträge trägt.
            int folge = werteZeile + 1;
            while (folge < zeilen.Count && Text(zeilen[folge]).Length == 0)
                folge++;
            kopfIndex = folge < zeilen.Count && IstAbzugsKopf(Text(zeilen[folge])) ? folge : NaechsteGeldzeile(zeilen, werteZeile + 1);
            if (kopfIndex < 0)
                break;
        }

        if (vorige.Count == 0)
            return null;

        // Mit Steuerhinweis darf die Gesamtsumme auch eine einzelne Netto-Zeile sein.
        bool nullSteuer = SteuerhinweisErkenner.Erkenne(zeilen).Item1 != 0;
        var gesamt = GesamtVor(zeilen, start) ?? (nullSteuer ? NettoVor(zeilen, start) : null);
        // The total must be internally consistent and have a positive gross; otherwise no rate can
        // be derived.
        if (gesamt is null || !gesamt.Stimmig || gesamt.Brutto <= 0)
            return null;

        decimal satz;
        if (gesamt.OhneSteuer)
        {
            // Ohne Steuer: Abzüge ohne Netto- und Steuerwort gelten als netto = brutto; weist dann
            // noch eine Abzugszeile Steuer aus, passt die Tafel nicht.
            satz = 0;
            for (int j = 0; j < vorige.Count; j++)
                if (vorige[j].Werte is { NettoWort: null, SteuerWort: null } w)
                    vorige[j] = vorige[j] with { Werte = AbrechnungsDreier.NurNetto(w.Brutto, w.BruttoWort) };
            // This runs after the conversion, so only rows that printed an explicit tax amount can
            // reject the table here.
            if (vorige.Any(v => v.Werte.Steuer != 0))
                return null;
        }
        else if (ExtraktionsErgebnisBuilder.SteuerAusVerhaeltnis(gesamt.Steuer, gesamt.Netto) is { } r && r > 0)
        {
            satz = r;
        }
        else
        {
            return null;
        }

        AbrechnungsDreier? eigene = null;
        TextWort? zahlbetrag = null;
        // The line after the last deduction row decides what the table ends with.
        int blatt = NaechsteGeldzeile(zeilen, letzteWerteZeile + 1);
        if (blatt >= 0)
        {
            string t = Text(zeilen[blatt]);
            // A three-or-two-amount row counts as the invoice's own amount only if it carries no
            // deduction word. Otherwise it is tested as a labelled amount due.
            if (Dreier(zeilen[blatt]) is { } tafelEigene && !AbzugWort.IsMatch(t))
            {
                eigene = tafelEigene;
            }
            else if (ZahlbetragLabel.IsMatch(t))
            {
                var gs = SummenBlockErkenner.GeldWorte(zeilen[blatt]);
                // An amount-due line is used only if it holds exactly one money word.
                if (gs is not null && gs.Count == 1)
                    zahlbetrag = gs[0];
            }
        }

        var uebersicht = new AbrechnungsUebersicht
        {
            Gesamt = gesamt,
            Eigene = eigene,
            Zahlbetrag = zahlbetrag,
            Steuersatz = satz,
            NurDieserAbschlag = IstAbschlagsrechnung(zeilen),
        };
        uebersicht.Vorige.AddRange(vorige);

        // The own amount takes precedence; the amount due is only a fallback, and its sign is
        // dropped.
        decimal? restBrutto = eigene?.Brutto
            ?? (zahlbetrag is not null && SummenBlockErkenner.TryParseGeld(zahlbetrag.Text, out var z) ? Math.Abs(z) : null);
        // Rejects the table when there is no reference amount, when it is not positive, or when it
        // differs from the overview's RestBrutto by more than Toleranz.
        if (restBrutto is null || Math.Abs(uebersicht.RestBrutto - restBrutto.Value) > Toleranz || restBrutto <= 0)
            return null;

        // Bei einer Abschlagsrechnung muss jede Vorrechnung Netto und Steuer (oder Steuerfreiheit) ausweisen.
        if (uebersicht.NurDieserAbschlag && vorige.Any(v => v.Werte.NettoWort is null || (v.Werte.SteuerWort is null && !v.Werte.OhneSteuer)))
            return null;

        return uebersicht;
    }

    /// <summary>
    /// Ob das Dokument eine Abschlagsrechnung ist: ein Abschlagstitel außerhalb der Abzugszeilen und
    /// kein Schlussrechnungstitel.
    /// </summary>
    internal static bool IstAbschlagsrechnung(IReadOnlyList<List<TextWort>> zeilen)
    {
        bool abschlagsTitel = false;
        foreach (var zeile in zeilen)
        {
            // Lines holding a deduction word are skipped, so titles of listed earlier invoices do
            // not count.
            string text = Text(zeile);
            if (AbzugWort.IsMatch(text))
                continue;
            // Any final-invoice title outside the deduction rows wins immediately, even if an
            // instalment title was seen earlier.
            if (SchlussTitel.IsMatch(text))
                return false;
            if (AbschlagsTitel.IsMatch(text))
                abschlagsTitel = true;
        }

        return abschlagsTitel;
    }

    /// <summary>
    /// Rechnungsart aus den kurzen Titelzeilen, ohne die Abzugszeilen. <c>Rechnung</c>, wo kein
    /// Titelwort steht.
    /// </summary>
    public static Rechnungsart RechnungsartAus(IReadOnlyList<List<TextWort>> zeilen)
    {
        Rechnungsart art = Rechnungsart.Rechnung;
        foreach (var zeile in zeilen)
        {
            string text = Text(zeile);
            // Only short lines without a deduction word are considered as titles.
            if (AbzugWort.IsMatch(text) || zeile.Count > TitelWoerter)
                continue;
            // Checked before SchlussTitel because a partial-final title also contains the
            // final-invoice wording.
            if (TeilschlussTitel.IsMatch(text))
                return Rechnungsart.Teilschlussrechnung;
            if (SchlussTitel.IsMatch(text))
                return Rechnungsart.Schlussrechnung;
            // Only the first instalment-type match sets the type; later ones cannot change it. A
            // match on the "hier:"/"betreff:" or "rechnungsbetrag" patterns starts with neither
            // prefix and so yields Abschlagsrechnung.
            if (art == Rechnungsart.Rechnung && AbschlagsTitel.Match(text) is { Success: true } m)
                art = m.Value.StartsWith("anzahlung", StringComparison.OrdinalIgnoreCase) ? Rechnungsart.Anzahlungsrechnung
                    : m.Value.StartsWith("teil", StringComparison.OrdinalIgnoreCase) ? Rechnungsart.Teilrechnung
                    : Rechnungsart.Abschlagsrechnung;
        }

        return art;
    }

    /// <summary>
    /// True as soon as any single line contains one of the construction markers as a whole word.
    /// </summary>
    public static bool HatBaubezug(IReadOnlyList<List<TextWort>> zeilen) =>
        zeilen.Any(z => BauMerkmal.IsMatch(Text(z)));

    /// <summary>
    /// A header needs both a deduction word and a previous-invoice marker; "rechnung" alone
    /// satisfies the marker. A line with a percent sign never counts, whatever else it holds.
    /// </summary>
    private static bool IstAbzugsKopf(string text) =>
        AbzugWort.IsMatch(text) && VorigeMarker.IsMatch(text) && !text.Contains('%');

    /// <summary>
    /// Matches the number only as a whole token, so "R-12" is not found in "R-123". A blank number
    /// never matches.
    /// </summary>
    private static bool Enthaelt(string text, string nummer) =>
        !string.IsNullOrWhiteSpace(nummer)
        && Regex.IsMatch(text, @"(?<![\w-])" + Regex.Escape(nummer.Trim()) + @"(?![\w-])", RegexOptions.IgnoreCase);

    /// <summary>Gesamtsumme über dem Abzugsblock: eine stimmige Tafelzeile direkt darüber, sonst der Summenblock.</summary>
    private static AbrechnungsDreier? GesamtVor(IReadOnlyList<List<TextWort>> zeilen, int start)
    {
        // Zuerst die nächste Geldzeile in den drei Zeilen darüber; ist sie keine stimmige Tafel,
        // entscheidet der Summenblock vor dem Abzugsblock.
        for (int i = start - 1; i >= 0 && i >= start - 3; i--)
        {
            // Lines without money amounts are passed over; the first line that does have amounts
            // decides whether the table row is used.
            if (SummenBlockErkenner.GeldWorte(zeilen[i]).Count == 0)
                continue;
            if (Dreier(zeilen[i]) is { Stimmig: true } tafel)
                return tafel;
            break;
        }

        var davor = zeilen.Take(start).ToList();
        var bloecke = SummenBlockErkenner.Erkenne(davor);
        // For each role, the first block found is used.
        var netto = bloecke.FirstOrDefault(s => s.Rolle == RegionRolle.NettoSumme);
        var steuer = bloecke.FirstOrDefault(s => s.Rolle == RegionRolle.SteuerSumme);
        var brutto = bloecke.FirstOrDefault(s => s.Rolle == RegionRolle.BruttoSumme);
        if (netto is null || steuer is null || brutto is null
            || new[] { netto, steuer, brutto }.Any(s => s.ZeilenIndex < start - MaxAbstandGesamt))
        {
            return null;
        }

        var nWort = WortMitWert(davor[netto.ZeilenIndex], netto.Wert);
        var sWort = WortMitWert(davor[steuer.ZeilenIndex], steuer.Wert);
        var bWort = WortMitWert(davor[brutto.ZeilenIndex], brutto.Wert);
        // Each value must be found again as a money word in its own line; if any one is missing,
        // there is no total.
        return nWort is null || sWort is null || bWort is null ? null : new AbrechnungsDreier(netto.Wert, steuer.Wert, brutto.Wert, nWort, sWort, bWort);
    }

    /// <summary>Eine Netto-Zeile mit genau einem Betrag über dem Abzugsblock — netto und brutto sind
    /// derselbe Betrag.</summary>
    private static AbrechnungsDreier? NettoVor(IReadOnlyList<List<TextWort>> zeilen, int start)
    {
        // Only the first money line within three lines above the header is examined; any mismatch
        // there returns null rather than searching further.
        for (int i = start - 1; i >= 0 && i >= start - 3; i--)
        {
            var gelder = SummenBlockErkenner.GeldWorte(zeilen[i]);
            if (gelder.Count == 0)
                continue;
            // The label text is the line's remaining words in X order, with the money words
            // removed.
            string text = string.Join(" ", zeilen[i].OrderBy(w => w.X)
                .Where(w => !gelder.Contains(w)).Select(w => w.Text.Trim()));
            if (gelder.Count != 1
                || !SummenBlockErkenner.ErkenneLabel(text, out var rolle) || rolle != RegionRolle.NettoSumme
                || !SummenBlockErkenner.TryParseGeld(gelder[0].Text, out var netto) || netto <= 0)
            {
                return null;
            }

            return AbrechnungsDreier.NurNetto(netto, gelder[0]);
        }

        return null;
    }

    /// <summary>
    /// Compares absolute values and returns the last matching money word on the line, or null if
    /// none matches.
    /// </summary>
    private static TextWort? WortMitWert(List<TextWort> zeile, decimal wert) =>
        SummenBlockErkenner.GeldWorte(zeile).LastOrDefault(w =>
            SummenBlockErkenner.TryParseGeld(w.Text, out var p) && Math.Abs(p) == Math.Abs(wert));

    /// <summary>Netto ∣ Ust ∣ Brutto aus einer Zeile, von hinten gezählt. Bei zwei Beträgen nur der
    /// Bruttobetrag.</summary>
    internal static AbrechnungsDreier? Dreier(List<TextWort> zeile)
    {
        // If any single money word fails to parse, the row yields nothing.
        var gelder = SummenBlockErkenner.GeldWorte(zeile);
        if (gelder.Count == 0)
            return null;
        var werte = new List<decimal>();
        foreach (var wort in gelder)
        {
            if (!SummenBlockErkenner.TryParseGeld(wort.Text, out var parsed))
                return null;
            werte.Add(Math.Abs(parsed));
        }

        int n = werte.Count;
        // Values are taken from the right: "10.000,00 1.900,00 11.900,00" gives net 10000, tax
        // 1900, gross 11900. With four amounts, the leftmost is ignored. A single amount yields
        // null.
        return n >= 3 ? new AbrechnungsDreier(werte[n - 3], werte[n - 2], werte[n - 1], gelder[n - 3], gelder[n - 2], gelder[n - 1])
            : n >= 2 ? new AbrechnungsDreier(0, 0, werte[n - 1], null, null, gelder[n - 1])
            : null;
    }

    /// <summary>
    /// Returns the index of the first line from ab, at most MaxLuecke lines on, that holds money
    /// words, or -1.
    /// </summary>
    private static int NaechsteGeldzeile(IReadOnlyList<List<TextWort>> zeilen, int ab)
    {
        for (int k = ab; k < zeilen.Count && k < ab + MaxLuecke; k++)
            if (SummenBlockErkenner.GeldWorte(zeilen[k]).Count > 0)
                return k;
        return -1;
    }

    private static string Referenz(string text)
    {
        // The captured reference must end in a digit. For example, "abzgl. Rechnung Nr. 4711"
        // gives "4711". Without a match, the result is an empty string.
        var m = ReferenzRegex.Match(text);
        return m.Success ? m.Groups[1].Value : string.Empty;
    }

    private static string Bezeichnung(List<TextWort> zeile)
    {
        var gelder = SummenBlockErkenner.GeldWorte(zeile);
        // Removes money words and lone "€" or "-" tokens, so the label keeps only the descriptive
        // words in X order.
        return string.Join(" ", zeile.OrderBy(w => w.X)
            .Where(w => !gelder.Contains(w))
            .Select(w => w.Text.Trim())
            .Where(t => t.Length > 0 && t != "€" && t != "-"));
    }

    /// <summary>
    /// Joins the words in stored order, not by X. A line of blank words gives an empty string,
    /// which the blank-line skip in Erkenne relies on.
    /// </summary>
    private static string Text(List<TextWort> zeile) => string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));

}
