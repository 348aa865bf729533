using System.Diagnostics;
using System.Text;

namespace ElreTro.Core;

/// <summary>
///     Schreibt und liest Daten so, dass ein gleichzeitiger PC nichts anrichtet:
///     <list type="bullet">
///         <item>
///             <description><see cref="SchreibeText"/>: in eine Temp-Datei schreiben, dann ersetzen.</description>
///         </item>
///         <item><description><see cref="Kopiere"/>: ebenso für Dateien (Rechnungs-PDF in die Ablage).</description></item>
///         <item><description><see cref="Sperre"/>: gegenseitiger Ausschluss um lesen-ändern-schreiben.</description></item>
///     </list>
///     Wirft bei Sperr-/Schreibproblemen eine Exception – der Aufrufer entscheidet, wie es weitergeht.
/// </summary>
public static partial class DateiSicher
{
    public const string SperrEndung = ".lock";

    /// <summary>
    ///     Wie lange ein Sperrversuch auf einen anderen Schreiber warten darf.
    /// </summary>
    public static readonly TimeSpan StandardWartezeit = TimeSpan.FromSeconds(15);

    private static readonly UTF8Encoding OhneBom = new(false);

    /// <summary>
    ///     Schreibt Text gesichert an <paramref name="pfad" />. Löst IO-/Berechtigungsfehler aus.
    /// </summary>
    public static void SchreibeText(string pfad, string inhalt) => SchreibeBytes(pfad, OhneBom.GetBytes(inhalt));

    /// <summary>
    ///     Schreibt Bytes gesichert an <paramref name="pfad" />. Löst IO-/Berechtigungsfehler aus.
    /// </summary>
    public static void SchreibeBytes(string pfad, byte[] daten)
    {
        var ziel = Path.GetFullPath(pfad);
        _ = Directory.CreateDirectory(Path.GetDirectoryName(ziel) ?? ".");
        var temp = TempNameFuer(ziel);
        try
        {
            // CreateNew fails if the temp file exists; the GUID in its name makes that unlikely.
            // Flush(true) forces data to disk before the target is replaced.
            using (var hdl = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                hdl.Write(daten, 0, daten.Length);
                hdl.Flush(true);
            }

            // The target is touched only after the temp file is complete, so readers never see a
            // partial file.
            Ersetze(temp, ziel);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is what gets rethrown.
            try
            {
                File.Delete(temp);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            throw;
        }
    }

    /// <summary>
    ///     Kopiert Quelle gesichert nach Ziel: erst in eine Temp-Datei im Zielordner, dann Ziel ersetzen.
    /// </summary>
    public static void Kopiere(string quelle, string ziel)
    {
        var ziele = Path.GetFullPath(ziel);
        _ = Directory.CreateDirectory(Path.GetDirectoryName(ziele) ?? ".");
        var temp = TempNameFuer(ziele);
        try
        {
            // The copy goes into the target folder so the replacement stays on one volume.
            File.Copy(quelle, temp);

            Ersetze(temp, ziele);
        }
        catch
        {
            try
            {
                File.Delete(temp);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }

            throw;
        }
    }

    /// <summary>
    ///     Temp-Dateiname im selben Ordner wie <paramref name="ziel" />.
    /// </summary>
    public static string TempNameFuer(string ziel) => ziel + "." + Guid.NewGuid().ToString("N") + ".tmp";

    /// <summary>
    ///     Nimmt eine exklusive Sperre für <paramref name="pfad" /> (Datei <c>&lt;pfad&gt;.lock</c>).
    ///     Liefert eine Disposer-Handle; wirft nach <paramref name="warten" /> (Default
    ///     <see cref="StandardWartezeit" />) eine IOException, falls die Sperre nicht frei wird.
    /// </summary>
    public static IDisposable Sperre(string pfad, TimeSpan? warten = null)
    {
        var lockPfad = Path.GetFullPath(pfad) + SperrEndung;
        var ordner = Path.GetDirectoryName(lockPfad) ?? ".";
        _ = Directory.CreateDirectory(ordner);
        var sw = Stopwatch.StartNew();
        var wartezeit = warten ?? StandardWartezeit;
        // On Windows the lock file is deleted when the handle is disposed. Elsewhere the file
        // remains, and only the open handle with FileShare.None excludes others.
        var optionen = OperatingSystem.IsWindows() ? FileOptions.DeleteOnClose : FileOptions.None;
        while (true)
        {
            try
            {
                // The buffer size is 1 because the stream is only held as a lock, never written.
                return new FileStream(lockPfad, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1,
                    optionen);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Elapsed time is checked only after a failed attempt, so at least one try always
                // happens, even with a zero wait.
                if (sw.Elapsed >= wartezeit)
                    throw new IOException(
                        $"'{Path.GetFileName(pfad)}' wird gerade von einem anderen Programm oder PC gespeichert " +
                        $"(nach {wartezeit.TotalSeconds:0} Sekunden noch gesperrt).", e);
                // A random pause of 30–120 ms keeps competing PCs from retrying in lockstep.
                Thread.Sleep(Random.Shared.Next(30, 120));
            }
        }
    }
}
