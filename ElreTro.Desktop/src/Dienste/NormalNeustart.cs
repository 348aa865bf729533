using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace ElreTro.Desktop.Dienste;

/// <summary>
///     Startet die Oberfläche ohne die Administratorrechte eines erhöhten Starts neu: Der Start geht über explorer.exe,
///     das Programm läuft danach mit den Rechten der Sitzung.
/// </summary>
public static class NormalNeustart
{
    /// <summary>
    ///     Nur unter Windows und nur mit der installierten Oberfläche – nicht bei einem Lauf über dotnet.
    /// </summary>
    public static bool Moeglich =>
        OperatingSystem.IsWindows() &&
        Environment.ProcessPath is { } pfad &&
        !Path.GetFileNameWithoutExtension(pfad).Equals("dotnet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///     Startet neu; liefert null bei Erfolg, sonst den Grund, warum es nicht ging.
    /// </summary>
    public static string? Starte()
    {
        // The message names the installed executable because under dotnet the process path is the
        // host, not the program.
        if (!Moeglich)
        {
            return "Ein Neustart ohne Administratorrechte geht nur mit der installierten Oberfläche (BRARITO-ZUGFeRD.exe).";
        }

        try
        {
            using Process? start = Process.Start(new ProcessStartInfo("explorer.exe")
                { UseShellExecute = false, ArgumentList = { Environment.ProcessPath! } });
            // Success only means explorer started; whether the program itself came up is not
            // checked.
            return null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            return $"Neustart fehlgeschlagen: {e.Message}";
        }
    }
}
