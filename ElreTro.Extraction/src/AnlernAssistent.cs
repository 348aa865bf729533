/*
 * Builds a suggested extraction template (RechnungTemplate) from the positioned words and grouped
 * lines of one sample document. The automatic path finds a table end first: a two-line totals
 * block, a lexicon total label with an amount nearby, or the generic totals block. It then finds a
 * table header from a lexicon word, a position-number prefix or the line with the most column
 * words, and adds header-data, totals and customer-address regions, learned columns and a layout
 * fingerprint. Most helpers append TemplateRegion and FingerprintEintrag entries to the template
 * being built and probe it through RechnungsExtraktor, so later steps see, keep, replace or drop
 * what earlier steps added. A label is only used when IndexVonZeile resolves it back to the line
 * it was taken from. When no table end is found, or there is neither a header nor a net or gross
 * total, the result is null and the reason is passed out.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt bei Scan-PDFs (kein eindeutiger Zeilenfluss) automatisch den
/// Tabellenkopf und die Tabellenzeilen — ohne dass der Benutzer im
/// Markierungsdialog Bereiche ziehen muss.
///
/// Übliches Layout (DIN 5008: Kopf → Empfänger → Absender+Belegdaten →
/// Tabelle → Summen):
/// - Tabellenkopf = eine Zeile mit typischen Spaltenwörtern
///   (Pos., Nr., Artikel, Bezeichnung, Menge, Preis, Gesamt …), oberhalb
///   der Summenzeile
/// - Tabellenende = die Summenzeile (Summe / Zwischensumme / Total)
///
/// Die Spaltenwörter und Labels kommen aus dem Label-Lexikon.
/// </summary>
public static class AnlernAssistent
{
    // Verhindert, dass eine Zahlungsfrist ("14 Tage", "30 days") als Belegnummer gilt
    private const string KeineFrist = @"(?![A-Za-z0-9\-/.])(?!\s*(?:werk)?(?:tage?n?|days?)\b)";

    // PLZ + Ort, auch mit Länderkennung oder Ländername auf der Folgezeile
    private const string PlzOrtMitLandMuster = @"^(?:(?:[A-Z]{1,2}\s?-?\s?)?\d{5}|(?:A|AT|CH|FL|LI|L|LU|B|BE|DK|NL|H|HU|SLO|SI)(?:\s?-\s?|\s)\d{4}|\d{4}\s?[A-Z]{2}(?=\s))\s+\S|^\d{4}\s+\p{L}[^\n\d]*\n\s*(?i:österreich|oesterreich|austria|autriche|schweiz|switzerland|suisse|svizzera|schweiz/suisse|(?:fürstentum\s+)?liechtenstein|luxemburg|luxembourg|belgien|belgium|belgique|belgië|niederlande|netherlands|nederland|dänemark|denmark|danmark|ungarn|hungary|slowenien|slovenia|norwegen|norway)\.?\s*$";

    // Letzter Geldbetrag am Zeilenende (optional mit Minus, € oder EUR)
    internal const string LetzterBetragMuster = @"^.*(?<![\d.,-])(-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2})-?\s*(?:€|EUR)?\s*$";

    /// <summary>
    /// Pairs each "AnlernKopf" lexicon label with its region role. Being an expression-bodied
    /// property, it rereads LabelLexikon.Aktuell on every access. FuegeStandardRegionenHinzu skips
    /// roles that already have a region, so lexicon order decides which label wins when several
    /// labels share a role.
    /// </summary>
    private static (string Label, RegionRolle Rolle)[] StandardLabel => LabelLexikon.Aktuell.Eintraege("AnlernKopf")
        .Select(e => (e.Label, UebersetzeRolle(e.Rolle)))
        .ToArray();

    /// <summary>
    /// Maps lexicon roles onto region roles one to one. Any lexicon role not listed falls into the
    /// default arm, so it produces a Belegnummer region rather than being dropped.
    /// </summary>
    private static RegionRolle UebersetzeRolle(LexikonRolle rolle) => rolle switch
    {
        LexikonRolle.Belegnummer => RegionRolle.Belegnummer,
        LexikonRolle.Belegdatum => RegionRolle.Belegdatum,
        LexikonRolle.Referenz => RegionRolle.Referenz,
        LexikonRolle.NettoSumme => RegionRolle.NettoSumme,
        LexikonRolle.SteuerSumme => RegionRolle.SteuerSumme,
        LexikonRolle.BruttoSumme => RegionRolle.BruttoSumme,
        _ => RegionRolle.Belegnummer
    };

    /// <summary>
    /// Each of these lexicon-backed properties builds a fresh array on every access. Callers that
    /// read one inside a loop, such as NrAusschlussLabel in the per-line check, rebuild it on each
    /// pass, and lexicon changes apply to the next read.
    /// </summary>
    private static string[] TabellenKopfKandidaten => LabelLexikon.Aktuell.Labels("TabellenKopfWort").ToArray();

    private static string[] KundennameKandidaten => LabelLexikon.Aktuell.Labels("KundenAnker").ToArray();

    /// <summary>
    /// Only the first "TabellenKopfArtikel" label is used. With an empty lexicon entry the literal
    /// "Artikel" is the header word FindeTabellenKopf checks first.
    /// </summary>
    private static string TabellenKopfArtikel => LabelLexikon.Aktuell.Labels("TabellenKopfArtikel").FirstOrDefault() ?? "Artikel";

    private static string[] SummenBlockLabelZeile => LabelLexikon.Aktuell.Labels("SummenBlockLabel").ToArray();

    private static string[] TabellenEndeKandidaten => LabelLexikon.Aktuell.Labels("TabellenEnde").ToArray();

    private static string[] NrAusschlussLabel => LabelLexikon.Aktuell.Labels("NrAusschluss").ToArray();

    /// <summary>
    /// Separators used by AbsenderText to split sender lines into single words before compacting
    /// them. The hyphen and slash are included, so "Muster-Str" yields the two words "muster" and
    /// "str".
    /// </summary>
    private static readonly char[] TrennZeichen = [' ', ',', '-', '/', '|', '·', '•'];

    // Typische Beschriftungen einer Belegnummer ("Rechnungsnummer:", "Beleg-Nr.")
    private static readonly Regex BelegnummerLabel = new(@"^(rechnungs?-?nr\.?|rechnungsnummer|rechnungs-?nummer|rechnungsnr\.?|beleg-?nr\.?|belegnummer|beleg|gutschrifts?-?nr\.?|gutschriftsnummer|factuurnummer|invoice-?no\.?|invoice#)[:.]?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Typische Beschriftungen eines Belegdatums
    private static readonly Regex DatumLabel = new(@"^(rechnungs-?datum|beleg-?datum|datum|invoice-?date|date|issued|factuurdatum|dated)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Datum kurz nach einem dieser Wörter — nicht das Rechnungsdatum
    private static readonly Regex FremdesDatum = new(@"liefer|leistung|bestell|fällig|faellig|versand|zeitraum|version|übergabe|zahlbar|skonto|auftrag|due|delivery",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Typische Tabellenspalten-Wörter (strukturelle Kopferkennung)
    private static readonly Regex SpaltenWort = new(@"^(pos\.?|pos\.?-?nr\.?|position|nr\.?|lfd\.?|art\.?-?nr\.?|artikel(nr\.?|nummer)?|artikel-?nr\.?|mat\.?-?nr\.?|matnr\.?|bezeichnung|beschreibung|leistung|text|produkt|menge|anzahl|stk\.?|einheit|me|preis|e-?preis|einzelpreis|ep|g-?preis|gesamt|gesamtpreis|betrag|wert|summe|mwst\.?|ust\.?|rabatt|netto|brutto|listenpreis|item|items|description|qty|quantity|units?|price|rate|amount|total|tax|vat|product|service|hours|discount|omschrijving|aantal|prijs|bedrag|btw|désignation|designation|quantité|montant|prix)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Käufer-/Rechnungsempfänger-Label: mit optionalem Zusatz, Doppelpunkt optional,
    // aber ohne Ziffern dahinter
    private static readonly Regex KaeuferLabel = new(@"^(käufer|rechnungsempfänger|leistungsempfänger|rechnungsadresse|rechnungsanschrift|empfänger|kunde|rechnung\s+(?:für|an)|bill to|invoice to|buyer)\b[^:\d]{0,60}:?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Zeile mit Anschrift-Hinweis (Lieferanschrift, Leistungsort, …) — gehört nicht zum Absender
    private static readonly Regex LieferanschriftZeile = new(@"(?:liefer|versand|rechnungs)(?:anschrift|adresse)|lieferung\s+an|versand\s+an|leistungsort|empfänger",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Beschriftung einer Lieferanschrift (abweichende Lieferanschrift,
    // Warenempfänger, "Lieferung an", …); ein Querverweis
    // ("Lieferanschrift = Rechnungsanschrift") zählt nicht.
    private static readonly Regex LieferBeschriftung = new(@"^(?:abweichende\s+)?(?:(?:liefer|versand)\s*-?\s*(?:anschrift|adresse)|warenempfänger|lieferung\s+an|versand\s+an)\b(?!\s*:?\s*(?:=|wie\b|entspricht|gleich|siehe))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Schlägt Tabellenkopf, Tabellenende, Spalten, Kopfdaten und Summen
    /// auf Grundlage des erkannten Layouts vor. Läuft auch auf Scans —
    /// OCR-Wörter sind normaler Input.
    /// </summary>
    public static RechnungTemplate? SchlageVor(string name, IReadOnlyList<TextWort> woerter,
        IReadOnlyList<List<TextWort>> zeilen, double seitenBreite, double seitenHoehe,
        Absender? absender = null)
        => SchlageVor(name, woerter, zeilen, seitenBreite, seitenHoehe, absender, out _);

    /// <summary>
    /// Public entry point that also reports why no template was produced. When a sender is known
    /// and a template exists, the sender identifiers found in the words are stored sorted, so the
    /// list does not depend on the order in which they were found.
    /// </summary>
    public static RechnungTemplate? SchlageVor(string name, IReadOnlyList<TextWort> woerter,
        IReadOnlyList<List<TextWort>> zeilen, double seitenBreite, double seitenHoehe,
        Absender? absender, out string? abbruchgrund)
    {
        var template = SchlageVorIntern(name, woerter, zeilen, seitenBreite, seitenHoehe, absender, out abbruchgrund);
        // The meter-form branch also returns through here, so its template receives the sender
        // features too.
        if (template is not null && absender is not null)
            template.AbsenderMerkmale = absender.GefundeneKennungen(woerter)
                .OrderBy(kennung => kennung)
                .ToList();
        return template;
    }

    /// <summary>
    /// Runs the automatic suggestion in a fixed order: table end, table header, header data and
    /// totals, then columns, table-end shortening, header adjustments, tax-code column and
    /// fingerprint. Each later step reads the TabellenKopfLabel, TabellenEndeLabel and Spalten set
    /// by earlier ones, so reordering the steps changes the result.
    /// </summary>
    private static RechnungTemplate? SchlageVorIntern(string name, IReadOnlyList<TextWort> woerter,
        IReadOnlyList<List<TextWort>> zeilen, double seitenBreite, double seitenHoehe,
        Absender? absender, out string? abbruchgrund)
    {
        // Cleared first so that every successful return, including the meter-form branch, reports
        // no reason.
        abbruchgrund = null;
        // Zählerstand-Belege haben ein anderes Grundgerüst — dafür gibt es einen
        // eigenen Lernpfad statt einer Fehlklassifikation als Rechnung.
        if (ZaehlerPositionsExtraktor.IstZaehlerFormular(zeilen))
            return ZaehlerFormularLerner.SchlageVor(name, woerter, zeilen, seitenBreite, seitenHoehe, absender);
        // The template is always created; Belegart below is set only for GutschriftMitRuecksendung
        // and stays null for every other recognised kind.
        var template = new RechnungTemplate { Name = name };
        var belegart = BelegartErkenner.Erkenne(zeilen);
        template.Belegart = belegart.Belegart is Core.Belegart.GutschriftMitRuecksendung
            ? Core.Belegart.GutschriftMitRuecksendung : null;
        // The two-line totals block is tried first. When it is found, its leftmost label becomes
        // the table end, and neither the lexicon search nor the generic block runs.
        var zweizeilerBlock = FindeZweizeiligenSummenblock(zeilen);
        List<SummenBlockErgebnis>? generischerBlock = null;
        string? tabellenende;
        if (zweizeilerBlock is not null)
            tabellenende = zweizeilerBlock.Value.LabelZeile;
        else
        {
            // Summenzeile über das Summen-Lexikon; Zwischensummen innerhalb der Tabelle zählen nicht.
            tabellenende = FindeKandidaten(zeilen, TabellenEndeKandidaten, ohneZeile: (z, i) =>
                RechnungsExtraktor.IstZwischensummeInTabelle(z, i) || RechnungsExtraktor.IstZwischensummeVorSummenzeile(z, i));
            // A lexicon table-end label is discarded unless its line, or a following line holding
            // only an amount, carries a money value. The "Summe" of a heading without a figure
            // therefore never ends the table.
            if (tabellenende is not null && !HatBetragInDerNaehe(zeilen, IndexVonZeile(zeilen, tabellenende)))
                tabellenende = null;
            // The generic totals block is the last source for the table end. Its entries come back
            // through the out parameter and later seed the totals regions before the lexicon
            // labels are tried.
            tabellenende ??= TabellenEndeAusSummenblock(zeilen, out generischerBlock);
            if (tabellenende is null)
            {
                abbruchgrund = "Kein Tabellenende gefunden (keine Summenzeile mit Betrag).";
                return null;
            }
        }
        template.TabellenEndeLabel = tabellenende;

        // The lexicon and prefix search comes first; the structural search (at least three column
        // words on one line) runs only when that yields nothing.
        var tabellenkopf = FindeTabellenKopf(zeilen, tabellenende)
                        ?? FindeTabellenKopfStrukturell(zeilen, tabellenende);
        var ohneKopf = tabellenkopf is null;
        // An empty string marks a template without a table header; the early-return branch below
        // then keeps only header data and totals.
        template.TabellenKopfLabel = tabellenkopf ?? string.Empty;
        // True only when the chosen header is the strong position-number prefix found above the
        // table end. For example, header "1.1" equal to that prefix gives true, while "Menge"
        // gives false.
        template.KopfIstPositionsPraefix = tabellenkopf is not null
            && tabellenkopf == FindePositionsPraefix(zeilen, IndexVonZeile(zeilen, tabellenende), nurStarke: true);

        // Header data and totals are added whether or not a header was found; the no-header branch
        // relies on the totals regions added here.
        FuegeKopfdatenUndSummenHinzu(template, zeilen, seitenHoehe, zweizeilerBlock, generischerBlock, absender);

        // Ohne Tabellenkopf trägt das Template nur Kopfdaten und Summen.
        if (ohneKopf)
        {
            // Without a header, and when the generic block has not run because the end came from
            // the lexicon or the two-line block, the generic block is computed now so that its net
            // or gross total can still be added.
            if (!template.Regionen.Any(r => r.Rolle is RegionRolle.NettoSumme or RegionRolle.BruttoSumme)
                && generischerBlock is null
                && TabellenEndeAusSummenblock(zeilen, out var nachgeholterBlock) is not null
                && nachgeholterBlock is not null)
                FuegeSummenRegionenAusBlockHinzu(template, zeilen, nachgeholterBlock, seitenHoehe);
            // The header-less template is kept only if it has a net or gross region, or if the
            // block recognizer sees one. Otherwise null is returned with the header reason.
            if (!template.Regionen.Any(r => r.Rolle is RegionRolle.NettoSumme or RegionRolle.BruttoSumme)
                && !SummenBlockErkenner.Erkenne(zeilen).Any(b => b.Rolle is RegionRolle.NettoSumme or RegionRolle.BruttoSumme))
            {
                abbruchgrund = $"Kein Tabellenkopf vor dem Tabellenende '{tabellenende}' gefunden.";
                return null;
            }
            template.FingerprintDaten = FingerprintDaten.AusFingerprint(
                LayoutFingerprint.Erzeuge(woerter, seitenBreite, seitenHoehe, Seitenzahl(woerter)));
            return template;
        }

        // Columns are learned from the rows between header and end. When KuerzeTabellenEnde moves
        // the end label (only outside the two-line path), those rows change, so the columns are
        // learned a second time.
        template.Spalten = SpaltenLerner.LerneSpalten(zeilen, template);
        if (zweizeilerBlock is null && KuerzeTabellenEnde(template, zeilen))
            template.Spalten = SpaltenLerner.LerneSpalten(zeilen, template);

        // Runs after column learning because it tests the existing columns on a prefix header only
        // when the learned header yields no positions.
        FallbackAufPraefixKopf(template, zeilen, tabellenende);

        if (template.KopfIstPositionsPraefix)
        {
            // Adopting a printed header can switch the template away from the prefix header, so
            // KopfIstPositionsPraefix is checked again before the prefix label is replaced by the
            // marker.
            TabellenAnpassung.UebernimmGedrucktenKopf(template, zeilen,
                IndexVonZeile(zeilen, template.TabellenKopfLabel), IndexVonZeile(zeilen, tabellenende));
            if (template.KopfIstPositionsPraefix)
                ErsetzePositionsnummerDurchMarker(template, zeilen);
        }
        else
            TabellenAnpassung.BevorzugeGedrucktenKopf(template, zeilen);

        // The tax-code column is added last so that it is fitted against the final columns and
        // header.
        ErgaenzeSteuerkennzeichenSpalte(template, zeilen);
        template.FingerprintDaten = FingerprintDaten.AusFingerprint(
            LayoutFingerprint.Erzeuge(woerter, seitenBreite, seitenHoehe, Seitenzahl(woerter)));
        return template;
    }

    /// <summary>
    /// Adds document number, date, totals and the customer block. The two-line path places its
    /// fixed totals first, then "Nr."/"Datum" and the generic fallbacks, and prunes at the end. The
    /// other path places block totals first, lets the lexicon fill gaps, prunes, cross-checks the
    /// totals chain, then tries a cascade of number and date fallbacks. Each fallback runs only
    /// while its role is still missing, so the order sets precedence.
    /// </summary>
    private static void FuegeKopfdatenUndSummenHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe,
        (int Zeile, string LabelZeile)? summenBlock,
        List<SummenBlockErgebnis>? generischerBlock, Absender? absender)
    {
        if (summenBlock is not null)
        {
            FuegeZweizeiligenSummenblockHinzu(template, zeilen, summenBlock.Value.Zeile,
                summenBlock.Value.LabelZeile, seitenHoehe);
            FuegeBelegnummerUndDatumHinzu(template, zeilen, seitenHoehe);
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegnummer))
                FuegeBelegnummerGenerischHinzu(template, zeilen, seitenHoehe);
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegdatum))
                FuegeBelegdatumGenerischHinzu(template, zeilen, seitenHoehe);
            // Here pruning runs after the generic fallbacks, so their regions are probed too. In
            // the other path pruning comes before them, and the generic, grid, place-date and
            // free-date regions are not probed.
            EntferneRegionenOhneWert(template, zeilen);
        }
        else
        {
            // Generischer Summenblock zuerst, Lexikon-Regionen füllen danach nur Fehlendes.
            if (generischerBlock is not null)
                FuegeSummenRegionenAusBlockHinzu(template, zeilen, generischerBlock, seitenHoehe);
            // FuegeStandardRegionenHinzu skips roles already filled, so totals taken from the
            // generic block are not overwritten by lexicon labels.
            FuegeStandardRegionenHinzu(template, zeilen, seitenHoehe);
            // Probe verwirft Regionen ohne gültigen Wert.
            EntferneRegionenOhneWert(template, zeilen);
            // Runs after pruning, so the net + tax = gross check sees only regions whose values
            // survived the probe.
            PruefeSummenGegenBlock(template, zeilen, seitenHoehe);
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegnummer))
                FuegeBelegnummerGenerischHinzu(template, zeilen, seitenHoehe);
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegdatum))
                FuegeBelegdatumGenerischHinzu(template, zeilen, seitenHoehe);
            // Rasterdruck: Wert steht über oder unter dem Label in derselben Spalte.
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegnummer))
                FuegeRasterwertHinzu(template, zeilen, seitenHoehe, RegionRolle.Belegnummer);
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegdatum))
                FuegeRasterwertHinzu(template, zeilen, seitenHoehe, RegionRolle.Belegdatum);
            // "Ort, den TT.MM.JJJJ" im oberen Teil der ersten Seite.
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegdatum))
                FuegeOrtsdatumHinzu(template, zeilen, seitenHoehe);
            // Letzter Versuch: ein einzelnes freistehendes Datum.
            if (!template.Regionen.Any(r => r.Rolle == RegionRolle.Belegdatum))
                FuegeFreiesDatumHinzu(template, zeilen, seitenHoehe);
        }

        // The customer block is added in both paths and does not depend on the totals.
        FuegeKundenBlockHinzu(template, zeilen, seitenHoehe, absender);
    }

    /// <summary>
    /// Ersetzt einen Positionsnummer-Tabellenkopf durch den Marker
    /// "(Zeilen mit Positionsnummer)", wenn das dieselben Positionen liefert;
    /// sonst bleibt der bisherige Kopf.
    /// </summary>
    private static void ErsetzePositionsnummerDurchMarker(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen)
    {
        // The current label must itself be a position-prefix number such as "1.1"; any other
        // header is left alone.
        var alteLabel = template.TabellenKopfLabel;
        if (alteLabel is null || !RechnungsExtraktor.IstPositionsPraefixNummer(alteLabel.Trim()))
            return;
        var positionIndex = IndexVonZeile(zeilen, alteLabel);
        // The first line the marker resolves to must be the label's own line, so the switch cannot
        // move where the table starts.
        if (positionIndex < 0 || RechnungsExtraktor.FindeAlleLabelZeilen(zeilen, "(Zeilen mit Positionsnummer)").FirstOrDefault(-1) != positionIndex)
            return;
        // Positions are extracted once with the old label and once with the marker. The marker
        // stays only if both lists are non-empty, equally long and agree pairwise on Gesamt, Menge
        // and Bezeichnung. For example, five equal rows keep the marker, while five against four
        // restores the old label.
        var vorher = RechnungsExtraktor.ExtrahierePositionen(zeilen, template);
        template.TabellenKopfLabel = "(Zeilen mit Positionsnummer)";
        var nachher = RechnungsExtraktor.ExtrahierePositionen(zeilen, template);
        var gleich = vorher.Count > 0 && vorher.Count == nachher.Count
            && vorher.Zip(nachher).All(p => p.First.Gesamt == p.Second.Gesamt
                && p.First.Menge == p.Second.Menge && p.First.Bezeichnung == p.Second.Bezeichnung);
        if (!gleich)
            template.TabellenKopfLabel = alteLabel;
    }

    /// <summary>
    /// Liefert der gefundene Tabellenkopf keine Positionen, wird ein
    /// Positionsnummer-Präfix als Kopf versucht — zuerst auf einer Kopie.
    /// </summary>
    private static void FallbackAufPraefixKopf(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, string? tabellenende)
    {
        // Skipped when a prefix header is already in use or the current header yields at least one
        // position.
        if (template.KopfIstPositionsPraefix)
            return;
        if (RechnungsExtraktor.ExtrahierePositionen(zeilen, template).Count > 0)
            return;
        // Uses the weak prefix test (nurStarke false), so plain numbers such as "1." also qualify
        // as long as they are not dates. Without a usable table-end label the search runs over all
        // lines.
        var praefix = FindePositionsPraefix(zeilen,
            string.IsNullOrWhiteSpace(tabellenende) ? -1 : IndexVonZeile(zeilen, tabellenende), nurStarke: false);
        if (praefix is null)
            return;
        // The trial template carries only name, labels, prefix flag and the current columns. The
        // real template is changed only if this trial yields positions, and its columns are not
        // relearned afterwards.
        var alternativ = new RechnungTemplate
        {
            Name = template.Name,
            TabellenKopfLabel = praefix,
            TabellenEndeLabel = template.TabellenEndeLabel,
            KopfIstPositionsPraefix = true,
            Spalten = template.Spalten,
        };
        if (RechnungsExtraktor.ExtrahierePositionen(zeilen, alternativ).Count > 0)
        {
            template.TabellenKopfLabel = praefix;
            template.KopfIstPositionsPraefix = true;
        }
    }

    /// <summary>
    /// Laufen die Tabellenzeilen über die letzte gültige Position hinaus
    /// (z. B. bis in die Fußzeile), wird das Tabellenende auf eine
    /// Label-Zeile zwischen der letzten gültigen und der ersten ungültigen
    /// Position gelegt. Gültig ist eine Position ohne Preis mit Gesamt 0
    /// oder eine mit Menge × Einzelpreis = Gesamt (±0,02).
    /// </summary>
    private static bool KuerzeTabellenEnde(RechnungTemplate template, IReadOnlyList<List<TextWort>> zeilen)
    {
        // A row is valid when it has no price and a total of 0, or a price, a non-zero quantity
        // and Menge × Einzelpreis within 0.02 of Gesamt. For example, 3 × 4.50 against 13.51
        // differs by 0.01 and is valid, while against 13.60 it differs by 0.10 and is not.
        static bool Gueltig(RechnungsExtraktor.PositionsZeile p) =>
            !p.PreisGelesen && p.Gesamt == 0m
            || p.PreisGelesen && p.Menge != 0m && Math.Abs(p.Menge * p.Einzelpreis - p.Gesamt) <= 0.02m;

        // Maps a position back to its line through the page and a Y within 1 unit of the line's
        // first word; -1 when no line fits.
        int ZeileVon(RechnungsExtraktor.PositionsZeile p)
        {
            for (int i = 0; i < zeilen.Count; i++)
                if (zeilen[i].Count > 0 && zeilen[i][0].Seite == p.Seite && Math.Abs(zeilen[i][0].Y - p.Y) < 1)
                    return i;
            return -1;
        }

        var positionen = RechnungsExtraktor.ExtrahierePositionen(zeilen, template);
        // Nothing to shorten when no row is valid or when the last row is valid.
        int letzteGueltige = positionen.FindLastIndex(Gueltig);
        if (letzteGueltige < 0 || letzteGueltige == positionen.Count - 1)
            return false;
        // The cut must fall between the line of the last valid row and the line of the row after
        // it, which must lie further down the list.
        int von = ZeileVon(positionen[letzteGueltige]);
        int bis = ZeileVon(positionen[letzteGueltige + 1]);
        if (von < 0 || bis <= von)
            return false;
        foreach (var i in Enumerable.Range(von + 1, bis - von - 1)
                     .Where(i => ZeilentextKompakt(zeilen[i]).Trim().EndsWith(':'))
                     .Append(bis - 1))
        {
            // The label is the leftmost word longer than one character that contains a letter.
            var label = zeilen[i].OrderBy(w => w.X).Select(w => w.Text.Trim())
                .FirstOrDefault(t => t.Length > 1 && t.Any(char.IsLetter));
            // i > von excludes the last valid row itself when bis − 1 equals von. The label must
            // also resolve to this very line, or extraction would end the table elsewhere.
            if (label is not null && i > von && IndexVonZeile(zeilen, label) == i)
            {
                // Returns true so the caller relearns the columns for the shorter table.
                template.TabellenEndeLabel = label;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Verwirft LabelWert-Regionen, deren Probe-Extraktion keinen brauchbaren
    /// Wert liefert, sowie eine Steuersumme, die nicht kleiner als Netto/Brutto ist.
    /// </summary>
    private static void EntferneRegionenOhneWert(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen)
    {
        // Probe run with the regions placed so far; its values decide which LabelWert regions
        // stay.
        var probe = RechnungsExtraktor.Extrahiere(zeilen, template);
        // A LabelWert region is dropped when it has no value, when IstBrauchbar rejects the value,
        // or when the value came only from the extractor's generic fallback. Other region types
        // are never removed here.
        var leer = template.Regionen
            .Where(r => r.Typ == RegionTyp.LabelWert
                        && !(probe.Werte.TryGetValue(r.Rolle, out var wert)
                             && IstBrauchbar(r.Rolle, wert.Wert)
                             && !probe.AusGenerischemFallback.Contains(r.Rolle)))
            .ToList();
        // A positive tax total is also dropped when it is at least a positive net or gross total
        // that did not come from the fallback. For example, tax 19.00 with net 100.00 stays, while
        // tax 119.00 with net 100.00 goes.
        if (probe.Werte.TryGetValue(RegionRolle.SteuerSumme, out var steuer)
            && RechnungsExtraktor.TryParseDezimal(steuer.Wert, out var steuerWert)
            && steuerWert > 0
            && new[] { RegionRolle.NettoSumme, RegionRolle.BruttoSumme }.Any(r =>
                probe.Werte.TryGetValue(r, out var wert)
                && !probe.AusGenerischemFallback.Contains(r)
                && RechnungsExtraktor.TryParseDezimal(wert.Wert, out var netto)
                && netto > 0
                && steuerWert >= netto))
            leer.AddRange(template.Regionen.Where(r => r.Rolle == RegionRolle.SteuerSumme && !leer.Contains(r)));
        // A fingerprint entry is removed only when no remaining region uses the same label,
        // because several regions can share one label, as the three totals of the two-line block
        // do.
        foreach (var region in leer)
        {
            template.Regionen.Remove(region);
            if (!template.Regionen.Any(r => r.Label == region.Label))
                template.Fingerprint.RemoveAll(f => f.Label == region.Label);
        }
    }

    /// <summary>
    /// Prüft die per Lexikon gelesenen Summen auf Netto + Steuer = Brutto.
    /// Stimmt das nicht, aber der Summenblock-Erkenner liefert eine
    /// stimmige Kette, ersetzen dessen Regionen die Lexikon-Summen.
    /// </summary>
    private static void PruefeSummenGegenBlock(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // Does nothing when the template has no totals region at all.
        var summen = new[] { RegionRolle.NettoSumme, RegionRolle.SteuerSumme, RegionRolle.BruttoSumme };
        if (!template.Regionen.Any(r => summen.Contains(r.Rolle)))
            return;
        var probe = RechnungsExtraktor.Extrahiere(zeilen, template);
        decimal? Wert(RegionRolle rolle) => probe.Werte.TryGetValue(rolle, out var wert)
            && RechnungsExtraktor.TryParseDezimal(wert.Wert, out var decimalWert) ? decimalWert : null;
        // A consistent chain from the probe is kept. For example, 100.00 + 19.00 = 119.00 is
        // within the 0.02 tolerance; a missing or unparsable value counts as inconsistent.
        if (Wert(RegionRolle.NettoSumme) is { } netto
            && Wert(RegionRolle.SteuerSumme) is { } steuer
            && Wert(RegionRolle.BruttoSumme) is { } brutto
            && Math.Abs(netto + steuer - brutto) <= 0.02m)
            return;
        List<SummenBlockErgebnis> block;
        // An exception from the block recognizer is logged and the lexicon totals are left
        // unchanged.
        try { block = SummenBlockErkenner.Erkenne(zeilen); }
        catch (Exception ausnahme)
        {
            Protokoll.Warnung($"Summenblock-Abgleich beim Anlernen übersprungen: {ausnahme.GetType().Name}: {ausnahme.Message}");
            return;
        }
        decimal? BlockWert(RegionRolle rolle) => block.FirstOrDefault(e => e.Rolle == rolle)?.Wert;
        // The block must deliver all three totals, be consistent within 0.02 and have a non-zero
        // gross; otherwise the lexicon regions stay.
        if (BlockWert(RegionRolle.NettoSumme) is not { } blockNetto
            || BlockWert(RegionRolle.SteuerSumme) is not { } blockSteuer
            || BlockWert(RegionRolle.BruttoSumme) is not { } blockBrutto
            || Math.Abs(blockNetto + blockSteuer - blockBrutto) > 0.02m || blockBrutto == 0)
            return;
        // All totals regions, including a lone gross, are replaced as a group so that the lexicon
        // and the block are never mixed.
        foreach (var region in template.Regionen.Where(r => summen.Contains(r.Rolle)).ToList())
        {
            template.Regionen.Remove(region);
            if (!template.Regionen.Any(r => r.Label == region.Label))
                template.Fingerprint.RemoveAll(f => f.Label == region.Label);
        }
        FuegeSummenRegionenAusBlockHinzu(template, zeilen, block, seitenHoehe);
    }

    /// <summary>
    /// Decides per role whether a probed value is usable: dates must parse, totals must parse as
    /// decimals, number and reference need at least one digit, and every other role only needs
    /// non-blank text.
    /// </summary>
    private static bool IstBrauchbar(RegionRolle rolle, string wert) => rolle switch
    {
        RegionRolle.Belegdatum => RechnungsExtraktor.ParseDatum(wert) is not null,
        RegionRolle.NettoSumme or RegionRolle.SteuerSumme or RegionRolle.BruttoSumme
            => RechnungsExtraktor.TryParseDezimal(wert, out _),
        RegionRolle.Belegnummer or RegionRolle.Referenz
            => wert.Any(char.IsDigit),
        _ => !string.IsNullOrWhiteSpace(wert),
    };

    /// <summary>
    /// Highest page number among the words, never below 1. An empty list gives 1, and words only on
    /// page 0 also give 1.
    /// </summary>
    internal static int Seitenzahl(IReadOnlyList<TextWort> woerter)
        => woerter.Count == 0 ? 1 : Math.Max(1, woerter.Max(w => w.Seite));

    /// <summary>
    /// Belegnummer ("… Nr. 123") und Belegdatum ("Datum") für das
    /// zweizeilige Summenblock-Layout.
    /// </summary>
    private static void FuegeBelegnummerUndDatumHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // Uses the first line, other than a reference line, where "Nr" is followed by a value that
        // contains a digit. The break after the first region stops the search there.
        for (int i = 0; i < zeilen.Count; i++)
        {
            var w = zeilen[i];
            var zeilentext = ZeilentextKompakt(w);
            if (VorrechnungsErkenner.IstBezugszeile(zeilentext))
                continue;
            var m = Regex.Match(zeilentext, @"(\S*)\s*Nr\.?\s*([A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/.]*)");
            if (!m.Success)
                continue;
            // "Kunden-Nr.", "Auftrags-Nr." usw. sind keine Belegnummer
            var davor = m.Groups[1].Value;
            // The word before "Nr" is compared against the lexicon exclusion labels, with their
            // trailing dots and colons removed. Numbers of other kinds, such as customer or order
            // numbers listed there, are skipped.
            if (NrAusschlussLabel.Any(l => davor.StartsWith(l.TrimEnd('.', ':'), StringComparison.OrdinalIgnoreCase)))
                continue;
            // True when the value follows "Nr." without a space. For "RechnungsNr.2024-17" the
            // word before is "Rechnungs", giving label "Rechnungs Nr." and a pattern anchored on
            // that word. For "Rechnung Nr. 123" the label is plain "Nr.".
            var nebenZeile = Regex.IsMatch(zeilentext, @"Nr\." + Regex.Escape(m.Groups[2].Value[..1]));
            var nummerLabel = nebenZeile && davor.Length > 0 ? $"{davor} Nr." : "Nr.";
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Belegnummer,
                Typ = RegionTyp.LabelWert,
                Label = nummerLabel,
                Muster = (nebenZeile && davor.Length > 0 ? Regex.Escape(davor) + @"\s*Nr\.?\s*" : @"Nr\.?\s*")
                         + @"([A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/.]*)"
            });
            // RelativeY is 1 minus the first word's Y divided by the page height; the height is
            // clamped to at least 1 so that a zero height cannot divide by zero.
            template.Fingerprint.Add(new FingerprintEintrag
            {
                Label = nummerLabel,
                RelativeY = 1.0 - w[0].Y / Math.Max(seitenHoehe, 1)
            });
            break;
        }

        // Only a word that is exactly "Datum" (case-insensitive) counts, so "Datum:" as one word
        // does not. The pattern accepts only the dd.mm.yyyy form.
        var datumZeile = FindeZeileMitWort(zeilen, "Datum");
        if (datumZeile >= 0)
        {
            var w = zeilen[datumZeile];
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Belegdatum,
                Typ = RegionTyp.LabelWert,
                Label = "Datum",
                Muster = @"Datum:?\s*(\d{2}\.\d{2}\.\d{4})"
            });
            template.Fingerprint.Add(new FingerprintEintrag
            {
                Label = "Datum",
                RelativeY = 1.0 - w[0].Y / Math.Max(seitenHoehe, 1)
            });
        }
    }

    /// <summary>
    /// A number candidate has 3 to 24 characters, at least one digit, starts with a letter or digit
    /// and continues with letters, digits, '-', '/' or '.', and is not a dotted date. "RE-2024/17"
    /// passes, "12.03.2024" and "14" do not.
    /// </summary>
    private static bool IstBelegnummerWert(string t) =>
        t.Length is >= 3 and <= 24
        && t.Any(char.IsDigit)
        && Regex.IsMatch(t, @"^[A-Za-z0-9][A-Za-z0-9\-/.]*$")
        && !Regex.IsMatch(t, @"^\d{1,2}\.\d{1,2}\.\d{2,4}$");

    /// <summary>
    /// Belegnummer ohne festes Kopf-Lexikon: zuerst "Rechnung 123"-artige
    /// Zweiwort-Paare, sonst ein Belegnummer-Label mit Wert im Folgewort.
    /// </summary>
    private static void FuegeBelegnummerGenerischHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // Lines are scanned in order, and on each line the two-word form is tried before
        // label/value pairs. The first hit across the document wins and ends the search.
        for (int i = 0; i < zeilen.Count; i++)
        {
            var w = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
            var zeilentext = ZeilentextKompakt(zeilen[i]);
            if (VorrechnungsErkenner.IstBezugszeile(zeilentext))
                continue;
            // Marks lines that mention an invoice, credit note or receipt; only these accept a
            // bare "Nr." as label.
            bool belegWort = Regex.IsMatch(zeilentext, "rechnung|gutschrift|beleg|invoice|facture|factuur", RegexOptions.IgnoreCase);
            if (FuegeBelegnummerZweiwortigHinzu(template, zeilen, i, w, seitenHoehe))
                return;

            for (int j = 0; j < w.Count - 1; j++)
            {
                // A pair counts when the word is a number label (or a bare "Nr."/"Nr:" on such a
                // line), the next word passes IstBelegnummerWert, and the label resolves back to
                // this line.
                var label = w[j].Text.Trim();
                // Ein nacktes "Nr." zählt nur in einer Zeile mit Belegwort
                if ((BelegnummerLabel.IsMatch(label)
                        || belegWort && Regex.IsMatch(label, "^Nr[.:]{0,2}$", RegexOptions.IgnoreCase))
                    && IstBelegnummerWert(w[j + 1].Text.Trim())
                    && IndexVonZeile(zeilen, label) == i)
                {
                    template.Regionen.Add(new TemplateRegion
                    {
                        Rolle = RegionRolle.Belegnummer,
                        Typ = RegionTyp.LabelWert,
                        Label = label,
                        Muster = Regex.Escape(label) + @"\s*([A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/.]*)"
                    });
                    template.Fingerprint.Add(new FingerprintEintrag
                    {
                        Label = label,
                        RelativeY = 1.0 - zeilen[i][0].Y / Math.Max(seitenHoehe, 1)
                    });
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Belegnummer aus einem Rechnungswort und dem Folgewort: "Rechnung 123",
    /// "Invoice #123", "Rechnung Nr123", "Rechnung Nr. 123", "Rechnung: 123".
    /// Eine Zahlungsfrist ("Rechnung 14 Tage") ist keine Belegnummer.
    /// </summary>
    private static bool FuegeBelegnummerZweiwortigHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, int zeilenIndex, List<TextWort> woerter, double seitenHoehe)
    {
        // Walks adjacent word pairs; the break stops the loop before the last word, which has no
        // right neighbour.
        for (int i = 0; i + 2 < woerter.Count + 1; i++)
        {
            if (i + 1 >= woerter.Count)
                break;
            var text = woerter[i].Text.Trim();
            var rechts = woerter[i + 1].Text.Trim();
            // The left word must be an invoice word, optionally with a leading "1."-style number
            // or a trailing digit or colon, such as "Rechnung", "Schlussrechnung" or "Invoice:".
            if (!Regex.IsMatch(text, @"^(?:\d{1,3}\.\s*)?(?:invoice|rechnung|schlussrechnung|abschlagsrechnung|abschlagrechnung|teilrechnung|sammelrechnung|anzahlungsrechnung|schluss|abschlag|teil)(?:rechnung)?(?:[:.]?\d*)?[:.]?$", RegexOptions.IgnoreCase))
                continue;
            string wert;
            string etikett;
            bool nrImWort = false;
            // Right-word forms in order: "#123" gives 123, "Nr123" or "Nr.123" gives 123 with the
            // Nr kept in the pattern, a separate "Nr."/"No."/"#" takes the word after it and makes
            // a two-word label, and a label ending in ':' or any plain valid value is used as it
            // stands.
            var raute = Regex.Match(rechts, @"^#\s*(\S+)$");
            var nrPraefix = Regex.Match(rechts, @"^Nr[.:]?([A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/.]*)$", RegexOptions.IgnoreCase);
            if (raute.Success)
            {
                wert = raute.Groups[1].Value;
                etikett = text;
            }
            else if (nrPraefix.Success && IstBelegnummerWert(nrPraefix.Groups[1].Value))
            {
                wert = nrPraefix.Groups[1].Value;
                etikett = text;
                nrImWort = true;
            }
            else if (Regex.IsMatch(rechts, @"^(no\.?|nr\.?|number:?|nummer:?|#:?|n°:?|n[or]\.?:?|num\.?)$", RegexOptions.IgnoreCase)
                     && i + 2 < woerter.Count)
            {
                wert = woerter[i + 2].Text.Trim().TrimStart('#');
                etikett = text + " " + rechts;
            }
            else if (text.EndsWith(':') && IstBelegnummerWert(rechts))
            {
                wert = rechts;
                etikett = text;
            }
            else
            {
                if (!IstBelegnummerWert(rechts))
                    continue;
                wert = rechts;
                etikett = text;
            }

            // Single-word means the label is just the invoice word, with no Nr inside the value
            // word and no space; such labels face the stricter checks below.
            bool einwortig = etikett == text && !nrImWort && !etikett.Contains(' ');
            // If the word holding the value is followed by "Tage", "Werktagen" or "days", the pair
            // is a payment term and is skipped.
            int wertIndex = woerter.FindIndex(i + 1, w => w.Text.Trim().EndsWith(wert, StringComparison.Ordinal));
            if (wertIndex >= 0 && wertIndex + 1 < woerter.Count
                && Regex.IsMatch(woerter[wertIndex + 1].Text.Trim(), @"^(?:werk)?(?:tage?n?|days?)\b", RegexOptions.IgnoreCase))
                continue;
            if (!IstBelegnummerWert(wert))
                continue;
            // Multi-word labels must resolve to this line; single-word labels are checked through
            // spacing and adjacency instead.
            if (!einwortig && IndexVonZeile(zeilen, etikett) != zeilenIndex)
                continue;
            // Ein einzelnes Rechnungswort muss vom Text davor abgesetzt sein und direkt vor dem Wert stehen
            bool abgesetzt = i == 0
                || woerter[i].X - (woerter[i - 1].X + woerter[i - 1].Breite) > 3 * Math.Max(woerter[i].Hoehe, 1);
            // A single word must also be followed in the line text, after only spaces, '#' or ':',
            // by exactly the value, so a value further along the line is rejected.
            if (einwortig && !(abgesetzt
                    && Regex.IsMatch(ZeilentextKompakt(woerter.Skip(i).ToList()),
                        "(?i)^" + Regex.Escape(etikett) + @"[\s#:]+" + Regex.Escape(wert))))
                continue;

            // Label words are joined with \s* so that "Rechnung Nr." also matches "RechnungNr.".
            // KeineFrist is appended and the whole pattern is case-insensitive.
            var etikettMuster = string.Join(@"\s*", etikett.Split(' ').Select(Regex.Escape));
            var muster = (nrImWort ? etikettMuster + @"\s*Nr\.?" : etikettMuster)
                         + @"[\s#:]*([A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/.]*)" + KeineFrist;
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Belegnummer,
                Typ = RegionTyp.LabelWert,
                Label = etikett,
                Muster = "(?i)" + muster
            });
            template.Fingerprint.Add(new FingerprintEintrag
            {
                Label = etikett,
                RelativeY = 1.0 - zeilen[zeilenIndex][0].Y / Math.Max(seitenHoehe, 1)
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Belegdatum ohne Lexikon-Treffer: "vom/von/dated …" auf der
    /// Belegnummer-Zeile oder ein Datum-Label mit Datum dahinter — ausser
    /// nach Wörtern wie Liefer-, Leistungs- oder Fälligkeitsdatum.
    /// </summary>
    private static void FuegeBelegdatumGenerischHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // Month names and abbreviations in German, English, French and Dutch spellings, used
        // inside the case-insensitive groups of the date pattern.
        const string monate = @"jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?";
        // Group 1 captures d.m.yy or d.m.yyyy, yyyy-mm-dd, d/m/yyyy, "5. März 2024", "March 5,
        // 2024" or "05-Mar-2024". The lookarounds reject dates glued to further digits.
        const string datumMuster = @"(?<!\d)(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}|\d{1,2}\.?\s+(?i:" + monate
            + @")\.?,?\s+\d{4}|(?i:" + monate
            + @")\.?\s+\d{1,2}\s*,?\s+\d{4}|\d{1,2}-(?i:" + monate
            + @")-\d{4})(?!\d|\.\d)";

        // A "vom/von/issued at/dated" date on the line of the number label takes priority and
        // reuses that label for the date region.
        var nummerRegion = template.Regionen.FirstOrDefault(r => r.Rolle == RegionRolle.Belegnummer);
        if (nummerRegion is not null)
        {
            var nummerZeile = IndexVonZeile(zeilen, nummerRegion.Label);
            var vomMuster = @"(?:vom|von|issued at|dated)\s+" + datumMuster;
            if (nummerZeile >= 0 && Regex.IsMatch(ZeilentextKompakt(zeilen[nummerZeile]), vomMuster, RegexOptions.IgnoreCase))
            {
                FuegeDatumRegionHinzu(template, zeilen[nummerZeile], nummerRegion.Label, "(?i)" + vomMuster, seitenHoehe);
                return;
            }
        }

        for (int i = 0; i < zeilen.Count; i++)
        {
            var w = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
            for (int j = 0; j < w.Count; j++)
            {
                // Strips a glued value such as "Datum:12.03.2024" to "Datum" and removes a
                // trailing colon before the label test.
                var label = Regex.Replace(w[j].Text.Trim(), @":\d.*$", string.Empty).TrimEnd(':');
                if (!DatumLabel.IsMatch(label))
                    continue;
                // Up to three words before the label are checked for delivery, due, order and
                // similar words, so "Liefer- Datum" or "due date" is not taken as the document
                // date.
                var davor = string.Join(" ", w.Take(j).Skip(Math.Max(0, j - 3)).Select(x => x.Text));
                if (FremdesDatum.IsMatch(davor))
                    continue;
                // Allows up to 20 non-digit characters between label and date. The date must parse
                // and the label must resolve to this line.
                var muster = Regex.Escape(label) + @"[^\d]{0,20}?" + datumMuster;
                var treffer = Regex.Match(ZeilentextKompakt(zeilen[i]), muster);
                if (treffer.Success
                    && RechnungsExtraktor.ParseDatum(treffer.Groups[1].Value) is not null
                    && IndexVonZeile(zeilen, label) == i)
                {
                    FuegeDatumRegionHinzu(template, zeilen[i], label, muster, seitenHoehe);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Freistehende Datumsangabe im oberen Teil der ersten Seite, als letztes
    /// Wort der Zeile. Nur wenn genau eine solche Zeile existiert.
    /// </summary>
    private static void FuegeFreiesDatumHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // Only page-1 lines with Y at least 60 % of the page height are considered.
        int treffer = 0;
        for (int i = 0; i < zeilen.Count; i++)
        {
            var zeile = zeilen[i];
            if (zeile.Count == 0 || zeile[0].Seite != 1 || zeile[0].Y < seitenHoehe * 0.6)
                continue;
            var w = zeile.OrderBy(w => w.X).ToList();
            var text = ZeilentextKompakt(zeile);
            // The line must hold exactly one whitespace-delimited dotted date, end with it and
            // contain none of "bis", "vom" or "Zeitraum" in any case.
            if (Regex.Count(text, @"(?<!\S)(\d{1,2}\.\d{1,2}\.\d{2,4})(?!\S)") != 1
                || !Regex.IsMatch(w[^1].Text.Trim(), @"^\d{1,2}\.\d{1,2}\.\d{2,4}$")
                || Regex.IsMatch(text, "bis|vom|Zeitraum", RegexOptions.IgnoreCase))
                continue;
            treffer++;
            if (treffer > 1)
                return; // mehrdeutig
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Belegdatum,
                Typ = RegionTyp.RegexZeile,
                Muster = @"(?<!\S)(\d{1,2}\.\d{1,2}\.\d{2,4})(?!\S)"
            });
        }
    }

    /// <summary>
    /// Rasterdruck: Label ohne Wert rechts daneben, der Wert steht in
    /// derselben Spalte eine Zeile darüber oder darunter.
    /// </summary>
    private static void FuegeRasterwertHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe, RegionRolle rolle)
    {
        // Scanning stops entirely at the first empty line or the first line not on page 1.
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (zeilen[i].Count == 0 || zeilen[i][0].Seite != 1)
                break;
            var w = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
            for (int j = 0; j < w.Count; j++)
            {
                var label = w[j].Text.Trim();
                // The label must match the number or date label set for the requested role and
                // resolve back to its own line.
                if (!(rolle == RegionRolle.Belegnummer
                        ? BelegnummerLabel.IsMatch(label)
                        : DatumLabel.IsMatch(label.TrimEnd(':')))
                    || IndexVonZeile(zeilen, label) != i)
                    continue;
                if (rolle == RegionRolle.Belegdatum
                    && FremdesDatum.IsMatch(string.Join(" ", w.Take(j).Skip(Math.Max(0, j - 3)).Select(x => x.Text))))
                    continue;
                // Wert direkt rechts daneben: kein Rasterdruck
                if (j + 1 < w.Count && w[j + 1].X - (w[j].X + w[j].Breite) < 40
                    && IstRasterWert(rolle, w[j + 1].Text.Trim()))
                    continue;
                // The line above is tried before the line below; the first column value that fits
                // produces a LabelSpalte region with that offset.
                foreach (var offset in new[] { -1, 1 })
                {
                    var spaltenwert = RechnungsExtraktor.LeseSpaltenwert(zeilen, i, label, offset, rolle);
                    if (spaltenwert.HasValue && IstRasterWert(rolle, spaltenwert.Value.Item1))
                    {
                        template.Regionen.Add(new TemplateRegion
                        {
                            Rolle = rolle,
                            Typ = RegionTyp.LabelSpalte,
                            Label = label,
                            ZeilenOffset = offset
                        });
                        template.Fingerprint.Add(new FingerprintEintrag
                        {
                            Label = label,
                            RelativeY = 1.0 - zeilen[i][0].Y / Math.Max(seitenHoehe, 1)
                        });
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Dates must parse; numbers must pass IstBelegnummerWert, directly or after a 1–4 letter
    /// uppercase prefix and a space, so "RE 12345" is checked as "12345".
    /// </summary>
    private static bool IstRasterWert(RegionRolle rolle, string wert)
    {
        if (rolle != RegionRolle.Belegnummer)
            return RechnungsExtraktor.ParseDatum(wert) is not null;
        if (IstBelegnummerWert(wert))
            return true;
        // Kürzel vor der Nummer ("RE 12345")
        var mitKuerzel = Regex.Match(wert, @"^[A-Z]{1,4}\s(\S+)$");
        return mitKuerzel.Success && IstBelegnummerWert(mitKuerzel.Groups[1].Value);
    }

    /// <summary>
    /// "Ort, den TT.MM.JJJJ" in der oberen Hälfte der ersten Seite.
    /// </summary>
    private static void FuegeOrtsdatumHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // Matches a place word, a comma, an optional "den" and a date at the end of the line, as
        // in "Hamburg, den 12.03.2024". Only page-1 lines with Y at least half the page height are
        // used, and the first one whose date parses wins.
        const string ortsdatumMuster = @"\p{L}[\p{L}\-.]*,\s*(?:den\s+)?(\d{1,2}\.\d{1,2}\.\d{2,4})\s*$";
        for (int i = 0; i < zeilen.Count; i++)
        {
            var zeile = zeilen[i];
            if (zeile.Count == 0 || zeile[0].Seite != 1 || zeile[0].Y < seitenHoehe * 0.5)
                continue;
            var datum = Regex.Match(ZeilentextKompakt(zeile), ortsdatumMuster);
            if (!datum.Success || RechnungsExtraktor.ParseDatum(datum.Groups[1].Value) is null)
                continue;
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Belegdatum,
                Typ = RegionTyp.RegexZeile,
                Muster = ortsdatumMuster
            });
            return;
        }
    }

    /// <summary>
    /// Shared by both date fallbacks; the fingerprint position comes from the Y of the line's first
    /// word.
    /// </summary>
    private static void FuegeDatumRegionHinzu(RechnungTemplate template, List<TextWort> zeile,
        string label, string muster, double seitenHoehe)
    {
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.Belegdatum,
            Typ = RegionTyp.LabelWert,
            Label = label,
            Muster = muster
        });
        template.Fingerprint.Add(new FingerprintEintrag
        {
            Label = label,
            RelativeY = 1.0 - zeile[0].Y / Math.Max(seitenHoehe, 1)
        });
    }

    /// <summary>
    /// Kundenblock: über einen Kunden-Anker mit PLZ/Ort drei Zeilen tiefer,
    /// über ein Käufer-Label oder über die erste passende PLZ/Ort-Zeile.
    /// </summary>
    internal static void FuegeKundenBlockHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe, Absender? absender = null)
    {
        // The anchor is the first lexicon customer anchor found as text anywhere. It is used only
        // if the line exactly three below it is a postcode/town line; name, street and
        // postcode/town are then read at offsets 1, 2 and 3 from the anchor.
        var anker = FindeKandidaten(zeilen, KundennameKandidaten);
        var ankerIndex = anker is null ? -1 : IndexVonZeile(zeilen, anker);
        var plzNachAnker = ankerIndex >= 0 && ankerIndex + 3 < zeilen.Count
            && Anschrift.IstPlzOrtZeile(zeilen, ankerIndex + 3);
        if (anker is not null && plzNachAnker && ZeileMitLabel(zeilen, anker, out var ankerZeile))
        {
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Kundenname,
                Typ = RegionTyp.AnkerZeilenOffset,
                Label = anker,
                ZeilenOffset = 1
            });
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Kundenstrasse,
                Typ = RegionTyp.AnkerZeilenOffset,
                Label = anker,
                ZeilenOffset = 2
            });
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.KundenPlzOrt,
                Typ = RegionTyp.AnkerZeilenOffset,
                Label = anker,
                ZeilenOffset = 3
            });
            template.Fingerprint.Add(new FingerprintEintrag
            {
                Label = anker,
                RelativeY = 1.0 - ankerZeile[0].Y / Math.Max(seitenHoehe, 1)
            });
            return;
        }

        // The buyer-label strategy comes second; the unlabelled postcode search runs only when it
        // places nothing.
        if (FuegeKundenblockNachKaeuferLabelHinzu(template, zeilen, seitenHoehe))
            return;

        FuegeKundenblockNachPlzOrtHinzu(template, zeilen, absender, seitenHoehe);
    }

    /// <summary>
    /// Kundenblock hinter einem Käufer-/Empfängeretikett: die erste
    /// PLZ/Ort-Zeile in den folgenden Zeilen, Strasse und Name darüber.
    /// Steht rechts neben dem Etikett bereits eine Zahl, gilt es nicht.
    /// </summary>
    private static bool FuegeKundenblockNachKaeuferLabelHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // For each line, the address column starting at the leftmost word is joined and tested
        // against the buyer-label pattern.
        for (int i = 0; i < zeilen.Count; i++)
        {
            var spalte = zeilen[i].Count == 0 ? []
                : RechnungsExtraktor.AdressSpalte(zeilen[i], zeilen[i].Min(w => w.X));
            var label = string.Join(" ", spalte.Select(w => w.Text.Trim())).Trim();
            if (!KaeuferLabel.IsMatch(label))
                continue;
            // A word to the right of the column that contains a digit means the label carries a
            // value, such as a customer number, so the line is not a block heading.
            var rechts = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text) && !spalte.Contains(w))
                .OrderBy(w => w.X).FirstOrDefault();
            if (rechts is not null && rechts.Text.Any(char.IsDigit))
                continue;
            // The anchor is the leftmost word if it resolves to this line, otherwise the full
            // label if that does; lines with neither are skipped.
            var anker = zeilen[i].OrderBy(w => w.X).Select(w => w.Text.Trim()).FirstOrDefault(t => t.Length > 0);
            if (anker is not null && IndexVonZeile(zeilen, anker) != i)
                anker = IndexVonZeile(zeilen, label) == i ? label : null;
            if (anker is null)
                continue;
            int plzIndex = -1;
            // The postcode/town line is searched from two to eight lines below the label, leaving
            // at least one line for the name. For example, label 10 and postcode 13 give street 12
            // and name 11.
            for (int j = i + 2; j < Math.Min(zeilen.Count, i + 9); j++)
            {
                if (Anschrift.IstPlzOrtZeile(zeilen, j))
                {
                    plzIndex = j;
                    break;
                }
            }
            if (plzIndex < 0)
                continue;
            foreach (var (rolle, offset) in new[] { (RegionRolle.KundenPlzOrt, 0), (RegionRolle.Kundenstrasse, -1), (RegionRolle.Kundenname, -2) })
                template.Regionen.Add(new TemplateRegion
                {
                    Rolle = rolle,
                    Typ = RegionTyp.RegexZeile,
                    Label = anker,
                    Muster = PlzOrtMitLandMuster,
                    ZeilenOffset = offset
                });
            template.Fingerprint.Add(new FingerprintEintrag
            {
                Label = anker,
                RelativeY = 1.0 - zeilen[i][0].Y / Math.Max(seitenHoehe, 1)
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Kundenblock ohne Etikett: die erste PLZ/Ort-Zeile, die weder zum
    /// Absender (Rücksendezeile, Briefkopf, bekannter Absender) noch zu einer
    /// Lieferanschrift gehört. Übersprungene Treffer gehen als WertIndex ein;
    /// die Zahl der Namenszeilen ergibt sich aus dem Block darüber.
    /// </summary>
    private static void FuegeKundenblockNachPlzOrtHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, Absender? absender = null, double seitenHoehe = 0)
    {
        // Sender text and word set feed the letterhead and sender-line tests below.
        var absenderText = AbsenderText(zeilen, seitenHoehe, out var absenderWoerter);
        // Rücksendezeile mit PLZ/Ort-Zeile in derselben Spalte kurz darunter
        int ruecksende = -1;
        // Only the first return-address line counts, and only when a postcode/town line follows it
        // in the same column (left edge at most 40 units further right). That line must be on the
        // same page, less than 140 Y units away and among the next seven such column lines.
        for (int i = 0; i < zeilen.Count && ruecksende < 0; i++)
        {
            if (!RechnungsExtraktor.IstRuecksendezeile(zeilen[i]) || zeilen[i].Count == 0)
                continue;
            var linksX = zeilen[i].Min(w => w.X);
            for (int j = 0, folge = i + 1; folge < zeilen.Count && j < 7; folge++)
            {
                if (zeilen[folge].Count == 0 || zeilen[folge][0].Seite != zeilen[i][0].Seite
                    || zeilen[i][0].Y - zeilen[folge][0].Y > 140)
                    break;
                if (zeilen[folge].Min(w => w.X) > linksX + 40)
                    continue;
                j++;
                if (Anschrift.IstPlzOrtZeile(zeilen, folge))
                {
                    ruecksende = i;
                    break;
                }
            }
        }

        int plzIndex = -1;
        int uebersprungen = 0;
        // Two passes: the first also skips letterhead postcodes, and the second repeats without
        // that test if the first found nothing. The skip counter restarts on each pass.
        for (int durchgang = 0; durchgang < 2 && plzIndex < 0; durchgang++)
        {
            uebersprungen = 0;
            for (int i = 0; i < zeilen.Count; i++)
            {
                if (!Anschrift.IstPlzOrtZeile(zeilen, i))
                    continue;
                var unterRuecksende = ruecksende >= 0 && i > ruecksende && zeilen[i].Count > 0
                    && Math.Abs(zeilen[i].Min(w => w.X) - zeilen[ruecksende].Min(w => w.X)) <= 40;
                // A postcode line belongs to the sender if the sender recognises it (unless it
                // sits under the return line in the same column), or if the sender name appears in
                // one of up to four lines above. Those lines are read only between 15 units left
                // and 200 units right of the line's left edge, and return lines do not count.
                var istAbsender = absender is not null
                    && (!unterRuecksende && absender.IstPlzOrtZeile(ZeilentextKompakt(zeilen[i]))
                        || Enumerable.Range(Math.Max(0, i - 4), Math.Min(4, i))
                            .Where(k => zeilen[k].Count > 0 && !RechnungsExtraktor.IstRuecksendezeile(zeilen[k]))
                            .Where(k => ruecksende < 0 || i < ruecksende || k > ruecksende)
                            .Any(k => absender.EnthaeltName(string.Join(" ", zeilen[k]
                                .Where(w => w.X >= zeilen[i].Min(v => v.X) - 15 && w.X <= zeilen[i].Min(v => v.X) + 200)
                                .Select(w => w.Text)))));
                var abseitsRuecksende = ruecksende >= 0 && i > ruecksende && zeilen[i].Count > 0
                    && Math.Abs(zeilen[i].Min(w => w.X) - zeilen[ruecksende].Min(w => w.X)) > 40;
                // Briefkopf-Prüfung nur im ersten Durchgang
                var briefkopf = durchgang == 0 && !istAbsender && i >= 1
                    && IstBriefkopf(zeilen, i, absenderText, absenderWoerter);
                // Delivery-address blocks are passed over without being counted as skipped.
                if (IstLieferanschriftBlock(zeilen, i))
                    continue;
                // Counted as skipped: lines above the return line, sender lines, lines under the
                // return line but more than 40 units aside, and letterhead lines in pass one. The
                // first line not skipped becomes the customer postcode line.
                if (i < ruecksende || istAbsender || abseitsRuecksende || briefkopf)
                    uebersprungen++;
                else
                {
                    plzIndex = i;
                    break;
                }
            }
        }

        // At least two lines above the postcode line are needed for street and name.
        if (plzIndex < 2)
            return;
        // The number of skipped postcode lines is stored as WertIndex, or null when none were
        // skipped.
        int? wertIndex = uebersprungen > 0 ? uebersprungen : null;
        int nameStart = plzIndex - 2;
        // The name block grows upward from two lines above the postcode while each gap stays
        // within 1.6 times the spacing of the first two block lines plus 2, and the line is
        // neither a return line nor sender text. A spacing of 12 allows gaps up to 21.2.
        if (nameStart - 1 >= 0 && zeilen[nameStart].Count > 0 && zeilen[nameStart - 1].Count > 0)
        {
            var zeilenAbstand = zeilen[nameStart][0].Y - zeilen[nameStart + 1][0].Y;
            var spaltenX = zeilen[plzIndex].Min(w => w.X);
            while (nameStart - 1 >= 0
                   && zeilen[nameStart - 1].Count > 0
                   && zeilen[nameStart - 1][0].Y - zeilen[nameStart][0].Y <= zeilenAbstand * 1.6 + 2
                   && !RechnungsExtraktor.IstRuecksendezeile(zeilen[nameStart - 1])
                   && !IstAbsenderZeile(zeilen[nameStart - 1], spaltenX, absenderText))
                nameStart--;
        }
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.KundenPlzOrt,
            Typ = RegionTyp.RegexZeile,
            Muster = PlzOrtMitLandMuster,
            WertIndex = wertIndex,
            ZeilenOffset = 0
        });
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.Kundenstrasse,
            Typ = RegionTyp.RegexZeile,
            Muster = PlzOrtMitLandMuster,
            WertIndex = wertIndex,
            ZeilenOffset = -1
        });
        // Counts the lines from the block start down to the street that have words at or right of
        // the address column. Kundenname gets that count as a negative offset, with at least -2.
        var adressX = zeilen[plzIndex].Min(w => w.X);
        var namensZeilen = Enumerable.Range(nameStart, plzIndex - nameStart)
            .Count(k => RechnungsExtraktor.AdressWoerter(zeilen[k], adressX, double.MaxValue).Count > 0);
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.Kundenname,
            Typ = RegionTyp.RegexZeile,
            Muster = PlzOrtMitLandMuster,
            WertIndex = wertIndex,
            ZeilenOffset = -Math.Max(namensZeilen, 2)
        });
    }

    /// <summary>
    /// Kompakter Text der Absenderzeilen (Rücksendezeilen samt Fortsetzung
    /// und Kopfbereich der Seite) und die Menge seiner Einzelwörter.
    /// </summary>
    private static string AbsenderText(IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe,
        out HashSet<string> woerter)
    {
        // Collects return-address lines, each with its continuation line, plus lines whose Y is
        // below a sixth of the page height. A page height of 0 disables the latter.
        var absenderZeilen = new List<List<TextWort>>();
        for (int i = 0; i < zeilen.Count; i++)
        {
            var zeile = zeilen[i];
            if (zeile.Count == 0)
                continue;
            if (!(RechnungsExtraktor.IstRuecksendezeile(zeile) || seitenHoehe > 0 && zeile[0].Y < seitenHoehe / 6))
                continue;
            absenderZeilen.Add(zeile);
            if (i + 1 < zeilen.Count && RechnungsExtraktor.IstRuecksendeFortsetzung(zeilen, i + 1))
                absenderZeilen.Add(zeilen[i + 1]);
        }
        // Lines mentioning delivery or invoice addresses, service location or recipient are left
        // out, so the customer address does not count as sender text.
        var texte = absenderZeilen
            .Select(z => string.Join(" ", z.Select(w => w.Text)))
            .Where(t => !LieferanschriftZeile.IsMatch(t))
            .ToList();
        woerter = texte
            .SelectMany(t => t.Split(TrennZeichen, StringSplitOptions.RemoveEmptyEntries))
            .Select(Kompakt)
            .Where(w => w.Length > 0)
            .ToHashSet();
        return Kompakt(string.Join(" ", texte));
    }

    /// <summary>
    /// Steht über der PLZ/Ort-Zeile in derselben Spalte eine
    /// Lieferanschrift-Beschriftung, ist der Block nicht der Rechnungsempfänger.
    /// </summary>
    internal static bool IstLieferanschriftBlock(IReadOnlyList<List<TextWort>> zeilen, int plzIndex)
    {
        // Walks up to five lines above the postcode line, ignoring empty and return-address lines,
        // and reads each from the postcode line's column.
        var x = zeilen[plzIndex].Min(w => w.X);
        for (int i = plzIndex - 1; i >= Math.Max(0, plzIndex - 5); i--)
        {
            if (zeilen[i].Count == 0 || RechnungsExtraktor.IstRuecksendezeile(zeilen[i]))
                continue;
            var spalte = RechnungsExtraktor.AdressSpalte(zeilen[i], x);
            var text = string.Join(" ", spalte.Select(w => w.Text.Trim())).Trim();
            // A five-digit postcode, or a country prefix with four digits, followed by a letter
            // means a previous address was reached, so the answer is false.
            if (Regex.IsMatch(text, @"\b(?:\d{5}|(?:A|CH|FL|L)-\d{4})\s+\p{L}"))
                return false; // vorherige Adresse
            // A delivery label within 20 units of the column start makes the block a delivery
            // address. "Lieferanschrift:" qualifies, "Lieferanschrift = Rechnungsanschrift" does
            // not.
            if (text.Length > 0 && Math.Abs(spalte[0].X - x) <= 20
                && LieferBeschriftung.IsMatch(text))
                return true;
            if (Anschrift.IstPlzOrtZeile(zeilen, i))
                return false;
        }
        return false;
    }

    /// <summary>
    /// Lowercases and keeps only letters and digits, so "Muster-Str. 5" becomes "musterstr5".
    /// </summary>
    private static string Kompakt(string text) => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Gehört der Adressspalten-Text der Zeile zum Absendertext?
    /// </summary>
    private static bool IstAbsenderZeile(List<TextWort> zeile, double spaltenX, string absenderText)
    {
        // The compacted column text must have at least six characters and occur as a substring of
        // the sender text; shorter fragments never count.
        var spalte = Kompakt(string.Join(" ", RechnungsExtraktor.AdressSpalte(zeile, spaltenX).Select(w => w.Text)));
        return spalte.Length >= 6 && absenderText.Contains(spalte);
    }

    /// <summary>
    /// PLZ/Ort-Zeile des Briefkopfs: die PLZ steht im Absendertext und
    /// die Zeile darüber oder ein längeres Wort im Block darüber ebenso.
    /// </summary>
    private static bool IstBriefkopf(IReadOnlyList<List<TextWort>> zeilen, int plzIndex,
        string absenderText, HashSet<string> absenderWoerter)
    {
        // Without sender text nothing can be letterhead. The first five-digit group of the line
        // must also occur in the sender text.
        if (absenderText.Length == 0)
            return false;
        var plz = Regex.Match(ZeilentextKompakt(zeilen[plzIndex]), @"\d{5}");
        if (!plz.Success || !absenderText.Contains(plz.Value))
            return false;
        // Requires the line above to exist; the caller only asks from the second line on.
        var darueber = Kompakt(string.Join(" ", RechnungsExtraktor.AdressSpalte(zeilen[plzIndex - 1],
            zeilen[plzIndex].Min(w => w.X)).Select(w => w.Text)));
        if (darueber.Length >= 6 && absenderText.Contains(darueber))
            return true;
        // Otherwise, any word in the column within four lines above that has six or more
        // characters, is not purely digits and is in the sender word set marks letterhead.
        for (int i = plzIndex - 1; i >= Math.Max(0, plzIndex - 4); i--)
        {
            if (RechnungsExtraktor.AdressSpalte(zeilen[i], zeilen[plzIndex].Min(w => w.X))
                .Select(w => Kompakt(w.Text))
                .Any(w => w.Length >= 6 && !w.All(char.IsDigit) && absenderWoerter.Contains(w)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Vorschlag mit vom Benutzer gezogenem Tabellenrahmen: Tabellenkopf,
    /// Tabellenende und Spalten kommen aus dem Rahmen, Kopfdaten und Summen
    /// werden wie beim automatischen Vorschlag ergänzt.
    /// </summary>
    public static RechnungTemplate? SchlageVorMitTabelle(string name, IReadOnlyList<TextWort> woerter,
        IReadOnlyList<List<TextWort>> zeilen, double seitenBreite, double seitenHoehe,
        Absender? absender, TabellenRahmen rahmen, out string? fehler)
    {
        // Frame-based variant: header and end are the first lines at the frame's top and bottom,
        // and user-drawn columns replace learned ones. Any error from marking or column adoption
        // returns null, with the message in fehler.
        var template = new RechnungTemplate { Name = name };
        var belegart = BelegartErkenner.Erkenne(zeilen);
        template.Belegart = belegart.Belegart is Core.Belegart.GutschriftMitRuecksendung
            ? Core.Belegart.GutschriftMitRuecksendung : null;

        var tabellenKopf = TabellenAnpassung.ErsteZeileAb(zeilen, rahmen.KopfSeite, rahmen.Oben);
        var tabellenEnde = TabellenAnpassung.ErsteZeileAb(zeilen, rahmen.EndeSeite, rahmen.Unten);
        fehler = TabellenAnpassung.MarkiereTabelle(template, zeilen, tabellenKopf, tabellenEnde);
        if (fehler is null && rahmen.Spalten is { Count: > 0 } spalten)
            fehler = TabellenAnpassung.UebernimmSpalten(template, spalten);
        if (fehler is not null)
            return null;

        var zweizeilerBlock = FindeZweizeiligenSummenblock(zeilen);
        List<SummenBlockErgebnis>? generischerBlock = null;
        // The block is computed only for its entries; its table-end label is ignored because the
        // frame already sets the end.
        if (zweizeilerBlock is null)
            TabellenEndeAusSummenblock(zeilen, out generischerBlock);

        FuegeKopfdatenUndSummenHinzu(template, zeilen, seitenHoehe, zweizeilerBlock, generischerBlock, absender);
        template.FingerprintDaten = FingerprintDaten.AusFingerprint(
            LayoutFingerprint.Erzeuge(woerter, seitenBreite, seitenHoehe, Seitenzahl(woerter)));
        if (absender is not null)
            template.AbsenderMerkmale = absender.GefundeneKennungen(woerter)
                .OrderBy(kennung => kennung)
                .ToList();
        return template;
    }

    /// <summary>
    /// Ergänzt eine Steuerkennzeichen-Spalte, wenn die Positionszeilen ein
    /// Kennzeichen aus der Steuerlegende an derselben Stelle tragen. Gehen
    /// dadurch Positionen verloren, bleiben die alten Spalten.
    /// </summary>
    private static void ErgaenzeSteuerkennzeichenSpalte(RechnungTemplate template, IReadOnlyList<List<TextWort>> zeilen)
    {
        // Skipped when there are no columns or a tax-code column already exists, and also when the
        // legend is empty or fewer than two positions are extracted.
        if (template.Spalten.Count == 0 || template.Spalten.Any(s => s.Rolle == "Steuerkennzeichen"))
            return;
        var legende = RechnungsExtraktor.SteuerkennzeichenLegende(zeilen);
        if (legende.Count == 0)
            return;
        var positionen = RechnungsExtraktor.ExtrahierePositionen(zeilen, template);
        if (positionen.Count < 2)
            return;
        var mitten = new List<double>();
        foreach (var p in positionen)
        {
            var z = zeilen.FirstOrDefault(z => z.Count > 0 && z[0].Seite == p.Seite && Math.Abs(z[0].Y - p.Y) < 1);
            if (z is null) continue;
            // The right edge of the last money word; when a line has none, MaxValue means no
            // candidate can lie right of it.
            var letzterBetrag = z.Where(w => SummenBlockErkenner.IstGeldwert(w.Text.Trim()))
                .Select(w => w.X + w.Breite).DefaultIfEmpty(double.MaxValue).Max();
            // A candidate's normalised text must be a legend key, and the word must lie right of
            // the last amount or have its centre outside every column. Only a single candidate per
            // line is recorded.
            var kandidaten = z.Where(w => legende.ContainsKey(RechnungsExtraktor.NormalisiereKennzeichen(w.Text))
                                          && (w.X >= letzterBetrag
                                              || !template.Spalten.Any(s => w.X + w.Breite / 2 >= s.Von && w.X + w.Breite / 2 <= s.Bis)))
                .Select(w => w.X + w.Breite / 2).ToList();
            if (kandidaten.Count == 1) mitten.Add(kandidaten[0]);
        }
        // The centres must come from at least two rows and at least half of all positions, and
        // spread no more than 20 units.
        if (mitten.Count < 2 || mitten.Count * 2 < positionen.Count
            || mitten.Max() - mitten.Min() > 20)
            return;
        // Columns overlapping the new band's left edge are cut to end 3 units before the lowest
        // centre. The band spans from 2 before the lowest to 2 after the highest centre; for
        // centres 512 to 518 that is 510–520, and the overlapping column ends at 509. If fewer
        // positions result, the saved copies come back.
        var gesichert = template.Spalten.Select(b => b.Kopie()).ToList();
        foreach (var b in template.Spalten.Where(b => b.Von < mitten.Min() - 2 && b.Bis >= mitten.Min() - 2))
            b.Bis = mitten.Min() - 3;
        template.Spalten.Add(new SpaltenBand { Name = "Steuerkennzeichen", Typ = "Steuerkennzeichen", Von = mitten.Min() - 2, Bis = mitten.Max() + 2 });
        if (RechnungsExtraktor.ExtrahierePositionen(zeilen, template).Count < positionen.Count)
            template.Spalten = gesichert;
    }

    /// <summary>
    /// Zweizeiliger Summenblock: eine Zeile mit mindestens zwei
    /// Summen-Labels, darunter die Werte (Netto + Steuer = Brutto).
    /// </summary>
    private static (int Zeile, string LabelZeile)? FindeZweizeiligenSummenblock(IReadOnlyList<List<TextWort>> zeilen)
    {
        // Looks for a line, not the last, containing at least two totals-block lexicon labels. The
        // line itself must hold no a + b = c chain, while the line below must form one. The
        // leftmost label becomes the label line.
        for (int i = 0; i < zeilen.Count - 1; i++)
        {
            var text = ZeilentextKompakt(zeilen[i]);
            var labels = SummenBlockLabelZeile
                .Where(l => text.Contains(l, StringComparison.OrdinalIgnoreCase))
                .OrderBy(l => text.IndexOf(l, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (labels.Count >= 2 && !EnthaeltEinzeiligeRechenkette(text)
                && WerteBildenRechenkette(ZeilentextKompakt(zeilen[i + 1])))
                return (i, labels[0]);
        }
        return null;
    }

    /// <summary>
    /// Reads German-format amounts, such as "1.234,56" or "-19,00", skipping ones followed by a
    /// digit or '%'. True when the first three parse and a + b = c within 0.01; for example, 100,00
    /// 19,00 119,00 gives true.
    /// </summary>
    private static bool EnthaeltEinzeiligeRechenkette(string text)
    {
        var werte = Regex.Matches(text, @"(?<![\d.,])-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}(?![\d%])")
            .Select(m => RechnungsExtraktor.TryParseDezimal(m.Value, out var betrag) ? betrag : (decimal?)null)
            .ToList();
        return werte.Count >= 3 && werte.Take(3).All(w => w.HasValue)
            && Math.Abs(werte[0]!.Value + werte[1]!.Value - werte[2]!.Value) <= 0.01m;
    }

    /// <summary>
    /// No amounts gives false; fewer than three or an unparsable one gives true; more than three
    /// gives false; exactly three must satisfy a + b = c within 0.01.
    /// </summary>
    private static bool WerteBildenRechenkette(string folge)
    {
        var werte = Regex.Matches(folge, @"(?<![\d.,])-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}(?![\d%])")
            .Select(m => RechnungsExtraktor.TryParseDezimal(m.Value, out var betrag) ? betrag : (decimal?)null)
            .ToList();
        if (werte.Count == 0)
            return false;
        if (werte.Count < 3 || werte.Take(3).Any(w => !w.HasValue))
            return true;
        if (werte.Count > 3)
            return false;
        return Math.Abs(werte[0]!.Value + werte[1]!.Value - werte[2]!.Value) <= 0.01m;
    }

    private static void FuegeZweizeiligenSummenblockHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, int summenBlockIndex, string labelZeile, double seitenHoehe)
    {
        // Net, tax and gross share the label line and are told apart by WertIndex 0, 1 and 2, so
        // their order on the value line is fixed.
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.NettoSumme,
            Typ = RegionTyp.LabelWert,
            Label = labelZeile,
            WertIndex = 0
        });
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.SteuerSumme,
            Typ = RegionTyp.LabelWert,
            Label = labelZeile,
            WertIndex = 1
        });
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.BruttoSumme,
            Typ = RegionTyp.LabelWert,
            Label = labelZeile,
            WertIndex = 2
        });
        // The tax rate pattern follows the label line: "MwSt 19 %" if that form occurs there,
        // otherwise the reversed "19 % MwSt".
        template.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.Steuersatz,
            Typ = RegionTyp.LabelWert,
            Label = "MwSt",
            Muster = Regex.IsMatch(ZeilentextKompakt(zeilen[summenBlockIndex]), @"MwSt\s*(\d{1,2}(?:,\d{1,2})?)\s*%")
                ? @"MwSt\s*(\d{1,2}(?:,\d{1,2})?)\s*%"
                : @"(\d{1,2}(?:,\d{1,2})?)\s*%\s*MwSt"
        });
        template.Fingerprint.Add(new FingerprintEintrag
        {
            Label = labelZeile,
            RelativeY = 1.0 - zeilen[summenBlockIndex][0].Y / Math.Max(seitenHoehe, 1)
        });
        template.Fingerprint.Add(new FingerprintEintrag
        {
            Label = "MwSt",
            RelativeY = 1.0 - zeilen[summenBlockIndex][0].Y / Math.Max(seitenHoehe, 1)
        });
    }

    /// <summary>
    /// Tabellenende aus dem generischen Summenblock: die oberste Summenzeile
    /// (ggf. nach oben um weitere Summenzeilen erweitert) bzw. ein Kopf
    /// direkt darüber liefert das Label.
    /// </summary>
    private static string? TabellenEndeAusSummenblock(IReadOnlyList<List<TextWort>> zeilen,
        out List<SummenBlockErgebnis>? block)
    {
        block = null;
        List<SummenBlockErgebnis> ergebnisse;
        // A recognizer exception is logged and yields no label and no block.
        try { ergebnisse = SummenBlockErkenner.Erkenne(zeilen); }
        catch (Exception ausnahme)
        {
            Protokoll.Warnung($"Summenblock-Erkennung (Anlernen) fehlgeschlagen: {ausnahme.GetType().Name}: {ausnahme.Message}");
            return null;
        }
        // Entries on lines that form a calculation chain are dropped; entries with out-of-range
        // line indices are kept.
        ergebnisse = ergebnisse
            .Where(b => b.ZeilenIndex < 0 || b.ZeilenIndex >= zeilen.Count || !SpaltenLerner.IstRechenkettenZeile(zeilen[b.ZeilenIndex]))
            .ToList();
        if (ergebnisse.Count == 0)
            return null;
        block = ergebnisse;
        // Starts at the topmost entry line, moves up one line when that line has no label word,
        // then climbs over further total lines unless they are carry-overs or subtotals within the
        // table.
        int start = Math.Clamp(ergebnisse.Min(b => b.ZeilenIndex), 0, zeilen.Count - 1);
        if (ErstesLabelWort(zeilen[start]) is null && start > 0)
            start--;
        while (start > 0 && IstSummenZeile(zeilen[start - 1]) && !IstUebertragOderTitelsumme(zeilen, start - 1))
            start--;

        // Looks up to four lines above for a column-header line, stepping over tax lines with '%'
        // and stopping at any other non-header line. A header label must resolve to its line;
        // otherwise the start line's first label word is used.
        for (int kopf = start - 1; kopf >= Math.Max(0, start - 4); kopf--)
        {
            if (!SummenBlockErkenner.IstKopfzeile(zeilen[kopf]))
            {
                if (SummenBlockErkenner.GeldWorte(zeilen[kopf]).Count == 0)
                    break;
                // Steuerzeilen mit Prozentangabe überspringen
                if (zeilen[kopf].Any(w => w.Text.Contains('%')))
                    continue;
                break;
            }
            var label = zeilen[kopf].OrderBy(w => w.X).Select(w => w.Text.Trim())
                .FirstOrDefault(t => t.Length > 1 && t.Any(char.IsLetter) && IndexVonZeile(zeilen, t) == kopf);
            if (label is null)
                break;
            return label;
        }
        return ErstesLabelWort(zeilen[start]);
    }

    private static bool IstUebertragOderTitelsumme(IReadOnlyList<List<TextWort>> zeilen, int index)
        => RechnungsExtraktor.IstZwischensummeInTabelle(zeilen, index)
           || ZeilentextKompakt(zeilen[index]).TrimStart().StartsWith("Übertrag", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Absolute value of the amount ending the line. "Gesamt 1.234,56 EUR" gives 1234.56 and
    /// "19,00-" gives 19.00; no match gives null.
    /// </summary>
    private static decimal? LetzterBetrag(List<TextWort> zeile)
    {
        var treffer = Regex.Match(ZeilentextKompakt(zeile), LetzterBetragMuster);
        if (!treffer.Success || !RechnungsExtraktor.TryParseDezimal(treffer.Groups[1].Value, out var betrag))
            return null;
        return Math.Abs(betrag);
    }

    /// <summary>
    /// Legt für jede Summe des Blocks, die noch keine Region hat, eine
    /// LabelWert-Region auf der Zeile mit dem passenden Betrag an.
    /// </summary>
    private static void FuegeSummenRegionenAusBlockHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, List<SummenBlockErgebnis> block, double seitenHoehe)
    {
        // Only roles without a region are placed, and the entry's line must end with an amount.
        foreach (var eintrag in block)
        {
            if (template.Regionen.Any(r => r.Rolle == eintrag.Rolle))
                continue;
            int index = Math.Clamp(eintrag.ZeilenIndex, 0, zeilen.Count - 1);
            var zeile = zeilen[index];
            if (!Regex.IsMatch(ZeilentextKompakt(zeile), LetzterBetragMuster))
                continue;
            if (LetzterBetrag(zeile) != Math.Abs(eintrag.Wert))
            {
                // Betrag steht bis zu vier Zeilen höher mit eigenem Label
                int untergrenze = Math.Max(0, index - 4);
                index = Enumerable.Range(untergrenze, index - untergrenze).Reverse()
                    .FirstOrDefault(i => LetzterBetrag(zeilen[i]) == Math.Abs(eintrag.Wert) && ErstesLabelWort(zeilen[i]) is not null, -1);
                if (index < 0)
                    continue;
                zeile = zeilen[index];
            }
            // The label must identify the line uniquely, extended by up to two words if needed.
            var label = EindeutigesSummenLabel(zeilen, index, zeile);
            if (label is null)
                continue;
            // A line with three or more money values and no known totals label looks like a table
            // row and is skipped.
            if (!SummenBlockErkenner.ErkenneLabel(label, out _)
                && zeile.Count(w => SpaltenLerner.IstGeldwert(w.Text.Trim().TrimEnd('-'))) >= 3)
                continue;
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = eintrag.Rolle,
                Typ = RegionTyp.LabelWert,
                Label = label,
                Muster = LetzterBetragMuster
            });
            template.Fingerprint.Add(new FingerprintEintrag
            {
                Label = label,
                RelativeY = 1.0 - zeile[0].Y / Math.Max(seitenHoehe, 1)
            });
        }
    }

    /// <summary>
    /// Tabellenkopf = die Zeile oberhalb des Tabellenendes mit den meisten
    /// (mindestens drei) typischen Spaltenwörtern; Label ist das erste
    /// eindeutige Spaltenwort.
    /// </summary>
    private static string? FindeTabellenKopfStrukturell(IReadOnlyList<List<TextWort>> zeilen, string tabellenEndeLabel)
    {
        // The end is the first line having a word equal to the end label (ignoring a colon) with
        // an amount nearby, then the label's resolved line, then the whole document.
        int endeIndex = Enumerable.Range(0, zeilen.Count).FirstOrDefault(i =>
            zeilen[i].Any(w => w.Text.Trim().TrimEnd(':').Equals(tabellenEndeLabel.TrimEnd(':'), StringComparison.OrdinalIgnoreCase))
            && HatBetragInDerNaehe(zeilen, i), -1);
        if (endeIndex < 0)
            endeIndex = IndexVonZeile(zeilen, tabellenEndeLabel);
        if (endeIndex < 0)
            endeIndex = zeilen.Count;
        int besteZeile = -1;
        // Starting at 2 with a strict comparison means at least three column words are needed, and
        // on a tie the earlier line wins.
        int besteAnzahl = 2;
        for (int i = 0; i < endeIndex; i++)
        {
            int anzahl = zeilen[i].Count(w => SpaltenWort.IsMatch(w.Text.Trim().TrimEnd(':')));
            if (anzahl > besteAnzahl)
            {
                besteZeile = i;
                besteAnzahl = anzahl;
            }
        }
        if (besteZeile < 0)
            return null;
        // The label is the leftmost column word that resolves back to the chosen line.
        foreach (var wort in zeilen[besteZeile].OrderBy(w => w.X))
        {
            var text = wort.Text.Trim();
            if (SpaltenWort.IsMatch(text) && IndexVonZeile(zeilen, text) == besteZeile)
                return text;
        }
        return null;
    }

    private static bool HatBetragInDerNaehe(IReadOnlyList<List<TextWort>> zeilen, int index)
    {
        static bool Betrag(List<TextWort> z) => z.Any(w => SpaltenLerner.IstGeldwert(w.Text.Trim().TrimEnd('-')));

        if (index < 0)
            return false;
        // An amount on the line counts. An amount on the next line counts only when that line has
        // no lettered word except "EUR", so "Summe" followed by "1.190,00 EUR" qualifies.
        if (Betrag(zeilen[index]))
            return true;
        // Betrag auf der Folgezeile, die sonst keinen Text trägt
        if (index + 1 < zeilen.Count && Betrag(zeilen[index + 1]))
            return !zeilen[index + 1].Any(w => w.Text.Any(char.IsLetter)
                                              && !w.Text.Trim().Equals("EUR", StringComparison.OrdinalIgnoreCase));
        return false;
    }

    /// <summary>
    /// Leftmost word longer than one character with a letter, excluding "EUR".
    /// </summary>
    private static string? ErstesLabelWort(List<TextWort> zeile)
        => zeile.OrderBy(w => w.X).Select(w => w.Text.Trim())
            .FirstOrDefault(t => t.Length > 1 && t.Any(char.IsLetter) && !t.Equals("EUR", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Label-Wort unmittelbar vor dem letzten Betrag der Zeile.
    /// </summary>
    private static string? LabelWortVorBetrag(List<TextWort> zeile)
    {
        // Starts at the last money word and walks left over words whose gap to the next is at most
        // 40 units. The words of that group before the amount supply the label.
        var woerter = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        int betrag = woerter.FindLastIndex(w => SpaltenLerner.IstGeldwert(w.Text.Trim().TrimEnd('-')));
        int start = betrag;
        while (start > 0 && woerter[start].X - (woerter[start - 1].X + woerter[start - 1].Breite) <= 40)
            start--;
        // When the group reaches the line start, or there is no money word at all, the line's
        // first label word is used.
        if (start <= 0)
            return ErstesLabelWort(zeile);
        return ErstesLabelWort(woerter.GetRange(start, betrag - start)) ?? ErstesLabelWort(zeile);
    }

    /// <summary>
    /// Ein Label, das die Zeile eindeutig findet — notfalls um bis zu zwei
    /// Folgewörter verlängert.
    /// </summary>
    private static string? EindeutigesSummenLabel(IReadOnlyList<List<TextWort>> zeilen, int index, List<TextWort> zeile)
    {
        // A label that resolves to this line is used as it is. Otherwise two- and three-word
        // extensions from it are tried, stopping when the added word has no letter; for example,
        // "Gesamt" also found in the header may become "Gesamt netto".
        var label = LabelWortVorBetrag(zeile);
        if (label is null)
            return null;
        if (IndexVonZeile(zeilen, label) == index)
            return label;
        var woerter = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X)
            .Select(w => w.Text.Trim()).ToList();
        for (int start = woerter.IndexOf(label), laenge = 2; start >= 0 && laenge <= 3 && start + laenge <= woerter.Count; laenge++)
        {
            var teil = woerter.GetRange(start, laenge);
            if (!teil[^1].Any(char.IsLetter))
                break;
            var kandidat = string.Join(" ", teil);
            if (IndexVonZeile(zeilen, kandidat) == index)
                return kandidat;
        }
        return null;
    }

    /// <summary>
    /// Summenzeile: Textlabel und genau ein Wort mit Ziffern, das ein Geldwert ist.
    /// </summary>
    private static bool IstSummenZeile(List<TextWort> zeile)
    {
        // Needs a lettered word other than "EUR" and exactly one word with digits, which must be a
        // money value.
        var texte = zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0).ToList();
        if (!texte.Any(t => t.Any(char.IsLetter) && !t.Equals("EUR", StringComparison.OrdinalIgnoreCase)))
            return false;
        var mitZiffern = texte.Where(t => t.Any(char.IsDigit)).ToList();
        return mitZiffern.Count == 1 && SpaltenLerner.IstGeldwert(mitZiffern[0].TrimEnd('-'));
    }

    /// <summary>
    /// Kopfdaten und Summen über die Labels des Lexikons ("AnlernKopf"),
    /// dazu ein Steuersatz aus der Steuerzeile.
    /// </summary>
    private static void FuegeStandardRegionenHinzu(RechnungTemplate template,
        IReadOnlyList<List<TextWort>> zeilen, double seitenHoehe)
    {
        // Lexicon pairs are processed in order. Labels of up to four characters must match a whole
        // word, ignoring a trailing ':' or '.', so "Nr" is not found inside "Kundennr". Roles
        // already placed are skipped.
        foreach (var (label, rolle) in StandardLabel)
        {
            if (!ZeileMitLabel(zeilen, label, out var zeile))
                continue;
            // Kurze Labels nur als ganzes Wort
            var kurz = label.Trim().TrimEnd(':');
            if (kurz.Length <= 4
                && !zeile.Any(w => w.Text.Trim().TrimEnd(':', '.').Equals(kurz, StringComparison.OrdinalIgnoreCase)))
                continue;
            if (template.Regionen.Any(r => r.Rolle == rolle))
                continue;
            var region = new TemplateRegion { Rolle = rolle, Typ = RegionTyp.LabelWert, Label = label };
            var zeilentext = ZeilentextKompakt(zeile);
            // A number label on a reference line is skipped so that the number of an earlier
            // invoice is not learned.
            if (rolle == RegionRolle.Belegnummer && VorrechnungsErkenner.IstBezugszeile(zeilentext))
                continue;
            // The tax total pattern depends on whether the rate follows the label ("MwSt 19 %:
            // 38,00") or precedes it ("19 % USt 38,00"); otherwise the default LabelWert reading
            // applies.
            if (rolle == RegionRolle.SteuerSumme)
            {
                if (Regex.IsMatch(zeilentext, @"(?:USt|MwSt)\s*\d{1,2}\s*%:?\s*(-?[\d.,]+)"))
                    region.Muster = @"(?:USt|MwSt)\s*\d{1,2}\s*%:?\s*(-?[\d.,]+)";
                else if (Regex.IsMatch(zeilentext, @"\d{1,2}\s*%\s*(?:USt|MwSt)\s*:?\s*(-?[\d.,]+)"))
                    region.Muster = @"\d{1,2}\s*%\s*(?:USt|MwSt)\s*:?\s*(-?[\d.,]+)";
            }
            else if (rolle == RegionRolle.Referenz && Regex.IsMatch(zeilentext, @"Referenz:\s*(\S+)"))
                region.Muster = @"Referenz:\s*(\S+)";
            template.Regionen.Add(region);
            template.Fingerprint.Add(new FingerprintEintrag
            {
                Label = label,
                RelativeY = 1.0 - zeile[0].Y / Math.Max(seitenHoehe, 1)
            });
        }

        // A tax rate is derived only if a tax total exists and no rate region was placed yet.
        if (template.Regionen.Any(r => r.Rolle == RegionRolle.Steuersatz)
            || !template.Regionen.Any(r => r.Rolle == RegionRolle.SteuerSumme))
            return;
        var steuerRegion = template.Regionen.First(r => r.Rolle == RegionRolle.SteuerSumme);
        if (!ZeileMitLabel(zeilen, steuerRegion.Label, out var steuerZeile))
            return;
        var steuerText = ZeilentextKompakt(steuerZeile);
        var satzMuster = Regex.IsMatch(steuerText, @"(?:USt|MwSt)\s*(\d{1,2}(?:,\d{1,2})?)\s*%")
            ? @"(?:USt|MwSt)\s*(\d{1,2}(?:,\d{1,2})?)\s*%"
            : Regex.IsMatch(steuerText, @"(\d{1,2}(?:,\d{1,2})?)\s*%\s*(?:USt|MwSt)")
                ? @"(\d{1,2}(?:,\d{1,2})?)\s*%\s*(?:USt|MwSt)"
                : null;
        if (satzMuster is not null)
            template.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Steuersatz,
                Typ = RegionTyp.LabelWert,
                Label = steuerRegion.Label,
                Muster = satzMuster
            });
    }

    /// <summary>
    /// Tabellenkopf über Artikel-Wort, Kopf-Kandidaten oder Positionsnummer-Präfix.
    /// Liegen Positionsnummern über dem Kandidaten, gewinnt der Präfix.
    /// </summary>
    private static string? FindeTabellenKopf(IReadOnlyList<List<TextWort>> zeilen, string tabellenEndeLabel)
    {
        // The lexicon article word on any line up to the table end wins outright.
        int endeIndex = IndexVonZeile(zeilen, tabellenEndeLabel);
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (endeIndex >= 0 && i > endeIndex)
                break;
            if (SpaltenLerner.EnthaeltGanzesWort(string.Join(" ", zeilen[i].Select(w => w.Text.Trim())), TabellenKopfArtikel))
                return TabellenKopfArtikel;
        }
        // Whole-word lexicon candidates are searched over all lines. A strong prefix wins when its
        // line lies above the candidate's, or when the candidate is "Nr"/"Nr." and "Pos" does not
        // start on the same line.
        var kandidat = FindeKandidaten(zeilen, TabellenKopfKandidaten, nurGanzeWoerter: true);
        var praefix = FindePositionsPraefix(zeilen, endeIndex, nurStarke: true);
        if (kandidat is not null && praefix is not null)
        {
            int praefixZeile = ErstePraefixZeile(zeilen, endeIndex);
            int kandidatZeile = ErsteZeileMitGanzemWort(zeilen, kandidat);
            if (praefixZeile >= 0 && kandidatZeile > praefixZeile)
                return praefix;
            if ((kandidat == "Nr" || kandidat == "Nr.") && praefixZeile >= 0
                && ErsteZeileMitGanzemWort(zeilen, "Pos") != kandidatZeile)
                return praefix;
        }
        return kandidat ?? praefix;
    }

    /// <summary>
    /// A position number that is not a bare integer such as "3" or "3." and not a date; "1.1"
    /// qualifies.
    /// </summary>
    private static bool IstStarkerPositionsPraefix(string text)
        => RechnungsExtraktor.IstPositionsPraefixNummer(text) && !Regex.IsMatch(text, @"^\d+\.?$") && !IstDatum(text);

    private static bool IstDatum(string text) => RechnungsExtraktor.IstDatumWort(text);

    /// <summary>
    /// Erste Zeile, die mit einer Positionsnummer ("Pos 1", "1.1", "NT 1.2")
    /// beginnt und bis zur nächsten Position einen Geldwert trägt.
    /// </summary>
    private static string? FindePositionsPraefix(IReadOnlyList<List<TextWort>> zeilen, int endeIndex, bool nurStarke = true)
    {
        // A line qualifies when it starts with "Pos 3"/"Pos.3" (one or two words), with a prefix
        // number, or with "NT" followed by a strong prefix. Its position then extends to the line
        // before the next position, which may also start with "NACHTRAG" or "ZUSCHLAG".
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (endeIndex >= 0 && i > endeIndex)
                break;
            var woerter = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X)
                .Select(w => w.Text.Trim()).ToList();
            var erstes = woerter.FirstOrDefault() ?? "";
            var ersteZwei = woerter.Count > 1 ? erstes + " " + woerter[1] : "";
            bool posNummer = Regex.IsMatch(erstes, @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase)
                             || Regex.IsMatch(ersteZwei, @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase);
            bool praefix = nurStarke
                ? IstStarkerPositionsPraefix(erstes)
                : RechnungsExtraktor.IstPositionsPraefixNummer(erstes) && !IstDatum(erstes);
            if (!praefix && Regex.IsMatch(erstes, @"^(?:NT|N\.T)\.?$", RegexOptions.IgnoreCase)
                && woerter.Count > 1 && IstStarkerPositionsPraefix(woerter[1]))
                praefix = true;
            if (!posNummer && !praefix)
                continue;

            int bis = endeIndex >= 0 && endeIndex < zeilen.Count ? endeIndex : zeilen.Count - 1;
            for (int folge = i + 1; folge < zeilen.Count; folge++)
            {
                if (folge > bis)
                {
                    bis = zeilen.Count - 1;
                    break;
                }
                var folgeWoerter = zeilen[folge].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X)
                    .Select(w => w.Text.Trim()).ToList();
                var folgeErstes = folgeWoerter.FirstOrDefault() ?? "";
                bool naechstePosition = RechnungsExtraktor.IstPositionsPraefixNummer(folgeErstes);
                if (!naechstePosition && Regex.IsMatch(folgeErstes, @"^(?:NT|N\.T|NACHTRAG|ZUSCHLAG)\.?$", RegexOptions.IgnoreCase)
                    && folgeWoerter.Count > 1 && RechnungsExtraktor.IstPositionsPraefixNummer(folgeWoerter[1]))
                    naechstePosition = true;
                if (naechstePosition)
                {
                    bis = folge - 1;
                    break;
                }
            }
            // The position's lines must contain a money value. The first word is returned, so "Pos
            // 3" split into two words gives "Pos".
            bool hatBetrag = false;
            for (int l = i; l <= Math.Min(bis, zeilen.Count - 1) && !hatBetrag; l++)
                hatBetrag = zeilen[l].Any(w => SpaltenLerner.IstGeldwert(w.Text.Trim().TrimEnd('-')));
            if (hatBetrag)
                return praefix ? erstes : woerter[0];
        }
        return null;
    }

    /// <summary>
    /// Same start-of-line test as the strong prefix search, without the money check or the "NT"
    /// form; -1 when no line qualifies up to the end.
    /// </summary>
    private static int ErstePraefixZeile(IReadOnlyList<List<TextWort>> zeilen, int endeIndex)
    {
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (endeIndex >= 0 && i > endeIndex)
                break;
            var woerter = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X)
                .Select(w => w.Text.Trim()).ToList();
            var erstes = woerter.FirstOrDefault() ?? "";
            var ersteZwei = woerter.Count > 1 ? erstes + " " + woerter[1] : "";
            if (Regex.IsMatch(erstes, @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase)
                || Regex.IsMatch(ersteZwei, @"^Pos\.?\s?\d+$", RegexOptions.IgnoreCase)
                || IstStarkerPositionsPraefix(erstes))
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Case-insensitive whole-word search on trimmed words; -1 when no line contains the word.
    /// </summary>
    private static int ErsteZeileMitGanzemWort(IReadOnlyList<List<TextWort>> zeilen, string wort)
    {
        for (int i = 0; i < zeilen.Count; i++)
            if (zeilen[i].Any(w => string.Equals(w.Text.Trim(), wort, StringComparison.OrdinalIgnoreCase)))
                return i;
        return -1;
    }

    /// <summary>
    /// Erster Kandidat (in Lexikon-Reihenfolge), der in einer Zeile vorkommt —
    /// als ganzes Wort oder als Teiltext.
    /// </summary>
    private static string? FindeKandidaten(IReadOnlyList<List<TextWort>> zeilen, string[] kandidaten,
        bool nurGanzeWoerter = false,
        Func<IReadOnlyList<List<TextWort>>, int, bool>? ohneZeile = null)
    {
        // Candidates form the outer loop, so lexicon order beats line order. Lines rejected by
        // ohneZeile are skipped, and substring mode joins the raw word texts with spaces.
        foreach (var kandidat in kandidaten)
        {
            for (int i = 0; i < zeilen.Count; i++)
            {
                if (ohneZeile is not null && ohneZeile(zeilen, i))
                    continue;
                if (nurGanzeWoerter)
                {
                    if (zeilen[i].Select(w => w.Text.Trim()).Where(t => t.Length > 0)
                        .Any(w => w.Equals(kandidat, StringComparison.OrdinalIgnoreCase)))
                        return kandidat;
                }
                else if (string.Join(" ", zeilen[i].Select(w => w.Text)).Contains(kandidat, StringComparison.OrdinalIgnoreCase))
                    return kandidat;
            }
        }
        return null;
    }

    /// <summary>
    /// Index der ersten Zeile, die das Wort als ganzes Wort enthält.
    /// </summary>
    internal static int FindeZeileMitWort(IReadOnlyList<List<TextWort>> zeilen, string wort)
    {
        // Trimmed, case-insensitive whole-word match; "Datum:" does not match "Datum".
        for (int i = 0; i < zeilen.Count; i++)
            if (zeilen[i].Any(t => string.Equals(t.Text.Trim(), wort, StringComparison.OrdinalIgnoreCase)))
                return i;
        return -1;
    }

    /// <summary>
    /// On a miss the out line is an empty list, not null.
    /// </summary>
    private static bool ZeileMitLabel(IReadOnlyList<List<TextWort>> zeilen, string label, out List<TextWort> zeile)
    {
        var index = IndexVonZeile(zeilen, label);
        if (index < 0)
        {
            zeile = new List<TextWort>();
            return false;
        }
        zeile = zeilen[index];
        return true;
    }

    /// <summary>
    /// Zeile eines Labels: bevorzugt Wortfolge oder ganzes Wort (mit/ohne
    /// Doppelpunkt, auch "Label:Wert"), sonst die erste Zeile mit Teiltreffer.
    /// </summary>
    private static int IndexVonZeile(IReadOnlyList<List<TextWort>> zeilen, string label)
    {
        // Returns the first line with the multi-word sequence or a word equal to the label, with
        // or without a colon, or glued to a value. Only when no line matches exactly does the
        // first line containing the label as text come back, otherwise -1. For example, "Summe:"
        // matches a word "summe".
        var gesucht = label.Trim().ToLowerInvariant();
        var ohneDoppelpunkt = gesucht.TrimEnd(':');
        int teilTreffer = -1;
        bool mehrwortig = gesucht.Contains(' ');
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (mehrwortig && RechnungsExtraktor.HatWortfolge(zeilen[i], gesucht))
                return i;
            foreach (var wort in zeilen[i])
            {
                var text = wort.Text.Trim().ToLowerInvariant();
                if (text == gesucht || text == ohneDoppelpunkt || text == ohneDoppelpunkt + ":"
                    || RechnungsExtraktor.IstLabelMitWert(text, ohneDoppelpunkt))
                    return i;
            }
            if (teilTreffer < 0
                && string.Join(" ", zeilen[i].Select(w => w.Text.Trim())).Contains(label, StringComparison.OrdinalIgnoreCase))
                teilTreffer = i;
        }
        return teilTreffer;
    }

    /// <summary>
    /// Trimmed non-empty words joined by single spaces, in list order rather than sorted by X.
    /// </summary>
    private static string ZeilentextKompakt(List<TextWort> zeile)
        => string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
}
