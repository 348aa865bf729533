using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>Was die Prüfansicht für die Sperrbereiche braucht.</summary>
public interface ISperrbereichQuelle
{
    /// <summary>Die Sperrbereiche im Muster der Position.</summary>
    IReadOnlyList<SperrBereich> Sperrbereiche(WartenderBeleg beleg) => [];

    /// <summary>Den markierten Bereich in das Muster der Position eintragen.</summary>
    VorlagenAenderung MerkeSperrbereich(WartenderBeleg beleg, int seite, double x1, double y1, double x2, double y2)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Den Bereich am Beleg ablegen.</summary>
    VorlagenAenderung SperrbereichAmBeleg(WartenderBeleg beleg, int seite, double x1, double y1, double x2, double y2)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Den eingetragenen Bereich am Beleg neu lesen.</summary>
    VorlagenAenderung SperrbereichWiederLesenAmBeleg(WartenderBeleg beleg, int nummer)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Einen eingetragenen Bereich aus dem Muster der Position löschen.</summary>
    VorlagenAenderung EntferneSperrbereich(WartenderBeleg beleg, int nummer)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");
}
