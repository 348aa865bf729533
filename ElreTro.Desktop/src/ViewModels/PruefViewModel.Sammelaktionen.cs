/*
 * Handles the check view's table work: adopting or discarding a table draft, loading alternative
 * table readings, ordering the suggestion tiles, and bulk actions on marked positions. Each change
 * captures the current document and passes a work function plus a follow-up that receives its
 * result to Starte. The follow-up updates messages, the table view and the lens state. Loading
 * readings uses a run counter and reference checks so that late results for an older document or
 * view are dropped. Bulk actions take a correction snapshot first and restore it if the work
 * reports an error. Every state change ends with Melde calls so the bound properties refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ElreTro.Betrieb;
using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Übernimmt den Tabellen-Entwurf. Mit <paramref name="schliessen"/> wird die
    /// Tabellen-Linse danach geschlossen und <paramref name="danach"/> ausgeführt.
    /// </summary>
    private void TabelleUebernehmen(bool schliessen, Action? danach = null)
    {
        // Without a draft there is nothing to adopt, so neither the service nor danach is called.
        if (_entwurf is null) return;
        // Ein am Beleg gewähltes Muster geht mit in die Übernahme.
        var entwurf = _musterRahmen is { } muster
            ? _entwurf with { Muster = muster } : _entwurf;
        // The document is captured once so that the work and the follow-up act on the same
        // document, even if Beleg changes while the work runs.
        var beleg = Beleg;
        Starte(
            () =>
            {
                // On an error or a re-read document, the view and table are not produced and stay
                // null; the follow-up returns before it uses them, which is why ansicht is
                // dereferenced with ! further down.
                var ergebnis = _dienst.UebernimmTabelle(beleg, entwurf);
                return ergebnis.Fehler is not null || ergebnis.NeuGelesen is not null
                    ? (ergebnis, null, null)
                    : (ergebnis, _dienst.Erzeuge(beleg), _dienst.Tabelle(beleg));
            },
            (uebernommen) =>
            {
                var (ergebnis, ansicht, tabelle) = uebernommen;
                if (ergebnis.Fehler is not null)
                {
                    Meldung = ergebnis.Fehler;
                    MeldungIstFehler = true;
                    return;
                }
                // A re-read document replaces the whole table flow: the lens closes, the
                // open-table marker is reset, and the new result goes through Verarbeite with the
                // adoption message.
                if (ergebnis.NeuGelesen is { } neu)
                {
                    // Der Beleg wurde neu gelesen: die Linse schließt und das
                    // neue Ergebnis wird weiterverarbeitet.
                    ZeigeTabelle(null, null);
                    _tabelleGeoeffnetFuer = null;
                    Verarbeite(neu, false, null, true, ergebnis.Meldung);
                    return;
                }
                MerkeLayoutAenderung(ergebnis, null);
                // The status text joins the service message with a summary of the positions in the
                // new view.
                LadeTabellenAnsicht(ansicht!, tabelle,
                    ergebnis.Meldung + " " + PositionsZusammenfassung(ansicht!));
                // Without schliessen the lens stays open, and danach is never invoked.
                if (!schliessen) return;
                // Pending layout items are applied first; closing the lens and danach are passed
                // on as the steps to run afterwards.
                if (HatVorgemerktes)
                {
                    Layoutwerkzeuge.WendeVorgemerktesAn(
                        () => ZeigeTabelle(null, null), danach);
                    return;
                }
                ZeigeTabelle(null, null);
                danach?.Invoke();
            });
    }

    /// <summary>
    /// Das Verwerfen, das gleich die nächste Vorschau anzeigt
    /// (Weiterblättern), schließt nicht – ein Flackern über den
    /// Umweg der Wertelinse wäre zu sehen gewesen.
    /// </summary>
    private void VerwirfVorschau(bool schliessen)
    {
        // When closing, no table is requested, so the follow-up takes the branch for a null table.
        var beleg = Beleg;
        Starte(
            () => (_dienst.Erzeuge(beleg), schliessen ? null : _dienst.Tabelle(beleg)),
            (erzeugt) =>
            {
                var (ansicht, tabelle) = erzeugt;
                // The preview flag is cleared before anything else, because LadeLesarten ignores
                // calls and results while it is set.
                _vorschauAktiv = false;
                MeldeSiegel();
                // Der Rahmen am Beleg verfliegt mit der Vorschau.
                _musterRahmen = null;
                // The "no layout created" text needs a table marked Neu, so the closing branch
                // always reports "unchanged", because its table is null.
                var hinweis = tabelle is { Neu: true }
                    ? "Vorschau verworfen – es wurde kein Layout angelegt."
                    : "Vorschau verworfen – das Layout ist unverändert.";
                // Closing path: display ends, the freshly built view replaces the old one, the XML
                // is dropped and reported, and the table lens is shut.
                if (tabelle is null)
                {
                    BeendeZeigen();
                    _ansicht = ansicht;
                    _xml = null;
                    MeldeXml();
                    Uebernimm();
                    ZeigeTabelle(null, null);
                    Meldung = hinweis;
                    MeldungIstFehler = false;
                    return;
                }
                // Staying path (paging on): the table view is reloaded in place, which avoids
                // switching through the value lens.
                LadeTabellenAnsicht(ansicht, tabelle, hinweis);
            });
    }

    /// <summary>Die alternativen Deutungen der Tabelle für den aktuellen Beleg.</summary>
    public ObservableCollection<LesartZeile> Lesarten { get; } = new();
    public bool HatLesarten => Lesarten.Count > 0;

    /// <summary>
    /// Ob die Lesarten gerade zu klären sind – als aktueller Klärpunkt oder
    /// unter den offenen freiwilligen Punkten.
    /// </summary>
    public bool LesartenUnterZuKlaeren =>
        HatLesarten && !TabellenLinse
        && ((ZuKlaeren.Aktuell?.Punkt?.Art == KlaerArt.KopfAngabe)
            || (ZuKlaeren.FreiwilligOffen
                && ZuKlaeren.Freiwillige.Any(a => a.Punkt?.Art == KlaerArt.KopfAngabe)));

    /// <summary>
    /// Matches by an ordinal prefix of the reading's display name.
    /// </summary>
    public bool HatLesartWieGedruckt => Lesarten.Any(l => l.Name.StartsWith(
        "Spalten wie gedruckt", StringComparison.Ordinal));

    /// <summary>
    /// Holt die Lesarten der Tabelle, sofern nicht sofort, im Hintergrund.
    /// Haben sich Beleg, Ansicht oder der Lauf inzwischen geändert, wird das
    /// Ergebnis verworfen.
    /// </summary>
    private async void LadeLesarten()
    {
        // Skips while a preview is active, or when nothing is loading and the readings already
        // belong to this exact view instance.
        if (_vorschauAktiv || (!Laedt && ReferenceEquals(_lesartenFuer, _ansicht))) return;
        // Each call takes a new run number, and only the newest run may write its results.
        var lauf = ++_lesartenLauf;
        var beleg = Beleg;
        var ansicht = _ansicht;
        // While loading, the marker stays null, so a later call after loading finishes will fetch
        // again.
        _lesartenFuer = Laedt ? null : ansicht;
        IReadOnlyList<TabellenLesart> lesarten = Array.Empty<TabellenLesart>();
        // When loading, without a document, or when the service reports no need, the list stays
        // empty, and the existing rows are then cleared.
        if (!Laedt && beleg is not null && PruefAnsichtDienst.BrauchtLesarten(ansicht))
        {
            try
            {
                // With _sofort the service runs on the calling thread; otherwise it runs through
                // Task.Run and the method continues after the await.
                lesarten = _sofort
                    ? _dienst.TabellenLesarten(beleg, ansicht)
                    : await Task.Run(() => _dienst.TabellenLesarten(beleg, ansicht));
            }
            catch (Exception ex)
            {
                // A failure is logged as a warning and treated like "no readings", so the UI
                // simply shows none.
                Protokoll.Warnung("Lesarten der Tabelle konnten nicht ermittelt werden: " + ex.Message);
                lesarten = Array.Empty<TabellenLesart>();
            }
        }
        // Drops the result if a newer run started, the document or view changed, or a preview
        // began meanwhile; empty replacing empty is skipped to avoid needless rebuilds.
        if (lauf != _lesartenLauf || !ReferenceEquals(beleg, Beleg)
            || !ReferenceEquals(ansicht, _ansicht) || _vorschauAktiv
            || (lesarten.Count == 0 && Lesarten.Count == 0))
            return;
        Lesarten.Clear();
        foreach (var lesart in lesarten)
            Lesarten.Add(new LesartZeile(lesart, SieheLesart));
        MeldeLesarten();
        BaueListe();
    }

    /// <summary>Die Meldungsfolge einer neuen Lesart-Liste.</summary>
    internal void MeldeLesarten()
    {
        // Tasks, status and markers are rebuilt before the property notifications, so bindings
        // read the new list.
        BaueAufgaben();
        BaueStatus();
        BaueMarkierungen();
        Melde(nameof(HatLesarten));
        Melde(nameof(LesartenUnterZuKlaeren));
        Melde(nameof(HatLesartWieGedruckt));
        Melde(nameof(HatSpaltenVorschlag));
        MeldeTabellenVorschlaege();
    }

    /// <summary>Zeigt die gewählte Lesart als Vorschau; gespeichert wird
    /// erst mit „Übernehmen“.</summary>
    private void SieheLesart(LesartZeile zeile)
    {
        // Clicks are ignored while work is running.
        if (Laeuft) return;
        // Exactly the clicked row is flagged as shown; all others are reset.
        foreach (var anderes in Lesarten)
            anderes.Gezeigt = ReferenceEquals(anderes, zeile);
        Reiter = 0;
        _spaltenHinweis = $"Lesart „{zeile.Name}“: {zeile.Satz}. Stimmt sie, " +
            $"„{UebernehmenText}“ (für diesen Beleg; fürs Layout mit Haken); sonst „Verwerfen“.";
        ZeigeVorschau(zeile.Lesart.Entwurf, zeile.Lesart.Vorschau, true);
    }

    /// <summary>Die vorhandenen Tabellen-Vorschläge in der Reihenfolge ihrer Art.</summary>
    private List<TabellenVorschlagArt> TabellenVorschlaege
        => Enum.GetValues<TabellenVorschlagArt>().Where(Vorhanden).ToList();

    /// <summary>
    /// Any other kind, such as Weglassen, is present when a general table suggestion exists.
    /// </summary>
    private bool Vorhanden(TabellenVorschlagArt art) => art switch
    {
        TabellenVorschlagArt.Teilung   => GedruckteSpaltenSicht.HatTeilungsVorschlag,
        TabellenVorschlagArt.Lesarten  => HatLesarten,
        TabellenVorschlagArt.Spalten   => HatSpaltenVorschlag,
        _                              => HatTabellenVorschlag,
    };

    /// <summary>Der Platz einer Vorschlagskachel: der erste Vorschlag steht vorn,
    /// die übrigen hinter einem freien Platz; fehlende Vorschläge ganz hinten.</summary>
    private int VorschlagRang(TabellenVorschlagArt art)
    {
        // Present kinds take their index in enum order, with slot 1 left free: with Lesarten and
        // Spalten present, Lesarten gets 0 and Spalten gets 2. Absent kinds sort after them at 10
        // plus their enum value.
        var pos = TabellenVorschlaege.IndexOf(art);
        if (pos >= 0)
            return pos == 0 ? 0 : pos + 1;
        return 10 + (int)art;
    }

    /// <summary>Sichtbar ist der erste Vorschlag, die weiteren nur aufgeklappt.</summary>
    private bool VorschlagSichtbar(TabellenVorschlagArt art)
    {
        // folge[0] is read only after Contains succeeded, so the list is never empty at that
        // point.
        var folge = TabellenVorschlaege;
        return folge.Contains(art) && (folge[0] == art ||
            _weitereVorschlaegeOffen);
    }

    public int TeilungsRang => VorschlagRang(TabellenVorschlagArt.Teilung);
    public int LesartenRang => VorschlagRang(TabellenVorschlagArt.Lesarten);
    public int SpaltenRang => VorschlagRang(TabellenVorschlagArt.Spalten);
    public int WeglassenRang => VorschlagRang(TabellenVorschlagArt.Weglassen);
    public bool TeilungSichtbar => VorschlagSichtbar(TabellenVorschlagArt.Teilung);
    public bool LesartenSichtbar => VorschlagSichtbar(TabellenVorschlagArt.Lesarten);
    public bool SpaltenVorschlagSichtbar => VorschlagSichtbar(TabellenVorschlagArt.Spalten);
    public bool WeglassenSichtbar => VorschlagSichtbar(TabellenVorschlagArt.Weglassen);

    /// <summary>Nur bei mehr als einem Vorschlag gibt es den Knopf zum Aufklappen.</summary>
    public bool HatWeitereVorschlaege => TabellenVorschlaege.Count > 1;

    public string WeitereVorschlaegeText =>
        _weitereVorschlaegeOffen ? "Weitere Vorschläge ▴"
        : "Weitere Vorschläge ▾";

    /// <summary>
    /// Created on first use; it toggles the expanded state and refreshes every rank and visibility
    /// property.
    /// </summary>
    public Befehl WeitereVorschlaegeBefehl => _weitereVorschlaegeBefehl
        ??= new Befehl(() => { _weitereVorschlaegeOffen = !_weitereVorschlaegeOffen;
                        MeldeTabellenVorschlaege(); });

    private void MeldeTabellenVorschlaege()
    {
        Melde(nameof(TeilungsRang));
        Melde(nameof(LesartenRang));
        Melde(nameof(SpaltenRang));
        Melde(nameof(WeglassenRang));
        Melde(nameof(TeilungSichtbar));
        Melde(nameof(LesartenSichtbar));
        Melde(nameof(SpaltenVorschlagSichtbar));
        Melde(nameof(WeglassenSichtbar));
        Melde(nameof(HatWeitereVorschlaege));
        Melde(nameof(WeitereVorschlaegeText));
    }

    /// <summary>Lädt die Lesarten neu; die Wahl beginnt von vorn.</summary>
    private void LadeLesartenNeu()
    {
        // Keine Lesart steht mehr als die gezeigte.
        foreach (var l in Lesarten) l.Gezeigt = false;
        LadeLesarten();
    }

    private static bool IstMarkierbar(PositionsZeileAnzeige z)
        => !z.IstEntwurf && !z.IstEntfernt && !z.IstErsatz;
    private IEnumerable<PositionsZeileAnzeige> Markierte
        => Positionen.Where(p => p.IstMarkiert);
    public int MarkierteAnzahl => Markierte.Count();
    public bool HatMarkierte => MarkierteAnzahl > 0;
    public string MarkierungText
        => MarkierteAnzahl == 1 ? "1 Position markiert"
            : $"{MarkierteAnzahl} Positionen markiert";
    public string MarkierteSatzEingabe
    {
        get => _markierteSatzEingabe;
        set => Setze(ref _markierteSatzEingabe, value);
    }
    public Befehl<string> MarkierteSatzBefehl => _markierteSatzBefehl
        ??= new Befehl<string>(SetzeSatzMarkierte);
    public Befehl MarkierungAufhebenBefehl => _markierungAufhebenBefehl
        ??= new Befehl(HebeMarkierungAuf);
    public Befehl AlleMarkierenBefehl => _alleMarkierenBefehl
        ??= new Befehl(MarkiereAlle);

    /// <summary>Klick markiert oder entmarkiert eine Zeile; mit <paramref name="bereich"/>
    /// wird vom Anker bis zur Zeile alles markiert. Beim ersten Markieren wird die
    /// zuvor gewählte Zeile mitmarkiert.</summary>
    public void Markiere(PositionsZeileAnzeige zeile, bool bereich)
    {
        // Draft, removed and replacement rows, and any click while work runs, leave the marks
        // unchanged.
        if (!IstMarkierbar(zeile) || Laeuft) return;
        var sichtbar = Positionen.ToList();
        // The anchor is the last clicked row or, failing that, the current selection if that row
        // can be marked.
        var anker = _markAnker ?? (PositionsAuswahl is { } a && IstMarkierbar(a) ? a : null);
        var bereichGesetzt = false;
        if (bereich && anker is not null)
        {
            // If the anchor is no longer in the list, the range is not set and the click falls
            // back to a plain toggle.
            var von = sichtbar.IndexOf(anker);
            if (von >= 0)
            {
                var bis = sichtbar.IndexOf(zeile);
                // With the anchor at index 5 and a click at 2, the range starts at 2 and takes 4
                // rows (2 to 5), marking only markable ones; a range never removes marks.
                var ab = Math.Min(von, bis);
                foreach (var p in sichtbar.Skip(ab).Take(Math.Abs(bis - von) + 1)
                             .Where(IstMarkierbar))
                    p.IstMarkiert = true;
                bereichGesetzt = true;
            }
        }
        if (!bereichGesetzt)
        {
            // On the first mark, a different anchor row is marked too, so two rows end up marked.
            if (!HatMarkierte && anker is not null && !ReferenceEquals(anker, zeile))
                anker.IstMarkiert = true;
            zeile.IstMarkiert = !zeile.IstMarkiert;
        }
        // The clicked row becomes the anchor for the next range click.
        _markAnker = zeile;
        MeldeMarkierung();
    }

    private void MarkiereAlle()
    {
        foreach (var p in Positionen.Where(IstMarkierbar)) p.IstMarkiert = true;
        MeldeMarkierung();
    }

    private void HebeMarkierungAuf()
    {
        foreach (var p in Positionen) p.IstMarkiert = false;
        _markAnker = null;
        MeldeMarkierung();
    }

    private void MeldeMarkierung()
    {
        Melde(nameof(MarkierteAnzahl));
        Melde(nameof(HatMarkierte));
        Melde(nameof(MarkierungText));
    }

    public string MarkierteEinheitEingabe
    {
        get => _markierteEinheitEingabe;
        set => Setze(ref _markierteEinheitEingabe, value);
    }
    public string MarkierteRabattEingabe
    {
        get => _markierteRabattEingabe;
        set => Setze(ref _markierteRabattEingabe, value);
    }
    public Befehl MarkierteWeglassenBefehl => _markierteWegBefehl
        ??= new Befehl(LasseMarkierteWeg);
    public Befehl MarkierteZurPositionDarueberBefehl => _markierteDarueberBefehl
        ??= new Befehl(MarkierteZurPositionDarueber);
    public Befehl MarkierteEinheitBefehl => _markierteEinheitBefehl
        ??= new Befehl(() => SetzeFeldMarkierte("Einheit", MarkierteEinheitEingabe));
    public Befehl MarkierteRabattBefehl => _markierteRabattBefehl
        ??= new Befehl(() => SetzeFeldMarkierte("Rabatt", MarkierteRabattEingabe));

    public static string WeglassenText
        => AktionsKatalog.Text(ObjektArt.Position, KatalogAktion.Weglassen);
    public static string ZurPositionDarueberText
        => AktionsKatalog.Text(ObjektArt.Position, KatalogAktion.ZurPositionDarueber);

    /// <summary>Führt eine Arbeit an den markierten Positionen aus; schlägt sie fehl,
    /// wird der vorige Korrekturstand wiederhergestellt.</summary>
    private void Sammelaktion(Func<WartenderBeleg, string?> arbeit, string meldung)
    {
        // Nothing happens without marks, while work runs, or when FragtWegenTabellenAenderung
        // returns true.
        if (!HatMarkierte || Laeuft || FragtWegenTabellenAenderung(null)) return;
        var beleg = Beleg;
        Starte(
            () =>
            {
                // The correction state is saved before the work; on an error it is written back,
                // but only if a snapshot existed.
                var stand = _dienst.KorrekturStand(beleg);
                var fehler = arbeit(beleg);
                if (fehler is not null && stand is not null)
                    _dienst.SetzeKorrekturStand(beleg, stand);
                return fehler;
            },
            (fehler) =>
            {
                // The anchor is cleared either way, because the reload replaces the rows.
                _markAnker = null;
                if (fehler is not null)
                {
                    LadeNeuOhneFeld(fehler);
                    MeldungIstFehler = true;
                    return;
                }
                LadeNeuOhneFeld(meldung);
            });
    }

    /// <summary>
    /// The IDs come from the Zaehlende rows, which are read before the work starts.
    /// </summary>
    private List<string> MarkierteKennungen()
        => Zaehlende.Where(p => p.IstMarkiert).Select(p => p.Position.Id).ToList();

    private void LasseMarkierteWeg()
    {
        var ids = MarkierteKennungen();
        Sammelaktion(beleg => _dienst.LassePositionenWeg(beleg, ids),
            $"{ids.Count} Position(en) weggelassen – gilt nur für diesen Beleg.");
    }

    /// <summary>Hängt jede markierte Position als Langtext an die nächste nicht
    /// markierte Position darüber; Positionen mit Betrag sind ausgenommen.</summary>
    private void MarkierteZurPositionDarueber()
    {
        var zeilen = Zaehlende;
        var paare = new List<(string Position, string Ziel)>();
        foreach (var zeile in zeilen.Where(p => p.IstMarkiert))
        {
            // One marked position with a nonzero total stops the whole action before anything is
            // changed.
            if (zeile.Position.Gesamt != 0m)
            {
                Meldung = $"Position {NameVon(zeile)} hat einen Betrag " +
                    $"({zeile.Position.Gesamt.ToString("N2", CultureInfo.GetCultureInfo("de-DE"))} €), der als " +
                    "Langtext entfiele – bitte einzeln über das Menü der Position.";
                MeldungIstFehler = true;
                return;
            }
            // The target is the nearest unmarked row above. For rows A, B(marked), C(marked), both
            // B and C go to A.
            var darueber = zeilen.Take(zeilen.IndexOf(zeile)).LastOrDefault(p => !p.IstMarkiert);
            if (darueber is null)
            {
                Meldung = "Position " + NameVon(zeile) + " hat keine Position darüber, die nicht markiert ist.";
                MeldungIstFehler = true;
                return;
            }
            paare.Add((zeile.Position.Id, darueber.Position.Id));
        }
        // There is one service call per target row; because FirstOrDefault stops at the first
        // error, later groups are not run, and Sammelaktion then restores the snapshot.
        Sammelaktion(
            beleg => paare.GroupBy(p => p.Ziel)
                .Select(g => _dienst.NimmZurPosition(beleg, g.Select(p => p.Position).ToList(), g.Key, false))
                .FirstOrDefault(f => f is not null),
            $"{paare.Count} Position(en) als Langtext zur Position darüber – gilt nur für diesen Beleg.");
    }

    private void SetzeFeldMarkierte(string feld, string? wert)
    {
        // A blank input does nothing, and the inputs are kept.
        if (string.IsNullOrWhiteSpace(wert)) return;
        var ids = MarkierteKennungen();
        // For a discount, "5%" is described as "Rabatt 5 %"; a unit value is quoted after
        // trimming.
        var beschreibung = feld == "Rabatt"
            ? "Rabatt " + wert.Replace("%", string.Empty).Trim() + " %"
            : "Einheit „" + wert.Trim() + "“";
        Sammelaktion(
            beleg => ids
                .Select(id => _dienst.SetzePositionsFelder(beleg, id,
                    new Dictionary<string, string> { [feld] = wert }))
                .FirstOrDefault(f => f is not null),
            $"{ids.Count} Position(en): {beschreibung} – gilt nur für diesen Beleg.");
        // Both inputs are cleared once the action has been handed over, whichever field was used.
        MarkierteEinheitEingabe = string.Empty;
        MarkierteRabattEingabe = string.Empty;
    }

    private void SetzeSatzMarkierte(string? satz)
    {
        // A non-blank command parameter takes precedence over the text typed into the input.
        var text = string.IsNullOrWhiteSpace(satz) ? MarkierteSatzEingabe : satz;
        var ids = Markierte.Select(p => p.Position.Id).ToList();
        if (ids.Count == 0 || string.IsNullOrWhiteSpace(text) || FragtWegenTabellenAenderung(null)) return;
        var beleg = Beleg;
        Starte(
            () => _dienst.SetzeSteuersatzFuerPositionen(beleg, ids, text),
            (fehler) =>
            {
                if (fehler is not null)
                {
                    Meldung = fehler;
                    MeldungIstFehler = true;
                    return;
                }
                // For the message, "19%" becomes "19", and the text is formatted with the German
                // culture.
                var prozent = text.Replace("%", string.Empty).Trim();
                MarkierteSatzEingabe = string.Empty;
                _markAnker = null;
                LadeNeuOhneFeld(string.Create(CultureInfo.GetCultureInfo("de-DE"),
                    $"{ids.Count} Position(en) auf {prozent} % gesetzt – gilt nur für diesen Beleg."));
            });
    }

    public bool LinsenSichtbar => !XmlSichtbar;
    public bool WerteLinse => _tabelle is null;
    /// <summary>
    /// With a table loaded, BezahlCodeSicht decides between the table lens and the payment-code
    /// lens; without one, the value lens shows.
    /// </summary>
    public bool TabellenLinse => _tabelle is not null && !BezahlCode.BezahlCodeSicht;
    public bool BezahlCodeLinse => _tabelle is not null && BezahlCode.BezahlCodeSicht;
    public bool BezahlCodeLinseMoeglich => BezahlCode.BezahlCodeSichtMoeglich;
    public bool KopfUndFussSichtbar => _tabelle is null;

    public Befehl WerteLinseBefehl => _werteLinseBefehl
        ??= new Befehl(() =>
        {
            if (Laeuft || _tabelle is null) return;
            // If leaving needs confirmation, only the question is raised and the lens stays.
            if (FragtVorDemVerlassen)
            {
                LinsenFrage = true;
                return;
            }
            // A table still open at the document is adopted first, with closing, instead of being
            // closed directly.
            if (TabelleAmBelegOffen)
            {
                UebernimmTabelleAmBeleg(true, null, false);
                return;
            }
            SchliesseTabelle();
        });
}
