using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using ElreTro.Signatur;

namespace ElreTro.Updater;

/// <summary>
/// Uebernimmt einen Programmstand, den der Dienst im geteilten Verzeichnis
/// bereitgelegt hat: prueft die Signatur, startet das Setup und legt die
/// Rueckmeldung im Statusordner des Programms ab.
/// 
/// Das eigentliche Setup laeuft aus einer Kopie in einem Ordner, den nur Administratoren
/// und das System beschreiben koennen, damit niemand zwischen Pruefung und Ausfuehrung
/// einen anderen Stand unterschieben kann.
/// </summary>
internal sealed class UpdateInstallation
{
    private readonly string _programm;
    private readonly string _basis;

    // Pruefung, Start des Setups und Ordnerschutz sind austauschbar, damit der Ablauf
    // ohne echtes Setup getestet werden kann.
    internal Func<string, string?> SignaturPruefen { get; init; } = PruefeSignatur;
    internal Func<string, string, int> SetupStarten { get; init; } = StarteSetup;
    internal Action<string> OrdnerSchuetzen { get; init; } = Schuetze;

    public UpdateInstallation(string programm, string basis)
    {
        _programm = programm;
        _basis = basis;
    }

    /// <summary>Ablageort, an dem der Dienst den neuen Stand bereitlegt.</summary>
    public string Bereit => Path.Combine(_basis, "Dieser PC", "Update");
    public string Quelle => Path.Combine(Bereit, "BRARITO-ZUGFeRD-Drucker-Setup.exe");
    public string Arbeit => Path.Combine(_programm, "Update");
    public string Ziel => Path.Combine(Arbeit, "BRARITO-ZUGFeRD-Drucker-Setup.exe");
    public string Rueckmeldung => Path.Combine(_programm, "Update-Status");
    public string Status => Path.Combine(Rueckmeldung, "status.txt");

    public string Log => Path.Combine(Rueckmeldung, "setup.log");

    /// <summary>
    /// Without --pruefe or --aus-kopie the updater copies itself into the protected work folder and
    /// hands over to that copy, so the installation never runs from the program folder itself.
    /// </summary>
    public static int Main(string[] args)
    {
        string programm = AppContext.BaseDirectory.TrimEnd('\\', '/');
        string basis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRARITO-ZUGFeRD");

        // Aufruf von Hand: die Signatur soll schon vorher zu sehen sein.
        int pruefe = Array.IndexOf(args, "--pruefe");
        // Flags without a following value are ignored; "--pruefe" as the last argument falls
        // through to the normal run.
        if (pruefe >= 0 && pruefe + 1 < args.Length)
        {
            string? fehler = SignaturBindung.PruefeDatei(args[pruefe + 1], Console.WriteLine);
            Console.WriteLine(fehler ?? $"Signatur in Ordnung: {SignaturBindung.Herausgeber}");
            return fehler == null ? 0 : 1;
        }

        int kopie = Array.IndexOf(args, "--aus-kopie");
        if (kopie >= 0 && kopie + 1 < args.Length)
        {
            return new UpdateInstallation(args[kopie + 1], basis).Installiere();
        }

        var programmPfad = System.Environment.ProcessPath ?? Path.Combine(programm, "BRARITO-Update.exe");
        return new UpdateInstallation(programm, basis).StarteKopie(programmPfad);
    }

    /// <summary>
    /// Kopiert das eigene Programm in den geschuetzten Arbeitsordner und startet
    /// die Installation aus dieser Kopie in einem eigenen Prozess.
    /// </summary>
    internal int StarteKopie(string eigeneExe, Func<string, string, bool>? starten = null)
    {
        try
        {
            Melde("läuft");
            BereiteArbeitsordnerVor();
            var kopie = Path.Combine(Arbeit, Path.GetFileName(eigeneExe));
            try
            {
                // If the copy fails while the target exists and is held open, another updater is
                // taken to be running from it, and this run ends successfully without touching the
                // status.
                File.Copy(eigeneExe, kopie, overwrite: true);
            }
            catch (IOException) when (File.Exists(kopie) && LaeuftNoch(kopie))
            {
                // Ein anderer Updater hat das Update bereits übernommen.
                return 0;
            }

            starten ??= StarteProzess;
            // The copy gets the program folder as its argument, because its own base directory is
            // now the work folder.
            if (!starten(kopie, $"--aus-kopie \"{_programm}\""))
            {
                throw new InvalidOperationException("Die Arbeitskopie des Update-Programms ließ sich nicht starten.");
            }

            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            Melde($"Fehler: {ex.Message}");
            return 1;
        }
    }

    /// <summary>Prueft, installiert den bereitgelegten Stand und meldet sich zurueck.</summary>
    internal int Installiere()
    {
        try
        {
            Melde("läuft");
            if (!File.Exists(Quelle))
            {
                throw new UpdateFehler($"Es liegt kein neuer Programmstand bereit.");
            }

            // Checks the source and its existing parents for redirections before copying, so the
            // copy cannot be drawn from elsewhere through a link.
            OhneUmleitung(Quelle);

            // Im eigenen Ordner des Programms - dorthin schreibt niemand anders,
            // also kann die gerade geprueften Bytes niemand tauschen.
            Ordner(Arbeit);
            // Verification and launch both use this copy, never the shared source, which others
            // can still write to between check and start.
            File.Copy(Quelle, Ziel, overwrite: true);

            var fehler = SignaturPruefen(Ziel);
            if (fehler != null)
            {
                throw new UpdateFehler(fehler);
            }

            var version = Version4(FileVersionInfo.GetVersionInfo(Ziel).FileVersion);
            var aktuell = Path.Combine(_programm, "ElreTro.WatcherService.exe");
            // Without the installed service executable there is nothing to compare, and any
            // correctly signed version is installed.
            if (File.Exists(aktuell))
            {
                var installiert = Version4(FileVersionInfo.GetVersionInfo(aktuell).FileVersion);
                if (version <= installiert)
                {
                    throw new UpdateFehler($"Der bereitgelegte Stand {version} ist nicht neuer als der installierte ({installiert}).");
                }
            }

            // The setup log goes into the status folder, which must exist before the setup writes
            // to it.
            Ordner(Rueckmeldung);
            var exit = SetupStarten(Ziel, $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{Log}\"");
            if (exit != 0)
            {
                throw new UpdateFehler($"Das Setup endete mit Code {exit} (Protokoll: {Log}).");
            }

            Melde($"fertig {version}");
            return 0;
        }
        catch (Exception ex) when (ex is UpdateFehler or IOException or UnauthorizedAccessException or FormatException or ArgumentException or OverflowException or Win32Exception)
        {
            Melde($"Fehler: {ex.Message}");
            return 1;
        }
        finally
        {
            // The verified copy is always removed, also after errors, so no stale setup stays in
            // the work folder.
            try { File.Delete(Ziel); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static bool LaeuftNoch(string exe)
    {
        try
        {
            // Opening without sharing fails while the file is in use, so any open handle, not only
            // a running process, counts as "still running".
            using var _ = new FileStream(exe, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// Legt den Arbeitsordner an, schuetzt ihn und leert ihn. Ein einzelner
    /// Eintrag, der sich gerade nicht loeschen laesst, haelt den Ablauf nicht auf.
    /// </summary>
    private void BereiteArbeitsordnerVor()
    {
        Ordner(Arbeit);
        // Protect before emptying, so entries left by others can no longer be replaced once the
        // ACL is set.
        OrdnerSchuetzen(Arbeit);
        foreach (var eintrag in Directory.EnumerateFileSystemEntries(Arbeit))
        {
            try
            {
                if (Directory.Exists(eintrag))
                {
                    Directory.Delete(eintrag, recursive: true);
                }
                else
                {
                    File.Delete(eintrag);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private void Melde(string text)
    {
        try
        {
            Ordner(Rueckmeldung);
            // The status file is rewritten in full with a UTF-8 byte order mark, so readers always
            // see only the latest state.
            File.WriteAllText(Status, text, new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateFehler)
        {
            // Protokollieren darf den Ablauf nicht aufhalten.
        }
    }

    private static void Ordner(string pfad)
    {
        var info = Directory.CreateDirectory(pfad);
        // CreateDirectory also returns an existing directory, so a link placed there beforehand is
        // caught here.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UpdateFehler($"Der Ordner {pfad} ist eine Umleitung.");
        }
    }

    /// <summary>
    /// Prueft das Ziel und alle vorhandenen Eltern auf Umleitungen. Geprueft wird ein
    /// bestehender Pfad und vorhandene Eltern; den noch fehlenden schuetzt sein vorhandener
    /// Elternordner.
    /// </summary>
    internal static void OhneUmleitung(string pfad)
    {
        // The loop stops at three characters, so a drive root such as "C:\" itself is not checked.
        for (var ordner = pfad; !string.IsNullOrEmpty(ordner) && ordner.Length > 3; ordner = Path.GetDirectoryName(ordner))
        {
            FileInfo info = new FileInfo(ordner);
            if (info.Exists || Directory.Exists(ordner))
            {
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    throw new UpdateFehler($"Der Pfad {ordner} ist eine Umleitung. Es wird nicht installiert.");
                }
            }
        }
    }

    internal static Version Version4(string? text)
    {
        var zahlen = new string(text.AsSpan().Trim().ToArray().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).TrimEnd('.');
        var version = Version.Parse(zahlen);
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    private static bool StarteProzess(string exe, string argumente)
    {
        var info = new ProcessStartInfo(exe, argumente)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var prozess = Process.Start(info);
        return prozess != null;
    }

    private static int StarteSetup(string exe, string argumente)
    {
        var info = new ProcessStartInfo(exe, argumente)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var prozess = Process.Start(info) ?? throw new UpdateFehler("Das Setup ließ sich nicht starten.");
        prozess.WaitForExit();
        return prozess.ExitCode;
    }

    private static void Schuetze(string ordner)
    {
        SchuetzeWindows(ordner);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void SchuetzeWindows(string ordner)
    {
        var regeln = new DirectorySecurity();
        // Inherited rules are removed completely, leaving only the two rules added below.
        regeln.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            // Full control for System and Administrators, inherited by all files and subfolders of
            // the work folder.
            regeln.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
        }
        // Administrators become owner, so the creating account keeps no implicit right to change
        // the ACL.
        regeln.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
        new DirectoryInfo(ordner).SetAccessControl(regeln);
    }

    private static string? PruefeSignatur(string datei)
    {
        var fehler = SignaturBindung.PruefeDatei(datei);
        return fehler == null ? null : $"{fehler} Es wird nicht installiert.";
    }
}

internal sealed class UpdateFehler : Exception
{
    public UpdateFehler(string message) : base(message) { }
}
