/*
 * Keeps the review screen's page image, page thumbnails, field selection and confirmation prompt
 * in step with the current review view `_ansicht`. `Uebernimm` rebuilds every row collection and
 * action button from `_ansicht`, then builds the pages and thumbnails and calls `ZeigeSeite`,
 * whose notifications make the view read `Bild` again. `Bild` serves pages from the `_bilder`
 * cache. On a miss it either renders at once (`_sofort`) or starts a background render, and
 * `_bildLaeuft` guards that render against duplicates. Background results are matched against the
 * `Beleg` captured at start, so a render that finishes after the document changed is not stored.
 * `Seite` and `Auswahl` both end in `BaueMarkierungen`, which redraws the page overlays.
 */
using Avalonia.Media.Imaging;
using ElreTro.Betrieb;
using ElreTro.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis {
    /// <summary>
    /// Picks the wording for the net reference: the printed net value when `_ansicht` has one,
    /// otherwise the computed one.
    /// </summary>
    private string NettoBezug => _ansicht.NettoGedruckt.HasValue
        ? "gedruckten Netto"
        : "errechneten Netto (nicht im Beleg gefunden)";

    public string SummenProbeKurz {
        get {
            // Only positions without a correction are summed. For example, rows of 10.00 and 5.50
            // plus a corrected row of 3.00 give 15.50, shown with de-DE N2 formatting as
            // "Positionen 15,50 €".
            decimal summe = Positionen.Where(p => p.Korrektur is null).Sum(p => p.Position.Gesamt);
            string text = "Positionen " + summe.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " €";
            // When there is no field keyed "Summen", the text has no verdict at all.
            PruefFeld? summen = _ansicht.Felder.FirstOrDefault(f => f.Schluessel == "Summen");
            if (summen is null) {
                return text;
            }
            // Only `Ampel.Gruen` counts as balancing; every other `Ampel` value yields the "geht
            // nicht auf" suffix.
            return text + (summen.Ampel == Ampel.Gruen ? " – geht auf ✓" : " – geht nicht auf ✗");
        }
    }

    public bool SummenProbeOk => PruefBewertung.SummenProbeOk(_ansicht);

    /// <summary>
    /// Only exactly one row gets the singular, so zero rows read "0 Positionen".
    /// </summary>
    public string PositionenTitel => Positionen.Count == 1 ? "1 Position" : $"{Positionen.Count} Positionen";

    public Befehl VorBefehl { get; }
    public Befehl ZurueckBefehl { get; }
    public Befehl BestaetigenBefehl { get; }
    public Befehl AbbrechenBefehl { get; }
    public Befehl SpaeterBefehl { get; }

    public int Seite {
        get => _seite;
        set {
            // Requested pages are clamped into 1..`Seitenzahl`, so 7 on a three-page document
            // becomes 3. `Math.Clamp` throws when `Seitenzahl` is below 1, so the view needs at
            // least one page.
            int ziel = Math.Clamp(value, 1, _ansicht.Seitenzahl);
            // When `Setze` reports no change, neither the refresh nor the event fires, so setting
            // the current page again does nothing.
            if (!Setze(ref _seite, ziel)) {
                return;
            }
            ZeigeSeite();
            // Listeners receive the clamped page, not the raw value that was set.
            SeiteAngefordert?.Invoke(ziel);
        }
    }

    public string SeitenText => $"Seite {Seite} von {_ansicht.Seitenzahl}";

    /// <summary>Miniaturen der Seiten   nur aufgebaut, wenn <see cref="MehrereSeiten"/> (bei einseitigen Rechnungen entfällt die Spalte); Bilder kommen nachgefasst (<see cref="LadeMiniatur"/>).</summary>
    public ObservableCollection<MiniaturSeite> Miniaturen { get; } = [];

    /// <summary>Die ausgewählte Miniatur   setzen springt zur hinterlegten Seite.</summary>
    public MiniaturSeite? MiniaturAuswahl {
        // Derived from `Seite` each time it is read; it is null for single-page documents, because
        // their thumbnail list stays empty.
        get => Miniaturen.FirstOrDefault(m => m.Nummer == Seite);
        set {
            // A null selection is ignored, so a list that clears its selection does not move the
            // page.
            if (value is not null) {
                Seite = value.Nummer;
            }
        }
    }

    private void BaueMiniaturen() {
        Miniaturen.Clear();
        // Zero- and one-page documents leave the thumbnail collection empty, which hides the
        // column.
        if (_ansicht.Seitenzahl < 2) {
            return;
        }
        for (int n = 1; n <= _ansicht.Seitenzahl; n++) {
            Miniaturen.Add(new MiniaturSeite(n));
        }
        // The selection is announced after the list is filled, so a bound list can mark the
        // current page.
        Melde(nameof(MiniaturAuswahl));
        // `Beleg` is read once so that every thumbnail in this pass renders from the same
        // document.
        WartenderBeleg beleg = Beleg;
        foreach (MiniaturSeite m in Miniaturen.ToList()) {
            // With `_sofort` the thumbnail is rendered at size 30 on the calling thread; otherwise
            // each one is started as a discarded task.
            if (_sofort) {
                string? p = _dienst.Seitenbild(beleg, m.Nummer, 30);
                m.Bild = p is null ? null : new Bitmap(p);
            } else {
                _ = LadeMiniatur(beleg, m);
            }
        }
    }

    /// <summary>
    /// Renders one thumbnail off the UI thread. A null path leaves `Bild` unset, and exceptions are
    /// logged here because nobody awaits the task.
    /// </summary>
    private async Task LadeMiniatur(WartenderBeleg beleg, MiniaturSeite m) {
        try {
            string? pfad = await Task.Run(() => _dienst.Seitenbild(beleg, m.Nummer, 30));
            if (pfad is not null) {
                m.Bild = new Bitmap(pfad);
            }
        } catch (Exception ex) {
            Protokoll.Warnung("Miniatur rendern fehlgeschlagen: " + ex.Message);
        }
    }
    public bool MehrereSeiten => _ansicht.Seitenzahl > 1;

    /// <summary>
    /// A cache hit also returns a cached null, which marks a page that rendered to no file, so such
    /// a page is not rendered again.
    /// </summary>
    public Bitmap? Bild {
        get {
            if (_bilder.TryGetValue(Seite, out Bitmap? b)) {
                return b;
            }
            // In `_sofort` mode the page is rendered at size 200, and the result, even null, is
            // stored before it is returned.
            if (_sofort) {
                string? p = _dienst.Seitenbild(Beleg, Seite, 200);
                _bilder[Seite] = p is null ? null : new Bitmap(p);
                return _bilder[Seite];
            }
            // Returns null for now; `LadeBildAsync` later raises `Bild` again, and that makes the
            // view re-read this getter.
            LadeBild(Seite);
            return null;
        }
    }

    private void LadeBild(int seite) {
        // `_bildLaeuft` holds the pages being rendered, so repeated reads of `Bild` while a page
        // loads start only one render.
        if (!_bildLaeuft.Add(seite)) {
            return;
        }
        // The current document is captured so that `LadeBildAsync` can tell whether it changed
        // during the render.
        WartenderBeleg beleg = Beleg;
        _ = LadeBildAsync(beleg, seite);
    }

    private async Task LadeBildAsync(WartenderBeleg beleg, int seite) {
        try {
            string? pfad = await Task.Run(() => _dienst.Seitenbild(beleg, seite, 200));
            // The page is unmarked before the document check, so a request that follows the check
            // can start a new render for this page.
            _bildLaeuft.Remove(seite);
            // A render for a document that is no longer shown is dropped; the page is asked for
            // again through the page list, whose LadeBild the in-progress entry may have turned
            // away, so the current document loads its own image.
            if (!ReferenceEquals(beleg, Beleg)) {
                LadeSeitenbild(seite);
                return;
            }
            // A null path is cached as null, which makes `KeinBild` true and `BildLaedt` false for
            // that page.
            _bilder[seite] = pfad is null ? null : new Bitmap(pfad);
            // The matching entry in `SeitenListe` gets the same bitmap, so the page list and the
            // main view share one render.
            SeitenListe.FirstOrDefault(x => x.Nummer == seite)?.SetzeBild(_bilder[seite]);
            // Only the current page raises notifications; other pages pick the cached image up
            // when they are shown.
            if (seite == Seite) {
                Melde(nameof(Bild));
                Melde(nameof(KeinBild));
                Melde(nameof(BildLaedt));
            }
        } catch (Exception ex) {
            // On failure nothing is cached, so `BildLaedt` stays true and the next read of `Bild`
            // for this page tries again.
            _bildLaeuft.Remove(seite);
            Protokoll.Warnung("Seitenbild rendern fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// True until the page has a cache entry at all, even one holding null.
    /// </summary>
    public bool BildLaedt => !_bilder.ContainsKey(Seite);
    /// <summary>
    /// True only for a cache entry that holds null. A page still rendering has no entry, so it
    /// shows as loading, not as missing.
    /// </summary>
    public bool KeinBild => _bilder.TryGetValue(Seite, out Bitmap? b) && b is null;

    public FeldZeile? Auswahl {
        get => _auswahl;
        set {
            // Picking a different field while `FragtWegenTabellenAenderung` returns true hands the
            // choice to the callback, which picks the field by its key, and leaves the selection
            // unchanged for now.
            if (value is not null && !ReferenceEquals(value, _auswahl)
                && FragtWegenTabellenAenderung(() => WaehleFeld(value.Feld.Schluessel))) {
                return;
            }
            if (!Setze(ref _auswahl, value)) {
                return;
            }
            // Selecting a field closes the table; clearing the selection leaves the table as it
            // is.
            if (value is not null) {
                SchliesseTabelle();
            }
            AufgabeZeile? punkt = value?.Punkt;
            if (punkt is not null) {
                ZuKlaeren.MacheAktuell(punkt);
            }
            // At most one row carries the selected flag, and none once the selection is cleared.
            foreach (FeldZeile f in Felder) {
                f.IstGewaehlt = ReferenceEquals(f, value);
            }
            // Field and position selections exclude each other, so a selected field drops any
            // selected position.
            if (value is not null && _positionsAuswahl is not null) {
                _positionsAuswahl.IstGewaehlt = false;
                _positionsAuswahl = null;
                Melde(nameof(PositionsAuswahl));
            }
            BeendeZeigen();
            SchliesseFeld();
            // A row showing the "–" placeholder starts with an empty editor; otherwise the editor
            // gets the field's own `Wert` rather than the row's displayed text.
            FeldWertEingabe = value is null || value.Wert == "–" ? string.Empty : value.Feld.Wert;
            Melde(nameof(ZeigeModus));
            if (value is not null) {
                _positionBearbeiten = null;
                MeldePositionOffen();
            }
            Melde(nameof(FeldBearbeitenSichtbar));
            Melde(nameof(FeldBearbeitenTitel));
            FeldWertSpeichernBefehl.MeldeAenderung();
            MeldeAuswahl();
            Melde(nameof(KannZeigen));
            Melde(nameof(AuswahlGezeigt));
            Melde(nameof(AuswahlText));
            Melde(nameof(EditorHinweis));
            ZuruecknehmenBefehl.MeldeAenderung();
            GibtEsNichtBefehl.MeldeAenderung();
            // When the field sits on another page, the `Seite` setter runs `ZeigeSeite`, which
            // already rebuilds the markings, so `BaueMarkierungen` is called directly only when
            // the page stays the same.
            Markierung? stelle = value?.Feld.Stelle;
            if (stelle is not null && stelle.Seite != Seite) {
                Seite = stelle.Seite;
            } else {
                BaueMarkierungen();
            }
            // The location request is raised after any page switch, so listeners see the page that
            // holds the location.
            Markierung? ziel = value?.Feld.Stelle;
            if (ziel is not null) {
                StelleAngefordert?.Invoke(ziel);
            }
            // An empty field that can be edited opens its editor as soon as it is selected.
            if (value is not null && value.Wert == "–" && value.KannBearbeiten) {
                OeffneFeld(value);
            }
        }
    }

    public AktionsAngebot? OffeneBestaetigung {
        get => _offeneBestaetigung;
        private set {
            // Clearing the prompt also drops `_ersatzBeleg`, so a replacement document applies
            // only to the prompt it was set with.
            if (value is null) {
                _ersatzBeleg = null;
            }
            if (Setze(ref _offeneBestaetigung, value)) {
                Melde(nameof(BestaetigungSichtbar));
                Melde(nameof(BestaetigungOben));
                Melde(nameof(BestaetigungUnten));
                Melde(nameof(BestaetigungsText));
                Melde(nameof(BestaetigenText));
                Melde(nameof(AbbrechenText));
            }
        }
    }

    /// <summary>
    /// A pending replacement document takes priority over the question type, and the question type
    /// over the default wording.
    /// </summary>
    public string BestaetigenText => _ersatzBeleg is not null
        ? "Beenden"
        : IstArbeitsFrage(OffeneBestaetigung) ? "Verwerfen und weiter" : "Ja, fortfahren";

    public string AbbrechenText => _ersatzBeleg is not null
        ? "Weiter bearbeiten"
        : IstArbeitsFrage(OffeneBestaetigung) ? "Hier bleiben" : "Abbrechen";

    public void FrageLayoutBeenden(WartenderBeleg naechster, Action? vorWechsel = null) {
        // Clearing comes first because the null assignment resets `_ersatzBeleg`. The second
        // assignment then raises the button texts after `_ersatzBeleg` is set, so they read
        // "Beenden" and "Weiter bearbeiten".
        OffeneBestaetigung = null;
        _ersatzBeleg = naechster;
        _vorErsatz = vorWechsel;
        OffeneBestaetigung = new AktionsAngebot(BelegAktion.LayoutBearbeitungBeenden, "Layout-Bearbeitung beenden?",
            "Layout-Bearbeitung beenden? Nicht gespeicherte Änderungen gehen verloren.", "Beenden");
    }

    public bool BestaetigungSichtbar => OffeneBestaetigung is not null;

    internal bool KlickOben {
        get => _klickOben;
        // The position notifications are raised only on a real change.
        set {
            if (_klickOben == value) {
                return;
            }
            _klickOben = value;
            Melde(nameof(BestaetigungOben));
            Melde(nameof(BestaetigungUnten));
        }
    }

    /// <summary>
    /// While a prompt is visible exactly one of `BestaetigungOben` and `BestaetigungUnten` is true;
    /// without a prompt both are false.
    /// </summary>
    public bool BestaetigungOben => BestaetigungSichtbar && _klickOben;
    public bool BestaetigungUnten => BestaetigungSichtbar && !_klickOben;

    public string BestaetigungsText => OffeneBestaetigung?.Warnung ?? string.Empty;

    public string Meldung {
        get => _meldung;
        internal set {
            // Any new message text clears `MeldungIstErfolg`, so a success state does not carry
            // over to the next message.
            if (Setze(ref _meldung, value)) {
                MeldungIstErfolg = false;
            }
        }
    }

    public bool MeldungIstFehler {
        get => _meldungIstFehler;
        private set => Setze(ref _meldungIstFehler, value);
    }

    public bool Laeuft {
        get => _laeuft;
        private set {
            // `HauptknopfAktiv` is raised as well, because it depends on `Laeuft`.
            if (Setze(ref _laeuft, value)) {
                Melde(nameof(HauptknopfAktiv));
            }
        }
    }

    internal static string FarbeFuer(Ampel ampel) => AmpelDarstellung.FarbeFuer(ampel);

    private void Uebernimm() {
        BezahlCode.MeldeAlles();
        // `_hover` and `_auswahl` are cleared directly rather than through their setters, so those
        // setters' side effects on the old rows do not run.
        _hover = null;
        _auswahl = null;
        Felder.Clear();
        foreach (PruefFeld feld in _ansicht.Felder) {
            Felder.Add(new FeldZeile(feld) { Pruefung = this });
        }

        _positionsAuswahl = null;
        Positionen.Clear();
        // Corrections are grouped by position number and the last one in list order wins: with two
        // corrections for number 3, the later one is used.
        Dictionary<int, PositionsKorrektur> korrekturJeNummer = _ansicht.PositionsAktionen
            .GroupBy(k => k.Nummer)
            .ToDictionary(g => g.Key, g => g.OrderBy(k => k.Nummer).Last());
        HashSet<int> mitWerten = _ansicht.PositionsWerte.Select(w => w.Nummer).ToHashSet();
        // Only ids moved by a `Verschiebe` operation count. `Verschoben` is set further down only
        // for positions that are not `Neu`.
        HashSet<string> verschobeneIds = _ansicht.PositionsAenderungen
            .Where(a => a.Operation == PositionsOperation.Verschiebe)
            .Select(a => a.Id)
            .ToHashSet();
        // True when any new position has no correction; the same flag is set on every row.
        bool ersatzDurchAngelegte = _ansicht.Positionen
            .Any(p => p.Herkunft == PositionsHerkunft.Neu && !korrekturJeNummer.ContainsKey(p.Nummer));
        foreach (PruefPosition position in _ansicht.Positionen) {
            PositionsKorrektur? korrektur = korrekturJeNummer.TryGetValue(position.Nummer, out PositionsKorrektur? k) ? k : null;
            Positionen.Add(new PositionsZeileAnzeige(position, korrektur, mitWerten.Contains(position.Nummer)) {
                Pruefung = this,
                Warnung = WarnungFuer(position.Nummer),
                OhnePositionenBestaetigt = _ansicht.OhnePositionstabelle,
                Verschoben = position.Herkunft != PositionsHerkunft.Neu && verschobeneIds.Contains(position.Id),
                ErsatzDurchAngelegte = ersatzDurchAngelegte,
            });
        }
        NummeriereLaufend();
        _markAnker = null;
        MeldeMarkierung();
        _entwurfZeile = null;
        Melde(nameof(HatEntwurf));
        BaueListe();
        BaueAenderungen();
        MeldeSiegel();
        Melde(nameof(Dateiname));
        Melde(nameof(SummenProbeText));
        Melde(nameof(HatZuschlagZeilen));
        Melde(nameof(SummenProbeKurz));
        Melde(nameof(SummenProbeOk));
        Melde(nameof(PraegnantePosition));
        Melde(nameof(HatPraegnantePosition));

        _positionBearbeiten = null;
        _feldBearbeiten = null;
        _feldOffen = false;
        MeldePositionOffen();
        Melde(nameof(FeldBearbeitenSichtbar));
        Melde(nameof(FeldOffen));
        PositionWerteSpeichernBefehl.MeldeAenderung();
        PositionWerteAbbrechenBefehl.MeldeAenderung();
        FeldWertSpeichernBefehl.MeldeAenderung();
        FeldWertAbbrechenBefehl.MeldeAenderung();

        Aktionen.Clear();
        EigenerBelegAktionen.Clear();
        HauptAktion = null;
        VerwerfenAktion = null;
        foreach (AktionsAngebot angebot in _ansicht.Aktionen) {
            // The first main-type offer becomes `HauptAktion`, and likewise the first `Verwerfen`
            // becomes `VerwerfenAktion`. A second `NeuLesen` or `Verwerfen` fails both checks and
            // ends up in `Aktionen`.
            bool istHaupt = angebot.Aktion is BelegAktion.ErneutVerarbeiten or BelegAktion.NeuLesen or BelegAktion.LayoutBearbeitungBeenden;
            if (istHaupt && HauptAktion is null) {
                HauptAktion = new AktionsKnopf(angebot, Waehle);
            } else if (angebot.Aktion == BelegAktion.Verwerfen && VerwerfenAktion is null) {
                VerwerfenAktion = new AktionsKnopf(angebot, Waehle);
            } else if (angebot.Aktion is BelegAktion.OhneMandatsdaten or BelegAktion.IstDochRechnung or BelegAktion.IstEigenerBelegFuerLayout) {
                EigenerBelegAktionen.Add(new AktionsKnopf(angebot, Waehle));
            } else {
                Aktionen.Add(new AktionsKnopf(angebot, Waehle));
            }
        }
        Melde(nameof(HauptAktion));
        Melde(nameof(HatHauptAktion));
        MeldeSiegel();
        Melde(nameof(VerwerfenAktion));
        Melde(nameof(HatVerwerfenAktion));
        Melde(nameof(VerwerfenVorn));
        Melde(nameof(VerwerfenImMenue));
        Melde(nameof(VerwerfenNeben));
        Melde(nameof(HauptknopfAktiv));
        Melde(nameof(HauptknopfGrau));
        Melde(nameof(HauptknopfGruen));
        Melde(nameof(HauptknopfTipp));
        Melde(nameof(HatBehebung));
        Melde(nameof(BehebungText));
        Melde(nameof(BehebungKnopf));
        Melde(nameof(BehebungTipp));
        Melde(nameof(HatEigenerBeleg));
        Melde(nameof(FremdFrage));
        Melde(nameof(EigeneFrage));
        Melde(nameof(EigenerBelegEmpfohlen));
        Melde(nameof(FremdKartenTitel));
        Melde(nameof(FremdKartenText));
        Melde(nameof(EigenerBelegUnten));
        Melde(nameof(RechnungsbildDeckkraft));
        Melde(nameof(IstLayoutModus));

        // Typed values are kept only when they were not saved and the PDF path matches without
        // regard to case. Blank values are dropped, and `ToDictionary` throws if two kept inputs
        // share a key.
        Dictionary<string, string>? getippt = !_eingabenGespeichert && string.Equals(_eingabenFuer, Beleg.PdfPfad, StringComparison.OrdinalIgnoreCase)
            ? Eingaben.Where(e => !string.IsNullOrWhiteSpace(e.Wert)).ToDictionary(e => e.Anfrage.Schluessel, e => e.Wert)
            : null;
        // The flag is reset and the path recorded so that the next rebuild can decide whether to
        // carry typed values over.
        _eingabenGespeichert = false;
        _eingabenFuer = Beleg.PdfPfad;
        Eingaben.Clear();
        foreach (EingabeAnfrage anfrage in _ansicht.Eingaben) {
            EingabeZeile zeile = new(anfrage, ZeigeFuerEingabe, Ergaenze) {
                Wert = getippt?.GetValueOrDefault(anfrage.Schluessel) ?? string.Empty,
            };
            zeile.PropertyChanged += EingabeGetippt;
            Eingaben.Add(zeile);
        }
        foreach (FeldZeile f in Felder) {
            // Each field row is linked to the input with the same key, or to null when there is
            // none.
            f.Eingabe = Eingaben.FirstOrDefault(e => e.Anfrage.Schluessel == f.Feld.Schluessel);
        }
        Melde(nameof(EingabenOhneStelle));
        Melde(nameof(EingabenPflichtOhneStelle));
        Melde(nameof(EingabenOptionalOhneStelle));
        Melde(nameof(HatEingabenOptional));
        Melde(nameof(EingabenOptionalOffen));
        Melde(nameof(EingabenOptionalTitel));
        Melde(nameof(HatEingabenAnStelle));
        Melde(nameof(EingabenAnStelleText));

        BaueAufgaben();
        BaueStatus();
        BaueWerkzeugPlaetze();
        BaueBelegListe();
        // `BaueSeiten` runs before `ZeigeSeite`, because `BaueMarkierungen` hands overlays to the
        // entries in `SeitenListe`.
        BaueSeiten();
        BaueMiniaturen();
        // `Melde` is given an empty property name here, which `PropertyChanged` listeners
        // conventionally treat as every property changing.
        Melde(string.Empty);
        ZeigeSeite();
        OeffneTabelleBeiSummenproblem();
    }

    /// <summary>
    /// These notifications make the view re-read `Bild`, which either hits the cache or starts a
    /// render for the new page.
    /// </summary>
    private void ZeigeSeite() {
        Melde(nameof(Bild));
        Melde(nameof(KeinBild));
        Melde(nameof(BildLaedt));
        Melde(nameof(SeitenText));
        Melde(nameof(MiniaturAuswahl));
        VorBefehl.MeldeAenderung();
        ZurueckBefehl.MeldeAenderung();
        BaueMarkierungen();
    }

    private bool IstHover(PruefPosition p) => _hover is PositionsZeileAnzeige zeile && zeile.Position == p;

    private void BaueMarkierungen() {
        object? stand = _tabelle is null ? null : TabellenStand();
        // Other pages are drawn first into the shared `Markierungen` and `Formen`, so the
        // collections end up holding the current page. A page whose `Stand` equals the current
        // table state is skipped; without a table `stand` is null, so every page is redrawn.
        foreach (SeitenAnsicht andere in SeitenListe.Where(x => x.Nummer != Seite).ToList()) {
            if (stand is not null && object.Equals(andere.Stand, stand)) {
                continue;
            }
            andere.Stand = stand;
            Markierungen.Clear();
            Formen.Clear();
            if (_tabelle is null) {
                FuelleMarkierungen(andere.Nummer);
            } else if (BezahlCode.BezahlCodeSicht) {
                BezahlCode.ZeichneSicht(andere.Nummer, Formen);
            } else {
                BaueTabellenMarkierungen(andere.Nummer);
            }
            andere.Uebernimm(Markierungen, Formen);
        }

        Markierungen.Clear();
        Formen.Clear();
        if (_tabelle is not null && BezahlCode.BezahlCodeSicht) {
            BezahlCode.ZeichneSicht(Seite, Formen);
        } else if (_tabelle is not null) {
            BaueTabellenMarkierungen(Seite);
        } else {
            FuelleMarkierungen(Seite);
        }
        SeitenAnsicht? aktuell = SeitenListe.FirstOrDefault(x => x.Nummer == Seite);
        if (aktuell is not null) {
            // The current page's `Stand` is cleared, so it is redrawn the next time another page
            // becomes current.
            aktuell.Stand = null;
            aktuell.Uebernimm(Markierungen, Formen);
        }
        Melde(nameof(Kopfleiste));
        Melde(nameof(HatKopfleiste));
        Melde(nameof(KopfStriche));
    }

    /// <summary>
    /// The boxed tuple is compared with `object.Equals`, which checks component by component. A
    /// change in any flag, the draft or the uncorrected sum therefore counts as a new state and
    /// forces other pages to redraw.
    /// </summary>
    private object TabellenStand() => (
        _tabelle,
        _entwurf,
        Tabellenbild,
        _vorschlagAbgelehnt,
        SummenProbeOk,
        BezahlCode.BezahlCodeSicht,
        Positionen.Where(p => p.Korrektur is null).Sum(p => p.Position.Gesamt));
}
