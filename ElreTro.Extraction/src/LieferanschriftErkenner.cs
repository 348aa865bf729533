using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Findet die Lieferanschrift aus eigener Zeile (reguläre Rechnung) und aus dem
/// Querformat-Block (vereinfachte Rechnung) und macht sie zur Warenempfänger-Anschrift.
/// </summary>
public static class LieferanschriftErkenner
{
    private const string Laenderkennung = @"(?:(?:D|DE)\s*-?\s*)?";

    /// <summary>
    /// Matches a German postcode of five digits with an optional D or DE prefix, or a four-digit
    /// postcode that must carry one of the listed country codes and a hyphen, so "CH-8000" passes
    /// while a bare four-digit number does not.
    /// </summary>
    private const string Plz = "(?:" + Laenderkennung + @"\d{5}|(?:A|AT|CH|FL|LI|L|LU|B|BE|DK)\s*-\s*\d{4})";

    /// <summary>
    /// Width of the address column in points, measured from the label's X position; text whose
    /// block starts left of this edge and runs past it counts as overflowing the column.
    /// </summary>
    private const double Spaltenbreite = 250;

    /// <summary>Beschriftung einer Lieferanschrift, etwa „Lieferanschrift:", „Warenempfänger"
    /// oder „Leistungsort".</summary>
    private static readonly Regex Beschriftung = new(
        @"^(?:abweichende\s+)?(?:(?:Liefer|Versand)\s*-?\s*(?:anschrift|adresse)|Warenempf(?:ä|ae)nger|Lieferung\s+an|Versand\s+an|Leistungsort)\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Takes the country letters, postcode and town apart once a line is known to be a postcode
    /// line; unlike PlzOrtGeprueft it accepts any one or two capitals as country, so it only runs
    /// after IstPlzOrt has checked the line.
    /// </summary>
    private static readonly Regex PlzOrt = new(
        @"^(?:(?<land>[A-Z]{1,2})\s*-?\s*)?(?<plz>\d{4,5})\s+(?<ort>\p{L}[\p{L}\s.\-/()]*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Ortszeile nur mit einem bekannten Staatspräfix — so kommen andere Satzteile mit
    /// Nummern (WE-Nr. 123456 …) nicht durch.
    /// </summary>
    private static readonly Regex PlzOrtGeprueft = new(
        "^" + Plz + @"\s+\p{L}[\p{L}\s.\-/()]*$",
        RegexOptions.Compiled);

    /// <summary>Bloße Postleitzahl einer auseinandergezogenen Anschriftszeile.</summary>
    private static readonly Regex NurPlz = new("^" + Plz + "$", RegexOptions.Compiled);

    /// <summary>Straße mit Postleitzahl und Ort in einer Zeile:
    /// „Musterweg 1, 12345 Musterstadt".</summary>
    private static readonly Regex StrassePlzOrt = new(
        @"^(?<strasse>.*\d\S*)[,\s]+(?<plzort>" + Plz + @"\s+\p{L}[\p{L}\s.\-/()]*)$",
        RegexOptions.Compiled);

    /// <summary>Kontaktzeile mit Telefon, Fax, Mobilnummer oder E-Mail — sie gehört nicht
    /// zur Anschrift.</summary>
    private static readonly Regex Kontaktzeile = new(
        @"^(?:tel(?:efon)?|fax|mobil|e-?mail)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A trailing house number such as " 12", " 12a" or " 12-14"; a first line ending this way is a
    /// street, not a name.
    /// </summary>
    private static readonly Regex Hausnummer = new(@"\s\d+\s?[A-Za-z]?(?:[-/]\d+)?$", RegexOptions.Compiled);

    /// <summary>
    /// Anreden, die allein stehen — sie gehören nicht zur Anschrift.
    /// </summary>
    private static readonly Regex Anrede = new(
        @"^(?:Herr|Frau|Herrn|Herr\s*/\s*Frau|Firma|An)\.?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <param name="zeilen">Zeilen gelesener Seiten, Wörter in Leserichtung geordnet.</param>
    public static Party? Erkenne(IReadOnlyList<List<TextWort>> zeilen)
    {
        for (var i = 0; i < zeilen.Count; i++)
        {
            // Words without text are dropped and the rest sorted by X so that label words and the
            // following address words line up left to right.
            var woerter = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();

            for (var j = 0; j < woerter.Count; j++)
                for (var l = 1; l <= 3 && j + l <= woerter.Count; l++)
                {
                    // Labels may span up to three words, so "Lieferung an" or "abweichende Liefer-
                    // adresse" split across words still match.
                    var beschriftung = string.Join(" ", woerter.Skip(j).Take(l).Select(w => w.Text.Trim()));

                    // Eigene Zeile: die Beschriftung steht allein und die Anschrift beginnt
                    // darunter linksbündig. Querformat: sie steht NEBEN dem Absender.
                    if (!Beschriftung.IsMatch(beschriftung)) continue;

                    // "Leistungsort" usually stands with a short place entry, so only two
                    // following lines are read; the first label that yields an address wins.
                    if (Lies(zeilen, i, woerter, j, l, nurKurz: beschriftung.StartsWith("Leistungsort", StringComparison.OrdinalIgnoreCase)) is { } party)
                        return party;
                }
        }

        return null;
    }

    /// <remarks>
    /// Die Beschriftung umfasst <paramref name="k"/> Wörter ab <paramref name="j"/>; die
    /// Wörter danach beginnen den Anschriftstext. Bei <paramref name="nurKurz"/> werden nur
    /// zwei Folgezeilen gelesen, sonst acht.
    /// </remarks>
    private static Party? Lies(IReadOnlyList<List<TextWort>> zeilen, int index, List<TextWort> woerter, int j, int k, bool nurKurz)
    {
        // An 8-point tolerance lets address lines that start slightly left of the label still
        // count as the same column.
        var links = woerter[j].X - 8;
        var rechts = woerter[j].X + Spaltenbreite;
        var roh = new List<string>();
        var nachNameNummer = false;

        // Die Zeile neben der Beschriftung wird gezaehlt wie alle folgenden — so auch,
        // wenn die Spalten zu einer Zeile vereint sind.
        var rest = string.Join(" ", Zusammenhaengend(woerter.Skip(j + k).Where(w => w.X < rechts).ToList()).Select(w => w.Text.Trim())).Trim(' ', ':');

        // A lone salutation beside the label is not address text and does not count toward column
        // overflow.
        if (rest.Length > 0 && !Anrede.IsMatch(rest))
        {
            nachNameNummer |= ReichtBis(woerter.Skip(j + k), rechts);

            if (!Anrede.IsMatch(rest))
                roh.AddRange(rest.Split(',', '|').Select(t => t.Trim()).Where(t => t.Length > 0));
        }

        // Folgezeilen im selben Spaltenband, bis die Anschrift in eine andere Spalte übergeht.
        var seite = woerter[j].Seite;
        var y = woerter[j].Y;
        // Der Zeilensprung der Anschrift aus ihrer Schrifthöhe, mindestens 7 Punkt.
        var schritt = Math.Max(woerter[j].Hoehe, 7);

        // At most two or eight following lines are examined, counted from the label line whether
        // or not they are used.
        for (var n = index + 1; n < zeilen.Count && n <= index + (nurKurz ? 2 : 8); n++)
        {
            // Reading stops as soon as a checked postcode-and-town line exists, so nothing below
            // it joins the address.
            if (Gegliedert(roh).Any(IstPlzOrt)) break;

            // Eine Rücksendezeile des Absenders gehört nicht zur Anschrift — sie wird
            // übergangen, rückt aber den Bezugspunkt nach, wenn sie nahe genug steht.
            if (IstAbsenderZeile(zeilen[n]))
            {
                var absender = zeilen[n].Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text)).ToList();

                // The sender line shifts the reference Y only when it lies within 2.6 line steps,
                // e.g. with a step of 10 points no more than 26 points away.
                if (absender.Count > 0 && y - absender.Max(w => w.Y) <= schritt * 2.6)
                    y = absender.Max(w => w.Y);

                continue;
            }

            var woerterNeben = Zusammenhaengend(zeilen[n]
                .Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text) && w.X >= links && w.X < rechts)
                .OrderBy(w => w.X)
                .ToList());

            // Kein Wort im Band: steht die Zeile auf einer anderen Seite, endet die
            // Anschrift hier, sonst wird die Zeile übergangen.
            if (woerterNeben.Count == 0)
            {
                // A line that has words on another page marks a page change, which ends the
                // address.
                if (zeilen[n].Any(w => w.Seite != seite)) break;
                continue;
            }

            var naechsteY = woerterNeben.Max(w => w.Y);

            // Y is compared as previous minus next, so lines are expected to have decreasing Y
            // further down the page.
            if (y - naechsteY > schritt * 2.6) break;   // zu großer Sprung — keine zusammenhängende Anschrift
            y = naechsteY;

            var joined = string.Join(" ", woerterNeben.Select(w => w.Text.Trim()));

            // Anreden, Beschriftungen mit Doppelpunkt, Nummernzeilen und Kontaktzeilen
            // gehören nicht zur Anschrift.
            if (Anrede.IsMatch(joined) || joined.EndsWith(':')
                || joined.Contains("nummer", StringComparison.OrdinalIgnoreCase)
                || Kontaktzeile.IsMatch(joined)) continue;

            // Overflow is tested on all words of the line from the left edge on, not only those
            // inside the band, so text continuing past the column is noticed.
            nachNameNummer |= ReichtBis(zeilen[n].Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text) && w.X >= links), rechts);
            roh.Add(joined);
        }

        // Reicht der Text über die Spalte hinaus, ist es keine abgegrenzte Anschrift.
        return nachNameNummer ? null : Baue(roh);
    }

    /// <remarks>Ob der zusammenhängende Wortblock links der Spaltengrenze beginnt und über
    /// sie hinausreicht.</remarks>
    private static bool ReichtBis(IEnumerable<TextWort> woerter, double rand)
    {
        var zusammenhaengend = Zusammenhaengend(woerter.OrderBy(w => w.X).ToList());

        return zusammenhaengend.Count > 0 && zusammenhaengend[0].X < rand && zusammenhaengend[^1].X >= rand;
    }

    /// <summary>
    /// Anschrift aus einem Textblock (Desktop: markierter Bereich oder Cursorauswahl).
    /// Auch an Kommas getrennte Teile gelten als „Zeilen" — eine PDF-Zwischenablage kommt
    /// als Einzeiler herein.
    /// </summary>
    public static Party? AusText(string text)
        => Baue(text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList());

    private static Party? Baue(List<string> roh)
    {
        var zeilen = Gegliedert(roh);
        var index = zeilen.FindIndex(IstPlzOrt);

        // No postcode line, or one in the first position, gives no name; with exactly one line
        // before it, that line must not look like a street.
        if (index < 1 || index == 1 && Hausnummer.IsMatch(zeilen[0])) return null;

        var match = PlzOrt.Match(zeilen[index]);

        return new Party
        {
            Name = zeilen[0],
            Strasse = index >= 2 ? zeilen[index - 1] : string.Empty,
            Adresszusatz = index >= 3 ? string.Join(", ", zeilen.Skip(1).Take(index - 2)) : string.Empty,
            Plz = match.Groups["plz"].Value,
            Ort = match.Groups["ort"].Value.Trim(),
            Land = match.Groups["land"].Success ? Laendercodes.AusKuerzel(match.Groups["land"].Value) ?? "DE" : "DE"
        };
    }

    /// <summary>
    /// Zerlegt an „|", verwirft allein stehende Anreden, fügt eine allein stehende
    /// Postleitzahl mit dem folgenden Ort zusammen und trennt Straße und Ort einer
    /// gemeinsamen Zeile.
    /// </summary>
    private static List<string> Gegliedert(List<string> roh)
    {
        // Lines are first split again at "|", because joined columns may carry it as a separator.
        var zeilen = roh.SelectMany(t => t.Split('|')).Select(t => t.Trim()).Where(t => t.Length > 0 && !Anrede.IsMatch(t)).ToList();
        var gegliedert = new List<string>();

        for (var i = 0; i < zeilen.Count; i++)
        {
            var zeile = zeilen[i];

            // A postcode standing alone is joined with the next line only when that line has
            // letters, so two number fragments are not merged.
            if (NurPlz.IsMatch(zeile) && i + 1 < zeilen.Count && zeilen[i + 1].Any(char.IsLetter))
                zeile += " " + zeilen[++i];

            // A line is split into street and postcode-plus-town only when it is not already a
            // postcode line on its own; the street part must contain a digit.
            if (!IstPlzOrt(zeile) && StrassePlzOrt.Match(zeile) is { Success: true } trenner)
            {
                gegliedert.Add(trenner.Groups["strasse"].Value.Trim());
                gegliedert.Add(trenner.Groups["plzort"].Value.Trim());
            }
            else
            {
                gegliedert.Add(zeile);
            }
        }

        return gegliedert;
    }

    /// <summary>
    /// Rücksendezeile des Absenders, zusätzlich an ihren Trennzeichen erkannt.
    /// </summary>
    private static bool IstAbsenderZeile(List<TextWort> zeile)
    {
        // Only lines that RechnungsExtraktor already counts as return-address lines are looked at
        // further.
        if (!RechnungsExtraktor.IstRuecksendezeile(zeile)) return false;

        // Trennzeichen des Absenders (Punkte, Gedankenstrich, ª, mehrere Kommas oder
        // freistehende Bindestriche) sprechen für eine Absenderzeile.
        var text = string.Join(" ", zeile.Select(w => w.Text));

        if (text.Any(c => c is '|' or '·' or '–' or '•' or 'ª')) return true;
        if (text.Count(c => c == ',') >= 2) return true;

        return System.Text.RegularExpressions.Regex.Count(text, @"\s-\s") >= 2;
    }

    /// <returns>Ob der Text eine Postleitzahl mit Ort ist, mit geprüftem Staatspräfix.</returns>
    private static bool IstPlzOrt(string text) => PlzOrtGeprueft.IsMatch(text.Trim());

    /// <summary>
    /// Den zusammenhängenden Wortblock vom Rand (von links) — verworfen wird, was nach
    /// einer deutlichen Lücke steht.
    /// </summary>
    private static List<TextWort> Zusammenhaengend(List<TextWort> woerter)
    {
        const double MaxLuecke = 25;
        var ergebnis = new List<TextWort>();

        foreach (var wort in woerter)
        {
            // The gap is measured from the right edge of the previous word; more than 25 points
            // ends the block, and everything after it is dropped even if it would fit again.
            if (ergebnis.Count > 0 && wort.X - (ergebnis[^1].X + ergebnis[^1].Breite) > MaxLuecke) break;

            ergebnis.Add(wort);
        }

        return ergebnis;
    }
}
