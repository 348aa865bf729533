/*
 * Turns open review points into task rows with their click, confirm and tool actions, and manages
 * which position is selected and which item is under the pointer. Setting PositionsAuswahl drives
 * most of the state: it clears the field selection, closes the split and table views, re-announces
 * every dependent property through MeldeAuswahl and moves the document view. Field lists for the
 * view are filtered by group on every read. The customer save runs through Starte and reloads on
 * success. A check box can be tied to an undo step: MerkeHakenSchritt records the step count, and
 * NimmGekoppeltenHakenZurueck clears the check when that step is the last one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>Ein offener Punkt als Aufgabenzeile: bei einer Gruppe von Feldern je Feld ein eigenes Häkchen.</summary>
    private AufgabeZeile BaueOffenenPunkt(KlaerPunkt k, OffenerPunkt punkt, Dictionary<PruefFeld, FeldZeile> zeileVon)
    {
        // The colour comes from the point's traffic-light state and is shared by every kind of row
        // built below.
        var farbe = FarbeFuer(punkt.Ampel);
        List<FeldZeile>? gruppe;

        // Each point kind gets its own main action, confirm text and tools; kinds not listed fall
        // through to the generic row at the end.
        switch (punkt.Art)
        {
            case PunktArt.Feld:
                // Every field of the point needs a row in zeileVon, and the point needs at least
                // one field, or the indexer or gruppe[0] below throws.
                gruppe = punkt.Felder.Select(f => zeileVon[f]).ToList();
                var feld = gruppe[0];
                // One selection action per field of the group; the first one is the row's main
                // click, and the whole list gives each field its own check.
                var aktionen = gruppe.Select(z => new Action(() => WaehleFeld(z.Feld.Schluessel))).ToList();
                // The first tool is the gap button if the point has a Luecke; otherwise it is the
                // frame suggestion when sums are affected and positions exist. The frame
                // suggestion moves to the second slot only when the gap took the first. Example:
                // Luecke set, BetrifftSummen true, 3 positions gives the gap tool first and the
                // frame second. Answers are offered only for a single-field group.
                return new AufgabeZeile(punkt.Symbol, farbe, punkt.Text, aktionen[0], punkt.Kurz, punkt.Bestaetigbar ? () => BestaetigeFelder(gruppe) : null,
                    "✓ Stimmt", "Der gelesene Wert ist richtig (gilt für diesen Beleg)", aktionen,
                    werkzeug: punkt.Luecke is { } luecke ? (luecke.KnopfText, luecke.KnopfTipp, (Action)(() => SteuerUndSummen.UebernimmLuecke(luecke)))
                        : punkt.BetrifftSummen && Positionen.Count > 0 ? PositionUmrahmenVorschlag : null,
                    folgen: punkt.Folgen,
                    antworten: gruppe.Count == 1 ? AntwortZeilen(feld) : null,
                    werkzeug2: punkt.Luecke is not null && punkt.BetrifftSummen && Positionen.Count > 0 ? PositionUmrahmenVorschlag : null)
                { Punkt = k };

            case PunktArt.AuffaelligePosition:
                // Only the number is captured; the list row is looked up on each click, so a row
                // that no longer exists sets the selection to null.
                var nummer = punkt.Position;
                return new AufgabeZeile(punkt.Symbol, farbe, punkt.Text, () => PositionsAuswahl = ListenZeilen.FirstOrDefault(p => p.Position.Nummer == nummer), punkt.Kurz, null,
                    "✓ Stimmt so", "Die Position ist richtig gelesen und gehört zur Rechnung – der Hinweis entfällt für diesen Beleg.", null,
                    ("Weglassen", "Die Zeile gehört nicht zur Rechnung und wird nicht übernommen (Strg+Z nimmt es zurück).", () => PositionWegBefehl.Execute(ListenZeilen.FirstOrDefault(p => p.Position.Nummer == nummer))))
                { Punkt = k };

            case PunktArt.SpaltenName:
                // With no fields, FirstOrDefault yields null and the handler receives null despite
                // the forgiving operator.
                return new AufgabeZeile(punkt.Symbol, farbe, punkt.Text, () => StelleAngefordert?.Invoke(punkt.Felder.FirstOrDefault()?.Stelle!),
                    punkt.Kurz, null, "✓ Stimmt", "Der gelesene Wert ist richtig (gilt für diesen Beleg)", null)
                { Punkt = k };

            case PunktArt.Spaltenkopf:
                // The column suggestion is offered only while WenigePositionen holds.
                return new AufgabeZeile(punkt.Symbol, farbe, punkt.Text, () => StelleAngefordert?.Invoke(punkt.Felder.FirstOrDefault()?.Stelle!),
                    punkt.Kurz, null, "✓ Stimmt", "Der gelesene Wert ist richtig (gilt für diesen Beleg)", null,
                    werkzeug: WenigePositionen ? SpaltenVorschlag : null)
                { Punkt = k };

            case PunktArt.OhneTabelle:
                // The replacement position is looked up once, when the row is built, not when it
                // is clicked.
                var ersatz = Positionen.FirstOrDefault(p => p.IstErsatz);
                return new AufgabeZeile(punkt.Symbol, farbe, punkt.Text, () => { if (ersatz is not null) PositionsAuswahl = ersatz; },
                    punkt.Kurz, UebernimmOhnePositionen, OhneTabelleNein,
                    "Der Rechnungsbetrag wird eine Position – für diesen Beleg, bei einem bekannten Layout auch für weitere Belege dieses Layouts. Die Bezeichnung lässt sich an der Position ändern. Erstellt wird erst mit „E-Rechnung erstellen“.",
                    null, (OhneTabelleJa, "Im Beleg einen Rahmen um die Positionstabelle ziehen – die Spalten werden wie gedruckt gelesen, erst als Vorschau", SpaltenVorschlag.Item3),
                    "", true)
                { Punkt = k };

            case PunktArt.TabelleOhnePositionen:
                var ohne = Positionen.FirstOrDefault(p => p.IstErsatz);
                // While the preview is active the row has no confirm action, and StimmtDirekt is
                // false for this kind. The table lens button is hidden once the lens is already
                // on.
                return new AufgabeZeile(punkt.Symbol, farbe, punkt.Text, () => { if (ohne is not null) PositionsAuswahl = ohne; },
                    punkt.Kurz, _vorschauAktiv ? null : UebernimmOhnePositionen, OhneTabelleNein,
                    "Der Rechnungsbetrag wird eine Position – für diesen Beleg. Erstellt wird erst mit „E-Rechnung erstellen“.",
                    null, TabellenLinse ? null : ("Tabelle ansehen", "Öffnet die Linse „Tabelle“: Spalten, Anfang und Ende der Tabelle im Beleg.", (Action)(() => TabellenLinseBefehl.Execute(null))))
                { Punkt = k, StimmtDirekt = false };
        }

        // Generic row: with no field the empty key is passed to WaehleFeld.
        return new AufgabeZeile(punkt.Symbol, farbe, punkt.Text, () => WaehleFeld(punkt.Felder.FirstOrDefault()?.Schluessel ?? string.Empty), punkt.Kurz, null,
            "✓ Stimmt", "Der gelesene Wert ist richtig (gilt für diesen Beleg)", null, SpaltenVorschlag)
        { Punkt = k };
    }

    /// <summary>Die in der Liste gewählte Position.</summary>
    public PositionsZeileAnzeige? PositionsAuswahl
    {
        get => _positionsAuswahl;
        set
        {
            // If the table-change guard returns true, this assignment stops here; the callback
            // handed to it selects the position again by its Id.
            if (value is not null && !ReferenceEquals(value, _positionsAuswahl) && FragtWegenTabellenAenderung(() => WaehlePosition(value.Position.Id)))
                return;

            // The old row is kept before Setze overwrites the field, because the steps below act
            // on it.
            var alt = _positionsAuswahl;
            // Assigning the same row again leaves every later side effect out.
            if (!Setze(ref _positionsAuswahl, value))
                return;

            // The open point that belongs to the chosen position number becomes the current point.
            if (value != null && ZuKlaeren.PunktVonPosition(value.Position.Nummer) is { } passenderPunkt)
                ZuKlaeren.MacheAktuell(passenderPunkt);

            if (alt is not null && !ReferenceEquals(alt, value))
                MerkeGesehen(alt);

            // A draft that is left behind is discarded, so its unsaved values do not carry over.
            if (alt is not null && alt.IstEntwurf && !ReferenceEquals(alt, value))
                VerwerfeEntwurf(alt); // ungesichert Getipptes vergessen, wenn eine andere Position gewählt wird

            if (_teilenZeile is not null && !ReferenceEquals(_teilenZeile, value))
                SchliesseTeilen(); // die Spaltenansicht gehört zur gewählten Position

            // Only choosing a position closes the table view and clears the field selection;
            // setting null keeps the selected field.
            if (value is not null)
                SchliesseTabelle();

            // Exactly the chosen row is flagged, or none when value is null.
            foreach (var z in ListenZeilen)
                z.IstGewaehlt = ReferenceEquals(z, value);

            if (value is not null)
                Auswahl = null;

            // A draft opens the value editor at once; any other choice, or null, cancels editing.
            if (value is { IstEntwurf: true })
                PositionWerteBearbeiten(value);
            else
                PositionWerteAbbrechen();

            // Announced before the page change so the dependent properties already reflect the new
            // selection.
            MeldeAuswahl();

            var stellen = value?.Position.Stellen;
            // If none of the position's locations lies on the current page, the view jumps to the
            // page of the first one; markers are rebuilt directly only in the else branch.
            if (stellen is { Count: > 0 } && stellen[0] is { } erste && stellen.All(s => s.Seite != Seite))
                Seite = erste.Seite;
            else
                BaueMarkierungen();

            // Asks the view to bring the first location of the position into sight.
            if (value?.Position.Stellen is { Count: > 0 } anzeigen)
                StelleAngefordert?.Invoke(anzeigen[0]);
        }
    }

    private void MeldeAuswahl()
    {
        // Every property that depends on the selected field or position is raised here; a new
        // dependent property must be added to this list to refresh.
        Melde(nameof(BelegHinweis)); SteuerUndSummen.AuswahlGeaendert(); Layoutwerkzeuge.AuswahlGeaendert();
        Melde(nameof(ZeigeModus)); Melde(nameof(NichtsGewaehlt)); Melde(nameof(FeldGewaehlt));
        Melde(nameof(FeldNurAnzeige));
        Melde(nameof(KannStimmt)); Melde(nameof(StimmtTipp)); StimmtBefehl.MeldeAenderung();
        Melde(nameof(KannGibtEsNicht)); Melde(nameof(KannGibtEsNichtOffen));
        Melde(nameof(AuswahlHinweis)); Melde(nameof(PositionGewaehlt));
        Melde(nameof(PositionUebernehmenText)); Melde(nameof(PositionSchliessenText)); Melde(nameof(PositionKorrekturText));
        Melde(nameof(PositionHatKorrektur)); Melde(nameof(PositionIstBestehend)); Melde(nameof(PositionKannZurueck));
        Melde(nameof(EditorBeiAbsender)); Melde(nameof(EditorImFuss)); Melde(nameof(AbsenderEditorOffen)); Melde(nameof(FussEditorOffen));
        Melde(nameof(AuswahlHerkunftSichtbar)); Melde(nameof(AuswahlTitel)); Melde(nameof(AuswahlBt)); Melde(nameof(AuswahlTitelTipp));
        Melde(nameof(AuswahlRahmenFarbe)); Melde(nameof(AuswahlHerkunftText)); Melde(nameof(AuswahlAusFirma));
        Melde(nameof(KannBeimKundenSpeichern));
        // The customer input is reset to the selected field's value, so anything typed for the
        // previous field is dropped.
        KundenWertEingabe = Auswahl?.Feld.Wert ?? string.Empty;
        BeimKundenSpeichernBefehl.MeldeAenderung();
    }

    /// <summary>Das Feld, die Position oder die übergangene Zeile unter dem Mauszeiger – die Zeile wird hervorgehoben.</summary>
    public object? Hover
    {
        get => _hover;
        set
        {
            // The comparison is by reference, since both sides are typed object.
            if (_hover == value)
                return;
            // The old target is unhighlighted before the new one is highlighted, so at most one
            // row shows hover.
            SetzeHover(_hover, false);
            _hover = value;
            SetzeHover(_hover, true);
            BaueMarkierungen();
        }
    }

    private static void SetzeHover(object? ziel, bool an)
    {
        // Null and any other type are ignored, which leaves those objects without highlight
        // handling.
        switch (ziel)
        {
            case FeldZeile f:
                f.IstHover = an;
                break;
            case PositionsZeileAnzeige p:
                p.IstHover = an;
                break;
            case UebergangeneZeileAnzeige u:
                u.IstHover = an;
                break;
        }
    }

    /// <summary>Sucht Feld, Position oder übergangene Zeile unter dem Zeiger im Vorschaubild und setzt <see cref="Hover"/>.</summary>
    public void HoverImPdf(double x, double y, int? seitenNummer = null)
    {
        // The page defaults to the one shown. Fields win over positions, and positions over
        // skipped rows; if a field and a position overlap at the point, the field is hovered. No
        // hit sets Hover to null.
        var seite = seitenNummer ?? Seite;
        object? treffer = Felder.FirstOrDefault(f => f.Feld.Stelle is { } s && TrifftMarkierung(s, seite, x, y));
        treffer ??= Positionen.FirstOrDefault(p => p.Position.Stellen.Any(st => TrifftMarkierung(st, seite, x, y)));
        treffer ??= Positionsliste.OfType<UebergangeneZeileAnzeige>().FirstOrDefault(u => TrifftMarkierung(u.Zeile.Rahmen, seite, x, y));
        Hover = treffer;
    }

    /// <summary>Die Gruppe eines Feldes nach seinem Schlüssel.</summary>
    internal static string GruppeVon(string schluessel) => AmpelDarstellung.GruppeVon(schluessel);

    /// <summary>
    /// Every getter below builds a new list on each read. Lieferanschrift is left out here because
    /// it has its own list.
    /// </summary>
    public IReadOnlyList<FeldZeile> EmpfaengerFelder => Felder.Where(f => f.Gruppe == "Empfänger" && f.Feld.Schluessel != "Lieferanschrift").ToList();
    /// <summary>Die Lieferanschrift steht getrennt von den übrigen Empfängerfeldern.</summary>
    public IReadOnlyList<FeldZeile> LieferFelder => Felder.Where(f => f.Feld.Schluessel == "Lieferanschrift").ToList();
    public bool HatLieferFelder => LieferFelder.Count > 0;
    public IReadOnlyList<FeldZeile> KopfFelder => Felder.Where(f => f.Gruppe == "Rechnung").ToList();
    /// <summary>
    /// Amount fields pass through OhneZuschlagZeilen before they are shown.
    /// </summary>
    public IReadOnlyList<FeldZeile> SummenFelder => OhneZuschlagZeilen(Felder.Where(f => f.Gruppe == "Beträge"));
    /// <summary>
    /// The Vollstaendigkeit row is hidden only while it is in _folgen; otherwise it stays with the
    /// payment fields.
    /// </summary>
    public IReadOnlyList<FeldZeile> ZahlungsFelder => Felder.Where(f => f.Gruppe == "Zahlung" && (f.Feld.Schluessel != "Vollstaendigkeit" || !_folgen.Contains(f))).ToList();
    public IReadOnlyList<FeldZeile> AbsenderFelder => Felder.Where(f => f.Gruppe == "Absender").ToList();
    public IReadOnlyList<FeldZeile> BankFelder => Felder.Where(f => f.Gruppe == "Bankverbindung").ToList();
    public IReadOnlyList<FeldZeile> FormatFelder => Felder.Where(f => f.Gruppe == "Format").ToList();
    public bool HatBankFelder => BankFelder.Count > 0;

    public bool HatFormatFelder => FormatFelder.Count > 0;

    public string BelegTitel => _ansicht.BelegTitel;

    /// <summary>Die Überschrift über den Empfängerfeldern.</summary>
    public string EmpfaengerUeberschrift => BelegTitel + " AN";

    /// <summary>Der Wert-Editor sitzt bei den Absenderfeldern.</summary>
    public bool EditorBeiAbsender => Auswahl?.Gruppe == "Absender";

    /// <summary>Zahlung, Bankverbindung und Format: der Wert-Editor sitzt im Fuß.</summary>
    public bool EditorImFuss => Auswahl?.Gruppe is "Zahlung" or "Bankverbindung" or "Format";

    public bool AbsenderEditorOffen => EditorBeiAbsender && FeldOffen;
    public bool FussEditorOffen => EditorImFuss && FeldOffen;

    /// <summary>
    /// Shown only when the value did not come from the document itself.
    /// </summary>
    public bool AuswahlHerkunftSichtbar => Auswahl is not null && Auswahl.Herkunft != FeldHerkunft.Beleg;
    public string AuswahlTitel => Auswahl is null ? string.Empty : $"{Auswahl.Bezeichnung} · {Auswahl.Wert}";
    /// <summary>Der BT-Code des gewählten Feldes.</summary>
    public string AuswahlBt => Auswahl?.Feld.Bt ?? string.Empty;
    /// <summary>
    /// The BT code is added in brackets only when the field has one.
    /// </summary>
    public string AuswahlTitelTipp => Auswahl is null ? string.Empty : AuswahlBt.Length > 0 ? $"{Auswahl.Bezeichnung} ({AuswahlBt})" : Auswahl.Bezeichnung;
    /// <summary>
    /// With no selection, or no frame code, the grey default is parsed.
    /// </summary>
    public IBrush AuswahlRahmenFarbe => Avalonia.Media.Brush.Parse(Auswahl?.RahmenCode ?? Grau);
    /// <summary>
    /// Example: origin text plus ": " and the source, when a source is given.
    /// </summary>
    public string AuswahlHerkunftText => Auswahl is null ? string.Empty : FeldZeile.HerkunftTextFuer(Auswahl.Herkunft) + (string.IsNullOrWhiteSpace(Auswahl.Feld.Quelle) ? string.Empty : $": {Auswahl.Feld.Quelle}");
    public bool AuswahlAusFirma => Auswahl?.Herkunft == FeldHerkunft.Firma;

    /// <summary>„Beim Kunden speichern“ geht nur für Felder mit einem Kundeneintrag und mit einem eingegebenen Wert.</summary>
    public bool KannBeimKundenSpeichern => Auswahl is not null && PruefAnsichtDienst.KundenEingabe(Auswahl.Feld.Schluessel) is not null
        && (KundenWertEingabe ?? string.Empty).Trim().Length > 0;

    public string? KundenWertEingabe
    {
        get => _kundenWertEingabe;
        set
        {
            // The save command's enabled state depends on this input, so it is refreshed whenever
            // the text changes.
            if (Setze(ref _kundenWertEingabe, value))
                BeimKundenSpeichernBefehl.MeldeAenderung();
        }
    }

    /// <summary>
    /// Created on first use; the can-execute check reads KannBeimKundenSpeichern.
    /// </summary>
    public Befehl BeimKundenSpeichernBefehl => _beimKundenSpeichernBefehl ??= new Befehl(BeimKundenSpeichern, () => KannBeimKundenSpeichern);

    private void BeimKundenSpeichern()
    {
        if (Auswahl is null)
            return;

        // The key, trimmed value, customer name and document are captured before Starte, so the
        // work uses the values from the moment of the click.
        var feld = Auswahl.Feld.Schluessel;
        var wert = (KundenWertEingabe ?? string.Empty).Trim();
        var kunde = _ansicht.KundeName;
        var beleg = Beleg;
        this.Starte<string?>(() =>
        {
            var fehlerListe = _dienst.SpeichereBeimKunden(beleg, feld, wert);
            // An empty error list maps to null, which the second callback reads as success;
            // several errors are joined with spaces.
            return fehlerListe.Count == 0 ? null : string.Join(" ", fehlerListe);
        }, fehler =>
        {
            if (fehler is not null)
            {
                Meldung = fehler;
                MeldungIstFehler = true;
                return;
            }

            var text = $"Beim Kunden „{kunde}“ gespeichert – gilt für alle Rechnungen an ihn.";
            // After a successful save the data is reloaded with the saved field and the message,
            // then success is shown.
            LadeNeu(feld, text);
            ZeigeErfolg(text);
        });
    }

    public bool HatFelder => Felder.Count > 0;
    public ObservableCollection<AktionsKnopf> Aktionen { get; } = new();
    public AktionsKnopf? HauptAktion { get; private set; }
    public bool HatHauptAktion => HauptAktion is not null;
    public ObservableCollection<EingabeZeile> Eingaben { get; } = new();
    public bool HatEingaben => Eingaben.Count > 0;

    /// <summary>Die Eingaben, zu denen kein Feld gehört.</summary>
    public IReadOnlyList<EingabeZeile> EingabenOhneStelle => Eingaben.Where(e => Felder.All(f => !ReferenceEquals(f.Eingabe, e))).ToList();
    public IReadOnlyList<EingabeZeile> EingabenPflichtOhneStelle => EingabenOhneStelle.Where(e => !e.Anfrage.Optional).ToList();
    public IReadOnlyList<EingabeZeile> EingabenOptionalOhneStelle => EingabenOhneStelle.Where(e => e.Anfrage.Optional).ToList();
    public bool HatEingabenOptional => EingabenOptionalOhneStelle.Count > 0;
    /// <summary>
    /// True when every input is optional, and also when there are none.
    /// </summary>
    public bool EingabenOptionalOffen => Eingaben.All(e => e.Anfrage.Optional);
    public string EingabenOptionalTitel => "Optional: " + string.Join(", ", EingabenOptionalOhneStelle.Select(e => e.Anfrage.Bezeichnung));
    public bool HatEingabenAnStelle => Felder.Any(f => f.HatEingabe);

    /// <summary>Wo die Eingaben eingetragen werden: im Rechnungsbild an den rot markierten Stellen.</summary>
    public string EingabenAnStelleText
    {
        get
        {
            // Each name appears once, even if several fields share one input.
            var namen = Felder.Where(f => f.HatEingabe).Select(f => f.Eingabe!.Anfrage.Bezeichnung).Distinct().ToList();
            return namen.Count == 0
                ? string.Empty
                : $"Im Rechnungsbild an der rot markierten Stelle eintragen und mit „✓ Übernehmen“ speichern: {string.Join(", ", namen)}.";
        }
    }

    /// <summary>
    /// With no main action the default button text is used; with no customer name the text is
    /// empty.
    /// </summary>
    public string EingabenKunde => !string.IsNullOrWhiteSpace(_ansicht.KundeName)
        ? $"Wird mit „{HauptAktion?.Text ?? "E-Rechnung erstellen"}“ für „{_ansicht.KundeName}“ gespeichert und beim nächsten Beleg nicht mehr gefragt."
        : string.Empty;
    public Befehl ErgaenzenBefehl { get; private set; }

    /// <summary>Merkt das Häkchen, das mit dem nächsten Schritt gekoppelt ist.</summary>
    private void KoppleHakenSchritt(string haken) => _hakenMitSchritt = haken;
    /// <summary>Ist der letzte Schritt mit einem Häkchen gekoppelt, so wird das Häkchen zurückgenommen.</summary>
    private void NimmGekoppeltenHakenZurueck()
    {
        // The check is undone only when its recorded step count equals the current count minus
        // one. Example: 4 steps when the check was set records 4; after one more step the count is
        // 5, and 5 − 1 = 4 matches. Any check other than KopfVerglichen clears
        // PositionenVerglichen.
        if (_hakenMitSchritt is { } koppeli && _hakenSchritte.FindIndex(s => s.Hinweis == koppeli) is >= 0 and var i && _hakenSchritte[i].Zeile == _schritte.Count - 1)
        {
            _hakenMitSchritt = null;
            if (koppeli == nameof(KopfVerglichen))
                KopfVerglichen = false;
            else
                PositionenVerglichen = false;
        }
    }
    private void MerkeHakenSchritt(string haken, bool gesetzt)
    {
        // Earlier records of this check are removed first, so each check has at most one entry.
        _hakenSchritte.RemoveAll(s => s.Hinweis == haken);
        if (_hakenMitSchritt == haken)
            _hakenMitSchritt = null;
        // The current step count is stored, so the step added next is the one tied to this check.
        if (gesetzt)
            _hakenSchritte.Add((haken, _schritte.Count));
        // The undo command is told to re-check whether it can run, since the records it relies on
        // changed.
        UntenRueckgaengigBefehl.MeldeAenderung();
    }
}
