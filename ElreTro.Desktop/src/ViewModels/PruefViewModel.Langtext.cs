using System;
using System.Collections.Generic;
using System.Linq;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

/// <summary>PruefViewModel – Langtext der Positionen, Speichern im Beleg und Übernahme der gezeigten Tabelle.</summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Verschiebt die Endmarke der Position: Langtextzeilen unter der Marke (und auf späteren Seiten) gibt ihr Langtext ab;
    /// freie Zeilen zwischen ihrem Ende und der Marke darunter nimmt er auf, dazu die Titelzeilen der Position darunter, die über der Marke liegen – dann ändern sich beide Positionen gemeinsam.
    /// </summary>
    private void AendereLangtextBis(int nummer, double y)
    {
        var tabellenbild = Tabellenbild;
        if (tabellenbild?.Positionen.FirstOrDefault(b => b.Nummer == nummer) is not { } erster)
        {
            BaueMarkierungen();                                       // keine Umbruchmarke hier – der Punkt bleibt benutzt
            return;
        }

        // Was aus dem Langtext weg muss und was aus den freien Zeilen oder der Position darunter hinzukommt.
        var eigene = erster.Zeilen.Where(z => z.Seite == Seite).ToList();
        // Lower end of this position on the current page: the lowest bottom edge among its own
        // lines here and its heading, when that heading is on this page. With neither on this
        // page, double.MaxValue lets everything on the page count as below it.
        var ende = eigene.Select(z => z.Unten).Append(erster.Kopf.Seite == Seite ? erster.Kopf.Y : double.MaxValue).Min();
        // Long-text lines leave the description when they are on a later page or sit below the
        // drop point (page Y grows upward), i.e. the end mark was dragged up above them; a line
        // counts by its midpoint, so a point crossing half of a line moves the whole line.
        var weg = erster.Zeilen.Where(z => z.Rolle == ZeilenRolle.Langtext && (z.Seite > Seite || (z.Seite == Seite && (z.Unten + z.Oben) / 2 < y))).ToList();
        // Upper edge of whatever belongs to the positions below: the highest line or heading top
        // among them. Without any, double.MinValue keeps every free line eligible.
        var naechste = tabellenbild.Positionen.Where(b => b.Kopf.Seite == Seite && b.Kopf.Y < ende).SelectMany(b => b.Zeilen.Where(z => z.Seite == Seite).Select(z => z.Oben).Append(b.Kopf.Y + b.Kopf.Hoehe)).DefaultIfEmpty(double.MinValue).Max();
        // Free lines join only when their midpoint lies between this position and the drop point
        // below it, and they sit above everything of the positions below. Sorting by top edge, descending,
        // matches the order of the title lines appended after them.
        var frei = tabellenbild.Freie.Where(z => z.Seite == Seite && (z.Unten + z.Oben) / 2 < ende && (z.Unten + z.Oben) / 2 > y && z.Unten > naechste).OrderByDescending(z => z.Oben).ToList();
        var zweiter = tabellenbild.Positionen.Where(b => b.Nummer != nummer && b.Kopf.Seite == Seite && b.Kopf.Y < ende).OrderByDescending(b => b.Kopf.Y).FirstOrDefault();
        // Title lines of the position directly below (the highest heading in the region below)
        // that lie above the drop point; these may go over into this description.
        var vorn = zweiter == null ? new List<ZeilenStueck>() : TitelZeilen(zweiter, Seite).Where(z => MitteVon(z) > y).ToList();
        // Bliebe der Position darunter keine Bezeichnung, bleibt ihr die letzte dieser Zeilen.
        var bezBisher = zweiter == null ? null : PositionNummer(zweiter.Nummer)?.Bezeichnung;
        var bezNeu = vorn.Count == 0 ? null : PositionsGrenze.OhneZeilenVorn(bezBisher, vorn.Select(z => z.Text));
        // Removing every candidate line would leave the position below with an empty title. Keep
        // its last line there and recompute, but only while at least one line still moves.
        if (bezNeu != null && bezNeu.Length == 0 && vorn.Count > 1)
        {
            vorn.RemoveAt(vorn.Count - 1);
            bezNeu = PositionsGrenze.OhneZeilenVorn(bezBisher, vorn.Select(z => z.Text));
        }
        // Both positions change in one save, so the lines leave one title and join the other
        // description together. With no usable new title, only the long-text edit below runs.
        if (zweiter != null && bezNeu is { Length: > 0 } &&
            PositionNummer(nummer) is { } davor)
        {
            AenderePositionen(
                [(nummer, null, PositionsGrenze.Langtext(davor.Beschreibung, weg.Select(z => z.Text), frei.Concat(vorn).Select(z => z.Text))),
                 (zweiter.Nummer, bezNeu, null)],
                (vorn.Count == 1 ? "Eine Zeile" : $"{vorn.Count} Zeilen") +
                $" von Position {zweiter.Nummer} jetzt im Langtext von Position {nummer}");
            return;
        }
        // Nothing to move, so no save takes place. Redrawing the markers removes the point that
        // was used up.
        if (weg.Count == 0 && frei.Count == 0)
        {
            BaueMarkierungen();                                       // der Anfang – der Punkt ist einer zu viel
            return;
        }
        AendereLangtext(nummer, weg, frei);
    }

    private PruefPosition? PositionNummer(int nummer) => _ansicht.Positionen.FirstOrDefault(p => p.Nummer == nummer);

    private void AendereLangtext(int nummer, IReadOnlyList<ZeilenStueck> weg, IReadOnlyList<ZeilenStueck> dazu)
    {
        if (_ansicht.Positionen.FirstOrDefault(p => p.Nummer == nummer) is not { } position)
        {
            return;
        }

        var neu = PositionsGrenze.Langtext(position.Beschreibung, weg.Select(z => z.Text), dazu.Select(z => z.Text));
        var datei = Beleg;
        SpeichereImBeleg(() => _dienst.SetzeLangtext(datei, nummer, neu),
            $"Langtext von Position {nummer} angepasst (Nur dieser Beleg)" +
            " – in der Liste der Änderungen zurücknehmbar.");
    }

    private void NimmZurBezeichnung(int nummer, ZeilenStueck zeile, bool vorn)
    {
        if (_ansicht.Positionen.FirstOrDefault(p => p.Nummer == nummer) is not { } position)
        {
            return;
        }

        // The line is trimmed and joined with a single space, in front of or behind the existing
        // title; the outer Trim at the save drops the extra space when the title was empty.
        var bezeichnung = vorn ? $"{zeile.Text.Trim()} {position.Bezeichnung}" : $"{position.Bezeichnung} {zeile.Text.Trim()}";
        var beschreibung = position.Beschreibung ?? string.Empty;
        var datei = Beleg;
        // The two empty strings passed after the description are written to the document as given,
        // together with title and description.
        SpeichereImBeleg(() => _dienst.SetzePositionsWerte(datei, nummer, bezeichnung.Trim(), beschreibung, string.Empty, string.Empty),
            $"Zeile zur Bezeichnung von Position {nummer} genommen (Nur dieser Beleg)" +
            " – in der Liste der Änderungen zurücknehmbar.");
    }

    /// <summary>
    /// Schreibt eine Änderung aus dem Programm in den Beleg und baut anschließend das Bild neu auf –
    /// veränderte Umbruchstellen fallen wie von selbst weg.
    /// </summary>
    private void SpeichereImBeleg(Func<string?> speichere, string meldung)
    {
        // The document and the draft are captured before the background work starts, so a change
        // made later in the view cannot alter what this save rebuilds.
        var beleg = Beleg;
        // While a column preview is shown, the rebuild goes through the same draft, so the user
        // keeps seeing the preview instead of the saved layout.
        var entwurf = _vorschauAktiv ? _entwurf : null;
        Starte(() =>
        {
            if (speichere() is { } fehler)
            {
                return (fehler, (PruefAnsicht?)null, (TabellenStand?)null);
            }
            if (entwurf == null)
            {
                // Without a preview the view is rebuilt from the document; the table state stays
                // null, and the branch without a preview below is taken.
                return ((string?)null, _dienst.Erzeuge(beleg), (TabellenStand?)null);
            }
            var vorschau = _dienst.VorschauTabelle(beleg, entwurf);
            return (vorschau.Fehler, vorschau.Ansicht, vorschau.Stand);
        },
            t =>
            {
                var (fehler, neu, neuerStand) = t;
                if (fehler != null || neu == null)
                {
                    // A failed save or an unusable rebuild leaves the previous view in place and
                    // only reports the error.
                    Meldung = fehler ?? "Vorschau nicht möglich.";
                    MeldungIstFehler = true;
                    BaueMarkierungen();                                 // die alte Umbruchmarke war verbraucht
                    return;
                }

                BeendeZeigen();
                _ansicht = neu;
                // Setting the XML to null forces a fresh seal check against the changed document.
                _xml = null;                                        // der Beleg hat sich geändert – das Siegel muss neu geprüft werden
                MeldeXml();
                if (neuerStand != null)
                {
                    // Only a successful rebuild through the preview keeps the preview active; it
                    // now counts as the user's own, not as an offered one.
                    _vorschauAktiv = true;
                    _vorschauAngeboten = false;
                }
                Uebernimm();
                if (neuerStand != null)
                {
                    MeldeSiegel();
                    ZeigeTabelle(neuerStand, EntwurfAus(neuerStand));
                }
                else
                {
                    MeldeTabelle();
                    BaueMarkierungen();
                }
                Meldung = meldung;
                MeldungIstFehler = false;
            });
    }

    private void UebernimmVorschlag()
    {
        if (Tabellenbild?.Vorschlag is { } v)
        {
            UebernimmLangtextRegel(v.Anfaenge);
        }
    }

    /// <summary>
    /// Trägt die Erweiterung der Weglassregel in die Belegvorlage ein und misst mit dem angepassten
    /// Beleg nach – die überstehenden Zeilen fallen dann in ihre Langtexte. Die Vorschau der Spalten
    /// wird dabei verworfen (wie beim Speichern der Vorlage: ihr Ergebnis galt für die alte Vorlage).
    /// </summary>
    private void UebernimmLangtextRegel(IReadOnlyList<string> anfaenge)
    {
        var beleg = Beleg;
        var vorschau = _vorschauAktiv;
        Starte(() =>
        {
            var ergebnis = _dienst.LangtextRegelAmBeleg(beleg, anfaenge);
            // The view and the table are read again only after the rule was stored without error,
            // so both reflect the adjusted template.
            return ergebnis.Fehler == null
                ? (ergebnis, _dienst.Erzeuge(beleg), _dienst.Tabelle(beleg))
                : (ergebnis, (PruefAnsicht?)null, (TabellenStand?)null);
        }, t =>
        {
            var (ergebnis, neu, neuerStand) = t;
            if (ergebnis.Fehler != null)
            {
                Meldung = ergebnis.Fehler;
                MeldungIstFehler = true;
            }
            else
            {
                // An empty template string means no layout change to remember.
                if (ergebnis.Vorlage.Length > 0)
                {
                    MerkeLayoutAenderung(ergebnis);
                }
                LadeTabellenAnsicht(neu, neuerStand,
                    ergebnis.Meldung + (vorschau ? " Die Vorschau der Spalten wurde dabei verworfen." : ""));
            }
        });
    }

    /// <summary>
    /// Zeigt den Entwurf im Bild. Mit <paramref name="fertig"/> ist die Vorschau schon gemessen
    /// (an der Modell-Sicht, die vom Messen bleibt) – der Bildaufbau zieht dann die Schnipsel
    /// und ist in der ersten Anzeige auf dem Bildschirm. Sonst wird gemessen, im Hintergrund.
    /// </summary>
    private void ZeigeVorschau(TabellenEntwurf entwurf, TabellenVorschau? fertig = null, bool angeboten = false)
    {
        var beleg = Beleg;
        var vorher = _entwurf;
        // Ein Entwurf, der sich am Bild gezeigten angleicht, ist eine neue Einstellung – im Verlauf. Ein
        // zurückgeholter Zustand kommt aus dem Verlauf: erneut gezeigt wird er ohne neuen Eintrag.
        var schritt = _rueckgaengig || (_gezeigterEntwurf == null && _vorschauAktiv)
            ? null
            : new BearbeitungsSchritt(_gezeigterEntwurf, _musterRahmen, _vorschauAktiv);
        // The restore flag covers only this one call and is reset before the background work.
        _rueckgaengig = false;
        Starte(() => fertig ?? _dienst.VorschauTabelle(beleg, entwurf),
            vorschau =>
            {
                if (vorschau.Fehler != null || vorschau.Ansicht == null || vorschau.Stand == null)
                {
                    // On failure the draft falls back to the last shown one, or to the one before
                    // this call when none was shown.
                    _entwurf = _gezeigterEntwurf ?? vorher;
                    MeldeTabelle();
                    BaueMarkierungen();
                    Meldung = vorschau.Fehler ?? "Vorschau nicht möglich.";
                    MeldungIstFehler = true;
                    return;
                }

                BeendeZeigen();
                _ansicht = vorschau.Ansicht;
                _xml = null;                                        // der Beleg hat sich geändert – das Siegel muss neu geprüft werden
                MeldeXml();
                _vorschauAktiv = true;
                _vorschauAngeboten = angeboten;
                Uebernimm();
                MeldeSiegel();
                if (schritt != null)
                {
                    // The history entry is added only after a successful preview, so failed
                    // attempts leave no entry.
                    _verlauf.Add(schritt);
                }
                ZeigeTabelle(vorschau.Stand, EntwurfAus(vorschau.Stand));
                _musterRahmen = entwurf.Muster;
                Meldung = string.Empty;
                MeldungIstFehler = false;
                // The comparison runs only against a state that already existed; a new state has
                // nothing to compare with.
                if (!vorschau.Stand.Neu)
                {
                    StarteBearbeitungsVergleich(entwurf);
                }
            });
    }

    /// <summary>
    /// Übernimmt die gezeigte Tabelle – bei einem Belegspeicher
    /// (<see cref="TabelleAmBelegOffen"/>) als Belegvorlage, die mit dem Beleg wegfällt.
    /// </summary>
    private void TabelleUebernehmen()
    {
        if (TabelleAmBelegOffen)
        {
            UebernimmTabelleAmBeleg(false);
            return;
        }
        TabelleUebernehmen(false);
    }

    /// <summary>Übernimmt die gezeigte Tabelle nur für diesen Beleg (<see cref="IPruefQuelle.UebernimmTabelleAmBeleg"/>).</summary>
    private void UebernimmTabelleAmBeleg(bool schliessen, Action? danach = null, bool mitVorgemerktem = false)
    {
        if (_entwurf is not { } entwurf)
        {
            return;
        }
        if (_musterRahmen != null)
        {
            // A pattern frame chosen in the view takes the place of the draft's own pattern.
            entwurf = entwurf with { Muster = _musterRahmen };
        }

        var datei = Beleg;
        // Kept to check afterwards that the document, read with the adopted table, matches what
        // the user saw.
        var gezeigt = _ansicht;
        Starte(() =>
        {
            var ergebnis = _dienst.UebernimmTabelleAmBeleg(datei, entwurf);
            return ergebnis.Fehler == null
                ? (ergebnis, _dienst.Erzeuge(datei), _dienst.Tabelle(datei))
                : (ergebnis, (PruefAnsicht?)null, (TabellenStand?)null);
        }, t =>
        {
            var (ergebnis, neu, neuerStand) = t;
            if (ergebnis.Fehler != null)
            {
                Meldung = ergebnis.Fehler;
                MeldungIstFehler = true;
                return;
            }
            // Liest der Beleg mit der übernommenen Tabelle anders als die gezeigte Vorschau, geht es nicht weiter.
            if (!GleicherStand(gezeigt, neu))
            {
                Protokolliere("Tabelle für diesen Beleg übernommen – sie liest anders als die Vorschau; nicht weiter.", true);
                LadeTabellenAnsicht(neu, neuerStand,
                    "Tabelle für diesen Beleg übernommen – sie liest jetzt anders als gezeigt. Bitte ansehen, bevor Sie weitermachen. " +
                    PositionsZusammenfassung(neu));
                MeldungIstFehler = true;
                return;
            }
            var meldung = ergebnis.Meldung + " " + PositionsZusammenfassung(neu);
            if (schliessen)
            {
                BeendeZeigen();
                _ansicht = neu;
                _xml = null;                                        // der Beleg hat sich geändert – das Siegel muss neu geprüft werden
                MeldeXml();
                _vorschauAktiv = false;
                _musterRahmen = null;
                Uebernimm();
                MeldeSiegel();
                if (mitVorgemerktem && HatVorgemerktes)
                {
                    // Queued layout changes run first; showing the table and the follow-up action
                    // happen through this call instead of the branch below.
                    Layoutwerkzeuge.WendeVorgemerktesAn(() => ZeigeTabelle(null, null), danach);
                }
                else
                {
                    ZeigeTabelle(null, null);
                    Meldung = meldung;
                    MeldungIstFehler = false;
                    danach?.Invoke(); // beim Übernehmen nach der Vorschau: den gemerkten Beleg rechnen
                }
            }
            else
            {
                LadeTabellenAnsicht(neu, neuerStand, meldung);
            }
        });
    }
}
