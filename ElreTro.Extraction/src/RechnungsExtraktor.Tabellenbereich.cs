using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Core;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
    /// <summary>
    /// Liest eine Position als Einzelpreis je Preiseinheit und Positionsbetrag, wenn ihre Spalten
    /// auf einer Zeile stehen.
    /// </summary>
    private static (decimal Einzelpreis, decimal Einheiten)? PreisJeEinheit(
        List<(TextWort Wort, double Mitte)> werte, TextWort menge, TextWort gesamt,
        decimal mengeWert, decimal gesamtWert)
    {
        // A zero total or a non-positive quantity cannot confirm any price unit.
        if (mengeWert <= 0 || gesamtWert == 0)
        {
            return null;
        }
        var zwischen = werte
            .Select(t => t.Wort)
            .Where(w => w.X > menge.X + menge.Breite && w.X + w.Breite < gesamt.X + 0.5
                && !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.X)
            .Select(w => w.Text.Trim())
            .ToList();
        for (var i = 0; i + 1 < zwischen.Count; i++)
        {
            // Die Wortfolge "76,08 / 100 SG" zerfällt beim Layout-Verbund in "76,08" und
            // "/100 SG": Im Abstand zweier Listenpreise darf der Schrägstrich vor einer Einheit
            // stehen, ohne sie unlesbar zu machen. Bindestriche nicht, sie trennen Listenpreis,
            // Rabatt und Betrag.
            var idx = i + 1 < zwischen.Count - 1
                && Regex.IsMatch(zwischen[i + 1], "^(?:/|je|pro|per)$", RegexOptions.IgnoreCase)
                ? i + 2 : i + 1;
            if (IstGeldwertPosition(zwischen[i])
                && decimal.TryParse(Regex.Match(zwischen[idx].TrimStart('/').TrimStart(), @"^\d[\d.]*(?=\s|$)").Value.Replace(".", string.Empty), NumberStyles.None, CultureInfo.InvariantCulture, out var faktor)
                && Preiseinheiten.Contains(faktor))
            {
                var einzelpreis = ParseGeldPosition(zwischen[i]);
                // A reading counts only when dividing by the price unit matches the line total and
                // the plain product does not. Example: 5 × 76,08 / 100 = 3,80 matches, 5 × 76,08 =
                // 380,40 does not, so the factor 100 is taken.
                if (Math.Abs(mengeWert * einzelpreis / faktor - gesamtWert) <= 0.02m
                    && Math.Abs(mengeWert * einzelpreis - gesamtWert) > 0.02m)
                {
                    return (einzelpreis, faktor);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Stern-Steuerkennzeichen aus der Zuordnung und der Legende des Belegs: sie stehen Listenpreisen,
    /// Rabatten und Gesamtbeträgen auch im Blocksatz an, die ganze Wörter sind und daher nicht per
    /// Buchstabe als Kennzeichen zu erkennen wären.
    /// </summary>
    private static HashSet<string> SternKennzeichen(
        IReadOnlyList<List<TextWort>> zeilen, IReadOnlyDictionary<string, decimal>? zuordnung)
    {
        var sterne = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kz in (zuordnung?.Keys ?? Enumerable.Empty<string>())
            .Concat(SteuerkennzeichenLegende(zeilen).Keys))
        {
            // Only keys made up entirely of asterisks are kept; letter codes are not collected
            // here.
            if (kz.Length > 0 && kz.All(c => c == '*'))
            {
                sterne.Add(kz);
            }
        }
        return sterne;
    }

    // Eine Menge ist eine ganze Zahl, eine Zahl mit zwei Nachkommastellen oder eine
    // tausendergruppierte Zahl; ein Schrägstrich trennt einen Zusatz ab.
    internal static bool IstPlausibleMenge(string text)
    {
        var w = text.Trim();
        // Anything after a slash is dropped before matching, so "10/Stk" is read as "10".
        if (w.IndexOf('/') is var schraeg and >= 0)
        {
            w = w[..schraeg].Trim();
        }
        // The three accepted forms are a whole number or one with exactly two decimals,
        // dot-grouped thousands, and comma-grouped thousands. A comma-grouped value such as
        // "1,000" also fits the first form only when it has two digits after the comma.
        return Regex.IsMatch(w, @"^-?\d+(?:,\d{2})?$")
            || Regex.IsMatch(w, @"^-?\d{1,3}(?:\.\d{3})+$")
            || Regex.IsMatch(w, @"^-?\d{1,3}(?:,\d{3})+$");
    }

    // Eine tausendergruppierte Menge ist nur plausibel, wenn Menge mal Einzelpreis (auch je 100
    // oder 1.000) den Betrag deckt; andere unplausible Mengen prüft die Rechenkette.
    private static bool IstPlausibleTausenderMenge(string text, TextWort? einzelpreis, TextWort? gesamt)
    {
        // Values that fail the plain quantity forms, for example with three decimals, may still
        // count through the arithmetic check.
        if (!IstPlausibleMenge(text))
        {
            return IstRechenkettenMenge(text, einzelpreis, gesamt);
        }
        var w = text.Trim();
        if (w.IndexOf('/') is var schraeg and >= 0)
        {
            w = w[..schraeg].Trim();
        }
        // Quantities without thousands grouping need no amount check.
        if (!Regex.IsMatch(w, @"^-?\d{1,3}(?:[.,]\d{3})+$"))
        {
            return true;
        }
        // Grouped quantities are rejected unless both price and total are money values the check
        // can use.
        if (einzelpreis is null || gesamt is null || !IstGeldwertPosition(einzelpreis.Text) || !IstGeldwertPosition(gesamt.Text))
        {
            return false;
        }
        var preis = ParseGeldPosition(einzelpreis.Text);
        var betragWert = ParseGeldPosition(gesamt.Text);
        var mengeWert = ParseDezimal(w);
        // The digits with all separators removed; "1.000" gives 1000 here, while ParseDezimal may
        // read it differently. Both readings are tried against the total.
        var ohneLeer = decimal.Parse(w.Replace(".", string.Empty).Replace(",", string.Empty), CultureInfo.InvariantCulture);
        return Math.Abs(mengeWert * preis - betragWert) <= 0.02m
            || Math.Abs(ohneLeer * preis - betragWert) <= 0.02m
            || Math.Abs(ohneLeer * preis / 100m - betragWert) <= 0.02m
            || Math.Abs(ohneLeer * preis / 1_000m - betragWert) <= 0.02m;
    }

    // Eine Menge mit Nachkommastellen zählt nur, wenn sie mit dem Einzelpreis den Betrag deckt:
    // direkt, je 100 oder 1.000 Einheiten oder rabattiert.
    private static bool IstRechenkettenMenge(string text, TextWort? einzelpreis, TextWort? gesamt)
    {
        var w = text.Trim();
        // Up to four decimals are accepted, with an optional dot-grouped integer part; all other
        // forms are rejected.
        if (!Regex.IsMatch(w, @"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{1,4}$")
            || einzelpreis is null || gesamt is null
            || !IstGeldwertPosition(einzelpreis.Text) || !IstGeldwertPosition(gesamt.Text))
        {
            return false;
        }
        var mengenWert = ParseDezimal(w);
        var preis = ParseGeldPosition(einzelpreis.Text);
        var betragWert = ParseGeldPosition(gesamt.Text);
        return Math.Abs(mengenWert * preis - betragWert) <= 0.02m
            || Math.Abs(mengenWert * preis / 100m - betragWert) <= 0.02m
            || Math.Abs(mengenWert * preis / 1_000m - betragWert) <= 0.02m
            || IstRabattiert(mengenWert * preis, betragWert);
    }

    /// <summary>
    /// Prüft, ob der Betrag der um einen Rabatt von 1 bis 60 Prozent (in halben Prozentschritten)
    /// geminderte Listenwert ist, auf zwei Nachkommastellen gerundet.
    /// </summary>
    private static bool IstRabattiert(decimal listenwert, decimal betrag)
    {
        // A discount is only possible when the amount is positive and below the list value.
        if (listenwert <= 0 || betrag <= 0 || betrag >= listenwert)
        {
            return false;
        }
        // Rounds the implied discount to the nearest half percent. Example: list 100,00, amount
        // 87,60 gives 12,4 %, doubled 24,8, rounded 25, so 12,5 %. It is then checked: 100 × 0,875
        // = 87,50 differs by 0,10, so it is not a discount.
        var rabatt = Math.Round((1 - betrag / listenwert) * 100m * 2, MidpointRounding.AwayFromZero) / 2;
        return rabatt is >= 1 and <= 60
            && Math.Abs(Math.Round(listenwert * (1 - rabatt / 100m), 2) - betrag) <= 0.01m;
    }

    // Eine kommagruppierte Menge wie "12,000" ist dezimal oder tausendergruppiert zu lesen;
    // gewählt wird die Lesart, die den Betrag deckt, sonst die dezimale.
    private static decimal ParseMenge(string text, TextWort? einzelpreis, TextWort? gesamt)
    {
        var w = text.Trim();
        var schraeg = w.IndexOf('/');
        if (schraeg >= 0)
        {
            w = w[..schraeg].Trim();
        }
        // Only comma-grouped values such as "12,000" are ambiguous; every other form goes straight
        // to ParseDezimal.
        if (!Regex.IsMatch(w, @"^-?\d{1,3}(?:,\d{3})+$"))
        {
            return ParseDezimal(w);
        }
        var vorZaehler = ParseDezimal(w);
        var tausender = decimal.Parse(w.Replace(",", string.Empty), CultureInfo.InvariantCulture);
        if (einzelpreis is not null && gesamt is not null
            && IstGeldwertPosition(gesamt.Text) && IstGeldwertPosition(einzelpreis.Text))
        {
            var preis = ParseGeldPosition(einzelpreis.Text);
            var betrag = ParseGeldPosition(gesamt.Text);
            // The decimal reading wins when both fit, and it is also the fallback when price or
            // total are missing or unusable.
            if (Math.Abs(vorZaehler * preis - betrag) <= 0.02m)
            {
                return vorZaehler;
            }
            // Example: "1,500" with price 2,00 and total 30,00. The decimal reading gives 3,00,
            // which fails; the grouped reading gives 1500 × 2 / 100 = 30, which matches.
            if (Math.Abs(tausender * preis - betrag) <= 0.02m
                || Math.Abs(tausender * preis / 100m - betrag) <= 0.02m
                || Math.Abs(tausender * preis / 1_000m - betrag) <= 0.02m)
            {
                return tausender;
            }
        }
        return vorZaehler;
    }

    // Der Steuersatz einer Zeile ist der erste Prozentwert rechts der Menge außerhalb der Rabattspalten.
    private static decimal? LeseZeilenSteuersatz(
        List<(TextWort Wort, double Mitte)> werte, TextWort menge, IReadOnlyList<(double Links, double Rechts)>? rabattSpalten = null)
        => SteuersatzInZeile(
            werte.Where(w => w.Wort.X > menge.X && (rabattSpalten == null
                || !rabattSpalten.Any(sp => w.Mitte >= sp.Links && w.Mitte < sp.Rechts)))
                .OrderBy(w => w.Wort.X).Select(w => w.Wort).ToList());

    /// <summary>
    /// Returns the first percentage from 0 to 30, written either "19%" or "19 %" or as a number
    /// followed by a separate "%" word; null when none is found.
    /// </summary>
    internal static decimal? SteuersatzInZeile(List<TextWort> rechts)
    {
        for (var i = 0; i < rechts.Count; i++)
        {
            var w = rechts[i].Text.Trim();
            string? prozent = null;
            var treffer = Regex.Match(w, @"^(\d{1,2}(?:,\d{1,2})?)\s*%$");
            if (treffer.Success)
            {
                prozent = treffer.Groups[1].Value;
            }
            else if (Regex.IsMatch(w, @"^\d{1,2}(?:,\d{1,2})?$") && i + 1 < rechts.Count && rechts[i + 1].Text.Trim() == "%")
            {
                // Das Prozentzeichen steht als eigenes Wort hinter der Zahl.
                prozent = w;
            }
            // Values above 30 are skipped, so discount percentages further right can still be
            // passed over in favour of a later valid rate.
            if (prozent is not null && TryParseDezimal(prozent, out var satz) && satz is >= 0 and <= 30)
            {
                return satz;
            }
        }
        return null;
    }

    // Rechts der Menge darf außerhalb von Einzelpreis, Gesamt und Zusatzspalten höchstens ein Wert
    // stehen; ein Steuersatz und sein Kennzeichen zählen nicht mit.
    private static bool PlausibleRechteSpalte(
        TextWort menge, List<(TextWort Wort, double Mitte)> werte, List<SpaltenBand> spalten, ZusatzSpalten zusatz)
    {
        // Acts as a counter: the first stray value is allowed, the second makes the row
        // implausible.
        var zweitletztes = 0;
        var hatSteuerzahl = false;
        foreach (var t in werte.Where(t => t.Wort.X > menge.X && t.Wort.Text.Trim().Length != 0
            && !ImBand(t.Mitte, spalten, "Einzelpreis") && !ImBand(t.Mitte, spalten, "Gesamt")
            && (zusatz.Leer || !zusatz.Belegt(t.Mitte))).OrderBy(t => t.Mitte))
        {
            if (Regex.IsMatch(t.Wort.Text.Trim(), @"^(\d{1,2}(?:,\d{1,2})?\s*)?%$")
                || (Regex.IsMatch(t.Wort.Text.Trim(), @"^\d{1,2}(?:,\d{1,2})?$")
                    && werte.Any(z => z.Wort.X > t.Wort.X && z.Wort.Text.Trim() == "%")))
            {
                hatSteuerzahl = true;
                continue;
            }
            // A tax code such as "A" or "(B)" is only tolerated once a tax percentage has been
            // seen on the row.
            if (hatSteuerzahl && Regex.IsMatch(t.Wort.Text.Trim(), @"^(VAT|USt\.?|MwSt\.?|\([A-Z]{1,2}\)|[A-Z]{1,2})$"))
            {
                continue;
            }
            if (zweitletztes == 0)
            {
                zweitletztes = 1;
                continue;
            }
            return false;
        }
        return true;
    }

    // Eine leere Zeile, eine reine Währungszeile oder ein Übertrag ist Rahmen, keine Position.
    private static bool IstRahmenzeile(List<(TextWort Wort, double Mitte)> werte)
    {
        var texte = werte.Select(t => t.Wort.Text.Trim()).Where(t => t.Length > 0).ToList();
        // Only the first word is tested for a carry-forward label, so a row that merely contains
        // the word later still counts.
        return texte.Count == 0 || texte.All(t => t.Equals("EUR", StringComparison.OrdinalIgnoreCase))
            || texte[0].Equals("Übertrag", StringComparison.OrdinalIgnoreCase)
            || texte[0].Equals("Uebertrag", StringComparison.OrdinalIgnoreCase);
    }

    // Eine Zeile mit einem Summenetikett (Netto, Steuer, Brutto) und einem Geldwert gehört zum
    // Summenblock, nicht zu den Positionen.
    private static bool IstSummenblockZeile(List<(TextWort Wort, double Mitte)> werte)
    {
        var summenEtikett = false;
        foreach (var t in werte)
        {
            var text = t.Wort.Text.Trim();
            if (text.Length == 0)
            {
                continue;
            }
            if (text.Any(char.IsLetter) && SummenBlockErkenner.ErkenneRolle(text, out var rolle)
                && rolle is RegionRolle.NettoSumme or RegionRolle.SteuerSumme or RegionRolle.BruttoSumme)
            {
                summenEtikett = true;
                break;
            }
        }
        if (!summenEtikett)
        {
            return false;
        }
        // The label alone is not enough; at least one word must be a money value.
        return werte.Any(w => SummenBlockErkenner.GeldWorte(new List<TextWort> { w.Wort }).Count > 0);
    }

    private static bool IstZahlungstextzeile(List<(TextWort Wort, double Mitte)> werte)
    {
        var text = string.Join(" ", werte.Select(t => t.Wort.Text.Trim()).Where(t => t.Length > 0));
        return text.Length > 0 && ZahlungstextMuster.IsMatch(text);
    }

    // Eine Kopfdatenzeile aus mindestens zwei Wörtern gehört zum Beleg-Header,
    // nicht zu den Positionen.
    private static bool KopfdatenRahmen(List<(TextWort Wort, double Mitte)> werte)
    {
        var texte = werte.Select(t => t.Wort.Text.Trim()).Where(t => t.Length > 0).ToList();
        return texte.Count >= 2 && KopfdatenRahmenMuster.IsMatch(string.Join(" ", texte));
    }

    private static bool LiegtImTabellenbereich(
        PositionsZeile position, List<TextWort> zeile, Dictionary<int, int> kopfSeiten, int zeilenIndex)
    {
        var seite = zeile[0].Seite;
        // A row on a later page belongs to the table only if that page's header index comes before
        // the row.
        return position.Seite == seite
            || (kopfSeiten.TryGetValue(seite, out var kopfIndex) && kopfIndex < zeilenIndex);
    }

    /// <summary>
    /// Index der ersten Zeile nach der Positionstabelle, bestimmt durch die Tabellenende-Art des
    /// Templates und die Behandlung der Folgeseiten; -1, wenn kein Kopf oder kein Endlabel gefunden wird.
    /// </summary>
    internal static int TabellenEndeIndex(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template, IReadOnlyList<int> kopfIndizes)
    {
        if (kopfIndizes.Count == 0)
        {
            return -1;
        }

        var tabellenAnfang = kopfIndizes[0];
        int ende;
        switch (template.TabellenEnde)
        {
            case TabellenEndeArt.Seitenende:
                ende = zeilen.Count;
                break;
            case TabellenEndeArt.NachZeilen:
                // Die Tabelle endet nach der festen Zahl nicht leerer Zeilen.
                var leereZeilenBisEnde = Math.Max(1, template.TabellenEndeZeilen ?? 1);
                ende = zeilen.Count;
                // When the header is itself the first item row, counting starts at the header;
                // otherwise it starts on the row after it.
                for (var i = template.KopfIstPositionsPraefix ? tabellenAnfang : tabellenAnfang + 1;
                     i < zeilen.Count; i++)
                {
                    // Blank rows do not use up the row budget.
                    if (!zeilen[i].Any(w => !string.IsNullOrWhiteSpace(w.Text)))
                    {
                        continue;
                    }
                    // The budget is at least 1, so a missing or zero setting ends the table after
                    // the first non-empty row.
                    if (--leereZeilenBisEnde == 0)
                    {
                        ende = i + 1;
                        break;
                    }
                }
                break;
            default:
                if (string.IsNullOrWhiteSpace(template.TabellenEndeLabel))
                {
                    return -1;
                }
                // The search for the end label starts after the table header; a miss gives -1,
                // which is returned further down.
                ende = FindeLabelZeile(zeilen, template.TabellenEndeLabel, tabellenAnfang + 1).Zeile;
                // Eine Zwischensumme mit dem Endlabel ist kein Ende, solange danach
                // noch Positionen folgen.
                var zwischensummenIndex = ende;
                // Skips subtotal lines that carry the end label while item rows still follow them.
                // The last label found is kept, so a later miss does not reset the end to -1.
                while (zwischensummenIndex >= 0
                    && (IstZwischensumme(zeilen[zwischensummenIndex]) && FolgtPosition(zeilen, zwischensummenIndex)))
                {
                    zwischensummenIndex = FindeLabelZeile(zeilen, template.TabellenEndeLabel, zwischensummenIndex + 1).Zeile;
                    if (zwischensummenIndex >= 0)
                    {
                        ende = zwischensummenIndex;
                    }
                }
                break;
        }

        // Returns early when no end was found (-1), the end precedes the header, or the header row
        // is empty, because the page lookup below needs the header's first word.
        if (ende <= tabellenAnfang || zeilen[tabellenAnfang].Count == 0)
        {
            return ende;
        }

        // Auf Folgeseiten endet die Tabelle nach der letzten Seite, die sie laut Folgeseiten-Art noch trägt.
        int seitenende;
        // Without an explicit setting, a table that ends at the page end is treated as ending on
        // its first page.
        switch (template.Folgeseiten ?? (template.TabellenEnde == TabellenEndeArt.Seitenende ? FolgeseitenArt.EndetAufErsterSeite : default(FolgeseitenArt)))
        {
            case FolgeseitenArt.KopfWiederholt:
                // The last page that still carries a repeated header before the end is the last
                // page of the table.
                seitenende = kopfIndizes
                    .Where(k => k < ende && zeilen[k].Count > 0).Max(k => zeilen[k][0].Seite);
                break;
            case FolgeseitenArt.EndetAufErsterSeite:
                seitenende = zeilen[tabellenAnfang][0].Seite;
                break;
            default:
                seitenende = int.MaxValue;
                break;
        }
        for (var i = tabellenAnfang + 1; i < Math.Min(ende, zeilen.Count); i++)
        {
            // The first row on a page past the allowed last page cuts the table, even before the
            // label end.
            if (zeilen[i].Count > 0 && zeilen[i][0].Seite > seitenende)
            {
                return i;
            }
        }

        return ende;
    }

    internal static bool IstZwischensumme(List<TextWort> zeile)
    {
        var text = string.Join(" ", zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).Select(w => w.Text.Trim()));
        return ZwischensummeMuster.IsMatch(text);
    }

    internal static bool IstZwischensummeInTabelle(IReadOnlyList<List<TextWort>> zeilen, int index)
        => IstZwischensumme(zeilen[index]) && FolgtPosition(zeilen, index);

    /// <summary>
    /// Eine Zwischensumme, auf die als nächste Betragszeile die Nettosumme folgt, steht direkt
    /// vor dem Summenblock.
    /// </summary>
    internal static bool IstZwischensummeVorSummenzeile(IReadOnlyList<List<TextWort>> zeilen, int index)
    {
        if (!IstZwischensumme(zeilen[index]))
        {
            return false;
        }
        for (var i = index + 1; i < zeilen.Count; i++)
        {
            // Empty rows, further subtotals and rows without an amount are passed over; only the
            // next row with an amount decides.
            if (zeilen[i].Count == 0 || IstZwischensumme(zeilen[i]) || !HatBetrag(zeilen[i]))
            {
                continue;
            }
            var naechst = ZeilenText(zeilen[i]);
            return SummenBlockErkenner.ErkenneLabel(naechst, out var rolle) && rolle == RegionRolle.NettoSumme;
        }
        return false;
    }

    /// <summary>
    /// Ob nach der Zeile noch eine Position folgt, bevor eine Summenzeile mit Betrag kommt.
    /// </summary>
    private static bool FolgtPosition(IReadOnlyList<List<TextWort>> zeilen, int index)
    {
        for (var i = index + 1; i < zeilen.Count; i++)
        {
            if (zeilen[i].Count == 0)
            {
                continue;
            }
            // Item rows are checked before the summary labels, so a row that passes both counts as
            // an item row.
            if (IstPositionszeile(zeilen, i))
            {
                return true;
            }
            // Zwischensummen und Zeilen ohne Betrag beenden die Suche nicht.
            if (!IstZwischensumme(zeilen[i]) && HatBetrag(zeilen[i])
                && SummenBlockErkenner.ErkenneLabel(ZeilenText(zeilen[i]), out _))
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Der Index der Tabellenkopfzeile je Seite. Bei einem Marker-Label zählt auf Folgeseiten die
    /// erste Tabellenzeile nach dem wiederholten Seitenkopf.
    /// </summary>
    internal static Dictionary<int, int> KopfJeSeite(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template, List<int> kopfIndizes)
    {
        var kopfSeiten = new Dictionary<int, int>();
        var label = (template.TabellenKopfLabel ?? string.Empty).Trim().ToLowerInvariant();
        var labelOhneDoppelpunkt = label.TrimEnd(':');
        var marker = RechnungTemplate.IstMarker(template.TabellenKopfLabel);
        foreach (var k in kopfIndizes)
        {
            if (zeilen[k].Count == 0)
            {
                continue;
            }
            var seite = zeilen[k][0].Seite;
            // Only the first header index per page is kept.
            if (kopfSeiten.ContainsKey(seite))
            {
                continue;
            }
            // With a marker label, every page after the first starts after its repeated page
            // header instead of at the marker row.
            if (marker && kopfSeiten.Count > 0)
            {
                kopfSeiten.Add(seite, ErsteTabellenzeileFolgeseite(zeilen, kopfIndizes[0], k));
                continue;
            }
            var kopf = zeilen[k].OrderBy(w => w.X).First().Text.Trim().ToLowerInvariant();
            // Without a marker, the first word from the left must equal the label, with or without
            // a trailing colon.
            if (marker || kopf == label || kopf == labelOhneDoppelpunkt || kopf == labelOhneDoppelpunkt + ":")
            {
                kopfSeiten.Add(seite, k);
            }
        }
        return kopfSeiten;
    }

    /// <summary>
    /// Auf einer Folgeseite beginnt die Tabelle nach dem wiederholten Seitenkopf: Zeilen, die schon
    /// vor der Tabelle auf der ersten Seite standen, und Rahmenzeilen des Seitenkopfs werden übersprungen.
    /// </summary>
    private static int ErsteTabellenzeileFolgeseite(IReadOnlyList<List<TextWort>> zeilen, int tabellenAnfang, int erste)
    {
        var seite = zeilen[erste][0].Seite;
        var beginn = erste;
        // Walks back to the first row of this page; empty rows in between are included.
        while (beginn > 0 && (zeilen[beginn - 1].Count == 0 || zeilen[beginn - 1][0].Seite == seite))
        {
            beginn--;
        }
        // Rows that appeared before the table on the first page count as page header rows wherever
        // they repeat.
        HashSet<string> rand = Enumerable.Range(0, Math.Max(0, tabellenAnfang))
            .Select(i => string.Join(" ", SichtbareWorte(zeilen[i])))
            .Where(t => t.Length > 0).ToHashSet(StringComparer.Ordinal);
        bool IstRand(List<string> worte) => rand.Contains(string.Join(" ", worte));

        var erstezeile = beginn;
        while (erstezeile < erste)
        {
            var worte = SichtbareWorte(zeilen[erstezeile]);
            if (worte.Count != 0 && !IstRand(worte) && !IstSeitenkopfRahmen(worte))
            {
                break;
            }
            erstezeile++;
        }
        // The last repeated header row above the marker moves the start behind it, even if
        // non-header rows came earlier.
        for (var i = erste - 1; i >= erstezeile; i--)
        {
            var worte = SichtbareWorte(zeilen[i]);
            if (worte is { Count: > 0 } && IstRand(worte))
            {
                erstezeile = i + 1;
                break;
            }
        }
        // When only empty rows lie between the start and the marker row, the marker row itself is
        // used.
        if (!Enumerable.Range(erstezeile, erste - erstezeile).Any(i => zeilen[i].Count > 0))
        {
            return erste;
        }
        return erstezeile;
    }
}
