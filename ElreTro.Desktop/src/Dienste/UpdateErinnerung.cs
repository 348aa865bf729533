using ElreTro.Core;

namespace ElreTro.Desktop.Dienste;

/// <summary>
///     Wann die Erinnerung an ein Update fällig ist: für eine neue Version sofort, für dieselbe erst nach
///     <see cref="Abstand" />.
/// </summary>
public static class UpdateErinnerung
{
    public static readonly System.TimeSpan Abstand = System.TimeSpan.FromDays(3);

    public static bool Faellig(Arbeitsumgebung umgebung, string version, System.DateTime jetzt)
    {
        // An empty or null version never triggers a reminder.
        if (string.IsNullOrEmpty(version))
        {
            return false;
        }

        var einst = OberflaechenEinstellungen.Lade(umgebung);
        // Quiet only for the same version within three days of the last notice; a timestamp in the
        // future, such as after a clock change, makes it due again.
        return !(string.Equals(einst.UpdateHinweisVersion, version, System.StringComparison.Ordinal) &&
                 einst.UpdateHinweisZuletzt is { } zuletzt &&
                 jetzt - zuletzt < Abstand &&
                 zuletzt <= jetzt);
    }

    public static void Gezeigt(Arbeitsumgebung umgebung, string version, System.DateTime jetzt)
    {
        var einst = OberflaechenEinstellungen.Lade(umgebung);
        // Overwriting the version resets the interval, so a different version is always due at
        // once.
        einst.UpdateHinweisVersion = version;
        einst.UpdateHinweisZuletzt = jetzt;
        einst.Speichere(umgebung);
    }
}
