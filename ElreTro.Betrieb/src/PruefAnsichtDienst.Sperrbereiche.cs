/*
 * Works out table columns and blocked areas for a document under review, and builds new layouts
 * from a frame the user has drawn. LeseZeilen reads the PDF once into rows of words, and the table
 * steps work on those rows. SpaltenWieGedruckt takes a table range from the drawn frame or from
 * the stored layout, turns the printed header into a column draft and adds a preview. Blocked-area
 * requests become BelegRegel objects handed to Wirke, either for the layout or only for this
 * document. LegeNeuesLayoutAn stores the frame as a temporary per-document correction for one
 * re-read, keyed by the PDF path.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>
    /// Die Spalten, wie sie im Kopf der Tabelle gedruckt stehen – aus dem gezeigten Rahmen oder dem Layout,
    /// mit Vorschau und ohne Übernehmen.
    /// </summary>
    public GedruckteSpalten SpaltenWieGedruckt(WartenderBeleg beleg, TabellenEntwurf? bereich = null)
    {
        // The rows are read once here and passed to every later step, so the PDF is not opened
        // again for this call.
        var zeilen = LeseZeilen(beleg.PdfPfad);
        int oben, unten;
        if (bereich is not null)
        {
            // With a drawn frame, the top and end rows are found from the frame's pages and
            // vertical bounds, and the layout is not consulted.
            oben = TabellenAnpassung.ErsteZeileAb(zeilen, bereich.KopfSeite, bereich.Oben);
            unten = TabellenAnpassung.ErsteZeileAb(zeilen, bereich.EndeSeite, bereich.Unten);
        }
        else
        {
            // Without a frame, the stored layout must supply the range; `grund` explains why no
            // layout could be loaded.
            var (vorlage, grund) = LadeVorlage(beleg);
            if (vorlage is null)
                return GedruckteSpalten.Fehlschlag(KannNeuesLayout(beleg)
                    ? "Bitte zuerst einen Rahmen um die Tabelle ziehen – dann lassen sich die gedruckten Spalten übernehmen."
                    : grund ?? "Für diesen Beleg gibt es kein Layout.");
            // A header that is only a prefix of the item rows cannot be read as printed titles,
            // and `Bereich` returns no range when the table is not found in these rows.
            if (vorlage.KopfIstPositionsPraefix
                || TabellenAnpassung.Bereich(zeilen, vorlage) is not var (o, u))
                return GedruckteSpalten.Fehlschlag(
                    "Das Layout hat keine Tabelle mit gedrucktem Kopf – bitte einen Rahmen um die Tabelle ziehen.");
            (oben, unten) = (o, u);
        }

        // A negative top index, or an end row not after the top row, means the range holds no rows
        // to take columns from.
        if (oben < 0 || unten <= oben)
            return GedruckteSpalten.Fehlschlag("Der Rahmen umfasst keine Tabelle.");
        var gedruckt = GedruckterEntwurf(zeilen, oben, unten, bereich);
        if (gedruckt.Entwurf is null)
            return gedruckt;
        // The preview's error replaces the draft's error, so a draft whose preview fails is
        // returned with that message.
        var vorschau = VorschauTabelle(beleg, gedruckt.Entwurf);
        return gedruckt with { Fehler = vorschau.Fehler, Vorschau = vorschau };
    }

    /// <summary>
    /// Turns the printed header between rows `kopf` and `ende` into a TabellenEntwurf: a flat
    /// draft, plus a second draft when the header reports split columns.
    /// </summary>
    private static GedruckteSpalten GedruckterEntwurf(
        IReadOnlyList<List<TextWort>> zeilen, int kopf, int ende, TabellenEntwurf? bereich)
    {
        // A null result means no header row with column titles was found in the range.
        var spalten = KopfSpalten.WieGedruckt(zeilen, kopf, ende);
        if (spalten is null)
            return GedruckteSpalten.Fehlschlag(
                "Über der Tabelle steht kein Kopf mit Spaltentiteln – bitte die Spalten von Hand setzen.");
        // Blank words are dropped so that the page and height come only from visible text.
        var kopfWoerter = zeilen[spalten.KopfZeile].Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        var kopfSeite = kopfWoerter[0].Seite;
        // The draft's top is the lowest edge of the tallest header word, Y plus Hoehe.
        var oben = kopfWoerter.Max(w => w.Y + w.Hoehe);
        // The row at index `ende` is the first one past the table, and its words give the bottom
        // bound; when `ende` equals the row count there is no such row.
        var naechste = ende < zeilen.Count
            ? zeilen[ende].Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList()
            : [];
        // If no following row exists, the end page falls back to the frame's end page, then to the
        // header's page.
        var endeSeite = naechste.Count > 0 ? naechste[0].Seite : bereich?.EndeSeite ?? kopfSeite;
        // Without a following row the bottom comes from the frame, or is 0 when no frame was
        // given.
        var unten = naechste.Count > 0 ? naechste.Max(w => w.Y + w.Hoehe) : bereich?.Unten ?? 0;
        // Both drafts share the header page, bounds and the frame's rule, and differ only in the
        // column bands.
        TabellenEntwurf Entwurf(IEnumerable<SpaltenBand> baender) => new(
            kopfSeite, oben, endeSeite, unten,
            baender.Select(m => new SpaltenGrenze(m.Name, m.Von, m.Bis, m.Typ, m.Titel, m.Steuersatz)).ToList(),
            Regel: bereich?.Regel);
        var flach = Entwurf(spalten.Baender);
        // A split draft is built only when Teilungen is not empty; otherwise EntwurfGeteilt stays
        // null.
        var geteilt = spalten.Teilungen.Count > 0 ? Entwurf(spalten.Geteilt()) : null;
        return new GedruckteSpalten(Fehler: null, Entwurf: flach, Teilungen: spalten.Teilungen, EntwurfGeteilt: geteilt,
            Hinweise: spalten.Hinweise, Vorschau: null);
    }

    // ── Sperrbereiche ────────────────────────────────────────
    public IReadOnlyList<SperrBereich> Sperrbereiche(WartenderBeleg beleg)
        => LadeVorlageWieGelesen(beleg).Vorlage?.Sperrbereiche ?? [];

    /// <summary>
    /// Asks for the blocked area to be applied to the layout, since amBeleg is false.
    /// </summary>
    public VorlagenAenderung MerkeSperrbereich(WartenderBeleg beleg, int seite,
        double x1, double y1, double x2, double y2)
        => Sperrbereich(beleg, seite, x1, y1, x2, y2, amBeleg: false);

    /// <summary>
    /// Same as MerkeSperrbereich but with amBeleg true, so the rule is passed to Wirke for this
    /// document.
    /// </summary>
    public VorlagenAenderung SperrbereichAmBeleg(WartenderBeleg beleg, int seite,
        double x1, double y1, double x2, double y2)
        => Sperrbereich(beleg, seite, x1, y1, x2, y2, amBeleg: true);

    private VorlagenAenderung Sperrbereich(WartenderBeleg beleg, int seite,
        double x1, double y1, double x2, double y2, bool amBeleg)
    {
        // The drag rectangle becomes a SperrBereich, and the size checks below use its Links,
        // Rechts, Oben and Unten.
        var bereich = SperrBereich.AusRahmen(seite, x1, y1, x2, y2);
        // A width or height under 6 is refused; a drag from x 100 to x 104 gives a width of 4 and
        // fails. Height is Oben minus Unten, so Oben must be the larger value.
        if (bereich.Rechts - bereich.Links < 6 || bereich.Oben - bereich.Unten < 6)
            return VorlagenAenderung.Fehlschlag(
                "Der Rahmen ist zu klein – bitte mit gedrückter Maustaste um den ganzen Bereich ziehen.");
        var regel = new BelegRegel
        {
            Art = BelegRegelArt.BereichNieLesen,
            Text = "Bereich nie lesen: " + bereich.Anzeige,
            Bereich = bereich
        };
        // The lambda returns a message to refuse the change or null to accept it, after changing
        // the given template.
        return Wirke(beleg, amBeleg, regel, gegentestStreng: Streng(regel), aenderung: (vorlage, zeilen) =>
        {
            // Enthält nur der Ausschnitt nichts (leere Spalte, leere Seite), greift die Regel ins Leere –
            // statt einen Bereich zu behalten, der nichts bewirkt.
            if (!zeilen.SelectMany(z => z).Any(w => w.Seite == seite
                    && !string.IsNullOrWhiteSpace(w.Text) && bereich.Enthaelt(w)))
                return "Im Rahmen steht kein Text – nichts auszublenden.";
            // A rule the layout already covers is refused, so no duplicate area is stored.
            if (BelegRegeln.ImLayout(vorlage, regel))
                return "Diesen Bereich liest das Layout schon nicht.";
            BelegRegeln.WendeAn(vorlage, regel);
            return null;
        });
    }

    /// <summary>
    /// Removes a stored area by its position in the layout's list, checked against the list as it
    /// is when the change runs.
    /// </summary>
    public VorlagenAenderung EntferneSperrbereich(WartenderBeleg beleg, int nummer)
        => AendereVorlage(beleg, (vorlage, _) =>
        {
            var bereiche = vorlage.Sperrbereiche;
            if (bereiche is null || nummer < 0 || nummer >= bereiche.Count)
                return "Diesen Bereich merkt sich das Layout nicht mehr.";
            bereiche.RemoveAt(nummer);
            // An emptied list is set back to null, so the layout keeps no empty Sperrbereiche
            // entry.
            if (bereiche.Count == 0)
                vorlage.Sperrbereiche = null;
            return null;
        }, "Bereich wird wieder gelesen");

    /// <summary>
    /// Reopens one blocked area for this document only, found by index in the list Sperrbereiche
    /// returns.
    /// </summary>
    public VorlagenAenderung SperrbereichWiederLesenAmBeleg(WartenderBeleg beleg, int nummer)
    {
        var bereiche = Sperrbereiche(beleg);
        if (nummer < 0 || nummer >= bereiche.Count)
            return VorlagenAenderung.Fehlschlag("Diesen Bereich gibt es nicht mehr.");
        var bereich = bereiche[nummer];
        // Areas are compared by BereichSchluessel, not by object identity, so a per-document
        // correction matches an equal area from the layout.
        var schluessel = BelegRegeln.BereichSchluessel(bereich);

        // Ist derselbe Bereich nur an diesem Beleg gesperrt, wird diese Sperre wieder entfernt,
        // statt eine neue Regel anzulegen.
        var belegSperre = BelegKorrekturen.Lade(beleg.PdfPfad).FirstOrDefault(k =>
        {
            var r = BelegRegeln.Lies(k);
            return r is { Art: BelegRegelArt.BereichNieLesen }
                && BelegRegeln.BereichSchluessel(r.Bereich) == schluessel;
        });
        // When a matching per-document block exists, only that correction is deleted; the result
        // carries no template name and changes no positions.
        if (belegSperre is not null)
        {
            BelegKorrekturen.Entferne(beleg.PdfPfad, belegSperre.Feld);
            return new VorlagenAenderung(null,
                "Bereich wird wieder gelesen (" + bereich.Anzeige + ").", string.Empty, 0,
                Array.Empty<PositionsKorrektur>(), Array.Empty<PositionsWerte>());
        }

        // Otherwise a BereichWiederLesen rule is added for this document, which overrides the area
        // without removing it from the layout.
        var regel = new BelegRegel
        {
            Art = BelegRegelArt.BereichWiederLesen,
            Text = "Bereich wieder lesen: " + bereich.Anzeige,
            Bereich = bereich
        };
        // Nur am Beleg: das Layout behält sein Sperrgebiet.
        return Wirke(beleg, amBeleg: true, regel, gegentestStreng: Streng(regel), aenderung:
            (vorlage, _) => { BelegRegeln.WendeAn(vorlage, regel); return null; });
    }

    // ── die PDF ─────────────────────────────────────────────

    private static IReadOnlyList<List<TextWort>> LeseZeilen(string pdf)
    {
        // The extractor is disposed once the words are grouped; each call opens the file again.
        using var extraktor = PdfTextExtraktor.AusDatei(pdf);
        return PdfTextExtraktor.GruppiereNachZeilen(extraktor.ExtrahiereAlleWoerter());
    }

    // ── die gelernte Tabelle ─────────────────────────────────
    public TabellenStand Tabelle(WartenderBeleg beleg)
    {
        // Ohne builds an empty table state that carries only the error text.
        static TabellenStand Ohne(string fehler) => new(string.Empty, string.Empty,
            Array.Empty<Markierung>(), Array.Empty<TabellenSpalte>(), fehler);

        var (vorlage, grund) = LadeVorlageWieGelesen(beleg);
        // Three outcomes: an offer to create a new layout, the fixed text for a rejected sender,
        // or the load error.
        if (vorlage is null)
            return KannNeuesLayout(beleg) ? TabellenStand.NeuesLayout
                : beleg.Halt.IstAbsenderAbweisung ? Ohne(ErstEigenerBelegText) : Ohne(grund);

        return StandFuer(vorlage, LeseZeilen(beleg.PdfPfad));
    }

    /// <summary>Ein neues Layout lässt sich nur anlegen, wenn die Vorlage verdächtigt ist und die Vorlagendatenbank besteht.</summary>
    private bool KannNeuesLayout(WartenderBeleg beleg)
        => beleg.Halt.Art == HaltArt.TemplateVerdaechtigt && FindeBetrieb(beleg) is { } p
           && File.Exists(p.TemplateDbDatei);

    /// <summary>Der gezeigte Rahmen als Tabellenrahmen für das Anlernen.</summary>
    private static TabellenRahmen Rahmen(TabellenEntwurf e)
        => new(e.KopfSeite, e.Oben, e.EndeSeite, e.Unten,
            e.Spalten?.Select(s => new SpaltenBand
            {
                Name = s.Name, Von = s.Von, Bis = s.Bis, Typ = s.Typ, Titel = s.Titel, Steuersatz = s.Steuersatz
            }).ToList());

    /// <summary>Leitet aus dem gezeigten Rahmen eine neue, noch unbestätigte Vorlage ab.</summary>
    private (RechnungTemplate? Vorlage, string? Fehler) NeuesLayoutAusEntwurf(
        WartenderBeleg beleg, TabellenEntwurf entwurf, IReadOnlyList<List<TextWort>> zeilen)
    {
        // The same conditions as KannNeuesLayout are checked again, because this path needs the
        // template store itself.
        if (FindeBetrieb(beleg) is not { } betrieb || !File.Exists(betrieb.TemplateDbDatei))
            return (null, "Für diesen Beleg gibt es kein Layout.");
        // Any stored correction named IstUnserBeleg marks the document as the business's own, and
        // this flag is passed to the processor.
        var istUnserBeleg = BelegKorrekturen.Lade(beleg.PdfPfad).Any(k => k.Feld == "IstUnserBeleg");
        using var store = betrieb.OeffneVorlagen();
        using var sprache = LabelLexikon.AusStore(store).Gilt();
        var vorlage = NeuerVerarbeiter(betrieb, store, LadeStammdatenOderNull(betrieb), istUnserBeleg, null, true).SchlageVorMitTabelle(
            beleg.PdfPfad, Rahmen(entwurf), out var fehler, "Standardlayout");
        if (vorlage is null)
            return (null, fehler ?? "Aus dem Rahmen ließ sich keine Tabelle ableiten.");
        // Ein Klick in einen Spaltentitel setzt danach die Spalte.
        if (entwurf.Klick is var (titel, seite, x, y)
            && TabellenAnpassung.SetzeSpalte(vorlage, zeilen, titel, seite, x, y) is { } klickFehler)
            return (null, klickFehler);
        if (SetzeZahlformat(vorlage, entwurf) is { } formatFehler)
            return (null, formatFehler);
        // The readable name from SprechenderName is made free within the store before it is
        // assigned.
        vorlage.Name = VerarbeitungsDienst.FreierVorlagenName(store, AnlernSammlung.SprechenderName(vorlage));
        vorlage.Herkunft = "Tabelle im Prüffenster gezeigt";
        // The template is marked unconfirmed and given a fixed Herkunft text.
        vorlage.Unbestaetigt = true;
        return (vorlage, null);
    }

    /// <summary>
    /// Eine neue Skizze aus dem im Prüffenster gezeigten Tabellenrahmen: der Mensch zeigt, wo der
    /// Artikel steht, das Programm lernt daraus eine Vorlage und prüft den Beleg erneut – liest er jetzt
    /// zum Schema, ist automatisch ein neues Layout entstanden.
    /// </summary>
    private VorlagenAenderung LegeNeuesLayoutAn(WartenderBeleg beleg, TabellenEntwurf entwurf)
    {
        var (vorlage, fehler) = NeuesLayoutAusEntwurf(beleg, entwurf, LeseZeilen(beleg.PdfPfad));
        if (vorlage is null)
            return VorlagenAenderung.Fehlschlag(fehler);

        // The frame is stored as the TabelleImBeleg correction so that the following NeuLesen run
        // reads the table from it.
        var rahmen = Rahmen(entwurf);
        // Der Rahmen gilt nur für dieses erneute Lesen.
        BelegKorrekturen.Setze(beleg.PdfPfad,
            new FeldKorrektur("TabelleImBeleg", rahmen.AlsJson(), 0, 0, 0));
        NacharbeitErgebnis wiederholung;
        // The finally block removes the temporary frame even when Fuehre throws, so it never stays
        // attached to the document.
        try { wiederholung = Fuehre(beleg, BelegAktion.NeuLesen); }
        finally { BelegKorrekturen.Entferne(beleg.PdfPfad, "TabelleImBeleg"); }

        // The rerun's new layout name is preferred; if it is missing, the template the rerun used
        // is taken.
        var neueVorlage = wiederholung.Bericht.Halt?.NeuesLayoutName
            ?? wiederholung.Bericht.VerwendetesTemplate;
        // A rerun reported as Erledigt, or one without a layout name, is returned as a failure
        // carrying the report's error text.
        if (wiederholung.Erledigt || string.IsNullOrEmpty(neueVorlage))
            return VorlagenAenderung.Fehlschlag(
                "Das Layout ließ sich nicht anlegen: " + wiederholung.Bericht.Fehler);
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info(
                $"Vorlage '{neueVorlage}' aus dem im Prüffenster gezeigten Tabellenrahmen angelegt ({Path.GetFileName(beleg.PdfPfad)}).");
        // The rerun result travels along in NeuGelesen, so the caller can show the newly read
        // values.
        return new VorlagenAenderung(null,
            "Neues Layout „" + neueVorlage + "“ angelegt und der Beleg damit gelesen – bitte die Werte prüfen. Gespeichert bleibt es mit dem ersten „E-Rechnung erstellen“.",
            neueVorlage, 0, Array.Empty<PositionsKorrektur>(), Array.Empty<PositionsWerte>())
        { NeuGelesen = wiederholung };
    }
}
