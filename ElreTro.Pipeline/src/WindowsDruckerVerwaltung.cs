using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ElreTro.Pipeline;

/// <summary>
/// Virtuelle Windows-Drucker: Für Druckprogramme wie WISO-Rechnungsdruck legen wir einen
/// Drucker mit TCP/IP-Port an, der auf 127.0.0.1 und den eingestellten Port zeigt.
/// <para>
/// Ausgeführt per PowerShell (Printing-Module), das als Administrator läuft. Namen werden vor dem Anlegen
/// geprüft und in den Skripten entschärft; ein Fehler im Skript führt zu einer <see cref="InvalidOperationException"/>.
/// </para>
/// </summary>
public static class WindowsDruckerVerwaltung
{
    /// <summary>Standardvorschlag für den TCP-Port im Setup.</summary>
    public const int StandardPort = 9610;

    public static void PruefeWindows()
    {
        // Any call that would start PowerShell checks this first. Otherwise, on another OS, the
        // failure would only show when starting powershell.exe.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            throw new PlatformNotSupportedException(
                "Virtuelle Drucker koennen nur auf Windows angelegt werden (Spooler-Abhaengigkeit).");
    }

    /// <summary>
    /// Lehnt ungueltige TCP-Ports VOR dem Skript ab.
    /// </summary>
    public static void PruefePort(int port)
    {
        // Only 1 to 65535 are valid TCP port numbers. Zero is rejected as well.
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port),
                $"Port {port} ist ungueltig - TCP-Ports liegen zwischen 1 und 65535 (Vorschlag: {StandardPort} und aufwaerts).");
    }

    /// <summary>
    /// Prueft den Druckernamen VOR dem Skript. Erlaubt sind Buchstaben, Ziffern, Leerzeichen sowie
    /// - _ . ; höchstens 60 Zeichen, keine Leerzeichen am Rand.
    /// </summary>
    public static void PruefeName(string name)
    {
        // The name is put inside single-quoted PowerShell strings. Allowing only letters, digits,
        // space, '-', '.' and '_' keeps quotes and other script-breaking characters out. Edge
        // spaces are rejected because they would make names that look alike but differ.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 60 || name != name.Trim() ||
            !name.All(z => char.IsLetterOrDigit(z) || z is ' ' or '-' or '.' or '_'))
            throw new ArgumentException(
                "Der Druckername darf nur Buchstaben, Ziffern, Leerzeichen sowie - _ . enthalten "
                + "(höchstens 60 Zeichen, keine Anführungszeichen oder Leerzeichen am Rand).", nameof(name));
    }

    /// <summary>Legt Port (falls fehlend) und Drucker an; ein vorhandener Drucker wird auf den Port umgehängt.</summary>
    /// <returns>Die Ausgabe des Skripts mit "OK", ggf. mit einem Hinweis zum A4-Papierformat.</returns>
    public static string LegeAn(string druckerName, int port, string psTreiberName)
    {
        // The checks run before any script is built, so an invalid name or port never reaches
        // PowerShell.
        PruefeWindows();
        PruefeName(druckerName);
        PruefePort(port);
        // The driver name is not checked like the printer name, only escaped. The port name comes
        // from the port number alone, so it needs no escaping.
        return FuehreAus(BaueAnlegenSkript(Escape(druckerName), port, PortName(port), Escape(psTreiberName)));
    }

    /// <summary>
    /// Baut das Anlege-Skript — Test-Nahtstelle für Portname (stabil BRARITO_IP_&lt;Port&gt;) und Skript.
    /// Aufrufer muessen Name und Treiber bereits geprueft bzw. entschaerft uebergeben.
    /// </summary>
    internal static string BaueAnlegenSkript(string drucker, int port, string portName, string treiber) =>
        "$ErrorActionPreference='Stop';" +
        $"if (-not (Get-PrinterPort -Name '{portName}' -ErrorAction SilentlyContinue)) " +
        $"{{ Add-PrinterPort -Name '{portName}' -PrinterHostAddress '127.0.0.1' -PortNumber {port}; }} ; " +
        $"if (-not (Get-Printer -Name '{drucker}' -ErrorAction SilentlyContinue)) " +
        $"{{ Add-Printer -Name '{drucker}' -Driver '{treiber}' -PortName '{portName}'; }} else " +
        $"{{ Set-Printer -Name '{drucker}' -PortName '{portName}'; }}; " +
        // A4 setzen; verweigert der Treiber das, wird ein Hinweis ausgegeben statt abzubrechen
        $"try {{ Set-PrintConfiguration -PrinterName '{drucker}' -PaperSize A4 -ErrorAction Stop }} " +
        $"catch {{ Write-Output ('A4-PROBLEM: ' + $_.Exception.Message) }}; " +
        "Write-Output 'OK'";

    /// <summary>Entfernt den virtuellen Drucker (Aufträge vorher räumen); den Port nur auf Wunsch.</summary>
    /// <returns>"OK" — oder "PORT-BLEIBT: …", wenn der Port nicht entfernt werden konnte.</returns>
    public static string Entferne(string druckerName, int port, bool portMitEntfernen)
    {
        PruefeWindows();
        // The printer is removed first: a port still used by a printer usually cannot be removed.
        FuehreAus(BaueDruckerEntfernenSkript(Escape(druckerName)));
        if (!portMitEntfernen) return "OK";
        try
        {
            // Port removal can fail briefly just after the printer is deleted, so it is retried.
            EntfernePortMitWiederholung(PortName(port));
            return "OK";
        }
        catch (InvalidOperationException e)
        {
            // A port that cannot be removed does not count as a failure of the whole call. The
            // caller gets the reason as text instead of an exception.
            return $"PORT-BLEIBT: {e.Message}";
        }
    }

    /// <summary>Skript zum Entfernen des Druckers — Test-Nahtstelle.</summary>
    internal static string BaueDruckerEntfernenSkript(string drucker) =>
        "$ErrorActionPreference='Stop';" +
        $"if (Get-Printer -Name '{drucker}' -ErrorAction SilentlyContinue) {{ " +
        $"try {{ Get-PrintJob -PrinterName '{drucker}' -ErrorAction SilentlyContinue | Remove-PrintJob -ErrorAction SilentlyContinue }} catch " +
        $"{{ }}; Remove-Printer -Name '{drucker}'; }}; " +
        "Write-Output 'OK'";

    internal static string BauePortEntfernenSkript(string portName) =>
        "$ErrorActionPreference='Stop';" +
        $"if (Get-PrinterPort -Name '{portName}' -ErrorAction SilentlyContinue) {{ Remove-PrinterPort -Name '{portName}'; }}; Write-Output 'OK'";

    private static void EntfernePortMitWiederholung(string portName)
    {
        // Up to 10 tries, 500 ms apart, so at most about 4.5 s of waiting. The tenth failure
        // passes the exception on to the caller.
        for (var versuch = 1; ; versuch++)
        {
            try
            {
                FuehreAus(BauePortEntfernenSkript(portName));
                return;
            }
            catch (InvalidOperationException) when (versuch < 10)
            {
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>Sucht einen installierten PDF-Druckertreiber.</summary>
    public static string? FindePdfTreiber()
    {
        PruefeWindows();
        // The first driver whose name matches the pattern wins; the order of the pattern does not
        // rank the drivers. Empty output means none was found and gives null.
        var name = FuehreAus("$ErrorActionPreference='Stop';Get-PrinterDriver | Where-Object " +
                             "{ $_.Name -match 'Print To PDF|Microsoft PDF|PDF24|PDF-XChange|PowerPDF' } | " +
                             "Select-Object -First 1 -ExpandProperty Name").Trim();
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>Ersetzt gerade und typografische Anführungszeichen — schützt die PowerShell-Zeichenkette.</summary>
    internal static string Escape(string wert)
    {
        // Every kind of quote, plain or typographic, is replaced by '_' so the value cannot close
        // the single-quoted string. The length of the value stays the same.
        var zeichen = wert.ToCharArray();
        for (var i = 0; i < zeichen.Length; i++)
            if (zeichen[i] is '"' or '\'' or '‘' or '’' or '‚' or '‛') zeichen[i] = '_';
        return new string(zeichen);
    }

    /// <summary>
    /// The port name depends only on the port number, so running the setup again finds the same
    /// port instead of making a new one.
    /// </summary>
    private static string PortName(int port) => "BRARITO_IP_" + port; // stabil -> idempotent + Verweise bleiben erkennbar

    private static string FuehreAus(string skript)
    {
        var prozess = Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " + Quote(skript),
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
        }) ?? throw new InvalidOperationException("PowerShell konnte nicht gestartet werden.");
        using var p = prozess;
        // Standard output is read fully before standard error. Exit code and error text are used
        // together in the exception.
        var aus = p.StandardOutput.ReadToEnd();
        var fehler = p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Any non-zero exit code becomes an InvalidOperationException. Callers, including the port
        // retry loop, rely on that exception type.
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"PowerShell-Fehler (Exit {p.ExitCode}):\n{fehler}\n{aus}");
        return aus;
    }

    /// <summary>
    /// The script is wrapped in double quotes for the -Command argument. This only holds if the
    /// script itself contains no double quotes.
    /// </summary>
    private static string Quote(string wert) => "\"" + wert + "\""; // Skript enthaelt keine eigenen Anfuehrungszeichen
}
