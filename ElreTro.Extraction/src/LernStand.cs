/*
 * Turns a template's regions, alternative labels and column bands into a sorted list of
 * pipe-separated entries, and compares two such lists into readable difference messages.
 * Fingerabdruck writes the entries. Vergleiche reads them back through three helpers, each of
 * which picks one entry kind by its first field. The helpers depend on the field order
 * Fingerabdruck writes, so the two must change together.
 */
using System.Text.Json.Serialization;

namespace ElreTro.Extraction;

/// <summary>Fingerabdruck einer Vorlage (Regionen, Alternativ-Labels, Spaltenbänder) und
/// der Vergleich zweier Fingerabdrücke für den Lernverlauf.</summary>
public static class LernStand
{
    /// <summary>Sortierte Einträge aller Regionen, ihrer Alternativ-Labels und der Spaltenbänder
    /// (Bandgrenzen auf 5 pt gerastert – kleine Messabweichungen ändern den Fingerabdruck nicht).</summary>
    public static List<string> Fingerabdruck(RechnungTemplate template)
    {
        var eintraege = new List<string>();
        foreach (var region in template.Regionen)
        {
            eintraege.Add($"Region|{region.Rolle}|{region.Label}");
            foreach (var alternative in region.AlternativeLabels)
                eintraege.Add($"RegionAlt|{region.Rolle}|{alternative}");
        }
        // A null Spalten list is treated as empty, so a template without bands still gets a
        // fingerprint.
        foreach (var band in template.Spalten ?? new())
            eintraege.Add(band.Typ is null
                            ? $"Band|{band.Name}|{Raste(band.Von)}|{Raste(band.Bis)}"
                            : $"Band|{band.Name}|{band.Typ}|{Raste(band.Von)}|{Raste(band.Bis)}");
        // The ordinal sort makes the result independent of the template's order, so templates with
        // the same content give equal lists.
        eintraege.Sort(StringComparer.Ordinal);
        return eintraege;
    }

    /// <summary>Sachliche Unterschiede zwischen altem und neuem Vorschlag (Lernverlauf).</summary>
    public static List<string> Vergleiche(IReadOnlyList<string> alt, IReadOnlyList<string> neu)
    {
        var differenzen = new List<string>();
        var regionenAlt = RegionenNachRolle(alt);
        var regionenNeu = RegionenNachRolle(neu);
        // Only roles from the old list are checked: a role that appears only in the new list
        // produces no message. Role lookup and label comparison both ignore case.
        foreach (var (rolle, label) in regionenAlt)
        {
            if (!regionenNeu.TryGetValue(rolle, out var neuLabel))
                differenzen.Add($"Region {rolle} ist im neuen Vorschlag nicht mehr dabei (war: Label „{label}“)");
            else if (!string.Equals(label, neuLabel, StringComparison.OrdinalIgnoreCase))
                differenzen.Add($"Region {rolle}: Label „{label}“ → „{neuLabel}“");
        }
        var alternativenAlt = AlternativenNachRolle(alt);
        var alternativenNeu = AlternativenNachRolle(neu);
        // Tuple equality compares alternative labels case-sensitively, and alternatives that
        // appear only in the new list are not reported.
        foreach (var (rolle, label) in alternativenAlt)
            if (!alternativenNeu.Contains((rolle, label)))
                differenzen.Add($"Region {rolle}: Alternativ-Label „{label}“ ist im neuen Vorschlag nicht mehr dabei");
        // Bands are compared as whole strings, so a change of name, type or either bound shows up
        // as one dropped band and one new band.
        var baenderAlt = Baender(alt).ToHashSet(StringComparer.Ordinal);
        var baenderNeu = Baender(neu).ToHashSet(StringComparer.Ordinal);
        foreach (var band in baenderAlt.Except(baenderNeu))
            differenzen.Add($"Spaltenband entfallen: {band}");
        foreach (var band in baenderNeu.Except(baenderAlt))
            differenzen.Add($"Spaltenband neu: {band}");
        return differenzen;
    }

    /// <summary>
    /// Math.Round rounds half to even here: 12.4 becomes 10, 12.6 becomes 15, 12.5 gives 2.5 and
    /// becomes 10. Negative values are clamped to 0.
    /// </summary>
    private static int Raste(double wert) => (int)Math.Max(0, Math.Round(wert / 5.0) * 5.0);

    /// <summary>„RegionAlt|Rolle|Label“-Einträge als (Rolle, Label)-Paare.</summary>
    private static List<(string Rolle, string Label)> AlternativenNachRolle(IReadOnlyList<string> eintraege)
    {
        var ergebnis = new List<(string, string)>();
        foreach (var eintrag in eintraege)
        {
            var teile = eintrag.Split('|');
            if (teile.Length >= 3 && teile[0] == "RegionAlt")
                ergebnis.Add((teile[1], teile[2]));
        }
        return ergebnis;
    }

    private static Dictionary<string, string> RegionenNachRolle(IReadOnlyList<string> eintraege)
    {
        var ergebnis = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var eintrag in eintraege)
        {
            var teile = eintrag.Split('|');
            if (teile.Length >= 3 && teile[0] == "Region")
                ergebnis[teile[1]] = teile[2];
        }

        return ergebnis;
    }

    private static IEnumerable<string> Baender(IReadOnlyList<string> eintraege)
    {
        foreach (var eintrag in eintraege)
        {
            var teile = eintrag.Split('|');
            // Five fields mean a typed band. "Band|Menge|40|80" becomes "Menge 40–80".
            if (teile.Length >= 4 && teile[0] == "Band")
                yield return teile.Length >= 5
                    ? $"{teile[1]} {teile[2]} {teile[3]}–{teile[4]}"
                    : $"{teile[1]} {teile[2]}–{teile[3]}";
        }
    }
}
