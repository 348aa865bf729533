using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Der Programmstand für die Oberflächen: die laufende Version, der bereitliegende Stand, die
/// Schalter der Updatesuche und die Suche selbst – aufbereitet aus <see cref="SetupStand"/>,
/// <see cref="UpdateEinstellungen"/> und <see cref="OnlinePruefung"/>.
/// </summary>
public static class ProgrammStand
{
    /// <summary>Der Programmname mit dem laufenden Stand.</summary>
    public static string Anzeige() => ProgrammVersion.AnzeigeMitStand();

    /// <summary>Der bereitliegende Stand, sonst <c>null</c>.</summary>
    public static (string Version, System.DateOnly? Erstellt)? BereitStand(Arbeitsumgebung umgebung)
    {
        var stand = ProgrammVerteilung.BereitStand(umgebung);
        // Only version and date are passed on, so callers don't depend on the distribution record.
        return stand is null ? null : (stand.Version, stand.Erstellt);
    }

    public static string StandText(System.DateOnly datum) => ProgrammVersion.StandText(datum);

    public static string LetzterFehler() => ProgrammVerteilung.LetzterFehler();

    public static string StarteUpdate(string oberflaecheExe) => ProgrammVerteilung.StarteUpdate(oberflaecheExe);

    /// <summary>Ob gesucht wird und ob in der Testgruppe.</summary>
    public static (bool Aktiv, bool IstTestgruppe) UpdateSuche(Arbeitsumgebung umgebung)
    {
        var ziel = OnlineUpdate.LeseEinstellungen(umgebung);
        return (ziel.Aktiv, ziel.IstTestgruppe);
    }

    /// <summary>Die Schalter speichern; die Testgruppe setzt den Kanal.</summary>
    public static void SpeichereUpdateSuche(Arbeitsumgebung umgebung, bool aktiv, bool testgruppe)
    {
        // Settings are read first and only two fields changed, so other stored settings survive
        // the write.
        var ziel = OnlineUpdate.LeseEinstellungen(umgebung);
        ziel.Aktiv = aktiv;
        // Only the channel is written; IstTestgruppe is read back from the stored settings, so
        // "test" must be what marks the test group there.
        ziel.Kanal = testgruppe ? "test" : "alle";
        OnlineUpdate.SchreibeEinstellungen(umgebung, ziel);
    }

    public static string LetzteSucheText(Arbeitsumgebung umgebung)
    {
        var letzte = OnlineUpdate.LetztePruefung(umgebung);
        return letzte is null
            ? "Noch nicht gesucht. Der Hintergrunddienst sucht einmal am Tag."
            : $"Zuletzt gesucht am {letzte.ZeitUtc.ToLocalTime():dd.MM.yyyy 'um' HH:mm}: {letzte.Ergebnis}";
    }

    /// <summary>Die Version auf Major.Minor.Build gekürzt, ohne Zusatz hinter „+“.</summary>
    internal static string Kurz(string version)
    {
        // Build metadata after "+" is dropped; an unparsable version comes back trimmed but
        // otherwise unchanged.
        var kern = version.Split('+')[0].Trim();
        if (!System.Version.TryParse(kern, out var v)) return kern;
        // Build is -1 for a two-part version such as "2.1", so it is shown as "2.1.0".
        return $"{v.Major}.{v.Minor}.{System.Math.Max(v.Build, 0)}";
    }

    /// <summary>
    /// Eine Zeile neben dem Updateknopf: was bereitliegt, sonst das Ergebnis der letzten Suche.
    /// </summary>
    public static string UpdateKurzText(Arbeitsumgebung umgebung, string? eigeneVersion = null)
    {
        // A ready version takes priority over the last search result.
        if (BereitStand(umgebung) is var (version, _))
            return $"Version {Kurz(version)} liegt bereit.";
        var letzte = OnlineUpdate.LetztePruefung(umgebung);
        if (letzte is null)
            return "Noch nicht gesucht. Der Hintergrunddienst sucht einmal am Tag.";
        var wann = letzte.ZeitUtc.ToLocalTime().ToString("dd.MM.yyyy 'um' HH:mm");
        // After a failed search the error is shown, never the claim that the running version is
        // current.
        return letzte.Fehler
            ? $"Letzte Suche am {wann}: {letzte.Ergebnis}"
            : $"Version {Kurz(eigeneVersion ?? ProgrammVersion.Aktuell())} ist aktuell, zuletzt gesucht am {wann}.";
    }

    /// <summary>
    /// Eine Zeile, wenn ein Stand bereitliegt und der letzte Installationsversuch gescheitert ist;
    /// sonst <c>null</c>.
    /// </summary>
    public static string? GescheiterteInstallation(Arbeitsumgebung umgebung, string? programmOrdner = null)
    {
        // The line appears only while a version is still ready; once it is installed an old
        // failure stays hidden.
        if (BereitStand(umgebung) is null
            || ProgrammVerteilung.LetzteInstallation(programmOrdner) is not var (am, zustand) ||
            !zustand.StartsWith("Fehler", System.StringComparison.OrdinalIgnoreCase)) return null;
        return $"Letzter Installationsversuch am {am:dd.MM.yyyy 'um' HH:mm} gescheitert: "
            + zustand["Fehler".Length..].TrimStart(':', ' ');
    }

    /// <summary>
    /// Sofort nach einem neuen Stand suchen, danach abgleichen. Gemeldet wird das Ergebnis der
    /// letzten Prüfung, sonst das der Suche.
    /// </summary>
    public static string JetztSuchen(Arbeitsumgebung umgebung, System.IProgress<UpdateFortschritt>? fortschritt = null)
    {
        var ergebnis = OnlineUpdate.Suchen(umgebung, sofort: true, fortschritt: fortschritt) ?? string.Empty;
        // The comparison runs after the search so a version just downloaded can be counted as
        // ready.
        ProgrammVerteilung.Abgleichen(umgebung);
        // The result of the last stored check takes priority; the search's own text is used only
        // if no check was recorded.
        return OnlineUpdate.LetztePruefung(umgebung)?.Ergebnis ?? ergebnis;
    }
}
