using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Räumt die Wörter einer Datei auf, bevor sie weiterverarbeitet werden.
///
/// Die Reihenfolge:
/// <list type="number">
/// <item><description>Normalisieren: Ligaturen auflösen, Zeichen zusammensetzen.</description></item>
/// <item><description>An unsichtbaren Trennzeichen und zwischen Menge und Einheit teilen.</description></item>
/// <item><description>Unlesbare Wörter und doppelt gelesene Wörter entfernen.</description></item>
/// <item><description>Gesperrt gesetzte Einzelbuchstaben zu Wörtern zusammenziehen.</description></item>
/// </list>
/// </summary>
public static class TextBereinigung
{
    public const int MinSperrBuchstaben = 4;

    /// <summary>
    /// Order matters. Splitting comes before the unreadable filter so each fragment is judged on
    /// its own. Duplicates go before merging, because a doubled letter at the same X gives a
    /// negative gap and would end a spaced run.
    /// </summary>
    public static List<TextWort> Bereinige(IEnumerable<TextWort> woerter)
        => ZieheGesperrteZusammen(EntferneDoppelte(woerter
            .Select(Normalisiere)
            .SelectMany(TrenneAnSonderzeichen)
            .SelectMany(TrenneMengeVonEinheit)
            .Where(w => !IstUnlesbar(w.Text))
            .ToList()));

    /// <summary>
    /// Löst Ligaturen (U+FB00 bis U+FB06) auf und setzt Buchstaben mit getrennten
    /// Akzenten zu einem Zeichen zusammen.
    /// </summary>
    internal static TextWort Normalisiere(TextWort wort)
    {
        var text = wort.Text;
        // Unterhalb der kombinierenden Akzente (U+0300) ändert sich hier nichts.
        if (text.All(c => c < 768))
            return wort;

        var sb = new System.Text.StringBuilder(text.Length + 2);
        foreach (var c in text)
        {
            // FormKC is applied to the ligature alone, so other compatibility characters in the
            // word, such as superscripts, keep their form.
            if (c is >= '\uFB00' and <= '\uFB06') // ff fi fl ffi ffl ſt st
                sb.Append(c.ToString().Normalize(System.Text.NormalizationForm.FormKC));
            else
                sb.Append(c);
        }
        // Buchstabe und getrennter Akzent werden zu einem Zeichen.
        var ergebnis = sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        // The original instance is returned when normalization changed nothing.
        return ergebnis == text ? wort : new TextWort(ergebnis, wort.Seite, wort.X, wort.Y, wort.Breite, wort.Hoehe);
    }

    static bool IstTrennzeichen(char c) =>
        char.IsControl(c) || char.IsWhiteSpace(c) || c == '\uFFFD' || c is >= '\uE000' and <= '\uF8FF' ||
        c is '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF';

    /// <summary>
    /// Teilt ein Wort an Leer-, Steuer- und unsichtbaren Trennzeichen. Die Breite
    /// wird gleichmäßig auf die Zeichen verteilt.
    /// </summary>
    internal static IEnumerable<TextWort> TrenneAnSonderzeichen(TextWort wort)
    {
        var text = wort.Text;
        // Words without a separator, or made only of separators, stay whole. Separator-only words
        // thus reach the later filters unchanged.
        if (text.Length < 2 || !text.Any(IstTrennzeichen) || text.All(IstTrennzeichen))
        {
            yield return wort;
            yield break;
        }

        // Width is shared evenly per character. Width 40 over "ab cd" gives 8 each, so "cd" starts
        // at X+24 with width 16.
        var jeZeichen = wort.Breite / text.Length;
        var anfang = -1;
        // The loop runs up to Length inclusive so a trailing piece is emitted.
        for (var i = 0; i <= text.Length; i++)
        {
            var trenner = i == text.Length || IstTrennzeichen(text[i]);
            if (!trenner && anfang < 0)
            {
                anfang = i;
            }
            else if (trenner && anfang >= 0)
            {
                yield return new TextWort(text.Substring(anfang, i - anfang), wort.Seite,
                    wort.X + anfang * jeZeichen, wort.Y, (i - anfang) * jeZeichen, wort.Hoehe);
                anfang = -1;
            }
        }
    }

    /// <summary>Eine Menge mit angehängter Einheit („3Stk“) wird zu zwei Wörtern.</summary>
    internal static IEnumerable<TextWort> TrenneMengeVonEinheit(TextWort wort)
    {
        var trimmt = wort.Text.Trim();
        var treffer = MengeMitEinheit.Match(trimmt);
        if (!treffer.Success)
        {
            yield return wort;
            yield break;
        }
        // The unit is everything after the number. For "3Stk" with width 20, "3" gets width 5 and
        // "Stk" starts at X+5 with width 15.
        var menge = treffer.Groups[1].Value;
        var einheit = trimmt.Substring(menge.Length);
        var jeZeichen = wort.Breite / Math.Max(1, trimmt.Length);
        yield return new TextWort(menge, wort.Seite, wort.X, wort.Y,
            menge.Length * jeZeichen, wort.Hoehe);
        yield return new TextWort(einheit, wort.Seite,
            wort.X + menge.Length * jeZeichen, wort.Y, einheit.Length * jeZeichen, wort.Hoehe);
    }

    /// <summary>
    /// Empty or whitespace-only text does not count as unreadable and is kept.
    /// </summary>
    static bool IstUnlesbar(string text)
        => text.Length > 0 &&
           text.All(c => char.IsControl(c) || c == '\uFFFD' || c is >= '\uE000' and <= '\uF8FF');

    /// <summary>Entfernt Wörter, die mit gleichem Text an fast derselben Stelle schon stehen.</summary>
    static List<TextWort> EntferneDoppelte(List<TextWort> woerter)
    {
        var behalten = new List<TextWort>(woerter.Count);
        var vorhanden = new Dictionary<string, List<TextWort>>(StringComparer.Ordinal);

        foreach (var wort in woerter)
        {
            // Gegen Rundung des Datei-Einlesens; sehr viel kleiner als ein Zeichen.
            var nah = Math.Max(wort.Hoehe, 1) * 0.35;
            if (!vorhanden.TryGetValue(wort.Text, out var gleiche))
                vorhanden[wort.Text] = gleiche = [];

            // Only kept words are compared, so the first occurrence always wins.
            if (gleiche.Any(w => w.Seite == wort.Seite &&
                Math.Abs(w.X - wort.X) <= nah &&
                Math.Abs(w.Y - wort.Y) <= nah))
                continue;

            behalten.Add(wort);
            gleiche.Add(wort);
        }

        return behalten;
    }

    /// <summary>
    /// Zieht in jeder Zeile gesperrt gesetzte Einzelbuchstaben zu einem Wort zusammen,
    /// sobald es mindestens <see cref="MinSperrBuchstaben"/> sind.
    /// </summary>
    static List<TextWort> ZieheGesperrteZusammen(List<TextWort> woerter)
    {
        var behalten = new List<TextWort>(woerter.Count);

        // Output follows the row grouping, not the input order.
        foreach (var zeile in PdfTextExtraktor.GruppiereNachZeilen(woerter, 1))
        {
            var i = 0;
            while (i < zeile.Count)
            {
                var lauf = SperrLauf(zeile, i, out var ende);
                if (lauf.Count >= MinSperrBuchstaben)
                {
                    var erstes = lauf[0];
                    var letztes = lauf[^1];
                    behalten.Add(new TextWort(
                        string.Concat(lauf.Select(w => w.Text)),
                        erstes.Seite,
                        erstes.X,
                        lauf.Min(w => w.Y),
                        letztes.X + letztes.Breite - erstes.X,
                        lauf.Max(w => w.Hoehe)));
                    // Blank words between the merged letters are consumed and dropped.
                    i = ende;
                    continue;
                }
                // A run below the minimum emits only its first word. Scanning then resumes at the
                // next word.
                behalten.Add(zeile[i]);
                i++;
            }
        }

        return behalten;
    }

    /// <summary>
    /// Sucht ab <paramref name="start"/> eine Folge von Einzelbuchstaben mit
    /// gleichmäßigem Abstand. Sie endet, sobald der Abstand wechselt oder das
    /// nächste Wort kein einzelner Buchstabe ist.
    /// </summary>
    static List<TextWort> SperrLauf(List<TextWort> zeile, int start, out int ende)
    {
        var lauf = new List<TextWort>();
        // The caller always advances by at least one, even when no run starts here.
        ende = start + 1; // mindestens das eine Wort verbrauchen
        if (!IstEinzelbuchstabe(zeile[start]))
            return lauf;

        lauf.Add(zeile[start]);
        double? luecke = null;
        var j = start + 1;
        while (j < zeile.Count)
        {
            if (string.IsNullOrWhiteSpace(zeile[j].Text)) { j++; continue; }
            if (!IstEinzelbuchstabe(zeile[j])) break;

            var letztes = lauf[^1];
            var l = zeile[j].X - (letztes.X + letztes.Breite);
            // Der Abstand darf höchstens gut eine Zeichenhöhe betragen und muss
            // dem ersten Abstand ungefähr gleichen.
            if (l < 0 || l > Math.Max(letztes.Hoehe, 1) * 1.2) break;
            // With a first gap of 2, later gaps may differ by at most 2.1, so they must lie
            // between 0 and 4.1.
            if (luecke is { } x && Math.Abs(l - x) > Math.Max(x, 1) * 0.8 + 0.5) break;

            luecke ??= l;
            lauf.Add(zeile[j]);
            j++;
            ende = j;
        }
        return lauf;
    }

    static bool IstEinzelbuchstabe(TextWort wort) =>
        wort.Text.Length == 1 && char.IsLetter(wort.Text[0]);

    /// <summary>
    /// Only a decimal comma is accepted, case is ignored, and number plus unit must fill the whole
    /// trimmed word.
    /// </summary>
    private static readonly Regex MengeMitEinheit = new(
        @"^(\d+(?:,\d+)?)(stk\.?|st\.|stck\.?|stück|stueck|pcs|std\.?|psch\.?|pausch\.?)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
