using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Der bearbeitbare Tabellenstand für die Browser-Prüfung.
/// </summary>
/// <param name="Fehler">Vorlagenfehler; bei Anzeige einer fehlerhaften Vorlage (leer sonst).</param>
/// <param name="Ansicht">Die fertige Ansicht für die Browser-Vorlage.</param>
/// <param name="Stand">Aktualisierter Tabellenstand.</param>
public sealed record TabellenVorschau(
    string Fehler,
    PruefAnsicht Ansicht,
    TabellenStand Stand);

/// <summary>
/// Das Ergebnis einer Vorlagen-Bearbeitung im Browser.
/// </summary>
/// <param name="Fehler">Eine gefundene Vorlage, die das Programm nicht anwenden kann (leer sonst).</param>
/// <param name="Meldung">Eine Rückmeldung zum Erfolg (im Fehlerfall leer).</param>
/// <param name="Vorlage">Der gespeicherte Vorlagen-Inhalt (im Fehlerfall leer).</param>
/// <param name="VersionVorher">Die Vorlagenstands-Version, auf die der Vorlagen-Inhalt sich bezieht
/// (im Fehlerfall 0).</param>
/// <param name="PositionsAktionen">Die abgearbeiteten Tabellenzeilen nebst Aktion.</param>
/// <param name="PositionsWerte">Die aus den Tabellenzeilen zu lesenden Inhalte der Dokumentart.</param>
public sealed record VorlagenAenderung(
    string Fehler,
    string Meldung,
    string Vorlage,
    int VersionVorher,
    IReadOnlyList<PositionsKorrektur> PositionsAktionen,
    IReadOnlyList<PositionsWerte> PositionsWerte)
{
    /// <summary>Das Nacharbeits-Ergebnis der von der Änderung betroffenen übrigen Drucker-Gruppen.</summary>
    public NacharbeitErgebnis NeuGelesen { get; init; }

    /// <summary>Der Vorlagenstands-Nachweis des neu gelesenen Beleges.</summary>
    public int? VersionNachher { get; init; }

    /// <summary>Der Fehlschlag ohne aufbereitetes Ergebnis.</summary>
    public static VorlagenAenderung Fehlschlag(string fehler) => new(
        fehler,
        string.Empty,
        string.Empty,
        0,
        Array.Empty<PositionsKorrektur>(),
        Array.Empty<PositionsWerte>());
}
