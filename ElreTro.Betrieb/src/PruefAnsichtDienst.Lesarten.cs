using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Bastelt aus einem wartenden Beleg die <see cref="PruefAnsicht"/> und merkt Korrekturen daran;
/// Vorlagen werden per Store-Instanz gelesen, die gleich wieder geschlossen wird.</summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle,
    ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    public IReadOnlyList<GemerkteRegel> GemerkteRegelnWieGelesen(WartenderBeleg beleg)
        => LadeVorlageWieGelesen(beleg).Item1 is { } vorlage ? ElreTro.Betrieb.GemerkteRegeln.Von(vorlage) : [];

    /// <summary>Abstand zur höchsten gedruckten Endsumme (0 = der Beleg geht logisch auf).</summary>
    private static decimal? AbstandZumDruck(VerarbeitungsErgebnis ergebnis)
    {
        // Gross comes first, so when both were read the distance to the gross total wins; net is
        // only the fallback.
        foreach (var (rolle, gedruckt) in new[] { (RegionRolle.BruttoSumme, ergebnis.Rechnung.BruttoGesamt),
                                                  (RegionRolle.NettoSumme, ergebnis.Rechnung.NettoGesamt) })
        {
            if (ergebnis.ExtrahierteWerte.TryGetValue(rolle, out var wert)
                && RechnungsExtraktor.TryParseDezimal(wert.Wert, out var gelesen))
                return Math.Abs(gelesen - gedruckt);
        }
        // Null means neither total could be read, which is different from 0 (the invoice adds up).
        return null;
    }

    /// <summary>Sagt: „An diesem Beleg ist eine Steuer laut der gedruckten Zeile fällig“ — die Zeile
    /// wird als Steuer-Regel gemerkt, der Beleg wird neu ausgelesen. Gemerkt wird der erkannte Hinweis
    /// der Belegzeile, nicht ihr Wortlaut.</summary>
    /// <param name="beleg">Der wartende Beleg.</param>
    /// <param name="seite">Seite der Zeile (0-basiert).</param>
    /// <param name="y">Zeilenmitte laut Ansicht.</param>
    /// <param name="kategorie">E/AE/G/Z.</param>
    /// <param name="satz">Steuersatz — nur bei E (MwSt); sonst egal.</param>
    public VorlagenAenderung MerkeSteuer(WartenderBeleg beleg, int seite, double y, Steuerkategorie kategorie, decimal satz)
        => MerkeSteuer(beleg, seite, y, kategorie, satz, null);

    /// <summary>Wie <see cref="MerkeSteuer(WartenderBeleg,int,double,Steuerkategorie,decimal)"/>,
    /// aber mit Befreiungsgrund.</summary>
    public VorlagenAenderung MerkeSteuer(WartenderBeleg beleg, int seite, double y, Steuerkategorie kategorie, decimal satz, string? befreiungsgrund)
        => Steuer(beleg, seite, y, kategorie, satz, befreiungsgrund, amBeleg: false);

    /// <summary>Wie <see cref="MerkeSteuer(WartenderBeleg,int,double,Steuerkategorie,decimal,string?)"/>,
    /// aber die Korrektur gilt nur für diesen Beleg — gemerkt wird am Beleg, nicht an der Vorlage,
    /// die die nächsten Briefe hätten.</summary>
    public VorlagenAenderung SteuerAmBeleg(WartenderBeleg beleg, int seite, double y, Steuerkategorie kategorie, decimal satz, string? befreiungsgrund)
        => Steuer(beleg, seite, y, kategorie, satz, befreiungsgrund, amBeleg: true);

    private VorlagenAenderung Steuer(WartenderBeleg beleg, int seite, double y, Steuerkategorie kategorie,
        decimal satz, string? befreiungsgrund, bool amBeleg)
    {
        var zeilen = LeseZeilen(beleg.PdfPfad);
        var zeile = TabellenAnpassung.ZeileBei(zeilen, seite, y);
        if (zeile < 0)
            return VorlagenAenderung.Fehlschlag("Dort steht keine Zeile – bitte den gedruckten Steuerhinweis wählen.");
        var gedruckt = string.Join(" ", zeilen[zeile].Where(w => !string.IsNullOrWhiteSpace(w.Text))
            .OrderBy(w => w.X).Select(w => w.Text.Trim()));
        var hinweis = LayoutRegeln.HinweisAus(zeilen[zeile]);   // dasselbe Muster wie „Beim Einlesen ändern“
        // Fewer than four letters cannot carry a tax note, so such lines are refused before any
        // rule is built from them.
        if (hinweis.Count(char.IsLetter) < 4)
            return VorlagenAenderung.Fehlschlag("Die Zeile ist zu kurz für einen Steuerhinweis.");
        if (kategorie == Steuerkategorie.Standard)
        {
            if (satz is <= 0m or > 30m)
                return VorlagenAenderung.Fehlschlag("Bitte einen Steuersatz zwischen 0 und 30 % angeben.");
            // The rate is formatted the German way ("7", "19", "5,5") because the printed line is
            // matched against that text; an invariant culture would look for "5.5" and miss it.
            var nennt = Regex.Escape(satz.ToString("0.##", CultureInfo.GetCultureInfo("de-DE")));
            // The lookbehind stops 19 % from matching inside 119 % or 1,19 %, and the optional
            // ",0+" lets "19,00 %" count as 19 %.
            if (!Regex.IsMatch(gedruckt, $@"(?<![\d,.]){nennt}(?:,0+)?\s*%"))
                return VorlagenAenderung.Fehlschlag($"Die Zeile nennt keine {satz:0.##} % – bitte die Zeile mit dem gedruckten Steuersatz zeigen.");
        }
        else if (kategorie == Steuerkategorie.Nullsatz)
        {
            // Zero-rate and exempt categories ignore the given rate and always store 0, whatever
            // the caller passed.
            satz = 0m;
            if (!SteuerhinweisErkenner.NullsatzMuster.IsMatch(gedruckt))
                return VorlagenAenderung.Fehlschlag("Die Zeile nennt keinen Nullsteuersatz – bitte den gedruckten Hinweis zeigen (z. B. „§ 12 Abs. 3 UStG“ oder „Nullsteuersatz“).");
        }
        else
        {
            satz = 0m;
            // For categories that take tax out, the line itself must mention the sales tax, so an
            // unrelated line cannot be remembered as the note.
            if (!SteuerWort.IsMatch(gedruckt))   // raus-Kategorien: das Wort muss an der Zeile stehen
                return VorlagenAenderung.Fehlschlag("Die Zeile spricht nicht von der Umsatzsteuer – bitte den gedruckten Steuerhinweis zeigen (z. B. „Ohne MwSt.“).");
        }

        // A reason is kept only for categories that take one and only when it has text; otherwise
        // null is stored, never an empty string.
        var grund = SteuerkategorieText.MitBefreiungsgrund(kategorie) && !string.IsNullOrWhiteSpace(befreiungsgrund)
            ? befreiungsgrund.Trim() : null;
        var regel = new SteuerRegel { Hinweis = hinweis, Kategorie = kategorie, Satz = satz, Befreiungsgrund = grund };
        var was = kategorie == Steuerkategorie.Standard ? $"Umsatzsteuer {satz:0.##} %" : SteuerkategorieText.Anzeige(kategorie);
        var belegRegel = new BelegRegel
        {
            Art = BelegRegelArt.Steuer, Text = $@"Steuer „{was}“, wenn „{gedruckt}“ auf dem Beleg steht",
            Steuer = regel
        };
        return Wirke(beleg, amBeleg, belegRegel,
            (vorlage, _) =>
            {
                // The trial run must happen before the rule is applied, so there is a before-state
                // to compare against; applying first would make both runs identical.
                var probe = new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage);
                BelegRegeln.WendeAn(vorlage, belegRegel);
                var neu = new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage);
                var rechnung = neu.Rechnung;
                var gesetzt = kategorie == Steuerkategorie.Standard
                    ? rechnung.Positionen.Any(p => p.Steuersatz == satz)
                    : rechnung.Steuerkategorie == kategorie;
                // After re-reading, a full-rate rule must show up on at least one position and any
                // other category on the whole invoice; otherwise the printed invoice contradicts
                // the chosen note.
                if (!gesetzt)
                    return "Der Beleg weist Umsatzsteuer aus – das widerspricht dem Hinweis. Die Korrektur gilt nur für diesen Beleg.";
                // Die gedruckte Summe ist der Boden: ein neuer Satz, der sie schlechter aufgehen lässt
                // als der alte, wird nicht gemerkt (der Matcher hatte 19 %, der Beleg druckt 7 %).
                if (SteuerProbeSchlechter(probe, neu))
                    return $@"Mit „{was}“ geht der gedruckte Gesamtbetrag schlechter auf als bisher – nicht gemerkt. Bitte den Steuersatz prüfen.";
                // Even a rule that improves the total is refused unless the sum check passes to
                // zero, so a remembered tax rule never leaves a known gap.
                var tor = SummenTor(neu, mitBrutto: true);
                return tor == null ? null : $@"Mit „{was}“: {tor} – nicht gemerkt.";
            }, true, null);
    }

    public static bool BrauchtLesarten(PruefAnsicht ansicht)
    {
        ArgumentNullException.ThrowIfNull(ansicht);
        if (ansicht.OhnePositionstabelle || ansicht.OhnePositionstabelleImLayout || IstLayoutModus(ansicht.Halt))
            return false;
        // This check must run before the empty-fields test below, because a view without a
        // template usually has no fields either.
        if (ansicht.Halt.Art == HaltArt.KeinHinweisAuffindbar && string.IsNullOrEmpty(ansicht.Vorlage))
            return true;   // ohne Vorlage kann nur ein neu erkanntes Layout weiterhelfen
        if (ansicht.Felder.Count == 0 || string.IsNullOrEmpty(ansicht.Vorlage))
            return false;
        // Andere Lesarten lohnen sich, wenn nur Ersatzpositionen gelesen wurden, die Summenprobe nicht
        // aufgeht oder die Plausibilität etwas festhält.
        return !ansicht.Positionen.Any(p => p.Herkunft != PositionsHerkunft.Ersatz)
               || !PruefBewertung.SummenProbeOk(ansicht) || ansicht.PlausibilitaetsWarnungen.Count > 0;
    }

    public IReadOnlyList<TabellenLesart> TabellenLesarten(WartenderBeleg beleg, PruefAnsicht gezeigt)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        ArgumentNullException.ThrowIfNull(gezeigt);
        if (!BrauchtLesarten(gezeigt))
            return [];
        var prueflauf = FindeBetrieb(beleg);
        if (prueflauf is null || !File.Exists(prueflauf.TemplateDbDatei))
            return [];
        RechnungTemplate? vorlage = null;
        if (!string.IsNullOrEmpty(gezeigt.Vorlage))
        {
            using var store = prueflauf.OeffneVorlagen();
            vorlage = store.Lade(gezeigt.Vorlage);
            if (vorlage is null) return [];
        }
        else
        {
            // Leere Ansicht ohne Vorlage: ein neues erkanntes Layout ist der einzige Halt —
            // ohne Layout nichts vorzuschlagen.
            if (!KannNeuesLayout(beleg)) return [];
        }
        // Nur lesbare Vorlagen, Formulare und Musterpositionen bekommen keine anderen Lesarten.
        if (vorlage is not null && (vorlage.NurLesbar || vorlage.Formular == FormularTyp.Zaehler
                                    || vorlage.Musterposition is not null))
            return [];
        using var woerterbuch = Woerterbuch(beleg);
        var zeilen = LeseZeilen(beleg.PdfPfad);
        var heute = BewerteLesart(gezeigt, vorlage, zeilen);
        var entwuerfe = new List<(string Erklaerung, TabellenEntwurf Richtung)>();
        // „Spalten wie gedruckt": die Grenzen aus dem gedruckten Kopf schneiden lassen. Ohne nutzbares
        // Tabellenfenster der Vorlage wird der gedruckte Kopf in den Zeilen gesucht.
        var kopf = vorlage is null || vorlage.KopfIstPositionsPraefix ? null : TabellenAnpassung.Bereich(zeilen, vorlage);
        kopf ??= KopfSpalten.FindeGedrucktenKopf(zeilen);
        if (kopf is { } fenster)
        {
            // The end index is passed as given; ZahlenIn stops at the list end anyway, so a window
            // reaching past the last line is harmless.
            var gedruckt = GedruckterEntwurf(zeilen, fenster.Item1, fenster.Item2, null);
            if (gedruckt.Entwurf != null)
            {
                entwuerfe.Add((LesartWieGedruckt, gedruckt.Entwurf));
                // Geteilte Spalten werden als eigene Lesart unter dem Namen der Teilung angeboten.
                if (gedruckt.EntwurfGeteilt is not null)
                    entwuerfe.Add((LesartWieGedruckt + ", " + TeilungsName(gedruckt), gedruckt.EntwurfGeteilt));
                var geldBaender = gedruckt.Entwurf.Spalten.Where(s => KopfSpalten.IstGeldTitel(s.Titel))
                    .Select(s => (s.Von, s.Bis)).ToList();
                var alsCent = CentZeilen(zeilen, fenster.Item1, fenster.Item2, geldBaender);
                // Cents are only offered when the cent-converted lines still yield a
                // printed-column draft.
                if (alsCent != null && GedruckterEntwurf(alsCent, fenster.Item1, fenster.Item2, null) is { Entwurf: { } gekuerzt } gedrucktCent)
                {
                    entwuerfe.Add((LesartWieGedruckt + ", Zahlen in Cent", gekuerzt with { Zahlformat = "cent" }));
                    if (gedrucktCent.EntwurfGeteilt is not null)
                        entwuerfe.Add((LesartWieGedruckt + ", " + TeilungsName(gedrucktCent) + ", Zahlen in Cent",
                            gedrucktCent.EntwurfGeteilt with { Zahlformat = "cent" }));
                }
                // 1,234.56 als zweite Stufe.
                if (HatPunktBetraege(zeilen, fenster.Item1, fenster.Item2, geldBaender))
                    entwuerfe.Add((LesartWieGedruckt + ", Zahlen 1,234.56", gedruckt.Entwurf with { Zahlformat = "en" }));
            }
        }
        // Zahlen in Cent (1999 = 19,99) oder 1,234.56 mit den Spalten der Vorlage.
        if (vorlage is not null && vorlage.Zahlformat is null && !vorlage.KopfIstPositionsPraefix
            && TabellenAnpassung.Bereich(zeilen, vorlage) is { } vorhandenes)
        {
            // Drafts under "columns as before" reuse the template's own columns and only switch
            // the number format; a template that already has a format gets none.
            var alt = TabellenEntwurf.Aus(StandFuer(vorlage, zeilen));
            if (alt is not null)
            {
                var betragsBaender = vorlage.Spalten
                    .Where(s => s.Rolle is "Gesamt" or "Einzelpreis" or "BetragUst")
                    .Select(s => (s.Von, s.Bis)).ToList();
                if (CentZeilen(zeilen, vorhandenes.Item1, vorhandenes.Item2, betragsBaender) != null)
                    entwuerfe.Add(("Spalten wie bisher, Zahlen in Cent", alt with { Zahlformat = "cent" }));
                // 1,234.56 als zweite Stufe — gleiche lohnt-sich-Prüfung wie bei Cent.
                if (HatPunktBetraege(zeilen, vorhandenes.Item1, vorhandenes.Item2, betragsBaender))
                    entwuerfe.Add(("Spalten wie bisher, Zahlen 1,234.56", alt with { Zahlformat = "en" }));
            }
        }
        var vorschauen = new List<TabellenLesart>();
        foreach (var (erklaerung, richtung) in entwuerfe)
        {
            // Each preview runs on a copy of the template and is not saved, so trying a reading
            // never changes the stored template.
            var (vorschau, kopie) = Vorschau(beleg,
                vorlage is null ? null : BelegRegeln.Kopie(vorlage), zeilen, richtung, wieGelesen: false);
            if (vorschau.Ansicht is null || kopie is null) continue;
            var bewertung = BewerteLesart(vorschau.Ansicht, kopie, zeilen);
            // A reading is kept only if it is backed by the lines, scores better than the current
            // view and actually reads something different.
            if (!bewertung.Belegt || bewertung.Vergleiche(heute) <= 0 || !LiestAnders(vorschau.Ansicht, gezeigt))
                continue;
            // Ein umgestelltes Zahlformat wird nur vorgeschlagen, wenn die Summenprobe damit aufgeht.
            if (richtung.Zahlformat != null && !bewertung.GehtAuf) continue;
            // Readings that produce the same result as one already kept are dropped, so the first,
            // in draft order, wins.
            if (!vorschauen.Any(l => !LiestAnders(l.Vorschau.Ansicht, vorschau.Ansicht)))
                vorschauen.Add(new TabellenLesart(erklaerung, richtung, vorschau, bewertung));
        }
        // The index is kept so that equally rated readings keep their draft order; sorting is by
        // rating, best first.
        return vorschauen.Select((l, i) => (Lesart: l, Reihe: i)).OrderByDescending(t => t.Lesart.Bewertung,
            Comparer<LesartBewertung>.Create((a, b) => a.Vergleiche(b))).ThenBy(t => t.Reihe).Select(t => t.Lesart).ToList();
    }

    private static string TeilungsName(GedruckteSpalten gedruckt) => string.Join(", ",
        gedruckt.Teilungen.Select(t => $"{SpaltenTyp.Anzeige(t.TypLinks)} und {SpaltenTyp.Anzeige(t.TypRechts)} getrennt"));

    /// <summary>Die Wörter mit Ziffern im Tabellenband, deren Mitte in einer der angegebenen Breiten liegt.</summary>
    private static IEnumerable<TextWort> ZahlenIn(IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende,
        IReadOnlyList<(double Von, double Bis)> baender)
    {
        // Starts below the header line, which holds titles, not amounts.
        for (var i = kopf + 1; i < ende && i < zeilen.Count; i++)
            foreach (var w in zeilen[i].Where(w => w.Text.Any(char.IsDigit)))
            {
                // A word counts for a column when its horizontal middle lies in the band,
                // inclusive at both edges.
                var mitte = w.X + w.Breite / 2;
                if (baender.Any(b => mitte >= b.Von && mitte <= b.Bis))
                    yield return w;
            }
    }

    /// <summary>Das Tabellenband mit den Ganzzahlen der Geldbreiten als Cent gelesen
    /// (1999 wird 19,99).</summary>
    private static List<List<TextWort>>? CentZeilen(IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende,
        List<(double Von, double Bis)> geldBaender)
    {
        if (geldBaender.Count == 0) return null;
        var zahlen = ZahlenIn(zeilen, kopf, ende, geldBaender).ToList();
        // Cents only make sense if every number is a whole number and at least one has three or
        // more digits without the sign; with only short numbers the reading would hardly change,
        // so nothing is offered.
        if (zahlen.Count == 0 || !zahlen.All(w => GanzeZahl.IsMatch(w.Text.Trim()))
            || !zahlen.Any(w => w.Text.Trim().TrimStart('-').Length >= 3)) return null;   // nichts ändert sich → nichts vorschlagen
        // Reference equality picks exactly these word objects, so an equal word elsewhere on the
        // page is not converted.
        var neu = zahlen.ToHashSet(ReferenceEqualityComparer.Instance);
        return zeilen.Select(z => z.Select(w => neu.Contains(w)
            ? new TextWort(Zahlformate.AusCent(w.Text.Trim()), w.Seite, w.X, w.Y, w.Breite, w.Hoehe) : w).ToList()).ToList();
    }

    /// <summary>Stehen in den Geldbreiten Beträge mit Punkt als Dezimaltrenner (1,234.56) und keine mit
    /// Komma als Dezimaltrenner?</summary>
    private static bool HatPunktBetraege(IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende,
        List<(double Von, double Bis)> geldBaender)
    {
        var texte = ZahlenIn(zeilen, kopf, ende, geldBaender).Select(w => w.Text.Trim()).ToList();
        // A comma-decimal amount such as 1.234,56 or 12,50 anywhere in the money columns rules out
        // the English reading.
        return texte.Any(t => PunktBetrag.IsMatch(t))
               && !texte.Any(t => Regex.IsMatch(t, @"^-?(\d{1,3}(\.\d{3})+|\d+),\d{2}"));
    }
}
