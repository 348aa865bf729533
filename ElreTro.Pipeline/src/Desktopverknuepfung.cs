using System.Runtime.Versioning;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Desktop-Verknüpfung auf den Ablageordner der E-Rechnungen: vorhandene Verknüpfungen werden
/// auf den aktuellen Ablageort gesetzt.
/// </summary>
public static class Desktopverknuepfung
{
    /// <summary>Name der Verknüpfung (ohne Endung).</summary>
    public const string Name = "E-Rechnungen";

    /// <summary>Aktualisiert in Eigentümer- und Gemeinsamem Desktop, jeweils dort, wo es schon eine gibt.</summary>
    [SupportedOSPlatform("windows")]
    public static bool Aktualisiere(Arbeitsumgebung umgebung)
    {
        if (!OperatingSystem.IsWindows()) return false;
        string eigener = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string? gemeinsamer = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        return Aktualisiere(umgebung, eigener, gemeinsamer, SchreibeMitPowerShell);
    }

    /// <summary>Schreibt die Verknüpfung; <paramref name="schreibe"/> erledigt das für eine .lnk-Datei.</summary>
    public static bool Aktualisiere(Arbeitsumgebung umgebung, string eigenerDesktop,
                                    string? gemeinsamerDesktop, Schreiber schreibe)
    {
        string ziel = Path.Combine(umgebung.AblageBasis(), Name);
        // Set whenever a write succeeds, so the fallback below only runs when every existing
        // shortcut failed.
        bool geaendert = false;      // mindestens eine Verknüpfung hat den richtigen Zielpfad
        bool vorhandeneDefekt = false; // vorhanden, aber nicht anpassbar (gesperrt, fremd, ...)
        bool vorhanden = false;
        // A missing common desktop becomes an empty string and is then skipped.
        foreach (string desktop in new[] { eigenerDesktop, gemeinsamerDesktop ?? string.Empty })
        {
            if (desktop.Length == 0) continue;
            string link = Path.Combine(desktop, Name + ".lnk");
            // Only shortcuts that already exist are updated; a desktop without one stays
            // untouched.
            if (!File.Exists(link)) continue;
            vorhanden = true;
            try { schreibe(link, ziel); geaendert = true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                         or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                vorhandeneDefekt = true;
                Protokoll.Warnung("Desktop-Verknüpfung " + link + " ließ sich nicht anpassen: " + e.Message);
            }
        }

        // Gab es eine Verknüpfung, ließ sie sich aber nirgends anpassen, wird sie auf dem
        // eigenen Desktop neu geschrieben.
        if (vorhanden && vorhandeneDefekt && !geaendert)
            try { schreibe(Path.Combine(eigenerDesktop, Name + ".lnk"), ziel); return true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                         or InvalidOperationException or System.ComponentModel.Win32Exception)
            { Protokoll.Warnung("Desktop-Verknüpfung ließ sich nicht anlegen: " + e.Message); return false; }

        // With no shortcut present anywhere this returns false, the same as a failed update.
        return geaendert; // keine vorhandene Verknüpfung gefunden: nichts anlegen
    }

    /// <summary>Schreibt die .lnk-Datei über PowerShell und WScript.Shell.</summary>
    private static void SchreibeMitPowerShell(string linkPfad, string ziel)
    {
        // Pfade gehören in Umgebungsvariablen, nicht in die Werkzeugzeichenfolge: kein
        // Kommandozeilen- oder Anführungszeichen-Schmuggel möglich, Zeichensätze bleiben unverändert.
        var startet = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-Command",
                "$s=(New-Object -ComObject WScript.Shell).CreateShortcut($env:BRARITO_LNK);$s.TargetPath=$env:BRARITO_ZIEL;$s.Save()" },
            Environment = { ["BRARITO_LNK"] = linkPfad, ["BRARITO_ZIEL"] = ziel },
        });
        if (startet is null) throw new InvalidOperationException("PowerShell ließ sich nicht starten.");
        using var lauf = startet;
        // Waits at most 15 seconds so a hanging PowerShell cannot block the caller; Kill may throw
        // if the process has just exited.
        if (!lauf.WaitForExit(15000))
        {
            try { lauf.Kill(); } catch (InvalidOperationException) { }
            throw new InvalidOperationException("PowerShell antwortete nicht.");
        }
        // Standard error is read only after exit; a very large error output could fill the pipe
        // before that.
        if (lauf.ExitCode != 0)
            throw new InvalidOperationException(lauf.StandardError.ReadToEnd().Trim());
    }

    /// <summary>Schreibt genau eine .lnk-Datei auf den gegebenen Ziel-Ordner.</summary>
    public delegate void Schreiber(string linkPfad, string ziel);
}
