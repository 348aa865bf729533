/*
 * Finds where values sit in a page's word layout and returns padded boxes to highlight them. Finde
 * groups words into lines and tries to match the normalized value from each letter or digit run
 * inside a word. A match may continue into adjacent words and down into aligned following lines,
 * and the best hit wins by reading order or by distance to a given point. GeldBetraege pulls
 * decimal amounts out of word text, and FindeBetrag uses it to pick the nearest word carrying an
 * amount whose box is not already covered by an entry of belegt. AnStelle collects words to the
 * right of a point, and every result is boxed by Umfasse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Positional record of four strings; Wert defaults to empty, so three arguments are enough to
/// construct it.
/// </summary>
public sealed record GemerkteRegel(
    string Schluessel,
    string Art,
    string Text,
    string Wert = "");

/// <summary>
/// Ordnet angezeigte Belegtexte ihrer Stelle auf der Originalseite zu.
///
/// Ein gesuchter Wert darf sich ueber mehrere Woerter und bis zu vier
/// Folgezeilen in derselben Spalte erstrecken. Gibt es mehrere Treffer,
/// gewinnt der, der auf der gewaehlten Seite der angegebenen Stelle am
/// naechsten liegt; ohne Seite der erste im Lesefluss.
/// </summary>
public static class Fundstellen
{
    /// <summary>
    /// Returns null when nothing matches or when the value has no letters or digits, for example
    /// "--".
    /// </summary>
    public static Markierung Finde(
        IReadOnlyList<TextWort> woerter, string wert,
        int seite = 0, double x = 0, double y = 0)
    {
        var ziel = Norm(wert);
        if (ziel.Length == 0 || woerter.Count == 0) return null;

        var zeilen = Zeilen(woerter);
        List<TextWort> best = null;
        var bestScore = double.MaxValue;

        for (var z = 0; z < zeilen.Count; z++)
        {
            for (var i = 0; i < zeilen[z].Count; i++)
            {
                var wort = zeilen[z][i];
                var grenzen = Grenzen(wort.Text);
                foreach (var start in grenzen.Starts)
                {
                    var teil = Versuche(zeilen, z, i, start, ziel);
                    if (teil is null) continue;

                    var score = seite <= 0
                        ? z * 10000d + i
                        : (wort.Seite == seite ? 0d : 100000d) +
                            Math.Abs(wort.X - x) + Math.Abs(wort.Y - y) * 2;
                    // Only the first start in a word that yields a match is scored; ties keep the
                    // earlier hit.
                    if (score >= bestScore) break;
                    bestScore = score;
                    best = teil;
                    break;
                }
            }
        }

        return best is null ? null : Umfasse(best);
    }

    /// <summary>
    /// Yields decimal values: "1.234,56" gives 1234.56, "12,-" gives 12.00, and a null text yields
    /// nothing.
    /// </summary>
    public static IEnumerable<decimal> GeldBetraege(string text)
    {
        foreach (Match treffer in GeldImWort.Matches(text ?? string.Empty))
        {
            var gruppierung = treffer.Groups[2].Success ? treffer.Groups[2].Value
                                                     : string.Empty;
            var dezimal = treffer.Groups[3].Value;
            // A grouping separator equal to the decimal separator, as in "1.234.56", is rejected.
            if (gruppierung == dezimal) continue;

            var ganz = treffer.Groups[1].Value
                .Replace(".", string.Empty, StringComparison.Ordinal)
                .Replace(",", string.Empty, StringComparison.Ordinal);
            var cent = treffer.Groups[4].Value == "-" ? "00" : treffer.Groups[4].Value;

            if (decimal.TryParse(ganz + "." + cent,
                    System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var wert))
                yield return wert;
        }
    }

    public static Markierung FindeBetrag(
        IReadOnlyList<TextWort> woerter, decimal betrag,
        int seite, double x, double y,
        IReadOnlyCollection<Markierung> belegt,
        decimal toleranz = 0)
    {
        Markierung best = null;
        var bestScore = double.MaxValue;

        for (var i = 0; i < woerter.Count; i++)
        {
            var wort = woerter[i];
            // The sign of betrag is ignored, and a word counts if any amount in it lies within
            // toleranz.
            if (!GeldBetraege(wort.Text).Any(w => Math.Abs(w - Math.Abs(betrag)) <= toleranz))
                continue;

            var stelle = Umfasse(new[] { wort });
            // A candidate is skipped when its center falls inside a box already in belegt.
            if (belegt.Any(b => Ueberlappt(b, stelle))) continue;

            var score = seite <= 0 ? i
                      : (wort.Seite == seite ? 0d : 100000d) +
                        Math.Abs(wort.X - x) + Math.Abs(wort.Y - y) * 2;
            if (score < bestScore)
            {
                bestScore = score;
                best = stelle;
            }
        }
        return best;
    }

    /// <summary>
    /// Not symmetric: tests whether the center of b lies inside a on the same page.
    /// </summary>
    public static bool Ueberlappt(Markierung a, Markierung b)
    {
        var mx = b.X + b.Breite / 2;
        var my = b.Y + b.Hoehe / 2;
        return a.Seite == b.Seite && mx >= a.X && mx <= a.X + a.Breite &&
               my >= a.Y && my <= a.Y + a.Hoehe;
    }

    /// <summary>
    /// Takes words within 2.5 of y whose right edge passes x, left to right, and adds them until
    /// the normalized length reaches zeichen or a gap appears; zeichen of zero or less keeps only
    /// the first word.
    /// </summary>
    public static Markierung AnStelle(
        IReadOnlyList<TextWort> woerter, int seite, double x, double y, int zeichen)
    {
        var wortfolge = woerter.Where(w =>
                w.Seite == seite && Math.Abs(w.Y - y) < 2.5 &&
                w.X + w.Breite > x - 1 && !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.X).ToList();
        if (wortfolge.Count == 0) return null;

        var teil = new List<TextWort> { wortfolge[0] };
        var laenge = Norm(wortfolge[0].Text).Length;
        for (var i = 1; i < wortfolge.Count && laenge < zeichen; i++)
        {
            if (Luecke(wortfolge[i - 1], wortfolge[i])) break;
            teil.Add(wortfolge[i]);
            laenge += Norm(wortfolge[i].Text).Length;
        }
        return Umfasse(teil);
    }

    /// <summary>
    /// NaechsteZeile counts every call, so one attempt can move down at most four lines.
    /// </summary>
    private const int MaxFolgezeilen = 4;

    private static List<TextWort> Versuche(
        List<List<TextWort>> zeilen, int z, int i, int start, string ziel)
    {
        var teil = new List<TextWort>();
        var auf = 0;
        var pos = start;
        var linkeKante = zeilen[z][i].X;
        var folgezeilen = 0;
        var fortsetzung = false;

        while (true)
        {
            var wort = zeilen[z][i];
            var normtext = Norm(wort.Text);
            // pos indexes normalized text; Grenzen counts only letters and digits, so its
            // positions line up with it.
            var rest = pos < normtext.Length ? normtext[pos..] : string.Empty;
            var getroffen = false;

            if (rest.Length == 0)
            {
                // A word that normalizes to nothing, such as a lone dash, is passed over once
                // matching has begun but cannot start a match.
                getroffen = teil.Count > 0;
            }
            else if (string.CompareOrdinal(
                ziel, auf, rest, 0, Math.Min(rest.Length, ziel.Length - auf)) == 0)
            {
                var gelesen = Math.Min(rest.Length, ziel.Length - auf);
                // A value ending inside a word must stop at a boundary: "ab" matches inside
                // "ab123", "ab12" does not.
                if (gelesen < rest.Length && !Grenzen(wort.Text).Ende.Contains(pos + gelesen))
                    return null;
                auf += gelesen;
                getroffen = true;
                teil.Add(wort);
            }

            if (!getroffen)
            {
                // A word that breaks the match sends the search once to the aligned next line; a
                // second miss in a row ends the attempt.
                if (teil.Count == 0 || fortsetzung ||
                    !NaechsteZeile(zeilen, ref z, ref i, linkeKante, ref folgezeilen))
                    return null;
                pos = 0;
                fortsetzung = true;
                continue;
            }

            fortsetzung = false;
            if (auf >= ziel.Length) return teil;

            pos = 0;
            if (i + 1 < zeilen[z].Count && !Luecke(zeilen[z][i], zeilen[z][i + 1]))
            {
                i++;
            }
            else if (NaechsteZeile(zeilen, ref z, ref i, linkeKante, ref folgezeilen))
            {
                fortsetzung = true;
            }
            else
            {
                break;
            }
        }

        return null;
    }

    private static bool NaechsteZeile(List<List<TextWort>> zeilen,
        ref int z, ref int i, double anfangX, ref int folgezeilen)
    {
        // Distances below are measured from the current line, with its tallest word at least 7
        // high; a height of 10 allows lines up to 22 lower.
        if (++folgezeilen > MaxFolgezeilen) return false;

        var zeile = zeilen[z];
        var hoehe = Math.Max(zeile.Max(w => w.Hoehe), 7);
        for (var j = z + 1; j < zeilen.Count; j++)
        {
            var kommend = zeilen[j];
            // Lines are ordered by descending Y, so following lines have smaller Y and a positive
            // distance.
            var abstand = zeile[0].Y - kommend[0].Y;
            if (kommend[0].Seite != zeile[0].Seite ||
                abstand <= 0 || abstand > hoehe * 2.2) return false;

            // The continuation must start within 6 of the left edge of the first matched word.
            var spalte = kommend.FindIndex(w =>
                Math.Abs(w.X - anfangX) <= 6);
            if (spalte >= 0)
            {
                z = j;
                i = spalte;
                return true;
            }
            // A misaligned word covering the column stops the search; lines with nothing in that
            // column are skipped.
            if (kommend.Any(w => w.X < anfangX + 6 && w.X + w.Breite > anfangX - 6))
                return false;
        }
        return false;
    }

    /// <summary>
    /// The threshold is at least 20: height 10 gives 25, height 5 gives 20.
    /// </summary>
    private static bool Luecke(TextWort links, TextWort rechts)
        => rechts.X - (links.X + links.Breite) > Math.Max(20, Math.Max(rechts.Hoehe, 7) * 2.5);

    private static List<List<TextWort>> Zeilen(IReadOnlyList<TextWort> woerter)
    {
        return woerter
            .Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .GroupBy(w => (w.Seite, Math.Round(w.Y / 2.5)))
            .OrderBy(g => g.Key.Seite)
            .ThenByDescending(g => g.Key.Item2)
            .Select(g => g.OrderBy(w => w.X).ToList())
            .ToList();
    }

    public static string Norm(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var buf = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
            if (char.IsLetterOrDigit(c)) buf.Append(char.ToLowerInvariant(c));
        return buf.ToString();
    }

    /// <summary>
    /// Starts and ends are normalized positions at each letter/digit change and punctuation:
    /// "Nr.12a" gives starts 0, 2, 4 and ends 2, 4, 5.
    /// </summary>
    private static (List<int> Starts, HashSet<int> Ende) Grenzen(string text)
    {
        var starts = new List<int>();
        var ende = new HashSet<int>();
        var idx = 0;
        char? vorher = null;
        foreach (var ch in text)
        {
            if (!char.IsLetterOrDigit(ch))
            {
                if (vorher is not null) ende.Add(idx);
                vorher = null;
                continue;
            }
            if (vorher is null || char.IsDigit(vorher.Value) != char.IsDigit(ch))
            {
                if (vorher is not null) ende.Add(idx);
                starts.Add(idx);
            }
            vorher = ch;
            idx++;
        }
        ende.Add(idx);
        return (starts, ende);
    }

    private static Markierung Umfasse(IReadOnlyCollection<TextWort> teil)
    {
        var x0 = teil.Min(w => w.X);
        var x1 = teil.Max(w => w.X + w.Breite);
        var y0 = teil.Min(w => w.Y) - 2;
        var y1 = teil.Max(w => w.Y + Math.Max(w.Hoehe, 7));
        // One word at X 100, Y 50, width 30, height 8 gives a box at 99, 48 with width 32 and
        // height 11.
        return new Markierung(teil.First().Seite, x0 - 1, y0, x1 - x0 + 2, y1 - y0 + 1);
    }

    /// <summary>
    /// Group 1 is the whole part, group 2 the last grouping separator, group 3 the decimal
    /// separator, group 4 two digits or a dash; a following digit, percent sign or further decimal
    /// part rejects the match.
    /// </summary>
    private static readonly Regex GeldImWort =
        new(@"(?<![\d.,])(\d{1,3}(?:([.,])\d{3})+|\d+)([.,])(\d{2}|-)(?![\d%])(?![.,]\d)");
}
