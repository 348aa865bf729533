/*
 * Takes one drafted invoice line (PositionsEntwurf) within a position run (PositionsLauf) and
 * decides what it is, fills in its values or rejects it. It sorts the line into a Zeilenklasse,
 * recovers a missing unit price or a misread quantity by checking quantity × price against the
 * total, and computes the final amounts. It then reads the position number and description, splits
 * off an article number, and can apply a multi-line position header. The methods pass data through
 * the draft's fields, so later steps read Menge, MengeWert, Einzelpreis, PreisGueltig,
 * Bezeichnung, PreisAnfang and BezeichnungsEnde as earlier steps left them. All arithmetic checks
 * use a tolerance of 0.02.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
    private static Zeilenklasse PruefeMengeUndBetrag(PositionsLauf lauf, PositionsEntwurf e)
    {
        var tpl = lauf.Template;
        var mitPos = e.Werte;
        TextWort? menge = e.Menge;
        TextWort? preis = e.Einzelpreis;
        TextWort? gesamt = e.Gesamt;
        // A quantity already fixed by a line rule takes precedence. Otherwise the quantity text is
        // parsed, with price and total passed as context; menge must be non-null here.
        var mengeWert = e.Befund.MengeLautRegel ?? ParseMenge(menge.Text, preis, gesamt);
        if (!lauf.MengeVorBezeichnung && !tpl.KopfIstPositionsPraefix
            && !PlausibleRechteSpalte(menge, mitPos, tpl.Spalten, lauf.Zusatz))
        {
            // Zeilenregel: gilt sie für jede Betragszeile, liefert sie die Menge;
            // der Preis entfällt und die Menge zählt als 1.
            if (lauf.ZeilenRegel.JedeBetragszeile
                && MengeLautZeilenRegel(lauf.ZeilenRegel, menge, gesamt, mitPos, lauf.BelegfussGesehen) is { } rm)
            {
                menge = rm; preis = null; mengeWert = 1;
            }
            else return Zeilenklasse.Fliesstext;
        }
        // True when the price text is a money value or matches the four-decimal price pattern. It
        // becomes PreisGueltig only if the line ends up as Kandidat.
        var preisMitVierStellen = preis is not null && (IstGeldwertPosition(preis.Text) || PreisMitVierStellen.IsMatch(preis.Text.Trim()));
        // A total that is not a money value rejects the line before the zero test runs.
        if (gesamt is not null && !IstGeldwertPosition(gesamt.Text)) return Zeilenklasse.KeinGeldbetrag;
        // Nullzeile needs every amount to be zero or absent and no sign of a real position. For
        // example, quantity "0" and price "0,00" with no total count as a zero line, unless a
        // position number, a number left of the description, or a prefix header is found.
        if (mengeWert == 0m && (!preisMitVierStellen || ParseGeldPosition(preis!.Text) == 0)
            && (gesamt is null || ParseGeldPosition(gesamt.Text) == 0)
            && !HatPositionsNummer(mitPos, tpl.Spalten, lauf.Blockmodell, menge)
            && !HatZahlLinksDerBezeichnung(mitPos, tpl.Spalten, menge)
            && !(tpl.KopfIstPositionsPraefix && TryFindePraefixKopf(lauf.Zeilen, e.Index, lauf.SchleifenStart, out _)))
            return Zeilenklasse.Nullzeile;
        // The draft is only written on the Kandidat path. Rejected lines keep their original Menge
        // and Einzelpreis.
        e.Menge = menge; e.Einzelpreis = preis; e.MengeWert = mengeWert; e.PreisGueltig = preisMitVierStellen;
        return Zeilenklasse.Kandidat;
    }

    /// <summary>
    /// Runs only when there is no unit price, a total is present, and the quantity is positive. It
    /// picks the first money word, in e.Werte order, that lies between the quantity's right edge
    /// and the total, and accepts it if quantity × candidate is within 0.02 of the total. Example:
    /// quantity 3, candidate 4,50, total 13,50 gives 13.50, so the candidate is accepted.
    /// </summary>
    private static void RetteEinzelpreis(PositionsEntwurf e)
    {
        var menge = e.Menge; var gesamt = e.Gesamt;
        if (e.Einzelpreis is null && gesamt is not null && e.MengeWert > 0)
        {
            var rechts = e.Werte.Where(t => t.Item1 != menge && t.Item1 != gesamt
                && t.Item1.X > menge.X + menge.Breite && t.Item1.X < gesamt.X)
                .Select(t => t.Item1).FirstOrDefault(w => IstGeldwertPosition(w.Text.Trim()));
            if (rechts is not null)
            {
                var vermutet = ParseGeldPosition(rechts.Text);
                if (Math.Abs(e.MengeWert * vermutet - ParseGeldPosition(gesamt.Text)) <= 0.02m)
                { e.Einzelpreis = rechts; e.PreisGueltig = true; }
            }
        }
    }

    private static void RetteMenge(PositionsLauf lauf, PositionsEntwurf e)
    {
        var menge = e.Menge; var preis = e.Einzelpreis; var gesamt = e.Gesamt;
        var mengeWert = e.MengeWert;
        // Acts only when quantity × price misses the total by more than 0.02. Example: quantity 1,
        // price 2,50, total 10,00 gives a mismatch of 7.50.
        if (gesamt is not null && IstGeldwertPosition(gesamt.Text) && mengeWert > 0
            && preis is not null && IstGeldwertPosition(preis.Text)
            && Math.Abs(mengeWert * ParseGeldPosition(preis.Text) - ParseGeldPosition(gesamt.Text)) > 0.02m)
        {
            // The Item2 column position of each candidate must not exceed the start of the Menge
            // band, if the template has one.
            var band = lauf.Template.Spalten.FirstOrDefault(b => b.Rolle == "Menge");
            // Candidates lie between the quantity and the price and are tried nearest to the price
            // first. The "€" sign, the price, the total, and any word contained in a description
            // part are skipped.
            foreach (var t in e.Werte
                .Where(t => t.Item1.Text.Trim() != "€" && t.Item1 != preis && t.Item1 != gesamt
                    && t.Item1.X > menge.X + menge.Breite && t.Item1.X < preis.X
                    && (band is null || t.Item2 <= band.Von)
                    && e.Bezeichnung.All(s => !s.Contains(t.Item1.Text.Trim())))
                .OrderBy(t => Math.Abs(t.Item1.X - preis.X)).ToList())
            {
                // The first candidate whose quantity fits the total takes over. In the example
                // above, a word "4" gives 4 × 2.50 = 10.00 and replaces quantity 1.
                if (Math.Abs(ParseMenge(t.Item1.Text, preis, gesamt) * ParseGeldPosition(preis.Text)
                    - ParseGeldPosition(gesamt.Text)) <= 0.02m)
                {
                    menge = t.Item1;
                    mengeWert = ParseMenge(menge.Text, preis, gesamt);
                    break;
                }
            }
        }
        // Always written back; both fields stay unchanged when no candidate fits.
        e.Menge = menge; e.MengeWert = mengeWert;
    }

    private static Zeilenklasse PruefeBetragsloseZeile(PositionsLauf lauf, PositionsEntwurf e)
    {
        var tpl = lauf.Template;
        var mitPos = e.Werte;
        var menge = e.Menge;
        var preis = e.Einzelpreis;
        var gesamt = e.Gesamt;
        var preisMitVierStellen = e.PreisGueltig;
        // When the quantity comes before the description, a line with neither a total nor a valid
        // price is OhneBetrag. The exception is a quantity like "12,5" on a line that also has a
        // position number.
        if (lauf.MengeVorBezeichnung && gesamt is null && !preisMitVierStellen
            && !(Regex.IsMatch(menge.Text.Trim(), @"^\d{1,4}[.,]\d{1,3}$")
                && HatPositionsNummer(mitPos, tpl.Spalten, lauf.Blockmodell, menge)))
            return Zeilenklasse.OhneBetrag;

        // True when every position read so far carries a position text and the template has a Pos
        // column. In that case a price-less line without its own number counts as text.
        var zeilenWeitAuseinander = lauf.Positionen.Count > 0 && lauf.Positionen.All(p => !string.IsNullOrWhiteSpace(p.Position))
            && tpl.Spalten.Any(sp => sp.Rolle == "Pos");
        // Example: after three quantities like "1,5" and no integer ones, a plain "12" is treated
        // as a number inside the description text.
        var zahlenfolgeInBezeichnung = lauf.MengenMitKomma >= 3 && lauf.MengenGanzzahlig == 0
            && !Regex.IsMatch(menge.Text, @"\d[,.]\d");
        // Because && binds tighter than ||, this returns Textzahl in three cases. The first is no
        // total and no price, where the line is not a free item or lacks the expected position
        // number. The second is no total, no valid price, and a number that looks labelled, part
        // of a sequence, or a postcode. The third is no total, no valid price, and a quantity
        // embedded in a sentence.
        if (gesamt is null && preis is null
            && (!IstGratisPosition(menge, mitPos, tpl.Spalten, lauf.Blockmodell, e.Befund.Folgezeile)
                || (zeilenWeitAuseinander && !HatPositionsNummer(mitPos, tpl.Spalten, lauf.Blockmodell, menge)))
            || gesamt is null && !preisMitVierStellen
                && (zahlenfolgeInBezeichnung || IstBeschrifteteMenge(menge, mitPos) || IstPlzStattMenge(menge, mitPos))
            || gesamt is null && !preisMitVierStellen && IstMengeImSatz(menge, mitPos))
            return Zeilenklasse.Textzahl;
        // In prefix-header templates, a line with no total stays PraefixText when it also has a
        // missing or letter-bearing price or text left of the quantity, and no other word is a
        // prefix number.
        if (gesamt is null && (preis is null || preis.Text.Any(char.IsLetter) || TextLinksDerMenge(mitPos, menge))
            && tpl.KopfIstPositionsPraefix
            && !mitPos.Any(t => t.Item1 != menge && IstPositionsPraefixNummer(t.Item1.Text.Trim())))
            return Zeilenklasse.PraefixText;
        return Zeilenklasse.Kandidat;
    }

    private static void BerechneBetraege(PositionsEntwurf e)
    {
        var menge = e.Menge;
        var preis = e.Einzelpreis;
        var gesamt = e.Gesamt;
        var mengeWert = e.MengeWert;
        var preisMitVierStellen = e.PreisGueltig;
        // Example: quantity 3 with four-decimal price "1,2345" gives 3.7035, rounded away from
        // zero to 3.70. With no total and no valid price the total is 0.
        var gesamtWert = gesamt is not null
            ? ParseGeldPosition(gesamt.Text)
            : preisMitVierStellen
                ? Math.Round(mengeWert * (PreisMitVierStellen.IsMatch(preis!.Text.Trim()) ? ParseDezimal(preis.Text.Trim()) : ParseGeldPosition(preis.Text)), 2, MidpointRounding.AwayFromZero)
                : 0m;
        // Without a valid price the unit price comes from the total. For example, 10.00 / 3 gives
        // 3.3333. A zero quantity takes the whole total as the unit price, which avoids dividing
        // by zero.
        decimal einzelpreisWert = preisMitVierStellen
            ? PreisMitVierStellen.IsMatch(preis!.Text.Trim()) ? ParseDezimal(preis.Text.Trim()) : ParseGeldPosition(preis.Text)
            : mengeWert == 0 ? gesamtWert : Math.Round(gesamtWert / mengeWert, 4, MidpointRounding.AwayFromZero);
        decimal preiseinheit = 1m;
        // A price per several units replaces the unit price. For example, 12.00 per 100 gives 0.12
        // with Preiseinheit 100, and is then treated as a valid price.
        if (gesamt is not null && PreisJeEinheit(e.Werte, menge, gesamt, mengeWert, gesamtWert) is { } je)
        { einzelpreisWert = je.Einzelpreis / je.Einheiten; preiseinheit = je.Einheiten; preisMitVierStellen = true; }

        // Example: printed price 2,50, quantity 4, total 9,00. Since 10.00 differs from 9.00 by
        // more than 0.02, GedruckterPreis becomes 2.50, the unit price becomes 2.2500, and
        // PreisGueltig becomes false.
        decimal? gedruckterPreis = null;
        // Passt der gedruckte Preis nicht zum Betrag, bleibt er als gedruckter Preis erhalten;
        // der Einzelpreis wird aus dem Betrag berechnet.
        if (preisMitVierStellen && mengeWert > 0 && Math.Abs(einzelpreisWert * mengeWert - gesamtWert) > 0.02m)
        { gedruckterPreis = einzelpreisWert; einzelpreisWert = Math.Round(gesamtWert / mengeWert, 4, MidpointRounding.AwayFromZero); preisMitVierStellen = false; }

        e.GesamtWert = gesamtWert; e.EinzelpreisWert = einzelpreisWert; e.Preiseinheit = preiseinheit;
        e.GedruckterPreis = gedruckterPreis; e.PreisGueltig = preisMitVierStellen;
    }

    private static void LiesBezeichnung(PositionsLauf lauf, PositionsEntwurf e)
    {
        var tpl = lauf.Template;
        var mitPos = e.Werte;
        var menge = e.Menge;
        var preis = e.Einzelpreis;
        var gesamt = e.Gesamt;
        var mengeVorBezeichnung = lauf.MengeVorBezeichnung;

        var posWort = FindeWert(mitPos, tpl.Spalten, "Pos", lauf.Blockmodell);
        var posGueltig = posWort is not null && IstPositionsNummer(posWort.Text.Trim());
        // Without a valid position word the number is the next ordinal of the run; with two
        // positions read, it is "3".
        string posNr = posGueltig ? posWort!.Text.Trim() : (lauf.Positionen.Count + 1).ToString(CultureInfo.InvariantCulture);
        // The description ends at the quantity, or at the price if the price is printed further
        // left.
        var bezeichnungsEnde = preis is not null && preis.X < menge.X ? preis.X : menge.X;
        // This is the smallest X of price or total to the right of the quantity. If there is none,
        // it is double.MaxValue, so the description has no right limit.
        var preisAnfang = new[] { preis?.X, gesamt?.X }.Where(x => x is not null && x > menge.X).Select(x => x!.Value).DefaultIfEmpty(double.MaxValue).Min();
        // If the quantity comes first, the description takes words between quantity and price that
        // fit the header width or the Bezeichnung band. Otherwise it takes words left of
        // bezeichnungsEnde. The position word, columns used by Zusatz, and empty words are
        // dropped.
        var bezeichnung = mitPos
            .Where(t => mengeVorBezeichnung
                ? t.Item1.X > menge.X + menge.Breite && t.Item1.X < preisAnfang
                      && (lauf.BezeichnungKopfEnde is { } kopfEnde
                          ? t.Item1.X + t.Item1.Breite <= kopfEnde + 2 && t.Item2 > ArtikelOderBezeichnungsBeginn(tpl.Spalten)
                          : ImBand(t.Item2, tpl.Spalten, "Bezeichnung"))
                : t.Item1.X < bezeichnungsEnde)
            .Where(t => !posGueltig || t.Item1 != posWort)
            .Where(t => lauf.Zusatz.Leer || !lauf.Zusatz.Belegt(t.Item2))
            .Select(t => t.Item1.Text.Trim()).Where(txt => txt.Length > 0)
            .ToList();
        e.PosWort = posWort; e.PosGueltig = posGueltig; e.Pos = posNr; e.Bezeichnung = bezeichnung;
        e.BezeichnungsEnde = bezeichnungsEnde; e.PreisAnfang = preisAnfang;

        // Prefix templates extend the same list that was just stored in e.Bezeichnung.
        if (tpl.KopfIstPositionsPraefix) LiesPraefixBezeichnung(lauf, e);

        // A line with a money total and a valid position but no description words takes its
        // description from the lines above.
        if (e.Bezeichnung.Count == 0 && gesamt is not null && IstGeldwertPosition(gesamt.Text)
            && e.PosGueltig && !tpl.KopfIstPositionsPraefix)
        {
            var ueber = BeschreibungUeberBetragszeile(lauf.Zeilen, e.Index, lauf.SchleifenStart, lauf.KopfSeiten);
            if (ueber.Count > 0) e.Bezeichnung = ueber;
        }
    }

    private static void LiesPraefixBezeichnung(PositionsLauf lauf, PositionsEntwurf e)
    {
        var tpl = lauf.Template;
        var zeilen = lauf.Zeilen;
        var i = e.Index;
        var menge = e.Menge;
        var posGueltig = e.PosGueltig;
        var posNr = e.Pos;
        var bezeichnung = e.Bezeichnung;
        // Collects words right of the quantity outside the price and total bands, in print order,
        // excluding the "€" sign.
        var post = e.Werte
            .Where(t => t.Item1.X > menge.X + menge.Breite
                && !ImBand(t.Item2, tpl.Spalten, "Einzelpreis") && !ImBand(t.Item2, tpl.Spalten, "Gesamt")
                && t.Item1.Text.Trim() != "€")
            .OrderBy(t => t.Item1.X).Select(t => t.Item1.Text.Trim()).Where(t => t.Length > 0).ToList();
        // Ein kurzes Wort direkt rechts der Menge (die Einheit) gehört nicht zur Bezeichnung.
        if (post.Count > 0 && Regex.IsMatch(post[0], @"^\p{L}[\p{L}.]{0,7}$"))
            post = post.Skip(1).ToList();
        // AddRange changes the list that e.Bezeichnung already refers to.
        bezeichnung.AddRange(post);

        // Kopfzeile der Nummerierung mit angehängter Bezeichnung ("Pos. Beschreibung Betrag"):
        // überzählige Nummer und Spaltenwort vorne entfernen; ohne gültige Position liefert
        // die Nummer die Position.
        int nK = 0;
        while (nK < bezeichnung.Count && (Regex.IsMatch(bezeichnung[nK], @"^Pos\.?$", RegexOptions.IgnoreCase) || PositionsPraefixNummer.IsMatch(bezeichnung[nK]))) nK++;
        // Leading "Pos" words and prefix numbers are only removed when some words remain after
        // them.
        if (nK > 0 && nK < bezeichnung.Count)
        {
            // Example: stripped tokens "Pos." and "3." give position "3" when no valid position
            // was found yet.
            if (!posGueltig && bezeichnung.Take(nK).LastOrDefault(t => PositionsPraefixNummer.IsMatch(t)) is { Length: > 0 } kN)
            { posNr = kN.TrimEnd('.'); posGueltig = true; }
            bezeichnung = bezeichnung.Skip(nK).ToList();
        }

        var bez = string.Join(" ", bezeichnung);
        // nurKopf means every word is a short letter token of up to four letters, with an optional
        // dot, or a weak description.
        var nurKopf = bezeichnung.Count > 0 && bezeichnung.All(t => Regex.IsMatch(t, @"^\p{L}{1,4}\.?$") || SchwacheBezeichnung.IsMatch(t));
        var kopfMitZahl = bezeichnung.Count > 0 && bezeichnung.Any(t => NurZahl.IsMatch(t))
            && bezeichnung.All(t => NurZahl.IsMatch(t) || Regex.IsMatch(t, @"^\p{L}{1,4}\.?$") || SchwacheBezeichnung.IsMatch(t));
        // Ersatz aus der Präfix-Kopfzeile, wenn die Zeile keine nennenswerte Bezeichnung trägt
        // (nur Kopfwörter, Zahlen oder eine Mengenangabe).
        if ((bezeichnung.Count == 0 || (bezeichnung.Count <= 2 && (SchwacheBezeichnung.IsMatch(bez) || nurKopf)) || kopfMitZahl || IstMengenangabe(bezeichnung))
            && TryFindePraefixKopf(zeilen, i, lauf.SchleifenStart, out var praefixKopf))
        {
            // The prefix header's words replace the description entirely.
            bezeichnung = praefixKopf.Worte;
            if (!posGueltig && praefixKopf.Nummer.Length > 0) { posNr = praefixKopf.Nummer; posGueltig = true; }
        }

        // Ohne Bezeichnung liefert sie die nahe Zeile darüber ohne Geldbetrag,
        // sofern diese mit einer Positionsnummer beginnt.
        if (bezeichnung.Count == 0)
        {
            // Walks back over blank lines, without going past the start of the loop.
            int r = i - 1;
            while (r >= lauf.SchleifenStart && zeilen[r].All(w => string.IsNullOrWhiteSpace(w.Text))) r--;
            if (r >= lauf.SchleifenStart && zeilen[r].Count > 0 && zeilen[i].Count > 0
                && !zeilen[r].Any(w => IstGeldwertPosition(w.Text.Trim())))
            {
                // The line above must be on the same page and at a positive distance of at most
                // 3.5 word heights, with the height at least 7. A height of 10 allows up to 35.
                var ueber = zeilen[r][0].Y - zeilen[i][0].Y;
                var hoehe = Math.Max(zeilen[r].Max(w => w.Hoehe), 7);
                if (zeilen[r][0].Seite == zeilen[i][0].Seite && ueber > 0 && ueber <= hoehe * 3.5)
                {
                    var text = zeilen[r].OrderBy(w => w.X).Select(w => w.Text.Trim()).Where(t => t.Length > 0).ToList();
                    int n = 0;
                    while (n < text.Count && (Regex.IsMatch(text[n], @"^Pos\.?$", RegexOptions.IgnoreCase) || PositionsPraefixNummer.IsMatch(text[n]))) n++;
                    // As with the header line, only leading position tokens followed by real text
                    // produce a description.
                    if (n > 0 && n < text.Count)
                    {
                        if (!posGueltig && text.Take(n).LastOrDefault(t => PositionsPraefixNummer.IsMatch(t)) is { Length: > 0 } zN) { posNr = zN.TrimEnd('.'); posGueltig = true; }
                        bezeichnung = text.Skip(n).ToList();
                    }
                }
            }
        }
        e.PosGueltig = posGueltig; e.Pos = posNr; e.Bezeichnung = bezeichnung;
    }

    /// <summary>
    /// Splits the description into article and rest using the run's article column. Only
    /// description words left of the price start, or left of the description end, are considered.
    /// Words in the column become the article and words to their right become the rest.
    /// </summary>
    private static void TrenneArtikelnummer(PositionsLauf lauf, PositionsEntwurf e)
    {
        if (lauf.ArtikelSpalte is { } bandAS)
        {
            // Bezeichnungswörter in der Artikelspalte werden als Artikel abgetrennt;
            // was rechts der Spalte folgt, bleibt Bezeichnung.
            var (artVon, artBis) = (bandAS.Item1, bandAS.Item2);
            var artikelKandidaten = e.Werte
                .Where(t => (!e.PosGueltig || t.Item1 != e.PosWort)
                    && e.Bezeichnung.Contains(t.Item1.Text.Trim())
                    && t.Item1.X < (lauf.MengeVorBezeichnung ? e.PreisAnfang : e.BezeichnungsEnde)).ToList();
            var artikelTeile = artikelKandidaten.Where(t => t.Item2 >= artVon && t.Item2 <= artBis).ToList();
            var nachrueckend = artikelKandidaten.Where(t => t.Item2 > artBis).ToList();
            var spaltenSortiert = artikelKandidaten.OrderBy(t => t.Item1.X).ToList();
            // Steht das erste Wort in der Artikelspalte und folgt danach eine deutliche Lücke,
            // ist nur dieses Wort der Artikel.
            if (spaltenSortiert.Count >= 2 && spaltenSortiert[0].Item2 >= artVon && spaltenSortiert[0].Item2 <= artBis
                && spaltenSortiert[1].Item1.X - (spaltenSortiert[0].Item1.X + spaltenSortiert[0].Item1.Breite) > 25)
            { artikelTeile = spaltenSortiert.Take(1).ToList(); nachrueckend = spaltenSortiert.Skip(1).ToList(); lauf.ArtikelMitLuecke = true; }
            // Trennung holds the article text, the rest text, and the leftmost X of the rest. It
            // is only set when both parts are non-empty.
            if (artikelTeile.Count > 0 && nachrueckend.Count > 0)
                e.Trennung = (string.Join(" ", artikelTeile.Select(t => t.Item1.Text.Trim())),
                    string.Join(" ", nachrueckend.Select(t => t.Item1.Text.Trim())),
                    nachrueckend.Min(t => t.Item1.X));
        }
    }

    /// <summary>Ein Text mit Buchstaben steht im Druck links der Menge.</summary>
    private static bool TextLinksDerMenge(List<(TextWort, double)> werte, TextWort menge)
        => werte.Any(t => t.Item1 != menge
            && t.Item1.X + t.Item1.Breite <= menge.X
            && t.Item1.Text.Any(char.IsLetter)
            && !IstPositionsPraefixNummer(t.Item1.Text.Trim())
            && !Regex.IsMatch(t.Item1.Text.Trim(), @"^Pos\.?$", RegexOptions.IgnoreCase));

    private static void UebernimmPositionsKopf(PositionsLauf lauf, PositionsEntwurf e)
    {
        // Mehrzeiliger Positionskopf ("Pos. Beschreibung | Betrag ..."): der erkannte
        // Kopf liefert Nummer und Bezeichnung, der Folgetext ergänzt sie.
        if (lauf.PositionsKopf is { } kopf)
        {
            // The header supplies the number and description, and the current words act as
            // continuation text.
            var (nr, kopfBez) = kopf;
            var folge = string.Join(" ", e.Bezeichnung);
            // Weak continuation text is dropped, leaving only the header's description.
            e.Bezeichnung = SchwacheBezeichnung.IsMatch(folge) ? [kopfBez] : [kopfBez, folge];
            if (!e.PosGueltig) { e.Pos = nr; e.PosGueltig = true; }
            // Any article split is cleared, since the description now comes from the header.
            e.Trennung = null;
        }
    }
}
