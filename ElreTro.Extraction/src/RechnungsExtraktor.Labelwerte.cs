/*
 * Reads invoice field values from lines of positioned words, either relative to a line that holds
 * a label or, when no label is used, from lines matching a pattern. Values can come from right of
 * the label, from the line below it, from a line at a fixed offset, or from a column band above or
 * below the label. Each reader returns an ExtrahierterWert with text, page, X, Y and a confidence.
 * On failure it returns null and usually adds a message to the shared problems list. Further
 * helpers decide whether a label sits inside running text, add up neighbouring tax lines, and
 * change a position in the positions list in place when they apply a surcharge line or a
 * correction line.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Extrahiert Rechnungsdaten aus einem PDF mithilfe eines einstellbaren <see cref="RechnungTemplate"/>.
/// </summary>
public static partial class RechnungsExtraktor
{
    /// <summary>
    /// True only when the label's first word is found after at least one other word and the word
    /// right before it, trimmed and without trailing colons, matches BezugsWort. Index 0 (label
    /// first in the line) and -1 (not found) both give false.
    /// </summary>
    internal static bool IstBezugVorLabel(List<TextWort> zeile, string label)
    {
        var (woerter, index) = LabelStelle(zeile, label);
        return index > 0 && BezugsWort.IsMatch(woerter[index - 1].Text.Trim().TrimEnd(':'));
    }

    /// <summary>
    /// Die sichtbaren Wörter der Zeile von links nach rechts und die Stelle des ersten Labelworts
    /// darin (Groß-/Kleinschreibung und ein Doppelpunkt zählen nicht); -1, wenn es fehlt.
    /// </summary>
    private static (List<TextWort> Woerter, int Index) LabelStelle(List<TextWort> zeile, string label)
    {
        // Blank words are dropped and the rest are sorted by X, so the returned index counts in
        // reading order, not in the order the line list was built.
        var woerter = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
                           .OrderBy(w => w.X).ToList();
        // Only the first space-separated word of the label is searched, e.g. "Rechnung Nr.:"
        // searches for "Rechnung".
        var erstes = (label.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                           .FirstOrDefault() ?? string.Empty).TrimEnd(':');
        // FindIndex returns the leftmost match when the label word occurs more than once in the
        // line.
        var index = woerter.FindIndex(w =>
            w.Text.Trim().TrimEnd(':').Equals(erstes, StringComparison.OrdinalIgnoreCase));
        return (woerter, index);
    }

    /// <summary>
    /// Steht das Label mitten im Fließtext? Ja, wenn die Zeile mindestens <see cref="SatzWoerter"/> Wörter hat und
    /// direkt vor dem ersten Wort des Labels ein klein geschriebenes Wort ohne Doppelpunkt steht.
    /// </summary>
    internal static bool IstSatzAmLabel(List<TextWort> zeile, string label)
    {
        var (woerter, index) = LabelStelle(zeile, label);
        // A label at the start of the line (or not found) is a heading, never part of a sentence.
        if (index <= 0 || woerter.Count < SatzWoerter) return false;
        // The length check keeps single characters such as a lone letter from counting as a run-in
        // word.
        var davor = woerter[index - 1].Text.Trim();
        // A lower-case word runs into the label ("bitte die Rechnungsnummer angeben"); numbers,
        // capitalised words and "Label:" cells do not.
        return davor.Length > 1 && char.IsLower(davor[0]) && !davor.EndsWith(':');
    }

    /// <summary>Nur Kleinbuchstaben und Ziffern: „Muster-Str. 5“ wird „musterstr5“.</summary>
    private static string Kompakt(string text) => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// True when a single word is the label glued to a colon and followed directly by a digit. With
    /// label "Nr", "Nr:12345" gives length 8 &gt; 3, starts with "Nr:" and text[3] is '1', so true;
    /// "Nr: 123" fails because text[3] is a space. The length check guards that index.
    /// </summary>
    internal static bool IstLabelMitWert(string text, string labelOhneDoppelpunkt) =>
        labelOhneDoppelpunkt.Length > 0
        && text.Length > labelOhneDoppelpunkt.Length + 1
        && text.StartsWith(labelOhneDoppelpunkt + ":", StringComparison.OrdinalIgnoreCase)
        && char.IsDigit(text[labelOhneDoppelpunkt.Length + 1]);

    /// <summary>
    /// Liest den n-ten Geldwert (<see cref="TemplateRegion.WertIndex"/>) aus der Zeile direkt
    /// unter der Label-Zeile. Unlesbare Zahlwörter werden als Problem gemeldet.
    /// </summary>
    private static ExtrahierterWert LeseGeldwertAusFolgezeile(
        IReadOnlyList<List<TextWort>> zeilen,
        int ankerIndex,
        TemplateRegion region, List<string> probleme,
        bool ankerExakt)
    {
        // Only the line directly below the anchor is examined; an anchor on the last line is
        // reported and yields null.
        var folgezeile = ankerIndex + 1;
        if (folgezeile >= zeilen.Count)
        {
            probleme.Add($"Wertezeile unter '{region.Label}' fehlt ({region.Rolle}).");
            return null;
        }
        var wertezeile = zeilen[folgezeile];
        // Each slot pairs a word with one money value. Null marks a word that has digits but is
        // not a well-formed amount, so it still takes its slot and WertIndex keeps pointing at the
        // same column.
        var werte = new List<(TextWort Wort, string Wert)>();
        foreach (var wort in wertezeile)
        {
            var text = wort.Text.Trim();
            // Words without any digit, and the middle dot, take no slot and do not shift the
            // index.
            if (text.Length == 0 || text == "·" || !Regex.IsMatch(text, @"\d"))
            {
                continue;
            }
            // Accepted forms are an optional minus, digits grouped by dots or plain digits, a
            // comma and exactly two decimals, with an optional "EUR" suffix. "1.234,56" and
            // "-12,00EUR" pass; "1234,5" or "12.34" become a null slot.
            if (!Regex.IsMatch(text, @"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}(?:EUR)?$"))
            {
                // Defekter Text-Layer: Zeichenmüll im Wertefeld. Der Lesefehler wird
                // gemeldet statt still ausgelassen.
                werte.Add((wort, null));
                continue;
            }
            // A word that passes the full check adds one slot for each GeldRegex match in it.
            foreach (Match treffer in GeldRegex.Matches(text))
            {
                werte.Add((wort, treffer.Value));
            }
        }
        // n-te Region, n-ter Geldwert dieser gemeinsamen Zeile.
        var indexInZeile = region.WertIndex.Value;
        if (indexInZeile >= werte.Count)
        {
            probleme.Add($"Nur {werte.Count} Geldwerte unter '{region.Label}' gefunden, "
                       + $"Index {indexInZeile} fehlt ({region.Rolle}).");
            return null;
        }
        // Example: slots "12,00", null, "19,00" with WertIndex 1 lead to the unreadable-value
        // message, not to 19,00.
        var (wortGeldwert, verarbeiteterWert) = werte[indexInZeile];
        if (verarbeiteterWert == null)
        {
            probleme.Add($"Geldwert {indexInZeile + 1} unter '{region.Label}' ist unlesbar "
                       + $"({TextLayerDefektKennzeichen}, z. B. ineinander gedruckte Ziffern) "
                       + $"({region.Rolle}).");
            return null;
        }
        // Page, X and Y come from the value word; confidence comes from AnkerKonfidenz and depends
        // on whether the anchor matched exactly.
        return new ExtrahierterWert(verarbeiteterWert, wortGeldwert.Seite, wortGeldwert.X,
                                    wortGeldwert.Y, AnkerKonfidenz(ankerExakt));
    }

    /// <summary>
    /// Reads the value in the anchor line right of the label. With a pattern, the pattern is
    /// applied to the line text, and later lines with the same label are tried if it does not
    /// match. Without a pattern, every word right of the label's end is joined. A label word
    /// missing from the line gives null without a problem message.
    /// </summary>
    private static ExtrahierterWert LeseWertRechtsVomLabel(
        IReadOnlyList<List<TextWort>> zeilen, int ankerIndex,
        TemplateRegion region, List<string> probleme,
        bool ankerExakt)
    {
        var zeile = zeilen[ankerIndex];
        // Only the label's first word is used, and matching is by prefix. "Rechnung" therefore
        // also finds a word "Rechnungsnummer", and the first such word in list order wins.
        var labelOhneDoppelpunkt = region.Label.TrimEnd(':').Trim().Split(' ')[0];
        var labelWort = zeile.FirstOrDefault(w =>
            w.Text.Trim().ToLowerInvariant().StartsWith(labelOhneDoppelpunkt.ToLowerInvariant(), StringComparison.Ordinal));
        if (labelWort == null)
        {
            return null;
        }

        var labelWoerter = region.Label.TrimEnd(':').Trim()
                                 .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(l => l.TrimEnd(':').ToLowerInvariant()).ToList();
        if (labelWoerter.Count > 1)
        {
            // Mehrwortlabel: zum letzten Wort des Labels rücken, sofern die Folgewörter
            // der Zeile das Label vollständig fortsetzen.
            var folgewoerter = zeile.Where(w => w.X >= labelWort.X && w != labelWort)
                                    .OrderBy(w => w.X).ToList();
            // labelIndex counts the label words matched so far and starts at 1 because the first
            // word is already found. With label "Rechnung Nr." and line "Rechnung Nr. 4711", "Nr."
            // matches, labelIndex becomes 2 and "4711" ends the loop.
            var labelIndex = 1;
            TextWort fortgesetzt = labelWort;
            foreach (var wort in folgewoerter)
            {
                if (string.IsNullOrWhiteSpace(wort.Text))
                {
                    continue;
                }
                if (labelIndex >= labelWoerter.Count || !string.Equals(
                        wort.Text.Trim().TrimEnd(':'), labelWoerter[labelIndex],
                        StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
                labelIndex++;
                fortgesetzt = wort;
            }
            // Only a complete continuation moves the label word to the last label word. A partial
            // one keeps the first word, so the following words are read as value.
            if (labelIndex == labelWoerter.Count)
            {
                labelWort = fortgesetzt;
            }
        }

        var zeilenText = ZeilenText(zeile);

        if (region.Muster != null)
        {
            var treffer = MusterTreffer(zeilenText, region.Muster);
            var gefunden = treffer.Success;
            // Trifft das Muster die Ankerzeile nicht, wird in weiteren Zeilen mit
            // demselben Label gesucht.
            if (!gefunden)
            {
                // The search starts after the anchor and visits only lines found by FindeEinLabel
                // with the same label. A negative index ends the loop.
                var folgeIndex = FindeEinLabel(zeilen, region.Label, ankerIndex + 1).Item1;
                while (folgeIndex >= 0 && !gefunden)
                {
                    var folgeTreffer = MusterTreffer(ZeilenText(zeilen[folgeIndex]), region.Muster);
                    if (folgeTreffer.Success)
                    {
                        zeile = zeilen[folgeIndex];
                        // The label word is looked up again in the new line; if it is not there,
                        // the previous label word is kept for page and Y.
                        labelWort = zeile.FirstOrDefault(w =>
                            w.Text.Trim().ToLowerInvariant().StartsWith(labelOhneDoppelpunkt.ToLowerInvariant(), StringComparison.Ordinal)) ?? labelWort;
                        zeilenText = ZeilenText(zeile);
                        treffer = folgeTreffer;
                        gefunden = true;
                    }
                    else
                    {
                        folgeIndex = FindeEinLabel(zeilen, region.Label, folgeIndex + 1).Item1;
                    }
                }
            }
            if (!gefunden)
            {
                // When no line matched, zeilenText still holds the anchor line, so the message
                // shows that line.
                probleme.Add($"Regex '{region.Muster}' traf nicht auf '{zeilenText}' ({region.Rolle}).");
                return null;
            }
            // Vorzeichen an den Wert binden.
            var wert = MitVorzeichen(treffer, zeilenText);
            // If no word carries the value text, confidence drops by 0.1 and X comes from the next
            // word after the label, or from the label itself. Y is always the label's Y.
            var geldWort = FindeWortMitText(zeile, wert);
            var konfidenz = AnkerKonfidenz(ankerExakt) - (geldWort == null ? 0.1 : 0);
            return new ExtrahierterWert(wert.Trim(), labelWort.Seite,
                                        (geldWort ?? NaechstesWortNach(labelWort, zeile))?.X ?? labelWort.X,
                                        labelWort.Y, konfidenz);
        }

        // Wert = die Wörter rechts von der Label-Position.
        var rechts = zeile.Where(w => w.X >= labelWort.X + labelWort.Breite - 0.5
                                      && !string.IsNullOrWhiteSpace(w.Text)
                                      && w.Text.Trim() != "·")
                         .OrderBy(w => w.X).ToList();
        if (rechts.Count == 0)
        {
            probleme.Add($"Kein Wert rechts von '{region.Label}' gefunden ({region.Rolle}).");
            return null;
        }
        // All words right of the label are joined with single spaces, so a value split over
        // several words stays whole.
        var wertText = string.Join(" ", rechts.Select(w => w.Text.Trim()));

        return new ExtrahierterWert (wertText, labelWort.Seite, rechts[0].X, rechts[0].Y, AnkerKonfidenz(ankerExakt));
    }

    /// <summary>
    /// Liest eine Spalte des Label-Abstandsrasters an einer <em>anderen</em> Zeile als dem
    /// Label-Stamm.
    /// </summary>
    internal static (string Wert, TextWort Wort)? LeseSpaltenwert(
        IReadOnlyList<List<TextWort>> zeilen, int labelIndex, string label, int offset,
        RegionRolle? rolle = null)
    {
        // A negative offset searches upward and a positive one downward. Offset 0, an invalid
        // label index or a target outside the document gives null.
        var zielIndex = labelIndex + offset;
        if (offset == 0 || zielIndex < 0 || zielIndex >= zeilen.Count || labelIndex < 0)
        {
            return null;
        }
        var labelzeile = zeilen[labelIndex].OrderBy(w => w.X).ToList();
        var erstesLabelwort = label.TrimEnd(':').Trim().Split(' ')[0].ToLowerInvariant();
        // Unlike LeseWertRechtsVomLabel, the first label word must match exactly here
        // (case-insensitive, trailing colons removed), not only as a prefix.
        var kopfIndex = labelzeile.FindIndex(w =>
               w.Text.Trim().ToLowerInvariant().TrimEnd(':') == erstesLabelwort);
        if (kopfIndex < 0)
        {
            return null;
        }
        var kopf = labelzeile[kopfIndex];
        // abstand is the number of label words, at least 1, and the word after them counts as the
        // next column header. Example: "Kunden Nr." at index 2 makes index 4 the next header.
        var abstand = Math.Max(1, label.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        var naechstesLabel = labelzeile.Skip(kopfIndex + abstand).FirstOrDefault();
        // 8 pt linker Randschlupf: ein Wert kann einige Punkte links vom Wortanfang
        // seines Spaltenkopfs beginnen.
        var von = kopf.X - 8;
        // The band runs from 8 pt left of the header to 4 pt before the next header. With no next
        // header it ends 160 pt right of the header start.
        var bis = naechstesLabel?.X - 4 ?? kopf.X + 160;
        var höhe = Math.Max(kopf.Hoehe, 8);
        var labelEnde = labelzeile[Math.Min(labelzeile.Count - 1, kopfIndex + abstand - 1)];
        // Midpoint from the start of the first label word to the end of the last. Example: header
        // X 100, last word X 130 with width 20, midpoint 125.
        var labelMitte = (kopf.X + labelEnde.X + labelEnde.Breite) / 2d;
        var naechsteMitte = naechstesLabel is null
            ? (double?)null
            : naechstesLabel.X + naechstesLabel.Breite / 2d;
        var richtung = Math.Sign(offset);

        // A word counts only if it starts inside the band and spans the label midpoint. With
        // midpoint 125, a word at X 110 with width 40 counts; a word starting at X 130 does not.
        List<TextWort> WerteImBand(List<TextWort> zeile) =>
            zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)
                             && w.X >= von && w.X <= bis && labelMitte >= w.X
                             && labelMitte < w.X + w.Breite
                             && (naechsteMitte is null || labelMitte <= naechsteMitte))
                 .OrderBy(w => w.X).ToList();

        // Steps from the target line in the offset direction. An empty line, or a line whose first
        // word is on another page, ends the search.
        for (var i = zielIndex; i >= 0 && i < zeilen.Count; i += richtung)
        {
            var zeile = zeilen[i];
            if (zeile.Count == 0 || zeile[0].Seite != kopf.Seite)
            {
                return null;
            }
            var versatz = Math.Abs(zeile[0].Y - kopf.Y);
            var direkt = i == zielIndex && versatz <= 3 * höhe;
            if (!direkt && versatz > 6 * höhe)
            {
                return null;
            }

            var wert = WerteImBand(zeile);
            if (wert.Count > 0)
            {
                var wertText = string.Join(" ", wert.Select(w => w.Text.Trim()));
                // Das unmittelbare Band wird ohne weitere Prüfung übernommen; entferntere
                // Bänder brauchen glaubhaften Inhalt.
                if (!(direkt || PasstFernerSpaltenwert(rolle, wertText)))
                {
                    return null;
                }
                return (wertText, wert[0]);
            }
        }
        return null;
    }

    /// <summary>
    /// Formale Güte des Zielwerts an <em>entfernten</em> Spaltenbändern.
    /// </summary>
    private static bool PasstFernerSpaltenwert(RegionRolle? rolle, string wert)
    {
        wert = wert.Trim();
        // Text ending with a colon or matching FremdesWortImRaster is rejected, as is empty text.
        if (wert.Length == 0 || wert.EndsWith(':') || FremdesWortImRaster.IsMatch(wert))
        {
            return false;
        }
        // A date may have at most three words; a number needs a digit and no whitespace, so "4711"
        // passes and "Seite 2" does not. Without a role either kind is accepted, Belegdatum needs
        // a date, and every other role needs a number.
        var passtAlsDatum = ParseDatum(wert) is not null
                          && wert.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3;
        var passtAlsZahl = wert.Any(char.IsDigit) && !wert.Any(char.IsWhiteSpace);
        return rolle is null
            ? passtAlsDatum || passtAlsZahl
            : rolle == RegionRolle.Belegdatum ? passtAlsDatum : passtAlsZahl;
    }

    /// <summary>
    /// Reads the line at anchor plus ZeilenOffset. A pattern is tried only on that line, with no
    /// fallback to other lines. Without a pattern the whole line text is returned, and an empty
    /// target line gives null without a message.
    /// </summary>
    private static ExtrahierterWert LeseZeileMitOffset(
        IReadOnlyList<List<TextWort>> zeilen, int ankerIndex,
        TemplateRegion region, List<string> probleme, bool ankerExakt)
    {
        var zielIndex = ankerIndex + region.ZeilenOffset;
        if (zielIndex < 0 || zielIndex >= zeilen.Count)
        {
            probleme.Add($"Zeilen-Offset {region.ZeilenOffset} ab '{region.Label}' "
                       + $"läuft aus dem Dokument ({region.Rolle}).");
            return null;
        }
        var zeile = zeilen[zielIndex];
        var zeilenText = ZeilenText(zeile);

        if (region.Muster != null)
        {
            var treffer = MusterTreffer(zeilenText, region.Muster);
            if (!treffer.Success)
            {
                probleme.Add($"Regex '{region.Muster}' traf nicht auf '{zeilenText}' "
                           + $"({region.Rolle}).");
                return null;
            }
            var wert = MitVorzeichen(treffer, zeilenText);
            var geldWort = FindeWortMitText(zeile, wert);
            var konfidenz = AnkerKonfidenz(ankerExakt) - (geldWort == null ? 0.1 : 0);
            // Page, X and Y come from the word carrying the value, or from the line's first word,
            // in which case confidence drops by 0.1.
            return new ExtrahierterWert(wert.Trim(), (geldWort ?? zeile.FirstOrDefault()).Seite,
                                        (geldWort ?? zeile.FirstOrDefault()).X,
                                        (geldWort ?? zeile.FirstOrDefault()).Y, konfidenz);
        }
        var woerter = zeile.FirstOrDefault();
        return woerter == null ? null : new ExtrahierterWert(zeilenText.Trim(), woerter.Seite, woerter.X,
                                                   woerter.Y, AnkerKonfidenz(ankerExakt));
    }

    // ---------------------------------------------------------------- reiner Textkanal

    /// <summary>
    /// Zeile mit passendem <see cref="TemplateRegion.Muster"/> in Lesereihenfolge;
    /// <see cref="TemplateRegion.WertIndex"/> = n-te passende Zeile.
    /// </summary>
    /// <param name="grenze">-1 oder Index der Label-Zeile dieser Region.</param>
    // Diese Methode muss die Ankerregeln gesammelt lesen; Aufteilen ließe
    // einen Ablauf daraus werden.
#pragma warning disable S3776
    private static int FindeRegexAnker(IReadOnlyList<List<TextWort>> zeilen, TemplateRegion region,
                                       List<string> probleme, out int grenze)
    {
        // grenze stays -1 when the region has no label.
        grenze = -1;
        if (string.IsNullOrWhiteSpace(region.Muster))
        {
            probleme.Add($"Region {region.Rolle} ohne Muster definiert.");
            return -1;
        }
        var startIndex = 0;
        if (!string.IsNullOrWhiteSpace(region.Label))
        {
            var labelIndex = FindeLabelZeile(zeilen, region.Label).Item1;
            if (labelIndex < 0)
            {
                probleme.Add($"Anker-Label '{region.Label}' für {region.Rolle} nicht gefunden.");
                return -1;
            }
            // With a label, the search starts on the line after the label line, and that line's
            // index becomes grenze.
            startIndex = labelIndex + 1;
            grenze = labelIndex;
        }
        // WertIndex is the number of matching lines to skip. Because of the post-decrement, 2
        // counts 2, 1, 0 and returns the third match; null or 0 returns the first.
        var verbleibend = region.WertIndex ?? 0;
        for (var i = startIndex; i < zeilen.Count; i++)
        {
            // For customer name, street and postcode/town, a matching line for which
            // IstLieferanschriftBlock is true is skipped and does not count toward WertIndex.
            if (MusterPasst(Anschrift.TextFuerMuster(zeilen, i, region.Muster), region.Muster)
                && !((region.Rolle
                      is RegionRolle.Kundenname
                         or RegionRolle.Kundenstrasse
                         or RegionRolle.KundenPlzOrt)
                     && AnlernAssistent.IstLieferanschriftBlock(zeilen, i)))
            {
                if (verbleibend-- <= 0)
                {
                    return i;
                }
            }
        }
        probleme.Add($"Keine Zeile passt auf Muster '{region.Muster}' ({region.Rolle}).");
        return -1;
    }
#pragma warning restore S3776

    private static ExtrahierterWert LeseRegexZeile(IReadOnlyList<List<TextWort>> zeilen,
                                                   TemplateRegion region, List<string> probleme)
    {
        var anker = FindeRegexAnker(zeilen, region, probleme, out var grenze);
        if (anker < 0)
        {
            return null;
        }

        if (region.Rolle == RegionRolle.Kundenname)
        {
            // The customer name is read as a block starting at the anchor, with grenze and
            // NamensAufbau passed on; ZeilenOffset is not applied here.
            return LeseKundennameBlock(zeilen, anker, probleme, grenze, region.NamensAufbau);
        }

        var zielIndex = anker + region.ZeilenOffset;
        if (region.Rolle == RegionRolle.Kundenstrasse && region.ZeilenOffset < 0 && zeilen[anker].Count > 0)
        {
            // A street with a negative offset is looked up through ZeileUeberInSpalte at the
            // anchor's text start, passing the positive distance, e.g. offset -2 passes 2.
            zielIndex = ZeileUeberInSpalte(zeilen, anker, -region.ZeilenOffset, TextAnfang(zeilen[anker]));
        }
        if (zielIndex < 0 || zielIndex >= zeilen.Count)
        {
            probleme.Add($"Zeilen-Offset {region.ZeilenOffset} ab Muster-Treffer "
                       + $"'{region.Muster}' laeuft aus dem Dokument ({region.Rolle}).");
            return null;
        }
        var zeile = zeilen[zielIndex];

        // Beim Belegdatum nur die erste Gruppe des Mustertreffers übernehmen, nicht die
        // ganze Zeile.
        if (region.Rolle == RegionRolle.Belegdatum)
        {
            // The pattern is applied again to the target line, which differs from the anchor line
            // when ZeilenOffset is not 0. With no match or no group, reading falls through to the
            // whole line.
            var datumTreffer = MusterTreffer(ZeilenText(zeile), region.Muster);
            if (datumTreffer.Success && datumTreffer.Groups.Count > 1 && zeile.Count > 0)
            {
                // Position comes from the last word whose text lies inside the group value, else
                // from the first word; confidence is fixed at 0.8.
                var letztesTeil = zeile.LastOrDefault(w => datumTreffer.Groups[1].Value.Contains(w.Text.Trim())) ?? zeile[0];
                return new ExtrahierterWert(datumTreffer.Groups[1].Value.Trim(), letztesTeil.Seite,
                                            letztesTeil.X, letztesTeil.Y, 0.8);
            }
        }

        // Adresszeilen auf die Spalte des Muster-Treffers beschränken.
        if (region.Rolle is RegionRolle.Kundenstrasse or RegionRolle.KundenPlzOrt
            && zeilen[anker].Count > 0)
        {
            // Address lines are cut to the column that starts where the anchor line's text starts.
            zeile = AdressSpalte(zeile, TextAnfang(zeilen[anker]));
        }

        var erstes = zeile.FirstOrDefault();
        if (erstes == null)
        {
            // An empty target line gives null without a problem message.
            return null;
        }
        // Konfidenz 0,5: reine Textzeile ohne X/Y-Anker.
        return new ExtrahierterWert(ZeilenText(zeile).Trim(), erstes.Seite, erstes.X, erstes.Y, 0.5);
    }

    /// <summary>
    /// Summiert zum Wert einer Steuerzeile (mit „%") die Werte gleichartiger Steuerzeilen
    /// direkt darunter und darüber.
    /// </summary>
    private static ExtrahierterWert MitWeiterenSteuerzeilen(
        IReadOnlyList<List<TextWort>> zeilen, int ankerIndex,
        TemplateRegion region, ExtrahierterWert wert, bool exakt)
    {
        // Leftmost non-blank word of a line, or empty if there is none.
        string ErstesWort(List<TextWort> zeile) =>
            zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
                 .OrderBy(w => w.X).Select(w => w.Text.Trim()).FirstOrDefault() ?? string.Empty;

        // Comparison key with digits, dots and commas removed. "USt 19 % 38,00" and "USt 7 % 1,40"
        // give the same key.
        string OhneZahlen(List<TextWort> zeile) =>
            Regex.Replace(string.Join(" ", zeile.OrderBy(w => w.X).Select(w => w.Text.Trim())
                                                .Where(t => t.Length > 0)),
                          @"[\d.,]+", string.Empty);

        var wort = ErstesWort(zeilen[ankerIndex]);
        var muster = OhneZahlen(zeilen[ankerIndex]);

        // A neighbour line counts only if it exists and contains '%'. It must also have the same
        // first word (at least 2 characters), or the same key with at least one letter in it.
        bool Gleich(int j)
        {
            if (j < 0 || j >= zeilen.Count
                || !ZeilenText(zeilen[j]).Contains('%', StringComparison.Ordinal))
            {
                return false;
            }
            if (wort.Length >= 2
                && string.Equals(ErstesWort(zeilen[j]), wort, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return muster.Any(char.IsLetter) && OhneZahlen(zeilen[j]) == muster;
        }

        // Without '%' in the anchor line, or with a value that does not parse, the original value
        // is returned unchanged.
        if (!ZeilenText(zeilen[ankerIndex]).Contains('%', StringComparison.Ordinal)
            || !TryParseDezimal(wert.Wert, out var summe))
        {
            return wert;
        }
        var weitere = 0;
        // Lines below are taken first, then lines above. Upward steps also need an identical key.
        // Each direction stops at the first non-matching line or unreadable value, and problems of
        // neighbour lines go to a throwaway list.
        foreach (var richtung in new[] { 1, -1 })
        {
            for (var j = ankerIndex + richtung;
                 Gleich(j) && (richtung > 0 || OhneZahlen(zeilen[j]) == muster);
                 j += richtung)
            {
                var nachbar = LeseWertRechtsVomLabel(zeilen, j, region, new List<string>(), exakt);
                if (nachbar == null || !TryParseDezimal(nachbar.Wert, out var betrag))
                {
                    break;
                }
                summe += betrag;
                weitere++;
            }
        }
        // Example: anchor 38,00 plus 1,40 from the line below gives "39,40", formatted with de-DE
        // grouping such as "1.234,50". Page, position and confidence stay those of the anchor
        // value.
        return weitere != 0
            ? new ExtrahierterWert(summe.ToString("N2", CultureInfo.GetCultureInfo("de-DE")),
                                   wert.Seite, wert.X, wert.Y, wert.Konfidenz)
            : wert;
    }

#pragma warning disable S3776

    /// <summary>
    /// Applies a surcharge line to the position at index. The amount must be a positive money value
    /// with no minus at either end, and the leftmost word left of it must contain a letter and
    /// match ZuschlagZeileLabel. Otherwise the list is left untouched and false is returned.
    /// </summary>
    private static bool WendeZuschlagszeileAn(List<PositionsZeile> positionen, int index,
        List<(TextWort Wort, double BundX)> werte, TextWort gesamt,
        IReadOnlyList<List<TextWort>> zeilen)
    {
        if (gesamt == null)
        {
            return false;
        }
        var text = gesamt.Text.Trim();
        if (text.StartsWith('-') || text.EndsWith('-') || !IstGeldwertPosition(text))
        {
            return false;
        }
        var beschrieben = werte.Select(w => w.Wort).Where(w => w.X < gesamt.X
                                                               && !string.IsNullOrWhiteSpace(w.Text))
                               .OrderBy(w => w.X).ToList();
        if (beschrieben.Count == 0
            || !beschrieben[0].Text.Any(char.IsLetter)
            || !ZuschlagZeileLabel.IsMatch(beschrieben[0].Text))
        {
            return false;
        }

        // Das Label muss mindestens ein Markerfenster rechts vom Zeilenanfang der
        // Positionszeile beginnen.
        var position = positionen[index];
        // The position's own line is the one whose first word is on the same page within 1 pt of
        // its Y. The leftmost non-blank X there is the reference, or double.MaxValue if there is
        // none. That makes the check below reject the line.
        var kopfzeile = zeilen.FirstOrDefault(z => z.Count > 0 && z[0].Seite == position.Seite
                                                   && Math.Abs(z[0].Y - position.Y) < 1);
        var gesamtX = kopfzeile?.Where(w => !string.IsNullOrWhiteSpace(w.Text)).Select(w => w.X)
                               .DefaultIfEmpty(double.MaxValue).Min();
        if (gesamtX is not null
            && beschrieben[0].X < gesamtX + MarkerBetragsFenster)
        {
            return false;
        }

        var betrag = ParseGeldPosition(text);
        // Total and Zuschlag both grow by the amount: total 100,00 with a 5,00 line gives 105,00.
        var ergebnis = position.MitGesamt(position.Gesamt + betrag);
        ergebnis.Zuschlag += betrag;
        positionen[index] = ergebnis;
        return true;
    }
#pragma warning restore S3776

    /// <summary>
    /// Korrekturzeile zu einer Position: eine Netto-Zeile ohne Minuszeichen ersetzt deren
    /// Gesamtbetrag, eine Rabatt-Zeile mit Minuszeichen zieht ihren Betrag ab.
    /// <see cref="PositionsZeile.RabattProzent"/> wird aus dem Satz der Zeile übernommen,
    /// wenn er zum Betrag passt.
    /// </summary>
    private static bool WendeKorrekturzeileAn(List<PositionsZeile> positionen, int index,
        List<(TextWort Wort, double BundX)> werte, TextWort gesamt)
    {
        if (gesamt == null)
        {
            return false;
        }
        var text = gesamt.Text.Trim();
        // A minus at either end marks a deduction; wert drops the minus signs from both ends.
        var endetRechts = text.EndsWith('-') || text.StartsWith('-');
        var wert = text.Trim('-');
        if (!IstGeldwertPosition(wert))
        {
            return false;
        }
        // The description is the leftmost word left of the amount that contains a letter.
        var beschrieben = werte.Select(w => w.Wort)
                               .Where(w => w.X < gesamt.X)
                               .OrderBy(w => w.X).Select(w => w.Text.Trim())
                               .Where(t => t.Any(char.IsLetter))
                               .FirstOrDefault() ?? string.Empty;
        var betrag = ParseGeldPosition(wert);

        var ziel = positionen[index];
        // For a later position, a net amount that is not below the sum of totals up to and
        // including this one is refused. Example: totals 40,00 and 60,00 with net 100,00 give 0 <=
        // 0.01, so false; net 55,00 gives 45, so the total becomes 55,00.
        if (!endetRechts && NettoZeileLabel.IsMatch(beschrieben)
                         && index > 0 && betrag != ziel.Gesamt)
        {
            var summeDavor = positionen.Take(index + 1).Sum(p => p.Gesamt);
            if (summeDavor - betrag <= .01m)
            {
                return false;
            }
        }
        if (!endetRechts && NettoZeileLabel.IsMatch(beschrieben))
        {
            positionen[index] = ziel.MitGesamt(betrag);
            return true;
        }
        // Any other line applies only if it carries a minus and its description matches
        // RabattZeileLabel.
        if (!endetRechts || !RabattZeileLabel.IsMatch(beschrieben))
        {
            return false;
        }
        var rabattZeile = ziel.MitGesamt(ziel.Gesamt - betrag);
        var folgeTexte = string.Join(" ", werte.Select(w => w.Wort).Where(w => w.X < gesamt.X)
                                                 .OrderBy(w => w.X).Select(w => w.Text.Trim()));
        // The rate is kept only if none is set and it fits the amount within 0.02. Example:
        // quantity 2, unit price 50,00, rate 10, deduction 10,00 gives 2 * 50 * 10 / 100 = 10, so
        // RabattProzent becomes 10.
        if (rabattZeile.RabattProzent is null
            && RabattSatz.Match(folgeTexte) is { Success: true } satz
            && TryParseDezimal(satz.Groups[1].Value, out var satzWert)
            && satzWert > 0 && satzWert < 100
            && Math.Abs(rabattZeile.Menge * rabattZeile.Einzelpreis * satzWert / 100 - betrag) <= .02m)
        {
            rabattZeile.RabattProzent = satzWert;
        }
        positionen[index] = rabattZeile;
        return true;
    }

    /// <summary>
    /// Two forms are accepted. The first has day and month with optional leading zero and a
    /// four-digit year starting with 19 or 20. The second has day and month with leading zeros
    /// required and a two-digit year.
    /// </summary>
    internal static bool IstDatumWort(string text) =>
        Regex.IsMatch(text,
                      @"^(?:(?:0?[1-9]|[12]\d|3[01])\.(?:0?[1-9]|1[0-2])\.(?:19|20)\d{2}|(?:0[1-9]|[12]\d|3[01])\.(?:0[1-9]|1[0-2])\.\d{2})$");
}
