using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Was die Untersichten des Prüffensters (Bezahl-Code, gedruckte Spalten, Layoutwerkzeuge, Sperrbereiche,
/// Steuer und Summen, Zu klären) vom Prüffenster brauchen; umgesetzt von <c>PruefViewModel.Koordinator</c>.
/// </summary>
public interface IPruefKoordinator
{
    WartenderBeleg Beleg { get; }
    PruefAnsicht Ansicht { get; }
    int Seite { get; set; }
    double SeitenHoehe { get; }
    bool LayoutBearbeiten { get; }
    bool BestehendesLayout { get; }
    TabellenGriff? AktiverGriff { get; set; }
    TabellenEntwurf? Entwurf { get; }
    /// <summary>
    /// Write-only: the sub-views hand over a hint, and nothing on this interface reads it back.
    /// </summary>
    string? SpaltenHinweis { set; }
    bool HatSteuerkennzeichenSpalte { get; }
    decimal? HaeufigsterSatz { get; }
    IEnumerable<(string Schluessel, Markierung Stelle)> FeldStellen { get; }
    IEnumerable<Markierung> PositionsStellen { get; }
    bool Laeuft { get; }
    bool Laedt { get; }
    bool Sofort { get; }
    bool VorschauAktiv { get; }
    bool IstLayoutModus { get; }
    bool HatFelder { get; }
    bool FeldOffen { get; }
    string? AuswahlSchluessel { get; }
    string AuswahlWert { get; }
    int AuswahlNummer { get; }

    /// <summary>
    /// Whatever arbeit returns is handed to danach as its argument.
    /// </summary>
    void Starte<T>(Func<T> arbeit, Action<T> danach);
    bool FragtWegenTabellenAenderung();
    void LadeNeu(string meldung);
    /// <summary>
    /// Without fehler the text is shown as a normal message, not as an error.
    /// </summary>
    void ZeigeMeldung(string text, bool fehler = false);
    void LeereMeldung();
    void WendeLayoutRegelAn(VorlagenAenderung aenderung);
    void MerkeLayoutAenderung(VorlagenAenderung aenderung);
    void Protokolliere(string text);
    void ZeichneNeu();
    void ZeichneListeNeu();
    void SichtGewechselt(int seite);
    void BeendeAndereRahmen();
    void BeendeSummenZeigen();
    void MeldeAbhaengige();
    void MeldeBearbeitung();
    void ZeigeVorschau(TabellenEntwurf entwurf, TabellenVorschau? fertig = null, bool angeboten = false);
    void OeffneTabelleZumRahmen(Action<bool> danach);
    void MerkeRueckschritt(Action zurueck);
    void AktualisiereWerkzeuge();
    void LeereAntwortVorschau();
    void PunktGewechselt();
}

/// <summary>Eine Seite, die den Wechsel der gewählten Firma erfährt.</summary>
public interface IFirmenSeite
{
    /// <summary>
    /// firma is nullable, so an implementer must also accept no company at all.
    /// </summary>
    void FirmaGewechselt(ProfilDatei? firma);
}
