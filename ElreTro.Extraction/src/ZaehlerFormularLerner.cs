using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Lernassistent für das <b>Zählerstand-Formular</b>: schlägt ein
/// Extraktionsprofil aus einer beispielhaften Rechnung vor.
/// Anders als das klassische Einzelposten-Formular (<see cref="AnlernAssistent"/>)
/// trägt das Zählerformular alles in der Σ-Summenzeile des Zählerstand-Blocks
/// (Zählerbeschreibung …⋯… Netto | MwSt. | Bruttobetrag) — der Assistent legt dafür
/// reine Summen-Regionen an.
/// </summary>
public static class ZaehlerFormularLerner
{
    /// <summary>
    /// Schlägt ein Profil aus einer Zählerformular-Seite vor, oder
    /// <c>null</c>, wenn kein Zählerstand-Block erkennbar ist.
    /// </summary>
    public static RechnungTemplate? SchlageVor(
        string name,
        IReadOnlyList<TextWort> woerter,
        IReadOnlyList<List<TextWort>> zeilen,
        double seitenBreite,
        double seitenHoehe,
        Absender? absender = null)
    {
        RechnungTemplate vorlage = new()
        {
            Formular = FormularTyp.Zaehler,
            Name = name,
            // Tabellenkopf/-ende hier reine Anker für die spätere Zähler-Analyse.
            TabellenKopfLabel = "Zählerbeschreibung",
            TabellenEndeLabel = "Endbetrag",
        };

        // Σ-Summenzeile: die Summenblock-Zeile Netto | MwSt.-Betrag | Bruttobetrag
        int summenIdx = FindeZaehlerSummenblock(zeilen);
        // Without a totals block no profile is suggested at all, even if invoice number or
        // customer block would be found.
        if (summenIdx < 0) return null;
        vorlage.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.NettoSumme, Typ = RegionTyp.LabelWert,
            Label = "Netto", WertIndex = 0,
        });
        // All four totals regions share the label "Netto" and differ only by value index or
        // pattern, so they all read from the one totals line after the net label.
        vorlage.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.SteuerSumme, Typ = RegionTyp.LabelWert,
            Label = "Netto", WertIndex = 1,
        });
        vorlage.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.BruttoSumme, Typ = RegionTyp.LabelWert,
            Label = "Netto", WertIndex = 2,
        });
        vorlage.Regionen.Add(new TemplateRegion
        {
            Rolle = RegionRolle.Steuersatz, Typ = RegionTyp.LabelWert, Label = "Netto",
            Muster = @"MwSt\s+(\d{1,2}(?:,\d{1,2})?)\s*%",
        });
        // The fingerprint entry uses the first word of the found line, so its Y is that word's
        // position, not necessarily the label's.
        vorlage.Fingerprint.Add(new FingerprintEintrag
        {
            Label = "Netto",
            RelativeY = 1.0 - zeilen[summenIdx][0].Y / Math.Max(seitenHoehe, 1),
        });

        // Belegnummer: Zeile mit „RECHNUNG" + „Nr."-Label; Muster direkt
        // hinter dem Label, damit Drittworte (z. B. Scan-Hash) nicht angesaugt
        // werden
        int rechnungsZeile = -1;
        // Only the first line holding both "RECHNUNG" and exactly "Nr." is taken; a separate "Nr."
        // word is required because the pattern reads the digits after it.
        for (int i = 0; i < zeilen.Count; i++)
        {
            List<string> woerterZeile = zeilen[i].Select(w => w.Text.Trim()).ToList();
            if (woerterZeile.Any(w => w.Equals("RECHNUNG", StringComparison.OrdinalIgnoreCase))
                && woerterZeile.Any(w => w == "Nr.")) { rechnungsZeile = i; break; }
        }
        if (rechnungsZeile >= 0)
        {
            vorlage.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Belegnummer, Typ = RegionTyp.LabelWert,
                Label = "RECHNUNG", Muster = @"Nr\.\s*(\d+)",
            });
            vorlage.Fingerprint.Add(new FingerprintEintrag
            {
                Label = "RECHNUNG",
                RelativeY = 1.0 - zeilen[rechnungsZeile][0].Y / Math.Max(seitenHoehe, 1),
            });
        }

        // Auftragsdatum: Zeile „Auftrag" + „Datum" → Datumsregion
        int auftragZeile = AnlernAssistent.FindeZeileMitWort(zeilen, "Auftrag");
        if (auftragZeile >= 0)
        {
            vorlage.Regionen.Add(new TemplateRegion
            {
                Rolle = RegionRolle.Belegdatum, Typ = RegionTyp.LabelWert,
                Label = "Auftrag", Muster = @"Datum\s*(\d{2}\.\d{2}\.\d{4})",
            });
            vorlage.Fingerprint.Add(new FingerprintEintrag
            {
                Label = "Auftrag",
                RelativeY = 1.0 - zeilen[auftragZeile][0].Y / Math.Max(seitenHoehe, 1),
            });
        }

        // Kunden-/Lieferanschrift samt Kundennummer (Stichwort-Erkennung)
        AnlernAssistent.FuegeKundenBlockHinzu(vorlage, zeilen, seitenHoehe, absender);

        vorlage.FingerprintDaten = FingerprintDaten.AusFingerprint(
            LayoutFingerprint.Erzeuge(woerter, seitenBreite, seitenHoehe, AnlernAssistent.Seitenzahl(woerter)));

        // ── Zähler-Merkmale aus dem Layout lernen (Farben, Pauschale, Vertrag,
        // Geräte, Spaltenstruktur, Summen-Labels) ──
        vorlage.Zaehler = LerneMerkmale(zeilen);

        return vorlage;
    }

    /// <summary>Lernt die Zähler-Merkmale aus der beispielhaften Seite.</summary>
    private static ZaehlerMerkmale LerneMerkmale(IReadOnlyList<List<TextWort>> zeilen)
    {
        ZaehlerMerkmale m = new() { Farben = LerneFarben(zeilen) };
        int startZeile = -1;
        for (int i = 0; i < zeilen.Count && startZeile < 0; i++)
            if (zeilen[i].Any(w => string.Equals(w.Text.Trim(), "Zählerbeschreibung", StringComparison.OrdinalIgnoreCase)))
                startZeile = i;
        if (startZeile < 0) return m;

        Regex zeitraumMuster = new(@"Zeitraum\s+(\S+?)\s*:\s*\d{2}\.\d{2}\.\d{4}\s*-\s*\d{2}\.\d{2}\.\d{4}");
        // Vertragsnummer-Zeile: „<Wort>: <Zahl>"
        Regex kundeMuster = new(@"^(\S+):\s*\d+$");
        // Gerätevergleich-Zeile: „<Wort>: ok" — die Vertrags-Zeile liegt
        // innerhalb der folgenden Fenster-Zeilen
        Regex gleichMuster = new(@"(\S+)\s*:\s*ok\b");
        int gleichIdx = -1;
        for (int z = startZeile + 1; z < zeilen.Count; z++)
        {
            // Empty words and the "·" filler are dropped before joining, so the anchored patterns
            // see only real tokens.
            string zeile = string.Join(" ", zeilen[z].Select(w => w.Text.Trim()).Where(t => t.Length > 0 && t != "·"));
            if (zeile.Length == 0) continue;
            // Abrechnungszeitraum-Zeile → Pauschale-Label lernen („Abrechnung", „Druckkosten", …).
            Match zr = zeitraumMuster.Match(zeile);
            // "Zähler" as the period word is the meter line itself, not a flat-rate label, so it
            // is skipped; a later matching line overwrites an earlier one.
            if (zr.Success && !string.Equals(zr.Groups[1].Value, "Zähler", StringComparison.OrdinalIgnoreCase))
                m.PauschaleWort = zr.Groups[1].Value;
            Match km = kundeMuster.Match(zeile);
            if (km.Success)
            {
                // The last line of the form "word: number" wins, so a later match replaces an
                // earlier contract word.
                if (!string.Equals(km.Groups[1].Value, m.VertragWort, StringComparison.OrdinalIgnoreCase))
                    m.VertragWort = km.Groups[1].Value;
                // Fenster-Messung: liegt die Vertrags-Zeile hinter einer
                // Gerätevergleich-Zeile, ist die Entfernung die Fenster-Größe
                if (gleichIdx >= 0 && z > gleichIdx)
                    m.VertragFenster = Math.Max(m.VertragFenster, z - gleichIdx);
            }
            Match gm = gleichMuster.Match(zeile);
            if (gm.Success)
            {
                gleichIdx = z;
                // Gerätewort der Gerätevergleich-Zeile übernehmen, sofern neu
                string gw = gm.Groups[1].Value;
                // Device words are kept once each, compared without case, in the order first seen.
                if (!m.GeraeteWoerter.Contains(gw, StringComparer.OrdinalIgnoreCase))
                    m.GeraeteWoerter.Add(gw);
            }
        }

        m.WertStruktur = LerneWertStruktur(zeilen, m);
        LerneSummenLabels(zeilen, m);

        // Zähler-Σ: erste Summenzeile der Box („<Wort> alt - neu = Menge x Preis")
        Regex zaehlerSummenMuster = new(@"^(\S+)\s+\d{1,3}(?:\.\d{3})*\s*(?:-\s*(?:\d{1,3}(?:\.\d{3})*)?)?\s*=\s*\d{1,3}(?:\.\d{3})*\s*x\s*\d{1,3}(?:\.\d{3})*,\d{1,5}");
        for (int zeile = startZeile + 1; zeile < zeilen.Count; zeile++)
        {
            string t = string.Join(" ", zeilen[zeile].Select(w => w.Text.Trim()).Where(x => x.Length > 0 && x != "·"));
            Match zm = zaehlerSummenMuster.Match(t);
            if (zm.Success)
            {
                // Only the first matching line below the meter header sets the sum word.
                m.ZaehlerSummeWort = zm.Groups[1].Value;
                break;
            }
        }
        return m;
    }

    /// <summary>
    /// Lernt die Wert-Spaltenstruktur je Zählerzeilen-Wertzahl aus dem Layout:
    /// Kopien/Freikopien ergeben sich aus den Zählerständen — Kopienmenge = neu − alt.
    /// </summary>
    private static Dictionary<int, List<ZaehlerSpalte>> LerneWertStruktur(
        IReadOnlyList<List<TextWort>> zeilen, ZaehlerMerkmale merkmale)
    {
        Dictionary<int, List<ZaehlerSpalte>> struktur = [];
        Regex zaehlerMuster = new(@"^\d{1,3}(?:\.\d{3})*$");
        Regex preisMuster = new(@"^\d{1,3}(?:\.\d{3})*,\d{1,5}$");
        Regex geldMuster = new(@"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}$");
        List<string> farben = merkmale.Farben;

        for (int i = 0; i < zeilen.Count; i++)
        {
            List<TextWort> w = zeilen[i].Where(x => !string.IsNullOrWhiteSpace(x.Text) && x.Text.Trim() != "·")
                .OrderBy(x => x.X).ToList();
            if (w.Count < 3) continue;
            string farbe = w[0].Text.Trim().ToLowerInvariant();
            // Colours come from LerneFarben, which stores them lower-case; the first word is
            // lower-cased too, so both sides compare alike.
            if (!farben.Contains(farbe, StringComparer.OrdinalIgnoreCase)) continue;
            List<TextWort> rest = w.Skip(1).ToList();
            // Only three to five values after the colour count as a meter row. Three-value rows
            // pass this check but set no structure, since only counts 4 and 5 are mapped below.
            if (rest.Count < 3 || rest.Count > 5) continue;
            if (!rest.All(x => zaehlerMuster.IsMatch(x.Text.Trim()) || preisMuster.IsMatch(x.Text.Trim())
                               || geldMuster.IsMatch(x.Text.Trim()))) continue;

            decimal? neu = null;
            if (i + 1 < zeilen.Count)
            {
                List<TextWort> unten = zeilen[i + 1].Where(x => !string.IsNullOrWhiteSpace(x.Text) && x.Text.Trim() != "·").ToList();
                if (unten.Count == 1 && zaehlerMuster.IsMatch(unten[0].Text.Trim()))
                    neu = RechnungsExtraktor.ParseDezimal(unten[0].Text);
            }
            decimal erstesWert = RechnungsExtraktor.ParseDezimal(rest[0].Text);
            decimal? menge = null;

            if (rest.Count == 4)
            {
                // Variante <alt> <kopien> <preis> <netto> — die Kopien müssen
                // zur Differenz mit der Zählerstand-Zeile passen
                if (neu.HasValue && Math.Abs((neu.Value - erstesWert) - RechnungsExtraktor.ParseDezimal(rest[1].Text)) <= 0.0001m
                    && preisMuster.IsMatch(rest[2].Text.Trim())
                    && geldMuster.IsMatch(rest[3].Text.Trim()))
                    struktur[4] = [ZaehlerSpalte.ZaehlerAlt, ZaehlerSpalte.Kopien, ZaehlerSpalte.Preis, ZaehlerSpalte.Netto];
            }
            else if (rest.Count == 5)
            {
                // Variante <alt> <freikopien> <kopien> <preis> <netto>
                menge = Validiere5(rest, neu, erstesWert);
                if (menge.HasValue)
                    struktur[5] = [ZaehlerSpalte.ZaehlerAlt, ZaehlerSpalte.Freikopien, ZaehlerSpalte.Kopien, ZaehlerSpalte.Preis, ZaehlerSpalte.Netto];
            }
        }
        return struktur;
    }

    /// <summary>
    /// Lernt Netto-/Endbetrag-Label der Σ-Zeile.
    /// </summary>
    private static void LerneSummenLabels(IReadOnlyList<List<TextWort>> zeilen, ZaehlerMerkmale merkmale)
    {
        string[] netto = ["Netto", "Nettobetrag", "Gesamtbetrag", "Summe"];
        string? nettoLabel = null, endbetragLabel = null;
        for (int i = 0; i < zeilen.Count; i++)
        {
            foreach (TextWort w in zeilen[i])
            {
                string t = w.Text.Trim().TrimEnd(':');
                // The first net label in page order is kept, even if it lies outside the totals
                // block; "Gesamtbetrag" counts as net here although the block search treats it as
                // an end label.
                if (netto.Contains(t, StringComparer.OrdinalIgnoreCase) && nettoLabel == null) nettoLabel = t;
                if (t.Equals("Endbetrag", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("Gesamtsumme", StringComparison.OrdinalIgnoreCase))
                    endbetragLabel ??= t;
            }
        }
        // The learned label replaces the default only when it differs beyond letter case.
        if (nettoLabel != null && !string.Equals(nettoLabel, merkmale.NettoWort, StringComparison.OrdinalIgnoreCase))
            merkmale.NettoWort = nettoLabel;
        if (endbetragLabel != null && !string.Equals(endbetragLabel, merkmale.EndbetragWort, StringComparison.OrdinalIgnoreCase))
            merkmale.EndbetragWort = endbetragLabel;
    }

    /// <summary>
    /// Prüft eine Fünf-Werte-Zeile (alt, Freikopien, Kopien, Preis, Netto):
    /// liefert den Nettobetrag, wenn Zählerdifferenz und Kopien × Preis stimmen.
    /// </summary>
    private static decimal? Validiere5(List<TextWort> zahlen, decimal? neu, decimal alt)
    {
        decimal freikopien = RechnungsExtraktor.ParseDezimal(zahlen[1].Text);
        decimal kopien = RechnungsExtraktor.ParseDezimal(zahlen[2].Text);
        decimal preis = RechnungsExtraktor.ParseDezimal(zahlen[3].Text);
        decimal netto = RechnungsExtraktor.ParseDezimal(zahlen[4].Text);
        // With no new reading the difference check is skipped, so only copies × price against net
        // decides. Example: old 10.000, new 10.600, 100 free, 500 copies, price 0,01 gives net
        // 5,00 and passes.
        bool neuOk = !neu.HasValue || Math.Abs((neu.Value - alt) - freikopien - kopien) <= 0.0001m;
        // Net may differ from copies × price by up to one cent, which covers rounding to two
        // places; the meter difference must match to 0.0001.
        bool nettoOk = Math.Abs((kopien * preis) - netto) <= 0.01m;
        return (neuOk && nettoOk) ? netto : null;
    }

    /// <summary>
    /// Lernt die Zählerfarben aus den Zeilen <b>unterhalb</b> der ersten
    /// <c>Zählerbeschreibung</c>: Standardfarben als erstes Wort sowie
    /// Textwörter, denen nur Zahlen folgen.
    /// </summary>
    private static List<string> LerneFarben(IReadOnlyList<List<TextWort>> zeilen)
    {
        List<string> farben = [];
        int startZeile = -1;
        for (int i = 0; i < zeilen.Count && startZeile < 0; i++)
            if (zeilen[i].Any(w => string.Equals(w.Text.Trim(), "Zählerbeschreibung", StringComparison.OrdinalIgnoreCase)))
                startZeile = i;
        if (startZeile < 0) return farben;

        Regex zahlenMuster = new(@"^\d{1,3}(?:\.\d{3})*$|^\d{1,3}(?:\.\d{3})*,\d{1,5}$");
        for (int i = startZeile + 1; i < zeilen.Count; i++)
        {
            List<TextWort> w = zeilen[i].Where(x => !string.IsNullOrWhiteSpace(x.Text) && x.Text.Trim() != "·")
                .OrderBy(x => x.X).ToList();
            if (w.Count < 2) continue;
            string ersterText = w[0].Text.Trim().ToLowerInvariant();
            // Standard-Zählerfarbe als erstes Wort
            if (Array.Exists(ZaehlerPositionsExtraktor.StandardFarben, f =>
                    string.Equals(f, ersterText, StringComparison.OrdinalIgnoreCase)))
            { if (!farben.Contains(ersterText)) farben.Add(ersterText); continue; }
            // Standortfarbe: Zeile mit Textwort + ≥2 Zahlen, die keine
            // Vermerk-Zeile ist (Doppelpunkt am Ende wie bei „Kd:" hält sie draußen)
            if (w.Count >= 3 && w.Skip(1).All(x => zahlenMuster.IsMatch(x.Text.Trim()))
                && ersterText.Length > 0 && ersterText.Any(char.IsLetter) && !ersterText.EndsWith(':')
                && !farben.Contains(ersterText))
                farben.Add(ersterText);
        }
        return farben;
    }

    /// <summary>
    /// Findet den Summenblock einer Zählerrechnung: Zeile mit <c>Netto</c>,
    /// <c>Nettobetrag</c> oder <c>Summe</c>, in der selbst oder in den nächsten
    /// drei Zeilen <c>Endbetrag</c>, <c>Gesamtsumme</c> oder <c>Gesamtbetrag</c> steht.
    /// </summary>
    private static int FindeZaehlerSummenblock(IReadOnlyList<List<TextWort>> zeilen)
    {
        // The last line can never start a totals block, because a block needs the label line plus
        // at least its own or a following end label; j starts at i, so a single line holding both
        // labels also counts.
        for (int i = 0; i < zeilen.Count - 1; i++)
        {
            if (!zeilen[i].Any(w => string.Equals(w.Text.Trim(), "Netto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(w.Text.Trim(), "Nettobetrag", StringComparison.OrdinalIgnoreCase)
                || string.Equals(w.Text.Trim(), "Summe", StringComparison.OrdinalIgnoreCase))) continue;
            // The end label may sit on the same line or up to three lines below; the earliest net
            // line with such a partner wins.
            for (int j = i; j <= Math.Min(zeilen.Count - 1, i + 3); j++)
                if (zeilen[j].Any(w => string.Equals(w.Text.Trim(), "Endbetrag", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(w.Text.Trim(), "Gesamtsumme", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(w.Text.Trim(), "Gesamtbetrag", StringComparison.OrdinalIgnoreCase)))
                    return i;
        }
        return -1;
    }
}
