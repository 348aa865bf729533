using System.IO.Compression;
using ElreTro.Core;
using Microsoft.Data.Sqlite;

namespace ElreTro.Pipeline;

/// <summary>
/// Ergebnis eines Prüflaufs über ein Belegarchiv: Anzahl der Einträge, Belege und Dateien,
/// die Stände der Prüfketten und die gefundenen Fundstellen.
/// </summary>
public sealed record ArchivPruefErgebnis(
    DateTimeOffset Zeit,
    string Firma,
    int Eintraege,
    int Belege,
    int Dateien,
    int Uebernommen,
    IReadOnlyList<ArchivKettenStand> Ketten,
    IReadOnlyList<ArchivBefund> Befunde,
    int Wartend)
{
    /// <summary>Der Bericht als Zeichenkette; leer, wenn nichts geschrieben werden konnte.</summary>
    public string Bericht { get; init; } = string.Empty;

    /// <summary>Einträge mit im Archiv vermerkter Löschung.</summary>
    public int Geloescht { get; init; }

    /// <summary>Einträge mit sperrendem Belegvermerk.</summary>
    public int Gesperrt { get; init; }

    /// <summary>Die Prüfung hat keine Fundstelle gemeldet.</summary>
    public bool InOrdnung => Befunde.Count == 0;

    /// <summary>Ein Satz darüber, was die Prüfung sagt, für die Anzeige und den Bericht.</summary>
    public string Zusammenfassung
    {
        get
        {
            // Singular only for exactly one receipt; zero takes the plural "0 Belege".
            var belege = Belege == 1 ? "1 Beleg" : $"{Belege} Belege";
            // With no findings, zero entries are reported as an empty archive instead of an intact
            // chain.
            if (InOrdnung)
                return (Eintraege != 0
                    ? $"{belege}, Prüfkette lückenlos, alle Dateien unverändert (gegen ein vollständiges "
                      + "Neuschreiben nur zusammen mit dem außerhalb aufbewahrten letzten Fingerabdruck, siehe Prüfbericht)."
                    : "Das Archiv ist noch leer.");
            var fundstellen = Befunde.Count == 1 ? "1 Fundstelle" : $"{Befunde.Count} Fundstellen";
            // Only the first finding is quoted; the ellipsis marks that more exist. Befunde[0] is
            // reached only when the list is not empty, because InOrdnung has already returned for
            // zero findings. Example: 12 receipts and 3 findings give "12 Belege, 3 Fundstellen:
            // <Stelle> – <Text> …".
            return $"{belege}, {fundstellen}: {Befunde[0].Stelle} – {Befunde[0].Text}{(Befunde.Count > 1 ? " …" : string.Empty)}";
        }
    }
}
