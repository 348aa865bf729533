/*
 * Partial view model for the review screen that manages two comparison ticks, one for the header
 * and one for the positions, and routes clicks and frames on the PDF to whichever mode is active.
 * Each tick stores a text snapshot of the data it covers, and PruefeHakenBeleg compares these
 * snapshots so that a later change clears the tick. A click or frame on the PDF can feed an input
 * line, a table cell or the selected field, or it selects the field or position that was hit.
 * Corrections to positions and fields, and their undo, run through Starte against _dienst. After
 * any of them, LadeNeuOhneFeld rebuilds the view from the document.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ElreTro.Desktop;
using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.Views;
using System.Collections.Generic;
using System.Linq;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels
{
    public sealed partial class PruefViewModel : ViewModelBasis
    {
        /// <summary>
        /// Undoes the newest tick only if it is the latest step. It returns false when no tick was
        /// recorded or when the newest tick's Zeile is below _schritte.Count, so the caller can
        /// undo something else instead.
        /// </summary>
        private bool NimmHakenZurueck()
        {
            // Example: _schritte.Count 3 with a last tick at Zeile 3 goes ahead; a last tick at
            // Zeile 2 returns false.
            if (_hakenSchritte.Count == 0 || _hakenSchritte[^1].Zeile < _schritte.Count)
            {
                return false;
            }
            var holt = _hakenSchritte[^1];
            // Hinweis holds the property name given to MerkeHakenSchritt, so any other value means
            // the positions tick.
            if (holt.Hinweis == "KopfVerglichen")
            {
                // Clearing through the setter also drops the step and rebuilds tasks, status and
                // markings via HakenGeaendert.
                KopfVerglichen = false;
            }
            else
            {
                PositionenVerglichen = false;
            }
            Meldung = "Zurückgenommen: " + (holt.Hinweis == "KopfVerglichen"
                ? "Kopf einmal vergleichen"
                : "Positionen einmal vergleichen");
            MeldungIstFehler = false;
            return true;
        }

        /// <summary>
        /// Whether the ticks are shown at all depends only on the current view and the loading
        /// state.
        /// </summary>
        public bool ZeigtHaken => PruefBewertung.ZeigtHaken(_ansicht, Laedt);

        public bool KopfVerglichen
        {
            get => _kopfVerglichen;
            set
            {
                // Setze reports whether the value changed, so setting the same value again records
                // no step and rebuilds nothing.
                if (!Setze(ref _kopfVerglichen, value))
                {
                    return;
                }
                // The header snapshot is taken when the tick is set. PruefeHakenBeleg later
                // compares it with a fresh KopfStand and clears the tick on any difference.
                _kopfStand = value ? KopfStand() : null;
                // Every change goes through here: setting records the tick, clearing drops its
                // entry, so NimmHakenZurueck only ever finds a tick that stands.
                MerkeHakenSchritt(nameof(KopfVerglichen), value);
                HakenGeaendert();
            }
        }

        public bool PositionenVerglichen
        {
            get => _positionenVerglichen;
            set
            {
                if (!Setze(ref _positionenVerglichen, value))
                {
                    return;
                }
                // Same scheme as the header: a snapshot of all position values taken when the tick
                // is set, dropped when it is cleared.
                _positionenStand = value ? PositionenStand() : null;
                MerkeHakenSchritt(nameof(PositionenVerglichen), value);
                HakenGeaendert();
            }
        }

        /// <summary>
        /// True only if some field row keyed "Summen" has a green light. A row with a null Feld
        /// fails the pattern and never counts.
        /// </summary>
        public bool SummenGehenAuf => Felder.Any(f => f.Feld is { Schluessel: "Summen", Ampel: Ampel.Gruen });

        /// <summary>
        /// Empty means there is no hint, and HatHakenHinweis tests exactly that length.
        /// </summary>
        private string _hakenHinweis = string.Empty;        // weshalb die Prüfung von vorn muss

        public string HakenHinweis
        {
            get => _hakenHinweis;
            private set
            {
                // HatHakenHinweis is derived from this value, so it is notified only when the text
                // really changed.
                if (Setze(ref _hakenHinweis, value))
                {
                    Melde(nameof(HatHakenHinweis));
                }
            }
        }

        public bool HatHakenHinweis => HakenHinweis.Length > 0;

        /// <summary>
        /// Open while the ticks are shown and at least one of the two is still unset.
        /// </summary>
        public bool HakenOffen => ZeigtHaken && (!KopfVerglichen || !PositionenVerglichen);

        /// <summary>
        /// One refresh after any tick change: tasks and status first, then the property
        /// notifications, then the PDF markings.
        /// </summary>
        private void HakenGeaendert()
        {
            BaueAufgaben();
            BaueStatus();
            MeldeHaken();
            BaueMarkierungen();
        }

        /// <summary>
        /// Ein neues Dokument – alles auf Anfang; ein geänderter Kopf
        /// oder geänderte Positionen – der Haken fällt, es muss noch
        /// einmal verglichen werden.
        /// </summary>
        private void PruefeHakenBeleg()
        {
            // A different PDF path, compared case-insensitively, counts as a new document. Because
            // _hakenFuer starts out empty, the first call also takes this branch.
            if (!string.Equals(_hakenFuer, Beleg.PdfPfad, StringComparison.OrdinalIgnoreCase))
            {
                _hakenFuer = Beleg.PdfPfad;
                // The backing fields are written directly, so no undo step is recorded and
                // HakenGeaendert is not run. The two Melde calls below notify the view by hand.
                _kopfVerglichen = _positionenVerglichen = false;
                _kopfStand = _positionenStand = null;
                _hakenSchritte.Clear();
                HakenHinweis = string.Empty;
                Melde(nameof(KopfVerglichen));
                Melde(nameof(PositionenVerglichen));
                return;
            }
            // Collects which parts lost their tick in this call, so that a single hint can name
            // both.
            List<string> geaendert = [];
            // A stored snapshot that differs from the current data clears the tick and removes its
            // undo steps, so NimmHakenZurueck cannot restore it.
            if (_kopfVerglichen && _kopfStand != KopfStand())
            {
                _kopfVerglichen = false;
                _kopfStand = null;
                _hakenSchritte.RemoveAll(s => s.Hinweis == nameof(KopfVerglichen));
                geaendert.Add("Kopf");
                Melde(nameof(KopfVerglichen));
            }
            if (_positionenVerglichen && _positionenStand != PositionenStand())
            {
                _positionenVerglichen = false;
                _positionenStand = null;
                _hakenSchritte.RemoveAll(s => s.Hinweis == nameof(PositionenVerglichen));
                geaendert.Add("Positionen");
                Melde(nameof(PositionenVerglichen));
            }
            if (geaendert.Count > 0)
            {
                // Example: only the header changed gives "Kopf hat sich geändert …"; only the
                // positions give "Positionen haben …"; both give "Kopf und Positionen haben …".
                HakenHinweis = string.Join(" und ", geaendert)
                    + " " + (geaendert.Count == 1 && geaendert[0] == "Kopf" ? "hat" : "haben")
                    + " sich geändert – bitte noch einmal vergleichen.";
            }
            else if (KopfVerglichen && PositionenVerglichen)
            {
                // The old hint goes away only once both ticks stand again. With one tick still
                // open and nothing new changed, the earlier hint stays.
                HakenHinweis = string.Empty;
            }
        }

        /// <summary>
        /// Newline-joined Schluessel=Wert pairs of the fields in the groups Rechnung and Empfänger.
        /// Any changed value, or a different field order, gives a different string.
        /// </summary>
        private string KopfStand()
            => string.Join("\n", Felder.Where(f => f.Gruppe is "Rechnung" or "Empfänger")
                .Select(f => f.Feld.Schluessel + "=" + f.Feld.Wert));

        /// <summary>
        /// One pipe-separated line of ten values per position, so editing, adding, removing or
        /// reordering positions changes the snapshot. Numbers are formatted by string interpolation
        /// with the current culture.
        /// </summary>
        private string PositionenStand()
            => string.Join("\n", Positionen.Select(p => p.Position).Select(p =>
                $"{p.Nummer}|{p.ArtikelNummer}|{p.Bezeichnung}|{p.Beschreibung}|{p.Menge}"
                + $"|{p.Einheit}|{p.Einzelpreis}|{p.Rabatt}|{p.Gesamt}|{p.Steuersatz}"));

        /// <summary>
        /// Notifies every computed property that reads the tick state, since none of them has a
        /// setter of its own that would raise the change.
        /// </summary>
        private void MeldeHaken()
        {
            Melde(nameof(ZeigtHaken));
            Melde(nameof(SummenGehenAuf));
            Melde(nameof(HakenOffen));
            Melde(nameof(NichtsZuKlaeren));
            Melde(nameof(HauptknopfGrau));
            Melde(nameof(HauptknopfGruen));
            Melde(nameof(HauptknopfTipp));
        }

        public Befehl ZeigenAbbrechenBefehl { get; private set; }

        public Befehl ZuruecknehmenBefehl { get; private set; }

        public Befehl GibtEsNichtBefehl { get; private set; }

        public Befehl<PositionsZeileAnzeige> PositionDarueberBefehl { get; private set; }

        public Befehl<PositionsZeileAnzeige> PositionWegBefehl { get; private set; }

        public Befehl<PositionsZeileAnzeige> PositionZuschlagBefehl { get; private set; }

        public Befehl<PositionsZeileAnzeige> PositionZurueckBefehl { get; private set; }

        public PraegnantePosition PraegnantePosition => _ansicht.PraegnantePosition;

        public bool HatPraegnantePosition => _ansicht.PraegnantePosition is not null;

        public Befehl PositionWerteSpeichernBefehl { get; private set; }

        public Befehl PositionWerteAbbrechenBefehl { get; private set; }

        public Befehl FeldWertSpeichernBefehl { get; private set; }

        public Befehl FeldWertAbbrechenBefehl { get; private set; }

        /// <summary>
        /// Nur zu den Feldern, bei denen eine Stelle im Beleg steht, die sich zeigen lässt.
        /// </summary>
        public bool KannZeigen => Auswahl is not null && KlickKorrektur.IstZeigbar(Auswahl.Feld.Schluessel);

        /// <summary>
        /// True when the selected field's Hinweis marks it as one of the user's own corrections.
        /// With no selection, null is passed.
        /// </summary>
        public bool AuswahlGezeigt => Wortmarken.IstEigeneKorrektur(Auswahl?.Feld.Hinweis);

        public string AuswahlText => Auswahl is not null
            ? Auswahl.Bezeichnung + ": " + Auswahl.Wert : string.Empty;

        /// <summary>
        /// Show mode needs a selected field whose key KlickKorrektur can show and an open field
        /// editor.
        /// </summary>
        public bool ZeigeModus => Auswahl is not null && KannZeigen && _feldOffen;

        // --- Zeigen -------------------------------------------------

        public KlickAuswahl Gezeigt
        {
            get => _gezeigt;
            private set
            {
                // Only a real change notifies the two dependent properties and redraws the
                // markings on the PDF.
                if (Setze(ref _gezeigt, value))
                {
                    Melde(nameof(HatGezeigt));
                    Melde(nameof(EditorHinweis));
                    BaueMarkierungen();
                }
            }
        }

        public bool HatGezeigt => Gezeigt is not null;

        /// <summary>
        /// With a shown location, the hint quotes the line read from the document. Otherwise it
        /// explains click, frame or typing.
        /// </summary>
        public string EditorHinweis => Gezeigt is not null
            ? "Aus dem Beleg: „" + Gezeigt.Zeile + "“ – kürzen ist erlaubt, ändern nicht."
            : "Im Beleg links auf den richtigen Wert klicken oder einen Rahmen darum ziehen – oder hier eintragen.";

        /// <summary>
        /// Zeigen auch für eine Eingabezeile: der nächste Klick im Beleg übernimmt den Wert an dieser Stelle in das
        /// Eingabefeld.
        /// </summary>
        public bool EingabeZeigeModus => _eingabeZiel is not null;

        private void ZeigeFuerEingabe(EingabeZeile zeile)
        {
            // Ein zweites Zeigen derselben Zeile beendet ihn, das zweite der anderen steckt kurz um.
            bool selbe = ReferenceEquals(_eingabeZiel, zeile);
            // Ending first clears any other input target and any shown field value, so only one
            // show mode is active at a time.
            BeendeZeigen();
            if (selbe)
            {
                return;
            }
            _eingabeZiel = zeile;
            zeile.WirdGezeigt = true;
            Melde(nameof(EingabeZeigeModus));
            Melde(nameof(BelegHinweis));
            Meldung = "Jetzt im Beleg links auf die Stelle für „" + zeile.Anfrage.Bezeichnung + "“ klicken.";
            MeldungIstFehler = false;
        }

        /// <summary>
        /// Does nothing when no input line is waiting. Otherwise it clears the line's flag so the
        /// view stops marking it.
        /// </summary>
        private void BeendeEingabeZeigen()
        {
            if (_eingabeZiel is null)
            {
                return;
            }
            _eingabeZiel.WirdGezeigt = false;
            _eingabeZiel = null;
            Melde(nameof(EingabeZeigeModus));
            Melde(nameof(BelegHinweis));
        }

        /// <summary>
        /// Neuanfang – ein neues Zeigen hätte sonst von einem altem
        /// Klick aus angesetzt.
        /// </summary>
        private void BeendeZeigen()
        {
            BeendeEingabeZeigen();
            Gezeigt = null;
        }

        /// <summary>
        /// Order of precedence for a click: the two frame-drawing modes reject single clicks with
        /// an error, then the table handler, then an active table cell, then a waiting input line,
        /// then field show mode, and last a hit test on the markings.
        /// </summary>
        public void KlickImPdf(double x, double y)
        {
            if (Sperrbereiche.SperrRahmenAktiv)
            {
                Meldung = "Bereich nie lesen: bitte einen Rahmen um den ganzen Kasten ziehen "
                          + "(Maustaste gedrückt halten) – Esc bricht ab.";
                MeldungIstFehler = true;
                return;
            }
            if (PositionRahmenAktiv)
            {
                Meldung = "Neue Position: bitte einen Rahmen um die ganze Position ziehen "
                          + "(Maustaste gedrückt halten) – Esc bricht ab.";
                MeldungIstFehler = true;
                return;
            }
            // When TabellenKlickImPdf returns true, it has used the click and nothing else runs.
            if (TabellenKlickImPdf(x, y))
            {
                return;
            }
            // A waiting input line takes precedence over a table cell. The click is passed as a
            // zero-size frame (x,y to x,y) with false as the last argument.
            if (ZelleAktiv is { } tabellenZelle && _eingabeZiel is null)
            {
                UebernehmeInZelle(tabellenZelle, Seite, x, y, x, y, false);
                return;
            }
            // Zeigen für eine Eingabezeile: der Klick auf eine Stelle im Beleg landet im Eingabefeld.
            if (_eingabeZiel is { } ziel)
            {
                // The input key picks the reading mode used by TextAn and the rule EingabeWert
                // uses to accept the text found there.
                string eingabe = ziel.Anfrage.Schluessel;
                string eingabeLeseart = KlickKorrektur.LeseartFuerEingabe(eingabe);
                // Document and page are copied into locals, so the work fixes the values present
                // at the click even if the properties change before it runs.
                WartenderBeleg eingabeBeleg = Beleg;
                int eingabeSeite = Seite;
                Starte(() => _dienst.TextAn(eingabeBeleg, eingabeLeseart, eingabeSeite, x, y),
                    auswahl =>
                    {
                        string wert = KlickKorrektur.EingabeWert(eingabe, auswahl);
                        // A null value has two causes, told apart here: no text at all at the spot
                        // (auswahl null), or text that does not fit the input kind.
                        if (wert is null)
                        {
                            Meldung = auswahl is null
                                ? "Dort steht kein Text – bitte direkt auf den Wert klicken."
                                : "Dort steht kein passender Wert (z. B. kein Datum) – bitte direkt darauf klicken.";
                            MeldungIstFehler = true;
                            return;
                        }
                        ziel.Wert = wert;
                        BeendeEingabeZeigen();
                        Meldung = "Übernommen: " + wert;
                        MeldungIstFehler = false;
                    });
                return;
            }
            // In show mode the selected field's key decides how TextAn reads the spot, and
            // Gezeigte takes the result.
            if (ZeigeModus)
            {
                WartenderBeleg beleg = Beleg;
                string schluessel = Auswahl.Feld.Schluessel;
                int seite = Seite;
                Starte(() => _dienst.TextAn(beleg, schluessel, seite, x, y), Gezeigte);
            }
            else
            {
                // Sonst findet der Klick das Feld oder die Position, zu der die Stelle gehört.
                FeldZeile an = Felder.FirstOrDefault(f => f.Feld.Stelle is { } st
                                                       && TrifftMarkierung(st, Seite, x, y));
                // Fields are hit-tested first. Positions are searched only when no field marking
                // contains the point on the current page.
                PositionsZeileAnzeige aufPosition = an is not null ? null
                    : Positionen.FirstOrDefault(p => p.Position.Stellen
                          .Any(st => TrifftMarkierung(st, Seite, x, y)));
                if (an is null && aufPosition is null)
                {
                    return;
                }
                Reiter = 0;                     // zurück auf den ersten Reiter
                if (an is not null)
                {
                    Auswahl = an;
                    return;
                }

                PositionsAuswahl = aufPosition;
            }
        }

        /// <summary>
        /// Same routing as KlickImPdf, except that the two frame modes act on the frame here and
        /// there is no table click step. A waiting input line again comes before an active table
        /// cell.
        /// </summary>
        public void RahmenImPdf(double x1, double y1, double x2, double y2)
        {
            if (Sperrbereiche.SperrRahmenAktiv)
            {
                Sperrbereiche.SperrbereichAusRahmen(x1, y1, x2, y2);
                return;
            }
            if (PositionRahmenAktiv)
            {
                PositionAusRahmen(x1, y1, x2, y2);
                return;
            }
            WartenderBeleg beleg = Beleg;
            int seite = Seite;
            // The frame goes to TextIn with the reading mode of the input key. If nothing fitting
            // lies inside it, the line stays waiting for another try.
            if (_eingabeZiel is { } ziel)
            {
                string eingabe = ziel.Anfrage.Schluessel;
                string eingabeLeseart = KlickKorrektur.LeseartFuerEingabe(eingabe);
                Starte(() => _dienst.TextIn(beleg, eingabeLeseart, seite, x1, y1, x2, y2),
                    auswahl =>
                    {
                        string wert = KlickKorrektur.EingabeWert(eingabe, auswahl);
                        if (wert is null)
                        {
                            Meldung = "Im Rahmen steht kein passender Wert.";
                            MeldungIstFehler = true;
                            return;
                        }
                        ziel.Wert = wert;
                        BeendeEingabeZeigen();
                        Meldung = "Übernommen: " + wert;
                        MeldungIstFehler = false;
                    });
                return;
            }
            // A frame is passed to the cell as its two corners, with true as the last argument
            // where a click passes false.
            if (ZelleAktiv is { } tabellenZelle)
            {
                UebernehmeInZelle(tabellenZelle, seite, x1, y1, x2, y2, true);
                return;
            }
            // Outside show mode a frame with no other target is ignored.
            if (!ZeigeModus)
            {
                return;
            }
            string schluessel = Auswahl.Feld.Schluessel;
            Starte(() => _dienst.TextIn(beleg, schluessel, seite, x1, y1, x2, y2),
                Gezeigte);
        }

        /// <summary>
        /// Result handler for show mode: a null result leaves the previous shown value and reports
        /// an error. Otherwise the shown location is stored and its Vorschlag fills the input box.
        /// </summary>
        private void Gezeigte(KlickAuswahl auswahl)
        {
            if (auswahl is null)
            {
                Meldung = "Dort steht kein Text – bitte direkt auf den Wert klicken "
                          + "oder einen Rahmen darum ziehen.";
                MeldungIstFehler = true;
                return;
            }
            Gezeigt = auswahl;
            // vorbefüllen
            FeldWertEingabe = auswahl.Vorschlag;
            Meldung = string.Empty;
        }

        /// <summary>
        /// Applies a position correction to the given row, or to the selected one when no row is
        /// given.
        /// </summary>
        private void PositionsAktion(PositionsKorrekturAktion aktion,
            PositionsZeileAnzeige zeile = null)
        {
            PositionsZeileAnzeige ziel = zeile ?? PositionsAuswahl;
            if (ziel is null)
            {
                return;
            }
            // The selection is set first. If the setter does not accept the row, the reference
            // check below stops the action.
            PositionsAuswahl = ziel;
            if (!ReferenceEquals(PositionsAuswahl, ziel))
            {
                // die Auswahl hat nicht gewechselt – dann bleibt alles, wie es ist
                return;
            }
            int nummer = ziel.Position.Nummer;
            WartenderBeleg beleg = Beleg;
            Starte(() => _dienst.SetzePositionsAktion(beleg, nummer, aktion), fehler =>
            {
                // A result starting with "GESPEICHERT|" counts as success just like null, and is
                // passed on to WiederholtHinweis for the message.
                if (fehler is not null && !fehler.StartsWith("GESPEICHERT|",
                        StringComparison.Ordinal))
                {
                    Meldung = fehler;
                    MeldungIstFehler = true;
                    return;
                }
                // Every action other than the two named ones is reported as a discount or
                // surcharge.
                string bezeichnung = aktion switch
                {
                    PositionsKorrekturAktion.LangtextNachOben => "Zur Position darüber",
                    PositionsKorrekturAktion.KeinePosition    => "Position weggelassen",
                    _                                        => "Als Rabatt/Zuschlag",
                };
                LadeNeuOhneFeld(bezeichnung + " gespeichert – gilt nur für diesen Beleg."
                                + WiederholtHinweis(fehler));
            });
        }

        /// <summary>
        /// Undo for a position. It stops on a missing row or when FragtWegenTabellenAenderung(null)
        /// returns true.
        /// </summary>
        private void PositionsAktionZurueck(PositionsZeileAnzeige zeile = null)
        {
            PositionsZeileAnzeige position = zeile ?? PositionsAuswahl;
            if (position is null || FragtWegenTabellenAenderung(null))
            {
                return;
            }
            int nummer = position.Position.Nummer;
            WartenderBeleg beleg = Beleg;
            // Bei einer neuen Position nimmt die Nr der Änderung, die sie angelegt hat, das Anlegen zurück.
            string nr = position.IstNeu
                ? _ansicht.PositionsAenderungen
                    .FirstOrDefault(a => (a.Id == position.Position.Id
                                          && a.Operation is PositionsOperation.LegeAn
                                              or PositionsOperation.AlsLangtext)
                                         || (a.Id2 == position.Position.Id
                                             && a.Operation == PositionsOperation.Teile))?.Nr
                : null;
            // A new position whose creating change is found is undone by that change's Nr. Any
            // other position, including a new one with no matching change, is fully reset by its
            // number.
            Starte(() =>
            {
                if (position.IstNeu && nr is not null)
                {
                    _dienst.NimmPositionsAenderungZurueck(beleg, nr);
                    return true;
                }
                // The true results only give Starte a value. The callback ignores them.
                _dienst.NimmPositionGanzZurueck(beleg, nummer);
                return true;
            }, _ => LadeNeuOhneFeld(position.IstNeu
                ? "Position entfernt – das Anlegen ist zurückgenommen."
                : "Zurückgenommen – wieder wie gelesen."));
        }

        /// <summary>
        /// Nimmt eine einzelne Korrektur zurück – dieselben Dienste wie die Knöpfe, die sie gesetzt haben.
        /// </summary>
        private void NimmZurueck(BelegAenderung aenderung)
        {
            // Stops when FragtWegenTabellenAenderung(null) returns true. The undo then runs
            // through NimmBelegAenderungZurueck with the document captured before Starte.
            if (FragtWegenTabellenAenderung(null))
            {
                return;
            }
            WartenderBeleg beleg = Beleg;
            Starte(() =>
            {
                NimmBelegAenderungZurueck(beleg, aenderung);
                return true;
            }, _ => LadeNeuOhneFeld("Zurückgenommen: " + aenderung.Text));
        }

        /// <summary>
        /// Nimmt jede Art von eigener Korrektur zurück – Feldwerte, Positionskorrekturen, Positionsänderungen und
        /// Positionswerte.
        /// </summary>
        private void NimmBelegAenderungZurueck(WartenderBeleg beleg, BelegAenderung a)
        {
            // Each kind of change is undone by its own key: field changes by Feld, actions and
            // values by position Nummer, structural and orphaned changes by Nr.
            switch (a.Art)
            {
                case AenderungsArt.Feld:
                    ((ILayoutwerkzeugQuelle)_dienst).NimmZurueck(beleg, a.Feld);
                    break;
                case AenderungsArt.PositionsAktion:
                    _dienst.NimmPositionsAktionZurueck(beleg, a.Nummer);
                    break;
                case AenderungsArt.PositionsStruktur:
                case AenderungsArt.PositionsVerwaist:
                    _dienst.NimmPositionsAenderungZurueck(beleg, a.Nr);
                    break;
                // Every kind not listed above is treated as a change to position values.
                default:
                    _dienst.NimmPositionsWerteZurueck(beleg, a.Nummer);
                    break;
            }
        }

        /// <summary>
        /// Wählt die verdächtige Position in der Tabelle aus.
        /// </summary>
        private void ZeigePraegnantePosition()
        {
            PraegnantePosition verdacht = _ansicht.PraegnantePosition;
            if (verdacht is null)
            {
                return;
            }
            // The suspect is matched to a row by position number. With no such row, the selection
            // stays as it is.
            PositionsZeileAnzeige position = Positionen
                .FirstOrDefault(p => p.Position.Nummer == verdacht.Nummer);
            if (position is not null)
            {
                PositionsAuswahl = position;
            }
        }

        private void UebernimmOhnePositionen()
        {
            // Laeuft blocks a second start while work is still running.
            if (Laeuft || FragtWegenTabellenAenderung(null))
            {
                return;
            }
            WartenderBeleg beleg = Beleg;
            Starte(() => _dienst.UebernimmOhnePositionen(beleg), fehler =>
            {
                if (fehler is not null)
                {
                    Meldung = fehler;
                    MeldungIstFehler = true;
                    return;
                }
                LadeNeuOhneFeld("Ohne Positionstabelle – gilt für diesen Beleg; fürs Layout "
                                + "unter „Fürs Layout merken“. Zum Erstellen „E-Rechnung erstellen“ klicken.");
            });
        }

        // --- Felder -------------------------------------------------

        // nach einer Positions- oder Feldkorrektur ohne das Feld-Nachspringen
        internal void LadeNeuOhneFeld(string meldung)
        {
            BeendeZeigen();
            // The view is rebuilt from the document, so every correction saved by the service
            // shows up in fields and positions.
            _ansicht = _dienst.Erzeuge(Beleg);
            // The cached XML is dropped, and MeldeXml notifies the view of that, because it no
            // longer matches the rebuilt state.
            _xml = null;   // ein neuer Stand, der alte hilft nicht
            MeldeXml();
            Uebernimm();
            Meldung = meldung;
            MeldungIstFehler = false;
        }

        private void FeldUebernehmen()
        {
            FeldZeile zeile = _feldBearbeiten;
            if (zeile is null || FragtWegenTabellenAenderung(null))
            {
                return;
            }
            // A null input is treated as empty, and surrounding spaces never count as a change.
            string wert = (FeldWertEingabe ?? string.Empty).Trim();
            // Passt der Wert nicht zur gezeigten Stelle, gilt er als von Hand eingetragen.
            KlickAuswahl ausListe = Gezeigt;
            // A non-null result from PruefeWert means the typed value does not fit the shown
            // location, so it is saved as a manual value.
            if (ausListe is not null
                && KlickKorrektur.PruefeWert(ausListe, wert) is not null)
            {
                ausListe = null;
            }
            if (ausListe is null)
            {
                // von Hand: nur für diesen Beleg merken
                if (string.Equals(wert, zeile.Feld.Wert.Trim(), StringComparison.Ordinal))
                {
                    // Example: typing " 12,50 " over a stored "12,50" trims to the same string and
                    // saves nothing.
                    Meldung = "Unverändert – nichts zu übernehmen.";
                    MeldungIstFehler = false;
                    return;
                }
                // A manual save uses LadeNeu with the field key, while the shown-location paths
                // reload through LadeNeuOhneFeld.
                WartenderBeleg belegHand = Beleg;
                string feld = zeile.Feld.Schluessel;
                Starte(() => _dienst.SetzeFeldWert(belegHand, feld, wert), fehler =>
                {
                    if (fehler is not null)
                    {
                        Meldung = fehler;
                        MeldungIstFehler = true;
                        return;
                    }
                    LadeNeu(feld, "Gespeichert – gilt nur für diesen Beleg.");
                });
                return;
            }
            WartenderBeleg beleg = Beleg;
            // Sitzt die gezeigte Stelle auf dem gelesenen Wert, ist das eine Bestätigung.
            if (IstBestaetigung(zeile, ausListe, wert))
            {
                // A confirmation passes the value as adjusted by StimmtWert, while the plain path
                // below passes the typed value.
                Starte(() => _dienst.Zeige(beleg, ausListe, KlickKorrektur.StimmtWert(ausListe, wert)),
                    fehler => NachBestaetigen(wert, fehler));
                return;
            }
            Starte(() => _dienst.Zeige(beleg, ausListe, wert),
                fehler => NachZeigen(ausListe.Feld, fehler));
        }

        internal static bool IstBestaetigung(FeldZeile zeile, KlickAuswahl gezeigt, string wert)
        {
            // Mitte der einen im Inneren der anderen (2 pt Toleranz).
            static bool Mitte(Markierung c, Markierung b)
                => c.X + c.Breite / 2 >= b.X - 2 && c.X + c.Breite / 2 <= b.X + b.Breite + 2
                   && c.Y + c.Hoehe / 2  >= b.Y - 2 && c.Y + c.Hoehe / 2  <= b.Y + b.Hoehe + 2;

            // A confirmation needs a field that is not green, has a location on the same page as
            // the shown one, has the same trimmed value, and has one box centre inside the other.
            // Example: a field box at X 100 with width 40 accepts centres from 98 to 142, so a
            // shown box at X 110 with width 20 (centre 120) passes.
            return zeile.Feld.Ampel != Ampel.Gruen
                   && zeile.Feld.Stelle is { } st
                   && gezeigt.Stelle.Seite == st.Seite
                   && string.Equals(zeile.Feld.Wert.Trim(), wert.Trim(),
                                    StringComparison.Ordinal)
                   && (Mitte(gezeigt.Stelle, st) || Mitte(st, gezeigt.Stelle));
        }

        private void NachBestaetigen(string wert, string fehler)
        {
            // As in PositionsAktion, a "GESPEICHERT|" result is a success.
            if (fehler is not null && !fehler.StartsWith("GESPEICHERT|", StringComparison.Ordinal))
            {
                Meldung = fehler;
                MeldungIstFehler = true;
                return;
            }
            // The longer message is used only when a chosen store entry of kind Stelle has the
            // same trimmed value.
            LadeNeuOhneFeld(AblageMitStelle(wert)
                ? "✓ Bestätigt: " + wert + " – das Layout lernt die Stelle beim Erstellen (Haken unter „"
                  + "Fürs Layout merken" + "“)."
                : "✓ Bestätigt: " + wert);
        }

        // Ein gewählter Ablage-Eintrag mit diesem Wert nimmt die Stelle mit.
        private bool AblageMitStelle(string wert)
            => _ablage.Eintraege.Any(e => e.Art == AblageArt.Stelle
                                          && e.Wert.Trim() == wert.Trim() && _ablage.Gewaehlt(e));
    }
}
