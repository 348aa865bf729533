/*
 * Extracts invoice line items from lines of positioned words. If the template has a sample
 * position, that reader is used. Otherwise a run goes over the lines between the first table
 * header and the table end: it classifies each line, turns candidates into positions, and then
 * post-processes the list. A self-learning variant relearns column bands on a template copy when
 * the bound template yields nothing. The remaining helpers test the visible words of a line (page
 * header or footer frame, position-prefix header, supplement header, calculation line). They feed
 * the upward search that finds the position header above a line and gathers the text lines
 * between.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Geometriebasierter Extraktor: liest Positionen aus den Wort-Zeilen einer Seite anhand
/// der im Template gelernten Spalten-X-Startwerte.
/// </summary>
public static partial class RechnungsExtraktor
{
    /// <summary>Liest Positionen anhand der Template-Spaltengeometrie (Musterposition hat Vorrang).</summary>
    public static List<PositionsZeile> ExtrahierePositionen(IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template,
        bool positionLangtext = false, Blockmodell? blockmodell = null)
    {
        // A sample position takes precedence: the column geometry below is then never consulted,
        // and the result is only passed through number cleanup with the article flag false.
        Musterposition? muster = template.Musterposition;
        if (muster is not null)
            return BereinigePositionsNummern(PositionsMuster.Lies(zeilen, muster, positionLangtext), false);
        List<PositionsZeile> positionen = new();
        // The VAT bands are taken from the template as passed in, before the reassignment on the
        // next line replaces the reference.
        List<SpaltenBand> ustBaender = template.Spalten.Where(s => s.Rolle == "BetragUst").ToList();
        template = MitBetragJeSatz(template);
        // Without a header label or a defined table end there is no range to scan, so an empty
        // list is returned.
        if (string.IsNullOrWhiteSpace(template.TabellenKopfLabel) || !template.HatTabellenEnde) return positionen;
        // Every header occurrence is collected, not just the first, and the table-end search
        // receives them all.
        List<int> kopfs = FindeAlleLabelZeilen(zeilen, template.TabellenKopfLabel);
        int endIndex = TabellenEndeIndex(zeilen, template, kopfs);
        // The scan requires at least one header and an end index strictly below the first header;
        // otherwise the result is empty.
        if (kopfs.Count == 0 || endIndex < 0) return positionen;
        if (endIndex <= kopfs[0]) return positionen;
        // The run object holds the state shared across the loop and the post-processing:
        // positions, article column, continuation lines, optional indices and the loop bounds.
        var lauf = new PositionsLauf(zeilen, template, positionLangtext, blockmodell, ustBaender, kopfs, endIndex);
        for (int i = lauf.SchleifenStart; i < lauf.EndeIndex; i++)
        {
            // Order matters: a candidate is first turned into a position, and the class that
            // building returns replaces the candidate class. Only then does the run record the
            // final verdict for this line.
            ZeilenBefund befund = KlassifiziereZeile(lauf, i);
            if (befund.Klasse == Zeilenklasse.Kandidat)
                befund.Klasse = BauePosition(lauf, befund);
            lauf.SchreibeFort(befund);
        }
        // The run must be closed before the post-processing below reads its position list.
        lauf.Schliesse();
        WendeArtikelTrennungAn(lauf.Positionen, lauf.ArtikelTrennung, lauf.ArtikelSpalte, lauf.ArtikelMitLuecke);
        // Fortsetzungszeilen an die Artikelnummer bzw. den Langtext ihrer Position anhängen.
        foreach ((int posIndex, List<(TextWort Wort, double X)> folge) in lauf.ArtikelFolge)
        {
            // Continuation words are ordered by X and concatenated without separators. For
            // example, "12" at X=80 and "AB-" at X=40 give "AB-12".
            string fortsetzung = string.Concat(folge.OrderBy(t => t.X).Select(t => t.Wort.Text.Trim()));
            // Continuations extend an existing article number. Without one, they become long text
            // only when long text is requested; otherwise they are dropped.
            if (lauf.Positionen[posIndex].ArtikelNummer.Length > 0)
                lauf.Positionen[posIndex].ArtikelNummer += fortsetzung;
            else if (positionLangtext)
                HaengeFolgezeileAn(lauf.Positionen, posIndex, folge, template, mitText: true);
        }
        // Removing in descending index order keeps the remaining lower indices valid while the
        // list shrinks.
        foreach (int verworfen in lauf.Optionale.OrderByDescending(i => i))
            lauf.Positionen.RemoveAt(verworfen);
        // Betragslose Position vor einer betragstragenden Position mit derselben Nummer verwerfen.
        for (int p = lauf.Positionen.Count - 2; p >= 0; p--)
            if (lauf.Positionen[p].Gesamt == 0 && lauf.Positionen[p].Einzelpreis == 0 && lauf.Positionen[p].Position.Length > 0
                && lauf.Positionen[p + 1].Position == lauf.Positionen[p].Position && lauf.Positionen[p + 1].Gesamt != 0)
                lauf.Positionen.RemoveAt(p);
        // The article flag is set when either an article column was detected or the additional
        // data reports an article.
        return BereinigePositionsNummern(lauf.Positionen, lauf.ArtikelSpalte is not null || lauf.Zusatz.HatArtikel);
    }

    /// <summary>Wie <see cref="ExtrahierePositionen"/>, aber selbstlernend: ließ sich mit dem
    /// gebundenen Template nichts extrahieren, werden die Spalten-X-Startwerte aus den
    /// Wortkoordinaten der Tabellenzeilen neu gelernt und auf einer Kopie des Templates
    /// erneut angewendet.</summary>
    public static List<PositionsZeile> ExtrahierePositionenSelbstlernend(IReadOnlyList<List<TextWort>> zeilen,
        RechnungTemplate template, bool positionLangtext = false, Blockmodell? blockmodell = null)
    {
        // A first attempt is made with the template exactly as bound.
        List<PositionsZeile> positionen = ExtrahierePositionen(zeilen, template, positionLangtext, blockmodell);
        // Learning is attempted only for the geometry path with an empty result; any hit or a
        // sample position returns the result unchanged.
        if (positionen.Count > 0 || template.Musterposition is not null)
            return positionen;
        // The same preconditions as in the geometry extraction apply; learning without a header
        // label or table end is pointless.
        if (string.IsNullOrWhiteSpace(template.TabellenKopfLabel) || !template.HatTabellenEnde) return positionen;
        List<SpaltenBand> neu = SpaltenLerner.LerneSpalten(zeilen, template);
        RechnungTemplate gelernt = KopieMitBaendern(template, neu);
        // When no bands were learned, the empty first result is returned.
        if (gelernt.Spalten.Count == 0) return positionen;
        List<PositionsZeile> neuePositionen = ExtrahierePositionen(zeilen, gelernt, positionLangtext, blockmodell);
        // If the learned template also finds nothing, the result stays empty. Below, one row
        // passing the check is enough: 3 × 4.99 = 14.97 against a total of 14.98 differs by 0.01
        // and is accepted.
        if (neuePositionen.Count == 0)
            return positionen;
        // Mengen-/Preis-/Gesamt-Rechenprobe (± 0,02 EUR) oder reine Struktur-Positionen ohne
        // Beträge übernehmen das Ergebnis des gelernten Templates direkt.
        if (neuePositionen.Any(p => p.Menge > 0 && p.Einzelpreis > 0
                                    && Math.Abs(p.Menge * p.Einzelpreis - p.Gesamt) <= 0.02m)
            || neuePositionen.All(p => p.Gesamt == 0))
            return neuePositionen;
        return positionen.Count > 0 ? positionen : neuePositionen;
    }

    /// <summary>
    /// Builds a template with the listed scalar settings, the given bands, the counter and the
    /// disabled features. The sample position is not carried over, so the copy always takes the
    /// geometry path; any property not listed keeps its default.
    /// </summary>
    private static RechnungTemplate KopieMitBaendern(RechnungTemplate template, List<SpaltenBand> baender)
    {
        var kopie = new RechnungTemplate
        {
            Name = template.Name,
            Formular = template.Formular,
            Belegart = template.Belegart,
            TabellenKopfLabel = template.TabellenKopfLabel,
            TabellenEndeLabel = template.TabellenEndeLabel,
            TabellenEnde = template.TabellenEnde,
            TabellenEndeZeilen = template.TabellenEndeZeilen,
            Folgeseiten = template.Folgeseiten,
            SeitenEndeLabel = template.SeitenEndeLabel,
            FolgeAnfangLabel = template.FolgeAnfangLabel,
            FusszeileOben = template.FusszeileOben,
            KopfIstPositionsPraefix = template.KopfIstPositionsPraefix
        };
        kopie.Spalten.AddRange(baender);
        kopie.Zaehler = template.Zaehler;
        kopie.AbgeschalteteMerkmale.AddRange(template.AbgeschalteteMerkmale);
        return kopie;
    }

    /// <summary>Prüft, ob der Text eine Positionsnummer-Kennung ist.</summary>
    internal static bool IstPositionsPraefixNummer(string text)
        => PositionsPraefixNummer.IsMatch(text);

    /// <summary>Menge aus Zahl und Mengenwort bzw. Einheit.</summary>
    internal static bool IstMengenangabe(IReadOnlyList<string> worte)
        => worte.Any(w => Regex.IsMatch(w, @"\d")) && worte.Any(w => MengenWort.IsMatch(w))
            && worte.All(w => Regex.IsMatch(w, @"^[\d.,]+$") || Regex.IsMatch(w, @"^\p{L}{1,4}[²³]?\.?$") || MengenWort.IsMatch(w));

    /// <summary>Seitenkopf aus Rahmentext: alleinstehendes Datum, Belegart oder
    /// "Überschrift: Wert" ohne Geldwert.</summary>
    private static bool IstSeitenkopfRahmen(List<string> worte)
    {
        // An empty line is never a frame.
        if (worte.Count == 0) return false;
        // A lone token shaped as one or two digits, dot, one or two digits, dot, two to four
        // digits counts as a header date.
        if (worte.Count == 1 && Regex.IsMatch(worte[0], @"^\d{1,2}\.\d{1,2}\.\d{2,4}$")) return true;
        if (BelegartKopf.IsMatch(worte[0].Trim())) return true;
        // A line that starts with a position number and has more words is position content, unless
        // that first word is also a date.
        if (worte.Count > 1 && PositionsPraefixNummer.IsMatch(worte[0]) && !DatumAmZeilenanfang.IsMatch(worte[0]))
            return false;
        for (int i = 0; i < worte.Count - 1; i++)
        {
            // The first word that ends in a colon and consists of letters, hyphens, slashes or
            // spaces acts as a label. The text after it decides: the line is a frame unless that
            // text is only a money value.
            if (!worte[i].EndsWith(':') || !Regex.IsMatch(worte[i].TrimEnd(':'), @"^[A-Za-zÄÖÜäöüß][A-Za-zÄÖÜäöüß\-/ ]*$"))
                continue;
            string wert = string.Join(" ", worte.Skip(i + 1)).Trim();
            if (wert.Length > 0)
                return !IstEigenstaendigerGeldwert(wert);
        }
        // Lines without such a label are not treated as header frames.
        return false;
    }

    /// <summary>Seitenfuß aus Rahmentext: Seitennummer oder "Übertrag … €".</summary>
    private static bool IstSeitenfuss(List<string> worte)
    {
        // The whole line joined with spaces is tested as a page number first.
        if (worte.Count == 0) return false;
        if (SeitenNummer.IsMatch(string.Join(" ", worte))) return true;
        // A carry-over line needs "Übertrag" or "Uebertrag" as its first word, in any case and
        // with an optional colon. At least one later word must also be a money value once a
        // trailing euro sign is stripped.
        return (worte[0].TrimEnd(':').Equals("Übertrag", StringComparison.OrdinalIgnoreCase)
                || worte[0].TrimEnd(':').Equals("Uebertrag", StringComparison.OrdinalIgnoreCase))
               && worte.Skip(1).Any(w => IstEigenstaendigerGeldwert(w.TrimEnd('€').Trim()));
    }

    /// <summary>Geldwert als einziger Inhalt.</summary>
    private static bool IstEigenstaendigerGeldwert(string text)
        => GeldRegexFull.IsMatch(text.Trim()) || GeldRegexUsFull.IsMatch(text.Trim());

    /// <summary>
    /// Accepts "Pos", "Pos." or "Pos" plus number with an optional single space, and also
    /// supplement tags or position numbers.
    /// </summary>
    private static bool IstPraefixKopfToken(string wort)
        => Regex.IsMatch(wort, @"^Pos\.?$", RegexOptions.IgnoreCase)
           || Regex.IsMatch(wort, @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase)
           || NachtragsKennung.IsMatch(wort)
           || PositionsPraefixNummer.IsMatch(wort);

    /// <summary>
    /// Returns the empty string when no token yields a number, so callers get a string in every
    /// case.
    /// </summary>
    private static string PraefixKopfNummer(List<string> tokens)
    {
        // Nachtragskennung: der ganze Tokenverbund ist die Nummer; sonst die letzte
        // Positionsnummer oder "Pos. n".
        if (tokens.Count > 1 && NachtragsKennung.IsMatch(tokens[0])) return string.Join(" ", tokens).TrimEnd('.');
        // The last matching position-number token wins, with trailing dots removed. As a fallback,
        // the whole token sequence must read as "Pos n".
        return tokens.LastOrDefault(t => PositionsPraefixNummer.IsMatch(t))?.TrimEnd('.')
               ?? (Regex.IsMatch(string.Join(" ", tokens), @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase)
                   ? string.Join(" ", tokens)
                   : string.Empty);
    }

    /// <summary>Positionskopf-Zeile: "Pos. n"-Kennung, Positionsnummer oder Nachtrags-Kopfzeile.
    /// Ein Datum am Zeilenanfang gefolgt von einer Zahl ist kein Kopf; eine bloße Nummer nur,
    /// wenn <paramref name="blosseNummer"/> gesetzt ist und ein Wort (keine Einheit) folgt.</summary>
    internal static bool IstPraefixKopfZeile(List<string> worte, bool blosseNummer = false)
    {
        // No words means no header.
        if (worte.Count == 0) return false;
        // A date followed by something starting with a digit is treated as a dated row, not a
        // header.
        if (worte.Count >= 2 && DatumAmZeilenanfang.IsMatch(worte[0]) && Regex.IsMatch(worte[1], @"^\d"))
            return false;
        // A bare leading number needs three things: the flag, a second word that starts with a
        // letter and contains only letters, digits or hyphens, and that second word not being a
        // unit. Even then the checks below must still accept the first word.
        if (BlosseNummer.IsMatch(worte[0]))
        {
            if (!blosseNummer || worte.Count < 2 || !Regex.IsMatch(worte[1], @"^\p{L}[\p{L}\p{Nd}\-]*$")
                || EinheitsToken.IsMatch(worte[1]))
                return false;
        }
        return Regex.IsMatch(worte[0], @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase)
               || PositionsPraefixNummer.IsMatch(worte[0])
               || IstNachtragsKopfZeile(worte);
    }

    /// <summary>Nachtrags-Kopfzeile: Nachtragskennung, gefolgt von einem Kopftoken oder "vom".</summary>
    private static bool IstNachtragsKopfZeile(List<string> worte)
        => worte.Count > 1 && NachtragsKennung.IsMatch(worte[0])
           && (IstPraefixKopfToken(worte[1]) || NachtragsVom.IsMatch(worte[1]));

    /// <summary>Länge der Kennungs-Tokenfolge einer Nachtrags-Kopfzeile (Kopftokens, "vom", Datum).</summary>
    private static int NachtragsKennungsLaenge(List<string> worte)
    {
        // Counts leading tokens that are header tokens. From the second position on, "vom" and
        // dates also count, and counting stops at the first other token.
        int i = 0;
        while (i < worte.Count
               && (IstPraefixKopfToken(worte[i]) || i > 0 && NachtragsVom.IsMatch(worte[i])
                   || i > 0 && DatumAmZeilenanfang.IsMatch(worte[i])))
            i++;
        return i;
    }

    /// <summary>Index der Nachtrags-Kopfzeile direkt über <paramref name="index"/>, falls diese
    /// Zeile mit einem Datum beginnt, auf derselben Seite dicht darunter steht (Abstand höchstens
    /// das 2,5-fache der Zeilenhöhe) und nicht links der Kopfzeile beginnt (± 2 pt) — sonst -1.</summary>
    private static int NachtragsKopfUeberDatum(IReadOnlyList<List<TextWort>> zeilen, int index, int start)
    {
        // Only lines starting with a date qualify.
        List<string> akt = SichtbareWorte(zeilen[index]);
        if (akt.Count == 0 || !DatumAmZeilenanfang.IsMatch(akt[0])) return -1;
        int prev = index - 1;
        while (prev >= start && SichtbareWorte(zeilen[prev]).Count == 0) prev--;
        // Blank lines above are skipped; the nearest non-blank line must be on the same page and
        // lie at or after the start index.
        if (prev < start || zeilen[prev][0].Seite != zeilen[index][0].Seite) return -1;
        if (!IstNachtragsKopfZeile(SichtbareWorte(zeilen[prev]))) return -1;
        // Y grows upward here, so a line below has a smaller Y. With a maximum word height of 8,
        // the limit is 8 × 2.5 = 20: a header at Y 700 and a date at Y 685 (gap 15) match.
        double gap = zeilen[prev][0].Y - zeilen[index][0].Y;
        // Word heights below 7 are raised to 7 for the limit. The date line's leftmost visible
        // word may start at most 2 points left of the header's.
        if (!(gap > 0 && gap <= Math.Max(zeilen[prev].Max(w => w.Hoehe), 7) * 2.5
              && zeilen[index].Where(w => !string.IsNullOrWhiteSpace(w.Text)).Min(w => w.X)
                 >= zeilen[prev].Where(w => !string.IsNullOrWhiteSpace(w.Text)).Min(w => w.X) - 2))
            return -1;
        return prev;
    }

    /// <summary>True, wenn <paramref name="index"/> eine einzelne Datumszeile ist, die den Satz der
    /// Vorzeile fortsetzt: die Vorzeile endet mit Präposition oder Komma, beide Zeilen stehen
    /// dicht untereinander auf derselben Seite und die Datumszeile beginnt nicht links der
    /// Vorzeile (± 2 pt).</summary>
    private static bool DatumSetztSatzFort(IReadOnlyList<List<TextWort>> zeilen, int index, int start)
    {
        List<string> akt = SichtbareWorte(zeilen[index]);
        // Exactly one visible token, which must be a date, is required.
        if (akt.Count != 1 || !DatumAmZeilenanfang.IsMatch(akt[0])) return false;
        int prev = index - 1;
        while (prev >= start && SichtbareWorte(zeilen[prev]).Count == 0) prev--;
        if (prev < start || zeilen[prev][0].Seite != zeilen[index][0].Seite) return false;
        List<string> vor = SichtbareWorte(zeilen[prev]);
        // The previous line's last word must be exactly one of "vom", "am", "bis", "ab" or "zum",
        // or end with a comma.
        if (!Regex.IsMatch(vor[^1], @"(?:^(?:vom|am|bis|ab|zum)|,)$", RegexOptions.IgnoreCase)) return false;
        double gap = zeilen[prev][0].Y - zeilen[index][0].Y;
        // Uses the same gap limit of 2.5 times the height (at least 7) and the same 2-point left
        // tolerance as the supplement-header check.
        return gap > 0 && gap <= Math.Max(zeilen[prev].Max(w => w.Hoehe), 7) * 2.5
               && zeilen[index].Where(w => !string.IsNullOrWhiteSpace(w.Text)).Min(w => w.X)
                  >= zeilen[prev].Where(w => !string.IsNullOrWhiteSpace(w.Text)).Min(w => w.X) - 2;
    }

    /// <summary>
    /// Blank words are dropped; the rest are ordered left to right and trimmed. Most checks in this
    /// file use this form.
    /// </summary>
    private static List<string> SichtbareWorte(List<TextWort> zeile)
        => zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).Select(w => w.Text.Trim()).ToList();

    /// <summary>
    /// A currency token rules out a measurement, even if the pattern would match.
    /// </summary>
    private static bool IstMassangabe(List<string> worte)
        => !worte.Any(w => w == "€" || w == "EUR") && Massangabe.IsMatch(string.Join(" ", worte));

    internal static bool IstRechenzeile(IReadOnlyList<string> worte)
    {
        // Standalone "€"/"EUR" tokens are removed and trailing euro signs stripped, so the last
        // remaining token can be the total.
        List<string> ohneBetrag = worte.Where(w => w != "€" && w != "EUR").Select(w => w.TrimEnd('€').Trim()).ToList();
        if (ohneBetrag.Count < 2 || !IstGeldwertPosition(ohneBetrag[^1])) return false;
        // Any earlier token whose quantity times price matches the total within 0.011 makes this a
        // calculation line. For example, quantity 2 and price 12,50 against 25,00 differ by 0.
        decimal summe = ParseGeldPosition(ohneBetrag[^1]);
        foreach (string kandidat in ohneBetrag.Take(ohneBetrag.Count - 1))
        {
            Match rm = Rechnung.Match(kandidat);
            // Thousands dots are removed before parsing with German culture, so "1.000" becomes
            // 1000.
            if (rm.Success && decimal.TryParse(rm.Groups[1].Value.Replace(".", "", StringComparison.Ordinal),
                    NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out decimal menge)
                && IstGeldwertPosition(rm.Groups[2].Value)
                && Math.Abs(menge * ParseGeldPosition(rm.Groups[2].Value) - summe) <= 0.011m)
                return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Positionskopf-Suche
    // ------------------------------------------------------------------

    /// <summary>Sucht über <paramref name="index"/> nach einem Positionskopf, zuerst ohne, dann
    /// mit bloßer Nummer als Kopf.</summary>
    private static bool TryFindePraefixKopf(IReadOnlyList<List<TextWort>> zeilen, int index, int schleifenStart,
        out (string Nummer, List<string> Worte) kopf)
        => FindePraefixKopf(zeilen, index, schleifenStart, blosseNummer: false, out kopf)
           || FindePraefixKopf(zeilen, index, schleifenStart, blosseNummer: true, out kopf);

    private static bool FindePraefixKopf(IReadOnlyList<List<TextWort>> zeilen, int index, int schleifenStart,
        bool blosseNummer, out (string Nummer, List<string> Worte) kopf)
    {
        // The out value defaults to an empty number and an empty word list.
        kopf = (string.Empty, new List<string>());
        (string Nummer, List<string> Worte)? kandidat = null;
        int j = index - 1;
        // Collected lines are stored nearest-first while walking up; they are reversed into
        // reading order once a header is found.
        var obereTeile = new List<List<string>>();
        string pfadpraefix = string.Empty;
        // Once a page frame has been crossed, a page change is allowed and the total span limit
        // rises.
        bool ueberSeitenrahmen = false;
        // Holds the page of the most recently collected line; the page-change test below compares
        // against it.
        int seite = zeilen[index][0].Seite;
        // Records whether everything above the start line on its page is only frame or blank. The
        // scan stops at the first line without word entries or on another page.
        bool nurRahmenDarueber = true;
        // Stehen über der Zeile auf derselben Seite nur Seitenkopf/-fuß oder Leerzeilen, darf ein
        // Seitenrahmen auch vor dem ersten Kopfteil übersprungen werden.
        for (int h = index - 1;
             h >= 0 && nurRahmenDarueber && zeilen[h].Count > 0 && zeilen[h][0].Seite == zeilen[index][0].Seite;
             h--)
        {
            List<string> oben = zeilen[h].Where(t => !string.IsNullOrWhiteSpace(t.Text))
                .OrderBy(t => t.X).Select(t => t.Text.Trim()).ToList();
            nurRahmenDarueber = oben.Count == 0 || IstSeitenkopfRahmen(oben) || IstSeitenfuss(oben);
        }
        // The search never goes above the loop start.
        while (j >= schleifenStart)
        {
            List<string> worte = zeilen[j].Where(t => !string.IsNullOrWhiteSpace(t.Text))
                .OrderBy(t => t.X).Select(t => t.Text.Trim()).ToList();
            // Whitespace-only lines are skipped without any gap check.
            if (worte.Count == 0) { j--; continue; }
            // Frame lines are recognized only after something has been collected, or when only
            // frame lines lie above the start line.
            bool rahmen = (obereTeile.Count > 0 || nurRahmenDarueber) && (IstSeitenkopfRahmen(worte) || IstSeitenfuss(worte));
            // Ein eigenständiger Geldwert gehört zu einer vorigen Position.
            string letztesWort = worte.LastOrDefault(w => w != "€" && w != "EUR") ?? worte[^1];
            if (!rahmen && !IstMassangabe(worte) && !IstRechenzeile(worte)
                && IstEigenstaendigerGeldwert(letztesWort))
                return KandidatOderNichts(out kopf);
            // A header match is rejected when the line is a date that continues the sentence of
            // the line above.
            bool pfadkopf = !rahmen && IstPraefixKopfZeile(worte, blosseNummer)
                            && !DatumSetztSatzFort(zeilen, j, schleifenStart);
            // Only lines that pass solely because of the bare-number flag take this branch. The
            // candidate's words are this line's rest followed by the collected lines top-down. The
            // line is then also collected, so the search continues upward.
            if (pfadkopf && blosseNummer && !IstPraefixKopfZeile(worte))
            {
                // Bloße Nummer: nur als Ausweichkandidat merken und weiter nach oben suchen.
                List<string> rest = worte.Skip(1).ToList();
                List<List<string>> teile = obereTeile.AsEnumerable().Reverse().ToList();
                teile.Insert(0, rest);
                kandidat = (PraefixKopfNummer(worte.Take(1).ToList()), teile.SelectMany(t => t).ToList());
            }
            else if (pfadkopf)
            {
                // Leading header tokens form the number; the remaining words are this header's own
                // text.
                int praefixLaenge = 0;
                while (praefixLaenge < worte.Count && IstPraefixKopfToken(worte[praefixLaenge])) praefixLaenge++;
                pfadpraefix = PraefixKopfNummer(worte.Take(praefixLaenge).ToList());
                List<string> teil = worte.Skip(praefixLaenge).ToList();
                // Datumszeile unter einer Nachtrags-Kopfzeile: Kennung und Datum bilden die Nummer.
                int nachtragKopf = NachtragsKopfUeberDatum(zeilen, j, schleifenStart);
                if (nachtragKopf >= 0)
                {
                    List<string> kopfWorte = SichtbareWorte(zeilen[nachtragKopf]);
                    int kennungsLaenge = NachtragsKennungsLaenge(kopfWorte);
                    pfadpraefix = string.Join(" ", kopfWorte.Take(kennungsLaenge).Append(worte[0])).TrimEnd('.');
                    teil = kopfWorte.Skip(kennungsLaenge).Concat(worte.Skip(1)).ToList();
                }
                // A header with neither its own text nor collected lines yields no position
                // header; any bare-number candidate is returned instead.
                if (teil.Count == 0 && obereTeile.Count == 0) return KandidatOderNichts(out kopf);
                obereTeile.Reverse(); // Listenende nach oben
                // Result words run top-down: the header's text first, then each collected line
                // down to the line above the start line.
                if (teil.Count > 0) obereTeile.Insert(0, teil);
                kopf = (pfadpraefix, obereTeile.SelectMany(t => t).ToList());
                return true;
            }
            if (rahmen)
            {
                // Seitenkopf/-fuß überspringen (Seitenwechsel innerhalb der Position).
                ueberSeitenrahmen = true;
                j--;
                // Consecutive frame and blank lines are skipped until a content line is reached;
                // the loop then re-examines that line without decrementing.
                for (; j >= schleifenStart; j--)
                {
                    List<string> weitere = zeilen[j].Where(t => !string.IsNullOrWhiteSpace(t.Text))
                        .OrderBy(t => t.X).Select(t => t.Text.Trim()).ToList();
                    if (weitere.Count != 0 && !IstSeitenkopfRahmen(weitere) && !IstSeitenfuss(weitere))
                        break;
                }
                // Running past the loop start while skipping frames ends the search with the
                // candidate, if any.
                if (j < schleifenStart)
                    return KandidatOderNichts(out kopf);
            }
            else
            {
                // Before anything has been collected, the gap is measured against the starting
                // line; after that, against the nearest line below that has words.
                int bezug = obereTeile.Count == 0 ? index : -1;
                int unten = j + 1;
                while (zeilen[unten].Count == 0) unten++;
                double gap = bezug >= 0 ? zeilen[j][0].Y - zeilen[bezug][0].Y : zeilen[j][0].Y - zeilen[unten][0].Y;
                // With word heights of 8, gaps up to 8 × 4.5 = 36 are allowed. The total distance
                // from the start line is capped at 40 × 8 = 320 after a frame and otherwise at
                // that constant times 8.
                double gapMax = Math.Max(zeilen[j].Max(w => w.Hoehe), 7);
                double schriftHoehe = zeilen[j][0].Y - zeilen[index][0].Y;
                bool seitenwechsel = ueberSeitenrahmen && zeilen[j][0].Seite < seite;
                // Without a crossed frame, the page must match the start line. The gap limit is
                // waived only when a frame was crossed and the line lies on an earlier page than
                // the last collected one.
                if (!ueberSeitenrahmen && zeilen[j][0].Seite != zeilen[index][0].Seite
                    || (!seitenwechsel && (gap <= 0 || gap > gapMax * 4.5)
                        || schriftHoehe > (ueberSeitenrahmen ? gapMax * 40 : gapMax * StelleWortluecke)))
                    return KandidatOderNichts(out kopf);
                // A line with more words than the identifier limit is treated as body text and
                // ends the search.
                if (worte.Count > KennungMaxLaenge)
                    return KandidatOderNichts(out kopf);
                // The line is collected, its page recorded for the next page-change test, and the
                // search moves up.
                obereTeile.Add(worte);
                seite = zeilen[j][0].Seite;
                j--;
            }
        }
        return KandidatOderNichts(out kopf);

        // Returns the bare-number candidate when one was recorded; otherwise an empty result and
        // false.
        bool KandidatOderNichts(out (string Nummer, List<string> Worte) ergebnis)
        {
            ergebnis = kandidat ?? (string.Empty, new List<string>());
            return kandidat is not null;
        }
    }
}
