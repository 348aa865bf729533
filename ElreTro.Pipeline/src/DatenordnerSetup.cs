/*
 * Checks and applies a shared data folder for the setup wizard, installer and console.
 * Hauptprogramm reads the argument line and runs either Pruefe or Anwenden. Pruefe normalises the
 * path, requires UNC form and probes access, either as the current user or, through IKontoZugriff,
 * as a named account. Anwenden creates the company folder when the folder is new, hands over to
 * DatenordnerWechsel.Wechsle and can then set a service account. The resulting SetupErgebnis
 * message goes to the output and, if requested, to a result file, and its level becomes the exit
 * code. Wechsle rejects mapped drives and networked single-seat licences, probes writability,
 * copies missing companies and the licence key, and then records the new folder.
 */
using System.Text;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Herzstück des Einrichtungsassistenten: Datenordner und Dienstkonto werden
/// hier geprüft bzw. eingetragen – als Argzeilen-Befehle, damit der Assistent,
/// der Setup-Installer und die Konsole dieselbe Logik teilen.
///
/// --setup-datenordner-pruefen  Pfad-Prüfung ohne Änderung. Mit --konto
///                              wird als Dienstkonto geprüft.
///   --pfad &lt;UNC&gt; [--art bestehend|neu] [--konto &lt;DOMÄNE\Name&gt;]
///
/// --setup-datenordner-anwenden Ordner anlegen (neu), Datenordner eintragen,
///                              Firmen/Lizenz übernehmen, Desktopverknüpfung
///                              aktualisieren. Mit --konto und --dienst wird
///                              zusätzlich das Dienstkonto gesetzt.
///   --pfad &lt;UNC&gt; [--art bestehend|neu] [--konto &lt;…&gt;] [--dienst ZugferdDrucker] [--ergebnis &lt;Datei&gt;]
///
/// Kennwort niemals auf der Argzeile: es kommt aus der Umgebungsvariable
/// BRARITO_DIENSTKONTO_KENNWORT.
/// </summary>
public static class DatenordnerSetup
{
    /// <summary>
    /// Both command arguments are compared case-insensitively, here and in Hauptprogramm.
    /// </summary>
    public const string PruefenArgument = "--setup-datenordner-pruefen";
    public const string AnwendenArgument = "--setup-datenordner-anwenden";
    /// <summary>
    /// Read once per Hauptprogramm call; when the variable is unset, an empty password is passed
    /// on.
    /// </summary>
    public const string KennwortVariable = "BRARITO_DIENSTKONTO_KENNWORT";

    public static bool IstSetupArgument(string argument) =>
        string.Equals(argument, PruefenArgument, StringComparison.OrdinalIgnoreCase)
        || string.Equals(argument, AnwendenArgument, StringComparison.OrdinalIgnoreCase);

    // Windows-UNC-Form: \\Server\Freigabe[\…]
    private static readonly System.Text.RegularExpressions.Regex UncForm = new(
        @"^\\\\[^\\/:*?""<>|]+\\[^\\/:*?""<>|]+(\\.*)?$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Null or blank gives false; surrounding whitespace is ignored. Example: "\\srv\daten" and
    /// "\\srv\daten\" match, while "\\srv" (no share) and "Z:\daten" do not.
    /// </summary>
    public static bool IstUnc(string pfad) =>
        !string.IsNullOrWhiteSpace(pfad) && UncForm.IsMatch(pfad.Trim());

    /// <summary>
    /// Pfad normalisieren: durch NetzPfad auflösen und abschließende
    /// Backslashes eines UNC-Pfads entfernen.
    /// </summary>
    public static string Normalisiere(string pfad)
    {
        var sauber = NetzPfad.Aufloesen(pfad);
        // TrimEnd removes all trailing backslashes at once, and the trim happens only if the
        // shortened path is still UNC. Example: "\\srv\daten\" becomes "\\srv\daten", but "\\srv\"
        // stays as it is because "\\srv" has no share.
        while (sauber.Length > 3 && sauber.EndsWith('\\') && IstUnc(sauber.TrimEnd('\\')))
            sauber = sauber.TrimEnd('\\');
        return sauber;
    }

    /// <summary>
    /// Prüft den Formatstand eines Datenordners. Derzeit ist kein abweichender
    /// Stand bekannt; die Prüfung meldet daher nie einen Konflikt.
    /// </summary>
    public static string? PruefeFormatstand(string datenordner) => null;

    /// <summary>
    /// Datenordner erreichbar und beschreibbar? Mit Konto wird die Prüfung unter
    /// diesem Konto ausgeführt, sonst unter der aktuellen Anmeldung.
    /// </summary>
    public static SetupErgebnis Pruefe(string pfad, DatenordnerArt art, string? konto = null, string? kennwort = null, IKontoZugriff? kontext = null) =>
        Pruefe(pfad, art, konto, kennwort, kontext, uncPflicht: true);

    /// <summary>
    /// The public overload passes uncPflicht true; with false, non-UNC paths such as local folders
    /// are accepted.
    /// </summary>
    internal static SetupErgebnis Pruefe(string pfad, DatenordnerArt art, string? konto, string? kennwort, IKontoZugriff? kontext, bool uncPflicht)
    {
        var ziel = Normalisiere(pfad);
        // The empty check comes before the UNC check so a missing entry gets its own message.
        if (ziel.Length == 0)
            return SetupErgebnis.Fehler("Bitte den Pfad des Datenordners eingeben, z. B. \\\\Server\\BRARITO.");
        // A drive-letter path gets a specific hint. Example: "Z:\BRARITO" yields a message naming
        // "Z:".
        if (uncPflicht && !IstUnc(ziel))
            return SetupErgebnis.Fehler(ziel.Length >= 2 && ziel[1] == ':'
                ? "Bitte den Netzwerkpfad (\\\\Server\\Freigabe\\BRARITO) angeben, nicht das Laufwerk " + ziel[..2] + " – der Dienst sieht verbundene Laufwerke nicht."
                : "Bitte einen Netzwerkpfad der Form \\\\Server\\Freigabe\\BRARITO angeben.");

        if (string.IsNullOrWhiteSpace(konto))
        {
            var ergebnis = PruefeZugriff(ziel, art, AktuellerBenutzer());
            // A rights failure under the interactive user is downgraded to a warning, because the
            // service runs under a different account whose rights may differ. Formatstand is not
            // applied on this branch.
            if (ergebnis.Stufe == SetupStufe.Fehler && ergebnis.Rechtefrage)
                return new SetupErgebnis(SetupStufe.Warnung, ergebnis.Meldung
                    + " Der Dienst läuft als Computerkonto und kann andere Rechte haben: "
                    + "Die Freigabe braucht für das Computerkonto (Gruppe „Domänencomputer“) das Recht „Ändern“. "
                    + "Ob es klappt, zeigt das Hauptfenster nach dem Start.", true);
            return Formatstand(ziel, ergebnis);
        }

        // An injected IKontoZugriff takes precedence; otherwise one exists only on Windows, so
        // other platforms end in an error.
        IKontoZugriff? zugriff = kontext ?? PlattformZugriff();
        if (zugriff is null)
            return SetupErgebnis.Fehler("Die Prüfung als Dienstkonto gibt es nur unter Windows.");
        // The probe runs inside the account context, and a missing password becomes an empty
        // string.
        return Formatstand(ziel, zugriff.Ausfuehren(konto, kennwort ?? string.Empty, () => PruefeZugriff(ziel, art, konto)));
    }

    private static SetupErgebnis Formatstand(string ziel, SetupErgebnis bisher)
    {
        // Non-OK results, including warnings, pass through unchanged; only a successful probe is
        // checked for format state.
        if (!bisher.IstOk)
            return bisher;
        // PruefeFormatstand returns null, so an OK result currently passes through unchanged.
        var meldung = PruefeFormatstand(ziel);
        // Stand-Konflikt ist ein endgültiges Ergebnis, keine Rechtefrage.
        return meldung is null ? bisher : SetupErgebnis.Fehler(meldung);
    }

    private static string AktuellerBenutzer() =>
        Environment.UserDomainName + "\\" + Environment.UserName;

    private static WindowsKontoZugriff? PlattformZugriff() =>
        OperatingSystem.IsWindows() ? new WindowsKontoZugriff() : null;

    internal static SetupErgebnis PruefeZugriff(string ziel, DatenordnerArt art, string konto)
    {
        // Two layouts are recognised: companies under the Programmdaten folder of the target, or a
        // Firmen folder directly in the target.
        var programmdatenDort = Path.Combine(OrdnerKonventionen.ProgrammdatenIn(ziel), "Firmen");
        var direktFirmenDort = Path.Combine(ziel, "Firmen");               // Firmen direkt im Ordner
        try
        {
            // For art Neu, a missing folder is created here, before the write probe.
            if (!Directory.Exists(ziel))
            {
                // Bei bestehendem Ordner ist das Fehlen des Pfads eine Fehleingabe, kein Anlegeauftrag –
                // neu anlegen geht nur über die Art „neu“.
                if (art == DatenordnerArt.Bestehend)
                    return SetupErgebnis.Fehler(
                        $"Den Ordner {ziel} gibt es nicht oder er ist nicht erreichbar. "
                        + $"Bitte Servername, Freigabe und Ordner prüfen – und ob das Konto {konto} die Freigabe sehen darf.",
                        rechtefrage: true);
                Directory.CreateDirectory(ziel);
            }
            // A GUID in the probe name keeps concurrent probes from several PCs from colliding;
            // the file is deleted straight after writing.
            var probe = Path.Combine(ziel, ".schreibprobe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);

            // The check looks for the Firmen folder under Programmdaten, not only for
            // Programmdaten itself.
            if (art == DatenordnerArt.Bestehend && !Directory.Exists(programmdatenDort))
                return SetupErgebnis.Fehler(
                    ziel + " ist kein Datenordner dieses Programms (es fehlt der Unterordner „Programmdaten“). "
                    + "Bitte den Ordner wählen, den ein anderer PC eingerichtet hat – oder „Neuen Datenordner anlegen“.");
            // Refuses a new folder only when one of the two layouts holds at least one company
            // folder containing profil.json. Empty Firmen folders do not block it.
            if (art == DatenordnerArt.Neu && (Directory.Exists(programmdatenDort) || Directory.Exists(direktFirmenDort))
                && (DatenordnerWechsel.FirmenIn(OrdnerKonventionen.ProgrammdatenIn(ziel)).Count > 0
                    || DatenordnerWechsel.FirmenIn(ziel).Count > 0))
                return SetupErgebnis.Fehler("In " + ziel + " liegt schon ein Datenordner mit Firmen. "
                    + "Bitte „Es gibt schon einen Datenordner“ wählen, damit nichts überschrieben wird.");
            return SetupErgebnis.Ok($"Der Datenordner {ziel} ist erreichbar und beschreibbar ({konto}).");
        }
        catch (UnauthorizedAccessException)
        {
            // Marked as a rights question so that Pruefe can downgrade it to a warning when no
            // account was given.
            return SetupErgebnis.Fehler(
                $"Dem Konto {konto} fehlt auf {ziel} das Recht „Ändern“ (Freigabe- und Ordnerrechte auf dem Server). "
                + "Bitte dort das Recht erteilen und die Prüfung wiederholen.", rechtefrage: true);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
        {
            // The low 16 bits of HResult select the message. Example: 0x80070005 gives 5. Codes 5,
            // 1219, 1311 and 1326 are flagged as rights questions, like
            // UnauthorizedAccessException.
            return SetupErgebnis.Fehler(ZugriffsFehler(ex, ziel, konto), IstAnmeldeFehler(ex));
        }
    }

    /// <summary>Win32-Fehlercode aus der HResult (ohne Interop-Abhängigkeit).</summary>
    private static int WinCode(Exception ex) => ex.HResult & 0xFFFF;

    /// <summary>Kontofehler: Rechtefrage-Ton wie UnauthorizedAccessException.</summary>
    private static bool IstAnmeldeFehler(Exception ex) =>
        WinCode(ex) is 5 or 1219 or 1311 or 1326;

    /// <summary>Verständliche Meldung je Win32-Fehlercode.</summary>
    private static string ZugriffsFehler(Exception ex, string ziel, string konto) => WinCode(ex) switch
    {
        1311 or 1326 => "Die Anmeldung am Server ist fehlgeschlagen: Benutzername oder Kennwort von "
            + konto + " stimmen dort nicht. Das Konto muss mit gleichem Namen und Kennwort auch auf dem Server bestehen.",
        1219 => "Der Server nimmt das Konto " + konto + " nicht an, weil schon eine Verbindung mit anderen "
            + "Anmeldedaten besteht. Bitte vorhandene Verbindungen zu diesem Server trennen (net use) "
            + "und die Prüfung wiederholen.",
        53 or 67 or 1231 => "Server oder Freigabe in " + ziel + " nicht gefunden. "
            + "Bitte Servername und Freigabe prüfen (Schreibweise, Netzwerk, Firewall).",
        _ => "Der Ordner " + ziel + " ist nicht erreichbar oder nicht beschreibbar: " + ex.Message,
    };

    /// <summary>
    /// Datenordner eintragen: bei neuem Ordner den Firmenordner anlegen, dann
    /// auf den Ordner wechseln (bei neuem Ordner mit Übernahme der Firmen).
    /// </summary>
    public static SetupErgebnis Anwenden(Arbeitsumgebung umgebung, string pfad, DatenordnerArt art) =>
        Anwenden(umgebung, pfad, art, uncPflicht: true);

    /// <summary>
    /// Unlike Pruefe, there is no separate empty-path check. With uncPflicht false, an empty path
    /// reaches Wechsle, which treats it as a return to the base.
    /// </summary>
    internal static SetupErgebnis Anwenden(Arbeitsumgebung umgebung, string pfad, DatenordnerArt art, bool uncPflicht)
    {
        var ziel = Normalisiere(pfad);
        if (uncPflicht && !IstUnc(ziel))
            return SetupErgebnis.Fehler("Bitte einen Netzwerkpfad der Form \\\\Server\\Freigabe\\BRARITO angeben.");
        try
        {
            // For a new folder, Programmdaten\Firmen is created before the switch so the target
            // structure exists for copying companies.
            if (art == DatenordnerArt.Neu)
                Directory.CreateDirectory(Path.Combine(OrdnerKonventionen.ProgrammdatenIn(ziel), "Firmen"));
            // Companies are copied only for a new folder; an existing folder keeps its own
            // companies.
            var wechsel = DatenordnerWechsel.Wechsle(umgebung, ziel, firmenUebernehmen: art == DatenordnerArt.Neu);
            return wechsel.Erfolgreich ? SetupErgebnis.Ok(wechsel.Meldung) : SetupErgebnis.Fehler(wechsel.Meldung);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Catches IO exceptions raised while copying companies inside Wechsle as well, turning
            // them into an error result.
            return SetupErgebnis.Fehler("Der Datenordner konnte nicht eingetragen werden: " + ex.Message);
        }
    }

    // ===================================================================
    // Hauptprogramm (Konsole) – die gemeinsame Verkabelung
    // ===================================================================

    /// <summary>
    /// Konsolenmodus: Argzeile auswerten; die Ergebnisdatei für den
    /// Setup-Installer bekommt die Meldung als Klartext.
    /// </summary>
    public static int Hauptprogramm(string[] args)
    {
        // Sets the base from --basis (null when absent) before Umgebung() is read. The remaining
        // arguments select the console, platform account access, the platform service setup and
        // the UNC requirement.
        OrdnerKonventionen.SetzeBasis(ArgumentWert(args, "--basis"));
        return Hauptprogramm(args, OrdnerKonventionen.Umgebung(), null, null, null, true);
    }

    public static string? ArgumentWert(string[] args, string option)
    {
        // The loop stops before the last element, so an option without a following value yields
        // null. The first occurrence wins. Example: ["--pfad", "\\s\f"] returns "\\s\f".
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], option, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    internal static int Hauptprogramm(string[] args, Arbeitsumgebung umgebung, TextWriter? ausgabe, IKontoZugriff? kontext, Func<string, string, string, SetupErgebnis>? dienstkontoSetzen, bool uncPflicht)
    {
        string? lf(string option) => ArgumentWert(args, option);
        // Any value other than "neu", including a missing --art, means an existing folder.
        var art = string.Equals(lf("--art"), "neu", StringComparison.OrdinalIgnoreCase) ? DatenordnerArt.Neu : DatenordnerArt.Bestehend;
        var konto = lf("--konto");
        // A blank account or "Computerkonto" means no service account: the check then runs as the
        // current user, and no service account is set.
        if (string.IsNullOrWhiteSpace(konto) || string.Equals(konto, "Computerkonto", StringComparison.OrdinalIgnoreCase))
            konto = null;
        var kennwort = Environment.GetEnvironmentVariable(KennwortVariable);
        SetupErgebnis ergebnis;
        // Only a check argument in first position selects the check; every other argument line is
        // treated as apply.
        if (args.Length > 0 && string.Equals(args[0], PruefenArgument, StringComparison.OrdinalIgnoreCase))
        {
            ergebnis = Pruefe(lf("--pfad")!, art, konto, kennwort, kontext, uncPflicht);
        }
        else
        {
            ergebnis = Anwenden(umgebung, lf("--pfad")!, art, uncPflicht);
            // The service account is set only after the data folder was applied successfully and
            // an account was named.
            if (ergebnis.IstOk && konto is not null)
            {
                // Dienstkonto nur, wenn ein Dienst genannt ist.
                var dienst = lf("--dienst");
                if (dienst is not null)
                {
                    // Tests can inject the setter; otherwise the platform variant is used, which
                    // refuses outside Windows.
                    var setzer = dienstkontoSetzen ?? PlattformDienstkonto;
                    var dienstergebnis = setzer(dienst, konto, kennwort ?? string.Empty);
                    // On success, the two messages are joined. On failure, the service error
                    // replaces the result, although the data folder has already been switched.
                    ergebnis = dienstergebnis.IstOk ? SetupErgebnis.Ok(ergebnis.Meldung + " " + dienstergebnis.Meldung) : dienstergebnis;
                }
            }
        }
        Schreibe(lf("--ergebnis"), ergebnis.Meldung, ausgabe ?? Console.Out);
        // The exit code is the numeric level of the result, which the installer can evaluate.
        return (int)ergebnis.Stufe;
    }

    private static SetupErgebnis PlattformDienstkonto(string dienst, string konto, string kennwort)
    {
        if (!OperatingSystem.IsWindows())
            return SetupErgebnis.Fehler("Das Dienstkonto lässt sich nur unter Windows einrichten.");
        return WindowsDienstkonto.Setze(dienst, konto, kennwort);
    }

    /// <summary>Ergebnisdatei für den Setup-Installer, Meldung immer auch auf dem Ausgabegerät.</summary>
    public static void Schreibe(string? datei, string meldung, TextWriter ausgabe)
    {
        // The message always goes to the output first, even if writing the file fails afterwards.
        ausgabe.WriteLine(meldung);
        if (string.IsNullOrWhiteSpace(datei))
            return;
        try
        {
            // Code page 1252 is not built into .NET Core; registering the code-pages provider
            // makes GetEncoding(1252) available. Registering it repeatedly is harmless.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            File.WriteAllText(datei, meldung, Encoding.GetEncoding(1252));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A failed result file is reported on the output only; the exit code stays that of the
            // result.
            ausgabe.WriteLine("(Ergebnisdatei nicht geschrieben: " + ex.Message + ")");
        }
    }
}

/// <summary>
/// Ergebnis eines Datenordner-Wechsels.
/// </summary>
/// <param name="Uebernommen">Firmen, die aus dem bisherigen Datenordner übernommen wurden.</param>
public sealed record DatenordnerErgebnis(bool Erfolgreich, string Meldung, IReadOnlyList<string> Uebernommen);

/// <summary>Datenordner wechseln: Prüfung vor dem Wechsel, Übernahme der Firmen (kopieren, nicht verschieben – der alte Ordner bleibt unverändert), Lizenz mitziehen, Verknüpfung nachziehen, Dienst-Hinweis.</summary>
public static class DatenordnerWechsel
{
    /// <summary>
    /// UNC und verbundene Netzlaufwerke zählen als Netz: die Sperre gilt für
    /// Laufwerke wie UNC.
    /// </summary>
    public static bool IstNetzpfad(string pfad)
    {
        // Both backslash and forward-slash UNC forms count as network paths, on every platform.
        if (pfad.StartsWith("\\\\", StringComparison.Ordinal) || pfad.StartsWith("//", StringComparison.Ordinal))
            return true;
        if (OperatingSystem.IsWindows())
        {
            var stamm = Path.GetPathRoot(pfad);
            // Drive types are queried only for a letter root such as "Z:\"; any other root, and
            // any non-Windows system, gives false.
            if (stamm is { Length: 3 } && char.IsLetter(stamm[0]))
                return new DriveInfo(stamm).DriveType == DriveType.Network;
        }
        return false;
    }

    static void UebernimmLizenz(string alt, string ziel)
    {
        var von = Lizenz.SchluesselDateiIn(alt);
        var nach = Lizenz.SchluesselDateiIn(ziel);
        // The key is copied only if the source has one and the target has none, so an existing key
        // is never overwritten.
        if (!File.Exists(von) || File.Exists(nach))
            return;
        // The key's directory may not exist yet in a fresh target, so it is created before
        // copying.
        Directory.CreateDirectory(Path.GetDirectoryName(nach)!);
        File.Copy(von, nach);
    }

    /// <summary>
    /// Firmenordner unter <paramref name="programmdaten"/>\Firmen, die ein
    /// profil.json enthalten, nach Namen sortiert.
    /// </summary>
    public static IReadOnlyList<string> FirmenIn(string programmdaten)
    {
        // The argument is a Programmdaten folder; Firmen is appended here. A missing folder gives
        // an empty list.
        var ordner = Path.Combine(programmdaten, "Firmen");
        return Directory.Exists(ordner)
            ? Directory.GetDirectories(ordner)
                .Where(o => File.Exists(Path.Combine(o, "profil.json")))
                .Select(Path.GetFileName).OfType<string>()
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Wechselt den Datenordner. Ein leeres <paramref name="neu"/> wechselt
    /// zurück auf die Basis der Arbeitsumgebung.
    /// </summary>
    public static DatenordnerErgebnis Wechsle(Arbeitsumgebung umgebung, string neu, bool firmenUebernehmen)
    {
        var alt = umgebung.DatenBasis();
        // A blank value selects the base of the working environment; otherwise surrounding
        // whitespace is removed.
        var ziel = string.IsNullOrWhiteSpace(neu) ? umgebung.Basis : neu.Trim();
        var programmdaten = umgebung.ProgrammdatenVon(ziel);

        // Full paths are compared case-insensitively, so a relative or differently cased entry for
        // the current folder changes nothing and copies nothing.
        if (string.Equals(Path.GetFullPath(alt), Path.GetFullPath(programmdaten), StringComparison.OrdinalIgnoreCase))
            return new DatenordnerErgebnis(true, "Der Datenordner ist bereits eingestellt.", Array.Empty<string>());

        // Verbundenes Netzlaufwerk: der Dienst sieht es nicht, daher den
        // Netzwerkpfad verlangen. Das Laufwerk der Basis ist ausgenommen.
        var stamm = Path.GetPathRoot(ziel);
        // A mapped drive is rejected unless it is the same drive as the base. Example: with a base
        // on C:\ and a target on mapped Z:\, the switch is refused.
        if (stamm?.Length == 3 && char.IsLetter(stamm[0])
            && !string.Equals(stamm, Path.GetPathRoot(umgebung.Basis), StringComparison.OrdinalIgnoreCase)
            && OperatingSystem.IsWindows() && new DriveInfo(stamm).DriveType == DriveType.Network)
            return new DatenordnerErgebnis(false,
                "Bitte den Netzwerkpfad (\\\\Server\\Freigabe) statt des Laufwerks " + stamm + " angeben – der Dienst sieht verbundene Laufwerke nicht.",
                Array.Empty<string>());

        // Einzelplatz-Lizenz: kein gemeinsamer Datenordner im Netz.
        if (!string.IsNullOrWhiteSpace(neu)
            && Core.Lizenz.Von(umgebung) is { HatSchluessel: true, Edition: Edition.Einzelplatz } && IstNetzpfad(ziel))
            return new DatenordnerErgebnis(false,
                "Die Einzelplatz-Lizenz gilt für einen PC – "
                    + "ein gemeinsamer Datenordner im Netz braucht die Edition \u201EArbeitsgruppe\u201C.",
                Array.Empty<string>());

        try
        {
            // The write probe repeats here because Wechsle is also called without Pruefe; failures
            // return a result instead of throwing.
            Directory.CreateDirectory(ziel);
            var probe = Path.Combine(ziel, ".schreibprobe-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok"); File.Delete(probe);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new DatenordnerErgebnis(false, "Der Ordner ist nicht erreichbar oder nicht beschreibbar: " + ex.Message, Array.Empty<string>());
        }

        var uebernommen = new List<string>();
        if (firmenUebernehmen)
        {
            // Companies already present in the target are skipped by case-insensitive name, so
            // nothing there is overwritten.
            var vorhanden = FirmenIn(programmdaten).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var name in FirmenIn(alt).Where(f => !vorhanden.Contains(f)))
            {
                // The source is alt\Firmen\name, which matches FirmenIn(alt); alt is therefore
                // used as a Programmdaten folder.
                Kopiere(Path.Combine(alt, "Firmen", name), Path.Combine(programmdaten, "Firmen", name));
                uebernommen.Add(name);
            }
        }
        // The licence key is carried over even when no companies are copied.
        UebernimmLizenz(alt, programmdaten);

        // Null resets the entry to the base; the trimmed path is stored otherwise.
        umgebung.SetzeDatenordner(string.IsNullOrWhiteSpace(neu) ? null : ziel);
        // Hints and the desktop shortcut are updated only after the new folder has been recorded.
        OrdnerHinweise.Anlegen(umgebung);
        var verknuepfung = Desktopverknuepfung.Aktualisiere(umgebung);
        Protokoll.Info("Datenordner gewechselt: " + alt + " → " + ziel + (uebernommen.Count == 0 ? string.Empty : " (übernommen: " + string.Join(", ", uebernommen) + ")"));
        // The count is taken after copying, so it covers both existing and copied companies.
        var firmen = FirmenIn(programmdaten).Count;
        return new DatenordnerErgebnis(true,
            $"Datenordner ist jetzt {ziel} ({firmen} Firma/Firmen). Der alte Ordner bleibt unverändert. "
            + (verknuepfung ? "Die Verknüpfung „E-Rechnungen“ auf dem Desktop zeigt jetzt auf den neuen Ordner. " : string.Empty)
            + "Bitte den Dienst neu starten, damit er den neuen Ordner verwendet.",
            uebernommen);
    }

    private static void Kopiere(string quelle, string ziel)
    {
        Directory.CreateDirectory(ziel);
        // Files ending in "-journal" are skipped. Because overwrite is false, an existing target
        // file raises IOException instead of being replaced.
        foreach (var datei in Directory.GetFiles(quelle))
            if (!datei.EndsWith("-journal", StringComparison.OrdinalIgnoreCase))   // keine Journal-Reste aus der Quelle
                File.Copy(datei, Path.Combine(ziel, Path.GetFileName(datei)), overwrite: false);
        // Recurses into subfolders, so the whole company tree is copied; empty subfolders are
        // created as well.
        foreach (var unter in Directory.GetDirectories(quelle))
            Kopiere(unter, Path.Combine(ziel, Path.GetFileName(unter)));
    }
}

/// <summary>
/// Ergebnis einer Sicherung: betroffene Firmen und Hinweise.
/// </summary>
public sealed record SicherungsErgebnis(IReadOnlyList<string> Firmen, IReadOnlyList<string> Hinweise);
