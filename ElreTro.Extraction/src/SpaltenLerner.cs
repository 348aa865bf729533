/*
 * Learns horizontal column bands (x ranges) for the invoice table columns Gesamt, Einzelpreis,
 * Menge, Bezeichnung and Pos from word positions. For each document, SammleSpaltenMitten finds the
 * table block between the header row and the end row. For each row in that block it decides which
 * words are total, unit price, quantity, description and position, and appends their horizontal
 * centers to five shared lists. BaendeAusMitten then turns each non-empty list into a trimmed
 * range widened by 10, merges overlapping bands of the same name and widens the numeric bands. Row
 * classification prefers a quantity × unit price = total chain, then a quantity/total row without
 * a price, and only then the last three numbers.
 */
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Lernt Spaltenbänder aus einer nicht versagenden Menge tabellarischer Zeilen.
/// Ein Band kann erlernt sein, obwohl keine einzelne Zeile alle Werte enthält.
/// </summary>
public static class SpaltenLerner
{
    /// <summary>
    /// Pools the centers of every document before any band is built, so one band can come from rows
    /// of different documents; if no total was found in any document the result is empty.
    /// </summary>
    public static List<SpaltenBand> LerneSpaltenAusBelegen(
        IReadOnlyList<IReadOnlyList<List<TextWort>>> belegZeilen,
        RechnungTemplate template)
    {
        var gesamt = new List<double>();
        var einzelpreis = new List<double>();
        var menge = new List<double>();
        var bezeichnung = new List<double>();
        var pos = new List<double>();

        foreach (var zeilen in belegZeilen)
        {
            SammleSpaltenMitten(zeilen, template,
                gesamt, einzelpreis, menge, bezeichnung, pos);
        }

        return BaendeAusMitten(gesamt, einzelpreis, menge, bezeichnung, pos);
    }

    /// <summary>
    /// Lernt Spaltenbänder aus den Zeilen eines einzelnen Belegs.
    /// </summary>
    internal static List<SpaltenBand> LerneSpalten(
        IReadOnlyList<List<TextWort>> zeilen,
        RechnungTemplate template)
    {
        var gesamt = new List<double>();
        var einzelpreis = new List<double>();
        var menge = new List<double>();
        var bezeichnung = new List<double>();
        var pos = new List<double>();
        SammleSpaltenMitten(zeilen, template, gesamt, einzelpreis, menge, bezeichnung, pos);
        return BaendeAusMitten(gesamt, einzelpreis, menge, bezeichnung, pos);
    }

    /// <summary>
    /// Without total centers no band is built at all. Menge is added without a check because every
    /// row that records a total also records a quantity, so menge is non-empty whenever gesamt is.
    /// Band needs at least one center, which is why the other lists are checked first.
    /// </summary>
    private static List<SpaltenBand> BaendeAusMitten(
        List<double> gesamt,
        List<double> einzelpreis,
        List<double> menge,
        List<double> bezeichnung,
        List<double> pos)
    {
        var baender = new List<SpaltenBand>();
        if (gesamt.Count == 0) return baender;

        baender.Add(Band("Gesamt", gesamt));
        if (einzelpreis.Count > 0) baender.Add(Band("Einzelpreis", einzelpreis));
        baender.Add(Band("Menge", menge));
        if (bezeichnung.Count > 0) baender.Add(Band("Bezeichnung", bezeichnung));
        if (pos.Count > 0) baender.Add(Band("Pos", pos));
        // Merging runs before widening, so the widening limits are taken from the already merged
        // neighbours.
        return Verbreitere(MergeUeberlappendeBaender(baender));
    }

    private static void SammleSpaltenMitten(
        IReadOnlyList<List<TextWort>> zeilen,
        RechnungTemplate template,
        List<double> gesamt,
        List<double> einzelpreis,
        List<double> menge,
        List<double> bezeichnung,
        List<double> pos)
    {
        // Tabellenkopf und -ende begrenzen den Tabellenblock; dazwischen liegt die Tabelle.
        int kopf = -1;
        int ende = -1;
        int enthaeltEnde = -1;

        // Im Marker-Modus liefert der Extraktor Kopf- und Endezeile der Tabelle.
        bool markerModus = RechnungTemplate.IstMarker(template.TabellenKopfLabel)
            || RechnungTemplate.IstMarker(template.TabellenEndeLabel)
            || template.EndeOhneText;
        // Marker mode needs a header label and a table end; otherwise kopf stays -1, the text scan
        // below is skipped as well, and the document contributes nothing.
        if (markerModus && template.TabellenKopfLabel != null && template.HatTabellenEnde)
        {
            var kopfZeilen = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, template.TabellenKopfLabel);
            kopf = kopfZeilen.FirstOrDefault(-1);
            ende = kopf < 0 ? -1 : RechnungsExtraktor.TabellenEndeIndex(zeilen, template, kopfZeilen);
        }
        // Text scan: the first row containing the header label as a whole word is the header.
        // After it, the first whole-word match of the end label is the end, and the first
        // substring match is kept as a fallback.
        for (int i = 0; !markerModus && i < zeilen.Count; i++)
        {
            string zeilenText = string.Join(" ", zeilen[i].Select(w => w.Text.Trim()));
            if (kopf < 0 && template.TabellenKopfLabel != null
                && EnthaeltGanzesWort(zeilenText, template.TabellenKopfLabel))
            {
                kopf = i;
            }
            if (kopf >= 0 && i > kopf && template.TabellenEndeLabel != null)
            {
                if (ende < 0 && EnthaeltGanzesWort(zeilenText, template.TabellenEndeLabel))
                {
                    ende = i;
                }
                if (enthaeltEnde < 0 && zeilenText.Contains(template.TabellenEndeLabel, StringComparison.OrdinalIgnoreCase))
                {
                    enthaeltEnde = i;
                }
            }
        }

        if (ende < 0)
        {
            ende = enthaeltEnde;
        }

        // The end must lie below the header, otherwise this document adds no centers.
        if (kopf < 0 || ende <= kopf)
        {
            return;
        }

        // A header given as a marker counts as a table row itself; a text header is skipped.
        int von = RechnungTemplate.IstMarker(template.TabellenKopfLabel) ? kopf : kopf + 1;
        // True if any table row has at least three non-empty words and its numbers, without tax
        // rates and a leading position number, form a chain. It later stops rows without a chain
        // from being guessed by their last three numbers.
        bool tabelleMitRechenkette = Enumerable.Range(von, ende - von)
            .Any(i =>
            {
                var zahlen = zeilen[i]
                    .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·")
                    .OrderBy(w => w.X)
                    .ToList();
                var zahlenOhneSteuersatz = zahlen
                    .Where((w, idx) => IstGeldOderZahl(w.Text.Trim())
                        && !IstSteuersatzWort(zahlen, idx)
                        && (idx != 0 || !IstPositionsNummer(w.Text.Trim())))
                    .ToList();
                bool hatRechenKette = FindeRechenkette(zahlenOhneSteuersatz).HasValue;
                return zahlen.Count >= 3
                    && hatRechenKette;
            });

        // Seitenleiste (Adresszeilen o.ä. links der Tabelle) nicht als Spaltenband lernen.
        double tabLinks = TabellenLinks(zeilen, kopf, von, ende);

        for (int i = von; i < ende; i++)
        {
            var zeile = zeilen[i];
            // Punkt-Wort "·" herausfiltern: manche Generatoren schreiben es statt einer leeren Spalte,
            // es würde sonst als Wert gezählt.
            var sauber = zeile
                .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·")
                .Except(Seitenleiste(zeile, tabLinks))
                .OrderBy(w => w.X).ToList();
            // The count here covers all remaining words, not only numbers.
            if (sauber.Count < 3)
            {
                continue;
            }

            var numerisch = sauber.Where((w, idx) =>
                IstGeldOderZahl(w.Text.Trim()) && !IstSteuersatzWort(sauber, idx)).OrderBy(w => w.X).ToList();
            if (numerisch.Count < 3)
            {
                continue;
            }

            // Eine Positionsnummer am Zeilenanfang zählt nicht zur Rechenkette.
            var rechenKette = FindeRechenkette(numerisch.Where(w =>
                w != sauber[0] || !IstPositionsNummer(w.Text.Trim())).ToList());
            TextWort gesamtWort, netto, mengenWort;
            if (rechenKette.HasValue)
            {
                var kette = rechenKette.Value;
                mengenWort = kette.Menge;
                netto = kette.EP;
                gesamtWort = kette.Gesamt;
            }
            else if (numerisch.Count >= 2 && IstMengeGesamtOhnePreisZeile(sauber, numerisch))
            {
                // Quantity/total row without a price: no unit price center is recorded. The
                // description is every word left of the quantity after skipping a leading position
                // number.
                mengenWort = numerisch[^2];
                gesamtWort = numerisch[^1];
                gesamt.Add(Mitte(gesamtWort));
                menge.Add(Mitte(mengenWort));
                var bezVorAbbinder = sauber
                    .SkipWhile((w, idx) => idx == 0 && IstPositionsNummer(w.Text.Trim()))
                    .TakeWhile(w => w.X < mengenWort.X).ToList();
                if (bezVorAbbinder.Count > 0)
                {
                    bezeichnung.AddRange(bezVorAbbinder.Select(Mitte));
                    if (IstPositionsNummer(sauber[0].Text.Trim()))
                    {
                        pos.Add(Mitte(sauber[0]));
                    }
                }

                continue;
            }
            else if (tabelleMitRechenkette || !IstGeldwert(numerisch[^1].Text.Trim()))
            {
                continue;
            }
            else
            {
                // Reached only when no row of this table has a chain and the last number is a
                // money value. Example "1 Widget 2 4,50 9,99": 2 × 4,50 ≠ 9,99 and three numbers
                // follow "Widget", so the total is 9,99, the price 4,50 and the quantity 2.
                gesamtWort = numerisch[^1];
                netto = numerisch[^2];
                mengenWort = numerisch[^3];
            }
            gesamt.Add(Mitte(gesamtWort));
            einzelpreis.Add(Mitte(netto));
            menge.Add(Mitte(mengenWort));
            // Bezeichnung: Wörter nach einer Positionsnummer bis vor die linke Zahl
            // aus Menge und Einzelpreis.
            double linkeZahl = Math.Min(mengenWort.X, netto.X);
            // Words are sorted by X, so TakeWhile stops at the first word at or right of the
            // quantity or price.
            var bezeichnungsText = sauber
                .SkipWhile((w, idx) => idx == 0 && IstPositionsNummer(w.Text.Trim()))
                .TakeWhile(w => w.X < linkeZahl)
                .ToList();
            // Steht links der Menge nichts, gelten die Buchstabenwörter zwischen
            // Menge und Preis als Bezeichnung.
            if (bezeichnungsText.Count == 0 && mengenWort.X < netto.X)
            {
                // Takes only words containing a letter that lie strictly between the right edge of
                // the quantity and the nearer of price and total.
                bezeichnungsText = sauber
                    .Where(w => w.X > mengenWort.X + mengenWort.Breite
                        && w.X < Math.Min(netto.X, gesamtWort.X)
                        && w.Text.Any(char.IsLetter))
                    .ToList();
            }
            if (bezeichnungsText.Count > 0)
            {
                bezeichnung.AddRange(bezeichnungsText.Select(Mitte));
                // A position center is recorded only for rows that also yielded a description.
                if (IstPositionsNummer(sauber[0].Text.Trim()))
                {
                    pos.Add(Mitte(sauber[0]));
                }
            }
        }
    }

    /// <summary>X-Anfang der Positions-/Tabellenspalte: nur eine rechts davon
    /// beginnende Position/Beschreibung ist echte Tabellenzeile statt Seitenleiste.</summary>
    internal static double TabellenLinks(IReadOnlyList<List<TextWort>> zeilen, int kopf, int ersteZeile, int ende)
    {
        // No edge is returned unless the table starts directly below a text header with at least
        // three words.
        if (kopf < 0 || kopf >= zeilen.Count || ersteZeile != kopf + 1 || zeilen[kopf].Count < 3)
        {
            return 0;
        }

        // Linker Rand der Kopfzeile und linkster Wortanfang im ganzen Dokument.
        double kopfLinks = zeilen[kopf].Where(w => !string.IsNullOrWhiteSpace(w.Text)).Min(w => w.X);
        double zahlenLinks = zeilen.Where(z => z.Count > 0).SelectMany(z => z).Min(w => w.X);
        // Beginnt die Kopfzeile kaum rechts vom linken Rand, gibt es keine Seitenleiste.
        if (kopfLinks - zahlenLinks < 60)
        {
            return 0;
        }

        // Example: header starts at x = 200 and the leftmost word in the document at x = 50; the
        // gap is 150 ≥ 60, so the edge is 200 − 150 × 0.3 = 155.
        double links = kopfLinks - (kopfLinks - zahlenLinks) * 0.3;
        // Hängt bei JEDER Geldwert-Zeile etwas links von der Kante, gilt die Kante nicht.
        int geldZeilen = 0;
        int mitSeitenleiste = 0;
        // Only rows containing a money value are checked. A row with words ending left of the edge
        // whose words are not set apart by a gap cancels the edge immediately.
        for (int i = ersteZeile; i < Math.Min(ende, zeilen.Count); i++)
        {
            if (!zeilen[i].Any(w => IstGeldwert(w.Text.Trim()))) continue;
            geldZeilen++;
            if (!zeilen[i].Any(w => w.X + w.Breite < links)) continue;
            mitSeitenleiste++;
            // Ohne trennende Lücke ist das keine Seitenleiste: dann gilt keine Kante.
            if (Seitenleiste(zeilen[i], links).Count == 0) return 0;
        }

        // If every money row has words left of the edge, those words are part of the table and the
        // edge is dropped. With no money rows both counts are 0, which also returns 0.
        return mitSeitenleiste != geldZeilen ? links : 0;
    }

    /// <summary>Wörter einer Zeile, die links der Spaltenkante hängen UND durch
    /// eine Lücke von der ersten Tabellenspalte getrennt sind. Bündige Kopf-Wörter
    /// sind keine Seitenleiste.</summary>
    internal static IReadOnlyList<TextWort> Seitenleiste(List<TextWort> zeile, double links)
    {
        // An edge of 0 or less means there is no sidebar.
        if (links <= 0) return Array.Empty<TextWort>();
        var sortiert = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        int k = 0;
        while (k < sortiert.Count && sortiert[k].X + sortiert[k].Breite < links) k++;
        // Nichts links der Kante: keine Seitenleiste; alles links der Kante: die ganze Zeile.
        if (k == 0 || k == sortiert.Count) return k == 0 ? Array.Empty<TextWort>() : sortiert;
        var letzter = sortiert[k - 1];
        // The gap from the last word left of the edge to the next word must be at least three
        // times the larger of that word's height and 6. Example: a height of 8 needs a gap of 24,
        // a height of 4 needs 18.
        return sortiert[k].X - (letzter.X + letzter.Breite) >= Math.Max(letzter.Hoehe, 6.0) * 3
            ? sortiert.Take(k).ToList()
            : Array.Empty<TextWort>();
    }
    internal static bool EnthaeltGanzesWort(string text, string label)
    {
        // A trailing colon is removed so "Summe:" also finds "Summe". The lookarounds treat ASCII
        // letters, digits, umlauts and ß as word characters, case-insensitive. So "Summe" does not
        // match inside "Zwischensumme", because the letter before it is 'n'.
        label = label.Trim().TrimEnd(':');
        if (label.Length == 0) return false;
        return Regex.IsMatch(
            text,
            @"(?<![0-9A-Za-zÄÖÜäöüß])" + Regex.Escape(label) + @"(?![0-9A-Za-zÄÖÜäöüß])",
            RegexOptions.IgnoreCase);
    }

    private static bool IstMengeGesamtOhnePreisZeile(
        List<TextWort> sauber,
        List<TextWort> numerisch)
    {
        // The last two numbers are taken as quantity and total. The total must be a money value.
        var mengeText = numerisch[^2];
        var gesamtText = numerisch[^1];
        if (!IstGeldwert(gesamtText.Text.Trim()))
        {
            return false;
        }

        // After cutting at a slash, the quantity must be an integer, a number with one or two
        // comma decimals, or a dot-grouped thousands number such as "1.000".
        var mengeKandidat = MengenText(mengeText.Text);
        if (!Regex.IsMatch(mengeKandidat, @"^-?\d+(,\d{1,2})?$")
            && !Regex.IsMatch(mengeKandidat, @"^-?\d{1,3}(?:\.\d{3})+$"))
        {
            return false;
        }

        // Hinter dem letzten Buchstabenwort dürfen nur noch Menge und Gesamt stehen.
        int letztesBuchstabenwort = -1;
        for (int i = 0; i < sauber.Count; i++)
        {
            if (sauber[i].Text.Any(char.IsLetter))
            {
                letztesBuchstabenwort = i;
            }
        }
        if (letztesBuchstabenwort < 0)
        {
            return false;
        }

        // Eine Einheit hinter einer Zahl gehört zu einer Mengenangabe, nicht zur Bezeichnung.
        if (letztesBuchstabenwort > 0
            && ElreTro.Core.Einheiten.IstEinheit(sauber[letztesBuchstabenwort].Text.Trim())
            && IstGeldOderZahl(sauber[letztesBuchstabenwort - 1].Text.Trim()))
        {
            return false;
        }

        // Exactly the quantity and the total, in that order, must follow the last word containing
        // a letter.
        var restSpalten = sauber.Skip(letztesBuchstabenwort + 1).ToList();
        return restSpalten.Count == 2 && restSpalten[0] == mengeText && restSpalten[1] == gesamtText;
    }

    /// <summary>Prüft, ob die Zeile eine Rechenkette Menge · Einzelpreis = Gesamt enthält.</summary>
    internal static bool IstRechenkettenZeile(List<TextWort> zeile)
    {
        // Applies the same filtering as the table-wide chain check in SammleSpaltenMitten.
        var sauber = zeile
            .Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·")
            .OrderBy(w => w.X).ToList();
        var numerisch = sauber
            .Where((w, idx) => IstGeldOderZahl(w.Text.Trim()) && !IstSteuersatzWort(sauber, idx)
                && (idx != 0 || !IstPositionsNummer(w.Text.Trim()))).ToList();
        return numerisch.Count >= 3 && FindeRechenkette(numerisch) is not null;
    }

    /// <summary>Ein Wort ist ein Steuersatz, wenn es auf '%' endet oder ein
    /// einzelnes '%' folgt.</summary>
    private static bool IstSteuersatzWort(List<TextWort> sauber, int index)
    {
        if (sauber[index].Text.Trim().EndsWith('%'))
        {
            return true;
        }

        return index + 1 < sauber.Count && sauber[index + 1].Text.Trim() == "%";
    }

    /// <summary>Sucht links des letzten Geldwerts (Gesamt) Menge und Einzelpreis,
    /// deren Produkt den Gesamtbetrag ergibt.</summary>
    private static (TextWort Menge, TextWort EP, TextWort Gesamt)? FindeRechenkette(List<TextWort> numerisch)
    {
        // Callers pass words sorted by X, so the total is the rightmost money value. A total of
        // zero yields no chain.
        var gesamt = numerisch.LastOrDefault(w => IstGeldwert(w.Text.Trim()));
        if (gesamt is null || !RechnungsExtraktor.TryParseDezimal(gesamt.Text.Trim(), out decimal gwert)
            || gwert == 0)
        {
            return null;
        }

        // Zuerst Menge links vom Einzelpreis suchen, danach umgekehrt.
        var kandidaten = numerisch.Where(w => w.X < gesamt.X).ToList();
        // Pairs are scanned from the right, first with the quantity left of the price, then the
        // other way round. The price must contain a comma or a dot, so two plain integers never
        // form a chain. A tolerance of 0.011 allows for rounding. Example: 2, 4,50 and 9,00 match
        // when the parsed values give 2 × 4.50 = 9.00.
        foreach (bool mengeVorPreis in new[] { true, false })
        {
            for (int m = kandidaten.Count - 1; m >= 0; m--)
            {
                for (int e = kandidaten.Count - 1; e >= 0; e--)
                {
                    if (e == m || (m < e) != mengeVorPreis)
                    {
                        continue;
                    }

                    if (!RechnungsExtraktor.TryParseDezimal(MengenText(kandidaten[m].Text), out decimal mwert)
                        || !RechnungsExtraktor.TryParseDezimal(kandidaten[e].Text.Trim(), out decimal ewert)
                        || (!kandidaten[e].Text.Contains(',') && !kandidaten[e].Text.Contains('.')))
                    {
                        continue;
                    }

                    if (mwert != 0 && ewert != 0
                        && Math.Abs(mwert * ewert - gwert) <= 0.011m)
                    {
                        return (kandidaten[m], kandidaten[e], gesamt);
                    }
                }
            }
        }

        return null;
    }

    private static string MengenText(string text)
    {
        string trimmed = text.Trim();
        int slash = trimmed.IndexOf('/');
        // Cuts a unit after the first slash, as long as the slash is not the first character:
        // "5/Stk" becomes "5".
        return slash > 0 ? trimmed[..slash] : trimmed;
    }

    private static double Mitte(TextWort w) => w.X + w.Breite / 2.0;
    private static bool IstNurZahl(string text) => Regex.IsMatch(text, @"^\d+[.\)]?$");
    /// <summary>
    /// Accepts 0 or one to three digits without a leading zero, optionally followed by '.' or ')',
    /// such as "12." or "3)", but not "1000". It also accepts dotted prefix numbers, except dates
    /// and thousands-grouped values like "1.000".
    /// </summary>
    private static bool IstPositionsNummer(string text) =>
        Regex.IsMatch(text, @"^(0|[1-9]\d{0,2})[.)]?$")
        || (text.Contains('.', StringComparison.Ordinal)
            && !text.Contains(',', StringComparison.Ordinal)
            && RechnungsExtraktor.IstPositionsPraefixNummer(text)
            && !RechnungsExtraktor.IstDatumWort(text)
            && !IstGeldOderZahlOhnePunkt(text));

    private static bool IstGeldOderZahlOhnePunkt(string text) =>
        Regex.IsMatch(text, @"^[1-9]\d{0,2}(?:\.\d{3})+$");

    /// <summary>
    /// Accepts German amounts such as "1.234,56" and "-12,34", a trailing minus as in "12,34-", and
    /// English amounts such as "1,234.56".
    /// </summary>
    internal static bool IstGeldwert(string text) =>
        Regex.IsMatch(text, @"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}$|^(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}-$")
        || Regex.IsMatch(text, @"^-?\d{1,3}(?:,\d{3})*\.\d{2}$");
    /// <summary>
    /// Also accepts comma values with three or four decimals such as "0,125", plain integers with
    /// an optional '.' or ')', and quantity words such as "5/St".
    /// </summary>
    private static bool IstGeldOderZahl(string text) =>
        IstGeldwert(text)
        || Regex.IsMatch(text, @"^-?\d{1,3}(?:\.\d{3})*,\d{3,4}$")
        || IstNurZahl(text)
        || IstMengenwort(text);
    private static bool IstMengenwort(string text) =>
        Regex.IsMatch(text, @"^-?\d+(?:[.,]\d{3})*(?:/\s*[A-Za-z]{1,4})?$");

    private static SpaltenBand Band(string name, List<double> mitten)
    {
        // Needs at least one center; callers check this. Example with 20 centers: low = floor(1) =
        // 1 and high = min(19, ceil(19) − 1) = 18, so the single extreme value on each side is
        // dropped before the margin of 10 is added.
        var sortiert = mitten.OrderBy(m => m).ToList();
        double von;
        double bis;
        if (sortiert.Count <= 2)
        {
            von = sortiert[0];
            bis = sortiert[^1];
        }
        else
        {
            int low = (int)Math.Floor(sortiert.Count * 0.05);
            int high = Math.Min(sortiert.Count - 1, (int)Math.Ceiling(sortiert.Count * 0.95) - 1);
            von = sortiert[low];
            bis = sortiert[high];
        }

        return new SpaltenBand { Name = name, Von = von - 10, Bis = bis + 10 };
    }

    // Menge, Einzelpreis und Gesamt werden je Seite um bis zu 25 pt verbreitert,
    // höchstens bis zur Mitte zwischen dem eigenen und dem benachbarten Band.
    private static List<SpaltenBand> Verbreitere(List<SpaltenBand> baender)
    {
        var sorted = baender.OrderBy(b => b.Von).ToList();
        // The unwidened ranges are saved first, so each limit depends on the neighbours' original
        // edges and not on edges already widened in this loop. Example: Menge 100–140 followed by
        // Einzelpreis 170–210 gives the upper limit (140 + 170) / 2 = 155, so Menge ends at 155
        // instead of 165.
        var originale = sorted.Select(b => (b.Von, b.Bis)).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            if (sorted[i].Name != "Menge" && sorted[i].Name != "Einzelpreis" && sorted[i].Name != "Gesamt")
            {
                continue;
            }

            const double lerngrenze = 25.0;
            double untereGrenze = i > 0
                ? (originale[i - 1].Bis + originale[i].Von) / 2
                : originale[i].Von - lerngrenze;
            double obereGrenze = i + 1 < sorted.Count
                ? (originale[i].Bis + originale[i + 1].Von) / 2
                : originale[i].Bis + lerngrenze;
            // Math.Min and Math.Max with the original edges keep a band from ever shrinking, even
            // when a midpoint falls inside it.
            sorted[i].Von = Math.Min(originale[i].Von, Math.Max(untereGrenze, originale[i].Von - lerngrenze));
            sorted[i].Bis = Math.Max(originale[i].Bis, Math.Min(obereGrenze, originale[i].Bis + lerngrenze));
        }

        return sorted;
    }

    private static List<SpaltenBand> MergeUeberlappendeBaender(List<SpaltenBand> baender)
    {
        var result = new List<SpaltenBand>();
        foreach (var band in baender.OrderBy(b => b.Von))
        {
            var vorheriges = result.LastOrDefault();
            // Only bands with the same name that follow each other in Von order and overlap are
            // merged. Overlapping bands with different names are kept apart. New band objects are
            // created, so the input bands are not changed.
            if (vorheriges is not null && vorheriges.Name == band.Name && band.Von <= vorheriges.Bis)
            {
                vorheriges.Bis = Math.Max(vorheriges.Bis, band.Bis);
                continue;
            }

            result.Add(new SpaltenBand { Name = band.Name, Von = band.Von, Bis = band.Bis });
        }

        return result;
    }
}
