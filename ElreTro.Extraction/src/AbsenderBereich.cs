using System.Text.RegularExpressions;
using UglyToad.PdfPig.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Grenzt die Wörter eines Briefs ein, unter denen der Absender steht.
/// </summary>
public static class AbsenderBereich
{
    /// <summary>
    /// Wortbegriffe, die eine Zeile als *Empfängerbezug* ausweisen — und sie damit aus dem
    /// Absenderbereich nehmen.
    ///
    /// „Ihre USt-IdNr." und die *Kundennummer* gehören dem Empfänger, nicht dem Absender.
    /// </summary>
    private static readonly Regex EmpfaengerBezug = new(
        @"\b(ihre|ihr|ihren|ihrer|kunde|kunden|kundin|kundennummer|empf[aä]nger|leistungsempf[aä]nger|rechnungsempf[aä]nger|auftraggeber|k[aä]ufer|besteller|lieferanschrift|lieferadresse|rechnungsadresse|mandat|lastschrift|abgebucht|abbuchung|einzug|einziehen|your|customer|buyer|recipient)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Die Wörter, unter denen der Absender stehen kann.</summary>
    /// <remarks>
    /// Ausgeschlossen werden Zeilen mit Empfängerbezug und die Wörter im Adressfenster der
    /// ersten Seite, das der *Empfänger* bezieht.
    /// </remarks>
    public static IReadOnlyList<TextWort> Woerter(
        IReadOnlyList<TextWort> woerter, Func<int, (double B, double H)> seitenGroesse)
    {
        var alle = new List<TextWort>();
        // A line tolerance of 2 points groups words with almost the same Y; the recipient check
        // below works on whole lines.
        foreach (var zeile in PdfTextExtraktor.GruppiereNachZeilen(woerter, 2d))
        {
            // Empty groups are skipped so the line text for the pattern is never empty.
            if (zeile.Count == 0) continue;
            // Eine Zeile, die einen *Empfängerbezug* nennt („Ihre USt-IdNr.", „Kundennummer"),
            // ist keine Absenderzeile.
            if (EmpfaengerBezug.IsMatch(string.Join(" ", zeile.Select(w => w.Text))))
                continue;
            // Das Fenster wird mit der Seitengröße gerechnet, nicht mit einem starren Raster.
            alle.AddRange(zeile.Where(w => !IstImAdressfenster(w, seitenGroesse(w.Seite))));
        }

        return alle;
    }

    /// <summary>
    /// Die Wörter des Absenderbereichs im oberen und unteren Viertel der Seite — der Bereich,
    /// aus dem Firmierung und Kennungen herkommen.
    /// </summary>
    public static IReadOnlyList<TextWort> KopfUndFuss(
        IReadOnlyList<TextWort> woerter, Func<int, (double B, double H)> seitenGroesse) =>
        Woerter(woerter, seitenGroesse)
        .Where(w =>
        {
            var (b, h) = seitenGroesse(w.Seite);
            // Without a usable page height no quarter can be computed, so the word is kept rather
            // than dropped.
            if (h <= 0) return true;
            // Y counts from the bottom of the page; on a page 842 high, Y = 800 gives about 0.05,
            // which is the header.
            var relativY = (h - w.Y) / h;
            return relativY < 0.25 || relativY > 0.75;
        })
        .ToList();

    /// <summary>
    /// Liegt das Wort im Adressfenster der ersten Seite — zwischen 14 % und 38 % der Höhe
    /// von oben und in der linken Seitenhälfte (bis 55 % der Breite)?
    /// </summary>
    private static bool IstImAdressfenster(TextWort wort, (double B, double H) seite)
    {
        // Only page 1 has an address window; unknown page sizes never exclude a word.
        if (wort.Seite != 1 || seite.H <= 0 || seite.B <= 0) return false;
        // Measured from the top: on an 842-high page the window covers roughly Y from 724 down to
        // 522.
        var relativY = (seite.H - wort.Y) / seite.H;
        return relativY > 0.14 && relativY < 0.38 && wort.X < seite.B * 0.55;
    }
}
