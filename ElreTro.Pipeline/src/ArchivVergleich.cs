namespace ElreTro.Pipeline;

/// <summary>Ergebnis des Belegvergleichs: Eckdaten-Differenzen und XML-Diff des historischen und des neu erzeugten Belegs.</summary>
/// <param name="Eckdaten">Differenzen in den Eckdaten-Feldern (leer = deckungsgleich).</param>
/// <param name="XmlZeilen">Geordnete XML-Diff-Zeilen.</param>
/// <param name="XmlGleich">true, wenn die XMLs gleich waren.</param>
public sealed record ArchivVergleich(
    IReadOnlyList<(string Feld, string Historisch, string Neu)> Eckdaten,
    IReadOnlyList<string> XmlZeilen,
    bool XmlGleich)
{
    /// <summary>true bei völlig deckungsgleichen Eckdaten und XMLs.</summary>
    public bool Gleich => Eckdaten.Count == 0 && XmlGleich;
}
