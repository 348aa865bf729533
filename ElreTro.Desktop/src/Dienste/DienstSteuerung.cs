using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using ElreTro.Core;

namespace ElreTro.Desktop.Dienste;

/// <summary>Der Zustand des Hintergrunddienstes, wie ihn die Dienststeuerung liest.</summary>
public enum DienstZustand
{
    Unbekannt,
    NichtInstalliert,
    Gestoppt,
    Startet,
    Laeuft,
    Stoppt
}

/// <summary>
/// Steuerung des Prüfdienstes durch die Oberfläche ("Dienst" im Menü). Verweigert Windows den Zugriff, wird der
/// Befehl erhöht wiederholt.
/// </summary>
public interface IDienstSteuerung
{
    DienstZustand Zustand();
    /// <summary>null = erledigt, andernfalls der anzuzeigende Grund.</summary>
    string? Starte();
    string? Stoppe();
    /// <summary>null = erledigt, andernfalls der anzuzeigende Grund.</summary>
    string? StarteNeu();
}

public sealed class OhneDienst : IDienstSteuerung
{
    public DienstZustand Zustand() => DienstZustand.NichtInstalliert;
    public string? Starte() => "Der Hintergrunddienst läuft nur unter Windows.";
    public string? Stoppe() => "Der Hintergrunddienst läuft nur unter Windows.";
    public string? StarteNeu() => "Der Hintergrunddienst läuft nur unter Windows.";
}

[SupportedOSPlatform("windows")]
public sealed class ScDienstSteuerung : IDienstSteuerung
{
    public const string DienstName = "BRARITO-ZUGFeRD-Drucker";

    /// <summary>
    /// Die geplante Aufgabe, über die ein nicht erhöhtes Programm den Dienst ohne Rückfrage neu starten darf. Fehlt
    /// sie, fällt der Neustart auf PowerShell zurück.
    /// </summary>
    public const string NeustartAufgabe = "BRARITO-ZUGFeRD-Drucker Dienst neu starten";

    public DienstZustand Zustand()
    {
        var (code, ausgabe) = FuehreAus("query", DienstName);
        return ScAusgabe.Zustand(code, ausgabe);
    }

    public string? Starte() => Steuere("start");

    public string? Stoppe() => Steuere("stop");

    /// <summary>
    /// Startet den Dienst neu: zuerst über die geplante Aufgabe, sonst über Restart-Service und, wenn das scheitert,
    /// erhöht.
    /// </summary>
    public string? StarteNeu()
    {
        if (StarteNeuUeberAufgabe()) return null;

        const string args = "-NoProfile -NonInteractive -WindowStyle Hidden -Command "
            + "\"Restart-Service -Name '" + DienstName + "' -Force -ErrorAction Stop\"";
        try
        {
            var direkt = new ProcessStartInfo("powershell.exe", args)
                { UseShellExecute = false, CreateNoWindow = true };
            using (var lauf = Process.Start(direkt))
            {
                // After 60 seconds a process that has not finished has no readable ExitCode. Such a
                // process is reported as not restarted.
                if (lauf != null && !lauf.WaitForExit(60_000))
                    return "Der Hintergrunddienst konnte nicht neu gestartet werden.";
                if (lauf?.ExitCode == 0) return null;
            }

            // Ohne ausreichende Rechte: erhöht wiederholen.
            using var erhoehung = Process.Start(new ProcessStartInfo("powershell.exe", args)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
            });
            if (erhoehung != null && !erhoehung.WaitForExit(60_000))
                return "Der Hintergrunddienst konnte nicht neu gestartet werden.";
            // A null process, meaning the shell started nothing of its own, counts as success.
            return erhoehung?.ExitCode is null or 0 ? null : "Der Hintergrunddienst konnte nicht neu gestartet werden.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "Abgebrochen – ohne Administratorrechte kann der Hintergrunddienst nicht gesteuert werden.";
        }
    }

    /// <summary>
    /// Startet den Neustart über die geplante Aufgabe und wartet, bis der Dienst wieder läuft. Als neu gestartet gilt
    /// er, wenn er mit einem anderen Prozess wiederkommt als vorher (siehe <see cref="ScAusgabe"/>).
    /// </summary>
    private bool StarteNeuUeberAufgabe()
    {
        // The PID must be read before the task runs, otherwise a fast restart would not be
        // recognized.
        var vorher = Abfrage().Prozess;
        try
        {
            using var lauf = Process.Start(new ProcessStartInfo("schtasks.exe", $"/run /tn \"{NeustartAufgabe}\"")
                { UseShellExecute = false, CreateNoWindow = true });
            lauf?.WaitForExit(15_000);
            // Running is not enough. The task must finish within 15 seconds and exit with 0, or
            // the PowerShell route is used.
            if (lauf?.HasExited != true || lauf.ExitCode != 0) return false;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }

        var angehalten = false;
        // The loop waits 120 × 500 ms, about 60 seconds, for the service to come back.
        for (var i = 0; i < 120; i++)          // Neustart: Beenden plus Anlauf
        {
            var (zustand, jetzt) = Abfrage();
            // Any state other than Laeuft seen in between counts as an interruption. This is the
            // only sign of a restart when no earlier PID is known.
            angehalten |= zustand != DienstZustand.Laeuft;
            if (zustand == DienstZustand.Laeuft && ScAusgabe.IstNeuGestartet(vorher, jetzt, angehalten))
                return true;
            Thread.Sleep(500);
        }
        return false;
    }

    private static (DienstZustand Zustand, int? Prozess) Abfrage()
    {
        var (code, ausgabe) = FuehreAus("queryex", DienstName);
        return (ScAusgabe.Zustand(code, ausgabe), ScAusgabe.Prozessnummer(ausgabe));
    }

    private static string? Steuere(string befehl)
    {
        var (code, _) = FuehreAus(befehl, DienstName);
        if (code == 0) return null;
        // Only "access denied" (5) is retried with elevation. Every other code is reported
        // directly.
        if (code != ScAusgabe.ZugriffVerweigert)
            return $"Der Hintergrunddienst konnte nicht {(befehl == "start" ? "gestartet" : "gestoppt")} werden (sc {befehl}: {code}).";

        try
        {
            using var erhoehung = Process.Start(new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = $"{befehl} \"{DienstName}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // A process still running after 15 seconds has no readable ExitCode either.
            if (erhoehung != null && !erhoehung.WaitForExit(15_000))
                return "Der Befehl für den Hintergrunddienst wurde nicht ausgeführt.";
            return erhoehung?.ExitCode is null or 0 ? null : "Der Befehl für den Hintergrunddienst wurde nicht ausgeführt.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "Abgebrochen – ohne Administratorrechte kann der Hintergrunddienst nicht gesteuert werden.";
        }
    }

    private static (int Code, string Ausgabe) FuehreAus(string befehl, string dienst)
    {
        var info = new ProcessStartInfo("sc.exe", $"{befehl} \"{dienst}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using var process = Process.Start(info);
        if (process == null) return (-1, string.Empty);
        // Output is read in full before waiting, so a full output buffer cannot block sc.exe.
        var ausgabe = process.StandardOutput.ReadToEnd();
        process.WaitForExit(10_000);
        return (process.ExitCode, ausgabe);
    }
}

/// <summary>Auswertung der Ausgaben von <c>sc query</c> – gesondert prüfbar.</summary>
public static class ScAusgabe
{
    public const int ZugriffVerweigert = 5;
    public const int DienstFehlt = 1060;

    public static DienstZustand Zustand(int exitCode, string ausgabe)
    {
        // Code 1060 means the service does not exist, so the output text is not parsed.
        if (exitCode == DienstFehlt) return DienstZustand.NichtInstalliert;
        var treffer = Regex.Match(ausgabe, @"STATE\s*:\s*(\d+)", RegexOptions.IgnoreCase);
        if (!treffer.Success) return DienstZustand.Unbekannt;
        return treffer.Groups[1].Value switch
        {
            "1" => DienstZustand.Gestoppt,
            "2" => DienstZustand.Startet,
            "3" => DienstZustand.Stoppt,
            "4" => DienstZustand.Laeuft,
            _ => DienstZustand.Unbekannt,
        };
    }

    /// <summary>Die Prozessnummer aus <c>sc queryex</c> – ein Neustart zeigt sich als neuer Prozess.</summary>
    public static int? Prozessnummer(string ausgabe)
    {
        var treffer = Regex.Match(ausgabe, @"\bPID\s*:\s*(\d+)", RegexOptions.IgnoreCase);
        // A PID of 0, as shown for a stopped service, is treated like having no PID.
        return treffer.Success && int.TryParse(treffer.Groups[1].Value, out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// Der vorher gesehene und der jetzt gesehene Prozess sagen, ob der Dienst neu gestartet wurde. War vorher kein
    /// Prozess bekannt, genügt die gemessene Unterbrechung.
    /// </summary>
    public static bool IstNeuGestartet(int? vorher, int? jetzt, bool zwischendurchAngehalten)
        => vorher is { } v ? jetzt is { } j && j != v : zwischendurchAngehalten;
}
