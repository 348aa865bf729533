using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Extrahiert Rechnungsfelder per Template (Regionen + Beschriftungsanker) aus TextWoerten,
/// mit Plausibilitätsprüfung cross-gegen-cross (Positionssummen = Netto, Netto + MwSt = Brutto).
/// </summary>
public static partial class RechnungsExtraktor
{
    /// <summary>
    /// Jeder mögliche Namenszuschnitt des Kundenblocks – zusammenhängende Zeilen – als
    /// Kandidat, höchstens sechs, damit der Kunde den passenden Namen selbst wählen kann.
    /// </summary>
    private static IReadOnlyList<WertKandidat> NamensKandidaten(Adressblock block)
    {
        // With fewer than two lines there is nothing to choose between, so no candidates are
        // offered.
        if (block.Zeilen.Count < 2)
        {
            return Array.Empty<WertKandidat>();
        }

        // Candidates run by start line, then by growing length, until six exist. Three lines give
        // exactly six (1, 1–2, 1–3, 2, 2–3, 3). Four lines stop after 1, 1–2, 1–3, 1–4, 2, 2–3.
        var ziele = new List<WertKandidat>();
        for (var von = 0; von < block.Zeilen.Count; von++)
        {
            // The limit of six is checked only here. Once it is reached, the outer loop still runs
            // but adds nothing.
            for (var bis = von; bis < block.Zeilen.Count && ziele.Count < 6; bis++)
            {
                var zeilen = block.Zeilen.Skip(von).Take(bis - von + 1).ToList();
                // The label is 1-based for display. A span covering the whole block is named "alle
                // n Zeilen" rather than "Zeilen 1 bis n".
                var auszug = von == bis ? $"Zeile {von + 1}"
                    : von == 0 && bis == block.Zeilen.Count - 1 ? $"alle {block.Zeilen.Count} Zeilen"
                    : bis == von + 1 ? $"Zeilen {von + 1} und {bis + 1}"
                    : $"Zeilen {von + 1} bis {bis + 1}";
                // The target box is the union of the line boxes, so a multi-line name highlights
                // as one rectangle.
                var links = zeilen.Min(z => z.Ziel.X);
                var rechts = zeilen.Max(z => z.Ziel.X + z.Ziel.Breite);
                var oben = zeilen.Min(z => z.Ziel.Y);
                var unten = zeilen.Max(z => z.Ziel.Y + z.Ziel.Hoehe);
                ziele.Add(new WertKandidat(string.Join(" ", zeilen.Select(z => z.Text)), auszug,
                    zeilen[0].Ziel.Seite, links, oben, rechts - links, unten - oben,
                    string.Join(" · ", zeilen.Select(z => z.Text))));
            }
        }
        return ziele;
    }

    /// <summary>Das gelernte Feld auf den Zeilen des Kundenblocks.</summary>
    private static ExtrahierterWert? NameNachAufbau(
        IReadOnlyList<List<TextWort>> zeilen, Adressblock block, NamensAufbau aufbau)
    {
        // A learned layout applies only to a block with the same line count, and only when its
        // span lies inside the block.
        if (block.Zeilen.Count != aufbau.BlockZeilen || aufbau.ErsteZeile < 0 || aufbau.Zeilen < 1
            || aufbau.ErsteZeile + aufbau.Zeilen > block.Zeilen.Count)
        {
            return null;
        }
        var namenszeilen = block.Zeilen.Skip(aufbau.ErsteZeile).Take(aufbau.Zeilen).ToList();
        // The sender-like look of the first name line must match what was seen while learning.
        // Otherwise the same line positions may hold a different kind of text.
        var wirktWieAbsender = WirktWieAbsender(zeilen, block.Start, block.PlzOrtIndex,
            namenszeilen[0].Text, block.StartX);
        if (wirktWieAbsender != aufbau.WieAbsender)
        {
            return null;
        }

        var rows = block.Zeilen.Select(z => z.Text).ToList();
        var bereinigt = rows.ToList();
        var zielpersonVorFirma = BereinigeNamensZeilen(bereinigt);
        var namensZeilenNeu = namenszeilen.Select(z => z.Text).ToList();
        // A name line that looks like an additional line is refused unless it also carries a legal
        // form.
        if (namensZeilenNeu.Any(z => !Rechtsform.IsMatch(z) && IstZusatzZeile(z)))
        {
            return null;
        }

        var gleichBereinigt = bereinigt.SequenceEqual(namensZeilenNeu, StringComparer.Ordinal);
        var von = aufbau.ErsteZeile;
        var bis = aufbau.ErsteZeile + aufbau.Zeilen - 1;
        // The span counts as continued when the line just before it or just after it could carry
        // the name on.
        var fortsetzung = von > 0 && !IstZusatzZeile(rows[von - 1])
            && KannNamenFortsetzen(rows[von - 1], rows[von])
            || bis < rows.Count - 1 && KannNamenFortsetzen(rows[bis], rows[bis + 1]);
        var exakt = bereinigt.SequenceEqual(rows, StringComparer.Ordinal) && !fortsetzung;
        // This case accepts a learned span that is longer than the cleaned lines but ends with
        // exactly those lines. It is reported with lower confidence, 0.45 instead of 0.8, and with
        // a reason.
        var endetMitBereinigten = !gleichBereinigt && !exakt && zielpersonVorFirma
            && namensZeilenNeu.Count > bereinigt.Count
            && namensZeilenNeu.Skip(namensZeilenNeu.Count - bereinigt.Count).SequenceEqual(bereinigt, StringComparer.Ordinal);
        if (!gleichBereinigt && !exakt && !endetMitBereinigten)
        {
            return null;
        }
        // If the learned span has no legal form but another line of the block does, that other
        // line is more likely the name, so nothing is returned.
        if (!namensZeilenNeu.Any(z => Rechtsform.IsMatch(z))
            && rows.Where((_, i) => i < von || i > bis).Any(z => Rechtsform.IsMatch(z)))
        {
            return null;
        }

        // The anchor is the first word in the address column. If there is none, it falls back to
        // the first word of the line.
        var anker = AdressWoerter(zeilen[namenszeilen[0].Index], block.StartX, double.MaxValue).FirstOrDefault()
            ?? zeilen[namenszeilen[0].Index].FirstOrDefault();
        return anker is null ? null : new ExtrahierterWert(
            string.Join(" ", namenszeilen.Select(z => z.Text)),
            anker.Seite, anker.X, anker.Y, endetMitBereinigten ? 0.45 : 0.8)
        {
            Grund = endetMitBereinigten ? MehrereNamenszeilenGrund : string.Empty,
        };
    }

    /// <summary>
    /// Das Ergebnis von <see cref="BereinigeNamensZeilen"/> für die Zeilen des Kundenblocks,
    /// den eine Regex-Zeilen-Region für den Kundennamen findet; <c>false</c>, wenn die Region
    /// keine solche ist oder kein Block gefunden wird.
    /// </summary>
    public static bool NamensZeilenNurNachFormBereinigt(
        IReadOnlyList<List<TextWort>> zeilen, TemplateRegion region)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (region.Rolle != RegionRolle.Kundenname || region.Typ != RegionTyp.RegexZeile)
        {
            return false;
        }

        var probleme = new List<string>();
        int indexPlz, anfang;
        // The search starts from the regex anchor. The lines above `anfang` are never read into
        // the block.
        indexPlz = FindeRegexAnker(zeilen, region, probleme, out anfang);
        var block = indexPlz < 0 ? null : LeseAdressblock(zeilen, indexPlz, probleme, anfang);
        return block is not null
            && BereinigeNamensZeilen(block.Zeilen.Select(z => z.Text).ToList());
    }

    /// <summary>
    /// Lernt aus dem berichtigten Namen, welche Zeilen des Kundenblocks ihn bilden.
    /// <para>Gelernt wird nur, wenn eine Folge zusammenhängender Zeilen des Blocks – Leerraum
    /// zusammengefasst – genau den Namen ergibt. Jedes andere Ergebnis lernt nichts.</para>
    /// </summary>
    public static NamensAufbau? LerneNamensAufbau(
        IReadOnlyList<List<TextWort>> zeilen, TemplateRegion region, string name)
    {
        // Whitespace is collapsed on both sides, so line breaks and double spaces in the corrected
        // name still match.
        static string Normal(string? t) => Regex.Replace(t ?? string.Empty, @"\s+", " ").Trim();
        ArgumentNullException.ThrowIfNull(region);
        if (region.Rolle != RegionRolle.Kundenname || region.Typ != RegionTyp.RegexZeile)
        {
            return null;
        }
        var probleme = new List<string>();
        int indexPlz, anfang;
        indexPlz = FindeRegexAnker(zeilen, region, probleme, out anfang);
        var block = indexPlz < 0 ? null : LeseAdressblock(zeilen, indexPlz, probleme, anfang);
        if (block is null)
        {
            return null;
        }

        var namen = Normal(name);
        // The first match wins: the earliest start line, then the shortest span. Only one layout
        // is learned even if the name appears twice.
        for (var von = 0; von < block.Zeilen.Count; von++)
        {
            for (var bis = 1; von + bis <= block.Zeilen.Count; bis++)
            {
                var text = block.Zeilen.Skip(von).Take(bis).Select(z => z.Text).ToList();
                if (Normal(string.Join(" ", text)) != namen)
                {
                    continue;
                }
                return new NamensAufbau
                {
                    BlockZeilen = block.Zeilen.Count,
                    ErsteZeile = von,
                    Zeilen = bis,
                    WieAbsender = WirktWieAbsender(
                        zeilen, block.Start, block.PlzOrtIndex, block.Zeilen[von].Text, block.StartX),
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Sucht unter der gezeigten Zeile nach der PLZ/Ort-Zeile und der Zeile davor (der Anschrift),
    /// in derselben Spalte und auf derselben Seite, höchstens fünf belegte Zeilen weit.
    /// </summary>
    public static (ExtrahierterWert? Anschrift, ExtrahierterWert? Nachsatz) AnschriftUnterName(
        IReadOnlyList<List<TextWort>> zeilen, int seite, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(zeilen);

        // Die gezeigte Zeile: auf der Seite und an der Stelle des gezeigten Feldes.
        int gezeigt = -1;
        // The shown line is the first one holding a non-blank word within 3 points horizontally
        // and 2.5 points vertically of the given position on that page.
        for (var i = 0; i < zeilen.Count && gezeigt < 0; i++)
        {
            if (zeilen[i].Any(w => w.Seite == seite && Math.Abs(w.Y - y) < 2.5
                && Math.Abs(w.X - x) < 3d && !string.IsNullOrWhiteSpace(w.Text)))
            {
                gezeigt = i;
            }
        }
        if (gezeigt < 0)
        {
            return (null, null);
        }

        var davor = -1;
        // `frei` counts only lines that have words in this column on this page. Empty lines and
        // lines from other pages are skipped without using up the five-line reach.
        for (int i = gezeigt + 1, frei = 0; i < zeilen.Count && frei < 5; i++)
        {
            var anfang = AdressWoerter(zeilen[i], x, double.MaxValue)
                .Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            if (anfang.Count == 0 || anfang[0].Seite != seite)
            {
                continue;
            }
            frei++;
            var text = ZeilenText(anfang).Trim();
            // Every occupied line that is not a postcode/town line becomes the candidate street.
            // The last one before the postcode line is used.
            if (ParsePlzOrt(text) is null)
            {
                davor = i;
                continue;
            }

            var nachsatz = new ExtrahierterWert(text, anfang[0].Seite, anfang[0].X, anfang[0].Y, 0.5)
            {
                Grund = AnschriftUnterNameGrund,
            };
            // A postcode line directly under the shown name yields only the town part, with no
            // street.
            if (davor < 0)
            {
                return (null, nachsatz);
            }
            var danach = AdressWoerter(zeilen[davor], x, double.MaxValue)
                .Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            return (new ExtrahierterWert(ZeilenText(danach).Trim(), danach[0].Seite, danach[0].X, danach[0].Y, 0.5)
            {
                Grund = AnschriftUnterNameGrund,
            }, nachsatz);
        }
        return (null, null);
    }

    /// <summary>
    /// Liest die Namenszeilen über Straße und PLZ/Ort-Anker.
    /// <param name="grenze">Niedrigster Index, bis zu dem nach oben geschaut wird: der Regex-Anker
    /// selbst und alles darüber (Logo, „Rechnung", ein Vortext) dürfen niemals zur Adresse werden.</param>
    /// </summary>
    private static Adressblock? LeseAdressblock(IReadOnlyList<List<TextWort>> zeilen, int plzOrtIndex,
        List<string> probleme, int grenze)
    {
        // A street line and a name line must both fit above the postcode line, so its index must
        // be at least 2.
        if (plzOrtIndex < 2 || zeilen[plzOrtIndex].Count == 0)
        {
            probleme.Add("Kundenblock: keine Zeilen ueber dem PLZ/Ort-Anker.");
            return null;
        }

        double startX = TextAnfang(zeilen[plzOrtIndex]);
        var strasseIndex = ZeileUeberInSpalte(zeilen, plzOrtIndex, 1, startX);
        var namensIndex = strasseIndex < 0 ? -1 : ZeileUeberInSpalte(zeilen, plzOrtIndex, 2, startX);
        if (strasseIndex < 0 || namensIndex < 0 || zeilen[namensIndex].Count == 0)
        {
            probleme.Add("Kundenblock: keine Namenszeile ueber der Strasse.");
            return null;
        }
        // Y grows upward here: the name line lies above the street, so this distance is positive.
        // If it is zero or negative, the upward search below is skipped.
        double zeilenAbstand = zeilen[namensIndex][0].Y - zeilen[strasseIndex][0].Y;
        // Der rechte Rand des Blocks: das Ende der Adressspalte in PLZ/Ort- und Straßenzeile, mit etwas Luft.
        double rechterRand = new[] { plzOrtIndex, strasseIndex }
            .SelectMany(i => AdressSpalte(zeilen[i], startX))
            .Select(w => w.X + w.Breite)
            .DefaultIfEmpty(startX + 200d)
            .Max() + 80d;
        // The street height is the yardstick for spotting larger headings further up.
        double strassenHoehe = AdressSpalte(zeilen[strasseIndex], startX).Select(w => w.Hoehe).DefaultIfEmpty(0).Max();

        int letzteNamenszeile = namensIndex;
        int liesIndex = namensIndex - 1;
        int freieZeilen = 0;
        // The search never reaches the anchor line `grenze` or anything above it.
        while (liesIndex > grenze && liesIndex >= 0 && zeilenAbstand > 0)
        {
            var wort = AdressWoerter(zeilen[liesIndex], startX, rechterRand);
            if (wort.Count == 0)
            {
                // Up to two empty lines in a row are tolerated. A third ends the block.
                if (++freieZeilen > 2)
                {
                    break;
                }
                liesIndex--;
                continue;
            }
            if (strassenHoehe > 0 && wort.Max(w => w.Hoehe) > strassenHoehe * 1.6)
            {
                break; // eine größere Überschrift (z. B. „Rechnung") ist kein Namensteil
            }
            // Ein Doppelpunkt, ein anderer Einzug, eine zu große Lücke oder eine Rücksendezeile
            // beendet den Block nach oben.
            var zeileLinks = ZeilenText(zeilen[liesIndex].Where(w => w.X <= rechterRand).ToList());
            // The colon rule applies only when there is an anchor limit. The allowed gap grows
            // with each skipped empty line: with a line spacing of 12 it is 21.2 points, and 42.4
            // points after one empty line.
            if (grenze >= 0 && zeileLinks.Contains(':')
                || Math.Abs(wort[0].X - startX) >= 15d
                || zeilen[liesIndex][0].Y - zeilen[namensIndex][0].Y > (zeilenAbstand * 1.6 + 2) * (freieZeilen + 1)
                || IstRuecksendezeile(zeilen[liesIndex])
                || IstRuecksendeFortsetzung(zeilen, liesIndex))
            {
                break;
            }

            namensIndex = liesIndex;
            liesIndex--;
            freieZeilen = 0;
        }
        // Steht „z. H." oben im Block, gehört die Zeile darüber noch zum Namen.
        if (namensIndex - 1 > grenze && zeilenAbstand > 0 && zeilen[namensIndex - 1].Count > 0
            && ZuHaenden.IsMatch(ZeilenText(AdressSpalte(zeilen[namensIndex], startX)).Trim())
            && Math.Abs(TextAnfang(zeilen[namensIndex - 1]) - startX) < 15d
            && zeilen[namensIndex - 1][0].Y - zeilen[namensIndex][0].Y <= zeilenAbstand * 2.5 + 2
            && !IstRuecksendezeile(zeilen[namensIndex - 1]))
        {
            // The line above a "z. H." line joins the block only if it starts in the same column
            // and lies within 2.5 line spacings plus 2 points.
            namensIndex--;
        }

        // Nebeneinander stehende Spalten des Beleg-Ständerwerks zählen nicht zum Namensblock
        var namenszeilen = new List<(int Index, string Text, WertKandidat Ziel)>();
        // Lines that are empty inside the column are dropped, so `Index` in the result need not be
        // contiguous.
        for (var i = namensIndex; i <= letzteNamenszeile; i++)
        {
            var zeile = AdressWoerter(zeilen[i], startX, rechterRand).Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            var text = ZeilenText(zeile).Trim();

            // After this check `zeile` is non-empty, so the Min and Max calls below always have
            // values.
            if (text.Length == 0)
            {
                continue;
            }

            // Das Zielfeld etwas größer als die Wörter: ein Rand ringsum und mindestens
            // 7 Punkte Zeilenhöhe.
            var links = zeile.Min(w => w.X);
            // The box gets 1 point of margin on each side and 2 points above, and every word
            // counts as at least 7 points tall. A 5-point word at Y 100 therefore spans 98 to 107,
            // plus 1.
            var rechts = zeile.Max(w => w.X + w.Breite);
            var oben = zeile.Min(w => w.Y) - 2d;
            var unten = zeile.Max(w => w.Y + Math.Max(w.Hoehe, 7d));
            namenszeilen.Add((i, text, new WertKandidat(
                text, string.Empty, zeile[0].Seite, links - 1, oben, rechts - links + 2, unten - oben + 1, "")));
        }

        return new Adressblock(namensIndex, plzOrtIndex, startX, namenszeilen);
    }

    private static string ZeilenText(List<TextWort> zeile) =>
        string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>Parst einen Betrag in deutscher oder punkt-dezimaler Notation.</summary>
    /// <exception cref="FormatException">Der Text ist keine Zahl.</exception>
    public static decimal ParseDezimal(string text)
    {
        // Unlike TryParseDezimal, this throws on any text that is not a number.
        return TryParseDezimal(text, out var wert)
            ? wert
            : throw new FormatException($"Keine Zahl: „{text}“");
    }

    /// <summary>
    /// Parst einen Betrag – deutsche, englische und auch Schweizer Notation, mit
    /// Währungszeichen und auf beiden Seiten des Zahlenkerns. Ein Vorzeichen am
    /// Zahlenanfang macht den Betrag negativ.
    /// </summary>
    public static bool TryParseDezimal(string? text, out decimal wert)
    {
        wert = 0;
        var ganz = Leerraum.Replace(text ?? string.Empty, " ").Trim();
        var davor = WoerterDavor.Match(ganz).Value;
        // The words before the number are kept before they are stripped, so a preceding "Nr." can
        // still veto the number.
        ganz = WoerterAmRand.Replace(ganz, string.Empty);
        ganz = GlatterBetrag.Replace(ganz, ",00");

        // Das Feld enthält manchmal Text um die Zahl herum; Vorzeichen dürfen vor
        // oder hinter der Zahl stehen.
        var treffer = ZahlMitRand.Match(ganz);
        // Vorzeichen vor und hinter der Zahl zugleich gelten nicht als Betrag.
        if (!treffer.Success || (treffer.Groups["vor"].Success && treffer.Groups["nach"].Success))
        {
            return false;
        }
        var zahl = treffer.Groups["zahl"].Value.Trim();
        // Tausender durch ein Leerzeichen nach einem Nummernwort („Nr. 123 456") ist eine
        // Kennung, kein Betrag.
        var nummerDavor = NummerWortDavor.IsMatch(davor);
        // "Nr. 123 456" is an identifier. The same digits without a number word still parse as
        // 123456.
        if (zahl.Contains(' ', System.StringComparison.Ordinal) && ZahlTausenderLeer.IsMatch(zahl) && nummerDavor)
        {
            return false;
        }

        // German and space-grouped forms are parsed as German after the space and apostrophe
        // separators are removed. Point-decimal forms are parsed as invariant after spaces, commas
        // and apostrophes are removed.
        if (ZahlDeutsch.IsMatch(zahl) || ZahlTausenderLeer.IsMatch(zahl))
        {
            var normal = zahl.Replace(" ", string.Empty).Replace("'", string.Empty).Replace("’", string.Empty);
            if (!decimal.TryParse(normal, NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, De, out wert))
            {
                return false;
            }
        }
        else if (ZahlPunktDezimal.IsMatch(zahl))
        {
            var normal = Regex.Replace(zahl, @"[ ,'’]", string.Empty);
            if (!decimal.TryParse(normal, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out wert))
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        // Only a sign in front negates the value. A trailing sign is accepted but leaves the value
        // positive.
        var vorzeichen = treffer.Groups["vor"].Value;
        wert = vorzeichen is "-" or "−" ? -wert : wert;
        return true;
    }

    /// <summary>Parst einen Geldbetrag (<c>1.234,50</c>, <c>-12,00</c>, <c>1,234.50</c>); null, wenn der Text keiner ist.</summary>
    public static decimal? ParseBetrag(string text) =>
        IstGeldwertPosition(text) ? ParseGeldPosition(text) : null;

    /// <summary>Parst ein Belegdatum: deutsch, ISO, mit Schrägstrich, mit zweistelligem Jahr
    /// (<c>17.03.26</c>) oder mit Monatsnamen.</summary>
    public static DateTime? ParseDatum(string text)
    {
        // The date candidates are tried in order of appearance, and the first one that parses
        // wins.
        foreach (Match roh in DatumRegex.Matches(text))
        {
            var kandidat = roh.Groups[1].Value;
            if (DateTime.TryParseExact(kandidat, DatumFormate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                return d;
            }
            var kurz = KurzesJahr.Match(kandidat);
            if (kurz.Success)
            {
                var jahr = int.Parse(kurz.Groups[3].Value, CultureInfo.InvariantCulture);
                // Two-digit years below 80 mean the 2000s and the rest the 1900s: "17.03.26"
                // becomes 2026, and 85 becomes 1985.
                jahr += jahr < 80 ? 2000 : 1900;
                var monat = int.Parse(kurz.Groups[2].Value, CultureInfo.InvariantCulture);
                var tag = int.Parse(kurz.Groups[1].Value, CultureInfo.InvariantCulture);
                // The day is checked against the month length, so "31.02.26" is skipped instead of
                // throwing.
                if (monat is >= 1 and <= 12 && tag >= 1 && tag <= DateTime.DaysInMonth(jahr, monat))
                {
                    return new DateTime(jahr, monat, tag);
                }
                continue;
            }
            var ausgeschrieben = MonatNameDatum.Match(kandidat.Trim());
            if (ausgeschrieben.Success)
            {
                var tagText = ausgeschrieben.Groups[1].Success ? ausgeschrieben.Groups[1].Value : ausgeschrieben.Groups[5].Value;
                var monatsname = ausgeschrieben.Groups[2].Success ? ausgeschrieben.Groups[2].Value : ausgeschrieben.Groups[4].Value;
                var jahrText = ausgeschrieben.Groups[3].Success ? ausgeschrieben.Groups[3].Value : ausgeschrieben.Groups[6].Value;
                var monat = MonatNummer(monatsname);
                if (monat is not null)
                {
                    // The day is checked against the real month length, so a leap-year 29 February
                    // is accepted only in leap years.
                    if (int.TryParse(tagText, out var tagZahl) && int.TryParse(jahrText, out var jahrZahl)
                        && tagZahl >= 1 && tagZahl <= DateTime.DaysInMonth(jahrZahl, monat.Value))
                    {
                        return new DateTime(jahrZahl, monat.Value, tagZahl);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Die Monatsnummer zu einem deutschen, englischen, französischen oder
    /// niederländischen Monatsnamen; das längste passende Kürzel gewinnt.</summary>
    private static int? MonatNummer(string name)
    {
        // Umlaut and accent folding lets "Jänner", "März" and "février" match the plain prefixes.
        var klein = name.ToLowerInvariant().Replace("ä", "a").Replace("é", "e").Replace("û", "u");
        string[][] monate =
        [
            ["jan", "jän"], ["feb", "fév", "fev"], ["mär", "mar", "maa"], ["apr", "avr"],
            ["mai", "may", "mei"], ["jun", "juin"], ["jul", "juil"], ["aug", "aou"],
            ["sep"], ["okt", "oct"], ["nov"], ["dez", "dec"],
        ];
        int? monat = null;
        var laenge = 0;
        for (var i = 0; i < monate.Length; i++)
        {
            foreach (var kuerzel in monate[i])
            {
                var form = kuerzel.Replace("ä", "a").Replace("é", "e");
                // The longest matching prefix wins. For example, "juillet" matches both "jul" and
                // "juil", and "juil" decides.
                if (klein.StartsWith(form, StringComparison.Ordinal) && form.Length > laenge)
                {
                    monat = i + 1;
                    laenge = form.Length;
                }
            }
        }
        return monat;
    }

    /// <summary>
    /// Enthält der Zeilen-Text die Wortfolge der Beschriftung als ganze, eigene Wörter?
    /// Schließender Doppelpunkt und Groß–Kleinschreibung sind unwichtig; „ausschluss" im
    /// Lieferantennamen allein ergibt keine Übereinstimmung.
    /// </summary>
    internal static bool HatWortfolge(List<TextWort> zeile, string label)
    {
        var woerter = label.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var text = zeile.Select(w => w.Text.Trim().ToLowerInvariant()).Where(t => t.Length > 0).ToList();
        // Only whole consecutive words match. Colons at the end of a word are ignored on both
        // sides.
        for (var i = 0; i + woerter.Length <= text.Count; i++)
        {
            var passt = true;
            for (var j = 0; j < woerter.Length && passt; j++)
            {
                passt = text[i + j].TrimEnd(':') == woerter[j].TrimEnd(':');
            }
            if (passt)
            {
                return true;
            }
        }
        return false;
    }

    // Die Zerlegung einer PLZ/Ort-Zeile liegt bei Anschrift.
    public static (string Plz, string Ort, string? Land)? ParsePlzOrt(string text) => Anschrift.Zerlege(text);

    /// <summary>Trägt der Text – klein geschrieben, nur Buchstaben und Ziffern – einen Marker
    /// für den Ausschluss der Umsatzsteuer?</summary>
    internal static bool EnthaeltUStAusschluss(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // Only lowercase a–z and digits remain, so umlauts and punctuation drop out before the
        // markers are compared.
        var kleinbuchstabig = Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]", string.Empty);
        return LabelLexikon.Aktuell.Labels("UStAusschluss").Any(m => kleinbuchstabig.Contains(m));
    }

    /// <summary>Parst einen Steuersatz: eine Zahl vor einem Prozentzeichen oder eine nackte
    /// Zahl mit höchstens zwei Stellen vor dem Komma.</summary>
    public static decimal? ParseSteuersatz(string text)
    {
        // Parsing the percent group uses ParseDezimal, which throws if the captured text is not a
        // number.
        var mitProzent = UStSatzRegex.Match(text);
        if (mitProzent.Success)
        {
            return PlausiblerSteuersatz(ParseDezimal(mitProzent.Groups[1].Value));
        }
        var nacktZahl = text.Trim();
        // A bare number must have at most two integer digits and two decimals, for example "19" or
        // "7,5".
        if (System.Text.RegularExpressions.Regex.IsMatch(nacktZahl, @"^\d{1,2}(?:,\d{1,2})?$"))
        {
            return PlausiblerSteuersatz(ParseDezimal(nacktZahl));
        }
        return null;
    }

    /// <summary>Ein Satz muss zwischen null und hundert Prozent liegen – wie er ins Feld gelangt
    /// ist, spielt keine Rolle.</summary>
    private static decimal? PlausiblerSteuersatz(decimal satz) =>
        satz > 0 && satz <= 100 ? satz : null;

    private static double AnkerKonfidenz(bool exakt) => exakt ? 1.0 : 0.6;
}
