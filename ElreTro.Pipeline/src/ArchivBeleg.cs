namespace ElreTro.Pipeline;

/// <summary>Ein Beleg im Archiv – alle Versionen zusammengefasst.</summary>
/// <param name="Belegart">Teil des Schlüssels — die gewählte Belegart.</param>
/// <param name="Beleg">Teil des Schlüssels — die normalisierte Nummer.</param>
/// <param name="Nummer">Anzeige-Form der Belegnummer.</param>
/// <param name="Kunde">Kundenname.</param>
/// <param name="Belegdatum">Belegdatum, <c>null</c> wenn unbekannt.</param>
/// <param name="Brutto">Brutto-Betrag.</param>
/// <param name="Version">Höchste Versionsnummer.</param>
/// <param name="Versionen">Die Fassungen des Belegs.</param>
/// <param name="FristEnde">Ende der Aufbewahrungsfrist.</param>
/// <param name="Status">Status des Belegs im Archiv.</param>
/// <param name="Vermerk">Vermerk zum Status.</param>
/// <param name="GeloeschtAm"><c>null</c> = nicht gelöscht, sonst Zeitpunkt der Löschung.</param>
public sealed record ArchivBeleg(
    string Belegart,
    string Beleg,
    string Nummer,
    string Kunde,
    DateTime? Belegdatum,
    decimal Brutto,
    int Version,
    IReadOnlyList<ArchivEintrag> Versionen,
    DateTime FristEnde,
    ArchivBelegStatus Status,
    string Vermerk,
    DateTimeOffset? GeloeschtAm)
{
    /// <summary>Schlüssel des Belegs.</summary>
    public string Schluessel => Belegarchiv.Schluessel(Belegart, Beleg);
}
