using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Was das Prüffenster vom Betrieb wissen darf – und wie es darüber spricht.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    // ---- Regel-Vorschau: mehrfache Stellen ----

    /// <summary>
    /// Schlägt die Regel für die erklickte Stelle vor. Steht der Wert mehrfach auf der Seite,
    /// gibt es nur für den Kundennamen einen Vorschlag – und nur, wenn er einen Namensaufbau
    /// trägt; sonst bleibt es ohne Vorschlag.
    /// </summary>
    private (VorlagenVorschlag? Vorschlag, bool Nur) VorschlagFuerStelle(
        WartenderBeleg beleg,
        KlickAuswahl auswahl,
        string wert)
    {
        // Only a value that occurs more than once on the clicked page is ambiguous; a single
        // occurrence goes straight to the normal suggestion, and the flag stays false.
        if (!MehrfachAufDerSeite(beleg, auswahl, wert))
        {
            return (SchlageRegelVor(beleg, auswahl, wert), false);
        }

        // For every field except the customer name a repeated value ends here with no suggestion
        // and the flag set, because a position-based rule could not tell which occurrence is
        // meant.
        if (auswahl.Feld != "Kundenname")
        {
            return (null, Nur: true);
        }

        // For the customer name, a rule built on the name structure can still single out one
        // occurrence; if the suggestion carries no name structure, the result is the same as for
        // other fields.
        var namensAufbau = SchlageRegelVor(beleg, auswahl, wert, nurNamensAufbau: true);
        if (namensAufbau.Region?.NamensAufbau is null)
        {
            return (null, Nur: true);
        }

        return (namensAufbau, Nur: false);
    }

    /// <summary>
    /// Steht der erklickte Wert auf derselben Seite mehr als einmal, kann eine Regel nicht
    /// wissen, welche Stelle gelten soll.
    /// </summary>
    private static bool MehrfachAufDerSeite(WartenderBeleg beleg, KlickAuswahl auswahl, string wert)
    {
        // Runs of whitespace collapse to one space so that a value split across PDF words still
        // matches the joined line text; a value that is empty after this never counts as repeated.
        var zielWert = Regex.Replace(wert, @"\s+", " ").Trim();
        if (zielWert.Length == 0)
        {
            return false;
        }

        using var extraktor = PdfTextExtraktor.AusDatei(beleg.PdfPfad);
        var woerterAufSeite = extraktor.ExtrahiereAlleWoerter()
            .Where(w => w.Seite == auswahl.Stelle.Seite)
            .ToList();

        var treffer = 0;
        // Words are grouped into lines with a vertical tolerance of 2.0 and joined in X order with
        // single spaces, so the search sees each line the way it reads.
        foreach (var zeile in PdfTextExtraktor.GruppiereNachZeilen(woerterAufSeite, toleranz: 2.0))
        {
            var zeileNormalisiert = string.Join(" ", zeile.OrderBy(w => w.X).Select(w => w.Text.Trim())
                .Where(t => t.Length > 0));
            var index = zeileNormalisiert.IndexOf(zielWert, StringComparison.Ordinal);
            while (index >= 0)
            {
                treffer++;
                // The search resumes after the end of the previous hit, so overlapping occurrences
                // are not counted; "11" in "111" counts once.
                index = zeileNormalisiert.IndexOf(zielWert, index + zielWert.Length, StringComparison.Ordinal);
            }
        }

        // Hits are added up over all lines of the page, so two occurrences on different lines
        // count the same as two on one line.
        return treffer > 1;
    }

    /// <summary>
    /// Wie oft dieselbe Korrektur an dieser Vorlage schon vorgenommen wurde. Ab der zweiten
    /// meldet das Fenster Anzahl und Ursache.
    /// </summary>
    private string? ZaehleKorrekturFuer(WartenderBeleg beleg, KlickAuswahl auswahl)
    {
        var feld = auswahl.Feld;
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || !File.Exists(betrieb.TemplateDbDatei))
        {
            return null;
        }

        var ansicht = Erzeuge(beleg);
        var layout = ansicht.Vorlage;
        if (string.IsNullOrEmpty(layout))
        {
            return null;
        }

        // Der Wert, wie ihn das Fenster gerade zeigt.
        var wert = ansicht.Felder.FirstOrDefault(f => f.Schluessel == feld)?.Wert ?? string.Empty;

        RechnungTemplate? vorlage;
        using (var vorlagen = betrieb.OeffneVorlagen())
        {
            vorlage = vorlagen.Lade(layout);
        }

        // When the layout can no longer be loaded, the cause is taken to be a missing label, so
        // the signature still matches counts stored under that cause.
        var ursache = vorlage is null
            ? KorrekturUrsache.LabelFehlt
            : KlickKorrektur.UrsacheFuer(vorlage, auswahl, wert);
        var signatur = KlickKorrektur.Signatur(feld, ursache);

        // The count opens the store a second time; the first instance was closed right after
        // loading.
        using var andereInstanz = betrieb.OeffneVorlagen();
        var anzahl = andereInstanz.ZaehleKorrektur(layout, feld, signatur);
        // A first correction produces no message; only the second and later repeats are reported.
        if (anzahl < 2)
        {
            return null;
        }

        var bezeichnung = FeldKatalog.Feld(feld)?.Bezeichnung ?? feld;
        var grund = KorrekturUrsachen.Text(ursache, bezeichnung);
        return $"{bezeichnung} jetzt {anzahl}-mal korrigiert, weil {grund}. {MitHakenText}";
    }

    // ---- Korrekturen zurücknehmen / als fehlend markieren ----

    /// <summary>"Das nehme ich zurück" – der Lauf läuft dann ohne diese Angabe weiter.</summary>
    public void NimmZurueck(WartenderBeleg beleg, string feld)
    {
        BelegKorrekturen.Entferne(beleg.PdfPfad, KlickKorrektur.KorrekturSchluessel(feld));

        // Bei IstUnserBeleg auch den zugehörigen Layout-Schlüssel zurücknehmen – sonst bliebe
        // die Entscheidung wirksam.
        if (feld == "IstUnserBeleg")
        {
            // The per-layout decision key is stored separately from the field key, so it has to be
            // removed as well, or the withdrawn decision would still apply.
            BelegKorrekturen.Entferne(beleg.PdfPfad, "IstUnserBelegFuerLayout");
        }
    }

    /// <summary>"Ist nicht da" – nur für Angaben, die fehlen dürfen.</summary>
    public string? MarkiereFehlt(WartenderBeleg beleg, string feld)
    {
        // Ob per Lastschrift bezahlt wird, entscheidet mit, welche Angaben fehlen dürfen.
        var bezahltPerLastschrift = false;
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is not null && File.Exists(betrieb.StammdatenDatei))
        {
            try
            {
                // Building the view can fail on unreadable files; in that case the direct-debit
                // exemption simply does not apply, and the field is checked as if payment were not
                // by direct debit.
                bezahltPerLastschrift = Erzeuge(beleg).Felder.Any(f =>
                    f.Schluessel == "Zahlungsart" && f.Wert == "Lastschrift");
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Text.Json.JsonException)
            {
                // Ohne lesbare Ansicht gilt die Freistellung über die Zahlungsart nicht.
            }
        }

        // Required fields are rejected with a message and nothing is stored; null means the mark
        // was set.
        if (!KorrekturRegeln.GibtEsNichtFuerVorlageErlaubt(feld, bezahltPerLastschrift))
        {
            return $"'{feld}' ist Pflicht – der Beleg braucht diese Angabe.";
        }

        // Wert leer, aber GibtEsNicht gesetzt: der Lauf wertet die fehlende Angabe nicht als Fehler.
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur(
            KlickKorrektur.KorrekturSchluessel(feld), string.Empty, 1, 0, 0) { GibtEsNicht = true });
        return null;
    }

    // ---- Regel-Vorschau ----

    /// <summary>
    /// Schlägt die Regel vor, um die eine Korrektur aus dem Prüffenster das Layout ergänzt,
    /// mit dem der Beleg gelesen wurde. Ohne ein solches Layout gibt es keine Regel: Die
    /// Korrektur gilt dann nur für diesen Beleg.
    /// </summary>
    public VorlagenVorschlag SchlageRegelVor(WartenderBeleg beleg, KlickAuswahl auswahl, string wert)
    {
        return SchlageRegelVor(beleg, auswahl, wert, nurNamensAufbau: false);
    }

    /// <summary>
    /// <paramref name="nurNamensAufbau"/> erzwingt für den erklickten Block eine Regel über
    /// den Namensaufbau.
    /// </summary>
    private VorlagenVorschlag SchlageRegelVor(
        WartenderBeleg beleg,
        KlickAuswahl auswahl,
        string wert,
        bool nurNamensAufbau)
    {
        // A failed suggestion carries an empty layout name and no region, so any later call to
        // UebernimmRegel returns its reason and changes nothing.
        VorlagenVorschlag Fehlschlag(string grund) => new(
            auswahl.Feld, string.Empty, null, string.Empty, null, 0,
            HinweisStufe.KurzeBestaetigung, string.Empty, grund, KorrekturUrsache.AndereStelle, null);

        // The value is checked before any file is opened, so an invalid entry never reaches the
        // layout store.
        var ungueltig = KlickKorrektur.PruefeWert(auswahl, wert);
        if (ungueltig is not null)
        {
            return Fehlschlag(ungueltig);
        }

        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || !File.Exists(betrieb.TemplateDbDatei))
        {
            return Fehlschlag("Für diesen Beleg gibt es kein Layout.");
        }

        // Das Layout, mit dem der Beleg tatsächlich gelesen wurde: der Ansicht-Lauf. Es ist das
        // einzige Layout, dem die Korrektur gilt.
        var wieGelesen = Erzeuge(beleg).Vorlage;
        // Without a layout from the view run, a rule has no target, and the correction can only
        // apply to this document.
        if (string.IsNullOrEmpty(wieGelesen))
        {
            return Fehlschlag("Der Beleg wurde mit keinem Layout gelesen – der Wert gilt nur für diesen Beleg.");
        }

        RechnungTemplate? vorlage;
        using (var vorlagen = betrieb.OeffneVorlagen())
        {
            vorlage = vorlagen.Lade(wieGelesen);
        }

        if (vorlage is null)
        {
            return Fehlschlag($"Layout „{wieGelesen}“ gibt es nicht mehr.");
        }

        // Up to 20 earlier documents of the same layout from the last 730 days serve as
        // counter-tests for the suggested rule.
        var frueher = VorlagenPruefDienst.FruehereBelege(
            _umgebung, beleg.ProfilName, wieGelesen, 20, 730);
        var vorschlag = KlickKorrektur.SchlageRegelVor(
            beleg.PdfPfad, vorlage, auswahl, wert, frueher, nurNamensAufbau);
        return vorschlag;
    }

    /// <summary>Hängt die im Prüffenster bestätigte Regelergänzung in das Layout.</summary>
    public string? UebernimmRegel(WartenderBeleg beleg, VorlagenVorschlag vorschlag)
    {
        if (!vorschlag.Moeglich)
        {
            return vorschlag.Fehler ?? "Keine Regel.";
        }

        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null)
        {
            return $"Drucker '{beleg.DruckerName}' der Firma '{beleg.ProfilName}' gibt es nicht mehr.";
        }

        // Die Korrektur gilt exakt dem Layout, mit dem der Beleg gelesen worden ist.
        using (var vorlagen = betrieb.OeffneVorlagen())
        {
            var vorlage = vorlagen.Lade(vorschlag.Vorlage);
            if (vorlage is null)
            {
                return $"Layout „{vorschlag.Vorlage}“ gibt es nicht mehr.";
            }

            // A layout written by a newer version is loaded read-only here and must not be
            // overwritten.
            if (vorlage.NurLesbar)
            {
                return
                    "Layout stammt aus neuerer Version: " +
                    "Auf einem anderen PC läuft bereits eine neuere Version. " +
                    "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts " +
                    "hier nur lesen.";
            }

            bool gespeichert;
            if (vorschlag.Ursache == KorrekturUrsache.AnderesLabel && vorschlag.LexikonLabel is { } label)
            {
                // Das Feld steckt hinter einem Label, das die Vorlage noch nicht kennt: Das
                // Label wird als Alternative an die Region des Feldes gehängt.
                if (!Enum.TryParse<RegionRolle>(vorschlag.Feld, out var rolle))
                {
                    return $"Das Feld „{vorschlag.Feld}“ lässt sich nicht als Anker-Label lernen.";
                }

                var start = vorlage.Regionen.FirstOrDefault(r => r.Rolle == rolle);
                if (start is null)
                {
                    return $"Layout „{vorschlag.Vorlage}“ hat keine Region für {rolle} – das Label lässt sich nicht anlernen.";
                }

                // Labels are compared without regard to case, so the same label is never added
                // twice in different spelling.
                if (!start.AlternativeLabels.Contains(label, StringComparer.OrdinalIgnoreCase))
                {
                    start.AlternativeLabels.Add(label);
                }

                gespeichert = vorlagen.Speichere(vorlage, "Im Prüffenster gezeigt: " + vorschlag.Beschreibung);
            }
            else
            {
                // Every case other than a missing label uses the suggested region; a possible
                // suggestion is assumed to carry one.
                gespeichert = vorlagen.Speichere(KlickKorrektur.MitRegion(
                    vorlage, vorschlag.Region!, vorschlag.MitVarianten),
                    "Im Prüffenster gezeigt: " + vorschlag.Beschreibung);
            }

            if (!gespeichert)
            {
                return
                    "Layout stammt aus neuerer Version: " +
                    "Auf einem anderen PC läuft bereits eine neuere Version. " +
                    "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts " +
                    "hier nur lesen.";
            }

            // Die gespeicherten Korrekturen dieses Feldes verfallen: Die Regel liest das Feld
            // jetzt selbst.
            vorlagen.VergissKorrekturen(vorschlag.Vorlage, vorschlag.Feld);

            // Die Korrektur am Beleg selbst entfällt, außer die Region ist nur vorläufig.
            if (vorschlag.Region is not { Vorlaeufig: true })
            {
                BelegKorrekturen.Entferne(beleg.PdfPfad, KlickKorrektur.KorrekturSchluessel(vorschlag.Feld));
            }

            using var _ = Protokoll.FuerProfil(beleg.ProfilName);
            Protokoll.Info(
                $"Vorlage '{vorschlag.Vorlage}' geändert: {vorschlag.Beschreibung} " +
                (vorschlag.Gegentest is null ? "(kein Gegentest möglich)" : $"(Gegentest: {vorschlag.Gegentest.Zusammenfassung})"));
        }

        return null;
    }

    // ---- Layout-Modus ----

    /// <summary>Das Layout, das dieser Halt im Layout-Modus bearbeitet – sonst null.</summary>
    public static string? LayoutImModus(HaltGrund? halt)
    {
        // A halt counts as layout mode only if it is a layout edit and names a non-empty layout.
        return halt is { Art: HaltArt.LayoutBearbeiten, Layout.Length: > 0 } ? halt.Layout : null;
    }

    /// <summary>
    /// Steht dieser Halt für den Layout-Modus?
    /// </summary>
    public static bool IstLayoutModus(HaltGrund? halt)
    {
        return LayoutImModus(halt) is not null;
    }

    // ---- Lieferanten-Bindung ----

    /// <summary>
    /// Ordnet dem Layout die Kennungen des Lieferanten dieses Belegs zu – oder löst die Bindung,
    /// wenn der Beleg keine trägt. Die Kennungen stammen aus Briefkopf und Fußzeile des Belegs.
    /// </summary>
    private static NacharbeitErgebnis OrdneLieferantZu(WartenderBeleg beleg, ProfilBetrieb betrieb)
    {
        NacharbeitErgebnis Nicht(string grund) => new(
            false, new VerarbeitungsBericht { Fehler = grund }, null);

        // Only a halt caused by a foreign identifier names the layout that should receive the
        // binding.
        var layout = beleg.Halt is { Art: HaltArt.FremdeKennung, Layout.Length: > 0 } halt
            ? halt.Layout
            : null;
        if (layout is null || !File.Exists(betrieb.TemplateDbDatei))
        {
            return Nicht("Für diesen Beleg ist kein bisheriges Layout genannt.");
        }

        var absender = File.Exists(betrieb.StammdatenDatei)
            ? Absender.AusStammdaten(StammdatenDienst.Lade(betrieb.StammdatenDatei))
            : null;

        // Untersucht wird, was der Lieferant selbst geschrieben hat: Briefkopf und Fußzeile.
        IReadOnlyList<TextWort> kopfUndFuss;
        bool mitFremdenKennungen;
        using (var extraktor = PdfTextExtraktor.AusDatei(beleg.PdfPfad))
        {
            var woerter = extraktor.ExtrahiereAlleWoerter();
            kopfUndFuss = AbsenderBereich.KopfUndFuss(woerter, extraktor.SeitenGroesse);
            // Identifiers are searched on the whole page here, but only those in header and footer
            // are used for the binding below.
            mitFremdenKennungen = absender?.FremdeKennungen(woerter).Count > 0;
        }

        var pruefsummen = (absender?.LieferantenPruefsummen(kopfUndFuss) ?? Array.Empty<string>()).ToList();

        // Fremde Kennungen stehen auf dem Beleg, aber keine in Briefkopf oder Fußzeile.
        if (pruefsummen.Count == 0 && mitFremdenKennungen)
        {
            return Nicht(
                "Die Kennung des Lieferanten steht nicht im Briefkopf oder in der Fußzeile – bitte als neues Layout anlernen.");
        }

        // Ohne Kennung in Briefkopf und Fußzeile gälte die Bindung für jeden Absender.
        if (pruefsummen.Count == 0 && beleg.Halt!.MitFremdenKennungen)
        {
            return Nicht(
                "Im Briefkopf und in der Fußzeile steht keine Kennung des Lieferanten – zugeordnet gälte das Layout für jeden Absender. " +
                "Nichts geändert; bitte als neues Layout anlernen.");
        }

        var hinweis = absender?.LieferantenHinweis(kopfUndFuss) ?? string.Empty;

        using (var vorlagen = betrieb.OeffneVorlagen())
        {
            var vorlage = vorlagen.Lade(layout);
            if (vorlage is null)
            {
                return Nicht($"Layout „{layout}“ gibt es nicht mehr.");
            }

            if (vorlage.NurLesbar)
            {
                return Nicht(
                    "Layout stammt aus neuerer Version: " +
                    "Auf einem anderen PC läuft bereits eine neuere Version. " +
                    "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts " +
                    "hier nur lesen.");
            }

            // Gibt es noch keine Version, zuerst den bisherigen Stand als Version speichern.
            if (vorlagen.LadeVersionen(layout).Count == 0)
            {
                vorlagen.Speichere(vorlage, "");
            }

            if (pruefsummen.Count == 0)
            {
                vorlage.LieferantenKennungen = null;
                vorlage.LieferantenHinweis = null;
            }
            else
            {
                // New checksums are added to the existing ones without duplicates; stored
                // identifiers are never removed here.
                vorlage.LieferantenKennungen = (vorlage.LieferantenKennungen ?? new List<string>())
                    .Union(pruefsummen, StringComparer.Ordinal)
                    .ToList();
                // Both notes are split on ", " and merged without duplicates; "A, B" plus "B, C"
                // gives "A, B, C".
                vorlage.LieferantenHinweis = string.Join(", ",
                    new[] { vorlage.LieferantenHinweis, hinweis }
                        .Where(h => !string.IsNullOrWhiteSpace(h))
                        .SelectMany(h => h!.Split(", "))
                        .Distinct(StringComparer.Ordinal));
            }

            // A failed save is reported as a newer-version layout, the same message as the
            // read-only case.
            if (!vorlagen.Speichere(vorlage, pruefsummen.Count == 0
                    ? "Lieferanten-Bindung gelöst (Prüffenster)"
                    : "Lieferant zugeordnet: neue Kennung (Prüffenster)"))
            {
                return Nicht(
                    "Layout stammt aus neuerer Version: " +
                    "Auf einem anderen PC läuft bereits eine neuere Version. " +
                    "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts " +
                    "hier nur lesen.");
            }
        }

        Protokoll.Info(pruefsummen.Count == 0
            ? $"Layout '{layout}': Lieferanten-Bindung gelöst ({Path.GetFileName(beleg.PdfPfad)} ohne Kennung)."
            : $"Layout '{layout}': Kennung(en) von {Path.GetFileName(beleg.PdfPfad)} zugeordnet (gleicher Lieferant).");

        // Corrections stored for the document are carried into reprocessing, so they survive the
        // changed binding.
        var ausnahmen = new BelegAusnahmen
        {
            Korrekturen = BelegKorrekturen.Lade(beleg.PdfPfad),
            PositionsAenderungen = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad)
        };

        return VerarbeiteWartenden(beleg, betrieb, ausnahmen);
    }

    /// <summary>
    /// Öffnet ein Layout zur Bearbeitung: Der Beispielbeleg wird in den Ordner
    /// "Layout bearbeiten" des Druckers kopiert und als wartender Beleg mit dem Halt
    /// "Layout bearbeiten" zurückgegeben.
    /// </summary>
    public (WartenderBeleg? Beleg, string? Fehler) BeginneLayoutBearbeitung(
        string firma,
        string layout,
        string beispielPdf,
        string warum)
    {
        if (!File.Exists(beispielPdf))
        {
            return (null, $"Zu „{layout}“ gibt es keinen Beispielbeleg. Er entsteht beim nächsten Beleg dieses Layouts.");
        }

        // Mit den Einstellungen eines Druckers dieser Firma lesen, ein aktiver zuerst.
        var drucker = new ProfilVerwaltung(_umgebung).LadeAlleDrucker()
            .Where(d => d.Item1.Name == firma)
            .OrderByDescending(d => d.Item2.Aktiv)
            .Select(d => d.Item2)
            .FirstOrDefault();
        if (drucker is null)
        {
            return (null, $"Für „{firma}“ ist noch kein Drucker eingerichtet – das Prüffenster liest mit dessen Einstellungen.");
        }

        try
        {
            var basis = _umgebung.DruckerBasisFuer(firma);
            var ordner = Path.Combine(basis, LayoutModusOrdnerName);
            Directory.CreateDirectory(ordner);
            var pdf = Path.Combine(ordner, OrdnerKonventionen.Bereinige(layout) + ".pdf");

            // Old corrections and position files keyed to the same path are removed before
            // copying, or they would attach to the fresh copy.
            RaeumeArbeitskopieAuf(pdf);

            File.Copy(beispielPdf, pdf, overwrite: true);

            var halt = HaltGrund.LayoutBearbeiten(layout, warum);
            var beleg = new WartenderBeleg(firma, drucker.Name, pdf, DateTime.Now, halt.Text, halt);
            return (beleg, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, $"Der Beispielbeleg konnte nicht geöffnet werden: {ex.Message}");
        }
    }

    /// <summary>
    /// Räumt die Arbeitskopie samt ihrer gespeicherten Korrekturen und Positionsdateien weg,
    /// damit ein neues Öffnen nicht auf alten Spuren aufsetzt.
    /// </summary>
    private static void RaeumeArbeitskopieAuf(string pdf)
    {
        BelegKorrekturen.Loesche(pdf);
        BelegKorrekturen.LoeschePositionsDateien(pdf);
        if (File.Exists(pdf))
        {
            File.Delete(pdf);
        }
    }

    /// <summary>
    /// Beendet die Layout-Bearbeitung und verwirft die Arbeitskopie; jede andere Aktion wird abgelehnt.
    /// </summary>
    private static NacharbeitErgebnis FuehreImLayoutModus(WartenderBeleg beleg, BelegAktion aktion)
    {
        // In layout mode only ending the edit is allowed; any other action returns the halt reason
        // as its error.
        if (aktion != BelegAktion.LayoutBearbeitungBeenden)
        {
            return new NacharbeitErgebnis(false,
                new VerarbeitungsBericht { Fehler = beleg.Grund }, null);
        }

        try
        {
            RaeumeArbeitskopieAuf(beleg.PdfPfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Arbeitskopie von „Layout bearbeiten“ nicht entfernt: " + ex.Message);
        }

        return new NacharbeitErgebnis(true,
            new VerarbeitungsBericht { Fehler = "Layout-Bearbeitung beendet." }, null);
    }

    // ---- Summenzeile im Prüffenster ----

    /// <summary>
    /// Die Summenzeile an der angeklickten Stelle, sofern das Layout sie noch nicht liest:
    /// Kopie, Betrag und Höhe der Zeile.
    /// </summary>
    public (string Name, decimal Betrag, double Y)? SummenzeileAn(
        WartenderBeleg beleg, int seite, double y)
    {
        var zeilen = LeseZeilen(beleg.PdfPfad);
        var index = TabellenAnpassung.ZeileBei(zeilen, seite, y);
        (string Kopie, decimal Summe, TextWort Wort)? summe = index >= 0
            ? LayoutRegeln.Summenzeile(zeilen[index])
            : null;
        if (summe is null)
        {
            return null;
        }

        // Liest das Layout die Zeile schon als Summe oder als Position, gibt es an ihr nichts anzupassen.
        var vorlage = LadeVorlageWieGelesen(beleg).Item1;
        if (vorlage is not null)
        {
            var ergebnis = new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage);
            // A line that the layout already reads as a sum or as an item needs no adjustment, so
            // no suggestion is shown.
            if (IstGeleseneSumme(ergebnis, summe.Value.Wort) || Gelesen(ergebnis, zeilen[index]))
            {
                return null;
            }
        }

        // The Y returned is the Y of the amount word in the sum line.
        return (summe.Value.Kopie, summe.Value.Summe, summe.Value.Wort.Y);
    }

    /// <summary>
    /// Die Summenzeile an der angeklickten Stelle, ohne Abgleich mit dem Layout
    /// (vgl. <see cref="SummenzeileAn"/>).
    /// </summary>
    public static (string Kopie, decimal Summe)? SummenzeileBei(
        WartenderBeleg beleg, int seite, double y)
    {
        var zeilen = LeseZeilen(beleg.PdfPfad);
        var index = TabellenAnpassung.ZeileBei(zeilen, seite, y);
        var summe = index >= 0 ? LayoutRegeln.Summenzeile(zeilen[index]) : null;
        return summe is null ? null : (summe.Value.Item1, summe.Value.Item2);
    }

    /// <summary>
    /// Lernt die Summenzeile an der angeklickten Stelle als Regel im Layout;
    /// <paramref name="abzug"/> kennzeichnet sie als Abzug.
    /// </summary>
    public VorlagenAenderung MerkeSummenzeile(
        WartenderBeleg beleg, int seite, double y, bool abzug, decimal? steuersatz = null)
    {
        return Summenzeile(beleg, seite, y, abzug, steuersatz, amBeleg: false);
    }

    /// <summary>
    /// "Am Beleg" zur Summenzeile: die Korrektur nur dieses Beleges, kein Nachtrag im Layout.
    /// </summary>
    public VorlagenAenderung SummenzeileAmBeleg(
        WartenderBeleg beleg, int seite, double y, bool abzug)
    {
        return Summenzeile(beleg, seite, y, abzug, steuersatz: null, amBeleg: true);
    }
}
