using System;
using System.IO;
using System.Text;
using System.Threading;

namespace ElreTro.Core;

/// <summary>
/// Einfache Textdatei-Protokollierung.
/// Bewusst ohne externe Bibliothek (kein NLog/Serilog) – ein einzelner Logdateityp reicht.
/// </summary>
public static class Protokoll
{
    private static readonly object Schloss = new();

    /// <summary>Ab dieser Dateigröße wird die Protokolldatei rotiert (.1 → .2 → .3, die älteste fällt weg).
    /// Das Protokoll wächst sonst ewig.</summary>
    internal const long RotationAb = 5 * 1024 * 1024;

    /// <summary>Das Profil, dem der aktuell schreibende Ablauf gehört.
    /// Alle Protokollzeilen erhalten seinen Namen — bei mehreren Profilen lässt sich so im
    /// Protokoll nachvollziehen, welches Profil was geschrieben hat (siehe Protokoll.FuerProfil).</summary>
    private static readonly System.Threading.AsyncLocal<string?> ProfilKontext = new();

    public static string Verzeichnis => OrdnerKonventionen.Umgebung().LogsOrdner();

    /// <summary>Das Profil, dem eine an dieser Stelle geschriebene Protokollzeile zugerechnet wird.</summary>
    public static string? AktuellesProfil => ProfilKontext.Value;

    /// <summary>Bis zum Dispose des Rückgabewerts werden alle Zeilen dieses Ablaufs dem angegebenen
    /// Profil zugerechnet. Leer/null belässt das bereits gesetzte Profil.
    /// AsyncLocal reicht den Wert durch await-Ketten ohne Nachrüsten der Methodensignaturen.</summary>
    public static IDisposable FuerProfil(string? profilName)
    {
        // The previous value is captured even when the name is blank, so disposing always restores
        // exactly what was there before this call.
        var vorher = ProfilKontext.Value;
        if (!string.IsNullOrWhiteSpace(profilName)) ProfilKontext.Value = profilName;
        return new Kontext(vorher);
    }

    public static string AktuelleDatei() => OrdnerKonventionen.Umgebung().ProtokollDatei();

    public static void Info(string meldung) => Schreibe("INFO", meldung);
    public static void Fehler(string meldung) => Schreibe("FEHLER", meldung);
    public static void Warnung(string meldung) => Schreibe("WARNUNG", meldung);

    private static readonly System.Text.UTF8Encoding OhneBom = new(encoderShouldEmitUTF8Identifier: false);

    private static void Schreibe(string level, string meldung)
    {
        try
        {
            // The profile is read before taking the lock so the tag reflects the caller's async
            // flow, not whichever thread holds the lock.
            var profil = ProfilKontext.Value;
            var zeile = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] "
                      + (string.IsNullOrWhiteSpace(profil) ? string.Empty : $"[{profil}] ")
                      + meldung + Environment.NewLine;
            // One lock serialises writers in this process, so rotation and append never interleave
            // within the process; other processes rely on the share flags and retries instead.
            lock (Schloss)
            {
                try { Haenge(AktuelleDatei(), zeile); }
                // Geht die Profildatei nicht (gesperrt/E/A-Fehler), fällt die Zeile ins
                // gemeinsame Protokoll. Auch dort wird rotiert.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Haenge(OrdnerKonventionen.Umgebung().ProtokollErsatzDatei(), zeile); }
            }
        }
        catch (Exception)
        {
            // Protokollierung darf nie den eigentlichen Ablauf stören
        }
    }

    /// <summary>Hängt eine Zeile an; überschreitet die Datei <paramref name="rotationAb"/>, wird
    /// sie vorher rotiert (.1/.2/.3, die älteste fällt weg).</summary>
    internal static void Haenge(string datei, string zeile, long rotationAb = RotationAb)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        // Rotation is checked before the append, so a file can end one line past the limit; the 5
        // MiB threshold is 5 * 1024 * 1024 = 5,242,880 bytes.
        if (File.Exists(datei) && new FileInfo(datei).Length > rotationAb)
            Rotiere(datei, rotationAb);

        // FileShare.ReadWrite | Delete: parallele Schreiber und Leser sperren sich nicht
        // gegenseitig; ist die Datei dennoch gesperrt, wird es bis zu viermal erneut versucht.
        var rohbytes = OhneBom.GetBytes(zeile);
        // Five attempts in all, sleeping 20, 40, 60 and 80 ms between them; the fifth failure, or
        // a failure after the file vanished, propagates to the caller.
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                using var datenstrom = new FileStream(datei, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                datenstrom.Write(rohbytes, 0, rohbytes.Length);
                return;
            }
            catch (IOException) when (versuch < 5 && File.Exists(datei))
            {
                Thread.Sleep(20 * versuch);
            }
        }
    }

    private static void Rotiere(string datei, long rotationAb)
    {
        // Ist die Protokolldatei gesperrt, nicht rotieren — das holt der nächste Schreibaufruf nach.
        IDisposable? sperre;
        // A zero timeout means a locked file is skipped at once rather than blocking the logging
        // call.
        try { sperre = DateiSicher.Sperre(datei, TimeSpan.Zero); }
        catch (IOException) { return; }
        using (sperre)
        {
            // Re-checked under the lock because another writer may already have rotated the file
            // between the size check and acquiring the lock.
            if (!File.Exists(datei) || new FileInfo(datei).Length <= rotationAb) return;
            // Shifts .2 to .3, then .1 to .2, oldest first so nothing is overwritten before it
            // moves; the old .3 is replaced and lost.
            for (var i = 3; i > 1; i--)
                if (File.Exists($"{datei}.{i - 1}")) File.Move($"{datei}.{i - 1}", $"{datei}.{i}", overwrite: true);
            File.Move(datei, datei + ".1", overwrite: true);
        }
    }

    /// <summary>Setzt beim Dispose den beim Anlegen gesicherten Vorwert zurück;
    /// mehrfaches Dispose wirkt nur einmal.</summary>
    private sealed class Kontext : IDisposable
    {
        private readonly string? _vorher;
        private bool _beendet;
        public Kontext(string? vorher) => _vorher = vorher;
        public void Dispose()
        {
            // Guards against double dispose, which would otherwise restore a stale value over a
            // context set later.
            if (_beendet) return;
            _beendet = true;
            ProfilKontext.Value = _vorher;
        }
    }
}
