using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using ElreTro.Core;

namespace ElreTro.Extraction;

public sealed class SummenzeilenRegel
{
    // Beschriftung exakt so, wie die Summenzeile auf dem Beleg steht (ohne den Betrag).
    public string Beschriftung { get; set; } = string.Empty;
    // Abzug statt Zuschlag (z. B. Skonto vom Rechnungsbetrag abgezogen).
    public bool Abzug { get; set; }
    // Steuersatz (z. B. 19); entfällt => der einheitliche Satz der Positionen wird verwendet.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public decimal? Steuersatz { get; set; }
}

public sealed class SteuerRegel
{
    /// <summary>Normalisierter Hinweistext des Belegs, an dem die Regel erkannt wird.</summary>
    public string Hinweis { get; set; } = string.Empty;
    public Steuerkategorie Kategorie { get; set; }
    public decimal Satz { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Befreiungsgrund { get; set; }
}

/// <summary>Layout-Regeln aus dem Vorlagen-Lernen: Summenzeilen als Zuschläge/Abzüge
/// und der Steuer-Hinweis.</summary>
public static class LayoutRegeln
{
    private static bool IstWaehrung(string t) => t is "€" or "eur" or "euro";
    /// <summary>Mindestzahl an Buchstaben einer Beschriftung bzw. eines Hinweises.</summary>
    public const int MinBuchstaben = 4;

    private static readonly Regex Leerraum = new(@"\s+", RegexOptions.Compiled);

    /// <summary>Kleinschreibung, Leerraum zusammengefasst, Rand-Satzzeichen am Rand weg – so
    /// „ausgetauschten Artikeln“ gleich „Ausgetauschten Artikeln:“.</summary>
    public static string Normalisiere(string text) =>
        Leerraum.Replace(text.Trim().ToLowerInvariant(), " ").Trim(' ', ':', ';', ',');

    /// <summary>Eine Summenzeile: der Beschriftungstext, der Betrag (immer positiv) und das Betrags-Wort.
    /// Betrag ist die erste Geld-Angabe der Zeile; steht davor keine Beschriftung mit
    /// genügend Buchstaben, gibt es kein Ergebnis.</summary>
    public static (string Beschriftung, decimal Betrag, TextWort Wort)? Summenzeile(List<TextWort> zeile)
    {
        var gueltig = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        // The leading plus is stripped before testing, so "+12,50" counts as money; a trailing
        // minus is only stripped for parsing, so the sign never reaches the result.
        var betragIndex = gueltig.FindIndex(w => ZuschlagErkenner.IstGeld(w.Text.Trim().TrimStart('+')));
        // Index 0 is rejected as well as "not found", because a money word in the first column
        // leaves no room for a label.
        if (betragIndex <= 0 || !ZuschlagErkenner.TryParseGeld(gueltig[betragIndex].Text.Trim().TrimStart('+').TrimEnd('-'), out var betrag))
            return null;
        var text = Normalisiere(string.Join(" ", Beschriftungswoerter(gueltig, betragIndex)
            .Select(w => w.Text.Trim()).Where(t => !IstWaehrung(t.ToLowerInvariant()) && t != "+" && t != "-")));
        // The letter count is taken after normalisation, so signs, punctuation and digits do not
        // help a label reach the minimum.
        if (text.Count(char.IsLetter) < MinBuchstaben)
            return null;
        return (text, Math.Abs(betrag), gueltig[betragIndex]);
    }

    /// <summary>Die Beschriftungsspalte einer Summenzeile: der Geld-Spalte voraus (Währungszeichen
    /// übersprungen) nur das eng zusammenhängende Wortband. Was durch einen weiten Zwischenraum
    /// (das 2,5-fache der mittleren Worthöhe) abgetrennt ist, gehört nicht zur Beschriftung.</summary>
    private static List<TextWort> Beschriftungswoerter(List<TextWort> woerter, int betrag)
    {
        var hoehen = woerter.Select(w => w.Hoehe).Where(h => h > 0).OrderBy(h => h).ToList();
        // The median positive word height sets the gap; with heights 8, 10 and 12 it is 25 pt.
        // Without any usable height, 8 is assumed, giving 20 pt.
        var zeilenluecke = 2.5 * (hoehen.Count == 0 ? 8 : hoehen[hoehen.Count / 2]);
        var anfang = betrag;
        // Currency words directly left of the amount are skipped, so "Fracht € 12,00" anchors the
        // label at "Fracht".
        while (anfang > 0 && IstWaehrung(woerter[anfang - 1].Text.Trim().ToLowerInvariant()))
            anfang--;
        // If only currency words precede the amount, there is no label at all.
        if (anfang == 0)
            return [];
        var vonAnkerAn = anfang - 1;
        // The loop walks left while the gap between one word's right edge and the next word's left
        // edge stays below the threshold. The first wide gap ends the label.
        while (vonAnkerAn > 0 && woerter[vonAnkerAn].X - (woerter[vonAnkerAn - 1].X + woerter[vonAnkerAn - 1].Breite) < zeilenluecke)
            vonAnkerAn--;
        return woerter.Skip(vonAnkerAn).Take(anfang - vonAnkerAn).ToList();
    }

    /// <summary>Summenzeilen der Regel finden: die normalisierte Beschriftung passt, und die Zeile
    /// liegt nicht auf Höhe einer Positionszeile derselben Seite.
    /// Wort-Index, Betrag (immer positiv) und Betrags-Wort je Treffer.</summary>
    public static List<(int Index, decimal Betrag, TextWort Wort)> Finde(
        IReadOnlyList<List<TextWort>> zeilen, SummenzeilenRegel regel,
        IReadOnlyList<RechnungsExtraktor.PositionsZeile>? positionen = null)
    {
        var ergebnis = new List<(int, decimal, TextWort)>();
        for (var i = 0; i < zeilen.Count; i++)
        {
            if (zeilen[i].Count == 0) continue;
            var summe = Summenzeile(zeilen[i]);
            if (summe is null || summe.Value.Beschriftung != regel.Beschriftung) continue;
            // A label match that lies within 2 pt of a position row on the same page is treated as
            // an item line, not a total line.
            if (positionen is not null && positionen.Any(p => p.Seite == summe.Value.Wort.Seite
                                                            && Math.Abs(p.Y - summe.Value.Wort.Y) < 2))
                continue; // Positionszeile (gleiche Seite, Zeilenlage ~2pt)
            ergebnis.Add((i, summe.Value.Betrag, summe.Value.Wort));
        }
        return ergebnis;
    }

    /// <summary>Zuschläge/Abzüge aus Summenzeilen-Regeln ergänzen. Nur eindeutige Treffer mit
    /// einem Betrag ungleich null werden übernommen; der Steuersatz kommt aus der Regel oder,
    /// falls dort keiner steht, aus dem einheitlichen Satz der Positionen. Ist derselbe Betrag
    /// schon als Zuschlag oder Abzug vorhanden, bleibt die Rechnung unverändert.</summary>
    public static void WendeSummenzeilen(Invoice rechnung, RechnungTemplate vorlage,
        IReadOnlyList<List<TextWort>> zeilen, IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen,
        List<string> probleme)
    {
        if (vorlage.SummenzeilenRegeln is not { Count: > 0 } regeln || rechnung.Positionen.Count == 0)
            return;
        foreach (var regel in regeln)
        {
            var treffer = Finde(zeilen, regel, positionen);
            if (treffer.Count == 0) continue;
            // Several hits make the amount ambiguous, so none of them is used, and a problem is
            // reported instead.
            if (treffer.Count > 1) { probleme.Add($"Summenzeile „{regel.Beschriftung}“ (Layout-Regel) steht mehrfach auf dem Beleg – nicht übernommen."); continue; }
            var betrag = treffer[0].Betrag;
            // A zero amount is skipped silently, without a problem entry.
            if (betrag == 0) continue;
            var saetze = rechnung.Positionen.Select(p => p.Steuersatz).Distinct().ToList();
            // A rate from the rule wins. Otherwise a rate is derived only if every position shares
            // one rate.
            decimal? steuersatz = regel.Steuersatz ?? (saetze.Count == 1 ? saetze[0] : null);
            if (steuersatz is null)
            {
                probleme.Add($"Summenzeile „{regel.Beschriftung}“ (Layout-Regel): Steuersatz bei mehreren Sätzen unklar – nicht übernommen.");
                continue;
            }
            // The duplicate check compares the amount only, against both surcharges and
            // deductions. A learned line therefore never doubles a charge that was already
            // detected by a different label.
            if (rechnung.Zuschlaege.Any(z => z.Betrag == betrag) || rechnung.Abzuege.Any(a => a.Betrag == betrag))
                continue;
            var bezeichnung = BezeichnungAus(zeilen[treffer[0].Index], treffer[0].Wort);
            if (regel.Abzug)
                rechnung.Abzuege.Add(new Abzug { Bezeichnung = bezeichnung, Betrag = betrag, Steuersatz = steuersatz.Value });
            else
                rechnung.Zuschlaege.Add(new Zuschlag { Bezeichnung = bezeichnung, Betrag = betrag, Steuersatz = steuersatz.Value });
        }
    }

    /// <summary>Die Beschriftung einer Summenzeile in Originalschreibung, ohne Vorzeichen
    /// und ohne abschließenden Doppelpunkt.</summary>
    private static string BezeichnungAus(List<TextWort> zeile, TextWort betrag)
    {
        var sortiert = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        // The caller passes the same word object found by Summenzeile, so IndexOf locates it by
        // reference in the re-sorted list. Unlike Normalisiere, the original casing is kept here.
        var text = string.Join(" ", Beschriftungswoerter(sortiert, sortiert.IndexOf(betrag))
            .Select(w => w.Text.Trim()).Where(t => t != "+" && t != "-"));
        return text.Trim().TrimEnd(':');
    }

    /// <summary>Der normalisierte Hinweistext einer Zeile: alle Wörter ohne Geldbeträge
    /// und Währungszeichen.</summary>
    public static string HinweisAus(List<TextWort> zeile) =>
        Normalisiere(string.Join(" ", zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.X).Select(w => w.Text.Trim()).Where(t => !ZuschlagErkenner.IstGeld(t) && !IstWaehrung(t.ToLowerInvariant()))));

    /// <summary>Die Nummer der ersten Zeile, deren Hinweistext dem der Steuer-Regel gleicht;
    /// -1, wenn keine passt oder der Hinweis zu wenige Buchstaben hat.</summary>
    public static int FindeHinweis(IReadOnlyList<List<TextWort>> zeilen, SteuerRegel regel)
    {
        if (regel.Hinweis.Count(char.IsLetter) < MinBuchstaben) return -1;
        for (var i = 0; i < zeilen.Count; i++)
        {
            if (zeilen[i].Count == 0) continue;
            // Both sides are normalised text, so an ordinal comparison is enough.
            if (string.Equals(HinweisAus(zeilen[i]), regel.Hinweis, StringComparison.Ordinal))
                return i;
        }
        return -1;
    }

    /// <summary>Wendet die Steuer-Regel an, wenn ihr Hinweis auf dem Beleg steht: eine
    /// Befreiungs-Kategorie macht die Rechnung steuerfrei (nicht bei gedruckter Steuer),
    /// sonst erhalten Positionen ohne eigenen Spalten-Satz sowie Zuschläge und Abzüge den Regel-Satz.</summary>
    public static bool WendeSteuer(Invoice rechnung, RechnungTemplate vorlage,
        IReadOnlyList<List<TextWort>> zeilen, IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen,
        bool gedruckteSteuer)
    {
        if (vorlage.SteuerRegel is not { } regel || rechnung.Positionen.Count == 0) return false;
        if (FindeHinweis(zeilen, regel) < 0) return false;

        // Any category other than S is an exemption, and it replaces all rates through
        // SetzeSteuerfrei.
        if (regel.Kategorie != Steuerkategorie.Standard)
        {
            // If tax is printed on the document, that contradicts an exemption note, so the rule
            // is not applied.
            if (gedruckteSteuer)
                return false;

            rechnung.SetzeSteuerfrei(regel.Kategorie, regel.Befreiungsgrund);
            return true;
        }

        // A standard-rate rule does not override an invoice that is already exempt.
        if (rechnung.Steuerkategorie != Steuerkategorie.Standard) return false;
        // Positionen, deren Satz aus den Positionsspalten stammt, behalten ihn.
        var ausPositionsspalten = positionen.Count == rechnung.Positionen.Count;
        for (var i = 0; i < rechnung.Positionen.Count; i++)
        {
            if (ausPositionsspalten && positionen[i].Steuersatz is not null)
                continue;
            rechnung.Positionen[i].Steuersatz = regel.Satz;
        }
        // Surcharges and deductions always take the rule rate, even when positions keep their
        // column rates.
        foreach (var z in rechnung.Zuschlaege) z.Steuersatz = regel.Satz;
        foreach (var a in rechnung.Abzuege) a.Steuersatz = regel.Satz;
        return true;
    }
}
