using System;
using System.Globalization;
using System.IO;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Sammelt die Belege, aus denen eine Vorlage entstanden ist, im Lernbelege-Ordner des Profils.
/// Er ist die Grundlage, mit der sich eine Vorlage <em>auffrischen</em> lässt.
/// </summary>
public static class Lernbelege
{
    /// <summary>Wie lange Belege aufgehoben werden, bevor sie von selbst verschwinden.</summary>
    public const int RetentionTage = 60;

    /// <summary>
    /// Legt den vorbereiteten Beleg im Lernbelege-Ordner ab. Eine vorhandene e‑Rechnung wird mit
    /// demselben Namen, aber <c>.xml</c>, neben ihn gelegt. Liefert den Pfad der PDF-Kopie.
    /// </summary>
    /// <remarks>
    /// Fehlschläge werden als Warnung protokolliert statt geworfen, etwa wenn die Platte voll ist oder
    /// der Ordner nicht schreibbar ist.
    /// </remarks>
    public static string? Kopiere(Arbeitsumgebung umgebung, string profilName, string vorlagenName,
        string eingangsPdf, string? eRechnungXml)
    {
        try
        {
            // Without a template name the copy lands directly in the profile folder; with one, it
            // goes into a subfolder whose name is cleaned by OrdnerKonventionen.Bereinige.
            var ordner = umgebung.LernbelegeOrdner(profilName);
            if (!string.IsNullOrWhiteSpace(vorlagenName))
            {
                ordner = Path.Combine(ordner, OrdnerKonventionen.Bereinige(vorlagenName));
            }

            // If the target folder fails this check, nothing is written and null is returned, the
            // same result as an I/O failure.
            if (!OrdnerUmleitung.IstSicher(umgebung.Basis, ordner, "Sichern des Lernbelegs"))
            {
                return null;
            }

            Directory.CreateDirectory(ordner);

            // Sekundengenau: zwei minutengleiche Briefe dürfen sich nicht überschreiben.
            var jetzt = DateTime.Now;
            // The timestamp prefix keeps the original file name and makes two copies of the same
            // PDF taken at different seconds distinct. Within the same second the later copy
            // overwrites the earlier one.
            var name = $"{jetzt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{Path.GetFileName(eingangsPdf)}";
            var ziel = Path.Combine(ordner, name);
            File.Copy(eingangsPdf, ziel, overwrite: true);
            // The write time is set to now because File.Copy keeps the source's timestamp, and the
            // cleanup judges age by write time. An old incoming PDF would otherwise be deleted on
            // the next cleanup.
            File.SetLastWriteTime(ziel, DateTime.Now);

            if (!string.IsNullOrWhiteSpace(eRechnungXml) && File.Exists(eRechnungXml))
            {
                // The XML takes the stamped PDF name with .xml, e.g. "20250101-120000-rg.pdf"
                // pairs with "20250101-120000-rg.xml", so both age out together.
                var xmlZiel = Path.Combine(ordner, Path.GetFileNameWithoutExtension(name) + ".xml");
                File.Copy(eRechnungXml, xmlZiel, overwrite: true);
                File.SetLastWriteTime(xmlZiel, DateTime.Now);
            }

            // Every successful copy also triggers cleanup for the same profile, so retention runs
            // without a separate schedule.
            RaeumeAuf(umgebung, profilName);
            return ziel;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung($"Lernbeleg konnte nicht gesichert werden ({Path.GetFileName(eingangsPdf)}): {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Entfernt Belege, die älter als <see cref="RetentionTage"/> Tage sind. Ohne Aufbewahrungsfrist würde
    /// der Ordner immer voller.
    /// </summary>
    public static void RaeumeAuf(Arbeitsumgebung umgebung, string? profilName = null)
    {
        // Ein Fehler beim Aufräumen wird nur als Warnung protokolliert.
        try
        {
        // Without a profile name there is no folder to clean, so the default argument makes this
        // call a no-op.
        if (profilName is null)
        {
            return;
        }

        var ordner = umgebung.LernbelegeOrdner(profilName);
        if (!Directory.Exists(ordner))
        {
            return;
        }

        if (!OrdnerUmleitung.IstSicher(umgebung.Basis, ordner, "Aufräumen der Lernbelege"))
        {
            return;
        }

        var grenze = DateTime.Now.AddDays(-RetentionTage);

        // Unterordner sind Vorlagenordner. Kein rekursives Löschen.
        foreach (var unterordner in Directory.EnumerateDirectories(ordner))
        {
            // Each template subfolder is checked again against the profile folder before any file
            // in it is deleted.
            if (!OrdnerUmleitung.IstSicher(ordner, unterordner, "Aufräumen der Lernbelege"))
            {
                continue;
            }

            // Only files directly inside each subfolder are considered. Deeper folders and the
            // subfolders themselves stay.
            foreach (var datei in Directory.EnumerateFiles(unterordner))
            {
                if (File.GetLastWriteTime(datei) < grenze)
                {
                    File.Delete(datei);
                }
            }
        }

        foreach (var datei in Directory.EnumerateFiles(ordner))
        {
            if (File.GetLastWriteTime(datei) < grenze)
            {
                File.Delete(datei);
            }
        }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The first I/O error ends the whole run, and files not yet visited stay until the
            // next call.
            Protokoll.Warnung($"Lernbelege konnten nicht aufgeraeumt werden: {ex.Message}");
        }
    }
}
