using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

// Ein Rabatt-Prozentsatz am Ende einer Positionszeile.
public static class RabattZeile
{
    static readonly Regex Muster = new(
        @"^(?:(?:\./\.{1,2}|-|Rabatt:?|abzgl\.?|Nachlass:?)\s*)?(\d{1,2}(?:[.,]\d{1,4})?)\s?%$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly Regex Zeichen = new(
        @"^(?:\./\.{1,2}|-|Rabatt:?|abzgl\.?|Nachlass:?)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Die Grenze, ab der ein Rabatt stehen kann: das rechte Ende der Spalte
    /// "Bezeichnung", sonst der Anfang der Spalte mit der Rolle "Menge". Ohne beschriebene
    /// Spalten gibt es keine Grenze.</summary>
    public static double Grenze(RechnungTemplate? vorlage)
    {
        var bezeichnung = vorlage?.Spalten.FirstOrDefault(s => s.Name == "Bezeichnung")?.Bis;
        if (bezeichnung is { } b) return b;
        var menge = vorlage?.Spalten.FirstOrDefault(s => s.Rolle == "Menge")?.Von;
        // double.MaxValue puts no word at or past the border, so Teile never detects a discount.
        return menge ?? double.MaxValue;
    }

    /// <summary>
    /// Zerlegt eine Zeile, deren letzte Wörter ab der Grenze ein Prozentsatz sind, in die
    /// Wörter der Bezeichnung, die Wörter des Rabatts und den Prozentsatz.
    /// </summary>
    /// <remarks>
    /// Ab der Grenze dürfen höchstens vier Wörter stehen, und der Prozentsatz muss größer als
    /// null sein; sonst bleibt die Zeile ganz Bezeichnung.
    /// </remarks>
    public static (List<TextWort> Bezeichnung, List<TextWort> Rabatt, decimal? Prozent) Teile(
        IEnumerable<TextWort> zeile, double grenze)
    {
        var woerter = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        // The 2-unit tolerance lets a word that starts slightly left of the border still count as
        // part of the discount.
        int start = woerter.FindIndex(w => w.X >= grenze - 2);
        // If more than four words lie past the border, the line is read as ordinary columns rather
        // than a discount.
        if (start < 0 || woerter.Count - start > 4)
            return (woerter, [], null);
        var bereich = woerter.Skip(start).ToList();
        var m = Muster.Match(string.Join(" ", bereich.Select(w => w.Text.Trim())));
        if (!m.Success
            || !RechnungsExtraktor.TryParseDezimal(m.Groups[1].Value, out decimal prozent)
            || prozent <= 0)
            return (woerter, [], null);
        // Steht ein Rabattzeichen wie "./." links vor der Grenze, gehört es zum Rabatt.
        if (start > 0 && Zeichen.IsMatch(woerter[start - 1].Text.Trim()) &&
            !Zeichen.IsMatch(bereich[0].Text.Trim()))
            bereich.Insert(0, woerter[--start]);
        return (woerter.Take(start).ToList(), bereich, prozent);
    }

    /// <summary>Menge * Preis abzüglich des Prozentsatzes, kaufmännisch auf zwei Stellen
    /// gerundet, weicht höchstens einen Cent vom gedruckten Betrag ab.</summary>
    public static bool GehtAuf(decimal menge, decimal preis, decimal prozent, decimal betrag) =>
        menge != 0 && preis > 0 && Math.Abs(
            Math.Round(menge * preis * (1 - prozent / 100m), 2, MidpointRounding.AwayFromZero) - betrag)
            <= new decimal(1, 0, 0, false, 2);
}
