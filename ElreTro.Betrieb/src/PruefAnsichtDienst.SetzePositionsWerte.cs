/*
 * Handles corrections to the line items of a waiting receipt in the review view. Most corrections
 * apply to one receipt only: they are appended to, or removed from, the change log that
 * BelegKorrekturen keeps under the receipt's PDF path. The exception is UebernimmPositionsRegel,
 * which writes a line rule into the layout's template store so that it applies to every receipt of
 * that layout. Each public method rebuilds the current view with Erzeuge before it acts, finds the
 * position by its displayed number or its id, and returns null on success or a German reason text.
 * Static helpers turn an applied change set (PositionsAnwendung) into the reviewed position list:
 * they drop replaced positions, add manually created ones and restore the logged order.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle,
    ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle,
    IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>Die Positionsregel an der Vorlage verankern: ab jetzt gilt
    /// sie auch für andere Belege dieses Layouts. Null, wenn es geklappt
    /// hat, sonst der Grund.</summary>
    private string UebernimmPositionsRegel(
        WartenderBeleg beleg,
        PositionsKorrekturAktion aktion,
        string anfang,
        string layout)
    {
        // Rejects the request when no company is found for the receipt or its template database
        // file is missing on disk, before any store is opened.
        var betrieb = FindeBetrieb(beleg);
        if (betrieb == null || !File.Exists(betrieb.TemplateDbDatei))
            return "Keine Layouts gefunden.";
        // The line start becomes the rule's match key, so it needs at least four letters. For
        // example, "12 %" has no letters and is refused, while "Fracht" has six and is accepted.
        if (string.IsNullOrWhiteSpace(anfang)
            || anfang.Count(char.IsLetter) < 4)
            return "Der Zeilenanfang ist zu kurz für eine Regel.";

        // An empty layout argument falls back to the template that the current view of this
        // receipt was built from.
        var name = string.IsNullOrEmpty(layout) ? Erzeuge(beleg).Vorlage : layout;
        using var store = betrieb.OeffneVorlagen();
        var vorlage = store.Lade(name);
        if (vorlage == null) return $"Layout „{name}“ gibt es nicht.";
        // Read-only layouts come from a newer program version and must not be overwritten here, so
        // the save is never attempted.
        if (vorlage.NurLesbar)
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft "
                 + "bereits eine neuere Version. Bitte diesen PC aktualisieren – "
                 + "sonst lassen sich neuere Layouts hier nur lesen.";
        // Only two correction kinds have their own rule action. Every other
        // PositionsKorrekturAktion value, not just one named value, turns the line into a
        // surcharge.
        var regelAktion = aktion switch
        {
            PositionsKorrekturAktion.LangtextNachOben =>
                PositionsRegelAktion.ZurPositionDarueber,
            PositionsKorrekturAktion.KeinePosition =>
                PositionsRegelAktion.ZeileUeberspringen,
            _ => PositionsRegelAktion.ZeileAlsZuschlag,
        };
        // A rule with exactly the same start and action already exists, so it counts as success
        // and is not stored twice; one of these actions with the same start takes the new one.
        var vorhanden = vorlage.PositionsRegeln.FirstOrDefault(r => r.Beginnt == anfang && r.Aktion
            is PositionsRegelAktion.ZurPositionDarueber or PositionsRegelAktion.ZeileUeberspringen or PositionsRegelAktion.ZeileAlsZuschlag);
        // Comparing through the null-conditional is false when nothing is found, so a missing rule
        // falls through to the add branch.
        if (vorhanden?.Aktion == regelAktion)
            return null;                 // schon da – nichts zu tun
        if (vorhanden != null)
            vorhanden.Aktion = regelAktion;
        else
            vorlage.PositionsRegeln.Add(new PositionsRegel { Beginnt = anfang, Aktion = regelAktion });
        // The rule is saved with a readable description of the change; a store that refuses the
        // save (a newer version holds the layout) is not reported as success.
        if (!store.Speichere(vorlage,
            $"Positionsregel: Zeilen mit „{anfang}“ → "
            + PositionsAktionText(aktion), false))
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft "
                 + "bereits eine neuere Version. Bitte diesen PC aktualisieren – "
                 + "sonst lassen sich neuere Layouts hier nur lesen.";
        // The using scope ties the following log entry to the receipt's profile.
        using var _ = Protokoll.FuerProfil(beleg.ProfilName);
        Protokoll.Info($"Vorlage '{name}': Positionsregel "
                     + $"„{anfang}“ → {aktion} übernommen.");
        return null;
    }

    /// <summary>Nimmt die Aktionen (Entfernen, Einziehen, Heben) zurück, die
    /// für die Position mit dieser Nummer gespeichert sind.</summary>
    public void NimmPositionsAktionZurueck(WartenderBeleg beleg, int nummer)
    {
        // The view is rebuilt first because the number refers to the displayed numbering, which
        // can differ from the stored ids.
        var ansicht = Erzeuge(beleg);
        var position = PositionNr(ansicht, nummer);
        if (position == null) return;
        // Only remove, fold-in and lift actions are dropped. Value corrections for the same
        // position stay, and so do changes recorded under an earlier id that GiltFuer maps to this
        // position.
        BelegKorrekturen.EntfernePositionsAenderungen(beleg.PdfPfad, a =>
            IstAktion(a) && GiltFuer(ansicht, a, position));
    }

    /// <summary>Korrigiert Bezeichnung, Langtext, Menge und Betrag einer
    /// Position – nur für diesen Beleg. Null, wenn es geklappt hat, sonst
    /// der Grund.</summary>
    public string SetzePositionsWerte(WartenderBeleg beleg, int nummer,
        string bezeichnung, string beschreibung, string menge, string betrag)
    {
        var ansicht = Erzeuge(beleg);
        var position = PositionNr(ansicht, nummer);
        if (position == null) return $"Position {nummer} gibt es nicht.";

        // Both numbers are parsed before any field is written, so an unreadable amount leaves even
        // a changed name or quantity unstored.
        decimal? neueMenge = null;
        decimal? neuerBetrag = null;
        if (!string.IsNullOrWhiteSpace(menge))
        {
            if (!RechnungsExtraktor.TryParseDezimal(menge, out var gelesen))
                return $"„{menge}“ ist keine Zahl.";
            neueMenge = gelesen;
        }
        if (!string.IsNullOrWhiteSpace(betrag))
        {
            if (!RechnungsExtraktor.TryParseDezimal(betrag, out var gelesen))
                return $"„{betrag}“ ist kein Betrag.";
            neuerBetrag = gelesen;
        }

        // A blank name is treated as "no change", so this method cannot clear a name.
        var text = bezeichnung?.Trim() ?? string.Empty;
        var langtext = beschreibung?.Trim() ?? string.Empty;
        if (text.Length > 0 && text != position.Bezeichnung)
            SetzePositionsFeld(beleg, position, "Bezeichnung", text);
        // Here an empty long text is a real change when the position had one. It is stored as the
        // marker text "(kein Langtext)" instead of an empty value.
        if (langtext != (position.Beschreibung ?? string.Empty).Trim())
            SetzePositionsFeld(beleg, position, "Beschreibung",
                langtext.Length == 0 ? "(kein Langtext)" : langtext);
        // A field is logged only when its value differs. Retyping the current quantity therefore
        // adds nothing to the log.
        if (neueMenge is { } mengeWert && mengeWert != position.Menge)
            SetzePositionsFeld(beleg, position, "Menge",
                WieGedruckt(ansicht, mengeWert).ToString(CultureInfo.InvariantCulture));
        // The amount is compared against the total rounded to two places with Math.Round's default
        // banker's rounding. A total of 19.995 rounds to 20.00, so an input that parses to 20.00
        // counts as unchanged.
        if (neuerBetrag is { } betragWert
            && betragWert != Math.Round(position.Gesamt, 2))
            SetzePositionsFeld(beleg, position, "Betrag",
                WieGedruckt(ansicht, betragWert).ToString(CultureInfo.InvariantCulture));

        // The log entry is written even when no field differed and nothing was stored.
        using var _ = Protokoll.FuerProfil(beleg.ProfilName);
        Protokoll.Info($"Prueffenster: Position {nummer} manuell korrigiert "
                     + $"(nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null;
    }

    /// <summary>Nimmt die manuell korrigierten Werte der Position mit dieser
    /// Nummer zurück.</summary>
    public void NimmPositionsWerteZurueck(WartenderBeleg beleg, int nummer)
    {
        var ansicht = Erzeuge(beleg);
        var position = PositionNr(ansicht, nummer);
        if (position == null) return;
        // This is the counterpart of NimmPositionsAktionZurueck. Only SetzeWert entries for the
        // position are removed, and its actions remain.
        BelegKorrekturen.EntfernePositionsAenderungen(beleg.PdfPfad, a =>
            a.Operation == PositionsOperation.SetzeWert
            && GiltFuer(ansicht, a, position));
    }

    /// <summary>
    /// Decides whether a logged change belongs to a position, even when the change was recorded
    /// under an id the view now knows by another name.
    /// </summary>
    private static bool GiltFuer(PruefAnsicht ansicht,
        PositionsAenderung a, PruefPosition position)
    {
        // A direct id match is enough. Otherwise the view's Kennungen must resolve the change's
        // id, and that resolved value must equal the position's id.
        if (a.Id == position.Id) return true;
        if (ansicht.Kennungen == null || ansicht.Kennungen.Finde(a.Id) == null)
            return false;
        return ansicht.Kennungen.Finde(a.Id) == position.Id;
    }

    /// <summary>
    /// Lists the removed positions from the change set as numbered corrections, ordered by number.
    /// Ids for which NummerVon gives zero or less are left out.
    /// </summary>
    private static System.Collections.Generic.List<PositionsKorrektur>
        AltAktionen(PositionsAnwendung anwendung, PositionsKennungen kennungen,
            System.Collections.Generic.IReadOnlyList<PruefPosition> positionen)
        => anwendung.Entfernt
            .Select(e => (n: kennungen.NummerVon(e.Key), a: e.Value))
            .Where(e => e.n > 0)
            .OrderBy(e => e.n)
            .Select(e => new PositionsKorrektur(e.n, e.a)).ToList();

    /// <summary>
    /// Folds the SetzeWert entries of the log into one value record per position number. For each
    /// field it uses the entry JuengsteKorrektur picks from that group, and a text field with no
    /// entry becomes an empty string.
    /// </summary>
    private static System.Collections.Generic.List<PositionsWerte>
        AltWerte(System.Collections.Generic.IReadOnlyList<PositionsAenderung> protokoll,
            PositionsKennungen kennungen)
        => protokoll
            .Where(a => a.Operation == PositionsOperation.SetzeWert
                && kennungen.NummerVon(a.Id) > 0)
            .GroupBy(a => kennungen.NummerVon(a.Id))
            .OrderBy(g => g.Key)
            .Select(g => new PositionsWerte(g.Key,
                JuengsteKorrektur(g, "Bezeichnung")?.Wert ?? string.Empty,
                JuengsteKorrektur(g, "Beschreibung")?.Wert ?? string.Empty,
                KorrekturWert(JuengsteKorrektur(g, "Menge")), KorrekturWert(JuengsteKorrektur(g, "Betrag"))))
            .ToList();

    /// <summary>Gelesene Positionen ohne die ersetzten; geteilte Positionen
    /// und solche, in die Text eingezogen wurde, übernehmen die neuen
    /// Werte.</summary>
    private static List<PruefPosition> NachStruktur(
        List<PruefPosition> positionen, PositionsAnwendung anwendung)
    {
        // Ids of positions that were split; these take every value from their recomputed line.
        var geteilt = anwendung.Angewendet
            .Where(a => a.Operation == PositionsOperation.Teile)
            .Select(a => a.Id)
            .ToHashSet();
        // Targets of fold-in changes, i.e. positions that received another line as long text;
        // these take only the new description.
        var mitText = anwendung.Angewendet
            .Where(a => a.Operation == PositionsOperation.AlsLangtext && a.Zu != null)
            .Select(a => a.Zu)
            .ToHashSet();
        return positionen
            .Where(p => !anwendung.Ersetzt.Contains(p.Id))
            .Select(p =>
            {
                // Positions with no recomputed line pass through unchanged. A split position that
                // also received text takes the full split values, because that check comes first.
                if (!anwendung.Linien.TryGetValue(p.Id, out var linie)) return p;
                if (geteilt.Contains(p.Id))
                    return p with
                    {
                        Bezeichnung = linie.Bezeichnung,
                        Beschreibung = linie.Beschreibung,
                        Menge = linie.Menge,
                        Gesamt = linie.PositionsNetto,
                        Einzelpreis = linie.Einzelpreis,
                    };
                return mitText.Contains(p.Id)
                    ? p with { Beschreibung = linie.Beschreibung }
                    : p;
            })
            .ToList();
    }

    /// <summary>Von Hand hinzugefügte Positionen, hinter den gelesenen
    /// weitergezählt.</summary>
    private static List<PruefPosition> NeuePositionen(
        PositionsAnwendung anwendung, int anzahlGelesen,
        IReadOnlyList<PositionsAenderung> protokoll)
    {
        // Collects new positions in log order. The list doubles as the duplicate check and as the
        // counter for numbering.
        var neu = new List<PruefPosition>();
        foreach (var id in anwendung.NeueIds)
        {
            // Ids without a line, merged into another, or already added, are skipped.
            if (!anwendung.Linien.TryGetValue(id, out var linie)
                || anwendung.Ersetzt.Contains(id) || neu.Any(p => p.Id == id))
                continue;
            // The LegeAn entry supplies the marked area on the page. A marking is built only when
            // page, width and height are all positive, so an entry without a drawn box leaves the
            // position unmarked.
            var eintrag = protokoll.FirstOrDefault(a =>
                a.Operation == PositionsOperation.LegeAn && a.Id == id);
            Markierung[] markierungen = eintrag != null && eintrag.Seite > 0
                    && eintrag.Breite > 0 && eintrag.Hoehe > 0
                ? new[] { new Markierung(eintrag.Seite, eintrag.X, eintrag.Y,
                    eintrag.Breite, eintrag.Hoehe) }
                : null;
            // Numbers continue after the read positions: with 5 read, the first accepted new one
            // is 6 and the next is 7. Skipped ids use up no number.
            neu.Add(new PruefPosition(
                anzahlGelesen + neu.Count + 1,
                linie.ArtikelNummer,
                linie.Bezeichnung,
                linie.Beschreibung,
                linie.Menge,
                linie.PositionsNetto,
                markierungen?[0],
                markierungen,
                Merkmale(linie),
                string.IsNullOrWhiteSpace(linie.Einheit) ? "Stk" : linie.Einheit.Trim(),
                linie.Steuersatz,
                id,
                PositionsHerkunft.Neu,
                linie.Einzelpreis,
                RabattVon(linie, null),
                eintrag?.Gedruckt ?? string.Empty,
                linie.Steuerkategorie,
                1m));
        }
        return neu;
    }

    /// <summary>Ordnet die Positionen nach der Reihenfolge aus dem Protokoll;
    /// Positionen ohne Platz darin bekommen einen Rang nach ihrer Herkunft.</summary>
    private static System.Collections.Generic.List<PruefPosition> OrdneNachProtokoll(
        System.Collections.Generic.List<PruefPosition> positionen,
        PositionsAnwendung anwendung,
        System.Collections.Generic.IReadOnlyList<PositionsAenderung> protokoll)
    {
        // Positions named in the logged order get their index there as their rank: 0, 1, 2 and so
        // on.
        var schluessel = new System.Collections.Generic.Dictionary<string, double>();
        for (int i = 0; i < anwendung.Reihenfolge.Count; i++)
            schluessel[anwendung.Reihenfolge[i]] = i;
        // Positions missing from the logged order keep their original index, so their relative
        // order can be preserved.
        var offen = new System.Collections.Generic.List<(PruefPosition p, int i)>();
        for (int i = 0; i < positionen.Count; i++)
            if (!schluessel.ContainsKey(positionen[i].Id)) offen.Add((positionen[i], i));
        int zaehler = 0;
        foreach (var (p, i) in offen)
        {
            // An unplaced position first tries RangAusProtokoll, which also sees the ranks
            // assigned so far. Without a result, a new position goes after all ordered ones and a
            // read one before them. The small increment keeps these ranks distinct and in their
            // original order. For example, with order [A,B,C], a new position first in the open
            // list gets 3.0001, and a read one second in the list gets -0.9998.
            schluessel[p.Id] = (RangAusProtokoll(p, i, positionen, protokoll, schluessel)
                    ?? (p.Herkunft == PositionsHerkunft.Neu
                        ? anwendung.Reihenfolge.Count : -1))
                + 0.0001 * ++zaehler;
        }

        // A position without a key falls back to its list index, and equal ranks are settled by
        // the original index.
        double Rang((PruefPosition p, int i) t)
            => schluessel.TryGetValue(t.p.Id, out var r) ? r : t.i;
        var ergebnis = positionen
            .Select((p, i) => (p, i))
            .OrderBy(Rang)
            .ThenBy(t => t.i)
            .Select(t => t.p)
            .ToList();
        return ergebnis;
    }

    /// <summary>Position mit dieser Nummer.</summary>
    private static PruefPosition PositionNr(PruefAnsicht ansicht, int nummer)
        => ansicht.Positionen.FirstOrDefault(p => p.Nummer == nummer);

    /// <summary>Position mit dieser Kennung, sonst null.</summary>
    private static PruefPosition PositionMitId(PruefAnsicht ansicht, string id)
        => string.IsNullOrEmpty(id) ? null
            : ansicht.Positionen.FirstOrDefault(p => p.Id == id);

    private string IdVon(WartenderBeleg beleg, int nummer)
        => PositionNr(Erzeuge(beleg), nummer)?.Id;

    /// <summary>Entfernen, Einziehen oder Heben einer Position.</summary>
    private static bool IstAktion(PositionsAenderung a)
        => a.Operation == PositionsOperation.Loesche
            || a.Operation == PositionsOperation.AlsLangtext
            || a.Operation == PositionsOperation.AlsZuschlag;

    /// <summary>Anzeigename einer Position, mit gekürzter Bezeichnung, wenn
    /// es eine gibt.</summary>
    private static string AnzeigeVon(PruefPosition p)
        => string.IsNullOrWhiteSpace(p.Bezeichnung)
            ? $"Position {p.Nummer}"
            : $"Position {p.Nummer} („{Kuerze(p.Bezeichnung)}“)";

    /// <summary>
    /// Stores one structural or value change in the receipt's log, first filling in missing ids.
    /// Returns null on success, or a reason when the target position does not exist.
    /// </summary>
    public string WendePositionsAenderung(WartenderBeleg beleg,
        PositionsAenderung aenderung)
    {
        var ansicht = Erzeuge(beleg);
        var protokoll0 = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad);
        // New positions and merges create a position that does not exist yet, so they get a fresh
        // id from the stored log.
        if (aenderung.Operation == PositionsOperation.LegeAn
            && string.IsNullOrEmpty(aenderung.Id))
            aenderung = aenderung with { Id =
                PositionsAenderungen.NeueId(protokoll0) };
        // The second half of a split needs its own id. The pending change is appended before
        // asking so that the generator also takes this change into account.
        if (aenderung.Operation == PositionsOperation.Teile
            && string.IsNullOrEmpty(aenderung.Id2))
            aenderung = aenderung with { Id2 =
                PositionsAenderungen.NeueId(protokoll0.Append(aenderung)) };
        if (aenderung.Operation == PositionsOperation.FuehreZusammen
            && string.IsNullOrEmpty(aenderung.Id))
            aenderung = aenderung with { Id =
                PositionsAenderungen.NeueId(protokoll0) };
        // All other operations must name a position that exists in the current view; LegeAn and
        // FuehreZusammen are exempt.
        if (aenderung.Operation != PositionsOperation.LegeAn
            && aenderung.Operation != PositionsOperation.FuehreZusammen
            && ansicht.Positionen.All(p => p.Id != aenderung.Id))
            return "Diese Position gibt es nicht.";
        // Pro Position und Feld zählt nur die jüngste Werte-Änderung; die
        // Aktionen einer Position ersetzen einander.
        System.Func<PositionsAenderung, bool> passt = aenderung.Operation switch
        {
            PositionsOperation.SetzeWert => a => a.Operation == PositionsOperation.SetzeWert
                && a.Id == aenderung.Id && a.Feld == aenderung.Feld,
            var o when o == PositionsOperation.Loesche
                || o == PositionsOperation.AlsLangtext
                || o == PositionsOperation.AlsZuschlag => a => IstAktion(a)
                && a.Id == aenderung.Id,
            _ => (Func<PositionsAenderung, bool>)null,
        };
        // The matcher selects earlier entries to be superseded by this one. For operations other
        // than value edits and actions it is null.
        var gespeichert = BelegKorrekturen.FuegePositionsAenderungHinzu(
            beleg.PdfPfad, aenderung, passt);
        using var _ = Protokoll.FuerProfil(beleg.ProfilName);
        Protokoll.Info($"Prüffenster: Positions-Änderung "
                     + $"{gespeichert.Operation} ({gespeichert.Id}) gespeichert "
                     + $"(nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null;
    }

    /// <summary>Teilt die Position mit dieser Kennung nach Menge, Betrag
    /// oder Zeile. Null, wenn es geklappt hat, sonst der Grund.</summary>
    public string TeilePosition(WartenderBeleg beleg, string id,
        PositionsTeilung art, string wert)
    {
        // Looks the position up by id in a freshly built view. A stale id gives the "no longer
        // there" message before anything is written.
        if (PositionMitId(Erzeuge(beleg), id) is not { } position)
            return PositionNichtMehrDa;
        var fehler = WendePositionsAenderung(beleg, new PositionsAenderung
        {
            Operation = PositionsOperation.Teile,
            Id = id,
            Art = art switch
            {
                PositionsTeilung.NachMenge => "Menge",
                PositionsTeilung.NachBetrag => "Betrag",
                _ => "Zeile",
            },
            Parameter = wert,
            Anzeige = AnzeigeVon(position),
        });
        // Whether a split can be applied is only known after storing it, so the view is rebuilt
        // and checked for an orphan notice.
        if (fehler != null) return fehler;
        // Ließ sich die Teilung nicht anwenden, steht sie als verwaist in den
        // Änderungen – dann wird sie wieder entfernt.
        var protokoll = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad);
        // The stored change is taken to be the last log entry, and its Nr links it to the orphan
        // notice.
        var gespeichert = protokoll[^1];
        var verwaisteTeilung = Erzeuge(beleg).Aenderungen.FirstOrDefault(a =>
            a.Art == AenderungsArt.PositionsVerwaist && a.Nr == gespeichert.Nr);
        if (verwaisteTeilung != null)
        {
            // Every log entry with that Nr is removed, undoing the failed split.
            BelegKorrekturen.EntfernePositionsAenderungen(beleg.PdfPfad,
                a => a.Nr == gespeichert.Nr);
            // The reason is the notice text after its last ": ". If the text has no ": ",
            // LastIndexOf gives -1 and the text is cut from its second character.
            return "Nicht geteilt: "
                + verwaisteTeilung.Text[(verwaisteTeilung.Text.LastIndexOf(": ",
                    StringComparison.Ordinal) + 2)..] + ".";
        }
        return null;
    }

    /// <summary>Führt zwei Positionen zu einer zusammen.</summary>
    public string FuehrePositionenZusammen(WartenderBeleg beleg,
        string id, string naechsteId)
    {
        // Both positions are resolved in one view. A missing first or second id gives the same
        // message.
        var ansicht = Erzeuge(beleg);
        if (PositionMitId(ansicht, id) is not { } oben
            || PositionMitId(ansicht, naechsteId) is not { } unten)
            return PositionNichtMehrDa;
        // Positionen mit verschiedenen Steuersätzen lassen sich nicht
        // zusammenführen.
        if (!GleicheSteuer(oben, unten)) return VerschiedeneSteuernText;
        // The merge names both ids in Ids and leaves Id empty, so WendePositionsAenderung assigns
        // a fresh id for the merged position.
        return WendePositionsAenderung(beleg, new PositionsAenderung
        {
            Operation = PositionsOperation.FuehreZusammen,
            Ids = new System.Collections.Generic.List<string> { id, naechsteId },
            Anzeige = AnzeigeVon(oben),
        });
    }
}
