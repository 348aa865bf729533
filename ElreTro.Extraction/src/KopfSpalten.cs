/*
 * Turns the text rows of a printed PDF page into column bands for an invoice item table, working
 * from the table's header row and the value rows beneath it. Zerlege is the strict path: it
 * returns bands only if it finds a total column and the value rows back it up, and otherwise null.
 * WieGedruckt is the lenient path: it returns a draft with notes and proposals to split columns.
 * Both paths pick header rows with KopfZeilen, build column titles with Gruppen, place each
 * boundary with Grenze where the fewest value words are cut, and map lexicon roles to type strings
 * with Rolle. Roles are kept in a string list parallel to the band list, so every insert or
 * removal has to touch both lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Liest die Kopfzeile tabellenförmiger Druck-PDFs und leitet daraus die Spaltenbänder der
/// Positionstabelle ab. Die Grenzen zwischen den Spalten liegen dort, wo die Wertzeilen darunter
/// am wenigsten Wörter schneiden; die Bedeutung einer Spalte kommt aus dem Lexikon der Kopftitel.
/// </summary>
public static class KopfSpalten
{
    /// <summary>Der Wortabstand (relativ zur Zeilenhöhe), von dem aufwärts eine neue Spalte beginnt.</summary>
    private const double WortAbstand = 0.6;

    /// <summary>Wie viele Zeilen ober- und unterhalb nach einem besseren Kopf gesucht wird.</summary>
    private const int KopfSuche = 4;

    /// <summary>
    /// Die Spaltenbänder einer Tabelle, die unter dieser Kopfzeile beginnt; <c>null</c>, wenn
    /// der Kopf die Spalten nicht trägt.
    /// </summary>
    public static System.Collections.Generic.List<SpaltenBand> Zerlege(
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<TextWort>> zeilen, int kopf, int ende)
    {
        // kopf must be a valid row and at least one row must follow it, because ende is an
        // exclusive index into zeilen. For example, kopf 5 needs ende of at least 7.
        if (kopf < 0 || ende <= kopf + 1 || ende > zeilen.Count)
        {
            return null;
        }

        // The header can gain at most one row directly above kopf and one directly below it.
        var kopfZeilen = KopfZeilen(zeilen, kopf, ende);
        var gruppen = Gruppen(zeilen, kopfZeilen);
        // A header with fewer than three column titles is treated as not being a table header.
        if (gruppen.Count < 3)
        {
            return null;
        }

        // Die Zeilen darunter, die mindestens einen Geldbetrag tragen.
        var firstData = 1 + System.Linq.Enumerable.Max(kopfZeilen);
        // Value rows start after the lowest header row and stop before ende. A row counts only if
        // at least one of its cleaned words is a money value, so rows of plain text do not affect
        // the boundaries.
        var datenZeilen = System.Linq.Enumerable.Range(firstData, System.Math.Max(0, ende - firstData))
            .Select(i => Sauber(zeilen[i]))
            .Where(z => z.Any(w => IstGeld(w.Text)))
            .ToList();
        // Without money rows there is nothing to place boundaries against, so the strict path
        // gives up.
        if (datenZeilen.Count == 0)
        {
            return null;
        }
        // All words of the value rows, flattened. They are used both for the boundary search and
        // for the outer edges of the first and last band.
        var werteWoerter = datenZeilen.SelectMany(z => z).ToList();
        var grenzen = new System.Collections.Generic.List<double>();
        // There is one boundary per neighbouring pair of titles. It is searched between the right
        // end of the left title and the left end of the right title.
        for (var k = 0; k + 1 < gruppen.Count; k++)
        {
            grenzen.Add(Grenze(gruppen[k].Bis, gruppen[k + 1].Von, werteWoerter));
        }

        var baender = new System.Collections.Generic.List<SpaltenBand>();
        var rollen = new System.Collections.Generic.List<string>();
        for (var k = 0; k < gruppen.Count; k++)
        {
            // Outer edges sit 2 units beyond the farthest title or value word; inner edges are the
            // boundaries. All edges are rounded to one decimal. Example: first title at 40 and
            // leftmost value word at 38 give Von = 36.
            baender.Add(new SpaltenBand
            {
                Von = System.Math.Round(k == 0 ? System.Math.Min(gruppen[0].Von, werteWoerter.Min(w => w.X)) - 2 : grenzen[k - 1], 1),
                Bis = System.Math.Round(k == gruppen.Count - 1 ? System.Math.Max(gruppen[^1].Bis, werteWoerter.Max(w => w.X + w.Breite)) + 2 : grenzen[k], 1),
                Titel = gruppen[k].Titel,
            });
            // Index k of rollen always describes band k. The lexicon role of the whole joined
            // title decides the role.
            rollen.Add(Rolle(LabelLexikon.Aktuell.SpaltenRolle(gruppen[k].Titel)));
        }

        // Mehrere Betragsspalten: nur eine bleibt der Betrag.
        WaehleBetrag(zeilen, baender, rollen, datenZeilen);
        // WaehleBetrag leaves at most one Gesamt. If the lexicon produced none at all, the strict
        // path returns null.
        if (!rollen.Contains("Gesamt"))
        {
            return null;
        }

        // Ohne Bezeichnung nimmt die breiteste unbekannte Spalte mit Text ihren Platz ein.
        if (!rollen.Contains("Bezeichnung"))
        {
            // Candidates are unknown columns holding at least one value word with three or more
            // letters, counted by the word's centre. The widest one wins, and -1 marks that there
            // is none.
            var art = System.Linq.Enumerable.Range(0, baender.Count)
                .Where(i => rollen[i] == "Ignorieren" && werteWoerter.Any(w =>
                {
                    var mitte = Mitte(w);
                    return mitte >= baender[i].Von && mitte <= baender[i].Bis && w.Text.Count(char.IsLetter) >= 3;
                }))
                .OrderByDescending(i => baender[i].Bis - baender[i].Von)
                .DefaultIfEmpty(-1)
                .First();
            // A table without any text column is rejected.
            if (art < 0)
            {
                return null;
            }
            rollen[art] = "Bezeichnung";
            // Unbekannte Spalten links davon gehören mit zur Bezeichnung.
            var von = art;
            // Walks left over neighbouring unknown columns so that they can be merged into the
            // description.
            while (von > 0 && rollen[von - 1] == "Ignorieren")
            {
                von--;
            }
            if (von < art)
            {
                // The merged band takes the left edge of the first merged column, and its titles
                // are joined in order. The absorbed columns are then removed from both lists.
                // Example: art 3 and von 1 remove bands 1 and 2, so the description ends up at
                // index 1.
                baender[art].Von = baender[von].Von;
                baender[art].Titel = string.Join(" ", baender.Skip(von).Take(art - von + 1).Select(b => b.Titel));
                baender.RemoveRange(von, art - von);
                rollen.RemoveRange(von, art - von);
            }
        }
        // Mehrere Bezeichnungsspalten: die textreichste bleibt, eine überwiegend numerische
        // wird Artikelnummer, die übrigen werden nicht gelesen.
        var bezeichnungNummern = System.Linq.Enumerable.Range(0, rollen.Count)
            .Where(i => rollen[i] == "Bezeichnung").ToList();
        if (bezeichnungNummern.Count > 1)
        {
            // Collects, for each description column, the value words whose centre falls inside its
            // band.
            var imBand = bezeichnungNummern.ToDictionary(i => i, i => werteWoerter
                .Where(w => Mitte(w) >= baender[i].Von && Mitte(w) <= baender[i].Bis).ToList());
            // The column with the most letters stays the description. On equal counts the lower
            // index wins, because the sort is stable.
            var text = bezeichnungNummern.OrderByDescending(i => imBand[i].Sum(w => w.Text.Count(char.IsLetter))).First();
            foreach (var i in bezeichnungNummern.Where(i => i != text))
            {
                // At most one column is converted, and only if there is no article number yet and
                // more than half of its words contain a digit. Example: 3 of 5 words gives 6 > 5,
                // so it becomes Artikelnummer. Any other column is ignored.
                rollen[i] = !rollen.Contains("Artikelnummer") && imBand[i].Count > 0
                    && imBand[i].Count(w => w.Text.Any(char.IsDigit)) * 2 > imBand[i].Count
                    ? "Artikelnummer" : "Ignorieren";
            }
        }
        // Jede Art nur einmal.
        var bekannt = new System.Collections.Generic.HashSet<string>();
        // The first column from the left keeps a role; later columns with the same role become
        // Ignorieren.
        for (var i = 0; i < rollen.Count; i++)
        {
            if (rollen[i] != "Ignorieren" && !bekannt.Add(rollen[i]))
            {
                rollen[i] = "Ignorieren";
            }
        }
        // Eine Steuersatzspalte, die überwiegend keine Sätze enthält, wird nicht gelesen.
        for (var i = 0; i < baender.Count; i++)
        {
            // Only words containing a digit count. If more than half of them are not tax rates,
            // the column is dropped. Example: 3 of 4 gives 6 > 4.
            if (rollen[i] == "UstSatz")
            {
                var satz = werteWoerter.Where(w => Mitte(w) >= baender[i].Von && Mitte(w) <= baender[i].Bis
                    && w.Text.Any(char.IsDigit)).ToList();
                if (satz.Count(w => !IstSatz(w.Text)) * 2 > satz.Count)
                {
                    rollen[i] = "Ignorieren";
                }
            }
        }
        // Betrags-, Preis- und Mengenspalten müssen in der Mehrzahl der Zeilen einen Wert tragen.
        for (var i = 0; i < baender.Count; i++)
        {
            // A quantity column needs a digit in the row, while total and price columns need a
            // money value. Hitting exactly half of the rows or fewer rejects the whole result.
            // Example: 5 of 10 rows gives 10 <= 10, so null.
            if (rollen[i] is "Gesamt" or "Einzelpreis" or "Menge"
                && datenZeilen.Count(z => z.Any(w => Mitte(w) >= baender[i].Von && Mitte(w) <= baender[i].Bis
                    && (rollen[i] == "Menge" ? w.Text.Any(char.IsDigit) : IstGeld(w.Text)))) * 2 <= datenZeilen.Count)
            {
                return null;
            }
        }
        for (var i = 0; i < baender.Count; i++)
        {
            // NeuerName is given only the bands before i. Names are therefore assigned in
            // left-to-right order.
            baender[i].Name = TabellenAnpassung.NeuerName(System.Linq.Enumerable.Take(baender, i), rollen[i]);
        }
        return baender;
    }

    /// <summary>Der Spaltentyp zur Rolle aus dem Lexikon.</summary>
    public static string Rolle(LexikonRolle rolle)
    {
        // Any role not listed, including LexikonRolle.Keine, maps to "Ignorieren", the type that
        // is not read.
        switch (rolle)
        {
            case LexikonRolle.Pos:
                return "Pos";
            case LexikonRolle.Artikelnummer:
                return "Artikelnummer";
            case LexikonRolle.Bezeichnung:
                return "Bezeichnung";
            case LexikonRolle.Menge:
                return "Menge";
            case LexikonRolle.Einheit:
                return "Einheit";
            case LexikonRolle.Einzelpreis:
                return "Einzelpreis";
            case LexikonRolle.RabattProzent:
                return "RabattProzent";
            case LexikonRolle.RabattBetrag:
                return "RabattBetrag";
            case LexikonRolle.UstSatz:
                return "UstSatz";
            case LexikonRolle.Gesamt:
                return "Gesamt";
            default:
                return "Ignorieren";
        }
    }

    /// <summary>Die Titel des Kopfes mit ihren waagerechten Grenzen.</summary>
    public static IReadOnlyList<(double Von, double Bis, string Titel)> KopfTitel(
        IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende)
    {
        // Only kopf is checked here. ende is clamped to the row count, and for ende <= kopf the
        // header is just the row at kopf.
        if (kopf < 0 || kopf >= zeilen.Count)
        {
            return Array.Empty<(double, double, string)>();
        }
        return Gruppen(zeilen, KopfZeilen(zeilen, kopf, Math.Min(ende, zeilen.Count)))
            .Select(g => (g.Von, g.Bis, g.Titel))
            .ToList();
    }

    /// <summary>
    /// Bei mehreren Betragsspalten gilt die, deren Summe zur Nettosumme des Belegs passt; unter
    /// mehreren eine mit „netto“ im Titel, sonst die rechteste.
    /// </summary>
    private static void WaehleBetrag(IReadOnlyList<List<TextWort>> zeilen, List<SpaltenBand> baender,
        List<string> rollen, List<List<TextWort>> werte)
    {
        // A single total column, or none, needs no choice.
        var kandidaten = Enumerable.Range(0, rollen.Count).Where(i => rollen[i] == "Gesamt").ToList();
        if (kandidaten.Count < 2)
        {
            return;
        }
        // Takes the net totals found in the summary block of the whole document.
        var netto = SummenBlockErkenner.Erkenne(zeilen)
            .Where(e => e.Rolle == RegionRolle.NettoSumme)
            .Select(e => e.Wert)
            .ToList();

        // Adds up the money words whose centre falls inside the band. A trailing minus is stripped
        // before parsing and makes the value negative; words that do not parse add 0.
        decimal Summe(SpaltenBand b) => werte.SelectMany(z => z)
            .Where(w => Mitte(w) >= b.Von && Mitte(w) <= b.Bis && IstGeld(w.Text))
            .Sum(w => RechnungsExtraktor.TryParseDezimal(w.Text.Trim().TrimEnd('-'), out var wert)
                ? (w.Text.Trim().EndsWith('-') ? -wert : wert)
                : 0m);

        // A column fits if its sum is within 0.02 of any net total. If no column fits, all
        // candidates stay in the choice.
        var passend = kandidaten.Where(i => netto.Any(n => Math.Abs(Summe(baender[i]) - n) <= 0.02m)).ToList();
        var auswahl = passend.Count > 0 ? passend : kandidaten;
        // Picks the last chosen column whose title contains "netto", ignoring case, and otherwise
        // the last chosen column. Bands are ordered by Von, so this is the rightmost one.
        var betrag = auswahl
            .Where(i => baender[i].Titel.Contains("netto", StringComparison.OrdinalIgnoreCase))
            .DefaultIfEmpty(auswahl[^1])
            .Last();
        // Every other total candidate is set to not be read.
        foreach (var i in kandidaten)
        {
            if (i != betrag)
            {
                rollen[i] = "Ignorieren";
            }
        }
    }

    /// <summary>
    /// Die Zeilen des Kopfes: die Kopfzeile selbst und direkt anschließende Titelzeilen ohne
    /// Zahlen (außer Prozentangaben) auf derselben Seite.
    /// </summary>
    private static List<int> KopfZeilen(IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende)
    {
        // The header row itself is always part of the result, even when it is empty.
        var reihen = new System.Collections.Generic.List<int> { kopf };
        var zeile = Sauber(zeilen[kopf]);
        if (zeile.Count == 0)
        {
            return reihen;
        }
        // Page, median word height and horizontal span of the header row and the rows below it
        // form the frame that any additional header row must fit into.
        var seite = zeile[0].Seite;
        var höhe = Hoehe(zeile);
        // Words on the header's page from kopf up to ende; at least the row at kopf is always
        // included. The span is then widened by 20 units on each side.
        var rand = System.Linq.Enumerable.Where(System.Linq.Enumerable.SelectMany(System.Linq.Enumerable.Range(kopf, System.Math.Max(1, ende - kopf)), i => Sauber(zeilen[i])), w => w.Seite == seite).ToList();
        var links = System.Linq.Enumerable.Min(rand, w => w.X) - 20;
        var rechts = System.Linq.Enumerable.Max(rand, w => w.X + w.Breite) + 20;
        var bezugY = System.Linq.Enumerable.Average(zeile, w => w.Y);
        // A neighbour qualifies if it lies inside [0, ende), is not empty, lies on the same page
        // within the widened span, has a mean Y within 1.8 word heights of the header's mean Y,
        // and has no digits except in words that contain '%'.
        bool Eintrag(int i, double bezugY)
        {
            if (i < 0 || i >= ende)
            {
                return false;
            }
            var w = Sauber(zeilen[i]);
            return w.Count > 0 && w.All(t => t.Seite == seite && t.X >= links && t.X + t.Breite <= rechts)
                && System.Math.Abs(System.Linq.Enumerable.Average(w, t => t.Y) - bezugY) <= 1.8 * höhe
                && w.All(t => !t.Text.Any(char.IsDigit) || t.Text.Contains('%'));
        }
        if (Eintrag(kopf + 1, bezugY))
        {
            reihen.Add(kopf + 1);
        }
        // The row above is inserted at the front, so the list stays in row order.
        if (Eintrag(kopf - 1, bezugY))
        {
            reihen.Insert(0, kopf - 1);
        }
        return reihen;
    }

    /// <summary>
    /// Die erste Zeile des Kopfes: bis zu zwei Zeilen über der Kopfzeile gehören dazu, wenn sie
    /// dicht darüber auf derselben Seite stehen, keine Zahlen tragen und den Kopf fortsetzen.
    /// </summary>
    internal static int KopfAnfang(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<TextWort>> zeilen, int kopf)
    {
        // The first row and out-of-range indexes are returned unchanged.
        if (kopf <= 0 || kopf >= zeilen.Count)
        {
            return kopf;
        }
        var zeile = Sauber(zeilen[kopf]);
        if (zeile.Count == 0)
        {
            return kopf;
        }
        var seite = zeile[0].Seite;
        var höhe = Hoehe(zeile);
        var anf = kopf;
        // Checks at most two rows above kopf and stops at the first one that fails.
        for (var i = kopf - 1; i >= System.Math.Max(0, kopf - 2); i--)
        {
            var t = Sauber(zeilen[i]);
            var u = Sauber(zeilen[i + 1]);
            if (t.Count == 0)
            {
                break;
            }
            if (t.Any(w => w.Seite != seite))
            {
                break;
            }
            // Each row is compared with the row directly below it, not with kopf. The step is cut
            // off when the upper row's mean Y exceeds the lower row's by more than 1.8 times the
            // header's median height.
            if (System.Linq.Enumerable.Average(t, w => w.Y) - System.Linq.Enumerable.Average(u, w => w.Y) > 1.8 * höhe)
            {
                break;
            }
            // Digits are only allowed in words containing '%'. The row must also pass
            // IstKopfFortsetzung against the header row.
            if (t.Any(w => w.Text.Any(char.IsDigit) && !w.Text.Contains('%')) || !IstKopfFortsetzung(t, zeile))
            {
                break;
            }
            anf = i;
        }
        return anf;
    }

    /// <summary>
    /// Cleans each chosen header row and groups them together.
    /// </summary>
    private static System.Collections.Generic.List<KopfSpalten.Gruppe> Gruppen(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<TextWort>> zeilen, System.Collections.Generic.List<int> kopfZeilen)
        => Gruppen([.. kopfZeilen.Select(i => Sauber(zeilen[i]))]);

    /// <summary>
    /// Spaltengruppen aus den Kopfzeilen: Die Zeile mit den meisten Titeln gibt die Spalten vor,
    /// die Titel der übrigen Zeilen schließen sich der Spalte an, mit der sie sich überlappen.
    /// </summary>
    private static System.Collections.Generic.List<Gruppe> Gruppen(System.Collections.Generic.List<System.Collections.Generic.List<TextWort>> reihen)
    {
        // Empty rows are dropped. Rows are sorted by descending mean Y, and each row is split into
        // its own titled spans.
        var jeReihe = reihen.Where(r => r.Count > 0).OrderByDescending(r => r.Average(w => w.Y))
            .Select(ZeilenGruppen).ToList();
        if (jeReihe.Count == 0)
        {
            return [];
        }
        // The row with the most spans becomes the main row. On equal counts the first one in the Y
        // order wins.
        int hauptreihe = System.Linq.Enumerable.First(System.Linq.Enumerable.Range(0, jeReihe.Count).OrderByDescending(i => jeReihe[i].Count));

        // Each span of the main row starts its own column part.
        var teile = jeReihe[hauptreihe].Select(an => new System.Collections.Generic.List<(int Reihe, (double Von, double Bis, string Titel) An)> { (hauptreihe, an) }).ToList();
        for (var r = 0; r < jeReihe.Count; r++)
        {
            if (r == hauptreihe)
            {
                continue;
            }
            foreach (var an in jeReihe[r])
            {
                // A span joins the part whose first span overlaps it the most. Overlap is min(Bis)
                // minus max(Von), and anything above -1 counts, so a gap of up to one unit still
                // joins. Example: 100–130 against 120–160 gives 10.
                var zielIndex = System.Linq.Enumerable.Range(0, teile.Count).Select(i => (i, Math.Min(an.Bis, teile[i][0].An.Bis) - Math.Max(an.Von, teile[i][0].An.Von)))
                    .Where(t => t.Item2 > -1).OrderByDescending(t => t.Item2).Select(t => t.Item1).DefaultIfEmpty(-1).First();
                if (zielIndex >= 0)
                {
                    teile[zielIndex].Add((r, an));
                }
                else
                {
                    // A span that joins no part starts a new column. Spans from later rows can
                    // then join this new column too.
                    teile.Add(new System.Collections.Generic.List<(int Reihe, (double Von, double Bis, string Titel) An)> { (r, an) });
                }
            }
        }
        return teile.Select(t =>
        {
            // Parts are joined row by row and then left to right. No space is added after a
            // trailing hyphen, so "Einzel-" followed by "preis" gives "Einzelpreis".
            var sortiert = t.OrderBy(x => x.Reihe).ThenBy(x => x.An.Von).ToList();
            var titel = sortiert[0].An.Titel;
            foreach (var x in sortiert.Skip(1))
            {
                titel += titel.EndsWith('-') ? x.An.Titel : " " + x.An.Titel;
            }
            // The column spans all of its parts. Teile records each text and whether it came from
            // the main row, and the result is sorted by Von.
            return new Gruppe(t.Min(x => x.An.Von), t.Max(x => x.An.Bis), titel)
            {
                Teile = [.. sortiert.Select(x => (x.An.Titel, x.Reihe == hauptreihe))],
            };
        }).OrderBy(g => g.Von).ToList();
    }

    /// <summary>
    /// Die Titel einer Kopfzeile: Wörter mit kleinem Abstand gehören zusammen, außer beide sind
    /// eigenständige Titel des Lexikons.
    /// </summary>
    private static System.Collections.Generic.List<(double Von, double Bis, string Titel)> ZeilenGruppen(System.Collections.Generic.List<TextWort> reihe)
    {
        var woerter = System.Linq.Enumerable.OrderBy(reihe, w => w.X).ToList();
        // The merge gap is 0.6 times the median word height. Example: height 10 gives a gap below
        // 6.
        var abstand = WortAbstand * Hoehe(woerter);
        var gruppen = new System.Collections.Generic.List<(double Von, double Bis, string Titel)>();
        TextWort vorher = null;
        foreach (var w in woerter)
        {
            // The first word always starts a group, because its gap counts as infinite.
            var luecke = gruppen.Count > 0 ? w.X - gruppen[^1].Bis : double.MaxValue;
            // A word is merged in one of three cases. First, the gap is below the limit, unless
            // both sides are separate lexicon titles (strict test). Second, the gap is at most
            // 1.15 character widths of the previous word, unless both sides are separate titles
            // (lenient test). Third, the word has no letters or digits and the gap is below three
            // times the limit.
            if (luecke < abstand && !EigeneTitel(gruppen[^1].Titel, w.Text, true)
                || vorher != null && luecke <= 1.15 * ZeichenBreite(vorher) && !EigeneTitel(gruppen[^1].Titel, w.Text, false)
                || luecke < 3 * abstand && !w.Text.Any(char.IsLetterOrDigit))
            {
                // The group grows to the right, and the trimmed word is appended after a space.
                gruppen[^1] = (gruppen[^1].Von, System.Math.Max(gruppen[^1].Bis, w.X + w.Breite), gruppen[^1].Titel + " " + w.Text.Trim());
            }
            else
            {
                gruppen.Add((w.X, w.X + w.Breite, w.Text.Trim()));
            }
            vorher = w;
        }
        return gruppen;
    }

    /// <summary>
    /// Ob zwei benachbarte Wörter zwei eigene Spaltentitel sind statt eines gemeinsamen.
    /// </summary>
    private static bool EigeneTitel(string links, string rechts, bool nurOhneGemeinsameBedeutung)
    {
        // The two sides count as separate only if both have a lexicon role and the roles differ.
        var lexikon = LabelLexikon.Aktuell;
        var linkeRolle = lexikon.SpaltenRolle(links);
        var rechteRolle = lexikon.SpaltenRolle(rechts.Trim());
        if (linkeRolle == LexikonRolle.Keine || rechteRolle == LexikonRolle.Keine || linkeRolle == rechteRolle)
        {
            return false;
        }
        // Separate if the joined text has no role. With nurOhneGemeinsameBedeutung false, they are
        // also separate when the joined text carries the role of one side. Example: "Menge" and
        // "Einheit", whose joined text maps to Menge, stay together in strict mode but are split
        // in lenient mode.
        var gemeinsam = lexikon.SpaltenRolle(links + " " + rechts.Trim());
        return gemeinsam == LexikonRolle.Keine
            || !nurOhneGemeinsameBedeutung && (gemeinsam == linkeRolle || gemeinsam == rechteRolle);
    }

    /// <summary>
    /// Die Spaltengrenze zwischen zwei Titeln: die Mitte der längsten Strecke, auf der die
    /// wenigsten Wertwörter geschnitten werden.
    /// </summary>
    private static double Grenze(double von, double bis, System.Collections.Generic.List<TextWort> werte)
    {
        // Counts the value words that strictly straddle x.
        int Schnitte(double x) => werte.Count(w => w.X < x && w.X + w.Breite > x);
        // If the titles touch or overlap, the boundary is simply their midpoint.
        if (bis <= von)
        {
            return (von + bis) / 2;
        }
        var schnitte = new System.Collections.Generic.List<(double X, int Schnitte)>();
        // Samples every 0.5 units from von to bis inclusive.
        for (var x = von; x <= bis; x += 0.5)
        {
            schnitte.Add((x, Schnitte(x)));
        }
        // Returns the middle of the longest run of samples that have the minimum count; an earlier
        // run wins a tie. Example: samples 100 to 103 with counts 2,0,0,0,1,0,2 give the run
        // 100.5–101.5, so the boundary is 101.
        var min = schnitte.Min(s => s.Schnitte);
        var best = (Von: 0.0, Bis: -1.0);
        var lauf = (Von: 0.0, Bis: -1.0);
        var imLauf = false;
        foreach (var s in schnitte)
        {
            if (s.Schnitte == min)
            {
                lauf = imLauf ? (lauf.Von, s.X) : (s.X, s.X);
                imLauf = true;
                if (lauf.Bis - lauf.Von > best.Bis - best.Von)
                {
                    best = lauf;
                }
            }
            else
            {
                imLauf = false;
            }
        }
        return (best.Von + best.Bis) / 2;
    }

    /// <summary>
    /// Drops blank words and lone middle dots, then sorts by X. All geometry here relies on this
    /// order.
    /// </summary>
    private static System.Collections.Generic.List<TextWort> Sauber(System.Collections.Generic.List<TextWort> zeile)
        => zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·").OrderBy(w => w.X).ToList();

    /// <summary>
    /// Upper median of the positive word heights, or 8.0 if there are none. Example: heights 8, 10,
    /// 12, 14 give 12.
    /// </summary>
    private static double Hoehe(System.Collections.Generic.List<TextWort> woerter)
        => woerter.Select(w => w.Hoehe).Where(h => h > 0).OrderBy(h => h).ToList() is [_, ..] hoehen ? hoehen[hoehen.Count / 2] : 8.0;

    private static double Mitte(TextWort w) => w.X + w.Breite / 2;
    /// <summary>
    /// Average character width; the divisor is at least 1, so an empty word still works.
    /// </summary>
    private static double ZeichenBreite(TextWort w) => w.Breite / System.Math.Max(1, w.Text.Trim().Length);

    /// <summary>
    /// Ob der Text ein Steuersatz ist: eine Prozentangabe oder eine Zahl von 0 bis 30 mit
    /// höchstens einer Nachkommastelle; einzelne Ziffern 1 bis 4 gelten als Mengen.
    /// </summary>
    private static bool IstSatz(string text)
    {
        var t = text.Trim();
        // Any text ending in '%' counts as a rate without further checks.
        if (t.EndsWith('%'))
        {
            return true;
        }
        decimal wert;
        // Text of the form "19.5" is parsed with a dot as the decimal point. Everything else goes
        // through TryParseDezimal.
        bool parst = SatzMitPunkt.IsMatch(t)
            ? decimal.TryParse(t, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out wert)
            : RechnungsExtraktor.TryParseDezimal(t, out wert);
        // A single digit from 1 to 4 is taken as a quantity, not a rate.
        if (Regex.IsMatch(t, @"^[1-4]$"))
        {
            return false;
        }
        // The value must lie in 0 to 30 and have at most one decimal place. Example: 7.5 × 10 = 75
        // passes, while 7.25 × 10 = 72.5 fails.
        return parst && wert >= 0 && wert <= 30 && wert * 10 == decimal.Truncate(wert * 10);
    }

    /// <summary>
    /// A trailing minus is removed before the money check, so negative amounts also count.
    /// </summary>
    private static bool IstGeld(string text) => SpaltenLerner.IstGeldwert(text.Trim().TrimEnd('-'));

    /// <summary>
    /// Die Spaltenbänder so, wie der Kopf sie druckt, samt Hinweisen zu unsicheren Spalten und
    /// Vorschlägen zum Teilen von Spalten mit zwei Werten.
    /// </summary>
    public static GedruckterSpaltenEntwurf WieGedruckt(
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<TextWort>> zeilen, int kopf, int ende)
    {
        // Unlike Zerlege, this needs no row below the header; ende only has to be greater than
        // kopf.
        if (kopf < 0 || ende <= kopf || ende > zeilen.Count)
        {
            return null;
        }
        // The header can move to a row within four rows that carries more known titles.
        kopf = BesteKopfzeile(zeilen, kopf, ende);
        // Neighbouring rows only stay in the header if they also pass IstKopfFortsetzung.
        var reihen = KopfZeilen(zeilen, kopf, ende).Where(i => i == kopf || IstKopfFortsetzung(
            Sauber(zeilen[i]), Sauber(zeilen[kopf]))).ToList();
        var gruppen = Gruppen(zeilen, reihen);
        // Two columns are enough here, where Zerlege needs three.
        if (gruppen.Count < 2)
        {
            return null;
        }
        var notizen = new System.Collections.Generic.List<string>();

        // Die Zeilen darunter; ohne Geldbeträge zählen die Zeilen mit Zahlen.
        var firstData = 1 + System.Linq.Enumerable.Max(reihen);
        // alle keeps every non-empty row below the header. If none of them has money, rows with
        // any digit take the place of money rows.
        var alle = System.Linq.Enumerable.Range(firstData, System.Math.Max(0, ende - firstData))
            .Select(i => Sauber(zeilen[i])).Where(z => z.Count > 0).ToList();
        var werte = alle.Where(z => z.Any(w => IstGeld(w.Text))).ToList();
        if (werte.Count == 0)
        {
            werte = alle.Where(z => z.Any(w => w.Text.Any(char.IsDigit))).ToList();
        }
        var werteWoerter = werte.SelectMany(z => z).ToList();
        var grenzen = new System.Collections.Generic.List<double>();
        for (var k = 0; k + 1 < gruppen.Count; k++)
        {
            // Without any value words, boundaries fall halfway between the titles.
            grenzen.Add(werteWoerter.Count == 0
                ? (gruppen[k].Bis + gruppen[k + 1].Von) / 2
                : Grenze(gruppen[k].Bis, gruppen[k + 1].Von, werteWoerter));
        }
        var baender = new System.Collections.Generic.List<SpaltenBand>();
        var rollen = new System.Collections.Generic.List<string>();
        for (var k = 0; k < gruppen.Count; k++)
        {
            // The nullable Min and Max make an empty word list fall back to the title edges
            // instead of throwing.
            baender.Add(new SpaltenBand
            {
                Von = System.Math.Round(k == 0 ? System.Math.Min(gruppen[0].Von, System.Linq.Enumerable.Min(werteWoerter.Select(w => (double?)w.X)) ?? gruppen[0].Von) - 2 : grenzen[k - 1], 1),
                Bis = System.Math.Round(k == gruppen.Count - 1 ? System.Math.Max(gruppen[^1].Bis, System.Linq.Enumerable.Max(werteWoerter.Select(w => (double?)(w.X + w.Breite))) ?? gruppen[^1].Bis) + 2 : grenzen[k], 1),
                Titel = gruppen[k].Titel,
            });
            rollen.Add(Rolle(LabelLexikon.Aktuell.SpaltenRolle(gruppen[k].Titel)));
        }

        // Mehrzeilige Titel mit zwei Bedeutungen: der Inhalt der Spalte entscheidet.
        var eindeutig = System.Linq.Enumerable.Range(0, baender.Count)
            .Where(i => KopfBedeutungen(gruppen[i]).Count < 2)
            .Select(i => rollen[i])
            .ToHashSet();
        for (var i = 0; i < baender.Count; i++)
        {
            // A changed role gets a note for the user; a null result, or the role it already has,
            // changes nothing.
            var konflikt = KopfKonflikt(gruppen[i], rollen[i], baender[i], werte, ImBand, eindeutig);
            if (konflikt is not null && konflikt != rollen[i])
            {
                rollen[i] = konflikt;
                notizen.Add($"„{baender[i].Titel}“: zweizeiliger Kopf mit zwei Bedeutungen – "
                    + (konflikt == "Ignorieren" ? "wird nicht gelesen" : $"als {SpaltenTyp.Anzeige(konflikt)} angenommen") + ", bitte prüfen.");
            }
        }
        // Eine Steuersatzspalte, die überwiegend keine Sätze enthält, wird nicht gelesen.
        for (var i = 0; i < baender.Count; i++)
        {
            if (rollen[i] == "UstSatz")
            {
                // Same rate test as in Zerlege, applied to the fallback rows and leaving a note.
                var satz = werte.SelectMany(z => ImBand(z, baender[i])).Where(w => System.Linq.Enumerable.Any(w.Text, char.IsDigit)).ToList();
                if (System.Linq.Enumerable.Count(satz, w => !IstSatz(w.Text)) * 2 > satz.Count)
                {
                    rollen[i] = "Ignorieren";
                    notizen.Add($"„{baender[i].Titel}“ enthält Beträge, keine Steuersätze – wird nicht gelesen.");
                }
            }
        }

        // Spalten mit einem Steuersatz im Titel, die nur Beträge enthalten, sind Beträge je
        // Steuersatz – sofern mindestens zwei verschiedene Sätze vorkommen.
        bool NurBetraege(SpaltenBand band)
        {
            var zahlen = werte.SelectMany(z => ImBand(z, band)).Where(w => w.Text.Any(char.IsDigit)).ToList();
            return zahlen.Count > 0 && zahlen.All(w => IstGeld(w.Text));
        }
        // Candidates have exactly one rate in the title and are currently unknown, total or rate.
        // They must hold only amounts, and their title must not mention tax, VAT or discounts.
        var satzSpalten = System.Linq.Enumerable.Range(0, baender.Count)
            .Select(i => (Nr: i, Satz: SatzImTitel(baender[i].Titel)))
            .Where(t => t.Satz.HasValue && rollen[t.Nr] is "Ignorieren" or "Gesamt" or "UstSatz"
                && !SteuerImTitel.IsMatch(baender[t.Nr].Titel ?? string.Empty) && NurBetraege(baender[t.Nr]))
            .ToList();
        // At least two different rates are needed, for example 7 and 19. A single rate column
        // stays as it is.
        if (werte.Count > 0 && satzSpalten.Select(t => t.Satz).Distinct().Count() >= 2)
        {
            foreach (var (nr, satz) in satzSpalten)
            {
                rollen[nr] = "BetragUst";
                baender[nr].Steuersatz = satz;
                // Earlier notes for the same title are replaced. The rate is printed in German
                // style, for example "5,5".
                notizen.RemoveAll(h => h.StartsWith("„" + baender[nr].Titel + "“", System.StringComparison.Ordinal));
                notizen.Add($"„{baender[nr].Titel}“ als Betrag mit {satz.Value.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))} % USt angenommen – bitte prüfen.");
            }
        }

        // Ohne bekannten Betrag nimmt die rechteste unbekannte Spalte mit überwiegend Beträgen
        // ihren Platz ein; ohne Bezeichnung die breiteste unbekannte Spalte mit Text.
        if (werte.Count > 0)
        {
            // A BetragUst column is not a total candidate here, so WaehleBetrag leaves it alone.
            WaehleBetrag(zeilen, baender, rollen, werte);
        }
        if (!rollen.Contains("Gesamt") && !rollen.Contains("BetragUst"))
        {
            // Searches from the right for a column that has no lexicon role at all and holds money
            // in more than half of the value rows.
            var betrag = System.Linq.Enumerable.Range(0, baender.Count).Reverse()
                .Where(i => rollen[i] == "Ignorieren" && LabelLexikon.Aktuell.SpaltenRolle(baender[i].Titel) == LexikonRolle.Keine
                    && werte.Count(z => ImBand(z, baender[i]).Any(w => IstGeld(w.Text))) * 2 > werte.Count)
                .DefaultIfEmpty(-1).First();
            if (betrag >= 0)
            {
                rollen[betrag] = "Gesamt";
                notizen.Add($"„{baender[betrag].Titel}“ als Betrag angenommen – bitte prüfen.");
            }
        }
        if (!rollen.Contains("Bezeichnung"))
        {
            // Unlike Zerlege, the text test uses all rows below the header, and unknown columns to
            // the left are not merged.
            var weit = System.Linq.Enumerable.Range(0, baender.Count)
                .Where(i => rollen[i] == "Ignorieren" && alle.SelectMany(z => z).Any(w => Mitte(w) >= baender[i].Von
                    && Mitte(w) <= baender[i].Bis && w.Text.Count(char.IsLetter) >= 3))
                .OrderByDescending(i => baender[i].Bis - baender[i].Von)
                .DefaultIfEmpty(-1).First();
            if (weit >= 0)
            {
                rollen[weit] = "Bezeichnung";
            }
        }
        // Duplicate roles are dropped from the left, but BetragUst may occur several times, once
        // per rate.
        var genommen = new System.Collections.Generic.HashSet<string>();
        for (var i = 0; i < rollen.Count; i++)
        {
            if (rollen[i] != "Ignorieren" && rollen[i] != "BetragUst" && !genommen.Add(rollen[i]))
            {
                rollen[i] = "Ignorieren";
            }
        }
        for (var i = 0; i < baender.Count; i++)
        {
            baender[i].Name = TabellenAnpassung.NeuerName(System.Linq.Enumerable.Take(baender, i), rollen[i]);
        }
        if (!rollen.Contains("Gesamt") && !rollen.Contains("BetragUst"))
        {
            notizen.Add("Keine Spalte mit dem Betrag erkannt – bitte die Bedeutung einer Spalte auf „Betrag“ setzen.");
        }
        // Unknown columns that have no note yet and no lexicon role get a note that they will not
        // be read.
        foreach (var (band, rolle) in baender.Zip(rollen))
        {
            if (rolle == "Ignorieren" && !notizen.Any(h => h.StartsWith("„" + band.Titel + "“", System.StringComparison.Ordinal))
                && LabelLexikon.Aktuell.SpaltenRolle(band.Titel) == LexikonRolle.Keine)
            {
                notizen.Add($"„{band.Titel}“: Bedeutung unbekannt – wird nicht gelesen.");
            }
        }
        // Split proposals use the money rows, or all rows if there are none. The header index
        // returned may differ from the one passed in.
        return new GedruckterSpaltenEntwurf(kopf, baender, Teilungen(baender, werte.Count > 0 ? werte : alle), notizen);
    }

    /// <summary>
    /// Entscheidet bei einem Titel mit zwei Bedeutungen: Steht der letzte Betrag der Zeilen
    /// überwiegend in dieser Spalte, ist sie der Betrag; eine Betragsspalte ohne jeden Betrag
    /// nimmt die erste freie Nicht-Betrags-Bedeutung an. <c>null</c>, wenn nichts zu ändern ist.
    /// </summary>
    private static string KopfKonflikt(Gruppe gruppe, string titelRolle, SpaltenBand band, List<List<TextWort>> werte,
        Func<List<TextWort>, SpaltenBand, List<TextWort>> imBand, HashSet<string> fest)
    {
        // Only titles with two or more meanings and some value rows are decided here.
        var bedeutungen = KopfBedeutungen(gruppe);
        if (bedeutungen.Count < 2 || werte.Count == 0)
        {
            return null;
        }
        // Counts the rows whose rightmost money value has its centre inside this band.
        var letzterImBand = werte.Count(z =>
        {
            var letzter = z.Where(w => IstGeld(w.Text)).OrderBy(w => w.X).LastOrDefault();
            return letzter != null && Mitte(letzter) >= band.Von && Mitte(letzter) <= band.Bis;
        });
        // Example: 6 of 10 rows gives 12 > 10, so a title that may also mean the total becomes
        // Gesamt.
        if (titelRolle != "Gesamt" && letzterImBand * 2 > werte.Count && bedeutungen.Contains("Gesamt"))
        {
            return "Gesamt";
        }
        // Only a money column without a single amount in any row is changed further.
        var mitBetrag = werte.Count(z => imBand(z, band).Any(w => IstGeld(w.Text)));
        if (!IstBetrag(titelRolle) || mitBetrag > 0)
        {
            return null;
        }
        // Takes the first meaning that is neither a money role nor already fixed elsewhere,
        // main-row meanings first, and otherwise "Ignorieren".
        return bedeutungen.FirstOrDefault(k => !IstBetrag(k) && !fest.Contains(k)) ?? "Ignorieren";
    }

    /// <summary>Die Bedeutungen der Titelteile einer Spalte, die der Hauptzeile zuerst.</summary>
    private static List<string> KopfBedeutungen(Gruppe gruppe)
    {
        var teile = new List<(string Titel, bool Haupt)>();
        foreach (var teil in gruppe.Teile)
        {
            // A part ending in a hyphen is joined with the next one; the merged part counts as
            // main row if either half did.
            if (teile.Count > 0 && teile[^1].Titel.EndsWith('-'))
            {
                teile[^1] = (teile[^1].Titel + teil.Item1, teile[^1].Haupt || teil.Item2);
            }
            else
            {
                teile.Add(teil);
            }
        }
        // Main-row parts come first, and the stable sort keeps the remaining order. Roles that are
        // not read are dropped, and duplicates are removed.
        return teile
            .OrderByDescending(t => t.Haupt)
            .Select(t => Rolle(LabelLexikon.Aktuell.SpaltenRolle(t.Titel)))
            .Where(r => r != "Ignorieren")
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Ob eine Zeile den Kopf fortsetzt: Jeder ihrer Titel ist ein kurzer bekannter Titel, eine
    /// Währungs- oder Netto/Brutto-Angabe oder setzt einen getrennten Kopftitel fort.
    /// </summary>
    private static bool IstKopfFortsetzung(List<TextWort> woerter, List<TextWort> kopfWoerter)
    {
        var gruppen = Gruppen([woerter]);
        var kopfGruppen = Gruppen([kopfWoerter]);
        // An empty row fails. Each title must be a known title with at most two words containing
        // letters, or consist only of currency, net or gross words, or lie under a header title
        // ending in a hyphen (within one unit).
        return gruppen.Count > 0 && gruppen.All(g =>
            LabelLexikon.Aktuell.SpaltenRolle(g.Titel) != LexikonRolle.Keine
                && g.Titel.Split(' ').Count(w => w.Any(char.IsLetter)) <= 2
            || g.Titel.Split(' ').All(t => t.ToLowerInvariant() is "eur" or "(€)" or "netto" or "(eur)" or "brutto" or "in" or "%" or "€")
            || kopfGruppen.Any(k => k.Titel.EndsWith('-') && Math.Min(k.Bis, g.Bis) - Math.Max(k.Von, g.Von) > -1));
    }

    /// <summary>Der Steuersatz im Kopftitel, wenn genau einer darin steht.</summary>
    private static decimal? SatzImTitel(string titel)
    {
        // The lookbehind stops a match inside a longer number, so "119 %" gives no rate. A comma
        // is turned into a dot before parsing. Example: "Netto 5,5 %" gives 5.5.
        var treffer = SatzTitel.Matches(titel ?? string.Empty);
        return treffer.Count == 1
            && decimal.TryParse(treffer[0].Groups[1].Value.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var wert)
            && wert > 0 && wert <= 30 ? wert : null;
    }

    /// <summary>
    /// Die Zeile in der Nähe des Kopfes (gleiche Seite), die die meisten bekannten Titel trägt –
    /// mindestens zwei, sonst bleibt der Kopf.
    /// </summary>
    internal static int BesteKopfzeile(System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<TextWort>> zeilen, int kopf, int ende)
    {
        // The page comes from the first raw word, and an empty header row gives page 0.
        var seite = System.Linq.Enumerable.FirstOrDefault(zeilen[kopf])?.Seite ?? 0;
        var best = kopf;
        var bestB = BekannteTitel(zeilen[kopf]);
        // Checks distances 1 to 4, first above and then below. A candidate must leave at least one
        // row before ende and lie on the same page.
        for (var e = 1; e <= KopfSuche; e++)
        {
            foreach (var j in new[] { kopf - e, kopf + e })
            {
                if (j < 0 || j >= ende - 1 || j >= zeilen.Count || System.Linq.Enumerable.FirstOrDefault(zeilen[j])?.Seite != seite)
                {
                    continue;
                }
                var n = BekannteTitel(zeilen[j]);
                // It needs strictly more titles and at least two, so on equal counts the nearer
                // row wins, and the upper one at equal distance.
                if (n > bestB && n >= 2)
                {
                    bestB = n;
                    best = j;
                }
            }
        }
        return best;
    }

    /// <summary>Die Anzahl bekannter Spaltentitel einer Zeile; Zeilen mit Geldbeträgen zählen nicht.</summary>
    private static int BekannteTitel(System.Collections.Generic.List<TextWort> zeile)
    {
        var woerter = Sauber(zeile);
        // Any money value disqualifies the row, because a value row is not a header.
        if (woerter.Count == 0 || woerter.Any(w => IstGeld(w.Text)))
        {
            return 0;
        }
        var gruppen = Gruppen([woerter]);
        return gruppen.Count(g => LabelLexikon.Aktuell.SpaltenRolle(g.Titel) != LexikonRolle.Keine);
    }

    /// <summary>Ob der Titel eine Spalte mit Geldbeträgen bezeichnet.</summary>
    public static bool IstGeldTitel(string titel)
    {
        // A null title gives no role and so is not a money title. Unlike IstBetrag, BetragUst
        // counts here.
        var rolle = titel is not null ? Rolle(LabelLexikon.Aktuell.SpaltenRolle(titel)) : null;
        return rolle is "Gesamt" or "Einzelpreis" or "RabattBetrag" or "BetragUst";
    }

    /// <summary>
    /// Sucht den gedruckten Tabellenkopf (die Zeile mit den meisten, mindestens drei bekannten
    /// Titeln) und die erste Summenzeile darunter; <c>null</c>, wenn es keinen gibt.
    /// </summary>
    public static System.Nullable<System.ValueTuple<int, int>> FindeGedrucktenKopf(
        System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<TextWort>> zeilen)
    {
        var kopf = -1;
        // The start value 2 means a header needs at least three known titles. On equal counts the
        // first such row wins.
        var bester = 2;
        for (var r = 0; r < zeilen.Count; r++)
        {
            var bekannt = BekannteTitel(zeilen[r]);
            if (bekannt > bester)
            {
                kopf = r;
                bester = bekannt;
            }
        }
        if (kopf < 0)
        {
            return null;
        }
        // The end is the first row below that has a digit and whose non-digit words contain
        // letters that SummenBlockErkenner recognises as a summary line. The caller can use this
        // index as the exclusive end of the table.
        for (var d = kopf + 1; d < zeilen.Count; d++)
        {
            var zeile = Sauber(zeilen[d]);
            var text = string.Join(" ", zeile.Where(w => !w.Text.Any(char.IsDigit)).Select(w => w.Text.Trim()));
            if (zeile.Any(w => w.Text.Any(char.IsDigit))
                && text.Any(char.IsLetter) && SummenBlockErkenner.ErkenneRolle(text, out _))
            {
                return (kopf, d);
            }
        }
        return null;
    }

    /// <summary>
    /// Vorschläge, Spalten mit zwei Werten je Zeile (etwa Menge und Einheit oder ein Titel
    /// „A / B“) an der Lücke zwischen den Werten zu teilen.
    /// </summary>
    private static List<SpaltenTeilung> Teilungen(List<SpaltenBand> baender, List<List<TextWort>> werte)
    {
        var teilungen = new List<SpaltenTeilung>();
        foreach (var band in baender)
        {
            // A title with exactly two parts around '/' names both halves of the split.
            var teile = (band.Titel ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Only quantity columns, unknown columns, or columns with a two-part title are
            // checked.
            if (!(band.Rolle is "Menge" or "Ignorieren" || teile.Length == 2))
            {
                continue;
            }
            var paare = new List<(TextWort Links, TextWort Rechts)>();
            var belegt = 0;
            foreach (var zeile in werte)
            {
                var imBand = zeile.Where(w => Mitte(w) >= band.Von && Mitte(w) <= band.Bis).OrderBy(w => w.X).ToList();
                if (imBand.Count == 0)
                {
                    continue;
                }
                belegt++;
                // A row pairs only if it has exactly two words in the band and the left word
                // parses as a number.
                if (imBand.Count == 2 && RechnungsExtraktor.TryParseDezimal(imBand[0].Text.Trim(), out _))
                {
                    paare.Add((imBand[0], imBand[1]));
                }
            }
            // Pairs must make up more than half of the rows that touch the band. Example: 3 of 5
            // gives 6 > 5.
            if (belegt == 0 || paare.Count * 2 <= belegt)
            {
                continue;
            }
            var linksEnde = paare.Max(p => p.Links.X + p.Links.Breite);
            var rechtsAnfang = paare.Min(p => p.Rechts.X);
            // Left and right words must leave a gap across all pairs; the split goes in its
            // middle.
            if (linksEnde >= rechtsAnfang)
            {
                continue;
            }
            // The right side counts as a unit if more than half of the right words have letters
            // and no digits.
            var einheit = paare.Count(p => p.Rechts.Text.Any(char.IsLetter) && !p.Rechts.Text.Any(char.IsDigit)) * 2 > paare.Count;
            // Title parts give the roles first. Otherwise the left side defaults to quantity, and
            // the right side to unit only if the unit test holds.
            var linkeRolle = teile.Length == 2 ? Rolle(LabelLexikon.Aktuell.SpaltenRolle(teile[0])) : "Ignorieren";
            if (linkeRolle == "Ignorieren")
            {
                linkeRolle = "Menge";
            }
            var rechteRolle = teile.Length == 2 ? Rolle(LabelLexikon.Aktuell.SpaltenRolle(teile[1])) : "Ignorieren";
            if (rechteRolle == "Ignorieren")
            {
                rechteRolle = einheit ? "Einheit" : "Ignorieren";
            }
            // The first pair serves as the example in the proposal text.
            var beispiel = paare[0];
            teilungen.Add(new SpaltenTeilung(band.Name, (linksEnde + rechtsAnfang) / 2, linkeRolle, rechteRolle,
                teile.Length == 2 ? teile[0] : null, teile.Length == 2 ? teile[1] : null,
                $"„{band.Titel}“ trägt zwei Werte („{beispiel.Links.Text.Trim()} {beispiel.Rechts.Text.Trim()}“) – teilen in {SpaltenTyp.Anzeige(linkeRolle)} und {SpaltenTyp.Anzeige(rechteRolle)}?"));
        }
        return teilungen;
    }

    /// <summary>
    /// Text of one or two digits, a dot, and one or two digits.
    /// </summary>
    private static readonly Regex SatzMitPunkt = new(@"^\d{1,2}\.\d{1,2}$");
    private static readonly Regex SatzTitel = new(@"(?<![\d,.])(\d{1,2}(?:[,.]\d{1,2})?)\s*%", RegexOptions.CultureInvariant);
    private static readonly Regex SteuerImTitel = new("steuer|mwst|\\bust|\\bvat\\b|\\btax|rabatt|skonto", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A word belongs to a band if its centre lies inside it, both edges included.
    /// </summary>
    internal static List<TextWort> ImBand(List<TextWort> zeile, SpaltenBand b) => [.. zeile.Where(w => Mitte(w) >= b.Von && Mitte(w) <= b.Bis)];
    internal static bool IstBetrag(string rolle) => rolle is "Gesamt" or "Einzelpreis" or "RabattBetrag";

    /// <summary>Eine Spalte des Kopfes mit ihren Titelteilen (Text, aus der Hauptzeile).</summary>
    private sealed record Gruppe(double Von, double Bis, string Titel)
    {
        /// <summary>
        /// Holds the title parts in joined order, each marked with whether it came from the main
        /// row; it is empty unless set.
        /// </summary>
        public IReadOnlyList<(string Titel, bool Haupt)> Teile { get; init; } = Array.Empty<(string, bool)>();
    }
}
