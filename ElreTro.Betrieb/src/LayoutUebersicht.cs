using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Je Layout, wie viele Belege in den letzten zwölf Monaten erstellt, angehalten,
/// mit Fehler beendet oder verworfen wurden, und welche Punkte zuletzt unsicher
/// gelesen wurden.
/// </summary>
public static class LayoutUebersicht
{
    /// <summary>Wie viele der jüngsten unsicheren Belege für die unsicheren Punkte ausgewertet werden.</summary>
    public const int LetzteBelege = 20;

    /// <summary>
    /// Je Layout die Zählungen aus dem Journal. Schlüssel ist der Vorlagenname wie
    /// im Journal. Angehaltene Belege mit einem Halt zur Prüfung zählen nicht.
    /// </summary>
    public static IReadOnlyDictionary<string, LayoutNutzung> Erzeuge(IEnumerable<BelegJournalEintrag> eintraege)
        => eintraege
            .Where(e => !string.IsNullOrWhiteSpace(e.Vorlage)
                     && (e.Status != BelegStatus.Wartet || e.Halt.Art != HaltArt.Pruefung))
            .GroupBy(e => e.Vorlage, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => new LayoutNutzung(
                g.Key,
                g.Count(e => e.Status == BelegStatus.Erstellt),
                g.Count(e => e.Status == BelegStatus.Wartet),
                g.Count(e => e.Status == BelegStatus.Fehler),
                g.Count(e => e.Status == BelegStatus.Verworfen),
                g.Max(e => (DateTime?)e.Zeit),
                g.Where(IstUnsicher)
                    .GroupBy(e => Kurzgrund(e.Hinweis))
                    .OrderByDescending(x => x.Count())
                    .Select(x => x.Key)
                    .FirstOrDefault() ?? string.Empty,
                g.Count(IstUnsicher),
                PunkteAus(g.Where(IstUnsicher))), StringComparer.Ordinal);

    /// <summary>
    /// Die höchstens drei häufigsten Punkte unter den <see cref="LetzteBelege"/>
    /// jüngsten unsicheren Belegen, je Punkt wie oft. Bei gleicher Zahl entscheidet
    /// der Name.
    /// </summary>
    internal static IReadOnlyList<UnsichererPunkt> PunkteAus(IEnumerable<BelegJournalEintrag> unsichere)
        => unsichere
            .OrderByDescending(e => e.Zeit)
            .Take(LetzteBelege)
            .SelectMany(e => Punkte(e).Distinct(StringComparer.Ordinal))
            .GroupBy(p => p, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Take(3)
            .Select(g => new UnsichererPunkt(g.Key, g.Count()))
            .ToList();

    /// <summary>
    /// Die Felder des Haltes, wenn er welche nennt, sonst der gekürzte Hinweis.
    /// </summary>
    private static IEnumerable<string> Punkte(BelegJournalEintrag e)
    {
        HaltGrund? halt = e.Halt;
        // Named fields are used only for an Unsicher halt with at least one field; otherwise the
        // shortened hint becomes the single point.
        if (halt is { Art: HaltArt.Unsicher, Felder: { Count: > 0 } felder })
            return felder;
        return new[] { Kurzgrund(e.Hinweis) };
    }

    /// <summary>
    /// Unsicher ist ein angehaltener Beleg, dessen Halt auf das Lesen zurückgeht.
    /// </summary>
    private static bool IstUnsicher(BelegJournalEintrag e)
        => e.Status == BelegStatus.Wartet && Uebersicht.Ursache(e.Halt) == HalteUrsache.Lesen;

    /// <summary>
    /// Die Layout-Übersicht eines Profils aus dem Journal der letzten zwölf Monate.
    /// </summary>
    public static IReadOnlyDictionary<string, LayoutNutzung> FuerProfil(Arbeitsumgebung umgebung, string profilName)
        => Erzeuge(BelegJournal.Lese(umgebung, profilName, DateTime.Now.AddMonths(-12)));

    /// <summary>
    /// Ein Beispielbeleg des Layouts: zuerst der hinterlegte, dann der jüngste
    /// vorhandene erstellte Beleg aus dem Journal, zuletzt die jüngste PDF im
    /// Lernbelege-Ordner der Firma. Null, wenn es keinen gibt.
    /// </summary>
    public static string FindeBeispiel(Arbeitsumgebung umgebung, string firmaName, string dbPfad, string vorlage)
    {
        // Lookup order: the stored example, then the newest existing created document from the
        // journal, then the newest PDF in the learning folder.
        string beispiel = BeispielBelege.Finde(dbPfad, vorlage);
        if (beispiel is not null) return beispiel;
        // FirstOrDefault(File.Exists) skips journal entries whose file has since been deleted and
        // takes the newest one still present.
        string datei = BelegJournal.Lese(umgebung, firmaName, DateTime.Now.AddMonths(-12))
            .Where(e => e.Status == BelegStatus.Erstellt && e.Vorlage == vorlage && !string.IsNullOrWhiteSpace(e.Datei))
            .OrderByDescending(e => e.Zeit)
            .Select(e => e.Datei)
            .FirstOrDefault(File.Exists);
        if (datei is not null) return datei;
        // The layout name is passed through Bereinige before it is used as a folder name; if the
        // folder is missing, the result is null.
        string ordner = Path.Combine(umgebung.LernbelegeOrdner(firmaName), OrdnerKonventionen.Bereinige(vorlage));
        // Ordered by last write time rather than by name, so the most recently written PDF is
        // chosen.
        return Directory.Exists(ordner) ? Directory.EnumerateFiles(ordner, "*.pdf")
            .OrderByDescending(File.GetLastWriteTime).FirstOrDefault() : null;
    }

    /// <summary>
    /// Ob der Absender des Layouts geprüft wird. Fachlogik liegt in
    /// ElreTro.Pipeline; dieser Durchgriff bleibt für bestehende Aufrufer.
    /// </summary>
    public static bool PrueftAbsender(RechnungTemplate vorlage) => VerarbeitungsDienst.PrueftAbsender(vorlage);

    /// <summary>
    /// Der Hinweis bis zum ersten Doppelpunkt, auf höchstens 60 Zeichen gekürzt.
    /// </summary>
    internal static string Kurzgrund(string hinweis)
    {
        // Split always returns at least one element, so hinweis without a colon is taken whole; a
        // null hinweis would throw here.
        string kurz = hinweis.Split(':')[0].Trim();
        // 57 characters plus the ellipsis give exactly 60; for example, a 75-character text
        // becomes 57 characters followed by "…".
        return kurz.Length <= 60 ? kurz : kurz[..57] + "…";
    }
}
