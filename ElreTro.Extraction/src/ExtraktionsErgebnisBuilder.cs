/*
 * Turns the field values and text lines read from an invoice PDF into an Invoice, and reports gaps
 * between the printed totals and the computed ones. BaueRechnung is the main path. It may first
 * swap the read line items for ones rebuilt from amount lines, then fills a missing document
 * number and date. After that it adds payment terms, header references, the customer address, a
 * billing overview, the line items or one substitute line, surcharges and deductions, the tax
 * category, rounding and payment status. The ExtraktionsErgebnis is shared mutable state: several
 * steps overwrite its Werte entries (sums, number, date, reference) and append to
 * GelernteKopfAngaben. Later steps, and VergleicheSummen and Luecken run afterwards, therefore see
 * the adjusted values rather than the raw reading.
 */
using ElreTro.Core;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

public static class ExtraktionsErgebnisBuilder
{
    /// <summary>
    /// Appended by KopfSucheGrund after the phrase naming where the value was found, which is why
    /// the text starts with a comma.
    /// </summary>
    public const string KopfSucheGrundEnde = ", das Layout kennt die Stelle noch nicht – ist das der richtige Wert?";

    /// <summary>
    /// These three labels, together with IstErsatz, let IstErsatzposition recognise a line that
    /// stands for the sum block rather than for a read position.
    /// </summary>
    public const string SummenblockPosition = "Rechnungsbetrag aus Summenblock übernommen";

    public const string SummenblockGutschrift = "Gutschrift aus Summenblock übernommen";

    public const string SummenblockKorrektur = "Rechnungskorrektur aus Summenblock übernommen";

    /// <summary>
    /// Starts the message in SteuerartLuecke when a zero-rate hint is printed on the document.
    /// </summary>
    public const string SteuerartPraefix = "Steuerart wählen:";

    /// <summary>
    /// Drops description lines that repeat the designation, the article number or an earlier
    /// description line, comparing them after Norm. For example, Bezeichnung "Schraube M8" with
    /// Beschreibung "Schraube  M8\nVerzinkt\nverzinkt" leaves only "Verzinkt". A position with
    /// nothing dropped is passed on as the same object.
    /// </summary>
    public static List<RechnungsExtraktor.PositionsZeile> OhneDoppeltenLangtext(IEnumerable<RechnungsExtraktor.PositionsZeile> positionen)
    {
        List<RechnungsExtraktor.PositionsZeile> liste = new();
        foreach (RechnungsExtraktor.PositionsZeile z in positionen)
        {
            string[] zeilen = z.Beschreibung.Split('\n');
            // The set starts with the designation and the article number, so a description line
            // equal to either counts as already seen.
            HashSet<string> gesehen = new(StringComparer.Ordinal) { Norm(z.Bezeichnung), Norm(z.ArtikelNummer) };
            // The length test runs before Add, so blank lines are kept and never enter the set.
            List<string> übrig = zeilen.Where(t => Norm(t).Length == 0 || gesehen.Add(Norm(t))).ToList();
            // MitBeschreibung is only called when at least one line was removed; the remaining
            // lines are rejoined with newlines and trimmed.
            liste.Add(
                übrig.Count == zeilen.Length
                    ? z
                    : z.MitBeschreibung(string.Join("\n", übrig).Trim()));
        }

        return liste;
    }

    /// <summary>
    /// Replaces the read positions with ones rebuilt by BetragszeilenPositionen.Finde from the text
    /// lines. This needs text lines, the fallback not switched off and a readable net sum. It has
    /// two triggers. First, the positions do not add up to the net sum within 0.02: for example,
    /// positions totalling 100.00 against a net of 150.00. Second, no position passes the
    /// quantity-times-price check. Every replacement sets PositionenAusBetragszeilen so callers can
    /// tell the source.
    /// </summary>
    public static IReadOnlyList<RechnungsExtraktor.PositionsZeile> MitBetragszeilen(ExtraktionsErgebnis extraktion, IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen, IReadOnlyList<List<TextWort>>? zeilen)
    {
        if (zeilen != null && !extraktion.OhneBetragszeilenRueckfall && extraktion.Werte.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? netto) && RechnungsExtraktor.TryParseDezimal(netto.Wert, out decimal summe))
        {
            // An empty position list counts as not matching, so a document with no read positions
            // always tries the amount lines.
            bool summeStimmt = positionen.Count > 0 && Math.Abs(positionen.Sum(p => p.Gesamt) - summe) <= 0.02m;
            if (!summeStimmt)
            {
                List<RechnungsExtraktor.PositionsZeile>? gefunden = BetragszeilenPositionen.Finde(zeilen, summe);
                if (gefunden != null)
                {
                    extraktion.PositionenAusBetragszeilen = true;
                    return gefunden;
                }
            }

            // Reached also when the first search found nothing. Here the rebuilt list is only
            // taken if it has more rows than the read one.
            if (positionen.Count > 0 && !positionen.Any(RechenprobeAuf))
            {
                List<RechnungsExtraktor.PositionsZeile>? gefunden = BetragszeilenPositionen.Finde(zeilen, summe);
                if (gefunden != null && gefunden.Count > positionen.Count)
                {
                    extraktion.PositionenAusBetragszeilen = true;
                    return gefunden;
                }
            }
        }

        return positionen;
    }

    /// <summary>
    /// Quantity times unit price must give the total within 0.02: 3 × 4.99 = 14.97 passes with a
    /// total of 14.97 but fails with 15.00. With a zero quantity or price, only a zero total
    /// passes.
    /// </summary>
    private static bool RechenprobeAuf(RechnungsExtraktor.PositionsZeile p)
    {
        if (p.Menge == decimal.Zero || p.Einzelpreis == decimal.Zero)
        {
            return p.Gesamt == decimal.Zero;
        }

        return Math.Abs((p.Menge * p.Einzelpreis) - p.Gesamt) <= 0.02m;
    }

    /// <summary>
    /// Fills the document number when it is missing or has no digit, and the date when it is
    /// missing or unparsable. Both come from KopfFeldFinder at confidence 0.6 with a reason text,
    /// and they overwrite the invalid entry in Werte. Without text lines nothing changes.
    /// </summary>
    public static void ErgaenzeKopf(ExtraktionsErgebnis extraktion, IReadOnlyList<List<TextWort>>? zeilen)
    {
        // True when the role has no value or the value fails the given check.
        bool Fehlt(RegionRolle rolle, Func<string, bool> gueltig) =>
            !extraktion.Werte.TryGetValue(rolle, out ExtrahierterWert? hier) || !gueltig(hier.Wert);

        if (zeilen == null)
        {
            return;
        }

        if (Fehlt(RegionRolle.Belegnummer, w => w.Any(char.IsDigit)))
        {
            KopfFeldFinder.Fund? fund = KopfFeldFinder.Nummer(zeilen);
            if (fund != null)
            {
                extraktion.Werte[RegionRolle.Belegnummer] = new ExtrahierterWert(fund.Wert, fund.Wort.Seite, fund.Wort.X, fund.Wort.Y, 0.6)
                {
                    Grund = KopfSucheGrund(fund),
                };
            }
        }

        if (Fehlt(RegionRolle.Belegdatum, w => RechnungsExtraktor.ParseDatum(w) != null))
        {
            KopfFeldFinder.Fund? fund = KopfFeldFinder.Datum(zeilen);
            if (fund != null)
            {
                extraktion.Werte[RegionRolle.Belegdatum] = new ExtrahierterWert(fund.Wert, fund.Wort.Seite, fund.Wort.X, fund.Wort.Y, 0.6)
                {
                    Grund = KopfSucheGrund(fund),
                };
            }
        }
    }

    /// <summary>
    /// Builds the reason text shown for a header value found by search. A label "Rechnungs-Nr.:"
    /// loses its trailing colon and gives "bei „Rechnungs-Nr.“ gefunden" followed by
    /// KopfSucheGrundEnde.
    /// </summary>
    internal static string KopfSucheGrund(KopfFeldFinder.Fund fund)
    {
        string anker = fund.Beschriftung.Length > 0
                ? "bei „" + fund.Beschriftung.TrimEnd(':', ' ') + "“ gefunden"
                : "ohne Beschriftung im Briefkopf gefunden";
        return anker + KopfSucheGrundEnde;
    }

    /// <summary>
    /// Tells whether a value already sits in one of nine reference fields, ignoring whitespace and
    /// case: "kd 4711" matches a field "KD4711". Blank fields are skipped. BaueRechnung uses this
    /// so one printed value is not assigned to two fields.
    /// </summary>
    private static bool SchonBelegt(Invoice rechnung, string wert)
    {
        string gesucht = OhneLeerraum(wert);
        string[] felder = [rechnung.Nummer, rechnung.KundenNummer, rechnung.BestellReferenz, rechnung.AuftragsNummer, rechnung.LieferscheinNummer, rechnung.VertragsReferenz, rechnung.ProjektReferenz, rechnung.Kostenstelle, rechnung.Referenz];
        return felder.Any(f => !string.IsNullOrWhiteSpace(f) && OhneLeerraum(f) == gesucht);
    }

    /// <summary>
    /// Returns the value of the first learned entry with the wanted role that passes the optional
    /// filter, so the list order decides between candidates. As a side effect the chosen entry is
    /// recorded in GelernteKopfAngaben; null means nothing fit and nothing was recorded.
    /// </summary>
    private static string? Gelernt(ExtraktionsErgebnis extraktion, IReadOnlyList<(LexikonRolle Rolle, KopfAngabe Angabe)> gelernt, LexikonRolle rolle, Func<KopfAngabe, bool>? gilt = null)
    {
        foreach ((LexikonRolle r, KopfAngabe angabe) in gelernt)
        {
            if (r == rolle && (gilt == null || gilt(angabe)))
            {
                extraktion.GelernteKopfAngaben.Add((r, angabe));
                return angabe.Wert;
            }
        }

        return null;
    }

    /// <summary>
    /// Cuts words that follow the number, once a word containing a digit has been seen. The cut
    /// comes at the first later word that is a date, or has no digit and at least two letters. "RE
    /// 117 Seite 1" becomes "RE 117", while the leading "RE" stays because no digit came before it.
    /// Without a cut, the input is returned untrimmed.
    /// </summary>
    public static string OhneFolgetext(string nummer)
    {
        string[] wörter = nummer.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool kommtNachZiffern = false;
        for (int i = 0; i < wörter.Length; i++)
        {
            string wort = wörter[i];
            // A lettered word before any digit never cuts, so prefixes such as "Nr" survive.
            if (kommtNachZiffern && (RechnungsExtraktor.ParseDatum(wort) != null || (!wort.Any(char.IsDigit) && wort.Count(char.IsLetter) >= 2)))
            {
                return string.Join(" ", wörter.Take(i));
            }

            kommtNachZiffern |= wort.Any(char.IsDigit);
        }

        return nummer;
    }

    /// <summary>
    /// Text-based steps run only when zeilen is given; without it, the invoice rests on Werte and
    /// positionen alone. preiseBrutto is passed through to BruttopreisUmrechnung.
    /// </summary>
    public static Invoice BaueRechnung(ExtraktionsErgebnis extraktion, BelegartErkennung belegart, IReadOnlyList<RechnungsExtraktor.PositionsZeile> positionen, IReadOnlyList<List<TextWort>>? zeilen = null, bool? preiseBrutto = null)
    {
        // Must run before anything reads the positions, because it may replace them and sets
        // PositionenAusBetragszeilen.
        positionen = MitBetragszeilen(extraktion, positionen, zeilen);
        // Runs before the initializer below because it may write Belegnummer and Belegdatum into
        // Werte.
        ErgaenzeKopf(extraktion, zeilen);
        // Rechnungsart is only detected for plain invoices with text lines. The number loses
        // trailing text through OhneFolgetext.
        Invoice rechnung = new()
        {
            Belegart = belegart.Belegart,
            Rechnungsart = belegart.Belegart == Belegart.Rechnung && zeilen != null ? AbrechnungsUebersichtErkenner.RechnungsartAus(zeilen) : Rechnungsart.Rechnung,
            Baubezug = zeilen != null && AbrechnungsUebersichtErkenner.HatBaubezug(zeilen),
            Nummer = extraktion.Werte.TryGetValue(RegionRolle.Belegnummer, out ExtrahierterWert? nummerWert) ? OhneFolgetext(nummerWert.Wert) : string.Empty,
            Referenz = extraktion.Werte.TryGetValue(RegionRolle.Referenz, out ExtrahierterWert? referenzWert) ? referenzWert.Wert : string.Empty,
        };
        // A reference equal to the document number (case-insensitive, after the same trimming)
        // would only repeat it, so it is cleared.
        if (string.Equals(OhneFolgetext(rechnung.Referenz).Trim(), rechnung.Nummer.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            rechnung.Referenz = string.Empty;
        }

        // An unparsable date leaves Datum at default, which several checks below treat as "no
        // date".
        if (extraktion.Werte.TryGetValue(RegionRolle.Belegdatum, out ExtrahierterWert? datum) && RechnungsExtraktor.ParseDatum(datum.Wert) is { } belegDatum)
        {
            rechnung.Datum = belegDatum;
        }

        // Correction documents look for the invoice they correct. This needs Nummer set so that
        // the document's own number is not mistaken for the earlier one.
        if (zeilen != null && rechnung.IstKorrekturbeleg)
        {
            ErgaenzeVorrechnung(extraktion, rechnung, zeilen);
        }

        // Stays null without text lines and is reset to null once a billing overview applies,
        // which skips RechneNettoAbschlaegeHoch near the end.
        List<bool>? mitVsb = null;
        bool zahlungszielGelernt = false;
        if (zeilen != null)
        {
            rechnung.FaelligkeitsDatum = ZahlungsZielErkenner.Erkenne(zeilen, rechnung.Datum) ?? default;
            IReadOnlyList<(LexikonRolle Rolle, KopfAngabe Angabe)> gelernt = KopfAngaben.Gelernte(zeilen);
            IReadOnlyList<Skonto> skonti = SkontoErkenner.Erkenne(zeilen, rechnung.Datum);
            // A learned due date is only used for invoices with none from the payment terms. It
            // must not come from a discount sentence and must parse. It must not fall before the
            // invoice date, unless there is none. It must also differ from every discount
            // deadline: with a 14-day discount, a learned date exactly 14 days after the invoice
            // date is rejected.
            if (rechnung.FaelligkeitsDatum == default && rechnung.Belegart == Belegart.Rechnung)
            {
                string? guelt = Gelernt(
                    extraktion,
                    gelernt,
                    LexikonRolle.Faelligkeit,
                    a => !a.ImSkontoSatz && RechnungsExtraktor.ParseDatum(a.Wert) is { } d && (rechnung.Datum == default || d.Date >= rechnung.Datum.Date) && skonti.All(s => rechnung.Datum.AddDays(s.Tage).Date != d.Date));
                if (guelt != null)
                {
                    rechnung.FaelligkeitsDatum = RechnungsExtraktor.ParseDatum(guelt) ?? default;
                    // Remembered so the learned due date can be undone at the end if the invoice
                    // turns out to be paid.
                    zahlungszielGelernt = true;
                }
            }

            rechnung.Skonti.AddRange(skonti);
            if (rechnung.Skonti.Count > 0)
            {
                rechnung.SkontoWortlaut = SkontoErkenner.Wortlaut(zeilen, rechnung.Datum);
            }

            // With no due date, the longest discount period sets it: discounts of 10 and 30 days
            // give invoice date plus 30.
            if (rechnung.FaelligkeitsDatum == default && rechnung.Skonti.Count > 0)
            {
                rechnung.FaelligkeitsDatum = rechnung.Datum.AddDays(rechnung.Skonti.Max(s => s.Tage));
            }

            rechnung.UStIdNrnAufBeleg.AddRange(UStIdErkenner.Erkenne(zeilen));

            // Positions are passed along so the service period can come from them;
            // LeistungAusPositionen reports that case.
            KopfDatenErkenner.Ergebnis kopf = KopfDatenErkenner.Erkenne(zeilen, positionen);
            rechnung.LeistungVon = kopf.LeistungVon ?? default;
            rechnung.LeistungBis = kopf.LeistungBis ?? default;
            // The period counts as derived when it came from the positions or from a sentence; the
            // sentence itself is kept as its source.
            rechnung.LeistungszeitraumAbgeleitet = kopf.LeistungAusPositionen || kopf.LeistungAusSatz != null;
            rechnung.LeistungszeitraumQuelle = kopf.LeistungAusSatz ?? string.Empty;
            rechnung.LieferDatum = kopf.LieferDatum ?? default;
            rechnung.BestellReferenz = kopf.BestellReferenz ?? string.Empty;
            rechnung.AuftragsNummer = kopf.AuftragsNummer ?? string.Empty;
            rechnung.VertragsReferenz = kopf.VertragsReferenz ?? string.Empty;
            rechnung.ProjektReferenz = kopf.ProjektReferenz ?? string.Empty;
            rechnung.LieferscheinNummer = kopf.LieferscheinNummer ?? string.Empty;
            rechnung.Kostenstelle = kopf.Kostenstelle ?? string.Empty;
            // Set after the other references on purpose: a customer number found under a label is
            // dropped if SchonBelegt finds it already used in one of them.
            rechnung.KundenNummer = kopf.KundenNummer != null && !(kopf.KundenNummerUnterBeschriftung && SchonBelegt(rechnung, kopf.KundenNummer)) ? kopf.KundenNummer : string.Empty;
            // A learned delivery date is only taken when neither a delivery date nor a period end
            // was found.
            if (rechnung.LieferDatum == default && rechnung.LeistungBis == default && Gelernt(extraktion, gelernt, LexikonRolle.Lieferdatum) is { } lieferwort && RechnungsExtraktor.ParseDatum(lieferwort) is { } lieferDatum)
            {
                rechnung.LieferDatum = lieferDatum;
            }

            // The learned fallbacks run in this order and each filters with SchonBelegt. A value
            // claimed by an earlier field is therefore refused by the later ones.
            if (rechnung.KundenNummer.Length == 0)
            {
                rechnung.KundenNummer = Gelernt(extraktion, gelernt, LexikonRolle.Kundennummer, a => !SchonBelegt(rechnung, a.Wert)) ?? string.Empty;
            }

            if (rechnung.BestellReferenz.Length == 0)
            {
                rechnung.BestellReferenz = Gelernt(extraktion, gelernt, LexikonRolle.Bestellreferenz, a => !SchonBelegt(rechnung, a.Wert)) ?? string.Empty;
            }

            if (rechnung.AuftragsNummer.Length == 0)
            {
                rechnung.AuftragsNummer = Gelernt(extraktion, gelernt, LexikonRolle.Auftragsnummer, a => !SchonBelegt(rechnung, a.Wert)) ?? string.Empty;
            }

            if (rechnung.LieferscheinNummer.Length == 0)
            {
                rechnung.LieferscheinNummer = Gelernt(extraktion, gelernt, LexikonRolle.Lieferscheinnummer, a => !SchonBelegt(rechnung, a.Wert)) ?? string.Empty;
            }

            rechnung.Lieferanschrift = LieferanschriftErkenner.Erkenne(zeilen);
            // The header can state that the delivery date equals the invoice date. That applies
            // only when nothing else supplied a delivery date or period end and an invoice date
            // exists.
            if (kopf.LieferdatumIstRechnungsdatum && rechnung.LieferDatum == default && rechnung.LeistungBis == default && rechnung.Datum != default)
            {
                rechnung.LieferDatum = rechnung.Datum;
            }

            Zahlungsart nbBeleg = ZahlungsartErkenner.Erkenne(zeilen);
            // Bank transfer is left out here, so only other detected methods replace the invoice's
            // setting, and only on plain invoices. A mandate reference is looked for only with
            // direct debit.
            if (rechnung.Belegart == Belegart.Rechnung && nbBeleg != Zahlungsart.Ueberweisung)
            {
                rechnung.Zahlungsart = nbBeleg;
                if (nbBeleg == Zahlungsart.Lastschrift)
                {
                    rechnung.MandatsReferenz = ZahlungsartErkenner.ErkenneMandatsReferenz(zeilen) ?? string.Empty;
                }
            }

            // Each prepayment comes with a flag. The flags are kept in the same order in mitVsb
            // for RechneNettoAbschlaegeHoch.
            List<(Vorauszahlung Abschlag, bool VsbToken)> vsb = VorauszahlungsErkenner.ErkenneMitArt(zeilen, rechnung.Nummer);
            rechnung.Vorauszahlungen.AddRange(vsb.Select(a => a.Abschlag));
            mitVsb = [.. vsb.Select(a => a.VsbToken)];
        }

        if (extraktion.Werte.TryGetValue(RegionRolle.Kundenname, out ExtrahierterWert? kName))
        {
            rechnung.Kunde.Name = kName.Wert;
        }

        if (extraktion.Werte.TryGetValue(RegionRolle.Kundenstrasse, out ExtrahierterWert? kStr))
        {
            rechnung.Kunde.Strasse = kStr.Wert;
        }

        // kName and kStr are null when their roles were not read, so the address addition needs
        // both name and street.
        if (zeilen != null && kName != null && kStr != null)
        {
            rechnung.Kunde.Adresszusatz = Adresszusatz(zeilen, kName, kStr);
        }

        if (extraktion.Werte.TryGetValue(RegionRolle.KundenPlzOrt, out ExtrahierterWert? kPlzOrt) && RechnungsExtraktor.ParsePlzOrt(kPlzOrt.Wert) is { } plzOrt)
        {
            rechnung.Kunde.Plz = plzOrt.Plz;
            rechnung.Kunde.Ort = plzOrt.Ort;
            // The country comes from the PLZ/Ort text itself, or else from the text line holding
            // that value.
            string? länderwort = plzOrt.Land ?? LandUnterPlz(zeilen, kPlzOrt);
            if (länderwort != null)
            {
                rechnung.Kunde.Land = länderwort;
            }
        }

        if (zeilen != null)
        {
            SummenProbe.Pruefe(extraktion, zeilen);
        }

        // When a billing overview is found, WendeUebersichtAn overwrites the sums in Werte and the
        // prepayments. The separately read prepayment flags no longer apply.
        AbrechnungsUebersicht? uebersicht = zeilen == null ? null : AbrechnungsUebersichtErkenner.Erkenne(zeilen, rechnung.Nummer);
        if (uebersicht != null)
        {
            WendeUebersichtAn(extraktion, rechnung, uebersicht);
            mitVsb = null;
        }

        // True when the document bills only its own instalment out of the overview.
        bool nurAbschlag = uebersicht?.NurDieserAbschlag == true;
        List<Abzug> abschlagAbzuege = [];
        // When the positions differ from the overview's total net by more than 0.05, deductions
        // may explain the gap. For positions of 1000.00, an overview net of 950.00 and deductions
        // of 50.00, the gap closes and the positions stay. Otherwise the positions are discarded.
        if (uebersicht != null && positionen.Count > 0)
        {
            decimal nettoSumme = positionen.Sum(p => p.Gesamt);
            if (Math.Abs(nettoSumme - uebersicht.Gesamt.Netto) > 0.05m)
            {
                TextWort nettoWort = uebersicht.Gesamt.NettoWort;
                AbzugErgebnis? abzugAbschlag = zeilen == null
                    ? null
                    : AbzugErkenner.Erkenne(zeilen, new ExtrahierterWert(uebersicht.Gesamt.Netto.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")), nettoWort.Seite, nettoWort.X, nettoWort.Y, 1.0), nettoSumme, uebersicht.Steuersatz);
                if (abzugAbschlag?.Abzuege is { Count: > 0 } abzuege && abzugAbschlag.NettoBasis == null && Math.Abs(nettoSumme - abzuege.Sum(a => a.Betrag) - uebersicht.Gesamt.Netto) <= 0.05m)
                {
                    // The explaining deductions are kept only for an instalment-only document and
                    // are added after the line items.
                    if (nurAbschlag)
                    {
                        abschlagAbzuege.AddRange(abzuege);
                    }
                }
                else
                {
                    // An empty list sends the code to the single substitute line below, if a tax
                    // rate and net sum are known.
                    positionen = [];
                }
            }
        }

        // The tax rate is taken from the read rate first, then from the ratio of tax to net, then
        // from the overview. If all fail it stays null and 19 is used per line.
        decimal? steuerSatz = null;
        if (extraktion.Werte.TryGetValue(RegionRolle.Steuersatz, out ExtrahierterWert? satz) && RechnungsExtraktor.ParseSteuersatz(satz.Wert) is { } geschaetzt)
        {
            steuerSatz = geschaetzt;
        }

        if (steuerSatz is null
            && extraktion.Werte.TryGetValue(RegionRolle.SteuerSumme, out ExtrahierterWert? steuerWert)
            && extraktion.Werte.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? nettoWert)
            && RechnungsExtraktor.TryParseDezimal(steuerWert.Wert, out decimal steuer)
            && RechnungsExtraktor.TryParseDezimal(nettoWert.Wert, out decimal netto)
            && netto != decimal.Zero)
        {
            steuerSatz = SteuerAusVerhaeltnis(steuer, netto);
        }

        if (uebersicht != null)
        {
            steuerSatz ??= uebersicht.Steuersatz;
        }

        if (positionen.Count > 0)
        {
            foreach (RechnungsExtraktor.PositionsZeile p in positionen)
            {
                // Words of the position's own text line: same page and first word within 3 units
                // of the position's Y.
                List<TextWort>? zeilenWoerter = zeilen?.Where(z => z.Count > 0 && z[0].Seite == p.Seite && Math.Abs(z[0].Y - p.Y) < 3).SelectMany(z => z).ToList();
                // The unit comes from the position, else "Stk" without text lines, else
                // EinheitErkenner on that line's words.
                string einheit = p.Einheit.Length > 0
                    ? p.Einheit
                    : zeilenWoerter == null
                        ? "Stk"
                        : EinheitErkenner.Erkenne(zeilenWoerter, p.Menge, p.Position);
                // When the unit text appears more than once among the line's words, the
                // designation is left as read; otherwise a leading unit word is removed.
                bool häufig = zeilenWoerter != null && zeilenWoerter.Count(w => string.Equals(w.Text.Trim().TrimEnd('.', ','), einheit.TrimEnd('.', ','), StringComparison.OrdinalIgnoreCase)) > 1;
                // BetragIstNull marks a total read as zero although quantity and price are not
                // zero. Missing rates fall back to the document rate, then 19.
                rechnung.Positionen.Add(new InvoiceLine
                {
                    Position = p.Position,
                    GedruckteNummer = p.GedruckteNummer,

                    // Steht die Einheit vorn im Namen, fällt sie dort weg: „Stk Anstriche Heizkörper“ wird zu „Anstriche Heizkörper“.
                    Bezeichnung = häufig ? p.Bezeichnung : OhneEinheitVorn(p.Bezeichnung, einheit),
                    ArtikelNummer = p.ArtikelNummer,
                    Beschreibung = p.Beschreibung,
                    Menge = p.Menge,
                    Einheit = einheit,
                    Einzelpreis = p.Einzelpreis,
                    Preiseinheit = p.Preiseinheit,
                    GelesenesNetto = p.Gesamt,
                    BetragIstNull = p.BetragGelesen && p.Gesamt == decimal.Zero && p.Menge != decimal.Zero && p.Einzelpreis != decimal.Zero,
                    Steuersatz = p.Steuersatz ?? steuerSatz ?? 19m,
                    Gtin = p.Merkmale?.Gtin ?? string.Empty,
                    Warentarifnummer = p.Merkmale?.Warentarifnummer ?? string.Empty,
                    Ursprungsland = p.Merkmale?.Ursprungsland ?? string.Empty,
                });
            }

            // Surcharges are detected against the printed net sum, except for instalment-only
            // documents, whose deductions come from the overview.
            if (zeilen != null && !nurAbschlag && extraktion.Werte.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? nettoWertZ))
            {
                rechnung.Zuschlaege.AddRange(ZuschlagErkenner.Erkenne(zeilen, nettoWertZ, rechnung.PositionenGesamt, steuerSatz ?? 19m));
            }

            // Deductions are checked against positions plus the surcharges already added, so this
            // order matters. A single common line rate is used if all lines share one. If the
            // detector reports a different net base, the net sum in Werte is replaced by it at
            // confidence 1.0.
            if (zeilen != null && !nurAbschlag && extraktion.Werte.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? nettoWertA))
            {
                AbzugErgebnis abzug = AbzugErkenner.Erkenne(zeilen, nettoWertA, rechnung.PositionenGesamt + rechnung.ZuschlaegeGesamt, rechnung.Positionen.Select(p => p.Steuersatz).Distinct().Count() == 1 ? rechnung.Positionen[0].Steuersatz : steuerSatz ?? 19m);
                rechnung.Abzuege.AddRange(TeileJeSatz(abzug.Abzuege, rechnung.Positionen));
                if (abzug.Abzuege.Count > 0 && abzug.NettoBasis is decimal basis)
                {
                    extraktion.Werte[RegionRolle.NettoSumme] = new ExtrahierterWert(basis.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")), abzug.NettoSeite, abzug.NettoX, abzug.NettoY, 1.0);
                }
            }

            // Runs after surcharges and deductions have been added to the invoice.
            BruttopreisUmrechnung.Wende(rechnung, extraktion, zeilen, preiseBrutto);
        }
        else if (steuerSatz.HasValue && extraktion.Werte.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? nettoRest))
        {
            decimal betrag = uebersicht != null
                ? uebersicht.Gesamt.Netto
                : RechnungsExtraktor.TryParseDezimal(nettoRest.Wert, out decimal n) ? n : decimal.Zero;
            (decimal Menge, string Einheit, decimal Einzelpreis)? grobMengen = zeilen == null ? null : SammelpositionErkenner.Erkenne(zeilen, betrag);
            rechnung.Positionen.Add(new InvoiceLine
            {
                Position = "1",
                Bezeichnung = ErsatzpositionText.Bezeichnung(zeilen, rechnung.BelegartName, rechnung.Nummer),
                Beschreibung = ErsatzpositionText.Beschreibung(zeilen),
                IstErsatz = true,
                Menge = grobMengen?.Menge ?? 1m,
                Einheit = grobMengen?.Einheit ?? "Stk",
                Einzelpreis = grobMengen?.Einzelpreis ?? betrag,
                Steuersatz = steuerSatz.Value,
            });
        }

        // Adds the deductions kept from the overview check, split by tax rate.
        if (nurAbschlag && rechnung.Positionen.Count > 0)
        {
            rechnung.Abzuege.AddRange(TeileJeSatz(abschlagAbzuege, rechnung.Positionen));
        }

        if (nurAbschlag && rechnung.Positionen.Count > 0)
        {
            // Earlier instalments listed in the overview are subtracted as deductions at the
            // overview's rate.
            rechnung.Abzuege.AddRange(uebersicht!.Vorige.Select(v => new Abzug
            {
                Bezeichnung = v.Bezeichnung,
                Betrag = v.Werte.Netto,
                Steuersatz = uebersicht.Steuersatz,
            }));
        }

        // A gap of at most 0.05 between the computed net and the instalment's own net is booked as
        // rounding. A computed 1000.03 against 1000.00 gives a 0.03 deduction, while 999.98 gives
        // a 0.02 surcharge. No gap adds nothing.
        if (nurAbschlag && rechnung.Positionen.Count > 0 && uebersicht?.Eigene is { Stimmig: true } eigene)
        {
            decimal rest = rechnung.NettoGesamt - eigene.Netto;
            if (rest > 0 && rest <= 0.05m)
            {
                rechnung.Abzuege.Add(new Abzug { Bezeichnung = "Rundungsdifferenz laut Beleg", Betrag = rest, Steuersatz = uebersicht.Steuersatz });
            }
            else if (rest < 0 && rest >= -0.05m)
            {
                rechnung.Zuschlaege.Add(new Zuschlag { Bezeichnung = "Rundungsdifferenz laut Beleg", Betrag = -rest, Steuersatz = uebersicht.Steuersatz });
            }
        }

        if (zeilen != null)
        {
            rechnung.FremdeWaehrung = WaehrungErkenner.FremdeWaehrung(zeilen);
        }

        // Ein gedruckter Steuerbetrag geht einem Hinweis auf Steuerbefreiung vor.
        if (zeilen != null && !HatGedruckteSteuer(extraktion))
        {
            (Steuerkategorie kategorie, string befreiung) = SteuerhinweisErkenner.Erkenne(zeilen);
            // Only a category other than standard changes the invoice; a standard result leaves
            // the tax setting as it is.
            if (kategorie != Steuerkategorie.Standard)
            {
                rechnung.SetzeSteuerfrei(kategorie, befreiung);
            }
        }

        // The zero-rate hint is only looked for while the category is still standard, and feeds
        // SteuerartLuecke.
        if (zeilen != null && rechnung.Steuerkategorie == Steuerkategorie.Standard)
        {
            rechnung.NullsatzHinweis = SteuerhinweisErkenner.NullsatzHinweis(zeilen);
        }

        // Rounding is judged from the computed gross and the printed gross, if one is readable.
        // When the sign is uncertain, a question text for the user is stored.
        if (zeilen != null && RundungsErkenner.Bestimme(zeilen, rechnung.BruttoGesamt, extraktion.Werte.TryGetValue(RegionRolle.BruttoSumme, out ExtrahierterWert? bruttoWert) && RechnungsExtraktor.TryParseDezimal(bruttoWert.Wert, out decimal bruttoBeleg) ? bruttoBeleg : null) is { } rundung)
        {
            rechnung.Rundungsbetrag = rundung.Betrag;
            if (!rundung.Sicher)
            {
                rechnung.RundungsNachfrage = "Rundung ohne Vorzeichen gedruckt – als " + rundung.Betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " € aus dem Endbetrag abgeleitet, bitte prüfen.";
            }
        }

        if (zeilen != null && mitVsb != null)
        {
            VorauszahlungsErkenner.RechneNettoAbschlaegeHoch(rechnung, mitVsb, zeilen);
        }

        if (zeilen != null && rechnung.Belegart == Belegart.Rechnung)
        {
            // The printed gross is preferred when positive, else the computed gross. The last
            // argument says whether the invoice is already marked as paid.
            ZahlungsstandErkenner.Stand? stand = ZahlungsstandErkenner.Erkenne(zeilen, extraktion.Werte.TryGetValue(RegionRolle.BruttoSumme, out ExtrahierterWert? bs) && RechnungsExtraktor.TryParseDezimal(bs.Wert, out decimal bw) && bw > 0 ? bw : rechnung.BruttoGesamt, rechnung.Zahlungsart == Zahlungsart.BereitsBezahlt);
            if (stand is not null)
            {
                ZahlungsstandErkenner.WendeAn(rechnung, stand, ZahlungsartErkenner.ErkenneOffen(zeilen));
            }
        }

        // A learned due date is removed again for an invoice already paid, together with its record
        // in GelernteKopfAngaben.
        if (zahlungszielGelernt && rechnung.Zahlungsart == Zahlungsart.BereitsBezahlt)
        {
            rechnung.FaelligkeitsDatum = default;
            extraktion.GelernteKopfAngaben.RemoveAll(g => g.Rolle == LexikonRolle.Faelligkeit);
        }

        return rechnung;
    }

    /// <summary>
    /// Moves the overview's figures into Werte and the prepayments. For an instalment-only
    /// document, a consistent own net/tax/gross set is used at full confidence. Otherwise the
    /// remaining net is used, and with tax, net and tax get confidence 0.35, both placed at the
    /// gross word. For a full settlement, the total figures are used and earlier instalments become
    /// prepayments.
    /// </summary>
    private static void WendeUebersichtAn(ExtraktionsErgebnis extraktion, Invoice rechnung, AbrechnungsUebersicht uebersicht)
    {
        // Prepayments read separately are discarded, since the overview lists them itself.
        rechnung.Vorauszahlungen.Clear();
        if (uebersicht.NurDieserAbschlag)
        {
            // The own gross word is used if present, else the payable amount word, which also
            // supplies the printed gross below.
            TextWort brutto = uebersicht.Eigene?.BruttoWort ?? uebersicht.Zahlbetrag;
            AbrechnungsDreier? eigene = uebersicht.Eigene;
            if (eigene is { Stimmig: true })
            {
                SetzeSumme(extraktion, RegionRolle.NettoSumme, eigene.Netto, eigene.NettoWort, 1.0);
                SetzeSumme(extraktion, RegionRolle.SteuerSumme, eigene.Steuer, eigene.SteuerWort, 1.0);
            }
            else if (uebersicht.Gesamt.OhneSteuer)
            {
                SetzeSumme(extraktion, RegionRolle.NettoSumme, uebersicht.RestNetto, brutto, 1.0);
            }
            else
            {
                SetzeSumme(extraktion, RegionRolle.NettoSumme, uebersicht.RestNetto, brutto, 0.35);
                SetzeSumme(extraktion, RegionRolle.SteuerSumme, uebersicht.RestSteuer, brutto, 0.35);
            }

            // The gross is parsed from the printed text and made positive.
            SetzeSumme(extraktion, RegionRolle.BruttoSumme, Math.Abs(SummenBlockErkenner.ParseGeld(brutto.Text)), brutto, 1.0);

            return;
        }

        AbrechnungsDreier gesamt = uebersicht.Gesamt;
        SetzeSumme(extraktion, RegionRolle.NettoSumme, gesamt.Netto, gesamt.NettoWort, 1.0);
        if (gesamt.SteuerWort != null)
        {
            SetzeSumme(extraktion, RegionRolle.SteuerSumme, gesamt.Steuer, gesamt.SteuerWort, 1.0);
        }

        SetzeSumme(extraktion, RegionRolle.BruttoSumme, gesamt.Brutto, gesamt.BruttoWort, 1.0);
        rechnung.Vorauszahlungen.AddRange(uebersicht.Vorige.Select(v =>
        {
            // Net and tax are only kept when a net was printed together with a tax or an explicit
            // no-tax marker; otherwise just the gross is stored.
            bool voll = v.Werte.NettoWort != null && (v.Werte.SteuerWort != null || v.Werte.OhneSteuer);

            return new Vorauszahlung { Betrag = v.Werte.Brutto, Netto = voll ? v.Werte.Netto : null, Steuer = voll ? v.Werte.Steuer : null, ReferenzNummer = v.Referenz };
        }));
    }

    /// <summary>
    /// Stores a sum as German text with two decimals and no thousands separator, so 1234.5 becomes
    /// "1234,50", at the position of the word it came from.
    /// </summary>
    private static void SetzeSumme(ExtraktionsErgebnis extraktion, RegionRolle rolle, decimal wert, TextWort fund, double konfidenz) =>
        extraktion.Werte[rolle] = new ExtrahierterWert(wert.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")), fund.Seite, fund.X, fund.Y, konfidenz);

    /// <summary>
    /// Fills the reference with the corrected invoice's number only when none was read, at
    /// confidence 0.9 or 0.6 depending on Sicher. The reference date is set only if the reference
    /// now equals that number and the date is not after the invoice date.
    /// </summary>
    private static void ErgaenzeVorrechnung(ExtraktionsErgebnis extraktion, Invoice rechnung, IReadOnlyList<List<TextWort>> zeilen)
    {
        VorrechnungsBezug? bezug = VorrechnungsErkenner.Erkenne(zeilen, rechnung.Nummer);
        if (bezug == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rechnung.Referenz))
        {
            rechnung.Referenz = bezug.Nummer;
            extraktion.Werte[RegionRolle.Referenz] = new ExtrahierterWert(bezug.Nummer, bezug.Wort.Seite, bezug.Wort.X, bezug.Wort.Y, bezug.Sicher ? 0.9 : 0.6);
        }

        if (rechnung.ReferenzDatum == default &&
            bezug.Datum is { } datum &&
            string.Equals(rechnung.Referenz.Trim(), bezug.Nummer, StringComparison.OrdinalIgnoreCase) &&
            (rechnung.Datum == default || datum.Date <= rechnung.Datum.Date))
        {
            rechnung.ReferenzDatum = datum;
        }
    }

    /// <summary>
    /// Splits each deduction across tax rates in proportion to each rate's positive net, largest
    /// share first. With fewer than two such rates the list is copied unchanged. Example: 10.00
    /// over nets of 200 at 19 % and 100 at 7 % gives "… (19 %)" 6.67 and "… (7 %)" 3.33.
    /// </summary>
    internal static List<Abzug> TeileJeSatz(IReadOnlyList<Abzug> abzuege, IReadOnlyList<InvoiceLine> positionen)
    {
        List<(decimal Satz, decimal Netto)> saetze = positionen
            .GroupBy(p => p.Steuersatz)
            .Select(g => (Satz: g.Key, Netto: g.Sum(p => p.PositionsNetto)))
            .Where(g => g.Netto > 0)
            .OrderByDescending(g => g.Netto)
            .ToList();
        decimal gesamt = saetze.Sum(g => g.Netto);
        if (saetze.Count < 2 || gesamt <= 0)
        {
            return abzuege.ToList();
        }

        List<Abzug> liste = [];
        foreach (Abzug abzug in abzuege)
        {
            List<Abzug> teile = saetze
                .Select(g => new Abzug
                {
                    Bezeichnung = abzug.Bezeichnung + " (" + g.Satz.ToString("0.##", CultureInfo.GetCultureInfo("de-DE")) + " %)",
                    Betrag = Math.Round(abzug.Betrag * g.Netto / gesamt, 2, MidpointRounding.AwayFromZero),
                    Steuersatz = g.Satz,
                })
                .ToList();
            // Rounding to cents can leave a remainder, which goes onto the largest share. Three
            // equal shares of 10.00 give 3.33 each, and the first becomes 3.34.
            teile[0].Betrag += abzug.Betrag - teile.Sum(t => t.Betrag);
            liste.AddRange(teile);
        }

        return liste;
    }

    /// <summary>
    /// Leitet den Steuersatz aus dem abgedruckten Verhältnis der Summen ab (z. B. Steuer 307,04 zu Netto 1.616,00 ergibt 19 %).
    /// </summary>
    internal static decimal? SteuerAusVerhaeltnis(decimal steuer, decimal netto)
    {
        // The rounded percentage is accepted when it is a listed rate. If not, each positive rate
        // is tried by recomputing the tax, which catches rounded tax on small amounts. null tells
        // the caller to fall back.
        decimal berechnet = Math.Round(steuer / netto * 100, 2);
        if (Steuersaetze.Gesetzlich.Contains(berechnet))
        {
            return berechnet;
        }

        foreach (decimal satz in Steuersaetze.Gesetzlich.Where(g => g > 0))
        {
            if (Math.Abs(Math.Round(netto * satz / 100, 2, MidpointRounding.AwayFromZero) - steuer) <= 0.01m)
            {
                return satz;
            }
        }

        return null;
    }

    /// <summary>
    /// True, wenn der Beleg einen Steuerbetrag druckt – die Steuer-Summe hat Vorrang vor einem Hinweis aufs Steuerrecht.
    /// </summary>
    internal static bool HatGedruckteSteuer(ExtraktionsErgebnis extraktion) =>
        extraktion.Werte.TryGetValue(RegionRolle.SteuerSumme, out ExtrahierterWert? wert) &&
        RechnungsExtraktor.TryParseDezimal(wert.Wert, out decimal betrag) &&
        betrag != decimal.Zero;

    /// <summary>
    /// Compares against the values held in the extraction result.
    /// </summary>
    public static List<ValidierungsFehler> VergleicheSummen(ExtraktionsErgebnis extraktion, Invoice rechnung) =>
        VergleicheSummen(extraktion.Werte, rechnung);

    /// <summary>
    /// Net and gross are compared to the computed totals with 0.01 tolerance, and each unreadable
    /// value is reported with its page and position. A gross gap is only reported when there is no
    /// rounding amount, or when gross plus rounding also misses.
    /// </summary>
    public static List<ValidierungsFehler> VergleicheSummen(IReadOnlyDictionary<RegionRolle, ExtrahierterWert> werte, Invoice rechnung)
    {
        List<ValidierungsFehler> fehler = [];
        const decimal toleranz = 0.01m;
        if (werte.TryGetValue(RegionRolle.NettoSumme, out ExtrahierterWert? netto))
        {
            decimal berechnet = rechnung.NettoGesamt;
            if (!RechnungsExtraktor.TryParseDezimal(netto.Wert, out decimal gelesen))
            {
                fehler.Add(new ValidierungsFehler($"Netto-Summe im PDF ist nicht lesbar ('{netto.Wert}').", $"Seite {netto.Seite}, Position ({netto.X:0}/{netto.Y:0})"));
            }
            else if (Math.Abs(berechnet - gelesen) > toleranz)
            {
                fehler.Add(new ValidierungsFehler($"Netto-Summe aus PDF ({gelesen:0.00}) weicht von den Positionen ({berechnet:0.00}) ab.", $"Seite {netto.Seite}, Position ({netto.X:0}/{netto.Y:0})"));
            }
        }

        if (werte.TryGetValue(RegionRolle.BruttoSumme, out ExtrahierterWert? brutto))
        {
            decimal berechnet = rechnung.BruttoGesamt;
            if (!RechnungsExtraktor.TryParseDezimal(brutto.Wert, out decimal gelesen))
            {
                fehler.Add(new ValidierungsFehler($"Brutto-Summe im PDF ist nicht lesbar ('{brutto.Wert}').", $"Seite {brutto.Seite}, Position ({brutto.X:0}/{brutto.Y:0})"));
            }
            else if (Math.Abs(berechnet - gelesen) > toleranz && (rechnung.Rundungsbetrag == decimal.Zero || Math.Abs(rechnung.BruttoMitRundung - gelesen) > toleranz))
            {
                // Der eigene Rundungsbetrag zählt mit.
                fehler.Add(new ValidierungsFehler($"Brutto-Summe aus PDF ({gelesen:0.00}) weicht von den Positionen ({berechnet:0.00}) ab.", $"Seite {brutto.Seite}, Position ({brutto.X:0}/{brutto.Y:0})"));
            }
        }

        return fehler;
    }

    /// <summary>
    /// Uses the document type name from a temporary Invoice.
    /// </summary>
    public static string ErsatzBezeichnung(Belegart art, string nummer) => ErsatzBezeichnung(new Invoice { Belegart = art }.BelegartName, nummer);

    /// <summary>
    /// "Rechnung" with " 42 " gives "Leistungen laut Rechnung 42"; a blank number gives "Leistungen
    /// laut Rechnung".
    /// </summary>
    public static string ErsatzBezeichnung(string bezug, string nummer) => string.IsNullOrWhiteSpace(nummer) ? "Leistungen laut " + bezug : "Leistungen laut " + bezug + " " + nummer.Trim();

    public static bool IstErsatzposition(InvoiceLine linie) =>
        linie.IstErsatz ||
        linie.Bezeichnung is SummenblockPosition or SummenblockGutschrift or SummenblockKorrektur;

    /// <summary>
    /// Searches lines with a final-amount label and no excluded word for an amount above |brutto| +
    /// 0.05, and returns the highest such amount or null. Per line the last money value from left
    /// to right counts. A value within 0.05 of gesamtVorAbzug is skipped. With brutto 100.00, a
    /// line "Gesamtbetrag 119,00 €" yields 119.00.
    /// </summary>
    public static decimal? HoehererEndbetrag(IReadOnlyList<List<TextWort>> zeilen, decimal brutto, decimal? gesamtVorAbzug = null)
    {
        decimal untergrenze = Math.Abs(brutto) + 0.05m;
        decimal? hoechster = null;
        foreach (List<TextWort> z in zeilen)
        {
            string text = string.Join(" ", z.OrderBy(w => w.X).Select(w => w.Text));
            if (EndbetragLabel.IsMatch(text) && !KeinEndbetrag.IsMatch(text))
            {
                // A line with no money value yields 0, which never passes the lower bound.
                decimal wert = z.OrderBy(w => w.X).Select(w => EndbetragText(w.Text)).Where(ZuschlagErkenner.IstGeld).Select(t => ZuschlagErkenner.TryParseGeld(t, out decimal w) ? w : decimal.Zero).LastOrDefault();
                if (gesamtVorAbzug is decimal g && Math.Abs(wert - g) <= 0.05m)
                {
                    continue;
                }

                if (wert > untergrenze && (hoechster is null || wert > hoechster))
                {
                    hoechster = wert;
                }
            }
        }

        return hoechster;
    }

    private static string EndbetragText(string text)
    {
        // Removes currency marks and writes a trailing ",-" as cents: "12,-" becomes "12,00".
        string normiert = Regex.Replace(text, "€|EUR", string.Empty, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();

        return normiert.EndsWith(",-", StringComparison.Ordinal) ? normiert[..^1] + "00" : normiert;
    }

    private static readonly Regex EndbetragLabel = new("gesamtbetrag|endbetrag|endsumme|rechnungsbetrag|zahlbetrag|zu\\s+zahlen|gesamtsumme", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Exclusions win over labels, so a line reading "Nettogesamtbetrag" is ignored.
    /// </summary>
    private static readonly Regex KeinEndbetrag = new("netto|zwischensumme|warenwert|skonto|offene\\s+posten", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns a note when lines still carry 0 % with no tax category. Up to three affected fields
    /// are named; with five the text reads "A, B, C und 2 weitere". A printed zero-rate hint leads
    /// to a suggestion; otherwise the user is asked to choose.
    /// </summary>
    public static string? SteuerartLuecke(Invoice rechnung)
    {
        IReadOnlyList<string> felder = SteuerkategorieRegeln.OffeneNullProzent(rechnung);
        if (felder.Count == 0)
        {
            return null;
        }

        string betroffen = felder.Count <= 3
            ? string.Join(", ", felder)
            : $"{string.Join(", ", felder.Take(3))} und {felder.Count - 3} weitere";

        return rechnung.NullsatzHinweis.Length > 0
            ? $"{SteuerartPraefix} {betroffen} mit 0 % Umsatzsteuer – Vorschlag {SteuerkategorieText.Anzeige(Steuerkategorie.NichtSteuerbar)}, " +
              $"weil „{rechnung.NullsatzHinweis}“ gedruckt ist. Bitte bestätigen oder eine andere Steuerart wählen."
            : $"Steuerart wählen: {betroffen} mit 0 % Umsatzsteuer – bitte die Steuerart wählen (z. B. steuerfrei) oder den Steuersatz eintragen.";
    }

    /// <summary>
    /// Collects notes for the user about missing totals, a tax mismatch, an open tax category and a
    /// missing position table. ohnePositionstabelle suppresses both table notes.
    /// </summary>
    public static List<string> Luecken(IReadOnlyDictionary<RegionRolle, ExtrahierterWert> werte, Invoice rechnung, RechnungTemplate? vorlage, IReadOnlyList<List<TextWort>>? zeilen = null, bool ohnePositionstabelle = false)
    {
        static bool Gelesen(IReadOnlyDictionary<RegionRolle, ExtrahierterWert> werte, RegionRolle rolle) =>
            werte.TryGetValue(rolle, out ExtrahierterWert? w) && RechnungsExtraktor.TryParseDezimal(w.Wert, out _);

        List<string> luecken = [];
        // Without a readable net or gross, VergleicheSummen has nothing to compare, so this is
        // reported instead.
        if (!Gelesen(werte, RegionRolle.NettoSumme) && !Gelesen(werte, RegionRolle.BruttoSumme))
        {
            luecken.Add("Kein Gesamtbetrag auf dem Beleg gelesen - die Summen konnten nicht verglichen werden.");
        }

        // Printed tax and computed tax may differ by at most 0.01.
        if (werte.TryGetValue(RegionRolle.SteuerSumme, out ExtrahierterWert? steuer) && RechnungsExtraktor.TryParseDezimal(steuer.Wert, out decimal ausgewiesen) && Math.Abs(ausgewiesen - rechnung.SteuerGesamt) > 0.01m)
        {
            luecken.Add($"Umsatzsteuer aus PDF ({ausgewiesen:0.00}) weicht von der berechneten ({rechnung.SteuerGesamt:0.00}) ab.");
        }

        if (SteuerartLuecke(rechnung) is { } hinweis)
        {
            luecken.Add(hinweis);
        }

        // The layout defines a table header, yet only one substitute line was produced.
        if (!ohnePositionstabelle && vorlage != null && !string.IsNullOrWhiteSpace(vorlage.TabellenKopfLabel) && rechnung.Positionen.Count == 1 && IstErsatzposition(rechnung.Positionen[0]))
        {
            luecken.Add("Das Layout hat eine Positionstabelle, gelesen wurde aber keine Position.");
        }

        // This is independent of the layout check above, so both notes can appear. With no text
        // lines TabellenVerdacht returns true, so a substitute first line alone triggers it.
        if (!ohnePositionstabelle && rechnung.Positionen.Count >= 1
                                  && IstErsatzposition(rechnung.Positionen[0])
                                  && TabellenVerdacht(zeilen))
        {
            luecken.Add("Keine Positionstabelle erkannt – der Rechnungsbetrag steht als einzelne Position, obwohl mehrere Betragszeilen auf dem Beleg stehen. Bitte prüfen: unter „Layout bearbeiten“ einen Rahmen um die Tabelle ziehen, oder „Ohne Positionstabelle übernehmen“ wählen, falls richtig.");
        }

        return luecken;
    }

    private static bool TabellenVerdacht(IReadOnlyList<List<TextWort>>? zeilen)
    {
        if (zeilen == null)
        {
            return true;
        }

        // Counts lines with an amount that has exactly two decimals: "1.234,56" and "12,50" match,
        // "12,500" does not. Three or more such lines suggest a table.
        int betragszeilen = zeilen.Count(z => Regex.IsMatch(string.Join(" ", z.OrderBy(w => w.X).Select(w => w.Text)), @"\d+\s*[.,]\s*\d{2}(?!\d)"));
        return betragszeilen >= 3;
    }

    private static string? LandUnterPlz(IReadOnlyList<List<TextWort>>? zeilen, ExtrahierterWert plzOrt)
    {
        if (zeilen == null)
        {
            return null;
        }

        for (int index = 0; index < zeilen.Count; index++)
        {
            // Finds the text line containing a word at the PLZ/Ort value's page and position,
            // within 1 unit, and lets Anschrift.Land read the country from there.
            if (zeilen[index].Any(w => w.Seite == plzOrt.Seite && Math.Abs(w.Y - plzOrt.Y) < 1 && Math.Abs(w.X - plzOrt.X) < 1))
            {
                return Anschrift.Land(zeilen, index);
            }
        }

        return null;
    }

    /// <summary>
    /// Collects address lines between customer name and street as an addition. The street must be
    /// on the same page with a smaller Y, at most 80 units from the name. A line counts if its
    /// first word lies strictly between them, with a 1-unit margin, and starts within 6 units of
    /// the name's X.
    /// </summary>
    internal static string Adresszusatz(IReadOnlyList<List<TextWort>> zeilen, ExtrahierterWert kunde, ExtrahierterWert strasse)
    {
        if (kunde.Seite != strasse.Seite || strasse.Y >= kunde.Y || kunde.Y - strasse.Y > 80)
        {
            return string.Empty;
        }

        string gelesen = Regex.Replace(kunde.Wert, "\\s+", " ");
        List<string> zusaetze = [];
        foreach (List<TextWort> zeile in zeilen)
        {
            List<TextWort> gruppe = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.Seite == kunde.Seite).OrderBy(w => w.X).ToList();
            if (gruppe.Count == 0 || gruppe[0].Y >= kunde.Y - 1 || gruppe[0].Y <= strasse.Y + 1 || Math.Abs(gruppe[0].X - kunde.X) > 6)
            {
                continue;
            }

            List<TextWort> teil = [gruppe[0]];
            // Words are taken left to right while the gap to the previous word's right edge stays
            // under 25, so a separate column on the same line is left out.
            for (int i = 1; i < gruppe.Count && gruppe[i].X - (teil[^1].X + teil[^1].Breite) < 25; i++)
            {
                teil.Add(gruppe[i]);
            }

            string text = string.Join(" ", teil.Select(w => w.Text.Trim()));
            // Text already inside the read name is skipped; the rest is joined with ", ".
            if (text.Length > 0 && !gelesen.Contains(text, StringComparison.Ordinal))
            {
                zusaetze.Add(text);
            }
        }

        return string.Join(", ", zusaetze);
    }

    /// <summary>
    /// Removes a leading word equal to the unit, ignoring case and trailing dots or commas, so
    /// "Stk." matches "Stk". It only does so when text remains after it; a single word stays
    /// unchanged.
    /// </summary>
    internal static string OhneEinheitVorn(string bezeichnung, string einheit)
    {
        if (einheit.Length == 0)
        {
            return bezeichnung;
        }

        int leer = bezeichnung.IndexOf(' ');
        if (leer <= 0)
        {
            return bezeichnung;
        }

        string erstes = bezeichnung[..leer].TrimEnd('.', ',');
        string rest = bezeichnung[(leer + 1)..].TrimStart();

        return rest.Length > 0 && string.Equals(erstes, einheit.TrimEnd('.', ','), StringComparison.OrdinalIgnoreCase) ? rest : bezeichnung;
    }

    /// <summary>
    /// Collapses whitespace runs to one space, trims and lowercases, so line comparisons ignore
    /// spacing and case.
    /// </summary>
    internal static string Norm(string t) => Regex.Replace(t, "\\s+", " ").Trim().ToLowerInvariant();

    /// <summary>
    /// Removes all whitespace and uppercases, so "kd 4711" and "KD4711" compare equal.
    /// </summary>
    internal static string OhneLeerraum(string t) => new string(t.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
