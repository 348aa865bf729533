/*
 * Serves the review view of a waiting receipt. It carries a value, label or rule the user showed
 * or confirmed over to the receipt's layout, or only to that one PDF, and tells the user
 * beforehand what the change would do to earlier receipts. GleicheAb previews a change and
 * MerkeFuersLayout stores it; both dispatch on the entry kind in the same order, and any kind not
 * matched falls through to a clicked location that is read again from the PDF. A layout rule is
 * applied to a copy of the loaded template, compared against earlier receipts and saved only if
 * those checks pass. Rules for one receipt are stored as corrections keyed by the PDF path.
 * BehebungFuer turns a halt reason into a hint with a navigation target, and Notansicht builds the
 * fallback view for PDFs that cannot be read.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using UglyToad.PdfPig;

namespace ElreTro.Betrieb;

/// <summary>
/// Prüf-Ansicht der Beleg-Prüfung: Übernahme gezeigter Werte und Regeln aufs Layout
/// oder nur auf den Beleg, Vergleich mit früheren Belegen, Hinweise zur Behebung
/// eines Halts sowie die Notansicht für nicht lesbare PDFs.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>
    /// Returned by GleicheAb for word entries: the hint text stands in for a comparison with
    /// earlier receipts, which is not run for this kind.
    /// </summary>
    private const string OhneWortVergleich = "Gilt nur, wo daneben ein Betrag steht, der zu den Positionen passt.";

    /// <summary>
    /// Hint text that BehebungFuer shows for an unreadable table; the user is pointed to drawing a
    /// frame in layout mode.
    /// </summary>
    public const string TabelleZeigenText =
        "Zeigen Sie dem Programm die Positionstabelle: unter „Layout bearbeiten“ einen Rahmen darum ziehen. Daraus entsteht ein neues Layout.";

    /// <summary>
    /// Working environment; in this part it is only passed on to look up earlier receipts of a
    /// layout.
    /// </summary>
    private readonly Arbeitsumgebung _umgebung;

    public const string OptionalNichtGefunden = "nicht gefunden (optional)";
    public const string BitteKurzBestaetigen = "bitte kurz bestätigen";
    public const string SummeBerechnet = "nicht im Beleg gefunden – aus den Positionen berechnet";
    public const string RundetJeZeileHinweis = "Beleg rundet je Zeile – gedruckte Steuer übernommen";
    public const string SteuerartBitteWaehlen = "bitte wählen";
    public const string SteuerAngabeFeld = "SteuerAngabe";
    public const string PositionenAusBetragszeilenFeld = "PositionenAusBetragszeilen";
    public const string SummenNichtVerglichen = "Summen nicht verglichen";
    private const string NichtGefundenVergleichen = "so nicht im Beleg gefunden, bitte vergleichen";
    public const string BestaetigtPraefix = "Bestaetigt:";
    public const string KeineAngabePraefix = "KeineAngabe:";
    public const string ErstellenText = "E-Rechnung erstellen";
    public const string NeuLesenText = "Neu lesen";
    public const string LayoutModusOrdnerName = "Layout bearbeiten";
    public const string LesartWieGedruckt = "Spalten wie gedruckt";
    private const int LueckenZeilenMax = 10;
    internal const int NachbauVersuche = 8;
    private const double ZaehlerblockLuecke = 30d;
    public const string EigenerBelegWarnung = "Bei einer Lieferantenrechnung entstünde eine E-Rechnung mit Ihrer Firma als Rechnungssteller.";
    public const string EigenerBelegErstelltText = " Ist danach nichts mehr offen, wird die E-Rechnung gleich erstellt.";
    public const string LayoutFuerJedenAbsender = "Das Layout gilt danach für jeden Absender.";
    private const string PositionNichtMehrDa = "Diese Position gibt es so nicht mehr – der Beleg wurde inzwischen anders gelesen. Bitte neu ansehen.";
    public const string VerschiedeneSteuernText = "Verschiedene Steuersätze bzw. Steuerarten – nicht zusammenführbar.";
    private const double MindestKante = 6d;
    public const string ErstEigenerBelegText = "Bitte zuerst „Ist unser Beleg“ wählen – danach lässt sich die Tabelle im Beleg zeigen.";
    public const string MusterOhneLayoutText = "Für diesen Beleg gibt es noch kein Layout – bitte zuerst einen Rahmen um die ganze Tabelle ziehen; danach lässt sich eine Position umrahmen.";
    private const string BetraglosZaehlFeld = "Betragslos";
    private const string FeldSchluessel = "Feld:";
    private const string PositionSchluessel = "Position:";

    // --- Ablage aufs Layout: Vergleich mit den Belegen, Übernahme ---

    public AblageAbgleich GleicheAb(WartenderBeleg beleg, AblageEintrag eintrag)
    {
        // Only eintrag is checked here; every branch below reads its Art.
        ArgumentNullException.ThrowIfNull(eintrag);
        // For word, label, row-rule and payment-code-place entries the preview is a fixed text
        // with a checked count of zero; no earlier receipt is processed for them.
        if (eintrag.Art == AblageArt.Wort)
            return new AblageAbgleich(0, Array.Empty<GegentestAbweichung>(), null, OhneWortVergleich);
        if (eintrag.Art == AblageArt.Beschriftung)
            return new AblageAbgleich(0, Array.Empty<GegentestAbweichung>(), null,
                BeschriftungVergleich(eintrag.Angabe));
        if (eintrag.Art == AblageArt.Positionsregel)
            return new AblageAbgleich(0, Array.Empty<GegentestAbweichung>(), null,
                "Gilt für jede Zeile der Tabelle mit diesem Anfang, auf allen Belegen des Layouts.");
        // These two table-level kinds are previewed by the table-rule comparison, with the
        // matching row-rule action passed in.
        if (eintrag.Art == AblageArt.OhnePositionstabelle)
            return GleicheTabellenRegelAb(beleg, PositionsRegelAktion.OhnePositionstabelle);
        // A layout rule entry without a Regel cannot be previewed and is reported as impossible
        // instead of throwing.
        if (eintrag.Art == AblageArt.Layoutregel)
            return eintrag.Regel is null
                ? AblageAbgleich.Unmoeglich("Keine Regel.")
                : GleicheRegelAb(beleg, eintrag.Regel);
        if (eintrag.Art == AblageArt.BetragloseUebernehmen)
            return GleicheTabellenRegelAb(beleg, PositionsRegelAktion.BetragloseUebernehmen);
        if (eintrag.Art == AblageArt.BezahlCodePlatz)
            return new AblageAbgleich(0, Array.Empty<GegentestAbweichung>(), null,
                "Ist der Platz auf einem Beleg belegt, weicht der Code zur nächsten freien Stelle aus.");

        // All remaining kinds are values shown at a spot in the PDF; that spot must still be
        // readable or the preview stops with the returned reason.
        var (auswahl, grund) = AuswahlFuer(beleg, eintrag);
        if (auswahl is null)
            return AblageAbgleich.Unmoeglich(grund);
        // The proposal derives a layout region from the shown spot and value; if the value occurs
        // more than once on the page, no single spot can be chosen.
        var (vorschlag, uneindeutig) = VorschlagFuerStelle(beleg, auswahl, eintrag.Wert);
        if (uneindeutig)
            return AblageAbgleich.Unmoeglich(
                "Der Wert steht mehrfach auf der Seite – die Stelle ist nicht eindeutig, er gilt nur für diesen Beleg.");
        if (!vorschlag.Moeglich)
            return AblageAbgleich.Unmoeglich(
                "Fürs Layout ließ sich keine sichere Regel ableiten – der Wert gilt nur für diesen Beleg.");
        // The proposal's description is shown as a hint only when a region was found.
        string? hinweis = vorschlag.Region is null ? null : vorschlag.Beschreibung;
        // This branch covers two cases: no test was run, or the test covered zero earlier
        // receipts. Without a region that means refusal. With a region the entry is accepted and
        // the count is 0.
        if (vorschlag.Gegentest is not { Geprueft: > 0 })
            return vorschlag.Region is null
                ? AblageAbgleich.Unmoeglich("Ohne frühere Belege lässt sich die Beschriftung nicht prüfen – der Wert gilt nur für diesen Beleg.")
                : new AblageAbgleich(vorschlag.Gegentest?.Geprueft ?? 0, vorschlag.NeuAndersBelege, null, hinweis);
        // At least one earlier receipt was checked: the count and the receipts that would now read
        // differently go into the result.
        return new AblageAbgleich(vorschlag.Gegentest?.Geprueft ?? 0, vorschlag.NeuAndersBelege, null, hinweis);
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the user. For word entries firmenweit drops
    /// the layout name so the meaning applies company-wide. Label entries become company-wide only
    /// if the entry also allows it.
    /// </summary>
    public string? MerkeFuersLayout(WartenderBeleg beleg, AblageEintrag eintrag, string layout, bool firmenweit)
    {
        ArgumentNullException.ThrowIfNull(eintrag);
        if (eintrag.Art == AblageArt.Wort)
            return eintrag.Wort is null ? "Kein Wort." : UebernimmBedeutung(beleg, eintrag.Wort, firmenweit ? null : layout);
        if (eintrag.Art == AblageArt.Beschriftung)
            return eintrag.Angabe is null ? "Keine Beschriftung." : UebernimmBeschriftung(beleg,
                eintrag.Angabe, firmenweit && eintrag.FirmenweitMoeglich ? null : layout);
        // The field holds the name of a PositionsKorrekturAktion; a name that does not parse is
        // reported instead of thrown.
        if (eintrag.Art == AblageArt.Positionsregel)
            return Enum.TryParse<PositionsKorrekturAktion>(eintrag.Feld, out var aktion)
                ? UebernimmPositionsRegel(beleg, aktion, eintrag.Wert, layout)
                : "Unbekannte Positions-Korrektur.";
        if (eintrag.Art == AblageArt.OhnePositionstabelle)
            return MerkeTabellenRegel(beleg, layout, PositionsRegelAktion.OhnePositionstabelle);
        if (eintrag.Art == AblageArt.Layoutregel)
            return eintrag.Regel is null ? "Keine Regel." : MerkeRegelFuersLayout(beleg, eintrag.Regel, layout);
        if (eintrag.Art == AblageArt.BetragloseUebernehmen)
            return MerkeTabellenRegel(beleg, layout, PositionsRegelAktion.BetragloseUebernehmen);
        if (eintrag.Art == AblageArt.BezahlCodePlatz)
            return MerkeBezahlCodePlatzFuersLayout(beleg, eintrag, layout);

        var (auswahl, grund) = AuswahlFuer(beleg, eintrag);
        if (auswahl is null)
            return grund;
        // Saves even if the test found deviations. An error comes first; otherwise null when the
        // value went into the layout, and the result's hint when it did not.
        var ergebnis = LerneStelle(beleg, auswahl, eintrag.Wert, trotzAbweichung: true);
        return ergebnis.Fehler ?? (ergebnis.FuersLayout ? null : ergebnis.Hinweis);
    }

    /// <summary>
    /// Empty for a missing assignment. With AndereLayouts ["A","B"], the join produces „A“, „B“,
    /// followed by the offer to apply it to all of the company's layouts.
    /// </summary>
    private static string BeschriftungVergleich(AngabenZuordnung? angabe) => angabe is null
        ? string.Empty
        : $"Füllt künftig ein leeres Feld „{angabe.Ziel.Name}“, wo „{angabe.Beschriftung}“ steht."
          + (angabe.AndereLayouts.Count == 0 ? string.Empty
             : " Auch im Layout „" + string.Join("“, „", angabe.AndereLayouts) + "“ so bestätigt – auf Wunsch für alle Layouts der Firma.");

    /// <summary>
    /// Ordnet eine Beschriftung aus dem Prüffenster dem bestätigten Feld zu: ein
    /// Lexikon-Eintrag, damit künftige Belege – mit abweichendem Layout – die Angabe
    /// ebenfalls finden. Ohne Layout für alle Layouts der Firma.
    /// </summary>
    public string? UebernimmBeschriftung(WartenderBeleg beleg, AngabenZuordnung angabe, string? vorlage)
    {
        // Null on success; on failure the message is returned to the caller, not thrown.
        ArgumentNullException.ThrowIfNull(angabe);
        var profil = FindeBetrieb(beleg);
        // A missing profile or a missing template database file means the printer or company was
        // removed; nothing is written.
        if (profil is null || !File.Exists(profil.TemplateDbDatei))
            return $"Drucker '{beleg.DruckerName}' der Firma '{beleg.ProfilName}' gibt es nicht mehr.";
        try
        {
            using var store = profil.OeffneVorlagen();
            store.SpeichereLexikonEintrag(KopfAngaben.BaueEintrag(angabe.Beschriftung, angabe.Ziel.Rolle, vorlage));
            Protokoll.Info(
                $"Lexikon ergänzt: '{angabe.Beschriftung}' heißt {angabe.Ziel.Name} "
                + (string.IsNullOrWhiteSpace(vorlage) ? "für alle Layouts der Firma" : $"für Layout '{vorlage}'")
                + " (im Prüffenster zugeordnet).");
            return null;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException)
        {
            return "Beschriftung konnte nicht gespeichert werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Reads the text at the centre of the marked rectangle. For X = 100 and Breite = 40 the point
    /// lies at x = 120; Y and Hoehe are used the same way.
    /// </summary>
    private (KlickAuswahl? Auswahl, string? Grund) AuswahlFuer(WartenderBeleg beleg, AblageEintrag eintrag)
    {
        var markierung = eintrag.Stelle;
        if (markierung is null)
            return (null, "Der Wert wurde nicht im Beleg gezeigt.");
        var auswahl = TextAn(beleg, eintrag.Feld, markierung.Seite,
            markierung.X + markierung.Breite / 2, markierung.Y + markierung.Hoehe / 2);
        return auswahl is not null ? (auswahl, null)
            : (null, "Die Stelle im Beleg ließ sich nicht mehr lesen.");
    }

    /// <summary>
    /// Fallback view when the PDF cannot be read: the only action offered is discarding the receipt
    /// without creating an e-invoice.
    /// </summary>
    public static PruefAnsicht Notansicht(WartenderBeleg beleg) => new()
    {
        Beleg = beleg,
        Grund = beleg.Grund,
        Aktionen =
        [
            new AktionsAngebot(BelegAktion.Verwerfen, "Keine E-Rechnung – er lässt sich nicht lesen",
                "Der Beleg wird aus „Zu prüfen“ entfernt, es entsteht keine E-Rechnung. Das PDF ist nicht lesbar (defekt oder gesperrt); bitte neu drucken.", "")
        ]
    };

    /// <summary>Was der Halt zu <c>layout</c> verlangt, als fertig formulierter Hinweis –
    /// <c>null</c> ohne Verweis (der Grund ist schon klar genug).</summary>
    internal static Behebung? BehebungFuer(HaltGrund halt, string layout)
    {
        // Der Verweis berät nach der eigentlichen Ursache.
        halt = halt.Kern;
        // Empty halts, layout-mode halts and red checks get no extra hint; their reason is shown
        // as it is.
        if (halt.IstLeer || IstLayoutModus(halt) || halt.Art == HaltArt.PruefungRot)
            return null;
        // The order of checks decides the hint: the address-line halt is tested before the general
        // settings-only case, so both lead to company settings but with different text.
        if (halt.Art == HaltArt.Anschriftzeile)
            return new Behebung(
                "Diese Angaben fehlen bei Ihrer Firma und lassen sich nur dort ergänzen. Danach „Neu lesen“.",
                UebersichtZiel.Stammdaten, "Firmen-Einstellungen öffnen");
        if (halt.NurInEinstellungen)
            return new Behebung(
                "Die Angaben Ihrer Firma sind unvollständig. Ergänzen Sie sie, danach „E-Rechnung erstellen“.",
                UebersichtZiel.Stammdaten, "Firmen-Einstellungen öffnen");
        if (halt.Art == HaltArt.NichtLesbar)
            // Im Fenster: unter „Layout bearbeiten“ einen Rahmen um die Tabelle ziehen.
            return new Behebung(TabelleZeigenText, UebersichtZiel.Layouts, "Tabelle zeigen") { ImFenster = true };
        // The Leitweg-ID is tested with Enthaelt before the cause switch, so a halt that also
        // contains it points to the customers.
        if (halt.Enthaelt(HaltArt.LeitwegId))
            return new Behebung("Die Leitweg-ID wird beim Kunden gespeichert und gilt für alle seine Belege.",
                UebersichtZiel.Kunden, "Zu den Kunden");
        switch (Uebersicht.Ursache(halt))
        {
            case HalteUrsache.KundeEmail:
            case HalteUrsache.KundeUStId:
            case HalteUrsache.KundeAnschrift:
            case HalteUrsache.KundeMandat:
                return new Behebung("Was hier eingetragen wird, steht danach beim Kunden und gilt für alle seine Belege.",
                    UebersichtZiel.Kunden, "Zu den Kunden");
            case HalteUrsache.Firma:
                return new Behebung("Die Gläubiger-ID gehört zur Firma: einmal eingetragen, gilt sie für alle Lastschriften.",
                    UebersichtZiel.Stammdaten, "Firmen-Einstellungen öffnen");
            case HalteUrsache.Leistungsdatum:
            case HalteUrsache.Faelligkeit:
                return new Behebung(
                    "Wer das Datum nicht jedes Mal eintragen will, schaltet die Nachfrage in den Firmen-Einstellungen ab (dann gilt das Rechnungsdatum) oder druckt das Datum aus der Warenwirtschaft mit.",
                    UebersichtZiel.Stammdaten, "Firmen-Einstellungen öffnen");
            case HalteUrsache.Lesen:
                // A reading halt gets a hint only if a layout name is known; with an empty name it
                // breaks out and null is returned.
                if (layout.Length > 0)
                    return new Behebung(
                        "Dauerhaft: im Beleg den richtigen Wert zeigen und „Fürs Layout merken“ wählen, "
                        + $"oder das Layout „{layout}“ anpassen.",
                        UebersichtZiel.Layouts, "Layout „" + layout + "“ öffnen");
                break;
        }
        return null;
    }

    // --- interne Werkzeuge ---

    /// <summary>
    /// Wendet eine Änderung an – nur an diesem Beleg oder am Layout. Danach wird eine
    /// gleichartige Korrektur am Beleg entfernt, wenn die Änderung gelang oder die Regel
    /// schon im Layout stand.
    /// </summary>
    private VorlagenAenderung Wirke(WartenderBeleg beleg, bool amBeleg, BelegRegel regel,
        Func<RechnungTemplate, IReadOnlyList<List<TextWort>>, string?> aenderung, bool gegentestStreng = true,
        string? vergleichHinweis = null)
    {
        // Nur am Beleg: die Regel gilt allein für dieses eine PDF.
        if (amBeleg)
            return AendereBeleg(beleg, regel, aenderung);
        // Whether the rule is already in the layout is checked before changing it, so an existing
        // rule still clears the receipt's own correction even when the layout change reports an
        // error.
        bool imLayout = LadeVorlage(beleg).Vorlage is { } vorlage && BelegRegeln.ImLayout(vorlage, regel);
        var ergebnis = AendereVorlage(beleg, aenderung, regel.Text, gegentestStreng, vergleichHinweis);
        // A receipt correction for the same field is removed after a successful layout change.
        // Otherwise the receipt would keep overriding the layout with its own copy.
        if ((ergebnis.Fehler is null || imLayout)
            && BelegKorrekturen.Lade(beleg.PdfPfad).Any(k => k.Feld == BelegRegeln.Feld(regel)))
            BelegKorrekturen.Entferne(beleg.PdfPfad, BelegRegeln.Feld(regel));
        return ergebnis;
    }

    /// <summary>Die Vorlage des Belegs, wie er gelesen wurde: Layout plus die Regeln, die
    /// der Nutzer an diesem Beleg schon für sich gesetzt hat – nur am Beleg, nie am Layout.
    /// Nur für die Anzeige („was hat das Programm gelesen?“); wer speichert, lädt ohne.</summary>
    private (RechnungTemplate? Vorlage, string? Fehler) LadeVorlageWieGelesen(WartenderBeleg beleg)
    {
        // Applies every rule stored for this PDF on top of the layout. The result must not be
        // saved, because those rules would then spread to all receipts.
        var (vorlage, fehler) = LadeVorlage(beleg);
        if (vorlage is not null)
            foreach (var regel in BelegRegeln.Aus(BelegKorrekturen.Lade(beleg.PdfPfad)))
                BelegRegeln.WendeAn(vorlage, regel);
        return (vorlage, fehler);
    }

    /// <summary>
    /// Dauerhafte Änderung nur für dieses einzelne PDF: unangetastete Vorlage laden, die
    /// übrigen Regeln des Belegs aufsetzen, die Änderung anwenden; schlägt sie fehl, wird
    /// nichts gemerkt. Andere Belege ändern sich nicht.
    /// </summary>
    private VorlagenAenderung AendereBeleg(WartenderBeleg beleg, BelegRegel regel,
        Func<RechnungTemplate, IReadOnlyList<List<TextWort>>, string?> aenderung)
    {
        var (vorlage, fehler) = LadeVorlage(beleg);
        if (vorlage is null)
            return VorlagenAenderung.Fehlschlag(fehler);
        // Every stored rule except one with the same key is applied first, so the new rule
        // replaces an older one of its kind instead of stacking on it.
        foreach (var andere in BelegRegeln.Aus(BelegKorrekturen.Lade(beleg.PdfPfad)).Where(r => r.Schluessel != regel.Schluessel))
            BelegRegeln.WendeAn(vorlage, andere);
        // The change receives the prepared template and the text lines read from this PDF; a
        // non-null result is an error message.
        fehler = aenderung(vorlage, LeseZeilen(beleg.PdfPfad));
        if (fehler is not null)
            return VorlagenAenderung.Fehlschlag(fehler);
        // The rule is stored for the PDF only after the change worked, so a failed change leaves
        // nothing behind.
        BelegRegeln.Setze(beleg.PdfPfad, regel);
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Prüffenster: {regel.Text} (nur {Path.GetFileName(beleg.PdfPfad)}).");
        return new VorlagenAenderung(null,
            $"{regel.Text} – gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.",
            string.Empty, 0, Array.Empty<PositionsKorrektur>(), Array.Empty<PositionsWerte>());
    }

    /// <summary>
    /// Ob der Gegentest an früheren Belegen streng ist: Betraglos-, Bezeichnungs- und
    /// Steuerregeln sowie zwei Zeilenendemuster-Aktionen sind es nicht, alle übrigen schon.
    /// </summary>
    private static bool Streng(BelegRegel regel) => regel.Art switch
    {
        BelegRegelArt.Betraglos or BelegRegelArt.Bezeichnungen or BelegRegelArt.Steuer => false,
        BelegRegelArt.Zeilenregel
            when regel.Zeilenregel?.Aktion is PositionsRegelAktion.UebersetzungZeile
            or PositionsRegelAktion.TelekomKopfUeberschreiben => false,
        _ => true,
    };

    /// <summary>Bei diesen Zeilenregel-Aktionen vergleicht der Gegentest keine
    /// Bezeichnungen; der Hinweis sagt das dem Nutzer.</summary>
    private static string? OhneBezeichnungsVergleich(BelegRegel regel) =>
        regel.Zeilenregel?.Aktion is PositionsRegelAktion.UebersetzungZeile or PositionsRegelAktion.TelekomKopfUeberschreiben
            ? "Bezeichnungen früherer Belege vergleicht das Programm nicht – bitte beim nächsten Beleg kurz ansehen."
            : null;

    /// <summary>
    /// Sagt im Voraus (ohne zu speichern), was die Regel bei den früheren Belegen derselben
    /// Vorlage änderte. Strenge Regeln werden abgelehnt, sobald sich ein früherer Beleg
    /// anders lesen würde, ebenso wenn danach Summen nicht mehr aufgehen.
    /// </summary>
    private AblageAbgleich GleicheRegelAb(WartenderBeleg beleg, BelegRegel regel)
    {
        // Only previews: the loaded template is never saved here.
        var (vorlageGelesen, fehler) = LadeVorlage(beleg);
        if (vorlageGelesen is null)
            return AblageAbgleich.Unmoeglich(fehler);
        // A template marked read-only was written by a newer program version and must not be
        // changed here.
        if (vorlageGelesen.NurLesbar)
            return AblageAbgleich.Unmoeglich(
                "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. "
                + "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");
        var mitBezeichnung = OhneBezeichnungsVergleich(regel);
        // For these row-rule actions the comparison is skipped entirely; the result is just the
        // hint, with a count of zero.
        if (mitBezeichnung is not null)
            return new AblageAbgleich(0, Array.Empty<GegentestAbweichung>(), null, mitBezeichnung);
        // The rule goes onto a copy, so old and changed templates can be compared receipt by
        // receipt.
        var geaendert = BelegRegeln.Kopie(vorlageGelesen);
        BelegRegeln.WendeAn(geaendert, regel);
        var abgleich = VergleicheMitFrueheren(beleg, vorlageGelesen, geaendert);
        // Strict rules are refused as soon as one earlier receipt would read differently. The sum
        // check runs after this and applies to both strict and lenient rules.
        if (Streng(regel) && abgleich.Anders.Count > 0)
            return abgleich with
            {
                Fehler = $"Frühere Belege: {abgleich.Gleich} gleich, {abgleich.Anders.Count} anders – sie würden anders gelesen "
                         + "als bestätigt. Die Korrektur gilt nur für diesen Beleg.",
            };
        // The current PDF is excluded, because its reading is what the user is changing.
        int summenWuerden = SummenGehenNichtMehrAuf(beleg.ProfilName, vorlageGelesen, geaendert, regel, beleg.PdfPfad);
        if (summenWuerden > 0)
            return abgleich with
            {
                Fehler = $"Bei {summenWuerden} früheren Belegen gingen die Summen danach nicht mehr auf – "
                         + "die Korrektur gilt nur für diesen Beleg.",
            };
        return abgleich;
    }

    /// <summary>Anzahl früherer Belege derselben Vorlage, deren Summen bisher aufgingen
    /// und mit der geänderten Vorlage nicht mehr. Nur Zeilenregeln werden so geprüft.</summary>
    private int SummenGehenNichtMehrAuf(string profil, RechnungTemplate bisher, RechnungTemplate geaendert,
        BelegRegel regel, string? ohnePdf)
    {
        // Other rule kinds are not checked this way and count as breaking no sums.
        if (regel.Art != BelegRegelArt.Zeilenregel)
            return 0;
        // Each earlier PDF is processed with the old template, and only those without deviations
        // are processed again with the changed one. Example: five earlier receipts, four balanced
        // before, one of those fails afterwards → 1.
        return VorlagenPruefDienst.FruehereBelege(_umgebung, profil, bisher.Name, 20, 730)
            .Where(pdf => ohnePdf is null || !string.Equals(pdf, ohnePdf, StringComparison.OrdinalIgnoreCase))
            .Where(pdf => new BelegVerarbeiter(null, null, false).VerarbeiteMitVorlage(pdf, bisher).Abweichungen().Count == 0)
            .Count(pdf => new BelegVerarbeiter(null, null, false).VerarbeiteMitVorlage(pdf, geaendert).Abweichungen().Count > 0);
    }

    /// <summary>Speichert die Regel als neue Version des Layouts, nachdem sie an den früheren
    /// Belegen geprüft wurde. War das Layout noch nie gesichert, wird zuerst der heutige
    /// Stand gesichert.</summary>
    private string? MerkeRegelFuersLayout(WartenderBeleg beleg, BelegRegel regel, string layout)
    {
        // Returns null on success or when the rule is already present; any other result is a
        // message, and the layout stays unchanged.
        var profil = FindeBetrieb(beleg);
        if (profil is null || !File.Exists(profil.TemplateDbDatei))
            return "Für diesen Beleg gibt es kein Layout.";
        using var store = profil.OeffneVorlagen();
        var bisher = store.Lade(layout);
        if (bisher is null)
            return "Layout „" + layout + "“ gibt es nicht mehr.";
        if (bisher.NurLesbar)
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. "
                   + "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        if (BelegRegeln.ImLayout(bisher, regel))
            return null;          // schon im Layout
        // The same checks as in GleicheRegelAb are repeated here before saving, so a stale preview
        // cannot let a refused rule through.
        var geaendert = BelegRegeln.Kopie(bisher);
        BelegRegeln.WendeAn(geaendert, regel);
        var abgleich = VergleicheMitFrueheren(beleg, bisher, geaendert);
        if (Streng(regel) && abgleich.Anders.Count > 0)
            return $"{abgleich.Anders.Count} von {abgleich.Geprueft} früheren Belegen würden anders gelesen als bestätigt.";
        // Null here means no PDF is left out of the sum check.
        int summenWuerden = SummenGehenNichtMehrAuf(beleg.ProfilName, bisher, geaendert, regel, null);
        if (summenWuerden > 0)
            return $"Bei {summenWuerden} früheren Belegen gingen die Summen danach nicht mehr auf.";
        // If the layout has no saved versions yet, the current state is stored first with an empty
        // note, so the state before the rule is kept as a version.
        if (store.LadeVersionen(layout).Count == 0)      // erste Sicherung: die heute geltende erhalten
        {
            store.Speichere(bisher, string.Empty);
            // After that first save the changed template takes over the version number just
            // written, so the conditional save below compares against the new state.
            geaendert.GeleseneVersion = store.Lade(layout)?.GeleseneVersion;
        }
        try
        {
            // With nurUnveraendert the save is refused (false) when the stored layout does not
            // match the read version; the user gets the newer-version message.
            if (!store.Speichere(geaendert, "Beim Erstellen gemerkt: " + regel.Text, nurUnveraendert: true))
                return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. "
                       + "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        }
        catch (VorlageGeaendertException ex)
        {
            // A concurrent change reported by the store is passed on as its message instead of
            // failing the call.
            return ex.Message;
        }
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Vorlage '{layout}' geändert: {regel.Text} (beim Erstellen gemerkt).");
        return null;
    }

    /// <summary>
    /// Null removes the receipt's "BezahlCode" correction, so the layout's setting applies again.
    /// Otherwise the wish's value is stored for this PDF, with the numeric fields set to zero.
    /// </summary>
    public string? MerkeBezahlCodeBeleg(WartenderBeleg beleg, BezahlCodeBeleg? wunsch)
    {
        if (wunsch is null)
            BelegKorrekturen.Entferne(beleg.PdfPfad, "BezahlCode");
        else
            BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur("BezahlCode", wunsch.Wert, 0, 0, 0));
        // The message chooses among three cases: restored, switched off for this receipt, or moved
        // to the chosen place.
        return wunsch is null ? "Bezahl-Code wieder wie im Layout."
            : wunsch.Aus ? "Bezahl-Code für diesen Beleg abgeschaltet – zurück unter „Änderungen“."
            : "Bezahl-Code auf diesem Beleg an den gewählten Platz gesetzt – zurück unter „Änderungen“.";
    }

    /// <summary>
    /// Overload that passes null as the third argument to the full MerkeBezahlCodePlatz.
    /// </summary>
    public VorlagenAenderung MerkeBezahlCodePlatz(WartenderBeleg beleg, BezahlCodePlatz platz) =>
        MerkeBezahlCodePlatz(beleg, platz, null);
}
