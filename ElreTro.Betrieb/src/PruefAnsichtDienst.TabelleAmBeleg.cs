using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;
using UglyToad.PdfPig;

namespace ElreTro.Betrieb;

/// <summary>
/// Dienst hinter dem Prüffenster: Korrekturen an Tabelle, Spalten und Langtextzeilen – am einzelnen Beleg oder am Layout.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle,
    ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>Marker dafür, dass eine im Prüffenster gezogene Tabelle nur an diesem einen Beleg gilt.</summary>
    internal static readonly string TabelleAmBelegFeld = "TabelleImBeleg";

    /// <summary>Übernimmt die im Prüffenster gezogene Unterschrift als Tabelle dieses einen Belegs.</summary>
    public VorlagenAenderung UebernimmTabelleAmBeleg(WartenderBeleg beleg, TabellenEntwurf entwurf)
    {
        // The PDF lines are read before the layout is loaded. They are passed to the draft and are
        // not read a second time.
        var (regel, vorlage, fehler) = TabellenRegel(beleg, entwurf, LeseZeilen(beleg.PdfPfad));
        if (regel is null || vorlage is null)
            return VorlagenAenderung.Fehlschlag(fehler ?? "Die Tabelle ließ sich nicht übernehmen.");

        var pdf = Path.GetFileName(beleg.PdfPfad);
        // Dieselbe Tabelle, die dieser Beleg schon hat, ist keine Korrektur: Er bliebe korrigiert stehen, das Layout änderte sich nicht – der Beleg wäre für jeden weiteren Lauf aus dem Verkehr gezogen, ohne dass eine neue Tabelle je etwas bewirkt.
        if (BelegRegeln.ImLayout(vorlage, regel))
        {
            // Drops the document's own table marker, so the document falls back to the layout
            // table.
            BelegKorrekturen.Entferne(beleg.PdfPfad, TabelleAmBelegFeld);
            using var protokoll = Protokoll.FuerProfil(beleg.ProfilName);
            Protokoll.Info($"Prüffenster: Tabelle wieder wie im Layout '{vorlage.Name}' (nur {pdf}).");
            return new VorlagenAenderung(null, $"Tabelle wie im Layout „{vorlage.Name}“ – für diesen Beleg gilt keine eigene mehr.", string.Empty, 0, [], []);
        }
        BelegRegeln.Setze(beleg.PdfPfad, regel);

        using var prot = Protokoll.FuerProfil(beleg.ProfilName);
        Protokoll.Info($"Prüffenster: {regel.Text} (nur {pdf}).");
        return new VorlagenAenderung(null, regel.Text + " – gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.", string.Empty, 0, [], []);
    }

    /// <summary>
    /// A correction counts as this document's own table only through the marker field.
    /// </summary>
    internal static bool IstTabelleAmBeleg(FeldKorrektur korrektur) => korrektur.Feld == TabelleAmBelegFeld;

    /// <summary>Stellt die im Prüffenster gezogene Tabelle – mit Spalten- und Zahllage – als Regel für diesen einen Beleg her; das Layout bleibt unberührt.</summary>
    private (BelegRegel? Regel, RechnungTemplate? Vorlage, string? Fehler) TabellenRegel(
        WartenderBeleg beleg, TabellenEntwurf entwurf, IReadOnlyList<List<TextWort>> zeilen)
    {
        var (vorlage, fehler) = LadeVorlage(beleg);
        if (vorlage is null) return (null, null, fehler!);
        // Read-only layouts are returned together with the error, so the caller still has the
        // layout.
        if (vorlage.NurLesbar) return (null, vorlage,
            "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");

        // Gets every rule of this document except table rules.
        var korrigiert = BelegRegeln.Kopie(vorlage);
        // Applies all of this document's rules, including an existing table of its own, so that a
        // new drawing builds on what the review window currently shows. The copy above leaves out
        // table rules and stays the comparison base.
        var mitTabelle = BelegRegeln.Kopie(vorlage);   // bekommt alle Regeln dieses Belegs, auch eine schon vorhandene eigene Tabelle
        foreach (var regel in BelegRegeln.Aus(BelegKorrekturen.Lade(beleg.PdfPfad)))
        {
            // A table rule already stored for this document must not leak into the base, or the
            // new version would be compared against it rather than against the layout.
            if (regel.Art != BelegRegelArt.Tabelle) BelegRegeln.WendeAn(korrigiert, regel);
            BelegRegeln.WendeAn(mitTabelle, regel);
        }
        fehler = WendeAn(mitTabelle, zeilen, entwurf);
        if (fehler is not null) return (null, vorlage, fehler);

        // The version is built from both copies: one with the drawn table applied on top, one with
        // this document's other rules but no table of its own. Its description becomes the rule
        // text.
        var fassung = TabellenFassung.Aus(mitTabelle, korrigiert);
        return (new BelegRegel
        {
            Art = BelegRegelArt.Tabelle,
            Text = fassung.Beschreibung,
            Tabelle = fassung
        }, vorlage, null);
    }

    /// <summary>Hängt das gezogene Muster oder die gezogene Tabelle samt Zahlformat-Vorschlag an die Vorlage. Fehlschlag bei einem unbekannten Zahlformat, statt es stillschweigend wegzuwerfen.</summary>
    private static string? WendeAn(RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, TabellenEntwurf e)
    {
        // A drawn pattern replaces the table path entirely. Number format, gross/net and columns
        // from the same draft are then not applied.
        if (e.Muster is { } m)
        {
            var (position, fehler, _) = PositionsMuster.Lerne(zeilen, m.Seite, m.Oben, m.Unten, m.Links, m.Rechts);
            if (position is null) return fehler;
            vorlage.Musterposition = position;
            return null;
        }
        var fehlerZahl = SetzeZahlformat(vorlage, e);
        if (fehlerZahl is not null) return fehlerZahl;
        return TabellenAnpassung.SetzeEntwurf(vorlage, zeilen, e.KopfSeite, e.Oben, e.EndeSeite, e.Unten,
            e.Spalten?.Select(s => new SpaltenBand { Name = s.Name, Von = s.Von, Bis = s.Bis, Typ = s.Typ, Titel = s.Titel, Steuersatz = s.Steuersatz }).ToList(),
            e.Klick, e.Regel, e.Raender, e.Kanten, e.Fusszeile);
    }

    /// <summary>Setzt das Zahlformat und ob die Preise brutto oder netto stehen; eine leere Angabe nimmt die Einstellung wieder weg.</summary>
    private static string? SetzeZahlformat(RechnungTemplate vorlage, TabellenEntwurf e)
    {
        // Both inputs are checked before anything is written, so an unknown value never leaves the
        // number format half changed.
        if (e.Zahlformat is { Length: > 0 } neu && !Zahlformate.Alle.Contains(neu))
            return $"Unbekanntes Zahlformat „{neu}“.";
        if (e.Preise is { Length: > 0 } p && p is not "brutto" and not "netto")
            return $"Unbekannte Angabe zu den Preisen „{p}“.";
        // null leaves the setting as it is and "" removes it. Any other value is set, e.g.
        // "brutto" sets PreiseBrutto to true, "netto" to false, and "" back to null.
        if (e.Zahlformat is not null) vorlage.Zahlformat = e.Zahlformat.Length == 0 ? null : e.Zahlformat;
        if (e.Preise is not null) vorlage.PreiseBrutto = e.Preise.Length == 0 ? null : e.Preise == "brutto";
        return null;
    }

    /// <summary>trägt im Layout eine Langtextzeilen-Vorschrift ein – je Text einmal</summary>
    public VorlagenAenderung UebernimmLangtextRegel(WartenderBeleg beleg, IReadOnlyList<string> anfaenge) =>
        AendereVorlage(beleg, (vorlage, _) =>
        {
            // Starts are compared trimmed and in lower case, so " Lieferung" and "lieferung" count
            // as one. Starts with fewer than four letters and starts the layout already skips are
            // dropped.
            var verschieden = anfaenge.Select(a => a.Trim().ToLowerInvariant())
                .Where(a => a.Count(char.IsLetter) >= 4 && vorlage.PositionsRegeln.All(r => r.Beginnt != a))
                .Distinct().ToList();   // nie eine leere Anfang-Regel anlegen – sie liefe mit dem nächsten Lauf gegen jede Zeile
            if (verschieden.Count == 0) return "Diese Zeilen werden schon weggelassen.";
            foreach (var text in verschieden) BelegRegeln.WendeAn(vorlage, LangtextRegel(text));
            return null;
        }, anfaenge.Count == 1 ? $"Langtextzeilen „{anfaenge[0]}…“ werden weggelassen" : $"Langtextzeilen „{anfaenge[0]}…“ und {anfaenge.Count - 1} weitere werden weggelassen");

    /// <summary>legt Langtextzeilen-Regeln nur für diesen Beleg fest – je Eintrag einmal; Anfänge, die das Layout schon weglässt, entfallen</summary>
    public VorlagenAenderung LangtextRegelAmBeleg(WartenderBeleg beleg, IReadOnlyList<string> anfaenge)
    {
        var (vorlage, fehler) = LadeVorlageWieGelesen(beleg);
        if (vorlage is null) return VorlagenAenderung.Fehlschlag(fehler!);
        if (vorlage.NurLesbar) return VorlagenAenderung.Fehlschlag(
            "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");

        // Same filter as for the layout rule. Only starts that the layout itself already skips
        // count as done, not those already set on this document.
        var regeln = anfaenge.Select(a => a.Trim().ToLowerInvariant())
            .Where(a => a.Count(char.IsLetter) >= 4 && vorlage.PositionsRegeln.All(r => r.Beginnt != a))
            .Distinct()
            .Select(LangtextRegel).ToList();   // eine leere Anfang-Regel wirkte mit jedem Lauf gegen jede Zeile
        if (regeln.Count == 0) return VorlagenAenderung.Fehlschlag("Diese Zeilen werden schon weggelassen.");
        // Each rule is stored separately on this document. The layout stays unchanged.
        foreach (var r in regeln) BelegRegeln.Setze(beleg.PdfPfad, r);

        // The protocol scope is closed right after the single log line.
        using (var protokoll = Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Prüffenster: {string.Join("; ", regeln.Select(r => r.Text))} (nur {Path.GetFileName(beleg.PdfPfad)}).");
        return new VorlagenAenderung(null, (regeln.Count == 1 ? regeln[0].Text : $"{regeln[0].Text} und {regeln.Count - 1} weitere") + " – gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.", string.Empty, 0, [], []);
    }

    private static BelegRegel LangtextRegel(string anfang) => new()
    {
        Art = BelegRegelArt.Tabelle,
        Text = $"Langtextzeilen „{anfang}…“ weglassen",
        Zeilenregel = new PositionsRegel { Beginnt = anfang, Aktion = PositionsRegelAktion.LangtextZeileWeglassen }
    };

    /// <summary>Setzt den Langtext einer Position nur an diesem Beleg; ein leerer Text wird zu „(kein Langtext)“.</summary>
    public string? SetzeLangtext(WartenderBeleg beleg, int nummer, string langtext)
    {
        // Positions are looked up by number in the freshly produced result. The change itself is
        // stored by the position's Id.
        var position = PositionNr(Erzeuge(beleg), nummer);
        if (position is null) return $"Position {nummer} gibt es nicht.";
        var wert = string.IsNullOrWhiteSpace(langtext) ? "(kein Langtext)" : langtext.Trim();   // leer löschte den Text
        // The predicate replaces an earlier text change of the same position, so repeated edits
        // keep only the latest text.
        BelegKorrekturen.FuegePositionsAenderungHinzu(beleg.PdfPfad, new PositionsAenderung
        {
            Operation = PositionsOperation.SetzeWert, Id = position.Id, Feld = "Beschreibung", Wert = wert,
            Anzeige = AnzeigeVon(position)   // Kurztext für die Anzeige
        }, a => a.Operation == PositionsOperation.SetzeWert && a.Id == position.Id && a.Feld == "Beschreibung");
        using var protokoll = Protokoll.FuerProfil(beleg.ProfilName);
        Protokoll.Info($"Prueffenster: Langtext von Position {nummer} angepasst (nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null;
    }

    public VorlagenAenderung MarkiereTabelle(WartenderBeleg beleg, int kopfSeite, double kopfY, int endeSeite, double endeY) =>
        AendereVorlage(beleg, (vorlage, zeilen) =>
        {
            var von = TabellenAnpassung.ZeileBei(zeilen, kopfSeite, kopfY);
            var bis = TabellenAnpassung.ZeileBei(zeilen, endeSeite, endeY);
            return TabellenAnpassung.MarkiereTabelle(vorlage, zeilen, von, bis);
        }, "Tabelle neu festgelegt");

    public VorlagenAenderung SetzeSpalte(WartenderBeleg beleg, string spalte, int seite, double x, double y) =>
        AendereVorlage(beleg, (vorlage, zeilen) => TabellenAnpassung.SetzeSpalte(vorlage, zeilen, spalte, seite, x, y),
            $"Spalte „{TabellenAnpassung.Anzeige(spalte)}“ neu festgelegt");

    public VorlagenAenderung EntferneSpalte(WartenderBeleg beleg, string spalte) =>
        AendereVorlage(beleg, (vorlage, _) => TabellenAnpassung.EntferneSpalte(vorlage, spalte),
            $"Spalte „{TabellenAnpassung.Anzeige(spalte)}“ entfernt");

    public string? NimmZurueck(WartenderBeleg beleg, VorlagenAenderung aenderung)
    {
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || !File.Exists(betrieb.TemplateDbDatei)) return "Für diesen Beleg gibt es kein Layout.";
        using (var store = betrieb.OeffneVorlagen())
        {
            // If the rollback fails, the store is asked for a reason. Only without one does the
            // generic "no longer exists" message apply.
            if (!store.SetzeZurueck(aenderung.Vorlage, aenderung.VersionVorher))
            {
                var grund = store.ZuruecksetzenGehtNicht(aenderung.Vorlage, aenderung.VersionVorher);
                // Grund zuerst: statt nichts als „gibt es nicht mehr“ zu melden, nenne er, was möglich ist.
                return grund is not null
                    ? grund + "."
                    : $"Version {aenderung.VersionVorher} des Layouts „{aenderung.Vorlage}“ gibt es nicht mehr.";
            }
        }
        // Logged only after a successful rollback. The store is already closed at this point.
        using (var protokoll = Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Vorlage '{aenderung.Vorlage}' auf Version {aenderung.VersionVorher} zurückgesetzt (Prüffenster).");
        return null;
    }

    /// <summary>Name und neueste Version des Layouts, mit dem der Beleg gelesen wurde; ohne Layout null</summary>
    public (string Layout, int Version)? LayoutStand(WartenderBeleg beleg)
    {
        var (vorlage, _) = LadeVorlage(beleg);
        return vorlage is null ? null : LayoutStand(beleg, vorlage.Name);
    }

    /// <summary>Name und neueste Version eines bestimmten Layouts; gibt es noch keine Version, wird der aktuelle Stand einmal gespeichert</summary>
    public (string Layout, int Version)? LayoutStand(WartenderBeleg beleg, string layout)
    {
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || !File.Exists(betrieb.TemplateDbDatei)) return null;
        RechnungTemplate? vorlage;
        using (var store = betrieb.OeffneVorlagen())
            vorlage = store.Lade(layout);
        // A layout that cannot be found also yields null here, the same as having no layout.
        if (vorlage is null || vorlage.NurLesbar) return null;   // Layout aus neuerer Version wird hier nicht gespeichert
        using var template = betrieb.OeffneVorlagen();
        // DefaultIfEmpty makes Max return 0 when no version exists, so 0 always means "no version
        // stored yet".
        int Neueste() => template.LadeVersionen(vorlage.Name).Select(v => v.Version).DefaultIfEmpty().Max();
        int neueste = Neueste();
        // Saves the current state once so the caller has a version number to roll back to.
        // Afterwards it reads again, because only the store knows which number it assigned.
        if (neueste == 0)
        {
            var aktuelle = template.Lade(vorlage.Name);
            if (aktuelle is not null) { template.Speichere(aktuelle, "", false); neueste = Neueste(); }
        }
        // If saving still produced no version, null is returned rather than a version 0 that
        // cannot be restored.
        return neueste == 0 ? null : (vorlage.Name, neueste);
    }

    private (RechnungTemplate? Vorlage, string? Fehler) LadeVorlage(WartenderBeleg beleg)
    {
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || !File.Exists(betrieb.TemplateDbDatei)) return (null, "Für diesen Beleg gibt es kein Layout.");
        // The layout name comes from producing the document again, i.e. the layout it was last
        // read with.
        var name = Erzeuge(beleg).Vorlage;
        if (string.IsNullOrEmpty(name)) return (null, "Der Beleg wurde mit keinem Layout gelesen.");
        using var store = betrieb.OeffneVorlagen();
        var vorlage = store.Lade(name);
        return vorlage is null ? (null, $"Layout „{name}“ gibt es nicht mehr.") : (vorlage, null);
    }

}
