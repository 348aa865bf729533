/*
 * Finds a table's column layout and an optional totals block in a PDF from its drawn strokes and
 * the page text. Erzeuge tries the vector path first: LeseStriche loads each page's stroke
 * rectangles from PdfDateiCache or the file, and LeseVektorZellen looks for a gap-free row of
 * boxes next to a text line, taking titles from the words inside each box. On the page where that
 * succeeds, LeseSummenAusVektor searches between horizontal separator lines for a label row and a
 * row of amounts. If no chain is found, LeseHistogrammSpalten builds cells around lexicon header
 * words and widens them to the numbers below. IstGeld and IstZahl decide which words count as
 * amounts or numbers.
 */
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Blockmodell: Tabellengeometrie aus den Vektoren (gezeichnete Striche).
/// Vektoren sagen nur, WO — was eine Spalte ist (Titel ihrer Kopfzeile), kommt
/// aus dem Text. Fehlen verlaessliche Striche, liefert der Histogramm-Pfad
/// zumindest Spalten.
/// </summary>
public sealed class Blockmodell
{
    /// <summary>
    /// Combined with the file checksum to form the cache key, so MerkeStriche and LeseStriche read
    /// and write the same entries.
    /// </summary>
    private const string StricheArt = "striche";   // Schluesselteil des Caches

    public int Seite { get; }
    public double KopfY { get; }
    public List<KopfZelle> Zellen { get; }
    public SummenBlock? Summen { get; }

    /// <summary>Die gezeichneten Striche einer Seite als Rechtecke.</summary>
    internal sealed record VektorSeite(int Number, double Width,
        IReadOnlyList<PdfRectangle> Striche);

    public Blockmodell(int seite, double kopfY, List<KopfZelle> zellen,
        SummenBlock? summen)
    {
        Seite = seite;
        KopfY = kopfY;
        Zellen = zellen;
        Summen = summen;
    }

    /// <summary>Baut das Modell: Vektoren zuerst, Histogramm als Fallback.</summary>
    public static Blockmodell? Erzeuge(string pdfPfad,
        IReadOnlyList<List<TextWort>> zeilen, IReadOnlyList<TextWort> woerter,
        double seitenBreite, double seitenHoehe)
    {
        // LeseVektorZellen only adds cells from a chain of at least three boxes, so its list holds
        // either none or three or more; the check below in effect asks whether any chain was
        // found.
        var (zellen, summen, kopfY, seite) = LeseVektorZellen(pdfPfad, zeilen);
        if (zellen.Count >= 3)
            return new Blockmodell(seite, kopfY, zellen, summen);

        // The histogram model never carries a totals block.
        var histogramm = LeseHistogrammSpalten(zeilen, seitenBreite);
        if (histogramm != null)
            return histogramm;

        return null;
    }

    // --- Vektoren ---------------------------------------------------------

    /// <summary>Die Striche einer Seite — Extrakt fuer den Cache.</summary>
    internal static VektorSeite Striche(Page page)
    {
        // Only stroked paths are kept, and only those that have a bounding rectangle.
        var striche = new List<PdfRectangle>();
        foreach (var pfad in page.Paths)
            if (pfad.IsStroked && pfad.GetBoundingRectangle() is { } r)
                striche.Add(r);
        return new VektorSeite(page.Number, page.Width,
            striche.AsReadOnly());
    }

    /// <summary>Die Striche zur Pruefsumme im Cache merken.</summary>
    internal static void MerkeStriche(string pruefsumme, IReadOnlyList<VektorSeite> seiten)
        => PdfDateiCache.Merke(PdfDateiCache.Schluessel(StricheArt, pruefsumme), seiten);

    /// <summary>
    /// Die Striche je Seite, aus dem Cache oder frisch aus der Datei gelesen.
    /// </summary>
    private static IReadOnlyList<VektorSeite> LeseStriche(string pdfPfad)
    {
        // The whole file is read even on a cache hit, because the key needs its checksum.
        var bytes = File.ReadAllBytes(pdfPfad);
        var schluessel = PdfDateiCache.Schluessel(StricheArt, PdfDateiCache.Pruefsumme(bytes));
        // An entry of any other type under this key is ignored and the strokes are read again.
        if (PdfDateiCache.Versuche(schluessel, out var spuren)
            && spuren is IReadOnlyList<VektorSeite> seiten)
            return seiten;

        var ergebnis = new List<VektorSeite>();
        try
        {
            // Counted only on a cache miss, when the document is actually opened.
            Messzaehler.PdfGeoeffnet();
            using var doc = PdfDocument.Open(bytes);
            foreach (var page in doc.GetPages())
                ergebnis.Add(Striche(page));
        }
        catch (Exception ex)
        {
            Protokoll.Warnung($"Vektor-Striche nicht lesbar: {ex.GetType().Name}: {ex.Message}");
            // Pages read before the exception are still returned to the caller.
            return ergebnis;  // nicht cachen: moeglicherweise transient
        }
        var fertig = ergebnis.AsReadOnly();
        PdfDateiCache.Merke(schluessel, fertig);
        return fertig;
    }

    private static (List<KopfZelle>, SummenBlock?, double, int) LeseVektorZellen(
        string pdfPfad, IReadOnlyList<List<TextWort>> zeilen)
    {
        var zellen = new List<KopfZelle>();
        SummenBlock? summen = null;
        var kopfY = 0d;
        var seite = 1;

        try
        {
            // Pages come in document order; the first page that yields a header chain ends the
            // search.
            foreach (var page in LeseStriche(pdfPfad))
            {
                // Striche in Zeilenbaendern (Mitte auf ganze pt gerundet); je Band die Kette suchen
                var stricheBox = new List<(double Links, double Rechts, double Unten, double Oben)>();
                // Hairlines under 3 pt are left out here; LeseSummenAusVektor uses them as
                // separators.
                foreach (var r in page.Striche)
                {
                    // Striche von 3 bis 60 pt Hoehe, hoechstens 60 % der Seitenbreite
                    if (r.Width > 0 && r.Height >= 3 && r.Height <= 60 && r.Width <= page.Width * 0.6)
                        stricheBox.Add((r.BottomLeft.X, r.TopRight.X,
                            r.BottomLeft.Y, r.TopLeft.Y));
                }
                // Boxes are grouped by their vertical centre rounded to whole points, e.g. centres
                // 700.3 and 699.6 both fall into band 700; descending keys visit the highest band
                // on the page first.
                foreach (var band in stricheBox.GroupBy(b => Math.Round((b.Unten + b.Oben) / 2, 0))
                                               .OrderByDescending(g => g.Key))
                {
                    var box = band.OrderBy(b => b.Links).ToList();
                    if (box.Count < 3)
                        continue;
                    // lueckenlose Kette?
                    var kette = true;
                    // A gap over 8 pt between a box's left edge and the previous right edge breaks
                    // the chain, e.g. right 120 and next left 130 gives 10; overlapping boxes give
                    // negative gaps and pass.
                    for (var k = 1; k < box.Count; k++)
                        if (box[k].Links - box[k - 1].Rechts > 8)
                            kette = false;
                    if (!kette)
                        continue;

                    // The band height is taken from the leftmost box alone.
                    var bandY = (box[0].Unten + box[0].Oben) / 2;
                    // The first text line on this page whose first word has its vertical centre
                    // within 15 pt of the band is used as the header.
                    var kopfZeile = zeilen.Where(z => z.Count > 0 && z[0].Seite == page.Number)
                        .FirstOrDefault(z => Math.Abs(z[0].Y + z[0].Hoehe / 2 - bandY) <= 15);
                    if (kopfZeile == null)
                        continue;   // keine Textzeile an der Kette

                    foreach (var b in box)
                    {
                        // Words count for a box when their horizontal centre lies inside it; a box
                        // without such words gets an empty title.
                        var titel = string.Join(" ",
                            kopfZeile.Where(w => w.X + w.Breite / 2 >= b.Links && w.X + w.Breite / 2 <= b.Rechts)
                                     .Select(w => w.Text.Trim()).Where(t => t.Length > 0));
                        // The final true marks vector-derived cells; the histogram path passes
                        // false.
                        zellen.Add(new KopfZelle(b.Links, b.Rechts, titel, page.Number, b.Oben, true));
                    }
                    // The header y is the top edge of the leftmost box.
                    kopfY = box[0].Oben;
                    seite = page.Number;
                    break;
                }
                // Totals are searched only on the page that produced the header.
                if (zellen.Count > 0)
                {
                    summen = LeseSummenAusVektor(page, zeilen);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is only logged; the caller then receives whatever was collected, usually
            // no cells.
            Protokoll.Warnung($"Vektor-Tabelle nicht lesbar: {ex.GetType().Name}: {ex.Message}");
        }
        return (zellen, summen, kopfY, seite);
    }

    /// <summary>
    /// Summenblock aus den Vektoren: Etiketten- und Wertzeile zwischen zwei
    /// waagerechten Trennlinien.
    /// </summary>
    private static SummenBlock? LeseSummenAusVektor(VektorSeite page, IReadOnlyList<List<TextWort>> zeilen)
    {
        // Flache Striche (Höhe < 3) ueber halbe Seitenbreite = Trennlinien oben/unten des Blocks
        var trennlinien = new List<double>();
        // Strokes under 3 pt high and wider than half the page count as separator lines, stored by
        // their vertical centre.
        foreach (var r in page.Striche)
            if (r.Height < 3 && r.Width > page.Width * .5)
                trennlinien.Add((r.BottomLeft.Y + r.TopLeft.Y) / 2);
        if (trennlinien.Count < 2)
            return null;

        trennlinien.Sort();
        // After the ascending sort, adjacent pairs are walked from the top of the page down, so
        // the highest pair spaced 10 to 120 pt apart that holds a match wins.
        for (var k = trennlinien.Count - 2; k >= 0; k--)
        {
            var yUnten = trennlinien[k];
            var yOben = trennlinien[k + 1];
            if (yOben - yUnten < 10 || yOben - yUnten > 120)
                continue;

            // A line belongs to the block when its first word's centre lies more than 1 pt inside
            // both lines; the list is ordered top first.
            var zeilenIn = zeilen.Where(z => z.Count > 0 && z[0].Seite == page.Number
                    && z[0].Y + z[0].Hoehe / 2 < yOben - 1 && z[0].Y + z[0].Hoehe / 2 > yUnten + 1)
                .OrderByDescending(z => z[0].Y).ToList();
            // A single line passes this check, but the pair loop below then finds nothing.
            if (zeilenIn.Count == 0)
                continue;
            // Etikettenzeile oben, Wertzeile direkt darunter
            for (var i = 0; i < zeilenIn.Count - 1; i++)
            {
                var labelZeile = zeilenIn[i];         // drueber: Etiketten
                var wertZeile = zeilenIn[i + 1];      // drunter: Werte
                // The upper line needs at least one non-numeric word and the line directly beneath
                // it at least two amounts; the first such pair is returned.
                if (!labelZeile.Any(w => !IstZahl(w.Text)))
                    continue;
                if (wertZeile.Count(w => IstGeld(w.Text)) < 2)
                    continue;

                // Labels keep their left and right edges, values only their horizontal centre.
                var summen = new SummenBlock { Seite = page.Number, YVon = yUnten, YBis = yOben };
                foreach (var w in labelZeile)
                    if (!string.IsNullOrWhiteSpace(w.Text))
                        summen.Labels.Add((w.Text.Trim(), w.X, w.X + w.Breite));
                foreach (var w in wertZeile)
                    if (!string.IsNullOrWhiteSpace(w.Text))
                        summen.Werte.Add((w.Text.Trim(), w.X + w.Breite / 2));
                return summen;
            }
        }
        return null;
    }

    // --- Histogramm-Fallback (Spaltenkoerbe aus der Wortbox) --------------

    private static Blockmodell? LeseHistogrammSpalten(IReadOnlyList<List<TextWort>> zeilen, double seitenBreite)
    {
        // Kopfzeile: Titel-Zeile, die einen Menge-Titel UND einen Einzelpreis-/
        // Gesamt-Titel enthaelt.
        var lexikon = LabelLexikon.Aktuell;
        (int Index, List<TextWort> Zeile)? kopfZeile = null;
        // The first line containing a quantity title plus a unit-price or total title becomes the
        // header; each word is trimmed and lower-cased before matching.
        for (var i = 0; i < zeilen.Count; i++)
        {
            var titel = zeilen[i].Select(w => w.Text.Trim().ToLowerInvariant()).ToList();
            if (!titel.Any(t => lexikon.TitelPasst(t, LexikonRolle.Menge, "HistogrammTitel")))
                continue;
            if (titel.Any(t => lexikon.TitelPasst(t, LexikonRolle.Einzelpreis, "HistogrammTitel")
                              || lexikon.TitelPasst(t, LexikonRolle.Gesamt, "HistogrammTitel")))
            {
                kopfZeile = (i, zeilen[i]);
                break;
            }
        }
        if (kopfZeile == null)
            return null;

        // Je erkanntem Titelwort eine Zelle, links 15 pt und rechts 25 pt erweitert.
        var kopf = kopfZeile.Value.Zeile;
        var zellen = new List<KopfZelle>();
        foreach (var w in kopf)
        {
            var t = w.Text.Trim().ToLowerInvariant();
            string? rolle = null;
            // A word matching several roles takes the first in this order: quantity, unit price,
            // total.
            if (lexikon.TitelPasst(t, LexikonRolle.Menge, "HistogrammTitel")) rolle = "Menge";
            else if (lexikon.TitelPasst(t, LexikonRolle.Einzelpreis, "HistogrammTitel")) rolle = "Einzelpreis";
            else if (lexikon.TitelPasst(t, LexikonRolle.Gesamt, "HistogrammTitel")) rolle = "Gesamt";
            if (rolle == null)
                continue;

            // E.g. a word at X 100 and width 40 gives the cell 85 to 165, clamped to 0 and the
            // page width.
            var von = Math.Max(0, w.X - 15);
            var bis = Math.Min(seitenBreite, w.X + w.Breite + 25);
            // The cell title is the role name, not the printed header text.
            zellen.Add(new KopfZelle(von, bis, rolle, kopf[0].Seite, kopf[0].Y, false));
        }
        if (zellen.Count < 2)
            return null;

        var kopfIndex = kopfZeile.Value.Index;
        var rohzellen = new List<List<TextWort>>();
        // Every later line with at least two amounts or numbers counts as content, with no check
        // of its page.
        for (var i = kopfIndex + 1; i < zeilen.Count; i++)
        {
            var z = zeilen[i];
            if (z.Count == 0)
                continue;
            if (z.Count(w => IstGeld(w.Text) || IstZahl(w.Text)) >= 2)
                rohzellen.Add(z);
        }

        // Spaltengrenzen auf Inhalt weiten, wenn er vor der Titelspalte
        // beginnt oder weiter reicht (Titel "Bruttogesamt" vs. Beträge drunter)
        var vons = new double[zellen.Count];
        var bises = new double[zellen.Count];
        for (var i = 0; i < zellen.Count; i++)
        {
            vons[i] = zellen[i].Von;
            bises[i] = zellen[i].Bis;
        }
        // Each word goes to the containing cell whose centre is nearest its own; words outside
        // every cell are ignored. Containment is tested against the unwidened cells, e.g. cell 85
        // to 165 and a word at X 150, width 30: centre 165 is inside, so the cell widens to 180.
        foreach (var w in rohzellen.SelectMany(z => z))
        {
            var mitte = w.X + w.Breite / 2;
            var index = -1;
            var beste = double.MaxValue;
            for (var i = 0; i < zellen.Count; i++)
                if (zellen[i].EnthaeltX(mitte))
                {
                    var d = Math.Abs((zellen[i].Von + zellen[i].Bis) / 2 - mitte);
                    if (d < beste) { beste = d; index = i; }
                }
            if (index >= 0)
            {
                vons[index] = Math.Min(vons[index], w.X);
                bises[index] = Math.Max(bises[index], w.X + w.Breite);
            }
        }
        // Only cells whose bounds changed are replaced.
        for (var i = 0; i < zellen.Count; i++)
            if (vons[i] != zellen[i].Von || bises[i] != zellen[i].Bis)
                zellen[i] = new KopfZelle(vons[i], bises[i], zellen[i].Titel,
                    zellen[i].Seite, zellen[i].Y, false);

        return new Blockmodell(kopf[0].Seite, kopf[0].Y, zellen, null);
    }

    // --- Mustererkennung --------------------------------------------------

    /// <summary>Geldbetrag: deutscher Komma-Dezimalteil mit mindestens drei Zeichen.</summary>
    internal static bool IstGeld(string text)
    {
        var t = text.Trim();
        // Accepts dot-grouped thousands or a plain digit run, then a comma and exactly two
        // decimals, with an optional leading minus: "1.234,56" and "1234,56" match, "1.23,45" and
        // "12,5" do not.
        return t.Length >= 3 && System.Text.RegularExpressions.Regex.IsMatch(t, @"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}$");
    }

    /// <summary>Geldformat MIT Dezimalkomma (fuer Saldo/MwSt).</summary>
    internal static bool IstZahlMitKomma(string text)
    {
        var t = text.Trim();
        // Unlike IstGeld, a digit run of any length may precede the dot groups, so "12345.678,90"
        // matches here too.
        return t.Length >= 3 && System.Text.RegularExpressions.Regex.IsMatch(t, @"^-?\d+(?:\.\d{3})*,\d{2}$");
    }

    /// <summary>Reine Zahl (Menge, Sätze).</summary>
    internal static bool IstZahl(string text)
    {
        var t = text.Trim();
        // Only digits, commas and dots are allowed, plus minus signs if the text starts with one;
        // at least one digit is required, so "," or "-" alone fail. The separators are not checked
        // for position, so "12,50" and "1.2.3" both pass.
        return t.Length > 0 && t.All(c => char.IsDigit(c) || c == ',' || c == '.' || (t.StartsWith('-') && c == '-')) && t.Any(char.IsDigit);
    }
}
