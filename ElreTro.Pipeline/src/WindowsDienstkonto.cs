using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace ElreTro.Pipeline;

/// <summary>
/// Setzt das Anmeldekonto des Windows-Dienstes (<c>sc.exe config … obj= … password= …</c>), damit
/// der Dienst den Datenordner auf dem Server unter diesem Konto erreicht. „Computerkonto“ meint das
/// lokale Systemkonto, das im Netz als Computerkonto auftritt.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsDienstkonto
{
    /// <summary>Trägt <paramref name="konto"/> als Anmeldekonto von <paramref name="dienst"/> ein.</summary>
    public static SetupErgebnis Setze(string dienst, string konto, string kennwort)
    {
        var system = string.Equals(konto, "Computerkonto", StringComparison.OrdinalIgnoreCase);
        var info = new ProcessStartInfo("sc.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        // ArgumentList quotes each part itself; sc.exe wants "obj=" and its value as separate words.
        foreach (var teil in new[] { "config", dienst, "obj=", system ? "LocalSystem" : konto })
            info.ArgumentList.Add(teil);
        if (!system)
        {
            info.ArgumentList.Add("password=");
            info.ArgumentList.Add(kennwort);
        }
        try
        {
            using var prozess = Process.Start(info);
            if (prozess is null)
                return SetupErgebnis.Fehler("sc.exe ließ sich nicht starten.");
            // Output is read before waiting, so a full buffer cannot block sc.exe.
            var ausgabe = prozess.StandardOutput.ReadToEnd();
            prozess.WaitForExit(30_000);
            return prozess.ExitCode switch
            {
                0 => SetupErgebnis.Ok($"Der Dienst {dienst} meldet sich jetzt als {(system ? "Computerkonto" : konto)} an."),
                5 => SetupErgebnis.Fehler($"Das Anmeldekonto des Dienstes {dienst} ließ sich nicht ändern: keine Administratorrechte.", rechtefrage: true),
                1060 => SetupErgebnis.Fehler($"Der Dienst {dienst} ist nicht installiert."),
                _ => SetupErgebnis.Fehler($"Das Anmeldekonto des Dienstes {dienst} ließ sich nicht ändern (sc config: {prozess.ExitCode}). {ausgabe.Trim()}"),
            };
        }
        catch (Win32Exception ex)
        {
            return SetupErgebnis.Fehler("sc.exe ließ sich nicht starten: " + ex.Message);
        }
    }
}
