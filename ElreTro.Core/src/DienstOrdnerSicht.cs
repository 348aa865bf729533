/*
 * Classifies a target folder path as OneDrive, personal user folder, mapped network drive or
 * normal. It then turns that class into a settings hint about whether a background service can
 * reach the folder. The parameterised Lage does the matching on normalised strings, and the short
 * overload feeds it this PC's environment variables, profile root and drive check.
 * DienstSiehtNicht adds a missing-drive-letter test. Hinweis picks the text and sets warnung from
 * the class, workgroup mode and target kind.
 */
namespace ElreTro.Core;

/// <summary>
///     Ist der Zielordner für den Hintergrunddienst sichtbar? <see cref="Lage(string)" /> erkennt anhand des
///     Pfads, wo der Ordner liegt; <see cref="Hinweis" /> formuliert den Satz für die Einstellungen. Die
///     Umgebung (OneDrive-Wurzeln, Benutzerwurzel, öffentlicher Ordner, Laufwerksprüfung) kann als Parameter
///     übergeben werden.
/// </summary>
public static class DienstOrdnerSicht
{
    /// <summary>
    ///     Wo der Ordner liegt, gemessen an der Umgebung dieses PCs.
    /// </summary>
    public static OrdnerLage Lage(string pfad) => Lage(pfad, OneDriveWurzeln(), BenutzerWurzel(),
        Environment.GetEnvironmentVariable("PUBLIC"),
        IstVerbundenesNetzlaufwerk);

    /// <summary>
    /// The checks run in this order and the first match wins: blank, UNC, OneDrive, user folder,
    /// drive letter.
    /// </summary>
    public static OrdnerLage Lage(string pfad, IEnumerable<string> oneDriveWurzeln, string benutzerWurzel,
        string oeffentlich, Func<string, bool> istNetzlaufwerk)
    {
        if (string.IsNullOrWhiteSpace(pfad)) return OrdnerLage.Normal;
        // Normalising trims, turns slashes into backslashes and drops trailing backslashes, so
        // "C:/Users/x/" matches "C:\Users\x".
        var dieser = Vereinheitliche(pfad);
        // This returns before the OneDrive test, so a UNC path with a OneDrive segment still
        // counts as Normal.
        if (dieser.StartsWith(@"\\", StringComparison.Ordinal)) return OrdnerLage.Normal; // Netzwerkpfade gelten als unbedenklich

        // A path counts as OneDrive when it lies under any configured root. It also counts when
        // any segment is "OneDrive" or starts with "OneDrive - ", ignoring case, even if no
        // variable is set.
        if (oneDriveWurzeln.Any(w => !string.IsNullOrWhiteSpace(w) && LiegtUnter(dieser, Vereinheitliche(w))) ||
            dieser.Split('\\').Any(teil => teil.Equals("OneDrive", StringComparison.OrdinalIgnoreCase) ||
                                           teil.StartsWith("OneDrive - ", StringComparison.OrdinalIgnoreCase)))
            return OrdnerLage.OneDrive;

        // With the root C:\Users and the public folder C:\Users\Public, C:\Users\Nutzer\Rechnungen
        // is a Benutzerordner. C:\Users\Public\X and C:\Users itself fall through to the drive
        // check.
        if (!string.IsNullOrWhiteSpace(benutzerWurzel) && LiegtUnter(dieser, Vereinheitliche(benutzerWurzel)))
            if (string.IsNullOrWhiteSpace(oeffentlich) || !LiegtUnter(dieser, Vereinheitliche(oeffentlich)))
                if (!string.Equals(dieser, Vereinheitliche(benutzerWurzel), StringComparison.OrdinalIgnoreCase))
                    return OrdnerLage.Benutzerordner;

        // The callback only ever gets a drive root such as "X:\".
        if (dieser.Length >= 2 && char.IsLetter(dieser[0]) && dieser[1] == ':' &&
            istNetzlaufwerk(dieser[..2] + @"\"))
            return OrdnerLage.Netzlaufwerk;

        return OrdnerLage.Normal;
    }

    /// <summary>
    ///     Sieht der Hintergrunddienst den Ordner nicht? Auch ein Laufwerksbuchstabe, der hier nicht
    ///     vorhanden ist, zählt dazu.
    /// </summary>
    public static bool DienstSiehtNicht(string pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad)) return false;
        // Every non-Normal class counts as unseen, OneDrive included.
        if (Lage(pfad) != OrdnerLage.Normal) return true;
        var dieser = Vereinheitliche(pfad);
        // On Windows, a drive letter whose root does not exist also counts as unseen.
        return OperatingSystem.IsWindows() && dieser.Length >= 2 && char.IsLetter(dieser[0]) && dieser[1] == ':' &&
               !Directory.Exists(dieser[..2] + @"\");
    }

    /// <param name="warnung">true = der Nutzer muss vor dem Speichern noch hinschauen.</param>
    public static string? Hinweis(OrdnerLage lage, ZielArt art, bool arbeitsgruppe, out bool warnung)
    {
        warnung = false;
        if (lage == OrdnerLage.Normal) return null;
        var wo = lage switch
        {
            OrdnerLage.OneDrive => "im OneDrive",
            OrdnerLage.Benutzerordner => "in einem persönlichen Benutzerordner",
            _ => "auf einem Netzlaufwerk mit Laufwerksbuchstaben"
        };
        // In workgroup mode, OneDrive and user folders always warn.
        if (arbeitsgruppe && lage != OrdnerLage.Netzlaufwerk)
        {
            warnung = true;
            return "Dieser Ordner liegt " + wo + ". In der Arbeitsgruppe gilt er für alle PCs, die anderen PCs haben ihn aber nicht – dort scheitert das Ablegen. Bitte einen Ordner auf dem Server wählen (\\\\Server\\Freigabe\\…).";
        }

        if (arbeitsgruppe)
        {
            warnung = true;
            return "Dieser Ordner liegt auf einem Netzlaufwerk mit Laufwerksbuchstaben. In der Arbeitsgruppe gilt er für alle PCs; das klappt nur, wenn jeder PC dasselbe Laufwerk verbunden hat. Sicherer ist der Netzwerkpfad (\\\\Server\\Freigabe\\…).";
        }

        // Outside workgroup mode an archive warns for any non-Normal class.
        if (art == ZielArt.Archiv)
        {
            warnung = true;
            return "Das Archiv liegt " + wo +
                   ". Der Hintergrunddienst kommt dort nicht hin; die wöchentliche Archivprüfung übernimmt deshalb das Programm, solange es geöffnet ist oder im Infobereich läuft. Empfohlen ist ein Ordner auf dem Server (\\\\Server\\Freigabe\\…) oder unter C:\\BRARITO-ZUGFeRD.";
        }

        // In the remaining cases only OneDrive gets a plain note without warning, while a user
        // folder or network drive gets null.
        return lage == OrdnerLage.OneDrive
            ? "Dieser Ordner liegt im OneDrive. Das Ablegen klappt; liegt eine Rechnung dort nur online, braucht das erneute Erstellen derselben Rechnung eine Internetverbindung."
            : null;
    }

    /// <summary>
    /// Unset variables stay in the array as null, and Lage skips them.
    /// </summary>
    private static string[] OneDriveWurzeln() =>
    [
        Environment.GetEnvironmentVariable("OneDrive"), Environment.GetEnvironmentVariable("OneDriveCommercial"),
        Environment.GetEnvironmentVariable("OneDriveConsumer")
    ];

    /// <summary>
    ///     Der Ordner, der die Benutzerprofile enthält.
    /// </summary>
    private static string? BenutzerWurzel()
    {
        // Off Windows the root is null, which skips the user-folder check entirely.
        if (!OperatingSystem.IsWindows()) return null;
        var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // For example, C:\Users\Nutzer gives C:\Users.
        return string.IsNullOrWhiteSpace(profil) ? null : Path.GetDirectoryName(profil);
    }

    private static bool IstVerbundenesNetzlaufwerk(string laufwerk)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            return new DriveInfo(laufwerk).DriveType == DriveType.Network;
        }
        catch (ArgumentException)
        {
            // DriveInfo rejects an invalid drive name with ArgumentException, which is reported as
            // not a network drive.
            return false;
        }
    }

    /// <summary>
    /// Case is left unchanged, and the comparisons in Lage ignore it instead.
    /// </summary>
    private static string Vereinheitliche(string pfad) => pfad.Trim().Replace('/', '\\').TrimEnd('\\');

    /// <summary>
    /// The root must be non-empty and either equal the path or be followed by a backslash, so
    /// "C:\Users2" is not under "C:\Users".
    /// </summary>
    private static bool LiegtUnter(string pfad, string wurzel) =>
        wurzel.Length > 0 && (pfad.Equals(wurzel, StringComparison.OrdinalIgnoreCase) ||
                              pfad.StartsWith(wurzel + @"\", StringComparison.OrdinalIgnoreCase));
}
