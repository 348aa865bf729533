using System.Globalization;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

/// <summary>
/// Die bei jeder Durchsicht aus denselben Rechnungsdaten neu gebildeten Kennungen
/// der Positionen.
///
/// <para>
/// Es besteht kein Zustand über die Sitzung hinaus: die Nummer folgt der Reihenfolge
/// auf dem Papier, die Kennung entsteht aus Seite, gerundeter Zeilenlage und einer
/// kurzen Prüfsumme der Bezeichnung. Dieselben Daten ergeben so dieselben Kennungen.
/// </para>
///
/// <para>
/// Weicht die Zeilenlage um nicht mehr als <see cref="MaxAbweichungY"/> Punkte ab,
/// findet <see cref="Finde"/> die Position trotzdem, solange das eindeutig ist.
/// </para>
/// </summary>
public sealed class PositionsKennungen
{
    private readonly List<string> _ids;

    /// <summary>Wie weit die Zeilenlage abweichen darf, ohne dass die Position als
    /// andere Zeile gilt.</summary>
    public const int MaxAbweichungY = 2;

    private PositionsKennungen(List<string> ids) => _ids = ids;

    /// <summary>Alle Kennungen in Reihenfolge der Darstellung.</summary>
    public IReadOnlyList<string> Ids => _ids;

    /// <summary>
    /// Erkennt die Positionen der laufenden Durchsicht und vergibt ihre Kennungen.
    /// </summary>
    public static PositionsKennungen Lese(VerarbeitungsErgebnis ergebnis)
    {
        List<InvoiceLine> positionen = ergebnis.Rechnung.Positionen;
        List<RechnungsExtraktor.PositionsZeile> zeilen = ergebnis.PositionsZeilen;
        List<string> ids = new(positionen.Count);

        for (int i = 0; i < positionen.Count; i++)
        {
            // Line items beyond the detected rows get no position and take the fallback form
            // below.
            RechnungsExtraktor.PositionsZeile? zeile = i < zeilen.Count ? zeilen[i] : null;
            string id;
            if (zeile is not null)
            {
                // The Y position is rounded to whole points so small extraction jitter gives the
                // same ID; a line without its own description falls back to the invoice line's.
                id = $"o:{zeile.Seite}:{(int)double.Round(zeile.Y)}:{Hash(string.IsNullOrEmpty(zeile.Bezeichnung) ? positionen[i].Bezeichnung : zeile.Bezeichnung)}";
            }
            else
            {
                // Ohne erkannte Zeile: Seite 0 und die laufende Nummer statt der Zeilenlage.
                id = $"o:0:{i + 1}:{Hash(positionen[i].Bezeichnung)}";
            }

            // Gleiche Kennungen werden durch eine angehängte Zahl eindeutig.
            string eindeutig = id;
            int z = 2;
            // Identical IDs, e.g. two lines with the same text at the same rounded height, become
            // "id", "id~2", "id~3" in paper order.
            while (ids.Contains(eindeutig))
            {
                eindeutig = id + "~" + z.ToString(CultureInfo.InvariantCulture);
                z++;
            }
            ids.Add(eindeutig);
        }

        return new PositionsKennungen(ids);
    }

    /// <summary>Die Kennung der Laufnummer — oder <see langword="null"/>, wenn es
    /// keine so nummerierte Position gibt.</summary>
    public string? VonNummer(int nummer) =>
        nummer >= 1 && nummer <= _ids.Count ? _ids[nummer - 1] : null;

    /// <summary>
    /// Die Laufnummer der Kennung — <c>0</c>, wenn es keine passende Position
    /// (mehr) gibt.
    /// </summary>
    public int NummerVon(string id)
    {
        string? gefunden = Finde(id);
        return gefunden is null ? 0 : _ids.IndexOf(gefunden) + 1;
    }

    /// <summary>
    /// Die Kennung, unter der dieselbe Position heute geführt wird — <c>null</c>, wenn
    /// keine oder mehr als eine Position passt. Auf Seite 0 muss die Zeilenlage genau
    /// stimmen, sonst darf sie um <see cref="MaxAbweichungY"/> abweichen.
    /// </summary>
    public string? Finde(string id)
    {
        // Only IDs in the "o:" form are recognized; anything else never matches.
        if (!id.StartsWith("o:", StringComparison.Ordinal))
            return null;
        if (_ids.Contains(id))
            return id;
        if (!Stelle(id, out int seite, out int y))
            return null;

        // Example: "o:1:400:ab12" matches a current ID on page 1 with Y from 398 to 402, but only
        // if exactly one does.
        int toleranz = seite == 0 ? 0 : MaxAbweichungY;
        List<string> passende = _ids
            .Where(x => Stelle(x, out int s, out int dy) && s == seite && Math.Abs(dy - y) <= toleranz)
            .ToList();
        // Several candidates within tolerance count as ambiguous and give null instead of a guess.
        return passende.Count == 1 ? passende[0] : null;
    }

    /// <summary>Seite und Zeilenlage einer Kennung — die Prüfsumme am Schluss zählt
    /// nicht mit.</summary>
    private static bool Stelle(string id, out int seite, out int y)
    {
        seite = y = 0;
        string[] teile = id.Split(':');
        // A "~2" suffix sits in the last part, so page and Y still parse from parts 1 and 2.
        return teile.Length >= 3
            && int.TryParse(teile[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out seite)
            && int.TryParse(teile[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out y);
    }

    /// <summary>Kurze Prüfsumme (FNV-1a) über die ersten 24 Buchstaben und Ziffern
    /// in Kleinschreibung; davon die ersten vier Hexadezimalstellen.</summary>
    private static string Hash(string text)
    {
        uint h = 2166136261;
        // Only letters and digits count, so spaces and punctuation changes in the description
        // leave the hash unchanged.
        foreach (char c in text.Where(char.IsLetterOrDigit).Take(24))
            h = unchecked((h ^ char.ToLowerInvariant(c)) * 16777619);
        // Only the first four hex digits are kept, so different descriptions may share a hash; the
        // page and Y parts and the "~" suffix keep IDs distinct.
        return h.ToString("x8", CultureInfo.InvariantCulture)[..4];
    }
}
