using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Der Stand eines bereitstehenden Setups: Version, SHA-256-Summe der Datei, der
/// veröffentlichende PC, der Zeitpunkt und das Erstelldatum des Pakets; liegt als setup.json neben dem Setup.
/// </summary>
public sealed record SetupStand(string Version, string Sha256, string Pc, System.DateTime ZeitUtc,
    DateOnly? Erstellt = null);

/// <summary>
/// Verteilung des Programms über den Datenordner: ein Setup im Programmordner wird im Gemeinsamen
/// Ordner veröffentlicht, ein neueres Setup von dort unter Update/ im Arbeitsplatzordner bereitgelegt.
/// </summary>
public static class ProgrammVerteilung
{
    /// <summary>Der Unterordner des Setups im Programmordner.</summary>
    public const string OrdnerName = "Setup";

    /// <summary>
    /// Der Unterordner des Gemeinsamen Ordners, in dem das Setup für die anderen PCs liegt.
    /// </summary>
    public const string GemeinsamerOrdnerName = "Setup für weitere PCs";

    /// <summary>Name des Setups.</summary>
    public const string SetupDateiName = "BRARITO-ZUGFeRD-Drucker-Setup.exe";

    /// <summary>Datei mit Version, SHA-256-Summe und Zeitstempel des abgelegten Setups.</summary>
    public const string StandDateiName = "setup.json";

    /// <summary>
    /// Statusdatei des Updates: „fertig &lt;Version&gt;“, „läuft …“ oder „Fehler …“.
    /// </summary>
    public const string StatusDateiName = "status.txt";

    /// <summary>
    /// Unterordner des Programmordners mit der Statusdatei.
    /// </summary>
    public const string StatusOrdnerName = "Update-Status";

    /// <summary>Name der geplanten Windows-Aufgabe, die das Update ausführt.</summary>
    public const string AufgabeName = "BRARITO-ZUGFeRD-Drucker Update";

    /// <summary>Takt der Prüfung.</summary>
    public static readonly System.TimeSpan Takt = System.TimeSpan.FromMinutes(15);

    /// <summary>Einrückung des abgelegten Stand-Vermerks.</summary>
    private static readonly JsonSerializerOptions Indentiert = new() { WriteIndented = true };

    /// <summary>
    /// Alter, ab dem „läuft …“ nicht mehr als laufende, sondern als nicht beendete Runde gilt.
    /// </summary>
    public static readonly System.TimeSpan InstallationVeraltet = System.TimeSpan.FromHours(1);

    /// <summary>Pfad des eigenen Setups im Programmordner.</summary>
    public static string EigenesSetup(string? programmOrdner = null)
        => Path.Combine(programmOrdner ?? AppContext.BaseDirectory, OrdnerName, SetupDateiName);

    /// <summary>Der Gemeinsame Ordner für das Setup der anderen PCs.</summary>
    public static string GemeinsamerOrdner(Arbeitsumgebung umgebung)
        => Path.Combine(umgebung.AblageBasis(), GemeinsamerOrdnerName);

    /// <summary>Der Update-Ordner im Datenordner dieses Arbeitsplatzes.</summary>
    public static string LokalerOrdner(Arbeitsumgebung umgebung)
        => Path.Combine(umgebung.ArbeitsplatzBasis(), "Update");

    /// <summary>Pfad der Statusdatei im Programmordner.</summary>
    public static string StatusDatei(string? programmOrdner = null)
        => Path.Combine(programmOrdner ?? AppContext.BaseDirectory, StatusOrdnerName, StatusDateiName);

    /// <summary>
    /// Liest den Stand eines Setup-Ordners; nicht lesbar oder ohne Setup liefert null.
    /// </summary>
    public static SetupStand? LeseStand(string ordner)
    {
        // Any read failure, a missing setup.json, or a missing setup executable all count as "no
        // stand". This way a half-copied folder is never offered as a version.
        try
        {
            string standDatei = Path.Combine(ordner, StandDateiName);
            if (!File.Exists(standDatei)
                || !File.Exists(Path.Combine(ordner, SetupDateiName)))
            {
                return null;
            }
            SetupStand? stand = JsonSerializer.Deserialize<SetupStand>(
                File.ReadAllText(standDatei));
            // An entry without a version or without a checksum is rejected. Later comparisons and
            // checksum checks need both values.
            return stand is { Version.Length: > 0, Sha256.Length: > 0 } ? stand : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Programmstand abgleichen: ein neueres eigenes Setup wird im Gemeinsamen Ordner veröffentlicht,
    /// sonst ein neueres Setup von dort unter Update/ bereitgelegt. Liefert die Meldung, null bei
    /// „nichts zu tun“ oder einem Fehler.
    /// </summary>
    public static string? Abgleichen(
        Arbeitsumgebung umgebung,
        string? eigeneVersion = null,
        string? programmOrdner = null)
    {
        // Without a chosen data folder there is no shared location, so nothing is compared.
        if (umgebung.GewaehlterDatenordner() == null)
        {
            return null;
        }
        // The version is normalised once so that publishing and fetching compare like with like.
        string eigene = ArbeitsplatzRegister.SaubereVersion(
            eigeneVersion ?? ProgrammVersion.Aktuell());
        try
        {
            // Publishing takes priority. Only when this PC has nothing newer to publish does it
            // look for a newer setup to fetch. Both steps never report in the same round.
            return Veroeffentliche(umgebung, EigenesSetup(programmOrdner), eigene)
                ?? Bereitlegen(umgebung, eigene);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       System.Security.Cryptography.CryptographicException)
        {
            // IO, access and hashing failures are logged and then swallowed. This periodic check
            // runs every Takt and must not disrupt the caller.
            Protokoll.Warnung(
                $"Programmstand im Datenordner nicht abgeglichen: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Legt das eigene Setup im Gemeinsamen Ordner ab, wenn dort kein gleicher oder neuerer Stand liegt.
    /// </summary>
    private static string? Veroeffentliche(Arbeitsumgebung umgebung, string quelle, string eigene)
    {
        // A program folder without a setup cannot publish, and falls through to fetching.
        if (!File.Exists(quelle))
        {
            return null; // Programmordner ohne Setup
        }
        string gemeinsam = GemeinsamerOrdner(umgebung);
        SetupStand? imOrdner = LeseStand(gemeinsam);
        // This is a cheap check without the lock. Most rounds end here, without touching the lock
        // file.
        if (imOrdner is not null
            && ArbeitsplatzRegister.Vergleiche(eigene, imOrdner.Version) <= 0)
        {
            return null;
        }
        Directory.CreateDirectory(gemeinsam);
        // Unter Sperre erneut prüfen, ein anderer PC kann inzwischen veröffentlicht haben.
        string standDatei = Path.Combine(gemeinsam, StandDateiName);
        // The lock is taken on setup.json, and the check is repeated inside it. Two PCs with the
        // same newer version would otherwise both overwrite the shared folder.
        using (DateiSicher.Sperre(standDatei))
        {
            SetupStand? imOrdnerJetzt = LeseStand(gemeinsam);
            if (imOrdnerJetzt is not null
                && ArbeitsplatzRegister.Vergleiche(eigene, imOrdnerJetzt.Version) <= 0)
            {
                return null;
            }
            // The checksum is taken from the local source before copying. A reader then verifies
            // its own copy against the source, not against a possibly damaged shared file.
            string sha256 = Pruefsumme(quelle);
            DateiSicher.Kopiere(quelle, Path.Combine(gemeinsam, SetupDateiName));
            var stand = new SetupStand(eigene, sha256, Arbeitsplatz.Rechner,
                global::System.DateTime.UtcNow, Lizenz.BuildDatum);
            // setup.json is written last. LeseStand requires both files, so readers ignore the new
            // setup until its entry exists.
            DateiSicher.SchreibeText(standDatei, JsonSerializer.Serialize(stand, Indentiert));
        }
        return $"Setup {eigene} im Datenordner abgelegt ({gemeinsam}).";
    }

    /// <summary>
    /// Kopiert ein neueres Setup aus dem Gemeinsamen Ordner unter Update/ und prüft Summe und Signatur.
    /// </summary>
    private static string? Bereitlegen(Arbeitsumgebung umgebung, string eigene)
    {
        string lokal = LokalerOrdner(umgebung);
        // Nothing is fetched if the local update folder is redirected to an unsafe place.
        if (!OrdnerUmleitung.IstSicher(umgebung.Basis, lokal, "Bereitlegen des Programmstands"))
        {
            return null;
        }
        SetupStand? lokalerStand = LeseStand(lokal);
        SetupStand? imOrdner = LeseStand(GemeinsamerOrdner(umgebung));
        // If the shared setup is missing or not newer than this PC, there is nothing to fetch. A
        // local copy that is now equal or older is removed, so it is no longer offered as an
        // update.
        if (imOrdner is null
            || ArbeitsplatzRegister.Vergleiche(imOrdner.Version, eigene) <= 0)
        {
            // Ein bereitgelegtes, inzwischen überholtes Setup wird entfernt.
            if (lokalerStand is not null
                && ArbeitsplatzRegister.Vergleiche(lokalerStand.Version, eigene) <= 0)
            {
                Aufraeumen(lokal);
            }
            return null;
        }
        // The same checksum means this exact setup is already staged, which avoids copying the
        // package again every round.
        if (lokalerStand is not null
            && string.Equals(lokalerStand.Sha256, imOrdner.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        Directory.CreateDirectory(lokal);
        string lokalesSetup = Path.Combine(lokal, SetupDateiName);
        // The setup is copied before its entry. The local setup.json is only written after both
        // checks pass, so a rejected copy never looks staged.
        DateiSicher.Kopiere(Path.Combine(GemeinsamerOrdner(umgebung), SetupDateiName), lokalesSetup);
        // Eine Kopie mit falscher Summe wird verworfen.
        if (!string.Equals(Pruefsumme(lokalesSetup), imOrdner.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatch clears both files, and the next round copies again.
            Aufraeumen(lokal);
            return null;
        }
        // Eine Kopie ohne gültige Signatur wird ebenfalls verworfen.
        string? signaturFehler = SetupSignatur.Pruefe(lokalesSetup);
        // The signature is checked on the local copy, after the checksum. This covers the file
        // that will actually be installed.
        if (signaturFehler is not null)
        {
            Protokoll.Warnung(
                $"Setup {imOrdner.Version} aus dem Datenordner nicht bereitgelegt: {signaturFehler}");
            Aufraeumen(lokal);
            return null;
        }
        // The shared entry is stored unchanged. Its checksum then matches the staged file, and the
        // equality check above can skip later rounds.
        DateiSicher.SchreibeText(
            Path.Combine(lokal, StandDateiName),
            JsonSerializer.Serialize(imOrdner, Indentiert));
        return $"Neuer Programmstand {imOrdner.Version} aus dem Datenordner bereitgelegt.";
    }

    /// <summary>Best-effort: Setup und Stand-Datei aus einem Ordner entfernen, Fehler sind harmlos.</summary>
    private static void Aufraeumen(string ordner)
    {
        // The stand file is deleted first. If the setup delete then fails, LeseStand already
        // treats the folder as empty.
        foreach (string datei in new[] { StandDateiName, SetupDateiName })
        {
            try
            {
                File.Delete(Path.Combine(ordner, datei));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static string Pruefsumme(string datei)
    {
        using FileStream strom = File.OpenRead(datei);
        // Uppercase hex is produced here. All comparisons ignore case, so hashes written in
        // lowercase still match.
        return Convert.ToHexString(SHA256.HashData(strom));
    }

    /// <summary>
    /// Die Version eines bereitgelegten, neueren Setups, sonst null.
    /// </summary>
    public static string? BereitVersion(Arbeitsumgebung umgebung, string? eigeneVersion = null)
        => BereitStand(umgebung, eigeneVersion)?.Version;

    /// <summary>Der Stand eines bereitgelegten, neueren Setups im Datenordner dieses Arbeitsplatzes.</summary>
    public static SetupStand? BereitStand(
        Arbeitsumgebung umgebung, string? eigeneVersion = null)
    {
        string eigene = ArbeitsplatzRegister.SaubereVersion(
            eigeneVersion ?? ProgrammVersion.Aktuell());
        SetupStand? stand = LeseStand(LokalerOrdner(umgebung));
        // Only a staged version strictly newer than the running one counts. After an update
        // installs, the old staged folder stops being reported.
        return stand is not null
            && ArbeitsplatzRegister.Vergleiche(stand.Version, eigene) > 0
                ? stand
                : null;
    }

    /// <summary>
    /// Der Inhalt der Statusdatei, wenn er mit „Fehler“ beginnt, sonst null.
    /// </summary>
    public static string? LetzterFehler(string? programmOrdner = null)
    {
        try
        {
            string datei = StatusDatei(programmOrdner);
            // A missing file reads as empty and so yields null, not an error.
            string inhalt = File.Exists(datei) ? File.ReadAllText(datei).Trim() : string.Empty;
            return inhalt.StartsWith("Fehler", StringComparison.OrdinalIgnoreCase) ? inhalt : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Zeitpunkt und Klartext der Statusdatei: „Version … installiert“, „läuft gerade“ oder – älter als
    /// <see cref="InstallationVeraltet"/> – „wurde nicht beendet …“, sonst der Inhalt. Null ohne oder mit
    /// leerer oder nicht lesbarer Datei.
    /// </summary>
    public static (global::System.DateTime Zeit, string Anzeige)? LetzteInstallation(
        string? programmOrdner = null, global::System.DateTime? jetzt = null)
    {
        try
        {
            string datei = StatusDatei(programmOrdner);
            if (!File.Exists(datei))
            {
                return null;
            }
            string inhalt = File.ReadAllText(datei).Trim();
            // The file time is local time, as is the default for jetzt. Both sides of the age
            // comparison therefore use the same clock.
            global::System.DateTime zeit = File.GetLastWriteTime(datei);
            if (inhalt.Length == 0)
            {
                return null;
            }
            if (inhalt.StartsWith("fertig", StringComparison.OrdinalIgnoreCase))
            {
                // "fertig 1.2.3" becomes "Version 1.2.3 installiert". Slicing from 6 skips the
                // word itself.
                return (zeit, $"Version {inhalt[6..].Trim()} installiert");
            }
            if (inhalt.StartsWith("läuft", StringComparison.OrdinalIgnoreCase))
            {
                // A "läuft" older than one hour is reported as unfinished. For example, a file
                // written at 09:00 and read at 10:30 is no longer shown as running.
                return (zeit, (jetzt ?? global::System.DateTime.Now) - zeit > InstallationVeraltet
                    ? "wurde nicht beendet (der PC wurde vielleicht neu gestartet)"
                    : "läuft gerade");
            }
            return (zeit, inhalt);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Startet die Windows-Aufgabe des Updates und danach ein Skript, das die Oberfläche nach dem
    /// Update neu startet.
    /// </summary>
    /// <returns>Null bei Erfolg, sonst der Grund.</returns>
    public static string? StarteUpdate(string oberflaecheExe)
    {
        // The update relies on schtasks and PowerShell, so other platforms get a reason string
        // instead of an exception.
        if (!OperatingSystem.IsWindows())
        {
            return "Das Update geht nur unter Windows.";
        }
        try
        {
            using (Process? aufgabe = Process.Start(new ProcessStartInfo("schtasks.exe")
            {
                ArgumentList = { "/run", "/tn", AufgabeName },
                CreateNoWindow = true,
                UseShellExecute = false
            }))
            {
                if (aufgabe is null)
                {
                    return "Die Update-Aufgabe ließ sich nicht starten.";
                }
                // The wait is at most 30 seconds. A run that is still going or exits non-zero is
                // treated as "task missing or not startable". The message points to rerunning the
                // setup as administrator, which creates the task.
                aufgabe.WaitForExit(30000);
                if (!aufgabe.HasExited || aufgabe.ExitCode != 0)
                {
                    return "Die Windows-Aufgabe „BRARITO-ZUGFeRD-Drucker Update“ ließ sich nicht starten. " +
                           "Bitte das Setup einmal als Administrator ausführen (es legt die Aufgabe an).";
                }
            }
            // The restart script is started only after the task launched successfully. Otherwise
            // it would wait 15 minutes for a status that never arrives.
            var neustart = new ProcessStartInfo("powershell.exe");
            neustart.ArgumentList.Add("-NoProfile");
            neustart.ArgumentList.Add("-ExecutionPolicy");
            neustart.ArgumentList.Add("Bypass");
            neustart.ArgumentList.Add("-WindowStyle");
            neustart.ArgumentList.Add("Hidden");
            neustart.ArgumentList.Add("-Command");
            // This always reads the status file in the default program folder, not in a passed-in
            // one.
            neustart.ArgumentList.Add(NeustartSkript(StatusDatei(), oberflaecheExe));
            neustart.CreateNoWindow = true;
            neustart.UseShellExecute = false;
            // The script is not awaited. The call returns at once so the UI can exit and the
            // installer can replace it.
            Process.Start(neustart)?.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is global::System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return "Die Update-Aufgabe ließ sich nicht starten: " + ex.Message;
        }
    }

    /// <summary>
    /// Das Neustart-Skript: wartet höchstens 15 Minuten, bis die Statusdatei nach dem Start „fertig“
    /// oder „Fehler“ meldet, und startet dann die Oberfläche, wenn sie in der Sitzung nicht läuft.
    /// Pfade stehen als PowerShell-Zeichenfolgen in einfachen Anführungszeichen.
    /// </summary>
    internal static string NeustartSkript(string statusDatei, string oberflaecheExe)
    {
        // Inside PowerShell single quotes only ' is special, and it is escaped by doubling. For
        // example, O'Brien becomes 'O''Brien'.
        static string Text(string wert) =>
            "'" + wert.Replace("'", "''", StringComparison.Ordinal) + "'";

        // Only status writes newer than the script start count, so a "fertig" left over from an
        // earlier run does not end the wait. The first 5 seconds give the task time to write
        // "läuft".
        return "$s = " + Text(statusDatei) + "; $exe = " + Text(oberflaecheExe) + "; " +
               "$start = Get-Date; Start-Sleep -Seconds 5; " +
               "while (((Get-Date) - $start).TotalMinutes -lt 15) { if ((Test-Path -LiteralPath $s) -and " +
               "(Get-Item -LiteralPath $s).LastWriteTime -gt $start -and " +
               "(Get-Content -LiteralPath $s -Raw) -match '^(fertig|Fehler)') { break }; Start-Sleep -Seconds 3 }; " +
               // Nur neu starten, wenn die Oberfläche in dieser Sitzung nicht mehr läuft.
               "$sitzung = (Get-Process -Id $PID).SessionId; if (-not (Get-Process -Name ([IO.Path]::GetFileNameWithoutExtension($exe)) " +
               "-ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $sitzung })) " +
               "{ Start-Process -FilePath $exe }";
    }
}
