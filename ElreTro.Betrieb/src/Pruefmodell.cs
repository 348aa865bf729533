namespace ElreTro.Betrieb;

/// <summary>
/// Ein Feld der Prüfung im Browser, in der Sprache des Menschen.
/// </summary>
/// <param name="Schluessel">Ein unveränderlicher Schlüssel (z.B. Betrag).</param>
/// <param name="Bezeichnung">Die Bezeichnung im Browser.</param>
/// <param name="Wert">Der gelesene Belegwert.</param>
/// <param name="Ampel">Urteil.</param>
/// <param name="Hinweis">Der Hinweis zum Urteil.</param>
/// <param name="Stelle">Die Seite des Belegs und Geviert der Hervorhebung.</param>
/// <param name="Herkunft">Woher der Wert stammt (Beleg, Vorlage oder Lesepunkt).</param>
/// <param name="Bt">Querverweis auf das Regelwerk (z.B. <c>BT-110</c>), leer sonst.</param>
/// <param name="Quelle">Woher der geprüfte Wert stammt (z.B. <c>QRCode</c>), leer bei einem Belegwert.</param>
public sealed record PruefFeld(
    string Schluessel,
    string Bezeichnung,
    string Wert,
    Ampel Ampel,
    string Hinweis,
    Markierung Stelle,
    FeldHerkunft Herkunft = FeldHerkunft.Beleg,
    string Bt = "",
    string Quelle = "")
{
    /// <summary>Die antwortfähigen Deutungen, die es bei <see cref="Schluessel"/> gibt.</summary>
    public IReadOnlyList<FeldAntwort> Antworten { get; init; } = Array.Empty<FeldAntwort>();
}

/// <summary>Eine antwortfähige Deutung eines Felds im Browser.</summary>
/// <param name="Wert">Der rohe Wert.</param>
/// <param name="Anzeige">Der angezeigte Wert.</param>
/// <param name="Beschriftung">Die darüberstehende Erklärung.</param>
/// <param name="Stelle">Die Stelle im Beleg für die Markierung.</param>
/// <param name="IstGelesen"><c>true</c> bei einem gelesenen Feld.</param>
public sealed record FeldAntwort(
    string Wert,
    string Anzeige,
    string Beschriftung,
    Markierung Stelle,
    bool IstGelesen);
