using ElreTro.Pdf;

namespace ElreTro.Betrieb;

/// <summary>
/// Ein Klärpunkt der Checkliste (KonzeptZugferdUmsetzung: „KlaerPunkt: Schluessel,
/// Art (Muss/Pruefen/Frage/Hinweis), Titel, Satz, Bestätigung"). Art und Stufe sind
/// die zwei Inhalte eines Punkts: Die Stufe – Rot, Gelb oder Grün – steht voran
/// vor jedem Satz, unabhängig von der Art.
/// </summary>
public sealed record KlaerPunkt(
    /// <summary>Standardbezeichnung (StandardbezeichnungZuordnung), z.B. Rechenziel-Netto.</summary>
    string Schluessel,
    /// <summary>Was zu tun ist: Muss/Pruefen/Frage/Hinweis.</summary>
    KlaerArt Art,
    /// <summary>Zugferd oder Format - die getrennten Listen.</summary>
    KlaerAbschnitt Abschnitt,
    /// <summary>Die Stufe des Punkts; aus ihr ergibt sich die Ampelfarbe.</summary>
    KlaerStufe Stufe,
    string Titel,
    /// <summary>Leerer Satz ⇒ es braucht nur das Ticken. Ohne Ticken bleibt der Punkt
    /// zur Sicht liegen.</summary>
    string Satz
)
{
    /// <summary>Die fortlaufende Nummer des Punktes (1, 2, 3 ...), vom Prüfer vergeben.
    /// 0 = noch nicht vergeben.</summary>
    public int Nummer { get; init; }

    /// <summary>Der zugehörige Eintrag des Prüfers in der „Liste offener Punkte".
    /// Null ⇒ kein Punkt aus der Liste.</summary>
    public OffenerPunkt? Punkt { get; init; }

    /// <summary>Die Felder, die zu diesem Punkt gehören; leer = keine.</summary>
    public IReadOnlyList<PruefFeld> Felder { get; init; } = Array.Empty<PruefFeld>();

    /// <summary>Hinter welchem Halbweg die Rechnung gefunden wurde. 0 = nirgends gefunden –
    /// ein Befund des Gesamtablaufs selbst.</summary>
    public int Position { get; init; }

    /// <summary>Wie die Eingabe angefragt wird: <c>null</c> = Aufzählungstext.</summary>
    public EingabeAnfrage? Eingabe { get; init; }

    /// <summary>Wie genau die Person am Rechner antworten kann.</summary>
    public AngabenAngebot Angabe { get; init; }

    /// <summary>
    /// Ob der Punkt eine Eingabe benötigt, die das Werkzeug nicht aus der Rechnung
    /// herleiten kann; beim Ticken solcher Punkte fragt das Fenster danach.
    /// </summary>
    public bool Bestaetigbar { get; init; }

    /// <summary>Offen ist ein Punkt, solange seine Stufe nicht
    /// <see cref="KlaerStufe.Freiwillig"/> ist.</summary>
    public bool Offen => Stufe != KlaerStufe.Freiwillig;

    /// <summary>Ampelfarbe aus Stufe: Muss wird Rot, Pruefen wird Gelb, alles andere Grün.</summary>
    public Ampel Ampel => Stufe == KlaerStufe.Muss ? Ampel.Rot
        : (Stufe == KlaerStufe.Pruefen ? Ampel.Gelb : Ampel.Gruen);

    /// <summary>Anzeigezeile: der Titel, der Satz, oder beide mit Gedankenstrich, wenn der
    /// Satz nicht schon mit dem Titel beginnt.</summary>
    public string Zeile => Satz.Length == 0 ? Titel
        : (Satz.StartsWith(Titel, StringComparison.Ordinal) ? Satz : $"{Titel} – {Satz}");
}
