namespace ElreTro.Betrieb;

/// <summary>Ein Einrichtungsschritt mit Ampel-Zustand (§8.5.1, Vorgabe „alle Schritte grün“).</summary>
public sealed record EinrichtungsSchritt(string Text, bool Erledigt, UebersichtZiel Ziel);

/// <summary>
/// Ein Hinweis im Praxisnachweis: steht entweder nach der Einrichtung als
/// Aufgabe (roter Punkt) oder als Info (roter Punkt ohne Aktionskachel) im Abschnitt Hinweise. Der
/// <paramref name="Layout"/> füttert das Layout-Bild im Hinweis-Popup.
/// </summary>
public sealed record UebersichtHinweis(
    string Text,
    UebersichtZiel Ziel,
    string? Firma = null,
    string Knopf = "Ansehen",
    bool NurInfo = false,
    IReadOnlyList<string>? Kunden = null,
    string? Layout = null);

/// <summary>
/// Der fertige Anzeigestand der Übersichtsseite: die Einrichtungsschritte mit Ampel plus die
/// automatisch erkannten Hinweise (fehlende Daten bzw. Praxisnachweis) und die kleine Tageszeile.
/// </summary>
public sealed record UebersichtStand(
    string EinrichtungsTitel,
    IReadOnlyList<EinrichtungsSchritt> Einrichtung,
    IReadOnlyList<UebersichtHinweis> Hinweise,
    int HeuteErstellt,
    int HeuteFehler,
    int HeuteVerworfen,
    string? EinrichtungFirma = null)
{
    /// <summary>„Einrichtung“ wird erst freigegeben, wenn alle Schritte grün sind.</summary>
    public bool EinrichtungFertig => Einrichtung.All(s => s.Erledigt);

    /// <summary>Die Hinweise mit Aktionskachel — die Aufgaben (roter Punkt mit Aktion).</summary>
    public IEnumerable<UebersichtHinweis> Aufgaben => Hinweise.Where(h => !h.NurInfo);

    /// <summary>Die reinen Infos (roter Punkt ohne Aktion).</summary>
    public IEnumerable<UebersichtHinweis> Infos => Hinweise.Where(h => h.NurInfo);
}
