using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>
    /// Substitute positions are left out on both sides. Two readings differ if they have a
    /// different number of real positions, or if any pair differs in amounts, description or
    /// article number. Text is compared only after trimming.
    /// </summary>
    private static bool LiestAnders(PruefAnsicht a, PruefAnsicht b)
    {
        var echteA = a.Positionen.Where(p => p.Herkunft != PositionsHerkunft.Ersatz).ToList();
        var echteB = b.Positionen.Where(p => p.Herkunft != PositionsHerkunft.Ersatz).ToList();
        if (echteA.Count != echteB.Count) return true;
        return echteA.Zip(echteB).Any(t =>
            (t.First.Gesamt, t.First.Menge, t.First.Einzelpreis) !=
            (t.Second.Gesamt, t.Second.Menge, t.Second.Einzelpreis)
            || t.First.Bezeichnung.Trim() != t.Second.Bezeichnung.Trim()
            || t.First.ArtikelNummer.Trim() != t.Second.ArtikelNummer.Trim());
    }

    /// <summary>
    /// Stimmt die Mitte der Zeile – menge × Preis nach Abzug – mit dem gelesenen
    /// Nettobetrag? <c>null</c>, wenn die Zeile zu wenig hergibt.
    /// </summary>
    internal static bool? Zeilenprobe(RechnungsExtraktor.PositionsZeile p)
    {
        // Null means "no evidence", not "wrong". Lines without a read price or amount, or with a
        // zero quantity or total, stay out of the count.
        if (!p.PreisGelesen || !p.BetragGelesen || p.Menge == 0 || p.Gesamt == 0) return null;
        // The tolerance grows with the quantity, so that a unit price rounded to cents can still
        // match: 0.01 plus half a cent per unit. For example, Menge 10 allows a deviation of up to
        // 0.06.
        var tol = 0.01m + Math.Abs(p.Menge) * 0.005m;
        if (p.GedruckterPreis is { } roh)
        {
            // A printed discount amount may be meant for the whole line or per unit. Both readings
            // are tried: 3 × 10.00 − 2.00 = 28.00, or 3 × (10.00 − 2.00) = 24.00.
            if (p.RabattBetrag is { } rabattBetrag && rabattBetrag != 0)
                return Math.Abs(p.Menge * roh - Math.Abs(rabattBetrag) - p.Gesamt) <= tol
                    || Math.Abs(p.Menge * (roh - Math.Abs(rabattBetrag)) - p.Gesamt) <= tol;
            // A printed price without a discount amount never counts as a match here, even if
            // quantity × price would fit.
            return false;
        }
        // The percentage discount is rounded to cents, away from zero, before the surcharge is
        // added. For example, 3 × 9.99 × 0.9 = 26.973 becomes 26.97.
        return Math.Abs(Math.Round(
            p.Menge * p.Einzelpreis * (1 - (p.RabattProzent ?? 0) / 100),
            2, MidpointRounding.AwayFromZero) + p.Zuschlag - p.Gesamt) <= tol;
    }

    /// <summary>
    /// Aus einer Prüfansicht und der Vorlage die Bewertung der Lesart.
    /// </summary>
    internal static LesartBewertung BewerteLesart(
        PruefAnsicht ansicht, RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen)
    {
        // Leere Muster-Gerüstzeile aus der Mustererkennung (BRARITO.TechStack §3.5a)
        // zählt nicht mit.
        var pos = ansicht.Positionen.Where(p => p.Herkunft != PositionsHerkunft.Ersatz).ToList();
        var roh = ansicht.Ergebnis;
        var ausBetragszeilen = roh?.PositionenAusBetragszeilen ?? false;
        // Das Gerüst zählt nicht.
        bool stimmig = pos.Count > 0 && !ausBetragszeilen
            && roh is not null
            && (roh.ExtrahierteWerte.ContainsKey(RegionRolle.NettoSumme)
                 || roh.ExtrahierteWerte.ContainsKey(RegionRolle.BruttoSumme))
            && !roh.Rechnung.Positionen.Any(ExtraktionsErgebnisBuilder.IstErsatzposition)
            && ExtraktionsErgebnisBuilder.VergleicheSummen(roh.ExtrahierteWerte, roh.Rechnung).Count == 0;

        // This is the part of the printed net that positions plus allowances and charges do not
        // cover. For example, printed 100.00, positions 95.00 and a charge of 3.00 leave 2.00.
        // Both sides are taken as absolute values, so credit notes compare the same way.
        decimal? nettoOffen = ansicht.NettoGedruckt is { } n
            ? Math.Abs(n) - Math.Abs(pos.Sum(p => p.Gesamt)
                + ansicht.ZuUndAbschlaege.Sum(z => z.Wert))
            : null;

        // Only lines that gave a definite yes or no count. Null results are dropped, so
        // proben.Count can be smaller than the number of read lines.
        var proben = roh is null ? [] : roh.PositionsZeilen.Select(Zeilenprobe)
            .OfType<bool>().ToList();

        return new LesartBewertung(
            pos.Count, stimmig, nettoOffen,
            proben.Count(b => b), proben.Count,
            NichtGeleseneBetragszeilen(ansicht, vorlage, zeilen),
            ansicht.PlausibilitaetsWarnungen.Count,
            ausBetragszeilen);
    }

    /// <summary>
    /// Wie viele Tabellenzeilen mit einer Zahl in der Betragsspalte die Erkennung
    /// nicht als Position und nicht als Summe gelesen hat. 0.65.0f.
    /// </summary>
    private static int NichtGeleseneBetragszeilen(PruefAnsicht ansicht, RechnungTemplate? vorlage,
        IReadOnlyList<List<TextWort>> zeilen)
    {
        // Without a template, or when the header acts as the position prefix, there is no table
        // range to scan, so nothing is counted.
        if (vorlage is null || vorlage.KopfIstPositionsPraefix) return 0;
        var grenzen = TabellenAnpassung.Bereich(zeilen, vorlage);
        if (grenzen is null) return 0;
        var (start, ende) = grenzen.Value;
        var betrag = vorlage.Spalten.Where(s => s.Rolle is "Gesamt" or "BetragUst").ToList();
        if (betrag.Count == 0) return 0;
        var markiert = ansicht.Positionen.Where(p => p.Herkunft != PositionsHerkunft.Ersatz)
            .SelectMany(p => p.Stellen).ToList();
        var n = 0;
        // The scan starts one row after start so the header row itself is never counted. It also
        // stops at the last available row if ende lies beyond it.
        for (int i = start + 1; i < ende && i < zeilen.Count; i++)
        {
            var zeile = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
            if (zeile.Count == 0) continue;
            // A row only counts if the horizontal centre of some word falls inside an amount
            // column and that word parses as a number after stripping € and minus signs.
            if (!zeile.Any(w => betrag.Any(b => w.X + w.Breite / 2 >= b.Von && w.X + w.Breite / 2 <= b.Bis)
                && w.Text.Any(char.IsDigit)
                && RechnungsExtraktor.TryParseDezimal(w.Text.Trim().Trim('€', '-').Trim(), out _)))
                continue;
            double y = zeile.Average(w => w.Y + w.Hoehe / 2);
            int seite = zeile[0].Seite;
            // A row already covered by a read position, with one unit of slack above and below, is
            // not reported again.
            if (markiert.Any(s => s.Seite == seite && y >= s.Y - 1 && y <= s.Y + s.Hoehe + 1)) continue;
            string t = ZeilenText(zeilen[i]);
            // Payment lines and total labels are table rows that are expected not to become
            // positions.
            if (ZahlungsstandErkenner.IstZahlungszeile(t) || IstSummenBeschriftung(t)) continue;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Eine Tabelle, die der Mensch in der Spalten-Ansicht festgelegt hat: Kopf und Ende
    /// und wenigstens eine gezogene Spalte. Eine solche Tabelle ist die Wahrheit, soweit
    /// der Verlauf reicht – die Lesart darf sie nicht gegen ein Muster, eine Sprung- oder
    /// Rahmen-Tabelle tauschen. (BRARITO.TechStack.md §3.5)
    /// </summary>
    internal static bool HatFesteTabelle(RechnungTemplate vorlage) =>
        vorlage.Musterposition is not null
        || (!string.IsNullOrWhiteSpace(vorlage.TabellenKopfLabel) && vorlage.HatTabellenEnde);

    /// <summary>
    /// Woran es liegt, dass keine Positionen gelesen werden – in knappen, auffindbaren
    /// Worten statt des bloßen „0 Positionen". (BRARITO.TechStack.md §3.5)
    /// </summary>
    internal static string GrundOhnePositionen(RechnungTemplate vorlage,
        IReadOnlyList<List<TextWort>> zeilen)
    {
        // With a pattern position or a header prefix there is no column table to inspect, so only
        // the pattern message can apply.
        if (vorlage.Musterposition is null && !vorlage.KopfIstPositionsPraefix)
        {
            if (TabellenAnpassung.Bereich(zeilen, vorlage) is not { } bereich)
                return "der Kopf bzw. das Ende der Tabelle steht so nicht auf diesem Beleg";
            var (start, ende) = bereich;
            var spalten = vorlage.Spalten.Where(s => s.Rolle is "Gesamt" or "BetragUst")
                .Select(s => (s.Von, s.Bis)).ToList();
            if (spalten.Count == 0)
                return vorlage.Spalten.Count == 0
                    ? "die Spalten der Tabelle sind noch nicht festgelegt"
                    : "keine Spalte ist als „Betrag“ festgelegt";
            var werte = ZahlenIn(zeilen, start, ende, spalten)
                .Select(w => w.Text.Trim().Trim('€').Trim()).ToList();
            // The order of the checks matters. The most specific cause is reported first, and the
            // final message applies only when no number shape explains it.
            if (werte.Count == 0) return "in der Spalte „Betrag“ steht keine Zahl";
            // Ein deutscher Betrag steht in der Spalte: es liegt an Menge oder Preis.
            if (werte.Any(t => DeutscherBetrag.IsMatch(t)))
                return "in keiner Zeile stehen Menge, Preis und Betrag in ihren Spalten";
            // Ohne eingetragenes Zahlenformat zeigt das Aussehen der Zahlen, was fehlt.
            if (vorlage.Zahlformat is null && werte.All(t => GanzeZahl.IsMatch(t)))
                return "in der Spalte „Betrag“ stehen Zahlen ohne Komma – vielleicht Beträge in Cent (Menü am Spaltenkopf → „Zahlen“)";
            if (vorlage.Zahlformat is null && werte.Any(t => PunktBetrag.IsMatch(t)))
                return "in der Spalte „Betrag“ stehen Zahlen mit Dezimalpunkt (Menü am Spaltenkopf → „Zahlen“)";
            return vorlage.Zahlformat is not null
                ? "in keiner Zeile stehen Menge, Preis und Betrag in ihren Spalten"
                : "in der Spalte „Betrag“ steht kein Geldbetrag";
        }
        return "keine Zeile passt zum Muster der Positionen";
    }

    /// <summary>
    /// Eine Tabellenzeile, die ihre Betragsspalte gelesen hat, aber keine Position wurde:
    /// die Basis für den Hinweis „Zeile N ließ sich nicht als Position lesen".
    /// Wörter allein aus Summenbeschriftungen zählen nicht – SKONTO, PORTO,
    /// ZBETR bleiben hier still (BRARITO.TechStack §3.5a.18).
    /// </summary>
    internal static bool IstSummenBeschriftung(string zeile)
    {
        // Tokens containing digits are dropped so the amounts on a line do not stop its label from
        // being recognised as a total.
        var wort = string.Join(" ", zeile.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !t.Any(char.IsDigit)));
        return wort.Any(char.IsLetter)
            && (SummenBlockErkenner.ErkenneRolle(wort, out _)
                || PositionsAbgleich.IstSummenzeile(wort));
    }

    // --- Listen-Ampel ---

    /// <summary>
    /// Die Ampel für eine Zeile der Wartenden Belege: Lesart plus Abgleich mit der
    /// Vorlage des Anbieters, sofern zu bestimmen – und wird gemerkt.
    /// </summary>
    public Ampel BewerteFuerListe(WartenderBeleg beleg)
    {
        PruefAnsicht ansicht;
        // The dictionary scope covers only building the view. The rating runs after it has been
        // released.
        using (Woerterbuch(beleg))
        {
            ansicht = Erzeuge(beleg);
        }
        // No template is passed, so the list light rests on the reading alone. It is stored
        // together with the view's Stand.
        var ampel = PruefBewertung.Bewerte(ansicht, null).Ampel;
        ListenAmpel.Merke(beleg.PdfPfad, ampel, ansicht.Stand);
        return ampel;
    }

    public void MerkeListenAmpel(WartenderBeleg beleg, Ampel ampel, string stand)
    {
        ListenAmpel.Merke(beleg.PdfPfad, ampel, stand);
    }

    public Ampel AmpelFuerListe(WartenderBeleg beleg) => ListenAmpel.Von(_umgebung, beleg);

    /// <summary>
    /// Sucht zur Abweichung zwischen gelesener Summe und Positionen die Zeilen zwischen
    /// der letzten Positionszeile und der Summe, die sie genau schließen.
    /// <c>null</c>, wenn keine oder mehr als eine Ergänzung in Frage kommt.
    /// </summary>
    internal static LueckenVorschlag? SummenLuecke(VerarbeitungsErgebnis? ergebnis)
    {
        // Nur mit Positionen, gelesenen Positionszeilen und einer Abweichung der Summen.
        if (ergebnis?.Zeilen is not { } zeilen
            || ergebnis.Rechnung is not { GutschriftMitMinus: false, Positionen.Count: > 0 } rechnung
            || ergebnis.PositionsZeilen.Count == 0 || ergebnis.Abweichungen().Count == 0)
            return null;
        // Nur, wo der ganze Satz derselbe Satz ist: gleiche Sätze in der Rechnung.
        var steuersaetze = rechnung.Positionen.Select(p => p.Steuersatz).Distinct().ToList();
        // Die gelesenen Summen sind Beträge ohne Minus-Vorzeichen, die Zeilen tragen
        // es bei Erstattungen – es wird gleich geschrieben.
        decimal? Gedruckt(RegionRolle rolle) =>
            ergebnis.ExtrahierteWerte.TryGetValue(rolle, out var r)
            && RechnungsExtraktor.TryParseDezimal(r.Wert, out var d) ? Math.Abs(d) : null;
        // A gap is only proposed when all positions share one tax rate.
        if (steuersaetze.Count != 1) return null;
        var netto = Gedruckt(RegionRolle.NettoSumme);
        var brutto = Gedruckt(RegionRolle.BruttoSumme);
        // The position of the read total bounds the search from below. Brutto is preferred when
        // both totals were read.
        var summe = ergebnis.ExtrahierteWerte.TryGetValue(RegionRolle.BruttoSumme, out var bw) ? bw
            : ergebnis.ExtrahierteWerte.TryGetValue(RegionRolle.NettoSumme, out var nw) ? nw : null;
        if (summe is null) return null;
        // Die letzte Positionszeile begrenzt die Suche nach oben.
        var letzte = ergebnis.PositionsZeilen
            .OrderBy(p => p.Seite).ThenByDescending(p => p.Y).Last();
        decimal fehlt;
        bool vonBrutto;
        // Netto is checked first. Brutto is used only when netto is missing or already agrees to
        // within one cent.
        if (netto is { } na && Math.Abs(na - Math.Abs(rechnung.NettoGesamt)) > 0.01m)
        { fehlt = na - Math.Abs(rechnung.NettoGesamt); vonBrutto = false; }
        else if (brutto is { } br && Math.Abs(br - Math.Abs(rechnung.BruttoGesamt)) > 0.01m)
        { fehlt = br - Math.Abs(rechnung.BruttoGesamt); vonBrutto = true; }
        else return null;
        // The sign of the difference decides which lines can close it. A shortfall needs lines of
        // the same sign.
        bool negativ = fehlt < 0;
        // Jede Zeile zwischen der letzten Positionszeile und der gelesenen Summe, die
        // wie eine Summenzeile aussieht und noch nirgends gezählt ist.
        var kandidaten = new List<LueckenZeile>();
        foreach (var z in zeilen)
        {
            if (z.Count == 0) continue;
            var treffer = LayoutRegeln.Summenzeile(z);
            if (treffer is null || treffer.Value.Betrag == 0) continue;
            // A candidate must come after the last position line, either on a later page or on the
            // same page with a Y more than 2.5 units lower.
            if (treffer.Value.Wort.Seite <= letzte.Seite
                && (treffer.Value.Wort.Seite != letzte.Seite
                    || treffer.Value.Wort.Y >= letzte.Y - 2.5)) continue;
            // Nur oberhalb der gelesenen Summe.
            if (!(treffer.Value.Wort.Seite < summe.Seite
                || treffer.Value.Wort.Seite == summe.Seite && treffer.Value.Wort.Y > summe.Y + 2))
                continue;
            if (IstNegativ(z, treffer.Value.Wort) != negativ) continue;
            if (ZahlungsstandErkenner.IstZahlungszeile(ZeilenText(z))) continue;
            if (SteuerWort.IsMatch(treffer.Value.Beschriftung)
                || RundungSkontoWort.IsMatch(treffer.Value.Beschriftung)) continue;
            if (IstGeleseneSumme(ergebnis, treffer.Value.Wort)) continue;
            if (ergebnis.PositionsZeilen.Any(p => p.Seite == treffer.Value.Wort.Seite
                && Math.Abs(p.Y - treffer.Value.Wort.Y) < 2.5)) continue;
            if (IstSummenzeile(ergebnis, z)) continue;
            if (BereitsGefuehrt(rechnung, treffer.Value.Betrag)) continue;
            // Die Beschriftung muss auf dem Beleg genau eine Zeile treffen.
            var getroffen = LayoutRegeln.Finde(zeilen, new SummenzeilenRegel { Beschriftung = treffer.Value.Beschriftung },
                ergebnis.PositionsZeilen);
            // A label that matches no line or several lines would make an ambiguous rule in the
            // template, so it is skipped.
            if (getroffen.Count != 1) continue;
            kandidaten.Add(new LueckenZeile(treffer.Value.Beschriftung, treffer.Value.Betrag,
                treffer.Value.Wort.Seite, treffer.Value.Wort.Y));
        }
        // The limit keeps the search small: n candidates give n singles and n(n−1)/2 pairs to
        // test.
        if (kandidaten.Count == 0 || kandidaten.Count > LueckenZeilenMax) return null;
        // This value holds the single tax rate and is passed on to GehtAuf.
        decimal betrag = steuersaetze[0];
        // Jede Zeile allein und jedes Paar: vorgeschlagen wird nur, wenn genau eine
        // Ergänzung aufgeht.
        var passende = new List<(LueckenZeile[] Reihe, bool NettoOffen)>();
        for (int i = 0; i < kandidaten.Count; i++)
        {
            if (GehtAuf(ergebnis, betrag, negativ, out bool beiden, new[] { kandidaten[i] }))
                passende.Add((new[] { kandidaten[i] }, beiden));
            for (int j = i + 1; j < kandidaten.Count; j++)
                if (GehtAuf(ergebnis, betrag, negativ, out beiden, new[] { kandidaten[i], kandidaten[j] }))
                    passende.Add((new[] { kandidaten[i], kandidaten[j] }, beiden));
        }
        // Nothing is proposed when no combination or more than one combination closes the gap.
        if (passende.Count != 1) return null;
        return new LueckenVorschlag(Math.Abs(fehlt), vonBrutto, negativ,
            passende[0].Reihe.OrderBy(z => z.Seite).ThenByDescending(z => z.Y).ToList())
        { NettoOffen = passende[0].NettoOffen };
    }

    /// <summary>
    /// Schreibt die Zeilen einer Lücke als Summenzeilen in die Vorlage. Schlägt eine
    /// fehl, wird der Korrekturstand von vorher wiederhergestellt.
    /// </summary>
    public VorlagenAenderung UebernimmLuecke(WartenderBeleg beleg, LueckenVorschlag vorschlag)
    {
        // This snapshot is taken before any line is written so that a partial transfer can be
        // undone.
        var vor = KorrekturStand(beleg);
        VorlagenAenderung? erste = null;
        foreach (var zeile in vorschlag.Zeilen)
        {
            var d = SummenzeileAmBeleg(beleg, zeile.Seite, zeile.Y, vorschlag.Abzug);
            if (d.Fehler is not null)
            {
                // The earlier state is restored only if one existed. The message differs depending
                // on whether a line had already been written.
                if (vor is not null) SetzeKorrekturStand(beleg, vor);
                return VorlagenAenderung.Fehlschlag(erste is null
                    ? $"„{zeile.Anzeige}“ ließ sich nicht übernehmen: {d.Fehler} Sie können die Zeile über das Menü im Beleg wählen."
                    : $"„{zeile.Anzeige}“ ließ sich nicht übernehmen: {d.Fehler} Die erste Zeile ist wieder zurückgenommen, der Beleg ist unverändert.");
            }
            // A non-null value means at least one line has been written.
            erste = d;
        }
        // A proposal without lines returns a failure rather than an empty change.
        return erste ?? VorlagenAenderung.Fehlschlag("Nichts zu übernehmen.");
    }
}
