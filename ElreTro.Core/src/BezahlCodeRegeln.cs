/*
 * Builds the GiroCode content for an invoice, or a readable reason why there is none. In Pruefe's
 * result exactly one of the two tuple items is non-null. The checks run in a fixed order, so only
 * the first failing reason is reported. Verwendungszweck fills the company template, and
 * SkontoZeilen derives the discount lines. GiroCode supplies the whitespace and case normalisation
 * and the final byte-size check.
 */
using System.Globalization;

namespace ElreTro.Core;

/// <summary>
///     Wer darf wie viel wofür kodieren – ein Regelwerk für alle Oberflächen.
/// </summary>
public static class BezahlCodeRegeln
{
    /// <summary>
    /// Its two comma-separated parts are handled separately in Verwendungszweck, so a blank
    /// customer number drops only the "Kd-Nr." part.
    /// </summary>
    public const string StandardZweck = "Rechnung [RG-Nr], Kd-Nr. [Kundennummer]";
    /// <summary>
    /// BezahlCodeGestaltung also uses this as the Schlicht default and to recognise an unchanged
    /// company text.
    /// </summary>
    public const string Hinweis = "GiroCode: mit Banking-App bezahlen";

    /// <summary>
    ///     Der fertige Code – oder ein lesbarer Grund, warum es keinen gibt. Feste Reihenfolge der Prüfungen
    ///     (Korrektur → Lastschrift → Bezahlt → Fremdwährung → Betrag → Kundenschalter →
    ///     IBAN → IBAN auf dem Beleg → Kontoinhaber → Passt-Prüfung).
    /// </summary>
    public static (BezahlCodeInhalt? Ergebnis, string? Grund) Pruefe(Invoice rechnung, Stammdaten stammdaten,
        bool kundeOhneCode, IEnumerable<string> gedruckteIbans, DateTime heute)
    {
        if (rechnung.IstKorrekturbeleg)
            return (null,
                (rechnung.Belegart == Belegart.Gutschrift ? "Gutschrift" : "Rechnungskorrektur") +
                " – es ist nichts zu überweisen.");
        if (rechnung.Zahlungsart == Zahlungsart.Lastschrift)
            return (null, "Lastschrift – der Betrag wird eingezogen.");
        // A due amount of zero or below counts as paid, whatever the payment type.
        if (rechnung.Zahlungsart == Zahlungsart.BereitsBezahlt || rechnung.FaelligerBetrag <= 0)
            return (null, "Bereits bezahlt – es ist nichts mehr zu überweisen.");
        if (!string.IsNullOrEmpty(rechnung.FremdeWaehrung))
            return (null, "Nicht in Euro – der Bezahl-Code kennt nur Euro.");
        // This runs after the euro check, so the limit is always compared against a euro amount.
        if (rechnung.FaelligerBetrag > GiroCode.MaxBetrag)
            return (null, "Betrag zu groß für einen Bezahl-Code.");
        if (kundeOhneCode) return (null, "Für diesen Kunden abgeschaltet (Kunden → Kunde bearbeiten).");

        // Kompakt strips all whitespace and uppercases, so "de02 1203 ..." compares equal to
        // printed forms of the same IBAN.
        var iban = GiroCode.Kompakt(stammdaten.Iban);
        if (!IbanValidator.IstGueltig(iban))
            return (null, "IBAN fehlt oder ist ungültig (Einstellungen → Firma).");
        // A null list counts as empty, and invalid printed IBANs are dropped. The company IBAN
        // must appear only when at least one valid IBAN is printed.
        var aufBeleg = (gedruckteIbans ?? Array.Empty<string>()).Select(GiroCode.Kompakt)
            .Where(IbanValidator.IstGueltig).ToList();
        if (aufBeleg.Count > 0 && !aufBeleg.Contains(iban))
            return (null,
                $"Auf dem Beleg steht eine andere IBAN ({GiroCode.IbanKurz(aufBeleg[0])}) als unter Einstellungen → Firma " +
                $"({GiroCode.IbanKurz(iban)}) – bitte prüfen, solange gibt es keinen Bezahl-Code.");
        // A blank Kontoinhaber falls back to the sender name.
        var inhaber = string.IsNullOrWhiteSpace(stammdaten.Kontoinhaber)
            ? stammdaten.AbsenderName
            : stammdaten.Kontoinhaber;
        if (string.IsNullOrWhiteSpace(inhaber)) return (null, "Kontoinhaber fehlt (Einstellungen → Firma).");

        var zweck = Verwendungszweck(rechnung, stammdaten.BezahlCodeZweck);
        var ergebnis = new BezahlCodeInhalt(inhaber.Trim(), iban, GiroCode.Kompakt(stammdaten.Bic), rechnung.FaelligerBetrag,
            zweck, SkontoZeilen(rechnung, stammdaten.BezahlCodeSkontoHinweis, heute));
        // Name and purpose are each capped separately, so only this UTF-8 byte count of the full
        // text against MaxBytes catches their combined length.
        return GiroCode.PasstInCode(ergebnis.GiroCodeText)
            ? (ergebnis, null)
            : (null, "Kontoinhaber und Verwendungszweck sind zusammen zu lang für einen Bezahl-Code.");
    }

    /// <summary>
    ///     Verwendungszweck der Firma: Platzhalter je durch Komma getrenntem Teil der Vorlage, Teile mit leer
    ///     gewordenem Feld entfallen ganz; ist nichts übrig, gilt „Rechnung [Nr]".
    /// </summary>
    public static string Verwendungszweck(Invoice rechnung, string vorlage)
    {
        // The template is split before replacement, so commas inside field values never split
        // parts. A blank field value becomes "\0", and any part containing it is dropped. For
        // example, with customer number empty the default yields "Rechnung 17".
        var teile = (string.IsNullOrWhiteSpace(vorlage) ? StandardZweck : vorlage)
            .Split(',')
            .Select(t => Platzhalter.Ersetze(t, rechnung, null, null, w => w.Trim().Length == 0 ? "\0" : w.Trim()).Trim())
            .Where(t => t.Length > 0 && !t.Contains('\0'));
        var zweck = string.Join(", ", teile);
        // When every part is dropped, the invoice number is used. The result is then flattened to
        // one line and capped at 140 characters.
        return GiroCode.Zweck(zweck.Length > 0 ? zweck : "Rechnung " + rechnung.Nummer);
    }

    /// <summary>
    ///     Skonto-Hinweis als Zeilen: die früheste noch laufende Skontofrist und der Betrag nach Abzug.
    /// </summary>
    public static IReadOnlyList<string> SkontoZeilen(Invoice rechnung, bool skontoHinweis, DateTime heute)
    {
        var zeilen = new List<string>();
        // An unset invoice date (default DateTime) yields no lines, as does a switched-off hint.
        if (!skontoHinweis || rechnung.Datum == default) return zeilen;
        // Only percentages strictly between 0 and 100 count. The shortest term whose deadline is
        // still today or later wins. For example, with an invoice on the 1st, terms of 7 and 14
        // days, and today the 10th, the 14-day term is chosen.
        var skonto = rechnung.Skonti.Where(s => s.Prozent > 0 && s.Prozent < 100).OrderBy(s => s.Tage)
            .FirstOrDefault(s => rechnung.Datum.Date.AddDays(s.Tage) >= heute.Date);
        if (skonto == null) return zeilen;
        // For example, 200.00 due at 2 % gives 200 × 98 / 100 = 196.00, rounded to cents with
        // halves away from zero.
        var skontoBetrag = Math.Round(rechnung.FaelligerBetrag * (100 - skonto.Prozent) / 100m, 2, MidpointRounding.AwayFromZero);
        zeilen.Add($"Bei Zahlung bis {rechnung.Datum.AddDays(skonto.Tage):dd.MM.yyyy}");
        // With de-DE, 2.5 prints as "2,5" and 1234.5 as "1.234,50".
        zeilen.Add($"{skonto.Prozent.ToString("0.##", De)} % Skonto: {skontoBetrag.ToString("N2", De)} €");
        return zeilen;
    }

    internal static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
}
