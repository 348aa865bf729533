using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Findet den <b>Zahlungsstand</b> im Beleg – Zahlungen und einen gedruckten Rest – unter der Zeile
/// mit dem Gesamtbetrag.
/// <para>
/// Steht „Zahlung … <c>-61,20</c> … <c>Saldo … 0,00</c>“ unter dem Gesamtbetrag, so ist die Rechnung
/// <i>vollständig bezahlt</i>. Ein gedruckter Rest unter dem Gesamtbetrag ergibt den gezahlten Teil;
/// Zahlungen ohne Restzeile zählen, wenn sie den Gesamtbetrag decken, sonst wird nachgefragt.
/// </para>
/// </summary>
public static class ZahlungsstandErkenner
{
    /// <summary>Erkannter Zahlungsstand.</summary>
    /// <param name="Gezahlt">Die hier rechnerisch gefundene Zahlung.</param>
    /// <param name="Rest">Der offene Rest laut Beleg, wenn ein Restsaldo-Block erkannt wurde.</param>
    /// <param name="Zweifel">
    /// Beleghinweis, wenn der Beleg sagt, dass schon gezahlt wurde, aber kein eindeutiger
    /// Zahlbetrag/Restsaldo belegt ist. Dann wird keine BT-115 gebildet.
    /// </param>
    public sealed record Stand(
        decimal Gezahlt,
        decimal? Rest,
        string Zweifel) // "" = eindeutig
    {
    }

    /// <summary>Toleranz beim Vergleich von Beträgen (Rundung des Belegs).</summary>
    private const decimal Toleranz = 0.01m;

    /// <summary>
    /// Wie viele Zeilen unter der Zeile mit dem Gesamtbetrag gesucht wird. Ein Zahlungsvermerk
    /// steht dicht darunter; ein Betrag weiter unten gehört zu einem anderen Block.
    /// </summary>
    private const int Fenster = 8;

    /// <summary>Zahlungsvermerk.</summary>
    private static readonly Regex ZahlungsWort = new(@"\b(?:zahlung(?:en)?|bezahlt|gezahlt|erhalten|barzahlung|anzahlung|vorauszahlung|kartenzahlung|ec[- ]?karte|girocard|kreditkarte|mastercard|visa|amex|maestro|paypal|bar)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Vermerk, dass ein Betrag <i>abgezogen</i> wird.</summary>
    private static readonly Regex AbzugsWort = new(
        @"abz(?:ü|ue)glich|abzgl|(?<!\S)\./\.|bereits|erhalten|bezahlt|gezahlt", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Wort, das einen noch offenen Betrag benennt.</summary>
    private static readonly Regex RestWort = new(
        @"\bsaldo\b|\boffen(?:er|e)?\b|restbetrag|noch\s+zu\s+zahlen|verbleibend|\bzu\s+zahlen\b|zahlbetrag",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Wort, das ausdrücklich einen offenen Rest benennt (ohne „zu zahlen“/„Zahlbetrag“).</summary>
    private static readonly Regex OffenerRestWort = new(
        @"\bsaldo\b|\boffen(?:er|e)?\b|restbetrag|noch\s+zu\s+zahlen|verbleibend",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Ein negativer Betrag: Minus <i>vor</i> oder <i>nach</i> dem Zahlwert.</summary>
    private static readonly Regex NegativerBetrag = new(
        @"(?<![\d,.])-\s?\d{1,3}(?:\.\d{3})*,\d{2}\b|\b\d{1,3}(?:\.\d{3})*,\d{2}-(?!\d)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Ein schwacher Hinweis aufs Zahlen: „Zahlungsart: bar“, <c>Karte</c>, <c>EC</c>.
    /// </summary>
    private static readonly Regex SchwacherHinweis = new(
        @"zahl(?:ungs)?(?:art|weise|form|methode)\b\s*:?\s*(?:bar|ec|karte|kartenzahlung|girocard|kreditkarte)\b" +
        @"|barzahlung|barverkauf|kartenzahlung|ec-?karte|girocard|\bin\s+bar\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Eine Zeile, die ein Angebot <i>macht</i>, ist kein Vermerk.</summary>
    private static readonly Regex AngebotMuster = new(
        @"möglich|moeglich|akzeptier|bieten\s+(?:wir|ihnen)|können\s+sie|sie\s+können",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Zahlungsvermerk mit negativem Betrag in der Zeile.</summary>
    public static bool IstZahlungszeile(string text) =>
        ZahlungsWort.IsMatch(text) && NegativerBetrag.IsMatch(text);

    /// <summary>
    /// Liest den Zahlungsstand unter der Zeile mit dem Gesamtbetrag.
    /// <para>
    /// Findet sich dort nichts, sucht sie nach schwachen Hinweisen aufs Zahlen – außer wenn
    /// <paramref name="textSagtBezahlt"/> schon gilt.
    /// </para>
    /// </summary>
    public static Stand? Erkenne(IReadOnlyList<List<TextWort>> zeilen, decimal brutto, bool textSagtBezahlt)
    {
        if (brutto <= 0)
        {
            return null;
        }
        Stand? stand = null;
        // The first total line that yields a result wins; later lines carrying the same amount are
        // not examined once a result is set.
        for (var i = 0; i < zeilen.Count && stand is null; i++)
        {
            // Skip lines that only echo the total as a payment or as an open balance, so the
            // search starts at the real total line, not inside its own payment block.
            if (!Enthaelt(zeilen[i], brutto) || IstZahlungsZeile(zeilen[i], out _) || RestWort.IsMatch(Text(zeilen[i])))
            {
                continue;
            }
            var bekannteZahlung = 0m;
            var zahlungGesehen = false;
            // Look at most eight lines below the total; the first line with an amount that is
            // neither a payment ends the scan.
            for (var j = i + 1; j < zeilen.Count && j <= i + Fenster; j++)
            {
                if (IstZahlungsZeile(zeilen[j], out var negativ))
                {
                    // Payments are summed as positive values; two lines of -30,60 add up to 61,20.
                    bekannteZahlung += negativ;
                    zahlungGesehen = true;
                    continue;
                }
                var beträge = Betraege(zeilen[j]);
                if (beträge.Count == 0)
                {
                    continue;
                }
                // Only a balance line with exactly one amount counts; a line with several amounts
                // ends the scan without a result.
                if (RestWort.IsMatch(Text(zeilen[j])) && beträge.Count == 1)
                {
                    var rest = Math.Abs(beträge[0]);
                    // A balance below the total means part was paid, e.g. total 100,00 and balance
                    // 40,00 give 60,00 paid.
                    if (rest < brutto - Toleranz)
                    {
                        stand = MitRest(brutto, rest, zahlungGesehen ? bekannteZahlung : null);
                        break;
                    }
                    // A balance equal to the total while the text says paid is a contradiction and
                    // becomes a query, but only for wording that explicitly names an open rest.
                    if (textSagtBezahlt && Math.Abs(rest - brutto) <= Toleranz && OffenerRestWort.IsMatch(Text(zeilen[j])))
                    {
                        stand = new Stand(0m, rest,
                            "Auf dem Beleg steht „bezahlt“, aber auch noch " + Geld(rest) + " offen.");
                    }
                }
                break;
            }
            if (stand is null && zahlungGesehen)
            {
                // Payments without a balance line: equal to the total means fully paid, less means
                // a query, more yields no result and the next total line is tried.
                stand = Math.Abs(bekannteZahlung - brutto) <= Toleranz
                    ? new Stand(brutto, null, string.Empty)
                    : bekannteZahlung < brutto
                        ? new Stand(bekannteZahlung, null,
                            "Auf dem Beleg steht eine Zahlung von " + Geld(bekannteZahlung) + ", aber kein offener Rest.")
                        : null;
            }
        }
        // When the text already says paid, weak hints add nothing and are not searched.
        if (stand is not null || textSagtBezahlt)
        {
            return stand;
        }
        foreach (var zeile in zeilen)
        {
            var text = Text(zeile);
            var treffer = SchwacherHinweis.Match(text);
            // Lines that merely offer a payment method, such as "card payment possible", do not
            // count as evidence of payment.
            if (treffer.Success && !AngebotMuster.IsMatch(text))
            {
                return new Stand(0m, null, "Auf dem Beleg steht „" + Kurz(text, treffer) + "“ – ist die Rechnung schon bezahlt?");
            }
        }
        return null;
    }

    /// <summary>Bildet den Stand, wenn Zahlungen und ein gedruckter Rest in Rede stehen.</summary>
    private static Stand? MitRest(decimal brutto, decimal rest, decimal? gezahlt)
    {
        // The paid part is always derived from the printed balance, even when the summed payments
        // differ; the difference only raises a query.
        var erwartet = brutto - rest;
        if (gezahlt is { } wert)
        {
            if (Math.Abs(wert - erwartet) > Toleranz)
            {
                return new Stand(erwartet, rest,
                    $"Zahlungen von {Geld(wert)} und ein offener Rest von {Geld(rest)} " +
                    $"passen nicht zum Gesamtbetrag {Geld(brutto)}.");
            }
        }
        else if (rest > Toleranz)
        {
            // Ein offener Rest ohne belegte Zahlung bleibt unentschieden.
            return null;
        }
        // Also reached with no payments and a balance within tolerance of zero, which reads as
        // fully paid.
        return new Stand(erwartet, rest, string.Empty);
    }

    /// <summary>
    /// Schreibt Zahlungsart/Vorauszahlungen/Zweifel in die Rechnung – einheitlich, egal welcher
    /// Sucher den Stand fand.
    /// </summary>
    /// <param name="rechnung">Die Rechnung, die geändert wird.</param>
    /// <param name="stand">Der Zahlungsstand.</param>
    /// <param name="offeneZahlungsart">Die Zahlungsart, die eine offene Rechnung behält.</param>
    public static void WendeAn(Invoice rechnung, Stand stand, Zahlungsart offeneZahlungsart)
    {
        // A doubtful result changes nothing but the query text; payment method and prepayments
        // stay as they were.
        if (stand.Zweifel.Length > 0)
        {
            rechnung.ZahlungsNachfrage = stand.Zweifel;
            return;
        }
        // A balance of at most 0,01 counts as paid even when the paid sum differs from the total.
        if (Math.Abs(stand.Gezahlt - rechnung.BruttoMitRundung) <= Toleranz || stand.Rest is <= Toleranz)
        {
            rechnung.Zahlungsart = Zahlungsart.BereitsBezahlt;
            return;
        }
        // Schon bekannte Vorauszahlungen sind abgezogen; nur der Unterschied wird neu verbucht.
        var vorab = Math.Round(stand.Gezahlt - rechnung.Vorauszahlungen.Sum(v => v.Betrag), 2, MidpointRounding.AwayFromZero);
        // Negative means the prepayments already recorded exceed what the receipt shows as paid.
        if (vorab < -Toleranz)
        {
            rechnung.ZahlungsNachfrage = "Erkannte Vorauszahlungen und der gedruckte Rest von " +
                Geld(stand.Rest.GetValueOrDefault()) + " passen nicht zusammen.";
            return;
        }
        if (vorab > Toleranz)
        {
            rechnung.Vorauszahlungen.Add(new Vorauszahlung { Betrag = vorab });
        }
        // A partly paid invoice must not stay marked as paid, so it gets the method for open
        // invoices.
        if (rechnung.Zahlungsart == Zahlungsart.BereitsBezahlt)
        {
            rechnung.Zahlungsart = offeneZahlungsart;
        }
    }

    /// <summary>
    /// Eine Zahlungszeile: Zahlungsvermerk und genau ein Betrag, der negativ geschrieben oder als
    /// Abzug benannt ist. Zeilen mit Prozentangaben zählen nicht.
    /// </summary>
    private static bool IstZahlungsZeile(List<TextWort> zeile, out decimal betrag)
    {
        betrag = 0m;
        var text = Text(zeile);
        if (!ZahlungsWort.IsMatch(text) || text.Contains('%'))
        {
            return false;
        }
        var geld = SummenBlockErkenner.GeldWorte(zeile);
        // Exactly one nonzero amount is required; the minus is stripped before parsing and judged
        // separately below.
        if (geld.Count != 1 || !SummenBlockErkenner.TryParseGeld(geld[0].Text.Trim().Trim('-'), out var wert) || wert == 0m)
        {
            return false;
        }
        var roh = geld[0].Text.Trim();
        // A minus may stand before or after the number, or as a separate word in front of it, as
        // in "- 61,20".
        var negativ = roh.StartsWith('-') || roh.EndsWith('-') ||
            Regex.IsMatch(text, @"(?<!\S)-\s*" + Regex.Escape(roh.Trim('-')));
        // A positive amount counts only if the wording names a deduction, such as "bereits gezahlt
        // 61,20".
        if (!negativ && !AbzugsWort.IsMatch(text))
        {
            return false;
        }
        betrag = Math.Abs(wert);
        return true;
    }

    /// <summary>Die Beträge einer Zeile, ohne Minuszeichen gelesen.</summary>
    private static List<decimal> Betraege(List<TextWort> zeile) => SummenBlockErkenner.GeldWorte(zeile)
        .Select(w => SummenBlockErkenner.TryParseGeld(w.Text.Trim().Trim('-'), out var betrag) ? betrag : (decimal?)null)
        .Where(w => w.HasValue)
        .Select(w => w!.Value)
        .ToList();

    /// <summary>Enthält die Zeile den gesuchten Betrag – auch negativ geschrieben?</summary>
    private static bool Enthaelt(List<TextWort> zeile, decimal betrag) =>
        Betraege(zeile).Any(w => Math.Abs(Math.Abs(w) - betrag) <= Toleranz);

    /// <summary>Der Zeilentext in Lesereihenfolge.</summary>
    private static string Text(List<TextWort> zeile) =>
        string.Join(" ", zeile.OrderBy(w => w.X).Select(w => w.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>Treffer mit etwas Umfeld für eine Nachfrage.</summary>
    private static string Kurz(string text, Match treffer)
    {
        // Up to 20 characters either side of the hint, cut at the text bounds.
        var von = Math.Max(0, treffer.Index - 20);
        var bis = Math.Min(text.Length, treffer.Index + treffer.Length + 20);
        return text[von..bis].Trim();
    }

    /// <summary>„1.234,56 €“.</summary>
    private static string Geld(decimal betrag) => betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " €";
}
