/*
 * Builds the highlight frames for one page of the shown document and routes action offers through
 * confirmation, saving of entered values and execution. Waehle decides whether an offer is parked
 * for confirmation, needs the inputs saved first, or runs at once. Bestaetige resumes a parked
 * offer, and Ergaenze saves inputs and may then continue into Fuehre. Fuehre and Ergaenze hand
 * Starte a worker delegate and a completion delegate that receives the worker's result. The
 * methods share _ansicht, Meldung, OffeneBestaetigung and _gespeichert, so a step that rebuilds
 * the view changes what later steps compare against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Adds overlays for page seite in a fixed order: payment code, locked areas, skipped rows,
    /// layout tools, answer preview, position draft, positions, fields, point numbers, the shown
    /// item and the selected field.
    /// </summary>
    private void FuelleMarkierungen(int seite)
    {
        // Once a field or a position is selected, every item that is neither selected nor hovered
        // is drawn faded: opacity 0.5 for skipped rows, the abgeblendet flag for frames.
        bool gedimmt = Auswahl != null || PositionsAuswahl != null;
        BezahlCode.ZeichneImBeleg(seite, Formen);
        Sperrbereiche.Zeichne(seite, Formen);

        // A skipped row without a frame gives null for Rahmen?.Seite, which never equals seite, so
        // such rows are left out.
        foreach (var uebergangen in Positionsliste.OfType<UebergangeneZeileAnzeige>().Where(z => z.Zeile.Rahmen?.Seite == seite))
        {
            var rahmen = uebergangen.Zeile.Rahmen;
            // A hovered row gets a 2.6 stroke and a grey fill at 0.12 opacity; otherwise the
            // stroke is 1.4 and the fill colour is null.
            Fuege(
                Rechteck(rahmen.X, rahmen.Y, rahmen.X + rahmen.Breite, rahmen.Y + rahmen.Hoehe, 2d),
                GestricheltGrau,
                uebergangen.IstHover ? 2.6 : 1.4,
                uebergangen.IstHover ? GestricheltGrau : null,
                0.12,
                true,
                uebergangen.Text,
                gedimmt && !uebergangen.IstHover ? 0.5 : 1d);
        }

        Layoutwerkzeuge.Zeichne(seite, Formen, gedimmt);

        // The preview is read once into a local, so the null check and the drawing use the same
        // object.
        var vorschau = AntwortVorschau;
        if (vorschau != null && vorschau.Seite == seite)
        {
            Fuege(Rechteck(vorschau.X, vorschau.Y, vorschau.X + vorschau.Breite, vorschau.Y + vorschau.Hoehe, 2d),
                Blau, 2.4, null, 0d, true, "Diese Antwort steht hier im Beleg", 1d);
        }

        var entwurf = _entwurfZeile?.Entwurf?.Fundstelle;
        if (entwurf != null && entwurf.Seite == seite)
        {
            Fuege(Rechteck(entwurf.X, entwurf.Y, entwurf.X + entwurf.Breite, entwurf.Y + entwurf.Hoehe, 2d),
                Blau, 2.2, Blau, 0.1, true, "Entwurf der neuen Position – erst „Übernehmen“ legt sie an", 1d);
        }

        foreach (var position in _ansicht.Positionen)
        {
            foreach (var stelle in position.Stellen.Where(m => m.Seite == seite))
            {
                // Colour comes from the matching position row's FarbCode; without a row or code,
                // grey when an action exists for this position number, otherwise green.
                string farbe = Positionen.FirstOrDefault(z => z.Position == position)?.FarbCode
                    ?? (_ansicht.PositionsAktionen.Any(a => a.Nummer == position.Nummer) ? Grau : Gruen);
                bool hervorgehoben = PositionsAuswahl?.Position == position || IstHover(position);
                // A selected or hovered position is highlighted and never faded, even while
                // gedimmt is true.
                bool abgeblendet = gedimmt && PositionsAuswahl?.Position != position && !IstHover(position);
                Markierungen.Add(new MarkierungsRahmen(
                    stelle,
                    SeitenHoehe,
                    farbe,
                    $"Position {position.Nummer}: {position.Bezeichnung}",
                    true,
                    hervorgehoben,
                    abgeblendet));
            }
        }

        foreach (var feld in _ansicht.Felder.Where(f => f.Stelle?.Seite == seite))
        {
            // With Bezeichnung "Betrag", Wert "12,50" and Hinweis "gerundet" the label is "Betrag:
            // 12,50 – gerundet"; an empty hint drops the dash part.
            string text = feld.Bezeichnung + ": " + feld.Wert + (string.IsNullOrEmpty(feld.Hinweis) ? "" : " – " + feld.Hinweis);
            bool hover = _hover is FeldZeile hoverZeile && hoverZeile.Feld == feld;
            var zeile = Felder.FirstOrDefault(z => z.Feld == feld);
            var punkt = zeile?.Punkt;
            // Precedence: a current point makes the frame blue, then the row's RahmenCode, then
            // the colour for the field's traffic-light state.
            string farbe = punkt != null && punkt.IstAktuell
                ? Blau
                : zeile?.RahmenCode ?? FarbeFuer(feld.Ampel);
            bool abgeblendet = gedimmt && Auswahl?.Feld != feld && !hover;
            Markierungen.Add(new MarkierungsRahmen(feld.Stelle, SeitenHoehe, farbe, text, false, hover, abgeblendet));
        }

        ZeichnePunktNummern(seite, gedimmt);

        var gezeigt = Gezeigt?.Stelle;
        if (gezeigt != null && gezeigt.Seite == seite)
        {
            Markierungen.Add(new MarkierungsRahmen(gezeigt, SeitenHoehe, Aktiv, "Gezeigt: " + Gezeigt.Zeile, false, true, false));
        }

        // The selected field gets an extra blue frame grown by 4 on each side: X 100 with width 50
        // becomes X 96 with width 58.
        var ausgewaehlt = Auswahl?.Feld.Stelle;
        if (ausgewaehlt != null && ausgewaehlt.Seite == seite)
        {
            Markierungen.Add(new MarkierungsRahmen(
                new Markierung(ausgewaehlt.Seite, ausgewaehlt.X - 4d, ausgewaehlt.Y - 4d, ausgewaehlt.Breite + 8d, ausgewaehlt.Hoehe + 8d),
                SeitenHoehe,
                Blau,
                Auswahl.Bezeichnung,
                false,
                true,
                false));
        }
    }

    /// <summary>
    /// Checks run in order; the first that applies ends the method, and only an offer passing all
    /// of them reaches Fuehre directly.
    /// </summary>
    private void Waehle(AktionsAngebot angebot)
    {
        if (HaeltVorDemErstellen(angebot, true))
            return;

        // With a pending table change, reprocessing goes through ErstelleMitTabellenAenderung and
        // skips the warning and input checks below.
        if (TabellenAenderungOffen && angebot.Aktion == BelegAktion.ErneutVerarbeiten)
        {
            ErstelleMitTabellenAenderung(angebot);
            return;
        }

        // An offer with a warning is parked in OffeneBestaetigung; it runs only when Bestaetige is
        // called.
        if (!string.IsNullOrWhiteSpace(angebot.Warnung))
        {
            OffeneBestaetigung = angebot;
            return;
        }

        // Reprocessing first saves inputs when any has a value, or when nothing is saved yet and a
        // required input exists; Ergaenze gets the offer as the step to continue with.
        if ((angebot.Aktion is BelegAktion.ErneutVerarbeiten)
            && (Eingaben.Any(e => !string.IsNullOrWhiteSpace(e.Wert))
                || (!_gespeichert && Eingaben.Any(e => !e.Anfrage.Optional))))
        {
            Ergaenze(angebot);
            return;
        }

        Fuehre(angebot);
    }

    private void Protokolliere(string text, bool warnung = false)
    {
        // Both log levels are written inside the profile scope of the current document, and the
        // using block ends the scope after either branch.
        using (Protokoll.FuerProfil(Beleg.ProfilName))
        {
            if (warnung)
            {
                Protokoll.Warnung("Prüffenster: " + text);
                return;
            }
            Protokoll.Info("Prüffenster: " + text);
        }
    }

    private void Bestaetige()
    {
        // The offer and the replacement document are captured and OffeneBestaetigung cleared
        // before any branch, so a second call finds nothing and returns.
        var bestaetigt = OffeneBestaetigung;
        var ersatz = _ersatzBeleg;
        OffeneBestaetigung = null;
        if (bestaetigt == null)
            return;

        if (IstArbeitsFrage(bestaetigt))
        {
            // The continuation is taken and both fields cleared before it is invoked, so it runs
            // once and may set up a new question itself.
            var weiter = _arbeitsWeiter;
            _arbeitsFrage = null;
            _arbeitsWeiter = null;
            weiter?.Invoke();
            return;
        }

        if (ReferenceEquals(bestaetigt, _behebungFrage))
        {
            _behebungFrage = null;
            GeheZuBehebungsOrt();
            return;
        }

        // With a replacement document the confirmed offer itself is not run: layout editing ends
        // on the current document, _vorErsatz runs once, then the view switches.
        if (ersatz != null)
        {
            // Captured before Starte so the worker ends layout editing on the document that was
            // current at confirmation time.
            var layoutBeleg = Beleg;
            Starte(
                () => _dienst.Fuehre(layoutBeleg, BelegAktion.LayoutBearbeitungBeenden),
                _ =>
                {
                    _vorErsatz?.Invoke();
                    _vorErsatz = null;
                    Wechsle(ersatz);
                });
            return;
        }

        Fuehre(bestaetigt);
    }

    private void Ergaenze()
    {
        Ergaenze(null);
    }

    private void Ergaenze(AktionsAngebot danach)
    {
        // ToDictionary throws on a duplicate Schluessel, so every input key must be unique.
        var werte = Eingaben.ToDictionary(e => e.Anfrage.Schluessel, e => e.Wert);
        // Keys holding a non-blank value; they let AenderungenDurchEingaben relate changes in the
        // view to what the user entered.
        var eingetragen = werte.Where(w => !string.IsNullOrWhiteSpace(w.Value)).Select(w => w.Key).ToList();
        // Snapshot of the view before saving, compared against the rebuilt view further down.
        var vorher = _ansicht;
        var beleg = Beleg;

        Starte(
            () => _dienst.Ergaenze(beleg, werte),
            ergebnis =>
            {
                // On errors nothing is rebuilt and danach is not run; the errors become the
                // message and a warning log entry.
                if (ergebnis.Fehler.Count > 0)
                {
                    Meldung = string.Join(Environment.NewLine, ergebnis.Fehler);
                    MeldungIstFehler = true;
                    Protokolliere(
                        (danach != null ? "„" + danach.Text + "“ – nicht erstellt, " : string.Empty)
                        + "Angaben nicht gespeichert: " + string.Join("; ", ergebnis.Fehler),
                        true);
                    return;
                }

                // The view is rebuilt and the cached images and XML dropped, so they are produced
                // again from the saved inputs.
                _ansicht = _dienst.Erzeuge(Beleg);
                _bilder.Clear();
                _xml = null;
                MeldeXml();
                _eingabenGespeichert = true;
                Uebernimm();

                // Required inputs still open ask for more; otherwise a grey main button shows its
                // waiting text; otherwise the user is told to click the main action.
                Meldung = Eingaben.Any(e => !e.Anfrage.Optional)
                    ? "Gespeichert – bitte die restlichen Angaben eintragen."
                    : HauptknopfGrau
                        ? "Gespeichert – " + _bewertung.WartetText + "."
                        : "Gespeichert. Zum Erstellen „" + (HauptAktion?.Text ?? "E-Rechnung erstellen") + "“ klicken.";
                MeldungIstFehler = false;

                // Success is shown only for a plain save with no required input left.
                if (danach == null && Eingaben.All(e => e.Anfrage.Optional))
                    ZeigeErfolg(Meldung);

                _gespeichert = true;
                Melde("HauptAktion");
                Melde("HatHauptAktion");
                MeldeSiegel();

                if (danach == null)
                    return;

                // The follow-up stops while required inputs remain open.
                if (Eingaben.Any(e => !e.Anfrage.Optional))
                {
                    Protokolliere("„" + danach.Text + "“ – Angaben gespeichert, nicht erstellt: es fehlen noch Angaben.");
                    return;
                }

                // If the entries changed the view, the user must look first; the message names at
                // most three changes, so five changes show the first three and " …".
                var aenderungen = AenderungenDurchEingaben(vorher, _ansicht, eingetragen);
                if (aenderungen.Count > 0)
                {
                    Meldung = $"Gespeichert – dadurch hat sich {string.Join(", ", aenderungen.Take(3))}{(aenderungen.Count > 3 ? " …" : string.Empty)} "
                        + $"geändert. Bitte ansehen, dann „{HauptAktion?.Text ?? danach.Text}“ klicken.";
                    Protokolliere($"„{danach.Text}“ – Angaben gespeichert, nicht erstellt: geändert hat sich {string.Join(", ", aenderungen)}.");
                    return;
                }

                var haupt = HauptAktion?.Angebot;
                // Runs the main action only if it is still the same kind as danach and carries no
                // warning; otherwise the log records that the button changed.
                if (haupt != null && haupt.Aktion == danach.Aktion && string.IsNullOrWhiteSpace(haupt.Warnung))
                {
                    Fuehre(haupt);
                    return;
                }

                Protokolliere("„" + danach.Text + "“ – Angaben gespeichert, der Hauptknopf hat jetzt eine andere Aktion.");
            });
    }

    private void Fuehre(AktionsAngebot angebot)
    {
        var beleg = Beleg;
        bool eigener = angebot.Aktion == BelegAktion.IstEigenerBeleg;
        bool ohneErstellen = angebot.Aktion is BelegAktion.LayoutBearbeitungBeenden or BelegAktion.NeuLesen;
        bool zuordnen = angebot.Aktion == BelegAktion.ZuLayoutZuordnen;

        // Only one action runs at a time; a click during a running action is logged and dropped.
        if (Laeuft)
        {
            Protokolliere("„" + angebot.Text + "“ übergangen – die vorige Aktion läuft noch.");
            return;
        }

        var gezeigt = _ansicht;
        // Also dropped while loading, or while the view still shows another PDF than Beleg (paths
        // compared ignoring case).
        if (Laedt
            || (gezeigt.Beleg is { } gezeigterBeleg
                && !string.Equals(gezeigterBeleg.PdfPfad, beleg.PdfPfad, StringComparison.OrdinalIgnoreCase)))
        {
            Protokolliere("„" + angebot.Text + "“ übergangen – der Beleg wird noch gelesen.");
            return;
        }

        if (HaeltVorDemErstellen(angebot, false))
            return;

        Protokolliere($"„{angebot.Text}“ geklickt ({Path.GetFileName(beleg.PdfPfad)}).");

        // Entries are remembered only when reprocessing outside layout mode; otherwise both lists
        // are empty and the remembering steps do nothing.
        bool erstellen = angebot.Aktion == BelegAktion.ErneutVerarbeiten && !IstLayoutModus;
        IReadOnlyList<AblageEintrag> zuMerken = erstellen ? _ablage.ZuMerken : Array.Empty<AblageEintrag>();
        // Only word entries are treated as words.
        var woerter = zuMerken
            .Where(e => e.Art == AblageArt.Wort)
            .Select(e => (e, _ablage.Firmenweit(e)))
            .ToList();
        IReadOnlyList<AblageEintrag> ungeprueft = erstellen ? _ablage.VorgesetztOhneVergleich : Array.Empty<AblageEintrag>();
        string layoutName = _ablage.Layout;
        // Lage is taken before Starte so the worker uses the state from the moment of the click.
        var lage = Lage();

        Starte(
            () =>
            {
                // A layout name is used only for an assignment whose stop is a supplier stop with
                // a non-empty layout.
                string zuordnungsLayout = zuordnen
                    && beleg.Halt is { Art: HaltArt.Lieferant, Layout: { Length: > 0 } haltLayout }
                    ? haltLayout
                    : null;

                (string, int)? stand = eigener
                    ? _dienst.LayoutStand(beleg)
                    : zuordnungsLayout == null
                        ? null
                        : _dienst.LayoutStand(beleg, zuordnungsLayout);

                // Blocked entries are dropped from the places and the words to remember, and their
                // messages join the error list.
                var gesperrt = Gesperrt(beleg, ungeprueft);
                var (stellen, fehler) = MerkeStellen(beleg, zuMerken.Where(e => !gesperrt.ContainsKey(e.Schluessel)).ToList(), layoutName);
                fehler.AddRange(gesperrt.Values);
                woerter = woerter.Where(w => !gesperrt.ContainsKey(w.Item1.Schluessel)).ToList();

                var halt = VorDemErstellen(beleg, angebot.Aktion, gezeigt, lage);
                // A stop replaces running the action; fertig needs no stop and a finished result.
                var ergebnis = halt?.Ergebnis ?? _dienst.Fuehre(beleg, angebot.Aktion);
                bool fertig = halt == null && ergebnis.Erledigt;
                List<string> nichtGemerkt = fertig && erstellen ? MerkeWoerter(beleg, woerter, layoutName) : new List<string>();
                // Four words with one not remembered count as three.
                int gemerkteWoerter = fertig ? woerter.Count - nichtGemerkt.Count : 0;

                // The later layout version is read only when a layout state exists and the action
                // did not finish.
                int? versionNachher = stand.HasValue && !ergebnis.Erledigt
                    ? _dienst.LayoutVersion(beleg, stand.Value.Item1)
                    : null;

                return (
                    ergebnis,
                    stand,
                    versionNachher,
                    halt,
                    stellen,
                    GemerktText(stellen.Count + gemerkteWoerter, fehler.Concat(nichtGemerkt).ToList()));
            },
            t =>
            {
                var (ergebnis, stand, versionNachher, halt, stellen, gemerkt) = t;

                if (gemerkt.Length > 0)
                    Protokolliere(gemerkt);

                // Remembered places are applied only when the action did not finish.
                if (!ergebnis.Erledigt)
                    FuehreGemerkteStellen(stellen);

                // Records the layout change with the name and version taken before the action,
                // plus the version read afterwards.
                if (stand is { } layoutStand && !ergebnis.Erledigt)
                {
                    MerkeLayoutAenderung(
                        new VorlagenAenderung(
                            null,
                            string.Empty,
                            layoutStand.Item1,
                            layoutStand.Item2,
                            Array.Empty<PositionsKorrektur>(),
                            Array.Empty<PositionsWerte>())
                        {
                            VersionNachher = versionNachher
                        },
                        zuordnen
                            ? "Beleg dem Layout „" + layoutStand.Item1 + "“ zugeordnet (Lieferant)"
                            : "„Ist unser Beleg“ gilt für alle Belege dieses Layouts");
                }

                // A stop is shown instead of processing, keeping the remembered-entries text in
                // the message.
                if (halt != null)
                {
                    ZeigeHalt(angebot, halt);
                    if (gemerkt.Length > 0)
                        Meldung = (Meldung + " " + gemerkt).Trim();
                    return;
                }

                bool bleibt = false;
                // Report errors are passed only for ending layout editing and rereading, and a
                // custom message only for an assignment.
                Verarbeite(
                    ergebnis,
                    !bleibt && !ohneErstellen,
                    ohneErstellen ? ergebnis.Bericht.Fehler : null,
                    false,
                    zuordnen ? "Dem Layout zugeordnet und neu gelesen – bitte prüfen und erstellen." : null);

                if (gemerkt.Length > 0)
                    Meldung = (Meldung + " " + gemerkt).Trim();
            });
    }

    /// <summary>
    /// True for exactly six actions; every other action gives false.
    /// </summary>
    private static bool IstAusweg(BelegAktion aktion)
    {
        // Discarding, handing over and the own-document answers are the ways out.
        return aktion is BelegAktion.Verwerfen or BelegAktion.AnAndereFirmaUebergeben or BelegAktion.OhneMandatsdaten
            or BelegAktion.IstDochRechnung or BelegAktion.IstEigenerBeleg or BelegAktion.IstEigenerBelegFuerLayout;
    }
}
