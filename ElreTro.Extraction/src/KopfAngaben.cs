using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// „Beschriftung → Wert“ im Kopfbereich: findet Kennzahlen, die rechts neben oder unter
/// einer Beschriftung stehen.
/// </summary>
public static class KopfAngaben
{
    /// <summary>Bis zu so vielen Wörter reicht eine Beschriftung.</summary>
    private const int MaxWoerter = 3;

    /// <summary>So viel Abstand zwischen zwei Tabellenspalten gilt als Spaltengrenze.</summary>
    private const double Zellabstand = 20.0;

    /// <summary>
    /// Beschriftungen, hinter denen keine Kennzahl steht – Telefon, Bank, Register, Steuer, Position.
    /// </summary>
    private static readonly Regex KeineAngabe = new(
        @"(?i)\b(?:tel|fax|fon|phone|mobil|handy|e-?mail|mail|web|www|internet|homepage|iban|bic|swift|blz|bank|konto|kto|ust|umsatzsteuer|steuer|st\.?-?nr|finanzamt|hrb|hra|amtsgericht|reg|register|handelsregister|gericht|sitz|geschäftsf|geschaeftsf|inhaber|vorstand|seite|page|blatt|plz|postfach|glaeubiger|gläubiger|mandat|vat|uid|eori|gln|ean|gtin|uhrzeit|zeit|lieferant|mwst|mehrwertsteuer|duns|art\.|artikel|artnr|herst|serien|pos\.|pos-|position|tracking|paket|sendung|rech(?:nungs)?[\s.\-]*(?:nr|nummer|no))",
        RegexOptions.Compiled);

    /// <summary>
    /// Eine Beschriftung trägt einen dieser Stämme – Nummer, Datum, Bestellung, Kunde,
    /// Lieferung und ähnliche.
    /// </summary>
    private static readonly Regex Beschriftungsstamm = new(
        @"(?i)(?:nr\.?$|nr\.|-nr|nummer|number|\bno\.|datum|date|termin|f[äa]llig|referenz|zeichen|bestell|auftrag|kunde|customer|\bkd|liefer|leistung|versand|zahl|order|due|kommission|kommi|projekt|vertrag|kostenstelle|partner|beleg)",
        RegexOptions.Compiled);

    /// <summary>
    /// Kein Wert: sieht aus wie eine Kennung mit Länderkürzel, eine IBAN, eine Telefonnummer
    /// oder eine Web- oder Mail-Adresse.
    /// </summary>
    private static readonly Regex KeinWert = new(
        @"(?i)^(?:[a-z]{2}\d{8,12}|[a-z]{2}\d{2}[\d .]{12,}|\+?0\d{2,5}[/ \-]\d{3,}.*|.*(?:www\.|://|@|[a-z]\.(?:com|de|net|org|eu)\b).*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Füll- und Verweiswörter, die für sich keine Beschriftung tragen.
    /// </summary>
    private static readonly HashSet<string> Fuellwort = new(StringComparer.OrdinalIgnoreCase)
    {
        "ihre", "ihrer", "ihren", "unsere", "unser", "unserer", "unseren", "bitte", "danke",
        "siehe", "gemäß", "gemaess", "laut", "nach", "seit", "über", "ueber", "unter", "durch",
        "ohne", "oder", "sowie", "vom", "von", "bis", "zum", "zur", "eine", "einer"
    };

    /// <summary>
    /// Ein Wort, wie es als Beschriftung aussieht: beginnt mit einem Buchstaben, danach nur
    /// Buchstaben und „. - / &amp;“, am Ende höchstens ein Doppelpunkt.
    /// </summary>
    /// <remarks>
    /// Einzelbuchstaben zählen nicht – das prüft <see cref="IstBeschriftungsWort"/>.
    /// </remarks>
    private static readonly Regex BeschriftungsWort = new(@"^\p{L}[\p{L}.\-/&]*:?$", RegexOptions.Compiled);

    /// <summary>Monatsnamen und ihre Kürzel in mehreren Sprachen.</summary>
    private const string Monat =
        @"jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?";

    /// <summary>Ein Datum als ganzer Wert – numerisch, ISO oder mit Monatsnamen.</summary>
    private static readonly Regex DatumWort = new(
        @"^(?<!\d)(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}|\d{1,2}\.?\s+(?i:" + Monat
        + @")\.?,?\s+\d{4}|(?i:" + Monat
        + @")\.?\s+\d{1,2}\s*,?\s+\d{4}|\d{1,2}-(?i:" + Monat
        + @")-\d{4})(?!\d|\.\d)$",
        RegexOptions.Compiled);

    /// <summary>Sieht der Wert nach Telefon, IBAN oder Adresse aus?</summary>
    internal static bool IstKeinWert(string wert) => KeinWert.IsMatch(wert.Trim());

    /// <summary>Alle Kopfangaben des Dokuments, je Schlüssel nur die erste.</summary>
    public static List<KopfAngabe> Sammle(IReadOnlyList<List<TextWort>> zeilen)
    {
        var gefunden = new List<KopfAngabe>();
        // Lines are grouped by the page of their first word; empty lines are dropped first because
        // z[0] needs at least one word.
        foreach (var (_, seiten) in zeilen.Where(z => z.Count > 0)
                     .GroupBy(z => z[0].Seite)
                     .ToDictionary(g => g.Key, g => g.ToList())
                     .OrderBy(s => s.Key))
        {
            // Je Seite die Zeilen von oben nach unten.
            var kopfZeilen = seiten.Select(KopfFeldFinder.Woerter)
                .Where(w => w.Count > 0).ToList().OrderByDescending(w => w[0].Y).ToList();
            for (var z = 0; z < kopfZeilen.Count; z++)
            {
                // Only the first hit per key is kept, so with pages in ascending order and lines
                // from top to bottom, the highest occurrence on the earliest page wins.
                foreach (var angabe in InZeile(kopfZeilen, z))
                    if (gefunden.All(a => a.Schluessel != angabe.Schluessel))
                        gefunden.Add(angabe);
            }
        }
        return gefunden;
    }

    /// <summary>Die Kopfangaben, deren Beschriftung in Zeile <paramref name="z"/> beginnt.</summary>
    private static IEnumerable<KopfAngabe> InZeile(List<List<TextWort>> seite, int z)
    {
        var woerter = seite[z];
        for (var i = 0; i < woerter.Count; i++)
        {
            if (!IstBeschriftungsWort(woerter[i])) continue;
            var ende = i; // Die Beschriftung reicht bis zum Zellrand oder zum Abschluss.
            while (ende + 1 < woerter.Count && IstBeschriftungsWort(woerter[ende + 1])
                   && Abstand(woerter[ende], woerter[ende + 1]) <= Zellabstand
                   && !Abschluss(woerter[ende]))
                ende++;
            // Labels longer than three words are skipped as a whole; moving i to ende keeps their
            // inner words from starting a shorter label.
            if (ende - i + 1 > MaxWoerter) { i = ende; continue; }

            var beschriftung = woerter.GetRange(i, ende - i + 1);
            var start = i;
            // Assigning ende before the checks below means a failed label still consumes all its
            // words, so "Kunden Nr." is never tried again as just "Nr.".
            i = ende; // Innerhalb einer Mehrwort-Beschriftung beginnt keine neue.

            var text = Text(beschriftung);
            if (text is not null)
            {
                var rechts = Rechts(woerter, ende + 1, beschriftung, text);
                // A value to the right wins; only when none is found does the search look below,
                // and only if the label's cell ends here.
                if (rechts is not null) { yield return rechts with { Satz = Zellen(woerter, start, rechts.X + rechts.Breite) }; continue; }
            }

            // A label that runs into more words within 20 points is not a table header, so nothing
            // below it is read as its value.
            if (!ZelleEndet(woerter, ende)) continue;
            // Bei mehrteiliger Beschriftung wird jedes Wort für sich nach einem Wert darunter
            // gefragt; erst wenn keines einen trägt, die ganze Beschriftung.
            var paare = beschriftung.Count == 1
                ? []
                : beschriftung.Select(w =>
                {
                    var t = Text([w]);
                    return t is null ? null : Darunter(seite, z, [w], t);
                }).OfType<KopfAngabe>().ToList();
            // The whole label is asked only when no single word carries a value below; for a
            // one-word label, paare starts empty, so this is its only lookup.
            if (paare.Count == 0)
            {
                var ganz = Text(woerter.GetRange(start, ende - start + 1));
                if (ganz is not null)
                {
                    var geteilt = Darunter(seite, z, beschriftung, ganz);
                    if (geteilt is not null) paare.Add(geteilt);
                }
            }
            foreach (var angabe in paare)
                yield return angabe with { Satz = Zellen(woerter, start, woerter[ende].X + woerter[ende].Breite) };
        }
    }

    /// <summary>
    /// Die Zelle aus dem Satz: die Wörter um die Beschriftung bis zum Zellrand und mindestens
    /// bis <paramref name="bisX"/>.
    /// </summary>
    private static string Zellen(List<TextWort> woerter, int ab, double bisX)
    {
        var von = ab; var bis = ab;
        while (von > 0 && Abstand(woerter[von - 1], woerter[von]) <= Zellabstand) von--;
        // A word is taken while it starts at or left of bisX, so a value that reaches past the
        // cell gap still lands in the sentence.
        while (bis + 1 < woerter.Count
               && (woerter[bis + 1].X <= bisX || Abstand(woerter[bis], woerter[bis + 1]) <= Zellabstand)) bis++;
        return string.Join(" ", woerter.Skip(von).Take(bis - von + 1).Select(w => w.Text.Trim()));
    }

    /// <summary>
    /// Der Text der Beschriftung, wenn sie eine ist: ein Wort mit mindestens vier Buchstaben,
    /// das kein Füllwort ist, und ein Stamm – oder ein Großanfang mit Doppelpunkt am Ende.
    /// </summary>
    private static string? Text(List<TextWort> beschriftung)
    {
        var text = string.Join(" ", beschriftung.Select(w => w.Text.Trim())).TrimEnd(':').Trim();
        // At least one word must have four letters and not be a filler; the blocklist is checked
        // on the joined text, so "Bank Nr." is rejected even though "Nr." is a stem.
        if (!beschriftung.Any(w => w.Text.Trim().TrimEnd(':').Count(char.IsLetter) >= 4 && !Fuellwort.Contains(w.Text.Trim().TrimEnd(':'))) || KeineAngabe.IsMatch(text)) return null;
        // Without a known stem, a label still counts if it starts with a capital and its last word
        // ends in a colon, such as "Kostenträger:".
        if (!(Beschriftungsstamm.IsMatch(text) || (beschriftung[^1].Text.Trim().EndsWith(':') && char.IsUpper(text[0])))) return null;
        return text;
    }

    /// <summary>
    /// Was rechts der Beschriftung steht, wenn es eine Kennzahl ist.
    /// </summary>
    /// <remarks>
    /// Zuerst ein Datum oder eine Nummer; nur nach einem Doppelpunkt im Zellabstand gilt
    /// auch ein kurzer Text mit Buchstaben als Angabe.
    /// </remarks>
    private static KopfAngabe? Rechts(List<TextWort> woerter, int ab, List<TextWort> beschriftung, string text)
    {
        // ab past the end means the label closes the line; KopfFeldFinder.Nah decides whether the
        // next word is close enough to belong to it.
        if (ab >= woerter.Count || !KopfFeldFinder.Nah(beschriftung[^1], woerter[ab])) return null;
        var mitWert = Wert(woerter, ab, text);
        // Free text is accepted only after a colon and within one cell gap; otherwise the date or
        // number result, possibly null, is final.
        if (mitWert is not null || !beschriftung[^1].Text.Trim().EndsWith(':') || Abstand(beschriftung[^1], woerter[ab]) > Zellabstand) return mitWert;
        var ende = ab;
        // At most six words are taken, and the run stops after a word ending in a colon, which the
        // check below then treats as the next label.
        while (ende + 1 < woerter.Count && Abstand(woerter[ende], woerter[ende + 1]) <= Zellabstand
               && !woerter[ende].Text.Trim().EndsWith(':') && ende - ab < 5) ende++;
        var wort = woerter.GetRange(ab, ende - ab + 1);
        var wertText = string.Join(" ", wort.Select(w => w.Text.Trim()));
        // Die nächste Beschriftung, ein Text ohne Buchstaben oder eine Kennung wie IBAN,
        // Telefon oder Adresse ist kein Wert.
        if (wort[^1].Text.Trim().EndsWith(':') || !wort.Any(w => w.Text.Any(char.IsLetter))
            || KeinWert.IsMatch(wertText)) return null;
        return Neu(text, wertText, AngabenArt.Text, wort);
    }

    /// <summary>
    /// Was in der Spalte darunter steht.
    /// </summary>
    /// <remarks>
    /// Höchstens zwei Zeilen und 40 Punkte tiefer, im Bereich der Beschriftung mit 8 Punkten
    /// Rand; ein Beschriftungswort dort verdeckt den Wert.
    /// </remarks>
    private static KopfAngabe? Darunter(List<List<TextWort>> seite, int z, List<TextWort> beschriftung, string text)
    {
        // The 8-point margin lets a value that is slightly offset from its label still count, e.g.
        // a label at X=100..140 searches 92..148.
        var von = beschriftung[0].X - 8.0;
        var bis = beschriftung[^1].X + beschriftung[^1].Breite + 8.0;
        for (var b = z + 1; b < seite.Count && b <= z + 2; b++)
        {
            var darunter = seite[b];
            // Y is taken from the first word of each line; a gap over 40 points ends the search
            // even if the second line was not reached.
            if (beschriftung[0].Y - darunter[0].Y > 40.0) break;
            // Only the leftmost word overlapping the label's range is checked; if it is itself a
            // label word, the column holds another header and yields nothing.
            var felder = darunter.FindIndex(w => w.X + w.Breite >= von && w.X <= bis);
            if (felder < 0) continue;
            if (IstBeschriftungsWort(darunter[felder])) return null;
            return darunter[felder].X <= bis ? Wert(darunter, felder, text) : null;
        }
        return null;
    }

    /// <summary>
    /// Datum (als „dd.MM.yyyy“), sonst Nummer – Kennungen wie IBAN, Telefon oder Adresse
    /// gelten nicht als Wert.
    /// </summary>
    private static KopfAngabe? Wert(List<TextWort> woerter, int ab, string text)
    {
        // Dates are tried from one to three words long so that "12. März 2024", split into three
        // words, is still recognised.
        for (var laenge = 1; laenge <= MaxWoerter && ab + laenge <= woerter.Count; laenge++)
        {
            var roh = string.Join(" ", woerter.Skip(ab).Take(laenge).Select(w => w.Text.Trim()));
            // The pattern must cover the whole joined text; the lookarounds reject longer digit
            // runs such as "1.2.20245".
            if (!DatumWort.IsMatch(roh)) continue;
            var datum = RechnungsExtraktor.ParseDatum(roh);
            if (datum is null) continue;
            return Neu(text,
                datum.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
                AngabenArt.Datum, woerter.GetRange(ab, laenge));
        }
        // Eine Beschriftung, die auf „Datum“ endet, hat nur ein Datum als Wert.
        if (Regex.IsMatch(text, @"(?i)(?:datum|date)$")) return null;
        var nummer = KopfFeldFinder.NummerAb(woerter, ab);
        // The number must begin at the first word after the label; a number found further right
        // belongs to another cell.
        if (nummer is null || !ReferenceEquals(nummer.Value.wort, woerter[ab]))
            return null;
        var wert = nummer.Value.wert;
        // Two to 25 characters; a trailing dot marks an abbreviation or sentence end, not an
        // identifier.
        if (wert.Length is < 2 or > 25 || KeinWert.IsMatch(wert) || wert.EndsWith('.')) return null;
        // Eine kurze Ziffernfolge gilt nur hinter einer ausdrücklichen Nummer-Beschriftung.
        if (Regex.IsMatch(wert, @"^\d{1,3}$") && !Regex.IsMatch(text, @"(?i)nr\.?$|nr\.|nummer|\bno\."))
            return null;
        // Each space in the number counts as one more word, capped at the words left in the line
        // so GetRange stays in range.
        var wertWoerter = wert.Split(' ').Length;
        return Neu(text, wert, AngabenArt.Nummer, woerter.GetRange(ab, Math.Min(wertWoerter, woerter.Count - ab)));
    }

    /// <summary>Kennzahl aus Beschriftung, Wert, Art und den Trefferwörtern.</summary>
    private static KopfAngabe Neu(string beschriftung, string wert, AngabenArt art, List<TextWort> woerter) =>
        new(beschriftung, wert, art, woerter[0].Seite,
            woerter.Min(w => w.X), woerter.Min(w => w.Y),
            Math.Max(woerter.Max(w => w.X + w.Breite) - woerter.Min(w => w.X), 8),
            Math.Max(woerter.Max(w => w.Y + w.Hoehe) - woerter.Min(w => w.Y), 7));

    private static bool IstBeschriftungsWort(TextWort wort)
    {
        var text = wort.Text.Trim();
        // Mindestens zwei Buchstaben – ein Einzelbuchstabe trägt keine Beschriftung.
        return BeschriftungsWort.IsMatch(text) && text.Count(char.IsLetter) >= 2;
    }

    /// <summary>Ein Doppelpunkt schließt die Beschriftung ab.</summary>
    /// <remarks>
    /// „Nr.“ und „No.“ – allein oder nach Bindestrich oder Punkt – schließen eine
    /// Beschriftung wie ein Doppelpunkt ab.
    /// </remarks>
    private static bool Abschluss(TextWort wort)
    {
        var text = wort.Text.Trim();
        // The dash or dot before "nr." or "no." lets "Kd.-Nr." and "Best.Nr." close a label just
        // like a colon.
        return text.EndsWith(':') || Regex.IsMatch(text, @"(?i)(?:^|[\-.])(?:nr|no)\.$");
    }

    /// <summary>Die Zelle endet am Zeilenende, am Zellrand oder mit einem Abschluss.</summary>
    private static bool ZelleEndet(List<TextWort> woerter, int ende) =>
        ende + 1 >= woerter.Count || Abstand(woerter[ende], woerter[ende + 1]) > Zellabstand || Abschluss(woerter[ende]);

    /// <summary>
    /// A negative result means the words overlap; that is still within the cell gap.
    /// </summary>
    private static double Abstand(TextWort links, TextWort rechts) => rechts.X - (links.X + links.Breite);

    /// <summary>
    /// Die Kopfangaben der ersten und letzten Seite, deren Beschriftung das Lexikon einer
    /// Rolle zuordnet.
    /// </summary>
    public static IReadOnlyList<(LexikonRolle Rolle, KopfAngabe Angabe)> Gelernte(
        IReadOnlyList<List<TextWort>> zeilen)
    {
        var eintraege = LabelLexikon.Aktuell.Eintraege("KopfAngabe");
        if (eintraege.Count == 0) return [];
        // With no words at all, the last page defaults to 1, so only page 1 counts.
        var letzte = zeilen.Where(z => z.Count > 0).Select(z => z[0].Seite).DefaultIfEmpty(1).Max();
        // Only the first and last page are compared, since Sammle keeps just the first hit per key
        // across all pages.
        var gefunden = Sammle(zeilen).Where(a => a.Seite == 1 || a.Seite == letzte).ToList();
        var gelernte = new List<(LexikonRolle, KopfAngabe)>();
        foreach (var eintrag in eintraege)
            foreach (var angabe in gefunden.Where(a => Norm(a.Beschriftung) == Norm(eintrag.Label)
                                                       && Passt(eintrag.Rolle, a.Art)))
                if (!gelernte.Contains((eintrag.Rolle, angabe))) gelernte.Add((eintrag.Rolle, angabe));
        return gelernte;
    }

    /// <summary>Passt ein gelernter Wert auf die Rolle?</summary>
    public static bool Passt(LexikonRolle rolle, AngabenArt art) => rolle switch
    {
        LexikonRolle.Faelligkeit or LexikonRolle.Lieferdatum => art == AngabenArt.Datum,
        LexikonRolle.Bestellreferenz => art is AngabenArt.Nummer or AngabenArt.Text,
        LexikonRolle.Kundennummer or LexikonRolle.Auftragsnummer
            or LexikonRolle.Lieferscheinnummer => art == AngabenArt.Nummer,
        _ => false
    };

    private static string Norm(string label) => label.Trim().TrimEnd(':').Trim().ToLowerInvariant();

    /// <summary>Ein gelernter Eintrag für die Kopfangabe – Gruppe „KopfAngabe“.</summary>
    public static LexikonEintrag BaueEintrag(string beschriftung, LexikonRolle rolle, string vorlage) => new()
    {
        Label = beschriftung.Trim(), Rolle = rolle, Gruppen = { "KopfAngabe" }, NurExakt = true,
        Vorlage = string.IsNullOrWhiteSpace(vorlage) ? null : vorlage.Trim(),
    };

    /// <summary>Andere Vorlagen, unter denen diese Beschriftung mit dieser Rolle schon gelernt ist.</summary>
    public static IReadOnlyList<string> InAnderenLayouts(string beschriftung, LexikonRolle rolle, string layout) =>
        [.. LabelLexikon.Aktuell.Vorlagen("KopfAngabe", rolle, beschriftung)
          .Where(v => !string.Equals(v, layout, StringComparison.Ordinal))];
}
