using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>PruefViewModel – Kopfzeile, untere Knöpfe, Behebung und Tabellenmaske.</summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// The invoice image is dimmed while the supplier-invoice question is open.
    /// </summary>
    public double RechnungsbildDeckkraft => FremdFrage ? 0.45 : 1;

    /// <summary>Warndreieck-Zeile unter dem Rechnungsbild, bei einer Lieferantenrechnung.</summary>
    public string EigenerBelegWarnung => "Bei einer Lieferantenrechnung entstünde eine E-Rechnung mit Ihrer Firma als Rechnungssteller.";

    /// <summary>Einfache Entscheidungen aus PruefBewertung, die die ganze Prüfmaske 
    /// verwendet – damit Reiter, Ampel und Knopf nie auseinanderlaufen können.</summary>
    public bool IstLayoutModus => PruefBewertung.IstLayoutModus(_ansicht);
    public bool SummenproblemImNeuenLayout => PruefBewertung.SummenproblemImNeuenLayout(_ansicht);
    public bool LayoutNichtLesbar => PruefBewertung.LayoutNichtLesbar(_ansicht);

    /// <summary>Öffnet die Tabelle einmal je Beleg und Anlass: Layoutmodus, Summenproblem im 
    /// neuen Layout oder nicht lesbares Layout.</summary>
    private void OeffneTabelleBeiSummenproblem()
    {
        // The order sets the reason when several apply: layout mode before a sum problem in the
        // new layout, before an unreadable layout. No reason gives an empty string, and nothing
        // opens.
        var bedarf = IstLayoutModus ? "Layout" : SummenproblemImNeuenLayout ? "Summe" : LayoutNichtLesbar ? "Rahmen" : string.Empty;
        // The key pairs the PDF path with the reason, so each document opens the table at most
        // once per reason, and a later, different reason for the same document opens it again.
        var schluessel = Beleg.PdfPfad + "|" + bedarf;
        if (bedarf.Length == 0 || Laedt || Laeuft || TabelleGewaehlt
            || string.Equals(_tabelleGeoeffnetFuer, schluessel, StringComparison.OrdinalIgnoreCase))
            return;
        // The key is stored before the command runs, so a status rebuild set off while the table
        // opens finds the same key and stops.
        _tabelleGeoeffnetFuer = schluessel;
        TabelleOeffnenBefehl.Execute(null);
    }

    /// <summary>
    /// The rebuild button is hidden while loading, on green, in layout mode and for finished
    /// documents.
    /// </summary>
    public bool NachbauKnopfSichtbar
        => !_bewertung.Laedt && _bewertung.Ampel != Ampel.Gruen && !IstLayoutModus && !Erledigt;

    private void BaueStatus()
    {
        Bewerte();
        StatusText = _bewertung.StatusText;
        StatusFarbe = Brush.Parse(_bewertung.Laedt ? Blau : FarbeFuer(_bewertung.Ampel));
        Melde(nameof(StatusText));
        Melde(nameof(StatusFarbe));
        Melde(nameof(NachbauKnopfSichtbar));
        MeldeHaken();
        MerkeListenAmpel();
        // Die Liste zeigt für den aktuellen Beleg noch eine andere Ampel – neu aufbauen
        var aktuell = WartendeListe.FirstOrDefault(z => z.IstAktuell);
        // The list row for the current document was built from the earlier rating; the whole list
        // is rebuilt only when its traffic light differs, and never while loading.
        if (aktuell != null && !_bewertung.Laedt && aktuell.Ampel != _bewertung.Ampel)
            BaueBelegListe();
    }

    /// <summary>Meldet dem Dienst die Ampel des aktuellen Belegs für die Liste – einmal je Beleg, 
    /// Ampel und Stand; nicht beim Laden, in der Vorschau, im Layoutmodus oder bei erledigten Belegen.</summary>
    private void MerkeListenAmpel()
    {
        // With no fields yet there is no reading to report, so no light is passed to the list.
        if (_bewertung.Laedt || _vorschauAktiv || IstLayoutModus || _ansicht.Felder.Count == 0 || Erledigt)
            return;
        // The marker holds path, light and state together, so the service hears again only when
        // one of the three changes; an unchanged rating sends nothing.
        var merker = (Beleg.PdfPfad, _bewertung.Ampel, _ansicht.Stand);
        if (_listenAmpel == merker)
            return;
        _listenAmpel = merker;
        _dienst.MerkeListenAmpel(Beleg, _bewertung.Ampel, _ansicht.Stand);
    }

    // ――― Kopfzeile: welche Rechnung, welche Nummer, welcher Betrag ―――

    /// <summary>Die Rechnungskenndaten für die Kopfzeile: Kunde, Nummer und Betrag.</summary>
    private string Inhalt()
    {
        // A missing field gives an empty string, which the length checks below then leave out.
        string Feldwert(string schluessel) => _ansicht.Felder.FirstOrDefault(f => f.Schluessel == schluessel)?.Wert ?? string.Empty;
        var teile = new List<string>();
        if (!string.IsNullOrWhiteSpace(_ansicht.KundeName))
            teile.Add(_ansicht.KundeName.Trim());
        var nummer = Feldwert("Belegnummer");
        if (nummer.Length > 0)
            teile.Add((BelegTitel == "GUTSCHRIFT" ? "Gutschrift " : "Rechnung ") + nummer);
        var gesamt = Feldwert("BruttoSumme");
        if (gesamt.Length > 0)
            teile.Add(gesamt);
        return string.Join(" · ", teile);
    }

    public string KopfText
    {
        get
        {
            var inhalt = Inhalt();
            // The navigation text is left out for a single document, and empty parts are dropped
            // so no leading or doubled " · " shows. With nothing to show, the file name stands in.
            var zeile = string.Join(" · ", new[] { MehrereBelege ? BelegNavText : string.Empty, inhalt }.Where(t => t.Length > 0));
            return zeile.Length > 0 ? zeile : Dateiname;
        }
    }

    /// <summary>Tipp zur Kopfzeile: der Dateiname und der Hinweis auf die wartenden Belege.</summary>
    public string KopfTipp => Dateiname + " – Klick: alle wartenden Belege";

    /// <summary>Die anderen wartenden Belege, die die Liste im Kopfbereich aufklappt – der aktuelle mit dem Haken, 
    /// ein Klick darauf springt im selben Fenster dorthin.</summary>
    public ObservableCollection<BelegListeZeile> WartendeListe { get; } = new();

    private void BaueBelegListe()
    {
        WartendeListe.Clear();
        foreach (var beleg in _liste)
        {
            var aktuell = string.Equals(beleg.PdfPfad, Beleg.PdfPfad, StringComparison.OrdinalIgnoreCase);
            // Only the current document, and only after loading, takes the live rating; every
            // other row, and the current one while loading, takes the light the service kept for
            // the list.
            var ampel = aktuell && !_bewertung.Laedt ? _bewertung.Ampel : _dienst.AmpelFuerListe(beleg);
            WartendeListe.Add(new BelegListeZeile(beleg, aktuell, WechsleZu, ampel));
        }
        Melde(nameof(KopfText));
        Melde(nameof(KopfTipp));
    }

    // ――― Untere Knöpfe: Hauptknopf und Verwerfen ―――

    /// <summary>Aktion, die mehr tut, als nur zu schließen (z. B. Umleiten einer Lieferantenrechnung).</summary>
    public AktionsKnopf? VerwerfenAktion { get; private set; }
    public bool HatVerwerfenAktion => VerwerfenAktion != null;

    /// <summary>Verwerfen steht ganz vorn, wenn es weder Hauptknopf noch andere Aktionen gibt.</summary>
    public bool VerwerfenVorn => HatVerwerfenAktion && !HatHauptAktion
        && Aktionen.Count == 0 && EigenerBelegAktionen.Count == 0;

    /// <summary>Verwerfen kommt ins Menü, wenn es weder vorn noch neben dem Hauptknopf steht.</summary>
    public bool VerwerfenImMenue => HatVerwerfenAktion && !VerwerfenVorn && !VerwerfenNeben;

    /// <summary>… oder rechts neben dem Hauptknopf, außer im Layoutmodus und bei der Frage zur Lieferantenrechnung.</summary>
    public bool VerwerfenNeben => HatVerwerfenAktion && HatHauptAktion && !IstLayoutModus
                                  && !FremdFrage;

    /// <summary>Was den Hauptknopf an Farbe und Betrieb trägt: grau wartet er, grün steht er ein.</summary>
    public bool HauptknopfAktiv => !Laeuft;
    /// <summary>
    /// Grey and green both come from the same rating, which Bewerte refreshes on every value or
    /// error change.
    /// </summary>
    public bool HauptknopfGrau => _bewertung.ErstellenWartet;
    public bool HauptknopfGruen => _bewertung.ErstellenBereit;

    /// <summary>Ob fehlende oder fehlerhafte Angaben das Erstellen sperren.</summary>
    private bool HauptknopfGesperrt => PruefBewertung.ErstellenGesperrt(_ansicht);

    /// <summary>Jede Änderung an Wert oder Fehler einer Eingabe bewertet neu und meldet den Hauptknopf.</summary>
    private void EingabeGetippt(object? quelle, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only value and error changes rate again; other property changes on an entry are passed
        // over.
        if (e.PropertyName is not (nameof(EingabeZeile.Wert) or nameof(EingabeZeile.Fehler)))
            return;
        Bewerte();
        Melde(nameof(HauptknopfGrau));
        Melde(nameof(HauptknopfGruen));
        Melde(nameof(HauptknopfTipp));
    }

    /// <summary>Was am grauen Hauptknopf hilft – sonst der Tastenhinweis.</summary>
    public string HauptknopfTipp => HauptknopfGrau
        ? (HauptknopfGesperrt ? "Rot markierte Angaben fehlen oder sind fehlerhaft. " : string.Empty)
          + _bewertung.WartetText + " – ein Klick zeigt, was noch fehlt."
        : "Strg+Enter – danach kommt der nächste Beleg";

    /// <summary>Hält das Erstellen an, solange die Bewertung es noch nicht zulässt, und zeigt, was fehlt.</summary>
    private bool HaeltVorDemErstellen(AktionsAngebot angebot, bool eingetragenZaehlt = false)
    {
        if (angebot.Aktion != BelegAktion.ErneutVerarbeiten || IstLayoutModus)
            return false;
        // Frisch bewerten; Eingetragenes zählt nur auf Wunsch mit
        var ansicht = _ansicht;
        // Unless asked for, the entries typed so far are left out of the fresh rating, so the
        // button stops on what is still open in the document itself and not on values only typed
        // in.
        var lage = eingetragenZaehlt ? Lage() : Lage() with { Eingetragen = Array.Empty<string>() };
        var bewertung = PruefBewertung.Bewerte(ansicht, lage);
        if (bewertung.ErstellenBereit)
            return false;
        Protokolliere($"„{angebot.Text}“ – nicht erstellt: {bewertung.WartetText}.", false);
        // Required entries that already have a value are completed first; this goes before the
        // "nothing open" check, which would otherwise reread the document and leave those values
        // out.
        if (!bewertung.Laedt && Eingaben.Any(e => !e.Anfrage.Optional && !string.IsNullOrWhiteSpace(e.Wert)))
        {
            Ergaenze();
            return true;
        }
        // Nichts mehr offen – neu lesen statt ins Leere zu warten
        if (!bewertung.Laedt && bewertung.OffenZahl == 0)
        {
            Fuehre(new AktionsAngebot(BelegAktion.NeuLesen, "Neu lesen", string.Empty, string.Empty));
            return true;
        }
        // While loading there is nowhere yet to jump; only the message is shown.
        if (!bewertung.Laedt)
            ZuKlaeren.SpringeZumErsten();
        Meldung = bewertung.WartetText + ".";
        MeldungIstFehler = false;
        return true;
    }

    // ――― Wo die Behebung greift: Reiter, Tabellen-Hinweis und „Beheben“ ―――

    /// <summary>Ob der Fehler eine Behebung mit eigenem Knopf hat.</summary>
    public bool HatBehebung => _ansicht.Behebung != null && !Laedt && !IstLayoutModus;
    public string BehebungText => _ansicht.Behebung?.Text ?? string.Empty;
    public string BehebungKnopf => _ansicht.Behebung?.Knopf ?? string.Empty;
    public string BehebungTipp => (_ansicht.Behebung?.ImFenster ?? false)
        ? "Öffnet „Layout bearbeiten“ – dort im Beleg einen Rahmen um die Positionstabelle ziehen"
        : "Das Fenster schließt, der Beleg bleibt in „Zu prüfen“";

    /// <summary>Fordert den Sprung zu der Stelle an, an der der Fehler behoben wird.</summary>
    public event Action<UebersichtZiel, string, string, string>? BehebungAngefordert;

    public Befehl BehebungBefehl => _behebungBefehl ??= new(() =>
    {
        if (_ansicht.Behebung is null || Laeuft)
            return;
        // Die Behebung liegt im Fenster: Positionenreiter und Tabelle öffnen
        if (_ansicht.Behebung.ImFenster)
        {
            // 0 is the positions tab, which shows table, frame and columns in one view.
            Reiter = 0;   // Positionenreiter
            if (!TabelleGewaehlt)
                TabelleOeffnenBefehl.Execute(null);
            return;
        }
        // Ungespeicherte Eingaben gingen beim Schließen verloren – erst nachfragen
        if (Eingaben.Any(e => !string.IsNullOrWhiteSpace(e.Wert)) && !_gespeichert)
        {
            _behebungFrage = new AktionsAngebot(BelegAktion.NeuLesen, string.Empty,
                "Ihre Eingaben sind noch nicht gespeichert und gehen verloren, wenn das Fenster jetzt schließt. " +
                "Erst „Speichern“ bzw. „" + (HauptAktion?.Text ?? "E-Rechnung erstellen") + "“, oder trotzdem wechseln?",
                string.Empty);
            OffeneBestaetigung = _behebungFrage;
            return;
        }
        GeheZuBehebungsOrt();
    });

    private void GeheZuBehebungsOrt()
    {
        if (_ansicht.Behebung is not { } behebung)
            return;
        BehebungAngefordert?.Invoke(behebung.Ziel, Beleg.ProfilName, _ansicht.KundeName, _ansicht.Vorlage);
        // The target is asked for before the window closes, so the handlers still get profile,
        // customer and template.
        Geschlossen?.Invoke();
    }

    // ――― „Positionen zuordnen“: Knopf, Papierkorb und Kandidaten ―――

    /// <summary>Der Text des Hauptknopfs, wenn die geöffnete Zeile noch ein Entwurf ist.</summary>
    public string PositionUebernehmenText
        => PositionsAuswahl?.IstEntwurf == true ? "Position übernehmen" : UebernehmenText;

    public string PositionSchliessenText => "Abbrechen";

    // ――― Tabellenmaske: Freistellwerkzeug, Spaltenkarte, Einblenden, Vorschlag ―――

    /// <summary>Was eine Bedeutung an Farbe trägt – die gleiche fürs Bild und die Karte.</summary>
    private static string SpaltenFarbe(string name)
    {
        var basis = SpaltenTyp.Basis(name);
        // "Ignorieren" in any form is always grey; a meaning with no colour of its own falls back
        // to blue.
        return basis == "Ignorieren" ? Grau : SpaltenFarben.GetValueOrDefault(basis, Blau);
    }

    private static bool IstNichtLesen(string? name) => name != null && SpaltenTyp.Basis(name) == "Ignorieren";

    /// <summary>Öffnet die Tabelle, um im Beleg einen Rahmen aufzuziehen.</summary>
    public Befehl TabelleOeffnenBefehl => _tabelleOeffnenBefehl ??= new(() => OeffneTabelle());
    /// <summary>Schließt die Tabellenmaske.</summary>
    public Befehl TabelleSchliessenBefehl => _tabelleSchliessenBefehl ??= new(SchliesseTabelle);
    /// <summary>„Spalten ziehen“: einen Rahmen um die Tabelle aufziehen.</summary>
    public Befehl TabelleAufziehenBefehl => _tabelleAufziehenBefehl ??= new(() =>
    {
        // Starting the drag clears the column on show, so its highlight does not stay on top of
        // the new frame.
        _aufziehen = true;
        _umrahmen = false;
        _gezeigteSpalte = null;
        MeldeTabelle();
        BaueMarkierungen();
    });
    public Befehl TabellenKlickAbbrechenBefehl => _tabellenKlickAbbrechenBefehl ??= new(() =>
    {
        _aufziehen = false;
        _umrahmen = false;
        ZeigeSpalteAn(null);
    });

    /// <summary>„Position ziehen“ – der direkte Weg zu einzelnen Positionen.</summary>
    public Befehl PositionUmrahmenBefehl => _positionUmrahmenBefehl ??= new(() =>
    {
        _aufziehen = true;
        _umrahmen = true;
        _gezeigteSpalte = null;
        MeldeTabelle();
        BaueMarkierungen();
    });
    /// <summary>Den direkten Weg gibt es nur bei der Tabelle eines bestehenden Layouts und 
    /// solange kein Tabellenklick erwartet wird.</summary>
    public bool PositionUmrahmenSichtbar => _tabelle is { Neu: false } && !WartetAufTabellenKlick;

    public Befehl TabelleUebernehmenBefehl => _tabelleUebernehmenBefehl
        ??= new(TabelleUebernehmen, () => _vorschauAktiv);
    public Befehl TabelleVerwerfenBefehl => _tabelleVerwerfenBefehl
        ??= new(() => VerwirfVorschau(true), () => _vorschauAktiv);
    /// <summary>Ja übernimmt den Vorschlag; Nein lehnt ihn ab.</summary>
    public Befehl VorschlagJaBefehl => _vorschlagJaBefehl ??= new(UebernimmVorschlag);
    public Befehl VorschlagNeinBefehl => _vorschlagNeinBefehl ??= new(() =>
    {
        // Refusing only hides the proposal; the draft stays unchanged.
        _vorschlagAbgelehnt = true;
        MeldeTabelle();
        BaueMarkierungen();
    });

    /// <summary>Die Spalten der Tabellenmaske.</summary>
    public ObservableCollection<SpaltenZeile> TabellenSpalten { get; } = new();

    /// <summary>Ob im Entwurf mindestens eine Spalte ihren gedruckten Titel trägt.</summary>
    public bool TabelleGedruckt => _entwurf?.Spalten?.Any(s => s.Titel != null) ?? false;

    /// <summary>Ob ein Vorschlag mit den Spalten wie gedruckt angeboten wird.</summary>
    public bool HatSpaltenVorschlag => _tabelle?.Vorschlag != null && !_vorschauAktiv && _entwurf != null && !HatLesartWieGedruckt;
    /// <summary>Zeigt die Spalten wie gedruckt als Vorschau.</summary>
    public Befehl GedruckteSpaltenBefehl => _gedruckteSpaltenBefehl ??= new(ZeigeGedruckteSpalten);

    private void ZeigeGedruckteSpalten()
    {
        if (_tabelle?.Vorschlag is not { } vorschlag || _entwurf is not { } entwurf)
            return;
        _spaltenHinweis = "Spalten wie gedruckt – bitte die Bedeutungen prüfen.";
        // The proposed printed columns go in as a preview only. The draft itself changes only on
        // accept.
        ZeigeVorschau(entwurf with { Spalten = vorschlag }, null, true);
    }

    /// <summary>Öffnet die Tabelle, damit im Beleg ein Rahmen gezogen werden kann; 
    /// danach erfährt, ob das gelang.</summary>
    private void OeffneTabelleZumRahmen(Action<bool> danach)
    {
        var beleg = Beleg;
        Starte(() => _dienst.Tabelle(beleg), stand =>
        {
            // On a read error the caller gets false, and tab and selection stay as they were.
            if (stand.Fehler != null)
            {
                danach(false);
                return;
            }
            // Der Positionenreiter zeigt Tabelle, Rahmen und Spalten im selben Blick.
            Reiter = 0;
            Auswahl = null;
            PositionsAuswahl = null;
            ZeigeTabelle(stand, EntwurfAus(stand));
            _aufziehen = true;
            MeldeTabelle();
            Meldung = "„Spalten wie gedruckt“: bitte im Beleg einen Rahmen von der Überschrift der Tabelle bis unter die letzte Position ziehen.";
            MeldungIstFehler = false;
            danach(true);
        });
    }

    private void WaehleBedeutung(SpaltenZeile zeile, string typ)
    {
        if (_entwurf is not { Spalten: { } spalten } entwurf)
            return;
        var abschnitt = spalten.FirstOrDefault(s => s.Name == zeile.Spalte.Name);
        if (abschnitt == null)
            return;
        // Another column that already has the chosen meaning loses it, and the hint names that
        // column by its printed title, or by its display name when it has no title. Choosing
        // "Ignorieren" never brings a hint.
        var andere = spalten.FirstOrDefault(s => s.Name == typ && s.Name != abschnitt.Name
                                                     && !IstNichtLesen(typ));
        _spaltenHinweis = andere == null
            ? null
            : "„" + (string.IsNullOrWhiteSpace(andere.Titel) ? TabellenAnpassungAnzeige(andere.Name) : andere.Titel)
              + "“ wird jetzt nicht gelesen.";
        ZeigeVorschau(entwurf with
        {
            Spalten = SetzeBedeutung(spalten,
                new SpaltenAbschnitt(abschnitt.Von, abschnitt.Bis, abschnitt.Name), typ)
        });
    }

    private void WaehleSteuersatz(SpaltenZeile zeile, decimal? satz)
    {
        if (_entwurf is not { Spalten: { } spalten } entwurf)
            return;
        // A column name absent from every column in the draft returns here; a name that is
        // present leads on, and the tax rate is set through this path.
        if (spalten.All(s => s.Name != zeile.Spalte.Name))
            return;
        _spaltenHinweis = null;
        ZeigeVorschau(entwurf with
        {
            Spalten = spalten.Select(s => s.Name == zeile.Spalte.Name
                ? s with { Steuersatz = satz }
                : s).ToList()
        });
    }

    /// <summary>Führt die Spalte mit ihrer rechten Nachbarspalte zusammen.</summary>
    private void FuehreMitRechterZusammen(SpaltenZeile zeile)
    {
        if (_entwurf is not { Spalten: { } spalten } entwurf)
            return;
        var (links, rechts) = TabellenBreite(Seite);
        var abschnitte = Abschnitte(spalten, links, rechts, WerteHier);
        var nr = abschnitte.FindIndex(a => a.Name == zeile.Spalte.Name);
        // The last column has no right neighbour, and a name not found gives -1; both leave the
        // draft as it is.
        if (nr < 0 || nr + 1 >= abschnitte.Count)
            return;
        _spaltenHinweis = null;
        ZeigeVorschau(entwurf with
        {
            Spalten = EntferneGrenze(spalten, links, rechts, nr, WerteHier)
        });
    }

    /// <summary>Teilt die Spalte an der Stelle, auf die der Rechtsklick im Bild traf.</summary>
    public void TeileSpalteBei(double x, double y)
    {
        if (_entwurf?.Spalten is not { } spalten
            || TabellenHoehe(Seite) is not (var oben, var unten)
            || y > oben + 8 + 2 || y < unten)
            return;
        var bisher = spalten;
        var neue = TeileBand(spalten, x, _tabelle?.Kopf);
        // When TeileBand returns as many columns as before, no split took place, so neither hint
        // nor preview appears.
        if (neue.Count == bisher.Count)
            return;
        _spaltenHinweis = "Spalte geteilt – rechts davon bitte die Bedeutung wählen.";
        ZeigeVorschau(_entwurf! with { Spalten = neue });
    }

    /// <summary>Ob die Stelle im Bild innerhalb der gelesenen Tabelle liegt.</summary>
    public bool IstInTabelle(double x, double y)
    {
        // While the payment code view is showing, nothing counts as inside the table.
        if (_tabelle is null || BezahlCode.BezahlCodeSicht
            || TabellenHoehe(Seite) is not (var oben, var unten))
            return false;
        var (links, rechts) = TabellenBreite(Seite);
        return x >= links && x <= rechts && y <= oben && y >= unten;
    }

    public ObservableCollection<TabellenForm> Formen { get; } = new();

    public bool TabelleGewaehlt => _tabelle != null;
    /// <summary>Ob eine Vorschau der Tabelle aktiv ist.</summary>
    public bool TabellenVorschauAktiv => _vorschauAktiv;
    public bool TabelleNeuesLayout => _tabelle?.Neu == true;
    public string TabelleUebernehmenText => TabelleNeuesLayout ? "Neues Layout anlegen"
        : IstLayoutModus ? "Fürs Layout merken" : UebernehmenText;
    public string TabelleUebernehmenTipp => TabelleNeuesLayout
        ? "Legt aus dem Rahmen ein neues Layout an und liest den Beleg damit neu – es wird nichts erstellt."
        : IstLayoutModus
            ? "Gilt für alle künftigen Belege dieses Layouts – vorher wird gegen frühere Belege geprüft, zurücknehmbar."
            : "Gilt für diesen Beleg – fürs Layout mit Haken beim Erstellen, nach dem Vergleich mit früheren Belegen.";
    internal TabellenBild? Tabellenbild => _ansicht.Tabellenbild;
    public string TabellenBeschreibung => _entwurf == null
        ? !TabelleNeuesLayout
            ? "Noch keine Positionstabelle erkannt. Im Beleg einen Rahmen ziehen: von der Zeile mit den Spaltennamen bis zur ersten Zeile unter der letzten Position (z. B. „Summe“)."
            : NeuesLayoutText
        : WartetAufTabellenKlick || !TabelleNeuesLayout
            ? string.Empty
            : "Vorschau des neuen Layouts – rechts die gelesenen Positionen. Das Layout wird erst beim Erstellen angelegt.";

    /// <summary>Hinweis, ob Langtext beim Drucker ein- oder ausgeschaltet ist.</summary>
    private string LangtextHilfe => Tabellenbild is { LangtextAktiv: true }
        ? "• Langtext ist bei diesem Drucker eingeschaltet: Zeilen unter einer Position gehören als Beschreibung zu ihr (blau). Ausschalten unter Einstellungen → Drucker."
        : "• Langtext ist bei diesem Drucker ausgeschaltet: Zeilen unter einer Position werden nicht übernommen (grau). Einschalten unter Einstellungen → Drucker.";
}
