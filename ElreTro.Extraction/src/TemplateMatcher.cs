using System;
using System.Collections.Generic;
using System.Linq;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Findet unter bekannten Templates das am besten passende für einen neuen Beleg, über den
/// <see cref="LayoutFingerprint"/> des Belegs gegen die Ankerlabels und die gespeicherte
/// Layout-Signatur jedes Templates. Unterhalb der Schwelle wird kein Template gemeldet.
/// </summary>
public sealed class TemplateMatcher
{
    private readonly double _schwellwert;

    /// <param name="schwellwert">0..1; konservativ gewählt, damit ein Template nur bei vielen
    /// gefundenen Ankerlabels und ähnlichem Seitenlayout gemeldet wird.</param>
    public TemplateMatcher(double schwellwert = 0.85) => _schwellwert = schwellwert;

    public (RechnungTemplate Template, double Aehnlichkeit) FindeBestes(LayoutFingerprint fingerprint,
        IReadOnlyList<RechnungTemplate> templates, bool markerGeprueft = false)
    {
        // The threshold is applied only after choosing the best, so a null result still reports
        // the best score for display.
        var (bestesName, bestesScore) = Beste(fingerprint, templates, markerGeprueft);
        if (bestesName == null || bestesScore < _schwellwert)
        {
            return (null, bestesScore);
        }

        // Looked up again by name, so with duplicate names the first template of that name is
        // returned.
        return (templates.FirstOrDefault(t => t.Name == bestesName), bestesScore);
    }

    /// <summary>
    /// Name und Score des am besten passenden Templates, unabhängig von einer Schwelle.
    /// Templates ohne gespeicherten Fingerprint werden übersprungen.
    /// </summary>
    public static (string Name, double Score) Beste(LayoutFingerprint fingerprint,
        IReadOnlyList<RechnungTemplate> templates, bool markerGeprueft = false)
    {
        RechnungTemplate bestes = null;
        var bestesScore = 0.0;
        var besteRohscore = 0.0;
        foreach (var template in templates)
        {
            // Templates whose fingerprint data is missing or cannot be converted are skipped and
            // never win.
            if (template.FingerprintDaten?.AlsFingerprint() is not { } tfp)
            {
                continue;
            }

            var score = fingerprint.AehnlichkeitGegenTemplateMitRohscore(tfp,
                AnkerLabelGruppen(template, fingerprint), out var rohscore, tabellenAnker: markerGeprueft || HatTabellenAnker(template));

            // Bei gleicher Ähnlichkeit gewinnt das Template mit dem höheren Roh-Score;
            // bei gleichem Roh-Score bleibt das zuerst gefundene.
            if (score > bestesScore || (score == bestesScore && score > 0 && rohscore > besteRohscore))
            {
                bestesScore = score;
                besteRohscore = rohscore;
                bestes = template;
            }
        }

        return (bestes?.Name, bestesScore);
    }

    /// <summary>
    /// Ankergruppen aller Anker des Templates (Primärlabels + Synonyme; Marker entfallen):
    /// Regionsanker plus Tabellenkopf-/Tabellenende-Anker. Ein Anker reicht, wenn irgendeine
    /// Variante am Beleg steht.
    /// </summary>
    public static List<string[]> AnkerLabelGruppen(RechnungTemplate template)
    {
        var gruppen = new List<string[]>();
        foreach (var region in template.Regionen)
        {
            if (!string.IsNullOrWhiteSpace(region.Label))
            {
                var gruppe = new List<string> { region.Label };
                gruppe.AddRange(region.AlternativeLabels.Where(a => !string.IsNullOrWhiteSpace(a)));
                gruppen.Add(gruppe.ToArray());
            }
        }

        void tabellenAnker(string label)
        {
            // Marker labels are left out because they are not words to look for on the page.
            if (!string.IsNullOrWhiteSpace(label) && !RechnungTemplate.IstMarker(label))
            {
                gruppen.Add(new[] { label });
            }
        }

        tabellenAnker(template.TabellenKopfLabel);
        tabellenAnker(template.TabellenEndeLabel);
        return gruppen;
    }

    /// <summary>
    /// Beleg-bezogene Ankergruppen: Gruppen, die nur aus Rechnungstiteln bestehen, werden um
    /// alle bekannten Rechnungstitel erweitert. Labels wechselnder Regionen zählen nur mit,
    /// wenn sie auch als fester Anker dienen oder am Beleg gefunden werden.
    /// </summary>
    internal static List<string[]> AnkerLabelGruppen(RechnungTemplate template, LayoutFingerprint beleg)
    {
        // A group made only of invoice titles accepts any known invoice title, compared
        // case-insensitively, so documents titled differently still match.
        var gruppen = AnkerLabelGruppen(template)
            .Select(gruppe => gruppe.All(BelegtitelErkenner.IstRechnungstitel)
                ? gruppe.Concat(BelegtitelErkenner.Rechnungstitel).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                : gruppe)
            .ToList();
        var wechselnd = template.Regionen.Where(r => IstWechselnd(r.Rolle) && !string.IsNullOrWhiteSpace(r.Label))
            .Select(r => r.Label).ToHashSet(StringComparer.Ordinal);
        if (wechselnd.Count == 0)
        {
            return gruppen;
        }

        var andere = template.Regionen.Where(r => !IstWechselnd(r.Rolle)).Select(r => r.Label)
            .Append(template.TabellenKopfLabel).Append(template.TabellenEndeLabel).ToHashSet(StringComparer.Ordinal);
        // Each group is judged by its primary label g[0]; a changing label is kept only if it also
        // serves as a fixed anchor or is found on this document, so absent variable labels do not
        // lower the anchor fraction.
        return gruppen.Where(g => !wechselnd.Contains(g[0]) || andere.Contains(g[0])
            || g.Any(beleg.Gefunden)).ToList();
    }

    /// <summary>
    /// Hat das Template einen Tabellenkopf- oder Tabellenende-Anker, der kein Marker ist?
    /// </summary>
    public static bool HatTabellenAnker(RechnungTemplate template)
        => (!string.IsNullOrWhiteSpace(template.TabellenKopfLabel) && !RechnungTemplate.IstMarker(template.TabellenKopfLabel))
            || (!string.IsNullOrWhiteSpace(template.TabellenEndeLabel) && !RechnungTemplate.IstMarker(template.TabellenEndeLabel));

    /// <summary>Die Anker-Labels eines Templates (Regionen + Tabellenkopf-/-ende) — nützlich
    /// für Aufrufer, die das Fingerprint-Signal an einem anderen Fingerprint prüfen wollen.</summary>
    public static IReadOnlyList<string> AnkerLabels(RechnungTemplate template)
    {
        var labels = new List<string>();
        foreach (var region in template.Regionen)
        {
            if (!string.IsNullOrWhiteSpace(region.Label))
            {
                labels.Add(region.Label);
            }
        }

        if (!string.IsNullOrWhiteSpace(template.TabellenKopfLabel) && !RechnungTemplate.IstMarker(template.TabellenKopfLabel))
        {
            labels.Add(template.TabellenKopfLabel);
        }

        if (!string.IsNullOrWhiteSpace(template.TabellenEndeLabel) && !RechnungTemplate.IstMarker(template.TabellenEndeLabel))
        {
            labels.Add(template.TabellenEndeLabel);
        }

        return labels;
    }

    // Rollen, deren Labels von Beleg zu Beleg wechseln können.
    internal static bool IstWechselnd(RegionRolle r) => r is RegionRolle.Wechselnd or RegionRolle.Kernlabel or RegionRolle.Kernwert
        or RegionRolle.Stammdaten or RegionRolle.Seitenfuß;
}
