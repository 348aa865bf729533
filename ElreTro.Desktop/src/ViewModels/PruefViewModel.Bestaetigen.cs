/*
 * Handles the confirm and correct actions of the review view: confirming read header fields singly
 * or in batches, picking one of a field's alternative answers, undoing, marking a field as absent,
 * and editing one invoice position in a side card. Each action copies the current Beleg and inputs
 * on the calling thread and runs the service calls in the work delegate passed to Starte. A
 * callback then handles the returned string: null means success and any other text becomes the
 * error message. NachZeigen and the batch loop instead treat a result prefixed with "GESPEICHERT|"
 * as saved. Position edits compare the card's strings with a snapshot taken when the card opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Confirms one field as read. The path depends on the field: with no Stelle, an unbelegt field
    /// is confirmed against the document, an errechnete Summe is stored as its plain number, and
    /// anything else is refused. With a Stelle, a field KlickKorrektur cannot show is saved
    /// directly; every other field is checked against the text at its Stelle first.
    /// </summary>
    private void BestaetigeFeld(FeldZeile zeile)
    {
        // Does nothing while another action runs or while the table-change question is still
        // pending, so two service calls never overlap.
        if (Laeuft || FragtWegenTabellenAenderung()) return;
        var stelle = zeile.Feld.Stelle;
        if (stelle is null)
        {
            if (PruefBewertung.IstUnbelegt(zeile.Feld))
            {
                // The values are copied into locals so the worker delegate does not read Beleg or
                // the row after the selection changes.
                var belegUnbelegt = Beleg; var unbelegt = zeile.Feld;
                Starte<string>(() => _dienst.BestaetigeUnbelegt(belegUnbelegt, unbelegt),
                    fehler =>
                    {
                        if (fehler is not null) { Meldung = fehler; MeldungIstFehler = true; return; }
                        LadeNeuOhneFeld("✓ Bestätigt: " + unbelegt.Bezeichnung
                            + " (mit dem Beleg verglichen – gilt für diesen Beleg)");
                    });
                return;
            }

            if (!PruefBewertung.IstErrechneteSumme(zeile.Feld))
            {
                Meldung = "Dieser Wert steht nicht im Beleg – bitte ändern statt bestätigen.";
                MeldungIstFehler = true;
                return;
            }
            var belegSumme = Beleg;
            var schluessel = zeile.Feld.Schluessel;
            // The euro sign is removed before saving, so "1.234,50 €" is stored as "1.234,50".
            var summe = zeile.Feld.Wert.Replace("€", "").Trim();
            Starte<string>(() => _dienst.SetzeFeldWert(belegSumme, schluessel, summe),
                fehler =>
                {
                    if (fehler is not null) { Meldung = fehler; MeldungIstFehler = true; return; }
                    LadeNeuOhneFeld("✓ Bestätigt: " + summe + " (errechnet, steht so nicht im Beleg – gilt für diesen Beleg)");
                });
            return;
        }
        var feld = zeile.Feld.Schluessel;
        var wert = zeile.Feld.Wert;
        var beleg = Beleg;
        // Fields that KlickKorrektur cannot show in the document skip the text comparison and keep
        // the displayed value unchanged.
        if (!KlickKorrektur.IstZeigbar(feld))
        {
            Starte<string>(() => _dienst.SetzeFeldWert(beleg, feld, wert),
                fehler => NachBestaetigen(wert, fehler));
            return;
        }
        Starte<string>(() =>
        {
            var zeigen = _dienst.TextDerStelle(beleg, feld, stelle, wert);
            if (zeigen is not null) wert = KlickKorrektur.StimmtWert(zeigen, wert);
            // A Leistungszeitraum whose text fails PruefeWert is still saved when
            // KopfDatenErkenner can parse it as a period; this bypasses the Zeige step for that
            // field alone.
            if (feld == "Leistungszeitraum" && zeigen is not null
                && KlickKorrektur.PruefeWert(zeigen, wert) is not null
                && ElreTro.Extraction.KopfDatenErkenner.LeseZeitraum(wert).HasValue)
                return _dienst.SetzeFeldWert(beleg, feld, wert);
            // PruefeWert returns an error text or null; only on null does Zeige run, so a mismatch
            // is reported and nothing is stored.
            return zeigen is not null
                ? KlickKorrektur.PruefeWert(zeigen, wert)
                    ?? _dienst.Zeige(beleg, zeigen, wert)
                : "Die Stelle im Beleg ließ sich nicht lesen – bitte den Wert im Beleg zeigen.";
        }, fehler => NachBestaetigen(wert, fehler));
    }

    /// <summary>
    /// Confirms several selected rows in one background run. A single row goes through
    /// BestaetigeFeld so that it gets the detailed messages. An empty list does nothing.
    /// </summary>
    private void BestaetigeFelder(List<FeldZeile> zeilen)
    {
        if (zeilen.Count == 1) { BestaetigeFeld(zeilen[0]); return; }
        if (zeilen.Count == 0 || Laeuft || FragtWegenTabellenAenderung()) return;
        var beleg = Beleg;
        // Copies the fields and display names before the worker starts, so the loop does not
        // depend on the selection staying the same.
        var felder = zeilen.Select(z => z.Feld).ToList();
        var namen = string.Join(", ", zeilen.Select(z => z.Bezeichnung));
        Starte<string>(() =>
        {
            foreach (var feld in felder)
            {
                var ergebnis = BestaetigeImDienst(beleg, feld);
                // The loop stops at the first real error and prefixes it with the field's name;
                // fields confirmed before it stay confirmed, and later fields are not tried.
                if (ergebnis is not null && !ergebnis.StartsWith("GESPEICHERT|", StringComparison.Ordinal))
                    return feld.Bezeichnung + ": " + ergebnis;
            }
            return null;
        }, fehler =>
        {
            // The view is reloaded even on failure because earlier fields may already be stored;
            // the error is set afterwards so that it replaces the success text.
            LadeNeuOhneFeld("✓ Bestätigt: " + namen + " (mit dem Beleg verglichen – gilt für diesen Beleg)");
            if (fehler is not null) { Meldung = fehler; MeldungIstFehler = true; }
        });
    }

    /// <summary>
    /// Synchronous counterpart of BestaetigeFeld for use inside the batch worker. It follows the
    /// same decision order but returns the outcome as a string (null or error text) instead of
    /// setting messages.
    /// </summary>
    private string BestaetigeImDienst(WartenderBeleg beleg, PruefFeld feld)
    {
        var stelle = feld.Stelle;
        if (stelle is null)
        {
            if (PruefBewertung.IstUnbelegt(feld))
                return _dienst.BestaetigeUnbelegt(beleg, feld);
            return PruefBewertung.IstErrechneteSumme(feld)
                ? _dienst.SetzeFeldWert(beleg, feld.Schluessel, feld.Wert.Replace("€", "").Trim())
                : "Dieser Wert steht nicht im Beleg – bitte ändern statt bestätigen.";
        }
        if (!KlickKorrektur.IstZeigbar(feld.Schluessel))
            return _dienst.SetzeFeldWert(beleg, feld.Schluessel, feld.Wert);
        var zeigen = _dienst.TextDerStelle(beleg, feld.Schluessel, stelle, feld.Wert);
        if (zeigen is null)
            return "Die Stelle im Beleg ließ sich nicht lesen – bitte den Wert im Beleg zeigen.";
        var korrigiert = KlickKorrektur.StimmtWert(zeigen, feld.Wert);
        if (feld.Schluessel == "Leistungszeitraum"
            && KlickKorrektur.PruefeWert(zeigen, korrigiert) is not null
            && ElreTro.Extraction.KopfDatenErkenner.LeseZeitraum(korrigiert).HasValue)
            return _dienst.SetzeFeldWert(beleg, feld.Schluessel, korrigiert);
        // Unlike the single path, the corrected value stays local here, so a later field in the
        // batch does not see it.
        return KlickKorrektur.PruefeWert(zeigen, korrigiert)
            ?? _dienst.Zeige(beleg, zeigen, korrigiert);
    }

    /// <summary>Der Wert-Aufklapper: Zahlenspalte 1..n.</summary>
    private List<AntwortZeile> AntwortZeilen(FeldZeile zeile)
        => zeile.Feld.Antworten
            .Select((a, i) => new AntwortZeile(i + 1, a, () => Antworte(zeile, a)))
            .ToList();

    /// <summary>
    /// Applies one alternative answer for a field. The answer marked as gelesen is the read value,
    /// so it takes the normal confirm path; any other answer is checked against the text at its own
    /// Stelle and then shown there.
    /// </summary>
    internal void Antworte(FeldZeile zeile, FeldAntwort antwort)
    {
        if (Laeuft || FragtWegenTabellenAenderung()) return;
        // Clearing the preview before the action runs removes its marking; the setter rebuilds the
        // markings only when the value actually changes.
        AntwortVorschau = null;
        if (antwort.IstGelesen) { BestaetigeFeld(zeile); return; }
        var beleg = Beleg;
        var feld = zeile.Feld.Schluessel;
        var wert = antwort.Wert;
        Starte<string>(() =>
        {
            var zeigen = _dienst.TextDerStelle(beleg, feld, antwort.Stelle, wert);
            return zeigen is not null
                ? KlickKorrektur.PruefeWert(zeigen, wert)
                    ?? _dienst.Zeige(beleg, zeigen, wert)
                : "Die Stelle im Beleg ließ sich nicht lesen – bitte den Wert im Beleg zeigen.";
        }, fehler => NachZeigen(feld, fehler));
    }

    /// <summary>Die Zahl im Aufklapper wählt die Form; falsch getippte WÄHLEN NICHTS.</summary>
    public bool WaehleAntwort(int nummer)
    {
        var zeile = Auswahl;
        // The numbers shown in the dropdown start at 1 (see AntwortZeilen), so 1 maps to index 0.
        // Out-of-range numbers or no selection return false and choose nothing.
        if (zeile is null || nummer < 1 || nummer > zeile.Feld.Antworten.Count) return false;
        Antworte(zeile, zeile.Feld.Antworten[nummer - 1]);
        return true;
    }

    /// <summary>'Stimmt' am gewählten Wert. Nicht greifbar: die Taste wählt nichts.</summary>
    public bool StimmtAmGewaehltenWert()
    {
        // Returns false when confirming is not possible, so the caller knows the key did nothing.
        if (Laeuft || !KannStimmt) return false;
        StimmtBefehl.Execute(null);
        return true;
    }

    public Markierung AntwortVorschau
    {
        get => _antwortVorschau;
        set
        {
            // Setze reports whether the value changed; the markings are rebuilt only then.
            if (Setze(ref _antwortVorschau, value, nameof(AntwortVorschau)))
                BaueMarkierungen();
        }
    }

    public bool KannStimmt => Auswahl is { } zeile && IstBestaetigbar(zeile.Feld);

    internal static bool IstBestaetigbar(PruefFeld feld)
        => PruefBewertung.IstBestaetigbar(feld);

    public string StimmtTipp
        => _ansicht.LayoutLernt
            ? "Der gelesene Wert ist richtig – das neue Layout lernt die Stelle beim Erstellen (Haken unter „Fürs Layout merken“)"
            : "Der gelesene Wert ist richtig – ein Klick genügt (gilt für diesen Beleg)";

    /// <summary>
    /// Created on first use and cached in _stimmtBefehl; its availability follows KannStimmt.
    /// </summary>
    public Befehl StimmtBefehl
        => _stimmtBefehl ??= new Befehl(() =>
        {
            if (Auswahl is not null) BestaetigeFeld(Auswahl);
        }, () => KannStimmt);

    /// <summary>
    /// Result handler for Antworte. A "GESPEICHERT|" prefix counts as success: for
    /// "GESPEICHERT|abc" the message becomes the Übernommen text plus " abc". Any other non-null
    /// text is an error. The reload comes before the message because LadeNeu overwrites Meldung.
    /// </summary>
    private void NachZeigen(string feld, string fehler)
    {
        if (fehler is not null && fehler.StartsWith("GESPEICHERT|", StringComparison.Ordinal))
        {
            LadeNeu(feld, string.Empty);
            Meldung = UebernommenText(feld) + " " + fehler.Substring("GESPEICHERT|".Length);
            return;
        }
        if (fehler is not null) { Meldung = fehler; MeldungIstFehler = true; return; }
        LadeNeu(feld, string.Empty);
        Meldung = UebernommenText(feld);
    }

    /// <summary>
    /// Adds the layout hint only when the Ablage holds a chosen Stelle entry for this same field.
    /// </summary>
    private string UebernommenText(string feld)
        => _ablage.Eintraege.Any(e => e.Art == AblageArt.Stelle && e.Feld == feld && _ablage.Gewaehlt(e))
            ? "Übernommen – gilt für diesen Beleg; das Layout lernt die Stelle beim Erstellen (Haken unter „Fürs Layout merken“)."
            : "Übernommen – gilt nur für diesen Beleg.";

    private void Zuruecknehmen()
    {
        if (Auswahl is null) return;
        var beleg = Beleg;
        var feld = Auswahl.Feld.Schluessel;
        // The work returns true only to fit Starte<bool>; the callback ignores the result and
        // always reloads.
        Starte<bool>(() =>
        {
            ((ILayoutwerkzeugQuelle)_dienst).NimmZurueck(beleg, feld);
            return true;
        }, _ => LadeNeu(feld, "Zurückgenommen – wieder wie gelesen."));
    }

    /// <summary>
    /// Requires both rules: the field must offer GibtEsNicht as an action, and
    /// GibtEsNichtFuerVorlageErlaubt must allow it when called with false.
    /// </summary>
    public bool KannGibtEsNicht
        => Auswahl is not null
           && KorrekturRegeln.Aktionen(Auswahl.Feld.Schluessel).Contains(KorrekturAktion.GibtEsNicht)
           && KorrekturRegeln.GibtEsNichtFuerVorlageErlaubt(Auswahl.Feld.Schluessel, false);

    private void GibtEsNicht()
    {
        if (Auswahl is null) return;
        var beleg = Beleg;
        var feld = Auswahl.Feld.Schluessel;
        Starte<string>(() => _dienst.MarkiereFehlt(beleg, feld),
            fehler =>
            {
                if (fehler is not null) { Meldung = fehler; MeldungIstFehler = true; return; }
                LadeNeu(feld, "„Weglassen“ – gilt nur für diesen Beleg; beim nächsten Beleg wird wieder gefragt.");
            });
    }

    /// <summary>
    /// Rebuilds the view from the service after a change. Showing ends first, the cached XML is
    /// cleared and announced, and the rows are taken over again. Only then is the field selected
    /// again by its key, so the selection points to the new row object, or to null if the field is
    /// gone. The message is always set as a non-error.
    /// </summary>
    private void LadeNeu(string feld, string meldung)
    {
        BeendeZeigen();
        _ansicht = _dienst.Erzeuge(Beleg);
        _xml = null;
        MeldeXml();
        Uebernimm();
        Auswahl = Felder.FirstOrDefault(f => f.Feld.Schluessel == feld);
        Meldung = meldung;
        MeldungIstFehler = false;
    }

    public bool PositionBearbeitenSichtbar => _positionBearbeiten is not null;

    public string PositionBearbeitenTitel
        => _positionBearbeiten is not null
            ? $"Position {_positionBearbeiten.Position.Nummer} korrigieren (gilt nur für diesen Beleg)"
            : string.Empty;

    public string PositionWerteBezeichnung
    {
        get => _pwBezeichnung;
        set => Setze(ref _pwBezeichnung, value, nameof(PositionWerteBezeichnung));
    }

    public string PositionWerteBeschreibung
    {
        get => _pwBeschreibung;
        set => Setze(ref _pwBeschreibung, value, nameof(PositionWerteBeschreibung));
    }

    public string PositionWerteMenge
    {
        get => _pwMenge;
        set
        {
            // Menge, Einzelpreis and Rabatt each trigger RechneBetrag; a change to Betrag goes to
            // BetragGeaendert instead.
            if (Setze(ref _pwMenge, value, nameof(PositionWerteMenge)))
                RechneBetrag();
        }
    }

    public string PositionWerteBetrag
    {
        get => _pwBetrag;
        set
        {
            if (!Setze(ref _pwBetrag, value, nameof(PositionWerteBetrag))) return;
            BetragGeaendert(value);
            Melde(nameof(PositionRechenHinweis));
        }
    }

    public string PositionWerteArtikelNummer
    {
        get => _pwArtikel;
        set => Setze(ref _pwArtikel, value, nameof(PositionWerteArtikelNummer));
    }

    public string PositionWerteEinheit
    {
        get => _pwEinheit;
        set => Setze(ref _pwEinheit, value, nameof(PositionWerteEinheit));
    }

    public string PositionWerteEinzelpreis
    {
        get => _pwPreis;
        set
        {
            if (Setze(ref _pwPreis, value, nameof(PositionWerteEinzelpreis)))
            {
                RechneBetrag();
                Melde(nameof(PositionRechenHinweis));
            }
        }
    }

    public string PositionWerteRabatt
    {
        get => _pwRabatt;
        set
        {
            if (Setze(ref _pwRabatt, value, nameof(PositionWerteRabatt)))
            {
                RechneBetrag();
                Melde(nameof(PositionRechenHinweis));
            }
        }
    }

    public string PositionWerteSteuersatz
    {
        get => _pwSteuer;
        set
        {
            if (Setze(ref _pwSteuer, value, nameof(PositionWerteSteuersatz)))
                Melde(nameof(PositionSteuerHinweis));
        }
    }

    public string PositionWerteNummer
    {
        get => _pwNummer;
        set => Setze(ref _pwNummer, value, nameof(PositionWerteNummer));
    }

    public bool PositionNummerSichtbar
        => _positionBearbeiten is { IstEntwurf: false, IstEntfernt: false };

    /// <summary>
    /// Warns when Menge × Einzelpreis less Rabatt does not match the Betrag. It stays empty if
    /// Menge, Preis or Betrag fail to parse as de-DE numbers. An unparsable Rabatt counts as 0,
    /// because TryParse sets 0 on failure.
    /// </summary>
    public string PositionRechenHinweis
    {
        get
        {
            var de = CultureInfo.GetCultureInfo("de-DE");
            bool Lies(string text, out decimal zahl)
                => decimal.TryParse(text, NumberStyles.Number, de, out zahl);

            if (!Lies(PositionWerteMenge, out var menge)
                || !Lies(PositionWerteEinzelpreis, out var preis)
                || !Lies(PositionWerteBetrag, out var betrag))
                return string.Empty;
            Lies(PositionWerteRabatt, out var rabatt);
            // _pwStart holds (Menge, Betrag, Einzelpreis, Rabatt, ArtikelNummer, Einheit,
            // Steuersatz) as the card first showed them; the comparisons are plain string
            // comparisons.
            var betragGeaendert = PositionWerteBetrag != _pwStart.Item2;
            // If only Menge, Preis or Rabatt were changed while the Betrag was not edited, no hint
            // is shown.
            if ((PositionWerteEinzelpreis != _pwStart.Item3
                 || PositionWerteRabatt != _pwStart.Item4
                 || PositionWerteMenge != _pwStart.Item1) && !betragGeaendert)
                return string.Empty;
            // Example: Menge 3, Preis 9,99, Rabatt 10 gives 29,97 × 0,9 = 26,973, rounded to
            // 26,97. A Betrag of 27,00 differs by 0,03, which is above the 0,02 tolerance, so the
            // hint appears.
            var errechnet = Math.Round(menge * preis * (1m - rabatt / 100m), 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(errechnet - betrag) <= 0.02m) return string.Empty;
            return $"Menge × Preis{(rabatt > 0m ? " − Rabatt" : string.Empty)} ergibt {errechnet.ToString("N2", de)} €, der Betrag lautet {betrag.ToString("N2", de)} € – der Betrag gilt.";
        }
    }

    /// <summary>
    /// Opens the edit card for one position and closes any field edit. The strings are filled in
    /// de-DE: Menge with up to ten decimals and no grouping, Betrag with two decimals, Einzelpreis
    /// with two to four. The snapshots are taken only after all setters ran, so they hold exactly
    /// what the card shows.
    /// </summary>
    private void PositionWerteBearbeiten(PositionsZeileAnzeige zeile)
    {
        if (zeile is null) return;
        BeendeZeigen();
        _feldBearbeiten = null;
        _positionBearbeiten = zeile;
        _kartePflegt = true;
        var de = CultureInfo.GetCultureInfo("de-DE");
        PositionWerteBezeichnung = zeile.Position.Bezeichnung;
        PositionWerteBeschreibung = zeile.Position.Beschreibung ?? string.Empty;
        PositionWerteMenge = zeile.Position.Menge.ToString("0.##########", de);
        PositionWerteBetrag = zeile.Position.Gesamt.ToString("N2", de);
        PositionWerteArtikelNummer = zeile.Position.ArtikelNummer ?? string.Empty;
        PositionWerteEinheit = zeile.Position.Einheit ?? string.Empty;
        PositionWerteEinzelpreis = zeile.Position.Einzelpreis?.ToString("#,##0.00##", de) ?? string.Empty;
        PositionWerteRabatt = zeile.Position.Rabatt?.ToString("0.##", de) ?? string.Empty;
        PositionWerteSteuersatz = zeile.Position.Steuersatz?.ToString("0.##", de) ?? string.Empty;
        PositionWerteSteuerart = SteuerartIndex(zeile.Position.Steuerkategorie);
        _pwSteuerartStart = PositionWerteSteuerart;
        // Drafts have no number; otherwise the trailing dot of the display number is dropped, so
        // "3." becomes "3".
        PositionWerteNummer = zeile.IstEntwurf ? string.Empty : zeile.AnzeigeNr.TrimEnd('.');
        _pwNummerStart = PositionWerteNummer;
        _pwStart = (PositionWerteMenge, PositionWerteBetrag, PositionWerteEinzelpreis, PositionWerteRabatt,
            PositionWerteArtikelNummer, PositionWerteEinheit, PositionWerteSteuersatz);
        _kartePflegt = false;
        _zelle = "PositionBezeichnung";
        InitialisierePositionskarte(zeile);
        Melde(nameof(PositionRechenHinweis));
        MeldePositionOffen();
        Melde(nameof(PositionBearbeitenTitel));
        Melde(nameof(PositionNummerSichtbar));
        PositionWerteSpeichernBefehl.MeldeAenderung();
        ZelleGewuenscht?.Invoke("PositionBezeichnung");
    }

    /// <summary>
    /// Saves the open card. Drafts go through EntwurfUebernehmen instead. Inputs are copied before
    /// the worker starts. Bezeichnung, Beschreibung, Menge and Betrag are always sent; the other
    /// columns are sent only if their strings differ from the snapshot.
    /// </summary>
    private void PositionWerteSpeichern()
    {
        var zeile = _positionBearbeiten;
        if (zeile is null || FragtWegenTabellenAenderung()) return;
        if (zeile.IstEntwurf) { EntwurfUebernehmen(zeile); return; }
        var nummer = zeile.Position.Nummer;
        var id = zeile.Position.Id;
        var beleg = Beleg;
        var bezeichnung = PositionWerteBezeichnung;
        var beschreibung = PositionWerteBeschreibung;
        var menge = PositionWerteMenge;
        var betrag = PositionWerteBetrag;
        var felder = new Dictionary<string, string>();
        if (PositionWerteArtikelNummer != _pwStart.Item5) felder["ArtikelNummer"] = PositionWerteArtikelNummer;
        if (PositionWerteEinheit != _pwStart.Item6) felder["Einheit"] = PositionWerteEinheit;
        if (PositionWerteEinzelpreis != _pwStart.Item3) felder["Einzelpreis"] = PositionWerteEinzelpreis;
        if (PositionWerteRabatt != _pwStart.Item4) felder["Rabatt"] = PositionWerteRabatt;
        if (PositionWerteSteuersatz != _pwStart.Item7) felder["Steuersatz"] = PositionWerteSteuersatz;
        if (PositionWerteSteuerart != _pwSteuerartStart) felder["Steuerkategorie"] = SteuerartWert;
        var nummerNeu = PositionWerteNummer.Trim().TrimEnd('.');
        // A number is sent only for a stored, not removed position, and only when it is non-empty
        // and changed.
        if (PositionNummerSichtbar && nummerNeu.Length > 0 && nummerNeu != _pwNummerStart)
            felder["Nummer"] = nummerNeu;
        Starte<string>(() =>
        {
            // The second call runs only if the first returned null, so an error from
            // SetzePositionsWerte leaves the other columns unsent.
            var ergebnis = _dienst.SetzePositionsWerte(beleg, nummer, bezeichnung, beschreibung, menge, betrag);
            if (ergebnis is null)
            {
                if (felder.Count <= 0) return null;
                ergebnis = _dienst.SetzePositionsFelder(beleg, id, felder);
            }
            return ergebnis;
        }, fehler =>
        {
            if (fehler is not null) { Meldung = fehler; MeldungIstFehler = true; return; }
            LadeNeuOhneFeld($"Position {zeile.Position.Nummer} gespeichert – gilt nur für diesen Beleg.");
            if (felder.ContainsKey("Nummer"))
            {
                // The position is looked up by Id after the reload, because its number can change.
                // If the new display number differs from the entered one, an explanation is added
                // to the message.
                var neu = Positionen.FirstOrDefault(p => p.Position.Id == id);
                if (neu is not null && neu.AnzeigeNr.TrimEnd('.') != nummerNeu)
                    Meldung = Meldung + " Nummer „" + nummerNeu + "“ gemerkt – die E-Rechnung zählt aber 1, 2, 3: Gedruckte Nummern gelten nur, wenn jede Position eine eigene hat.";
            }
        });
    }

    /// <summary>
    /// Only closes the card; the entered strings stay in the properties until the next
    /// PositionWerteBearbeiten overwrites them.
    /// </summary>
    private void PositionWerteAbbrechen()
    {
        _positionBearbeiten = null;
        MeldePositionOffen();
        PositionWerteSpeichernBefehl.MeldeAenderung();
    }

    public bool FeldBearbeitenSichtbar => _feldBearbeiten is not null;

    public string FeldBearbeitenTitel
        => _feldBearbeiten is not null
            ? _feldBearbeiten.Bezeichnung + " von Hand eintragen (gilt nur für diesen Beleg)"
            : string.Empty;

    public string FeldWertEingabe
    {
        get => _feldWert;
        set => Setze(ref _feldWert, value, nameof(FeldWertEingabe));
    }

    private void FeldWertAbbrechen() => SchliesseFeld();

    public bool Erledigt { get; private set; }
}
