using System.IO;
using System.Text;
using System.Text.Json;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Schreibseite des Belegjournals: je Rechner eine eigene <c>*.jsonl</c>-Datei, damit mehrere
/// Arbeitsplätze nebeneinander in den gemeinsamen Firmenordner schreiben.
/// </summary>
public static partial class BelegJournal
{
    /// <summary>Hängt einen Satz als eine JSON-Zeile an das Journal dieses Rechners an.</summary>
    public static void Haenge(Arbeitsumgebung umgebung, string profilName, BelegJournalEintrag eintrag)
    {
        var datei = umgebung.BelegJournalFuer(profilName);
        var zeile = JsonSerializer.Serialize(eintrag, Optionen) + "\n";
        var bytes = new UTF8Encoding(false).GetBytes(zeile);
        lock (Sperre)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            // The service and the desktop program of this PC write the same file; the other one
            // holds it only for the moment of one line, so a few short retries suffice.
            for (var versuch = 1; ; versuch++)
            {
                try
                {
                    // FileShare.Read keeps readers (Lese opens with ReadWrite) working while a line is added.
                    using var strom = new FileStream(datei, FileMode.Append, FileAccess.Write, FileShare.Read);
                    strom.Write(bytes, 0, bytes.Length);
                    return;
                }
                catch (IOException) when (versuch < 10)
                {
                    Thread.Sleep(50 * versuch);
                }
            }
        }
    }
}
