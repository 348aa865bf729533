using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Rechnet die Einzelpreise von Brutto auf Netto um, wenn der Beleg seine Preise brutto ausweist.
/// </summary>
/// <remarks>
/// <para>
/// Manche Absender drucken ihre Einzelpreise <b>einschließlich</b> Umsatzsteuer. Der Extraktor übernimmt
/// die gedruckten Zahlen unverändert, die Positionen stehen dann auf Brutto. Die gedruckten Summen
/// verraten das: Die Summe der Positionen trifft das gedruckte Brutto statt des gedruckten Netto.
/// </para>
/// <para>
/// In diesem Fall werden die Einzelpreise durch den Steuerfaktor geteilt. Ein kleiner Rundungsrest zum
/// gedruckten Netto wird der betragsgrößten Position zugeschlagen. Geht die Probe danach nicht auf,
/// bleiben die Preise wie gelesen.
/// </para>
/// <para>
/// Fehlt in der Positionssumme ein gedruckter Brutto-Zuschlag (Versand, Porto, Fracht …), wird er aus
/// der passenden Textzeile als Zuschlag auf Netto umgerechnet und aufgenommen, sofern die Rechnung noch
/// keine Zuschläge trägt.
/// </para>
/// </remarks>
public static class BruttopreisUmrechnung
{
    /// <summary>
    /// Größter Rundungsrest, der der betragsgrößten Position zugeschlagen wird.
    /// </summary>
    const decimal MaxRundungsausgleich = 0.05M;

    /// <summary>
    /// Bezeichnung einer Zuschlagszeile (Versand, Porto, Fracht, Lieferkosten …).
    /// </summary>
    static readonly Regex VersandLabel = new(
        @"versand|porto|fracht|lieferkosten|zustellung|verpackung|nachnahme|zahlartgeb",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Rechnet die Einzelpreise von Brutto auf Netto um, wenn der Beleg brutto ausweist; gibt
    /// <see langword="true"/> zurück, wenn die Rechnung anschließend zu den gedruckten Summen passt.
    /// </summary>
    /// <remarks>
    /// <paramref name="preiseBrutto"/>: <see langword="true"/> – Umrechnung erzwingen;
    /// <see langword="false"/> – keine Umrechnung; sonst entscheiden die gedruckten Summen.
    /// </remarks>
    public static bool Wende(Invoice rechnung, ExtraktionsErgebnis extraktion,
                             IReadOnlyList<List<TextWort>>? zeilen = null, bool? preiseBrutto = null)
    {
        if (preiseBrutto == false) return false;
        if (preiseBrutto == true) return Erzwinge(rechnung, extraktion);

        if (rechnung.Positionen.Count == 0 ||
            !extraktion.Werte.TryGetValue(RegionRolle.NettoSumme, out var nettoWert) ||
            !extraktion.Werte.TryGetValue(RegionRolle.BruttoSumme, out var bruttoWert) ||
            !RechnungsExtraktor.TryParseDezimal(nettoWert.Wert, out var eingelesenesNetto) ||
            !RechnungsExtraktor.TryParseDezimal(bruttoWert.Wert, out var eingelesenesBrutto))
            return false; // ohne gedrucktes Netto und Brutto keine Probe

        const decimal rundungsToleranz = 0.01M;
        if (Math.Abs(eingelesenesNetto - eingelesenesBrutto) <= rundungsToleranz)
            return false; // Netto gleich Brutto: nichts umzurechnen

        // Trifft die Positionssumme das gedruckte Brutto nicht, kann nur ein gedruckter Brutto-Zuschlag fehlen.
        Zuschlag? vorgeschlagenerZuschlag = null;
        // Line sum equal to printed gross is the signal for gross pricing; if it is off, the only
        // accepted explanation is a missing gross surcharge line.
        if (Math.Abs(rechnung.NettoGesamt - eingelesenesBrutto) > rundungsToleranz)
        {
            var fehlend = eingelesenesBrutto - rechnung.NettoGesamt;
            // A surcharge is only proposed when the invoice has none yet, so an already captured
            // surcharge is never doubled.
            if (fehlend > rundungsToleranz && zeilen != null && rechnung.Zuschlaege.Count == 0 &&
                BruttoZuschlag(zeilen, fehlend) is { } label)
            {
                // Der Zuschlag trägt den höchsten Steuersatz der Positionen.
                var steuersatz = rechnung.Positionen.Max(p => p.Steuersatz);
                // Gross surcharge to net at the highest rate, e.g. 5.95 at 19 % gives 5.95 / 1.19
                // = 5.00.
                vorgeschlagenerZuschlag = new Zuschlag
                {
                    Bezeichnung = label,
                    Betrag = Math.Round(fehlend / (decimal.One + steuersatz / 100m), 2, MidpointRounding.AwayFromZero),
                    Steuersatz = steuersatz
                };
            }
            else
                return false; // Preise stehen nicht auf Brutto
        }

        // Snapshot of the read values so every position can be restored exactly if the check
        // fails; the list order must match Positionen for the index-based restore below.
        var geleseneBetraege = rechnung.Positionen.Select(p => (p.Einzelpreis, p.GelesenesNetto)).ToList();
        foreach (var position in rechnung.Positionen)
        {
            var faktor = 1m + position.Steuersatz / 100m;
            // Unit price keeps 4 decimals so the line total can still be rounded to cents; e.g.
            // 11.90 at 19 % becomes 10.0000.
            position.Einzelpreis = Math.Round(position.Einzelpreis / faktor, 4, MidpointRounding.AwayFromZero);
            // The line net is divided from PositionsNetto, not from the rounded unit price, to
            // avoid multiplying the rounding error by the quantity.
            position.GelesenesNetto = Math.Round(position.PositionsNetto / faktor, 2, MidpointRounding.AwayFromZero);
        }

        // The surcharge is added before the remainder is computed so that NettoGesamt already
        // includes it.
        if (vorgeschlagenerZuschlag is not null)
            rechnung.Zuschlaege.Add(vorgeschlagenerZuschlag);

        // Rundungsrest zum gedruckten Netto trägt die betragsgrößte Position.
        var ausgleich = eingelesenesNetto - rechnung.NettoGesamt;
        // Only remainders of up to 5 cents are absorbed; a larger gap means the conversion does
        // not fit and is left to fail the check.
        if (ausgleich != decimal.Zero && Math.Abs(ausgleich) <= MaxRundungsausgleich)
            rechnung.Positionen.OrderByDescending(p => Math.Abs(p.PositionsNetto)).First().GelesenesNetto += ausgleich;

        // Both net and gross must match within one cent; otherwise everything is rolled back.
        if (Math.Abs(rechnung.NettoGesamt - eingelesenesNetto) <= rundungsToleranz &&
            Math.Abs(rechnung.BruttoGesamt - eingelesenesBrutto) <= rundungsToleranz)
            return true;

        // Restore in the same order as the snapshot.
        for (var i = 0; i < geleseneBetraege.Count; i++)
        {
            rechnung.Positionen[i].Einzelpreis = geleseneBetraege[i].Einzelpreis;
            rechnung.Positionen[i].GelesenesNetto = geleseneBetraege[i].GelesenesNetto;
        }

        // Remove the proposed surcharge too, so a failed attempt leaves the invoice exactly as it
        // was read.
        if (vorgeschlagenerZuschlag is not null)
            rechnung.Zuschlaege.Remove(vorgeschlagenerZuschlag);
        return false;
    }

    /// <summary>
    /// Erzwungene Umrechnung: Die Preise gelten als brutto; die Probe erfolgt gegen das gedruckte Netto
    /// und, falls vorhanden, gegen das gedruckte Brutto.
    /// </summary>
    /// <remarks>
    /// Geht die Probe nicht auf, bleiben die Preise wie gelesen und ein Problem wird vermerkt.
    /// </remarks>
    static bool Erzwinge(Invoice rechnung, ExtraktionsErgebnis extraktion)
    {
        if (rechnung.Positionen.Count == 0)
            return false; // nichts, was umgerechnet werden könnte
        if (!extraktion.Werte.TryGetValue(RegionRolle.NettoSumme, out var nettoWert) ||
            !RechnungsExtraktor.TryParseDezimal(nettoWert.Wert, out var netto))
        {
            extraktion.Probleme.Add(
                "Preise brutto (Layout): Kein Netto gedruckt – die Preise bleiben wie gelesen.");
            return false;
        }

        // Printed gross is optional when forced; without it only the net is checked.
        decimal? gedrucktesBrutto = extraktion.Werte.TryGetValue(RegionRolle.BruttoSumme, out var bruttoSrc) &&
                                      RechnungsExtraktor.TryParseDezimal(bruttoSrc.Wert, out var d)
                                          ? d
                                          : null;
        var geleseneBetraege = rechnung.Positionen.Select(p => (p.Einzelpreis, p.GelesenesNetto)).ToList();
        foreach (var position in rechnung.Positionen)
        {
            var faktor = 1m + position.Steuersatz / 100m;
            position.Einzelpreis = Math.Round(position.Einzelpreis / faktor, 4, MidpointRounding.AwayFromZero);
            position.GelesenesNetto = Math.Round(position.PositionsNetto / faktor, 2, MidpointRounding.AwayFromZero);
        }

        var ausgleich = netto - rechnung.NettoGesamt;
        if (ausgleich != decimal.Zero && Math.Abs(ausgleich) <= MaxRundungsausgleich)
            rechnung.Positionen.OrderByDescending(p => Math.Abs(p.PositionsNetto)).First().GelesenesNetto +=
                ausgleich;

        // Das Brutto darf um die Steuerrundung der Rechnung abweichen.
        const decimal rundungsToleranz = 0.01M;
        if (Math.Abs(rechnung.NettoGesamt - netto) <= rundungsToleranz)
        {
            // Gross may deviate by the invoice's tax rounding on top of one cent, because here
            // gross pricing is forced and not derived from matching totals.
            var bruttoStimmt = !gedrucktesBrutto.HasValue
                               || Math.Abs(rechnung.BruttoGesamt - gedrucktesBrutto.Value)
                               <= rundungsToleranz + RechnungsValidator.SteuerRundungFuer(rechnung);
            if (bruttoStimmt)
                return true;
        }

        for (var i = 0; i < geleseneBetraege.Count; i++)
        {
            rechnung.Positionen[i].Einzelpreis = geleseneBetraege[i].Einzelpreis;
            rechnung.Positionen[i].GelesenesNetto = geleseneBetraege[i].GelesenesNetto;
        }

        // Unlike the automatic path, a forced conversion that fails is reported as a problem.
        extraktion.Probleme.Add(
            "Preise brutto (Layout): Umgerechnet geht das gedruckte Netto nicht auf – die Preise bleiben wie gelesen.");
        return false;
    }

    /// <summary>
    /// Liefert die Bezeichnung einer Zuschlagszeile in <paramref name="zeilen"/>, deren gedruckter Betrag
    /// genau <paramref name="betrag"/> ist; sonst <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// Die Zeile muss mit dem Betrag enden, ihre Bezeichnung muss nach Versand, Porto o. Ä. klingen und
    /// darf keine Ziffern enthalten.
    /// </remarks>
    static string? BruttoZuschlag(IReadOnlyList<List<TextWort>> zeilen, decimal betrag)
    {
        foreach (var zeile in zeilen)
        {
            // Words sorted left to right; euro sign and "EUR" are dropped so the last token is the
            // bare amount.
            var token = zeile.OrderBy(w => w.X).Select(w => w.Text.Trim().Replace("€", string.Empty))
                .Where(t => t.Length > 0 && !t.Equals("EUR", StringComparison.OrdinalIgnoreCase)).ToList();
            // The printed amount must equal the missing difference exactly; no tolerance is
            // applied here.
            if (token.Count < 2 || !ZuschlagErkenner.IstGeld(token[^1]) ||
                !ZuschlagErkenner.TryParseGeld(token[^1], out var betrag2) || betrag2 != betrag)
                continue;
            var label = string.Join(" ", token.Take(token.Count - 1)).TrimEnd(':').Trim();
            // Digits in the label are rejected, so lines such as item numbers or dates that end in
            // a matching amount are not taken as surcharges.
            if (VersandLabel.IsMatch(label) && !token.Take(token.Count - 1).Any(t => t.Any(char.IsDigit)))
                return label;
        }

        return null;
    }
}
