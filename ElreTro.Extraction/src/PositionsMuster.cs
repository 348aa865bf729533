using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Das Muster einer Position aus einem umrahmten Bereich lernen und auf die Seiten einer Rechnung
/// <b>ausrichten</b>: gemerkt werden die Spalte des <b>Betrags</b>, die Zahlenspalten, die
/// <b>Startposition</b> und der Zeilenabstand einer Position; danach werden die Positionen aufgelesen.
/// </summary>
public static class PositionsMuster
{
    /// <summary>Spielraum in pt, mit dem Wörter an derselben Spalte stehen.</summary>
    private const double Toleranz = 4;

    /// <summary>Ein weit abgesetzter Kopf steht höchstens so viele Zeilenabstände über seiner Position.</summary>
    private const double KopfAbstandFaktor = 4;

    /// <summary>Die Wörter in Zeilen, geordnet von links nach rechts.</summary>
    private static List<Zeile> Zeilen(IReadOnlyList<List<TextWort>> zeilen) =>
        [.. zeilen
            .Select(z => z.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList())
            .Where(z => z.Count > 0)
            .Select(z => new Zeile(z[0].Seite, z[0].Y, z[0].Y + z.Max(w => w.Hoehe) / 2, z))];

    /// <summary>
    /// Right edge of a word; all column positions are compared by right edge, since numbers in
    /// invoice columns are right-aligned.
    /// </summary>
    private static double Rechts(TextWort w) => w.X + w.Breite;

    /// <summary>
    /// Two decimals are required; thousands groups may use dot, no-break space or space, and a
    /// leading minus, trailing minus or parentheses mark a negative amount.
    /// </summary>
    private static readonly Regex BetragMuster =
        new(@"^-?\(?(\d{1,3}(?:[.\u00A0 ]\d{3})*|\d+)[,.](\d{2})\)?-?$", RegexOptions.Compiled);

    /// <summary>Eine Zahl, auch mit Tausendertrennern und nachgestelltem Minus.</summary>
    private static readonly Regex ZahlMuster =
        new(@"^-?\d{1,3}(?:[.,]\d{3})*(?:[.,]\d{1,4})?-?$|^-?\d+(?:[.,]\d+)?-?$", RegexOptions.Compiled);

    /// <summary>Ein Datum (<c>01.12.26</c>); keine Zahl.</summary>
    private static readonly Regex DatumMuster = new(@"^\d{1,2}\.\d{1,2}\.\d{2,4}$", RegexOptions.Compiled);

    /// <summary>Ein Preis mit Nachkommastellen (<c>54,90</c>); die Menge (<c>110,000</c>) nicht.</summary>
    private static readonly Regex NachkommaMuster = new(@"[.,]\d", RegexOptions.Compiled);

    /// <summary>Ein Betrag mit zwei Nachkommastellen, sonst <c>null</c>.</summary>
    private static decimal? Betrag(string text)
    {
        string t = text.Trim().Replace("€", string.Empty, StringComparison.Ordinal)
                .Replace("EUR", string.Empty, StringComparison.Ordinal);
        Match m = BetragMuster.Match(t);
        if (!m.Success)
        {
            return null;
        }

        // The sign is taken from the trimmed text, not from the match groups, so "12,50-" and
        // "(12,50)" both yield -12.50.
        bool negativ = t.StartsWith('-') || t.EndsWith('-') || t.StartsWith('(');
        // Group separators are stripped and the decimal point is normalised, so "1.234,56" parses
        // as 1234.56 under the invariant culture.
        decimal b = decimal.Parse(Regex.Replace(m.Groups[1].Value, @"[.\u00A0 ]", string.Empty) + "." + m.Groups[2].Value,
            CultureInfo.InvariantCulture);
        return negativ ? -b : b;
    }

    /// <summary>Ist der Text eine Zahl (113,64 oder 113.64-) und kein Datum?</summary>
    private static bool IstZahl(string text)
    {
        string t = text.Trim();
        return ZahlMuster.IsMatch(t.Replace("€", string.Empty, StringComparison.Ordinal))
            && !DatumMuster.IsMatch(t);
    }

    /// <summary>Eine Zahl mit Nachkommastellen (<c>54,90</c>).</summary>
    private static bool IstDezimal(TextWort w) => IstZahl(w.Text) && NachkommaMuster.IsMatch(w.Text);

    /// <summary>Die Form des Beginns einer Zeile: Ziffern - 9, Buchstaben - A.</summary>
    private static string Form(string text) =>
        Regex.Replace(Regex.Replace(text.Trim(), @"\d+", "9"), "[A-Za-zÄÖÜäöüß]+", "A");

    private static bool HatBetrag(Zeile z) => z.Woerter.Any(w => Betrag(w.Text) is not null);

    /// <summary>
    /// Die Art der Nummer: eine einfache (<c>1</c>, <c>1.</c>) oder eine
    /// gegliederte (<c>1.80</c>, <c>3.1.9</c>).
    /// </summary>
    private static string? NummernArt(string text)
    {
        string t = text.Trim();
        if (!RechnungsExtraktor.IstPositionsPraefixNummer(t))
        {
            return null;
        }

        // A trailing dot is dropped first, so "1." counts as simple while "1.80" and "3.1.9" count
        // as structured.
        return t.TrimEnd('.').Contains('.') ? "gegliedert" : "einfach";
    }

    /// <summary>Beginnt die Zeile wie die gemerkte - einfach oder gegliedert verschieden.</summary>
    private static bool BeginntWie(string text, Musterposition m) =>
        Form(text) == m.StartForm || (NummernArt(m.StartForm) is { } m1 && NummernArt(text) == m1);

    /// <summary>
    /// Das Muster aus dem umrahmten Bereich.
    /// Unter den Zeilen mit Betrag wird <em>eine</em> Position als Beispiel gewählt; was das Beispiel
    /// nicht hergibt, wird geprüft, <em>bevor</em> der Bereich gilt - ohne diese Prüfung würde das
    /// Programm auf ein Muster schließen, das es selbst nie beachtet.
    /// </summary>
    public static (Musterposition? Muster, string? Fehler, bool Neu) Lerne(IReadOnlyList<List<TextWort>> zeilen,
        int seite, double oben, double unten, double links, double rechts)
    {
        List<Zeile> l = Zeilen(zeilen);
        // A line belongs to the frame when its centre lies between bottom and top and at least one
        // word's horizontal centre lies between left and right.
        List<int> im = [.. Enumerable.Range(0, l.Count)
            .Where(i => l[i].Seite == seite && l[i].Mitte >= unten && l[i].Mitte <= oben
                        && l[i].Woerter.Any(w => w.X + w.Breite / 2 >= links && w.X + w.Breite / 2 <= rechts))];
        if (im.Count == 0)
        {
            return (null, "Im Rahmen steht keine Zeile – bitte eine Position mit Text und Betrag umrahmen.", false);
        }

        int lo = im[0];
        int hi = im[^1];
        // All lines between the first and last framed line are searched, including lines in
        // between whose words lie outside the frame.
        List<int> mitBetrag = [.. Enumerable.Range(lo, hi - lo + 1)
            .Where(k => HatBetrag(l[k]))];
        if (mitBetrag.Count == 0)
        {
            return (null, "Im Rahmen steht kein Betrag – bitte eine ganze Position mit ihrem Betrag umrahmen.",
                false);
        }

        // Von den Zeilen mit Betrag wird die zum Beispiel gewählt, deren Position sich auflesen lässt:
        // vorgezogen wird die, deren Lesart auf die Summe aufgeht, dann die mit der rechtesten
        // Betragsspalte, bei gleicher Spalte die untere.
        (Musterposition m, int k, bool geht)? beste = null;
        // Every line with an amount is tried as the example; the first readable one wins, and a
        // later one replaces it only when it sums up where the other does not, or when it sums up
        // equally and its amount column lies more than Toleranz further right, or when the column
        // is the same and the line is lower.
        foreach (int k in mitBetrag)
        {
            Musterposition muster = Beispiel(l, lo, hi, k);
            bool auflesbar = false;
            bool geht = false;
            foreach (List<Treffer>? t in new[] { muster.Spalten.Count >= 2 ? LeseA(l, muster) : null, LeseB(l, muster) })
            {
                // An example counts only if one of its own readings covers the line it was built
                // from; otherwise the pattern would describe something the readers never find.
                if (t is not null && t.Any(x => x.Zeilen.Contains(k)))
                {
                    auflesbar = true;
                    // Either reading summing to a total on the page is enough to prefer this
                    // example.
                    geht |= GehtAuf(l, t);
                }
            }

            if (auflesbar
                && (beste is null
                    || (geht && !beste.Value.geht)
                    || (geht == beste.Value.geht && muster.BetragX > beste.Value.m.BetragX + Toleranz)
                    || (geht == beste.Value.geht && Math.Abs(muster.BetragX - beste.Value.m.BetragX) <= Toleranz
                        && k > beste.Value.k)))
            {
                beste = (muster, k, geht);
            }
        }

        if (beste is null)
        {
            return (null, "In diesem Rahmen lässt sich keine Position erkennen – bitte genau eine Position "
                          + "mit Text und Betrag umrahmen.", false);
        }

        // The third value reports whether the chosen pattern's reading matched a total on the
        // page.
        return (beste.Value.m, null, beste.Value.geht);
    }

    /// <summary>
    /// Das Muster der Position im Bereich <paramref name="lo"/> bis <paramref name="hi"/>, deren Betrag
    /// in der Zeile <paramref name="k"/> steht.
    /// </summary>
    private static Musterposition Beispiel(List<Zeile> l, int lo, int hi, int k)
    {
        // The rightmost word that parses as an amount defines the amount column; the
        // null-forgiving operator holds because the caller only passes lines that have an amount.
        TextWort betragsWort = l[k].Woerter.Where(w => Betrag(w.Text) is not null).MaxBy(Rechts)!;
        // Line spacing is measured only between neighbours on the same page; a gap across a page
        // break would be meaningless.
        List<double> zeilenabstaende = [.. Enumerable.Range(lo, hi - lo)
            .Where(j => l[j].Seite == l[j + 1].Seite)
            .Select(j => l[j].Y - l[j + 1].Y)];
        List<TextWort> block = [.. Enumerable.Range(lo, hi - lo + 1).SelectMany(j => l[j].Woerter)];
        TextWort erstesWort = l[lo].Erstes;
        List<double> kopfStarts = [.. Enumerable.Range(lo + 1, hi - lo).Select(j => l[j].Erstes.X)];
        Musterposition m = new() { BetragX = Rechts(betragsWort) };
        m.Spalten = [.. l[k].Woerter
            .Where(IstDezimal)
            .Select(w => new MusterSpalte { X = Rechts(w), Geld = Betrag(w.Text) is not null })];

        // The widest spacing in the frame, plus 40 %, limits how far apart lines of one item may
        // be; a one-line frame falls back to 16 pt, giving 22.4 pt.
        m.Abstand = (zeilenabstaende.Count > 0 ? zeilenabstaende.Max() : 16) * 1.4;
        // The frame edges are widened by 4 pt each way to allow for small shifts of the words.
        m.Links = block.Min(w => w.X) - 4;
        m.Rechts = block.Max(Rechts) + 4;
        m.TextOben = k > lo;
        m.ZeilenOben = k - lo;
        m.TextUnten = k < hi;
        m.StartX = erstesWort.X;
        m.StartForm = Form(erstesWort.Text);
        // A label is remembered only when the amount sits below the first line and its line begins
        // with letters, as in a "Summe" line under the text.
        m.BetragsLabel = k > lo && l[k].Erstes.Text.Trim().Any(char.IsLetter) ? l[k].Erstes.Text.Trim() : null;
        // The first word becomes a head column only when it starts more than 10 pt left of every
        // later line's start, for example a number at X 40 over text at X 60.
        m.KopfX = k > lo && kopfStarts.Count > 0 && erstesWort.X < kopfStarts.Min() - 10 ? erstesWort.X : null;
        return m;
    }

    /// <summary>Die Positionen aus den Wörtern der Seiten nach dem Muster.</summary>
    public static List<RechnungsExtraktor.PositionsZeile> Lies(IReadOnlyList<List<TextWort>> zeilen,
        Musterposition muster, bool positionLangtext = false)
    {
        (List<Zeile> l, List<Treffer> treffer, Musterposition m) = Waehle(zeilen, muster);
        return Baue(l, treffer, m, positionLangtext);
    }

    /// <summary>
    /// Die Lesart, deren Positionen auf die Summe aufgehen; sonst die erste Lesart des gemerkten Musters.
    /// </summary>
    private static (List<Zeile> Zeilen, List<Treffer> Treffer, Musterposition Muster) Waehle(
        IReadOnlyList<List<TextWort>> zeilen, Musterposition muster)
    {
        // Gelesen wird mit dem gemerkten und mit dem auf diese Seiten ausgerichteten Muster,
        // je nach den Spalten und nach den Positionsanfängen.
        List<Zeile> l = Zeilen(zeilen);
        (List<Treffer> Treffer, Musterposition Muster)? vomBetrag = null;
        // The stored pattern is tried first, then the one aligned to these pages; within each, the
        // column reading comes before the start reading.
        foreach (Musterposition m in new[] { muster, Ausrichten(muster, l) })
        {
            foreach (List<Treffer>? t in new[] { m.Spalten.Count >= 2 ? LeseA(l, m) : null, LeseB(l, m) })
            {
                if (t is not null && t.Count > 0)
                {
                    if (GehtAuf(l, t))
                    {
                        return (l, t, m);
                    }

                    // A fallback is kept only from the stored pattern, so an aligned pattern is
                    // used only when its reading sums up.
                    if (ReferenceEquals(m, muster))
                    {
                        vomBetrag ??= (t, m);
                    }
                }
            }
        }

        // When nothing was read at all the result is an empty list, which callers treat as no
        // items.
        return vomBetrag is { } v
            ? (l, v.Treffer, v.Muster)
            : (l, [], muster);
    }

    /// <summary>
    /// Der Positionsblock jeder Seite - von der obersten bis zur untersten Zeile der gelesenen
    /// Positionen, den Betrag eingerechnet (was darüber oder darunter steht, gehört zum Briefkopf oder
    /// zur Fußzeile).
    /// </summary>
    public static IReadOnlyList<(int Seite, double Oben, double Unten)> Bereiche(IReadOnlyList<List<TextWort>> zeilen,
        Musterposition muster)
    {
        (List<Zeile> l, List<Treffer> treffer, _) = Waehle(zeilen, muster);
        // Top is the highest line plus its tallest word and 2 pt; bottom is the lowest baseline
        // minus 2 pt.
        return [.. treffer.SelectMany(t => t.Zeilen).Select(i => l[i])
            .GroupBy(z => z.Seite)
            .Select(g => (g.Key, g.Max(z => z.Y + z.Woerter.Max(w => w.Hoehe)) + 2, g.Min(z => z.Y) - 2))];
    }

    /// <summary>
    /// Zeilen, die das Muster übergeht: keine erkannte Position und doch eine Nummer unter der Spalte
    /// der anderen - der neben der Positionsnummer stehende Text darf nicht verloren gehen.
    /// Zu jeder wird ihr Rahmen und die gelesene Position davor vermerkt.
    /// </summary>
    public static List<UebergangenePosition> Uebergangene(IReadOnlyList<List<TextWort>> zeilen,
        Musterposition muster, IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen,
        bool positionLangtext)
    {
        List<UebergangenePosition> ergebnis = [];
        // Without a numbered start form there is no number column to search for skipped items.
        if (NummernArt(muster.StartForm) is not { } art)
        {
            return ergebnis;
        }

        (List<Zeile> l, List<Treffer> treffer, Musterposition gewaehlt) = Waehle(zeilen, muster);
        if (treffer.Count == 0)
        {
            return ergebnis;  // gar keine Position im Block gelesen: nichts zuzuordnen
        }

        HashSet<int> zeilenVon = [.. treffer.SelectMany(t => t.Zeilen)];
        int erste = treffer.Min(t => t.Zeilen.Min());
        int letzte = treffer.Max(t => t.Zeilen.Max());
        double startX = gewaehlt.KopfX ?? gewaehlt.StartX;
        HashSet<int> betragsZeilen = [.. treffer.Select(t => t.BetragsZeile)];

        // A head is a line starting at the head column (or the start column) with a number of the
        // same kind as the pattern's.
        bool Kopf(int i) => Math.Abs(l[i].Erstes.X - startX) <= Toleranz && NummernArt(l[i].Erstes.Text) == art;
        // True when an amount line comes before the next head, meaning this numbered line opens an
        // item that was read and is not a skipped one.
        bool KopfDanach(int i)
        {
            for (int j = i + 1; j <= letzte; j++)
            {
                if (betragsZeilen.Contains(j))
                {
                    return true;
                }

                if (Kopf(j))
                {
                    return false;
                }
            }

            return false;
        }

        // Only lines strictly between the first and last read lines are examined; numbers above or
        // below the item block are never reported.
        for (int k = erste + 1; k < letzte; k++)
        {
            Zeile z = l[k];
            if (zeilenVon.Contains(k) || z.Woerter.Count < 2 || HatBetrag(z)
                || !Kopf(k) || !Innen(z, gewaehlt)  // nicht der Kopf einer angrenzenden Tabelle
                || KopfDanach(k))  // sondern der Text einer gelesenen Position darüber
            {
                continue;
            }

            // Die zusammenhängende Zeilengruppe der übergangenen Position.
            List<int> grpInd = new() { k };
            // The group grows while lines stay on the same page, within the line spacing, inside
            // the frame, without an amount and not another head.
            for (int j = k + 1;
                 j < letzte && !zeilenVon.Contains(j) && l[j].Seite == z.Seite
                            && l[j - 1].Y - l[j].Y <= gewaehlt.Abstand
                            && Innen(l[j], gewaehlt) && !HatBetrag(l[j]) && !Kopf(j);
                 j++)
            {
                grpInd.Add(j);
            }

            List<TextWort> wortGruppe = [.. grpInd.SelectMany(j => l[j].Woerter)];
            double ol = grpInd.Min(j => l[j].Y);
            double ou = grpInd.Max(j => l[j].Y + l[j].Woerter.Max(w => w.Hoehe));
            int vor = -1;
            // The last item on an earlier page, or above this line on the same page, is taken as
            // the predecessor; -1 means the skipped item comes first.
            for (int j = 0; j < positionen.Count; j++)
            {
                if (positionen[j].Seite < z.Seite || (positionen[j].Seite == z.Seite && positionen[j].Y > z.Y))
                {
                    vor = j;
                }
            }

            ergebnis.Add(new UebergangenePosition(z.Seite, z.Erstes.X, z.Y, z.Erstes.Text.Trim(),
                string.Join(" ", z.Woerter.Skip(1).Select(w => w.Text.Trim()).Where(t2 => t2.Length > 0)),
                positionLangtext
                    ? string.Join("\n", grpInd.Skip(1).Select(j => string.Join(" ",
                        l[j].Woerter.Select(w => w.Text.Trim()).Where(t2 => t2.Length > 0))))
                    : string.Empty,
                string.Empty, null, vor,
                new UebergangenerRahmen(z.Seite, wortGruppe.Min(w => w.X) - 2, ol - 2,
                    wortGruppe.Max(Rechts) - wortGruppe.Min(w => w.X) + 4, ou - ol + 4),
                [.. grpInd.Select(j => string.Join(" ",
                    l[j].Woerter.Select(w => w.Text.Trim()).Where(t2 => t2.Length > 0)))]));
            // Lines of the group are skipped, so a group is never reported twice.
            k = grpInd[^1];  // weiter nach dieser Gruppe
        }

        return ergebnis;
    }

    /// <summary>
    /// Trägt die Zeile die Zahlen des Musters: keine Zahl rechts vom Betrag, der Betrag in seiner
    /// Spalte und (fast) alle gemerkten Spalten besetzt.
    /// </summary>
    private static bool SpaltenPassen(Zeile z, Musterposition m)
    {
        List<TextWort> zahlen = [.. z.Woerter.Where(IstDezimal)];
        // A decimal right of the amount column by more than 4 pt means this is some other table
        // layout.
        if (zahlen.Any(w => Rechts(w) > m.BetragX + 4)
            || !SpaltenPasst(m.BetragX, true, zahlen))
        {
            return false;
        }

        int passt = m.Spalten.Count(s => SpaltenPasst(s.X, s.Geld, zahlen));
        // With up to three columns all must be filled; with four or more one may be missing, for
        // example 4 of 5.
        int noetig = m.Spalten.Count <= 3 ? m.Spalten.Count : m.Spalten.Count - 1;
        return passt >= noetig;
    }

    /// <summary>Steht eine Zahl (bei Geld ein Betrag) rechtsbündig an der Spalte?</summary>
    private static bool SpaltenPasst(double x, bool geld, List<TextWort> zahlen) =>
        zahlen.Any(w => Math.Abs(Rechts(w) - x) <= Toleranz && (!geld || Betrag(w.Text) is not null));

    /// <summary>
    /// A wider 12 pt window than Toleranz catches amounts near the column that did not quite fit
    /// it.
    /// </summary>
    private static bool NaheBetrag(Zeile z, Musterposition m) =>
        z.Woerter.Any(w => Math.Abs(Rechts(w) - m.BetragX) <= 12 && Betrag(w.Text) is not null);

    /// <summary>Liegt die Zeile in den eingerahmten Grenzen (Links/Rechts)?</summary>
    private static bool Innen(Zeile z, Musterposition m) =>
        z.Erstes.X >= m.Links && Rechts(z.Letztes) <= m.Rechts;

    /// <summary>Der Betrag rechtsbündig an der Betragsspalte (± Toleranz).</summary>
    private static decimal? BetragIn(Zeile z, Musterposition m)
    {
        foreach (TextWort w in z.Woerter)
        {
            if (Math.Abs(Rechts(w) - m.BetragX) <= Toleranz && Betrag(w.Text) is { } b)
            {
                return b;
            }
        }

        return null;
    }

    /// <summary>
    /// Ist die Zeile <paramref name="j"/> ein weit abgesetzter Kopf: eine Nummer der gemerkten Art an der
    /// Kopfspalte, ohne Betrag, höchstens <see cref="KopfAbstandFaktor"/> Zeilenabstände über der Zeile darunter?
    /// </summary>
    private static bool WeitAbgesetzterKopf(List<Zeile> l, Musterposition m, int j, Zeile darunter)
    {
        if (NummernArt(m.StartForm) is not { } art)
        {
            return false;
        }

        Zeile z = l[j];
        return z.Woerter.Count >= 2 && !HatBetrag(z)
            && NummernArt(z.Erstes.Text) == art
            && Math.Abs(z.Erstes.X - (m.KopfX ?? m.StartX)) <= Toleranz
            && z.Y - darunter.Y <= m.Abstand * KopfAbstandFaktor;
    }

    /// <summary>
    /// Der Kopf über dem Seitenwechsel: steht der Kopf einer Position noch auf der vorigen Seite, so wird
    /// er mit seinen Folgezeilen vor die Zeilen der Position gesetzt.
    /// </summary>
    private static List<int> UeberDenSeitenwechsel(List<Zeile> l, Musterposition m, List<int> liste,
        int anker, int vorigerAnker)
    {
        if (m.KopfX is not { } kopf)
        {
            return liste;  // ohne Kopfspalte nichts zu ergänzen
        }

        // The search starts above the earliest line collected so far, or above the amount line if
        // none was collected.
        int anfang = liste.Count > 0 ? liste[0] : anker;
        int danach = l[anker].Seite - 1;
        int kopfIdx = -1;
        // Only lines after the previous item's anchor and not before the previous page are
        // searched, so a head of an earlier item is never taken.
        for (int j = anfang - 1; j > vorigerAnker && l[j].Seite >= danach; j--)
        {
            if (l[j].Seite == danach && Math.Abs(l[j].Erstes.X - kopf) <= Toleranz)
            {
                kopfIdx = j;
                break;
            }
        }

        if (kopfIdx < 0 || !l[kopfIdx].Erstes.Text.Any(char.IsDigit) || HatBetrag(l[kopfIdx])
            || !Innen(l[kopfIdx], m)
            || (liste.Count > 0 && Math.Abs(l[liste[0]].Erstes.X - kopf) <= Toleranz
                               && l[liste[0]].Erstes.Text.Any(char.IsDigit)))
        {
            return liste;  // kein Kopf oder schon oben eingefangen
        }

        List<int> ergaenzt = [kopfIdx];
        for (int k = kopfIdx + 1;
             k < l.Count && l[k].Seite == danach && l[k - 1].Y - l[k].Y <= m.Abstand
                         && Innen(l[k], m) && !HatBetrag(l[k]) && Math.Abs(l[k].Erstes.X - kopf) > Toleranz;
             k++)
        {
            ergaenzt.Add(k);
        }

        // Head-column lines already in the list are dropped so the head found on the previous page
        // is not joined with a second one.
        return [.. ergaenzt.Concat(liste.Where(i => Math.Abs(l[i].Erstes.X - kopf) > Toleranz))];
    }

    private static List<Treffer> LeseA(List<Zeile> l, Musterposition m)
    {
        // LeseA: every line whose numbers fit the pattern's columns is an amount line.
        List<bool> passt = [.. l.Select(z => SpaltenPassen(z, m))];
        List<int> ausRahmen = [];
        for (int i = 0; i < l.Count; i++)
        {
            if (passt[i])
            {
                ausRahmen.Add(i);
            }
            else if (ausRahmen.Count > 0 && NaheBetrag(l[i], m) && passt.IndexOf(true, i + 1) is var nd && (nd < 0 || l[nd].Seite == l[ausRahmen[^1]].Seite))
            {
                break;
            }
        }

        List<List<int>> liste = [];
        for (int j = 0; j < ausRahmen.Count; j++)
        {
            int c = ausRahmen[j];
            List<int> r = [];
            if (m.TextOben)
            {
                int f = j > 0 ? ausRahmen[j - 1] : -1;
                // Text above is collected up the page, not past the previous amount line, and
                // limited to the example's count of lines above when the item also has text below.
                for (int i = c - 1; i > f && l[i].Seite == l[c].Seite && Innen(l[i], m) && (!m.TextUnten || r.Count < m.ZeilenOben); i--)
                {
                    // A gap wider than the spacing ends the item unless the line is a distant
                    // head, which is taken and then ends the search.
                    bool abgesetzt = l[i].Y - l[i + 1].Y > m.Abstand;
                    if (abgesetzt && !WeitAbgesetzterKopf(l, m, i, l[i + 1]))
                    {
                        break;
                    }

                    r.Insert(0, i);
                    if (abgesetzt || (m.KopfX is { } k && Math.Abs(l[i].Erstes.X - k) <= Toleranz))
                    {
                        break;
                    }
                }

                r = UeberDenSeitenwechsel(l, m, r, c, j > 0 ? ausRahmen[j - 1] : -1);
            }

            liste.Add(r);
        }

        List<Treffer> treffer = [];
        for (int j = 0; j < ausRahmen.Count; j++)
        {
            int c = ausRahmen[j];
            List<int> p = [.. liste[j], c];
            if (m.TextUnten)
            {
                // Text below stops where the next item's first text line, or its amount line,
                // begins.
                int folg = j + 1 < ausRahmen.Count ? liste[j + 1].Count > 0 ? liste[j + 1][0] : ausRahmen[j + 1] : l.Count;
                for (int i = c + 1; i < folg && l[i].Seite == l[c].Seite && l[i - 1].Y - l[i].Y <= m.Abstand && Innen(l[i], m); i++)
                {
                    p.Add(i);
                }
            }

            // The value is non-null because SpaltenPassen has already required an amount at the
            // amount column.
            treffer.Add(new Treffer(p, c, BetragIn(l[c], m)!.Value));
        }

        return treffer;
    }

    /// <summary>
    /// Die Lesart nach den Positionsanfängen: jede Zeile, die an der Startposition wie das Muster beginnt,
    /// öffnet eine Position; ihr folgt der Betrag (mit Label an der Labelzeile), danach die Textzeilen.
    /// </summary>
    private static List<Treffer> LeseB(List<Zeile> l, Musterposition m)
    {
        List<int> anfang = [.. Enumerable.Range(0, l.Count)
            .Where(i => Math.Abs(l[i].Erstes.X - m.StartX) <= Toleranz && BeginntWie(l[i].Erstes.Text, m))];
        List<Treffer> treffer = [];
        for (int j = 0; j < anfang.Count; j++)
        {
            int c = anfang[j];
            // Each item reaches up to the next start line, or to the end.
            int folg = j + 1 < anfang.Count ? anfang[j + 1] : l.Count;
            decimal? betrag = null;
            int bz = c;
            if (m.BetragsLabel is not null)
            {
                for (int i = c; i < folg; i++)
                {
                    if (l[i].Erstes.Text.Trim() == m.BetragsLabel && BetragIn(l[i], m) is { } b)
                    {
                        betrag = b;
                        bz = i;
                        break;
                    }
                }
            }
            else
            {
                // Without a label the amount is looked for only in the start line, unless the
                // example had text above the amount, in which case the whole item is searched.
                for (int i = c; i < (m.TextOben ? folg : c + 1) && betrag is null; i++)
                {
                    betrag = BetragIn(l[i], m);
                    bz = i;
                }
            }

            if (betrag is not null)
            {
                List<int> zeilen = [.. Enumerable.Range(c, bz - c + 1)];
                // Text after the amount continues on the same page, within the spacing, inside the
                // frame and until the next line with an amount.
                for (int i = bz + 1; i < folg && l[i].Seite == l[i - 1].Seite && l[i - 1].Y - l[i].Y <= m.Abstand && Innen(l[i], m) && !HatBetrag(l[i]); i++)
                {
                    zeilen.Add(i);
                }

                treffer.Add(new Treffer(zeilen, bz, betrag.Value));
            }
        }

        return treffer;
    }

    /// <summary>Steht nach der letzten Position ein Betrag, der der Summe aller Positionen gleicht?</summary>
    private static bool GehtAuf(List<Zeile> l, List<Treffer> treffer)
    {
        if (treffer.Count == 0)
        {
            return false;
        }

        // Absolute values are compared, so a total printed with or without a sign matches; 0.011
        // allows rounding by one cent.
        decimal b = Math.Abs(treffer.Sum(t => t.Betrag));
        List<int> letzt = treffer[^1].Zeilen;
        // Only lines after the last item are searched, where a total is expected.
        for (int j = letzt[^1] + 1; j < l.Count; j++)
        {
            foreach (TextWort w in l[j].Woerter)
            {
                if (Betrag(w.Text) is { } k && Math.Abs(Math.Abs(k) - b) <= 0.011m)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static (double X, int Anzahl)? Haeufung(List<double> xs, double toleranz = 3)
    {
        if (xs.Count == 0)
        {
            return null;
        }

        double beste = xs[0];
        int trefferZahl = -1;
        foreach (double x in xs)
        {
            // The position with the most neighbours within the tolerance wins; ties keep the
            // first; the result is the mean of that cluster and its size.
            int a = xs.Count(y => Math.Abs(x - y) <= toleranz);
            if (a > trefferZahl)
            {
                beste = x;
                trefferZahl = a;
            }
        }

        List<double> cluster = [.. xs.Where(y => Math.Abs(beste - y) <= toleranz)];
        return (cluster.Average(), cluster.Count);
    }

    /// <summary>Richtet das Muster auf diese Seiten aus: die Spalten auf die häufigsten Lagen der Beträge und Zahlen.</summary>
    private static Musterposition Ausrichten(Musterposition muster, List<Zeile> l)
    {
        int n = muster.Spalten.Count;
        List<double> erneut = [];
        List<double> erster = [];
        List<double> kopfStarts = [];
        foreach (Zeile z in l)
        {
            List<TextWort> zahlen = [.. z.Woerter.Where(IstDezimal)];
            // A line counts when its last decimal is an amount and it has at least one fewer
            // decimal than the pattern has columns.
            if (zahlen.Count > 0 && Betrag(zahlen[^1].Text) is not null && zahlen.Count >= Math.Max(1, n - 1))
            {
                erneut.Add(Rechts(zahlen[^1]));
                erster.Add(Rechts(zahlen[0]));
            }

            if (BeginntWie(z.Erstes.Text, muster))
            {
                kopfStarts.Add(z.Erstes.X);
            }
        }

        Musterposition neu = muster.Kopie();
        double a1 = 0;

        if (Haeufung(erneut) is var (a, _))
        {
            a1 = a;
            double a0 = muster.BetragX;
            double b0 = n > 0 ? muster.Spalten.Min(s => s.X) : a0;
            double? b = Haeufung(erster) is var (bm, _) && n >= 2 ? bm : null;
            // With two far-apart anchors on both sides the columns are scaled between the first
            // column and the amount; otherwise they are just shifted by the amount column's move.
            Func<double, double> abb = b is { } bf && Math.Abs(a0 - b0) > 20 && Math.Abs(a1 - bf) > 20
                ? x => bf + (x - b0) * (a1 - bf) / (a0 - b0)
                : x => x + (a1 - a0);
            neu.BetragX = abb(muster.BetragX);
            foreach (MusterSpalte s in neu.Spalten)
            {
                s.X = abb(s.X);
            }

            // The frame is widened by 8 pt more on each side after mapping, to absorb scaling
            // error.
            neu.Links = abb(muster.Links + Toleranz) - Toleranz - 8;
            neu.Rechts = abb(muster.Rechts - Toleranz) + Toleranz + 8;
            if (muster.KopfX is { } k1)
            {
                neu.KopfX = abb(k1);
            }

            neu.StartX = abb(muster.StartX);
        }

        // Each column then snaps to the densest decimal cluster within 15 pt of where it landed.
        List<double> alle = [.. l.SelectMany(z => z.Woerter).Where(IstDezimal).Select(Rechts)];
        double SpalteAus(double x)
        {
            (double X, int)? cluster = Haeufung([.. alle.Where(y => Math.Abs(y - x) <= 15)]);
            return cluster?.X ?? x;
        }

        foreach (MusterSpalte s in neu.Spalten)
        {
            s.X = SpalteAus(s.X);
        }

        neu.BetragX = SpalteAus(neu.BetragX);

        // Startposition und Kopf rücken auf die häufigste Startposition der Zeilen, die wie das Muster beginnen.
        if (Haeufung(kopfStarts) is var (ks, _))
        {
            // Start and head move only when the cluster lies within 25 pt, so an unrelated column
            // cannot pull them away.
            if (Math.Abs(ks - neu.StartX) <= 25)
            {
                neu.StartX = ks;
            }

            if (neu.KopfX is { } k && Math.Abs(ks - k) <= 25)
            {
                neu.KopfX = ks;
            }
        }

        return neu;
    }

    private static decimal? Zahlwert(string text)
    {
        // A trailing minus is removed, so quantities are read without it; the sign comes from the
        // amount.
        string t = text.Trim().TrimEnd('-');
        if (Betrag(t) is { } b)
        {
            return b;
        }

        // Plain numbers may use a comma or a dot as decimal mark; "110,000" is read as 110.
        if (Regex.IsMatch(t, @"^\d+(?:[.,]\d{1,4})?$"))
        {
            return decimal.Parse(t.Replace(',', '.'), CultureInfo.InvariantCulture);
        }

        // Dotted thousands with a comma decimal, such as "1.234,5", are parsed with German number
        // rules.
        if (Regex.IsMatch(t, @"^\d{1,3}(?:\.\d{3})+(?:,\d+)?$"))
        {
            return decimal.Parse(t, CultureInfo.GetCultureInfo("de-DE"));
        }

        return null;
    }

    /// <summary>Zwei Zahlen vor dem Betrag, deren Produkt den Betrag ergibt (Menge × Preis).</summary>
    private static (decimal Menge, decimal Preis, TextWort? Zahl) MengeUndPreis(List<TextWort> zahlen,
        decimal betrag)
    {
        for (int i = 0; i < zahlen.Count; i++)
        {
            for (int j = i + 1; j < zahlen.Count; j++)
            {
                if (Zahlwert(zahlen[i].Text) is { } a && Zahlwert(zahlen[j].Text) is { } b
                    && (a != 0 || betrag == 0)
                    && Math.Abs(Math.Round(a * b, 2) - Math.Abs(betrag)) <= 0.02m)
                {
                    // A negative amount gives the quantity the sign, so the price stays positive.
                    return (betrag < 0 ? -a : a, b, zahlen[i]);
                }
            }
        }

        // Without a fitting pair the item is quantity 1 at the amount.
        return (1, betrag, null);
    }

    /// <summary>Baut aus jedem Treffer eine Position mit Nummer, Text, Menge, Preis und Steuersatz.</summary>
    private static List<RechnungsExtraktor.PositionsZeile> Baue(List<Zeile> l, List<Treffer> treffer,
        Musterposition m, bool positionLangtext)
    {
        List<RechnungsExtraktor.PositionsZeile> ergebnis = [];
        for (int j = 0; j < treffer.Count; j++)
        {
            Treffer t = treffer[j];
            Zeile erste = l[t.Zeilen[0]];
            string? nummer = null;
            List<List<TextWort>> zeilenWorte = [.. t.Zeilen.Select(i => l[i].Woerter.ToList())];
            // Das erste Wort der ersten Zeile ist die Positionsnummer, wenn es wie eine aussieht.
            string zusatzPr = zeilenWorte[0][0].Text.Trim();
            if (zeilenWorte[0].Count > 1 && (RechnungsExtraktor.IstPositionsPraefixNummer(zusatzPr)
                    || PosNummer.IsMatch(zusatzPr)))
            {
                // A "Pos 12" prefix yields just its digits as the number.
                nummer = PosNummer.IsMatch(zusatzPr) ? Regex.Match(zusatzPr, @"\d+").Value : zusatzPr;
                zeilenWorte[0].RemoveAt(0);
            }

            TextWort betragsWort = l[t.BetragsZeile].Woerter.Where(w => Betrag(w.Text) == t.Betrag).MaxBy(Rechts)!;
            int betragsIndex = t.Zeilen.IndexOf(t.BetragsZeile);
            List<TextWort> zeile = zeilenWorte[betragsIndex];
            // A number directly followed by a lone "%" is a tax rate and is kept out of the
            // quantity and price search.
            List<TextWort> zahlen = [.. zeile.Where((w, i) => !ReferenceEquals(w, betragsWort) && IstZahl(w.Text)
                && (i + 1 >= zeile.Count || zeile[i + 1].Text.Trim() != "%"))];
            (decimal menge, decimal preis, TextWort? zahl) = MengeUndPreis(zahlen, t.Betrag);
            decimal? steuersatz = RechnungsExtraktor.SteuersatzInZeile(
                [.. zeile.Where(w => zahl is null || w.X > zahl.X)]);
            // Text on the amount line ends where the first value begins; with no value the whole
            // line is text.
            double wertBeginn = zeile.Where(w => ReferenceEquals(w, zahl) || ReferenceEquals(w, betragsWort) || (IstDezimal(w) && m.Spalten
                    .Any(s => Math.Abs(Rechts(w) - s.X) <= Toleranz))).Select(w => w.X)
                .DefaultIfEmpty(double.MaxValue).Min();
            List<string> teile = [.. zeilenWorte
                .Select((ws, i) => string.Join(" ", ws
                    .Where(w => !IstDezimal(w) && Betrag(w.Text) is null
                        && (i != betragsIndex || w.X < wertBeginn))
                    .Select(w => w.Text.Trim()).Where(s => s.Length > 0)))
                .Where(s => s.Any(char.IsLetter))];
            string text = teile.Count > 0 ? teile[0] : string.Empty;
            string langtext = positionLangtext && teile.Count > 1 ? string.Join("\n", teile.Skip(1)) : string.Empty;

            // Without a read number the item gets its running index starting at 1; the last flag
            // says whether the number was read.
            ergebnis.Add(new RechnungsExtraktor.PositionsZeile(nummer ?? (j + 1).ToString(CultureInfo.InvariantCulture), text, langtext,
                menge, preis, t.Betrag, erste.Seite, erste.Erstes.X, l[t.BetragsZeile].Y, nummer is not null)
            {
                PreisGelesen = zahl is not null,
                Steuersatz = steuersatz,
            });
        }

        return ergebnis;
    }

    private static readonly Regex PosNummer = new(@"^Pos\.?\s?\d+$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private sealed record Zeile(int Seite, double Y, double Mitte, List<TextWort> Woerter)
    {
        public TextWort Erstes => Woerter[0];
        public TextWort Letztes => Woerter[^1];
    }

    private sealed record Treffer(List<int> Zeilen, int BetragsZeile, decimal Betrag);
}
