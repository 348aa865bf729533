/*
 * Extracts invoice header data from PDF text lines whose words carry page and position. The data
 * covers customer number, order, contract, project and delivery-note references, cost centre,
 * delivery date, service period and a hint that the delivery date equals the invoice date. Erkenne
 * scans every line once and keeps the first hit per field in locals. It then falls back to layout
 * lookups under column headings, to one period shared by all item rows, and to a month named in a
 * sentence. Position rows mark the item-table lines, where several patterns are ignored.
 * LeseZeitraum parses a typed period with the same range logic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Extraction;
using UglyToad.PdfPig.Content;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt Kopfdaten einer Rechnung im Layout des Dokuments.
///
/// Das Layout ist der einzige verlässliche Anker: Kundennummer, Bestellnummer und
/// Lieferinformationen stehen je nach Papierform einmal neben einer Überschrift
/// ("Ihr Zeichen / Kd.-Nr. ... Datum Auftrag ..."), einmal wortgetreu ohne
/// Beschriftung direkt unter den Spaltenüberschriften der Positionstabelle.
/// </summary>
public static class KopfDatenErkenner
{
    /// <summary>Höhe einer Positionszeile unterhalb ihrer Y-Position.</summary>
    private const double Positionshoehe = 16.0;
    /// <summary>
    /// Vertical slack, in TextWort.Y units, used when comparing a line with a position row's Y. It
    /// appears in the header test and the item-table test in Erkenne and in the bands of
    /// EinheitlicherPositionsZeitraum.
    /// </summary>
    private const double Toleranz = 4.0;

    /// <summary>
    /// Sentence ends for IstLieferHinweis, which uses them to keep the delivery phrase, the invoice
    /// phrase and the verb within one sentence. Abbreviation dots are removed before the search, so
    /// "bzw." does not count.
    /// </summary>
    private static readonly char[] Satzzeichen = { '.', '!', '?' };

    /// <summary>
    /// The label must stand at the start or after whitespace, so "Endkunden-Nr." does not match. At
    /// least one space must separate label and value, so "Kunden-Nr.:4711" fails. Group 1 is one
    /// whitespace-free token that contains a digit.
    /// </summary>
    private static readonly Regex KundenNummerRegex = new(
        @"(?:^|\s)Kunden-?\s*(?:Nr\.?|[Nn]ummer)\s*:?\s+(\S*\d\S*)",
        RegexOptions.Compiled);

    /// <summary>Beschriftung eines Zeitraums samt Trenner bis zum Wert.</summary>
    private const string Zeitraum =
        @"(?:(?:Leistungs|Abrechnungs|Ausführungs|Ausfuehrungs|Berechnungs|Rechnungs|Liefer)" +
        @"-?(?:zeitraum|periode|monat)|\bZeitraum(?=\s*:|\s+vo[mn]\s)|(?:Leistungs|Liefer)-?\s*datum" +
        @"(?=\s*:?\s*(?:\d{1,2}\.\d{1,2}\.\d{2,4}\s*(?:-|–|bis)|[a-zä]+\s+\d{4}|\d{1,2}\s*/\s*\d{4})))" +
        @"(?:\s*/\s*[^\s:/]+)?\s*:?\s*(?:vo[mn]\s+)?";

    /// <summary>
    /// One capture group for day.month.year with a two- to four-digit year. Every pattern built
    /// from it gains exactly one group, and callers pass the value through NormalisiereDatum before
    /// parsing.
    /// </summary>
    private const string Datum = @"(\d{1,2}\.\d{1,2}\.\d{2,4})";

    /// <summary>
    /// Der Beginn eines Zeitraums, auch verkürzt ("14.-18.4.2025" gilt 14. bis 18.4.):
    /// fehlen Monat oder Jahr, werden sie vom Ende übernommen.
    /// </summary>
    private const string DatumAnfang = @"(\d{1,2}\.(?:\d{1,2}\.(?:\d{2,4})?)?)";

    /// <summary>
    /// Separator between start and end of a range: hyphen, en dash, "bis" or "bis zum", with
    /// optional spaces. It has no capture group, so group numbers of the composed patterns are
    /// unaffected.
    /// </summary>
    private const string Bis = @"\s*(?:-|–|bis(?:\s+zum)?)\s*";

    /// <summary>
    /// One capture group holding the month word, including Austrian and ae spellings. MonatAusName
    /// maps those variants onto the Monate array, and the patterns using this need IgnoreCase
    /// because documents capitalise month names.
    /// </summary>
    private const string Monatsname =
        @"(januar|jänner|jaenner|februar|feber|märz|maerz|april|mai|juni|juli|august|" +
        @"september|oktober|november|dezember)";

    /// <summary>
    /// Lieferdatum hinter einer Beschriftung wie "Lieferdatum:", "Leistungsdatum"
    /// oder "Datum der Lieferung", gegebenenfalls mit "am" oder "vom".
    /// </summary>
    private static readonly Regex LieferungRegex = new(
        @"(?:(?:Aus)?lieferungsdatum|Lieferung|Liefer-?datum|Liefertag|Liefertermin|" +
        @"Leistungs-?datum|Leistungstag|Leistungserstellung|Ausführungsdatum|Versanddatum|" +
        @"Datum\s+der\s+(?:Lieferung|Leistung)|Leistung\s+erbracht\s+am)\s*:?\s*" +
        @"(?:(?:am|vom)\s*:?\s*)?" + Datum,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Lieferscheindatum ("Lieferschein 4711 vom 06.05.2025" oder "LS 4711/06.05.2025").
    /// </summary>
    private static readonly Regex LieferscheinRegex = new(
        @"(?:Lieferschein\S*|\bLS)(?:\s+[^\s/]+)?\s*(?:vom\s*:?|/)\s*" + Datum,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Datum eines Arbeits-, Service- oder Stundenberichts ("Arbeitsbericht 123/05.05.25").
    /// </summary>
    private static readonly Regex BerichtRegex = new(
        @"(?:Arbeits|Service|Montage|Stunden|Regie|Einsatz|Wartungs|Leistungs)" +
        @"(?:bericht|nachweis|schein|protokoll)\S*(?:\s+(?:Nr\.?\s*)?[^\s/]+)?\s*(?:vom|/)\s*" + Datum,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    internal static string OhneDatum(string referenz)
    {
        string wert = (referenz ?? string.Empty).Trim().TrimStart(':').Trim();
        // The lookbehind in DatumAnhang keeps a date that is glued to the number.
        // "4711/06.05.2025" stays whole because "/" precedes the day.
        wert = DatumAnhang.Replace(wert, string.Empty).Trim();
        return wert.Length > 0 && !NurDatum.IsMatch(wert) ? wert : null;
    }

    /// <summary>
    /// Bestellreferenz aus "… Ihre Bestellung Nr.: 65" oder "… Ihre Bestellung 4711 vom …".
    /// Hinter Kontaktangaben und fremden Bestellungen ("aus Bestellung",
    /// "ursprüngliche Bestellung") ist es keine.
    /// </summary>
    private static readonly Regex BestellungRegex = new(
        @"\bBestellung\b(?<rest>.*)$",
        RegexOptions.Compiled);
    /// <summary>
    /// Marker directly after "Bestellung": "Nr", "Nummer" (with optional dot and colon) or a bare
    /// colon. Its matched length is cut off before tokens are read.
    /// </summary>
    private static readonly Regex BestellungMarke = new(
        @"^(?:(?::\s*)?(?:Nr|Nummer)\b\.?\s*:?\s*|:\s*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Contact words up to 20 non-dot characters before "Bestellung", as in "Fragen zu Ihrer
    /// Bestellung". BestellungsReferenz applies this only to the last 40 characters before the
    /// keyword.
    /// </summary>
    private static readonly Regex KontaktDavor = new(
        @"\b(?:fragen|hotline|tel(?:efon)?\.?|fax|support|service)\b[^.]{0,20}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Candidate shaped like a dialling number: a leading 0, digits, a hyphen and then a digit,
    /// e.g. "0800-123".
    /// </summary>
    private static readonly Regex TelefonartigeNull = new(
        @"^0\d*-\d", RegexOptions.Compiled);
    /// <summary>
    /// A "vom" followed by day and month. It marks where the reference tokens end and also counts
    /// as a marker on its own.
    /// </summary>
    private static readonly Regex BestellungVom = new(
        @"\s+vom\s*:?\s+\d{1,2}\.\d{1,2}\.",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Words directly before "Bestellung" that point to another order, e.g. "aus Bestellung" or
    /// "unsere Bestellung", so the number is not the invoice's own reference.
    /// </summary>
    private static readonly Regex FremdeBestellung = new(
        @"\b(?:aus|ursprüngliche[rn]?|gesamt|unsere[rn]?|vorherige[rn]?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// True when the whole string is just a date: ISO form, or German form with an optional time
    /// and optional brackets.
    /// </summary>
    private static readonly Regex NurDatum = new(
        @"^(?:\d{4}-\d{2}-\d{2}|[(\[]?\s*\d{1,2}\.\d{1,2}\.(?:\d{2}|\d{4})" +
        @"(?:\s+\d{1,2}:\d{2}(?::\d{2})?)?\s*[)\]]?)$",
        RegexOptions.Compiled);
    /// <summary>
    /// A date, optionally bracketed and with a time, at the very end of the string. OhneDatum
    /// removes it.
    /// </summary>
    private static readonly Regex DatumAnhang = new(
        @"\s*[(\[]?\s*(?<![\w.\-/])\d{1,2}\.\d{1,2}\.(?:\d{2}|\d{4})" +
        @"(?:\s+\d{1,2}:\d{2}(?::\d{2})?)?\s*[)\]]?$",
        RegexOptions.Compiled);
    /// <summary>
    /// Reference token: starts with a letter or digit, contains at least one digit, and otherwise
    /// uses only letters, digits and - / . _
    /// </summary>
    private static readonly Regex BestellToken = new(
        @"^(?=\S*\d)[A-Za-z0-9][A-Za-z0-9\-/._]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive "Auftrags-Nr."/"Auftragsnummer" followed by a value that starts alphanumeric.
    /// Erkenne additionally demands a digit in the value.
    /// </summary>
    private static readonly Regex AuftragRegex = new(
        @"\bAuftrag(?:s)?\s*-?\s*(?:Nr\.?|Nummer|nummer)\s*:?\s*([A-Za-z0-9][A-Za-z0-9\-/]*)",
        RegexOptions.Compiled);
    /// <summary>
    /// Group 1 lazily takes everything between the order label and the first " vom dd.mm.yyyy". The
    /// pattern needs a four-digit year; otherwise BestellGruppeRegex is tried.
    /// </summary>
    private static readonly Regex BestellRegex = new(
        @"Bestell(?:ungs)?\s*.-?Nr\.?\s*(.+?)\s+vom\s+\d{2}\.\d{2}\.\d{4}",
        RegexOptions.Compiled);
    /// <summary>
    /// "Bestell-Nr. X / date" or "Bestell-Nr. X / 0" at the end of the line. Group 1 is the text
    /// before the slash.
    /// </summary>
    private static readonly Regex BestellGruppeRegex = new(
        @"\bBestell\s*-?\s*Nr\.?\s+(\S.*?)\s+/\s+(?:\d{1,2}\.\d{1,2}\.\d{2,4}|0)\s*$",
        RegexOptions.Compiled);
    /// <summary>
    /// The value runs to the end of the line. Because a neighbouring column can share the line,
    /// Erkenne cuts it with BisSpaltenende before OhneDatum.
    /// </summary>
    private static readonly Regex BestellNummerRegex = new(
        @"\b(?:Bestellnummer|Bestell(?:ungs)?\s*-?\s*Nr\.?|Bestellnr\.?)\s*:?\s*([A-Za-z0-9][A-Za-z0-9\-/.]*\d.*?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 runs to the end of the line. Erkenne trims it to the column with BisSpaltenende and
    /// drops a final sentence dot.
    /// </summary>
    private static readonly Regex VertragRegex = new(
        @"\b(?:Vertragsreferenz|Vertragsnummer|Vertrags-?\s*Nr\.?|Vertrag\s+Nr\.?|" +
        @"Rahmenvertrag(?:snummer|\s+Nr\.?)?)\s*:?\s*(\S.*?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The project value must contain a digit and stops at the first character outside letters,
    /// digits, - and /, apart from dots before that digit.
    /// </summary>
    private static readonly Regex ProjektRegex = new(
        @"\bProjekt\s*-?\s*(?:nummer|Nr\.?)\s*:?\s*([A-Za-z0-9][A-Za-z0-9\-/.]*\d[A-Za-z0-9\-/]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Angaben an Stelle einer Bestellnummer, die keine Referenz sind.</summary>
    private static readonly HashSet<string> BestellReferenzPlatzhalter = new(StringComparer.OrdinalIgnoreCase)
    {
        "ohne", "keine", "keiner", "-", "--"
    };

    /// <summary>
    /// Finds an order reference written in a sentence. Example: "Ihre Bestellung 4711 vom
    /// 06.05.2025" has no marker, but the vom-date gives "4711 vom 06.05.2025". The tokens before "
    /// vom" are ["4711"], and the single token "4711" is returned. For "Ihre Bestellung Nr. 4711-A"
    /// the marker is cut and "4711-A" results.
    /// </summary>
    internal static string BestellungsReferenz(string text)
    {
        Match m = BestellungRegex.Match(text);
        if (!m.Success) return null;
        // Only the text before the keyword is checked for foreign-order words and contact phrases.
        // A hit rejects the whole line.
        string davor = text.Substring(0, m.Index);
        if (FremdeBestellung.IsMatch(davor.TrimEnd())
            || KontaktDavor.IsMatch(davor.Length > 40 ? davor.Substring(davor.Length - 40) : davor)) return null;
        string rest = m.Groups["rest"].Value.Trim();
        var marke = BestellungMarke.Match(rest);
        var datumsmarke = BestellungVom.Match(rest);
        // Without a number marker or a vom-date the word "Bestellung" is ordinary prose, e.g.
        // "Bestellung bitte an …", and yields nothing.
        if (!marke.Success && !datumsmarke.Success) return null;
        rest = rest.Substring(marke.Length).Trim();
        // The match is repeated because cutting the marker shifted all positions in rest.
        datumsmarke = BestellungVom.Match(rest);
        string[] tokens = (datumsmarke.Success ? rest.Substring(0, datumsmarke.Index) : rest)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return null;
        // Without a date the first token counts. With a date, a single token counts, or the last
        // token when the text starts "bei" and has at least three tokens. Any other case gives an
        // empty string, which fails the length test below and returns null.
        string kandidat = !datumsmarke.Success ? tokens[0]
            : tokens.Length == 1 ? tokens[0]
            : tokens.Length >= 3 && tokens[0].Equals("bei", StringComparison.OrdinalIgnoreCase) ? tokens[tokens.Length - 1]
            : string.Empty;
        // Eine mit 0 beginnende Nummer wie "0800-…" ist eine Telefonnummer.
        if (kandidat.StartsWith('0')
            && (TelefonartigeNull.IsMatch(kandidat)
                || (!datumsmarke.Success && tokens.Length > 1 && char.IsDigit(tokens[1][0])))) return null;
        // Trailing punctuation is trimmed after the phone test, so "4711." becomes "4711".
        kandidat = kandidat.TrimEnd(',', ';', ':', '.');
        // Wörter ohne Ziffer und kurze Reste bleiben leer.
        return kandidat.Length >= 3 && BestellToken.IsMatch(kandidat) && !NurDatum.IsMatch(kandidat)
            ? kandidat : null;
    }

    /// <summary>
    /// "Lieferschein" matches in any case, while "LS" must be upper case. The value may start with
    /// up to four letters and an optional - or /, but then needs a digit.
    /// </summary>
    private static readonly Regex LieferscheinNummerRegex = new(
        @"(?:\b(?i:Lieferschein)(?:s?\s*-?\s*(?i:Nr\.?|nummer))?\b|\bLS(?:-?Nr\.?)?\b)"
        + @"\s*:?\s*(?:Nr\.?\s*)?([A-Za-z]{0,4}[-/]?\d[\w\-/.]*)", RegexOptions.Compiled);

    /// <summary>
    /// Kostenstelle aus dem Rechnungstext ("Kostenstelle:", "Kostenstellen-Nr."); der erste
    /// Fundort in Dokumentreihenfolge entscheidet (Rechnungskopf vor Fußzeile).
    /// </summary>
    private static readonly Regex KostenstelleRegex = new(
        @"\bKostenstelle(?:n?\s*-?\s*(?:Nr\.?|nummer))?\s*:?\s*([A-Za-z0-9][\w\-/.]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Leistungszeitraum als Jahreszahl, wenn kein Tagesdatum angegeben ist
    /// ("Ausführungsdatum 2025").
    /// </summary>
    private static readonly Regex JahrRegex = new(
        @"(?:(?:Leistungs|Abrechnungs|Ausführungs|Ausfuehrungs|Berechnungs|Rechnungs|Liefer)" +
        @"-?(?:zeitraum|periode|monat)|\bZeitraum(?=\s*:|\s+vo[mn]\s)|(?:Leistungs|Liefer)-?\s*datum" +
        @"(?=\s*:?\s*(?:\d{1,2}\.\d{1,2}\.\d{2,4}\s*(?:-|–|bis)|[a-zä]+\s+\d{4}|\d{1,2}\s*/\s*\d{4})))" +
        @"(?:\s*/\s*[^\s:/]+)?\s*:?\s*(?:vo[mn]\s+)?((?:19|20)\d{2})\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Label, possibly shortened start, separator and full end date. Group 1 is the start and group
    /// 2 the end, as ParseZeitraum expects, because Zeitraum itself only uses non-capturing groups
    /// and lookaheads.
    /// </summary>
    private static readonly Regex ZeitraumRegex = new(
        Zeitraum + DatumAnfang + Bis + Datum,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Ein Zeitraum mit vollen Daten an beliebiger Stelle ("07.05.2025 - 14.05.2025 …").
    /// Die Rückschau und die Vorschau unterbinden Teilstücke von Zahlenkolonnen.
    /// </summary>
    private static readonly Regex FreierZeitraumRegex = new(
        @"(?<![\d.])" + Datum + Bis + Datum + @"(?![\d.]*\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Monatsnamen in Kalenderreihenfolge.</summary>
    private static readonly string[] Monate =
    {
        "januar", "februar", "märz", "april", "mai", "juni", "juli", "august",
        "september", "oktober", "november", "dezember"
    };

    /// <summary>
    /// Returns 1 to 12, or 0 for an unknown word, since IndexOf gives -1; callers treat values
    /// below 1 as failure. Example: "Jänner" is lowered, mapped to "januar", found at index 0 and
    /// returned as 1.
    /// </summary>
    private static int MonatAusName(string name)
    {
        string n = name.ToLowerInvariant();
        n = n switch { "maerz" => "märz", "jänner" or "jaenner" => "januar", "feber" => "februar", _ => n };
        return Array.IndexOf(Monate, n) + 1;
    }

    /// <summary>
    /// Group 1 is a month name, group 2 a month number and group 3 the year. "Leistungszeitraum:
    /// 04/2025" fills groups 2 and 3, and "Liefermonat Juni 2025" fills groups 1 and 3.
    /// </summary>
    private static readonly Regex MonatRegex = new(
        Zeitraum + @"(?:" + Monatsname + @"\s+|(\d{1,2})\s*/\s*)(\d{4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Zeitraum im Satz: "Lieferungen im Monat November 2025" bzw.
    /// "Leistungen für 12/2025".
    /// </summary>
    private static readonly Regex SatzMonatRegex = new(
        @"\b(?:Lieferungen|Leistungen)(?:\s+und\s+(?:Lieferungen|Leistungen))?" +
        @"\s+(?:im|für\s+(?:den\s+)?|vom|des)(?:\s+Monats?)?" +
        @"\s+(?:(januar|jänner|jaenner|februar|feber|märz|maerz|april|mai|juni|juli|august|" +
        @"september|oktober|november|dezember)\s+|(\d{1,2})\s*/\s*)(\d{4})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the start month, group 2 the optional start year, group 3 the end month and group
    /// 4 the end year. This is the layout ParseMonatsBereich reads, shared with
    /// EingabeMonatsBereichRegex.
    /// </summary>
    private static readonly Regex MonatsBereichRegex = new(
        Zeitraum + Monatsname + @"(?:\s+(\d{4}))?" + Bis + Monatsname + @"\s+(\d{4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Alleinstehende Beschriftung "Leistungszeitraum" oder "Lieferperiode";
    /// der Wert steht in der Zeile darunter: "07.04.2025 - 14.04.2025".
    /// </summary>
    private static readonly Regex ZeitraumBeschriftung = new(
        @"^(?:Leistungs|Abrechnungs|Liefer)-?(?:zeitraum|periode)\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ZeitraumWert = new(
        @"^" + DatumAnfang + Bis + Datum,
        RegexOptions.Compiled);

    /// <summary>
    /// Hinweis im Rechnungstext, dass Lieferdatum und Rechnungsdatum übereinstimmen:
    /// "Lieferdatum entspricht dem Rechnungsdatum" oder "Das Leistungsdatum ist
    /// gleich dem Tag der Rechnungsstellung".
    /// </summary>
    private static readonly Regex HinweisLieferRegex = new(
        @"(?:liefer|leistungs)(?:[-\s]*(?:bzw\.|und|/|\+)\s*(?:liefer|leistungs))?[-\s]*(?:datum|zeitpunkt|tag)\b|" +
        @"zeitpunkt\s+der\s+(?:lieferung|leistung)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Invoice-date wording for IstLieferHinweis, including "Rechnungs-/Lieferscheindatum" and
    /// "Belegdatum".
    /// </summary>
    private static readonly Regex HinweisRechnungRegex = new(
        @"rechnungs(?:datum|[-\s]*/\s*lieferscheindatum)|datum\s+der\s+rechnung|" +
        @"tag\s+der\s+rechnungs(?:stellung|erstellung)|datum\s+des\s+(?:dokuments|belegs)|belegdatum",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Connecting word that states equality. A plain "=" counts as well.
    /// </summary>
    private static readonly Regex HinweisVerbRegex = new(
        @"entspricht|gleich|=|\bist\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Conditional wording ("falls"), references to a note ("der Vermerk") and anything with
    /// "monat" disqualify the whole text, even when a matching pair exists.
    /// </summary>
    private static readonly Regex HinweisAusschlussRegex = new(
        @"\bfalls\b|der\s+vermerk|\bmonat", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Tries every pair of a delivery phrase and an invoice phrase. A pair counts when it lies
    /// within 110 characters, contains no sentence end, and an equality verb occurs between up to
    /// 25 characters before the pair and its end. Example: "Lieferdatum entspricht Rechnungsdatum"
    /// spans 0 to 36 and the window starts at 0. "entspricht" is found, so the result is true.
    /// </summary>
    internal static bool IstLieferHinweis(string text)
    {
        if (HinweisAusschlussRegex.IsMatch(text))
        {
            return false;
        }

        // Abkürzungspunkte ("bzw.", "Nr.") sind keine Satzgrenzen.
        string normal = Regex.Replace(text, @"\b(bzw|ggf|evtl|bzgl|Nr)\.", "$1", RegexOptions.IgnoreCase);

        foreach (Match lieferung in HinweisLieferRegex.Matches(normal))
        {
            foreach (Match rechnung in HinweisRechnungRegex.Matches(normal))
            {
                int von = Math.Min(lieferung.Index, rechnung.Index);
                int bis = Math.Max(lieferung.Index + lieferung.Length, rechnung.Index + rechnung.Length);
                // Pairs too far apart or split by ".", "!" or "?" are skipped, but the remaining
                // pairs are still tried.
                if (bis - von > 110 || normal.Substring(von, bis - von).IndexOfAny(Satzzeichen) >= 0)
                {
                    continue;
                }

                // Das verbindende Verb ("ist", "entspricht") darf bis zu 25 Zeichen
                // davor stehen, jedoch nicht vor dem letzten Satzzeichen.
                int satzbeginn = Math.Max(0, von - 25);
                // The backward search starts one character before the span. When the last sentence
                // end lies inside the 25-character window, the window begins right after it.
                int vorher = normal.LastIndexOfAny(Satzzeichen, von > 0 ? von - 1 : 0);
                if (vorher >= satzbeginn)
                {
                    satzbeginn = vorher + 1;
                }

                if (HinweisVerbRegex.IsMatch(normal.Substring(satzbeginn, bis - satzbeginn)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Liest einen eingegebenen Zeitraum: "14.04.2025 bis 18.04.2025", "14.-18.04.2025",
    /// "04/2025", "Juni 2025" oder "Dezember 2025 - Januar 2026".
    /// </summary>
    public static (DateTime Von, DateTime Bis)? LeseZeitraum(string text)
    {
        // A null input becomes empty, so all three patterns fail and the result is null.
        text ??= string.Empty;

        // A day range anywhere in the text is tried first. "14.-18.04.2025" gives the groups "14."
        // and "18.04.2025", which ParseZeitraum turns into 14.04. to 18.04.2025.
        var m = ZeitraumImText.Match(text);
        if (m.Success)
        {
            return ParseZeitraum(m.Groups[1].Value, m.Groups[2].Value);
        }

        // Single month, anchored to the whole input. "04/2025" gives the number 4, and "Juni 2025"
        // resolves through MonatAusName.
        var monat = EingabeMonatRegex.Match(text);
        if (monat.Success)
        {
            int monatsnummer = monat.Groups[1].Value.Length > 0
                ? MonatAusName(monat.Groups[1].Value) : int.Parse(monat.Groups[2].Value, CultureInfo.InvariantCulture);
            // Month numbers such as "00" or "13" match the pattern and are rejected here.
            if (monatsnummer < 1 || monatsnummer > 12)
            {
                return null;
            }

            var beginn = new DateTime(int.Parse(monat.Groups[3].Value, CultureInfo.InvariantCulture), monatsnummer, 1);
            // The last day comes from the first of the next month minus one day, so February 2024
            // ends on 29.02.2024.
            return (beginn, beginn.AddMonths(1).AddDays(-1));
        }

        var bereich = EingabeMonatsBereichRegex.Match(text);
        return bereich.Success ? ParseMonatsBereich(bereich) : null;
    }

    /// <summary>
    /// Day range without a label. The lookbehind stops a match from starting inside a longer number
    /// such as "114.04.".
    /// </summary>
    private static readonly Regex ZeitraumImText = new(
        @"(?<![\d.])" + DatumAnfang + Bis + Datum, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex EingabeMonatRegex = new(
        @"^\s*(?:(januar|jänner|jaenner|februar|feber|märz|maerz|april|mai|juni|juli|august|"
        + @"september|oktober|november|dezember)\s+|(\d{1,2})\s*/\s*)(\d{4})\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex EingabeMonatsBereichRegex = new(
        @"^\s*(januar|jänner|jaenner|februar|feber|märz|maerz|april|mai|juni|juli|august|"
        + @"september|oktober|november|dezember)(?:\s+(\d{4}))?\s*(?:-|–|bis(?:\s+zum)?)\s*"
        + @"(januar|jänner|jaenner|februar|feber|märz|maerz|april|mai|juni|juli|august|"
        + @"september|oktober|november|dezember)\s+(\d{4})\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The end date is parsed first because a shortened start borrows from it. Example: "30.12."
    /// and "05.01.2026" give "30.12.2026", which is after the end, so the start moves to
    /// 30.12.2025. It returns null when either date does not parse through
    /// RechnungsExtraktor.ParseDatum or the start still lies after the end.
    /// </summary>
    private static (DateTime Von, DateTime Bis)? ParseZeitraum(string anfang, string ende)
    {
        DateTime bis;
        if (RechnungsExtraktor.ParseDatum(NormalisiereDatum(ende)) is DateTime b) bis = b;
        else return null;

        // Ein verkürzter Beginn ("14." oder "14.04.") übernimmt Monat und Jahr des Endes.
        string[] teile = anfang.TrimEnd('.').Split('.');
        // The trailing dot is trimmed before splitting, so "14." gives one part and "14.04." gives
        // two. A full start date keeps its own year after NormalisiereDatum.
        string voll = teile.Length switch
        {
            1 => string.Create(CultureInfo.InvariantCulture, $"{teile[0]}.{bis.Month:00}.{bis.Year}"),
            2 => string.Create(CultureInfo.InvariantCulture, $"{teile[0]}.{teile[1]}.{bis.Year}"),
            _ => NormalisiereDatum(anfang),
        };

        DateTime von;
        if (RechnungsExtraktor.ParseDatum(voll) is DateTime v) von = v;
        else return null;
        // The year shift applies only to a day.month start. A fully written start date after the
        // end makes the result null.
        if (teile.Length == 2 && von > bis)
        {
            // Dezember–Jänner: der Beginn liegt im Vorjahr des Endes.
            von = von.AddYears(-1);
        }

        return von <= bis ? (von, bis) : null;
    }

    /// <summary>
    /// Example: "Dezember - Januar 2026" gives months 12 and 1 without a start year, so the start
    /// falls in 2025 and the range is 01.12.2025 to 31.01.2026. "Dezember 2026 - Januar 2026" has a
    /// start after the end and gives null.
    /// </summary>
    private static (DateTime Von, DateTime Bis)? ParseMonatsBereich(Match m)
    {
        int von = MonatAusName(m.Groups[1].Value);
        int bis = MonatAusName(m.Groups[3].Value);
        if (von < 1 || bis < 1)
        {
            return null;
        }

        int jahrBis = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);
        // "Dezember - Januar 2026": ohne Jahr des Beginns liegt Von im Vorjahr des Endes.
        int jahrVon = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
            : von <= bis ? jahrBis : jahrBis - 1;
        var beginn = new DateTime(jahrVon, von, 1);
        var ende2 = new DateTime(jahrBis, bis, 1).AddMonths(1).AddDays(-1);
        return ende2 >= beginn ? (beginn, ende2) : null;
    }

    /// <summary>
    /// Looks for a word that is only a period label, then reads the next line. That line must be on
    /// the same page and lie below the label by more than zero and at most three label heights,
    /// with a minimum height of 6. Example: label height 10 allows a gap up to 30.
    /// </summary>
    private static (DateTime Von, DateTime Bis)? ZeitraumUnterBeschriftung(IReadOnlyList<List<TextWort>> zeilen)
    {
        for (int i = 0; i + 1 < zeilen.Count; i++)
        {
            var label = zeilen[i].FirstOrDefault(w => ZeitraumBeschriftung.IsMatch(w.Text.Trim()));
            if (label is null)
            {
                continue;
            }

            // Words of the following line are sorted left to right, so folge[0] is the leftmost
            // one and serves for the page and gap checks.
            var folge = zeilen[i + 1].Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .OrderBy(w => w.X).ToList();
            double max = Math.Max(label.Hoehe, 6.0);
            // Wertezeile darunter höchstens drei Zeilenhöhen entfernt.
            double luecke = folge.Count == 0 ? 0 : label.Y - folge[0].Y;
            if (folge.Count == 0 || folge[0].Seite != label.Seite || luecke <= 0 || luecke > max * 3)
            {
                continue;
            }

            // Wert am Beginn der Spalte, gegebenenfalls mit verkürztem Beginn
            // ("31.10. - 05.12.2022"); sonst eine Liste einzelner Tage.
            string folgeText = string.Join(" ", folge
                .Where(w => w.X >= label.X - 12).Select(w => w.Text.Trim()));
            // Only words starting at most 12 units left of the label are joined, which drops
            // values of columns further left. The range must stand at the start of that text.
            if (ZeitraumWert.Match(folgeText) is { Success: true } voll
                && ParseZeitraum(voll.Groups[1].Value, voll.Groups[2].Value) is var z1
                && z1.HasValue)
            {
                return (z1.Value.Von, z1.Value.Bis);
            }
            // If no range is found, a column of single dates under the label is tried. Failing
            // both, the search continues with later labels.
            if (TageUnterBeschriftung(zeilen, i + 1, label) is var t && t.HasValue)
            {
                return (t.Value.Von, t.Value.Bis);
            }
        }

        return null;
    }

    private static readonly Regex DatumsWert = new(
        @"^\d{1,2}\.\d{1,2}\.\d{2,4}$", RegexOptions.Compiled);

    /// <summary>
    /// Stehen unter der Beschriftung mindestens zwei Tagesdaten linksbündig
    /// untereinander, reicht der Zeitraum vom frühesten bis zum spätesten Tag.
    /// </summary>
    private static (DateTime Von, DateTime Bis)? TageUnterBeschriftung(
        IReadOnlyList<List<TextWort>> zeilen, int ab, TextWort label)
    {
        // Starts at the line after the label and collects consecutive lines whose leftmost word is
        // a parsable date within 12 units of the label's X on the same page. The first line that
        // fails ends the column.
        var tage = new List<DateTime>();
        for (int z = ab; z < zeilen.Count; z++)
        {
            var erstes = zeilen[z].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).FirstOrDefault();
            if (erstes is null || erstes.Seite != label.Seite || Math.Abs(erstes.X - label.X) > 12
                || !DatumsWert.IsMatch(erstes.Text.Trim())
                || RechnungsExtraktor.ParseDatum(NormalisiereDatum(erstes.Text.Trim())) is not DateTime datum)
            {
                break;
            }

            tage.Add(datum);
        }

        // A single date is not a range, so fewer than two collected dates give null. The order of
        // the dates in the column does not matter.
        return tage.Count >= 2 ? (tage.Min(), tage.Max()) : null;
    }

    /// <summary>
    /// The label must be the whole word, or two words joined with a space as WertUnterBeschriftung
    /// tries, with nothing else in it.
    /// </summary>
    private static readonly Regex KundenNummerBeschriftung = new(
        @"^(?:Kunden|Kd\.?)\s*-?\s*(?:Nr\.?|Nummer)\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BestellBeschriftung = new(
        @"^(?:Bestellnummer|Bestell\s*-?\s*Nr\.?|Bestellnr\.?)\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LieferdatumBeschriftung = new(
        @"^(?:Liefer|Leistungs)-?datum\s*:?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Value check for the layout fallback: starts alphanumeric, contains a digit, and uses only
    /// letters, digits, - / and dots.
    /// </summary>
    private static readonly Regex NummernWert = new(
        @"^(?=\S*\d)[A-Za-z0-9][A-Za-z0-9\-/.]*$", RegexOptions.Compiled);

    /// <summary>
    /// Wert unter einer Beschriftung: die Wertezeile liegt bis zu drei Zeilenhöhen
    /// darunter. Liegt sie kaum tiefer und folgt der Beschriftung kein weiteres Wort,
    /// steht der Wert rechts des Beschriftungsendes; sonst in der Spalte der
    /// Beschriftung bis zum Beginn der nächsten Überschrift.
    /// </summary>
    private static string WertUnterBeschriftung(IReadOnlyList<List<TextWort>> zeilen,
        Regex beschriftung, Regex wert, Func<string, bool> gilt = null)
    {
        // The last line is never a label line because it has no following line to hold a value.
        for (int i = 0; i + 1 < zeilen.Count; i++)
        {
            var oben = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
            for (int j = 0; j < oben.Count; j++)
            {
                int labelEnde = j;
                // A label split into two words is matched as "first second". labelEnde then points
                // at the second word, which both value cases use.
                if (!beschriftung.IsMatch(oben[j].Text.Trim()))
                {
                    // Die Beschriftung darf sich über zwei Wörter verteilen ("Bestell- Nr:").
                    if (j + 1 >= oben.Count || !beschriftung.IsMatch(oben[j].Text.Trim() + " " + oben[j + 1].Text.Trim()))
                    {
                        continue;
                    }

                    labelEnde = j + 1;
                }

                // Only the first word of the next line is used for the page and gap check. EinWert
                // sorts the words itself.
                var folge = zeilen[i + 1].Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
                if (folge.Count == 0 || folge[0].Seite != oben[j].Seite)
                {
                    continue;
                }

                // Labels shorter than 6 units are treated as 6 high, so tiny fonts still allow
                // some vertical gap.
                double max = Math.Max(oben[j].Hoehe, 6.0);
                double luecke = oben[j].Y - folge[0].Y;
                if (luecke <= 0 || luecke > max * 3)
                {
                    continue;
                }

                // Two cases exist. A value barely below the label (gap at most 0.8 heights) with
                // no word after the label is read to the right of the label. Otherwise it is read
                // in the label's column. Example: height 10 and gap 8 takes the right-side case,
                // while gap 20 takes the column case.
                if (luecke <= max * 0.8 && !oben.Skip(labelEnde + 1).Any())
                {
                    string links = EinWert(folge.Where(w => w.X > oben[labelEnde].X + oben[labelEnde].Breite).ToList(), wert);
                    // When gilt rejects a value, the search does not stop but moves on to the next
                    // matching label.
                    if (links is not null && (gilt is null || gilt(links)))
                    {
                        return links;
                    }
                }
                else
                {
                    // The column runs from 12 units left of the label to 2 units before the next
                    // heading. If the label is last in its line, it runs to 60 units past the
                    // label's end.
                    double von = oben[j].X - 12;
                    double bis = labelEnde + 1 < oben.Count ? oben[labelEnde + 1].X - 2
                        : oben[labelEnde].X + oben[labelEnde].Breite + 60;
                    string folgend = EinWert(folge.Where(w => w.X >= von && w.X < bis).ToList(), wert);
                    if (folgend is not null && (gilt is null || gilt(folgend)))
                    {
                        return folgend;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>Wert als die einzige linksbündige Wortgruppe in der Zeile.</summary>
    private static string EinWert(List<TextWort> woerter, Regex wert)
    {
        // Empty words are dropped before the leftmost word is tested against the value pattern.
        var sortiert = woerter.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        if (sortiert.Count == 0 || !wert.IsMatch(sortiert[0].Text.Trim()))
        {
            return null;
        }

        // Digit blocks printed apart are joined first. The comparison below then checks that every
        // word in the range was used, so any extra word, e.g. from a second column, makes the
        // value ambiguous and gives null.
        string gesamt = MitZiffernbloecken(sortiert, sortiert[0].Text.Trim());
        // Ein Wort weiter rechts (zweite Spalte) hebt die Eindeutigkeit auf.
        return gesamt.Split(' ').Length != sortiert.Count ? null : OhneSatzpunkt(gesamt);
    }

    /// <summary>
    /// One to six digits and nothing else.
    /// </summary>
    private static readonly Regex Ziffernblock = new(@"^\d{1,6}$", RegexOptions.Compiled);

    /// <summary>
    /// Eine Kundennummer wird oft als Ziffernblöcke ("0102", "0827") mit kleiner Lücke
    /// gedruckt. Folgt auf den gefundenen Wert ein Block in höchstens 0,6 Zeichenhöhen
    /// Abstand, gehört er zum Wert.
    /// </summary>
    internal static string MitZiffernbloecken(List<TextWort> zeile, string wert)
    {
        // Only a pure digit block is extended; a value like "K-4711" returns unchanged.
        if (!Ziffernblock.IsMatch(wert)) return wert;

        var sortiert = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        // The first word whose text equals the value is used. If the value was cut from inside a
        // longer word, nothing is found and the value is returned as is.
        int i = sortiert.FindIndex(w => w.Text.Trim() == wert);
        if (i < 0) return wert;

        while (i + 1 < sortiert.Count)
        {
            TextWort links = sortiert[i];
            TextWort rechts = sortiert[i + 1];
            double luecke = rechts.X - (links.X + links.Breite);
            // A following block is taken only if it has at least two digits and sits at a gap
            // between 0 and 0.6 times the larger height. Example: height 10 allows gaps up to 6.
            if (!Ziffernblock.IsMatch(rechts.Text.Trim())
                || rechts.Text.Trim().Length < 2 || luecke < 0
                || luecke > Math.Max(links.Hoehe, rechts.Hoehe) * 0.6)
            {
                break;
            }

            wert += " " + rechts.Text.Trim();
            i++;
        }

        return wert;
    }

    /// <summary>
    /// Satzpunkt ohne Wortabstand nach einer Ziffer, z. B. "50466259." → "50466259".
    /// </summary>
    internal static string OhneSatzpunkt(string wert)
    {
        // "50466259." loses its dot, while "A." and a lone "." stay unchanged because a digit must
        // precede the dot.
        return wert.Length > 1 && wert[^1] == '.' && char.IsDigit(wert[^2])
            ? wert[..^1]
            : wert;
    }

    /// <summary>
    /// Wert nur bis zum Ende der eigenen Spalte, ohne die rechts danebenstehende
    /// Angabe einer anderen Spalte.
    /// </summary>
    private static string BisSpaltenende(List<TextWort> zeile, string wert)
    {
        // Whitespace is collapsed so that the first token can be compared with single words.
        string normalisiert = Regex.Replace(wert, @"\s+", " ").Trim();
        var sortiert = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        string erstes = normalisiert.Split(' ')[0];
        // The value's first token is looked up as a whole word. If it only appears inside a longer
        // word, the normalised value is returned without cutting.
        int i = sortiert.FindIndex(w => w.Text.Trim() == erstes);
        if (i < 0)
        {
            return normalisiert;
        }

        var teile = new List<string> { sortiert[i].Text.Trim() };
        for (int j = i + 1; j < sortiert.Count; j++)
        {
            var vorheriges = sortiert[j - 1];
            string dieses = sortiert[j].Text.Trim();
            // Words are added until a gap exceeds the larger of 25 and 2.5 word heights, or a word
            // ends with a colon and thus starts the next label. Example: height 8 gives a
            // threshold of 25, height 12 gives 30.
            if (sortiert[j].X - (vorheriges.X + vorheriges.Breite)
                    > Math.Max(25, vorheriges.Hoehe * 2.5)
                || dieses.EndsWith(':'))
            {
                break;
            }

            teile.Add(dieses);
        }

        return string.Join(" ", teile);
    }

    /// <summary>
    /// Detects a date that continues into a range, as in "Lieferdatum 01.05.2025 - 05.05.2025", so
    /// that it is not taken as a single delivery date.
    /// </summary>
    private static readonly Regex ZeitraumFortsetzungRegex = new(
        @"^\s*(?:-|–|bis)\s*\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// "Lieferung 01.05.2025" matches, but "Lieferung: 01.05.2025" and "Lieferungsdatum" do not.
    /// </summary>
    private static readonly Regex BlosseLieferungRegex = new(
        @"^Lieferung(?![a-zäöüß])(?!\s*:)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// "Lieferung" ohne Doppelpunkt und ohne Wortfortsetzung ist keine Beschriftung
    /// eines Lieferdatums.
    /// </summary>
    private static bool IstBlosseLieferung(string treffer) => BlosseLieferungRegex.IsMatch(treffer);

    /// <summary>
    /// Wording about terms, validity, offers, payment, warranty, notice or discounts. Near such
    /// wording a date range is not a service period.
    /// </summary>
    private static readonly Regex ZeitraumAusschlussRegex = new(
        @"laufzeit|g(?:ü|ue)ltig|angebot|zahlbar|zahlung|garantie|gew(?:ä|ae)hrleistung|" +
        @"k(?:ü|ue)ndig|frist|skonto", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Gefundene Kopfdaten; null, wenn ein Wert nicht im Dokument steht.</summary>
    public sealed class Ergebnis
    {
        /// <summary>
        /// Every value stays null when not found, and the flags default to false.
        /// </summary>
        public string KundenNummer { get; init; }
        /// <summary>
        /// True only when the customer number came from the layout fallback under a column heading
        /// rather than from "Kunden-Nr." in running text.
        /// </summary>
        public bool KundenNummerUnterBeschriftung { get; init; }
        public DateTime? LieferDatum { get; init; }
        public DateTime? LeistungVon { get; init; }
        public DateTime? LeistungBis { get; init; }
        /// <summary>
        /// True when the period was taken from a range shared by all item rows because no header
        /// date of any kind was found.
        /// </summary>
        public bool LeistungAusPositionen { get; init; }
        /// <summary>
        /// The matched sentence with collapsed whitespace, set only when the period came from
        /// SatzMonatRegex.
        /// </summary>
        public string LeistungAusSatz { get; init; }
        public string BestellReferenz { get; init; }
        public string AuftragsNummer { get; init; }
        public string VertragsReferenz { get; init; }
        public string ProjektReferenz { get; init; }
        /// <summary>Lieferscheinnummer, wenn im Dokument genau eine gefunden wurde.</summary>
        public string LieferscheinNummer { get; init; }
        /// <summary>Kostenstelle des Vorgangs (nicht der Positionsbezeichnung).</summary>
        public string Kostenstelle { get; init; }
        /// <summary>
        /// Set from IstLieferHinweis independently of LieferDatum, which may still hold a value.
        /// </summary>
        public bool LieferdatumIstRechnungsdatum { get; init; }
    }

    public static Ergebnis Erkenne(IReadOnlyList<List<TextWort>> zeilen,
        IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen = null)
    {
        // The first item row is the one on the lowest page number with the largest Y, which the
        // header test treats as the top.
        RechnungsExtraktor.PositionsZeile ersteZeile = positionen is { Count: > 0 }
            ? positionen.OrderBy(p => p.Seite).ThenByDescending(p => p.Y).First()
            : null;

        // Zeile des Rechnungskopfs: auf der ersten Seite und oberhalb der ersten Positionszeile.
        bool VorBeschriftungszeile(List<TextWort> zeile)
        {
            // A header line needs at least one word, a page number of 1 or less, and every word
            // more than Toleranz above the first item row, or it must lie on an earlier page.
            return zeile.Count > 0 && zeile[0].Seite <= 1
                && (ersteZeile is null || zeile[0].Seite < ersteZeile.Seite
                    || zeile.All(w => w.Y > ersteZeile.Y + Toleranz));
        }

        // A line is in the item table when all its words share a position's page and lie between
        // Toleranz above and Positionshoehe plus Toleranz below that row's Y. Example: a row at Y
        // 500 covers 504 down to 480.
        bool inPositionsTabelle(List<TextWort> zeile)
            => positionen is not null && positionen.Any(p => zeile.Count > 0
               && zeile.All(w => w.Seite == p.Seite
                   && w.Y <= p.Y + Toleranz && w.Y >= p.Y - Positionshoehe - Toleranz));

        // Each variable keeps its first hit in line order. Later matches never overwrite it, and
        // the delivery-date candidates stay separate until the final choice.
        string bestellReferenz = null;
        string bestellNummer = null;
        string bestellungsReferenz = null;
        DateTime? leistungVon = null;
        DateTime? leistungBis = null;
        string kundenNummer = null;
        // leistung takes any delivery-date match outside the item table. lieferBelegDatum excludes
        // a bare "Lieferung" and dates that begin a range.
        DateTime? leistung = null;
        DateTime? lieferBelegDatum = null;
        DateTime? berichtDatum = null;
        DateTime? lsDatum = null;
        string auftragsNummer = null;
        string vertragsReferenz = null;
        string projektReferenz = null;
        bool lieferHinweis = false;
        // Case-insensitive set, so "LS-4711" and "ls-4711" count as one number.
        var lieferscheinNummern = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string kostenstelle = null;
        for (int zeilenIndex = 0; zeilenIndex < zeilen.Count; zeilenIndex++)
        {
            var zeile = zeilen[zeilenIndex];
            // Words are joined with single spaces, so every pattern below works on one line's text
            // regardless of how far apart the words are.
            string text = string.Join(" ", zeile.Select(w => w.Text));
            bool inPosition = inPositionsTabelle(zeile);

            // Mehrere verschiedene Lieferscheinnummern machen die Angabe mehrdeutig.
            foreach (Match ls in LieferscheinNummerRegex.Matches(text))
            {
                // A number needs at least three characters and three digits and must not begin
                // like a date. "LS 06.05.2025" yields "06.05.2025", which is rejected.
                string nummer = ls.Groups[1].Value.TrimEnd('.', ',', '/');
                if (nummer.Length >= 3 && nummer.Count(char.IsDigit) >= 3
                    && !Regex.IsMatch(nummer, @"^\d{1,2}\.\d{1,2}\."))
                {
                    lieferscheinNummern.Add(nummer);
                }
            }

            // Der erste Fundort der Kostenstelle zählt.
            if (kostenstelle is null && KostenstelleRegex.Match(text) is { Success: true } kos
                && kos.Groups[1].Value.Any(char.IsDigit))
            {
                // Only values containing a digit qualify, and trailing dots and commas are
                // removed.
                kostenstelle = kos.Groups[1].Value.TrimEnd('.', ',');
            }

            // Once found, the hint is not searched again. Otherwise the line is tested together
            // with the next line's text.
            if (!lieferHinweis)
            {
                // Der Hinweis kann in die Folgezeile umbrechen.
                lieferHinweis = IstLieferHinweis(zeilenIndex + 1 < zeilen.Count
                    ? text + " " + string.Join(" ", zeilen[zeilenIndex + 1].Select(w => w.Text))
                    : text);
            }

            // Ein bloßes "Zeitraum" zählt nicht in Positionszeilen und nicht neben
            // Laufzeiten, Fristen oder Zahlungsangaben.
            bool Zaehlt(Match treffer) => !treffer.Value.StartsWith("Zeitraum", StringComparison.OrdinalIgnoreCase)
               || !inPosition && !ZeitraumAusschlussRegex.IsMatch(text);
            // Not limited to header lines; the first order-number label anywhere in the document
            // counts.
            if (bestellNummer is null && BestellNummerRegex.Match(text) is { Success: true } ab)
            {
                bestellNummer = OhneDatum(
                    BisSpaltenende(zeile, ab.Groups[1].Value).TrimEnd(','));
            }

            // The sentence form is read only in header lines, because similar wording below the
            // items often names other orders.
            if (bestellungsReferenz is null && !inPosition && VorBeschriftungszeile(zeile))
            {
                bestellungsReferenz = BestellungsReferenz(text);
            }
            if (vertragsReferenz is null && VertragRegex.Match(text) is { Success: true } vr)
            {
                vertragsReferenz = OhneSatzpunkt(BisSpaltenende(zeile, vr.Groups[1].Value));
            }

            if (projektReferenz is null && ProjektRegex.Match(text) is { Success: true } pr)
            {
                projektReferenz = pr.Groups[1].Value.TrimEnd('.', ',');
            }

            // AuftragsNummer nur bei Nummern mit Ziffer.
            if (auftragsNummer is null && AuftragRegex.Match(text) is { Success: true } ar
                && ar.Groups[1].Value.Any(char.IsDigit))
            {
                // Whitespace is trimmed, but the value is not cut at the column end.
                auftragsNummer = ar.Groups[1].Value.Trim();
            }

            if (kundenNummer is null && KundenNummerRegex.Match(text) is { Success: true } kn)
            {
                // Digit blocks printed apart ("0102 0827") are rejoined from word positions before
                // a final dot is removed.
                kundenNummer = OhneSatzpunkt(MitZiffernbloecken(zeile, kn.Groups[1].Value.Trim()));
            }

            // leistung accepts every delivery-date match. The stricter lieferBelegDatum below is
            // the only one used once a period exists.
            if (leistung is null && !inPosition && LieferungRegex.Match(text) is { Success: true } lr
                && RechnungsExtraktor.ParseDatum(NormalisiereDatum(lr.Groups[1].Value)) is DateTime l)
            {
                leistung = l;
            }

            // The continuation check runs on the text right after the match, so "Lieferdatum
            // 01.05. - 05.05.2025" does not give a single date.
            if (lieferBelegDatum is null && !inPosition && LieferungRegex.Match(text) is { Success: true } liefe
                && !IstBlosseLieferung(liefe.Value)
                && !ZeitraumFortsetzungRegex.IsMatch(text.AsSpan(liefe.Index + liefe.Length))
                && RechnungsExtraktor.ParseDatum(NormalisiereDatum(liefe.Groups[1].Value)) is DateTime d2)
            {
                lieferBelegDatum = d2;
            }

            // Work and service report dates serve only as a fallback for the delivery date when no
            // period exists.
            if (berichtDatum is null && !inPosition && BerichtRegex.Match(text) is { Success: true } br
                && RechnungsExtraktor.ParseDatum(NormalisiereDatum(br.Groups[1].Value)) is DateTime d3)
            {
                berichtDatum = d3;
            }

            // The delivery note date is the last fallback for the delivery date.
            if (lsDatum is null && !inPosition && LieferscheinRegex.Match(text) is { Success: true } lsTreffer
                && RechnungsExtraktor.ParseDatum(NormalisiereDatum(lsTreffer.Groups[1].Value)) is DateTime d4)
            {
                lsDatum = d4;
            }

            // Nur die erste erkannte Zeitraum-Angabe zählt.
            if (leistungVon is null)
            {
                // The forms are tried in a fixed order per line: day range, month range, year
                // only, and single month. The first that yields a value in the first qualifying
                // line wins.
                if (ZeitraumRegex.Match(text) is { Success: true } zm && Zaehlt(zm)
                    && ParseZeitraum(zm.Groups[1].Value, zm.Groups[2].Value) is { } zr)
                {
                    leistungVon = zr.Von;
                    leistungBis = zr.Bis;
                }
                else if (MonatsBereichRegex.Match(text) is { Success: true } bm && Zaehlt(bm)
                         && ParseMonatsBereich(bm) is { } bereich)
                {
                    leistungVon = bereich.Von;
                    leistungBis = bereich.Bis;
                }
                else if (JahrRegex.Match(text) is { Success: true } jm
                         && !jm.Value.StartsWith("Zeitraum", StringComparison.OrdinalIgnoreCase))
                {
                    // "Ausführungsdatum 2025": nur die Jahreszahl statt eines Datums.
                    int jahr = int.Parse(jm.Groups[1].Value, CultureInfo.InvariantCulture);
                    // Only the year is given, so the period spans the whole calendar year.
                    leistungVon = new DateTime(jahr, 1, 1);
                    leistungBis = new DateTime(jahr, 12, 31);
                }
                else if (MonatRegex.Match(text) is { Success: true } mm && Zaehlt(mm))
                {
                    // "04/2025" bzw. "Juni 2025": genau ein Kalendermonat.
                    string monatsname = mm.Groups[1].Value;
                    // Example: "Liefermonat 12/2025" gives 12 and 2025, so the period is
                    // 01.12.2025 to 31.12.2025. A number outside 1 to 12 leaves the period empty
                    // and later lines may fill it.
                    int zahl = monatsname.Length > 0
                        ? MonatAusName(monatsname) : int.Parse(mm.Groups[2].Value, CultureInfo.InvariantCulture);
                    int jahr = int.Parse(mm.Groups[3].Value, CultureInfo.InvariantCulture);
                    if (zahl is >= 1 and <= 12)
                    {
                        leistungVon = new DateTime(jahr, zahl, 1);
                        leistungBis = leistungVon.Value.AddMonths(1).AddDays(-1);
                    }
                }
            }

            // The line-based order forms are tried in every line, including the item table, until
            // one yields a usable reference.
            if (bestellReferenz is null)
            {
                Match bestellung = BestellRegex.Match(text);
                if (!bestellung.Success)
                {
                    bestellung = BestellGruppeRegex.Match(text);
                }

                if (bestellung.Success)
                {
                    // OhneDatum strips a trailing date, and placeholder answers such as "ohne" or
                    // "-" are not taken as references.
                    string referenz = OhneDatum(bestellung.Groups[1].Value);
                    if (referenz is not null && !BestellReferenzPlatzhalter.Contains(referenz))
                    {
                        bestellReferenz = referenz;
                    }
                }
            }
        }

        // Wenn ein Wert nicht im Text steht, wird er unter der Spaltenüberschrift
        // ("Kd.-Nr.  Bestellnummer  Lieferdatum") in der darunterstehenden Zeile gesucht.
        bool kundenNummerUnterBeschriftung = false;
        // The layout value is accepted only if KopfAngaben.IstKeinWert rejects it as a non-value.
        // In that case the flag records where it came from.
        if (kundenNummer is null
            && WertUnterBeschriftung(zeilen, KundenNummerBeschriftung, NummernWert,
                w => !KopfAngaben.IstKeinWert(w)) is { } unter)
        {
            kundenNummer = unter;
            kundenNummerUnterBeschriftung = true;
        }
        // A null from the lookup passes through OhneDatum as null, so the order number stays
        // unset.
        bestellNummer ??= OhneDatum(WertUnterBeschriftung(
            zeilen, BestellBeschriftung, NummernWert));
        // A date under a delivery-date heading serves as both candidates, so it counts with or
        // without a period.
        if (leistung is null && WertUnterBeschriftung(
                zeilen, LieferdatumBeschriftung, DatumsWert) is { } beschriftetesDatum
            && RechnungsExtraktor.ParseDatum(NormalisiereDatum(beschriftetesDatum)) is DateTime dBeschriftet)
        {
            lieferBelegDatum = dBeschriftet;
            leistung = lieferBelegDatum;
        }

        // The label-with-value-below layout is tried only when no period was found in the text.
        if (leistungVon is null && ZeitraumUnterBeschriftung(zeilen) is { } unterBeschriftung)
        {
            leistungVon = unterBeschriftung.Von;
            leistungBis = unterBeschriftung.Bis;
        }

        // Ohne jede Datumsangabe im Kopf gilt ein einheitlicher Zeitraum der Positionen.
        bool zeitraumAusPositionen = false;
        string lieferZeitraumAusSatz = null;
        // Any delivery, report or delivery note date found earlier blocks the item-row period.
        if (leistungVon is null && leistung is null && berichtDatum is null && lsDatum is null
            && EinheitlicherPositionsZeitraum(zeilen, positionen) is { } aus)
        {
            leistungVon = aus.Von;
            leistungBis = aus.Bis;
            zeitraumAusPositionen = true;
        }

        // Only lines outside the item table are searched. The first sentence with a valid month
        // ends the search.
        if (leistungVon is null)
        {
            // Leistungszeitraum im Fließtext ("Lieferungen im Monat 05/2025") außerhalb der Positionen.
            foreach (var zeile in zeilen.Where(z => !inPositionsTabelle(z)))
            {
                string text = string.Join(" ", zeile.Select(w => w.Text));
                if (SatzMonatRegex.Match(text) is { Success: true } sm)
                {
                    // The month comes from group 1 or group 2, and group 3 is the year. For
                    // example, "Leistungen für 12/2025" gives 01.12. to 31.12.2025.
                    int monatsnummer = sm.Groups[1].Value.Length > 0
                        ? MonatAusName(sm.Groups[1].Value)
                        : int.Parse(sm.Groups[2].Value, CultureInfo.InvariantCulture);
                    if (monatsnummer is >= 1 and <= 12)
                    {
                        leistungVon = new DateTime(int.Parse(sm.Groups[3].Value, CultureInfo.InvariantCulture), monatsnummer, 1);
                        leistungBis = leistungVon.Value.AddMonths(1).AddDays(-1);
                        lieferZeitraumAusSatz = Regex.Replace(sm.Value, @"\s+", " ");
                        break;
                    }
                }
            }
        }
        // Mit Leistungszeitraum zählt nur ein eigenständiges Lieferdatum; sonst das
        // Liefer-, Berichts- oder Lieferscheindatum.
        DateTime? lieferDatum = leistungVon is null ? leistung ?? berichtDatum ?? lsDatum : lieferBelegDatum;
        // BestellReferenz prefers the line-based order forms, then the labelled order number, then
        // the sentence form. Example for the date choice: "Lieferzeitraum 01.05.2025 - 05.05.2025"
        // together with "Lieferung 03.05.2025" sets a period, and the bare "Lieferung" leaves
        // lieferBelegDatum empty, so LieferDatum is null.
        return new Ergebnis
        {
            KundenNummer = kundenNummer,
            KundenNummerUnterBeschriftung = kundenNummerUnterBeschriftung,
            LieferDatum = lieferDatum,
            LeistungVon = leistungVon,
            LeistungBis = leistungBis,
            LeistungAusPositionen = zeitraumAusPositionen,
            LeistungAusSatz = lieferZeitraumAusSatz,
            BestellReferenz = bestellReferenz ?? bestellNummer ?? bestellungsReferenz,
            AuftragsNummer = auftragsNummer,
            VertragsReferenz = vertragsReferenz,
            ProjektReferenz = projektReferenz,
            LieferscheinNummer = lieferscheinNummern.Count == 1 ? lieferscheinNummern.First() : null,
            Kostenstelle = kostenstelle,
            LieferdatumIstRechnungsdatum = lieferHinweis,
        };
    }
    /// <summary>
    /// Ein einheitlicher Zeitraum in der Positionstabelle gilt als Leistungszeitraum,
    /// wenn kein abweichender Zeitraum vorkommt und jede Position in ihrem Bereich
    /// eine Zeile mit diesem Zeitraum trägt.
    /// </summary>
    private static (DateTime Von, DateTime Bis)? EinheitlicherPositionsZeitraum(
        IReadOnlyList<List<TextWort>> zeilen, IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen)
    {
        // Without position rows there is no table to compare, so the result is null.
        if (positionen is null || positionen.Count == 0)
        {
            return null;
        }

        (DateTime Von, DateTime Bis)? zeitraum = null;
        // Collects every line holding the range. Each one later has to fall into a position's
        // band.
        var kennzeichnendeZeilen = new List<List<TextWort>>();
        foreach (var zeile in zeilen)
        {
            string text = string.Join(" ", zeile.Select(w => w.Text));
            // Every full range in every line counts, header lines included. Any second, different
            // range makes the table non-uniform.
            foreach (Match m in FreierZeitraumRegex.Matches(text))
            {
                // Ranges that fail ParseZeitraum, e.g. with the start after the end, are ignored
                // rather than treated as different.
                if (ParseZeitraum(m.Groups[1].Value, m.Groups[2].Value) is not (DateTime von, DateTime bis))
                {
                    continue;
                }

                if (zeitraum is { } erster && (erster.Von != von || erster.Bis != bis))
                {
                    return null;
                }

                // Laufzeiten, Fristen und Zahlungsziele sind kein Leistungszeitraum.
                if (ZeitraumAusschlussRegex.IsMatch(text))
                {
                    return null;
                }

                // The same range may appear in many lines; each such line is added as a marker.
                zeitraum = (von, bis);
                if (zeile.Count > 0)
                {
                    kennzeichnendeZeilen.Add(zeile);
                }
            }
        }

        // If no line carries a full range, the positions cannot share one.
        if (zeitraum is null)
        {
            return null;
        }

        // Zwischen einer Position und der nächsten muss eine Zeile mit dem Zeitraum stehen.
        foreach (var seite in positionen.GroupBy(p => p.Seite))
        {
            // Positions of a page are sorted from top to bottom. Each owns the band from its own Y
            // plus Toleranz down to the next position's Y plus Toleranz, and the last one down to
            // its Y minus 48. Example: rows at 700 and 650 give bands (654, 704] and (602, 654].
            var zeilenhoehen = seite.OrderByDescending(p => p.Y).ToList();
            for (int z = 0; z < zeilenhoehen.Count; z++)
            {
                double oben = zeilenhoehen[z].Y + Toleranz;
                double unten = z + 1 < zeilenhoehen.Count ? zeilenhoehen[z + 1].Y + Toleranz : zeilenhoehen[z].Y - 48;
                // A marker line must be on that page with every word inside the band. A single
                // band without one rejects the whole period.
                if (!kennzeichnendeZeilen.Any(k => k[0].Seite == seite.Key
                        && k.All(w => w.Y <= oben && w.Y > unten)))
                {
                    return null;
                }
            }
        }

        return zeitraum;
    }

    /// <summary>
    /// Example: "15.09.25" becomes "15.09.2025". "15.09.2025" and shortened forms like "14." stay
    /// unchanged because their year part is not two digits long.
    /// </summary>
    private static string NormalisiereDatum(string datum)
    {
        // Zweistellige Jahreszahl ("15.09.25") wird um "20" ergänzt.
        string[] teile = datum.Split('.');
        return teile.Length == 3 && teile[2].Length == 2 ? $"{teile[0]}.{teile[1]}.20{teile[2]}" : datum;
    }
}
