/*
 * Finds labels in a receipt's totals area whose neighbouring money value matches exactly one of
 * the net, tax or gross totals computed from the line items, and reports each as a suggestion of
 * that label's meaning. FindeFuerBeleg extracts header fields and line items through
 * RechnungsExtraktor, builds an invoice and derives the expected totals with ErwarteteSummen.
 * Finde then scans the lines outside the item table, filters candidate words, reads the value to
 * the right of or below each one, and keeps only those that map to a single role. FindeFuerBelege
 * merges several receipts of one template and drops labels whose roles conflict, and BaueEintrag
 * turns a suggestion into a lexicon entry.
 */
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt im Beleg unbekannte Label der Summenzusammenfassung anhand der aus den Positionen berechneten Summen: steht an
/// einem Label eindeutig eine dieser Summen (Netto, Steuer, Brutto), so bedeutet dieses Label vermutlich die jeweilige Rolle.
/// Der Fundort wird als <see cref="BedeutungsVorschlag"/> gemeldet.
/// </summary>
public static class BedeutungsFinder
{
    /// <summary>Toleranz fuer den Betragsvergleich</summary>
    private static readonly decimal Toleranz = 0.01m;
    /// <summary>
    /// Matches German-format amounts with exactly two decimals after a comma and optional dot
    /// thousands separators, e.g. "1.234,56" or "-12,50". The lookbehind keeps a match from
    /// starting inside a longer digit or dotted run.
    /// </summary>
    private static readonly Regex GeldRegex = new(@"(?<![\d.])-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}", RegexOptions.Compiled);
    // Waehrungen und Einheiten, die als Label sinnlos sind
    private static readonly HashSet<string> KeinLabel = new(StringComparer.OrdinalIgnoreCase) { "EUR", "USD", "GBP", "CHF", "Stk", "Stck", "Stueck", "PCS", "Std", "Seite" };
    /// <summary>
    /// Compared case-insensitively after trailing colons and dots are trimmed, so "Inkl." and
    /// "zzgl:" are rejected as well.
    /// </summary>
    private static readonly HashSet<string> Stoppwoerter = new(StringComparer.OrdinalIgnoreCase) {
        "auf","und","der","die","das","den","dem","des","ein","eine","einen","einer","ist","sind","wird","werden","von","vom",
        "mit","bei","zum","zur","nach","aus","ueber","über","unter","bis","als","auch","nur","wir","sie","ihr","ihre","ihren","ihrem",
        "bitte","danke","siehe","gemaess","gemäß","inkl","zzgl","plus","laut","oder","fuer","für","ohne","pro","per","euro" };

    /// <summary>Mindestzahl an Buchstaben eines Label-Kandidaten</summary>
    private const int MinBuchstaben = 4;

    /// <summary>Sammelt die Vorschlaege eines Beleges. Nur Templates mit dem Formular Standard liefern Vorschlaege;
    /// die aus den Positionen errechneten Summen dienen zur Einordnung der Kandidaten</summary>
    public static List<BedeutungsVorschlag> FindeFuerBeleg(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template)
    {
        // Templates with any other form type yield no suggestions.
        if (template.Formular != FormularTyp.Standard)
            return new List<BedeutungsVorschlag>();
        var extrakt = RechnungsExtraktor.Extrahiere(zeilen, template, null);
        var positionen = RechnungsExtraktor.ExtrahierePositionen(zeilen, template, false, null);
        // Without line items there are no computed totals to compare against, so building the
        // invoice is skipped.
        if (positionen.Count == 0)
            return new List<BedeutungsVorschlag>();
        // A document type fixed by the template overrides text-based detection and gets confidence
        // 1.
        var belegart = template.Belegart != null
            ? new BelegartErkennung(template.Belegart.Value, 1, "Template-Festlegung")
            : BelegartErkenner.Erkenne(zeilen);
        var rechnung = ExtraktionsErgebnisBuilder.BaueRechnung(extrakt, belegart, positionen, zeilen, null);
        // If the invoice fails the net + tax = gross check, the expected list is empty and Finde
        // returns nothing.
        return Finde(zeilen, template, ErwarteteSummen(rechnung));
    }

    /// <summary>Sammelt die Kandidaten aller Muster-Belege: mehrere Belege desselben Musters ergaenzen den Kandidatensatz;
    /// ein Label, das in verschiedenen Belegen verschiedene Rollen erhielte, entfaellt</summary>
    public static List<BedeutungsVorschlag> FindeFuerBelege(
        IReadOnlyList<IReadOnlyList<List<TextWort>>> belegZeilen, RechnungTemplate template)
    {
        // Each receipt is evaluated on its own, so one receipt's totals never influence another's
        // candidates.
        var gesammelt = belegZeilen.Select(z => FindeFuerBeleg(z, template)).ToList();
        var vorschlaege = new List<BedeutungsVorschlag>();
        foreach (var gruppe in gesammelt
            .SelectMany(v => v)
            .GroupBy(v => v.Label, StringComparer.OrdinalIgnoreCase))
        {
            // Labels are grouped case-insensitively, and the first suggestion represents the
            // group. For example, "Endbetrag" found as gross in two receipts is kept, but found as
            // net in one and gross in another it is dropped.
            if (gruppe.Select(v => v.Rolle).Distinct().Count() <= 1)
                vorschlaege.Add(gruppe.First());
        }
        return vorschlaege;
    }

    /// <summary>Sucht die Label, deren Geldwert mit einer der gegebenen Summen uebereinstimmt</summary>
    /// <param name="zeilen">Textausriss des Beleges</param>
    /// <param name="template">Erkanntes Lieferantenmuster (dessen Label gelten als bekannt und werden nicht gemeldet)</param>
    /// <param name="erwarteteSummen">Aus den Positionen errechnete Summen je Rolle</param>
    public static List<BedeutungsVorschlag> Finde(
        IReadOnlyList<List<TextWort>> zeilen,
        RechnungTemplate? template,
        IReadOnlyList<(RegionRolle Rolle, decimal Betrag)> erwarteteSummen)
    {
        var vorschlaege = new List<BedeutungsVorschlag>();
        if (zeilen.Count == 0 || erwarteteSummen.Count == 0)
            return vorschlaege;
        var bekannteLabels = SammleBekannteLabels(template);
        var positionsBereich = PositionsBereich(zeilen, template);
        // Ensures each label text is reported at most once per receipt (case-insensitive); the
        // first occurrence in line order wins.
        var gemeldet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < zeilen.Count; i++)
        {
            // Item rows are skipped because a line amount there could equal a total by
            // coincidence.
            if (positionsBereich.Contains(i)) continue;
            var zeile = zeilen[i];
            if (Zeilentext(zeile).Length == 0) continue;
            foreach (var wort in zeile)
            {
                string text = wort.Text.Trim();
                // Rejects non-label words, labels already known from the lexicon or template, and
                // repeats before any value lookup.
                if (!IstLabelKandidat(text) || Bekannt(text, bekannteLabels) || gemeldet.Contains(text))
                    continue;
                var wert = LiesGeldwertFuerKandidaten(zeilen, i, wort);
                if (wert == null)
                    continue;
                // Ambiguity yields null. With a tax total of 0,00, net and gross are both 100,00,
                // so a label next to 100,00 matches two roles and is skipped.
                var passend = EindeutigeRolle(wert.Value, erwarteteSummen);
                if (passend == null)
                    continue;
                gemeldet.Add(text);
                vorschlaege.Add(new BedeutungsVorschlag(text, passend.Value.Rolle, wert.Value, wort.Seite, wort.X, wort.Y,
                    $"Wert {wert.Value:0.00} am Label entspricht exakt der aus den Positionen " +
                    $"berechneten Summe ({passend.Value.Text}) - das Label bedeutet vermutlich {FeldName(passend.Value.Rolle)}."));
            }
        }
        return vorschlaege;
    }

    /// <summary>Erwartete Positionssummen je Rolle - leer bei Belegen ohne Positionen oder mit misslungener Rechenprobe</summary>
    public static List<(RegionRolle Rolle, decimal Betrag)> ErwarteteSummen(Core.Invoice rechnung)
    {
        var liste = new List<(RegionRolle, decimal)>();
        if (rechnung.Positionen.Count == 0) return liste;
        var netto = rechnung.NettoGesamt;
        var steuer = rechnung.SteuerGesamt;
        var brutto = rechnung.BruttoGesamt;
        // For example, net 100,00 plus tax 19,00 against gross 119,00 passes, while gross 119,02
        // differs by 0,02 and empties the list.
        if (Math.Abs(netto + steuer - brutto) > 0.01m) return liste; // Rechenprobe des Beleges misslingt: keine sichere Grundlage
        liste.Add((RegionRolle.NettoSumme, netto));
        liste.Add((RegionRolle.SteuerSumme, steuer));
        liste.Add((RegionRolle.BruttoSumme, brutto));
        return liste;
    }

    /// <summary>Baut aus einem Vorschlag einen Lexikon-Eintrag mit Label und Rolle des Kandidaten</summary>
    public static LexikonEintrag BaueEintrag(BedeutungsVorschlag vorschlag, string? vorlage = null) =>
        new()
        {
            Label = vorschlag.Label.Trim(),
            Rolle = UebersetzeRolle(vorschlag.Rolle),
            Gruppen = { "SummenRolle", "SummenBlockLabel" },
            NurExakt = false,
            Vorlage = string.IsNullOrWhiteSpace(vorlage) ? null : vorlage.Trim()
        };

    /// <summary>
    /// Only the three total roles reach this mapping from ErwarteteSummen; any other role maps to
    /// Keine.
    /// </summary>
    private static LexikonRolle UebersetzeRolle(RegionRolle rolle) => rolle switch
    {
        RegionRolle.NettoSumme => LexikonRolle.NettoSumme,
        RegionRolle.SteuerSumme => LexikonRolle.SteuerSumme,
        RegionRolle.BruttoSumme => LexikonRolle.BruttoSumme,
        _ => LexikonRolle.Keine,
    };

    private static HashSet<string> SammleBekannteLabels(RechnungTemplate? template)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Labels from the lexicon group "SummenRolle" count as known, together with the template's
        // own region labels stored without trailing colons.
        foreach (var eintrag in LabelLexikon.Aktuell.Eintraege("SummenRolle"))
            set.Add(eintrag.Label);
        if (template != null)
        {
            foreach (var region in template.Regionen)
            {
                if (!string.IsNullOrWhiteSpace(region.Label))
                    set.Add(region.Label.TrimEnd(':'));
            }
        }
        return set;
    }

    private static bool Bekannt(string kandidat, HashSet<string> bekannteLabels) =>
        bekannteLabels.Contains(kandidat.TrimEnd(':'));

    /// <summary>Liefert die Indizes der Belegzeilen zwischen Positionskopf und Positionsende, die bei der Suche uebersprungen werden</summary>
    private static HashSet<int> PositionsBereich(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate? template)
    {
        var bereich = new HashSet<int>();
        // Without both a header label and a table end, no rows are excluded.
        if (template == null || string.IsNullOrWhiteSpace(template.TabellenKopfLabel) || !template.HatTabellenEnde)
            return bereich;
        int kopf = -1, ende = -1;
        // Marker labels or an end without text use the extractor's own table detection. The first
        // header line is the start, and the end index is lowered by one when the end has no text
        // line.
        bool geankert = RechnungTemplate.IstMarker(template.TabellenKopfLabel)
            || RechnungTemplate.IstMarker(template.TabellenEndeLabel) || template.EndeOhneText;
        if (geankert)
        {
            var leisten = RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, template.TabellenKopfLabel);
            kopf = leisten.FirstOrDefault(-1);
            ende = kopf < 0 ? -1 : RechnungsExtraktor.TabellenEndeIndex(zeilen, template, leisten) - (template.EndeOhneText ? 1 : 0);
        }
        // Runs only for plain text labels. It takes the first line containing the header, while
        // the end is overwritten on each match, so the last line containing the end label wins.
        for (int i = 0; !geankert && i < zeilen.Count; i++)
        {
            string zeile = Zeilentext(zeilen[i]);
            if (kopf < 0 && zeile.Contains(template.TabellenKopfLabel, StringComparison.OrdinalIgnoreCase))
                kopf = i;
            if (zeile.Contains(template.TabellenEndeLabel, StringComparison.OrdinalIgnoreCase))
                ende = i;
        }
        // A missing header or an end before the header excludes nothing.
        if (kopf < 0 || ende < kopf)
            return bereich;
        for (int i = kopf; i <= ende; i++)
            bereich.Add(i);
        return bereich;
    }

    /// <summary>Filtert die Woerter der Satzstruktur, Nummern-Zusaetze (Pos., Art. Nr.) und reine Zahlenkuerzel</summary>
    internal static bool IstLabelKandidat(string text)
    {
        if (text.Length < 3) return false;
        if (!char.IsLetter(text[0])) return false;
        string nachEndpunkt = text.TrimEnd(':');
        if (nachEndpunkt.Length < 3) return false;
        // Currency and unit words are compared without trimming dots; stopwords are compared with
        // trailing dots trimmed.
        if (KeinLabel.Contains(nachEndpunkt) || Stoppwoerter.Contains(nachEndpunkt.TrimEnd('.'))) return false;
        int buchstaben = 0;
        foreach (char z in nachEndpunkt)
        {
            // Only letters, digits, '.', '-', '/' and '%' may occur; a comma or parenthesis
            // disqualifies the word.
            if (char.IsLetter(z)) buchstaben++;
            else if (z != '.' && z != '-' && z != '/' && z != '%' && !char.IsDigit(z)) return false;
        }
        // "Zwischensumme:" counts 13 letters and passes. "Pos." has 3 and fails, while "USt:"
        // passes through the exception after its colon is trimmed.
        return buchstaben >= MinBuchstaben || nachEndpunkt.Equals("USt", StringComparison.OrdinalIgnoreCase);
    }

    private static string Zeilentext(List<TextWort> zeile) =>
        string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));

    private static decimal? LiesGeldwertFuerKandidaten(
        IReadOnlyList<List<TextWort>> zeilen, int zeilenIndex, TextWort labelWort)
    {
        // Includes the label itself because of >=, so its index is found and the following entry
        // is the nearest word to its right.
        var uebergebene = zeilen[zeilenIndex]
            .Where(w => w.X >= labelWort.X && w.Text.Trim().Length > 0)
            .OrderBy(w => w.X)
            .ToList();
        int position = uebergebene.IndexOf(labelWort);
        // The next word must be a complete amount; otherwise the lookup falls back to the line
        // below.
        if (position >= 0 && position + 1 < uebergebene.Count && IstGeldwert(uebergebene[position + 1].Text.Trim()))
            return ParseGeld(uebergebene[position + 1].Text);
        // The last line has no line below, so no value is found.
        if (zeilenIndex + 1 >= zeilen.Count) return null;
        // Takes the leftmost amount whose horizontal centre lies within the label's span widened
        // by 20 on each side. For a label at X=400 with width 60, the centre must fall between 380
        // and 480.
        var darunter = zeilen[zeilenIndex + 1]
            .Where(w => IstGeldwert(w.Text.Trim()))
            .OrderBy(w => w.X)
            .FirstOrDefault(w => w.X + w.Breite / 2 >= labelWort.X - 20 && w.X + w.Breite / 2 <= labelWort.X + labelWort.Breite + 20);
        if (darunter == null) return null;
        return ParseGeld(darunter.Text);
    }

    /// <summary>
    /// Anchored at both ends, unlike GeldRegex, so the whole word must be an amount.
    /// </summary>
    private static bool IstGeldwert(string text) =>
        Regex.IsMatch(text.Trim(), @"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}$");

    private static decimal ParseGeld(string text)
    {
        string t = text.Trim();
        var match = GeldRegex.Match(t);
        // Returns -1 when nothing matches; callers only pass text already accepted by IstGeldwert.
        return match.Success ? RechnungsExtraktor.ParseDezimal(match.Value) : -1m;
    }

    /// <summary>Liefert die Rolle, deren erwarteter Betrag exakt mit dem Wert uebereinstimmt (eindeutig)</summary>
    private static (RegionRolle Rolle, string Text)? EindeutigeRolle(
        decimal wert, IReadOnlyList<(RegionRolle Rolle, decimal Betrag)> erwarteteSummen)
    {
        (RegionRolle Rolle, string Text)? treffer = null;
        foreach (var (rolle, betrag) in erwarteteSummen)
        {
            if (Math.Abs(wert - betrag) > Toleranz) continue;
            // A second sum within tolerance makes the match ambiguous.
            if (treffer != null) return null;
            treffer = (rolle, $"{betrag:0.00} ({FeldName(rolle)})");
        }
        return treffer;
    }

    /// <summary>
    /// Uses the catalogue's display name for the role, falling back to the enum name.
    /// </summary>
    private static string FeldName(RegionRolle rolle) =>
        FeldKatalog.Feld(rolle.ToString())?.Bezeichnung ?? rolle.ToString();
}
