/*
 * Applies a template's mappings from total-line labels to roles onto an already extracted invoice.
 * For each mapping, a layout rule finds the labelled line and its amount, and only a unique hit is
 * used. Lines marked as ignored remove a surcharge, deduction or prepayment of the same amount,
 * unless that amount sits where a net, tax or gross total was read. Lines marked as part of net or
 * tax are collected per role, then added to the existing value or stored as a new value in German
 * number format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>Ordnet die Beschriftung einer Summenzeile einer <see cref="SummenzeilenArt"/> zu.</summary>
public sealed class SummenzeilenZuordnung
{
    public string Beschriftung { get; set; } = string.Empty;

    public SummenzeilenArt Art { get; set; }
}

/// <summary>Übernimmt die als Teil des Nettos bzw. der Steuer zugeordneten Summenzeilen und entfernt die als ignoriert zugeordneten wieder.</summary>
public static class Summenzuordnung
{
    /// <summary>
    /// Used for "N2" output, so 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <param name="zeilen">Alle Wortzeilen des Dokuments.</param>
    public static void Wende(Invoice rechnung, ExtraktionsErgebnis extraktion, RechnungTemplate vorlage,
        IReadOnlyList<List<TextWort>> zeilen, IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen)
    {
        // A null or empty mapping list leaves invoice and extraction untouched.
        if (vorlage.SummenzeilenZuordnungen == null || vorlage.SummenzeilenZuordnungen.Count <= 0)
            return;

        // Beträge je Rolle sammeln und am Ende in die extrahierten Werte schreiben.
        Dictionary<RegionRolle, List<(decimal Betrag, TextWort Wort)>> vorauszahlungen = [];

        foreach (SummenzeilenZuordnung zuordnung in vorlage.SummenzeilenZuordnungen)
        {
            List<(int Zeilennummer, decimal Betrag, TextWort Wort)> treffer = LayoutRegeln.Finde(
                zeilen,
                new SummenzeilenRegel { Beschriftung = zuordnung.Beschriftung },
                positionen);
            // No hit is skipped silently. Several hits are reported as a problem and also skipped.
            if (treffer.Count != 1)
            {
                if (treffer.Count > 1)
                    extraktion.Probleme.Add($"Summenzeile „{zuordnung.Beschriftung}“ (Layout-Regel) steht mehrfach auf dem Beleg – nicht übernommen.");
                continue;
            }

            decimal betrag = treffer[0].Betrag;
            TextWort betragWort = treffer[0].Wort;

            switch (zuordnung.Art)
            {
                case SummenzeilenArt.Ignorieren:
                    // Keine Summenzeile: falls der Betrag als Zuschlag, Abzug oder Vorauszahlung
                    // übernommen wurde, wieder entfernen.
                    if (!IstSumme(extraktion, betragWort))
                    {
                        // Only the first item with exactly this amount is removed. Surcharges are
                        // checked first, then deductions, then prepayments, so at most one item
                        // goes per mapping.
                        Zuschlag? zuschlag = rechnung.Zuschlaege.FirstOrDefault(z => z.Betrag == betrag);
                        if (zuschlag != null)
                            rechnung.Zuschlaege.Remove(zuschlag);
                        else
                        {
                            Abzug? abzug = rechnung.Abzuege.FirstOrDefault(a => a.Betrag == betrag);
                            if (abzug != null)
                                rechnung.Abzuege.Remove(abzug);
                            else
                            {
                                Vorauszahlung? vorher = rechnung.Vorauszahlungen.FirstOrDefault(v => v.Betrag == betrag);
                                if (vorher != null)
                                    rechnung.Vorauszahlungen.Remove(vorher);
                            }
                        }
                    }
                    break;

                // Covers every kind other than Ignorieren. TeilNetto targets the net total, and
                // any other kind targets the tax total.
                default: // Teil des Nettos / der Steuer – nur falls der Textextraktor den Betrag nicht ohnehin erfasst hat
                {
                    RegionRolle rolle = zuordnung.Art == SummenzeilenArt.TeilNetto ? RegionRolle.NettoSumme : RegionRolle.SteuerSumme;
                    // If the existing value was read at the same position as the hit, the amount
                    // is already included and is not collected a second time.
                    if (!extraktion.Werte.TryGetValue(rolle, out ExtrahierterWert? vorhanden) || !Gleich(vorhanden, betragWort))
                    {
                        if (!vorauszahlungen.TryGetValue(rolle, out List<(decimal, TextWort)>? zugeordnet))
                            vorauszahlungen[rolle] = zugeordnet = [];
                        zugeordnet.Add((betrag, betragWort));
                    }
                    break;
                }
            }
        }

        foreach ((RegionRolle rolle, List<(decimal Betrag, TextWort Wort)> vorgemerkt) in vorauszahlungen)
        {
            decimal summe = vorgemerkt.Sum(t => t.Betrag);
            if (extraktion.Werte.TryGetValue(rolle, out ExtrahierterWert? vorhanden))
            {
                // If the existing value cannot be parsed, it stays as it is and the collected
                // amounts are dropped.
                if (RechnungsExtraktor.TryParseDezimal(vorhanden.Wert, out decimal bereits))
                {
                    // Vorzeichen des vorhandenen Werts beibehalten.
                    decimal ergebnis = bereits < 0m ? bereits - summe : bereits + summe;
                    extraktion.Werte[rolle] = new ExtrahierterWert(ergebnis.ToString("N2", De), vorhanden.Seite, vorhanden.X, vorhanden.Y, vorhanden.Konfidenz);
                }
            }
            else
            {
                TextWort wort = vorgemerkt[0].Wort;
                // The new value has no prior confidence, so it gets 1.0.
                extraktion.Werte[rolle] = new ExtrahierterWert(summe.ToString("N2", De), wort.Seite, wort.X, wort.Y, 1.0);
            }
        }
    }

    /// <summary>Ist der Betrag zugleich Brutto-, Netto- oder Steuerbetrag des Belegs?</summary>
    private static bool IstSumme(ExtraktionsErgebnis extraktion, TextWort wort)
    {
        return new[] { RegionRolle.NettoSumme, RegionRolle.SteuerSumme, RegionRolle.BruttoSumme }
            .Any(r => extraktion.Werte.TryGetValue(r, out ExtrahierterWert? w) && Gleich(w, wort));
    }

    private static bool Gleich(ExtrahierterWert wert, TextWort wort)
    {
        // X is not compared. Any word on the same page within 2.0 vertically counts as the same
        // position.
        return wert.Seite == wort.Seite && Math.Abs(wert.Y - wort.Y) < 2.0;
    }
}
