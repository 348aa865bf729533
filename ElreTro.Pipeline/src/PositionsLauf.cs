/*
 * Applies a log of position corrections to a parsed invoice in two passes over the same shared
 * state. WendeWerte applies value changes addressed by "o:" ids to the lines as read and
 * recomputes their net amounts. WendeStruktur then replays the whole log in order against a
 * working list of entries, skipping the value changes already marked done. _verwaist collects
 * rejected changes from both passes. SetzeFeld fills the per-line flag sets, and Berechne and
 * PreisZumBetrag read them to decide whether the price or the net amount is derived.
 */
using System.Globalization;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Pipeline;

// Wendet das Positions-Protokoll auf eine geparste Rechnung an.
public sealed class PositionsLauf
{
    /// <summary>
    /// Mutated in place: both Rechnung.Positionen and PositionsZeilen are rewritten by
    /// WendeStruktur.
    /// </summary>
    private readonly VerarbeitungsErgebnis _ergebnis;
    private readonly IReadOnlyList<PositionsAenderung> _protokoll;
    /// <summary>
    /// Both counts are taken before any change; WendeStruktur removes PositionsZeilen rows only
    /// while they were as many as the positions read.
    /// </summary>
    private readonly int _anzahlGelesen;
    private readonly int _anzahlZeilen;
    /// <summary>
    /// Shared by both passes; WendeStruktur returns a copy, so its result holds the rejections from
    /// WendeWerte as well.
    /// </summary>
    private readonly List<VerwaisteAenderung> _verwaist = new();
    /// <summary>
    /// Lets WendeStruktur skip value changes that WendeWerte already applied or rejected, so none
    /// is applied or reported twice.
    /// </summary>
    private readonly HashSet<PositionsAenderung> _werteErledigt = new();
    /// <summary>
    /// Lines whose unit price was set while no amount was logged for the same line; Berechne
    /// recomputes their net from quantity and price.
    /// </summary>
    private readonly HashSet<InvoiceLine> _preisGesetzt = new();
    /// <summary>
    /// Discount in percent, 0 to 100, per line; Berechne applies it.
    /// </summary>
    private readonly Dictionary<InvoiceLine, decimal> _rabatt = new();
    /// <summary>
    /// Lines whose amount was set while the price still matched the old net; PreisZumBetrag then
    /// takes the price from the new amount.
    /// </summary>
    private readonly HashSet<InvoiceLine> _betragOhneRabatt = new();
    /// <summary>
    /// Never cleared, so a manual price keeps blocking price derivation in both passes.
    /// </summary>
    private readonly HashSet<InvoiceLine> _preisVonHand = new();

    public PositionsLauf(VerarbeitungsErgebnis ergebnis, IReadOnlyList<PositionsAenderung> protokoll)
    {
        _ergebnis = ergebnis;
        _protokoll = protokoll;
        // Kennungen.Ids runs parallel to Rechnung.Positionen at this point; both passes index them
        // together.
        Kennungen = PositionsKennungen.Lese(ergebnis);
        _anzahlGelesen = ergebnis.Rechnung.Positionen.Count;
        _anzahlZeilen = ergebnis.PositionsZeilen.Count;
    }

    public PositionsKennungen Kennungen { get; }

    // Setzt die Werte der Zeilen-Kennungen, bevor die Liste selbst verändert wird.
    public void WendeWerte()
    {
        // Only "o:" ids are handled here; Kennungen.Finde maps such a log id to the id of a
        // current line, or returns null when that line is gone.
        foreach (var aenderung in _protokoll.Where(a => a.Operation == PositionsOperation.SetzeWert
            && a.Id.StartsWith("o:", StringComparison.Ordinal)))
        {
            var id = Kennungen.Finde(aenderung.Id);
            if (id == null)
            {
                _verwaist.Add(new VerwaisteAenderung(aenderung, "Zeile nicht mehr gefunden"));
                // Marked done even when orphaned, so WendeStruktur does not report the same change
                // a second time.
                _werteErledigt.Add(aenderung);
                continue;
            }
            // The index of the found id in Ids is the index of its line in Positionen, because
            // both lists are still in read order.
            var linie = _ergebnis.Rechnung.Positionen[Kennungen.Ids.ToList().IndexOf(id)];
            // hatBetrag makes a price edit leave the net alone when the log also sets an amount
            // for this line, wherever that entry stands in the log.
            var fehler = SetzeFeld(linie, aenderung, hatBetrag: HatBetrag(id));
            if (fehler != null)
                _verwaist.Add(new VerwaisteAenderung(aenderung, fehler));
            _werteErledigt.Add(aenderung);
        }

        // In this pass "alt:" ids are always treated as orphaned.
        foreach (var aenderung in _protokoll.Where(a => a.Operation == PositionsOperation.SetzeWert
            && a.Id.StartsWith("alt:", StringComparison.Ordinal)))
        {
            _verwaist.Add(new VerwaisteAenderung(aenderung, "Zeile nicht mehr gefunden"));
            _werteErledigt.Add(aenderung);
        }

        // Nets are recomputed only after all value edits, so the order of quantity, price and
        // discount entries in the log does not change the result.
        for (int i = 0; i < _ergebnis.Rechnung.Positionen.Count; i++)
            Berechne(Kennungen.Ids[i], _ergebnis.Rechnung.Positionen[i]);

        // After the derivation, the flags of all current lines are dropped so WendeStruktur's
        // Berechne and PreisZumBetrag act only on edits made in that pass.
        PreisZumBetrag();
        _betragOhneRabatt.RemoveWhere(l => _ergebnis.Rechnung.Positionen.Contains(l));
        _preisGesetzt.RemoveWhere(l => _ergebnis.Rechnung.Positionen.Contains(l));
        foreach (var linie in _ergebnis.Rechnung.Positionen)
            _rabatt.Remove(linie);
    }

    // Passt den Einzelpreis an einen gesetzten Betrag ohne Rabatt an.
    private void PreisZumBetrag()
    {
        foreach (var linie in _betragOhneRabatt)
        {
            // Skips lines with no quantity, a zero net, a manual price or a discount, where a
            // price cannot or must not be taken from the amount.
            if (linie.Menge == 0 || linie.GelesenesNetto == 0 || _preisVonHand.Contains(linie) || _rabatt.ContainsKey(linie))
                continue;
            linie.Einzelpreis = linie.NettoEinzelpreis;
        }
    }

    private void Berechne(string id, InvoiceLine linie)
    {
        // Only lines with a set price or a discount are recomputed; any other line keeps the net
        // that was read.
        if (!_preisGesetzt.Contains(linie) && !_rabatt.ContainsKey(linie)) return;
        // An amount set explicitly in the log wins over the computed one.
        if (HatBetrag(id)) return;
        var rabatt = _rabatt.TryGetValue(linie, out var r) ? r : 0m;
        // Example: Menge 2, Einzelpreis 12.345, Rabatt 10 gives 24.69 × 0.9 = 22.221, rounded to
        // 22.22.
        linie.GelesenesNetto = Math.Round(linie.Menge * linie.Einzelpreis * (1 - rabatt / 100), 2, MidpointRounding.AwayFromZero);
        linie.BetragIstNull = linie.GelesenesNetto == 0;
    }

    /// <summary>
    /// True when any amount change in the whole log targets this id, either directly or through a
    /// log id that Kennungen.Finde resolves to it.
    /// </summary>
    private bool HatBetrag(string id) =>
        _protokoll.Any(x => x.Operation == PositionsOperation.SetzeWert && x.Feld == "Betrag"
            && (x.Id == id || Kennungen.Finde(x.Id) == id));

    /// <summary>
    /// Same lookup for the tax rate; a surcharge keeps its own rate only when one was set
    /// explicitly.
    /// </summary>
    private bool HatSatz(string id) =>
        _protokoll.Any(x => x.Operation == PositionsOperation.SetzeWert && x.Feld == "Steuersatz"
            && (x.Id == id || Kennungen.Finde(x.Id) == id));

    // Die Struktur-Korrekturen - Anlegen, Löschen, Langtext, Zuschlag, Teilen,
    // Zusammenführen und Verschieben - laufen alle gegen die Positionen.
    public PositionsAnwendung WendeStruktur()
    {
        // Original holds the read index, so ersetzt can tell an unchanged original row from new or
        // renamed entries.
        var rechnung = _ergebnis.Rechnung;
        var arbeit = rechnung.Positionen
            .Select((linie, i) => new Eintrag { Id = Kennungen.Ids[i], Linie = linie, Original = i })
            .ToList();

        var geaendert = new List<PositionsAenderung>();
        // Removed ids with the kind of removal; used below to drop PositionsZeilen rows and
        // returned to the caller.
        var entfernt = new Dictionary<string, PositionsKorrekturAktion>();
        var neuAngelegt = new List<string>();      // in der Reihenfolge der Protokoll-Zeilen
        var angelegt = new HashSet<string>();      // `n<N>` aus der Protokoll-Datei
        var zusammengeführt = new HashSet<string>(); // Zeilen, die in einer Zusammenführung aufgehen
        // Keeps every id ever seen, including removed and newly created ones, mapped to its line.
        var linien = arbeit.ToDictionary(e => e.Id, e => e.Linie);

        var zuschlagAnkündigungen = new List<(Eintrag eintrag, PositionsAenderung aenderung)>();
        // Set by inserts, splits, merges and moves; only then are positions renumbered.
        var hatBetrag = false;

        // Looks the id up in the working list first, then through Kennungen.Finde; an entry
        // already removed from the list yields null.
        Eintrag? EintragNach(string? id)
        {
            if (id == null) return null;
            var gesucht = arbeit.FirstOrDefault(e => e.Id == id);
            if (gesucht != null) return gesucht;
            var kennungDerZeile = Kennungen.Finde(id);
            return kennungDerZeile == null ? null : arbeit.FirstOrDefault(e => e.Id == kennungDerZeile);
        }

        // For "o:" and "alt:" ids, tells a line that was removed earlier in the log apart from one
        // that cannot be found at all.
        string VerwaistenGrund(string? id)
        {
            if (id == null) return "keine Position angegeben";
            return id.StartsWith("o:", StringComparison.Ordinal) || id.StartsWith("alt:", StringComparison.Ordinal)
                ? (Kennungen.Finde(id) != null ? "Position ist nicht mehr da" : "Zeile nicht mehr gefunden")
                : "Position ist nicht mehr da";
        }

        // True only for an entry still carrying its read id at its read slot whose line
        // ExtraktionsErgebnisBuilder.IstErsatzposition accepts.
        bool ersetzt(Eintrag e)
            => e.Original >= 0
                && e.Id == Kennungen.Ids[e.Original]
                && ElreTro.Extraction.ExtraktionsErgebnisBuilder.IstErsatzposition(e.Linie);

        // Entries are replayed in log order, so each one sees the working list as left by the
        // earlier ones.
        foreach (var a in _protokoll)
        {
            void Verworfen(string grund)
                => _verwaist.Add(new VerwaisteAenderung(a, grund));

            if (a.Operation == PositionsOperation.SetzeWert)
            {
                // Value changes not done by WendeWerte, such as those on lines created earlier in
                // the log, are applied here.
                if (_werteErledigt.Contains(a))
                    continue;
                var setzteZeile = EintragNach(a.Id);
                if (setzteZeile == null)
                {
                    Verworfen(VerwaistenGrund(a.Id));
                    continue;
                }
                var grund = SetzeFeld(setzteZeile.Linie, a, HatBetrag(setzteZeile.Id));
                if (grund != null)
                    Verworfen(grund);
                else
                    geaendert.Add(a);
                continue;
            }

            if (a.Operation == PositionsOperation.LegeAn)
            {
                // Eine neue Position kommt hinter die angegebene, ohne Angabe an den Anfang.
                int index = 0;
                // Without Nach the new line goes to index 0; otherwise it goes right after the
                // found entry.
                if (a.Nach != null)
                {
                    var nachZeile = EintragNach(a.Nach);
                    if (nachZeile == null)
                    {
                        Verworfen("Position davor: " + VerwaistenGrund(a.Nach));
                        continue;
                    }
                    index = arbeit.IndexOf(nachZeile) + 1;
                }

                var lücke = new InvoiceLine { Menge = 1m, Einheit = "Stk" };
                // The tax rate is copied from the entry before it, else from the first entry, and
                // is 19 only when the list is empty.
                lücke.Steuersatz = index > 0 ? arbeit[index - 1].Linie.Steuersatz
                    : arbeit.FirstOrDefault()?.Linie.Steuersatz ?? 19m;

                string? grund = null;
                foreach (var (feld, wert) in a.Werte ?? new Dictionary<string, string>())
                {
                    // Each given value goes through SetzeFeld as its own field change; the first
                    // failure rejects the whole insert and the line is never added.
                    grund = SetzeFeld(lücke, a with { Feld = feld, Wert = wert }, a.Werte?.ContainsKey("Betrag") ?? false);
                    if (grund != null) break;
                }

                if (grund != null)
                    Verworfen(grund);
                else
                {
                    arbeit.Insert(index, new Eintrag { Id = a.Id, Linie = lücke });
                    linien[a.Id] = lücke;
                    neuAngelegt.Add(a.Id);
                    // angelegt holds only LegeAn ids; it decides below whether an entry that
                    // IstErsatzposition accepts is dropped.
                    angelegt.Add(a.Id);
                    geaendert.Add(a);
                    hatBetrag = true;
                }
                continue;
            }

            if (a.Operation == PositionsOperation.Loesche)
            {
                var loescheZeile = EintragNach(a.Id);
                if (loescheZeile == null)
                    Verworfen(VerwaistenGrund(a.Id));
                else
                {
                    arbeit.Remove(loescheZeile);
                    entfernt[loescheZeile.Id] = PositionsKorrekturAktion.KeinePosition;
                    geaendert.Add(a);
                }
                continue;
            }

            // Position zum Langtext der Position darüber oder darunter machen.
            if (a.Operation == PositionsOperation.AlsLangtext)
            {
                var langText = EintragNach(a.Id);
                if (langText == null)
                {
                    Verworfen(VerwaistenGrund(a.Id));
                    continue;
                }
                // With Art "Vorn" the text goes in front of the target's description; otherwise it
                // is appended after it.
                bool vorn = a.Art == "Vorn";
                var wort = vorn ? "darunter" : "darüber";
                if (a.Zu == null)
                {
                    Verworfen("Es gibt keine Position " + wort);
                    continue;
                }
                var ziel = EintragNach(a.Zu);
                // A target that resolves to the line itself is rejected like a missing one.
                if (ziel == null || ziel == langText)
                {
                    Verworfen("Position " + wort + ": " + VerwaistenGrund(a.Zu));
                    continue;
                }
                // Der Text wird an die Beschreibung der Zielposition gehängt.
                var text = string.Join(" ", new[] { langText.Linie.Bezeichnung, langText.Linie.Beschreibung }
                    .Where(t => !string.IsNullOrWhiteSpace(t)));
                // The line's amount is not carried over, so a nonzero amount only leads to a
                // warning.
                if (langText.Linie.GelesenesNetto != 0)
                    Protokoll.Warnung($"Positions-Korrektur: {a.Anzeige ?? langText.Id} hat einen Betrag " +
                        $"({langText.Linie.GelesenesNetto:N2} €) und wird trotzdem zur Position {wort} gezogen - Summen prüfen.");
                if (string.IsNullOrWhiteSpace(ziel.Linie.Beschreibung))
                    ziel.Linie.Beschreibung = text;
                else if (!string.IsNullOrWhiteSpace(text))
                    ziel.Linie.Beschreibung = vorn
                        ? text + Environment.NewLine + ziel.Linie.Beschreibung
                        : ziel.Linie.Beschreibung + Environment.NewLine + text;
                arbeit.Remove(langText);
                entfernt[langText.Id] = vorn
                    ? PositionsKorrekturAktion.LangtextNachOben
                    : PositionsKorrekturAktion.LangtextNachUnten;
                geaendert.Add(a);
                continue;
            }

            if (a.Operation == PositionsOperation.AlsZuschlag)
            {
                var zuschlagZeile = EintragNach(a.Id);
                if (zuschlagZeile == null)
                {
                    Verworfen(VerwaistenGrund(a.Id));
                    continue;
                }
                // Surcharges from lines created in the log are deferred until after Berechne, so
                // their amount includes the computed net.
                if (a.Id.StartsWith('n'))
                {
                    // Eine angelegte Position wird erst nach der Berechnung zum Zuschlag.
                    zuschlagAnkündigungen.Add((zuschlagZeile, a));
                    continue;
                }
                rechnung.Zuschlaege.Add(new Zuschlag
                {
                    Bezeichnung = string.IsNullOrWhiteSpace(zuschlagZeile.Linie.Bezeichnung) ? "Zuschlag" : zuschlagZeile.Linie.Bezeichnung,
                    Betrag = zuschlagZeile.Linie.PositionsNetto,
                    Steuersatz = arbeit.Count > 0 && !HatSatz(zuschlagZeile.Id) ? arbeit[0].Linie.Steuersatz : zuschlagZeile.Linie.Steuersatz
                });
                arbeit.Remove(zuschlagZeile);
                entfernt[zuschlagZeile.Id] = PositionsKorrekturAktion.Zuschlag;
                geaendert.Add(a);
                continue;
            }

            if (a.Operation == PositionsOperation.Teile)
            {
                var teileQuelle = EintragNach(a.Id);
                if (teileQuelle == null)
                {
                    Verworfen(VerwaistenGrund(a.Id));
                    continue;
                }
                // The id for the second part must be given and must not already be used in the
                // working list.
                if (string.IsNullOrEmpty(a.Id2) || arbeit.Any(e => e.Id == a.Id2))
                {
                    Verworfen("Kennung der zweiten Position fehlt");
                    continue;
                }
                var teile = teilen(teileQuelle.Linie, a, out var fehler);
                if (teile == null)
                {
                    Verworfen(fehler!);
                    continue;
                }

                // The split-off part is inserted right after its source.
                arbeit.Insert(arbeit.IndexOf(teileQuelle) + 1, new Eintrag { Id = a.Id2!, Linie = teile });
                linien[a.Id2!] = teile;
                neuAngelegt.Add(a.Id2!);
                geaendert.Add(a);
                hatBetrag = true;
                continue;
            }

            if (a.Operation == PositionsOperation.FuehreZusammen)
            {
                var zusammenTeile = (a.Ids ?? new List<string>()).Select(EintragNach).ToList();
                // Needs at least two distinct, existing entries; duplicates are reported with the
                // "nicht mehr da" text.
                if (zusammenTeile.Count < 2 || zusammenTeile.Any(q => q == null)
                    || zusammenTeile.Distinct().Count() != zusammenTeile.Count)
                {
                    Verworfen(zusammenTeile.Count < 2 ? "Mindestens zwei Positionen nötig" : "Eine der Positionen ist nicht mehr da");
                    continue;
                }
                var erste = zusammenTeile[0]!;
                var rest = zusammenTeile.Skip(1).ToList();
                // The first entry keeps its description, and each further entry adds its
                // Bezeichnung and Beschreibung; blank parts are dropped.
                var ids = new[] { erste.Linie.Beschreibung }.Concat(rest.SelectMany(q => new[] { q!.Linie.Bezeichnung, q.Linie.Beschreibung }))
                    .Where(t => !string.IsNullOrWhiteSpace(t));
                var betrag = erste.Linie.PositionsNetto + rest.Sum(q => q!.Linie.PositionsNetto);
                // Example: nets 10, 0 and 5 set 15; nets 10 and 0 leave the first net unchanged.
                bool einBetrag = rest.Any(q => q!.Linie.PositionsNetto != 0);

                erste.Linie.Beschreibung = string.Join(Environment.NewLine, ids);
                if (einBetrag)
                    erste.Linie.GelesenesNetto = betrag;
                foreach (var ursprungszeile in zusammenTeile) zusammengeführt.Add(ursprungszeile!.Id);
                foreach (var entfernte in rest)
                    arbeit.Remove(entfernte!);
                // The surviving entry takes the merge's id; all original ids, its own included, go
                // into zusammengeführt.
                erste.Id = a.Id;
                linien[a.Id] = erste.Linie;
                neuAngelegt.Add(a.Id);
                geaendert.Add(a);
                hatBetrag = true;
                continue;
            }

            if (a.Operation == PositionsOperation.Verschiebe)
            {
                var verschoben = EintragNach(a.Id);
                if (verschoben == null)
                {
                    Verworfen(VerwaistenGrund(a.Id));
                    continue;
                }
                int oben = 0;
                if (a.Nach != null)
                {
                    var nach = EintragNach(a.Nach);
                    if (nach == null || nach == verschoben)
                    {
                        Verworfen("Position davor: " + VerwaistenGrund(a.Nach));
                        continue;
                    }
                    // The moved entry is removed before the target index is read, so the index
                    // counts the list without it; without Nach it goes to the top.
                    arbeit.Remove(verschoben);
                    oben = arbeit.IndexOf(nach) + 1;
                }
                else
                    arbeit.Remove(verschoben);
                arbeit.Insert(oben, verschoben);
                geaendert.Add(a);
                hatBetrag = true;
            }
        }

        // Recomputes every remaining entry plus the deferred surcharge entries, whose flags were
        // set in this pass.
        foreach (var z in arbeit.Concat(zuschlagAnkündigungen.Select(x => x.eintrag)))
            Berechne(z.Id, z.Linie);

        // Angelegte Positionen, die Zuschlag werden sollen, werden es erst nach der Berechnung.
        foreach (var (eintrag, aenderung) in zuschlagAnkündigungen)
        {
            // A later log entry may have deleted or merged the line that was meant to become a
            // surcharge.
            if (!arbeit.Contains(eintrag))
            {
                _verwaist.Add(new VerwaisteAenderung(aenderung, "Position ist nicht mehr da"));
                continue;
            }
            rechnung.Zuschlaege.Add(new Zuschlag
            {
                Bezeichnung = string.IsNullOrWhiteSpace(eintrag.Linie.Bezeichnung) ? "Zuschlag" : eintrag.Linie.Bezeichnung,
                Betrag = eintrag.Linie.PositionsNetto,
                Steuersatz = arbeit.Count > 0 && !HatSatz(eintrag.Id) ? arbeit[0].Linie.Steuersatz : eintrag.Linie.Steuersatz
            });
            arbeit.Remove(eintrag);
            entfernt[eintrag.Id] = PositionsKorrekturAktion.Zuschlag;
            geaendert.Add(aenderung);
        }

        PreisZumBetrag();

        // Kommt eine angelegte Position hinzu, entfällt die Ersatzposition.
        if (arbeit.Any(e => angelegt.Contains(e.Id)) && arbeit.FirstOrDefault(ersetzt) is { } überflüssig)
        {
            arbeit.Remove(überflüssig);
            entfernt[überflüssig.Id] = PositionsKorrekturAktion.KeinePosition;
        }

        rechnung.Positionen.Clear();
        rechnung.Positionen.AddRange(arbeit.Select(e => e.Linie));
        if (hatBetrag)
        {
            // Die Nummer ist die Stelle in der Reihenfolge.
            for (int i = 0; i < rechnung.Positionen.Count; i++)
                rechnung.Positionen[i].Position = (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        // NummerVon yields 1-based numbers; those up to 0 are skipped, and descending order keeps
        // indices valid, e.g. numbers 5 and 2 remove index 4, then index 1.
        if (_anzahlZeilen == _anzahlGelesen)
            foreach (var nummer in entfernt.Keys.Select(Kennungen.NummerVon)
                .Where(n => n > 0).Select(n => n - 1).OrderByDescending(n => n))
            {
                if (nummer < _ergebnis.PositionsZeilen.Count)
                    _ergebnis.PositionsZeilen.RemoveAt(nummer);
            }

        return new PositionsAnwendung(geaendert,
            _verwaist.ToList(),
            arbeit.Select(e => e.Id).ToList(),
            entfernt, neuAngelegt, zusammengeführt, linien);
    }

    // Setzt ein Feld einer Position; gibt den Grund zurück, wenn das nicht geht.
    private string? SetzeFeld(InvoiceLine linie, PositionsAenderung a, bool hatBetrag)
    {
        // Returns null on success; a failed number parse leaves the switch and yields the "keine
        // Zahl" text.
        var wert = a.Wert ?? string.Empty;
        switch (a.Feld)
        {
            case "Bezeichnung": linie.Bezeichnung = wert; return null;
            // "(kein Langtext)" clears the description; any other text replaces it.
            case "Beschreibung": linie.Beschreibung = wert == "(kein Langtext)" ? string.Empty : wert; return null;
            case "ArtikelNummer": linie.ArtikelNummer = wert; return null;
            case "Nummer": linie.GedruckteNummer = wert.Trim(); return null;
            case "Einheit": linie.Einheit = string.IsNullOrWhiteSpace(wert) ? "Stk" : wert.Trim(); return null;
            case "Menge":
                if (Zahl(wert, out var menge)) { linie.Menge = menge; return null; }
                break;
            case "Einzelpreis":
                // A manual price cancels a pending price derivation and asks for a recomputed net
                // only when no amount is logged for the line.
                if (Zahl(wert, out var preis)) { linie.Einzelpreis = preis; _preisVonHand.Add(linie); _betragOhneRabatt.Remove(linie); if (!hatBetrag) _preisGesetzt.Add(linie); return null; }
                break;
            case "Steuersatz":
                if (Zahl(wert, out var satz)) { linie.Steuersatz = satz; return null; }
                break;
            case "Steuerkategorie":
                if (wert.Length == 0) { linie.Steuerkategorie = null; return null; }
                // Enum.TryParse also accepts numbers, so IsDefined rejects numeric values outside
                // the enum; any category other than Standard forces a rate of 0.
                if (Enum.TryParse(wert, out Steuerkategorie kat) && Enum.IsDefined(kat))
                {
                    linie.Steuerkategorie = kat;
                    if (kat != Steuerkategorie.Standard) linie.Steuersatz = 0m;
                    return null;
                }
                return "„" + wert + "“ ist keine Steuerart";
            case "Rabatt":
                // Bounds are inclusive; the discount is only stored here and takes effect in
                // Berechne.
                if (Zahl(wert, out var r) && r >= 0 && r <= 100)
                {
                    _rabatt[linie] = r;
                    return null;
                }
                return "„" + wert + "“ ist kein Rabatt zwischen 0 und 100 %";
            case "Betrag":
                if (!Zahl(wert, out var betrag)) break;
                // Checked against the net before the new amount is written. Example: Menge 2,
                // Einzelpreis 5, net 10, new Betrag 12 marks the line, so PreisZumBetrag later
                // takes its price from NettoEinzelpreis.
                if (!_preisVonHand.Contains(linie) && (linie.Einzelpreis == 0
                    || Math.Abs(Math.Round(linie.Menge * linie.Einzelpreis, 2, MidpointRounding.AwayFromZero)
                        - linie.PositionsNetto) <= 0.01m))
                    _betragOhneRabatt.Add(linie);
                linie.GelesenesNetto = betrag;
                linie.BetragIstNull = betrag == 0;
                return null;
            default:
                return "Feld „" + a.Feld + "“ gibt es nicht";
        }
        return "„" + wert + "“ ist keine Zahl";
    }

    /// <summary>
    /// Both CRLF and LF line ends split the description into lines.
    /// </summary>
    private static readonly string[] Zeilenumbrueche = { "\r\n", "\n" };

    private static InvoiceLine? teilen(InvoiceLine erste, PositionsAenderung a, out string? fehler)
    {
        fehler = null;
        // A missing or invalid Parameter leaves 0, which each kind of split below rejects.
        decimal.TryParse(a.Parameter, NumberStyles.Number, CultureInfo.InvariantCulture, out var abstand);
        // The copy takes the line's attributes but no description and no quantity or net; each
        // kind of split sets those itself.
        var zweite = new InvoiceLine
        {
            Bezeichnung = erste.Bezeichnung,
            ArtikelNummer = erste.ArtikelNummer,
            Beschreibung = string.Empty,
            Einheit = erste.Einheit,
            Einzelpreis = erste.Einzelpreis,
            Steuersatz = erste.Steuersatz,
            BetragIstNull = erste.BetragIstNull,
            Gtin = erste.Gtin,
            Warentarifnummer = erste.Warentarifnummer,
            Ursprungsland = erste.Ursprungsland
        };
        switch (a.Art)
        {
            case "Menge":
                // Example: Menge 3, net 10.00, Parameter 1 gives the first part 1 unit at 3.33 and
                // the second 2 units at 6.67, so the sum stays exact.
                if (abstand <= 0 || abstand >= erste.Menge)
                {
                    fehler = "Die Menge der ersten Position muss zwischen 0 und der Gesamtmenge liegen";
                    return null;
                }
                var vollstaendig = erste.PositionsNetto;
                var anteil = Math.Round(vollstaendig * abstand / erste.Menge, 2, MidpointRounding.AwayFromZero);
                zweite.Menge = erste.Menge - abstand;
                zweite.GelesenesNetto = vollstaendig - anteil;
                zweite.Beschreibung = erste.Beschreibung;
                erste.Menge = abstand;
                erste.GelesenesNetto = anteil;
                break;
            case "Betrag":
                var gesamt = erste.PositionsNetto;
                // The first amount must be nonzero, have the total's sign and be smaller in size
                // than the total; both parts then become one unit priced at their amount.
                if (abstand == 0 || abstand == gesamt || Math.Sign(abstand) != Math.Sign(gesamt) || Math.Abs(abstand) > Math.Abs(gesamt))
                {
                    fehler = "Der Betrag der ersten Position muss zwischen 0 und dem Gesamtbetrag liegen";
                    return null;
                }
                zweite.Menge = 1m;
                zweite.Einzelpreis = gesamt - abstand;
                zweite.GelesenesNetto = gesamt - abstand;
                zweite.Beschreibung = erste.Beschreibung;
                erste.Menge = 1m;
                erste.Einzelpreis = abstand;
                erste.GelesenesNetto = abstand;
                break;
            case "Zeile":
                var zeilen = erste.Beschreibung.Split(Zeilenumbrueche, StringSplitOptions.None);
                // Parameter is the 1-based description line that becomes the new Bezeichnung,
                // truncated to an integer.
                int nach = (int)abstand;
                if (nach < 1 || nach > zeilen.Length || string.IsNullOrWhiteSpace(erste.Beschreibung))
                {
                    fehler = "Die Position hat diese Langtextzeile nicht";
                    return null;
                }
                // Example: lines A, B, C with Parameter 2 leave "A" on the first line and give the
                // second Bezeichnung "B" and description "C", with a zero amount.
                zweite.Bezeichnung = zeilen[nach - 1].Trim();
                zweite.ArtikelNummer = string.Empty;
                zweite.Beschreibung = string.Join(Environment.NewLine, zeilen.Skip(nach));
                zweite.Menge = 1m;
                zweite.Einzelpreis = 0m;
                zweite.GelesenesNetto = 0m;
                erste.Beschreibung = string.Join(Environment.NewLine, zeilen.Take(nach - 1));
                break;
            default:
                fehler = "Teilungsart „" + a.Art + "“ gibt es nicht";
                return null;
        }
        return zweite;
    }

    private static bool Zahl(string s, out decimal d)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);

    /// <summary>
    /// Original stays -1 for entries created by the log; Id is a field because merges rename an
    /// entry.
    /// </summary>
    private sealed class Eintrag
    {
        public string Id = string.Empty;
        public InvoiceLine Linie = new InvoiceLine();
        public int Original = -1;
    }
}
