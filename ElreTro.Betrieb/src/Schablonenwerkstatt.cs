using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pdf.Nachbau;

namespace ElreTro.Betrieb;

/// <summary>Eine Zeile des Belegs, deren Betrag eine offene Lücke schließt.</summary>
/// <param name="Beschriftung">Die Beschriftung der Zeile, z.&#160;B. „Skonto“.</param>
/// <param name="Betrag">Der Betrag der Zeile.</param>
/// <param name="Seite">Die Seite, auf der die Zeile steht.</param>
/// <param name="Y">Die senkrechte Lage der Zeile auf der Seite.</param>
public sealed record LueckenZeile(string Beschriftung, decimal Betrag, int Seite, double Y)
{
    /// <summary>Mit großem Anfang für eine eigene Zeile im Prüfungsbericht; ohne Beschriftung „Zeile“.</summary>
    public string Anzeige => $"{(Beschriftung.Length > 0 ? char.ToUpper(Beschriftung[0], CultureInfo.GetCultureInfo("de-DE")) + Beschriftung[1..] : "Zeile")} {Betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE"))}";
}

/// <summary>
/// Eine angebotene Regel ohne Betrag samt dem Ergebnis ihrer Gegenprobe.
/// </summary>
public sealed record BetraglosRegelVorschlag(string Vorlage, int Betroffene, GegentestErgebnis Gegentest, int NeuAnders, string Hinweis, string Fehler)
{
    /// <summary>Eine Probe hat laufen können; ob sie nur gilt oder auch die Gegenprobe besteht, steht in <see cref="Gegentest"/>.</summary>
    public bool Moeglich => Fehler is null;

    /// <summary>Die unzulässige Probe.</summary>
    public static BetraglosRegelVorschlag Fehlschlag(string fehler) =>
        new(string.Empty, 0, null!, 0, string.Empty, fehler);
}

/// <summary>
/// Vergleicht die Lesung eines Originals mit der Lesung seines Nachbaus, Merkmal für Merkmal.
/// </summary>
public static class NachbauGegenprobe
{
    /// <summary>Die Merkmale, in denen der Nachbau vom Original abweicht.</summary>
    /// <remarks>
    /// Netto- und Bruttosumme gelten als gleich, wenn der Nachbau einen der umgerechneten Werte des Originals trifft.
    /// </remarks>
    public static List<string> Vergleiche(VerarbeitungsErgebnis? original, VerarbeitungsErgebnis? nachbau, NachbauErgebnis umrechnung)
    {
        ArgumentNullException.ThrowIfNull(umrechnung);
        var abweichungen = new List<string>();
        if (original is null || nachbau is null)
        {
            // Fällt nur einer der beiden Läufe aus, ist das selbst eine Abweichung.
            if ((original is null) != (nachbau is null)) abweichungen.Add(original is null ? "nur Nachbau gelesen" : "Nachbau nicht gelesen");
            // If both runs are missing, the list stays empty, so the pair counts as having no
            // deviation.
            return abweichungen;
        }
        // From here on both results are known to be non-null; their invoices are compared feature
        // by feature, and each deviation adds one fixed name to the list.
        var belegschema = original.Rechnung;
        var belegdruck = nachbau.Rechnung;
        // Line items are compared by count only; their amounts and texts are not checked.
        if (belegschema.Positionen.Count != belegdruck.Positionen.Count) abweichungen.Add("Positionen");
        // Netto matches when the reprint's value is any one of the values the conversion derives
        // from the original's net total; an exact match alone is not required, so a converted
        // amount that prints differently still counts as equal.
        if (!umrechnung.Umgerechnet(belegschema.NettoGesamt).Contains(belegdruck.NettoGesamt)) abweichungen.Add("Netto");
        // The gross total follows the same rule as the net total, checked against its own set of
        // converted values.
        if (!umrechnung.Umgerechnet(belegschema.BruttoGesamt).Contains(belegdruck.BruttoGesamt)) abweichungen.Add("Brutto");
        // Only presence is compared: two different non-empty numbers still count as a match, while
        // a number that is read in only one of the two runs counts as a deviation.
        if (string.IsNullOrEmpty(belegschema.Nummer) != string.IsNullOrEmpty(belegdruck.Nummer)) abweichungen.Add("Nummer");
        // The default DateTime stands for a date that was not read, so here too only presence is
        // compared, not the actual date.
        if ((belegschema.Datum == default(DateTime)) != (belegdruck.Datum == default(DateTime))) abweichungen.Add("Datum");
        // The customer name is compared by presence only, like the number and the date.
        if (string.IsNullOrEmpty(belegschema.Kunde.Name) != string.IsNullOrEmpty(belegdruck.Kunde.Name)) abweichungen.Add("Kunde");
        // Only the counts of follow-up questions are compared, not their content, so two different
        // questions of the same number pass.
        if (original.Nachfragen.Count != nachbau.Nachfragen.Count) abweichungen.Add("Nachfragen");
        // This checks only whether both validations reach the same verdict; the individual rule
        // results may differ.
        if (original.Validierung.IstGueltig != nachbau.Validierung.IstGueltig) abweichungen.Add("Prüfregeln");
        return abweichungen;
    }
}

/// <summary>
/// Der Vorschlag, welche Zeilen eine offene Lücke in der Summe genau schließen.
/// </summary>
/// <param name="Luecke">Die offen bleibende Lücke, positiv.</param>
/// <param name="ImGesamtbetrag">Die Lücke war im Gesamtbetrag, nicht bei der Aufstellung.</param>
/// <param name="Zeilen">Die Zeilen, die die Lücke schließen; eine oder zwei.</param>
public sealed record LueckenVorschlag(decimal Luecke, bool ImGesamtbetrag, bool Abzug, IReadOnlyList<LueckenZeile> Zeilen)
{
    /// <summary>
    /// The amounts in Text are formatted with the German culture, for example 1234.5 becomes
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Die Begründung, so wie sie in die Karte zum Ankreuzen soll.</summary>
    public string Text =>
        $"{(Abzug ? $"Gerechnet sind {Luecke.ToString("N2", De)} € zu viel" : $"Es fehlen {Luecke.ToString("N2", De)} €")}"
        + $"{(ImGesamtbetrag ? " im Gesamtbetrag. " : ". ")}"
        + $"{(Zeilen.Count == 1 ? $"Passt genau: Zeile „{Zeilen[0].Anzeige}“" : $"Passt genau: Zeilen „{Zeilen[0].Anzeige}“ und „{Zeilen[1].Anzeige}“")}";

    /// <summary>Die Beschriftung des Knopfs, mit dem der Vorschlag übernommen wird.</summary>
    public string KnopfText =>
        Zeilen.Count == 1
            ? (Abzug ? "Als Abzug übernehmen" : "Als Zuschlag übernehmen")
            : (Abzug ? "Beide als Abzug übernehmen" : "Beide als Zuschlag übernehmen");

    /// <summary>Nach der Übernahme schließt sich nur die Lücke im Gesamtbetrag, das Netto bleibt offen.</summary>
    public bool NettoOffen { get; init; }

    /// <summary>Was der Knopf beim Übernehmen bewirkt, in Worten.</summary>
    public string KnopfTipp =>
        $"Übernimmt {(Zeilen.Count == 1 ? "die Zeile" : "die Zeilen")} für diesen Beleg {(Abzug ? "als Abzug" : "als Zuschlag")}"
        + (NettoOffen ? " – die Lücke im Gesamtbetrag schließt sich, das Netto bleibt offen (dann „Als Teil des Nettos“). " : " – die Summe geht dann auf. ")
        + "Fürs Layout unter „Fürs Layout merken“.";
}

/// <summary>
/// Die gedruckten Spalten als Tabellenentwurf, dazu der geteilte Entwurf, Hinweise und eine Vorschau.
/// </summary>
public sealed record GedruckteSpalten(string? Fehler, TabellenEntwurf? Entwurf, IReadOnlyList<SpaltenTeilung> Teilungen,
    TabellenEntwurf? EntwurfGeteilt, IReadOnlyList<string> Hinweise, TabellenVorschau? Vorschau)
{
    /// <summary>
    /// Vorschau is passed as null! even though the record declares it nullable, so callers of a
    /// failure should check Fehler before reading the other fields.
    /// </summary>
    internal static GedruckteSpalten Fehlschlag(string fehler) => new(fehler, null, Array.Empty<SpaltenTeilung>(), null, Array.Empty<string>(), null!);
}
