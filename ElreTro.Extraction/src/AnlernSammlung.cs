using ElreTro.Core;

namespace ElreTro.Extraction;

// Viele Belege anlernen: mehrere Beispiele derselben Belegform ergeben EINE Vorlage (statt einer
// je Beleg). Gerechnet wird lokal — kein Netz, kein Beleginhalt verlaesst den Rechner.
public static class AnlernSammlung
{
    public sealed class Beleg
    {
        public string Pfad { get; }
        public IReadOnlyList<TextWort> Woerter { get; }
        public IReadOnlyList<List<TextWort>> Zeilen { get; }
        public double SeitenBreite { get; }
        public double SeitenHoehe { get; }
        public int Seitenzahl { get; }
        public LayoutFingerprint Fingerprint { get; }

        public Beleg(string pfad, IReadOnlyList<TextWort> woerter, IReadOnlyList<List<TextWort>> zeilen, double seitenBreite, double seitenHoehe, int seitenzahl)
        {
            Pfad = pfad;
            Woerter = woerter;
            Zeilen = zeilen;
            SeitenBreite = seitenBreite;
            SeitenHoehe = seitenHoehe;
            Seitenzahl = seitenzahl;
            Fingerprint = LayoutFingerprint.Erzeuge(woerter, seitenBreite, seitenHoehe, seitenzahl);
        }
    }

    public sealed class Cluster
    {
        public List<Beleg> Belege { get; } = new();
        public RechnungTemplate? Template { get; set; }
    }

    // Gruppiert die Belege nach Belegform: ist ein Beleg einer bestehenden Vorlage aehnlich genug,
    // wird er uebersprungen; uebrige Belege werden untereinander ueber den Fingerprint geclustert.
    public static List<Cluster> Gruppiere(IReadOnlyList<Beleg> belege, IReadOnlyList<RechnungTemplate> bestehende)
    {
        // The threshold of 0.85 is repeated below for both skipping and clustering; keep the three
        // values in step.
        var matcher = new TemplateMatcher(0.85);
        var nochNichtZugeordnet = new List<Beleg>();
        foreach (var beleg in belege)
        {
            var aehnlichkeit = matcher.FindeBestes(beleg.Fingerprint, bestehende, false).Item2;
            // Samples already close enough to an existing template are dropped and get no new
            // cluster.
            if (aehnlichkeit >= 0.85) continue;
            nochNichtZugeordnet.Add(beleg);
        }

        // Vorschlaege je Beleg einmal rechnen und merken, damit der teure Vorschlag nicht je
        // Beleg-/Cluster-Paar neu gerechnet wird.
        var vorschlaege = new Dictionary<Beleg, (LayoutFingerprint Fingerprint, List<string[]> Gruppen)?>(ReferenceEqualityComparer.Instance);

        var cluster = new List<Cluster>();
        foreach (var beleg in nochNichtZugeordnet)
        {
            Cluster? passender = null;
            foreach (var vorhandener in cluster)
            {
                // Single linkage: joining needs similarity to any one member, and a sample goes
                // into the first matching cluster in creation order.
                var aehnlich = vorhandener.Belege.Any(bisher => AehnlichkeitZwischenBelegen(beleg, bisher, vorschlaege) >= 0.85);
                if (!aehnlich) continue;
                passender = vorhandener;
                break;
            }
            if (passender is null)
            {
                passender = new Cluster();
                cluster.Add(passender);
            }
            passender.Belege.Add(beleg);
        }
        return cluster;
    }

    // Aehnlichkeit zweier Belege als Vorlage−Beleg-Aehnlichkeit; ein "Template" wird dafuer je unbekanntem
    // Beleg einmalig aus dem Anker-Vorschlag gebaut (nur lokal genutzt, nichts gespeichert).
    private static double AehnlichkeitZwischenBelegen(Beleg a, Beleg b, Dictionary<Beleg, (LayoutFingerprint Fingerprint, List<string[]> Gruppen)?> vorschlaege)
    {
        // Only sample b is turned into a template; a is compared by its fingerprint, so the
        // measure is not symmetric.
        if (!vorschlaege.TryGetValue(b, out var vorschlag))
        {
            var template = AnlernAssistent.SchlageVor("tmp", b.Woerter, b.Zeilen, b.SeitenBreite, b.SeitenHoehe);
            // A failed proposal is cached as null too, so it is not retried, and it scores 0
            // against everything.
            vorschlag = template is null ? null : (template.FingerprintDaten.AlsFingerprint(), TemplateMatcher.AnkerLabelGruppen(template));
            vorschlaege[b] = vorschlag;
        }
        if (vorschlag is null) return 0;
        var (fingerprint, gruppen) = vorschlag.Value;
        return a.Fingerprint.AehnlichkeitGegenTemplate(fingerprint, gruppen);
    }

    // Baut aus allen Belegen eines Clusters EINE Vorlage: Anker & Regionen vom besten Beleg
    // (die meisten Woerter — meiste Information), Spaltenbaender aus allen Belegen gelernt.
    public static RechnungTemplate? Lerne(Cluster cluster, string? praefix, ICollection<string>? verwendeteNamen = null, Absender? absender = null)
    {
        Beleg? beste = null;
        foreach (var beleg in cluster.Belege)
            if (beste is null || beleg.Woerter.Count > beste.Woerter.Count)
                beste = beleg;
        if (beste is null) return null;

        var template = AnlernAssistent.SchlageVor(praefix ?? "Vorschlag", beste.Woerter, beste.Zeilen, beste.SeitenBreite, beste.SeitenHoehe, absender);
        if (template is null) return null;

        template.Name = BaueName(praefix, template, verwendeteNamen);
        // Columns are learned across samples only for normal forms with at least two samples;
        // otherwise those from the proposal stay.
        if (template.Formular == FormularTyp.Standard && cluster.Belege.Count > 1)
            template.Spalten = SpaltenLerner.LerneSpaltenAusBelegen(cluster.Belege.Select(b => b.Zeilen).ToList(), template);
        return template;
    }

    // Sprechender Name in der Form "Rechnung (Layoutmerkmal)" bzw. "Gutschrift" / "Zählerstandsabrechnung"
    // — Merkmal aus Tabellenkopf oder Spaltensatz. Nur aus dem Template abgeleitet, kein Beleginhalt.
    public static string SprechenderName(RechnungTemplate template)
    {
        var belegart = template.Formular == FormularTyp.Zaehler
            ? "Zählerstandsabrechnung"
            : template.Belegart == Belegart.Gutschrift ? "Gutschrift" : "Rechnung";
        var merkmal = LayoutMerkmal(template);
        return string.IsNullOrWhiteSpace(merkmal) ? belegart : $"{belegart} ({merkmal})";
    }

    private static string BaueName(string? praefix, RechnungTemplate template, ICollection<string>? verwendeteNamen)
    {
        var basis = SprechenderName(template);
        if (string.IsNullOrWhiteSpace(praefix)) return FreierName(basis, verwendeteNamen);
        // Liegt die Belegart schon im Praefix, wird sie kein zweites Mal angehaengt, sondern nur das Merkmal.
        var belegart = basis.Split(' ')[0];
        // With prefix "Lieferant-Rechnung" and feature "Abschlag" the result is
        // "Lieferant-Rechnung (Abschlag)", not "Lieferant-Rechnung-Rechnung (Abschlag)".
        if (praefix.EndsWith("-" + belegart, StringComparison.OrdinalIgnoreCase) || praefix.Equals(belegart, StringComparison.OrdinalIgnoreCase))
        {
            var merkmal = LayoutMerkmal(template);
            return FreierName(string.IsNullOrWhiteSpace(merkmal) ? praefix : $"{praefix} ({merkmal})", verwendeteNamen);
        }
        return FreierName($"{praefix}-{basis}", verwendeteNamen);
    }

    private static string? LayoutMerkmal(RechnungTemplate template)
    {
        var kopf = template.TabellenKopfLabel?.Trim().TrimEnd(':') ?? string.Empty;
        if (RechnungTemplate.IstMarker(kopf)) kopf = string.Empty;
        // Sprechendstes Merkmal: eine inhaltliche Spaltenueberschrift (z.B. "Abschlag")
        if (kopf.Length > 0 && kopf.Any(char.IsLetter) && !System.Text.RegularExpressions.Regex.IsMatch(kopf, @"^(nr|pos|lfd|art)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return kopf;
        // Sonst ein indikatives Spaltenmerkmal ("Menge/Nettowert" = ohne Einzelpreis)
        if (template.Formular == FormularTyp.Standard
            && template.Spalten.Any(s => s.Name == "Menge")
            && template.Spalten.Any(s => s.Name == "Gesamt")
            && !template.Spalten.Any(s => s.Name == "Einzelpreis"))
            return "Menge/Nettowert";
        return null;
    }

    private static string FreierName(string basis, ICollection<string>? verwendeteNamen)
    {
        if (verwendeteNamen is null) return basis;
        if (!verwendeteNamen.Contains(basis)) return basis;
        // Numbering starts at 2: with "X" and "X-2" taken the result is "X-3".
        var nr = 2;
        while (verwendeteNamen.Contains($"{basis}-{nr}"))
            nr++;
        return $"{basis}-{nr}";
    }

    // Selbsttest: je Beleg Extraktion, Validierung und Summenvergleich gegen die soeben gelernte Vorlage.
    public static Dictionary<Beleg, List<string>> Selbsttest(Cluster cluster, RechnungTemplate template)
    {
        return SelbsttestMitRechnungen(cluster, template).ToDictionary(k => k.Key, v => v.Value.Probleme);
    }

    // Wie Selbsttest, plus die je Beleg erzeugte Rechnung (null, wenn der Beleg nicht lesbar war).
    public static Dictionary<Beleg, (Core.Invoice? Rechnung, List<string> Probleme)> SelbsttestMitRechnungen(Cluster cluster, RechnungTemplate template)
    {
        var ergebnis = new Dictionary<Beleg, (Core.Invoice?, List<string>)>();
        foreach (var beleg in cluster.Belege)
        {
            var probleme = new List<string>();
            Core.Invoice? rechnung = null;
            try
            {
                var ex = RechnungsExtraktor.Extrahiere(beleg.Zeilen, template);
                probleme.AddRange(ex.Probleme);
                var positionen = template.Formular == FormularTyp.Zaehler
                    ? ZaehlerPositionsExtraktor.ExtrahierePositionen(beleg.Zeilen, probleme, false, null, template.Zaehler)
                    : RechnungsExtraktor.ExtrahierePositionen(beleg.Zeilen, template, false, null);
                var art = template.Belegart is { } fest ? new BelegartErkennung(fest, 1.0, "Template-Festlegung") : BelegartErkenner.Erkenne(beleg.Zeilen);
                rechnung = ExtraktionsErgebnisBuilder.BaueRechnung(ex, art, positionen, beleg.Zeilen);
                foreach (var fehler in RechnungsValidator.ValidiereBeleg(rechnung).Fehler)
                    probleme.Add(fehler.Meldung);
                foreach (var diskrepanz in ExtraktionsErgebnisBuilder.VergleicheSummen(ex, rechnung))
                    probleme.Add(diskrepanz.Meldung);
            }
            catch (Exception ex)
            {
                probleme.Add("Beleg nicht lesbar: " + ex.Message);
            }
            // Samples that threw before the invoice was built stay in the result with Rechnung null,
            // so their "Beleg nicht lesbar" problem is reported.
            ergebnis[beleg] = (rechnung, probleme);
        }
        return ergebnis;
    }
}
