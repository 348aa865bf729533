using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Eine Angabe, die der Eingangsordner sich merkt: zeigt man ihm einmal, was zu ihr gehört, nimmt er den
/// nächsten Beleg desselben Aufbaus wieder selbst. Zwei Arten – der Wortmarker und die Stelle.</summary>
public sealed record AblageEintrag(
    string Schluessel, AblageArt Art, string Text, string? Feld, string? Wert, Markierung Stelle,
    BedeutungsVorschlag? Wort = null, BelegRegel? Regel = null,
    AngabenZuordnung? Angabe = null)
{
    /// <summary>Ob die Angabe für die ganze Firma empfehlenswert ist: ein Wortmarker immer, eine Stelle nur, wenn
    /// auch andere Layouts sie richtig allein ergänzen.</summary>
    public bool FirmenweitMoeglich => Art == AblageArt.Wort || Angabe?.AndereLayouts is { Count: > 0 };
}

/// <summary>Was der Abgleich mit den früheren Belegen der Ablage ergab.</summary>
public sealed record AblageAbgleich(
    int Geprueft, IReadOnlyList<GegentestAbweichung> Anders, string? Fehler = null, string? OhneVergleich = null)
{
    /// <summary>Ein Abgleich, der nicht möglich war, mit seinem Grund.</summary>
    public static AblageAbgleich Unmoeglich(string grund) => new(0, Array.Empty<GegentestAbweichung>(), grund);

    /// <summary>
    /// A comparison counts as possible only while no error reason is set; Unmoeglich always sets
    /// one, so it never reports as possible even when the grund string is empty.
    /// </summary>
    public bool Moeglich => Fehler is null;

    /// <summary>
    /// Count of compared earlier documents that matched; stays at zero for an impossible
    /// comparison, since Unmoeglich passes zero checked and an empty list.
    /// </summary>
    public int Gleich => Geprueft - Anders.Count;

    /// <summary>Der Satz für die Anzeige.</summary>
    public string Text => Fehler ?? (Geprueft == 0
        ? OhneVergleich ?? "Noch keine früheren Belege zum Vergleichen."
        : Anders.Count == 0
            ? $"Frühere Belege: {Geprueft} gleich."
            : $"Frühere Belege: {Gleich} gleich, {Anders.Count} anders.");
}
