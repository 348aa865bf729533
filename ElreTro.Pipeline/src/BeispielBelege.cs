using ElreTro.Core;
using ElreTro.Pdf;

namespace ElreTro.Pipeline;

/// <summary>Je Layout ein abgelegter Muster-Beleg – so kann eine Vorschau auch ohne aktuellen Eingang
/// einen echten Beleg des Layouts zeigen.</summary>
public static class BeispielBelege
{
    /// <summary>Ordner der gemerkten Belege – neben der Archiv-Datenbank.</summary>
    public static string Ordner(string dbPfad) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dbPfad)) ?? ".", "Beispiele");

    /// <summary>Merkdatei je Layout – der Bereinigung der Ablage folgend, damit jeder Klartext einen Namen findet.</summary>
    public static string Pfad(string dbPfad, string layout) => Path.Combine(Ordner(dbPfad), OrdnerKonventionen.Bereinige(layout) + ".pdf");

    /// <summary>Gemerkter Beleg für ein Layout – <see langword="null"/>, solange für das Layout noch kein Beleg
    /// gemerkt wurde.</summary>
    public static string? Finde(string dbPfad, string layout)
    {
        // Two layout names that clean up to the same text share one sample file.
        string pfad = Pfad(dbPfad, layout);
        return File.Exists(pfad) ? pfad : null;
    }

    /// <summary>Merkt sich den gerade verarbeiteten Beleg als Eingabe-Beispiel des Layouts. Fehler beim Merken
    /// werden nur protokolliert – der Beleg selbst ist davon nicht betroffen.</summary>
    public static void Merke(string dbPfad, string layout, string pdf)
    {
        if (string.IsNullOrWhiteSpace(layout) || !File.Exists(pdf))
            return;
        try
        {
            string ziel = Pfad(dbPfad, layout);
            // The check ignores case, so copying a sample onto itself is skipped even when the
            // paths differ only in case.
            if (string.Equals(Path.GetFullPath(pdf), Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase))
                return;
            Directory.CreateDirectory(Ordner(dbPfad));
            // The newest processed document always replaces the earlier sample for its layout.
            File.Copy(pdf, ziel, overwrite: true);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Beispielbeleg für Layout '" + layout + "' nicht gemerkt: " + ausnahme.Message);
        }
    }

    /// <summary>Übernimmt den Muster-Beleg auf den neuen Namen.</summary>
    public static void Benenne(string dbPfad, string alt, string neu)
    {
        try
        {
            string alter = Pfad(dbPfad, alt);
            string neuer = Pfad(dbPfad, neu);
            // Renaming to a name that cleans to the same file is skipped. Otherwise a sample
            // already stored under the new name is replaced.
            if (File.Exists(alter) && !string.Equals(alter, neuer, StringComparison.Ordinal))
                File.Move(alter, neuer, overwrite: true);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Beispielbeleg von '" + alt + "' nicht umbenannt: " + ausnahme.Message);
        }
    }

    /// <summary>Gibt den Muster-Beleg frei, wenn das Layout aus der Sammlung fällt.</summary>
    public static void Loesche(string dbPfad, string layout)
    {
        try
        {
            string pfad = Pfad(dbPfad, layout);
            if (File.Exists(pfad))
                File.Delete(pfad);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Beispielbeleg von '" + layout + "' nicht gelöscht: " + ausnahme.Message);
        }
    }

}
