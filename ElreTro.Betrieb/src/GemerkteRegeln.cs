/*
 * Builds a display list of the settings a stored invoice template has remembered, and removes one
 * of them again by its key. Von turns each non-empty setting into a GemerkteRegel holding a key,
 * an area, a text and a value. A key is either a plain constant or a prefix joined by '|' to a
 * label, enum name or index. Lade and Entferne each open their own SqliteTemplateStore and read
 * the newest state of the named template. Entferne accepts only a key that Von still produces for
 * that state, clears the matching setting, and saves the result as a further version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Das, was sich dieser PC zu einem Layout gemerkt hat – Abschnitt 3.6.4: ohne das spürt die
/// Anwenderin den Zusammenhang nicht zwischen dem, was sie im Werkzeugfenster angeklickt
/// hat, und dem, was sich das Programm ab dem nächsten Beleg merkt.
/// </summary>
public static class GemerkteRegeln
{
    /// <summary>
    /// Keys for settings that exist at most once; Entferne switches on these same constants, so a
    /// key built here and its case there must stay identical.
    /// </summary>
    public const string Preise = "Preise";
    public const string Zahlformat = "Zahlformat";
    public const string Kennzeichen = "Kennzeichen";
    public const string Steuer = "Steuer";

    /// <summary>
    /// German formatting for rates: with "0.##", 19.5 becomes "19,5" and 7 becomes "7".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Was ein Layout aus seiner gemerkten Fassung hergibt – für das Werkzeugfenster
    /// (<c>GemerkteRegeln()</c>) und das Untermenü auf dem Startbildschirm. Die Beschriftung
    /// steht mit im Schlüssel, weil mehrere Summenzeilen- und Zuordnungsregeln gelöscht
    /// werden können, nicht nur eine.
    /// </summary>
    public static IReadOnlyList<GemerkteRegel> Von(RechnungTemplate vorlage)
    {
        // Settings that are null or empty add no entry, so a template with nothing set yields an
        // empty list.
        var ergebnis = new List<GemerkteRegel>();
        if (vorlage.PreiseBrutto is bool brutto)
            ergebnis.Add(new GemerkteRegel(Preise, "Tabelle",
                brutto ? "Preise enthalten USt (brutto)" : "Preise sind netto",
                brutto ? "brutto" : "netto"));
        if (vorlage.Zahlformat is { } format)
            ergebnis.Add(new GemerkteRegel(Zahlformat, "Tabelle",
                "Zahlen " + Zahlformate.Anzeige(format), format));
        // Sorting by key keeps the text stable: {"B": 7, "A": 19} reads "Steuerkennzeichen A = 19
        // %, B = 7 %".
        if (vorlage.Steuerkennzeichen is { Count: > 0 } kennzeichen)
            ergebnis.Add(new GemerkteRegel(Kennzeichen, "Tabelle",
                "Steuerkennzeichen " + string.Join(", ",
                    kennzeichen.OrderBy(k => k.Key, StringComparer.Ordinal)
                        .Select(k => $"{k.Key} = {k.Value.ToString("0.##", De)} %")), ""));
        // Distinct gives one entry per action, even when several rules share it. The key carries
        // the enum name, and Entferne removes every rule whose action has that name.
        foreach (var aktion in vorlage.PositionsRegeln
            .Where(r => RechnungTemplate.IstZeilenRegel(r.Aktion)
                     || r.Aktion is PositionsRegelAktion.WeitereSteuerschluessel
                                 or PositionsRegelAktion.SteuerschluesselAntworten)
            .Select(r => r.Aktion).Distinct())
            ergebnis.Add(new GemerkteRegel("Zeilenregel|" + aktion, "Tabelle",
                PruefAnsichtDienst.ZeilenRegelText(aktion), ""));
        // Rules with the same label share one key, and Entferne drops all of them together.
        // Example: label "Fracht", no deduction, rate 19 gives "Zeilen „Fracht“ als Zuschlag (19 %
        // USt)".
        foreach (var summe in vorlage.SummenzeilenRegeln ?? new List<SummenzeilenRegel>())
            ergebnis.Add(new GemerkteRegel("Summenzeile|" + summe.Beschriftung, "Summenblock",
                $"Zeilen „{summe.Beschriftung}“ als {(summe.Abzug ? "Abzug" : "Zuschlag")}"
                    + (summe.Steuersatz is { } s ? $" ({s.ToString("0.##", De)} % USt)" : ""), ""));
        // The key holds both kind and label, so the same label can be removed for one kind and
        // kept for another.
        foreach (var zuordnung in vorlage.SummenzeilenZuordnungen ?? new List<SummenzeilenZuordnung>())
            ergebnis.Add(new GemerkteRegel(
                $"Zuordnung|{zuordnung.Art}|{zuordnung.Beschriftung}", "Summenblock",
                $"Zeilen „{zuordnung.Beschriftung}“ {zuordnung.Art switch
                {
                    SummenzeilenArt.TeilNetto => "als Teil des Nettos",
                    SummenzeilenArt.TeilSteuer => "als Teil der Umsatzsteuer",
                    _ => "ignorieren (kein Zuschlag, Abzug oder Vorauszahlung)",
                }}", ""));
        // The key is the position in the list, so it only fits the state it was built from;
        // Entferne rebuilds the list before using it.
        for (var nr = 0; nr < (vorlage.Sperrbereiche?.Count ?? 0); nr++)
            ergebnis.Add(new GemerkteRegel("Sperrbereich|" + nr.ToString(CultureInfo.InvariantCulture),
                "Beleg", "Bereich nie lesen: " + vorlage.Sperrbereiche[nr].Anzeige, ""));
        // The standard category shows the rate; any other category shows its text plus the
        // exemption reason when that is non-empty.
        if (vorlage.SteuerRegel is { } steuer)
            ergebnis.Add(new GemerkteRegel(Steuer, "Steuer",
                $"Bei „{steuer.Hinweis}“: " + (steuer.Kategorie == Steuerkategorie.Standard
                    ? "Umsatzsteuer " + steuer.Satz.ToString("0.##", De) + " %"
                    : SteuerkategorieText.Anzeige(steuer.Kategorie)
                      + (steuer.Befreiungsgrund is { Length: > 0 } g ? " – „" + g + "“" : "")), ""));
        return ergebnis;
    }

    /// <summary>
    /// A name the store does not know gives an empty list.
    /// </summary>
    public static IReadOnlyList<GemerkteRegel> Lade(Arbeitsumgebung umgebung, string dbPfad, string name)
    {
        using var store = new SqliteTemplateStore(dbPfad, umgebung: umgebung);
        return store.Lade(name) is { } vorlage ? Von(vorlage) : [];
    }

    /// <summary>
    /// Löscht eine gemerkte Angabe aus dem jüngsten Stand des Layouts (<c>null</c> bei
    /// Erfolg, sonst der Hinweis für die Anwenderin). Gespeichert wird eine weitere Fassung:
    /// das Zurücksetzen muss nachvollziehbar bleiben wie jede andere Änderung.
    /// </summary>
    public static string? Entferne(Arbeitsumgebung umgebung, string dbPfad, string name, string schluessel)
    {
        using var store = new SqliteTemplateStore(dbPfad, umgebung: umgebung);
        // The checks run in order: the template exists, it is writable, and the key is still
        // offered. Only then can anything be saved or changed.
        if (store.Lade(name) is not { } vorlage)
            return "Layout „" + name + "“ gibt es nicht mehr.";
        if (vorlage.NurLesbar)
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        // The key is looked up in a freshly built list, so a key left over from an older view gets
        // a message instead of a change.
        var regel = Von(vorlage).FirstOrDefault(r => r.Schluessel == schluessel);
        if (regel is null)
            return "Diese Angabe merkt sich das Layout nicht mehr.";
        // Ein in den Dateien vorhandenes Layout ohne Fassung in der Liste: erst sichern.
        if (store.LadeVersionen(name).Count == 0) store.Speichere(vorlage, "");
        // A limit of 3 keeps any '|' inside a Zuordnung label: "Zuordnung|TeilNetto|A|B" gives the
        // parts "Zuordnung", "TeilNetto" and "A|B". Plain keys split into a single part, and their
        // cases never read teile[1].
        var teile = schluessel.Split('|', 3);
        switch (teile[0])
        {
            case Preise: vorlage.PreiseBrutto = null; break;
            case Zahlformat: vorlage.Zahlformat = null; break;
            case Kennzeichen: vorlage.Steuerkennzeichen = null; break;
            case Steuer: vorlage.SteuerRegel = null; break;
            case "Zeilenregel":
                vorlage.PositionsRegeln.RemoveAll(r => r.Aktion.ToString() == teile[1]);
                break;
            case "Summenzeile":
                vorlage.SummenzeilenRegeln?.RemoveAll(r => r.Beschriftung == teile[1]);
                // An emptied list is stored as null, the same as a list that was never set.
                if (vorlage.SummenzeilenRegeln is { Count: 0 }) vorlage.SummenzeilenRegeln = null;
                break;
            case "Zuordnung":
                vorlage.SummenzeilenZuordnungen?.RemoveAll(
                    z => z.Art.ToString() == teile[1] && z.Beschriftung == teile[2]);
                if (vorlage.SummenzeilenZuordnungen is { Count: 0 }) vorlage.SummenzeilenZuordnungen = null;
                break;
            // NumberStyles.None rejects a sign or whitespace. A failing guard (no number, no list,
            // index too high) falls through to default.
            case "Sperrbereich" when int.TryParse(teile[1], NumberStyles.None, CultureInfo.InvariantCulture, out var nr)
                && vorlage.Sperrbereiche is { } bereiche && nr < bereiche.Count:
                bereiche.RemoveAt(nr);
                if (bereiche.Count == 0) vorlage.Sperrbereiche = null;
                break;
            default: return "Diese Angabe lässt sich nicht entfernen.";
        }
        // A failed save returns the same text as a read-only template. The stored description
        // includes the removed rule's text.
        if (!store.Speichere(vorlage, "Gemerkte Angabe entfernt: " + regel.Text + " (unter Layouts)"))
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        // Logging happens only after a successful save; null tells the caller that it worked.
        Protokoll.Info($"Layout '{name}': gemerkte Angabe entfernt – {regel.Text} (unter Layouts).");
        return null;
    }
}
