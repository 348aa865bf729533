/*
 * Checks every sample against the template, one role at a time. Mandatory roles with no region
 * always count as a gap. Any role with a region is a gap only if no sample yields a non-blank
 * value for it.
 */
namespace ElreTro.Extraction;

// Findet ueber eine Belegsammlung hinweg Kernfelder, die auf keinem Beleg gelesen werden, und
// benennt je Rolle, ob das Anker-Label fehlt oder die Region keinen Wert liest.
public static class AnlernLueckenAnalyse
{
    private static readonly RegionRolle[] PflichtRollen = { RegionRolle.Belegnummer, RegionRolle.Belegdatum };
    private static readonly RegionRolle[] OptionalMitRegion = { RegionRolle.Kundenname, RegionRolle.Kundenstrasse, RegionRolle.KundenPlzOrt };

    public static List<AnlernLuecke> Finde(IReadOnlyList<AnlernSammlung.Beleg> belege, RechnungTemplate template)
    {
        var luecken = new List<AnlernLuecke>();
        // Without this check, an empty collection would yield "0 of 0" gaps blaming the label.
        if (belege.Count == 0) return luecken;

        foreach (var rolle in PflichtRollen)
        {
            var region = template.Regionen.FirstOrDefault(r => r.Rolle == rolle);
            if (region is null)
            {
                // With no region, every sample counts as affected, e.g. 3 of 3.
                luecken.Add(new AnlernLuecke(rolle, belege.Count, belege.Count,
                    "keine Region gelernt - Label im Beleg suchen und Region ergaenzen"));
                continue;
            }
            var luecke = PruefeRegion(belege, template, rolle, region);
            if (luecke is not null) luecken.Add(luecke);
        }

        foreach (var rolle in OptionalMitRegion)
        {
            var region = template.Regionen.FirstOrDefault(r => r.Rolle == rolle);
            // Optional roles without a region are not reported.
            if (region is null) continue;
            var luecke = PruefeRegion(belege, template, rolle, region);
            if (luecke is not null) luecken.Add(luecke);
        }
        return luecken;
    }

    private static AnlernLuecke? PruefeRegion(IReadOnlyList<AnlernSammlung.Beleg> belege, RechnungTemplate template, RegionRolle rolle, TemplateRegion region)
    {
        var betroffen = 0;
        var labelFehlt = 0;
        foreach (var beleg in belege)
        {
            var ergebnis = RechnungsExtraktor.Extrahiere(beleg.Zeilen, template);
            if (ergebnis.Werte.TryGetValue(rolle, out var wert) && !string.IsNullOrWhiteSpace(wert.Wert))
                return null; // auf diesem Beleg klappt es
            betroffen++;
            // This count depends on the extractor's message wording: the label in single quotes
            // plus "nicht gefunden".
            if (ergebnis.Probleme.Any(p => p.Contains($"'{region.Label}'", StringComparison.Ordinal) && p.Contains("nicht gefunden", StringComparison.Ordinal)))
                labelFehlt++;
        }

        // The label is blamed only if it was missing on all affected samples; with 3 affected and
        // 2 missing labels, the read method is blamed instead.
        var beschreibung = labelFehlt == betroffen
            ? $"Anker-Label „{region.Label}“ fehlt auf diesen Belegen - Label ergaenzen oder Synonym lernen"
            : $"Region mit Label „{region.Label}“ liest keinen Wert - Leseart pruefen";
        return new AnlernLuecke(rolle, betroffen, belege.Count, beschreibung);
    }
}
