using System.Globalization;
using System.Text.Json;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    // ══ Korrekturstand: Zurücknehmen und Wiederholen im Prüffenster ═══════════════════════

    /// <summary>
    /// Der Stand aller Korrekturen dieses Belegs: je Feldkorrektur und je Positionsänderung ein
    /// Eintrag, Positionsänderungen mit den Kennungen, die sie anlegen und auf die sie verweisen.
    /// </summary>
    public BelegStand? KorrekturStand(WartenderBeleg beleg)
    {
        var eintraege = new List<StandEintrag>();
        foreach (var k in BelegKorrekturen.Lade(beleg.PdfPfad))
            eintraege.Add(new StandEintrag(FeldSchluessel + k.Feld, JsonSerializer.Serialize(k)) { Text = k.Feld });
        foreach (var a in BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad))
        {
            // Only a newly created line produces an id; every other change refers to existing ones.
            string[] erzeugt = a.Operation == PositionsOperation.LegeAn ? [a.Id] : [];
            var verweist = new[] { a.Id, a.Nach, a.Zu, a.Id2 }.Concat(a.Ids ?? [])
                .Where(id => !string.IsNullOrEmpty(id) && !erzeugt.Contains(id)).Select(id => id!).Distinct().ToList();
            eintraege.Add(new StandEintrag(PositionSchluessel + a.Nr, JsonSerializer.Serialize(a))
            {
                Text = a.Anzeige ?? a.Operation.ToString(), Erzeugt = erzeugt, Verweist = verweist,
            });
        }
        return new BelegStand(eintraege);
    }

    /// <summary>Schreibt einen Korrekturstand zurück: Feldkorrekturen und Positionsänderungen des Belegs.</summary>
    public void SetzeKorrekturStand(WartenderBeleg beleg, BelegStand stand)
    {
        ArgumentNullException.ThrowIfNull(stand);
        var felder = stand.Eintraege.Where(e => e.Schluessel.StartsWith(FeldSchluessel, StringComparison.Ordinal))
            .Select(e => JsonSerializer.Deserialize<FeldKorrektur>(e.Inhalt)).OfType<FeldKorrektur>().ToList();
        var positionen = stand.Eintraege.Where(e => e.Schluessel.StartsWith(PositionSchluessel, StringComparison.Ordinal))
            .Select(e => JsonSerializer.Deserialize<PositionsAenderung>(e.Inhalt)).OfType<PositionsAenderung>().ToList();
        BelegKorrekturen.SetzeAlle(beleg.PdfPfad, felder);
        BelegKorrekturen.SetzePositionsAenderungen(beleg.PdfPfad, positionen);
    }

    // ══ Übergangene Zeilen und Zeilen ohne Betrag ══════════════════════════════════════════

    /// <summary>
    /// Die Position, zu der eine übergangene Zeile als Langtext käme: die davor (hinter der sie
    /// eingefügt würde) oder die danach; <c>null</c>, wo es keine gibt.
    /// </summary>
    public static PruefPosition? ZielDerUebergangenen(PruefAnsicht ansicht, UebergangeneZeile zeile, bool darunter)
    {
        ArgumentNullException.ThrowIfNull(ansicht);
        ArgumentNullException.ThrowIfNull(zeile);
        int davor = zeile.NachId.Length == 0 ? -1 : ansicht.Positionen.ToList().FindIndex(p => p.Id == zeile.NachId);
        int ziel = darunter ? davor + 1 : davor;
        return ziel >= 0 && ziel < ansicht.Positionen.Count ? ansicht.Positionen[ziel] : null;
    }

    /// <summary>Hängt eine übergangene Zeile als Langtext an die Position darüber oder darunter – nur für diesen Beleg.</summary>
    public string? NimmUebergangeneZurPosition(WartenderBeleg beleg, int seite, double y, bool darunter)
    {
        var ansicht = Erzeuge(beleg);
        var zeile = ansicht.UebergangeneZeilen.FirstOrDefault(z => z.Rahmen.Seite == seite && Math.Abs(z.Rahmen.Y - y) <= 1);
        if (zeile is null)
            return "Diese Zeile steht nicht mehr zur Übernahme bereit - der Beleg wurde neu gelesen.";
        if (ZielDerUebergangenen(ansicht, zeile, darunter) is not { } position)
            return darunter ? "Darunter steht keine Position." : "Darüber steht keine Position.";
        // The line's text is added to the long text of the target, above or below what is there.
        var langtext = string.IsNullOrWhiteSpace(position.Beschreibung) ? zeile.Text
            : darunter ? zeile.Text + "\n" + position.Beschreibung : position.Beschreibung + "\n" + zeile.Text;
        SetzePositionsFeld(beleg, position, "Beschreibung", langtext);
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Prüffenster: Zeile „{Kuerze(zeile.Bezeichnung)}“ zur Position {position.Nummer} genommen (nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null;
    }

    /// <summary>
    /// Legt eine übergangene Zeile als Position hinter der Position an, nach der sie steht –
    /// mit ihrer Stelle, damit sie nicht noch einmal angeboten wird.
    /// </summary>
    private static void LegeUebergangeneAn(WartenderBeleg beleg, PruefAnsicht ansicht, UebergangeneZeile zeile, bool nurDieserBeleg)
    {
        var werte = new Dictionary<string, string> { ["Bezeichnung"] = zeile.Bezeichnung };
        if (!string.IsNullOrWhiteSpace(zeile.Langtext)) werte["Beschreibung"] = zeile.Langtext;
        if (!string.IsNullOrWhiteSpace(zeile.Einheit)) werte["Einheit"] = zeile.Einheit;
        if (zeile.Menge is { } menge) werte["Menge"] = WieGedruckt(ansicht, menge).ToString(CultureInfo.InvariantCulture);
        var neueId = PositionsAenderungen.NeueId(BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad));
        BelegKorrekturen.FuegePositionsAenderungHinzu(beleg.PdfPfad, new PositionsAenderung
        {
            Operation = PositionsOperation.LegeAn,
            Id = neueId,
            Nach = zeile.NachId.Length == 0 ? null : zeile.NachId,
            Werte = werte,
            Seite = zeile.Rahmen.Seite, X = zeile.Rahmen.X, Y = zeile.Rahmen.Y,
            Breite = zeile.Rahmen.Breite, Hoehe = zeile.Rahmen.Hoehe,
            Gedruckt = zeile.Nummer,
            Anzeige = nurDieserBeleg ? "Zeile ohne Betrag" : "Zeile ohne Betrag (Layout)",
        });
    }

    /// <summary>
    /// Zählt, wie oft in diesem Layout Zeilen ohne Betrag von Hand übernommen wurden; ab dem
    /// zweiten Mal der Hinweis, die Regel fürs Layout zu merken.
    /// </summary>
    private string? ZaehleBetraglosUebernahme(WartenderBeleg beleg, string vorlage)
    {
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || string.IsNullOrEmpty(vorlage) || !File.Exists(betrieb.TemplateDbDatei))
            return null;
        using var store = betrieb.OeffneVorlagen();
        var anzahl = store.ZaehleKorrektur(vorlage, BetraglosZaehlFeld, BetraglosZaehlFeld);
        return anzahl < 2 ? null
            : $"Zeilen ohne Betrag jetzt {anzahl}-mal von Hand übernommen. {MitHakenText}";
    }

    // ══ Zeilenregeln: eine Tabellenzeile nach ihrem Anfang behandeln ═════════════════════════

    /// <summary>
    /// Die Zeilenregel, die sich für die Tabellenzeile an dieser Stelle anbietet: eine Zeile ohne
    /// Betrag wird übersprungen, eine mit Betrag wird Zuschlag, mit Minus Rabatt. <c>null</c>,
    /// wo keine ungelesene Zeile steht.
    /// </summary>
    public ZeilenRegelAngebot? ZeilenRegelFuer(WartenderBeleg beleg, int seite, double y)
    {
        var zeilen = LeseZeilen(beleg.PdfPfad);
        int index = TabellenAnpassung.ZeileBei(zeilen, seite, y);
        if (index < 0)
            return null;
        var zeile = zeilen[index];
        var vorlage = LadeVorlageWieGelesen(beleg).Vorlage;
        // Line rules act inside the position table only; a line the layout already reads as a
        // position needs no rule.
        if (vorlage is not null && (TabellenAnpassung.Bereich(zeilen, vorlage) is not { } bereich
                || index <= bereich.Item1 || index >= bereich.Item2
                || Gelesen(new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage), zeile)))
            return null;
        var anfang = ZeilenAnfang(zeile);
        if (anfang.Length == 0)
            return null;
        var betrag = zeile.Select(w => w.Text.Trim()).LastOrDefault(t => Betragswort.IsMatch(t));
        var aktion = betrag is null ? PositionsRegelAktion.ZeileUeberspringen
            : betrag.StartsWith('-') || betrag.EndsWith('-') ? PositionsRegelAktion.ZeileAlsRabatt
            : PositionsRegelAktion.ZeileAlsZuschlag;
        return new ZeilenRegelAngebot(aktion, $"Zeilen mit „{anfang}“: {ZeilenRegelText(aktion)}", ZeilenText(zeile));
    }

    /// <summary>Merkt die angebotene Zeilenregel im Layout – nach der Probe an früheren Belegen.</summary>
    public VorlagenAenderung MerkeZeilenRegel(WartenderBeleg beleg, int seite, double y)
        => ZeilenRegel(beleg, seite, y, amBeleg: false);

    /// <summary>Dieselbe Zeilenregel nur für diesen Beleg.</summary>
    public VorlagenAenderung ZeilenRegelAmBeleg(WartenderBeleg beleg, int seite, double y)
        => ZeilenRegel(beleg, seite, y, amBeleg: true);

    private VorlagenAenderung ZeilenRegel(WartenderBeleg beleg, int seite, double y, bool amBeleg)
    {
        if (ZeilenRegelFuer(beleg, seite, y) is not { } angebot)
            return VorlagenAenderung.Fehlschlag("Dort steht keine Tabellenzeile, die das Layout übergeht.");
        var zeilen = LeseZeilen(beleg.PdfPfad);
        var anfang = ZeilenAnfang(zeilen[TabellenAnpassung.ZeileBei(zeilen, seite, y)]);
        var regel = new BelegRegel
        {
            Art = BelegRegelArt.Zeilenregel,
            Text = angebot.Text,
            Zeilenregel = new PositionsRegel { Beginnt = anfang, Aktion = angebot.Aktion },
        };
        return Wirke(beleg, amBeleg, regel, (vorlage, _) =>
        {
            if (vorlage.PositionsRegeln.Any(r => r.Beginnt == anfang && r.Aktion == angebot.Aktion))
                return $"Zeilen mit „{anfang}“ merkt sich das Layout schon.";
            BelegRegeln.WendeAn(vorlage, regel);
            return null;
        }, Streng(regel));
    }

    /// <summary>Der Anfang einer Zeile, nach dem eine Zeilenregel sie wiedererkennt: das erste Wort mit Buchstaben.</summary>
    private static string ZeilenAnfang(List<TextWort> zeile)
        => zeile.Select(w => w.Text.Trim()).FirstOrDefault(t => t.Any(char.IsLetter)) ?? string.Empty;

    /// <summary>
    /// Die Tabellenzeilen mit einem Betrag, die weder als Position noch als Summe gelesen wurden,
    /// je mit der Zeilenregel, die sich für sie anbietet.
    /// </summary>
    public IReadOnlyList<FehlendeZeile> FehlendeBetragszeilen(WartenderBeleg beleg)
    {
        var ansicht = Erzeuge(beleg);
        var vorlage = ansicht.Ergebnis?.VerwendetesTemplate;
        var zeilen = LeseZeilen(beleg.PdfPfad);
        if (vorlage is null || vorlage.KopfIstPositionsPraefix || TabellenAnpassung.Bereich(zeilen, vorlage) is not { } bereich)
            return [];
        var (start, ende) = bereich;
        var markiert = ansicht.Positionen.Where(p => p.Herkunft != PositionsHerkunft.Ersatz).SelectMany(p => p.Stellen).ToList();
        var fehlend = new List<FehlendeZeile>();
        for (int i = start + 1; i < ende && i < zeilen.Count; i++)
        {
            var zeile = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            var betrag = zeile.Select(w => w.Text.Trim()).LastOrDefault(t => Betragswort.IsMatch(t));
            if (betrag is null || !RechnungsExtraktor.TryParseDezimal(betrag.Trim('€', '-'), out var wert))
                continue;
            double mitte = zeile.Average(w => w.Y + w.Hoehe / 2);
            int seite = zeile[0].Seite;
            // The same rows NichtGeleseneBetragszeilen counts: not covered by a position, not a
            // payment or total line.
            if (markiert.Any(s => s.Seite == seite && mitte >= s.Y - 1 && mitte <= s.Y + s.Hoehe + 1)) continue;
            string text = ZeilenText(zeile);
            if (ZahlungsstandErkenner.IstZahlungszeile(text) || IstSummenBeschriftung(text)) continue;
            fehlend.Add(new FehlendeZeile(text, wert, Umfasse(seite, zeile))
            {
                Angebot = ZeilenRegelFuer(beleg, seite, zeile[0].Y),
            });
        }
        return fehlend;
    }

    /// <summary>Lässt die Vorauszahlung mit dieser Nummer (ab 1) für diesen Beleg weg.</summary>
    public string WaehleVorauszahlungAb(WartenderBeleg beleg, int nummer)
    {
        var rechnung = Erzeuge(beleg).Ergebnis?.Rechnung;
        if (rechnung is null || nummer < 1 || nummer > rechnung.Vorauszahlungen.Count)
            return $"Vorauszahlung {nummer} gibt es nicht.";
        var vorauszahlung = rechnung.Vorauszahlungen[nummer - 1];
        BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur(BelegKorrekturen.KeinAbschlagFeld(vorauszahlung), "weg", 0, 0, 0));
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Prüffenster: Vorauszahlung {vorauszahlung.Betrag.ToString("N2", De)} € weggelassen (nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null!;
    }

    // ══ Summenzeilen einer Art zuordnen ════════════════════════════════════════════════════

    /// <summary>Ordnet die Summenzeile an der Stelle im Layout einer Art zu (Teil des Nettos, der Steuer oder weglassen).</summary>
    public VorlagenAenderung OrdneSummenzeileZu(WartenderBeleg beleg, int seite, double y, SummenzeilenArt art)
        => SummenzeileZuordnen(beleg, seite, y, art, amBeleg: false);

    /// <summary>Dieselbe Zuordnung nur für diesen Beleg.</summary>
    public VorlagenAenderung SummenzeileZuordnenAmBeleg(WartenderBeleg beleg, int seite, double y, SummenzeilenArt art)
        => SummenzeileZuordnen(beleg, seite, y, art, amBeleg: true);

    private VorlagenAenderung SummenzeileZuordnen(WartenderBeleg beleg, int seite, double y, SummenzeilenArt art, bool amBeleg)
    {
        var zeilen = LeseZeilen(beleg.PdfPfad);
        int index = TabellenAnpassung.ZeileBei(zeilen, seite, y);
        if (index < 0 || LayoutRegeln.Summenzeile(zeilen[index]) is not { } ermittelt)
            return VorlagenAenderung.Fehlschlag("Dort steht keine Zeile mit Beschriftung und Betrag – bitte die Zeile im Summenbereich wählen.");
        var zuordnung = new SummenzeilenZuordnung { Beschriftung = ermittelt.Beschriftung, Art = art };
        var was = art switch
        {
            SummenzeilenArt.TeilNetto => "als Teil des Nettos",
            SummenzeilenArt.TeilSteuer => "als Teil der Umsatzsteuer",
            _ => "nicht beachten",
        };
        var regel = new BelegRegel
        {
            Art = BelegRegelArt.SummenzeilenZuordnung,
            Text = $"Zeilen „{ermittelt.Beschriftung}“ im Summenbereich {was}",
            Zuordnung = zuordnung,
        };
        return Wirke(beleg, amBeleg, regel, (vorlage, _) =>
        {
            if (vorlage.SummenzeilenZuordnungen?.Any(z => z.Beschriftung == zuordnung.Beschriftung && z.Art == art) == true)
                return $"Zeilen „{zuordnung.Beschriftung}“ merkt sich das Layout schon.";
            BelegRegeln.WendeAn(vorlage, regel);
            return SummenTor(new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage)) is { } tor
                ? $"Mit „{zuordnung.Beschriftung}“ {was}: {tor} – nicht gemerkt."
                : null;
        }, Streng(regel));
    }

    // ══ Eine Position mit Werten anlegen ═══════════════════════════════════════════════════

    /// <summary>
    /// Legt hinter der Position <paramref name="nummer"/> (0 = am Anfang) eine Position mit den
    /// gegebenen Werten an – als Rabatt/Zuschlag, wenn die Art es sagt; nur für diesen Beleg.
    /// </summary>
    public string? LegePositionMitWerten(WartenderBeleg beleg, int nummer, NeuePositionArt art,
        IReadOnlyDictionary<string, string> felder, Markierung? fundstelle = null, string? gedruckt = null)
    {
        ArgumentNullException.ThrowIfNull(felder);
        string? nach = null;
        if (nummer > 0 && (nach = IdVon(beleg, nummer)) is null)
            return $"Position {nummer} gibt es nicht.";
        var neueId = PositionsAenderungen.NeueId(BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad));
        var anzeige = art == NeuePositionArt.Zuschlag ? "Rabatt/Zuschlag"
            : felder.TryGetValue("Bezeichnung", out var bezeichnung) && bezeichnung.Length > 0 ? Kuerze(bezeichnung) : "Neue Position";
        BelegKorrekturen.FuegePositionsAenderungHinzu(beleg.PdfPfad, new PositionsAenderung
        {
            Operation = PositionsOperation.LegeAn,
            Id = neueId,
            Nach = nach,
            Werte = felder.ToDictionary(f => f.Key, f => f.Value),
            Anzeige = anzeige,
            Seite = fundstelle?.Seite ?? 0, X = fundstelle?.X ?? 0, Y = fundstelle?.Y ?? 0,
            Breite = fundstelle?.Breite ?? 0, Hoehe = fundstelle?.Hoehe ?? 0,
            Gedruckt = gedruckt,
        });
        // As in LegePositionAn, a discount or surcharge is a new line followed by its conversion.
        if (art == NeuePositionArt.Zuschlag)
            BelegKorrekturen.FuegePositionsAenderungHinzu(beleg.PdfPfad, new PositionsAenderung
            {
                Operation = PositionsOperation.AlsZuschlag, Id = neueId, Anzeige = anzeige,
            });
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Prüffenster: {anzeige} angelegt (nur {Path.GetFileName(beleg.PdfPfad)}).");
        return null;
    }

    // ══ Layout-Versionen ═══════════════════════════════════════════════════════════════════

    /// <summary>Die neueste gespeicherte Version des Layouts; <c>null</c> ohne Layout oder Version.</summary>
    public int? LayoutVersion(WartenderBeleg beleg, string layout)
    {
        var betrieb = FindeBetrieb(beleg);
        if (betrieb is null || !File.Exists(betrieb.TemplateDbDatei)) return null;
        using var store = betrieb.OeffneVorlagen();
        var versionen = store.LadeVersionen(layout);
        return versionen.Count == 0 ? null : versionen.Max(v => v.Version);
    }

    /// <summary>
    /// Setzt das Layout auf eine Version zurück. Hat es inzwischen ein anderer PC weiter geändert
    /// (neueste Version ist nicht <paramref name="erwartet"/>), bleibt es, wie es ist.
    /// Liefert den Fehler oder die Version danach.
    /// </summary>
    public (string?, int?) SetzeLayoutZurueck(WartenderBeleg beleg, string layout, int version, int? erwartet)
    {
        if (erwartet is not null && LayoutVersion(beleg, layout) is { } jetzt && jetzt != erwartet)
            return ($"Das Layout „{layout}“ wurde inzwischen geändert (Version {jetzt}) – es bleibt, wie es ist.", null);
        var fehler = NimmZurueck(beleg, new VorlagenAenderung(null, string.Empty, layout, version, [], []));
        return fehler is null ? (null, LayoutVersion(beleg, layout)) : (fehler, null);
    }
}
