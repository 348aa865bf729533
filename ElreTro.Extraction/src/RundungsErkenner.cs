using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Eine im Summenblock gedruckte Rundungszeile: Betrag (mit Vorzeichen, falls erkannt), ob das Vorzeichen
/// feststeht, das Geldwort und der Zeilenindex.
/// </summary>
public sealed record RundungsZeile(decimal Betrag, bool MitVorzeichen, TextWort Wort, int Zeile);

/// <summary>
/// Gegengeprüfte Rundung: der gelesene Betrag, ob sein Vorzeichen sicher ist, und das Geldwort.
/// </summary>
public sealed record GeleseneRundung(decimal Betrag, bool Sicher, TextWort Wort);

public static class RundungsErkenner
{
    /// <summary>
    /// Half a cent, so amounts that agree after rounding to two decimals count as equal.
    /// </summary>
    private static readonly decimal Toleranz = 0.005m;
    private static readonly Regex RundungsWort = new("rundung|rounding", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Abrundung = new("abrundung|abgerundet", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Aufrundung = new("aufrundung|aufgerundet", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Beschriftungen von Endbetragszeilen, gegen die eine Rundung geprüft wird.
    private static readonly Regex ZahlbetragWort = new("zu\\s+zahlen|zahlungsbetrag|gerundet", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Alle Rundungszeilen: genau ein Geldwort, links davon eine Beschriftung mit „Rundung"/„Rounding",
    /// die keine bekannte Summenbeschriftung ist, und ein Betrag unter 1,00 ungleich 0.
    /// </summary>
    public static List<RundungsZeile> Finde(IReadOnlyList<List<TextWort>> zeilen)
    {
        var ergebnis = new List<RundungsZeile>();
        for (var zi = 0; zi < zeilen.Count; zi++)
        {
            // Sorting by X gives left-to-right reading order, which the label test below relies
            // on.
            var woerter = zeilen[zi].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
            var text = string.Join(" ", woerter.Select(w => w.Text.Trim()));
            if (!RundungsWort.IsMatch(text)) continue;
            if (VorauszahlungsErkenner.HatAbschlagsMarker(text)) continue; // Vorauszahlung ausschließen
            var geld = SummenBlockErkenner.GeldWorte(zeilen[zi]);
            // Exactly one money word is required; a line with two amounts is not treated as a
            // rounding line.
            if (geld.Count != 1) continue;
            // Only words ending left of the amount form the label, so the rounding word must
            // precede the amount.
            var labelText = string.Join(" ", woerter.Where(w => w.X + w.Breite <= geld[0].X).Select(w => w.Text.Trim()));
            // A label that is also a known totals label is excluded, so that line is not counted
            // as rounding.
            if (!RundungsWort.IsMatch(labelText) || SummenBlockErkenner.ErkenneLabel(labelText, out _)) continue;
            // Rounding is assumed to be under one currency unit; zero or larger values are
            // rejected.
            if (!SummenBlockErkenner.TryParseGeld(SummenBlockErkenner.OhneWaehrung(geld[0].Text.Trim()), out var b) || b == 0m || Math.Abs(b) >= 1.00m) continue;
            // A negative amount, a trailing minus or dash, or a word for rounding down all fix the
            // sign as negative, e.g. "Abrundung 0,03" gives -0.03.
            var mitVorzeichen = b < 0m || Regex.IsMatch(labelText, "[-−–]\\s*$") || Abrundung.IsMatch(labelText);
            var aufrunden = Regex.IsMatch(labelText, "\\+\\s*$") || Aufrundung.IsMatch(labelText);
            var vorzeichenBetrag = mitVorzeichen ? -Math.Abs(b) : Math.Abs(b);
            // The sign is also counted as known when the label says round up, and then the amount
            // stays positive.
            ergebnis.Add(new RundungsZeile(vorzeichenBetrag, mitVorzeichen || aufrunden, geld[0], zi));
        }
        return ergebnis;
    }

    /// <summary>
    /// Bestimmt die gedruckte Rundung: von der letzten Rundungszeile aus wird jeder mögliche Betrag (bei
    /// unbekanntem Vorzeichen beide) auf das Brutto addiert und gegen den gedruckten Zahlbetrag oder eine
    /// Endbetragszeile darunter geprüft.
    /// </summary>
    public static GeleseneRundung? Bestimme(IReadOnlyList<List<TextWort>> zeilen, decimal brutto, decimal? gedruckt)
    {
        // Walks from the last rounding line upward, so the line nearest the final amount is tried
        // first.
        foreach (var r in Finde(zeilen).AsEnumerable().Reverse())
        {
            // When the sign is unknown, both +b and -b are tried, with +b first.
            foreach (var betrag in r.MitVorzeichen ? new[] { r.Betrag } : new[] { r.Betrag, -r.Betrag })
            {
                var ziel = brutto + betrag;
                var bestaetigt = (gedruckt.HasValue && Math.Abs(gedruckt.Value - ziel) <= Toleranz)
                    || EndbetraegeDarunter(zeilen, r.Zeile).Any(b => Math.Abs(b - ziel) <= Toleranz);
                if (bestaetigt)
                    return new GeleseneRundung(betrag, r.MitVorzeichen || betrag > 0m, r.Wort);
            }
        }
        return null;
    }

    /// <summary>
    /// True if some rounding line above bisZeile closes netto + steuer to brutto; the subtraction
    /// is tried only for lines without a fixed sign.
    /// </summary>
    public static bool ErklaertDifferenz(IReadOnlyList<RundungsZeile> rundungen, decimal netto, decimal steuer, decimal brutto, int bisZeile = int.MaxValue)
        => rundungen.Any(r => r.Zeile < bisZeile
            && (Math.Abs(netto + steuer + r.Betrag - brutto) <= Toleranz
                || (!r.MitVorzeichen && Math.Abs(netto + steuer - r.Betrag - brutto) <= Toleranz)));

    /// <summary>Geldwörter der Endbetragszeilen darunter („Gesamtbetrag", „Zahlungsbetrag", „Zu zahlen").</summary>
    private static IEnumerable<decimal> EndbetraegeDarunter(IReadOnlyList<List<TextWort>> zeilen, int ab)
    {
        // Only lines below the rounding line are searched, because the final amount follows it.
        for (var i = ab + 1; i < zeilen.Count; i++)
        {
            var geld = SummenBlockErkenner.GeldWorte(zeilen[i]);
            if (geld.Count == 0) continue;
            var labelText = string.Join(" ", zeilen[i]
                .Where(w => w.X + w.Breite <= geld[0].X)
                .OrderBy(w => w.X)
                .Select(w => w.Text.Trim()));
            if (SummenBlockErkenner.ErkenneLabel(labelText, out var rolle) && rolle == RegionRolle.BruttoSumme
                || ZahlbetragWort.IsMatch(labelText))
                foreach (var g in geld)
                    if (SummenBlockErkenner.TryParseGeld(SummenBlockErkenner.OhneWaehrung(g.Text.Trim()), out var b))
                        yield return b;
        }
    }
}
