using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using ElreTro.Betrieb;
using ElreTro.Desktop.Dienste;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Belegprüfungs-Modell, aus dem die Prüfseite zeichnet.
///
/// Jede Prüfstelle des Belegs ist eine Aufgabe (KlaerPunkt); das Sachgebiet legt
/// fest, worüber entschieden wird.
/// </summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>Der Sprung zur nächsten offenen Prüfstelle.</summary>
    public Befehl NaechsterPunktBefehl => _naechsterPunktBefehl ??= new Befehl(
        () => SpringeZuPunkt(1));

    /// <summary>True, wenn der Sprung anspringt; false am Ende der Kette.</summary>
    public bool SpringeZuPunkt(int richtung) => ZuKlaeren.Springe(richtung);

    /// <summary>
    /// Die wartenden Belege des Prüfordners, von außen geliefert – das Prüffenster
    /// wechselt dann von Beleg zu Beleg, solange welche offen sind.
    /// </summary>
    public Func<IReadOnlyList<WartenderBeleg>>? Belegliste
    {
        get => _belegliste;
        set { _belegliste = value; AktualisiereBelegliste(); }
    }

    /// <summary>Nach dem Erkennen der Belegnummern neu lesen.</summary>
    public void AktualisiereBelegliste() => AktualisiereBelegliste(null);
    public void AktualisiereBelegliste(IReadOnlyList<WartenderBeleg>? vorgelesen)
    {
        // With no source set, the list is always empty, even if a pre-read list is passed. A
        // pre-read list is used instead of calling the source again, and it is copied so later
        // changes to the source don't show up here.
        _liste = _belegliste is null ? [] : [.. vorgelesen ?? _belegliste()];
        Melde(nameof(BelegNummer));
        Melde(nameof(BelegAnzahl));
        Melde(nameof(BelegNavText));
        Melde(nameof(MehrereBelege));
        Melde(nameof(WeitereWartend));
        BaueBelegListe();
        VorigerBelegBefehl?.MeldeAenderung();
        NaechsterBelegBefehl?.MeldeAenderung();
    }

    /// <summary>
    /// Paths are compared case-insensitively. The result is -1 when the opened document is not in
    /// the list, for example after it has been finished, and the counters and neighbours below
    /// handle that case separately.
    /// </summary>
    private int Index => _liste.FindIndex(b => string.Equals(b.PdfPfad, Beleg.PdfPfad, StringComparison.OrdinalIgnoreCase));

    /// <summary>Die Nummer des geöffneten Belegs in der Liste, ab 1.</summary>
    public int BelegNummer => Index + 1;
    /// <summary>Wie viele Belege gerade auf eine Prüfung warten.</summary>
    public int BelegAnzahl => _liste.Count;
    /// <summary>Ob mehr als ein Beleg wartet – erst dann zählt der Wechsel.</summary>
    public bool MehrereBelege => _liste.Count > 1 || (_liste.Count == 1 && Index < 0);

    /// <summary>„Beleg 1 von 4" beziehungsweise „3 weitere wartend".</summary>
    public string BelegNavText => Index >= 0
        ? $"Beleg {Index + 1} von {_liste.Count}"
        : $"{_liste.Count} weitere wartend";

    /// <summary>Wie viele Belege außer dem geöffneten warten.</summary>
    public int WeitereWartend => _liste.Count(b => !string.Equals(b.PdfPfad, Beleg.PdfPfad, StringComparison.OrdinalIgnoreCase));

    /// <summary>Zu dem vom Nutzer eingestellten Handbuch-Ziel, sonst zum gebauten.</summary>
    public void OeffneHandbuch()
    {
        HandbuchOeffner.Oeffne(
            HandbuchPfad,
            OeffneDatei,
            text =>
            {
                // Failures to open the manual are shown as an error message in the window and are
                // not thrown to the caller.
                Meldung = text;
                MeldungIstFehler = true;
            });
    }

    /// <summary>Die Stelle in den Ablagen des Nutzers – ein Dateiort.</summary>
    public Func<string?> HandbuchPfad { get; set; } = HandbuchOeffner.StandardPfad;
    /// <summary>Öffnet eine Datei oder Webseite mit dem Grundprogramm des Systems.</summary>
    public Action<string> OeffneDatei { get; set; } = HandbuchOeffner.OeffneMitWindows;

    /// <summary>Blättert zum vorigen Beleg der Liste, am Anfang nicht.</summary>
    public Befehl VorigerBelegBefehl { get; private set; } = null!;
    /// <summary>Blättert zum nächsten Beleg der Liste, am Ende nicht.</summary>
    public Befehl NaechsterBelegBefehl { get; private set; } = null!;

    /// <summary>
    /// Der Nachbar des geöffneten Belegs in der Liste. Steht der geöffnete nicht
    /// darin, führt vorwärts zum ersten und rückwärts zum letzten wartenden Beleg.
    /// </summary>
    private WartenderBeleg? Nachbar(int richtung)
    {
        if (_liste.Count == 0)
            return null;
        // Index scans the whole list, so it is read once here rather than at every use.
        var index = Index;
        // If the opened document is not in the list, there is no position to step from. Forward
        // goes to the first waiting document and back goes to the last, so with three waiting,
        // forward gives index 0 and back gives index 2.
        if (index < 0)
            return richtung <= 0 ? _liste[^1] : _liste[0];
        var ziel = index + richtung;
        // Past either end there is no neighbour, and the list does not wrap around.
        if (ziel < 0 || ziel >= _liste.Count)
            return null;
        return _liste[ziel];
    }

    /// <summary>Wechselt zu einem anderen wartenden Beleg, sofern gerade nichts läuft.</summary>
    public void WechsleZu(WartenderBeleg beleg)
    {
        // While work is running, the request is dropped silently. Otherwise any open work is dealt
        // with before the switch.
        if (!Laeuft)
            MitOffenerArbeit(() => Wechsle(beleg));
    }

    private void Wechsle(WartenderBeleg beleg)
    {
        // Everything tied to the previous document is cleared before Beleg changes, so no pending
        // question, follow-up or cached page image carries over to the new one.
        _verworfeneHaken = -1;
        _nachArbeit = null;
        _arbeitsFrage = null;
        _arbeitsWeiter = null;
        BeendeZeigen();
        ZeigeTabelle(null, null);
        LeereVerlauf();
        _ablage = new LernAblage();
        _gesehen.Clear();
        OffeneBestaetigung = null;
        _gespeichert = false;
        Erledigt = false;
        // The finished card belongs to the receipt before; the next one starts without it.
        _fertigText = string.Empty;
        Melde(nameof(FertigSichtbar));
        Meldung = string.Empty;
        MeldungIstFehler = false;
        // Beleg has to be set before AktualisiereBelegliste runs below, because Index and the
        // navigation text look up the opened document by its path.
        Beleg = beleg;
        _bilder.Clear();
        _bildLaeuft.Clear();
        _xml = null;
        MeldeXml();
        _seite = 1;
        Reiter = 0;
        // In immediate mode the view is built synchronously. Otherwise a placeholder view with
        // only the document and its reason is shown while LadeAsync fills in the rest.
        if (_sofort)
        {
            _ansicht = ErzeugeOderNotansicht(beleg);
        }
        else
        {
            _ansicht = new PruefAnsicht { Beleg = beleg, Grund = beleg.Grund };
            Laedt = true;
        }
        // Uebernimm runs after _ansicht is replaced, so the window shows the new view and not the
        // previous document's data.
        Uebernimm();
        Melde(nameof(Titel));
        AktualisiereBelegliste();
        if (!_sofort)
            LadeAsync();
    }

    public string Grund => _ansicht.Grund;
    public bool HatGrund => !string.IsNullOrWhiteSpace(Grund);

    /// <summary>Der Grund, mit der Bitte ums Eintragen als eigenem Satz.</summary>
    public string GrundAnzeige =>
        Regex.Replace(Grund, @"\s*[-–]\s*bitte im Prüffenster eintragen\.?$", ". Bitte eintragen.");

    public string Zusammenfassung => _ansicht.Zusammenfassung;
    public string? FruehereFassung => _ansicht.FruehereFassung;
    public bool HatFruehereFassung => !string.IsNullOrEmpty(FruehereFassung);

    public string VorlageText => !string.IsNullOrEmpty(_ansicht.Vorlage)
        ? "Gelesen mit Layout „" + _ansicht.Vorlage + "“."
        : "Kein gelerntes Layout passt zu diesem Beleg.";

    public double SeitenBreite => _ansicht.SeitenBreite;
    public double SeitenHoehe => _ansicht.SeitenHoehe;

    public ObservableCollection<FeldZeile> Felder { get; } = [];
    public ObservableCollection<PositionsZeileAnzeige> Positionen { get; } = [];
    public ObservableCollection<AenderungsZeile> Aenderungen { get; } = [];

    public bool HatAenderungen => Aenderungen.Count > 0;
    /// <summary>
    /// Only exactly one change takes the singular title, and zero changes read as plural with
    /// "(0)".
    /// </summary>
    public string AenderungenTitel => Aenderungen.Count != 1
        ? $"Ihre Änderungen an diesem Beleg ({Aenderungen.Count})"
        : "Ihre Änderung an diesem Beleg";

    public Befehl AlleZuruecknehmenBefehl { get; private set; } = null!;

    public ObservableCollection<AufgabeZeile> Aufgaben => ZuKlaeren.Aufgaben;
    public bool HatAufgaben => Aufgaben.Count > 0;
    public bool NichtsZuKlaeren => _bewertung.NichtsZuKlaeren;

    public bool NichtsGewaehlt => Auswahl is null && PositionsAuswahl is null && _tabelle is null;
    public bool FeldGewaehlt => Auswahl is not null;
    public bool FeldNurAnzeige => Auswahl is not null && !KannZeigen && Auswahl.Herkunft == FeldHerkunft.Automatisch;
    public string AuswahlHinweis => Auswahl?.Hinweis ?? string.Empty;

    public bool PositionGewaehlt => PositionsAuswahl is not null;
    public string PositionKorrekturText => PositionsAuswahl?.KorrekturText ?? string.Empty;
    public bool PositionHatKorrektur => PositionsAuswahl?.HatKorrektur ?? false;
    public bool PositionIstBestehend => PositionsAuswahl is { IstEntwurf: false };
    public bool PositionKannZurueck => PositionHatKorrektur && PositionIstBestehend;

    internal static bool IstOptionaleLuecke(PruefFeld feld) => PruefBewertung.IstOptionaleLuecke(feld);

    private PruefLage Lage() => new()
    {
        Laedt = Laedt,
        VorschauAktiv = _vorschauAktiv,
        KopfVerglichen = KopfVerglichen,
        PositionenVerglichen = PositionenVerglichen,
        Gesehen = _gesehen,
        Lesarten = TabellenLinse ? 0 : Lesarten.Count,
        Eingetragen = Eingaben
            .Where(e => !string.IsNullOrWhiteSpace(e.Wert) && e.Fehler.Length == 0)
            .Select(e => e.Anfrage.Schluessel)
            .ToList(),
    };

    private void Bewerte() => _bewertung = PruefBewertung.Bewerte(_ansicht, Lage());

    private void BaueAufgaben()
    {
        // The order matters here. The input fields have to exist before Bewerte reads them through
        // Lage, and the rating has to exist before the points are built from it.
        PruefeHakenBeleg();
        BaueAngaben();
        Bewerte();
        // Rows are matched by field instance, not by value. Two distinct fields with equal
        // contents therefore get separate rows, and if one field has several rows, TryAdd keeps
        // the first.
        var zeileVon = new Dictionary<PruefFeld, FeldZeile>(ReferenceEqualityComparer.Instance);
        foreach (var zeile in Felder)
            zeileVon.TryAdd(zeile.Feld, zeile);
        ZuKlaeren.Setze(_bewertung.ZuKlaeren.Select(k => BauePunkt(k, zeileVon)).ToList());
        foreach (var zeile in Felder)
            zeile.OhnePunkt = _bewertung.OhnePunkt.Any(g => ReferenceEquals(g, zeile.Feld));
        Melde(nameof(OhnePunktText));
        Melde(nameof(HatOhnePunktText));
        // Every follow-on field of the rating must have a row in Felder, otherwise this lookup
        // throws.
        _folgen = _bewertung.Folgen.Select(f => zeileVon[f]).ToList();
        MeldePunkte();
        Melde(nameof(ZahlungsFelder));
        Melde(nameof(HatAufgaben));
        Melde(nameof(NichtsZuKlaeren));
        Melde(nameof(HauptknopfGrau));
        Melde(nameof(HauptknopfGruen));
        Melde(nameof(HauptknopfTipp));
    }

    /// <summary>
    /// Ordnet jeder Zeile ihren Punkt zu: den eigenen, sonst bei Folgefeldern den
    /// Summenpunkt, sonst den Punkt ihrer Eingabe.
    /// </summary>
    private void MeldePunkte()
    {
        Melde(nameof(LesartenUnterZuKlaeren));
        // Only the first task that concerns the totals is used, and that point is shared by every
        // follow-on field that has no point of its own.
        var summenPunkt = Aufgaben.FirstOrDefault(a => a.Punkt?.Punkt?.BetrifftSummen ?? false);
        foreach (var zeile in Felder)
        {
            var punkt = ZuKlaeren.PunktVon(zeile.Feld);
            if (punkt is null)
            {
                // A field's own point comes first. A follow-on field without one falls back to the
                // totals point, and only after that is the point of its input looked up.
                punkt = _bewertung.Folgen.Any(g => ReferenceEquals(g, zeile.Feld)) ? summenPunkt : null;
                if (punkt is null && zeile.Eingabe is { } eingabe)
                {
                    // Voluntary points are searched as well, so an input that only raised an
                    // optional point still links its row.
                    punkt = Aufgaben.Concat(ZuKlaeren.Freiwillige)
                        .FirstOrDefault(a => ReferenceEquals(a.Punkt?.Eingabe, eingabe.Anfrage));
                }
            }
            zeile.Punkt = punkt;
        }
        foreach (var position in Positionen)
            position.Punkt = ZuKlaeren.PunktVonWarnung(position.Position.Nummer);
    }

    /// <summary>
    /// Setzt die Nummernschilder der Punkte neben ihre Stellen auf der Seite;
    /// ist etwas gewählt, treten die übrigen zurück.
    /// </summary>
    private void ZeichnePunktNummern(int seite, bool etwasGewaehlt)
    {
        foreach (var aufgabe in Aufgaben)
        {
            var k = aufgabe.Punkt;
            IEnumerable<Markierung> stellen;
            // A point with no task point, or one that is neither tied to fields nor open for a
            // position, has no place on the page and gets no badge.
            if (k is null)
                stellen = Enumerable.Empty<Markierung>();
            else if (k.Felder.Count > 0)
                stellen = k.Felder.Where(f => f.Stelle is not null).Select(f => f.Stelle!);
            else if (k.Art == KlaerArt.Punkt && k.Position > 0)
                stellen = _ansicht.Positionen
                    .Where(p => p.Nummer == k.Position)
                    .SelectMany(p => p.Stellen.Take(1));
            else
                stellen = Enumerable.Empty<Markierung>();

            // Only marks on the page being drawn get a badge, and other pages draw their own when
            // shown.
            foreach (var stelle in stellen.Where(st => st.Seite == seite))
            {
                // The badge is square and sits just left of the mark, aligned with its lower edge.
                // With X=100, Y=50, height 10 and a badge size of 12, it lands at 87, 48.
                var schild = new Markierung(seite, stelle.X - PunktSchild - 1, stelle.Y + stelle.Hoehe - PunktSchild, PunktSchild, PunktSchild);
                // Nothing selected means every badge is fully visible. Once something is selected,
                // only the badge of the point belonging to the selected field stays at full
                // opacity, and the rest fade to 0.35.
                var deckkraft = !etwasGewaehlt || ReferenceEquals(Auswahl?.Punkt, aufgabe) ? 1.0 : 0.35;
                Markierungen.Add(MarkierungsRahmen.Reiter(
                    schild,
                    SeitenHoehe,
                    aufgabe.FarbCode,
                    aufgabe.NummerText,
                    aufgabe.NummerText + " " + aufgabe.Zeile,
                    deckkraft));
            }
        }
    }

    private void ZeigeImBeleg(Markierung? stelle)
    {
        // Showing a place always switches to the first tab, even when there is no place to show.
        Reiter = 0;
        if (stelle is null)
            return;
        // The page is assigned only when it differs, so showing a mark on the current page does
        // not trigger a page change.
        if (Seite != stelle.Seite)
            Seite = stelle.Seite;
        StelleAngefordert?.Invoke(stelle);
    }

    public string OhnePunktText => _bewertung.OhnePunkt.Count != 0
        ? "Ohne eigenen Punkt, weil die Summen rechnerisch aufgehen: "
          + string.Join("; ", _bewertung.OhnePunkt.Select(f => $"{f.Bezeichnung} {f.Wert} – {f.Hinweis}")) + "."
        : string.Empty;

    public bool HatOhnePunktText => _bewertung.OhnePunkt.Count > 0;

    /// <summary>Der Stand, aus dem ein Punkt gebaut wurde.</summary>
    private object PunktStand() =>
        (_ansicht, _vorschauAktiv, TabellenLinse, WenigePositionen, Lesarten.Count == 1 ? Lesarten[0] : null, Positionen.Count);

    private AufgabeZeile BauePunkt(KlaerPunkt k, Dictionary<PruefFeld, FeldZeile> zeileVon)
    {
        // The state the point was built from is stored with it, so it can later be compared with
        // the current state to tell whether the point is out of date.
        var zeile = BauePunktNeu(k, zeileVon);
        zeile.Stand = PunktStand();
        return zeile;
    }

    /// <summary>
    /// Die Zeile eines Punkts unter „Zu klären“: mit offenem Punkt dessen Zeile, sonst Titel und Satz mit dem
    /// Sprung zum ersten Feld.
    /// </summary>
    private AufgabeZeile BauePunktNeu(KlaerPunkt k, Dictionary<PruefFeld, FeldZeile> zeileVon) =>
        k.Punkt is { } punkt
            ? BaueOffenenPunkt(k, punkt, zeileVon)
            : new AufgabeZeile(k.Ampel == Ampel.Rot ? "✗" : "?", FarbeFuer(k.Ampel), k.Titel,
                () => WaehleFeld(k.Felder.FirstOrDefault()?.Schluessel ?? string.Empty), k.Satz) { Punkt = k };

    private void OeffneTabellenLinse()
    {
        // The first tab is selected before the table is opened, and the open command runs only if
        // no table is selected yet, so a second call does not open it again.
        Reiter = 0;
        if (!TabelleGewaehlt)
            TabelleOeffnenBefehl.Execute(null);
    }
}
