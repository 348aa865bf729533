/*
 * Holds the regular expressions and constants the invoice extractor uses to recognise pieces of
 * invoice text. They cover money amounts, dates, tax rates, address and contact lines, table
 * headers, position numbers, and totals or payment wording, mostly in German with some English,
 * French and Dutch month names. Three small helpers turn word lists into plain or digit-masked
 * strings. All fields are static readonly, built once when the type initialises and then shared.
 * Many patterns are anchored with ^ and $ to test one token or a whole line; others, such as
 * GeldRegex, DatumRegex and UStSatzRegex, search inside longer text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
    /// <summary>
    /// Finds German amounts with exactly two decimals after a comma, either dot-grouped or plain.
    /// The lookbehind stops a match from starting inside a number or right after a dot, so "Summe
    /// -1.234,56 EUR" yields "-1.234,56".
    /// </summary>
    private static readonly Regex GeldRegex = new(@"(?<![\d.])-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}", RegexOptions.Compiled);
    /// <summary>
    /// Anchored US form with comma grouping and a dot before two decimals, e.g. "1,234.56".
    /// </summary>
    private static readonly Regex GeldRegexUs = new(@"^-?\d{1,3}(?:,\d{3})*\.\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Unit prices with three or four decimals, e.g. "12,500" or "1.234,5678".
    /// </summary>
    private static readonly Regex PreisMitVierStellen = new(@"^-?\d{1,3}(?:\.\d{3})*,\d{3,4}$", RegexOptions.Compiled);
    /// <summary>
    /// Numeric dates (d.m.yy or yyyy, ISO, d/m/yyyy) or dates with a month name before or after the
    /// day, or as d-Mon-yyyy. Only the month words ignore case. The trailing lookahead rejects
    /// dates followed by more digits: in "01.02.20245" neither the four-digit nor the two-digit
    /// year can end the match.
    /// </summary>
    private static readonly Regex DatumRegex = new(
        @"(?<!\d)(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}" +
        @"|\d{1,2}\.?\s+(?i:jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?)\.?,?\s+\d{4}" +
        @"|(?i:jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?)\.?\s+\d{1,2}\s*,?\s+\d{4}" +
        @"|\d{1,2}-(?i:jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?)-\d{4})(?!\d|\.\d)", RegexOptions.Compiled);
    /// <summary>
    /// Splits a month-name date into groups 1 to 3 (day, month word, year) or 4 to 6 (month word,
    /// day, year). "3. März 2024" gives "3", "März", "2024"; "March 3, 2024" fills groups 4 to 6.
    /// </summary>
    private static readonly Regex MonatNameDatum = new(
        @"^(?:(\d{1,2})(?:\.?\s+|-)(\p{L}+)(?:\.?,?\s+|-)(\d{4})" +
        @"|(\p{L}+)\.?\s+(\d{1,2})\s*,?\s+(\d{4}))$", RegexOptions.Compiled);
    /// <summary>
    /// Exact formats for the numeric date forms; "d" and "M" accept one or two digits. Two-digit
    /// years are left to KurzesJahr.
    /// </summary>
    private static readonly string[] DatumFormate = { "d.M.yyyy", "yyyy-MM-dd", "d/M/yyyy" };
    /// <summary>
    /// Captures day, month and two-digit year separately.
    /// </summary>
    private static readonly Regex KurzesJahr = new(@"^(\d{1,2})\.(\d{1,2})\.(\d{2})$", RegexOptions.Compiled);
    internal static readonly TimeSpan MusterZeitlimit = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Captures a rate of one or two digits, optionally with up to two decimals, before "%". "7,5
    /// %" gives "7,5"; in "1.19%" and "119%" the lookbehinds refuse to start at "19".
    /// </summary>
    private static readonly Regex UStSatzRegex = new(@"(?<!\d)(?<!\d[.,])(\d{1,2}(?:,\d{1,2})?)\s*%", RegexOptions.Compiled);

    private static readonly Regex KontaktZeile = new(@"^\s*(tel\.?|telefon|fon|fax|telefax|e-?mail|mail)\s*:?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex BezugsWort = new(@"^(bezug|bezüglich|betreff|betr\.?|betrifft|referenz|ref\.?|zu|zur|zum|unserer|unsere|ihrer|ihre|storno|storniert|ursprungs\p{L}*|original\p{L}*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex FremdesWortImRaster = new(@"seite|page|tel|fax|mobil|str\.|stra(?:ß|ss)e|weg\b|platz\b|e-?mail|www|@", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NettoZeileLabel = new(@"^(netto|nettobetrag|nettowert|positionsnetto|netto-?betrag)[:]?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Discount percentages, allowing a hyphen before the sign as in "10-%"; group 1 holds the
    /// number.
    /// </summary>
    private static readonly Regex RabattSatz = new(@"(?<![\d,.])(\d{1,2}(?:,\d{1,3})?)-?\s*%", RegexOptions.CultureInvariant);
    private static readonly Regex RabattZeileLabel = new(@"rabatt|nachlass|abzug|discount", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ZuschlagZeileLabel = new(@"zuschl|aufschlag|aufpreis", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex AnredeZeile = new(@"^(herrn?|frau|firma|an|herrn?\s+und\s+frau|frau\s+und\s+herrn?|herrn?\s*/\s*frau|frau\s*/\s*herrn?|eheleute)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Several prefixes require trailing whitespace, so "Herrn Meier" matches while a word merely
    /// starting with "Herrn" does not.
    /// </summary>
    private static readonly Regex ZuHaenden = new(@"^(z\.\s*hd\.?|z\.\s*h\.\s|zu\s+händen|attn\.?|c/o|t\.\s?a\.\s?v\.?\s|ansprechpartner|herrn?\s|frau\s|inh\.?:?\s|inhaber(in)?:?\s)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Three branches: a leading department keyword, a first word ending in an office term such as
    /// "Buchhaltung", or a "Herr"/"Frau" name after a slash, comma or dash.
    /// </summary>
    private static readonly Regex AbteilungZeile = new(@"^(abt\.|abteilung\s|fachbereich\s|referat\s|dezernat\s|objekt\s|kostenstelle\s|projekt\s|niederlassung\s|filiale\s)|^\p{L}*(amt|abteilung|buchhaltung|verwaltung|stelle|einkauf|versand|wareneingang|rechnungseingang|abrechnung)\b|[/,–-]\s*(herrn?|frau)\s+\p{Lu}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// (?!\w) ends the form at a word end, so in "Muster GmbH &amp; Co. KG" the match is "GmbH".
    /// </summary>
    private static readonly Regex Rechtsform = new(@"\b(g?gmbh|mbh|ag|kg|ohg|gbr|ug|e\.\s?k\.|e\.\s?kfm\.|e\.\s?v\.|ltd\.?|inc\.?|se|kgaa|b\.\s?v\.|n\.\s?v\.|sarl|s\.\s?a\.\s?r\.\s?l\.|s\.\s?r\.\s?l\.|a/s|partg(mbb)?|mbb)(?!\w)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Two to four capitalised words or initials, optionally comma separated, such as "Meier, Anna"
    /// or "Anna B. Meier".
    /// </summary>
    private static readonly Regex Personenname = new(@"^\p{Lu}[\p{L}'-]+(,?\s(?:\p{Lu}[\p{L}'-]+|\p{Lu}\.)){1,3}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Strips a short label ending in a colon plus an optional number, or "bestellt von" with an
    /// optional bracketed number.
    /// </summary>
    private static readonly Regex NamensPraefix = new(@"^(?:[\p{L}][\p{L} .-]{0,28}:\s*\d*\s*|bestellt\s+von\s*(?:\(\d+\))?\s*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex GlnVorn = new(@"^(?:GLN|ILN)\s*:?\s*\d{13}\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex SchraegAnrede = new(@"^(?:herrn?\s*/\s*frau|frau\s*/\s*herrn?)\s+(?=\S)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookahead keeps the remaining text out of the match and demands that something follows,
    /// so a bare "Firma" is not matched.
    /// </summary>
    private static readonly Regex AnredeVorFirma = new(@"^(?:firma|herrn?|frau)\s+(?=.*\S)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex AbsenderMerkmal = new(@"\b(tel\.?|telefon|fon|fax|telefax|e-?mail|www\.|internet|hrb|hra|amtsgericht|registergericht|geschäftsführer\p{L}*|iban|bic|swift|steuer-?nr\.?|ust-?id\p{L}*\.?)\b|@", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex EmpfaengerBeschriftung = new(@"^(auftraggeber|besteller|warenempfänger|rechnungsempfänger|empfänger|(liefer|rechnungs|versand)[\s-]?(anschrift|adresse))\s*:?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex KontaktAnfang = new(@"^\s*(tel\.?|telefon|fon|fax|telefax|e-?mail|ust-?id\p{L}*|www\.)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Single tokens that link parts of a legal form, such as "&amp;", "Co." or the words of
    /// "Gesellschaft mit beschränkter Haftung".
    /// </summary>
    private static readonly Regex RechtsformZusatz = new(@"^(?:&|\+|und|co\.?|cie\.?|gesellschaft|partnerschaft(?:sgesellschaft)?|mit|beschränkter|haftung)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NamensWort = new(@"^[\p{L}.&'-]+$", RegexOptions.CultureInvariant);
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private static readonly Regex Leerraum = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches a leading run of words each followed by a space, or a trailing run of words. In
    /// "Summe netto 1.234,56 EUR" it finds "Summe netto " and " EUR", leaving "1.234,56" between
    /// them.
    /// </summary>
    private static readonly Regex WoerterAmRand = new(@"^(?:\p{L}[\p{L}.:/]*\s)+|(?:\s?\p{L}[\p{L}.]*)+$", RegexOptions.Compiled);
    private static readonly Regex WoerterDavor = new(@"^(?:\p{L}[\p{L}.:/]*\s)+", RegexOptions.Compiled);
    /// <summary>
    /// True when text ends in a count label plus one whitespace, e.g. "Menge: " or "Pos. ".
    /// </summary>
    private static readonly Regex NummerWortDavor = new(@"(?:^|\s)(?:pos(?:ition)?|nr|no|anz(?:ahl)?|menge|stk|stück)\.?:?\s$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches the ",-", ",--" or dash marking a whole amount, as in "100,-" or "100,– €"; the
    /// lookahead allows only an optional currency after it.
    /// </summary>
    private static readonly Regex GlatterBetrag = new(@"(?<=\d),(?:-{1,2}|[–—])(?=\s?(?:€|EUR)?$)", RegexOptions.Compiled);
    /// <summary>
    /// Splits a token into an optional leading sign (vor, including "−"), the lazy number body
    /// (zahl) and an optional trailing minus (nach), with € or EUR on either side or a trailing %.
    /// "€ -1.234,50" gives vor "-" and zahl "1.234,50"; "12,00-" gives zahl "12,00" and nach "-".
    /// </summary>
    private static readonly Regex ZahlMitRand = new(@"^(?:(?:€|EUR)\s?)?(?<vor>[-−+])?\s?(?:(?:€|EUR)\s?)?(?<zahl>\d[\d.,'’ ]*?)\s?(?:€|EUR|%)?(?<nach>-)?\s?(?:€|EUR)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ZahlDeutsch = new(@"^(?:\d{1,3}(?:\.\d{3})+|\d{1,3}(?:['’]\d{3})+|\d+)(?:,\d+)?$", RegexOptions.Compiled);
    private static readonly Regex ZahlTausenderLeer = new(@"^\d{1,3}(?: \d{3})+(?:,\d+)?$", RegexOptions.Compiled);
    /// <summary>
    /// The back-reference forces one grouping separator throughout, so "1,234,567.89" matches but
    /// "1,234'567.89" does not.
    /// </summary>
    private static readonly Regex ZahlPunktDezimal = new(@"^(?:\d{1,3}(?:([,'’ ])\d{3})(?:\1\d{3})*|\d+)\.\d{2}$", RegexOptions.Compiled);
    /// <summary>
    /// Dotted position numbers of two or more segments, each a number with up to two leading
    /// letters or a single letter, plus an optional leading "*" and trailing dot. The lookahead
    /// needs a digit somewhere, so "A.1" matches and "A.B" does not. A plain number with an
    /// optional dot also matches.
    /// </summary>
    private static readonly Regex PositionsPraefixNummer = new(@"^\*?(?:(?=.*\d)(?:[A-Za-z]{0,2}\d+|[A-Za-z]|\d+)(?:\.(?:[A-Za-z]{0,2}\d+|[A-Za-z]|\d+))+\.?|\d+\.?)$", RegexOptions.Compiled);
    private static readonly Regex BlosseNummer = new(@"^\d{1,4}\.?$", RegexOptions.Compiled);
    private static readonly Regex EinheitsToken = new(@"^(?:Stck|Stk|Stk\.|St|Std|h|qm|qmm|m2|m3|m|cm|kg|g|l|tlg|VE|LE|ME|Pausch|pau|Pkt|Pkt\.|x)\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// An optional hyphenated prefix is allowed, so "Ist-Menge" and "Liefermenge" both match.
    /// </summary>
    private static readonly Regex MengenWort = new(@"^(?:[\p{L}]+-)?(?:\p{L}*menge|ausgef(?:ührt)?|abgerechnet|geliefert|erbracht|soll|ist)\.?:?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Also matches empty or whitespace-only text, since every unit or price word is optional.
    /// </summary>
    private static readonly Regex SchwacheBezeichnung = new(@"^\s*(?:(?:LE|ME|VE|Stk|Stck|St|Std|h|pau|Pausch|Pkt|Preis|Einzelpreis|EP|pro|je|à|x)\.?\s*)*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BelegartKopf = new(@"^(Schlussrechnung|Teilrechnung|Abschlagsrechnung|Sammelrechnung|Gutschrift|Rechnung)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex SeitenNummer = new(@"^(-\s*\d{1,3}\s*-|Seite\s*\d{1,3}(\s*(von|/)\s*\d{1,3})?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex GeldRegexFull = new(@"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}$", RegexOptions.Compiled);
    private static readonly Regex GeldRegexUsFull = new(@"^-?\d{1,3}(?:,\d{3})*\.\d{2}$", RegexOptions.Compiled);
    private static readonly Regex NachtragsKennung = new(@"^(?:NT|N\.T|NACHTRAG|ZUSCHLAG)\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// A whole-token date. Four-digit years must start with 19 or 20 and allow unpadded day and
    /// month; two-digit years need zero-padded day and month. A trailing comma is allowed.
    /// </summary>
    private static readonly Regex DatumAmZeilenanfang = new(@"^(?:(?:0?[1-9]|[12]\d|3[01])\.(?:0?[1-9]|1[0-2])\.(?:19|20)\d{2}|(?:0[1-9]|[12]\d|3[01])\.(?:0[1-9]|1[0-2])\.\d{2}),?$", RegexOptions.Compiled);
    private static readonly Regex NachtragsVom = new(@"^(?:vom|v\.)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Massangabe = new(@"\d(?:[\d.,]*\d)?\s*(?:mm|cm|m|qm|m2|m²)\s*[*x×]\s*\d", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Quantity times price: "2,5 x 12,00" gives group 1 "2,5" and group 2 "12,00".
    /// </summary>
    private static readonly Regex Rechnung = new(@"^(\d{1,4}(?:,\d{1,3})?)\s*[*x×]\s*(\d{1,3}(?:\.\d{3})*,\d{2})$", RegexOptions.Compiled);
    private static readonly Regex ArtikelKopfWort = new(@"^(artikel|art\.?|artikel-?nr\.?|art\.?-?nr\.?|artikelnummer|artikelnr\.?|mat\.?-?nr\.?|materialnummer|material|sku|item)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BezeichnungKopfWort = new(@"^(bezeichnung|beschreibung|artikelbezeichnung|leistung|text|description)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RabattKopfWort = new(@"^(rabatt|rab\.?|nachlass|disc\.?|discount)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// One or more dotted numbers separated by whitespace, each optionally prefixed by NT,
    /// Nachtrag, Zuschlag or Pos., e.g. "Pos. 1.2 NT 3".
    /// </summary>
    private static readonly Regex GegliederteNummer = new(@"^(?:(?:NT|N\.T\.?|Nachtrag|Zuschlag|Pos\.?)\s*)?\d{1,4}(?:\.\d{1,4})*(?:\s+(?:(?:NT|N\.T\.?|Nachtrag|Zuschlag|Pos\.?)\s*)?\d{1,4}(?:\.\d{1,4})*)*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Dotted pairs that are valid day and month with an optional year: "12.03." matches, "12.13."
    /// does not because 13 is no month.
    /// </summary>
    private static readonly Regex DatumStattNummer = new(@"^(?:0[1-9]|[12]\d|3[01])\.(?:0[1-9]|1[0-2])\.(?:\d{2}|\d{4})?$", RegexOptions.CultureInvariant);
    private static readonly decimal[] Preiseinheiten = { 10m, 100m, 1000m };
    private static readonly Regex KopfdatenRahmenMuster = new(@"\bkommission\s*:?\s*\S|\b(?:lieferung|lieferschein)\b[^.]{0,30}?\b(?:am|vom|nr\.?)\b|\bbestellposition\b|\bauftrag(?:s|-)?\s*(?:nr\.?|nummer|datum)\s*:?|\baufstellung\s+der\b|\bbeigef\u00fcgten\s+aufstellung\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex ZahlungstextMuster = new(@"^zahl(?:ung|bar|ungsziel|ungsbedingung|ungsweise|ungsart|ungsinformation)\b|\b(?:bei\s+)?zahl(?:ung|bar)\b[^.]{0,40}?\b(?:bitte|angeben)\b|\bf\u00e4llig(?:en)?\s+(?:betrag|zahlbetrag|rechnungsbetrag|betrages)\b|\bzahlbetrag\b|\bsepa\b|\bglaeubiger\s*id\b|\biban\b|\bbic\b|\b(?:zahlbar|f\u00e4llig)\s+(?:am|innerhalb|bis|zum|binnen)\b|\bunserer\s+bankverbindung\b|\bbankverbindung\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// "Summe" counts only before a section word or a digit, so "Summe Titel" and "Summe 3" match
    /// but "Summe netto" does not.
    /// </summary>
    private static readonly Regex ZwischensummeMuster = new(@"^(?:zwischensumme|titelsumme|gruppensumme|lossumme|übertrag|uebertrag|summe\s+(?:titel|los|gewerk|abschnitt|bauabschnitt|kapitel|gruppe|hauptgruppe|untergruppe|bereich|raum|leistungsbereich|nachtrag|lv|n\.?\s?t\.?|\d))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// No IgnoreCase, so only lower-case conjunctions at the start match.
    /// </summary>
    private static readonly Regex Bindewort = new(@"^(?:und|oder|bzw\.?|sowie|bis|als\s+auch)\b", RegexOptions.Compiled);
    private static readonly Regex Fortsetzungsvermerk = new(@"^[\W_]*(?:fortsetzung|weiter)\s+(?:(?:auf|siehe)\s+)?(?:der\s+|die\s+)?(?:seite\s*\d+|n[äa]chste[nr]?\s+seite|folgeseite|r[üu]ckseite)[\W_]*$|^[\W_]*fortsetzung(?:\s+folgt)?[\W_]*$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex NurZahl = new(@"^-?\d[\d.,]*\s*%?$", RegexOptions.Compiled);
    /// <summary>
    /// Three legend forms sharing groups k and satz. "A = 19%" gives k "A", satz "19"; "USt. B1 7
    /// %" gives "B1" and "7"; a line starting "* ermäßigt 7%" gives "*" and "7".
    /// </summary>
    private static readonly Regex KennzeichenLegende = new(@"(?<![\p{L}\d])(?<k>[A-Z0-9])\s*[=:)]\s*(?<satz>\d{1,2}(?:,\d{1,3})?)\s*%|(?i:steuer|ust\.?|mwst\.?)\s+(?<k>[A-Z]{1,2}\d?|\d)\s+(?<satz>\d{1,2}(?:,\d{1,3})?)\s*%|^\s*(?<k>\*{1,2})\s+[^%\d]*(?<satz>\d{1,2}(?:,\d{1,3})?)\s*%", RegexOptions.CultureInvariant);
    private static readonly Regex SummenWort = new(@"summe|übertrag|uebertrag|gesamt|netto|brutto|mwst|\bust\b|umsatzsteuer", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Behält nur Buchstaben und Ziffern, klein geschrieben.</summary>
    internal static string Normalisiere(string t) => new(t.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>Texte der Wörter einer Zeile, nach X sortiert, ohne leere.</summary>
    internal static List<string> WortTexte(List<TextWort> zeile)
    {
        // OrderBy is stable, so words with equal X keep their list order; blank words are dropped
        // before sorting.
        return zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
                    .OrderBy(w => w.X)
                    .Select(w => w.Text.Trim()).ToList();
    }

    /// <summary>Verbindet die Wörter mit Leerzeichen und ersetzt jede Ziffer durch '#'.</summary>
    internal static string ZiffernMaske(List<string> worte)
    {
        // ["Pos", "12", "3,50"] becomes "Pos ## #,##"; \d also matches non-ASCII Unicode digits.
        return Regex.Replace(string.Join(" ", worte), @"\d", "#");
    }
}
