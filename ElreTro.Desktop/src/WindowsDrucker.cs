/*
 * Creates and removes Windows printers that match saved printer settings. Results are user-facing
 * messages, and null means success with nothing to report. On Windows as administrator the work
 * runs in this process. Otherwise the executable restarts itself elevated with Argument, and
 * Hauptprogramm in that child runs Direkt and writes the message to a temporary file for the
 * parent to read. AlleEntfernen removes, in-process, every printer of every profile that the
 * registry shows as present.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security;
using Microsoft.Win32;
using ElreTro.Betrieb;
using ElreTro.Core;

namespace ElreTro.Desktop;

/// <summary>Führt die Windows-Druckerverwaltung separat mit Administratorrechten aus.</summary>
static class WindowsDrucker {
    public const string Argument = "--windows-drucker";
    public const string AlleEntfernenArgument = "--alle-windows-drucker-entfernen";

    /// <summary>Liegt der Windows-Drucker unter diesem Namen schon vor? <c>null</c>, wenn das nicht feststellbar ist.</summary>
    public static bool? Vorhanden(string name) {
        // Returns null rather than false, so callers can tell "unknown" apart from "absent".
        if(!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(name)) {
            return null;
        }
        try {
            // The printer exists if a key named by the trimmed printer name is found under the
            // spooler's Printers key.
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + name.Trim());
            return key != null;
        }
        catch(Exception ex) when(ex is SecurityException or UnauthorizedAccessException or IOException) {
            return null;
        }
    }

    public static string? LegeAn(DruckerEinstellungen drucker)
        => Fuehre("anlegen", drucker.Name, drucker.Port);

    public static string? Entferne(DruckerEinstellungen drucker)
        => Fuehre("entfernen", drucker.Name, drucker.Port);

    /// <summary>
    /// Off Windows nothing is changed; the user only gets a reminder. The name is checked only when
    /// creating a printer, so removal goes ahead even for names PruefeName would reject.
    /// </summary>
    private static string? Fuehre(string aktion, string name, int port) {
        if(!OperatingSystem.IsWindows()) {
            return aktion == "anlegen"
                ? "Gespeichert. Den Windows-Drucker bitte auf dem Windows-Rechner anlegen."
                : "Entfernt. Den Windows-Drucker bitte auf dem Windows-Rechner entfernen.";
        }
        if(aktion == "anlegen") {
            try {
                WindowsDruckerDienst.PruefeName(name);
            }
            catch(ArgumentException ex) {
                return "Der Windows-Drucker konnte nicht angelegt werden: " + ex.Message;
            }
        }
        return WindowsDruckerDienst.LaeuftAlsAdministrator()
            ? Direkt(aktion, name, port)
            : Erhoeht(aktion, name, port);
    }

    /// <summary>Gemeinsame Druckermechanik (Betrieb.WindowsDruckerDienst).</summary>
    public static string? Direkt(string aktion, string name, int port) {
        try {
            if(aktion == "entfernen") {
                // AlleEntfernen recognises this notice by its opening words "Windows-Drucker
                // entfernt" and counts it as success, so both texts must stay in step.
                return WindowsDruckerDienst.Entferne(name, port, true).StartsWith("PORT-BLEIBT", StringComparison.Ordinal)
                    ? "Windows-Drucker entfernt; der Port bleibt bis zum nächsten Neustart der Druckwarteschlange bestehen (harmlos)."
                    : null;
            }
            string? treiber = WindowsDruckerDienst.FindePdfTreiber();
            if(treiber == null) {
                return "Kein PDF-Druckertreiber gefunden (z. B. „Microsoft Print To PDF“). Bitte in Windows unter „Optionale Features“ nachinstallieren.";
            }
            // A result that contains "A4-PROBLEM" still means the printer was created; only the
            // warning is returned.
            return WindowsDruckerDienst.LegeAn(name, port, treiber).Contains("A4-PROBLEM")
                ? "Windows-Drucker angelegt, aber A4 konnte nicht als Standardpapier gesetzt werden – bitte in den Druckereinstellungen prüfen."
                : null;
        }
        catch(Exception ex) {
            // Every exception becomes a message, so the elevated child still writes a result and
            // exits with 1.
            return (aktion == "entfernen" ? "Der Windows-Drucker konnte nicht entfernt werden: "
                                          : "Der Windows-Drucker konnte nicht angelegt werden: ")
                   + ex.Message;
        }
    }

    private static string? Erhoeht(string aktion, string name, int port) {
        // A new file name on each call keeps parallel runs apart. With UseShellExecute, output
        // cannot be redirected, so the child reports through this file.
        string pfad = Path.Combine(Path.GetTempPath(), $"brarito-zugferd-drucker-{Guid.NewGuid():N}.txt");
        try {
            string programm = Environment.ProcessPath ?? throw new InvalidOperationException("Programmpfad unbekannt.");
            var start = new ProcessStartInfo {
                FileName = programm,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // When the app runs under the dotnet host, ProcessPath is the host itself. The app's
            // dll goes first, so the child's args[0] is still Argument.
            if(Path.GetFileNameWithoutExtension(programm).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) {
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BRARITO-ZUGFeRD.dll"));
            }
            // The order must match what Hauptprogramm reads: args[1] action, args[2] name, args[3]
            // port, args[4] result file. Using the invariant culture lets int.TryParse read the
            // port back.
            foreach(string wert in new[] { Argument, aktion, name,
                                           port.ToString(CultureInfo.InvariantCulture), pfad }) {
                start.ArgumentList.Add(wert);
            }
            using var kind = Process.Start(start);
            // The two minutes also cover the time the user spends on the elevation prompt.
            if(kind == null || !kind.WaitForExit(120000)) {
                return "Der Windows-Drucker-Schritt hat nicht rechtzeitig geantwortet.";
            }
            string meldung = File.Exists(pfad) ? File.ReadAllText(pfad).Trim() : string.Empty;
            // Exit code 0 means success whatever the file holds. Exit code 2 from bad arguments
            // writes no file, so the general failure text is used.
            return kind.ExitCode == 0
                ? null
                : meldung.Length > 0 ? meldung : "Der Windows-Drucker-Schritt ist fehlgeschlagen.";
        }
        catch(Win32Exception) {
            return "Ohne Administratorrechte ist der Windows-Drucker unverändert. "
                   + "Später über „Windows-Drucker einrichten“ erneut versuchen.";
        }
        catch(Exception ex) {
            return "Der Windows-Drucker-Schritt ist fehlgeschlagen: " + ex.Message;
        }
        finally {
            // Errors are ignored, including when the child never created the file.
            try { File.Delete(pfad); } catch { }
        }
    }

    /// <summary>Entfernt die vorhandenen Windows-Drucker aller Profile; 1, wenn dabei etwas fehlschlug.</summary>
    public static int AlleEntfernen() {
        if(!OperatingSystem.IsWindows()) {
            return 0;
        }
        int fehler = 0;
        foreach(ProfilDatei profil in new VerwaltungsFassade(OrdnerKonventionen.Umgebung()).LadeProfile()) {
            foreach(DruckerEinstellungen drucker in profil.Drucker) {
                // Only printers the registry confirms are removed; a null "unknown" result is
                // skipped.
                if(Vorhanden(drucker.Name) == true) {
                    string? meldung = Direkt("entfernen", drucker.Name, drucker.Port);
                    // Any message other than the port notice counts as one failure. For example,
                    // two failures and one port notice still give exit code 1.
                    if(meldung != null && !meldung.StartsWith("Windows-Drucker entfernt", StringComparison.Ordinal)) {
                        fehler++;
                    }
                }
            }
        }
        return fehler == 0 ? 0 : 1;
    }

    public static int Hauptprogramm(string[] args) {
        // Fewer than five arguments or a non-numeric port returns 2 without writing a result file.
        if(args.Length < 5 || !int.TryParse(args[3], out int port)) {
            return 2;
        }
        string? meldung = Direkt(args[1], args[2], port);
        // A failed write is ignored, and the exit code still reports the outcome. On success an
        // empty file is written.
        try { File.WriteAllText(args[4], meldung ?? string.Empty); } catch { }
        return meldung == null ? 0 : 1;
    }
}
