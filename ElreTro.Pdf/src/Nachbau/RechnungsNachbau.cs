/*
 * Produces an anonymised copy of an invoice PDF: the input is read with PdfPig, its letters are
 * grouped into words, every word gets a replacement text, and a new PDF with the same page sizes
 * is drawn from scratch. Erzeuge runs the phases in a fixed order: marking (forced regions,
 * spaced-out letters, phone numbers, margin), then an Ersatz instance that remembers margin words,
 * secret tokens and IBAN presets, then Betraege, which picks one scaling factor and solves related
 * amounts, and finally the per-word replacement. Zeichner rebuilds each page from filled areas,
 * placeholders, strokes and text, and a failed build is retried with standard fonts.
 * Selbstkontrolle then reads the output back and reports secret tokens that can still be read. One
 * Random instance and the mutable Eintrag objects are shared by all phases, while word lists and
 * font checks are cached statically for the process.
 */
namespace ElreTro.Pdf.Nachbau;

using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

/// <summary>
/// Baut aus einer Rechnung ein anonymes Bild zum Weitergeben: der Text wird neu gesetzt —
/// Wörter bleiben Wörter, Zahlen bleiben Zahlen, Datumswerte werden verschoben, Beträge stimmig
/// umgerechnet — Linien und Flächen bleiben dort, wo sie waren, Bilder weichen einem Platzhalter.
/// Beschriftungen und allgemeine Wörter aus den Wortlisten bleiben unverändert; IBANs werden durch
/// gültige ersetzt.
/// </summary>
public static class RechnungsNachbau
{
    /// <summary>
    /// Upper bound on how many ranked factor solutions Analysiere keeps. NachbauOptionen.Versuch
    /// indexes into that list, so values 0 to 7 select successively worse-ranked factors. A larger
    /// value, or too few solutions, falls back to factor 1 with no solved amounts.
    /// </summary>
    public const int FaktorVersuche = 8;

    /// <summary>
    /// Fraction of the page width that one gap-free run of words must span for its line to count as
    /// running text in MarkiereRaender; on a 595-point-wide page that is 327.25 points.
    /// </summary>
    private const double FliesstextBreite = 0.55;

    /// <summary>
    /// Amount pattern shared by GeldOhne, Betraege.Geld and the geld group of Muster. Its four
    /// alternatives accept dot-grouped thousands with a comma and 2–4 decimals, plain comma
    /// decimals, comma-grouped thousands with a dot and two decimals, and plain dot decimals not
    /// followed by another dot. The lookbehind stops a match from starting inside a number, and the
    /// trailing lookahead stops one from ending before a digit or a separator plus digit. So
    /// 1.234,56 and 3.50 match whole, while no position in 12.05.2024 yields a match.
    /// </summary>
    private const string GeldMuster = "(?<![\\d.,])(?:\\d{1,3}(?:\\.\\d{3})+,\\d{2,4}|\\d+,\\d{2,4}|\\d{1,3}(?:,\\d{3})+\\.\\d{2}|\\d+\\.\\d{2}(?!\\.))(?!\\d|[.,]\\d)";

    /// <summary>
    /// The result carries the new PDF bytes, a per-word change list, the leftover risks, the
    /// placeholder count and the amount mapping.
    /// </summary>
    public static NachbauErgebnis Erzeuge(byte[] original, NachbauOptionen? optionen = null)
    {
        System.ArgumentNullException.ThrowIfNull(original);
        optionen ??= new NachbauOptionen(null, null, null, 0);
        // A single Random drives everything: the date shift and the digit, letter and IBAN draws
        // in Ersatz, and the tie-break lots in Betraege. With a fixed Startwert the output repeats
        // only while the order of these calls stays the same, so reordering the phases changes the
        // result for a given seed.
        var zufall = new Random(optionen.Startwert ?? RandomNumberGenerator.GetInt32(int.MaxValue));
        // Behalten returns a new set on each call, so label words from these options do not carry
        // over into later calls.
        var behalten = Behalten(optionen.Beschriftungen);
        // The input document stays open until Erzeuge returns, because Aufbauen reads the template
        // pages' letters, paths and images while drawing.
        using var dokument = PdfDocument.Open(original);
        var seiten = dokument.GetPages().ToList();
        var eintraege = new List<Eintrag>();
        // Words from all pages are collected first, because the marking steps and the amount
        // analysis compare words across lines and pages.
        foreach (var seite in seiten)
        {
            eintraege.AddRange(LeseWoerter(seite));
        }
        foreach (var eintrag in eintraege)
        {
            // An entry is forced when it lies inside any extra region from the options; its digits
            // and words are then replaced regardless of the word lists. This plain assignment must
            // come before MarkiereGesperrte, which can only OR further entries into Erzwingen.
            eintrag.Erzwingen = optionen.Zusaetzlich is not null
                && optionen.Zusaetzlich.Any(s => s.Enthaelt(eintrag.Seite, eintrag.Rahmen));
        }
        // Marking order: spaced-out letters set Bleibt or Erzwingen, phone numbers set Rufnummer,
        // and margin detection sets Rand. None of these steps reads another's flags, but all of
        // them must finish before Ersatz reads the flags.
        MarkiereGesperrte(eintraege, behalten);
        MarkiereRufnummern(eintraege);
        MarkiereRaender(eintraege, seiten, behalten);
        var ersatz = new Ersatz(zufall, behalten);
        // MerkeRand must run before MerkeGeheimes. IstGeheim asks BleibtAllgemein, which refuses
        // words seen in the margin, so a common word printed in the header becomes a secret token.
        ersatz.MerkeRand(eintraege);
        ersatz.MerkeGeheimes(eintraege);
        // IBAN presets are written into Eintrag.Vorgabe here. Inside Ersetze they take precedence
        // for every regex match they overlap.
        ersatz.SetzeIbans(eintraege);
        // Analysiere also flags quantity words through Produkt (IstMenge). Ersetze keeps those
        // unchanged, so this call has to happen before the replacement loop.
        var betraege = Betraege.Analysiere(eintraege, zufall, optionen.Versuch);
        ersatz.Faktor = betraege.Faktor;
        ersatz.Tausenderpunkt = betraege.Tausenderpunkt;
        ersatz.NeueBetraege = betraege.Neu;
        // Replacement runs in document order, and Ersatz caches numbers and words. The first
        // occurrence therefore fixes the substitute for all later ones and decides which earlier
        // replacement a longer word may reuse as its prefix.
        foreach (var eintrag in eintraege)
        {
            // The following word is only consulted to see whether a number is followed by a
            // separate % word.
            eintrag.Neu = ersatz.Ersetze(eintrag, NaechstesWort(eintraege, eintrag));
        }
        // Seitenbilder werden nur gerendert, wenn eine Bildfläche sie braucht, und dann je Seite einmal.
        var seitenbilder = new Dictionary<int, (byte[] Daten, int Breite, int Hoehe)?>();
        // Initial values only: the build or, if it fails, the fallback overwrites both; an
        // exception that neither catches leaves the method.
        var roh = Array.Empty<byte>();
        var platzhalter = 0;
        // The page-image cache survives into the fallback build, so a page rendered during a
        // failed first attempt is not rendered again; a null render result is cached too and is
        // not retried. The exception filter lets errors through when standard fonts were already
        // in use, and it always lets OutOfMemoryException through.
        try
        {
            (roh, platzhalter) = Aufbauen(optionen.NurStandardschriften);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && !optionen.NurStandardschriften)
        {
            // Scheitert eine eingebettete Schrift, gilt der Weg mit den Standardschriften.
            (roh, platzhalter) = Aufbauen(true);
        }
        // One NachbauWort is made per entry, with the template rectangle. The flag is true only
        // when a replacement exists and differs ordinally from the template text, so a forced word
        // whose random digits happen to repeat the old ones counts as unchanged.
        var woerter = eintraege.Select(e => new NachbauWort(e.Seite, e.Rahmen.Left, e.Rahmen.Bottom, e.Rahmen.Width, e.Rahmen.Height, e.Neu is not null && !string.Equals(e.Neu, e.Text, StringComparison.Ordinal))).ToList();
        // The self-check reads the finished bytes, so it sees exactly what text extraction of the
        // output yields.
        var restrisiken = Selbstkontrolle(eintraege, roh, ersatz);
        // Tage is the signed day shift used for all dates. Zuordnung maps each template amount to
        // its new values. SeitenGroessen keeps width and height per page, in page order.
        return new NachbauErgebnis(roh, woerter, restrisiken, platzhalter, seiten.Count)
        {
            Faktor = betraege.Faktor,
            Tage = ersatz.Tage,
            Zuordnung = betraege.Zuordnung,
            SeitenGroessen = seiten.Select(seite => (seite.Width, seite.Height)).ToList(),
        };

        (byte[] Pdf, int Flaechen) Aufbauen(bool nurStandardschriften)
        {
            // A fresh builder is made per attempt, so nothing added before a failure reaches the
            // fallback document.
            var builder = new PdfDocumentBuilder();
            builder.DocumentInformation.Title = "Anonymer Nachbau";
            builder.DocumentInformation.Producer = "E-Rechnungsfux";
            // Zeichner caches fonts, images and colors per builder, hence one instance per
            // attempt. The flag makes LadeSchrift skip font files entirely.
            var zeichner = new Zeichner(builder, nurStandardschriften);
            var flaechen = 0;
            foreach (var vorlage in seiten)
            {
                var neu = builder.AddPage(vorlage.Width, vorlage.Height);
                // Resets the remembered text color so the first word on the new page sets its
                // color explicitly.
                zeichner.NeueSeite();
                // Monospace detection has to run before this page's words are written, because
                // Schrift consults the font names it collects. The set keeps growing across pages.
                zeichner.MerkeSchriften(vorlage);
                // Drawing order is fills and placeholders, then strokes, then text, so text stays
                // visible above filled backgrounds. The closure renders a page only when Flaechen
                // asks for it, at BildInhalte.Dpi, and caches the outcome by page number.
                flaechen += zeichner.Flaechen(vorlage, neu, () =>
                {
                    if (!seitenbilder.TryGetValue(vorlage.Number, out var bild))
                    {
                        seitenbilder[vorlage.Number] = bild = SeitenRenderer.RendereRoh(original, vorlage.Number, BildInhalte.Dpi);
                    }
                    return bild;
                });
                zeichner.Linien(vorlage, neu);
                foreach (var wort in eintraege.Where(e => e.Seite == vorlage.Number))
                {
                    // Alignment is decided on the template text: digit-only words are
                    // right-aligned, so replaced amounts end where the template amount ended.
                    zeichner.Schreibe(wort.Buchstaben, wort.Neu, neu, IstZahlwort(wort.Text));
                }
            }
            // Returns the built bytes together with the number of placeholder areas summed over
            // all pages.
            return (builder.Build(), flaechen);
        }
    }

    /// <summary>
    /// Worte einer Seite aus den Buchstaben — nicht aus der Textdarstellung: so bleiben sie am
    /// Glyphenrahmen. Doppelt gezeichnete Buchstaben werden vorher verworfen.
    /// </summary>
    private static IEnumerable<Eintrag> LeseWoerter(Page seite)
    {
        // Letters drawn twice at the same spot are dropped. The key is the letter value plus its
        // baseline start rounded to tenths of a point, so starts at x = 100.04 and x = 100.01 both
        // map to 1000 and the second one is discarded. Whitespace and non-horizontal letters are
        // excluded before words are grouped.
        var gesehen = new HashSet<(string Zeichen, long X, long Y)>();
        var buchstaben = seite.Letters
            .Where(b => !string.IsNullOrWhiteSpace(b.Value) && b.TextOrientation == TextOrientation.Horizontal)
            .Where(b => gesehen.Add((b.Value, (long)Math.Round(b.StartBaseLine.X * 10), (long)Math.Round(b.StartBaseLine.Y * 10))))
            .ToList();
        // Word boundaries come from PdfPig's nearest-neighbour extractor. Each entry keeps the
        // extractor's word box and its own letter list.
        foreach (var wort in NearestNeighbourWordExtractor.Instance.GetWords(buchstaben))
        {
            var zeichen = wort.Letters.ToList();
            // Words without letters are skipped, because Grundlinie and Schreibe read the first
            // letter.
            if (zeichen.Count == 0)
            {
                continue;
            }
            yield return new Eintrag
            {
                Seite = seite.Number,
                Buchstaben = zeichen,
                Text = string.Concat(zeichen.Select(b => b.Value)),
                Rahmen = wort.BoundingBox,
            };
        }
    }

    /// <summary>
    /// Markiert Wörter oberhalb und unterhalb des Rechnungskörpers als Rand. Zum Körper zählen Zeilen mit
    /// einem Betrag, Zeilen, die mit einer bekannten Beschriftung samt Doppelpunkt beginnen, und Zeilen mit
    /// einem breiten Fließtextblock.
    /// </summary>
    private static void MarkiereRaender(List<Eintrag> eintraege, IReadOnlyList<Page> seiten, HashSet<string> behalten)
    {
        // Lines are formed per page by rounding baseline/2, which gives two-point buckets: 700.9
        // and 699.2 both give 350, while 701.1 gives 351. Math.Round on doubles rounds halves to
        // even, so 701.0 also lands in 350. Only body lines are recorded, each by the baseline of
        // its leftmost word.
        foreach (var seite in seiten)
        {
            var woerter = eintraege.Where(e => e.Seite == seite.Number).ToList();
            var koerper = new List<double>();
            foreach (var zeile in woerter.GroupBy(e => Math.Round(e.Grundlinie / 2)))
            {
                var reihe = zeile.OrderBy(e => e.Rahmen.Left).ToList();
                // A line belongs to the body if any digit-only word in it contains an amount, for
                // example 19,00 or 1.234,56.
                if (reihe.Any(w => IstZahlwort(w.Text) && GeldOhne.IsMatch(w.Text)))
                {
                    koerper.Add(reihe[0].Grundlinie);
                    continue;
                }
                // A label line needs all of the following: the leftmost word ends in a colon, it
                // starts in the left 40 % of the page, all its letter runs are list words or
                // common words, and its first run is not a margin label. Rechnungsnummer:
                // qualifies if its run is in the lists; Tel.: does not, because tel is a margin
                // label.
                var teile = Ersatz.Folgen(reihe[0].Text).Select(f => f.ToLowerInvariant()).ToList();
                if (reihe[0].Text.EndsWith(':') && reihe[0].Rahmen.Left < 0.4 * seite.Width && teile.Count > 0
                    && teile.All(f => !char.IsLetter(f[0]) || behalten.Contains(f) || IstAllgemein(f))
                    && !RandBeschriftungen.Contains(teile[0]))
                {
                    koerper.Add(reihe[0].Grundlinie);
                    continue;
                }
                // Running-text test: words are merged into runs while the gap to the next word
                // stays at most three times the taller of the two heights. A run whose width
                // reaches FliesstextBreite × page width when it ends marks the line as body. The
                // loop goes one step past the last word so that the final run is tested too.
                var start = reihe[0].Rahmen.Left;
                var ende = reihe[0].Rahmen.Right;
                for (var n = 1; n <= reihe.Count; n++)
                {
                    var luecke = n == reihe.Count || reihe[n].Rahmen.Left - ende > 3 * Math.Max(reihe[n].Rahmen.Height, reihe[n - 1].Rahmen.Height);
                    if (luecke && ende - start >= FliesstextBreite * seite.Width)
                    {
                        koerper.Add(reihe[0].Grundlinie);
                        break;
                    }
                    if (n == reihe.Count)
                    {
                        break;
                    }
                    if (luecke)
                    {
                        start = reihe[n].Rahmen.Left;
                    }
                    // The run end only grows, so a later, shorter word cannot pull back the end
                    // set by an earlier, wider one.
                    ende = Math.Max(ende, reihe[n].Rahmen.Right);
                }
            }
            foreach (var eintrag in woerter)
            {
                // If a page has no body line, every word on it is margin. Otherwise only words
                // more than one point above the highest or below the lowest body baseline are
                // margin; PDF y grows upward, so "above" is the header region. Words between body
                // lines stay non-margin, even in lines that failed every test.
                eintrag.Rand = koerper.Count == 0 || eintrag.Grundlinie > koerper.Max() + 1 || eintrag.Grundlinie < koerper.Min() - 1;
            }
        }
    }

    /// <summary>
    /// Finds the nearest word to the right on the same line: baseline within 2 points, start no
    /// more than 0.5 points before this word's end, and a gap below max(8, 1.5 × height). With
    /// height 10 the gap limit is 15.
    /// </summary>
    private static Eintrag? NaechstesWort(List<Eintrag> alle, Eintrag e)
        => alle.Where(a => a.Seite == e.Seite
                && Math.Abs(a.Grundlinie - e.Grundlinie) < 2
                && a.Rahmen.Left >= e.Rahmen.Right - 0.5
                && a.Rahmen.Left - e.Rahmen.Right < Math.Max(8, e.Rahmen.Height * 1.5))
            .OrderBy(a => a.Rahmen.Left)
            .FirstOrDefault();

    /// <summary>
    /// Gesperrt gesetzte Wörter (mindestens vier einzelne Buchstaben in Folge): ein bekanntes Wort bleibt
    /// ganz stehen, ein unbekanntes wird Buchstabe für Buchstabe ersetzt.
    /// </summary>
    private static void MarkiereGesperrte(List<Eintrag> eintraege, HashSet<string> behalten)
    {
        // Each line (page plus two-point baseline bucket) is scanned left to right with a trailing
        // null, so the last run is flushed. A single letter joins the run while its gap to the
        // previous letter is below 1.2 × its height. A run of four or more letters is joined and
        // lowercased: R E C H N U N G yields rechnung. If that word is kept, every letter keeps
        // its text (Bleibt); otherwise every letter is forced and replaced on its own.
        foreach (var zeile in eintraege.GroupBy(e => (e.Seite, Math.Round(e.Grundlinie / 2))))
        {
            var lauf = new List<Eintrag>();
            foreach (var eintrag in zeile.OrderBy(e => e.Rahmen.Left).Append<Eintrag?>(null))
            {
                if (eintrag is not null && eintrag.Text.Length == 1 && char.IsLetter(eintrag.Text[0])
                    && (lauf.Count == 0 || eintrag.Rahmen.Left - lauf[^1].Rahmen.Right < eintrag.Rahmen.Height * 1.2))
                {
                    lauf.Add(eintrag);
                    continue;
                }
                if (lauf.Count >= 4)
                {
                    var bekannt = behalten.Contains(string.Concat(lauf.Select(l => l.Text)).ToLowerInvariant());
                    foreach (var buchstabe in lauf)
                    {
                        buchstabe.Bleibt = bekannt;
                        buchstabe.Erzwingen |= !bekannt;
                    }
                }
                // The word that ended the run is not lost: if it is itself a single letter that
                // was only too far from the run, it starts the next run.
                lauf.Clear();
                if (eintrag is not null && eintrag.Text.Length == 1 && char.IsLetter(eintrag.Text[0]))
                {
                    lauf.Add(eintrag);
                }
            }
        }
    }

    /// <summary>
    /// Rufnummern: Ziffernfolgen hinter einem Telefonwort und eng stehende Zifferngruppen mit zusammen
    /// mindestens sechs Ziffern.
    /// </summary>
    private static void MarkiereRufnummern(List<Eintrag> eintraege)
    {
        // Works in two passes per line. First, a word whose lowercase form starts with one of
        // RufnummerWorte (telefon:, fax.) is flagged, together with each following letter-free
        // word while the gap to its predecessor stays below 20 points. Second, runs of at least
        // two adjacent digit groups with six or more digits in total are flagged; 040 123 45 has 3
        // + 3 + 2 = 8. Ersetze then replaces their numbers even when a number has three digits or
        // fewer.
        foreach (var zeile in eintraege.GroupBy(e => (e.Seite, Math.Round(e.Grundlinie / 2))))
        {
            var woerter = zeile.OrderBy(e => e.Rahmen.Left).ToList();
            for (var i = 0; i < woerter.Count; i++)
            {
                var klein = woerter[i].Text.ToLowerInvariant();
                if (!RufnummerWorte.Any(r => klein.StartsWith(r, StringComparison.Ordinal)))
                {
                    continue;
                }
                woerter[i].Rufnummer = true;
                for (var j = i + 1; j < woerter.Count && woerter[j].Rahmen.Left - woerter[j - 1].Rahmen.Right < 20 && !woerter[j].Text.Any(char.IsLetter); j++)
                {
                    woerter[j].Rufnummer = true;
                }
            }
            for (var i = 0; i < woerter.Count; i++)
            {
                var j = i;
                // Groups count as adjacent when the gap before the next group is below max(3, 0.8
                // × its height). The first group of a run has no gap test.
                while (j < woerter.Count && IstZiffernGruppe(woerter[j].Text)
                       && (j == i || woerter[j].Rahmen.Left - woerter[j - 1].Rahmen.Right < Math.Max(3, woerter[j].Rahmen.Height * 0.8)))
                {
                    j++;
                }
                if (j - i >= 2 && woerter.Skip(i).Take(j - i).Sum(w => w.Text.Count(char.IsDigit)) >= 6)
                {
                    foreach (var wort in woerter.Skip(i).Take(j - i))
                    {
                        wort.Rufnummer = true;
                    }
                }
                // Skips past the run just examined; the loop's own increment then resumes at j, so
                // no group is counted twice. When word i was not a digit group, j equals i and the
                // scan simply moves on by one.
                i = Math.Max(i, j - 1);
            }
        }
    }

    /// <summary>
    /// True for +49, (0) or 12/34: at least one digit and nothing but digits, parentheses, plus,
    /// minus and slash.
    /// </summary>
    private static bool IstZiffernGruppe(string text)
        => text.Any(char.IsDigit) && text.All(c => char.IsDigit(c) || c is '(' or ')' or '+' or '-' or '/');

    /// <summary>
    /// A digit-only word here means one that has a digit and no letter: 1.234,56 and 12% qualify,
    /// Nr.5 does not.
    /// </summary>
    private static bool IstZahlwort(string text)
        => text.Any(char.IsDigit) && !text.Any(char.IsLetter);

    /// <summary>
    /// Sucht im fertigen Nachbau nach Geheimwörtern der Vorlage, die noch zu lesen sind, und meldet sie als Restrisiko.
    /// </summary>
    private static List<string> Selbstkontrolle(List<Eintrag> eintraege, byte[] pdf, Ersatz ersatz)
    {
        // Secret tokens are gathered only from entries that were replaced without an IBAN preset.
        // Amounts are blanked first; the rest is split into letter and digit runs, lowercased, and
        // filtered by IstGeheim against the shared Ersatz state.
        var geheim = eintraege
            .Where(e => e.Vorgabe is null && e.Neu is not null && !string.Equals(e.Neu, e.Text, StringComparison.Ordinal))
            .SelectMany(e => Ersatz.Folgen(GeldOhne.Replace(e.Text, " ")))
            .Select(t => t.ToLowerInvariant())
            .Where(t => Ersatz.IstGeheim(t, ersatz))
            .ToHashSet(StringComparer.Ordinal);
        // Runs that appear unchanged in both the old and the new text of one entry (labels, years,
        // short numbers) are collected. Any secret contained in one of them is dropped, so text
        // that is kept on purpose is not reported.
        var stehen = eintraege
            .SelectMany(e => Ersatz.Folgen(e.Text).Intersect(Ersatz.Folgen(e.Neu ?? e.Text), StringComparer.Ordinal))
            .Select(t => t.ToLowerInvariant())
            .ToList();
        geheim.RemoveWhere(g => stehen.Any(w => w.Contains(g, StringComparison.Ordinal)));
        // First check: a secret that occurs as a substring of any written text, with amounts
        // blanked, among entries without a preset.
        var geschrieben = eintraege
            .Where(e => e.Vorgabe is null)
            .Select(e => GeldOhne.Replace(e.Neu ?? e.Text, " ").ToLowerInvariant())
            .ToList();
        var funde = geheim.Where(g => geschrieben.Any(w => w.Contains(g, StringComparison.Ordinal))).ToList();
        string gelesen;
        string ziffern;
        // Second check reads the built PDF back. It joins the word texts with spaces and
        // lowercases them, and separately uses each page's own Text for digit-only secrets, both
        // with amounts blanked. Only secrets of six or more characters take part in this read-back
        // test.
        using (var dokument = PdfDocument.Open(pdf))
        {
            var seiten = dokument.GetPages().ToList();
            gelesen = GeldOhne.Replace(string.Join(" ", seiten.SelectMany(seite => NearestNeighbourWordExtractor.Instance.GetWords(seite.Letters)).Select(w => w.Text)), " ").ToLowerInvariant();
            ziffern = GeldOhne.Replace(string.Join(" ", seiten.Select(seite => seite.Text)), " ");
        }
        funde.AddRange(geheim.Where(g => g.Length >= 6
            && (gelesen.Contains(g, StringComparison.Ordinal) || (g.All(char.IsDigit) && ziffern.Contains(g, StringComparison.Ordinal)))));
        // Both checks can report the same token, hence the ordinal de-duplication.
        return funde.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Four digits between 1990 and 2099: 2024 is a year, while 1989 and 20245 are not. Ersetze
    /// keeps years, and IstGeheim never treats them as secret.
    /// </summary>
    internal static bool IstJahr(string ziffern)
        => ziffern.Length == 4
           && ziffern.All(char.IsDigit)
           && int.Parse(ziffern, CultureInfo.InvariantCulture) is >= 1990 and <= 2099;

    /// <summary>
    /// Beschriftungen des Randes: eine Zeile, die mit einer davon beginnt, zählt nicht zum Rechnungskörper.
    /// </summary>
    private static readonly HashSet<string> RandBeschriftungen = new(StringComparer.Ordinal)
    {
        "tel", "telefon", "fax", "telefax", "mail", "email", "e", "internet", "web", "www", "homepage", "mobil", "handy", "funk", "ust", "ustid", "steuernummer", "steuer", "st", "iban", "bic", "blz", "konto", "kontonr", "kto", "bank", "bankverbindung", "bankverbindungen", "swift", "geschäftsführer", "geschäftsführerin", "geschäftsführung", "gf", "inhaber", "inhaberin", "amtsgericht", "registergericht", "handelsregister", "hrb", "hra", "sitz", "gläubiger", "finanzamt"
    };

    /// <summary>
    /// Wörter vor einer Telefon-/Faxnummer: die nachfolgenden Ziffernfolgen zählen als Rufnummer.
    /// </summary>
    private static readonly string[] RufnummerWorte = ["tel", "fon", "fax", "mobil", "handy", "hotline", "rufnummer", "durchwahl", "phone"];

    /// <summary>
    /// Each regex here has a one-second timeout; a match that takes longer throws
    /// RegexMatchTimeoutException instead of running on.
    /// </summary>
    private static readonly Regex GeldOhne = new(GeldMuster, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Tokenizer for Ersetze. Alternatives are tried in order at each position, so 12.05.2024 is
    /// taken as datum before geld or zahl can claim parts of it. datum needs the same separator
    /// twice (dot or slash) or the form yyyy-mm-dd. monat needs a day, a 3–9 letter word with an
    /// optional dot, and a year, with the same separator before the word and before the year, as in
    /// 29 Jan 2025 or 29-Jan-25. ExplicitCapture keeps only named groups; characters that match no
    /// alternative are copied through by Ersetze.
    /// </summary>
    private static readonly Regex Muster = new("(?<datum>(?<!\\d)\\d{1,2}(?<t>[./])\\d{1,2}\\k<t>(?:\\d{4}|\\d{2})(?!\\d)|(?<!\\d)\\d{4}-\\d{2}-\\d{2}(?!\\d))|(?<monat>(?<!\\d)\\d{1,2}(?<s>[-. ])\\p{L}{3,9}\\.?\\k<s>(?:\\d{4}|\\d{2})(?!\\d))|(?<geld>" + GeldMuster + ")|(?<zahl>\\d+)|(?<wort>\\p{L}+)", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture, TimeSpan.FromSeconds(1));

    /// <summary>
    /// IBAN-Muster: Länderkennung, zwei Prüfziffern, dann alphanumerische Zeichen mit oder ohne Leerraum.
    /// </summary>
    private static readonly Regex IbanMuster = new("[A-Z]{2}\\d{2}(?: ?[A-Z0-9]){11,30}", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Inflection endings: IstAllgemein strips them, and Wort keeps one unchanged when a longer
    /// word continues a stem that was already replaced.
    /// </summary>
    private static readonly string[] Endungen = ["s", "es", "e", "en", "n", "er", "em", "ern"];

    /// <summary>
    /// Häufige Namensenden (<c>-berg</c>, <c>-stadt</c>, <c>-feld</c>…): Zusammensetzungen damit gelten nie als allgemeines Wort.
    /// </summary>
    private static readonly HashSet<string> Namensenden = new(StringComparer.Ordinal)
    {
        "mann", "männer", "berg", "berger", "burg", "dorf", "dörfer", "heim", "stadt", "städter", "feld", "felder", "hausen", "bach", "hof", "höfe", "rode", "born", "furt", "see", "tal", "thal", "weg", "straße", "strasse", "platz", "allee", "gasse", "ring", "damm", "ufer", "steig", "pfad", "kirch", "kirchen", "kircher", "wald", "haus", "häuser", "brück", "brücke", "brunn", "brunnen", "mühle", "müller", "garten", "gärtner", "land", "markt", "grund", "stein", "hagen", "horst", "werth", "wert", "stern", "kopf", "hut", "bauer", "meier", "meyer", "maier", "mayer", "schmidt", "schmid", "schneider", "macher", "binder", "huber", "egger", "lechner", "hauser", "häusler", "felder", "bühl", "rath", "winkel", "eck", "ecke", "brand", "brandt", "busch", "holz", "hammer", "schmied", "schläger", "bruch", "graben"
    };

    /// <summary>
    /// Bereits geprüfte Schriftdateien, damit jede nur einmal probehalber eingebettet wird.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Geprueft = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mutable state of one word, passed through all phases: init-only data from extraction, flags
    /// set by the marking steps and by Betraege, preset characters from SetzeIbans, and finally Neu
    /// from Ersetze.
    /// </summary>
    private sealed class Eintrag
    {
        public required int Seite { get; init; }
        public required List<Letter> Buchstaben { get; init; }
        public required string Text { get; init; }
        public required PdfRectangle Rahmen { get; init; }
        /// <summary>
        /// Baseline of the first letter; every line grouping buckets this value.
        /// </summary>
        public double Grundlinie => Buchstaben[0].StartBaseLine.Y;

        public string? Neu { get; set; }
        /// <summary>
        /// Forces digit and word replacement regardless of lists, percent signs, year checks or
        /// solved amounts; only an IBAN preset still takes precedence.
        /// </summary>
        public bool Erzwingen { get; set; }
        /// <summary>
        /// Keeps the template text as it is; Ersetze checks this before anything else.
        /// </summary>
        public bool Bleibt { get; set; }
        /// <summary>
        /// Set for words outside the body band. Their common words are replaced, and MerkeRand
        /// remembers their letter runs.
        /// </summary>
        public bool Rand { get; set; }
        public bool Rufnummer { get; set; }
        /// <summary>
        /// Set by Produkt on the left factor of a detected product. Such values keep their printed
        /// form and stay unscaled.
        /// </summary>
        public bool IstMenge { get; set; }
        /// <summary>
        /// Maps a character index in Text to the IBAN character to print there.
        /// </summary>
        public Dictionary<int, char>? Vorgabe { get; set; }
    }

    /// <summary>
    /// Erkennt Beziehungen zwischen den Beträgen (Menge × Preis, Steueranteile, Summen) und rechnet sie mit
    /// einem gemeinsamen Faktor so um, dass sie weiter stimmen.
    /// </summary>
    private static class Betraege
    {
        /// <summary>
        /// A separate instance of the shared amount pattern.
        /// </summary>
        private static readonly Regex Geld = new(GeldMuster, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        /// <summary>
        /// A product matches if quantity × price, divided by one of these values, equals the line
        /// amount.
        /// </summary>
        private static readonly decimal[] Teiler = [1m, 100m, 1000m];
        private static readonly char[] Trennzeichen = [',', '.'];
        /// <summary>
        /// Rates always tried when looking for shares, in addition to the percentages found in the
        /// text.
        /// </summary>
        private static readonly decimal[] Grundsaetze = [19m, 7m, 16m, 5m];
        /// <summary>
        /// Range(70, 71) yields 70 to 140; dropping 90 to 110 leaves the factors 0.70–0.89 and
        /// 1.11–1.40, 50 values in all. The scaled amounts therefore always differ from the
        /// originals by at least 10 %.
        /// </summary>
        private static readonly decimal[] Faktoren = Enumerable.Range(70, 71).Where(n => n < 90 || n > 110).Select(n => n / 100m).ToArray();

        /// <summary>
        /// The last dot or comma is taken as the decimal separator and must be followed by 2–4
        /// characters. The other separator, if it occurs in the integer part, is the thousands mark
        /// and is removed. Example: 1.234,56 gives trenner 5, stellen 2, dezimal ',', tausender
        /// '.', and the digits 123456 become einheiten. Text without any separator returns false
        /// with dezimal set to a comma; all out values are assigned on every path.
        /// </summary>
        public static bool Lies(string text, out long einheiten, out int stellen, out char dezimal, out char? tausender)
        {
            einheiten = 0;
            tausender = null;
            var trenner = text.LastIndexOfAny(Trennzeichen);
            stellen = text.Length - trenner - 1;
            dezimal = trenner < 0 ? ',' : text[trenner];
            if (trenner < 0 || stellen is < 2 or > 4)
            {
                return false;
            }
            var ganz = text[..trenner];
            var andere = dezimal == ',' ? '.' : ',';
            if (ganz.Contains(andere, StringComparison.Ordinal))
            {
                tausender = andere;
            }
            var ziffern = ganz.Replace(andere.ToString(), string.Empty, StringComparison.Ordinal) + text[(trenner + 1)..];
            return ziffern.All(char.IsDigit) && long.TryParse(ziffern, NumberStyles.None, CultureInfo.InvariantCulture, out einheiten);
        }

        /// <summary>
        /// Thousands style is decided by a vote. An amount with a grouping mark counts for
        /// grouping; one whose decimal separator sits at index 4 or later without a mark counts
        /// against; a tie favours grouping. Only words that are digit-only and hold exactly one
        /// amount become solvable values, with Betrag = einheiten / 10^stellen, so 123456 with 2
        /// decimals gives 1234.56.
        /// </summary>
        public static Ergebnis Analysiere(List<Eintrag> eintraege, Random zufall, int versuch)
        {
            var werte = new List<Wert>();
            var mitTausender = 0;
            var ohneTausender = 0;
            foreach (var eintrag in eintraege)
            {
                var treffer = Geld.Matches(eintrag.Text);
                foreach (Match m in treffer)
                {
                    if (!Lies(m.Value, out var einheiten, out var stellen, out var dezimal, out var tausender))
                    {
                        continue;
                    }
                    if (tausender.HasValue)
                    {
                        mitTausender++;
                    }
                    else if (m.Value.IndexOf(dezimal, StringComparison.Ordinal) >= 4)
                    {
                        ohneTausender++;
                    }
                    if (treffer.Count == 1 && IstZahlwort(eintrag.Text))
                    {
                        werte.Add(new Wert(eintrag, einheiten / (decimal)Math.Pow(10, stellen), stellen));
                    }
                }
            }
            // Products come first: they flag quantities, which must be kept out of positive before
            // shares and sums are searched, and their targets may not be reused as shares.
            var beziehungen = Produkte(werte);
            var positive = werte.Where(w => !w.Wort.IstMenge && w.Betrag > 0).ToList();
            var saetze = Grundsaetze.Concat(Prozentsaetze(eintraege)).Distinct().ToList();
            var abgeleitet = beziehungen.Select(b => b.Ziel).ToHashSet();
            beziehungen.AddRange(Anteile(positive, saetze, abgeleitet));
            beziehungen.AddRange(Summen(positive));
            // Each of the 50 factors is solved independently, and failed ones are dropped. The
            // survivors are ranked by how many values change their count of integer digits, so
            // printed widths stay similar. Ties are broken by a random lot, and at most
            // FaktorVersuche solutions remain.
            var loesungen = Faktoren
                .Select(k => (Faktor: k, Los: zufall.Next(), Neu: Loese(k, werte, beziehungen)))
                .Where(t => t.Neu is not null)
                .OrderBy(t => werte.Count(w => t.Neu!.TryGetValue(w.Wort, out var y) && Stellen(y) != Stellen(w.Betrag)))
                .ThenBy(t => t.Los)
                .Take(FaktorVersuche)
                .ToList();
            // The chosen attempt supplies the factor, the solved map, and a lookup from each
            // template amount to its new values. Without such an attempt, factor 1 is returned
            // with an empty map and a lookup that maps each amount to itself.
            if (versuch < loesungen.Count)
            {
                var (faktor, _, neu) = loesungen[versuch];
                return new Ergebnis(faktor, mitTausender >= ohneTausender, neu!,
                    werte.Where(w => neu!.ContainsKey(w.Wort)).ToLookup(w => w.Betrag, w => neu![w.Wort]));
            }
            return new Ergebnis(1m, mitTausender >= ohneTausender, new Dictionary<Eintrag, decimal>(),
                werte.ToLookup(w => w.Betrag, w => w.Betrag));
        }

        /// <summary>
        /// Solves all amounts for factor k. It returns the new values per entry, or null if the
        /// relations cannot be satisfied with positive amounts.
        /// </summary>
        private static Dictionary<Eintrag, decimal>? Loese(decimal k, List<Wert> werte, List<Beziehung> beziehungen)
        {
            // Start state: every non-quantity is scaled by k and rounded to its own decimals,
            // while quantities stay as printed.
            var aktuell = werte.ToDictionary(w => w, w => w.Wort.IstMenge ? w.Betrag : Runde(w.Betrag * k, w.Stellen));
            // Bound values are those that take part in a plain sum or are the target of any
            // relation; they may not be adjusted freely.
            var gebunden = beziehungen.Where(b => b.Formel is null)
                .SelectMany(b => b.Quellen.Append(b.Ziel))
                .Concat(beziehungen.Select(b => b.Ziel))
                .ToHashSet();
            // Only sources that feed exactly one formula relation (a product or a share) are
            // candidates for tuning.
            var einmal = beziehungen.Where(b => b.Formel is not null)
                .GroupBy(b => b.Quellen[0])
                .Where(g => g.Count() == 1)
                .Select(g => g.Key)
                .ToHashSet();
            // Freie Quellen einer Formel so wählen, dass das Ziel genau den umgerechneten Betrag trifft.
            foreach (var beziehung in beziehungen.Where(b => b.Formel is not null && einmal.Contains(b.Quellen[0]) && !gebunden.Contains(b.Quellen[0])))
            {
                var quelle = beziehung.Quellen[0];
                var soll = Runde(beziehung.Ziel.Betrag * k, beziehung.Ziel.Stellen);
                var schritt = 1m / (decimal)Math.Pow(10, quelle.Stellen);
                var mitte = Runde(quelle.Betrag * k, quelle.Stellen);
                // The search steps by one unit of the source's last decimal, alternating above and
                // below the scaled value, for at most 200 steps each way and only through positive
                // values. Example with k = 1.2 and 10.00 = 2 × 5.00: soll is 12.00, mitte is 6.00,
                // and 2 × 6.00 hits at step 0. For 3 × 9.99 = 29.97 the target 35.96 is no
                // multiple of 3 cents, so no step hits; the price stays 11.99 and propagation
                // later sets the amount to 35.97.
                for (var i = 0; i <= 200; i++)
                {
                    var treffer = new[] { mitte + i * schritt, mitte - i * schritt }
                        .Where(q => q > 0)
                        .Select(q => (decimal?)q)
                        .FirstOrDefault(q => beziehung.Formel!(q!.Value) == soll);
                    if (treffer is { } wert)
                    {
                        aktuell[quelle] = wert;
                        break;
                    }
                }
            }
            // Relations are evaluated in the reading order of their targets and repeated until a
            // full round changes nothing, so chains such as net → tax → gross settle. If they do
            // not settle within 20 rounds, or any positive template amount ends at zero or below,
            // the factor is rejected with null.
            var reihenfolge = beziehungen.OrderBy(b => Lesefolge(b.Ziel.Wort)).ToList();
            for (var runde = 0; runde < 20; runde++)
            {
                var geaendert = false;
                foreach (var beziehung in reihenfolge)
                {
                    var wert = beziehung.Rechne(w => aktuell[w]);
                    if (wert != aktuell[beziehung.Ziel])
                    {
                        aktuell[beziehung.Ziel] = wert;
                        geaendert = true;
                    }
                }
                if (!geaendert)
                {
                    if (werte.Any(w => w.Betrag > 0 && aktuell[w] <= 0))
                    {
                        return null;
                    }
                    // The result is keyed by entry, using the first value of each entry.
                    // Quantities are left out, so Ersetze keeps them.
                    return werte.Where(w => !w.Wort.IstMenge)
                        .GroupBy(w => w.Wort)
                        .ToDictionary(g => g.Key, g => aktuell[g.First()]);
                }
            }
            return null;
        }

        /// <summary>
        /// Sort key: page, then line from top to bottom (the two-point bucket negated, since PDF y
        /// grows upward), then x.
        /// </summary>
        private static (int, double, double) Lesefolge(Eintrag e)
            => (e.Seite, -Math.Round(e.Grundlinie / 2), e.Rahmen.Left);

        /// <summary>
        /// Returns whichever of the given values appears last in reading order.
        /// </summary>
        private static Wert Letzter(params Wert[] werte)
            => werte.OrderBy(w => Lesefolge(w.Wort)).Last();

        /// <summary>
        /// Halves round away from zero: 2.345 becomes 2.35, and −2.345 becomes −2.35.
        /// </summary>
        private static decimal Runde(decimal wert, int stellen)
            => Math.Round(wert, stellen, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Number of integer digits: 1234.56 gives 4, and 0.99 gives 1 because the truncated value
        /// prints as 0.
        /// </summary>
        private static int Stellen(decimal wert)
            => Math.Truncate(Math.Abs(wert)).ToString(CultureInfo.InvariantCulture).Length;

        /// <summary>Menge × Preis = Betrag innerhalb einer Zeile, höchstens eine Beziehung je Zeile.</summary>
        private static List<Beziehung> Produkte(List<Wert> werte)
        {
            // Values are grouped into lines the same way as elsewhere (page plus two-point
            // baseline bucket) and ordered left to right before Produkt looks for a triple.
            var beziehungen = new List<Beziehung>();
            foreach (var zeile in werte.GroupBy(w => (w.Wort.Seite, Math.Round(w.Wort.Grundlinie / 2))))
            {
                var reihe = zeile.OrderBy(w => w.Wort.Rahmen.Left).ToList();
                if (Produkt(reihe) is { } beziehung)
                {
                    beziehungen.Add(beziehung);
                }
            }
            return beziehungen;
        }

        /// <summary>
        /// Tries each pair d &lt; e, in left-to-right order, as quantity and price, and any third
        /// non-zero value f as the amount. The first triple within 0.021 after division by 1, 100
        /// or 1000 wins, and its left factor becomes the quantity. versatz keeps the template's
        /// rounding offset: 1.5 × 3.33 = 4.995 printed as 4.99 gives versatz 4.99 − 5.00 = −0.01,
        /// which the formula adds to every recomputed amount.
        /// </summary>
        private static Beziehung? Produkt(List<Wert> reihe)
        {
            for (var d = 0; d < reihe.Count; d++)
            {
                for (var e = d + 1; e < reihe.Count; e++)
                {
                    for (var f = 0; f < reihe.Count; f++)
                    {
                        if (f == d || f == e || reihe[f].Betrag == 0)
                        {
                            continue;
                        }
                        foreach (var teiler in Teiler)
                        {
                            var produkt = reihe[d].Betrag * reihe[e].Betrag / teiler;
                            if (Math.Abs(produkt - reihe[f].Betrag) > 0.021m)
                            {
                                continue;
                            }
                            var menge = reihe[d];
                            var preis = reihe[e];
                            var betrag = reihe[f];
                            menge.Wort.IstMenge = true;
                            var versatz = betrag.Betrag - Runde(produkt, betrag.Stellen);
                            return new Beziehung(betrag, [preis], p => Runde(menge.Betrag * p / teiler, betrag.Stellen) + versatz);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds percentages of one or two digits with up to two decimals, an optional space, then
        /// %; a comma is read as a dot. So 19 % gives 19 and 7,5% gives 7.5. Entry texts are joined
        /// with spaces first, so a number and a separate % word still match.
        /// </summary>
        private static IEnumerable<decimal> Prozentsaetze(List<Eintrag> eintraege)
        {
            var text = string.Join(" ", eintraege.Select(e => e.Text));
            foreach (Match m in Regex.Matches(text, "(?<!\\d)(\\d{1,2}(?:[.,]\\d{1,2})?)\\s?%", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
            {
                if (decimal.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var satz) && satz > 0)
                {
                    yield return satz;
                }
            }
        }

        /// <summary>Steueranteile: ein Betrag ist ein Prozentsatz eines anderen (netto oder brutto).</summary>
        private static IEnumerable<Beziehung> Anteile(List<Wert> werte, List<decimal> saetze, HashSet<Wert> abgeleitet)
        {
            // For every positive base and rate, two share factors are tried: rate/100 (a share on
            // top of net) and rate/(100 + rate) (a share contained in gross). The expected share
            // is rounded to cents and looked up exactly with offsets from −0.02 to +0.02. For a
            // base of 119.00 at 19 %, 22.61 and 19.00 are searched. Product targets are never
            // shares, and a share below 0.05 or equal to its base is skipped.
            var nachBetrag = werte.ToLookup(w => w.Betrag);
            var kandidaten = new List<(Wert Basis, decimal Faktor, Wert Anteil, decimal Versatz)>();
            foreach (var basis in werte)
            {
                foreach (var satz in saetze)
                {
                    foreach (var faktor in new[] { satz / 100, satz / (100 + satz) })
                    {
                        var erwartet = Runde(basis.Betrag * faktor, 2);
                        for (var abweichung = -0.02m; abweichung <= 0.02m; abweichung += 0.01m)
                        {
                            var betrag = erwartet + abweichung;
                            if (betrag < 0.05m || betrag == basis.Betrag)
                            {
                                continue;
                            }
                            foreach (var anteil in nachBetrag[betrag])
                            {
                                if (!abgeleitet.Contains(anteil) && !ReferenceEquals(anteil.Wort, basis.Wort))
                                {
                                    kandidaten.Add((basis, faktor, anteil, anteil.Betrag - Runde(basis.Betrag * faktor, anteil.Stellen)));
                                }
                            }
                        }
                    }
                }
            }
            // Each share keeps a single base, chosen by the smallest rounding offset, then by a
            // base that precedes the share in reading order, then by the closest baseline. The
            // formula reapplies the factor and adds the offset.
            foreach (var gruppe in kandidaten.GroupBy(k => k.Anteil))
            {
                var (quelle, anteilFaktor, ziel, versatz) = gruppe
                    .OrderBy(k => Math.Abs(k.Versatz))
                    .ThenBy(k => Lesefolge(k.Basis.Wort).CompareTo(Lesefolge(k.Anteil.Wort)) >= 0 ? 1 : 0)
                    .ThenBy(k => Math.Abs(k.Basis.Wort.Grundlinie - k.Anteil.Wort.Grundlinie))
                    .First();
                yield return new Beziehung(ziel, [quelle], b => Runde(b * anteilFaktor, ziel.Stellen) + versatz);
            }
        }

        /// <summary>Summen aus zwei Beträgen einer Seite und Spaltensummen untereinander stehender Beträge.</summary>
        private static IEnumerable<Beziehung> Summen(List<Wert> werte)
        {
            // On each page, any two values whose exact sum equals a third value form a relation.
            // If the sum comes last in reading order it is the target. Otherwise the last of the
            // three becomes the target, which Rechne computes as summe + andere − 2 × andere.
            // Example with 119.00, 100.00, 19.00 read in that order: the target is 19.00 = 119.00
            // − 100.00.
            foreach (var seite in werte.GroupBy(w => w.Wort.Seite))
            {
                var liste = seite.ToList();
                var nachBetrag = liste.ToLookup(w => w.Betrag);
                for (var i = 0; i < liste.Count; i++)
                {
                    for (var j = i + 1; j < liste.Count; j++)
                    {
                        foreach (var summe in nachBetrag[liste[i].Betrag + liste[j].Betrag])
                        {
                            if (summe == liste[i] || summe == liste[j])
                            {
                                continue;
                            }
                            var erster = liste[i];
                            var zweiter = liste[j];
                            var letzter = Letzter(erster, zweiter, summe);
                            if (letzter == summe)
                            {
                                yield return new Beziehung(summe, [erster, zweiter]);
                            }
                            else
                            {
                                var andere = letzter == erster ? zweiter : erster;
                                yield return new Beziehung(letzter, [summe, andere]) { Abzug = [andere] };
                            }
                        }
                    }
                }
                // Column sums: values are grouped by right edge in three-point buckets and read
                // top to bottom. Every consecutive run of two or more values is summed and matched
                // against any later value on the page with that total. A run of only two terms
                // needs a total whose right edge differs from the last term's by more than 6
                // points.
                foreach (var spalte in liste.GroupBy(w => Math.Round(w.Wort.Rahmen.Right / 3)))
                {
                    var reihe = spalte.OrderBy(w => Lesefolge(w.Wort)).ToList();
                    for (var i = 0; i < reihe.Count; i++)
                    {
                        var laufend = reihe[i].Betrag;
                        for (var j = i + 1; j < reihe.Count; j++)
                        {
                            laufend += reihe[j].Betrag;
                            var teile = reihe.GetRange(i, j - i + 1);
                            foreach (var gesamt in nachBetrag[laufend])
                            {
                                if (Lesefolge(gesamt.Wort).CompareTo(Lesefolge(reihe[j].Wort)) > 0
                                    && (j - i >= 2 || Math.Abs(gesamt.Wort.Rahmen.Right - reihe[j].Wort.Rahmen.Right) > 6))
                                {
                                    yield return new Beziehung(gesamt, teile);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Zuordnung maps a template amount to the new value of each of its occurrences.
        /// </summary>
        public sealed record Ergebnis(decimal Faktor, bool Tausenderpunkt, IReadOnlyDictionary<Eintrag, decimal> Neu, ILookup<decimal, decimal> Zuordnung);

        /// <summary>
        /// Wort is the entry, Betrag the parsed decimal, and Stellen the number of printed
        /// decimals.
        /// </summary>
        private sealed record Wert(Eintrag Wort, decimal Betrag, int Stellen);

        /// <summary>
        /// The target is computed from its sources; when a Formel is present, it takes only the
        /// first source.
        /// </summary>
        private sealed record Beziehung(Wert Ziel, IReadOnlyList<Wert> Quellen, Func<decimal, decimal>? Formel = null)
        {
            /// <summary>
            /// Without a Formel the target is the sum of all sources minus twice the Abzug values,
            /// which turns a listed source into a subtracted one.
            /// </summary>
            public decimal Rechne(Func<Wert, decimal> wert)
                => Formel is null
                    ? Quellen.Sum(wert) - 2 * Abzug.Sum(wert)
                    : Formel(wert(Quellen[0]));

            /// <summary>
            /// Sources to subtract; empty for ordinary sums and for formulas.
            /// </summary>
            public IReadOnlyList<Wert> Abzug { get; init; } = [];
        }
    }

    /// <summary>
    /// Holds the replacement state for one run: caches that give equal numbers and words equal
    /// substitutes, the margin words, the secret tokens, the amount results copied from Betraege,
    /// and the day shift.
    /// </summary>
    private sealed class Ersatz
    {
        /// <summary>
        /// Letter groups sorted by shape; Buchstabe picks a substitute from the group of the letter
        /// being replaced.
        /// </summary>
        private const string Vokale = "aeou";
        private const string KonsonantenMitte = "cnsvxz";
        private const string KonsonantenOben = "bdhk";
        private const string SchmalOben = "flt";
        private const string Unterlaenge = "gpqy";
        private const string Breit = "mw";
        /// <summary>
        /// Shared with the caller, so the draws made here interleave with Betraege's lots in a
        /// fixed order.
        /// </summary>
        private readonly Random _zufall;
        /// <summary>
        /// The kept-word set from Behalten; all lookups use lowercase strings.
        /// </summary>
        private readonly HashSet<string> _behalten;

        /// <summary>
        /// Faktor, NeueBetraege and Tausenderpunkt are copied from the Betraege result before
        /// Ersetze runs. With the defaults, amounts are only reformatted, not scaled.
        /// </summary>
        public decimal Faktor { get; set; } = 1;
        public IReadOnlyDictionary<Eintrag, decimal> NeueBetraege { get; set; } = new Dictionary<Eintrag, decimal>();
        public bool Tausenderpunkt { get; set; } = true;

        /// <summary>
        /// Wörter, die am Rand stehen — sie gelten nicht als allgemeine Wörter.
        /// </summary>
        private readonly HashSet<string> _rand = new(StringComparer.Ordinal);

        /// <summary>Einmal vergebene Ersatznummern, damit dieselbe Nummer überall gleich ersetzt wird.</summary>
        private readonly Dictionary<string, string> _nummern = new(StringComparer.Ordinal);

        /// <summary>Einmal vergebene Ersatzwörter, in Kleinschreibung.</summary>
        private readonly Dictionary<string, string> _woerter = new(StringComparer.Ordinal);

        /// <summary>
        /// Geheimwörter der Vorlage: kein Ersatz darf sie enthalten.
        /// </summary>
        private readonly HashSet<string> _geheim = new(StringComparer.Ordinal);

        /// <summary>
        /// The day shift is drawn first: a magnitude from 30 to 399 (the upper bound is exclusive)
        /// with a random sign, so dates move by at least 30 days in either direction.
        /// </summary>
        public Ersatz(Random zufall, HashSet<string> behalten)
        {
            _zufall = zufall;
            _behalten = behalten;
            var tage = zufall.Next(30, 400);
            Tage = zufall.Next(2) == 0 ? -tage : tage;
        }

        /// <summary>
        /// Signed day offset applied to every date and reported in the result.
        /// </summary>
        public int Tage { get; }

        /// <summary>
        /// Ob eine Buchstaben- oder Ziffernfolge als geheim gilt: mindestens vier Zeichen, keine Jahreszahl,
        /// und entweder keine reine Buchstabenfolge oder weder Beschriftung noch allgemeines Wort.
        /// </summary>
        public static bool IstGeheim(string klein, Ersatz ersatz)
            => klein.Length >= 4
               && !RechnungsNachbau.IstJahr(klein)
               && !klein.All(c => c == '0')
               && (!klein.All(char.IsLetter) || (!ersatz.IstBeschriftung(klein) && !ersatz.BleibtAllgemein(klein)));

        /// <summary>
        /// Collects margin words of at least two letters, lowercased. BleibtAllgemein then refuses
        /// them, so they neither stay as common words nor escape the secret list.
        /// </summary>
        public void MerkeRand(List<Eintrag> eintraege)
        {
            foreach (var zeile in eintraege.Where(e => e.Rand))
            {
                foreach (var wort in Folgen(zeile.Text).Where(t => char.IsLetter(t[0]) && t.Length >= 2))
                {
                    _rand.Add(wort.ToLowerInvariant());
                }
            }
        }

        /// <summary>
        /// A common word stays only if it never appeared in the margin.
        /// </summary>
        public bool BleibtAllgemein(string klein) => RechnungsNachbau.IstAllgemein(klein) && !_rand.Contains(klein);

        /// <summary>
        /// Every letter or digit run of every entry, body included, is tested. For example, 12345
        /// is secret, while 2024 (a year), 0000 and a list word are not.
        /// </summary>
        public void MerkeGeheimes(List<Eintrag> eintraege)
        {
            foreach (var eintrag in eintraege)
            {
                foreach (var wort in Folgen(eintrag.Text))
                {
                    if (IstGeheim(wort.ToLowerInvariant(), this))
                    {
                        _geheim.Add(wort.ToLowerInvariant());
                    }
                }
            }
        }

        /// <summary>
        /// Substring test on the lowercase text; secrets longer than the text are skipped straight
        /// away.
        /// </summary>
        private bool EnthaeltGeheimes(string text)
        {
            var klein = text.ToLowerInvariant();
            return _geheim.Any(g => g.Length <= klein.Length && klein.Contains(g, StringComparison.Ordinal));
        }

        /// <summary>
        /// Zusammenhängende Folgen von Buchstaben oder Ziffern eines Wortes.
        /// </summary>
        public static IEnumerable<string> Folgen(string text)
        {
            // Splits at every change between letters and digits and drops everything else: AB12-cd
            // gives AB, 12 and cd.
            var i = 0;
            while (i < text.Length)
            {
                if (!char.IsLetterOrDigit(text[i]))
                {
                    i++;
                    continue;
                }
                var start = i;
                var zahl = char.IsDigit(text[i]);
                while (i < text.Length && char.IsLetterOrDigit(text[i]) && char.IsDigit(text[i]) == zahl)
                {
                    i++;
                }
                yield return text[start..i];
            }
        }

        /// <summary>
        /// Ob ein Wort (nötigenfalls ohne Plural-s) in den Wortlisten steht — auch Zusammensetzungen
        /// aus bis zu drei bekannten Gliedern.
        /// </summary>
        public bool IstBeschriftung(string klein, int tiefe = 0)
        {
            // A word is a label if it is in the kept list directly, or after dropping a final s
            // when it is longer than three characters. Otherwise known prefixes of at least three
            // characters (also with a trailing s) are tried, and the remainder, also at least
            // three characters, is checked recursively; depth 2 limits compounds to three parts.
            // If rechnung and datum are kept, rechnungsdatum is found at the split rechnungs +
            // datum.
            if (_behalten.Contains(klein) || (klein.Length > 3 && klein[^1] == 's' && _behalten.Contains(klein[..^1])))
            {
                return true;
            }
            if (tiefe >= 2)
            {
                return false;
            }
            for (var i = 3; i <= klein.Length - 3; i++)
            {
                var vorn = klein[..i];
                if (!_behalten.Contains(vorn) && !(vorn[^1] == 's' && vorn.Length > 3 && _behalten.Contains(vorn[..^1])))
                {
                    continue;
                }
                if (IstBeschriftung(klein[i..], tiefe + 1))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sucht je Zeile gültige IBANs, auch über mehrere Wörter verteilt, und legt für ihre Zeichen
        /// eine neue IBAN mit gültiger Prüfziffer als Vorgabe fest.
        /// </summary>
        public void SetzeIbans(List<Eintrag> eintraege)
        {
            // Each line is rebuilt as text with one space between words, and zeichen maps every
            // text position to its entry and character index, so matches that span several words
            // can be written back. New characters go only to non-space positions and only up to
            // the valid length, so trailing text the pattern swallowed keeps its template
            // characters.
            foreach (var zeile in eintraege.GroupBy(e => (e.Seite, Math.Round(e.Grundlinie / 2))))
            {
                var wörter = zeile.OrderBy(e => e.Rahmen.Left).ToList();
                var text = new StringBuilder();
                var zeichen = new List<(Eintrag? Wort, int Index)>(); // null = eingefügter Leerraum
                foreach (var eintrag in wörter)
                {
                    if (text.Length > 0)
                    {
                        text.Append(' ');
                        zeichen.Add((null, -1));
                    }
                    for (var i = 0; i < eintrag.Text.Length; i++)
                    {
                        text.Append(eintrag.Text[i]);
                        zeichen.Add((eintrag, i));
                    }
                }
                foreach (Match treffer in IbanMuster.Matches(text.ToString()))
                {
                    var roh = treffer.Value;
                    var laenge = GueltigeIbanLaenge(roh);
                    if (laenge == 0)
                    {
                        continue;
                    }
                    // The replacement keeps the country code and the letter/digit pattern of the
                    // valid part.
                    var neu = NeueIban(roh.Replace(" ", string.Empty, StringComparison.Ordinal)[..laenge]);
                    for (int n = 0, p = treffer.Index; p < treffer.Index + treffer.Length && n < neu.Length; p++)
                    {
                        if (text[p] == ' ')
                        {
                            continue;
                        }
                        var (wort, index) = zeichen[p];
                        if (wort is not null)
                        {
                            (wort.Vorgabe ??= [])[index] = neu[n];
                        }
                        n++;
                    }
                }
            }
        }

        /// <summary>
        /// Längste Länge, bei der die IBAN nach ISO 7064 (Mod 97) gültig ist, sonst 0.
        /// </summary>
        private static int GueltigeIbanLaenge(string roh)
        {
            // The pattern may run on into following characters, so lengths are tried from the
            // smaller of 34 and the available length down to 15, longest first. A length is valid
            // when the first four characters, moved to the end, give remainder 1 modulo 97.
            var sauber = roh.Replace(" ", string.Empty, StringComparison.Ordinal);
            for (var laenge = Math.Min(sauber.Length, 34); laenge >= 15; laenge--)
            {
                if (Mod97(sauber.Substring(4, laenge - 4) + sauber[..4]) == 1)
                {
                    return laenge;
                }
            }
            return 0;
        }

        /// <summary>
        /// Each digit of the body becomes a random digit and each letter a random uppercase letter.
        /// The check digits are 98 minus the remainder of body + country + 00, written with two
        /// digits (7 becomes 07), so the result gives remainder 1 in Mod97.
        /// </summary>
        private string NeueIban(string iban)
        {
            var körper = new StringBuilder();
            foreach (var c in iban[4..])
            {
                körper.Append(char.IsDigit(c)
                    ? (char)('0' + _zufall.Next(10))
                    : (char)('A' + _zufall.Next(26)));
            }
            var prüf = 98 - Mod97(körper + iban[..2] + "00");
            return iban[..2] + prüf.ToString("00", CultureInfo.InvariantCulture) + körper;
        }

        /// <summary>
        /// Letters become the numbers 10 (A) to 35 (Z) and digits stay as they are. The resulting
        /// digit string can be far too long for a long, hence BigInteger.
        /// </summary>
        private static int Mod97(string text)
        {
            var ziffern = new StringBuilder();
            foreach (var c in text)
            {
                ziffern.Append(char.IsDigit(c)
                    ? c.ToString()
                    : (char.ToUpperInvariant(c) - 'A' + 10).ToString(CultureInfo.InvariantCulture));
            }
            return (int)(BigInteger.Parse(ziffern.ToString(), CultureInfo.InvariantCulture) % 97);
        }

        /// <summary>
        /// Ersetzt Datum, Beträge, Zahlen und Wörter eines Eintrags; Vorgaben (IBAN) gehen vor.
        /// </summary>
        public string Ersetze(Eintrag e, Eintrag? naechstes)
        {
            // Order of precedence: Bleibt returns the template text at once. Inside the loop an
            // IBAN preset beats every category, then forced replacement applies, then the category
            // rules.
            if (e.Bleibt)
            {
                return e.Text;
            }
            var text = e.Text;
            // Kurze Buchstabenteile zwischen Ziffern deuten auf eine Kennung: ihre Zahlen werden immer ersetzt.
            var buchstabenteile = Folgen(text).Where(t => char.IsLetter(t[0])).ToList();
            // Example AB-12345: one letter run ab of length 2, digits present, seven letters and
            // digits. Unless ab is a label, the word looks like an identifier, and even its short
            // numbers go through Nummer.
            var wirktWieKennung = buchstabenteile.Count > 0
                && text.Any(char.IsDigit)
                && text.Count(char.IsLetterOrDigit) >= 4
                && !buchstabenteile.All(t => t.Length >= 2 && IstBeschriftung(t.ToLowerInvariant()))
                && buchstabenteile.Any(t => t.Length <= 3);
            var treffer = Muster.Matches(text);
            var ergebnis = new StringBuilder();
            var seit = 0;
            foreach (Match tr in treffer)
            {
                // Text between matches, such as punctuation and spaces, is copied unchanged.
                ergebnis.Append(text, seit, tr.Index - seit);
                seit = tr.Index + tr.Length;
                // If any position of the match carries a preset, the preset characters fill those
                // positions and the other positions keep their template characters.
                if (e.Vorgabe is not null && Enumerable.Range(tr.Index, tr.Length).Any(e.Vorgabe.ContainsKey))
                {
                    for (var i = tr.Index; i < seit; i++)
                    {
                        ergebnis.Append(e.Vorgabe.TryGetValue(i, out var zeichen) ? zeichen : text[i]);
                    }
                    continue;
                }
                // The percent test looks at what follows the match within this word or, when the
                // match ends the word, at the next word.
                var prozent = Prozent(text, seit, naechstes, tr.Index + tr.Length == text.Length);
                // A monat match whose month word or day is not recognised still has its digits
                // randomized, while its letters stay.
                if (tr.Groups["monat"].Success && MonatsDatum(tr.Value) is { } monat)
                {
                    ergebnis.Append(e.Erzwingen ? Ziffern(tr.Value) : monat);
                }
                else if (tr.Groups["monat"].Success)
                {
                    ergebnis.Append(Ziffern(tr.Value));
                }
                else if (tr.Groups["datum"].Success)
                {
                    ergebnis.Append(e.Erzwingen ? Ziffern(tr.Value) : Datum(tr.Value));
                }
                else if (tr.Groups["geld"].Success)
                {
                    // Amounts: forced ones get random digits, percentages and quantities stay, and
                    // the rest are reformatted from the solved value if Betraege found one,
                    // otherwise scaled by Faktor.
                    ergebnis.Append(e.Erzwingen
                        ? Ziffern(tr.Value)
                        : (prozent || e.IstMenge)
                            ? tr.Value
                            : Betrag(tr.Value, NeueBetraege.TryGetValue(e, out var neuer) ? neuer : (decimal?)null));
                }
                else if (tr.Groups["zahl"].Success)
                {
                    // Plain numbers: identifier-like or phone digits are replaced unless they form
                    // a year. Otherwise percentages, numbers of up to three digits and years stay,
                    // and longer numbers are replaced; so 42 stays, and 12345 gets one consistent
                    // substitute.
                    ergebnis.Append(e.Erzwingen
                        ? Ziffern(tr.Value)
                        : ((wirktWieKennung || e.Rufnummer) && !IstJahr(tr.Value))
                            ? Nummer(tr.Value)
                            : (prozent || tr.Length <= 3 || IstJahr(tr.Value))
                                ? tr.Value
                                : Nummer(tr.Value));
                }
                else
                {
                    var klein = tr.Value.ToLowerInvariant();
                    // A letter run stays unless forced, provided it is a single letter, a label,
                    // or a common word outside the margin.
                    ergebnis.Append(!e.Erzwingen && (tr.Length == 1 || IstBeschriftung(klein) || (!e.Rand && BleibtAllgemein(klein)))
                        ? tr.Value
                        : Wort(tr.Value));
                }
            }
            // The tail after the last match is copied unchanged.
            ergebnis.Append(text, seit, text.Length - seit);
            return ergebnis.ToString();
        }

        /// <summary>
        /// True when the rest of the word, with spaces trimmed, starts with %, or when the match
        /// ends the word and the next word starts with %.
        /// </summary>
        private static bool Prozent(string text, int nach, Eintrag? naechstes, bool amEnde)
            => text[nach..].TrimStart().StartsWith('%')
               || (amEnde && (naechstes?.Text.StartsWith('%') ?? false));

        /// <summary>
        /// Rechnet einen Betrag um — mit dem vorab gelösten Wert oder dem Faktor — und setzt ihn im Format der Vorlage.
        /// </summary>
        private string Betrag(string wert, decimal? gerechnet)
        {
            // Text that Lies cannot parse is returned unchanged.
            if (!RechnungsNachbau.Betraege.Lies(wert, out var einheiten, out var stellen, out var dezimal, out var tausender))
            {
                return wert;
            }
            // Works in minor units of 10^stellen per unit. Example: 1.234,56 with Faktor 1.2 and
            // no solved value gives 123456 × 1.2 = 148147.2, rounded to 148147. The integer part
            // 1481 is grouped because the template had a mark, so the output is 1.481,47.
            var faktor = (long)Math.Pow(10, stellen);
            var zahl = gerechnet is { } g
                ? (long)Math.Round(g * faktor)
                : (long)Math.Round(einheiten * Faktor, MidpointRounding.AwayFromZero);
            var ganz = (zahl / faktor).ToString(CultureInfo.InvariantCulture);
            // Grouping applies when the template was grouped, or when the document prefers
            // grouping and the template's integer part had at most three digits. So 999,00 scaled
            // to 1198,80 prints as 1.198,80, while an ungrouped 1234,00 stays ungrouped.
            var punkt = tausender.HasValue
                || (Tausenderpunkt && wert.IndexOf(dezimal, StringComparison.Ordinal) <= 3);
            // The grouping mark is the template's own, or else whichever of dot and comma is not
            // the decimal separator.
            var stelle = tausender ?? (dezimal == ',' ? '.' : ',');
            if (punkt && ganz.Length > 3)
            {
                var fuehrend = new StringBuilder();
                for (var i = 0; i < ganz.Length; i++)
                {
                    if (i > 0 && (ganz.Length - i) % 3 == 0)
                    {
                        fuehrend.Append(stelle);
                    }
                    fuehrend.Append(ganz[i]);
                }
                ganz = fuehrend.ToString();
            }
            return $"{ganz}{dezimal}{(zahl % faktor).ToString(new string('0', stellen), CultureInfo.InvariantCulture)}";
        }

        private string Datum(string wert)
        {
            // Day and month keep their printed width, and the year keeps its two or four digits; a
            // dash separator means ISO order. Two-digit years are read as 20xx, and impossible
            // dates such as 31.02.2024 get random digits instead. Example: 28.02.2024 with Tage 30
            // becomes 29.03.2024, since 2024 has a 29 February.
            var teile = Regex.Split(wert, "[./-]", RegexOptions.None, TimeSpan.FromSeconds(1));
            var trennung = wert.First(c => !char.IsDigit(c));
            static string Stellig(int zahl, string vorlage) => zahl.ToString(new string('0', vorlage.Length), CultureInfo.InvariantCulture);
            var iso = trennung == '-';
            var jahr = int.Parse(iso ? teile[0] : teile[2], CultureInfo.InvariantCulture);
            var monat = int.Parse(teile[1], CultureInfo.InvariantCulture);
            var tag = int.Parse(iso ? teile[2] : teile[0], CultureInfo.InvariantCulture);
            if (jahr < 100)
            {
                jahr += 2000;
            }
            if (monat is < 1 or > 12 || tag < 1 || tag > DateTime.DaysInMonth(jahr, monat))
            {
                return Ziffern(wert);
            }
            var verschoben = new DateTime(jahr, monat, tag, 0, 0, 0, DateTimeKind.Unspecified).AddDays(Tage);
            if (iso)
            {
                return verschoben.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            var jahrText = teile[2].Length == 2
                ? (verschoben.Year % 100).ToString("00", CultureInfo.InvariantCulture)
                : verschoben.Year.ToString(CultureInfo.InvariantCulture);
            return Stellig(verschoben.Day, teile[0]) + trennung + Stellig(verschoben.Month, teile[1]) + trennung + jahrText;
        }

        /// <summary>
        /// Month names in four spellings. MonatsDatum searches the lists in order and writes the
        /// shifted month from the list it matched, so language and abbreviation length are kept. A
        /// word found in several lists, such as jan or apr, resolves to the first one.
        /// </summary>
        private static readonly string[][] Monate =
        [
            ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"],
            ["jan", "feb", "mär", "apr", "mai", "jun", "jul", "aug", "sep", "okt", "nov", "dez"],
            ["january", "february", "march", "april", "may", "june", "july", "august", "september", "october", "november", "december"],
            ["januar", "februar", "märz", "april", "mai", "juni", "juli", "august", "september", "oktober", "november", "dezember"],
        ];

        /// <summary>
        /// Verschiebt ein Datum mit Monatsnamen ("29. Jan 2025") und behält Sprache und Schreibweise des Monats.
        /// </summary>
        private string? MonatsDatum(string wert)
        {
            // Groups: day, separator, month word, optional dot, separator, year. The month's
            // capitalisation is copied (all caps, capitalised or lowercase), and a two-digit day
            // keeps two digits. Example: 05 Mar 2024 with Tage −10 gives 2024-02-24 and prints 24
            // Feb 2024. Unknown words and impossible days return null.
            var m = Regex.Match(wert, @"^(\d{1,2})([-. ])(\p{L}+)(\.?)([-. ])(\d{2,4})$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            if (!m.Success)
            {
                return null;
            }
            var wort = m.Groups[3].Value;
            foreach (var monate in Monate)
            {
                var nr = Array.IndexOf(monate, wort.ToLowerInvariant()) + 1;
                if (nr == 0)
                {
                    continue;
                }
                var jahr = int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture);
                var tag = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (jahr < 100)
                {
                    jahr += 2000;
                }
                if (tag < 1 || tag > DateTime.DaysInMonth(jahr, nr))
                {
                    return null;
                }
                var ergebnis = new DateTime(jahr, nr, tag, 0, 0, 0, DateTimeKind.Unspecified).AddDays(Tage);
                var monat = monate[ergebnis.Month - 1];
                monat = wort.All(char.IsUpper) ? monat.ToUpperInvariant()
                    : char.IsUpper(wort[0]) ? char.ToUpperInvariant(monat[0]) + monat[1..]
                    : monat;
                var tagText = ergebnis.Day.ToString(m.Groups[1].Length == 2 ? "00" : "0", CultureInfo.InvariantCulture);
                var jahrText = m.Groups[6].Length == 2
                    ? (ergebnis.Year % 100).ToString("00", CultureInfo.InvariantCulture)
                    : ergebnis.Year.ToString(CultureInfo.InvariantCulture);
                return tagText + m.Groups[2].Value + monat + m.Groups[4].Value + m.Groups[5].Value + jahrText;
            }
            return null;
        }

        /// <summary>
        /// Cached per exact input string, so a number repeated in the document gets the same
        /// substitute. Up to 200 redraws avoid the input itself and any secret token; after that
        /// the last draw is kept.
        /// </summary>
        private string Nummer(string wert)
        {
            if (_nummern.TryGetValue(wert, out var vorhanden))
            {
                return vorhanden;
            }
            var neu = Ziffern(wert);
            for (var zaehler = 0; zaehler < 200 && (string.Equals(neu, wert, StringComparison.Ordinal) || EnthaeltGeheimes(neu)); zaehler++)
            {
                neu = Ziffern(wert);
            }
            _nummern[wert] = neu;
            return neu;
        }

        /// <summary>
        /// Non-digits stay in place. The first digit keeps a leading zero or else becomes 1–9, and
        /// the remaining digits are 0–9. So 0471 keeps its leading 0, 5230 never gains one, and the
        /// length is preserved.
        /// </summary>
        private string Ziffern(string wert)
        {
            var ergebnis = new StringBuilder(wert.Length);
            var vorn = true;
            foreach (var c in wert)
            {
                if (!char.IsDigit(c))
                {
                    ergebnis.Append(c);
                    continue;
                }
                ergebnis.Append(vorn && c == '0' ? '0' : (char)('0' + (vorn ? _zufall.Next(1, 10) : _zufall.Next(10))));
                vorn = false;
            }
            return ergebnis.ToString();
        }

        /// <summary>
        /// Cached per lowercase word. If an already replaced word of four or more letters is a
        /// prefix of this one, its substitute is reused as the start; if this word is a prefix of
        /// an already replaced one, the matching prefix of that substitute is used; the longest
        /// match wins. A remainder that is a known ending is kept on the first try, so once
        /// rechnung is replaced, rechnungen keeps its en.
        /// </summary>
        private string Wort(string wert)
        {
            var klein = wert.ToLowerInvariant();
            if (!_woerter.TryGetValue(klein, out var neu))
            {
                // Gleicher Wortanfang wie ein bereits ersetztes Wort: derselbe Ersatzanfang.
                var beginn = string.Empty;
                foreach (var (alt, wie) in _woerter)
                {
                    if (alt.Length >= 4 && klein.StartsWith(alt, StringComparison.Ordinal) && alt.Length > beginn.Length)
                    {
                        beginn = wie;
                    }
                    else if (klein.Length >= 4 && alt.StartsWith(klein, StringComparison.Ordinal) && klein.Length > beginn.Length)
                    {
                        beginn = wie[..klein.Length];
                    }
                }
                var ende = klein[beginn.Length..];
                var endung = beginn.Length > 0 && Endungen.Contains(ende);
                // Up to 200 tries: the result must differ from the input, must not be a label, and
                // must contain no secret, also when j and q are read as k. If every try fails, the
                // last one is kept.
                for (var zaehler = 0; zaehler < 200; zaehler++)
                {
                    neu = beginn + (endung && zaehler == 0 ? ende : string.Concat(ende.Select(Buchstabe)));
                    if (!string.Equals(neu, klein, StringComparison.Ordinal)
                        && !IstBeschriftung(neu)
                        && !EnthaeltGeheimes(neu)
                        && !EnthaeltGeheimes(neu.Replace('j', 'k').Replace('q', 'k')))
                    {
                        break;
                    }
                }
                _woerter[klein] = neu;
            }
            var ergebnis = new StringBuilder(wert.Length);
            for (var i = 0; i < wert.Length; i++)
            {
                // Case is copied position by position, so RECHNUNG gets an all-caps substitute and
                // Rechnung a capitalised one.
                ergebnis.Append(char.IsUpper(wert[i]) ? Gross(neu![i]) : neu![i]);
            }
            return ergebnis.ToString();
        }

        /// <summary>
        /// Lowercase j and q are printed as K when the position is uppercase.
        /// </summary>
        private static char Gross(char neu) => neu is 'j' or 'q' ? 'K' : char.ToUpperInvariant(neu);

        /// <summary>
        /// Ein Ersatzbuchstabe mit ähnlicher Form (Vokal, Ober-/Unterlänge, Breite), damit das Wortbild erhalten bleibt.
        /// </summary>
        private char Buchstabe(char c)
        {
            // Picks a random letter from the shape group of the input letter. Accented vowels map
            // to a, e, o or u; i maps to i or l; j to a descender; r to r, s or c. Every unlisted
            // character falls into the mid-height consonant group.
            var gruppe = c switch
            {
                'a' or 'e' or 'o' or 'u' or 'à' or 'á' or 'ä' or 'è' or 'é' or 'ê' or 'ò' or 'ó' or 'ô' or 'ö' or 'ú' or 'ü' => Vokale,
                'i' or 'ì' or 'í' => "il",
                'j' => "gjpqy",
                'r' => "rsc",
                'm' or 'w' => Breit,
                'b' or 'd' or 'h' or 'k' or 'ß' => KonsonantenOben,
                'f' or 'l' or 't' => SchmalOben,
                'g' or 'p' or 'q' or 'y' => Unterlaenge,
                _ => KonsonantenMitte,
            };
            return gruppe[_zufall.Next(gruppe.Length)];
        }
    }

    /// <summary>
    /// Zeichnet eine Seite des Nachbaus: Flächen, Linien, Platzhalter und den neu gesetzten Text.
    /// </summary>
    private sealed class Zeichner
    {
        /// <summary>
        /// Embedded resource name of the placeholder picture, also used as its image cache key.
        /// </summary>
        private const string Platzhalter = "Nachbau/fux-bild-entfernt.png";
        /// <summary>Breite ÷ Höhe des Platzhalterbilds.</summary>
        private const double PlatzhalterVerhaeltnis = 1.3043478260869565;
        /// <summary>
        /// Upper limit for the placeholder picture's height, in points.
        /// </summary>
        private const double FuxHoechstHoehe = 80;

        private readonly PdfDocumentBuilder _builder;
        private byte[]? _fux;
        /// <summary>
        /// Last text color set on the current page; NeueSeite resets it.
        /// </summary>
        private (byte, byte, byte)? _textfarbe;
        private readonly bool _nurStandardschriften;
        /// <summary>
        /// One added font per style triple, so each font is embedded once per builder.
        /// </summary>
        private readonly Dictionary<(Schriftart Art, bool Fett, bool Kursiv), PdfDocumentBuilder.AddedFont> _schriften = new();
        /// <summary>
        /// Font names that MerkeSchriften has identified as monospaced.
        /// </summary>
        private readonly HashSet<string> _festeBreite = new(StringComparer.Ordinal);
        /// <summary>
        /// Measured width per font and text, at size 1.
        /// </summary>
        private readonly Dictionary<(PdfDocumentBuilder.AddedFont Schrift, string Text), double> _breiten = new();
        private readonly Dictionary<(byte R, byte G, byte B), byte[]> _farben = new();
        /// <summary>
        /// Images already added to a page, keyed by page and content key, so repeats reuse the same
        /// image.
        /// </summary>
        private readonly Dictionary<(PdfPageBuilder Seite, string Schluessel), PdfPageBuilder.AddedImage> _bilder = new();

        /// <summary>
        /// All caches refer to fonts and images of the given builder, so an instance must not be
        /// reused with another builder.
        /// </summary>
        public Zeichner(PdfDocumentBuilder builder, bool nurStandardschriften = false)
        {
            _builder = builder;
            _nurStandardschriften = nurStandardschriften;
        }

        /// <summary>
        /// Übernimmt gefüllte Flächen als Farbflächen und setzt Platzhalter über Codes, Bilder und Zeichnungen.
        /// Gibt die Zahl der Platzhalter zurück.
        /// </summary>
        public int Flaechen(Page seite, PdfPageBuilder neu, Func<(byte[] Daten, int Breite, int Hoehe)?> seitenbild)
        {
            // Letter centre points: the middle of the baseline, raised by a third of the point
            // size. A filled path that encloses five or more of them counts as a text background.
            var mitten = seite.Letters.Select(b => new PdfPoint((b.StartBaseLine.X + b.EndBaseLine.X) / 2,
                b.StartBaseLine.Y + b.PointSize / 3)).ToList();
            var gefuellt = new List<(PdfRectangle Rahmen, (byte, byte, byte) Farbe)>();
            // Filled, non-clipping paths qualify if they are made only of rectangles or if they
            // back text. White fills are skipped, and so are subpaths of 0.2 points or less in
            // either direction.
            foreach (var pfad in seite.Paths.Where(p => p.IsFilled && !p.IsClipping && p.Count > 0 && (p.All(t => t.IsDrawnAsRectangle) || Hinterlegung(p, mitten))))
            {
                var farbe = Farbe(pfad.FillColor);
                if (farbe is (255, 255, 255))
                {
                    continue;
                }
                foreach (var teil in pfad)
                {
                    if (teil.GetBoundingRectangle() is not { } r || r.Width <= 0.2 || r.Height <= 0.2)
                    {
                        continue;
                    }
                    gefuellt.Add((Normal(r), farbe));
                }
            }
            // Barcode-like clusters become placeholders. The remaining fills that do not overlap
            // one are redrawn as stretched one-pixel images of their color.
            var flaechen = Codes(gefuellt);
            foreach (var (r, farbe) in gefuellt.Where(g => !flaechen.Any(c => Nah(c, g.Rahmen, -0.01))))
            {
                Bild(neu, FarbBild(farbe), r, Schluessel(farbe));
            }
            // Images under 2 points on either side are ignored. Small images, up to GrossAnteil of
            // the page area, become one placeholder unless the render shows nothing on light
            // ground. Large images are covered only where the render shows content; without a
            // render, a 160 × 60 box at the image's top-left corner is used.
            foreach (var rahmen in seite.GetImages().Select(b => Normal(b.BoundingBox)))
            {
                if (rahmen.Width < 2 || rahmen.Height < 2)
                {
                    continue;
                }
                if (rahmen.Width * rahmen.Height <= BildInhalte.GrossAnteil * seite.Width * seite.Height)
                {
                    // Kleine Bilder, die im gerenderten Bild nichts zeigen, entfallen.
                    if (seitenbild() is { } roh && BildInhalte.Unsichtbar(rahmen, seite, roh))
                    {
                        continue;
                    }
                    flaechen.Add(rahmen);
                }
                else if (seitenbild() is { } render)
                {
                    flaechen.AddRange(BildInhalte.Finde(rahmen, seite, render));
                }
                else
                {
                    flaechen.Add(new PdfRectangle(rahmen.Left, Math.Max(rahmen.Bottom, rahmen.Top - 60),
                        Math.Min(rahmen.Right, rahmen.Left + 160), rahmen.Top));
                }
            }
            // Vector drawings are added last, and the return value counts every placeholder drawn.
            flaechen.AddRange(Zeichnungen(seite, mitten));
            foreach (var r in flaechen)
            {
                PlatzhalterSetzen(neu, r);
            }
            return flaechen.Count;
        }

        /// <summary>
        /// Strich- und Punktcodes: mindestens zwölf schmale oder kleine quadratische Flächen dicht beieinander.
        /// </summary>
        private static List<PdfRectangle> Codes(List<(PdfRectangle Rahmen, (byte, byte, byte) Farbe)> gefuellt)
        {
            // A building block is either a bar at least twice as tall as it is wide and at most 40
            // points tall, or a near-square of at most 6 points. Blocks are clustered with a
            // 6-point reach, merging every cluster the growing box touches; twelve or more blocks
            // make a code. Each code box is then widened by nearby fills up to 12 points wide and
            // 40 points tall.
            static bool Baustein(PdfRectangle r)
                => (r.Height >= 2 * r.Width && r.Height <= 40) || (Math.Abs(r.Width - r.Height) <= 0.2 * Math.Max(r.Width, r.Height) && Math.Max(r.Width, r.Height) <= 6);
            var gruppen = new List<(PdfRectangle Rahmen, int Anzahl)>();
            foreach (var r in gefuellt.Select(g => g.Rahmen).Where(Baustein))
            {
                var neu = (r, 1);
                var treffer = gruppen.FindIndex(g => Nah(g.Rahmen, neu.Item1, 6));
                while (treffer >= 0)
                {
                    neu = (Vereinige(gruppen[treffer].Rahmen, neu.Item1), gruppen[treffer].Anzahl + neu.Item2);
                    gruppen.RemoveAt(treffer);
                    treffer = gruppen.FindIndex(g => Nah(g.Rahmen, neu.Item1, 6));
                }
                gruppen.Add(neu);
            }
            var codes = gruppen.Where(g => g.Anzahl >= 12).Select(g => g.Rahmen).ToList();
            for (var i = 0; i < codes.Count; i++)
            {
                var zugehoerig = gefuellt.Select(g => g.Rahmen).Where(r => r.Width <= 12 && r.Height <= 40 && Nah(codes[i], r, 6)).ToList();
                codes[i] = zugehoerig.Aggregate(codes[i], Vereinige);
            }
            return codes;
        }

        /// <summary>
        /// Requires strict containment of at least five letter centres in the path's bounding box.
        /// </summary>
        private static bool Hinterlegung(PdfPath pfad, List<PdfPoint> mitten)
            => pfad.GetBoundingRectangle() is { } r
               && mitten.Count(m => m.X > r.Left && m.X < r.Right && m.Y > r.Bottom && m.Y < r.Top) >= 5;

        /// <summary>
        /// Gefüllte Vektorzeichnungen (Logos), die keine Rechtecke und keine Hinterlegung sind, zu Gruppen vereinigt.
        /// </summary>
        private static List<PdfRectangle> Zeichnungen(Page seite, List<PdfPoint> mitten)
        {
            // Filled paths that are neither made only of rectangles nor text backgrounds are
            // merged transitively when their boxes come within 3 points of each other. Groups
            // smaller than 14 × 14 points are dropped, and fill color plays no role.
            var gruppen = new List<PdfRectangle>();
            foreach (var pfad in seite.Paths.Where(p => p.IsFilled && !p.IsClipping && p.Count > 0 && (!p.All(t => t.IsDrawnAsRectangle) && !Hinterlegung(p, mitten))))
            {
                if (pfad.GetBoundingRectangle() is not { } r)
                {
                    continue;
                }
                var treffer = gruppen.FindIndex(g => Nah(g, r, 3));
                while (treffer >= 0)
                {
                    r = Vereinige(gruppen[treffer], r);
                    gruppen.RemoveAt(treffer);
                    treffer = gruppen.FindIndex(g => Nah(g, r, 3));
                }
                gruppen.Add(r);
            }
            return gruppen.Where(g => g.Width >= 14 && g.Height >= 14).ToList();
        }

        /// <summary>
        /// True when the boxes overlap after widening each side by abstand; a negative value
        /// shrinks them, so −0.01 demands real overlap. Example: a right edge at 100 and a left
        /// edge at 105 are near with abstand 6.
        /// </summary>
        internal static bool Nah(PdfRectangle a, PdfRectangle b, double abstand)
            => a.Left - abstand <= b.Right && b.Left - abstand <= a.Right && a.Bottom - abstand <= b.Top && b.Bottom - abstand <= a.Top;

        /// <summary>
        /// Smallest box that contains both boxes.
        /// </summary>
        internal static PdfRectangle Vereinige(PdfRectangle a, PdfRectangle b)
            => new(Math.Min(a.Left, b.Left), Math.Min(a.Bottom, b.Bottom), Math.Max(a.Right, b.Right), Math.Max(a.Top, b.Top));

        /// <summary>
        /// Orders the corners so that Left ≤ Right and Bottom ≤ Top.
        /// </summary>
        private static PdfRectangle Normal(PdfRectangle r)
            => new(Math.Min(r.Left, r.Right), Math.Min(r.Bottom, r.Top), Math.Max(r.Left, r.Right), Math.Max(r.Bottom, r.Top));

        /// <summary>
        /// Platzhalter: heller Grund mit Rahmen und, wenn Platz ist, das Platzhalterbild in der Mitte.
        /// </summary>
        private void PlatzhalterSetzen(PdfPageBuilder neu, PdfRectangle r)
        {
            // Draws a light background, then four border strips of width min(0.8, shorter side /
            // 8). The picture is added only if the shorter side is at least 18 points. Its width
            // is the least of 85 % of the width, 85 % of the height times the aspect ratio, and 80
            // times the aspect ratio, and it is centred. For 200 × 100 points the three values are
            // 170, about 110.9 and about 104.3, so the picture is about 104.3 × 80.
            Bild(neu, FarbBild((247, 243, 236)), r, Schluessel((247, 243, 236)));
            var rand = Math.Min(0.8, Math.Min(r.Width, r.Height) / 8);
            (byte, byte, byte) rahmenFarbe = (214, 204, 190);
            var rahmenBild = FarbBild(rahmenFarbe);
            var rahmenKey = Schluessel(rahmenFarbe);
            Bild(neu, rahmenBild, new PdfRectangle(r.Left, r.Bottom, r.Right, r.Bottom + rand), rahmenKey);
            Bild(neu, rahmenBild, new PdfRectangle(r.Left, r.Top - rand, r.Right, r.Top), rahmenKey);
            Bild(neu, rahmenBild, new PdfRectangle(r.Left, r.Bottom, r.Left + rand, r.Top), rahmenKey);
            Bild(neu, rahmenBild, new PdfRectangle(r.Right - rand, r.Bottom, r.Right, r.Top), rahmenKey);
            if (Math.Min(r.Width, r.Height) < 18)
            {
                return;
            }
            var breite = Math.Min(Math.Min(r.Width * 0.85, r.Height * 0.85 * PlatzhalterVerhaeltnis), FuxHoechstHoehe * PlatzhalterVerhaeltnis);
            var höhe = breite / PlatzhalterVerhaeltnis;
            var x = r.Left + (r.Width - breite) / 2;
            var y = r.Bottom + (r.Height - höhe) / 2;
            // Loaded once per Zeichner and reused for every placeholder.
            _fux ??= LeseFux();
            Bild(neu, _fux, new PdfRectangle(x, y, x + breite, y + höhe), Platzhalter);
        }

        private static byte[] LeseFux()
        {
            // Throws InvalidOperationException if the resource is absent.
            using var stream = typeof(RechnungsNachbau).Assembly.GetManifestResourceStream(Platzhalter)
                ?? throw new InvalidOperationException("Platzhalterbild des Nachbaus fehlt.");
            using var m = new MemoryStream();
            stream.CopyTo(m);
            return m.ToArray();
        }

        /// <summary>
        /// Setzt ein Bild; dasselbe Bild wird je Seite nur einmal eingebettet und danach wiederverwendet.
        /// </summary>
        private void Bild(PdfPageBuilder seite, byte[] png, PdfRectangle r, string schluessel)
        {
            // The first use adds the PNG to the page; later uses place the same image at a new
            // rectangle.
            if (_bilder.TryGetValue((seite, schluessel), out var vorhanden))
            {
                seite.AddImage(vorhanden, r);
            }
            else
            {
                _bilder[(seite, schluessel)] = seite.AddPng(png, r);
            }
        }

        /// <summary>
        /// Übernimmt gezogene Linien und Rechtecke; andere Pfade werden in waagerechte und senkrechte Striche zerlegt.
        /// </summary>
        public void Linien(Page seite, PdfPageBuilder neu)
        {
            // Only stroked, non-clipping paths are drawn. A single straight segment becomes a line
            // and a single rectangle a stroked rectangle, both with a line width of at least 0.1.
            // Everything else becomes axis-parallel strips, and pieces that are not horizontal or
            // vertical are dropped.
            foreach (var pfad in seite.Paths.Where(p => p.IsStroked && !p.IsClipping && p.Count > 0))
            {
                if (pfad.GetBoundingRectangle() is not { } r)
                {
                    continue;
                }
                var breite = Math.Max(0.1, pfad.LineWidth);
                var farbe = Farbe(pfad.StrokeColor);
                var befehle = pfad[0].Commands;
                if (pfad.Count == 1 && befehle.Count == 2 && befehle[1] is PdfSubpath.Line ln)
                {
                    neu.SetStrokeColor(farbe.Item1, farbe.Item2, farbe.Item3);
                    neu.DrawLine(ln.From, ln.To, breite);
                    continue;
                }
                if (pfad.Count == 1 && pfad[0].IsDrawnAsRectangle)
                {
                    neu.SetStrokeColor(farbe.Item1, farbe.Item2, farbe.Item3);
                    neu.DrawRectangle(r.BottomLeft, r.Width, r.Height, breite);
                }
                else
                {
                    neu.SetStrokeColor(255, 255, 255);
                    neu.DrawRectangle(r.BottomLeft, r.Width, r.Height, 0.05);
                    foreach (var (von, bis) in Teilstuecke(pfad))
                    {
                        Strich(neu, von, bis, breite, farbe);
                    }
                }
            }
            // Resets the page's colors once all strokes of the page are drawn.
            neu.ResetColor();
        }

        /// <summary>Die geraden Teilstücke eines Pfades, Kurven als Sehne, geschlossene Pfade mit Rückweg.</summary>
        private static IEnumerable<(PdfPoint Von, PdfPoint Bis)> Teilstuecke(PdfPath pfad)
        {
            // Yields the straight pieces of each subpath: lines as they are, Bézier curves as
            // their chord, and a close command as a piece from the current point back to the
            // subpath start.
            foreach (var teil in pfad)
            {
                PdfPoint? anfang = null;
                PdfPoint? position = null;
                foreach (var b in teil.Commands)
                {
                    if (b is PdfSubpath.Move m)
                    {
                        position = m.Location;
                        anfang = position;
                    }
                    else if (b is PdfSubpath.Line ln)
                    {
                        yield return (ln.From, ln.To);
                        position = ln.To;
                    }
                    else if (b is PdfSubpath.BezierCurve c)
                    {
                        yield return (c.StartPoint, c.EndPoint);
                        position = c.EndPoint;
                    }
                    else if (b is PdfSubpath.Close && anfang is PdfPoint ziel && position is PdfPoint von)
                    {
                        yield return (von, ziel);
                        position = ziel;
                    }
                }
            }
        }

        /// <summary>Waagerechte oder senkrechte Striche als schmale Farbfläche; schräge entfallen.</summary>
        private void Strich(PdfPageBuilder neu, PdfPoint von, PdfPoint bis, double breite, (byte, byte, byte) farbe)
        {
            // Half the thickness is at least 0.2. A piece counts as horizontal if its ends differ
            // by less than 0.5 in y, and as vertical likewise in x; the strip uses the first end's
            // coordinate.
            var d = Math.Max(0.2, breite / 2);
            if (Math.Abs(von.Y - bis.Y) < 0.5)
            {
                Bild(neu, FarbBild(farbe), new PdfRectangle(Math.Min(von.X, bis.X), von.Y - d, Math.Max(von.X, bis.X), von.Y + d), Schluessel(farbe));
            }
            else if (Math.Abs(von.X - bis.X) < 0.5)
            {
                Bild(neu, FarbBild(farbe), new PdfRectangle(von.X - d, Math.Min(von.Y, bis.Y), von.X + d, Math.Max(von.Y, bis.Y)), Schluessel(farbe));
            }
        }

        /// <summary>
        /// Setzt den Text eines Wortes an die Stelle der Vorlage; ist er breiter, wird die Schrift bis auf
        /// 60 % verkleinert. Zahlwörter werden rechtsbündig gesetzt, unsichtbarer Text bleibt unsichtbar.
        /// </summary>
        public void Schreibe(List<Letter> buchstaben, string? neuText, PdfPageBuilder seite, bool rechtsbuendig)
        {
            // The desired width runs from the first letter's start to the last letter's end. If
            // the measured text is more than 2 % wider, the size shrinks in proportion but not
            // below 60 %: desired 50 and measured 60 at size 10 gives size 8.33. Right-aligned
            // text ends where the last template letter ended.
            var text = neuText ?? string.Concat(buchstaben.Select(b => b.Value));
            var erster = buchstaben[0];
            var schrift = Schrift(erster);
            var groesse = Groesse(erster);
            var wunschbreite = buchstaben[^1].EndBaseLine.X - erster.StartBaseLine.X;
            var breite = Breite(seite, schrift, text) * groesse;
            if (wunschbreite > 0 && breite > wunschbreite * 1.020)
            {
                groesse *= Math.Max(0.6, wunschbreite / breite);
                breite = Breite(seite, schrift, text) * groesse;
            }
            var x = rechtsbuendig ? buchstaben[^1].EndBaseLine.X - breite : erster.StartBaseLine.X;
            Farbe(seite, erster);
            // Text in render mode Neither stays invisible; the mode is switched back to Fill after
            // this word.
            var unsichtbar = erster.RenderingMode == TextRenderingMode.Neither;
            if (unsichtbar)
            {
                seite.SetTextRenderingMode(TextRenderingMode.Neither);
            }
            Setze(seite, text, groesse, new PdfPoint(x, erster.StartBaseLine.Y), schrift);
            if (unsichtbar)
            {
                seite.SetTextRenderingMode(TextRenderingMode.Fill);
            }
        }

        /// <summary>
        /// Setzt den Text; Zeichen, die die Schrift nicht kennt, lassen das Wort weg statt den Nachbau scheitern.
        /// </summary>
        private static void Setze(PdfPageBuilder seite, string text, double groesse, PdfPoint punkt, PdfDocumentBuilder.AddedFont schrift)
        {
            // An exception of one of the listed kinds drops only this word; other exceptions
            // propagate and end the build attempt.
            try
            {
                seite.AddText(text, groesse, punkt, schrift);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException or NotSupportedException)
            {
            }
        }

        /// <summary>
        /// Uses the point size if it is above 0.5, otherwise the font size, but never less than 1.
        /// </summary>
        private static double Groesse(Letter b)
            => b.PointSize > 0.5 ? b.PointSize : Math.Max(1, b.FontSize);

        /// <summary>Breite eines Textes je Punkt Schriftgröße, zwischengespeichert.</summary>
        private double Breite(PdfPageBuilder seite, PdfDocumentBuilder.AddedFont schrift, string text)
        {
            // Text is measured at size 10 and the width divided by 10. If measuring throws, 0.5
            // per character is assumed. Both results are cached.
            if (_breiten.TryGetValue((schrift, text), out var vorhanden))
            {
                return vorhanden;
            }
            double breite;
            try
            {
                var buchstaben = seite.MeasureText(text, 10, new PdfPoint(0, 0), schrift);
                breite = buchstaben.Count == 0
                    ? 0
                    : (buchstaben[^1].EndBaseLine.X - buchstaben[0].StartBaseLine.X) / 10;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException or NotSupportedException)
            {
                breite = 0.5 * text.Length;
            }
            _breiten[(schrift, text)] = breite;
            return breite;
        }

        /// <summary>
        /// Setzt die Textfarbe nur, wenn sie sich gegenüber dem vorigen Wort ändert.
        /// </summary>
        private void Farbe(PdfPageBuilder seite, Letter b)
        {
            // Skips the color command if the previous word on this page used the same color.
            var farbe = Farbe(b.Color);
            if (_textfarbe.HasValue && _textfarbe.Value == farbe)
            {
                return;
            }
            seite.SetTextAndFillColor(farbe.Item1, farbe.Item2, farbe.Item3);
            _textfarbe = farbe;
        }

        /// <summary>
        /// Null gives black, pattern colors give a light grey, and failed conversions give black.
        /// Components in the range 0–1 become bytes: 0.5 gives 127.5, which rounds to 128.
        /// </summary>
        private static (byte, byte, byte) Farbe(IColor? farbe)
        {
            static byte B(double d) => (byte)Math.Clamp(Math.Round(d * 255), 0, 255);
            if (farbe is not { } f)
            {
                return (0, 0, 0);
            }
            if (f.ColorSpace == ColorSpace.Pattern)
            {
                return (210, 210, 210);
            }
            try
            {
                var (r, g, b) = f.ToRGBValues();
                return (B(r), B(g), B(b));
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or ArgumentException)
            {
                return (0, 0, 0);
            }
        }

        /// <summary>
        /// Erkennt Schriften fester Breite an den Buchstabenbreiten: schmale Zeichen fast so breit wie breite.
        /// </summary>
        public void MerkeSchriften(Page seite)
        {
            // For each font name, the average width per point of narrow characters (i, I, l and
            // punctuation) is compared with that of wide ones (m, M, W). With at least two of each
            // and a ratio above 0.9, the font counts as monospaced.
            foreach (var gruppe in seite.Letters.Where(b => b.PointSize > 0 && b.Value.Length == 1)
                         .GroupBy(b => b.FontName ?? string.Empty))
            {
                var schmal = gruppe.Where(b => "iIl.,:;".Contains(b.Value[0])).Select(b => b.Width / b.PointSize).ToList();
                var breit = gruppe.Where(b => "mMW".Contains(b.Value[0])).Select(b => b.Width / b.PointSize).ToList();
                if (schmal.Count >= 2 && breit.Count >= 2 && breit.Average() > 0 && schmal.Average() / breit.Average() > 0.9)
                {
                    _festeBreite.Add(gruppe.Key);
                }
            }
        }

        /// <summary>
        /// Substring lists matched against the lowercase font name.
        /// </summary>
        private static readonly string[] SerifenNamen = ["times", "serif", "roman", "georgia", "garamond", "cambria", "antiqua", "palatino", "century", "bookman"];
        private static readonly string[] FesteBreiteNamen = ["courier", "mono", "consol", "lucidaconsole", "fixed", "typewriter", "ocr"];
        private static readonly string[] FettNamen = ["bold", "black", "heavy", "semibold", "demi"];

        /// <summary>
        /// Monospace wins first. Otherwise a name containing sans, or one without any serif hint,
        /// is sans, and the rest is serif. Bold and italic come from the font details or from name
        /// substrings.
        /// </summary>
        private PdfDocumentBuilder.AddedFont Schrift(Letter b)
        {
            var name = (b.FontName ?? string.Empty).ToLowerInvariant();
            var art = _festeBreite.Contains(b.FontName ?? string.Empty) || FesteBreiteNamen.Any(n => name.Contains(n, StringComparison.Ordinal))
                ? Schriftart.FesteBreite
                : name.Contains("sans", StringComparison.Ordinal) || !SerifenNamen.Any(n => name.Contains(n, StringComparison.Ordinal)) ? Schriftart.Grotesk : Schriftart.Serifen;
            var fett = b.FontDetails?.IsBold == true || FettNamen.Any(n => name.Contains(n, StringComparison.Ordinal));
            var kursiv = b.FontDetails?.IsItalic == true || name.Contains("italic", StringComparison.Ordinal) || name.Contains("oblique", StringComparison.Ordinal);
            var schluessel = (art, fett, kursiv);
            if (!_schriften.TryGetValue(schluessel, out var schrift))
            {
                _schriften[schluessel] = schrift = LadeSchrift(art, fett, kursiv);
            }
            return schrift;
        }

        /// <summary>
        /// Eine Schriftdatei aus Windows oder Linux (Liberation) — oder die Standardschriften als Rückfall.
        /// </summary>
        private PdfDocumentBuilder.AddedFont LadeSchrift(Schriftart art, bool fett, bool kursiv)
        {
            // Uses the Fonts special folder, or the Fonts folder under the Windows folder if that
            // is empty. Candidates are tried in order: the styled Windows file, the styled Linux
            // file, the regular Windows family file, and the Linux sans regular file. Unreadable
            // files and files failing SchriftTaugt are skipped. With standard fonts only, no file
            // is tried and the matching standard font is used.
            var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (string.IsNullOrEmpty(fonts))
            {
                fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            }
            var familie = art switch { Schriftart.Serifen => "times", Schriftart.FesteBreite => "cour", _ => "arial" };
            var windows = familie + (fett && kursiv ? "bi" : fett ? "bd" : kursiv ? "i" : string.Empty) + ".ttf";
            var stil = fett && kursiv ? "BoldItalic" : fett ? "Bold" : kursiv ? "Italic" : "Regular";
            var rolle = art switch { Schriftart.Serifen => "Serif", Schriftart.FesteBreite => "Mono", _ => "Sans" };
            var linux = $"/usr/share/fonts/truetype/liberation/Liberation{rolle}-{stil}.ttf";
            foreach (var datei in new[]
                     {
                             Path.Combine(fonts, windows),
                             linux,
                             Path.Combine(fonts, familie + ".ttf"),
                             "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
                     })
            {
                if (!_nurStandardschriften && File.Exists(datei))
                {
                    try
                    {
                        var daten = File.ReadAllBytes(datei);
                        if (!RechnungsNachbau.SchriftTaugt(datei, daten))
                        {
                            continue;
                        }
                        return _builder.AddTrueTypeFont(daten);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
                    {
                    }
                }
            }
            var basis = art switch
            {
                Schriftart.Serifen => fett && kursiv ? Standard14Font.TimesBoldItalic : fett ? Standard14Font.TimesBold : kursiv ? Standard14Font.TimesItalic : Standard14Font.TimesRoman,
                Schriftart.FesteBreite => fett && kursiv ? Standard14Font.CourierBoldOblique : fett ? Standard14Font.CourierBold : kursiv ? Standard14Font.CourierOblique : Standard14Font.Courier,
                _ => fett && kursiv ? Standard14Font.HelveticaBoldOblique : fett ? Standard14Font.HelveticaBold : kursiv ? Standard14Font.HelveticaOblique : Standard14Font.Helvetica,
            };
            return _builder.AddStandard14Font(basis);
        }

        /// <summary>
        /// Cache key per color for the one-pixel images.
        /// </summary>
        private static string Schluessel((byte, byte, byte) farbe) => $"farbe-{farbe.Item1}-{farbe.Item2}-{farbe.Item3}";

        public void NeueSeite()
        {
            _textfarbe = default;
        }

        /// <summary>
        /// Ein einfarbiges 1×1-PNG je Farbe, zwischengespeichert.
        /// </summary>
        private byte[] FarbBild((byte R, byte G, byte B) farbe)
        {
            // One PNG per color, built on first use.
            if (!_farben.TryGetValue(farbe, out var bild))
            {
                _farben[farbe] = bild = RechnungsNachbau.EinPixelPng(farbe.R, farbe.G, farbe.B);
            }
            return bild;
        }

        /// <summary>
        /// Style class chosen by Schrift: sans, serif or monospaced.
        /// </summary>
        private enum Schriftart { Grotesk, Serifen, FesteBreite }
    }

    /// <summary>
    /// Sucht im gerenderten Seitenbild, wo ein Bild tatsächlich etwas zeigt: Pixel, die sich von der
    /// Grundfarbe abheben und weder zu Text noch zu Linien gehören, werden zu Inhaltsflächen gruppiert.
    /// </summary>
    private static class BildInhalte
    {
        /// <summary>Anteil an der Seitenfläche, ab dem ein Bild oder eine Fläche als groß gilt.</summary>
        public const double GrossAnteil = 0.15;
        /// <summary>
        /// Resolution of the rendered page images.
        /// </summary>
        public const int Dpi = 100;
        /// <summary>
        /// Grid cell size, in points, used to count ink.
        /// </summary>
        private const double Zelle = 3;
        /// <summary>
        /// Neighbourhood radius, in cells, used when grouping ink cells.
        /// </summary>
        private const int Naehe = 3;
        /// <summary>
        /// Minimum difference in one channel from the ground color for a pixel to count as colored.
        /// </summary>
        private const int Schwelle = 16;
        /// <summary>Mindestlänge und Höchstdicke gerader Linien im Bild, in Punkt.</summary>
        private const double LinienLaenge = 100;
        /// <summary>
        /// Line lengths and thicknesses are converted to pixels with the render's scale factors
        /// before detection.
        /// </summary>
        private const double LinienDicke = 6;

        /// <summary>
        /// Ein Bild ohne erkennbaren Inhalt auf hellem Grund.
        /// </summary>
        public static bool Unsichtbar(PdfRectangle bild, Page seite, (byte[] Daten, int Breite, int Hoehe) render)
            => Finde(bild, seite, render, out var hell).Count == 0 && hell;

        /// <summary>
        /// Die Inhaltsflächen innerhalb eines Bildes.
        /// </summary>
        public static List<PdfRectangle> Finde(PdfRectangle bild, Page seite, (byte[] Daten, int Breite, int Hoehe) render)
            => Finde(bild, seite, render, out _);

        /// <summary>
        /// Die Inhaltsflächen plus Hinweis, ob die Grundfarbe des Bildes hell ist.
        /// </summary>
        private static List<PdfRectangle> Finde(PdfRectangle bild, Page seite, (byte[] Daten, int Breite, int Hoehe) render, out bool hell)
        {
            // Scale factors are pixels per point, and pixel rows count downward, so y is flipped.
            // The render buffer is read as four bytes per pixel, with red, green and blue first.
            // The ground color is the most frequent 4-bit-per-channel value among free pixels,
            // sampled at every second row and column; multiplying each channel by 17 restores the
            // 0–255 range, so (250, 248, 240) gives 15 per channel and 255 each. No free pixel
            // means white, and hell needs every channel to be at least 238.
            hell = true;
            var sx = render.Breite / seite.Width;
            var sy = render.Hoehe / seite.Height;
            var frei = Freigabe(seite, render.Breite, render.Hoehe, sx, sy);
            var links = Math.Max(0, (int)Math.Floor(bild.Left * sx));
            var rechts = Math.Min(render.Breite, (int)Math.Ceiling(bild.Right * sx));
            var oben = Math.Max(0, (int)Math.Floor((seite.Height - bild.Top) * sy));
            var unten = Math.Min(render.Hoehe, (int)Math.Ceiling((seite.Height - bild.Bottom) * sy));
            if (rechts <= links || unten <= oben)
            {
                return new List<PdfRectangle>();
            }
            // Grundfarbe: die häufigste Farbe (in 4 Bit je Kanal) unter den freien Pixeln.
            var haeufig = new Dictionary<int, int>();
            for (var y = oben; y < unten; y += 2)
            {
                for (var x = links; x < rechts; x += 2)
                {
                    if (!frei[y * render.Breite + x])
                    {
                        continue;
                    }
                    var o = (y * render.Breite + x) * 4;
                    var schluessel = (render.Daten[o] >> 4) << 8 | (render.Daten[o + 1] >> 4) << 4 | (render.Daten[o + 2] >> 4);
                    haeufig[schluessel] = haeufig.GetValueOrDefault(schluessel) + 1;
                }
            }
            var haupt = haeufig.Count == 0 ? 0xFFF : haeufig.MaxBy(p => p.Value).Key;
            var rot = (haupt >> 8) * 17;
            var gruen = ((haupt >> 4) & 15) * 17;
            var blau = (haupt & 15) * 17;
            hell = Math.Min(rot, Math.Min(gruen, blau)) >= 238;
            var w = rechts - links;
            var h = unten - oben;
            // A pixel counts as colored when any channel differs from the ground color by at least
            // Schwelle.
            var farbig = new bool[w * h];
            for (var y = oben; y < unten; y++)
            {
                for (var x = links; x < rechts; x++)
                {
                    var o = (y * render.Breite + x) * 4;
                    var weit = Math.Max(Math.Abs(render.Daten[o] - rot), Math.Max(Math.Abs(render.Daten[o + 1] - gruen), Math.Abs(render.Daten[o + 2] - blau)));
                    farbig[(y - oben) * w + x - links] = weit >= Schwelle;
                }
            }
            // Pixels of long, thin lines are removed from the ink.
            var linienPixel = Linien(farbig, w, h, (int)Math.Round(LinienLaenge * sx), (int)Math.Round(LinienLaenge * sy),
                (int)Math.Round(LinienDicke * sx), (int)Math.Round(LinienDicke * sy));
            // Ink is counted per 3-point cell for pixels that are colored, not part of a line, and
            // not covered by text or small shapes. Cells are computed in PDF coordinates from the
            // pixel centres.
            var spaltenZahl = (int)Math.Ceiling(bild.Width / Zelle) + 1;
            var zeilenZahl = (int)Math.Ceiling(bild.Height / Zelle) + 1;
            var tinte = new int[spaltenZahl, zeilenZahl];
            for (var y = oben; y < unten; y++)
            {
                for (var x = links; x < rechts; x++)
                {
                    var k = (y - oben) * w + x - links;
                    if (!farbig[k] || linienPixel[k] || !frei[y * render.Breite + x])
                    {
                        continue;
                    }
                    var pdfX = (x + 0.5) / sx;
                    var pdfY = seite.Height - (y + 0.5) / sy;
                    var spalte = (int)((pdfX - bild.Left) / Zelle);
                    var zeile = (int)((pdfY - bild.Bottom) / Zelle);
                    if (spalte >= 0 && spalte < spaltenZahl && zeile >= 0 && zeile < zeilenZahl)
                    {
                        tinte[spalte, zeile]++;
                    }
                }
            }
            return Gruppen(tinte, spaltenZahl, zeilenZahl, bild);
        }

        /// <summary>
        /// Markiert Pixel, die zu langen, dünnen waagerechten oder senkrechten Linien gehören.
        /// </summary>
        private static bool[] Linien(bool[] farbig, int w, int h, int laengeX, int laengeY, int dickeX, int dickeY)
        {
            // Every pixel gets the length of the horizontal and the vertical run of colored pixels
            // it belongs to. A pixel is line ink if its horizontal run reaches the length while
            // its vertical run stays within the thickness, or the other way round. At 1.39 pixels
            // per point, 100 points become 139 pixels and 6 points become 8 pixels.
            var horizontalLauf = new int[w * h];
            var vertikalLauf = new int[w * h];
            for (var y = 0; y < h; y++)
            {
                var x = 0;
                while (x < w)
                {
                    var rechtsLang = x;
                    while (rechtsLang < w && farbig[y * w + rechtsLang])
                    {
                        rechtsLang++;
                    }
                    Array.Fill(horizontalLauf, rechtsLang - x, y * w + x, rechtsLang - x);
                    x = rechtsLang + 1;
                }
            }
            for (var x = 0; x < w; x++)
            {
                var y = 0;
                while (y < h)
                {
                    var untenLang = y;
                    while (untenLang < h && farbig[untenLang * w + x])
                    {
                        untenLang++;
                    }
                    for (var z = y; z < untenLang; z++)
                    {
                        vertikalLauf[z * w + x] = untenLang - y;
                    }
                    y = untenLang + 1;
                }
            }
            var ist = new bool[w * h];
            for (var i = 0; i < ist.Length; i++)
            {
                ist[i] = (horizontalLauf[i] >= laengeX && vertikalLauf[i] <= dickeY)
                         || (vertikalLauf[i] >= laengeY && horizontalLauf[i] <= dickeX);
            }
            return ist;
        }

        /// <summary>
        /// Fasst benachbarte Zellen mit Tinte zu Rechtecken zusammen und vereinigt sich berührende Rechtecke.
        /// </summary>
        private static List<PdfRectangle> Gruppen(int[,] tinte, int spalten, int zeilen, PdfRectangle bild)
        {
            // Breadth-first flood fill over cells holding at least two ink pixels, reaching up to
            // three cells in each direction. Each group's box is padded by half a cell and clipped
            // to the image. It is kept if it has at least three cells, both sides are at least 6
            // points, and the longer side is at least 12 points.
            bool[,] besucht = new bool[spalten, zeilen];
            var huellen = new List<PdfRectangle>();
            for (var s = 0; s < spalten; s++)
            {
                for (var z = 0; z < zeilen; z++)
                {
                    if (besucht[s, z] || tinte[s, z] < 2)
                    {
                        continue;
                    }
                    var links = s;
                    var rechts = s;
                    var unten = z;
                    var oben = z;
                    var treffer = 0;
                    var warteschlange = new Queue<(int, int)>();
                    besucht[s, z] = true;
                    warteschlange.Enqueue((s, z));
                    while (warteschlange.Count > 0)
                    {
                        var (cs, cz) = warteschlange.Dequeue();
                        treffer++;
                        links = Math.Min(links, cs);
                        rechts = Math.Max(rechts, cs);
                        unten = Math.Min(unten, cz);
                        oben = Math.Max(oben, cz);
                        for (var ds = -Naehe; ds <= Naehe; ds++)
                        {
                            for (var dz = -Naehe; dz <= Naehe; dz++)
                            {
                                var ns = cs + ds;
                                var nz = cz + dz;
                                if (ns < 0 || nz < 0 || ns >= spalten || nz >= zeilen || besucht[ns, nz] || tinte[ns, nz] < 2)
                                {
                                    continue;
                                }
                                besucht[ns, nz] = true;
                                warteschlange.Enqueue((ns, nz));
                            }
                        }
                    }
                    var rahmen = new PdfRectangle(
                        Math.Max(bild.Left, bild.Left + links * Zelle - Zelle / 2), Math.Max(bild.Bottom, bild.Bottom + unten * Zelle - Zelle / 2),
                        Math.Min(bild.Right, bild.Left + (rechts + 1) * Zelle + Zelle / 2), Math.Min(bild.Top, bild.Bottom + (oben + 1) * Zelle + Zelle / 2));
                    if (treffer >= 3 && rahmen.Width >= 2 * Zelle && rahmen.Height >= 2 * Zelle && Math.Max(rahmen.Width, rahmen.Height) >= 4 * Zelle)
                    {
                        huellen.Add(rahmen);
                    }
                }
            }
            // Touching boxes are merged one pair at a time and the scan restarts after each merge,
            // until no pair touches.
            var noch = true;
            while (noch)
            {
                noch = false;
                for (var i = 0; i < huellen.Count && !noch; i++)
                {
                    for (var j = i + 1; j < huellen.Count && !noch; j++)
                    {
                        if (Zeichner.Nah(huellen[i], huellen[j], 0))
                        {
                            huellen[i] = Zeichner.Vereinige(huellen[i], huellen[j]);
                            huellen.RemoveAt(j);
                            noch = true;
                        }
                    }
                }
            }
            return huellen;
        }

        /// <summary>
        /// Pixel, die nicht von Text, kleinen Flächen oder Linienrändern belegt sind.
        /// </summary>
        private static bool[] Freigabe(Page seite, int breite, int hoehe, double sx, double sy)
        {
            // Each letter blocks its glyph box, widened to the baseline ends and to 0.3 point
            // sizes below and 0.95 above the baseline, plus 1.2 points on every side. Small filled
            // paths and paths thinner than 4 points block their box plus 1.5 points. Larger
            // stroked paths block only four border strips of width max(1, line width) + 1.5. Large
            // filled paths without a stroke block nothing.
            bool[] frei = new bool[breite * hoehe];
            Array.Fill(frei, true);
            void Sperre(double links, double unten, double rechts, double oben)
            {
                int xs = Math.Max(0, (int)Math.Floor(links * sx));
                int xe = Math.Min(breite, (int)Math.Ceiling(rechts * sx));
                int ys = Math.Max(0, (int)Math.Floor((seite.Height - oben) * sy));
                int ye = Math.Min(hoehe, (int)Math.Ceiling((seite.Height - unten) * sy));
                for (var y = ys; y < ye; y++)
                {
                    Array.Fill(frei, false, y * breite + xs, Math.Max(0, xe - xs));
                }
            }
            foreach (var b in seite.Letters)
            {
                var r = b.BoundingBox;
                var l = Math.Min(Math.Min(r.Left, r.Right), b.StartBaseLine.X);
                var rt = Math.Max(Math.Max(r.Left, r.Right), b.EndBaseLine.X);
                var kegel = Math.Max(b.PointSize, 1);
                var u = Math.Min(Math.Min(r.Bottom, r.Top), b.StartBaseLine.Y - 0.3 * kegel);
                var o = Math.Max(Math.Max(r.Bottom, r.Top), b.StartBaseLine.Y + 0.95 * kegel);
                Sperre(l - 1.2, u - 1.2, rt + 1.2, o + 1.2);
            }
            foreach (var pfad in seite.Paths.Where(p => !p.IsClipping))
            {
                foreach (var teil in pfad)
                {
                    if (teil.GetBoundingRectangle() is not { } r)
                    {
                        continue;
                    }
                    var gross = r.Width * r.Height > GrossAnteil * seite.Width * seite.Height;
                    if ((pfad.IsFilled && !gross) || r.Width < 4 || r.Height < 4)
                    {
                        Sperre(r.Left - 1.5, r.Bottom - 1.5, r.Right + 1.5, r.Top + 1.5);
                    }
                    else if (pfad.IsStroked)
                    {
                        var puffer = Math.Max(1, pfad.LineWidth) + 1.5;
                        Sperre(r.Left - puffer, r.Bottom - puffer, r.Right + puffer, r.Bottom + puffer);
                        Sperre(r.Left - puffer, r.Top - puffer, r.Right + puffer, r.Top + puffer);
                        Sperre(r.Left - puffer, r.Bottom - puffer, r.Left + puffer, r.Top + puffer);
                        Sperre(r.Right - puffer, r.Bottom - puffer, r.Right + puffer, r.Top + puffer);
                    }
                }
            }
            return frei;
        }
    }

    /// <summary>
    /// Base word list, loaded once and shared by Behalten and IstAllgemein.
    /// </summary>
    private static HashSet<string>? _grundwoerter;

    /// <summary>
    /// Die Wörter, die unverändert bleiben: die Grundwortliste plus die Wörter der übergebenen Beschriftungen.
    /// </summary>
    private static HashSet<string> Behalten(IReadOnlyCollection<string>? beschriftungen)
    {
        // A copy of the base list receives the label words from the options (letter runs of two or
        // more characters, lowercased), so label text supplied by the caller stays unchanged.
        _grundwoerter ??= LeseGrundwoerter();
        var behalten = new HashSet<string>(_grundwoerter, StringComparer.Ordinal);
        foreach (var beschriftung in beschriftungen ?? [])
        {
            foreach (var wort in Ersatz.Folgen(beschriftung).Where(t => t.Length >= 2 && char.IsLetter(t[0])))
            {
                behalten.Add(wort.ToLowerInvariant());
            }
        }
        return behalten;
    }

    /// <summary>
    /// Die Grundwortlisten (eingebettete Ressourcen, eine Zeile je Wort, "#" leitet Kommentare ein).
    /// </summary>
    internal static HashSet<string> LeseGrundwoerter() => LeseListe(["Nachbau/NachbauWoerter.txt", "Nachbau/NachbauWoerter.Erkennung.txt"]);

    /// <summary>
    /// Die Liste allgemeiner Wörter.
    /// </summary>
    internal static HashSet<string> Allgemein => _allgemein ??= LeseListe(["Nachbau/NachbauWoerter.Allgemein.txt"]);

    /// <summary>
    /// Common-word list, loaded on first use of Allgemein.
    /// </summary>
    private static HashSet<string>? _allgemein;

    /// <summary>
    /// Each resource is read as UTF-8. Lines are trimmed, empty lines and lines starting with # are
    /// skipped, and words are lowercased. An absent resource throws InvalidOperationException.
    /// </summary>
    private static HashSet<string> LeseListe(params string[] namen)
    {
        var liste = new HashSet<string>(StringComparer.Ordinal);
        foreach (var name in namen)
        {
            using var stream = typeof(RechnungsNachbau).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Wortliste des Nachbaus fehlt: " + name);
            using var leser = new StreamReader(stream, Encoding.UTF8);
            string? zeile;
            while ((zeile = leser.ReadLine()) is not null)
            {
                var wort = zeile.Trim();
                if (wort.Length > 0 && wort[0] != '#')
                {
                    liste.Add(wort.ToLowerInvariant());
                }
            }
        }
        return liste;
    }

    /// <summary>
    /// Ob ein Wort allgemein ist: es steht (nötigenfalls ohne Endung) in der Liste oder ist aus bekannten
    /// Wörtern zusammengesetzt — nicht aber, wenn es auf ein typisches Namensende ausgeht.
    /// </summary>
    internal static bool IstAllgemein(string klein) => IstAllgemein(klein, 0);

    /// <summary>
    /// A word is common on a direct hit, or on a hit after stripping an ending when at least four
    /// letters remain. Compounds are tried only below depth 2, for words of eight or more letters
    /// that do not end in a name ending (with or without an inflection). The left part needs at
    /// least four letters and must be known, optionally followed by a linking s; the right part
    /// must be common, known, or known plus an ending. With steuer and betrag known, steuerbetrag
    /// splits after six letters.
    /// </summary>
    private static bool IstAllgemein(string klein, int tiefe)
    {
        if (Allgemein.Contains(klein) || Endungen.Any(e => klein.Length - e.Length >= 4 && klein.EndsWith(e, StringComparison.Ordinal) && Allgemein.Contains(klein[..^e.Length])))
        {
            return true;
        }
        if (tiefe >= 2 || klein.Length < 8 || Namensenden.Any(n => klein.EndsWith(n, StringComparison.Ordinal) || Endungen.Any(e => klein.EndsWith(n + e, StringComparison.Ordinal))))
        {
            return false;
        }
        var grund = _grundwoerter ??= LeseGrundwoerter();
        bool Bekannt(string t) => t.Length >= 4 && (Allgemein.Contains(t) || grund.Contains(t));
        for (var i = 4; i <= klein.Length - 4; i++)
        {
            var links = klein[..i];
            var rechts = klein[i..];
            if (!(Bekannt(links) || (links[^1] == 's' && Bekannt(links[..^1]))))
            {
                continue;
            }
            if (IstAllgemein(rechts, tiefe + 1) || Bekannt(rechts) || Endungen.Any(e => rechts.EndsWith(e, StringComparison.Ordinal) && Bekannt(rechts[..^e.Length])))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ob sich eine Schriftdatei einbetten und damit schreiben lässt; das Ergebnis wird je Datei gemerkt.
    /// </summary>
    internal static bool SchriftTaugt(string datei, byte[] daten)
        => Geprueft.GetOrAdd(datei, _ =>
        {
            // Probes the font in a throwaway document: embed it, write each probe character
            // (failures of single characters are ignored), then build. Any exception other than
            // OutOfMemoryException marks the font as unusable. GetOrAdd caches the outcome per
            // path, case-insensitively, for the life of the process, so a file changed later under
            // the same path is not checked again.
            try
            {
                var aufbau = new PdfDocumentBuilder();
                var schrift = aufbau.AddTrueTypeFont(daten);
                var seite = aufbau.AddPage(200, 100);
                foreach (var zeichen in ProbeText)
                {
                    try
                    {
                        seite.AddText(zeichen.ToString(), 10, new PdfPoint(10, 50), schrift);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or KeyNotFoundException or NotSupportedException)
                    {
                    }
                }
                aufbau.Build();
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        });

    /// <summary>
    /// The 95 printable ASCII characters from space to tilde, followed by common German and
    /// typographic characters.
    /// </summary>
    private static readonly string ProbeText = new string(Enumerable.Range(32, 95).Select(c => (char)c).ToArray()) + "ÄÖÜäöüß€§°²³µ–—„“”‚‘’…·×÷½";

    /// <summary>
    /// Ein PNG aus einem einzigen Pixel der angegebenen Farbe.
    /// </summary>
    internal static byte[] EinPixelPng(byte r, byte g, byte b)
    {
        // Writes the signature bytes, an IHDR chunk, one IDAT chunk holding the zlib-compressed
        // single scanline (a leading zero byte, then red, green and blue), and an empty IEND
        // chunk.
        using var aus = new MemoryStream();
        aus.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Block(aus, "IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 2, 0, 0, 0]);
        using var roh = new MemoryStream();
        using (var zlib = new ZLibStream(roh, CompressionLevel.Optimal, true))
        {
            zlib.Write([0, r, g, b]);
        }
        Block(aus, "IDAT", roh.ToArray());
        Block(aus, "IEND", []);
        return aus.ToArray();
    }

    /// <summary>
    /// Chunk layout: a four-byte big-endian length of the data, the type, the data, and then the
    /// checksum over type and data, also big-endian.
    /// </summary>
    private static void Block(Stream aus, string art, byte[] daten)
    {
        byte[] länge = [(byte)(daten.Length >> 24), (byte)(daten.Length >> 16), (byte)(daten.Length >> 8), (byte)daten.Length];
        aus.Write(länge);
        var kenner = Encoding.ASCII.GetBytes(art);
        aus.Write(kenner);
        aus.Write(daten);
        var prüf = Crc(kenner.Concat(daten));
        aus.Write([(byte)(prüf >> 24), (byte)(prüf >> 16), (byte)(prüf >> 8), (byte)prüf]);
    }

    /// <summary>
    /// CRC-32 nach PNG.
    /// </summary>
    private static uint Crc(IEnumerable<byte> daten)
    {
        // Bitwise CRC-32 without a lookup table. It starts with all bits set and folds in each
        // byte bit by bit, shifting right and XOR-ing the constant whenever the low bit is set;
        // the result is inverted at the end.
        var prüf = 0xFFFF_FFFFu;
        foreach (var x in daten)
        {
            prüf ^= x;
            for (var i = 0; i < 8; i++)
            {
                prüf = (prüf & 1) != 0 ? 0xEDB8_8320 ^ (prüf >> 1) : prüf >> 1;
            }
        }
        return ~prüf;
    }
}
