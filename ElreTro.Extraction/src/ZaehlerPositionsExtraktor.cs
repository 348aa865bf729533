using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Positionsextraktion fuer Zaehlerformulare im Kurzformat: Geraet mit Vertragsnummer,
/// Zaehlerzeile je Farbe (Alt direkt als Zahl, Neu in der Folgezeile), Zeitraum-Zeile,
/// Pauschalen und Zaehlersummen mit Anzahl-x-Preis-Formel. Eine Formelabweichung wird
/// gemeldet, keine Positionen erfunden. Unbekannte Formen werden gemeldet (PRODUKT.md 2a).
/// </summary>
public static class ZaehlerPositionsExtraktor
{
    /// <summary>Spaltenkopf einer Zaehlerformular-Seite - eindeutiges Erkennungsmerkmal.</summary>
    public const string KopfMerkmal = "Zählerbeschreibung";

    /// <summary>
    /// Erkennt das Zaehlerformular-Kurzformat: den Spaltenkopf UND in seiner Naehe die
    /// Zaehler-Spalten "Zähler alt"/"Zähler neu". Der Spaltenkopf allein genuegt nicht - er
    /// kommt auch in anderen Rechnungen vor, wo an dieser Stelle ganz andere Zeilenarten stehen.
    /// </summary>
    public static bool IstZaehlerFormular(IReadOnlyList<List<TextWort>> zeilen)
    {
        // Only the first line that carries the column header counts. A second table further down
        // the document is never inspected here.
        int kopf = FindeZeilenIndex(zeilen, KopfMerkmal);
        if (kopf < 0)
        {
            return false;
        }
        // The window reaches four lines above and four below the header and is clamped to the list
        // bounds. A header on line 2 therefore checks lines 0 to 6.
        int von = Math.Max(0, kopf - 4);
        int bis = Math.Min(zeilen.Count - 1, kopf + 4);
        for (int i = von; i <= bis; i++)
        {
            string text = ZeilenText(zeilen[i]);
            // Either one of the two meter columns is enough. The header word alone also occurs on
            // unrelated invoices.
            if (text.Contains("Zähler alt", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Zähler neu", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Positionen des Zaehlerformulars: Pauschalen, Zaehlersummen und Kopien je Farbe.
    /// Auffaelligkeiten kommen in <paramref name="probleme"/>.
    /// </summary>
    public static List<RechnungsExtraktor.PositionsZeile> ExtrahierePositionen(
        IReadOnlyList<List<TextWort>> zeilen,
        List<string>? probleme = null,
        bool nullZaehlerAlsPosition = false,
        IReadOnlyCollection<string>? farben = null,
        ZaehlerMerkmale? merkmale = null)
    {
        // With no features passed in, the defaults of ZaehlerMerkmale apply.
        merkmale ??= new ZaehlerMerkmale();
        // Aus den Ersteinrichtungsdaten gelernte Farben ergaenzen die mitgelieferten
        // Standardfarben - ein neuer Zaehlertyp muss nicht nachgepflegt werden.
        if (farben != null && farben.Count > 0)
        {
            // The learned colours replace Farben in a new instance, and all other features are
            // copied across. The standard colours stay accepted anyway, because
            // VersucheZaehlerzeile also checks StandardFarben.
            merkmale = new ZaehlerMerkmale
            {
                Farben = farben.ToList(),
                GeraeteWoerter = merkmale.GeraeteWoerter,
                PauschaleWort = merkmale.PauschaleWort,
                VertragWort = merkmale.VertragWort,
                NettoWort = merkmale.NettoWort,
                EndbetragWort = merkmale.EndbetragWort,
                ZaehlerSummeWort = merkmale.ZaehlerSummeWort,
                VertragFenster = merkmale.VertragFenster,
                WertStruktur = merkmale.WertStruktur
            };
        }
        var positionen = new List<RechnungsExtraktor.PositionsZeile>();
        // Without a list from the caller, problems are collected into a local list that the caller
        // never sees.
        probleme ??= new List<string>();

        // Rows are read only below this header line. Anything above it, such as an address block,
        // is never taken as a line item.
        int kopfIndex = FindeZeilenIndex(zeilen, KopfMerkmal);
        if (kopfIndex < 0)
        {
            probleme.Add("Zaehlerformular: Tabellenkopf-Merkmal 'Zählerbeschreibung' nicht gefunden.");
            return positionen;
        }

        // Daten enden am Summenblock.
        int buchBis = FindeSummenBlock(zeilen, merkmale);
        // Without a totals block, the data runs to the last line. Any MwSt or net lines at the end
        // are then also scanned.
        if (buchBis < 0)
        {
            buchBis = zeilen.Count;
        }

        string geraetAktuell = string.Empty;
        string vertragAktuell = string.Empty;
        string zeitraumAktuell = string.Empty;
        int posIndex = 0;
        // Unrecognised lines are only reported once a device line has been seen. Text between the
        // header and the first device is ignored without a message.
        bool geraeteBlock = false;
        // Unclear lines are gathered first and reported after all other problems of the loop.
        var unklar = new List<string>();

        // Je nullbetragigem Zaehlerstand: die Position, das Geraet und die Zaehlerstands-Zeile
        // fuer die Langtext-Einordnung.
        var nullZaehler =
            new List<(RechnungsExtraktor.PositionsZeile Position, string Geraet, string Zeile)>();

        // buchBis is exclusive. The totals line itself is never read as a row.
        for (int i = kopfIndex + 1; i < buchBis; i++)
        {
            var zeile = zeilen[i];
            string zeilenText = ZeilenText(zeile);
            if (zeilenText.Length == 0)
            {
                continue;
            }

            // Device lines are tested before every other kind. A device line that also contains
            // the flat-fee or meter-sum word is therefore never booked.
            if (IstGeraeteZeile(zeile, merkmale))
            {
                geraeteBlock = true;
                geraetAktuell = BaueGeraeteBezeichnung(zeile, merkmale);
                // Contract number and period are read once per device line and carry over to every
                // row until the next device line. Before the first device they are empty.
                vertragAktuell = LiesVertragsnummer(zeilen, i, buchBis, merkmale);
                zeitraumAktuell = LiesZaehlerZeitraum(zeilen, i, buchBis, merkmale);
                continue;
            }

            // The meter-sum test comes before the flat-fee test, so a line containing both words
            // is treated as a meter sum.
            if (IstZaehlerSummenZeile(zeilenText, merkmale))
            {
                // Der Betrag steht rechts in der Zeile oder in einer der beiden Folgezeilen.
                string buchText = zeilenText;
                // The amount is the rightmost money value in the line, taken from the word with
                // the largest X.
                var (seitenBetragZ, zelleZ) = LiesGeldwert(zeile);
                if (seitenBetragZ is null)
                {
                    int w = 0;
                    // The search reads at most two following lines and never crosses buchBis. It
                    // stops early at a VAT or net line so that a subtotal is not taken as the
                    // amount. The text of each line read is appended to buchText, so the formula
                    // can also span several lines.
                    while (seitenBetragZ is null && i + w + 1 < buchBis && w < 2)
                    {
                        w++;
                        var weiter = zeilen[i + w];
                        string weiterText = ZeilenText(weiter);
                        if (weiterText.Contains("MwSt", StringComparison.OrdinalIgnoreCase)
                            || weiterText.Contains(merkmale.NettoWort, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        buchText += " " + weiterText;
                        var (betrag, zelle) = LiesGeldwert(weiter);
                        if (betrag != null && zelle != null)
                        {
                            seitenBetragZ = betrag;
                            zelleZ = zelle;
                        }
                    }
                }

                if (seitenBetragZ is null || zelleZ is null)
                {
                    // Nur melden, wenn keine Pauschale den Betrag traegt - eine Position waere
                    // an sich erfunden (Grundsatz 2a).
                    if (!positionen.Any(p => p.Bezeichnung.StartsWith("Pauschale", StringComparison.Ordinal)))
                    {
                        probleme.Add($"Zaehlerformular: Zählersummen-Betrag unlesbar in '{buchText}'.");
                    }
                }
                else
                {
                    // The price must be read before the copy count, because the count is only
                    // accepted when count times price matches the amount.
                    decimal buchPreis = LiesZaehlerSummenPreis(buchText);
                    // On a contradiction the copy count is 0. The position is still booked, with
                    // the amount as quantity 1, and the contradiction is reported.
                    decimal buchKopien = LiesZaehlerSummenKopien(buchText, buchPreis, seitenBetragZ.Value, out string? widerspruch);
                    if (widerspruch is not null)
                    {
                        probleme.Add($"Zaehlerformular: Rechenformel der Zählersumme geht nicht auf ({widerspruch}) in '{buchText}'.");
                    }
                    // posIndex only numbers the positions provisionally.
                    // MitZaehlerstaendenImLangtext renumbers them at the end.
                    posIndex++;
                    var langtext = new List<string>();
                    if (zeitraumAktuell.Length > 0)
                    {
                        langtext.Add($"Zeitraum {zeitraumAktuell}");
                    }

                    if (vertragAktuell.Length > 0)
                    {
                        langtext.Add($"Vertragsnummer {vertragAktuell}");
                    }

                    // The copies line appears only when both values are positive. A sum without a
                    // readable formula therefore carries only period and contract in its long
                    // text.
                    if (buchKopien > decimal.Zero && buchPreis > decimal.Zero)
                    {
                        langtext.Add($"{buchKopien.ToString("N0", De)} Kopien zu {buchPreis.ToString("0.####", De)} EUR");
                    }
                    positionen.Add(new RechnungsExtraktor.PositionsZeile(
                        posIndex.ToString(CultureInfo.InvariantCulture),
                        ("Kopien gesamt " + geraetAktuell).Trim(),
                        string.Join("\n", langtext),
                        buchKopien > decimal.Zero ? buchKopien : decimal.One,
                        buchKopien > decimal.Zero ? buchPreis : seitenBetragZ.Value,
                        seitenBetragZ.Value, zelleZ.Seite, zelleZ.X, zelleZ.Y));
                }
                continue;
            }

            if (IstPauschalenZeile(zeilenText, merkmale))
            {
                // Pauschale mit Abrechnungszeitraum.
                var (seitenBetrag, seite) = LiesGeldwert(zeile);
                // A flat-fee line without a readable money value is dropped silently. It is
                // neither booked nor reported.
                if (seitenBetrag != null && seite != null)
                {
                    posIndex++;
                    // The flat fee takes its own period from its line text, not the meter period
                    // of the device. Without a date range in the line it has no period.
                    string pZeitraum = LiesZeitraumText(zeilenText);
                    var langtext = new List<string>();
                    if (pZeitraum.Length > 0)
                    {
                        langtext.Add($"Zeitraum {pZeitraum}");
                    }

                    if (vertragAktuell.Length > 0)
                    {
                        langtext.Add($"Vertragsnummer {vertragAktuell}");
                    }

                    // The "Pauschale" prefix is what line 155 and MitZaehlerstaendenImLangtext
                    // recognise. Changing it changes both checks.
                    string bez = geraetAktuell.Length > 0 ? "Pauschale " + geraetAktuell : "Pauschale";
                    positionen.Add(new RechnungsExtraktor.PositionsZeile(
                        posIndex.ToString(CultureInfo.InvariantCulture),
                        bez,
                        string.Join("\n", langtext),
                        1m, seitenBetrag.Value, seitenBetrag.Value, seite.Seite, seite.X, seite.Y));
                }
                continue;
            }

            // Only a line that starts with a colour and contains nothing but meter numbers or
            // prices counts as a meter row. Everything else ends up here.
            if (!VersucheZaehlerzeile(zeile, merkmale.Farben, out string farbe, out var zahlen))
            {
                if (geraeteBlock && !IstHarmloseNebenzeile(zeile, merkmale))
                {
                    unklar.Add(zeilenText);
                }
                continue;
            }

            // The first number after the colour is always read as the old meter reading, whatever
            // structure follows.
            decimal zaehlerAlt = RechnungsExtraktor.ParseDezimal(zahlen[0].Text);

            // Spaltenstruktur: konfiguriert oder aus der Anzahl der Zahlen abgeleitet.
            var spalten = LoeseWertStruktur(zeilen, i, zahlen, merkmale);
            // A structure is only used when it has as many columns as the row has numbers and
            // names net, copies and price. Otherwise the row falls to the short form or is
            // reported as an unknown format.
            if (spalten != null && spalten.Count == zahlen.Count
                && spalten.Contains(ZaehlerSpalte.Netto) && spalten.Contains(ZaehlerSpalte.Kopien)
                && spalten.Contains(ZaehlerSpalte.Preis))
            {
                int xAlt = spalten.IndexOf(ZaehlerSpalte.ZaehlerAlt);
                int xFrei = spalten.IndexOf(ZaehlerSpalte.Freikopien);
                int xKopien = spalten.IndexOf(ZaehlerSpalte.Kopien);
                int xPreis = spalten.IndexOf(ZaehlerSpalte.Preis);
                int xNetto = spalten.IndexOf(ZaehlerSpalte.Netto);

                // Die Werte muessen zur Struktur passen - eine unerklaerte Abweichung wird
                // gemeldet statt geraten (Grundsatz 2b).
                var nettoZahl = zahlen[xNetto];
                // Old reading and free copies are only checked if the structure contains them. A
                // net value without exactly two decimals fails the check, and the whole row is
                // skipped.
                if ((xAlt >= 0 && !ZaehlerRegex.IsMatch(zahlen[xAlt].Text.Trim()))
                    || (xFrei >= 0 && !ZaehlerRegex.IsMatch(zahlen[xFrei].Text.Trim()))
                    || !ZaehlerRegex.IsMatch(zahlen[xKopien].Text.Trim())
                    || !PreisRegex.IsMatch(zahlen[xPreis].Text.Trim())
                    || !GeldRegex.IsMatch(nettoZahl.Text.Trim()))
                {
                    probleme.Add($"Zaehlerformular: Wertzeile '{zeilenText}' hat ein unerwartetes Zahlenformat.");
                    continue;
                }
                decimal frei = xFrei < 0 ? decimal.Zero : RechnungsExtraktor.ParseDezimal(zahlen[xFrei].Text);
                decimal kop = RechnungsExtraktor.ParseDezimal(zahlen[xKopien].Text);
                decimal preisZ = RechnungsExtraktor.ParseDezimal(zahlen[xPreis].Text);
                decimal netto = RechnungsExtraktor.ParseDezimal(nettoZahl.Text);

                // Gegenrechnung: Alt/Neu aus der Folgezeile, falls vorhanden.
                var neu = LiesZaehlerNeu(zeilen, i + 1, buchBis);
                if (neu != null)
                {
                    // For example, new 12.500 minus old 12.000 minus 100 free copies gives 400
                    // expected copies. A printed count of 380 is reported, but the row is still
                    // booked with the printed count.
                    decimal erwartet = neu.Value - zaehlerAlt - frei;
                    if (Math.Abs(erwartet - kop) > 0.0001m)
                    {
                        probleme.Add($"Zaehlerformular: Kopien ({kop.ToString("N0", De)}) passen nicht zu " +
                                     $"neu - alt - Freikopien ({neu.Value.ToString("N0", De)} - {zaehlerAlt.ToString("N0", De)} - {frei.ToString("N0", De)}) in '{zeilenText}'.");
                    }
                }

                // Ohne abrechenbare Kopien keine Position (Grundsatz 2a), bei Zaehlermiete-
                // Verbrauch doch eine nullbetragige "Zaehlerstand"-Position (DATENFORMATE.md 2b).
                if (kop <= 0m && !nullZaehlerAlsPosition)
                {
                    continue;
                }
                posIndex++;
                // "Zählerstand" names the zero-copy positions. These are later folded into another
                // position's long text.
                string farbBez = kop > 0m ? ("Kopien " + farbe + " " + geraetAktuell).Trim() : ("Zählerstand " + farbe + " " + geraetAktuell).Trim();
                var lt = new List<string>();
                if (zeitraumAktuell.Length > 0)
                {
                    lt.Add($"Zeitraum {zeitraumAktuell}");
                }

                if (vertragAktuell.Length > 0)
                {
                    lt.Add($"Vertragsnummer {vertragAktuell}");
                }

                string staende = $"Zähler alt {zaehlerAlt.ToString("N0", De)}"
                    + (neu is null ? string.Empty : $", neu {neu.Value.ToString("N0", De)}")
                    + (frei > 0m ? $", Freikopien {frei.ToString("N0", De)}" : string.Empty);
                lt.Add(staende);
                // This hint text must match the one passed at line 314, so the standalone position
                // and the attached long-text line say the same thing.
                if (kop <= 0m)
                {
                    // Der Betrag ist die Zaehlermiete, der Verbrauch ist nullbetragig abgerechnet.
                    lt.Add("keine berechneten Kopien");
                }
                // With zero copies, price and total are forced to 0 even if the row prints a price
                // and a net value.
                positionen.Add(new RechnungsExtraktor.PositionsZeile(
                    posIndex.ToString(CultureInfo.InvariantCulture),
                    farbBez,
                    string.Join("\n", lt),
                    kop,
                    kop > 0m ? preisZ : decimal.Zero,
                    kop > 0m ? netto : decimal.Zero,
                    nettoZahl.Seite, nettoZahl.X, nettoZahl.Y));
                if (kop <= 0m)
                {
                    // positionen[^1] is the position just added. Its reference identity is what
                    // MitZaehlerstaendenImLangtext looks up.
                    nullZaehler.Add((positionen[^1], geraetAktuell, ZaehlerstandsZeile(farbe, zeitraumAktuell, staende, "keine berechneten Kopien")));
                }
            }
            else if (zahlen.Count <= 2)
            {
                // Kurzform ohne Preis und Nettowert: neben Alt hoechstens eine zweite Zahl -
                // Freikopien oder, unter der Kopien-Spalte, die Kopien selbst.
                bool unterKopienSpalte = zahlen.Count == 2 && IstKopienSpalte(zeilen, zahlen[1]);
                decimal zweiteZahl = zahlen.Count == 2 ? RechnungsExtraktor.ParseDezimal(zahlen[1].Text) : decimal.Zero;
                decimal freiKurz = unterKopienSpalte ? decimal.Zero : zweiteZahl;
                var neuKurz = LiesZaehlerNeu(zeilen, i + 1, buchBis);
                // Without a new reading, (alt + frei) - alt - frei gives 0. For example, old
                // 5.000, free 200 and new 5.300 give 100 copies. Under the copies column the value
                // is always 0, because no price exists to bill it with.
                decimal kopKurz = unterKopienSpalte ? decimal.Zero : (neuKurz ?? zaehlerAlt + freiKurz) - zaehlerAlt - freiKurz;
                // Calculated copies without price or net value are reported but not booked, since
                // no amount can be derived.
                if (neuKurz.HasValue && kopKurz > 0m)
                {
                    probleme.Add($"Zaehlerformular: Zeile '{zeilenText}' ohne Preis/Nettowert, aber {kopKurz.ToString("N0", De)} berechnete Kopien - Format pruefen.");
                }
                // Copies that could be calculated, on a line without price, create no position
                // even when zero readings are requested. A reading without a following line still
                // does.
                if (kopKurz <= 0m && nullZaehlerAlsPosition)
                {
                    // Zaehlermiete-Verbrauch: "Zaehlerstand"-Position, nullbetragig, Staende sichtbar
                    // (DATENFORMATE.md 2b).
                    posIndex++;
                    var ltKurz = new List<string>();
                    if (zeitraumAktuell.Length > 0)
                    {
                        ltKurz.Add($"Zeitraum {zeitraumAktuell}");
                    }

                    if (vertragAktuell.Length > 0)
                    {
                        ltKurz.Add($"Vertragsnummer {vertragAktuell}");
                    }

                    ltKurz.Add("Zähler alt " + zaehlerAlt.ToString("N0", De)
                        + (neuKurz.HasValue ? ", neu " + neuKurz.Value.ToString("N0", De) : string.Empty)
                        + (freiKurz > 0m ? ", Freikopien " + freiKurz.ToString("N0", De) : string.Empty)
                        + (unterKopienSpalte ? ", Kopien " + zweiteZahl.ToString("N0", De) : string.Empty));
                    ltKurz.Add(unterKopienSpalte ? "Kopien ohne Preis, nicht einzeln berechnet" : "keine berechneten Kopien");
                    // The position anchors to the colour word, because this row has no net value.
                    var farbZelle = zahlen[0];
                    // Menge bleibt 0: die Kopien sind nicht einzeln berechnet.
                    positionen.Add(new RechnungsExtraktor.PositionsZeile(
                        posIndex.ToString(CultureInfo.InvariantCulture),
                        ("Zählerstand " + farbe + " " + geraetAktuell).Trim(),
                        string.Join("\n", ltKurz),
                        decimal.Zero, decimal.Zero, decimal.Zero,
                        farbZelle.Seite, farbZelle.X, farbZelle.Y));
                    // ltKurz[^2] is the readings line, because the hint was added last. The order
                    // of the two Add calls must not change.
                    nullZaehler.Add((positionen[^1], geraetAktuell,
                        ZaehlerstandsZeile(farbe, zeitraumAktuell, ltKurz[^2], unterKopienSpalte ? "ohne Preis, nicht einzeln berechnet" : "keine berechneten Kopien")));
                }
            }
            else
            {
                // Colour rows with three numbers, or with four numbers whose new reading
                // contradicts the layout, end up here.
                probleme.Add($"Zaehlerformular: Zaehlerzeile '{zeilenText}' mit {zahlen.Count} Zahlen - unbekanntes Format.");
            }
        }

        foreach (var z in unklar)
        {
            probleme.Add($"Zaehlerformular: Zeile keiner bekannten Art zugeordnet - bitte pruefen: '{z}'.");
        }

        // Zero readings are folded into neighbouring positions only after the loop, once all
        // positions of every device exist.
        return MitZaehlerstaendenImLangtext(positionen, nullZaehler);
    }

    /// <summary>Langtext-Zeile eines nullbetragigen Zaehlerstands (DATENFORMATE.md 2b).</summary>
    private static string ZaehlerstandsZeile(string farbe, string zeitraum, string staende, string hinweis)
    {
        // A hint starting with "ohne" joins with a space, and others with a comma. For example:
        // "Zählerstand schwarz (01.01.2024 - 31.03.2024): Zähler alt 5.000, keine berechneten
        // Kopien".
        return $"Zählerstand {farbe}{(zeitraum.Length > 0 ? " (" + zeitraum + ")" : string.Empty)}: {staende}"
            + (hinweis.StartsWith("ohne", StringComparison.Ordinal) ? " " + hinweis : ", " + hinweis);
    }

    /// <summary>
    /// Haengt jeden nullbetragigen Zaehlerstand an den Langtext einer Position desselben Geraetes
    /// (zuerst davor, sonst danach) und entfernt die alleinstehende Zaehlerstand-Position. Findet
    /// sich keine, nimmt die erste "Kopien gesamt"-Position die Zeile mit dem Geraet davor auf.
    /// </summary>
    private static List<RechnungsExtraktor.PositionsZeile> MitZaehlerstaendenImLangtext(
        List<RechnungsExtraktor.PositionsZeile> positionen,
        List<(RechnungsExtraktor.PositionsZeile Position, string Geraet, string Zeile)> nullZaehler)
    {
        // Without zero readings, the list is returned unchanged and not renumbered.
        if (nullZaehler.Count == 0)
        {
            return positionen;
        }
        // Positions are compared by reference. The set excludes every zero-reading position from
        // being a target, including the current one.
        var ohneVerbrauch = nullZaehler.Select(n => n.Position).ToHashSet();
        var liste = positionen.ToList();
        foreach (var (position, geraet, zeile) in nullZaehler)
        {
            // The own index is looked up again each round, because earlier removals shift the
            // list.
            int eigeneStelle = liste.IndexOf(position);
            // "Kopien gesamt"-Summen kommen nur als Rueckfall in Frage.
            int stelle = liste.FindLastIndex(eigeneStelle, p =>
                !ohneVerbrauch.Contains(p) && !(p.Bezeichnung.StartsWith("Kopien gesamt", StringComparison.Ordinal))
                && geraet.Length > 0 && p.Bezeichnung.EndsWith(geraet, StringComparison.Ordinal));
            if (stelle < 0)
            {
                // Only if nothing earlier fits does the search go forwards to the next position of
                // the device.
                stelle = liste.FindIndex(eigeneStelle, p =>
                    !ohneVerbrauch.Contains(p) && !(p.Bezeichnung.StartsWith("Kopien gesamt", StringComparison.Ordinal))
                    && geraet.Length > 0 && p.Bezeichnung.EndsWith(geraet, StringComparison.Ordinal));
            }
            string langtext = zeile;
            if (stelle < 0)
            {
                // The fallback is the first "Kopien gesamt" position in the whole list, even one
                // belonging to another device. The device prefix in the long text keeps the line
                // attributable.
                int vorSumme = liste.FindIndex(p => p.Bezeichnung.StartsWith("Kopien gesamt", StringComparison.Ordinal));
                if (vorSumme >= 0)
                {
                    stelle = vorSumme;
                    langtext = geraet.Length > 0 ? geraet + ": " + zeile : zeile;
                }
            }
            if (stelle >= 0)
            {
                var vor = liste[stelle];
                // MitBeschreibung creates a replacement, so the list slot must be reassigned.
                liste[stelle] = vor.MitBeschreibung(vor.Beschreibung.Length == 0 ? langtext : vor.Beschreibung + "\n" + langtext);
                // Die alleinstehende Zaehlerzeile ist jetzt Langtext der Buchung - nicht doppelt.
                liste.RemoveAt(eigeneStelle);
            }
        }
        // Positionsnummern lueckenlos neu durchzaehlen.
        return liste.Select((p, i) => p.Position == (i + 1).ToString(CultureInfo.InvariantCulture)
            ? p
            : new RechnungsExtraktor.PositionsZeile((i + 1).ToString(CultureInfo.InvariantCulture),
                p.Bezeichnung, p.Beschreibung, p.Menge, p.Einzelpreis, p.Gesamt, p.Seite, p.X, p.Y)).ToList();
    }

    /// <summary>
    /// Nebenzeilen ohne Rechnungsinhalt: Vertragsnummer, Zeitraum-Zeile, Textzeilen ohne Ziffern,
    /// MwSt-Zeilen und reine Wertezeilen.
    /// </summary>
    private static bool IstHarmloseNebenzeile(List<TextWort> zeile, ZaehlerMerkmale merkmale)
    {
        string text = ZeilenText(zeile);
        // The colon is optional here, while LiesVertragsnummer requires it. A line "Vertrag 123"
        // is therefore harmless but yields no contract number.
        if (Regex.IsMatch(text, Regex.Escape(merkmale.VertragWort) + @":?\s*\d+"))
        {
            return true;
        }
        if (text.StartsWith("Zeitraum", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Any line without a digit is harmless, which covers all purely textual remarks.
        if (!zeile.Any(w => w.Text.Any(char.IsDigit)) && text.Length > 0)
        {
            return true;
        }
        if (text.Contains("MwSt", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Reine Wertezeile: nur Zaehlerstaende, Preise, Geldbetraege und "EUR".
        var werte = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·").ToList();
        // Two or more words that are all numbers or "EUR" are treated as a continuation of a meter
        // row, for example the new reading next to an amount.
        if (werte.Count >= 2
            && werte.All(w => ZaehlerRegex.IsMatch(w.Text.Trim()) || PreisRegex.IsMatch(w.Text.Trim())
                || GeldRegex.IsMatch(w.Text.Trim()) || w.Text.Trim().Equals("EUR", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        if (werte.Count == 1)
        {
            string einzeln = werte[0].Text.Trim();
            if (ZaehlerRegex.IsMatch(einzeln) || PreisRegex.IsMatch(einzeln))
            {
                return true;
            }
            // Single words that occur as leftover column captions.
            if (einzeln.Equals("EUR", StringComparison.OrdinalIgnoreCase)
                || einzeln.Equals("NO", StringComparison.OrdinalIgnoreCase)
                || einzeln.Equals("ME", StringComparison.OrdinalIgnoreCase)
                || einzeln.Equals("Nettowert", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Spaltenstruktur der Zaehlerzeile: konfiguriert fuer die Anzahl der Zahlen, sonst die
    /// bekannten Formen mit vier oder fuenf Zahlen.
    /// </summary>
    private static List<ZaehlerSpalte>? LoeseWertStruktur(
        IReadOnlyList<List<TextWort>> zeilen, int zeilenIndex, List<TextWort> zahlen, ZaehlerMerkmale merkmale)
    {
        // Eine konfigurierte Struktur fuer diese Zahlenanzahl hat Vorrang.
        if (merkmale.WertStruktur.TryGetValue(zahlen.Count, out var konfiguriert) && konfiguriert.Count == zahlen.Count)
        {
            return konfiguriert;
        }
        switch (zahlen.Count)
        {
            case 4:
            {
                // Alt, Anzahl, Preis, Netto - sofern eine Folgezeile Neu = Alt + Anzahl nicht widerlegt.
                var spalten = new List<ZaehlerSpalte> { ZaehlerSpalte.ZaehlerAlt, ZaehlerSpalte.Kopien, ZaehlerSpalte.Preis, ZaehlerSpalte.Netto };
                decimal alt = RechnungsExtraktor.ParseDezimal(zahlen[0].Text);
                decimal anzahl = RechnungsExtraktor.ParseDezimal(zahlen[1].Text);
                // This check scans to the end of all lines, not to buchBis, so a new reading just
                // above the totals block is still considered.
                var neu = LiesZaehlerNeu(zeilen, zeilenIndex + 1, zeilen.Count);
                return neu == null || Math.Abs(neu.Value - alt - anzahl) <= 0.0001m
                    ? spalten
                    : null;
            }
            // Five numbers are taken as this layout without any cross-check. The format check in
            // the caller then applies.
            case 5:
                // Alt, Freikopien, Anzahl, Preis, Netto.
                return new() { ZaehlerSpalte.ZaehlerAlt, ZaehlerSpalte.Freikopien, ZaehlerSpalte.Kopien, ZaehlerSpalte.Preis, ZaehlerSpalte.Netto };
            default:
                return null;
        }
    }

    /// <summary>
    /// Steht die Zahl naeher unter der Spalte "Kopien" als unter der Spalte "Freikopien" des
    /// Tabellenkopfs derselben Seite? Dann ist sie die Kopienzahl, nicht die Freikopien.
    /// </summary>
    private static bool IstKopienSpalte(IReadOnlyList<List<TextWort>> zeilen, TextWort zahl)
    {
        TextWort? freiBalken = null;
        TextWort? kopienBalken = null;
        // Spaltenkoepfe innerhalb von 3 Zeilen um den Tabellenkopf derselben Seite.
        int zahlZeile = Enumerable.Range(0, zeilen.Count)
            .FirstOrDefault(i => zeilen[i].Any(w => w.Seite == zahl.Seite && w.Text.Trim().Equals(KopfMerkmal, StringComparison.OrdinalIgnoreCase)), -1);
        if (zahlZeile >= 0)
        {
            // The window covers the header line itself, three lines above and three below.
            for (int i = Math.Max(0, zahlZeile - 3); i < Math.Min(zeilen.Count, zahlZeile + 4); i++)
            {
                foreach (var w in zeilen[i].Where(w => w.Seite == zahl.Seite))
                {
                    string t = w.Text.Trim();
                    if (freiBalken == null && t.Equals("Freikopien", StringComparison.OrdinalIgnoreCase))
                    {
                        freiBalken = w;
                    }
                    else if (kopienBalken == null && t.Equals("Kopien", StringComparison.OrdinalIgnoreCase))
                    {
                        kopienBalken = w;
                    }
                }
            }
        }
        if (freiBalken == null || kopienBalken == null)
        {
            return false;
        }
        // Centres are compared, so numbers right-aligned under a wider caption are still assigned
        // correctly. A tie counts as free copies.
        double mitte = zahl.X + zahl.Breite / 2;
        return Math.Abs(mitte - (kopienBalken.X + kopienBalken.Breite / 2)) < Math.Abs(mitte - (freiBalken.X + freiBalken.Breite / 2));
    }

    /// <summary>Index der ersten Zeile mit dem gesuchten Wort.</summary>
    private static int FindeZeilenIndex(IReadOnlyList<List<TextWort>> zeilen, string wort)
    {
        for (int i = 0; i < zeilen.Count; i++)
        {
            foreach (var w in zeilen[i])
            {
                // Matching is against whole words only, so the header word inside a longer word is
                // not found.
                if (string.Equals(w.Text.Trim(), wort, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Zeilenindex des Summenblocks: eine Zeile mit dem Netto-Wort, in der oder in den
    /// drei Zeilen darunter das Endbetrag-Wort steht.
    /// </summary>
    private static int FindeSummenBlock(IReadOnlyList<List<TextWort>> zeilen, ZaehlerMerkmale merkmale)
    {
        for (int i = 0; i < zeilen.Count; i++)
        {
            if (!zeilen[i].Any(w => string.Equals(w.Text.Trim(), merkmale.NettoWort, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // The window starts at the net line itself, so net and final amount on one line also
            // qualify. The first qualifying net line wins.
            for (int j = i; j <= Math.Min(zeilen.Count - 1, i + 3); j++)
            {
                if (zeilen[j].Any(w => string.Equals(w.Text.Trim(), merkmale.EndbetragWort, StringComparison.OrdinalIgnoreCase)))
                {
                    return i;
                }
            }
        }
        return -1;
    }

    /// <summary>
    /// Geraetezeile: ein konfiguriertes Geraetewort, oder eine 2-4-stellige Nummer als erste
    /// Zelle mit buchstabenhaltigem Text dahinter. Zaehlerzeilen beginnen mit einer Farbe.
    /// </summary>
    private static bool IstGeraeteZeile(List<TextWort> zeile, ZaehlerMerkmale merkmale)
    {
        // A configured device word anywhere in the line is enough.
        if (zeile.Any(w => merkmale.IstGeraeteWort(w.Text.Trim())))
        {
            return true;
        }
        var texte = zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0).ToList();
        if (texte.Count < 2)
        {
            return false;
        }
        // Two to four digits followed by text with a Latin letter. A colour row starts with a
        // word, so it never passes here. Umlauts alone do not count as letters here.
        return Regex.IsMatch(texte[0], @"^\d{2,4}$") && texte.Skip(1).Any(w => Regex.IsMatch(w, @"[A-Za-z]"));
    }

    /// <summary>
    /// Bezeichnung des Geraetes aus der Geraetezeile, gekappt am "S/N"-Wort oder an einem
    /// konfigurierten Geraetewort.
    /// </summary>
    private static string BaueGeraeteBezeichnung(List<TextWort> zeile, ZaehlerMerkmale merkmale)
    {
        // Colons and filler dots are dropped before joining, so the name carries no punctuation
        // leftovers.
        var texte = zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0 && t != ":" && t != "·").ToList();
        // Everything from the serial-number marker or a device word onwards is cut. If the line
        // starts with a device word, the name is empty.
        int kappe = texte.FindIndex(t => string.Equals(t, "S/N", StringComparison.OrdinalIgnoreCase)
            || merkmale.GeraeteWoerter.Any(g => string.Equals(t, g.Trim(), StringComparison.OrdinalIgnoreCase)));
        if (kappe >= 0)
        {
            texte = texte.Take(kappe).ToList();
        }
        return string.Join(" ", texte);
    }

    /// <summary>Vertragsnummer dieses Geraetes ("Vertrag: 123") in den Zeilen direkt unter der
    /// Geraetezeile, innerhalb des konfigurierten Fensters.</summary>
    private static string LiesVertragsnummer(IReadOnlyList<List<TextWort>> zeilen, int geraetIndex, int ende, ZaehlerMerkmale merkmale)
    {
        // The window is at least one line. The search never goes past the end of the data.
        int fenster = Math.Max(1, merkmale.VertragFenster);
        for (int j = geraetIndex + 1; j < Math.Min(geraetIndex + 1 + fenster, ende); j++)
        {
            var m = Regex.Match(ZeilenText(zeilen[j]), Regex.Escape(merkmale.VertragWort) + @":\s*(\d+)");
            if (m.Success)
            {
                return m.Groups[1].Value;
            }
        }
        return string.Empty;
    }

    /// <summary>Zaehlerzeitraum dieses Geraetes: "Zeitraum Zähler: TT.MM.JJJJ - TT.MM.JJJJ".</summary>
    private static string LiesZaehlerZeitraum(IReadOnlyList<List<TextWort>> zeilen, int geraetIndex, int ende, ZaehlerMerkmale merkmale)
    {
        for (int j = geraetIndex + 1; j < ende; j++)
        {
            // Der Zeitraum steht vor der ersten Zaehlerzeile; ab dem naechsten Geraet gehoert
            // ein Zeitraum nicht mehr zu diesem.
            if (IstGeraeteZeile(zeilen[j], merkmale) || VersucheZaehlerzeile(zeilen[j], merkmale.Farben, out _, out _))
            {
                return string.Empty;
            }
            // Only the "Zeitraum Zähler" form is read. A plain "Zeitraum" line is harmless but
            // gives no period.
            var m = Regex.Match(ZeilenText(zeilen[j]), @"Zeitraum\s+Zähler\s*:?\s*(\d{2}\.\d{2}\.\d{4})\s*-\s*(\d{2}\.\d{2}\.\d{4})");
            if (m.Success)
            {
                return m.Groups[1].Value + " - " + m.Groups[2].Value;
            }
        }
        return string.Empty;
    }

    /// <summary>Abrechnungszeitraum aus einem Pauschalen-Text.</summary>
    private static string LiesZeitraumText(string zeilenText)
    {
        var m = Regex.Match(zeilenText, @"(\d{2}\.\d{2}\.\d{4})\s*-\s*(\d{2}\.\d{2}\.\d{4})");
        return m.Success ? m.Groups[1].Value + " - " + m.Groups[2].Value : string.Empty;
    }

    private static bool IstPauschalenZeile(string text, ZaehlerMerkmale merkmale)
    {
        // This is a substring match, so the word inside a longer word also marks a flat fee.
        return text.Contains(merkmale.PauschaleWort, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IstZaehlerSummenZeile(string text, ZaehlerMerkmale merkmale)
    {
        // The sum word counts at the start of the line or as a whole word between spaces. At the
        // end of the line it does not count.
        return text.StartsWith(merkmale.ZaehlerSummeWort, StringComparison.OrdinalIgnoreCase)
               || text.Contains(" " + merkmale.ZaehlerSummeWort + " ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Formel der Zaehlersumme: "[Saldo =] Summand - (Subtrahend) x Preis". Zahlen ohne
    /// angrenzende Ziffer, Komma oder Punkt, damit kein Teil einer Dezimalzahl als Kopienzahl gilt.
    /// </summary>
    private static readonly Regex SummenFormelRegex = new(
        @"(?<![\d.,])(?<a>\d{1,3}(?:\.\d{3})*)(?![\d,])(?:\s*-\s*(?<b>\d{1,3}(?:\.\d{3})*(?![\d,]))?)?\s*=?\s*(?<c>\d{1,3}(?:\.\d{3})*(?![\d,]))?\s*x(?![a-zA-Z])", RegexOptions.Compiled);

    /// <summary>
    /// Kopienzahl der Zaehlersumme aus der Formel (Summand - Subtrahend). Ein gedruckter Saldo,
    /// der nicht aufgeht, oder ein Produkt mit dem Preis, das nicht den Betrag ergibt, wird als
    /// Widerspruch gemeldet; dann 0.
    /// </summary>
    private static decimal LiesZaehlerSummenKopien(string text, decimal preis, decimal betrag, out string? widerspruch)
    {
        widerspruch = null;
        var m = SummenFormelRegex.Match(text);
        if (!m.Success)
        {
            return decimal.Zero;
        }
        decimal summand = RechnungsExtraktor.ParseDezimal(m.Groups["a"].Value);
        decimal subtrahend = m.Groups["b"].Success ? RechnungsExtraktor.ParseDezimal(m.Groups["b"].Value) : decimal.Zero;
        decimal saldo = summand - subtrahend;
        if (m.Groups["c"].Success)
        {
            decimal gezeigter = RechnungsExtraktor.ParseDezimal(m.Groups["c"].Value);
            // A printed balance that differs from summand minus subtrahend is a contradiction, and
            // the copy count is discarded.
            if (gezeigter != saldo)
            {
                widerspruch = $"{summand.ToString("N0", De)} - {subtrahend.ToString("N0", De)} ergibt nicht {gezeigter.ToString("N0", De)}";
                return decimal.Zero;
            }
        }
        // A zero or negative balance gives no copies, without any message.
        if (saldo <= decimal.Zero)
        {
            return decimal.Zero;
        }
        // Saldo x Preis muss auf den gelesenen Betrag kommen (DATENFORMATE.md 2c).
        if (preis > decimal.Zero && Math.Abs(Math.Round((saldo * preis), 2) - betrag) > 0.01m)
        {
            widerspruch = $"{saldo.ToString("N0", De)} × {preis.ToString("0.####", De)} ergibt nicht {betrag.ToString("N2", De)}";
            return decimal.Zero;
        }
        return saldo;
    }

    /// <summary>Preis hinter dem "x" der Formel der Zaehlersumme, sonst 0.</summary>
    private static decimal LiesZaehlerSummenPreis(string text)
    {
        // The price needs a decimal comma. "x 3" is not read as a price.
        var m = Regex.Match(text, @"x\s*(\d{1,3}(?:\.\d{3})*,\d{1,5})");
        return m.Success ? RechnungsExtraktor.ParseDezimal(m.Groups[1].Value) : decimal.Zero;
    }

    /// <summary>Rechts liegender Geldbetrag der Zeile.</summary>
    private static (decimal? Wert, TextWort? Zelle) LiesGeldwert(List<TextWort> zeile)
    {
        // Words are taken from right to left, so the amount column wins over any money value
        // further left in the line.
        foreach (var wort in zeile.OrderByDescending(w => w.X))
        {
            string t = wort.Text.Trim();
            if (GeldRegex.IsMatch(t))
            {
                return (RechnungsExtraktor.ParseDezimal(t), wort);
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Farbwort ganz links + nur Zaehlerzahlen oder Preise rechts = Zaehlerzeile.
    /// </summary>
    private static bool VersucheZaehlerzeile(List<TextWort> zeile, IReadOnlyCollection<string> farben, out string farbe, out List<TextWort> zahlen)
    {
        farbe = string.Empty;
        zahlen = new List<TextWort>();
        // The order follows X, not the order in the list, so the colour must be the leftmost word.
        var wörter = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·")
                              .OrderBy(w => w.X).ToList();
        if (wörter.Count < 2)
        {
            return false;
        }
        string erstes = wörter[0].Text.Trim().ToLowerInvariant();
        // A first word ending in a colon is a label, not a colour. Colours are compared
        // case-insensitively.
        if (erstes.EndsWith(':')
            || (!farben.Contains(erstes, StringComparer.OrdinalIgnoreCase) && !StandardFarben.Contains(erstes, StringComparer.OrdinalIgnoreCase)))
        {
            return false;
        }
        farbe = wörter[0].Text.Trim();
        zahlen = wörter.Skip(1).ToList();
        // A row with any non-numeric word after the colour, such as "EUR", is not a meter row.
        return zahlen.All(w => ZaehlerRegex.IsMatch(w.Text.Trim()) || PreisRegex.IsMatch(w.Text.Trim()));
    }

    /// <summary>
    /// Zaehlerstand neu aus der Folgezeile: sie besteht aus genau einer Zaehlerzahl.
    /// </summary>
    private static decimal? LiesZaehlerNeu(IReadOnlyList<List<TextWort>> zeilen, int folgeIndex, int ende)
    {
        // The following line must lie before the end of the data and within the list.
        if (folgeIndex >= ende || folgeIndex >= zeilen.Count)
        {
            return null;
        }
        var w = zeilen[folgeIndex].Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·").ToList();
        // Exactly one numeric word. A line that also holds an amount is not a new reading.
        if (w.Count != 1 || !ZaehlerRegex.IsMatch(w[0].Text.Trim()))
        {
            return null;
        }
        return RechnungsExtraktor.ParseDezimal(w[0].Text);
    }

    /// <summary>Zeilentext ohne den Filler-Punkt.</summary>
    private static string ZeilenText(List<TextWort> zeile)
    {
        return string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0 && t != "·"));
    }

    /// <summary>Geldbetrag (Abrechnungsformat): 1.234,56.</summary>
    private static readonly Regex GeldRegex = new(@"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}$", RegexOptions.Compiled);

    /// <summary>Zaehlerzahl (Abrechnungsformat): 2.141.183.</summary>
    private static readonly Regex ZaehlerRegex = new(@"^\d{1,3}(?:\.\d{3})*$", RegexOptions.Compiled);

    /// <summary>Einheitenpreis mit bis zu 5 Nachkommastellen (im Abrechnungsformat).</summary>
    private static readonly Regex PreisRegex = new(@"^\d{1,3}(?:\.\d{3})*,\d{1,5}$", RegexOptions.Compiled);

    /// <summary>Deutsche Zahlenkultur.</summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Standardfarben - Erweiterung kommt aus der Ersteinrichtung.</summary>
    public static readonly string[] StandardFarben = { "schwarz", "color" };
}
