using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
    /// <summary>
    /// Erkennt einen Gruppentitel an der Spaltenstruktur, nicht am Worttext:
    /// »1. Arbeiten« oder »A Tiefbau« tragen eine kurze Nummer oder ein
    /// Buchstabenkürzel und danach Text. Die nächste belegte Zeile derselben
    /// Seite muss an gleicher Stelle mit einer Nummer beginnen, die diese
    /// Nummer fortführt (etwa »1.1« unter »1« oder »A1« unter »A«).
    /// </summary>
    private static bool IstGruppentitel(IReadOnlyList<List<TextWort>> zeilen, int index, int endeIndex, List<(TextWort t, double mitte)> werte)
    {
        if (werte.Count < 2 || werte.Any(t => IstGeldwertPosition(t.t.Text.Trim())))
        {
            return false;
        }

        List<TextWort> finder = werte.Select(t => t.t).OrderBy(w => w.X).ToList();
        // The trailing dot is cut so "1." and "1" compare the same against the prefix of the next
        // line.
        string nummer = finder[0].Text.Trim().TrimEnd('.');
        if (nummer.Length == 0 || nummer.Length > 4 || !Regex.IsMatch(nummer, @"^(?:\d+|[A-Z]{1,2})$") || !finder[1].Text.Any(char.IsLetter))
        {
            return false;
        }

        int folge = index + 1;
        // Rows made only of whitespace words are skipped, so a gap row between title and first
        // item does not break detection.
        while (folge < endeIndex && zeilen[folge].All(w => string.IsNullOrWhiteSpace(w.Text)))
        {
            folge++;
        }

        if (folge >= endeIndex || zeilen[folge].Count == 0 || zeilen[folge][0].Seite != finder[0].Seite)
        {
            return false;
        }

        TextWort naechster = zeilen[folge].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).First();
        string praefix = naechster.Text.Trim();
        // The next line must start at about the same X as the group number, allowing twice the
        // word height with a 4 pt minimum.
        return Math.Abs(naechster.X - finder[0].X) < Math.Max(naechster.Hoehe, 4.0) * 2.0
            && praefix.Length > nummer.Length
            && praefix.StartsWith(nummer, StringComparison.Ordinal)
            && (IstPositionsPraefixNummer(praefix) || Regex.IsMatch(praefix, @"^[A-Z]{1,2}\d+$"))
            && (char.IsDigit(praefix[nummer.Length]) ? char.IsLetter(nummer[^1]) : praefix[nummer.Length] == '.');
    }

    /// <summary>
    /// Sondierer für den Auftragstitel: eine Zeile mit höchstens dreistelliger
    /// Nummer links der Positionsspalte und Text dahinter, gefolgt von einer
    /// Zeile derselben Seite, die einen Geldbetrag in der Gesamtspalte trägt.
    /// </summary>
    private static bool IstAuftragsTitel(IReadOnlyList<List<TextWort>> zeilen, int index, int endeIndex, List<(TextWort t, double mitte)> werte, RechnungTemplate template)
    {
        if (werte.Count < 2 || werte.Any(t => IstGeldwertPosition(t.t.Text.Trim())))
        {
            return false;
        }

        SpaltenBand? band = template.Spalten.FirstOrDefault(s => s.Rolle == "Pos");
        SpaltenBand? gesamt = template.Spalten.FirstOrDefault(s => s.Rolle == "Gesamt");
        // The number must lie left of the Pos band, not inside it, which separates an order title
        // from an ordinary numbered item.
        if (band == null || gesamt == null
            || !Regex.IsMatch(werte[0].t.Text.Trim(), @"^\d{1,3}$")
            || werte[0].mitte >= band.Von
            || !werte[1].t.Text.Any(char.IsLetter))
        {
            return false;
        }

        int folge = index + 1;
        while (folge < endeIndex && zeilen[folge].All(w => string.IsNullOrWhiteSpace(w.Text)))
        {
            folge++;
        }

        return folge < endeIndex
            && zeilen[folge].Count > 0
            && zeilen[folge][0].Seite == werte[0].t.Seite
            && zeilen[folge].Any(w => w.X + w.Breite / 2 >= gesamt.Von
                && w.X + w.Breite / 2 <= gesamt.Bis
                && IstGeldwertPosition(w.Text.Trim()));
    }

    /// <summary>
    /// Erkennt eine Positionszeile an der Spaltenstruktur: eine Ordnungsnummer
    /// in der Positionsspalte als erstes Wort, keine Zahl in der Mengenspalte,
    /// weitere Wörter als Bezeichnung und eine dicht folgende Zeile derselben
    /// Seite mit einem Geldbetrag in der Gesamtspalte.
    /// </summary>
    private static (string position, string bezeichnung)? PositionsKopf(IReadOnlyList<List<TextWort>> zeilen, int index, int endeIndex, List<(TextWort wort, double mitte)> werte, RechnungTemplate template, Blockmodell blockmodell)
    {
        if (werte.Count < 2 || werte.Any(t => IstGeldwertPosition(t.wort.Text.Trim())))
        {
            return null;
        }

        TextWort? posWort = FindeWert(werte, template.Spalten, "Pos", blockmodell);
        // The Pos value must be the leftmost word; a number found further right is more likely a
        // quantity or price.
        if (posWort == null || !IstPositionsNummer(posWort.Text.Trim()) || !ReferenceEquals(werte[0].wort, posWort))
        {
            return null;
        }

        TextWort? mengenWort = FindeWert(werte, template.Spalten, "Menge", blockmodell);
        // The same word can fall into both the Pos and Menge bands, so it is excluded before the
        // digit test.
        if (mengenWort != null && !ReferenceEquals(mengenWort, posWort) && Regex.IsMatch(mengenWort.Text.Trim(), @"^\d"))
        {
            return null;
        }

        int folge = index + 1;
        while (folge < endeIndex && zeilen[folge].All(w => string.IsNullOrWhiteSpace(w.Text)))
        {
            folge++;
        }

        if (folge >= endeIndex || zeilen[folge].Count == 0 || zeilen[index].Count == 0)
        {
            return null;
        }

        // Y grows upward, so a following line lower on the page gives a positive gap; zero, a
        // negative gap, or more than 2.5 line heights (at least 7 pt) means the lines are not
        // adjacent.
        double abstand = zeilen[index][0].Y - zeilen[folge][0].Y;
        double hoehe = Math.Max(zeilen[index].Max(w => w.Hoehe), 7.0);
        if (zeilen[folge][0].Seite != zeilen[index][0].Seite || abstand <= 0 || abstand > hoehe * 2.5)
        {
            return null;
        }

        List<(TextWort wort, double mitte)> folgeWerte = [.. zeilen[folge].Where(w => !string.IsNullOrWhiteSpace(w.Text)).Select(w => (w, mitte: w.X + w.Breite / 2)).OrderBy(t => t.mitte)];
        TextWort? gesamtWort = FindeWert(folgeWerte, template.Spalten, "Gesamt", blockmodell);
        if (gesamtWort == null || !IstGeldwertPosition(gesamtWort.Text.Trim()))
        {
            return null;
        }

        string bezeichnung = string.Join(" ", werte.Skip(1).Select(t => t.wort.Text.Trim()).Where(t => t.Length > 0));
        // A header with only a number and blank words gives no Bezeichnung and is not treated as
        // an item header.
        return bezeichnung.Length == 0 ? null : (posWort.Text.Trim(), bezeichnung);
    }

    /// <summary>
    /// Sammelt die Beschreibungszeilen über einer Betragszeile. Die Suche läuft
    /// nach oben und endet an der Kopfzeile der Seite, an einer Zeile mit
    /// Geldbetrag oder bei zu großem Abstand; Rauschzeilen werden übersprungen.
    /// </summary>
    private static List<string> BeschreibungUeberBetragszeile(IReadOnlyList<List<TextWort>> zeilen, int index, int schleifenStart, Dictionary<int, int> kopfSeiten)
    {
        List<List<string>> beschreibungsZeilen = [];
        for (int i = index - 1; i >= schleifenStart; i--)
        {
            if (zeilen[i].Count == 0)
            {
                continue;
            }

            // Lines at or above the page header index belong to the table head, so the search
            // stops there.
            if (kopfSeiten.TryGetValue(zeilen[i][0].Seite, out int kopfIndex) && i <= kopfIndex)
            {
                break;
            }

            List<string> worte = zeilen[i].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).Select(w => w.Text.Trim()).Where(t => t.Length > 0).ToList();
            if (worte.Count == 0)
            {
                continue;
            }

            // Noise lines, where every word is a run of 16 or more Base64-like characters, are
            // skipped and do not end the search.
            if (IstRauschzeile(worte))
            {
                continue;
            }

            if (worte.Any(IstGeldwertPosition))
            {
                break;
            }

            double ueberBetragszeile = zeilen[i][0].Y - zeilen[index][0].Y;
            double hoehe = Math.Max(zeilen[i].Max(w => w.Hoehe), 7.0);
            // The distance is measured from the amount line, not the previous line, so the whole
            // description block must lie within height × StelleWortluecke of it.
            if (ueberBetragszeile <= 0 || ueberBetragszeile > hoehe * StelleWortluecke)
            {
                break;
            }

            beschreibungsZeilen.Add(worte);
        }

        // Lines are collected bottom up and reversed so the words come out in reading order.
        beschreibungsZeilen.Reverse();
        return beschreibungsZeilen.SelectMany(t => t).ToList();
    }

    private static bool IstRauschzeile(List<string> worte)
    {
        return worte.Count > 0 && worte.All(t => Regex.IsMatch(t, @"^[A-Za-z0-9+/=]{16,}$"));
    }

    /// <summary>
    /// Spalten der Nachlasswerte: jede Rabattüberschrift der Kopfzeile reicht
    /// vom Ende des vorigen Kopfworts bis zum Beginn des nächsten, am Rand
    /// der Kopfzeile um einen festen Zuschlag über das Kopfwort hinaus.
    /// </summary>
    private static List<(double von, double bis)> RabattSpalten(IReadOnlyList<List<TextWort>> zeilen, int kopfIndex)
    {
        List<(double von, double bis)> spalten = [];
        if (kopfIndex < 0 || kopfIndex >= zeilen.Count || zeilen[kopfIndex].Count == 0)
        {
            return spalten;
        }

        List<TextWort> kopf = zeilen[kopfIndex].Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        for (int i = 0; i < kopf.Count; i++)
        {
            if (RabattKopfWort.IsMatch(kopf[i].Text.Trim()))
            {
                // At the left edge the column starts 20 pt before the heading; at the right edge
                // it reaches 40 pt past its end, because discount values can be wider than their
                // heading.
                double von = i > 0 ? kopf[i - 1].X + kopf[i - 1].Breite : kopf[i].X - 20.0;
                double bis = i + 1 < kopf.Count ? kopf[i + 1].X : kopf[i].X + kopf[i].Breite + 40.0;
                spalten.Add((von, bis));
            }
        }

        return spalten;
    }

    /// <summary>
    /// Liefert die X-Lage des Kopfworts, das in der Kopfzeile rechts auf
    /// »Bezeichnung« folgt, und damit das Ende der Bezeichnungsspalte. Fehlt
    /// die Bezeichnung oder ein Folgewort, liefert die Funktion null.
    /// </summary>
    private static double? BezeichnungKopfEnde(IReadOnlyList<List<TextWort>> zeilen, int kopfIndex)
    {
        if (kopfIndex < 0 || kopfIndex >= zeilen.Count || zeilen[kopfIndex].Count == 0)
        {
            return null;
        }

        int seite = zeilen[kopfIndex][0].Seite;
        double y = zeilen[kopfIndex][0].Y;
        // Words up to 14 pt above or below the header row are merged in, so two-line headings
        // still count as part of the header.
        List<TextWort> kopf = [.. zeilen.Where(z => z.Count > 0 && z[0].Seite == seite && Math.Abs(z[0].Y - y) <= 14.0).SelectMany(z => z).Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X)];
        TextWort? bez = kopf.FirstOrDefault(w => BezeichnungKopfWort.IsMatch(w.Text.Trim()));
        // Only a word on the same baseline (within 2 pt) and starting more than 2 pt after
        // Bezeichnung counts as the next heading.
        return bez == null ? null : kopf.FirstOrDefault(w => w.Seite == bez.Seite && Math.Abs(w.Y - bez.Y) < 2.0 && w.X > bez.X + bez.Breite + 2.0)?.X;
    }

    /// <summary>
    /// Rechter Rand der Mengenspalte, ohne Mengenspalte 0.
    /// </summary>
    private static double ArtikelOderBezeichnungsBeginn(List<SpaltenBand> spalten)
    {
        return spalten.FirstOrDefault(s => s.Rolle == "Menge")?.Bis ?? 0;
    }

    /// <summary>
    /// Artikelspalte der Kopfzeile: das Kopfwort zur Artikelnummer muss links
    /// vom Kopfwort zur Bezeichnung stehen. Liegen beide in verschiedenen
    /// Vektorzellen des Blockmodells, gelten deren Grenzen und die Spalte ist
    /// markiert; sonst reicht sie vom Ende des vorigen Kopfworts bis kurz vor
    /// die Bezeichnung.
    /// </summary>
    private static (double von, double bis, double positionBis, bool markiert)? FindeArtikelSpalte(IReadOnlyList<List<TextWort>> zeilen, int kopfIndex, Blockmodell blockmodell)
    {
        if (kopfIndex < 0 || kopfIndex >= zeilen.Count || zeilen[kopfIndex].Count == 0)
        {
            return null;
        }

        int seite = zeilen[kopfIndex][0].Seite;
        double y = zeilen[kopfIndex][0].Y;
        List<TextWort> kopf = [.. zeilen.Where(z => z.Count > 0 && z[0].Seite == seite && Math.Abs(z[0].Y - y) <= 14.0).SelectMany(z => z).OrderBy(w => w.X)];
        TextWort? artikel = kopf.FirstOrDefault(w => ArtikelKopfWort.IsMatch(w.Text.Trim()));
        TextWort? bez = kopf.FirstOrDefault(w => BezeichnungKopfWort.IsMatch(w.Text.Trim()));
        if (artikel == null || bez == null || bez.X <= artikel.X)
        {
            return null;
        }

        List<KopfZelle>? zellen = blockmodell != null ? [.. blockmodell.Zellen.Where(z => z.AusVektor && z.Seite == seite)] : null;
        if (zellen != null && zellen.Count > 0)
        {
            KopfZelle? zArtikel = zellen.FirstOrDefault(z => z.EnthaeltX(artikel.X + artikel.Breite / 2));
            KopfZelle? zBez = zellen.FirstOrDefault(z => z.EnthaeltX(bez.X + bez.Breite / 2));
            if (zArtikel != null && zBez != null && !ReferenceEquals(zArtikel, zBez))
            {
                // The left edge moves one point outward so a value starting exactly on the cell
                // border is still inside.
                return (zArtikel.Von - 1, zArtikel.Bis, zBez.Von, true);
            }
        }

        TextWort? links = kopf.LastOrDefault(w => w.X + w.Breite < artikel.X - 1);
        // Without a word to the left the column starts at 0; it ends 2 pt before the Bezeichnung
        // heading.
        return (links == null ? 0 : links.X + links.Breite + 1, bez.X - 2, bez.X, false);
    }

    /// <summary>
    /// Überträgt gefundene Trennungen in Artikelnummer und Bezeichnung, wenn
    /// die Spalte markiert ist, alle Trennungen am Bezeichnungsanfang liegen
    /// oder sie bei erlaubter Lücke untereinander gleich stehen. Ohne
    /// Markierung bleiben Zeilen mit Leerzeichen im linken Teil unverändert.
    /// </summary>
    private static void WendeArtikelTrennungAn(List<PositionsZeile> positionen, List<(int zeile, string links, string rechts, double trennung)> trennungen, (double von, double bis, double positionBis, bool markiert)? spalte, bool mitLuecke = false)
    {
        if (spalte is not (_, _, double bezX, bool markiert) || trennungen.Count == 0)
        {
            return;
        }

        // Splits are accepted if all lie within 3 pt of the Bezeichnung start, or, when mitLuecke
        // is set, within 3 pt of each other.
        bool einheitlich = trennungen.All(t => Math.Abs(t.trennung - bezX) <= 3);
        bool querstehend = mitLuecke && trennungen.Max(t => t.trennung) - trennungen.Min(t => t.trennung) <= 3;
        if (!markiert && !einheitlich && !querstehend)
        {
            return;
        }

        foreach ((int zeile, string links, string rechts, double trennung) in trennungen)
        {
            // Without a marked column, a left part that contains a space is likely words of the
            // description, so that row stays unchanged.
            if (!markiert && links.Contains(' '))
            {
                continue;
            }

            PositionsZeile alt = positionen[zeile];
            positionen[zeile] = new PositionsZeile(alt.Position, rechts, alt.Beschreibung, alt.Menge, alt.Einzelpreis, alt.Gesamt, alt.Seite, alt.X, alt.Y, alt.NummerAusPdf)
            {
                Steuersatz = alt.Steuersatz,
                Steuerkennzeichen = alt.Steuerkennzeichen,
                Preiseinheit = alt.Preiseinheit,
                Zuschlag = alt.Zuschlag,
                PreisGelesen = alt.PreisGelesen,
                ArtikelNummer = links,
                Einheit = alt.Einheit,
                RabattProzent = alt.RabattProzent,
                RabattBetrag = alt.RabattBetrag,
            };
        }
    }

    /// <summary>
    /// Nummeriert die Positionen fortlaufend mit 1, 2, 3…, sofern sie nicht
    /// schon so nummeriert sind. Taugen die gelesenen Nummern als Kennung,
    /// bleiben sie als gedruckte Nummer erhalten und werden vorn aus der
    /// Bezeichnung entfernt; sonst wandert eine gelesene Nummer vor die
    /// Bezeichnung oder bei leerer Artikelspalte in die Artikelnummer.
    /// </summary>
    private static List<PositionsZeile> BereinigePositionsNummern(List<PositionsZeile> positionen, bool artikelSpalte = false)
    {
        // Only an exact 1, 2, 3… sequence counts as linear; "01" fails the check at position 1
        // because int.TryParse gives 1 and compares equal, while "1.1" fails to parse, so
        // gegliederte Nummern always go through renumbering.
        bool linear = positionen.Select((p, i) => p.Position).Zip(Enumerable.Range(1, positionen.Count)).All(t => int.TryParse(t.First, out int n) && n == t.Second);
        if (linear)
        {
            return positionen;
        }

        bool kennung = TaugenAlsKennung(positionen, artikelSpalte);
        for (int i = 0; i < positionen.Count; i++)
        {
            PositionsZeile p = positionen[i];
            // The printed number moves into ArtikelNummer only when an article column exists, the
            // number came from the PDF and no article number was read; in that case it is not also
            // put in front of the Bezeichnung.
            bool artikelNr = artikelSpalte && p.NummerAusPdf && string.IsNullOrEmpty(p.ArtikelNummer);
            string bezeichnung = kennung
                ? OhneNummerVorn(p.Bezeichnung, p.Position, NormalisierteNummer(p.Position))
                : p.NummerAusPdf && !artikelNr && !p.Bezeichnung.StartsWith(p.Position + " ", StringComparison.Ordinal) ? p.Position + " " + p.Bezeichnung : p.Bezeichnung;
            // Every row gets a new sequential position and loses NummerAusPdf, so a second pass
            // sees a linear list and returns it unchanged.
            PositionsZeile neu = p.Nummeriert((i + 1).ToString(CultureInfo.InvariantCulture), bezeichnung);
            neu.ArtikelNummer = artikelNr ? p.Position : p.ArtikelNummer;
            neu.GedruckteNummer = kennung ? NormalisierteNummer(p.Position) : string.Empty;
            positionen[i] = neu;
        }

        return positionen;
    }

    private static string OhneNummerVorn(string bezeichnung, string gelesen, string kennung)
    {
        string b = bezeichnung.TrimStart();
        // The form with a dot is tried first, so "3. Schalung" loses "3." and not just "3", which
        // would leave a stray dot.
        foreach (string gestuetzt in new[] { kennung + ".", kennung })
        {
            if (gestuetzt.Length > 0 && b.StartsWith(gestuetzt + " ", StringComparison.Ordinal))
            {
                b = b[(gestuetzt.Length + 1)..].TrimStart();
                break;
            }
        }

        string lesung = gelesen.Trim();
        // Any part of the reading beyond the normalised Kennung, for example a trailing date that
        // NormalisierteNummer removed, is kept in front of the Bezeichnung; the Kennung itself is
        // dropped.
        lesung = lesung.StartsWith(kennung, StringComparison.Ordinal) ? lesung[kennung.Length..].Trim().TrimStart('.').Trim() : string.Empty;
        return lesung.Length <= 0 || b.StartsWith(lesung, StringComparison.Ordinal) ? b : lesung + " " + b;
    }

    private static string NormalisierteNummer(string nummer)
    {
        // A date such as 12.03.2024 is replaced by a blank first, so "5 12.03.2024" normalises to
        // "5"; trailing dots and closing parentheses are cut, so "2.1." and "2.1)" both give
        // "2.1".
        return Regex.Replace(Regex.Replace(nummer, @"\b\d{1,2}\.\d{1,2}\.(?:19|20)\d{2}\b", " "), @"\s+", " ").Trim().TrimEnd('.', ')');
    }

    /// <summary>
    /// Taugen die gelesenen Nummern als Kennung der Positionen? Alle müssen aus
    /// dem PDF stammen, kein Datum sein, nach dem Bereinigen nicht leer, nicht
    /// zu lang und eindeutig sein. Rein numerische Nummern taugen nur ohne
    /// Artikelspalte als steigende Zehnerfolge, alle übrigen nur als
    /// gegliederte Nummern.
    /// </summary>
    private static bool TaugenAlsKennung(List<PositionsZeile> positionen, bool artikelSpalte)
    {
        if (positionen.Count == 0 || positionen.Any(p => !p.NummerAusPdf || string.IsNullOrWhiteSpace(p.Position) || DatumStattNummer.IsMatch(p.Position.Trim())))
        {
            return false;
        }

        List<string> nummern = [.. positionen.Select(p => NormalisierteNummer(p.Position))];
        // Duplicates are compared case-insensitively, so "a1" and "A1" count as the same Kennung
        // and the check fails.
        if (nummern.Any(n => n.Length == 0 || n.Length > KennungMaxLaenge) || nummern.Distinct(StringComparer.OrdinalIgnoreCase).Count() != nummern.Count)
        {
            return false;
        }

        if (nummern.All(n => n.All(char.IsDigit)))
        {
            // Every value here is digits only, so -1 appears only on int overflow, and the z > 0
            // check then rejects it.
            List<int> zahlen = nummern.Select(n => int.TryParse(n, out int z) ? z : -1).ToList();
            // With an article column a bare number is more likely an article number than a
            // Kennung, so purely numeric lists are rejected there.
            return !artikelSpalte
                && zahlen.Count >= 2
                && zahlen.All(z => z > 0 && z % 10 == 0)
                && zahlen.Zip(zahlen.Skip(1)).All(t => t.Second > t.First);
        }

        return nummern.All(n => GegliederteNummer.IsMatch(n));
    }
}
