/*
 * Runs the undo and redo history of a document check view, builds its change list and the answer
 * rows for "Angaben", switches between the data and XML tabs, and composes the sum check text. Own
 * history steps live in _schritte (active) and _wiederher (undone). Each reversal is prepared on
 * the UI thread, runs in the background through Starte, WendeImHintergrund and SetzeLayouts, and
 * only after it succeeds are the step lists swapped and the view reloaded. Layout parts carry the
 * version they expect, so a later step on the same template blocks undoing an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ElreTro.Betrieb;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Rebuilds the visible change rows from the view's recorded changes followed by the own
    /// history steps, then notifies the dependent properties and the bottom undo command so their
    /// enabled state follows the new list.
    /// </summary>
    private void BaueAenderungsZeilen()
    {
        // Beim ersten Aufbau das Eingegangene merken.
        if (_anfangsAenderungen is null && !Laedt) _anfangsAenderungen = _ansicht.Aenderungen.ToList();
        // The list is refilled from scratch on every call; the snapshot taken above is kept for
        // the whole life of the view model and decides which recorded changes still get rows.
        Aenderungen.Clear();
        foreach (ElreTro.Betrieb.BelegAenderung a in _ansicht.Aenderungen)
        {
            // Aufgezeichnete Änderungen, die nicht schon beim ersten Aufbau da waren, bekommen keine eigene Zeile – außer Verlaufseinträgen.
            if (!_ohneVerlauf && a.Art != AenderungsArt.Verlauf && _anfangsAenderungen?.Any(x => Gleich(x, a) && x.Text == a.Text) != true) continue;
            Aenderungen.Add(new AenderungsZeile(a, NimmZurueck));
        }
        // Die eigenen Verlaufsschritte – jeder mit eigenem Zurücknehmen.
        foreach (VerlaufSchritt schritt in _schritte)
        {
            VerlaufSchritt aktuell = schritt;
            // Each row undoes exactly this step; the second lambda is evaluated whenever it is
            // asked, so a row can only be undone while no background task runs.
            Aenderungen.Add(new AenderungsZeile(aktuell.Text, aktuell.IstLayout, () => NimmSchrittZurueck(aktuell), () => !Laeuft));
        }
        Melde(nameof(HatAenderungen));
        Melde(nameof(AenderungenTitel));
        Melde(nameof(AenderungenKnopfText));
        UntenRueckgaengigBefehl.MeldeAenderung();
    }
    /// <summary>
    /// Change rows are built before the Ablage.
    /// </summary>
    private void BaueAenderungen() { BaueAenderungsZeilen(); BaueAblage(); }

    /// <summary>Noch nicht rückgenommene Änderungen gibt es.</summary>
    public bool KannZuruecknehmen => _schritte.Count > 0 || _hakenSchritte.Count > 0;
    /// <summary>
    /// Successful undos add to _wiederher and successful redos remove from it.
    /// </summary>
    public bool KannWiederherstellen => _wiederher.Count > 0;

    /// <summary>Die letzte noch aktive Änderung rückgängig machen – zuerst ein Haken, sonst der zuletzt gemachte Schritt.</summary>
    public bool NimmLetzteAenderungZurueck()
    {
        if (Laeuft) return false;
        // A pending check undo takes precedence and counts as the whole action.
        if (NimmHakenZurueck()) return true;
        if (_schritte.Count == 0) return false;
        // A check coupled to the newest step is undone first; the step itself still goes through
        // the dependency check in NimmSchrittZurueck.
        NimmGekoppeltenHakenZurueck();
        NimmSchrittZurueck(_schritte[^1]);
        return true;
    }

    /// <summary>Die zuletzt zurückgenommene Änderung wieder machen.</summary>
    public bool StelleLetzteAenderungWiederHer()
    {
        // Redo always takes the most recently undone step, the last entry of _wiederher.
        if (Laeuft || _wiederher.Count == 0) return false;
        WendeSchritt(_wiederher[^1], zurueck: false);
        return true;
    }

    /// <summary>„Zurücknehmen" auf einer Zeile der Änderungsliste – der Schritt rückt nach „Wiederherstellen", der Beleg wird so dargestellt wie vor der Änderung.</summary>
    private void NimmSchrittZurueck(VerlaufSchritt schritt)
    {
        int pos = _schritte.IndexOf(schritt);
        // A step no longer in the active list is ignored.
        if (pos < 0 || Laeuft) return;
        // Ein späterer Schritt, der dasselbe Layout ändert, baut hierauf auf – der muss zuerst zurückgenommen werden.
        VerlaufSchritt? spaeter = _schritte.Skip(pos + 1).LastOrDefault(s => s.Layout.Any(t => schritt.Layout.Any(u => u.Vorlage == t.Vorlage)));
        if (spaeter is not null) { ZeigeAbhaengigkeit(schritt, spaeter); return; }
        WendeSchritt(schritt, zurueck: true);
    }

    private void ZeigeAbhaengigkeit(VerlaufSchritt schritt, VerlaufSchritt spaeter)
    {
        // Only the message is set; neither the document nor the step lists change.
        Meldung = $"Erst „{spaeter.Text}“ zurücknehmen – das baut auf „{schritt.Text}“ auf.";
        MeldungIstFehler = true;
    }

    private void WendeSchritt(VerlaufSchritt schritt, bool zurueck)
    {
        if (Laeuft || FragtWegenTabellenAenderung()) return;
        // Document and table state are captured on the UI thread; the background delegate works
        // only with these captured values.
        WartenderBeleg beleg = Beleg;
        bool tabelleOffen = _tabelle is not null;
        // Was hier geschieht, steht schon in der Liste – diese Umkehr bekommt keine eigene Zeile.
        _naechsteOhneVerlauf = true;
        Starte(delegate
            {
                // Runs in the background; the delegate below receives its result.
                return WendeImHintergrund(beleg, schritt, zurueck, tabelleOffen);
            },
            delegate (SchrittErgebnis ergebnis)
            {
                if (ergebnis.Konflikt is not null || ergebnis.Fehler is not null)
                {
                    // Steht beim Zurücknehmen ein späterer Schritt im Weg, wird der genannt.
                    if (ergebnis.Konflikt is not null && zurueck && _schritte.Skip(_schritte.IndexOf(schritt) + 1).LastOrDefault(s => s.Layout.Any(t => schritt.Layout.Any(u => u.Vorlage == t.Vorlage))) is { } s2)
                    {
                        // The later step is named instead of the generic conflict text.
                        ZeigeAbhaengigkeit(schritt, s2);
                        return;
                    }
                    // An explicit error text takes precedence; a bare conflict gets a generic text
                    // matching the direction.
                    Meldung = ergebnis.Fehler ?? (zurueck ? $"„{schritt.Text}“ lässt sich nicht zurücknehmen – der Beleg wurde inzwischen anders geändert." : $"„{schritt.Text}“ lässt sich nicht wiederherstellen – der Beleg wurde inzwischen anders geändert.");
                    MeldungIstFehler = true;
                    return;
                }
                // Die Verlaufslisten wechseln erst, wenn die Umkehr geglückt ist.
                if (zurueck) { _schritte.Remove(schritt); _wiederher.Add(schritt); }
                else { _wiederher.Remove(schritt); _schritte.Add(schritt); }
                string text = (zurueck ? "Zurückgenommen: " : "Wiederhergestellt: ") + schritt.Text;
                // A table view is reloaded only when the background produced both parts, which it
                // does only if the table was open at the start.
                if (ergebnis.Stand is not null && ergebnis.Ansicht is not null) LadeTabellenAnsicht(ergebnis.Ansicht, ergebnis.Stand, text);
                else LadeNeuOhneFeld(text);
            });
    }

    /// <summary>Die Umkehr an sich – Belegstand und Layouts, im Hintergrund; auch von der Sammelrücknahme genutzt.</summary>
    private SchrittErgebnis WendeImHintergrund(WartenderBeleg beleg, VerlaufSchritt schritt, bool zurueck, bool tabelleOffen)
    {
        // Order matters: the document conflict is checked first, layouts are set next, and the
        // document state is written last, so a layout failure returns before the correction is
        // stored. Steps without a document part only touch layouts.
        BelegStand? korrektur = null;
        if (schritt.Beleg is not null)
        {
            korrektur = _dienst.KorrekturStand(beleg);
            if (korrektur is null) return new SchrittErgebnis("Der Beleg ist nicht mehr da.", null, null, null);
            // Konflikt returns a text when the current correction state does not match what the
            // step expects for this direction.
            string? konflikt = schritt.Beleg.Konflikt(korrektur, zurueck);
            if (konflikt is not null) return new SchrittErgebnis(null, konflikt, null, null);
        }
        string? fehler = SetzeLayouts(_dienst, beleg, schritt.Layout, zurueck);
        if (fehler is not null) return new SchrittErgebnis(fehler, null, null, null);
        if (schritt.Beleg is not null && korrektur is not null)
            _dienst.SetzeKorrekturStand(beleg, schritt.Beleg.Wende(korrektur, zurueck));
        return new SchrittErgebnis(null, null, tabelleOffen ? _dienst.Erzeuge(beleg) : null, tabelleOffen ? _dienst.Tabelle(beleg) : null);
    }

    /// <summary>Die Layouts eines Schritts auf den Stand davor bzw. danach setzen – erst wird geprüft, ob sie inzwischen anderswo geändert wurden; scheitert ein Setzen unterwegs, werden die schon gesetzten wieder zurückgestellt.</summary>
    internal static string? SetzeLayouts(IPruefQuelle quelle, WartenderBeleg beleg, IReadOnlyList<LayoutTeil> teile, bool zurueck)
    {
        // Undo walks the parts in reverse so the last-set layout reverts first; redo keeps the
        // original order. Example: parts [A, B] are undone as B, then A.
        List<LayoutTeil> vorher = zurueck ? teile.Reverse().ToList() : teile.ToList();
        // First pass only checks and changes nothing: a missing target version or a current
        // version differing from Erwartet aborts before any layout is set. When LayoutVersion
        // gives null, the comparison is skipped.
        foreach (LayoutTeil teil in vorher)
        {
            int? gewollt = zurueck ? teil.VersionVorher : teil.VersionNachher;
            if (gewollt is null) return $"Die Änderung am Layout „{teil.Vorlage}“ lässt sich nicht wiederherstellen.";
            if (teil.Erwartet is not null && quelle.LayoutVersion(beleg, teil.Vorlage) is { } hier && hier != teil.Erwartet)
                return $"Das Layout „{teil.Vorlage}“ wurde inzwischen anderswo geändert (Hauptfenster, Dienst oder anderer PC) – nicht zurückgenommen. Ändern Sie es unter Einstellungen → Layouts.";
        }
        List<LayoutTeil> gemacht = [];
        foreach (LayoutTeil teil in vorher)
        {
            (string? fehler, int? neu) = quelle.SetzeLayoutZurueck(beleg, teil.Vorlage, zurueck ? teil.VersionVorher : teil.VersionNachher!.Value, teil.Erwartet);
            if (fehler is not null)
            {
                // Already-set parts, newest first, go back to the version they had before this
                // call (VersionNachher when undoing, VersionVorher when redoing). A successful
                // rollback updates Erwartet; either way the original error is returned.
                foreach (LayoutTeil geschafft in gemacht.AsEnumerable().Reverse())
                    if ((zurueck ? geschafft.VersionNachher : geschafft.VersionVorher) is { } gehoert)
                    {
                        (string? rueckFehler, int? rueckStand) = quelle.SetzeLayoutZurueck(beleg, geschafft.Vorlage, gehoert, geschafft.Erwartet);
                        if (rueckFehler is null) geschafft.Erwartet = rueckStand;
                    }
                return fehler;
            }
            // Storing the returned version as Erwartet lets the next undo or redo of this step
            // detect changes made elsewhere in the meantime.
            teil.Erwartet = neu;
            gemacht.Add(teil);
        }
        return null;
    }

    /// <summary>Alle Änderungen auf einmal zurücknehmen – die eigenen Schritte, jüngste zuerst, danach die aufgezeichneten Änderungen am Beleg.</summary>
    private void NimmAllesZurueck()
    {
        if (Laeuft || FragtWegenTabellenAenderung()) return;
        // Newest step first, mirroring single undo.
        List<VerlaufSchritt> schritte = [.. _schritte.AsEnumerable().Reverse()];
        // Recorded changes are taken from the rows currently shown that carry a BelegAenderung,
        // not from the full list in the view.
        List<BelegAenderung> frueher = [.. Aenderungen.Where(a => a.Aenderung is not null).Select(a => a.Aenderung!)];
        // Nothing to undo: no background task is started.
        if (schritte.Count == 0 && frueher.Count == 0) return;
        WartenderBeleg beleg = Beleg;
        bool tabelleOffen = _tabelle is not null;
        // Die Sammelaktion selbst bekommt keine eigene Zeile.
        _naechsteOhneVerlauf = true;
        Starte(delegate
        {
            List<(VerlaufSchritt Schritt, SchrittErgebnis Ergebnis)> ergebnisse = [];
            foreach (VerlaufSchritt schritt in schritte)
            {
                // No table view per step; it is produced once at the end.
                SchrittErgebnis ergebnis = WendeImHintergrund(beleg, schritt, zurueck: true, tabelleOffen: false);
                // The first failure stops the loop; the successes so far are returned so their
                // lists still update, and the recorded document changes are then left untouched.
                if (ergebnis.Fehler is not null || ergebnis.Konflikt is not null)
                    return (ergebnisse, Fehler: ergebnis.Fehler ?? $"„{schritt.Text}“ lässt sich nicht zurücknehmen – der Beleg wurde inzwischen anders geändert.",
                        (PruefAnsicht?)null, (TabellenStand?)null);
                ergebnisse.Add((schritt, ergebnis));
            }
            foreach (BelegAenderung aenderung in frueher) NimmBelegAenderungZurueck(beleg, aenderung);
            return (ergebnisse, Fehler: (string?)null, tabelleOffen ? _dienst.Erzeuge(beleg) : null, tabelleOffen ? _dienst.Tabelle(beleg) : null);
        },
        delegate ((List<(VerlaufSchritt Schritt, SchrittErgebnis Ergebnis)> ergebnisse, string? fehler, PruefAnsicht? ansicht, TabellenStand? stand) t)
        {
            // Only steps that were actually undone move to the redo list.
            foreach ((VerlaufSchritt schritt, _) in t.ergebnisse)
            {
                _schritte.Remove(schritt);
                _wiederher.Add(schritt);
            }
            string text = t.fehler ?? "Alle Änderungen zurückgenommen – wieder wie gelesen, das Layout wie beim Öffnen.";
            if (t.stand is not null && t.ansicht is not null) LadeTabellenAnsicht(t.ansicht, t.stand, text);
            else LadeNeuOhneFeld(text);
            // The error flag follows the outcome: set for a partial failure, cleared after full
            // success.
            MeldungIstFehler = t.fehler is not null;
        });
    }

    /// <summary>Die Angaben – Texte, die der Beleg liefert (Fälligkeit, Lieferdatum, Lieferscheinnummer usw.), mit der Frage, wozu sie gehören.</summary>
    public System.Collections.ObjectModel.ObservableCollection<AngabenZeile> Angaben { get; } = [];
    public bool HatAngaben => Angaben.Count > 0;

    private void BaueAngaben()
    {
        Angaben.Clear();
        // In layout mode no rows are built, so HatAngaben is false.
        if (!IstLayoutModus) foreach (AngabenAngebot angebot in _ansicht.AngabenAngebote)
        {
            // Each offer gets one answer per target plus a fixed "none of these" answer at the
            // end.
            Angaben.Add(new AngabenZeile(angebot,
            [
                ..angebot.Ziele.Select(z => new AngabenAntwort(z.Name,
                    $"„{angebot.Beschriftung}“ ist {Artikel(z)} – übernimmt {angebot.Wert} für diesen Beleg; " +
                    $"das Layout merkt sich die Beschriftung unter „Fürs Layout merken“.",
                    () => OrdneAngabeZu(angebot, z))),
                // Dazu immer die Antwort, dass keine der Angaben passt.
                new AngabenAntwort(NichtsDavonText,
                    "Keine dieser Angaben – der Wert bleibt unbeachtet (gilt für diesen Beleg).",
                    () => KeineAngabe(angebot))
            ]));
        }
        Melde(nameof(HatAngaben));
    }

    /// <summary>
    /// Any field name not listed, including unknown ones, falls to "der Lieferschein".
    /// </summary>
    private static string Artikel(AngabenZiel ziel) => ziel.Feld switch
    {
        "Faelligkeit" => "die Fälligkeit", "LieferDatum" => "das Leistungsdatum", "KundenNummer" => "die Kundennummer",
        "BestellReferenz" => "die Bestellreferenz", "AuftragsNummer" => "die Auftragsnummer", _ => "der Lieferschein",
    };

    /// <summary>Eine Angabe einem Feld zuordnen – für den Beleg wie ein Feld-Klick an der Fundstelle.</summary>
    internal void OrdneAngabeZu(AngabenAngebot angebot, AngabenZiel ziel)
    {
        if (Laeuft || FragtWegenTabellenAenderung()) return;
        AntwortVorschau = null;
        WartenderBeleg beleg = Beleg;
        string feld = ziel.Feld, wert = angebot.Wert;
        // Logged before the background result is known.
        Protokolliere($"„{angebot.Text}“ als {ziel.Name} übernommen ({Path.GetFileName(beleg.PdfPfad)}).");
        Starte(delegate
        {
            KlickAuswahl? auswahl = _dienst.TextDerStelle(beleg, feld, angebot.Stelle, wert);
            // Unreadable position gives its own text; otherwise PruefeWert may return a rejection
            // text, and only if it returns null is the value applied through Zeige, whose result
            // becomes the delegate's result.
            return auswahl is not null ? KlickKorrektur.PruefeWert(auswahl, wert) is { } nein ? nein : _dienst.Zeige(beleg, auswahl, wert)
                : "Die Stelle im Beleg ließ sich nicht lesen – bitte den Wert im Beleg zeigen.";
        },
        delegate (string? fehler)
        {
            // A result starting with "GESPEICHERT|" counts as success, like null.
            if (fehler is not null && !fehler.StartsWith("GESPEICHERT|", StringComparison.Ordinal)) { Meldung = fehler; MeldungIstFehler = true; return; }
            LadeNeu(feld, "");
            // Ist die Fundstelle schon zum Merken angehakt, sagt die Meldung das.
            bool schonGemerkt = _ablage.Eintraege.Any(e => e.Art == AblageArt.Stelle && e.Feld == feld && _ablage.Gewaehlt(e));
            // The message's second sentence depends on whether the position entry for this field
            // is already ticked in the Ablage.
            Meldung = $"Übernommen: {wert} als {ziel.Name} – gilt für diesen Beleg. "
                + (schonGemerkt ? $"Das Layout merkt sich „{angebot.Beschriftung}“ beim Erstellen (Haken unter „Fürs Layout merken“)."
                    : $"Fürs Layout: unter „Fürs Layout merken“ abhaken.");
        });
    }

    /// <summary>„Keine dieser Angaben" – betrifft nur diesen Beleg, nicht das Layout.</summary>
    internal void KeineAngabe(AngabenAngebot angebot) => ZuKlaeren.KeineAngabe(angebot);

    /// <summary>Der gewählte Reiter (0 = Daten, 1 = XML) – beim ersten Wechsel auf das XML wird die Vorschau geholt.</summary>
    public int Reiter
    {
        get => _reiter;
        set
        {
            // Setze returns false for an unchanged value, so nothing is notified or fetched.
            if (!Setze(ref _reiter, value)) return;
            Melde(nameof(XmlSichtbar));
            Melde(nameof(DatenSichtbar));
            // The XML preview is fetched only when tab 1 is chosen while none is loaded; later
            // switches reuse it.
            if (value != 1 || _xml is not null) return;
            _xml = _dienst.XmlVorschau(Beleg);
            MeldeXml();
        }
    }
    public bool XmlSichtbar => Reiter == 1;
    public bool DatenSichtbar => Reiter != 1;
    public Befehl XmlAnsehenBefehl => _xmlBefehl ??= new Befehl(() => WechsleReiter(1));
    public Befehl ZurueckZuDatenBefehl => _datenBefehl ??= new Befehl(() => WechsleReiter(0));
    /// <summary>
    /// Every execution creates a new view model and hands it to the event; nothing happens when no
    /// handler is attached.
    /// </summary>
    public Befehl NachbauBefehl => _nachbauBefehl ??= new Befehl(() => NachbauGewuenscht?.Invoke(new NachbauViewModel(_dienst, Beleg, _sofort)));
    /// <summary>Der Nachbau dieses Belegs ist gewünscht.</summary>
    public event Action<NachbauViewModel>? NachbauGewuenscht;

    private void WechsleReiter(int reiter)
    {
        // When the table change question is shown, the switch stops here and a callback that
        // repeats the same switch is passed along.
        if (FragtWegenTabellenAenderung(() => WechsleReiter(reiter))) return;
        // The table is closed before the tab changes.
        SchliesseTabelle();
        Reiter = reiter;
    }

    public bool RechnungReiterAktiv => DatenSichtbar && !TabelleGewaehlt;
    /// <summary>
    /// _xml holds either XML or a hint text; IstXml decides which of the two properties shows it.
    /// </summary>
    public string XmlText => IstXml ? _xml! : "";
    public string XmlHinweis => _xml is not null && !IstXml ? _xml : "";
    /// <summary>
    /// Counts as XML when the first non-whitespace character is '&lt;'.
    /// </summary>
    public bool IstXml => _xml?.TrimStart().StartsWith('<') == true;
    public bool HatXmlHinweis => XmlHinweis.Length > 0;

    /// <summary>Die Prüfregel-Befunde zum XML der Rechnung – einmal je XML berechnet.</summary>
    public string XmlPruefregeln
    {
        get
        {
            if (!IstXml) return "";
            // Cached together with the XML text it was computed from; a different _xml causes a
            // recomputation.
            if (_xmlPruefung?.Meldung != _xml) _xmlPruefung = (_xml!, PruefAnsichtDienst.PruefregelText(_xml!));
            return _xmlPruefung.Value.Sammlung;
        }
    }
    public bool HatXmlPruefregeln => XmlPruefregeln.Length > 0;

    /// <summary>
    /// After _xml changes, all six dependent properties must be notified, as this does.
    /// </summary>
    private void MeldeXml()
    {
        Melde(nameof(XmlText));
        Melde(nameof(XmlHinweis));
        Melde(nameof(IstXml));
        Melde(nameof(HatXmlHinweis));
        Melde(nameof(XmlPruefregeln));
        Melde(nameof(HatXmlPruefregeln));
    }

    public bool NurKontrolle => _ansicht.NurKontrolle;

    public System.Collections.ObjectModel.ObservableCollection<MarkierungsRahmen> Markierungen { get; } = [];

    public bool HatPositionen => Positionen.Count > 0;

    /// <summary>Die Summenprobe als Text – Positionen, Zu- und Abschläge, das gedruckte Netto und ob die Summen aufgehen.</summary>
    public string SummenProbeText
    {
        get
        {
            CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
            string Geld(decimal n) => n.ToString("N2", de) + " €";
            // Positions carrying a correction are left out of the sum.
            decimal positionen = Positionen.Where(p => p.Korrektur is null).Sum(p => p.Position.Gesamt);
            StringBuilder text = new("Positionen " + Geld(positionen));
            foreach ((string name, decimal betrag) in _ansicht.ZuUndAbschlaege)
            {
                // Example: positions 100, Fracht +5, Abzug −2 gives "Positionen 100,00 € + Fracht
                // 5,00 € − Abzug 2,00 € = 103,00 €".
                text.Append(betrag < 0 ? " − " : " + ");
                text.Append(string.IsNullOrWhiteSpace(name) ? betrag < 0 ? "Abzug" : "Zuschlag" : name.Trim());
                text.Append(' ').Append(Geld(Math.Abs(betrag)));
            }
            if (_ansicht.ZuUndAbschlaege.Count > 0)
                text.Append(" = ").Append(Geld(positionen + _ansicht.ZuUndAbschlaege.Sum(z => z.Item2)));
            decimal netto = positionen + _ansicht.ZuUndAbschlaege.Sum(z => z.Item2);
            if (_ansicht.NettoGedruckt is { } gedruckt)
            {
                text.Append(" · gedruckt ").Append(Geld(gedruckt));
                // A difference below half a cent is treated as none: printed 103,00 against
                // computed 103,004 shows no difference.
                if (Math.Abs(gedruckt - netto) >= 0.005m)
                    text.Append(" – ").Append(Geld(Math.Abs(gedruckt - netto))).Append(" Unterschied");
            }
            else if (_ansicht.Felder.FirstOrDefault(f => f.Schluessel == "NettoSumme")?.Wert is { Length: > 0 } errechnet)
            {
                // Without a printed net, the computed net field is shown if it has text.
                text.Append(" · Netto errechnet ").Append(errechnet).Append(" (nicht gedruckt gefunden)");
            }
            PruefFeld? summen = _ansicht.Felder.FirstOrDefault(f => f.Schluessel == "Summen");
            // The verdict comes from the color of the "Summen" field: green means ✓, any other
            // color ✗.
            if (summen is not null) text.Append(summen.Ampel == Ampel.Gruen ? " – geht auf ✓" : " – geht nicht auf ✗");
            if (_ansicht.GutschriftMitMinus) text.Append('\n').Append(GutschriftMinusHinweis);
            return text.ToString();
        }
    }
}
