using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;
using UglyToad.PdfPig.Content;

namespace ElreTro.Extraction;

/// <summary>
/// Extrahiert gedruckte Rechnungen regelbasiert aus Textpositionen.
/// </summary>
public static partial class RechnungsExtraktor
{
    private static Zeilenklasse KlassifiziereWerte(
        PositionsLauf lauf,
        ZeilenBefund befund)
    {
        var template = lauf.Template;
        var werte = befund.Werte;
        var zeile = befund.Zeile;
        // Fortsetzungszeile der Artikelzeile: ein einzelnes Artikelcode-Token
        // innerhalb der Artikelspalte nach einer getrennten Position.
        if (lauf.LetztePosition >= 0 && werte.Count > 0 && lauf.ArtikelSpalte is { } fortsetzung)
        {
            var (linksFort, rechtsFort, _, _) = fortsetzung;
            // Only applies when the previous position was split in the article column; the single
            // token must lie inside that column's bounds and contain a digit.
            if (lauf.ArtikelTrennung.Any(t => t.Item1 == lauf.LetztePosition) &&
                werte.Count == 1 &&
                werte[0].Item2 >= linksFort && werte[0].Item2 <= rechtsFort &&
                Regex.IsMatch(werte[0].Item1.Text.Trim(),
                    @"^(?=.*\d)[A-Za-z0-9][A-Za-z0-9\-./]*$") &&
                // Keine Geld- oder Datumsangabe als Artikelcode.
                !IstGeldwertPosition(werte[0].Item1.Text) &&
                !DatumAmZeilenanfang.IsMatch(werte[0].Item1.Text.Trim()))
            {
                return Zeilenklasse.Artikelfolge;
            }
        }
        var anzahlWoerter = werte.Count;
        // Checked after the continuation test, so a one-token article code is never rejected as a
        // short line.
        if (anzahlWoerter < lauf.ZeilenRegel.MindestWoerter)
        {
            return Zeilenklasse.KurzeZeile;
        }
        if (IstZwischensumme(zeile))
        {
            return Zeilenklasse.Zwischensumme;
        }
        var menge = FindeWert(werte, template.Spalten, "Menge", lauf.Blockmodell);
        var einzelpreis = FindeWert(werte, template.Spalten, "Einzelpreis", lauf.Blockmodell);
        var gesamt = FindeWert(werte, template.Spalten, "Gesamt", lauf.Blockmodell);
        // A surcharge is only tested once an item exists, because it is attached to the last
        // position.
        if (lauf.LetztePosition >= 0 &&
            WendeZuschlagszeileAn(lauf.Positionen, lauf.LetztePosition, werte, gesamt, lauf.Zeilen))
        {
            return Zeilenklasse.Zuschlagszeile;
        }
        // Ohne Mengenwert gilt bei angenommener Menge ein Geldbetrag in der
        // Gesamtspalte als eine Einheit; ein Einzelpreis wird dann verworfen.
        if (menge is null && lauf.MengeAngenommen &&
            gesamt is not null && IstGeldwertPosition(gesamt.Text))
        {
            // Same synthetic quantity as in the amount-only rule: a one placed half a unit left of
            // the total.
            menge = new TextWort("1", gesamt.Seite, gesamt.X - 0.5, gesamt.Y, 0.4, gesamt.Hoehe);
            einzelpreis = null;
        }
        // Kopfdaten-Rahmenzeilen vor der ersten Position zuerst klassifizieren.
        if (lauf.LetztePosition < 0 && KopfdatenRahmen(werte))
        {
            return Zeilenklasse.KopfdatenRahmen;
        }
        decimal? mengeLautRegel = null;
        var mengeFest = false;
        if (menge is not null && !string.IsNullOrWhiteSpace(menge.Text))
        {
            // Eine plausible Menge steht fest; sonst genügt ein Preis je Einheit,
            // der sich aus Menge und Geldbetrag der Zeile ergibt.
            if (IstPlausibleTausenderMenge(menge.Text, einzelpreis, gesamt))
            {
                mengeFest = true;
            }
            else if (gesamt is not null &&
                IstGeldwertPosition(gesamt.Text) &&
                TryParseDezimal(menge.Text.Trim(), out var mengeVorTausender))
            {
                // Accepted once a unit price can be derived from quantity and line amount, even
                // when no thousands reading fits.
                var preisVorTausender = PreisJeEinheit(
                    werte,
                    menge,
                    gesamt,
                    mengeVorTausender,
                    ParseGeldPosition(gesamt.Text));
                if (preisVorTausender.HasValue)
                {
                    mengeFest = true;
                }
            }
        }

        if (!mengeFest)
        {
            // A correction is only tested when no quantity was settled, so a line with a valid
            // quantity is never taken as a correction of the last position.
            if (lauf.LetztePosition >= 0 &&
                WendeKorrekturzeileAn(lauf.Positionen, lauf.LetztePosition, werte, gesamt))
            {
                return Zeilenklasse.Korrekturzeile;
            }

            // Tausendergegliederte Mengen, die mit Preistoleranz zum Betrag passen.
            if (menge is not null)
            {
                var fallback = MengeMitPreisToleranz(lauf.ZeilenRegel, menge, einzelpreis, gesamt);
                if (fallback.HasValue)
                {
                    mengeLautRegel = fallback.Value;
                    mengeFest = true;
                }
            }

            if (!mengeFest)
            {
                // Eigenständiger Geldbetrag als Position mit einer Einheit, sofern
                // die Zeilenregel das zulässt.
                var mengeAusRegel = MengeLautZeilenRegel(
                    lauf.ZeilenRegel, menge, gesamt, werte, lauf.BelegfussGesehen);
                if (mengeAusRegel is null)
                {
                    return Zeilenklasse.OhneMenge;
                }
                // Quantity comes from the rule, so any unit price is dropped and the line counts
                // as one unit.
                menge = mengeAusRegel;
                einzelpreis = null;
                mengeLautRegel = 1;
            }
        }

        // Results are written to the finding only for candidates; every earlier return leaves
        // these fields untouched.
        befund.Menge = menge;
        befund.Einzelpreis = einzelpreis;
        befund.Gesamt = gesamt;
        befund.MengeLautRegel = mengeLautRegel;
        return Zeilenklasse.Kandidat;
    }

    /// <summary>
    /// Erzeugt eine synthetische Menge von eins, wenn die Zeilenregel Positionen
    /// ohne Menge erlaubt, noch kein Belegfuß gesehen wurde und die Gesamtspalte
    /// einen eigenständigen Geldbetrag mit einer Bezeichnung links davon trägt.
    /// </summary>
    private static TextWort? MengeLautZeilenRegel(
        ZeilenRegelSchalter regel,
        TextWort? menge,
        TextWort? gesamt,
        List<(TextWort Wort, double Links)> werte,
        bool belegfuss)
    {
        if (!regel.OhneMenge ||
            belegfuss ||
            gesamt is null ||
            !IstGeldwertPosition(gesamt.Text.Trim()))
        {
            return null;
        }
        // Parentheses, a trailing euro sign and blanks are stripped before the standalone-amount
        // check.
        if (!IstEigenstaendigerGeldwert(gesamt.Text.Trim().Trim('(', ')').TrimEnd('€').Trim()))
        {
            return null;
        }
        // Unless every amount line is allowed, a digit in the quantity column means the line is
        // not amount-only.
        if (!regel.JedeBetragszeile && menge is not null &&
            menge.Text.Any(char.IsDigit))
        {
            return null;
        }
        if (IstRahmenzeile(werte) ||
            IstSummenblockZeile(werte) ||
            IstZahlungstextzeile(werte))
        {
            return null;
        }
        var text = string.Join(" ", werte
            .Where(t => t.Wort.X < gesamt.X)
            .Select(t => t.Wort.Text.Trim()));
        // The description left of the amount needs at least three letters and no sum word, so bare
        // amounts and total lines never become items.
        if (text.Count(char.IsLetter) < 3 || SummenWort.IsMatch(text))
        {
            return null;
        }
        // The synthetic quantity sits half a unit left of the total, so it reads as a separate
        // word in front of the amount.
        return new TextWort("1", gesamt.Seite, gesamt.X - 0.5, gesamt.Y, 0.4, gesamt.Hoehe);
    }

    /// <summary>
    /// Liest eine tausendergegliederte Menge (z. B. 1.000) als Ganzzahl, wenn
    /// Menge × Einzelpreis den Gesamtbetrag mit einer Toleranz von einem halben
    /// Cent je Einheit plus zwei Cent trifft.
    /// </summary>
    private static decimal? MengeMitPreisToleranz(
        ZeilenRegelSchalter regel,
        TextWort? menge,
        TextWort? einzelpreis,
        TextWort? gesamt)
    {
        if (!regel.Toleranz ||
            menge is null ||
            einzelpreis is null ||
            gesamt is null ||
            !IstPlausibleMenge(menge.Text) ||
            !IstGeldwertPosition(einzelpreis.Text) ||
            !IstGeldwertPosition(gesamt.Text))
        {
            return null;
        }
        var mengenText = menge.Text.Trim();
        var schraegstrich = mengenText.IndexOf('/');
        // Only the part before a slash is read as the quantity, so "1.000/2" is tested as "1.000".
        if (schraegstrich >= 0)
        {
            mengenText = mengenText.Substring(0, schraegstrich).Trim();
        }
        if (!Regex.IsMatch(mengenText, @"^\d{1,3}(?:[.,]\d{3})+$"))
        {
            return null;
        }
        var preis = ParseGeldPosition(einzelpreis.Text);
        var betrag = ParseGeldPosition(gesamt.Text);
        // Both separators are dropped, so "1.000" and "1,000" both read as 1000; the pattern above
        // admits only groups of exactly three digits.
        var anzahl = decimal.Parse(
            mengenText.Replace(".", string.Empty).Replace(",", string.Empty),
            CultureInfo.InvariantCulture);
        // A zero quantity or price would make any small total match inside the fixed two-cent
        // margin, so both must be positive.
        if (anzahl <= 0m || preis <= 0m)
        {
            return null;
        }
        // Tolerance grows with the quantity: 1.000 units at 2.50 give 2500.00, accepted within
        // 1000 × 0.005 + 0.02 = 5.02, so any total from 2494.98 to 2505.02 passes.
        if (!(Math.Abs(anzahl * preis - betrag) <= anzahl * 0.005m + 0.02m))
        {
            return null;
        }
        return anzahl;
    }
}
