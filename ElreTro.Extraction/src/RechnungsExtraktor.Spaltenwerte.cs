using System.Text.RegularExpressions;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ElreTro.Extraction;

/// <summary>
/// Extrahiert die Positionsdaten einer Rechnung aus deren PDF-Text.
/// </summary>
public static partial class RechnungsExtraktor
{
    /// <summary>
    /// Hängt eine Folgezeile an die letzte Position an: einen Nachlass, eine Einheit und den
    /// übrigen Text als Fortsetzung der Bezeichnung oder der Beschreibung.
    /// </summary>
    private static void HaengeFolgezeileAn(List<PositionsZeile> positionen, int letztePosition,
        List<(TextWort, double)> werte, RechnungTemplate template, bool mitText = true)
    {
        var position = positionen[letztePosition];

        // Eine Nachlasszeile, die zu Menge, Preis und Gesamt der Position aufgeht, wird als deren Rabatt übernommen.
        var (textWorte, _, rabatt) = RabattZeile.Teile(werte.Select(t => t.Item1), RabattZeile.Grenze(template));
        // The discount is taken only if the item has none yet, carries a printed price and the
        // figures add up, so a second discount line or a stray percentage never overwrites the
        // first.
        if (rabatt is { } prozent && position.RabattProzent is null && position.GedruckterPreis is { } preis
            && RabattZeile.GehtAuf(position.Menge, preis, prozent, position.Gesamt))
        {
            position = position.MitRabatt(prozent);
            positionen[letztePosition] = position;
            // Once the discount is taken, only the words not consumed as the discount remain; the
            // rest of the line goes on as text.
            werte = werte.Where(t => textWorte.Contains(t.Item1)).ToList();
        }
        // Eine Trennlinie gehört nicht zur Position.
        werte = werte.Where(t => !IstTrennlinie(t.Item1.Text.Trim())).ToList();

        // Eine Einheit am Zeilenende gehört in die Position, nicht in die Bezeichnung — steht sie
        // nicht allein, nur wenn sie im Mengenband liegt und deutlich vom Wort davor abgesetzt ist.
        var mengenBaender = template.Spalten.Where(s => s.Rolle is "Menge" or "Einheit").ToList();
        // A lone word is taken as unit outright; otherwise the gap to the previous word must
        // exceed three times the word height (at least 6), e.g. height 8 needs more than 24
        // points, so a unit-like last word of a running sentence stays in the text.
        var einheit = werte.Count > 0 && IstEinheitWort(werte[^1].Item1.Text)
            && (werte.Count == 1
                || (mengenBaender.Any(b => werte[^1].Item2 >= b.Von - 5 && werte[^1].Item2 <= b.Bis + 5)
                    && werte[^1].Item1.X - (werte[^2].Item1.X + werte[^2].Item1.Breite)
                       > Math.Max(werte[^1].Item1.Hoehe, 6) * 3))
            ? werte[^1]
            : default;
        if (einheit.Item1 is not null)
        {
            // A unit already found on the item line wins; the continuation line only fills an
            // empty one.
            if (position.Einheit.Length == 0)
                position.Einheit = einheit.Item1.Text.Trim().TrimEnd('.', ':', ',');
            // Removed by reference, not by text, so an equal word elsewhere in the line stays.
            werte = werte.Where(t => !ReferenceEquals(t.Item1, einheit.Item1)).ToList();
        }
        var textEingang = werte.Select(t => t.Item1.Text.Trim()).Where(t => t.Length > 0).ToList();
        // Without text the discount and the unit are still taken over; only the text is dropped.
        if (!mitText)
            return;

        var textWert = string.Join(" ", textEingang);
        if (string.IsNullOrWhiteSpace(textWert))
            return;

        // Setzt die Folgezeile ein getrenntes Wort fort ("ein-"/"mal"), wird der Trennstrich
        // vor dem Anhängen getilgt.
        if (position.Beschreibung.Length == 0 && IstSilbentrennung(position.Bezeichnung, textWert))
        {
            var bezeichnung = position.Bezeichnung;
            // The name ends in "-", so [..^1] drops exactly that hyphen before the next syllable
            // is joined.
            positionen[letztePosition] = position.MitBezeichnung(bezeichnung[..^1] + textWert);
            return;
        }

        string zusammen;
        if (IstSilbentrennung(position.Beschreibung, textWert))
            zusammen = position.Beschreibung[..^1] + textWert;
        else
            zusammen = position.Beschreibung.Length == 0 ? textWert : position.Beschreibung + "\n" + textWert;
        positionen[letztePosition] = position.MitBeschreibung(zusammen);
    }

    /// <summary>
    /// Needs at least two letters, so one-letter tokens are never taken as a unit even if listed.
    /// </summary>
    private static bool IstEinheitWort(string wort)
        => wort.Trim().Count(char.IsLetter) >= 2 && Einheiten.IstEinheit(wort);

    /// <summary>
    /// Ob das Wort nur aus einer Reihe Sternchen, Striche, Gleichheitszeichen oder Unterstriche besteht.
    /// </summary>
    private static bool IstTrennlinie(string wort)
        => wort.Length >= 3 && wort.All(c => c is '*' or '-' or '=' or '_' or '–' or '—');

    private static bool IstSilbentrennung(string bisher, string folgend)
    {
        var ohne = folgend.TrimStart();
        // Only a hyphen after a letter followed by a lower-case start counts; "Bindewort" words
        // after the hyphen keep it, so "Holz- und" stays intact.
        return bisher.Length >= 2 && bisher[^1] == '-' && char.IsLetter(bisher[^2]) && ohne.Length > 0
            && char.IsLower(ohne[0]) && !Bindewort.IsMatch(ohne);
    }

    /// <summary>Ob die Zeile ein Fortsetzungsvermerk ist.</summary>
    internal static bool IstFortsetzungsvermerk(List<(TextWort, double)> werte)
        => werte.Count > 0 && Fortsetzungsvermerk.IsMatch(
            string.Join(" ", werte.Select(t => t.Item1.Text.Trim()).Where(t => t.Length > 0)));

    /// <summary>
    /// Ob ein Wort wie eine Positionsnummer aussieht: null oder höchstens drei Stellen ohne
    /// führende Null, wahlweise gefolgt von "." oder ")".
    /// </summary>
    private static bool IstPositionsNummer(string text)
        => Regex.IsMatch(text, @"^(0|[1-9]\d{0,2})[.)]?$");

    /// <summary>
    /// Ob die Zeile in der Spalte <c>Pos</c> eine Positionsnummer trägt, die nicht das Mengenwort ist.
    /// </summary>
    private static bool HatPositionsNummer(List<(TextWort, double)> werte, List<SpaltenBand> spalten,
        Blockmodell? blockmodell, TextWort menge)
    {
        var nummer = FindeWert(werte, spalten, "Pos", blockmodell);
        // The menge check keeps a quantity that also sits in the Pos column from counting as its
        // own item number.
        return nummer is not null && !ReferenceEquals(nummer, menge) && IstPositionsNummer(nummer.Text.Trim());
    }

    /// <summary>
    /// Ob links der Spalte <c>Bezeichnung</c> außer dem Mengenwort noch eine plausible Menge steht.
    /// </summary>
    private static bool HatZahlLinksDerBezeichnung(List<(TextWort, double)> werte, List<SpaltenBand> spalten,
        TextWort menge)
    {
        var bezeichnung = spalten.FirstOrDefault(s => s.Rolle == "Bezeichnung");
        return bezeichnung is not null && werte.Any(t => !ReferenceEquals(t.Item1, menge)
            && t.Item1.X + t.Item1.Breite <= bezeichnung.Von + 2
            && IstPlausibleMenge(t.Item1.Text));
    }

    /// <summary>
    /// Ob das Wort links vor dem Mengenwort auf einen Doppelpunkt endet — dann ist die Zahl der
    /// Wert eines Beschriftungslabels.
    /// </summary>
    private static bool IstBeschrifteteMenge(TextWort menge, List<(TextWort, double)> werte)
    {
        var linksDavon = werte
            .Where(t => t.Item1.X + t.Item1.Breite <= menge.X + 0.5 && !string.IsNullOrWhiteSpace(t.Item1.Text))
            .OrderByDescending(t => t.Item1.X)
            .Select(t => t.Item1)
            .FirstOrDefault();
        return linksDavon is not null && linksDavon.Text.Trim().EndsWith(':');
    }

    /// <summary>
    /// Ob das Mengenwort mitten in einem Satz steht: dicht davor und dicht dahinter steht je ein
    /// Wort mit Buchstaben, und das folgende ist keine Einheit.
    /// </summary>
    private static bool IstMengeImSatz(TextWort menge, List<(TextWort, double)> werte)
    {
        // Words count as adjacent when the gap is at most the word height, but at least 4 points.
        var abstand = Math.Max(menge.Hoehe, 4);
        var davor = werte
            .Where(t => t.Item1.X + t.Item1.Breite <= menge.X + 0.5 && !string.IsNullOrWhiteSpace(t.Item1.Text))
            .OrderByDescending(t => t.Item1.X)
            .Select(t => t.Item1)
            .FirstOrDefault();
        var danach = werte
            .Where(t => t.Item1.X >= menge.X + menge.Breite - 0.5 && !string.IsNullOrWhiteSpace(t.Item1.Text))
            .OrderBy(t => t.Item1.X)
            .Select(t => t.Item1)
            .FirstOrDefault();
        return davor is not null && danach is not null
            && davor.Text.Any(char.IsLetter) && menge.X - (davor.X + davor.Breite) <= abstand
            && danach.Text.Any(char.IsLetter) && danach.X - (menge.X + menge.Breite) <= abstand
            && !Einheiten.IstEinheit(danach.Text.Trim().TrimEnd('.', ','));
    }

    /// <summary>
    /// Ob das Zahlenwort eine Postleitzahl ist: fünf Ziffern, gefolgt von einem groß geschriebenen
    /// Wort, das keine Einheit ist.
    /// </summary>
    private static bool IstPlzStattMenge(TextWort menge, List<(TextWort, double)> werte)
    {
        if (!Regex.IsMatch(menge.Text.Trim(), @"^\d{5}$"))
            return false;
        var folge = werte.Where(t => t.Item1.X >= menge.X + menge.Breite - 0.5 && !string.IsNullOrWhiteSpace(t.Item1.Text))
            .OrderBy(t => t.Item1.X).Select(t => t.Item1).FirstOrDefault();
        // Five digits followed by a capitalised non-unit word, e.g. "12345 Musterstadt", count as
        // a postal code.
        return folge is not null && Regex.IsMatch(folge.Text.Trim(), @"^\p{Lu}\p{L}") && !Einheiten.IstEinheit(folge.Text);
    }

    private static bool IstGratisPosition(TextWort menge, List<(TextWort, double)> werte, List<SpaltenBand> spalten,
        Blockmodell? blockmodell, bool folgezeileMoeglich = false)
    {
        // A quantity with a decimal part of one to three digits, e.g. "2,5" or "1.000", counts by
        // itself.
        if (Regex.IsMatch(menge.Text.Trim(), @"[.,]\d{1,3}$"))
            return true;
        // Ein kurzes Wort dicht hinter der Menge — bei möglicher Folgezeile nur eine Einheit.
        var mengenEnde = menge.X + menge.Breite;
        // A short letter word within 60 points after the quantity; with a possible continuation
        // line only a known unit counts, as ordinary text could belong to the next line.
        if (werte.Any(t => t.Item1.X >= mengenEnde - 0.5 && t.Item1.X - mengenEnde < 60
                && Regex.IsMatch(t.Item1.Text.Trim(), @"^\p{L}[\p{L}.]{0,7}$")
                && (!folgezeileMoeglich || Einheiten.IstEinheit(t.Item1.Text))))
            return true;
        var nummer = FindeWert(werte, spalten, "Pos", blockmodell);
        return nummer is not null && !ReferenceEquals(nummer, menge) && IstPositionsNummer(nummer.Text.Trim());
    }

    /// <summary>Ob das Wort allein eine Währungsangabe ist ("€" oder "EUR").</summary>
    private static bool IstWaehrungsWort(string text)
    {
        var rein = text.Trim();
        return rein == "€" || rein.Equals("EUR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Das Wort der Zeile, das im benannten Spaltenband steht.</summary>
    private static TextWort? FindeBandWert(List<(TextWort, double)> werte, List<SpaltenBand> spalten, string name)
    {
        var band = spalten.FirstOrDefault(s => s.Rolle == name);
        if (band is null)
            return null;
        // Currency signs stand in price columns too and are never taken as the value.
        var kandidaten = werte.Where(t => !IstWaehrungsWort(t.Item1.Text) && ImBand(t.Item2, spalten, name)).ToList();
        if (kandidaten.Count == 0)
            kandidaten = werte.Where(t => !IstWaehrungsWort(t.Item1.Text)
                && t.Item2 >= band.Von - 5 && t.Item2 <= band.Bis + 5).ToList();
        if (kandidaten.Count == 0)
            return null;
        if (name == "Menge")
        {
            // In the quantity band, a plausible quantity is preferred over other words such as an
            // article number.
            var menge = kandidaten.FirstOrDefault(t => IstPlausibleMenge(t.Item1.Text));
            if (menge.Item1 is not null)
                return menge.Item1;
        }
        if (name is "Einzelpreis" or "Gesamt")
        {
            var betrag = kandidaten.FirstOrDefault(t => IstGeldwertPosition(t.Item1.Text)
                || PreisMitVierStellen.IsMatch(t.Item1.Text.Trim()));
            if (betrag.Item1 is not null)
                return betrag.Item1;
        }
        // Without a preferred match the first candidate in the line's word order wins.
        return kandidaten[0].Item1;
    }

    /// <summary>
    /// Das Wort der Zeile für die benannte Spalte: zuerst aus einer Kopfzelle des Vektor-Layers,
    /// dann aus dem Spaltenband, zuletzt aus einer Kopfzelle des Histogramms.
    /// </summary>
    private static TextWort? FindeWert(List<(TextWort, double)> werte, List<SpaltenBand> spalten, string name,
        Blockmodell? blockmodell)
    {
        if (name is "Menge" or "Einzelpreis" or "Gesamt")
            werte = werte.Where(t => !IstProzentWert(t.Item1, werte)).ToList();
        var zelle = PassendeZelle(blockmodell, werte, name, true);
        if (zelle is not null)
        {
            // Vector header cells come before the column bands, the histogram cells only after
            // them.
            var treffer = werte.FirstOrDefault(t => !IstWaehrungsWort(t.Item1.Text) && zelle.EnthaeltX(t.Item2));
            if (treffer.Item1 is not null)
                return treffer.Item1;
        }
        var bandWert = FindeBandWert(werte, spalten, name);
        if (bandWert is not null)
            return bandWert;
        var histogrammZelle = PassendeZelle(blockmodell, werte, name, false);
        if (histogrammZelle is not null)
        {
            var treffer = werte.FirstOrDefault(t => !IstWaehrungsWort(t.Item1.Text) && histogrammZelle.EnthaeltX(t.Item2));
            if (treffer.Item1 is not null)
                return treffer.Item1;
        }
        return null;
    }

    /// <summary>
    /// Die Kopfzelle des Blockmodells, deren Titel zur Rolle passt — bevorzugt auf der Seite der Zeile.
    /// </summary>
    private static KopfZelle? PassendeZelle(Blockmodell? blockmodell, List<(TextWort, double)> werte, string name,
        bool ausVektor)
    {
        if (blockmodell is null)
            return null;
        var zellen = blockmodell.Zellen.Where(z => z.AusVektor == ausVektor && ZellenTitelPasst(z.Titel, name)).ToList();
        // The page of the first word stands for the whole line; an empty line has no page and
        // takes the first matching cell.
        int? seite = werte.Count > 0 ? werte[0].Item1.Seite : null;
        return zellen.FirstOrDefault(z => z.Seite == seite) ?? zellen.FirstOrDefault();
    }

    /// <summary>
    /// Ob das Wort ein Prozentwert ist — eine Zahl mit "%" oder eine Zahl, der dicht rechts ein
    /// Wort folgt, das mit "%" beginnt.
    /// </summary>
    private static bool IstProzentWert(TextWort wort, List<(TextWort, double)> werte)
    {
        var text = wort.Text.Trim();
        if (Regex.IsMatch(text, @"^-?\d+(?:[.,]\d+)?\s*%$"))
            return true;
        if (!Regex.IsMatch(text, @"^-?\d+(?:[.,]\d+)?$"))
            return false;
        // Covers a percent sign printed as its own word right after the number.
        return werte.Any(w => w.Item1.X >= wort.X + wort.Breite - 0.5 && w.Item1.X - (wort.X + wort.Breite) < StelleWortluecke
            && w.Item1.Text.Trim().StartsWith('%'));
    }

    /// <summary>
    /// Ob der Kopftitel nach dem Label-Lexikon zur gesuchten Rolle passt.
    /// </summary>
    internal static bool ZellenTitelPasst(string titel, string rolle) =>
        Enum.TryParse<LexikonRolle>(rolle, out var lexikonRolle)
        && LabelLexikon.Aktuell.TitelPasst(titel, lexikonRolle, "ZellenTitel");

    /// <summary>
    /// Ob die Spalte Menge links der Spalte Bezeichnung liegt.
    /// </summary>
    private static bool MengeVorBezeichnung(List<SpaltenBand> spalten)
    {
        var menge = spalten.FirstOrDefault(s => s.Rolle == "Menge");
        var bezeichnung = spalten.FirstOrDefault(s => s.Rolle == "Bezeichnung");
        // Touching bands (name starting where quantity ends) still count as quantity first.
        return menge is not null && bezeichnung is not null && bezeichnung.Von >= menge.Bis;
    }

    /// <summary>Ob die Mitte innerhalb des benannten Bands liegt.</summary>
    private static bool ImBand(double mitte, List<SpaltenBand> spalten, string name)
    {
        var band = spalten.FirstOrDefault(s => s.Rolle == name);
        return band is not null && mitte >= band.Von && mitte <= band.Bis;
    }

    private static TextWort? FindeWortMitText(List<TextWort> zeile, string text)
    {
        var gesucht = text.Trim().ToLowerInvariant();
        // The search text is lowered and trimmed, but the comparison ignores case anyway.
        return zeile.FirstOrDefault(w => string.Equals(w.Text.Trim(), gesucht, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Das Wort, das im Lesefluss unmittelbar auf ein Rahmenlabel folgt.</summary>
    private static TextWort NaechstesWortNach(TextWort label, List<TextWort> zeile)
        => zeile.Where(w => w.X > label.X + label.Breite).OrderBy(w => w.X).FirstOrDefault() ?? label;

    /// <summary>
    /// Klassifiziert eine Zeile der Positionstabelle und legt bei einer Position deren Daten im
    /// Befund ab.
    /// </summary>
    private static Zeilenklasse BauePosition(PositionsLauf lauf, ZeilenBefund befund)
    {
        var entwurf = new PositionsEntwurf(befund);
        var klasse = PruefeMengeUndBetrag(lauf, entwurf);
        if (klasse != Zeilenklasse.Kandidat)
            return klasse;
        // Rescue steps run before the amountless check so that a recovered price or quantity can
        // still make the line an item.
        RetteEinzelpreis(entwurf);
        RetteMenge(lauf, entwurf);
        klasse = PruefeBetragsloseZeile(lauf, entwurf);
        if (klasse != Zeilenklasse.Kandidat)
            return klasse;

        BerechneBetraege(entwurf);
        LiesBezeichnung(lauf, entwurf);
        if (entwurf.Bezeichnung.Count == 0)
            return Zeilenklasse.OhneBezeichnung;
        TrenneArtikelnummer(lauf, entwurf);
        // A line with no total, no valid price and no valid item number whose name holds a date
        // like "1.2.24" is a group header, not an item.
        if (entwurf.Gesamt is null && !entwurf.PreisGueltig && !entwurf.PosGueltig
            && Regex.IsMatch(string.Join(" ", entwurf.Bezeichnung), @"\d{1,2}\.\d{1,2}\.\d{2,4}"))
            return Zeilenklasse.Gruppenkopf;
        UebernimmPositionsKopf(lauf, entwurf);

        befund.Position = ErzeugePositionsZeile(lauf, entwurf);
        befund.Menge = entwurf.Menge;
        befund.Einzelpreis = entwurf.Einzelpreis;
        befund.Trennung = entwurf.Trennung;
        // A total written in parentheses, e.g. "(12,00)", marks the item as optional.
        befund.Optional = entwurf.Gesamt is { } geld && geld.Text.Trim() is ['(', .., var letztes] && letztes == ')';
        return Zeilenklasse.Position;
    }
}
