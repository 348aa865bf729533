namespace ElreTro.Extraction;

using System.Collections.Generic;
using ElreTro.Core;

/// <summary>Eine einzelne Nachfrage ans Büro: „Steht hier wirklich ‚...‘?"</summary>
public sealed class KonfidenzNachfrage(
    RegionRolle rolle,
    string bezeichnung,
    string bt,
    string wert,
    double konfidenz,
    string meldung,
    int seite = 1,
    double x = 0,
    double y = 0,
    string? pdfPfad = null,
    bool istAbgeleitet = false)
{
    /// <summary>
    /// Der stets gleich formulierte Hinweis der Rückfrage, wenn keine individuelle Begründung
    /// (<see cref="Grund"/>) vorliegt.
    /// </summary>
    public const string Hinweis = "nicht ganz sicher gelesen – bitte prüfen";

    public RegionRolle Rolle { get; } = rolle;
    public string Bezeichnung { get; } = bezeichnung;
    public string Bt { get; } = bt;
    public string Wert { get; } = wert;
    public double Konfidenz { get; } = konfidenz;
    /// <summary>
    /// Meldung is the full prepared message text, while Frage is the short question for office
    /// staff.
    /// </summary>
    public string Meldung { get; } = meldung;

    /// <summary>
    /// Die Rückfrage: die individuelle Begründung, wenn vorhanden, sonst der stets gleiche
    /// <see cref="Hinweis"/>.
    /// </summary>
    public string Frage => Grund.Length > 0 ? Grund : Hinweis;
    /// <summary>
    /// Page defaults to 1 and position to 0/0 when not given; init lets an object initializer
    /// override them after construction.
    /// </summary>
    public int Seite { get; init; } = seite;
    public double X { get; init; } = x;
    public double Y { get; init; } = y;
    /// <summary>
    /// A null path is stored as an empty string, so readers of PdfPfad never get null.
    /// </summary>
    public string PdfPfad { get; init; } = pdfPfad ?? string.Empty;

    /// <summary>
    /// Die Erklärung „Wieso gerade diese?" in der Sprache des Büros,
    /// z. B. „Ich habe die Überschrift Gutschrift nicht sicher erkannt.". Wird beim Erfassen
    /// gesetzt; bleibt leer, wenn kein Grund ableitbar ist.
    /// </summary>
    public string Grund { get; init; } = string.Empty;

    /// <summary>
    /// Alle plausiblen Kandidaten der Maschine für diesen Kopfwert zur Auswahl.
    /// Leer, wenn es keine abweichenden Kandidaten gibt.
    /// </summary>
    public IReadOnlyList<WertKandidat> Kandidaten { get; init; } = [];

    /// <summary>
    /// Wurde der Wert nur <b>aus anderen Feldern abgeleitet</b> statt direkt gelesen?
    /// </summary>
    public bool IstAbgeleitet { get; init; } = istAbgeleitet;
}
