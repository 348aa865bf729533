using System.Runtime.InteropServices;

namespace ElreTro.Core;

/// <summary>
/// Der Ausführungskontext für arbeitsplatz-bezogene Ablagen: Rechner und angemeldeter
/// Benutzer. Läuft der Prozess unter einem Dienstkonto, gilt der Benutzer der aktiven
/// Konsolensitzung.
/// </summary>
public static class Arbeitsplatz
{
    /// <summary>Betriebssystem-Rechnername (Umgebungsname, überall verfügbar).</summary>
    public static string Rechner => Environment.MachineName;

    /// <summary>Angemeldeter Benutzer: unter einem Dienstkonto der Benutzer der
    /// Konsolensitzung, sonst der eigene.</summary>
    public static string Benutzer()
    {
        var eigener = Environment.UserName;
        // Only a Windows process under a service identity asks for the console session; everyone
        // else keeps the own name.
        if (!OperatingSystem.IsWindows() || !IstDienstkonto(eigener)) return eigener;
        return KonsolenBenutzer() ?? eigener;
    }

    /// <summary>Erkennt Dienst-Identitäten am Kontonamen: SYSTEM, LOCAL/NETWORK SERVICE
    /// und Computerkonten („RECHNER$“).</summary>
    private static bool IstDienstkonto(string name) =>
        name.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith('$')
        || name.Equals("LOCAL SERVICE", StringComparison.OrdinalIgnoreCase)
        || name.Equals("NETWORK SERVICE", StringComparison.OrdinalIgnoreCase);

    private static string? KonsolenBenutzer()
    {
        // Information class for the user name of the session.
        const int WtsUserName = 5;
        try
        {
            var sitzung = WTSGetActiveConsoleSessionId();
            // uint.MaxValue means no session is attached to the physical console, e.g. nobody
            // logged on.
            if (sitzung == uint.MaxValue) return null;
            if (!WTSQuerySessionInformation(
                nint.Zero, sitzung, WtsUserName, out var puffer, out _)) return null;
            try
            {
                var name = Marshal.PtrToStringUni(puffer);
                return string.IsNullOrWhiteSpace(name) ? null : name;
            }
            finally
            {
                // The buffer is allocated by the session API and must be released with its own
                // free function, also when the name is empty.
                WTSFreeMemory(puffer);
            }
        }
        catch (Exception ex)
            when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;                                     // Nicht-Windows: Aufrufer fällt auf den eigenen Benutzer zurück
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint server, uint sitzung, int klasse, out nint puffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint speicher);
}
