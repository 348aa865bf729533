using System.Text.RegularExpressions;
using ElreTro.Core;
using UglyToad.PdfPig.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Das Ergebnis der Abzugserkennung: die gefundenen <see cref="Abzug">Abzüge</see>
/// und gegebenenfalls eine *ermittelte Netto-Zahl*.
/// </summary>
public sealed class AbzugErgebnis
{
    /// <summary>Die gefundenen <see cref="Abzug">Abzüge</see> in ihrer Zeilenreihenfolge.</summary>
    public List<Abzug> Abzuege { get; } = new();

    /// <summary>
    /// Der Betrag einer Netto-Summenzeile, der den Positionen abzüglich aller Abzüge entspricht,
    /// wenn der extrahierte Nettowert dazu nicht passte — sonst `null`.
    /// </summary>
    public decimal? NettoBasis { get; set; }

    /// <summary>Seite der ermittelten <see cref="NettoBasis"/>.</summary>
    public int NettoSeite { get; set; }

    /// <summary>X-Koordinate der ermittelten <see cref="NettoBasis"/>.</summary>
    public double NettoX { get; set; }

    /// <summary>Y-Koordinate der ermittelten <see cref="NettoBasis"/> — siehe <see cref="NettoX"/>.</summary>
    public double NettoY { get; set; }
}

/// <summary>
/// Stellt Abzugszeilen einer Rechnung fest (Einbehalte, Umlagen, Rabatte, …), mit denen
/// die Summe der Positionen auf den Nettobetrag kommt.
/// </summary>
public static class AbzugErkenner
{
    /// <summary>
    /// Labels, die *nicht* als Abzug gelten: Zwischensummen und Summenzeilen.
    /// </summary>
    private static readonly Regex ZwischensummeLabel = new(
        @"warenwert|zwischensumme|^summe$|positionen|^netto$|gesamt|übertrag|uebertrag|skonto",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Labels, die eine Zeile als Abzug ausweisen.
    /// </summary>
    private static readonly Regex AbzugLabel = new(
        @"abzug|umlage|einbehalt|gewährleistung|gewaehrleistung|zurückbehalt|zurueckbehalt|minderung|nachlass|bonus|rabatt|bauwesenversicherung|bauleistungsversicherung",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// „ohne USt", „exkl. MwSt" — kennzeichnet eine Zeile als Nettobetrag, auch wenn die
    /// Summenerkennung sie nicht als Netto-Summe einordnet.
    /// </summary>
    private static readonly Regex OhneSteuerLabel = new(
        @"\b(?:ohne|exkl\.?|excl\.?)\s*(?:ust|mwst|umsatzsteuer|mehrwertsteuer)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Ein Geldbetrag im deutschen Format, mit Minus vorn oder hinten.</summary>
    private static readonly Regex Geld = new(@"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}-?$");

    /// <summary>Ein Geldbetrag mit vorangestelltem Minus.</summary>
    private static readonly Regex MinusGeld = new(@"^-(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}$");

    /// <summary>
    /// Erkennt die Abzugszeilen zu <paramref name="netto"/>. Fehlt der Netto-Wert oder
    /// geht keine Rechnung auf, ist das Ergebnis leer.
    /// </summary>
    /// <remarks>
    /// Drei Prüfungen in dieser Reihenfolge, jeweils auf einen Cent genau:
    /// 1. Liegt nur ein Teil der Abzüge vor der Netto-Zeile, und ergeben die Positionen abzüglich
    ///    dieser Abzüge den Nettobetrag, gelten nur diese.
    /// 2. Ergeben die Positionen abzüglich aller Abzüge den Nettobetrag, gelten alle.
    /// 3. Sonst gelten alle, wenn eine Netto-Summenzeile genau diesen Rest ausweist; sie wird
    ///    als <see cref="AbzugErgebnis.NettoBasis"/> zurückgegeben.
    /// </remarks>
    public static AbzugErgebnis Erkenne(
        IReadOnlyList<List<TextWort>> zeilen,
        ExtrahierterWert netto,
        decimal positionenUndZuschlaege,
        decimal steuersatz = 19m)
    {
        var ergebnis = new AbzugErgebnis();
        // Without a readable net value there is nothing to reconcile against, and the result stays
        // empty.
        if (!RechnungsExtraktor.TryParseDezimal(netto.Wert, out var nettoSumme)) return ergebnis;

        // Zwei Listen: alle Abzugszeilen, und die vor der Netto-Zeile.
        var alle = new List<Abzug>();
        var vorNetto = new List<Abzug>();
        for (var index = 0; index < zeilen.Count; index++)
        {
            if (!AbzugsZeile(zeilen[index], out var label, out var betrag)) continue;
            var abzug = new Abzug { Bezeichnung = label, Betrag = betrag, Steuersatz = steuersatz };
            alle.Add(abzug);
            // On the same page a larger Y means higher up, so the line comes before the net line;
            // the extra point keeps the net line itself out.
            if (zeilen[index].Count > 0 && (zeilen[index][0].Seite < netto.Seite || (zeilen[index][0].Seite == netto.Seite && zeilen[index][0].Y > netto.Y + 1)))
                vorNetto.Add(abzug);
        }

        if (alle.Count == 0) return ergebnis;

        // Applies only when some, but not all, deductions come before the net line; otherwise this
        // test would be the same as the next one.
        if (vorNetto.Count > 0 && vorNetto.Count < alle.Count
            && Math.Abs(positionenUndZuschlaege - vorNetto.Sum(a => a.Betrag) - nettoSumme) <= 0.01m)
        {
            ergebnis.Abzuege.AddRange(vorNetto);
            return ergebnis;
        }

        var summeAbzuege = alle.Sum(a => a.Betrag);
        // Deduction amounts are stored as positive values, so they are subtracted from the item
        // total.
        var rest = positionenUndZuschlaege - summeAbzuege;
        if (Math.Abs(rest - nettoSumme) <= 0.01m)
        {
            ergebnis.Abzuege.AddRange(alle);
            return ergebnis;
        }

        // Der extrahierte Nettowert passt nicht: eine andere Netto-Summenzeile kann den Rest ausweisen.
        for (var index = 0; index < zeilen.Count; index++)
        {
            // Every net total line is tried in order; the first whose amount equals the rest
            // within a cent wins.
            var wort = NettoWertZeile(zeilen[index]);
            if (wort is not null && RechnungsExtraktor.TryParseDezimal(wort.Text.Trim(), out var basis)
                && Math.Abs(rest - basis) <= 0.01m)
            {
                ergebnis.Abzuege.AddRange(alle);
                ergebnis.NettoBasis = basis;
                ergebnis.NettoSeite = wort.Seite;
                ergebnis.NettoX = wort.X;
                ergebnis.NettoY = wort.Y;
                return ergebnis;
            }
        }

        // No arithmetic works out, so any deductions that were found are dropped on purpose.
        return ergebnis;
    }

    /// <summary>
    /// Der erste Geldbetrag einer Netto-Summenzeile — oder `null`, wenn die Zeile keine ist.
    /// </summary>
    private static TextWort? NettoWertZeile(List<TextWort> zeile)
    {
        // Sorted by X so that "first amount" means the leftmost one on the line.
        var sortiert = zeile.OrderBy(w => w.X).ToList();
        if (sortiert.Count == 0) return null;

        var istNetto = false;
        foreach (var wort in sortiert)
        {
            var text = wort.Text.Trim();
            if (text.Length == 0) continue;
            // Only words with letters are handed to the role detection, so amounts are never read
            // as labels.
            if (text.Any(char.IsLetter) && SummenBlockErkenner.ErkenneRolle(text, out var rolle) && rolle == RegionRolle.NettoSumme)
            {
                istNetto = true;
                break;
            }
        }

        // Without a net role, an "ohne USt"-style label can still mark the line as net.
        if (!istNetto && !OhneSteuerLabel.IsMatch(string.Join(" ", sortiert.Select(w => w.Text.Trim()))))
            return null;

        return sortiert.FirstOrDefault(w => Geld.IsMatch(w.Text.Trim()));
    }

    /// <summary>
    /// Ist die Zeile ein Abzug — ein Label mit Abzugsbegriff und am Ende ein negativer Betrag
    /// („-1.234,56", „- 1.234,56", „1.234,56-", „1.234,56 -")?
    /// </summary>
    private static bool AbzugsZeile(List<TextWort> zeile, out string label, out decimal betrag)
    {
        label = string.Empty;
        betrag = 0m;
        // Currency signs are removed first so that the amount or the minus sign is really the last
        // part.
        var teile = zeile.Select(w => w.Text.Trim())
            .Where(t => t.Length > 0)
            .Where(t => !t.Equals("€", StringComparison.Ordinal) && !t.Equals("EUR", StringComparison.OrdinalIgnoreCase))
            .ToList();
        // At least a label and an amount are needed.
        if (teile.Count < 2) return false;

        var letztes = teile[^1];
        // The four negative forms: minus attached in front or behind, a separate minus before the
        // amount, or a separate minus after it.
        var istMinusBetrag = MinusGeld.IsMatch(letztes)
            || (letztes.EndsWith('-') && Geld.IsMatch(letztes))
            || (teile.Count >= 2 && teile[^2] == "-" && Geld.IsMatch(letztes))
            || (teile.Count >= 2 && letztes == "-" && Geld.IsMatch(teile[^2]));
        if (!istMinusBetrag) return false;

        var geldWort = letztes == "-" ? teile[^2] : letztes;
        // Minus signs are trimmed, so the amount is parsed as a positive value.
        if (!RechnungsExtraktor.TryParseDezimal(geldWort.TrimStart('-').TrimEnd('-'), out betrag)) return false;

        // The label ends at the first occurrence of the amount or of a separate minus; a hyphen
        // used as a word in the label would end it early.
        var ende = teile.FindIndex(t => t == geldWort || t == "-");
        var worte = new List<string>();
        for (var i = 0; i < ende; i++)
        {
            var teil = teile[i];
            if (teil.Equals("EUR", StringComparison.OrdinalIgnoreCase) || teil == "€" || teil == ":") continue;
            // Ein Prozentsatz gehört zum Label, andere Beträge nicht.
            var vorProzent = i + 1 < ende && teile[i + 1] == "%";
            // Amounts are dropped from the label, but a rate like "5,00 %" stays part of it.
            if (!teil.Any(char.IsDigit) || !Geld.IsMatch(teil) || vorProzent)
                worte.Add(teil);
        }

        if (!worte.Any(w => w.Any(char.IsLetter))) return false;

        label = string.Join(" ", worte);
        // Subtotal words rule a line out even when it also contains a deduction word.
        if (ZwischensummeLabel.IsMatch(label)) return false;
        return AbzugLabel.IsMatch(label);
    }
}
