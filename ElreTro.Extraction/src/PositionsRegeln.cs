using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

// Regeln für Positionen und ihre Langtext-Zeilen, die über den Anfang der Bezeichnung greifen.
//
// LangtextZeileWeglassen streicht Zeilen der Beschreibung, die mit dem Anfang der Regel beginnen.
// ZurPositionDarueber hängt Bezeichnung und Beschreibung der passenden Position an die
// Beschreibung der Position darüber an und entfernt die Position.
// Zuschlag nimmt die passende Position heraus und gibt sie als Zuschlag zurück.
// TextZurPositionDarunter schiebt die Beschreibungszeilen jeder Position vor die Bezeichnung
// der Position darunter.
public static class PositionsRegeln
{
    public const int MinBuchstaben = 4;

    // Die ersten beiden Wörter der Bezeichnung, die nur aus Buchstaben bestehen, kleingeschrieben.
    // Satzzeichen am Wortende werden abgestreift. Haben sie zusammen weniger als MinBuchstaben
    // Buchstaben, gibt es keinen Anfang.
    public static string? Anfang(string bezeichnung)
    {
        var woerter = Regex.Split(bezeichnung.Trim(), @"\s+")
            .Select(w => w.Trim(':', '.', ',', ';', '(', ')'))
            .TakeWhile(w => w.Length > 0 && w.All(char.IsLetter))
            .Take(2)
            .Select(w => w.ToLowerInvariant());
        var anfang = string.Join(' ', woerter);
        // Example: "Fracht 12 kg" gives "fracht", which has 6 letters and is returned. "Ab 12"
        // gives "ab", which has 2 letters and returns null. A leading number gives an empty start,
        // which also returns null.
        return anfang.Count(char.IsLetter) < MinBuchstaben ? null : anfang;
    }

    public static bool Passt(PositionsRegel regel, string bezeichnung)
    {
        // Eine Regel ohne Anfang passte auf alles und wird deshalb nie angewendet.
        if (string.IsNullOrWhiteSpace(regel.Beginnt))
            return false;
        // The comparison is case-sensitive. It matches because Anfang also produces lowercase text
        // with single spaces. Both sides lose the word-edge punctuation that Anfang strips, so a
        // stored start that kept it (a raw first word like "zzgl.") still matches.
        var text = OhnePunkte(bezeichnung.ToLowerInvariant());
        var beginnt = OhnePunkte(regel.Beginnt);
        if (beginnt.Length == 0)
            return false;
        // Direkt hinter dem Anfang darf kein Buchstabe folgen, sonst geht das Wort weiter.
        return text.StartsWith(beginnt, StringComparison.Ordinal)
            && (text.Length == beginnt.Length || !char.IsLetter(text[beginnt.Length]));
    }

    // Single spaces between words, each word trimmed of the punctuation that Anfang strips.
    private static string OhnePunkte(string text) =>
        string.Join(' ', Regex.Split(text.Trim(), @"\s+")
            .Select(w => w.Trim(':', '.', ',', ';', '(', ')'))
            .Where(w => w.Length > 0));

    public static List<RechnungsExtraktor.PositionsZeile> Wende(
        List<RechnungsExtraktor.PositionsZeile> positionen, RechnungTemplate vorlage)
    {
        // Gemerkt werden die Texte der Positionen, die nach oben verschoben wurden; sie bleiben
        // beim Verschieben nach unten an ihrer Stelle.
        var zuschlaege = new List<RechnungsExtraktor.PositionsZeile>();
        var verschoben = new HashSet<string>(StringComparer.Ordinal);
        // With no rules at all, the positions stay untouched and no surcharges are returned.
        if (vorlage.PositionsRegeln.Count == 0)
            return zuschlaege;

        // Die Weglass-Regeln laufen zuerst, gegen die Beschreibung jeder Position.
        var weg = vorlage.PositionsRegeln
            .Where(r => r.Aktion == PositionsRegelAktion.LangtextZeileWeglassen)
            .ToList();
        // LangtextZeileBehalten and TextZurPositionDarunter take no part in the per-position pass.
        // Weglassen rules already ran before it, so they are left out here too.
        var andere = vorlage.PositionsRegeln
            .Where(r => r.Aktion is not (PositionsRegelAktion.LangtextZeileWeglassen
                or PositionsRegelAktion.LangtextZeileBehalten
                or PositionsRegelAktion.TextZurPositionDarunter))
            .ToList();
        if (weg.Count > 0)
        {
            for (int i = 0; i < positionen.Count; i++)
            {
                var gefiltert = OhneLangtextZeilen(positionen[i].Beschreibung, weg);
                if (gefiltert != null)
                    positionen[i] = positionen[i].MitBeschreibung(gefiltert);
            }
        }

        for (int i = 0; i < positionen.Count; i++)
        {
            var linie = positionen[i];
            // Only the first matching rule in template order applies. A later rule that would also
            // match this position is ignored.
            var regel = andere.FirstOrDefault(r => Passt(r, linie.Bezeichnung));
            if (regel == null)
                continue;

            if (regel.Aktion == PositionsRegelAktion.ZurPositionDarueber)
            {
                // Über der ersten Position gibt es nichts, wohin die Zeile gehören könnte.
                if (i == 0)
                    continue;
                var oben = positionen[i - 1];
                var text = string.Join(" ", new[] { linie.Bezeichnung, linie.Beschreibung }
                    .Where(t => !string.IsNullOrWhiteSpace(t)));
                // The entry is stored whitespace-normalised because TextZurPositionDarunter
                // compares its own normalised lines against this set. A moved text that spanned
                // several lines will not match any single line there.
                verschoben.Add(Regex.Replace(text, @"\s+", " ").Trim());
                // The moved text is added as a new line under any description already present.
                // When a position has several lines moved up into it, they stay in their original
                // order.
                positionen[i - 1] = oben.MitBeschreibung(string.IsNullOrWhiteSpace(oben.Beschreibung) ? text : oben.Beschreibung + Environment.NewLine + text);
            }
            else if (regel.Aktion == PositionsRegelAktion.Zuschlag)
            {
                // Whatever the action, the position is always removed from the list. Only Zuschlag
                // hands it back to the caller.
                zuschlaege.Add(linie);
            }
            positionen.RemoveAt(i);
            // Stepping back after the removal keeps the next position, which has moved into slot
            // i, from being skipped.
            i--;
        }

        // Das Verschieben nach unten läuft am Ende in einem Durchgang, nachdem alle
        // anderen Regeln angewendet sind.
        if (vorlage.PositionsRegeln.Any(r => r.Aktion == PositionsRegelAktion.TextZurPositionDarunter))
            TextZurPositionDarunter(positionen, verschoben);
        return zuschlaege;
    }

    /// <summary>Schiebt die Beschreibungszeilen jeder Position vor die Bezeichnung der Position
    /// darunter, von unten nach oben. Zeilen, die in <paramref name="bleiben"/> stehen, bleiben
    /// in der Beschreibung ihrer Position. Die Position darunter übernimmt die Merkmale der
    /// Position, von der die Zeilen kommen; bei der letzten Position gelten ihre eigenen, wenn
    /// die obere keine hatte. Die abgebende Position verliert ihre Merkmale.</summary>
    public static void TextZurPositionDarunter(
        List<RechnungsExtraktor.PositionsZeile> positionen, IReadOnlySet<string>? bleiben = null)
    {
        int letzter = positionen.Count - 1;
        var merkmale = positionen.Select(p => p.Merkmale).ToList();
        // The loop runs from the bottom up, so lines pushed into position i+1 are not pushed on
        // again in the same pass. The last position is never a source.
        for (int i = letzter - 1; i >= 0; i--)
        {
            var zeilen = positionen[i].Beschreibung
                .Split('\n')
                .Select(z => Regex.Replace(z, @"\s+", " ").Trim())
                .Where(z => z.Length > 0)
                .ToList();
            var ziehen = bleiben == null
                ? zeilen
                : zeilen.Where(z => !bleiben.Contains(z)).ToList();
            if (ziehen.Count == 0)
                continue;
            var ende = positionen[i + 1];
            positionen[i + 1] = ende.MitBezeichnung(string.Join(" ",
                ziehen.Append(ende.Bezeichnung.Trim()).Where(z => z.Length > 0)));

            // Example with three positions: moving 0→1 gives position 1 exactly merkmale[0], even
            // if that is null. Only the last position keeps its own when the upper one has none.
            if (i + 1 != letzter)
                positionen[i + 1].Merkmale = merkmale[i];
            else
                positionen[i + 1].Merkmale = merkmale[i] ?? merkmale[letzter];

            // The description keeps just the lines in bleiben, in normalised form. Blank lines are
            // dropped.
            positionen[i] = positionen[i].MitBeschreibung(string.Join("\n", zeilen.Except(ziehen)));
            positionen[i].Merkmale = null;
        }
    }

    // Streicht die Zeilen der Beschreibung, auf die eine der Regeln passt, und gibt den Rest
    // zurück, oder null, wenn nichts zu streichen war.
    public static string? OhneLangtextZeilen(string beschreibung, IReadOnlyList<PositionsRegel> regeln)
    {
        if (string.IsNullOrWhiteSpace(beschreibung) || regeln.Count == 0)
            return null;
        var zeilen = beschreibung.Split('\n');
        var bleiben = zeilen.Where(z => !regeln.Any(r => Passt(r, z.TrimEnd('\r')))).ToList();
        // Returning null means "unchanged", so the caller keeps the original text instead of a
        // trimmed copy.
        return bleiben.Count == zeilen.Length ? null : string.Join("\n", bleiben).Trim();
    }
}
