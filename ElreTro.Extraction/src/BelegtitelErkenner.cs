namespace ElreTro.Extraction;

using System.Text.RegularExpressions;

/// <summary>
/// Erkennt die Belegbezeichnung im Kopfbereich der ersten Seite: Kopien und Fremdbelege
/// (Angebot, Lieferschein, Mahnung …) erzeugen keine E-Rechnung.
/// </summary>
public static class BelegtitelErkenner
{
    /// <summary>
    /// Matched case-insensitively against single lower-cased words, so multi-word phrases never
    /// match; "kopie/duplikat" only hits when written without spaces.
    /// </summary>
    private static readonly HashSet<string> KopieWoerter = new(StringComparer.OrdinalIgnoreCase)
    {
        "kopie", "duplikat", "zweitschrift", "abschrift", "rechnungskopie", "rechnungsduplikat",
        "copy", "duplicate", "duplicata", "kopie/duplikat",
    };

    /// <summary>Titel echter Rechnungsbelege.</summary>
    private static readonly HashSet<string> RechnungsTitel = new(StringComparer.OrdinalIgnoreCase)
    {
        "rechnung", "gutschrift", "sammelrechnung", "rechnungskorrektur", "schlussrechnung",
        "abschlagsrechnung", "teilrechnung", "anzahlungsrechnung", "stornorechnung", "korrekturrechnung",
        "rechnungsstorno", "storno", "invoice", "facture", "factuur", "credit", "gutschriftsanzeige",
    };

    /// <summary>Fremdbelege und ihre Bezeichnung für den Nutzer.</summary>
    private static readonly Dictionary<string, string> FremdTitel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["angebot"] = "Angebot",
        ["kostenvoranschlag"] = "Kostenvoranschlag",
        ["auftragsbestätigung"] = "Auftragsbestätigung",
        ["auftragsbestaetigung"] = "Auftragsbestätigung",
        ["bestellbestätigung"] = "Bestellbestätigung",
        ["lieferschein"] = "Lieferschein",
        ["mahnung"] = "Mahnung",
        ["zahlungserinnerung"] = "Zahlungserinnerung",
        ["proforma"] = "Proforma-Rechnung",
        ["proforma-rechnung"] = "Proforma-Rechnung",
        ["pro-forma-rechnung"] = "Proforma-Rechnung",
        ["proformarechnung"] = "Proforma-Rechnung",
        ["quote"] = "Angebot",
        ["quotation"] = "Angebot",
        ["offerte"] = "Angebot",
        ["offerte/angebot"] = "Angebot",
    };

    /// <summary>Direkt dahinter folgt die Belegnummer - damit ist es eine Titelzeile.</summary>
    private static readonly HashSet<string> NummernWoerter = new(StringComparer.OrdinalIgnoreCase)
    {
        "nr", "nr.", "no", "no.", "#", "n°", "nummer", "number", "nummer:", "nr.:", "no.:",
    };

    /// <summary>
    /// A digit, a separator and exactly two decimals count as an amount, e.g. "12,50" or "3.99";
    /// dates are blanked out before this runs.
    /// </summary>
    private static readonly Regex Geld = new(@"\d,\d{2}\b|\d\.\d{2}\b", RegexOptions.Compiled);
    private static readonly Regex Datum = new(@"\d{1,2}\.\d{1,2}\.\d{2,4}|\d{4}-\d{2}-\d{2}", RegexOptions.Compiled);

    /// <summary>Zeichen, die ein angekreuztes Kästchen darstellen.</summary>
    private static readonly HashSet<string> Kreuze = new()
    {
        "☒", "☑", "✓", "✔", "✗", "✘", "■", "◼", "●", "x", "[x]", "(x)",
    };

    /// <summary>Die bekannten Rechnungstitel.</summary>
    internal static IReadOnlyCollection<string> Rechnungstitel => RechnungsTitel;

    /// <summary>Ist das Wort ein Rechnungstitel (Leerraum und Doppelpunkt am Ende zählen nicht).</summary>
    internal static bool IstRechnungstitel(string wort) => RechnungsTitel.Contains(wort.Trim().TrimEnd(':'));

    /// <summary>
    /// Returns null when the document counts as an invoice. Order matters: a checkbox line decides
    /// first, then copy marks, then foreign titles.
    /// </summary>
    public static BelegAusschluss? Pruefe(IReadOnlyList<List<TextWort>> zeilen)
    {
        // Only the first page's upper area is examined, so titles lower down or on later pages
        // never exclude a document.
        var kopf = Kopfzeilen(zeilen);

        // Zeile aus Belegarten mit Auswahlkästchen („☐ Rechnung ☒ Kopie“): die angekreuzte Art entscheidet.
        // Ist eine Rechnung, das Original oder nichts angekreuzt, bleibt der Beleg eine Rechnung.
        if (Auswahlliste(kopf, out var angekreuzt))
        {
            // A checkbox line ends the check here even when nothing is ticked, so later copy or
            // foreign-title lines are not looked at.
            return angekreuzt == null || angekreuzt == "original" || RechnungsTitel.Contains(angekreuzt) ? null
                : KopieWoerter.Contains(angekreuzt) ? Kopie(angekreuzt) : Fremd(angekreuzt);
        }

        // Kurze Kopfzeile ohne Betrag mit Kopievermerk: allein (bis zwei Wörter) oder neben einem Rechnungstitel.
        foreach (var z in kopf)
        {
            var wo = Woerter(z);
            // Lines over five words or with an amount are skipped, so item lines like "Kopie
            // Schlüssel 12,50" do not count as copy marks.
            if (wo.Count == 0 || wo.Count > 5 || HatBetrag(z))
            {
                continue;
            }

            var kopie = wo.FirstOrDefault(KopieWoerter.Contains);
            if (kopie != null)
            {
                // With three to five words the copy word alone is not enough; e.g. "Kopie an
                // Buchhaltung" passes, "Rechnung Kopie Nr" does not.
                if (wo.Count <= 2 || wo.Any(RechnungsTitel.Contains))
                {
                    return Kopie(kopie);
                }
                continue;
            }
        }

        // Fremdtitel am Zeilenanfang (nach einer kurzen Nummer auch an zweiter Stelle); der erste gefundene gilt.
        string? fremdbeleg = null;
        foreach (var z in kopf)
        {
            var wo = Woerter(z);
            if (wo.Count == 0 || HatBetrag(z))
            {
                continue;
            }
            // A leading short number such as "1." or "12" moves the title test to the second word,
            // but only if another word follows.
            var titelIndex = System.Text.RegularExpressions.Regex.IsMatch(wo[0], @"^\d{1,2}\.?$")
                && wo.Count > 1 ? 1 : 0;
            var testwort = wo[titelIndex];
            var folgewort = wo.Count > titelIndex + 1 ? wo[titelIndex + 1] : null;
            // True when at least three words remain and the word after the title is neither a
            // number word nor holds a digit, unless the line refers to an earlier document by
            // date.
            var ohneNummer = wo.Count - titelIndex > 2
                && (folgewort == null || !NummernWoerter.Contains(folgewort))
                && (folgewort == null || !System.Text.RegularExpressions.Regex.IsMatch(folgewort, @"\d") || IstBezug(z));
            if (ohneNummer)
            {
                // Ohne Belegnummer dahinter zählt der Fremdtitel nur ohne Bezug auf einen früheren Beleg;
                // folgt kurz darauf ein Rechnungstitel, ist es eine Rechnung.
                if (FremdTitel.ContainsKey(testwort) && !IstBezug(z))
                {
                    // Checks up to three words after the foreign title, so "Angebot zur Rechnung"
                    // stays an invoice.
                    if (wo.Skip(titelIndex + 1).Take(3).Any(RechnungsTitel.Contains))
                    {
                        return null;
                    }
                    // Only the first foreign title is kept; a later invoice title in another line
                    // can still return null before it is used.
                    fremdbeleg ??= testwort;
                }
                continue;
            }

            // Only the proforma keys start with "pro", so this catches them without matching other
            // titles.
            if (testwort.StartsWith("pro", StringComparison.OrdinalIgnoreCase) && FremdTitel.ContainsKey(testwort))
            {
                // Eine Proforma-Rechnung mit Belegnummer ist sofort ein Fremdbeleg.
                return Fremd(testwort);
            }
            // Zusammengesetzter Titel mit einem Rechnungstitel als Teil: der Beleg ist eine Rechnung.
            var zerlegt = testwort.Split('/', '-');
            // Splitting on '/' and '-' lets "proforma-rechnung" reach here only after the check
            // above; other compounds with an invoice part return null.
            if (zerlegt.Any(RechnungsTitel.Contains))
            {
                return null;
            }
            fremdbeleg ??= FremdTitel.ContainsKey(testwort) ? testwort : null;
        }
        return fremdbeleg != null ? Fremd(fremdbeleg) : null;
    }

    /// <summary>
    /// Liest eine Zeile aus Belegarten mit Auswahlkästchen aus („☐ Rechnung ☒ Kopie“). Angekreuzt ist die
    /// erste Belegart mit einem Kreuz davor oder dahinter. Eine Auswahlliste sind mindestens drei Belegarten
    /// oder zwei Belegarten mit Kästchen.
    /// </summary>
    private static bool Auswahlliste(List<List<TextWort>> kopf, out string? angekreuzt)
    {
        angekreuzt = null;
        var alle = new HashSet<string>();
        var hatKaestchen = false;
        foreach (var z in kopf)
        {
            // Leading box symbols are split off ("☒Kopie" becomes "☒" and "kopie") and punctuation
            // trimmed so every part can be classified. An empty box written with a space inside
            // ("[ ]", often two words "[" and "]") is joined to "[]" first.
            var teile = Regex.Replace(string.Join(" ", z.Select(w => w.Text)), @"\[\s*\]|\(\s*\)", "[]").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(TrenneKaestchen).Select(t => t.ToLowerInvariant().Trim(':', ',', '.')).Where(t => t.Length > 0).ToList();
            // Only lines made entirely of document types and boxes are used; one unknown word
            // drops the whole line.
            if (teile.Count == 0 || !teile.All(t => IstBelegart(t) || IstKaestchen(t)) || !teile.Any(IstBelegart))
            {
                continue;
            }
            for (var i = 0; i < teile.Count; i++)
            {
                if (IstKaestchen(teile[i]))
                {
                    hatKaestchen = true;
                }
                else
                {
                    alle.Add(teile[i]);
                    // A mark after a type counts only when no further type follows it, since then
                    // the mark belongs to the next type.
                    if ((i > 0 && Kreuze.Contains(teile[i - 1])
                         || i + 1 < teile.Count && Kreuze.Contains(teile[i + 1]) && (i + 2 >= teile.Count || !IstBelegart(teile[i + 2])))
                        && angekreuzt == null)
                    {
                        angekreuzt = teile[i];
                    }
                }
            }
        }
        // Two types without any box, e.g. "Rechnung Kopie", are not a checkbox list and go on to
        // the copy check.
        return alle.Count >= 3 || hatKaestchen && alle.Count >= 2;
    }

    /// <summary>
    /// "original" counts as a document type only here, so it can be listed and ticked without being
    /// a title anywhere else.
    /// </summary>
    private static bool IstBelegart(string t) => KopieWoerter.Contains(t) || RechnungsTitel.Contains(t) || FremdTitel.ContainsKey(t) || t == "original";

    /// <summary>Leeres oder angekreuztes Auswahlkästchen.</summary>
    private static bool IstKaestchen(string t) => Kreuze.Contains(t) || t is "☐" or "□" or "○" or "[ ]" or "[]" or "( )";

    private static IEnumerable<string> TrenneKaestchen(string token) =>
        token.Length > 1 && "☐□☒☑✓✔✗✘■◼●○".Contains(token[0])
            ? [token[..1], token[1..]]
            : [token];

    private static BelegAusschluss Kopie(string wort) =>
        new(wort, "Kopie/Duplikat („" + wort + "“) - das Original wurde bereits ausgegeben, keine zweite E-Rechnung");

    private static BelegAusschluss Fremd(string wort)
    {
        // Throws if the word is no FremdTitel key; callers pass only keys checked before, or a
        // ticked type that is neither copy, invoice nor "original".
        var bezeichnung = FremdTitel[wort];
        return new BelegAusschluss(wort, "Kein Rechnungsbeleg (" + bezeichnung + ") - keine E-Rechnung erzeugt");
    }

    /// <summary>Zeilen der ersten Seite im oberen Bereich (obere 55 % der belegten Höhe).</summary>
    private static List<List<TextWort>> Kopfzeilen(IReadOnlyList<List<TextWort>> zeilen)
    {
        // The page is taken from the first line's first word, so zeilen must not be empty and its
        // first line must hold a word.
        var seite1 = zeilen.Where(z => z.Count > 0 && z[0].Seite == zeilen[0][0].Seite).ToList();
        if (seite1.Count == 0)
        {
            return seite1;
        }
        var maxY = seite1.Max(z => z[0].Y);
        var minY = seite1.Min(z => z[0].Y);
        // Keeps lines with Y at or above the limit; e.g. maxY 800, minY 100 gives 800 - 700 × 0.55
        // = 415.
        var grenze = maxY - (maxY - minY) * 0.55;
        return seite1.Where(z => z[0].Y >= grenze).ToList();
    }

    private static List<string> Woerter(List<TextWort> zeile) =>
        zeile.SelectMany(w => w.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(t => t.Trim('(', ')', '[', ']', '*', '-', '–', ':', ',', '"', '„', '“').ToLowerInvariant())
            .Select(t => t.TrimEnd('.'))
            .Where(t => t.Length > 0)
            .ToList();

    private static bool HatBetrag(List<TextWort> zeile) =>
        Geld.IsMatch(Datum.Replace(string.Join(" ", zeile.Select(w => w.Text)), " "));

    private static bool IstBezug(List<TextWort> zeile)
    {
        var text = string.Join(" ", zeile.Select(w => w.Text));
        // Needs both a date and a word like "vom" or "dated", e.g. "Angebot vom 3.4.2024"; a date
        // alone is no reference.
        return Datum.IsMatch(text) && Regex.IsMatch(text, @"(?i)\b(vom|von|from|du|dated)\b|\bv\.");
    }
}
