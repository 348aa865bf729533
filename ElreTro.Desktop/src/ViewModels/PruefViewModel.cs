/*
 * Keeps a bindable list of the entries held by _ablage and compares each entry with the current
 * document in the background. It stores chosen entries for a layout and turns the results into
 * message text. It also keeps a change history: _schritte holds recorded steps and _wiederher
 * holds steps set aside, and recording any new step empties _wiederher. A step carries a
 * difference between two document states and/or per-template layout parts, and SchrittText builds
 * its display text from them. BaueAblage rebuilds the list and starts the comparisons;
 * MerkeLayoutAenderung and SchliesseSchritt feed the history and rebuild the change rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElreTro.Betrieb;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Incremented by each StarteAbgleiche run that has entries to compare; a finished run applies
    /// its results only if no later run has started.
    /// </summary>
    private int _ablageLauf;
    /// <summary>
    /// Step still being built; while set, MerkeLayoutAenderung adds layout parts to it instead of
    /// creating a new step, and leaves rebuilding the change rows to whoever closes it.
    /// </summary>
    private VerlaufSchritt? _offenerSchritt;
    private bool _naechsteOhneVerlauf;
    /// <summary>
    /// Reset to null together with the history in LeereVerlauf.
    /// </summary>
    private IReadOnlyList<BelegAenderung>? _anfangsAenderungen;
    /// <summary>
    /// Set by StandVon when the service returns no correction state for a document, and reset by
    /// LeereVerlauf.
    /// </summary>
    private bool _ohneVerlauf;
    public const string NichtsDavonText = "Nichts davon";

    private int _reiter;
    private string? _xml;
    private Befehl? _xmlBefehl;
    private Befehl? _datenBefehl;
    private Befehl? _nachbauBefehl;
    private (string Meldung, string Sammlung)? _xmlPruefung;

    public const string GutschriftMinusHinweis = "Gutschrift: Die Beträge stehen hier wie in der E-Rechnung ohne Minus (gedruckt mit Minus) – das ist so vorgeschrieben.";

    private WartenderBeleg? _ersatzBeleg;
    private Action? _vorErsatz;
    private bool _klickOben;
    private bool _gespeichert;
    private string? _eingabenFuer;
    private bool _eingabenGespeichert;
    private int _lauf;
    private bool _rueckgaengig;

    private TabellenEntwurf? _gezeigterEntwurf;
    private Befehl? _layoutBearbeitenBefehl;
    private AblageAbgleich? _bearbeitungVergleich;
    private int _bearbeitungVergleichLauf;

    private bool _meldungIstErfolg;
    private int _erfolgNummer;
    private Befehl? _fertigOeffnenBefehl;
    private Befehl? _fertigOrdnerBefehl;
    private Befehl? _fertigSchliessenBefehl;

    public const string LegendeGruen = "Grün: steht so im Beleg.";
    public const string LegendeGelb = "Gelb: bitte ansehen und bestätigen. Erst dann wird „E-Rechnung erstellen“ grün.";
    public const string LegendeRot = "Rot: es fehlt etwas oder etwas geht nicht auf. Erstellen ist gesperrt, bis es geklärt ist.";
    public const string LegendeGrau = "Grau: aus Kunden, aus Ihren Firmenangaben oder berechnet.";

    private bool? _seitenbreite;
    private bool? _miniaturenOffen;
    private bool? _zweiSeiten;
    private Befehl? _ganzeSeiteBefehl;
    private Befehl? _seitenbreiteBefehl;
    private Befehl? _zweiSeitenBefehl;

    private const double SpaltenMitPreis = 380 + 62;
    private const double BezeichnungMindestens = 120;
    public const double PfeilZone = 70;
    private bool _pfeilLinks;
    private bool _pfeilRechts;
    private bool _feldOffen;
    private Befehl<object?>? _bearbeitenBefehl;
    private Befehl? _imBelegZeigenBefehl;

    public const string BelegLegende = "Grün: steht so im Beleg · Gelb: bitte ansehen · Rot: fehlt oder geht nicht auf · Grau (rechts, ohne Rahmen): aus Kunden, Firma oder berechnet – Klick auf eine Markierung wählt den Wert aus und zeigt ihn rechts · Mausrad: blättern · Strg + Mausrad: zoomen";
    public const string TabellenLegende = "Layout bearbeiten – oben links umschalten: „Spalten“ = farbigen Balken über einer Spalte anklicken (Bedeutung wählen), ▼ bzw. gestrichelte Grenze ziehen, „Anfang“/„Ende“ ziehen oder anklicken · „Positionen“ = Griffe oben/unten an einer Klammer ziehen (wo eine Position beginnt bzw. endet), Rahmen um eine Position = Muster für alle, Klick auf eine Zeile = mehr. Rechts stehen sofort die gelesenen Positionen.";
    public const string Gruen = "#2E9E44";
    public const string Gelb = "#D6A300";
    public const string Rot = "#D64545";
    public const string Blau = "#3B82F6";
    public const string Grau = "#9CA3AF";

    private readonly IPruefQuelle _dienst;
    private Befehl? _naechsterPunktBefehl;
    private Func<IReadOnlyList<WartenderBeleg>>? _belegliste;
    public const string OhneTabelleFrage = "Keine Positionstabelle gefunden – hat dieser Beleg eine Positionstabelle?";
    public const string OhneTabelleNein = "Nein, als eine Position";
    public const string OhneTabelleJa = "Ja, Tabelle markieren";
    internal const double PunktSchild = 10;

    private PruefAnsicht _ansicht;
    private FeldZeile? _auswahl;
    private PositionsZeileAnzeige? _positionsAuswahl;
    private object? _hover;
    private AktionsAngebot? _offeneBestaetigung;
    private bool _meldungIstFehler;
    private bool _laeuft;
    /// <summary>
    /// When true, StarteAbgleiche runs its comparisons on the calling thread instead of through
    /// Task.Run.
    /// </summary>
    private readonly bool _sofort;
    private bool _laedt;
    private int _ladeLauf;
    private Befehl? _beimKundenSpeichernBefehl;
    private string? _hakenFuer;
    private bool _kopfVerglichen;
    private bool _positionenVerglichen;
    private string? _kopfStand;
    private string? _positionenStand;
    private string? _hakenMitSchritt;
    private KlickAuswahl? _gezeigt;
    private EingabeZeile? _eingabeZiel;
    private Markierung? _antwortVorschau;
    private Befehl? _stimmtBefehl;
    private PositionsZeileAnzeige? _positionBearbeiten;
    private (string Artikel, string Menge, string Gesamt, string Einheit, string Einzel, string Rabatt, string Datum) _pwStart;
    private int _pwSteuerartStart;
    private FeldZeile? _feldBearbeiten;
    internal const string TabelleLiestAndersText = "Tabelle für diesen Beleg übernommen – sie liest jetzt anders als gezeigt. Bitte ansehen, bevor Sie weitermachen.";

    public const string LesartenTitel = "So könnte die Tabelle gelesen werden:";
    private int _lesartenLauf;
    private PruefAnsicht? _lesartenFuer;
    private bool _weitereVorschlaegeOffen;
    private Befehl? _weitereVorschlaegeBefehl;

    private PositionsZeileAnzeige? _markAnker;
    private Befehl<string?>? _markierteSatzBefehl;
    private Befehl? _markierungAufhebenBefehl;
    private Befehl? _alleMarkierenBefehl;
    private Befehl? _markierteWegBefehl;
    private Befehl? _markierteDarueberBefehl;
    private Befehl? _markierteEinheitBefehl;
    private Befehl? _markierteRabattBefehl;

    private Befehl? _werteLinseBefehl;
    private Befehl? _tabellenLinseBefehl;
    private Befehl? _bezahlCodeLinseBefehl;
    private Befehl? _linsenMerkenBefehl;
    private Befehl? _linsenVerwerfenBefehl;
    private Befehl? _linsenWeiterBefehl;
    private Befehl? _ablageUmschaltenBefehl;
    private Befehl? _tabellenEintragVerwerfenBefehl;
    private Befehl? _untenRueckgaengigBefehl;
    private bool _linsenFrage;
    internal const string UebernehmenText = "Übernehmen";
    private bool _vorschauAngeboten;
    private bool _ablageOffen;

    private Action? _nachArbeit;
    private AktionsAngebot? _arbeitsFrage;
    private Action? _arbeitsWeiter;
    private PositionsZeileAnzeige? _teilenZeile;
    private int _teilenArt;
    private Befehl? _teilenBefehl;
    private Befehl? _teilenAbbrechenBefehl;
    private bool _mehrOffen;
    private bool _betragVonHand;
    private bool _kartePflegt;
    private bool _rechnet;
    public const string Trenner = "-";
    private Befehl<PositionsZeileAnzeige>? _fuegeEinVorBefehl;
    private int _pwSteuerart;

    private (PruefAnsicht Stand, string Nummer)? _siegel;

    public const string FremdFrageText = "Das sieht nach einer Rechnung an Ihre Firma aus, nicht nach einer eigenen. Daraus wird keine E-Rechnung.";
    public const string EigeneFrageTitel = "Ist das Ihre Rechnung?";
    public const string PositionenBittePruefenText = "Positionen bitte prüfen";
    public const string SummenproblemText = "Positionen und Summe passen nicht zusammen – bitte unter „Layout bearbeiten“ prüfen";
    public const string ProgrammfehlerText = "Technischer Fehler – Ursache beheben, dann erneut erstellen";
    public const string NichtLesbarText = "Layout nicht lesbar · bitte im Beleg einen Rahmen um die Positionstabelle ziehen";

    private string? _tabelleGeoeffnetFuer;
    private (string Text, Ampel Farbe, string Hinweis)? _listenAmpel;
    private Befehl? _behebungBefehl;
    private AktionsAngebot? _behebungFrage;
    public const string TabellenFarbe = "#8B5CF6";
    private const string Aktiv = "#F97316";
    private const string GasseGelb = "#EAB308";
    internal const string Warnrot = "#DC2626";
    private const string Langtextblau = "#0284C7";
    public const double GriffAbstand = 4;
    private const double KopfHoehe = 8;
    private const double KopfBalken = 4;
    private const double MinAbschnitt = 8;

    private TabellenStand? _tabelle;
    private TabellenGriff _aktiverGriff;
    private string? _hervorgehobeneSpalte;
    private TabellenEntwurf? _entwurf;
    private bool _vorschauAktiv;
    private bool _aufziehen;
    private bool _umrahmen;
    private MusterRahmen? _musterRahmen;
    private SpaltenZeile? _gezeigteSpalte;
    private double? _ziehX;
    private double? _ziehY;
    private bool _vorschlagAbgelehnt;
    private string? _spaltenHinweis;
    private Befehl? _tabelleOeffnenBefehl;
    private Befehl? _tabelleSchliessenBefehl;
    private Befehl? _tabelleAufziehenBefehl;
    private Befehl? _tabellenKlickAbbrechenBefehl;
    private Befehl? _tabelleUebernehmenBefehl;
    private Befehl? _tabelleVerwerfenBefehl;
    private Befehl? _vorschlagJaBefehl;
    private Befehl? _vorschlagNeinBefehl;
    private Befehl? _positionUmrahmenBefehl;
    private Befehl? _gedruckteSpaltenBefehl;
    private const string NeuesLayoutText = "Das Programm konnte diesen Beleg nicht lesen. Ziehen Sie im Beleg einen Rahmen um die Positionstabelle: von der Zeile mit den Spaltennamen (oder der ersten Position) bis zur ersten Zeile unter der letzten Position (z. B. die Summe). Daraus entsteht ein neues Layout.";

    internal const string FuersLayout = "· fürs Layout";
    internal const string NurDieserBelegHinweis = "Ohne „fürs Layout“ gilt ein Eintrag nur für diesen Beleg.";
    internal const string TabelleGiltHinweis = "Gilt für diesen Beleg – fürs Layout mit Haken unter „Fürs Layout merken“, beim Erstellen.";
    private const string GestricheltGrau = "#6B7280";

    private PositionsZeileAnzeige? _entwurfZeile;
    private bool _positionRahmenAktiv;
    private UebergangeneZeileAnzeige? _uebergangeneGezeigt;
    private bool _weggelasseneOffen;
    private WeggelasseneZeilenAnzeige? _weggelassene;
    private Befehl? _zuschlagNeuBefehl;

    private string? _zelle;

    /// <summary>
    /// Bindable rows for the entries of _ablage, rebuilt completely by BaueAblage.
    /// </summary>
    public ObservableCollection<AblageZeile> Ablage { get; } = new();

    public bool HatAblage => Ablage.Count > 0;

    public string AblageTitel => _ablage.Titel;

    public string AblageHinweis => _ablage.Hinweis;

    private void BaueAblage()
    {
        // In layout mode the entries are refreshed against an empty PruefAnsicht, so nothing from
        // the current review view feeds into them.
        _ablage.Aktualisiere(IstLayoutModus ? new PruefAnsicht() : _ansicht);
        Ablage.Clear();
        foreach (var eintrag in _ablage.Eintraege)
            Ablage.Add(new AblageZeile(_ablage, eintrag, MeldeAblage));
        // Notified after the collection is refilled, so the title, hint and button state read the
        // refreshed _ablage.
        MeldeAblage();
        BaueAngaben();
        // Starting the comparisons last lets them work on the entries that were just rebuilt.
        StarteAbgleiche();
    }

    private void MeldeAblage()
    {
        Melde(nameof(HatAblage));
        Melde(nameof(AblageTitel));
        Melde(nameof(AblageHinweis));
        MeldeAblageKnopf();
    }

    /// <summary>
    /// async void: failures are caught and logged inside, because no caller can await or observe
    /// them.
    /// </summary>
    private async void StarteAbgleiche()
    {
        // Only entries that have no comparison result yet are checked; with none the method ends
        // before the run counter moves.
        var offen = _ablage.OhneAbgleich;
        if (offen.Count == 0)
            return;
        // Document and store are captured so the background work and the staleness check use the
        // state present at the start.
        var beleg = Beleg;
        var ablage = _ablage;
        int lauf = ++_ablageLauf;

        List<(AblageEintrag Eintrag, AblageAbgleich Abgleich)> Vergleiche() =>
            offen.Select(e => (e, _dienst.GleicheAb(beleg, e))).ToList();

        List<(AblageEintrag Eintrag, AblageAbgleich Abgleich)> ergebnis;
        try
        {
            // Example: a first run (lauf 1) is still in Task.Run when BaueAblage starts run 2;
            // when run 1 returns, 1 != 2 and its results are discarded.
            ergebnis = _sofort ? Vergleiche() : await Task.Run(() => Vergleiche());
        }
        catch (Exception ex)
        {
            // On failure no entry gets a result, and the rows keep their previous comparison
            // state.
            Protokolliere("Vergleich mit früheren Belegen nicht möglich: " + ex.Message, true);
            return;
        }
        // Results are also dropped when _ablage was replaced by another instance during the await.
        if (lauf != _ablageLauf || !ReferenceEquals(ablage, _ablage))
            return;
        foreach (var (eintrag, abgleich) in ergebnis)
            _ablage.SetzeAbgleich(eintrag, abgleich);
        // Each row is told separately, because the rows were created before the comparison results
        // existed.
        foreach (var zeile in Ablage)
            zeile.MeldeAbgleich();
        MeldeAblage();
    }

    /// <summary>
    /// Stores every entry of kind Stelle for the given layout without the switch. It returns the
    /// stored ones with their layout state and version for the history, plus "text: error" lines
    /// for the ones that failed.
    /// </summary>
    private (List<GemerkteStelle> Gemerkt, List<string> Nicht) MerkeStellen(WartenderBeleg beleg, IReadOnlyList<AblageEintrag> eintraege, string layout)
    {
        var gemerkt = new List<GemerkteStelle>();
        var nicht = new List<string>();
        foreach (var eintrag in eintraege.Where(e => e.Art == AblageArt.Stelle))
        {
            // The layout state is read before the entry is stored, so it describes the layout
            // before this change.
            var stand = _dienst.LayoutStand(beleg);
            var fehler = _dienst.MerkeFuersLayout(beleg, eintrag, layout, false);
            if (fehler == null)
                gemerkt.Add(new GemerkteStelle(eintrag, stand, stand.HasValue ? _dienst.LayoutVersion(beleg, stand.Value.Item1) : null));
            else
                nicht.Add(eintrag.Text + ": " + fehler);
        }
        return (gemerkt, nicht);
    }

    /// <summary>
    /// Collects entries whose comparison with the document is not possible or reports at least one
    /// difference, keyed by Schluessel. Entries with the same key keep only the last message.
    /// </summary>
    private Dictionary<string, string> Gesperrt(WartenderBeleg beleg, IReadOnlyList<AblageEintrag> ungeprueft)
    {
        var gesperrt = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var eintrag in ungeprueft)
        {
            var abgleich = _dienst.GleicheAb(beleg, eintrag);
            if (!abgleich.Moeglich || abgleich.Anders.Count > 0)
                gesperrt[eintrag.Schluessel] = eintrag.Text + ": " + abgleich.Text;
        }
        return gesperrt;
    }

    /// <summary>
    /// Records one layout history step per stored place that has both a layout state and a Stelle.
    /// The entry text is passed as the step text, so the empty message given to VorlagenAenderung
    /// is never shortened.
    /// </summary>
    private void FuehreGemerkteStellen(IReadOnlyList<GemerkteStelle> gemerkt)
    {
        foreach (var (eintrag, stand, version) in gemerkt)
        {
            if (stand is { } s && eintrag.Stelle != null)
            {
                MerkeLayoutAenderung(new VorlagenAenderung(null, string.Empty, s.Item1, s.Item2, Array.Empty<PositionsKorrektur>(), Array.Empty<PositionsWerte>())
                {
                    VersionNachher = version
                }, eintrag.Text);
            }
        }
    }

    /// <summary>
    /// Stores word entries with their own switch value; each failure is logged and returned as
    /// "text: error", and successes produce nothing.
    /// </summary>
    private List<string> MerkeWoerter(WartenderBeleg beleg, IReadOnlyList<(AblageEintrag Eintrag, bool Schalter)> woerter, string layout)
    {
        var nicht = new List<string>();
        foreach (var (eintrag, schalter) in woerter)
        {
            var fehler = _dienst.MerkeFuersLayout(beleg, eintrag, layout, schalter);
            if (fehler != null)
            {
                Protokolliere(eintrag.Text + ": nicht gemerkt – " + fehler, true);
                nicht.Add(eintrag.Text + ": " + fehler);
            }
        }
        return nicht;
    }

    /// <summary>
    /// Builds the result sentence: 2 stored and ["A: x"] gives "2 Angaben fürs Layout gemerkt.
    /// Nicht gemerkt (gilt nur für diesen Beleg): A: x". With 0 stored the leading space is
    /// omitted, and 0 with no failures gives an empty string.
    /// </summary>
    internal static string GemerktText(int gemerkt, IReadOnlyList<string> nicht)
    {
        string text = gemerkt switch
        {
            0 => string.Empty,
            1 => "1 Angabe fürs Layout gemerkt.",
            _ => $"{gemerkt} Angaben fürs Layout gemerkt."
        };
        return text + (nicht.Count == 0
            ? string.Empty
            : (gemerkt > 0 ? " " : string.Empty) + "Nicht gemerkt (gilt nur für diesen Beleg): " + string.Join("; ", nicht));
    }

    private static string KurzText(string meldung)
    {
        // A match at index 0 is not cut, so the whole text is kept. Example: "Spalte gesetzt –
        // gilt für diesen Beleg." becomes "Spalte gesetzt", and "Fertig." becomes "Fertig".
        int ende = meldung.IndexOf(" – gilt", StringComparison.Ordinal);
        return (ende > 0 ? meldung.Substring(0, ende) : meldung).Trim().TrimEnd('.');
    }

    /// <summary>
    /// Drops all recorded and set-aside steps and the open step, for example when another document
    /// is shown.
    /// </summary>
    private void LeereVerlauf()
    {
        _schritte.Clear();
        _wiederher.Clear();
        _offenerSchritt = null;
        _anfangsAenderungen = null;
        _ohneVerlauf = false;
    }

    /// <summary>
    /// Returns null when the PDF file is missing or reading it throws an IOException; other
    /// exceptions reach the caller. A null from the service also marks the history as unavailable.
    /// </summary>
    private BelegStand? StandVon(WartenderBeleg beleg)
    {
        if (!File.Exists(beleg.PdfPfad))
            return null;
        try
        {
            var stand = _dienst.KorrekturStand(beleg);
            if (stand == null)
                _ohneVerlauf = true;
            return stand;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Always returns a step. The step carries a document difference only when both states exist,
    /// the document is the one shown and something changed, and only then is it added to _schritte.
    /// </summary>
    private VerlaufSchritt OeffneSchritt(WartenderBeleg beleg, BelegStand? vorher, BelegStand? nachher)
    {
        if (vorher == null || nachher == null)
            return new VerlaufSchritt(null);
        // The same document is recognized by reference or by a case-insensitive PDF path, so a
        // different object for the same file still counts.
        if (!ReferenceEquals(beleg, Beleg) && !string.Equals(beleg.PdfPfad, Beleg.PdfPfad, StringComparison.OrdinalIgnoreCase))
            return new VerlaufSchritt(null);
        var unterschied = BelegUnterschied.Zwischen(vorher, nachher);
        var schritt = new VerlaufSchritt(unterschied.IstLeer ? null : unterschied);
        if (schritt.Beleg != null)
            _schritte.Add(schritt);
        return schritt;
    }

    /// <summary>
    /// Adds the step once, even if it is already listed, and empties _wiederher, because set-aside
    /// steps no longer follow a newly recorded one.
    /// </summary>
    private void NimmAuf(VerlaufSchritt schritt)
    {
        if (!_schritte.Contains(schritt))
            _schritte.Add(schritt);
        _wiederher.Clear();
    }

    /// <summary>
    /// Does nothing for a step that OeffneSchritt did not list. This happens when there was no
    /// state or no difference, unless a layout part was added in the meantime.
    /// </summary>
    private void SchliesseSchritt(VerlaufSchritt schritt, IReadOnlyList<BelegAenderung> davor, string meldung)
    {
        if (!_schritte.Contains(schritt))
            return;
        VerlaufSchritt? aufgehoben = null;
        if (!schritt.IstLayout && schritt.Beleg != null)
        {
            // Looks for the most recent other document step that this step cancels (HebtAuf), for
            // example editing a value back to what it was before.
            aufgehoben = _schritte.LastOrDefault(s =>
                !ReferenceEquals(s, schritt) && !s.IstLayout && s.Beleg != null && schritt.Beleg.HebtAuf(s.Beleg));
        }
        if (aufgehoben != null)
        {
            // A cancelling pair is removed from the history altogether. The cancelled step goes
            // into _wiederher, while the cancelling step itself is dropped.
            _schritte.Remove(schritt);
            _schritte.Remove(aufgehoben);
            _wiederher.Add(aufgehoben);
        }
        else
        {
            NimmAuf(schritt);
            // The text is computed after NimmAuf, from the change list of the current view, which
            // already reflects this step.
            schritt.Text = SchrittText(schritt, davor, _ansicht.Aenderungen, meldung);
        }
        BaueAenderungsZeilen();
    }

    /// <summary>
    /// Identity of a change: kind, field and both numbers. The text is deliberately left out so a
    /// changed value can still be matched.
    /// </summary>
    private static bool Gleich(BelegAenderung a, BelegAenderung b)
    {
        return a.Art == b.Art && a.Feld == b.Feld && a.Nummer == b.Nummer && a.Nr == b.Nr;
    }

    /// <summary>
    /// Builds a step's display text. Layout steps list their parts; document steps describe which
    /// changes appeared or vanished between the lists before and after.
    /// </summary>
    private static string SchrittText(VerlaufSchritt schritt, IReadOnlyList<BelegAenderung> davor, IReadOnlyList<BelegAenderung> danach, string meldung)
    {
        if (schritt.IstLayout)
            return string.Join("; ", schritt.Layout.Select(t => t.Text));

        // New means a non-hint change that did not exist before with the same identity and text,
        // so a value edited twice counts as new again.
        var neu = danach
            .Where(a => a.Art != AenderungsArt.Hinweis && !davor.Any(x => Gleich(x, a) && x.Text == a.Text))
            .ToList();
        // Withdrawn means a non-hint change that had existed before and no longer exists after,
        // and that is not already listed as new.
        var zurueck = davor
            .Where(a => a.Art != AenderungsArt.Hinweis && !danach.Any(x => Gleich(x, a)) && !neu.Any(n => Gleich(n, a)))
            .ToList();
        var texte = neu.Select(a => a.Text)
            .Concat(zurueck.Select(a => "Zurückgenommen: " + a.Text))
            .ToList();

        // When the change lists show nothing, the text falls back to the stored difference: the
        // new text per key, or the old text marked as withdrawn.
        if (texte.Count == 0 && schritt.Beleg != null)
        {
            var unterschied = schritt.Beleg;
            texte = unterschied.Schluessel
                .Select(s => unterschied.Nachher(s) is { } nachher
                    ? nachher.Text
                    : "Zurückgenommen: " + unterschied.Vorher(s)?.Text)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .ToList();
        }

        // A message is reduced by KurzText; without one a generic label is used.
        if (texte.Count == 0)
            return string.IsNullOrWhiteSpace(meldung) ? "Änderung am Beleg" : KurzText(meldung);
        // Example: five texts A to E give "A; B und 3 weitere".
        if (texte.Count > 2)
            return $"{texte[0]}; {texte[1]} und {texte.Count - 2} weitere";
        return string.Join("; ", texte);
    }

    /// <summary>
    /// Adds a layout change to the open step, or to a new step when none is open. Changes without a
    /// template name are ignored.
    /// </summary>
    private void MerkeLayoutAenderung(VorlagenAenderung aenderung, string? text = null)
    {
        if (aenderung.Vorlage.Length == 0)
            return;
        string eintragText = "Layout „" + aenderung.Vorlage + "“: " + (text ?? KurzText(aenderung.Meldung));
        int? version = aenderung.VersionNachher;
        var schritt = _offenerSchritt ?? new VerlaufSchritt(null);
        // A second change to the same template within one step extends the existing part instead
        // of adding another one.
        var teil = schritt.Layout.FirstOrDefault(t => t.Vorlage == aenderung.Vorlage);
        if (teil != null)
        {
            // The part keeps its first earlier version, but takes the latest later version as both
            // the new and the expected version.
            teil.VersionNachher = teil.Erwartet = version;
            // Only the short text is appended, because the "Layout „…“:" prefix is already at the
            // start of the part's text.
            teil.Text = teil.Text + "; " + (text ?? KurzText(aenderung.Meldung));
        }
        else
        {
            schritt.Layout.Add(new LayoutTeil(aenderung.Vorlage, aenderung.VersionVorher, version, eintragText));
        }
        // Listing the step here also puts an open step into the history before it is closed.
        NimmAuf(schritt);
        // With empty change lists, SchrittText returns the joined texts of the layout parts.
        schritt.Text = SchrittText(schritt, Array.Empty<BelegAenderung>(), Array.Empty<BelegAenderung>(), string.Empty);
        // An open step skips the rebuild here; SchliesseSchritt rebuilds the rows when that step
        // is closed.
        if (_offenerSchritt == null)
            BaueAenderungsZeilen();
    }
}
