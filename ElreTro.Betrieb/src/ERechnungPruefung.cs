using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Pdf;

namespace ElreTro.Betrieb;

/// <summary>Wie es um den Abgleich PDF↔Daten steht.</summary>
public enum AbgleichStand : int
{
    /// <summary>Genau so steht es auch in der PDF.</summary>
    Gleich = 0,
    /// <summary>In der PDF steht etwas anderes – vor der Zahlung nachfragen.</summary>
    Abweichend = 2,
    /// <summary>In der PDF steht es nicht – bitte im Bild vergleichen. Sagt über die Datei noch nichts.</summary>
    NichtGefunden = 1,
}

/// <summary>Eine Zeile in der Tabelle „In den Daten steht … in der PDF steht …“.</summary>
public sealed record AbgleichZeile(string Name, AbgleichStand Stand, string Text);

/// <summary>
/// Wertet die Prüfung der E-Rechnung (veraPDF nach ZUGFeRD-Regelwerk) für die Anzeige aus:
/// die Ampel, die Überschrift, die Erklärung, der Abgleich PDF↔Daten und die Rückfrage per E-Mail.
/// </summary>
public static class ERechnungPruefung
{
    /// <summary>Die Ampelstufe zum Ergebnis der Prüfung.</summary>
    public static ERechnungStufe Stufe(ValidatorBericht bericht, IReadOnlyList<AbgleichZeile>? abgleich = null)
    {
        // Any fatal finding makes the verdict red, whatever the warnings or the comparison show;
        // red outranks yellow.
        if (bericht.Fatale.Count > 0)
        {
            return ERechnungStufe.Rot;
        }

        // Yellow comes from warnings or from any comparison row that is not Gleich, so a value
        // that is only missing from the PDF text also turns a valid invoice yellow.
        if (bericht.Warnungen.Count > 0 || (abgleich is not null && abgleich.Any(a => a.Stand != AbgleichStand.Gleich)))
        {
            return ERechnungStufe.Gelb;
        }

        return ERechnungStufe.Gruen;
    }

    /// <summary>„1 Fehler“ / „2 Fehler“ (einzahl/mehrzahl bestimmen die Form).</summary>
    public static string Anzahl(int zahl, string einzahl, string mehrzahl) => zahl == 1 ? $"1 {einzahl}" : $"{zahl} {mehrzahl}";

    /// <summary>Die eine Zeile über dem Ergebnis.</summary>
    public static string Ueberschrift(ERechnungStufe stufe, ValidatorBericht? bericht, IReadOnlyList<AbgleichZeile>? abgleich, bool eigene)
    {
        // A missing report counts as zero errors and zero hints, so the headline can still be
        // built while the check is running.
        int fehler = bericht?.Fatale.Count ?? 0;
        int hinweise = bericht?.Warnungen.Count ?? 0;
        int abweichungen = abgleich?.Count(a => a.Stand != AbgleichStand.Gleich) ?? 0;
        // Any stage not listed, red included, falls to the last arm, which names the error count.
        return stufe switch
        {
            ERechnungStufe.Laeuft => "Wird mit den offiziellen Prüfregeln geprüft …",
            ERechnungStufe.Gruen => "In Ordnung – diese E-Rechnung entspricht den offiziellen Regeln",
            ERechnungStufe.Gelb => hinweise == 0
                ? "Gültig, aber PDF und Daten weichen ab"
                : "In Ordnung, mit " + Anzahl(hinweise, "Hinweis", "Hinweisen") + (abweichungen > 0 ? " und " + Anzahl(abweichungen, "Abweichung", "Abweichungen") : string.Empty),
            _ => Anzahl(fehler, "Fehler", "Fehler") + (eigene ? " – diese E-Rechnung bitte nicht verschicken" : " – bitte beim Absender nachfragen"),
        };
    }

    /// <summary>Der Satz darunter: was es bedeutet und was der Empfänger tun soll.</summary>
    public static string Erklaerung(ERechnungStufe stufe, ValidatorBericht? bericht, IReadOnlyList<AbgleichZeile>? abgleich, bool eigene, string regelwerk)
    {
        // Only "Abweichend" or "NichtGefunden" rows count here; a null comparison means no
        // deviation.
        bool abweichung = abgleich?.Any(a => a.Stand != AbgleichStand.Gleich) ?? false;
        return stufe switch
        {
            ERechnungStufe.Laeuft => "Das dauert beim ersten Mal einige Sekunden.",
            ERechnungStufe.Gruen => $"Geprüft nach {regelwerk}.",
            ERechnungStufe.Gelb => abweichung && bericht?.Warnungen.Count is null or 0
                ? "Verbindlich sind die Daten (XML). Vergleichen Sie die markierten Angaben, bevor Sie zahlen."
                : eigene
                    ? "Die E-Rechnung ist gültig. Hinweise sind Empfehlungen; Ihr Kunde kann sie trotzdem verarbeiten."
                    : "Die E-Rechnung ist gültig. Hinweise sind Empfehlungen; Sie können sie trotzdem buchen.",
            _ => eigene
                ? "Nach den aktuellen Regeln ist sie nicht gültig. Drucken Sie den Beleg erneut und erstellen Sie die E-Rechnung im Prüffenster neu."
                : "Formal ist diese Datei keine gültige E-Rechnung. Fordern Sie eine korrigierte Fassung an, bevor Sie zahlen.",
        };
    }

    /// <summary>Ein Befund in geraden Worten, ohne Nummern, ohne umgebenden Leerraum.</summary>
    public static string Klartext(ValidatorBefund befund) => Core.Klartext.OhneNummern(befund.TextDeutsch).Trim();

    /// <summary>Die Trefferzeile: „gültig“, „1 Hinweis“ oder „2 Fehler“.</summary>
    public static string Kurz(ValidatorBericht bericht)
    {
        // Errors take precedence: with one fatal finding and three warnings the line reads "1
        // Fehler".
        if (bericht.Fatale.Count > 0)
        {
            return Anzahl(bericht.Fatale.Count, "Fehler", "Fehler");
        }

        return bericht.Warnungen.Count > 0 ? Anzahl(bericht.Warnungen.Count, "Hinweis", "Hinweise") : "gültig";
    }

    /// <summary>
    /// Die Rückfrage an den Absender als „mailto:“-Link – vorausgefüllt mit den Fehlern der Prüfung
    /// nach den offiziellen Prüfregeln und den Angaben, in denen PDF und Daten voneinander abweichen.
    /// </summary>
    public static string RueckfrageMail(ERechnungBeleg beleg, ValidatorBericht bericht, IReadOnlyList<AbgleichZeile>? abgleich = null)
    {
        StringBuilder sb = new();
        sb.Append("Guten Tag,\r\n\r\n");
        // The invariant culture keeps the number and the "dd.MM.yyyy" date independent of the
        // machine's locale; 5 March 2024 becomes "05.03.2024".
        sb.Append(CultureInfo.InvariantCulture, $"Ihre E-Rechnung {beleg.Nummer}");
        if (beleg.Datum is DateTime datum)
        {
            sb.Append(CultureInfo.InvariantCulture, $" vom {datum:dd.MM.yyyy}");
        }

        // CRLF line breaks are used throughout the body, as mail bodies expect.
        sb.Append(" entspricht nach unserer Prüfung nicht den offiziellen Regeln für E-Rechnungen (EN 16931");
        sb.Append(beleg.IstXRechnung ? ", XRechnung" : string.Empty).Append(").\r\n\r\n");

        // Only fatal findings and "Abweichend" rows go into the mail; warnings and "NichtGefunden"
        // rows are left out.
        IEnumerable<string> meldungen = bericht.Fatale.Select(b => $"{Klartext(b)} (Regel {b.Regel})")
            .Concat(abgleich?.Where(a => a.Stand == AbgleichStand.Abweichend).Select(a => a.Text) ?? Enumerable.Empty<string>());
        // Identical texts appear once, so the same IBAN deviation reported twice makes one line.
        List<string> liste = meldungen.Distinct(StringComparer.Ordinal).ToList();
        if (liste.Count > 0)
        {
            sb.Append("Gefunden wurde:\r\n");
            foreach (string meldung in liste)
            {
                sb.Append("- ").Append(meldung).Append("\r\n");
            }

            sb.Append("\r\n");
        }

        // Without errors or deviations the list block is skipped entirely and the mail still asks
        // for a corrected invoice.
        sb.Append("Bitte senden Sie uns eine korrigierte E-Rechnung.\r\n\r\nVielen Dank und freundliche Grüße");

        // Trim drops the trailing space when the invoice number is empty.
        string betreff = ("Rückfrage zu Ihrer E-Rechnung " + beleg.Nummer).Trim();
        // Address, subject and body are each percent-encoded, so spaces, umlauts and line breaks
        // survive in the link.
        return "mailto:" + Uri.EscapeDataString(beleg.Verkaeufer.Mail.Trim())
            + "?subject=" + Uri.EscapeDataString(betreff) + "&body=" + Uri.EscapeDataString(sb.ToString());
    }

    /// <summary>
    /// Gleicht die Rechnungsdaten mit dem ab, was die PDF als Text enthält – die beiden sind bei ZUGFeRD von Hause
    /// aus redundant, und was bereits in einem Beleg steht, lässt sich am Bildschirm abgleichen.
    ///
    /// Abgeglichen werden die Kerngrößen einer Rechnung: Nummer, Datum, Betrag und Bankverbindung.
    ///
    /// Eine IBAN, die es im PDF gibt, nur anders geschrieben, ist nicht dasselbe wie eine fremde IBAN.
    /// </summary>
    public static IReadOnlyList<AbgleichZeile> Abgleich(ERechnungBeleg beleg, string? pdfText)
    {
        List<AbgleichZeile> zeilen = [];
        // Without usable PDF text there is nothing to compare; an empty list keeps the verdict
        // from turning yellow on its own.
        if (string.IsNullOrWhiteSpace(pdfText))
        {
            return zeilen;
        }

        // Whitespace is removed on both sides before searching, so "DE12 3456" in the PDF matches
        // "DE123456" in the data.
        string kompakt = OhneLeerraum(pdfText!);
        Anp("Rechnungsnummer", beleg.Nummer, beleg.Nummer);
        if (beleg.Datum is DateTime datum)
        {
            // Several spellings are tried; 5 March 2024 also matches "05.03.24", "5. März 2024"
            // and "2024-03-05".
            Anp("Datum", datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                datum.ToString("dd.MM.yy", CultureInfo.InvariantCulture),
                datum.ToString("d. MMMM yyyy", De),
                datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        if (beleg.Zahlbetrag is decimal betrag)
        {
            // The label shows "1.234,50 €"; the accepted forms are "1.234,50", "1234,50" and
            // "1,234.50".
            Anp("Betrag", betrag.ToString("N2", De) + " " + beleg.Waehrung.Replace("EUR", "€", StringComparison.Ordinal),
                betrag.ToString("N2", De), betrag.ToString("0.00", De), betrag.ToString("N2", CultureInfo.InvariantCulture));
        }

        // IBANs are compared uppercase and without spaces; empty and repeated IBANs are skipped.
        foreach (string iban in beleg.Zahlungen.Select(z => OhneLeerraum(z.Iban).ToUpperInvariant()).Where(i => i.Length > 0).Distinct(StringComparer.Ordinal))
        {
            if (kompakt.Contains(iban, StringComparison.OrdinalIgnoreCase))
            {
                zeilen.Add(new AbgleichZeile("IBAN", AbgleichStand.Gleich, "IBAN " + Gruppiert(iban) + " steht auch in der PDF"));
                continue;
            }

            // If the data's IBAN is absent, the PDF is searched for any other IBAN-shaped text; at
            // least 15 characters keeps short codes out.
            List<string> nahe = IbanMuster.Matches(pdfText!.ToUpperInvariant()).Select(m => OhneLeerraum(m.Value))
                .Where(i => i.Length >= 15 && !string.Equals(i, iban, StringComparison.Ordinal)).Distinct(StringComparer.Ordinal).ToList();
            // Only the first other IBAN found is named; with none found the row says "not found"
            // instead of "deviating".
            zeilen.Add(nahe.Count > 0
                ? new AbgleichZeile("IBAN", AbgleichStand.Abweichend,
                    $"IBAN weicht ab: in der PDF {Gruppiert(nahe[0])}, in den Daten {Gruppiert(iban)}. Vor der Zahlung beim Absender telefonisch nachfragen.")
                : new AbgleichZeile("IBAN", AbgleichStand.NichtGefunden, "IBAN " + Gruppiert(iban) + " steht nicht in der PDF – bitte im Bild vergleichen"));
        }

        return zeilen;

        void Anp(string name, string wert, params string[] formen)
        {
            // An empty value produces no row at all, so an invoice without a number adds nothing.
            if (wert.Length == 0)
            {
                return;
            }

            // Empty forms are skipped because an empty string would be contained in any text.
            bool gefunden = formen.Any(f => f.Length > 0 && kompakt.Contains(OhneLeerraum(f), StringComparison.OrdinalIgnoreCase));
            zeilen.Add(new AbgleichZeile(name, gefunden ? AbgleichStand.Gleich : AbgleichStand.NichtGefunden,
                gefunden ? name + " " + wert + " steht auch in der PDF" : name + " " + wert + " steht so nicht in der PDF – bitte im Bild vergleichen"));
        }
    }

    private static string OhneLeerraum(string text) => new string([.. text.Where(c => !char.IsWhiteSpace(c))]);

    /// <summary>
    /// Groups of four from the left, the last one shorter: a 22-character IBAN gives five groups of
    /// four and one of two.
    /// </summary>
    public static string Gruppiert(string iban) =>
        string.Join(" ", Enumerable.Range(0, (iban.Length + 3) / 4)
            .Select(i => iban.Substring(i * 4, Math.Min(4, iban.Length - (i * 4)))));

    /// <summary>
    /// The one-second timeout bounds the search on long PDF texts and throws when it is exceeded.
    /// </summary>
    private static readonly Regex IbanMuster = new(@"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
}
