using UglyToad.PdfPig;

namespace ElreTro.Extraction;

/// <summary>
/// Sagt einer Vorlage nach einem eigenen Versuch, welche Spaltenbänder sie an gleichen Belegen
/// sieht. Inhalt: <see cref="Verfeinere"/>.
/// </summary>
public static class VorlagenReife
{
    /// <summary>Wie viele Belege höchstens für den Vergleich gemerkt werden.</summary>
    public const int MaxBelege = 5;

    /// <summary>
    /// Merkt den erzeugten Beleg zur Vorlage und verfeinert, sobald mindestens zwei Belege vorliegen,
    /// die Vorlage im Standardformular mit Tabellenkopf die Spaltenbänder der Vorlage.
    /// </summary>
    public static string? NimmAuf(RechnungTemplate vorlage, string erzeugtesPdf)
    {
        // Read-only templates are never changed, so nothing is recorded or refined for them.
        if (vorlage.NurLesbar) return null;
        // A path already in the list is not added twice; the oldest entry is dropped once more
        // than MaxBelege are held.
        if (File.Exists(erzeugtesPdf) && !vorlage.ReifeBelege.Contains(erzeugtesPdf, StringComparer.OrdinalIgnoreCase))
        { vorlage.ReifeBelege.Add(erzeugtesPdf); if (vorlage.ReifeBelege.Count > MaxBelege) vorlage.ReifeBelege.RemoveAt(0); }
        // Deleted files are pruned before counting, so the two-document threshold only counts
        // files that still exist.
        vorlage.ReifeBelege.RemoveAll(p => !File.Exists(p));
        return vorlage.ReifeBelege.Count >= 2 && vorlage.Formular == FormularTyp.Standard && !string.IsNullOrWhiteSpace(vorlage.TabellenKopfLabel) ? Verfeinere(vorlage, vorlage.ReifeBelege) : null;
    }

    /// <summary>
    /// Lernt die Spalten der Vorlage aus gleichen Belegen neu und behält das Ergebnis nur, wenn
    /// an keinem Beleg mehr klemmt als vorher.
    /// </summary>
    public static string? Verfeinere(RechnungTemplate vorlage, IReadOnlyList<string> belege)
    {
        if (vorlage.NurLesbar) return null;
        // Mit einer bestätigten Zusatz-Spalte je Beleg nicht anfassen: das Lernen lässt sie weg.
        if (vorlage.Spalten.Any(s => SpaltenTyp.IstZusatz(s.Rolle))) return null;
        var zeilenJeBeleg = new List<IReadOnlyList<List<TextWort>>>();
        foreach (var p in belege)
            try { using var x = PdfTextExtraktor.AusDatei(p); zeilenJeBeleg.Add(PdfTextExtraktor.GruppiereNachZeilen(x.ExtrahiereAlleWoerter()).ToList()); }
            catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException) { }
        // A comparison needs at least two readable documents; unreadable ones were skipped above.
        if (zeilenJeBeleg.Count < 2) return null;
        var neu = SpaltenLerner.LerneSpaltenAusBelegen(zeilenJeBeleg, vorlage);
        if (neu.Count == 0 || GleicheSpalten(neu, vorlage.Spalten)) return null;   // nichts zu tun
        var alt = vorlage.Spalten;
        // Problem counts are taken with the old columns first, then the new columns are set on the
        // template itself for the second pass.
        var probleme = belege.Select(p => Probleme(p, vorlage)).ToList();
        vorlage.Spalten = neu;
        var nachher = belege.Select(p => Probleme(p, vorlage)).ToList();
        // Any single document getting worse rolls back to the old columns, even if the total
        // improves.
        if (!probleme.Zip(nachher).All(t => t.Second <= t.First)) { vorlage.Spalten = alt; return null; }
        return $"Spalten aus {zeilenJeBeleg.Count} bestätigten Belegen gelernt";
    }

    /// <summary>Wie viel an einem Beleg klemmt – Abweichungen, Lücken, nichts gefunden.</summary>
    private static int Probleme(string pdf, RechnungTemplate vorlage)
    {
        try
        {
            var r = new BelegVerarbeiter().VerarbeiteMitVorlage(pdf, vorlage);
            // A result with no line items counts as one extra problem.
            return r.Abweichungen().Count + r.Luecken().Count + (r.Rechnung.Positionen.Count == 0 ? 1 : 0);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException)
        { return int.MaxValue / 4; }
    }

    /// <summary>
    /// Bands count as equal when names and types match and both edges differ by less than half a
    /// unit, e.g. 120.3 against 120.6.
    /// </summary>
    private static bool GleicheSpalten(List<SpaltenBand> a, List<SpaltenBand> b) =>
        a.Count == b.Count && a.Zip(b).All(t => t.First.Name == t.Second.Name && t.First.Typ == t.Second.Typ
            && Math.Abs(t.First.Von - t.Second.Von) < 0.5 && Math.Abs(t.First.Bis - t.Second.Bis) < 0.5);

}
