namespace ElreTro.Core;

/// <summary>
/// Der gemeinsame Temp-Speicher vom Drucktreiber und der Oberfläche: Seiten, Briefpapier und die Entwürfe
/// <b>liegen in Unterordnern des Temp-Ordners</b>.
/// </summary>
public static class TempOrdnung
{
    /// <summary>Der Temp-Unterordner für die Entwürfe „Rechnung erstellen".</summary>
    public const string ErstellOrdner = "brarito-zugferd-erstellen";

    /// <summary>Der Temp-Unterordner für die Entwürfe „Jetzt nachbauen".</summary>
    public const string NachbauOrdner = "brarito-zugferd-nachbau";

    /// <summary>
    /// Räumt den Temp-Speicher auf: Dateien und Unterordner (samt Inhalt) im <b>Top-Level</b> der Temp-Unterordner
    /// (Seiten, Briefpapier, Entwürfe), die älter sind als <paramref name="frist"/> (<c>null</c>: 24 Stunden).
    /// Fehler beim Löschen (Datei in Benutzung, fehlende Rechte) bleiben lautlos. Liefert die Anzahl gelöschter
    /// Dateien und Ordner.
    /// </summary>
    public static int RaeumeAuf(TimeSpan? frist = null)
    {
        // Counts files and top-level folders alike; a deleted folder counts once regardless of its
        // contents.
        var zaehler = 0;
        var names = new[] { Path.Combine(Path.GetTempPath(), "brarito-zugferd-seiten"), Path.Combine(Path.GetTempPath(), "brarito-zugferd-briefpapier"),
            Path.Combine(Path.GetTempPath(), ErstellOrdner), Path.Combine(Path.GetTempPath(), NachbauOrdner)
        };
        foreach (var name in names)
        {
            // Missing folders are skipped, so cleanup before the first print is a no-op returning
            // 0.
            if (!Directory.Exists(name))
                continue;

            // The cutoff uses UTC to match GetLastWriteTimeUtc, avoiding shifts at daylight-saving
            // changes.
            var alt = DateTime.UtcNow - (frist ?? TimeSpan.FromHours(24));
            foreach (var datei in Directory.EnumerateFiles(name))
            {
                // Files still open by the driver or UI throw and are left for a later run without
                // counting.
                try { if (File.GetLastWriteTimeUtc(datei) < alt) { File.Delete(datei); zaehler++; } }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            // Top-Level-Unterordner samt Inhalt
            foreach (var unterOrdner in Directory.EnumerateDirectories(name))
            {
                // A subfolder's write time changes when direct entries are added or removed, not
                // when nested files change, so an older folder may be deleted with recent content.
                try { if (Directory.GetLastWriteTimeUtc(unterOrdner) < alt) { Directory.Delete(unterOrdner, true); zaehler++; } }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return zaehler;
    }
}
