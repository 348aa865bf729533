/*
 * Finds an invoice-number-like value and a date among the header words of page one, where each
 * line is a list of positioned words. Finde scans up to 60 page-one lines for labels of one to
 * three words, checks them against ranked label patterns, and reads the value either to the right
 * of the label or in the label's column up to two lines below. A lower rank wins, and among equal
 * ranks the earlier line keeps its value. Datum falls back to Briefdatum, which takes an
 * unlabelled date from the end of a line near the page top. Kandidaten gathers up to four distinct
 * values for comparison.
 */
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

public static class KopfFeldFinder
{
    /// <summary>
    /// Caps the lines that Finde and Kandidaten scan; Briefdatum limits its search by distance from
    /// the top instead.
    /// </summary>
    private const int KopfZeilen = 60;

    /// <summary>
    /// Inline case-insensitive group, so the month names match whatever options the outer pattern
    /// uses.
    /// </summary>
    private const string Monat =
        @"(?i:jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?)";

    /// <summary>
    /// Anchored at the start. The closing lookahead rejects a match that is followed by a digit or
    /// by ".digit": "1.2.203" fails the four-digit year, falls back to "1.2.20", and is then
    /// refused because "3" follows.
    /// </summary>
    private const string DatumRegex =
        @"^(?<!\d)(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}|\d{1,2}\.?\s+" + Monat +
        @"\.?,?\s+\d{4}|" + Monat + @"\.?\s+\d{1,2}\s*,?\s+\d{4}|\d{1,2}-" + Monat + @"-\d{4})(?!\d|\.\d)";

    /// <summary>
    /// Rank 0 is most specific. Finde takes the first entry that matches, so more specific patterns
    /// must come earlier.
    /// </summary>
    private static readonly (Regex regex, int rank)[] NummerLabel =
    [
        (new Regex(@"^(?:rechnungs|gutschrifts|beleg|faktura|invoice)[\s\-]*(?:nummer|nr\.?|no\.?|number)\s*:?$",
            RegexOptions.IgnoreCase), 0),
        (new Regex(
            @"^(?:rechnung|gutschrift|schlussrechnung|teilrechnung|abschlagsrechnung|invoice)\s+(?:nr\.?|no\.?|nummer|number)\s*:?$",
            RegexOptions.IgnoreCase), 0),
        (new Regex(@"^(?:re|rg)\.?[\s\-]*(?:nr\.?|nummer)\s*:?$", RegexOptions.IgnoreCase), 1),
        (new Regex(@"^(?:rechnungsnr|belegnr)\.?\s*/\s*-?\s*datum\s*:?$", RegexOptions.IgnoreCase), 1),
        (new Regex(@"^(?:rechnungs|beleg)[\s\-]*nr\.?\s*/\s*(?:rechnungs|beleg)?[\s\-]*datum\s*:?$",
            RegexOptions.IgnoreCase), 1),
        (new Regex(@"^nummer\s*:?$", RegexOptions.IgnoreCase), 3)
    ];

    /// <summary>
    /// The combined number/date labels also appear in NummerLabel with rank 1, so a single label
    /// can supply both fields.
    /// </summary>
    private static readonly (Regex regex, int rank)[] DatumLabel =
    [
        (new Regex(@"^(?:rechnungs|gutschrifts|beleg|faktura|invoice)[\s\-]*(?:datum|date)\s*:?$",
            RegexOptions.IgnoreCase), 0),
        (new Regex(@"^(?:rechnungsnr|belegnr)\.?\s*/\s*-?\s*datum\s*:?$", RegexOptions.IgnoreCase), 1),
        (new Regex(@"^(?:rechnungs|beleg)[\s\-]*nr\.?\s*/\s*(?:rechnungs|beleg)?[\s\-]*datum\s*:?$",
            RegexOptions.IgnoreCase), 1),
        (new Regex(@"^(?:datum|date)\s*:?$", RegexOptions.IgnoreCase), 2)
    ];

    /// <summary>
    /// Unanchored substring match, so short entries such as "ust" also hit inside longer words.
    /// Used both to reject values and to disqualify text in front of an unlabelled date.
    /// </summary>
    private static readonly Regex Fremdlabel = new(
        @"(?i)kunden|auftrag|bestell|liefer|lieferschein|vertrag|konto|mandat|kostenstelle|projekt|seite|page|telefon|fax|ust|steuer|iban|bic|referenz|zeichen|leistung|f[äa]llig|zahlungs|versand|valuta|buchung|druck");

    /// <summary>
    /// The value must start with a letter or digit and contain at least one digit: "RE-2024/017"
    /// passes, "Rechnung" fails.
    /// </summary>
    private static readonly Regex NummerWert = new(@"^[A-Za-z0-9][A-Za-z0-9\-/._]*\d[A-Za-z0-9\-/._]*$");

    public static Fund? Nummer(IReadOnlyList<List<TextWort>> zeilen)
    {
        return Finde(zeilen, NummerLabel, (woerter, i) => NummerAb(woerter, i));
    }

    public static Fund? Datum(IReadOnlyList<List<TextWort>> zeilen)
    {
        // The unlabelled letter date is tried only when no label yields a date.
        return Finde(zeilen, DatumLabel, (woerter, i) => DatumAb(woerter, i))
               ?? Briefdatum(zeilen);
    }

    /// Datum ohne Datumslabel: oft rechtsbündig im Briefkopf ("Köln, 6. Juni 2024" oder
    /// nur die Datumszahl in einer Kolumne rechts). Gesucht wird das erste Datum nahe der
    /// Seitenoberkante; bekannte Fremdlabel davor begrenzen den Suchraum.
    private static Fund? Briefdatum(IReadOnlyList<List<TextWort>> zeilen)
    {
        var kopf = zeilen.Where(z => z.Count > 0 && z[0].Seite == 1).ToList();
        if (kopf.Count == 0) return null;
        // The largest Y on page one is treated as the top edge. Lines whose first word lies more
        // than 400 below it are skipped.
        var seitenOben = kopf.Max(z => z.Max(w => w.Y));
        foreach (var zeile0 in kopf)
        {
            var z = Woerter(zeile0);
            if (z.Count == 0 || seitenOben - z[0].Y > 400) continue;
            // Kolumnen-Belegungen rechts der Briefkopf-Datumsposition überspringen: davor muss eine Lücke liegen
            var start = z.Count - 1;
            while (start > 0 && z[start].X - (z[start - 1].X + z[start - 1].Breite) <= 60) start--;
            // The start index now marks the rightmost cluster, whose words are separated by gaps
            // of at most 60. If text precedes that cluster and looks like a label, the line is
            // left to labelled search or to another field.
            if (start > 0)
            {
                var vorher = string.Join(" ", z.Take(start).Select(w => w.Text.Trim()));
                if (vorher.EndsWith(':') || Fremdlabel.IsMatch(vorher) ||
                    Regex.IsMatch(vorher, @"(?i)datum|date|zeitraum")) continue;
            }

            z = z.GetRange(start, z.Count - start);
            var text = string.Join(" ", z.Select(w => w.Text.Trim()));
            // The whole cluster must be a date; appending "$" forbids any trailing words.
            if (!Regex.IsMatch(text, DatumRegex + "$")) continue; // Datum ohne Rest am Zeilenende
            var datum = RechnungsExtraktor.ParseDatum(text);
            if (datum == null) continue;
            // Rank 5 with no label text; the first word of the cluster gives the position.
            return new Fund(datum.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture), z[0],
                5);
        }

        return null;
    }

    /// <summary>
    /// Tries every start index with labels of one to three words. A gap over 20 inside a label ends
    /// the lengths tried at that index.
    /// </summary>
    private static Fund? Finde(IReadOnlyList<List<TextWort>> zeilen, (Regex regex, int rank)[] labels,
        Func<List<TextWort>, int, (string wert, TextWort wort)?> wertAb)
    {
        Fund? best = null;
        var kopf = zeilen.Where(z => z.Count > 0 && z[0].Seite == 1).ToList();
        for (var zi = 0; zi < kopf.Count && zi < KopfZeilen; zi++)
        {
            var z = Woerter(kopf[zi]);
            for (var i = 0; i < z.Count; i++)
            for (var len = 1; len <= 3 && i + len <= z.Count; len++)
            {
                var labelWoerter = z.GetRange(i, len);
                if (Luecke(labelWoerter)) break;
                var label = string.Join(" ", labelWoerter.Select(w => w.Text.Trim()));
                // When no pattern matches, FirstOrDefault on the tuple array returns (null, 0),
                // hence the null check.
                var (regex, rang) = labels.FirstOrDefault(l => l.regex.IsMatch(label));
                if (regex == null) continue; // frühere Eintragungen sind immer spezifischer
                // A value of equal or better rank is already held, so nothing found here could
                // replace it.
                if (best != null && best.Rang <= rang) break; // niedrigerer Rang schon gefunden
                var rechts = wertAb(z, i + len);
                if (rechts != null && Nah(labelWoerter[^1], rechts.Value.wort))
                    best = new Fund(rechts.Value.wert, rechts.Value.wort, rang, label);
                else if (Darunter(kopf, zi, labelWoerter, wertAb) is { } darunter)
                    best = new Fund(darunter.wert, darunter.wort, rang, label);
                else continue;
                // Once a value is taken, longer labels at this index are skipped. Later lines can
                // still override it with a strictly lower rank, e.g. "Datum:" at rank 2 is
                // replaced by "Rechnungsdatum" at rank 0.
                break;
            }
        }

        return best;
    }

    /// <summary>Wie <see cref="Nummer"/>/<see cref="Datum"/>, aber alle plausiblen Kandidaten mit Rang — für den Netz-Geschwisterabgleich.</summary>
    public static IReadOnlyList<WertKandidat> Kandidaten(IReadOnlyList<List<TextWort>> zeilen, bool datum)
    {
        var funde = new List<Fund>();
        // The primary result goes in first, so the first-wins deduplication below keeps it.
        if ((datum ? Datum(zeilen) : Nummer(zeilen)) is { } haupt) funde.Add(haupt);
        var labels = datum ? DatumLabel : NummerLabel;
        var kopf = zeilen.Where(z => z.Count > 0 && z[0].Seite == 1).ToList();
        Func<List<TextWort>, int, (string wert, TextWort wort)?> wertAb = datum ? DatumAb : NummerAb;
        for (var zi = 0; zi < kopf.Count && zi < KopfZeilen; zi++)
        {
            var z = Woerter(kopf[zi]);
            for (var i = 0; i < z.Count; i++)
            for (var len = 1; len <= 3 && i + len <= z.Count; len++)
            {
                var labelWoerter = z.GetRange(i, len);
                if (Luecke(labelWoerter)) break;
                var label = string.Join(" ", labelWoerter.Select(w => w.Text.Trim()));
                // Looser than the ranked lists: any label ending in nr/nummer/no or datum/date,
                // except those with phone, tax, bank or page words.
                if (!(datum ? IrgendeinDatum : IrgendeineNummer).IsMatch(label) || KeineBelegnummer.IsMatch(label))
                    continue;
                if (!label.Any(char.IsLetter)) continue;
                var rechts = wertAb(z, i + len);
                var r = rechts != null && Nah(labelWoerter[^1], rechts.Value.wort)
                    ? rechts
                    : Darunter(kopf, zi, labelWoerter, wertAb);
                // Unlike Finde, a label without a value ends the attempts at this start index.
                if (r is null) break;
                funde.Add(new Fund(r.Value.wert, r.Value.wort, 9, label.TrimEnd(':', ' ')));
                break;
            }
        }

        // Removes duplicate values, keeping the first, and keeps at most four. Width and height
        // are raised to at least 8 and 7.
        return funde.GroupBy(f => f.Wert).Select(g => g.First()).Take(4)
            .Select(f => new WertKandidat(f.Wert, f.Beschriftung, f.Wort.Seite, f.Wort.X, f.Wort.Y,
                Math.Max(f.Wort.Breite, 8), Math.Max(f.Wort.Hoehe, 7))).ToList();
    }

    private static (string wert, TextWort wort)? Darunter(List<List<TextWort>> kopf, int z, List<TextWort> label,
        Func<List<TextWort>, int, (string wert, TextWort wort)?> wertAb)
    {
        // The column runs from 8 left of the label to 8 right of its last word. Only the next two
        // lines are checked, and the search stops at a line more than 40 below the label.
        var von = label[0].X - 8d; // Spaltenbereich des Labels, kleine Toleranz nach links
        var bis = label[^1].X + label[^1].Breite + 8d;
        for (var d = z + 1; d < kopf.Count && d <= z + 2; d++)
        {
            var unten = Woerter(kopf[d]);
            if (unten.Count == 0 || label[0].Y - unten[0].Y > 40) break; // mehr als eine Wrap-Zeile Abstand → zu weit
            var start = unten.FindIndex(w => w.X + w.Breite >= von && w.X <= bis); // in der Spalte unter dem Label beginnen
            if (start < 0) continue;
            // A value that starts right of the column is not accepted.
            if (wertAb(unten, start) is { } r && r.wort.X <= bis) return r;
        }

        return null;
    }

    internal static (string wert, TextWort wort)? NummerAb(List<TextWort> woerter, int i)
    {
        if (i >= woerter.Count) return null;
        var t = woerter[i].Text.Trim().TrimEnd(',', ';');
        // Separator tokens are skipped by recursion; a trailing separator yields null.
        if (t is ":" or "/" or "-") return i + 1 < woerter.Count ? NummerAb(woerter, i + 1) : null;
        // Rejects tokens that ParseDatum parses, that IstGeldwertPosition accepts, or that contain
        // a Fremdlabel word.
        if (!NummerWert.IsMatch(t) || RechnungsExtraktor.ParseDatum(t) != null ||
            RechnungsExtraktor.IstGeldwertPosition(t) || Fremdlabel.IsMatch(t)) return null;
        var wert = t;
        // A short digit group absorbs following 3–4 digit groups that touch it (gap ≤ 8), giving
        // "12 345 678".
        for (var j = i + 1; j < woerter.Count && Regex.IsMatch(t, @"^\d{1,4}$"); j++)
        {
            var n = woerter[j].Text.Trim();
            if (!Regex.IsMatch(n, @"^\d{3,4}$") || woerter[j].X - (woerter[j - 1].X + woerter[j - 1].Breite) > 8)
                break; // Tausendergruppe muss direkt anschließen
            wert += " " + n;
        }

        return (wert, woerter[i]);
    }

    internal static (string wert, TextWort wort)? DatumAb(List<TextWort> woerter, int i)
    {
        while (i < woerter.Count && woerter[i].Text.Trim() == ":") i++;
        // Up to four start positions are tried, each against the text of the next three words. In
        // "4711 / 06.06.2024", "4711" is skipped as a number, "/" is passed over, and the date is
        // found at the third word.
        for (var j = i; j < woerter.Count && j < i + 4; j++)
        {
            if (j > i && woerter[j].X - (woerter[j - 1].X + woerter[j - 1].Breite) > 60)
                return null; // große Lücke = neue Spalte
            var text = string.Join(" ", woerter.Skip(j).Take(3).Select(w => w.Text.Trim()));
            var m = Regex.Match(text, DatumRegex);
            if (m.Success)
            {
                var d = RechnungsExtraktor.ParseDatum(m.Value);
                if (d != null)
                    return (d.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
                        woerter[j]);
            }

            if (j == i && NummerWert.IsMatch(woerter[j].Text.Trim())) continue; // "Rechnungs-Nr. / Datum" → Wert dahinter
            if (woerter[j].Text.Trim() != "/") return null; // " / Datum" direkt hinter dem Trennstrich ist mitgemeint
        }

        return null;
    }

    /// <summary>
    /// Drops blank words and sorts by X; every gap calculation here depends on this order.
    /// </summary>
    internal static List<TextWort> Woerter(List<TextWort> zeile) =>
        zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();

    /// <summary>
    /// True when consecutive words are more than 20 apart, so a label never spans a column gap.
    /// </summary>
    private static bool Luecke(List<TextWort> teil)
    {
        for (var i = 1; i < teil.Count; i++)
            if (teil[i].X - (teil[i - 1].X + teil[i - 1].Breite) > 20)
                return true;
        return false;
    }

    /// <summary>
    /// The value must start less than 220 right of the label's right edge. Any value starting to
    /// the left also passes.
    /// </summary>
    internal static bool Nah(TextWort label, TextWort wert) => wert.X - (label.X + label.Breite) < 220;

    /// <summary>
    /// This regex and the next two are used only by Kandidaten.
    /// </summary>
    private static readonly Regex IrgendeineNummer = new(@"(?i)(?:nr|nummer|no)\.?\s*:?$");
    private static readonly Regex IrgendeinDatum = new(@"(?i)(?:datum|date)\s*:?$");
    private static readonly Regex KeineBelegnummer = new(@"(?i)tel|fax|fon|ust|steuer|iban|bic|blz|konto|seite|page|hrb|hra|mandat|gläubiger|plz");

    /// <summary>
    /// Rang: lower is better; 5 marks a letter date and 9 an extra candidate. Beschriftung holds
    /// the label text and is empty for a letter date.
    /// </summary>
    public sealed record Fund( string Wert, TextWort Wort, int Rang, string Beschriftung = "");
}
