using System;
using System.IO;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Legt erfolgreich verarbeitete Lastschriftbelege zusätzlich in einem konfigurierbaren Ordner ab.
/// Die maßgebliche Ablage bleibt der Rechnungsordner.
/// </summary>
public static class LastschriftAblage
{
    /// <summary>
    /// Kopiert einen Lastschriftbeleg in den Lastschriftordner, falls alle Voraussetzungen
    /// erfüllt sind.
    /// </summary>
    /// <returns>Pfad der neuen Kopie, sonst <c>null</c> (Fehler werden nur protokolliert).</returns>
    public static string? Kopiere(VerarbeitungsBericht bericht, string? lastschriftOrdner)
    {
        // Copies only successful direct-debit receipts whose target PDF exists; anything else
        // returns null without a log entry.
        if (!bericht.Erfolgreich || bericht.Zahlungsart != Zahlungsart.Lastschrift)
            return null;
        if (string.IsNullOrWhiteSpace(lastschriftOrdner) || !File.Exists(bericht.ZielPdf))
            return null;
        try
        {
            Directory.CreateDirectory(lastschriftOrdner);
            // The copy keeps the file name of the target PDF.
            var ziel = Path.Combine(lastschriftOrdner, Path.GetFileName(bericht.ZielPdf!));
            DateiSicher.Kopiere(bericht.ZielPdf!, ziel);
            Protokoll.Info("Lastschrift-Beleg zusätzlich abgelegt: " + ziel);
            return ziel;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung($"Lastschrift-Ordner nicht beschreibbar ({lastschriftOrdner}): " + ex.Message);
            return null;
        }
    }
}
