using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Was die Prüfansicht vom Betrieb braucht: den Stand, die Unterschriften, die Nacharbeit.</summary>
public interface IPruefQuelle : IBezahlCodeQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>Die Arbeitsumgebung des Betriebs.</summary>
    Arbeitsumgebung Umgebung { get; }

    /// <summary>Was das Programm über den Beleg sagt.</summary>
    PruefAnsicht Erzeuge(WartenderBeleg beleg);

    /// <summary>Das Prüfbild zu einer Seite, als PNG auf der Platte.</summary>
    string? Seitenbild(WartenderBeleg beleg, int seite, int dpi = 200);

    /// <summary>Übernimmt den Vorschlag oder weist die Datei ab.</summary>
    NacharbeitErgebnis Fuehre(WartenderBeleg beleg, BelegAktion aktion);

    /// <summary>Wie <see cref="Fuehre"/>, liest die Datei aber nicht neu – die Einträge stehen schon im
    /// Korrekturstand.</summary>
    NacharbeitErgebnis FuehreOhneErstellen(WartenderBeleg beleg, BelegAktion aktion);

    /// <summary>Übernimmt die bestätigten Herkunftsfelder des Nachbaus in den Stand.</summary>
    EingabeErgebnis Ergaenze(WartenderBeleg beleg, IReadOnlyDictionary<string, string> eingaben);

    /// <summary>Das E-Rechnungs-Dokument als XML, eingerückt.</summary>
    string? XmlVorschau(WartenderBeleg beleg);

    /// <summary>Die Stelle klären, die der Klick trifft. <c>null</c>, wo sich dort nichts klären lässt.</summary>
    KlickAuswahl? TextAn(WartenderBeleg beleg, string feld, int seite, double x, double y);

    /// <summary>Die geklärte Stelle an den Beleg geben.</summary>
    string Zeige(WartenderBeleg beleg, KlickAuswahl auswahl, string wert);

    /// <summary>Was mit einer Position geschieht – bestätigt den Fund.</summary>
    string? SetzePositionsAktion(WartenderBeleg beleg, int nummer, PositionsKorrekturAktion aktion);

    /// <summary>Nimmt die Bestätigung einer Position zurück.</summary>
    void NimmPositionsAktionZurueck(WartenderBeleg beleg, int nummer);

    /// <summary>Was das Prüffenster für die Position geändert hat – Bezeichnung, Menge, Einzelpreis.</summary>
    string? SetzePositionsWerte(WartenderBeleg beleg, int nummer, string? bezeichnung, string? beschreibung, string? menge, string? betrag);

    /// <summary>Nimmt die geänderten Werte einer Position zurück.</summary>
    void NimmPositionsWerteZurueck(WartenderBeleg beleg, int nummer);

    /// <summary>Setzt einen einzelnen Kopffeld-Wert direkt im Stand – z. B. das festgelegte Land.</summary>
    string? SetzeFeldWert(WartenderBeleg beleg, string feld, string wert);


    /// <summary>Übernimmt den Beleg ohne Positionen.</summary>
    string? UebernimmOhnePositionen(WartenderBeleg beleg);

    /// <summary>Bestätigt, dass der Beleg den Wert des Kopffelds nicht nennt.</summary>
    string? MarkiereFehlt(WartenderBeleg beleg, string feld);

    /// <summary>Die passende Vorlagen-Regel zur ausgewählten Stelle und ihrem Wert.</summary>
    VorlagenVorschlag? SchlageRegelVor(WartenderBeleg beleg, KlickAuswahl auswahl, string wert);

    /// <summary>Übernimmt den Vorschlag in die Vorlage.</summary>
    string? UebernimmRegel(WartenderBeleg beleg, VorlagenVorschlag vorschlag);

    /// <summary>Die Tabelle zum Belegmuster.</summary>
    TabellenStand Tabelle(WartenderBeleg beleg);

    /// <summary>Den Tabellenanfang und das Tabellenende eintragen.</summary>
    VorlagenAenderung MarkiereTabelle(WartenderBeleg beleg, int kopfSeite, double kopfY,
        int endeSeite, double endeY);

    /// <summary>Eine Spalte auf ihre Stelle setzen.</summary>
    VorlagenAenderung SetzeSpalte(WartenderBeleg beleg, string spalte, int seite, double x, double y);

    /// <summary>Eine Spalte aus dem Muster der Position löschen.</summary>
    VorlagenAenderung EntferneSpalte(WartenderBeleg beleg, string spalte);

    /// <summary>Eine der Änderungen von der Platte nehmen.</summary>
    string? NimmZurueck(WartenderBeleg beleg, VorlagenAenderung aenderung);

    /// <summary>
    /// The default is an empty state string; implementations that track state override it.
    /// </summary>
    string Stand(WartenderBeleg beleg) => string.Empty;

    /// <summary>
    /// The default returns null, so callers must accept a missing seal.
    /// </summary>
    string? Siegel(WartenderBeleg beleg) => null;

    /// <summary>
    /// The default resolves no frame, so the frame fallback in TextDerStelle returns the centre
    /// result unchanged.
    /// </summary>
    KlickAuswahl? TextIn(WartenderBeleg beleg, string feld, int seite, double x1, double y1, double x2, double y2) => null;

    /// <summary>Klärt zuerst die Mitte der Stelle; passt der Wert dort nicht, den ganzen Rahmen.</summary>
    KlickAuswahl? TextDerStelle(WartenderBeleg beleg, string feld, Markierung stelle, string wert)
    {
        // The centre of the marked frame is tried first; with X=100, Breite=40 the click lands at
        // x=120.
        var auswahl = TextAn(beleg, feld, stelle.Seite, stelle.X + stelle.Breite / 2d, stelle.Y + stelle.Hoehe / 2d);
        // The centre hit is kept only when the value check on it returns null, meaning the
        // proposed value agrees with the given one.
        if (auswahl is not null && KlickKorrektur.PruefeWert(auswahl, KlickKorrektur.StimmtWert(auswahl, wert)) is null)
            return auswahl;
        // When the frame cannot be resolved, the centre result is returned even if its value did
        // not match, and it may itself be null.
        return TextIn(beleg, feld, stelle.Seite, stelle.X, stelle.Y, stelle.X + stelle.Breite, stelle.Y + stelle.Hoehe) ?? auswahl;
    }

    /// <summary>Nimmt Aktion und Werte einer Position zurück.</summary>
    void NimmPositionGanzZurueck(WartenderBeleg beleg, int nummer)
    {
        // The action is reverted before the values; both calls always run, and the second does not
        // depend on the first.
        NimmPositionsAktionZurueck(beleg, nummer);
        NimmPositionsWerteZurueck(beleg, nummer);
    }

    /// <summary>
    /// The default and the members below it answer with the "Nicht möglich." message instead of
    /// throwing; a non-null string signals refusal.
    /// </summary>
    string? BestaetigeUnbelegt(WartenderBeleg beleg, PruefFeld feld) => "Nicht möglich.";

    string? WendePositionsAenderung(WartenderBeleg beleg, PositionsAenderung aenderung) => "Nicht möglich.";

    string? TeilePosition(WartenderBeleg beleg, string id, PositionsTeilung art, string wert) => "Nicht möglich.";

    string? FuehrePositionenZusammen(WartenderBeleg beleg, string id, string naechsteId) => "Nicht möglich.";

    string? NimmZurPosition(WartenderBeleg beleg, IReadOnlyCollection<string> ids, string zuId, bool vorn) => "Nicht möglich.";

    string? LassePositionenWeg(WartenderBeleg beleg, IReadOnlyCollection<string> ids) => "Nicht möglich.";

    string? LegePositionAn(WartenderBeleg beleg, string id, NeuePositionArt art) => "Nicht möglich.";

    VorlagenAenderung MerkeTextZurPositionDarunter(WartenderBeleg beleg) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    VorlagenAenderung TextZurPositionDarunterAmBeleg(WartenderBeleg beleg) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    string? VerschiebePosition(WartenderBeleg beleg, string id, string nachId) => "Nicht möglich.";

    /// <summary>
    /// The default proposes no position from a frame.
    /// </summary>
    PositionsVorschlag? PositionAusRahmen(WartenderBeleg beleg, int seite, double x1, double y1, double x2, double y2) => null;

    string? UebernimmUebergangene(WartenderBeleg beleg, int seite, double y) => "Nicht möglich.";

    string? NimmUebergangeneZurPosition(WartenderBeleg beleg, int seite, double y, bool darunter) => "Nicht möglich.";

    string? SetzePositionsFelder(WartenderBeleg beleg, string id, IReadOnlyDictionary<string, string> felder) => "Nicht möglich.";

    string? SetzeSteuersatzFuerPositionen(WartenderBeleg beleg, IReadOnlyCollection<string> ids, string satz) => "Nicht möglich.";

    /// <summary>
    /// The default ignores the request, so reverting a change is a silent no-op where unsupported.
    /// </summary>
    void NimmPositionsAenderungZurueck(WartenderBeleg beleg, string nr) { }

    VorlagenAenderung UebernimmLangtextRegel(WartenderBeleg beleg, IReadOnlyList<string> anfaenge) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    VorlagenAenderung LangtextRegelAmBeleg(WartenderBeleg beleg, IReadOnlyList<string> anfaenge) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    string? SetzeLangtext(WartenderBeleg beleg, int nummer, string langtext) => "Nicht möglich.";

    /// <summary>
    /// The default comparison reports zero matches with an empty list.
    /// </summary>
    AblageAbgleich VergleicheTabelle(WartenderBeleg beleg, TabellenEntwurf entwurf) => new AblageAbgleich(0, [], null, null);

    TabellenVorschau VorschauTabelle(WartenderBeleg beleg, TabellenEntwurf entwurf) => new TabellenVorschau("Vorschau nicht verfügbar.", null, null);

    /// <summary>
    /// Table operations report "Nicht verfügbar." rather than "Nicht möglich.", so callers that
    /// match on the message text see two different refusals.
    /// </summary>
    VorlagenAenderung UebernimmTabelle(WartenderBeleg beleg, TabellenEntwurf entwurf) => VorlagenAenderung.Fehlschlag("Nicht verfügbar.");

    VorlagenAenderung UebernimmTabelleAmBeleg(WartenderBeleg beleg, TabellenEntwurf entwurf) => VorlagenAenderung.Fehlschlag("Nicht verfügbar.");

    /// <summary>Setzt das Layout auf die genannte Version zurück.</summary>
    (string?, int?) SetzeLayoutZurueck(WartenderBeleg beleg, string layout, int version, int? erwartet)
        => (NimmZurueck(beleg, new VorlagenAenderung(null, string.Empty, layout, version, [], [])), null);

    /// <summary>
    /// The default returns null, so no layout version is known and version checks cannot be made.
    /// </summary>
    int? LayoutVersion(WartenderBeleg beleg, string layout) => null;

    /// <summary>
    /// Without an override there is no correction state and setting one is discarded, so
    /// FuehreOhneErstellen has nothing to read from.
    /// </summary>
    BelegStand? KorrekturStand(WartenderBeleg beleg) => null;

    void SetzeKorrekturStand(WartenderBeleg beleg, BelegStand stand) { }

    (string Layout, int Version)? LayoutStand(WartenderBeleg beleg) => null;

    (string Layout, int Version)? LayoutStand(WartenderBeleg beleg, string layout) => null;

    /// <summary>
    /// The default returns a list holding one message; an empty list is the only result without
    /// messages.
    /// </summary>
    IReadOnlyList<string> SpeichereBeimKunden(WartenderBeleg beleg, string feld, string wert) => ["Nicht möglich."];

    string? UebernimmBedeutung(WartenderBeleg beleg, BedeutungsVorschlag vorschlag, string vorlage) => "Nicht möglich.";

    AblageAbgleich GleicheAb(WartenderBeleg beleg, AblageEintrag eintrag) => AblageAbgleich.Unmoeglich("Nicht möglich.");

    string? MerkeFuersLayout(WartenderBeleg beleg, AblageEintrag eintrag, string layout, bool firmenweit) => "Nicht möglich.";

    /// <summary>
    /// The default stores nothing, so AmpelFuerListe falls back to the preliminary light from the
    /// hold.
    /// </summary>
    void MerkeListenAmpel(WartenderBeleg beleg, Ampel ampel, string stand) { }

    /// <summary>Die gemerkte Ampel zum Beleg, sonst die vorläufige Ampel aus dem Halt.</summary>
    Ampel AmpelFuerListe(WartenderBeleg beleg) => ListenAmpel.Lies(beleg.PdfPfad) ?? PruefBewertung.VorabAmpel(beleg.Halt);

    /// <summary>
    /// The default activates the standard label lexicon; the caller disposes the result to end its
    /// scope.
    /// </summary>
    IDisposable Woerterbuch(WartenderBeleg beleg) => LabelLexikon.Standard().Gilt();
}
