using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Pruefung des wartenden Belegs vor dem Erstellen der E-Rechnung: Werte, Tabelle und
/// Platz des Bezahl-Codes.
/// </summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    // Offene Arbeit: eine offene Tabellenaenderung oder eigene Haken, die noch nicht gemerkt sind.
    internal bool HatOffeneArbeit =>
        !Erledigt && !Laeuft && (TabellenAenderungOffen || _ablage.EigeneWahl > Math.Max(0, _verworfeneHaken));

    internal bool DarfSchliessen() => !HatOffeneArbeit;

    internal void FrageVorSchliessen(Action schliessen) => MitOffenerArbeit(schliessen);

    /// <summary>
    /// Resolves open work step by step and calls itself again after each step, so the continuation
    /// runs only once nothing is open: first an open table change, then unremembered ticks.
    /// </summary>
    private void MitOffenerArbeit(Action weiter)
    {
        if (!HatOffeneArbeit)
        {
            weiter();
            return;
        }
        // Without a pending question the table change is applied to the document directly, and the
        // check repeats after that; the next pass then reaches the tick question or continues.
        if (TabellenAenderungOffen && !FragtVorDemVerlassen)
        {
            // Die noch nicht angebotene Tabellenaenderung am Beleg uebernehmen, dann erneut pruefen.
            UebernimmTabelleAmBeleg(true, () => MitOffenerArbeit(weiter), false);
            return;
        }
        if (TabellenAenderungOffen)
        {
            // The continuation is parked until the user decides on the card above the document;
            // the LinsenMerkenBefehl and LinsenVerwerfenBefehl commands pick it up, and closing the question
            // clears it.
            _nachArbeit = () => MitOffenerArbeit(weiter);
            LinsenFrage = true;
            return;
        }
        // The count is taken now so the message names the ticks as they stand when the question is
        // shown.
        var anzahl = _ablage.EigeneWahl;
        _arbeitsWeiter = () =>
        {
            // Storing the current tick count as discarded makes HatOffeneArbeit false for exactly
            // these ticks; a tick set later raises EigeneWahl above it and counts as open again.
            _verworfeneHaken = _ablage.EigeneWahl;
            weiter();
        };
        // Resetting to null first makes a new question object register as a change even if a
        // previous one was still showing.
        OffeneBestaetigung = null;
        _arbeitsFrage = new AktionsAngebot(
            BelegAktion.ErneutVerarbeiten, string.Empty,
            $"Unter „Fürs Layout merken“ {(anzahl == 1 ? "ist 1 Haken" : $"sind {anzahl} Haken")} von Ihnen gesetzt bzw. entfernt, aber noch nicht " +
            $"gemerkt – gemerkt wird erst mit „{HauptAktion?.Text ?? "E-Rechnung erstellen"}“. Die Korrekturen selbst bleiben bei diesem " +
            "Beleg. Die Haken verwerfen und weiter, oder hier bleiben?",
            string.Empty);
        OffeneBestaetigung = _arbeitsFrage;
    }

    /// <summary>
    /// Compared by reference, so only this exact question object counts, not another offer with
    /// equal content.
    /// </summary>
    private bool IstArbeitsFrage(AktionsAngebot angebot) =>
        angebot is not null && ReferenceEquals(angebot, _arbeitsFrage);

    // ---- Pfeiltasten: Felder und Positionen in Lesereihenfolge ----

    /// Alle Felder und die gelesenen Positionen (ohne Entwuerfe) in der Reihenfolge,
    /// in der die Pfeiltasten sie durchlaufen.
    private List<object> PfeilReihenfolge()
    {
        var feldfolge = new List<object>();
        feldfolge.AddRange(AbsenderFelder);
        feldfolge.AddRange(EmpfaengerFelder);
        feldfolge.AddRange(LieferFelder);
        feldfolge.AddRange(KopfFelder);
        // Only table rows that are really in the list and not drafts can be reached with the arrow
        // keys; draft rows are skipped.
        feldfolge.AddRange(Positionsliste.OfType<PositionsZeileAnzeige>().Where(p => !p.IstEntwurf && p.ImListe));
        feldfolge.AddRange(ZuschlagZeilen.Where(p => !p.IstEntwurf));
        feldfolge.AddRange(SummenFelder);
        feldfolge.AddRange(ZahlungsFelder);
        feldfolge.AddRange(BankFelder);
        feldfolge.AddRange(FormatFelder);
        return feldfolge;
    }

    /// Von der gewaehlten Position aus zur naechsten in Lesereihenfolge (ohne Wrap-Around
    /// an den Enden); ist nichts gewaehlt, beginnt der Weg am Rand.
    public bool WaehleNachbar(int richtung)
    {
        // Arrow keys stay with other handling while a field or item is being edited, in frame
        // mode, or while tax or totals are shown; returning false leaves the key unhandled.
        if (_feldOffen || _positionBearbeiten is not null || RahmenModus
            || SteuerUndSummen.SteuerZeigenAktiv || Layoutwerkzeuge.SummenZeigenAktiv)
        {
            return false;
        }
        var reihenfolge = PfeilReihenfolge();
        if (reihenfolge.Count == 0)
        {
            return false;
        }
        // The selected item takes precedence over the selected field, because both can be set at
        // once.
        var aktuell = (object?)PositionsAuswahl ?? Auswahl;
        int position = aktuell is null ? -1 : reihenfolge.IndexOf(aktuell);
        // With nothing selected or the selection not in the order, forward starts at the first
        // entry and backward at the last; otherwise the index is clamped, e.g. 0 with direction -1
        // stays 0, so there is no wrap-around.
        int neu = position < 0 ? (richtung > 0 ? 0 : reihenfolge.Count - 1) : Math.Clamp(position + richtung, 0, reihenfolge.Count - 1);
        // At an end the key still counts as handled, so it does nothing else, but the selection is
        // not set again.
        if (neu == position)
        {
            return true;
        }
        if (reihenfolge[neu] is FeldZeile feld)
        {
            Auswahl = feld;
        }
        else if (reihenfolge[neu] is PositionsZeileAnzeige zeile)
        {
            PositionsAuswahl = zeile;
        }
        return true;
    }

    /// <summary><c>LfdNr="1."</c> → <c>"1"</c>: die Angabe des Layouts als Positionsname.</summary>
    private static string NameVon(PositionsZeileAnzeige zeile) =>
        (zeile.LfdNr.Length > 0 ? zeile.LfdNr : zeile.Nummer).TrimEnd('.');

    /// Nimmt die Zeile zur Position darunter; gilt nur fuer diesen Beleg.
    internal void ZurPositionDarunter(PositionsZeileAnzeige zeile)
    {
        var darunter = ZaehlendeDarunter(zeile);
        if (darunter is null)
        {
            return;
        }
        var id = zeile.Position.Id;
        var zu = darunter.Position.Id;
        SpeicherePositionsAenderung(
            beleg => _dienst.NimmZurPosition(beleg, new[] { id }, zu, true),
            "Zur Position darunter gespeichert – gilt nur für diesen Beleg.",
            zu);
    }

    private PositionsZeileAnzeige? ZaehlendeDarunter(PositionsZeileAnzeige zeile)
    {
        var liste = Zaehlende;
        int alt = liste.IndexOf(zeile);
        // The last counting row has no row below, and a row not in the list has none either; both
        // give null and ZurPositionDarunter does nothing.
        return alt < 0 || alt >= liste.Count - 1 ? null : liste[alt + 1];
    }

    private void SpeicherePositionsAenderung(
        Func<WartenderBeleg, string?> arbeit, string meldung, string? danachWaehlen = null)
    {
        // An open table change is settled first, and this action is dropped; the user has to
        // choose again afterwards, as the added message says.
        if (Laeuft || FragtWegenTabellenAenderung())
        {
            return;
        }
        var beleg = Beleg;
        Starte(() => arbeit(beleg), fehler =>
        {
            if (fehler is not null)
            {
                Meldung = fehler;
                MeldungIstFehler = true;
                return;
            }
            // Reloading replaces the displayed rows, so the row to select is looked up by id in
            // the new list, not kept as an object.
            LadeNeuOhneFeld(meldung);
            if (danachWaehlen is not null)
            {
                var zeile = Positionen.FirstOrDefault(p => p.Position.Id == danachWaehlen);
                if (zeile is not null)
                {
                    PositionsAuswahl = zeile;
                }
            }
        });
    }

    /// <summary>
    /// <c>true</c>, wenn eine Tabellenaenderung offen ist und zuerst geklaert wird: ohne
    /// Rueckfrage wird sie am Beleg uebernommen, sonst oeffnet sich die Rueckfrage ueber dem Beleg.
    /// </summary>
    private bool FragtWegenTabellenAenderung(Action? danach = null)
    {
        if (!TabellenAenderungOffen)
        {
            return false;
        }
        // Without a question the change is applied right away and true is still returned, because
        // the triggering action must not run on the old table.
        if (!FragtVorDemVerlassen)
        {
            // By default the message asks the user to choose again, since the action that led here
            // is dropped.
            UebernimmTabelleAmBeleg(true,
                danach ?? (() => Meldung = (Meldung + " Bitte noch einmal wählen.").Trim()),
                false);
            return true;
        }
        LinsenFrage = true;
        Meldung = (LayoutAenderungOffen ? "Die Tabelle ist geändert und noch nicht gemerkt"
                                        : "Die vorgeschlagene Tabelle ist noch nicht übernommen")
                  + " – bitte erst über dem Beleg entscheiden: " +
                  $"„{LinsenMerkenText}“, „Verwerfen“ oder „Weiter in der Tabelle“.";
        MeldungIstFehler = false;
        return true;
    }

    /// Die <c>Feld</c>-Zeile eines Schluessels (<c>FeldZeile.Feld</c> ueber das vorhandene Verzeichnis).
    private void WaehleFeld(string schluessel) =>
        Auswahl = Felder.FirstOrDefault(f => f.Feld.Schluessel == schluessel);

    private void WaehlePosition(string id) =>
        PositionsAuswahl = ListenZeilen.FirstOrDefault(p => p.Position.Id == id);

    // ---- Linsen: Werte, Tabelle und Bezahl-Code ----

    /// <summary>
    /// Wechsel zur Tabellenlinse: ohne offene Tabelle beginnt die Layoutbearbeitung, aus der
    /// Bezahl-Code-Sicht geht es zur Tabelle zurueck.
    /// </summary>
    public Befehl TabellenLinseBefehl => _tabellenLinseBefehl ??= new(() =>
    {
        // While work is running the lens does not change, so the running work does not act on a
        // different view.
        if (Laeuft)
        {
            return;
        }
        LinsenFrage = false;
        // With no table open, this starts layout editing; inside the table view outside the
        // payment-code view, it does nothing.
        if (_tabelle is null)
        {
            LayoutBearbeitenBefehl.Execute(null);
        }
        else if (BezahlCode.BezahlCodeSicht)
        {
            VerlasseBezahlCodeSicht();
        }
    });

    public Befehl BezahlCodeLinseBefehl => _bezahlCodeLinseBefehl ??= new(() =>
    {
        if (Laeuft || BezahlCode.BezahlCodeSicht)
        {
            return;
        }
        LinsenFrage = false;
        BezahlCode.BezahlCodeSichtBefehl.Execute(null);
        MeldeLinsen();
    });

    /// <summary>
    /// Rueckfrage zur offenen Tabellenaenderung ueber dem Beleg; sie gilt nur, solange eine
    /// Tabellenaenderung offen ist.
    /// </summary>
    public bool LinsenFrage
    {
        // The stored flag only counts while a table change is open, so a stale flag never shows
        // the question after the change has gone.
        get => _linsenFrage && TabellenAenderungOffen;
        private set
        {
            _linsenFrage = value;
            if (!value)
            {
                // Closing the question also drops the parked continuation, so a later decision
                // cannot run an old action.
                _nachArbeit = null;
            }
            Melde(nameof(LinsenFrage));
            Melde(nameof(LinsenFrageText));
            Melde(nameof(LinsenKarteSichtbar));
        }
    }

    /// <summary>
    /// Die Karte ueber dem Beleg: bei offener Tabellenaenderung ausserhalb der Bezahl-Code-Sicht,
    /// bei offener Rueckfrage oder wenn der Geltungshinweis zur Tabelle sichtbar ist.
    /// </summary>
    public bool LinsenKarteSichtbar =>
        TabellenAenderungOffen && !BezahlCode.BezahlCodeSicht || LinsenFrage
        || TabelleGeltungSichtbar;

    public string LinsenFrageText
    {
        get
        {
            if (LinsenFrage)
            {
                if (TabelleNeuesLayout)
                {
                    return "Das neue Layout ist noch nicht angelegt. Jetzt anlegen oder verwerfen?";
                }
                if (LayoutAenderungOffen)
                {
                    return TabellenEintragText + " – noch nicht gemerkt. Jetzt fürs Layout merken oder verwerfen?";
                }
                return "Die vorgeschlagene Tabelle ist noch nicht übernommen. Jetzt für diesen Beleg übernehmen oder verwerfen?";
            }
            if (TabelleNeuesLayout)
            {
                return "Änderung offen: Das neue Layout ist noch nicht angelegt – „Neues Layout anlegen“ oder beim Erstellen mit Haken.";
            }
            if (LayoutAenderungOffen)
            {
                return $"Änderung offen: {TabellenEintragText}. Gilt erst nach „Fürs Layout merken“ – oder beim Erstellen mit Haken.";
            }
            if (TabelleAmBelegOffen && _vorschauAngeboten)
            {
                // When the column hint already mentions „Übernehmen“, the text is left empty so
                // the same advice is not shown twice.
                return _spaltenHinweis?.Contains("„Übernehmen“", StringComparison.Ordinal) == true
                    ? string.Empty
                    : "Vorschlag: Tabelle so lesen wie gezeigt – er gilt erst mit „Übernehmen“, für diesen Beleg.";
            }
            return TabelleAmBelegOffen
                ? "Änderung offen: Tabelle so lesen wie gezeigt – sie gilt für diesen Beleg, sobald Sie „Übernehmen“ klicken oder die Tabelle verlassen."
                : string.Empty;
        }
    }

    public bool TabelleGeltungSichtbar =>
        TabellenLinse && !TabelleNeuesLayout && !IstLayoutModus && (TabelleAmBelegOffen || TabelleAmBelegGilt);

    private bool TabelleAmBelegGilt => _ablage.Eintraege.Any(e => e.Schluessel == "Regel|Tabelle");

    /// <summary>Ob die Tabelle beim Erstellen auch fuers Layout gemerkt wird (Haken in der Ablage).</summary>
    public bool TabelleFuersLayout
    {
        // Whether the tick is set depends on BearbeitungVergleichAnders as well as on the stored
        // choice.
        get => _ablage.Gewaehlt("Regel|Tabelle", BearbeitungVergleichAnders);
        set
        {
            // Setting the same value again neither touches the storage nor sends notifications.
            if (value == TabelleFuersLayout)
            {
                return;
            }
            _ablage.Waehle("Regel|Tabelle", value);
            // Every storage row rechecks its comparison, because the table tick affects what they
            // show.
            foreach (AblageZeile zeile in Ablage)
            {
                zeile.MeldeAbgleich();
            }
            MeldeAblageKnopf();
        }
    }

    /// <summary>Die vorgeschlagene, noch nicht uebernommene Tabelle am Beleg (nicht im Anlegen,
    /// nicht im Layout).</summary>
    public bool TabelleAmBelegOffen =>
        _tabelle is not null && _vorschauAktiv && !TabelleNeuesLayout && !IstLayoutModus;

    /// Text zum Haken <see cref="TabelleFuersLayout"/>.
    public string TabelleFuersLayoutText =>
        "Beim Erstellen auch fürs Layout „" + (_tabelle?.Vorlage ?? _ansicht.Vorlage) + "“ merken";

    /// <summary>
    /// Hinweis, fuer wen die Tabelle gilt: fuer diesen Beleg und – mit Haken – beim Erstellen
    /// auch fuers Layout.
    /// </summary>
    public string TabelleGeltungText =>
        TabelleGeltungSichtbar
            ? (TabelleAmBelegOffen ? "Nach dem Übernehmen gilt sie " : "Diese Tabelle gilt ")
              + (TabelleFuersLayout
                  ? "für diesen Beleg und wird beim Erstellen fürs Layout gemerkt."
                  : "nur für diesen Beleg – das Layout bleibt, wie es ist.")
            : string.Empty;

    /// <summary>Die Bearbeitung speichern, danach die wartende Arbeit fortsetzen.</summary>
    public Befehl LinsenMerkenBefehl => _linsenMerkenBefehl ??= new(() =>
    {
        // The continuation is read before LinsenFrage = false, because that setter clears
        // _nachArbeit.
        var danach = _nachArbeit;
        LinsenFrage = false;
        SpeichereBearbeitung(danach);
    });

    /// <summary>Geaenderte Tabelle verwerfen: offene Bearbeitung verwerfen, ohne Layout zu holen.</summary>
    public Befehl LinsenVerwerfenBefehl => _linsenVerwerfenBefehl ??= new(() =>
    {
        // Read before clearing, as in LinsenMerkenBefehl; while work is running the choice is
        // dropped along with its continuation.
        var danach = _nachArbeit;
        LinsenFrage = false;
        if (Laeuft)
        {
            return;
        }
        SchliesseTabelle();
        danach?.Invoke();
    });

    /// <summary>Das Weiter an der geaenderten Tabelle: die Rueckfrage schliessen, die Tabellensicht bleibt.</summary>
    public Befehl LinsenWeiterBefehl => _linsenWeiterBefehl ??= new(() => LinsenFrage = false);

    /// <summary>Text des Sichern-Knopfs in der Rueckfrage: neues Layout anlegen, fuers Layout
    /// merken oder am Beleg uebernehmen.</summary>
    public string LinsenMerkenText => TabelleNeuesLayout
        ? "Neues Layout anlegen"
        : LayoutAenderungOffen ? "Fürs Layout merken" : UebernehmenText;

    /// <summary>Kurzangabe dazu: was das Sichern ausmacht und was zurueckholbar ist.</summary>
    public string LinsenMerkenTipp => TabelleNeuesLayout || LayoutAenderungOffen
        ? "Gilt für alle künftigen Belege dieses Layouts – zurücknehmbar unter „Änderungen“."
        : "Gilt für diesen Beleg – fürs Layout mit dem Haken darunter, beim Erstellen. Zurücknehmbar unter „Änderungen“ (Strg+Z).";

    /// <summary>Hilfetext zur gezeigten Linse.</summary>
    public string LinsenHilfe
    {
        get
        {
            if (BezahlCode.BezahlCodeSicht)
            {
                return BezahlCode.BezahlCodeHilfe;
            }
            if (_tabelle is not null)
            {
                return TabellenLinsenHilfe;
            }
            return "Werte: Jede Angabe der E-Rechnung ist im Beleg umrahmt – grün gelesen, gelb bitte ansehen, rot fehlt. " +
                   "Klick auf einen Wert (links oder rechts) zeigt, woher er kommt, und ändert ihn – für diesen Beleg. " +
                   "Was das Layout daraus lernen soll, steht unten unter „Fürs Layout merken“ und gilt erst beim Erstellen.\n" +
                   "Tabelle: die Positionstabelle des Layouts – Spalten, Anfang und Ende, wo eine Position beginnt.";
        }
    }

    private string TabellenLinsenHilfe
    {
        get
        {
            if (_entwurf is not null)
            {
                var linse = IstLayoutModus
                    ? "Tabelle – gilt für alle Belege dieses Layouts:"
                    : "Tabelle – gilt zuerst für diesen Beleg, fürs Layout mit Haken beim Erstellen:";
                return linse + "\n" +
                       "• Die Leiste über dem Beleg nennt jede Spalte. Klick auf einen Namen: " +
                       "wählen, was in der Spalte steht, sie teilen oder zusammenführen. Grau = wird nicht gelesen.\n" +
                       "• Gestrichelt: die Spaltengrenzen – am ▼ ziehen. Alt+Klick teilt eine Spalte an der Stelle.\n" +
                       "• „Anfang“ und „Ende“ links verschieben die Tabelle, auf jeder Seite; ein Klick darauf " +
                       "zeigt weitere Einstellungen. Alles zur ganzen Tabelle (Ende, weitere Seiten, Preise, " +
                       "Zahlen) steht unter „Tabelle ▾“.\n" +
                       "• Blaue Linie: Bezeichnung mit Langtext. Links die Klammern: oben ziehen = wo eine " +
                       "Position beginnt, unten = Langtext kürzen oder verlängern.\n" +
                       "• Rahmen um eine ganze Position ziehen: alle Positionen werden nach diesem Muster " +
                       "gelesen. Klick auf eine Zeile bzw. Position zeigt, was dort geht.\n" +
                       (IstLayoutModus
                           ? "Rechts sofort die gelesenen Positionen. Gemerkt wird erst mit „Fürs Layout merken“ " +
                             "oder beim Wechsel zu „Werte“.\n"
                           : "Rechts sofort die gelesenen Positionen. Für diesen Beleg gilt die Tabelle mit „Übernehmen“, beim Wechsel zu " +
                             "„Werte“ oder beim Erstellen; fürs Layout nur mit Haken " +
                             "(„Beim Erstellen auch fürs Layout merken“, unten unter „Fürs Layout merken“).\n") +
                       LangtextHilfe;
            }
            return TabellenBeschreibung + (Tabellenbild is not null ? "\n" + LangtextHilfe : string.Empty);
        }
    }

    public bool TabellenAenderungOffen => _tabelle is not null && (_vorschauAktiv || HatVorgemerktes || BezahlCode.Geaendert);

    /// Vor dem Verlassen wird gefragt bei einer Layoutaenderung oder bei einer am Beleg
    /// angebotenen, noch nicht uebernommenen Tabelle.
    private bool FragtVorDemVerlassen => LayoutAenderungOffen || TabelleAmBelegOffen && _vorschauAngeboten;

    /// <summary>Die offene Tabelle aendert das Layout: Vorschau im Anlegen oder im Layout,
    /// vorgemerkte Lese-Einstellungen oder ein geaenderter Platz des Bezahl-Codes.</summary>
    public bool LayoutAenderungOffen => _tabelle is not null
        && (_vorschauAktiv && (TabelleNeuesLayout || IstLayoutModus)
            || HatVorgemerktes || BezahlCode.Geaendert);

    // ---- Ablage: was beim Erstellen fuers Layout gemerkt wird ----

    public bool TabellenEintragSichtbar => LayoutAenderungOffen || TabelleAmBelegOffen && !TabelleAmBelegGilt;

    public bool TabellenEintragGewaehlt
    {
        // Without an open layout change this entry is the same as the table tick, and reads and
        // writes go there.
        get => LayoutAenderungOffen ? _tabellenEintragGewaehlt : TabelleFuersLayout;
        set
        {
            if (!LayoutAenderungOffen)
            {
                TabelleFuersLayout = value;
                return;
            }
            if (_tabellenEintragGewaehlt == value)
            {
                return;
            }
            _tabellenEintragGewaehlt = value;
            MeldeAblageKnopf();
            Melde(nameof(TabellenEintragGewaehlt));
        }
    }

    public string TabellenEintragText
    {
        get
        {
            if (_tabelle is null)
            {
                return string.Empty;
            }
            if (_tabelle.Neu)
            {
                return "Neues Layout aus dem Rahmen anlegen";
            }
            var teile = new List<string>();
            // Inside the document view the table read counts only when no layout change is open;
            // otherwise the settings and payment-code parts describe the change.
            if (_vorschauAktiv && (IstLayoutModus || !LayoutAenderungOffen))
            {
                teile.Add("Tabelle so lesen wie gezeigt");
            }
            if (HatVorgemerktes)
            {
                teile.Add("Lese-Einstellungen der Tabelle");
            }
            if (BezahlCode.Geaendert)
            {
                teile.Add("Platz des Bezahl-Codes");
            }
            return $"Layout „{_tabelle.Vorlage}“: {string.Join(", ", teile)}";
        }
    }

    public string TabellenEintragAbgleich => _tabelle is { Neu: true }
        ? "Das neue Layout gilt ab dem nächsten Beleg dieser Art."
        : !_vorschauAktiv
            ? "Ändert nicht, wie frühere Belege gelesen werden."
            : BearbeitungVergleichText;

    public Befehl TabellenEintragVerwerfenBefehl => _tabellenEintragVerwerfenBefehl ??= new(() =>
    {
        if (!Laeuft)
        {
            SchliesseTabelle();
        }
    });

    /// Ob die Ablage aufgeklappt ist; nur solange ihr Knopf aktiv ist.
    public bool AblageOffen
    {
        // The stored open state is kept even when the button goes away, so the storage opens again
        // once the button returns.
        get => _ablageOffen && AblageKnopfAktiv;
        set { _ablageOffen = value; MeldeAblageKnopf(); }
    }

    /// Der Knopf erscheint, solange die Ablage Eintraege hat oder eine Tabellenaenderung ansteht.
    public bool AblageKnopfAktiv => HatAblage || TabellenEintragSichtbar;

    public bool AblageKarteSichtbar => AblageKnopfAktiv;

    public bool AblageAufgeklappt => AblageOffen;

    /// <summary>
    /// Counts ticked storage entries, plus 1 for the ticked table entry, plus 1 if the document
    /// table will also be remembered for the layout alongside a layout change; for example 2
    /// entries with both extras make 4.
    /// </summary>
    private int AblageGewaehlt =>
        _ablage.ZuMerken.Count
        + (TabellenEintragSichtbar && TabellenEintragGewaehlt ? 1 : 0)
        + (LayoutAenderungOffen && TabelleAmBelegOffen
           && !TabelleAmBelegGilt && TabelleFuersLayout ? 1 : 0);

    /// Der Knopf nennt, wieviel ausgewaehlt ist, und ob die Ablage offen steht.
    public string AblageKnopfText => $"Fürs Layout merken ({AblageGewaehlt}) {(AblageOffen ? "▾" : "▴")}";

    public Befehl AblageUmschaltenBefehl => _ablageUmschaltenBefehl ??= new(() =>
    {
        AblageOffen = !AblageOffen;
    });

    // Der untere Rueckgaengigpfeil hebt die letzte Bearbeitung auf, sonst die letzte Aenderung.
    public Befehl UntenRueckgaengigBefehl => _untenRueckgaengigBefehl ??= new(
        () => { if (!BearbeitungZurueck()) { NimmLetzteAenderungZurueck(); } },
        () => !Laeuft && (_verlauf.Count > 0 || BezahlCode.KannZurueck || KannZuruecknehmen));

    private void MeldeAblageKnopf()
    {
        Melde(nameof(AblageOffen));
        Melde(nameof(AblageKnopfAktiv));
        Melde(nameof(AblageKarteSichtbar));
        Melde(nameof(AblageAufgeklappt));
        Melde(nameof(AblageKnopfText));
        Melde(nameof(TabellenEintragSichtbar));
        Melde(nameof(TabellenEintragText));
        Melde(nameof(TabellenEintragAbgleich));
        Melde(nameof(TabellenEintragGewaehlt));
        Melde(nameof(LinsenKarteSichtbar));
        Melde(nameof(LinsenFrageText));
        Melde(nameof(LinsenMerkenText));
        Melde(nameof(LinsenMerkenTipp));
        // Das Auswaehlen aendert die Leiste „Layout…“, den Geltungshinweis und die
        // Rueckgaengig-Zeile.
        Melde(nameof(TabelleAmBelegOffen));
        Melde(nameof(LayoutAenderungOffen));
        Melde(nameof(TabelleGeltungSichtbar));
        Melde(nameof(TabelleGeltungText));
        Melde(nameof(TabelleFuersLayout));
        Melde(nameof(TabelleFuersLayoutText));
        UntenRueckgaengigBefehl.MeldeAenderung();
    }

    /// <summary>Die Linsen neu melden: die Flaeche waehlt sich aus Anzeige und Tabelle.</summary>
    private void MeldeLinsen()
    {
        Melde(nameof(LinsenSichtbar));
        Melde(nameof(WerteLinse));
        Melde(nameof(TabellenLinse));
        Melde(nameof(LesartenUnterZuKlaeren));
        Melde(nameof(BezahlCodeLinse));
        Melde(nameof(BezahlCodeLinseMoeglich));
        Melde(nameof(KopfUndFussSichtbar));
        Melde(nameof(LinsenFrage));
        Melde(nameof(LinsenFrageText));
        Melde(nameof(LinsenMerkenText));
        Melde(nameof(LinsenHilfe));
        Melde(nameof(TabellenAenderungOffen));
        Melde(nameof(Kopfleiste));
        Melde(nameof(HatKopfleiste));
        Melde(nameof(KopfStriche));
        // Once no table is open, the table entry is ticked again, so the next table change starts
        // out selected.
        if (_tabelle is null)
        {
            _tabellenEintragGewaehlt = true;
        }
        MeldeAblageKnopf();
    }

    /// Erstellen bei offener Tabellenaenderung: mit Haken am Layout zuerst die Bearbeitung
    /// speichern, ohne Haken die Tabelle nur am Beleg uebernehmen; ohne Layoutaenderung
    /// wird die Tabelle am Beleg uebernommen und dann erstellt.
    private void ErstelleMitTabellenAenderung(AktionsAngebot angebot)
    {
        var gezeigt = _ansicht;
        var neuesLayout = TabelleNeuesLayout;
        // With a ticked layout change, or one that is not only a document table, editing is saved
        // before creating; an unticked layout change applies the table to this document only.
        if (LayoutAenderungOffen && (TabellenEintragGewaehlt || !TabelleAmBelegOffen))
        {
            if (TabellenEintragGewaehlt)
            {
                // Der Platz gilt fuers Layout (neuen oder geaenderten): speichern, dann erstellen.
                SpeichereBearbeitung(() => Waehle(angebot));
                return;
            }
            // Der Platz gilt nur fuer diesen Beleg: erst am Beleg uebernehmen, dann erstellen.
            UebernimmTabelleAmBeleg(true, () => Waehle(angebot), false);
            return;
        }
        // Without a layout change the shown table is first applied to the document, then the
        // document is created.
        UebernimmTabelleAmBeleg(true, () => Waehle(angebot), false);
    }

    // ---- Kopfleiste ueber der Tabelle ----

    public bool HatKopfleiste => Kopfleiste.Count > 0;

    /// <summary>Farbstriche der gelesenen Spalten im Tabellenkopf.</summary>
    public KopfStriche KopfStriche
    {
        get
        {
            if (!TabellenLinse || _entwurf is null)
            {
                return KopfStriche.Keine;
            }
            // Only named columns that are read get a colour stripe; all other roles stay
            // transparent.
            var gelesen = AktuelleAbschnitte(Seite)
                .Where(a => a.Name is not null && !IstNichtLesen(a.Name))
                .Select(a => SpaltenTyp.Basis(a.Name))
                .ToHashSet();
            IBrush Farbe(string rolle) =>
                gelesen.Contains(rolle) ? Brush.Parse(SpaltenFarbe(rolle)) : Brushes.Transparent;
            return new KopfStriche(Farbe("Pos"), Farbe("Bezeichnung"), Farbe("Menge"), Farbe("Einheit"),
                Farbe("Einzelpreis"), Farbe("Gesamt"), Farbe("UstSatz"));
        }
    }

    /// <summary>Die Spaltennamen ueber dem Beleg, je Abschnitt der aktuellen Seite.</summary>
    public IReadOnlyList<KopfleistenSpalte> Kopfleiste
    {
        get
        {
            var entwurf = _entwurf;
            if (!TabellenLinse || entwurf is null || TabellenHoehe(Seite) is not { } hoehe)
            {
                return Array.Empty<KopfleistenSpalte>();
            }
            var (links, rechts) = TabellenBreite(Seite);
            // The labels sit 5 units below the table top, e.g. top 100 puts them at 105.
            double y = hoehe.Item1 + 1 + 4;
            return AktuelleAbschnitte(Seite)
                .Select(a =>
                {
                    bool gelesen = a.Name is not null && !IstNichtLesen(a.Name);
                    string? titel = entwurf.Spalten?.FirstOrDefault(s => s.Name == a.Name)?.Titel;
                    string bedeutung = a.Name is null ? "Nie lesen" : TabellenAnpassungAnzeige(a.Name);
                    string text = gelesen
                        ? bedeutung
                        : string.IsNullOrWhiteSpace(titel) ? "–" : titel.Trim();
                    string tipp = (string.IsNullOrWhiteSpace(titel)
                                      ? "Spalte „" + bedeutung + "“"
                                      : "Spalte „" + titel.Trim() + "“ – gelesen als: " + (gelesen ? bedeutung : "wird nicht gelesen"))
                                  + " · Klick: Bedeutung wählen, teilen, zusammenführen";
                    string kurz = gelesen
                        ? KopfleistenSpalte.KurzName(a.Name)
                        : string.IsNullOrWhiteSpace(titel) ? "–" : Kurz(titel.Trim());
                    return new KopfleistenSpalte(a.Von, a.Bis, text + " ▾",
                        a.Name is null ? Grau : SpaltenFarbe(a.Name), gelesen, tipp,
                        (a.Von + a.Bis) / 2, y, kurz);
                })
                .Where(s => s.Bis - s.Von > 2 && s.Bis > links - 2 && s.Von < rechts + 2)
                .ToList();
        }
    }
}
