using System.Globalization;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Prüfansicht: Regeln zu einem wartenden Beleg werden für das Layout oder nur für den
/// Beleg gemerkt, jeweils erst nach einer Probe gegen die gedruckten Summen.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    // ----- Summenzeile als Zuschlag oder Abzug ------------------------------------

    // Eine gelesene Zeile im gedruckten Summenbereich (Rabatt, Versand, Skonto, …) als Korrekturposition.

    /// <summary>Die Zeile bei (<paramref name="y"/>, Seite <paramref name="seite"/>) als Zuschlag (<paramref name="abzug"/>=false) oder Abzug einordnen – für das Layout oder, mit <paramref name="amBeleg"/>, nur für diesen Beleg.</summary>
    private VorlagenAenderung Summenzeile(WartenderBeleg beleg, int seite, double y, bool abzug, decimal? steuersatz, bool amBeleg)
    {
        var zeilen = LeseZeilen(beleg.PdfPfad);
        int idx = TabellenAnpassung.ZeileBei(zeilen, seite, y);
        if (idx < 0 || LayoutRegeln.Summenzeile(zeilen[idx]) is not { } ermittelt)
            return VorlagenAenderung.Fehlschlag("Dort steht keine Zeile mit Beschriftung und Betrag – bitte die Zeile im Summenbereich wählen.");
        // Eine Summen- oder Steuerzeile ist schon ein gelesener Summenwert; der Zuschlag
        // darf keinen gelesenen Wert wiederholen.
        var bekannt = Erzeuge(beleg).Felder.FirstOrDefault(f =>
            f.Schluessel is "NettoSumme" or "SteuerSumme" or "BruttoSumme"
                && f.Stelle is { } s && s.Seite == ermittelt.Wort.Seite
                && ermittelt.Wort.Y >= s.Y - 2 && ermittelt.Wort.Y <= s.Y + s.Hoehe + 2);
        // A totals field overlapping the line (with two units of slack above and below) blocks the
        // rule, unless AusTeilen allows that key, since the line would otherwise be counted twice.
        if (bekannt is not null && !AusTeilen(beleg, bekannt.Schluessel))
            return VorlagenAenderung.Fehlschlag($"Diese Zeile ist schon „{bekannt.Bezeichnung}“ des Belegs – kein Zu- oder Abschlag.");
        var summenregel = new SummenzeilenRegel
        {
            Beschriftung = ermittelt.Beschriftung,
            Abzug = abzug,
            Steuersatz = steuersatz,
        };
        var art = abzug ? "Abzug" : "Zuschlag";
        var regel = new BelegRegel
        {
            Art = BelegRegelArt.Summenzeile,
            Text = $"Zeilen „{summenregel.Beschriftung}“ im Summenbereich als {art}",
            Summenzeile = summenregel,
        };
        var aenderung = Wirke(beleg, amBeleg, regel, (vorlage, _) =>
        {
            VerarbeitungsErgebnis Probe() => new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage);
            var vorher = Probe();
            // Checked after the first probe on purpose: the unchanged layout is measured either
            // way, and a rule the layout already holds is reported instead of stored twice.
            if (vorlage.SummenzeilenRegeln?.Any(r => r.Beschriftung == summenregel.Beschriftung) == true)
                return $"Zeilen „{summenregel.Beschriftung}“ merkt sich das Layout schon.";

            BelegRegeln.WendeAn(vorlage, regel);
            var nachher = Probe();
            // The amount must be new after applying the rule and absent before; a match that
            // already existed means the line was read as a position or another correction, not
            // because of this rule.
            bool vorhanden = abzug
                ? nachher.Rechnung.Abzuege.Any(f => f.Betrag == ermittelt.Betrag)
                    && !vorher.Rechnung.Abzuege.Any(f => f.Betrag == ermittelt.Betrag)
                : nachher.Rechnung.Zuschlaege.Any(z => z.Betrag == ermittelt.Betrag)
                    && !vorher.Rechnung.Zuschlaege.Any(z => z.Betrag == ermittelt.Betrag);
            if (!vorhanden)
                return $"Die Zeile „{summenregel.Beschriftung}“ lässt sich so nicht als {art} wiederfinden "
                     + "(steht mehrfach da, ist eine Position oder wird schon gelesen) – die Korrektur gilt nur für diesen Beleg.";

            // Die Einordnung muss die Summe näher ans Gedruckte bringen – sonst hat der
            // Nutzer die Seite falsch herum erwischt.
            if (AbstandZumDruck(nachher) is { } danach && AbstandZumDruck(vorher) is { } cavorher
                && danach < cavorher)
                return null;
            return $"Als {art} geht die Summe des Belegs nicht besser auf – bitte die Zeile prüfen (Zuschlag oder Abzug?).";
        });
        // Only after the rule was accepted are hand-made entries cleaned up; on failure the manual
        // position stays as the user's fallback.
        if (aenderung.Fehler is null)
        {
            // Eine von Hand angelegte Position »n…« über denselben Betrag, die als Zuschlag
            // geführt wird, ist durch die gemerkte Summenzeile überholt und entfällt.
            var vonHand = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad)
                .Where(a => a.Operation == PositionsOperation.LegeAn && a.Id.StartsWith('n')
                    && a.Werte is not null && a.Werte.TryGetValue("Betrag", out var text)
                    && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var wert)
                    && Math.Abs(wert) == ermittelt.Betrag)
                .Select(a => a.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Of those candidates, only ids also marked as surcharge are removed, so a manual
            // position with the same amount that is not a surcharge is kept.
            var zuschlaege = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad)
                .Where(a => a.Operation == PositionsOperation.AlsZuschlag && vonHand.Contains(a.Id))
                .Select(a => a.Id)
                .ToHashSet(StringComparer.Ordinal);
            if (zuschlaege.Count > 0)
                BelegKorrekturen.EntfernePositionsAenderungen(beleg.PdfPfad, a => zuschlaege.Contains(a.Id));
        }
        return aenderung;
    }

    /// <summary>
    /// Ob die Summe nach der Probe weiter vom Gedruckten abweicht als vorher; ohne beide
    /// Abstände false.
    /// </summary>
    internal static bool SteuerProbeSchlechter(VerarbeitungsErgebnis vorher, VerarbeitungsErgebnis nachher)
    {
        // Without both distances the probe neither wins nor loses, so callers keep the rule rather
        // than reject it on missing data.
        if (AbstandZumDruck(vorher) is not { } cvorher || AbstandZumDruck(nachher) is not { } danach)
            return false; // ohne Summenvergleich keine Entscheidung
        return danach > cvorher;
    }

    /// <summary>
    /// Misst die gelesene Rechnung an den gedruckten Summen: das Netto und der Gesamtbetrag
    /// müssen auf den Cent stimmen (beim Gesamtbetrag mit der Steuerrundung des Belegs).
    /// Mit <paramref name="mitBrutto"/> muss der Gesamtbetrag gedruckt und gelesen sein.
    /// Null, wenn der Beleg aufgeht, sonst der Grund.
    /// </summary>
    internal static string? SummenTor(VerarbeitungsErgebnis ergebnis, bool mitBrutto = false)
    {
        // Die gedruckten Summen aus den Regionen der Vorlage, nicht aus dem Rechnungsobjekt –
        // sonst wäre der Vergleich zirkulär.
        decimal? Gedruckt(RegionRolle rolle) => ergebnis.ExtrahierteWerte.TryGetValue(rolle, out var w)
            && RechnungsExtraktor.TryParseDezimal(w.Wert, out var z) ? z : null;

        var rechnung = ergebnis.Rechnung;
        // A reading that holds only substitute positions counts as no positions, so a fallback
        // line cannot make the totals look right.
        if (rechnung.Positionen.Count == 0 || rechnung.Positionen.Any(ExtraktionsErgebnisBuilder.IstErsatzposition))
            return "keine Positionen gelesen";

        var netto = Gedruckt(RegionRolle.NettoSumme);
        var brutto = Gedruckt(RegionRolle.BruttoSumme);
        // Without mitBrutto either printed total suffices; with it the gross total is required,
        // and its absence is a failure even if the net is printed.
        if (mitBrutto ? brutto is null : netto is null && brutto is null)
            return mitBrutto ? "kein Gesamtbetrag gedruckt bzw. gelesen" : "kein Netto gedruckt bzw. gelesen";

        // Absolute values are compared, so credit notes printed without a minus sign still match;
        // the tolerance is one cent, e.g. 100.00 against 100.01 passes, 100.02 fails.
        if (netto is { } n && Math.Abs(Math.Abs(n) - Math.Abs(rechnung.NettoGesamt)) > 0.01m)
            return $"Netto {rechnung.NettoGesamt.ToString("N2", De)} € statt gedruckt {n.ToString("N2", De)} €";
        // The gross tolerance widens by the receipt's tax rounding; only if both the plain gross
        // and the gross with rounding miss does the check fail.
        if (brutto is { } b && Math.Abs(Math.Abs(b) - Math.Abs(rechnung.BruttoGesamt)) > 0.01m + Core.RechnungsValidator.SteuerRundungFuer(rechnung)
            // Auch ein Brutto mit Rundung, das auf den Cent zum gedruckten Gesamtbetrag passt, geht auf.
            && Math.Abs(Math.Abs(b) - Math.Abs(rechnung.BruttoMitRundung)) > 0.01m)
            return $"Gesamtbetrag {rechnung.BruttoGesamt.ToString("N2", De)} € statt gedruckt {b.ToString("N2", De)} €";
        return null;
    }

    public VorlagenAenderung SetzePreiseBrutto(
        WartenderBeleg beleg, bool? brutto)
        => PreiseBrutto(beleg, brutto, amBeleg: false);

    public VorlagenAenderung PreiseBruttoAmBeleg(WartenderBeleg beleg, bool? brutto)
        => PreiseBrutto(beleg, brutto, amBeleg: true);

    private VorlagenAenderung PreiseBrutto(WartenderBeleg beleg, bool? brutto, bool amBeleg)
    {
        var was = brutto is null ? "Preise brutto/netto automatisch" :
            brutto.Value ? "Preise enthalten USt (brutto)" : "Preise sind netto";
        var regel = new BelegRegel { Art = BelegRegelArt.Preise, Text = was, Brutto = brutto };
        return Wirke(beleg, amBeleg, regel, (vorlage, _) =>
        {
            // A null argument means automatic detection; if the layout already has the same value,
            // including null, nothing is stored.
            if (vorlage.PreiseBrutto == brutto)
                return $"„{was}“ gilt für das Layout schon.";
            BelegRegeln.WendeAn(vorlage, regel);
            var ergebnis = new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage);
            // The totals check runs even for the automatic setting, so switching back to automatic
            // is refused when the receipt then no longer adds up.
            var scheitert = SummenTor(ergebnis);
            return scheitert is null ? null
                : $"Mit „{was}“ geht der Beleg nicht auf ({scheitert}) – nicht gemerkt.";
        });
    }

    public VorlagenAenderung SetzeSteuerkennzeichen(
        WartenderBeleg beleg, IReadOnlyDictionary<string, decimal> zuordnung)
        => Steuerkennzeichen(beleg, zuordnung, amBeleg: false);

    public VorlagenAenderung SteuerkennzeichenAmBeleg(WartenderBeleg beleg, IReadOnlyDictionary<string, decimal> zuordnung)
        => Steuerkennzeichen(beleg, zuordnung, amBeleg: true);

    private VorlagenAenderung Steuerkennzeichen(
        WartenderBeleg beleg, IReadOnlyDictionary<string, decimal> zuordnung, bool amBeleg)
    {
        var neu = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var (kennzeichen, prozent) in zuordnung)
        {
            // Codes are normalized before the length check, so the one-to-three-character limit
            // applies to the normalized form; a later code that normalizes to an existing key
            // overwrites its rate.
            var k = RechnungsExtraktor.NormalisiereKennzeichen(kennzeichen);
            if (k.Length is 0 or > 3)
                return VorlagenAenderung.Fehlschlag($"„{kennzeichen}“ ist kein Steuerkennzeichen (ein bis drei Zeichen, z. B. A, B, 1).");
            // Any input outside 0 to 30 percent stops the whole mapping, with nothing stored.
            if (prozent is < 0 or > 30)
                return VorlagenAenderung.Fehlschlag($"Steuersatz für „{k}“ bitte zwischen 0 und 30 % angeben.");
            neu[k] = prozent;
        }
        // Sorted ordinally so the stored rule text is the same whatever order the mapping arrived
        // in.
        var was = neu.Count == 0 ? "Steuerkennzeichen ohne Zuordnung"
            : "Steuerkennzeichen " + string.Join(", ", neu.OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(k => $"{k.Key} = {k.Value.ToString("0.##", De)} %"));
        var regel = new BelegRegel { Art = BelegRegelArt.Steuerkennzeichen, Text = was, Kennzeichen = neu };
        return Wirke(beleg, amBeleg, regel, (vorlage, _) =>
        {
            // Nur aus „*“ bestehende Kennzeichen brauchen keine Spalte „Steuerkennzeichen“.
            if (neu.Keys.Any(k => k.Any(c => c != '*')) && vorlage.Spalten.All(s => s.Rolle != "Steuerkennzeichen"))
                return "Das Layout hat keine Spalte „Steuerkennzeichen“ – bitte zuerst die Spalte festlegen.";
            BelegRegeln.WendeAn(vorlage, regel);
            // Was die angewählten Kennzeichen am Ende tragen, sagt ohnehin erst die Probe.
            if (neu.Count > 0 && SummenTor(new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage))
                    is { } scheitert)
                return $"Mit dieser Zuordnung geht der Beleg nicht auf ({scheitert}) – nicht gemerkt.";
            return null;
        });
    }

    /// <summary>
    /// Die am Beleg gelesenen Steuerkennzeichen, je mit dem Satz, den das Layout schon
    /// zuordnet, und dem Betrag aus der Steuerkennzeichen-Legende des Belegs (null ohne
    /// Legendenzeile). Leer, wenn der Beleg keine Vorlage getroffen hat.
    /// </summary>
    public IReadOnlyList<(string Kennzeichen, decimal? Gelernt, decimal? NettoBeleg)> SteuerkennzeichenAufBeleg(
        WartenderBeleg beleg)
    {
        var ergebnis = Erzeuge(beleg).Ergebnis;
        var vorlage = ergebnis?.VerwendetesTemplate;
        if (vorlage is null)
            return Array.Empty<(string Kennzeichen, decimal? Gelernt, decimal? NettoBeleg)>();
        // Die Legende aus den Zeilen des Ergebnisses, sonst aus dem neu gelesenen Beleg.
        var legende = SteuerkennzeichenLegende(
            ergebnis!.Zeilen ?? LeseZeilen(beleg.PdfPfad));
        // Empty codes are dropped and the rest listed once each in ordinal order; a code with no
        // legend entry gets null instead of zero.
        return ergebnis.PositionsZeilen
                .Select(p => p.Steuerkennzeichen).Where(k => k.Length > 0).Distinct(StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => (k, RechnungsExtraktor.SatzFuerKennzeichen(vorlage.Steuerkennzeichen, k),
                    legende.TryGetValue(k, out var summe) ? (decimal?)summe : null))
                .ToList();
    }

    internal static Dictionary<string, decimal> SteuerkennzeichenLegende(IReadOnlyList<List<TextWort>> zeilen)
        => RechnungsExtraktor.SteuerkennzeichenLegende(zeilen);

    public VorlagenAenderung SetzeZahlformat(
        WartenderBeleg beleg, string? format)
        => Zahlformat(beleg, format, amBeleg: false);

    public VorlagenAenderung ZahlformatAmBeleg(WartenderBeleg beleg, string? format)
        => Zahlformat(beleg, format, amBeleg: true);

    private VorlagenAenderung Zahlformat(WartenderBeleg beleg, string? format, bool amBeleg)
    {
        // Null stands for automatic and skips the known-formats check.
        if (format is not null && !Zahlformate.Alle.Contains(format))
            return VorlagenAenderung.Fehlschlag($"Unbekanntes Zahlformat „{format}“.");
        var was = "Zahlen " + Zahlformate.Anzeige(format);
        var regel = new BelegRegel { Art = BelegRegelArt.Zahlformat, Text = was, Zahlformat = format };
        return Wirke(beleg, amBeleg, regel, (vorlage, _) =>
        {
            if (vorlage.Zahlformat == format)
                return $"„{was}“ gilt für das Layout schon.";
            BelegRegeln.WendeAn(vorlage, regel);
            // Like the empty tax mapping, a reset to automatic format is stored without a totals
            // probe.
            if (format is not null && SummenTor(new BelegVerarbeiter().VerarbeiteMitVorlage(beleg.PdfPfad, vorlage))
                    is { } scheitert)
                return $"Mit „{was}“ geht der Beleg nicht auf ({scheitert}) – nicht gemerkt.";
            return null;
        });
    }

    // ----- Bezeichnung mittendrin --------------------------------------------------

    // Text zwischen zwei Positionen gehört zur Position darunter.

    public VorlagenAenderung MerkeTextZurPositionDarunter(WartenderBeleg beleg)
        => TextZurPositionDarunter(beleg, amBeleg: false);

    public VorlagenAenderung TextZurPositionDarunterAmBeleg(WartenderBeleg beleg)
        => TextZurPositionDarunter(beleg, amBeleg: true);

    private VorlagenAenderung TextZurPositionDarunter(WartenderBeleg beleg, bool amBeleg)
    {
        var zeilenregel = new PositionsRegel { Aktion = PositionsRegelAktion.TextZurPositionDarunter };
        var regel = new BelegRegel
        {
            Art = BelegRegelArt.Zeilenregel,
            Text = ZeilenRegelText(PositionsRegelAktion.TextZurPositionDarunter),
            Zeilenregel = zeilenregel,
        };
        // This rule cannot be measured against totals, so it is stored without a probe;
        // gegentestStreng false and the message for earlier receipts say it is not checked against
        // them either.
        return Wirke(beleg, amBeleg, regel, (vorlage, _) =>
        {
            if (vorlage.PositionsRegeln.Any(r => r.Aktion == PositionsRegelAktion.TextZurPositionDarunter))
                return "Das Layout ordnet Text zwischen zwei Positionen schon der Position darunter zu.";
            BelegRegeln.WendeAn(vorlage, regel);
            return null;
        }, gegentestStreng: false,
            // Frühere Belege werden für diese Regel nicht verglichen.
            vergleichHinweis: "Bezeichnungen früherer Belege vergleicht das Programm nicht – bitte beim nächsten Beleg kurz ansehen.");
    }

    public IReadOnlyList<GemerkteRegel> GemerkteRegeln(WartenderBeleg beleg)
    {
        var vorlage = LadeVorlage(beleg).Vorlage;
        // Without a loaded layout there are no stored rules, so an empty list is returned instead
        // of an error.
        return vorlage is null ? [] : Betrieb.GemerkteRegeln.Von(vorlage);
    }
}
