using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>
    /// Baut die Prüfansicht eines wartenden Belegs: liest das PDF wie der Lauf (mit der
    /// Vorlagen-Datenbank <paramref name="vorlagenDb"/> oder der des Druckers, auf Wunsch mit dem
    /// Layout <paramref name="layoutName"/>), setzt die Korrekturen des Belegs ein und liefert die
    /// Kopffelder mit ihrer Ampel, die Positionen, die Summen, die Eingaben, die Änderungen und die
    /// Auswege zum Halt. Ist das PDF nicht lesbar, kommt die <see cref="Notansicht"/>.
    /// </summary>
    public PruefAnsicht Erzeuge(WartenderBeleg beleg, string? vorlagenDb, string? layoutName,
        IReadOnlyList<FeldKorrektur>? korrekturen)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || !File.Exists(beleg.PdfPfad))
            return Notansicht(beleg);
        var halt = beleg.Halt;
        korrekturen ??= BelegKorrekturen.Lade(beleg.PdfPfad);
        var protokoll = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad);
        var stammdaten = LadeStammdatenOderNull(betrieb);
        bool unserBeleg = korrekturen.Any(k => k.Feld == "IstUnserBeleg") || IstLayoutModus(halt);

        VerarbeitungsErgebnis? ergebnis;
        RechnungTemplate? vorschlag = null;
        IReadOnlyList<TextWort> woerter;
        int seitenzahl;
        double breite, hoehe;
        try
        {
            using var store = vorlagenDb is null ? betrieb.OeffneVorlagen() : new SqliteTemplateStore(vorlagenDb, RechnungTemplate.BekannteFormatVersion);
            using var sitzung = LabelLexikon.AusStore(store).Gilt();
            var verarbeiter = NeuerVerarbeiter(betrieb, store, stammdaten, unserBeleg, korrekturen);
            var gewaehlt = layoutName is null ? null : store.Lade(layoutName);
            if (gewaehlt is not null)
            {
                ergebnis = verarbeiter.VerarbeiteMitVorlage(beleg.PdfPfad, gewaehlt);
            }
            else
            {
                (ergebnis, vorschlag) = verarbeiter.Verarbeite(beleg.PdfPfad);
                // Without a matching layout the proposal reads the receipt, as the run does for a
                // new layout, so the view still shows what would be read.
                if (ergebnis is null && vorschlag is not null)
                    ergebnis = verarbeiter.VerarbeiteMitVorlage(beleg.PdfPfad, vorschlag);
            }
            using var extraktor = PdfTextExtraktor.AusDatei(beleg.PdfPfad);
            woerter = extraktor.ExtrahiereAlleWoerter();
            using var dokument = UglyToad.PdfPig.PdfDocument.Open(beleg.PdfPfad);
            seitenzahl = dokument.NumberOfPages;
            var erste = dokument.GetPage(1);
            (breite, hoehe) = (erste.Width, erste.Height);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
            or UnauthorizedAccessException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
        {
            Protokoll.Warnung($"Prüffenster: {Path.GetFileName(beleg.PdfPfad)} nicht lesbar ({ex.Message}).");
            return Notansicht(beleg);
        }
        if (ergebnis is null)
            return Notansicht(beleg);

        // The corrections go in as in the run (PositionsAenderungen.Wende): header values first,
        // then the values of the position log, then its structure. The lines are taken between the
        // two steps, while they still pair with the rows as read but carry the values set by hand.
        BelegKorrekturen.WendeAn(ergebnis, korrekturen);
        var kennungen = PositionsKennungen.Lese(ergebnis);
        var lauf = new PositionsLauf(ergebnis, protokoll);
        lauf.WendeWerte();
        var gelesen = Positionen(ergebnis, woerter, kennungen, protokoll)
            .Select(p => p.Herkunft == PositionsHerkunft.Gelesen
                         && protokoll.Any(a => a.Operation == PositionsOperation.SetzeWert && a.Id == p.Id)
                ? p with { Herkunft = PositionsHerkunft.Geaendert } : p)
            .ToList();
        var anwendung = lauf.WendeStruktur();
        var r = ergebnis.Rechnung;
        var kunde = KundenStamm.LadeNebenStammdaten(betrieb.StammdatenDatei).Finde(r.Kunde.Name, r.KundenNummer);
        if (stammdaten is not null)
            VerarbeitungsDienst.ErgaenzeKundenangaben(r, kunde, stammdaten, VerarbeitungsDienst.KundeKorrigiert(korrekturen));

        var positionen = OrdneNachProtokoll(
            [.. NachStruktur(gelesen, anwendung), .. NeuePositionen(anwendung, gelesen.Count, protokoll)], anwendung, protokoll);
        // A credit note printed with a minus shows its lines as printed.
        if (r.GutschriftMitMinus)
            positionen = positionen.Select(Gespiegelt).ToList();
        var aktionen = AltAktionen(anwendung, kennungen, positionen);
        var werte = AltWerte(protokoll, kennungen);

        var vorlage = ergebnis.VerwendetesTemplate ?? vorschlag;
        string vorlagenName = layoutName ?? ergebnis.VerwendetesTemplate?.Name ?? string.Empty;
        var felder = Kopffelder(ergebnis, woerter, korrekturen);
        SummenblockFelder(felder, r, (betrag, toleranz) => Betragsstelle(woerter, betrag, toleranz), korrekturen);
        Rechnungsbild(felder, r, betrieb, stammdaten!,
            kunde is null ? "Kunden" : $"Kunden → „{kunde.Name}“");
        var (angebote, zuordnungen) = KopfAngabenFuer(ergebnis, felder, positionen, korrekturen, vorlagenName);
        var endfelder = MitFaelligkeitsFrage(felder.Select(f => Bestaetigt(f, korrekturen)).ToList(), angebote);
        var wunsch = BezahlCodeBeleg.Lies(korrekturen.FirstOrDefault(k => k.Feld == "BezahlCode")?.Wert);

        return new PruefAnsicht
        {
            Beleg = beleg,
            Ergebnis = ergebnis,
            Kennungen = kennungen,
            Vorlage = vorlagenName,
            Grund = AktuellerGrund(beleg.Grund, halt, endfelder),
            Stand = Stand(beleg),
            Felder = endfelder,
            Positionen = positionen,
            PositionsAktionen = aktionen,
            PositionsWerte = werte,
            PositionsAenderungen = protokoll,
            Verwaiste = anwendung.Verwaist,
            UebergangeneZeilen = UebergangeneZeilen(ergebnis, kennungen, anwendung, protokoll),
            Aenderungen = Aenderungen(korrekturen, endfelder, positionen, protokoll, anwendung, kennungen, ergebnis.KorrekturenOhneZiel),
            PlausibilitaetsWarnungen = Plausibilitaet(positionen, aktionen, werte, PositionsAbgleich.Pruefe(ergebnis, woerter)),
            ZuUndAbschlaege = [.. r.Zuschlaege.Select(z => (z.Bezeichnung, z.Betrag)), .. r.Abzuege.Select(a => (a.Bezeichnung, -a.Betrag))],
            Steuersaetze = r.Positionen.Select(p => p.Steuersatz).Distinct().OrderBy(s => s).ToList(),
            LayoutRegelnAmBeleg = BelegRegeln.Aus(korrekturen).ToList(),
            OhnePositionenGrund = positionen.Count == 0 && vorlage is not null
                ? GrundOhnePositionen(vorlage, ergebnis.Zeilen ?? LeseZeilen(beleg.PdfPfad)) : string.Empty,
            PraegnantePosition = PraegnantePosition(ergebnis),
            SummenLuecke = SummenLuecke(ergebnis),
            GutschriftMitMinus = r.GutschriftMitMinus,
            NettoGedruckt = NettoWieGedruckt(ergebnis),
            LayoutLernt = halt.Enthaelt(HaltArt.NeuesLayout) || halt.Enthaelt(HaltArt.Lernphase) || vorlage?.Unbestaetigt == true,
            OhnePositionstabelle = ergebnis.OhnePositionstabelle,
            OhnePositionstabelleImLayout = vorlage?.PositionsRegeln.Any(p => p.Aktion == PositionsRegelAktion.OhnePositionstabelle) == true,
            BetragloseImLayout = vorlage?.PositionsRegeln.Any(p => p.Aktion == PositionsRegelAktion.BetragloseUebernehmen) == true,
            BezahlCodePlatzAmBeleg = wunsch is { Aus: false } ? wunsch.Platz! : null!,
            LayoutHatTabelle = vorlage is not null && (HatFesteTabelle(vorlage) || vorlage.Spalten.Count > 0),
            HatSteuerkennzeichen = vorlage?.Steuerkennzeichen is { Count: > 0 },
            Tabellenbild = TabellenBildBauer.Baue(ergebnis, woerter, betrieb.Drucker.Langtext),
            Seitenzahl = seitenzahl,
            SeitenBreite = breite,
            SeitenHoehe = hoehe,
            BedeutungsVorschlaege = ergebnis.BedeutungsVorschlaege,
            AngabenAngebote = angebote,
            AngabenZuordnungen = zuordnungen,
            Aktionen = Aktionen(halt, betrieb, ergebnis.VerwendetesTemplate is not null),
            Eingaben = Eingaben(halt, r, betrieb, beleg.PdfPfad),
            KundeName = r.Kunde.Name,
            KundenNummer = r.KundenNummer,
            AnEigeneFirma = EmpfaengerIstEigeneFirma(r, stammdaten),
            BezahlCode = BezahlCodeGestaltung.An(betrieb.Drucker, stammdaten!) ? BezahlCodeVorschau(beleg, betrieb, r, stammdaten, kunde, vorlage, wunsch) : null,
            Behebung = BehebungFuer(halt, vorlagenName),
            FruehereFassung = FruehereFassungHinweis(_umgebung, beleg.ProfilName, r, betrieb),
        };
    }

    /// <summary>
    /// Die Kopffelder aus dem Beleg: Nummer, Datum, Kunde, Termine, Zahlung und Summen – je mit
    /// der Stelle im Beleg und ihrer Ampel (rot: Pflicht fehlt, gelb: unsicher oder nicht im
    /// Beleg gefunden, grün: gelesen und gefunden oder von Hand gesetzt).
    /// </summary>
    private static List<PruefFeld> Kopffelder(VerarbeitungsErgebnis ergebnis, IReadOnlyList<TextWort> woerter,
        IReadOnlyList<FeldKorrektur> korrekturen)
    {
        var r = ergebnis.Rechnung;
        var felder = new List<PruefFeld>();
        string Datum(DateTime d) => d == default ? string.Empty : d.ToString("dd.MM.yyyy", De);
        string Geld(decimal betrag) => (r.GutschriftMitMinus ? -betrag : betrag).ToString("N2", De);

        void Feld(string schluessel, RegionRolle? rolle, string bezeichnung, string wert, string bt, bool pflicht,
            bool betrag = false, bool abgeleitet = false, Markierung? gefunden = null)
        {
            var stelle = rolle is { } ro && ergebnis.ExtrahierteWerte.TryGetValue(ro, out var gelesen)
                ? Stelle(woerter, gelesen, wert, betrag) : gefunden;
            // A value without a read region (due date, customer number from the lines) is looked
            // up as printed text; amounts are not, since the same amount may stand several times.
            stelle ??= !betrag && wert.Length > 0 ? Fundstellen.Finde(woerter, wert) : null;
            var korrektur = korrekturen.FirstOrDefault(k => k.Feld == schluessel);
            // A value set or left out by hand counts as checked; the place shown is marked, an omission has none.
            if (korrektur is not null)
            {
                felder.Add(new PruefFeld(schluessel, bezeichnung, wert, Ampel.Gruen,
                    korrektur.GibtEsNicht ? "steht nicht auf diesem Beleg" : korrektur.Seite == 0 ? "eingetragen (nur dieser Beleg)" : "im Beleg gezeigt (nur dieser Beleg)",
                    korrektur.Seite > 0 && !korrektur.GibtEsNicht ? new Markierung(korrektur.Seite, korrektur.X, korrektur.Y, Math.Max(wert.Length * 5d, 20d), 10d) : stelle,
                    FeldHerkunft.Beleg, bt));
                return;
            }
            // A value the run derives (payment method from the wording) is shown where its wording
            // stands, if that is found.
            if (abgeleitet && wert.Length > 0)
            {
                felder.Add(new PruefFeld(schluessel, bezeichnung, wert, Ampel.Gruen, "aus dem Beleg abgeleitet", stelle!, FeldHerkunft.Automatisch, bt));
                return;
            }
            // Totals that were neither read nor compared with print say so instead of "not found".
            if (betrag && rolle is not null && stelle is null && !SummeGedrucktVerglichen(ergebnis))
            {
                felder.Add(new PruefFeld(schluessel, bezeichnung, wert, Ampel.Gelb, SummenNichtVerglichen, null!, FeldHerkunft.Beleg, bt));
                return;
            }
            var (ampel, hinweis) = wert.Length == 0
                ? pflicht ? (Ampel.Rot, "nicht im Beleg gefunden") : (Ampel.Gruen, OptionalNichtGefunden)
                : rolle is { } unsicher && ergebnis.Nachfragen.Any(n => n.Rolle == unsicher) ? (Ampel.Gelb, BitteKurzBestaetigen)
                : stelle is null ? (Ampel.Gelb, NichtGefundenVergleichen)
                : (Ampel.Gruen, string.Empty);
            felder.Add(new PruefFeld(schluessel, bezeichnung, wert, ampel, hinweis, stelle!, FeldHerkunft.Beleg, bt));
        }

        Feld("Belegnummer", RegionRolle.Belegnummer, "Rechnungsnummer", r.Nummer, "BT-1", true);
        Feld("Belegdatum", RegionRolle.Belegdatum, "Rechnungsdatum", Datum(r.Datum), "BT-2", true);
        if (r.IstKorrekturbeleg || r.Referenz.Length > 0)
            Feld("Referenz", RegionRolle.Referenz, "Referenz", r.Referenz, "BT-25", r.IstKorrekturbeleg);
        Feld("Kundenname", RegionRolle.Kundenname, "Kunde", r.Kunde.Name, "BT-44", true);
        Feld("Kundenstrasse", RegionRolle.Kundenstrasse, "Straße", r.Kunde.Strasse, "BT-50", false);
        Feld("KundenPlzOrt", RegionRolle.KundenPlzOrt, "PLZ / Ort",
            (LandVorPlz(r.Kunde.Land) + r.Kunde.Plz + " " + r.Kunde.Ort).Trim(), "BT-53", false);
        Feld("KundenNummer", RegionRolle.Kundennummer, "Kundennummer", r.KundenNummer, "BT-46", false);
        if (r.KundenUStIdNr.Length > 0)
            Feld("KundenUStIdNr", null, "USt-IdNr. des Kunden", r.KundenUStIdNr, "BT-48", false, gefunden: UStIdStelle(woerter, r.KundenUStIdNr));
        Feld("Faelligkeit", null, "Fällig am", Datum(r.FaelligkeitsDatum), "BT-9", false,
            abgeleitet: Fundstellen.Finde(woerter, Datum(r.FaelligkeitsDatum)) is null,
            gefunden: GelernteStelle(ergebnis, LexikonRolle.Faelligkeit, r.FaelligkeitsDatum));
        bool zeitraum = r.LeistungVon != default && r.LeistungBis != default && r.LeistungVon != r.LeistungBis;
        Feld("Leistungsdatum", null, "Liefer-/Leistungsdatum",
            zeitraum ? Datum(r.LeistungVon) + " – " + Datum(r.LeistungBis) : Datum(r.LieferDatum), "BT-72", false,
            gefunden: zeitraum ? ZeileMit(woerter, ZeitraumText(r.LeistungVon, r.LeistungBis))
                : GelernteStelle(ergebnis, LexikonRolle.Lieferdatum, r.LieferDatum));
        Feld("Zahlungsart", null, "Zahlung", ZahlungsartText(r.Zahlungsart), "BT-81", false, abgeleitet: true,
            gefunden: r.Zahlungsart == Zahlungsart.Lastschrift ? SatzMit(woerter, Lastschrifttext) : null);
        Feld("NettoSumme", RegionRolle.NettoSumme, "Summe netto", Geld(r.NettoGesamt), "BT-109", true, betrag: true);
        Feld("SteuerSumme", RegionRolle.SteuerSumme, "Umsatzsteuer", Geld(r.SteuerGesamt), "BT-110", true, betrag: true);
        Feld("BruttoSumme", RegionRolle.BruttoSumme, "Gesamtbetrag", Geld(r.BruttoGesamt), "BT-112", true, betrag: true);
        if (r.Steuerkategorie != Steuerkategorie.Standard)
            Feld("Steuerart", null, "Steuerart", SteuerkategorieText.Anzeige(r.Steuerkategorie), "BT-118", false, abgeleitet: true);
        if (r.LieferanschriftWeichtAb && r.Lieferanschrift is { } liefer)
            Feld("Lieferanschrift", null, "Lieferanschrift",
                string.Join(" · ", new[] { liefer.Name, liefer.Strasse, (liefer.Plz + " " + liefer.Ort).Trim() }.Where(t => t.Length > 0)), "BG-15", false);
        // Advance payments, rounding and the remaining amount follow the total, each at its
        // printed amount; an advance payment is named after its reference.
        var nummer = 0;
        foreach (var vorauszahlung in r.Vorauszahlungen)
        {
            nummer++;
            var name = AbschlagsBezeichnung(vorauszahlung.ReferenzNummer.Trim(), r.Vorauszahlungen.Count == 1 ? string.Empty : " " + nummer);
            Feld("Vorauszahlung", null, name, Geld(vorauszahlung.Betrag), "BT-113", false, betrag: true,
                gefunden: Betragsstelle(woerter, vorauszahlung.Betrag, 0m));
        }
        if (r.Rundungsbetrag != 0)
            Feld("Rundung", null, "Rundung", Geld(r.Rundungsbetrag), "BT-114", false, betrag: true,
                gefunden: Betragsstelle(woerter, r.Rundungsbetrag, 0m));
        if (r.Vorauszahlungen.Count > 0 || r.Rundungsbetrag != 0)
            Feld("Restbetrag", null, "Zu zahlen", Geld(r.FaelligerBetrag), "BT-115", true, betrag: true,
                gefunden: Betragsstelle(woerter, r.FaelligerBetrag, 0m));
        return felder;
    }

    /// <summary>
    /// Die Stelle eines Betrags im Beleg – das letzte Wort (in Leserichtung), das ihn bis auf die
    /// Toleranz trägt; <c>null</c>, wo er nicht gedruckt ist.
    /// </summary>
    private static Markierung? Betragsstelle(IReadOnlyList<TextWort> woerter, decimal betrag, decimal toleranz)
    {
        var wort = woerter
            .Where(w => Fundstellen.GeldBetraege(w.Text).Any(b => Math.Abs(Math.Abs(b) - Math.Abs(betrag)) <= toleranz))
            .OrderBy(w => w.Seite).ThenByDescending(w => w.Y).LastOrDefault();
        return wort is null ? null : new Markierung(wort.Seite, wort.X, wort.Y, wort.Breite, Math.Max(wort.Hoehe, 7));
    }

    /// <summary>Ein Feldwert: grün, wenn er gesetzt ist; mit Hinweis gelb; leer erscheint er nicht.</summary>
    private static void Wert(List<PruefFeld> felder, string schluessel, string bezeichnung, string? wert,
        FeldHerkunft herkunft, string bt, string quelle, string? hinweis)
    {
        // Master data that is not set is checked by the rules of the run, not shown as an empty row.
        if (string.IsNullOrWhiteSpace(wert))
            return;
        felder.Add(new PruefFeld(schluessel, bezeichnung, wert.Trim(),
            string.IsNullOrEmpty(hinweis) ? Ampel.Gruen : Ampel.Gelb, hinweis ?? string.Empty, null!, herkunft, bt, quelle));
    }
}
