/*
 * Turns each extracted value read with too little confidence into a follow-up question that
 * carries its label, field code, value, page and position. For document number and document date,
 * header candidates are searched in the text lines and attached when the value has none of its
 * own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>Erzeugt Rückfragen für Werte, die nur unsicher gelesen wurden.</summary>
public static class KonfidenzBewerter
{
    /// <summary>Unterhalb dieser Konfidenz wird nachgefragt.</summary>
    public const double Schwelle = 0.7;

    public static List<KonfidenzNachfrage> Bewerte(
        ExtraktionsErgebnis extraktion,
        string? pdfPfad = null,
        IReadOnlyList<List<TextWort>>? zeilen = null)
    {
        var nachfragen = new List<KonfidenzNachfrage>();
        foreach (var (rolle, wert) in extraktion.Werte)
        {
            // The comparison is strict, so 0.69 produces a question and exactly 0.7 does not.
            if (wert.Konfidenz >= Schwelle)
                continue;

            var feld = FeldKatalog.Feld(rolle.ToString());
            // A role unknown to the field catalog falls back to its own name and an empty field
            // code, and the empty code drops the parenthesised part from the message.
            string bezeichnung = feld?.Bezeichnung ?? rolle.ToString();
            string bt = feld?.Bt ?? string.Empty;

            string meldung =
                $"'{bezeichnung}'{(bt.Length > 0 ? " (" + bt + ")" : "")} nur unsicher " +
                $"erkannt (Konfidenz {wert.Konfidenz:0.00}): '{wert.Wert}' – " +
                $"bitte prüfen, Seite {wert.Seite}, Position ({wert.X:0}/{wert.Y:0}).";

            // The value's own candidates win, and the header search only runs when there are none
            // and lines were passed.
            nachfragen.Add(new KonfidenzNachfrage(
                rolle, bezeichnung, bt, wert.Wert, wert.Konfidenz, meldung,
                wert.Seite, wert.X, wert.Y, pdfPfad, false)
            {
                Grund = wert.Grund,
                Kandidaten = wert.Kandidaten.Count > 0 || zeilen == null
                    ? wert.Kandidaten
                    : KopfKandidaten(rolle, wert, zeilen),
            });
        }
        return nachfragen;
    }

    private static IReadOnlyList<WertKandidat> KopfKandidaten(
        RegionRolle rolle,
        ExtrahierterWert wert,
        IReadOnlyList<List<TextWort>> zeilen)
    {
        if (rolle is not (RegionRolle.Belegnummer or RegionRolle.Belegdatum))
            return [];

        var kandidaten = KopfFeldFinder.Kandidaten(zeilen, rolle == RegionRolle.Belegdatum);
        // If every candidate equals the read value, an empty list is returned so the office is not
        // offered a choice between identical options.
        if (!kandidaten.Any(k => !Gleich(k.Wert, wert.Wert)))
            return [];
        return kandidaten;
    }

    /// <summary>
    /// Ignores runs of spaces and leading or trailing spaces, so " 12  34" equals "12 34". Case and
    /// other whitespace such as tabs still count.
    /// </summary>
    private static bool Gleich(string a, string b)
        => string.Equals(
            string.Join(" ", a.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
            string.Join(" ", b.Split(' ', StringSplitOptions.RemoveEmptyEntries)),
            StringComparison.Ordinal);
}
