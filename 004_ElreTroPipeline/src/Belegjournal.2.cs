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
        lock (Sperre)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            // Append with FileShare.Read, so readers (Lese opens with ReadWrite) keep working while one line is added.
            using var strom = new FileStream(datei, FileMode.Append, FileAccess.Write, FileShare.Read);
            var bytes = new UTF8Encoding(false).GetBytes(zeile);
            strom.Write(bytes, 0, bytes.Length);
        }
    }
}
