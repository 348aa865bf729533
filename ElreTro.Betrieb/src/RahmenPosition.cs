using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Liest eine unerkannte Position aus einem Rahmen, den die Person um nur diese eine Position gezogen hat. Die
/// Wörter im Rahmen werden den Spaltenbändern der Seite zugeordnet; was in keine Spalte fällt, wird nach seiner
/// Form gelesen.
/// </summary>
public static class RahmenPosition
{
    /// <summary>Spaltenrollen in der Reihenfolge des Rahmen-Rasters, links nach rechts.</summary>
    private static readonly string[] Rangfolge =
        ["Pos", "Artikelnummer", "Menge", "Einheit", "Einzelpreis", "RabattProzent", "RabattBetrag", "UstSatz", "Gesamt", "Langtext", "Bezeichnung"];

    /// <summary>Eine Artikelnummer hat Ziffern und einen Buchstaben oder ein Trennzeichen; ein reines "5" ist die Menge.</summary>
    private static readonly Regex ArtikelNummer = new(@"^(?=.*\d)(?=.*[A-Za-z\-./])[A-Za-z0-9]+(?:[-./][A-Za-z0-9]+)*$", RegexOptions.Compiled);

    /// <summary>Eine Zahl mit Punkt als Dezimaltrenner und genau zwei Nachkommastellen.</summary>
    private static readonly Regex PunktDezimal = new(@"^-?\d+\.\d{2}$", RegexOptions.Compiled);

    /// <summary>Ein Geldbetrag mit Komma und zwei Nachkommastellen, wahlweise mit Tausenderpunkten und einem Minuszeichen vorn oder hinten.</summary>
    private static readonly Regex KommaBetrag = new(@"^-?(?:\d{1,3}(?:\.\d{3})+|\d+),\d{2}-?$", RegexOptions.Compiled);

    /// <summary>Ein Wort, das sich (auch mit Prozentzeichen) als Zahl lesen lässt und Ziffern trägt.</summary>
    internal static bool IstZahlWort(TextWort w)
    {
        return RechnungsExtraktor.TryParseDezimal(w.Text.Trim().TrimEnd('%'), out _)
            && w.Text.Any(char.IsDigit);
    }

    /// <summary>Ein Wort ist eine Menge, wenn es eine Zahl ist, der höchstens eine kurze Einheit oder ein Zusatz nach einem Schrägstrich folgt.</summary>
    private static readonly Regex MengenWort = new(@"^-?(?:\d{1,6}|\d{1,3}(?:\.\d{3})+)(?:,\d{1,4})?(?:/\S*|[A-Za-z.]{0,5})$", RegexOptions.Compiled);

    /// <summary>Die Positionsnummer ist eine höchstens dreistellige Zahl, gedruckt mit oder ohne Punkt oder Klammer.</summary>
    private static readonly Regex PositionsNummer = new(@"^(0|[1-9]\d{0,2})[.)]?$", RegexOptions.Compiled);

    /// <summary>Die Wörter je Zeile, von oben nach unten, nur Text innerhalb des Ausschnitts.</summary>
    public static List<List<TextWort>> ZeilenIn(IReadOnlyList<TextWort> woerter, int seite, double x1, double y1, double x2, double y2)
    {
        double links = Math.Min(x1, x2), rechts = Math.Max(x1, x2), unten = Math.Min(y1, y2), oben = Math.Max(y1, y2);
        return woerter
            .Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text) && w.Text.Trim() != "·")
            .Where(w =>
            {
                // The height is raised to at least 7 so that very flat words still get a centre
                // inside a frame drawn tightly around the text.
                double mx = w.X + w.Breite / 2, my = w.Y + Math.Max(w.Hoehe, 7) / 2;
                return mx >= links && mx <= rechts && my >= unten && my <= oben;
            })
            .GroupBy(w => Math.Round(w.Y / 2.5))
            .OrderByDescending(g => g.Key)
            .Select(g => g.OrderBy(w => w.X).ToList())
            .ToList();
    }

    /// <summary>
    /// Liest aus den Wörtern im Ausschnitt die Felder der Position. Die Hauptzeile ist die Zeile mit den meisten
    /// Zahlen in Zahlenspalten; Felder ohne eigene Spalte werden nach der Form der Wörter besetzt, die übrigen
    /// Wörter werden Bezeichnung und Beschreibung. Null, wenn im Ausschnitt kein Wort liegt.
    /// </summary>
    public static (IReadOnlyDictionary<string, string> Werte, Markierung Rahmen, string Nummer, string Hinweis)? Lese(
        IReadOnlyList<TextWort> woerter, IReadOnlyList<SpaltenBand> spalten, int seite,
        double x1, double y1, double x2, double y2)
    {
        var zeilen = ZeilenIn(woerter, seite, x1, y1, x2, y2);
        if (zeilen.Count == 0)
            return null;

        // Der Rahmen wird auf die Wörter darin zugeschnitten.
        var alle = zeilen.SelectMany(z => z).ToList();
        double links = alle.Min(w => w.X), rechts = alle.Max(w => w.X + w.Breite);
        double unten = alle.Min(w => w.Y) - 2, oben = alle.Max(w => w.Y + Math.Max(w.Hoehe, 7));
        var rahmen = new Markierung(seite, links - 1, unten, rechts - links + 2, oben - unten + 1);

        // Die Zeile mit den meisten zahlenförmigen Wörtern ist die Positionszeile, bei Gleichstand die obere.
        string[] zahlenRollen = ["Menge", "Einzelpreis", "Gesamt", "RabattProzent", "RabattBetrag", "UstSatz"];
        // A row counts only numeric-looking words whose centre falls in a numeric column; the word
        // order index breaks ties so the topmost row wins, since rows come sorted from top to
        // bottom.
        var haupt = zeilen
            .Select((z, i) => (Zeile: z, OI: i, N: z.Count(w => IstZahlWort(w) && zahlenRollen.Contains(RolleVon(w)))))
            .OrderByDescending(t => t.N)
            .ThenBy(t => t.OI)
            .First();

        string? RolleVon(TextWort w)
        {
            var mitte = w.X + w.Breite / 2;
            // When column bands overlap, the order of Rangfolge decides the role, so for example
            // Pos wins over Bezeichnung for the same word.
            return Rangfolge.FirstOrDefault(r => spalten.Any(s => s.Rolle == r && mitte >= s.Von && mitte <= s.Bis));
        }

        string TextIn(IEnumerable<TextWort> ws, string rolle) => Verbinde(ws.Where(w => RolleVon(w) == rolle));

        string FeldText(string rolle)
        {
            var direkt = TextIn(haupt.Zeile, rolle);
            if (direkt.Length > 0)
                return direkt;
            // Sonst das erste Vorkommen der Spalte in einer anderen Zeile des Ausschnitts.
            return string.Join(" ", zeilen
                .Select(z => TextIn(z, rolle))
                .Where(s => s.Length > 0)
                .Take(1));
        }

        // Die Menge aus der Menge-Spalte: zuerst die Hauptzeile, sonst die erste Zeile mit Wörtern in dieser
        // Spalte; sie gilt nur, wenn dort genau ein Wort die Form einer Menge hat.
        string MengeAusSpalte()
        {
            // The main row is tried first and then every row from the top; the first row with any
            // word in the Menge column decides, even when it yields no single valid quantity.
            foreach (var fenster in zeilen.Prepend(haupt.Zeile))
            {
                var mengen = fenster.Where(w => RolleVon(w) == "Menge").ToList();
                if (mengen.Count == 0)
                    continue;
                var mengenfoermige = mengen.Where(w => MengenWort.IsMatch(w.Text.Trim())).ToList();
                // Two quantity-shaped words in the same column are ambiguous, so no quantity is
                // taken at all rather than picking one.
                return mengenfoermige.Count == 1 ? mengenfoermige[0].Text.Trim() : string.Empty;
            }
            return string.Empty;
        }

        var gefunden = new Dictionary<string, string>();
        // Only the top row is searched for a printed position number, because the number stands at
        // the start of the item.
        var gedruckt = TextIn(zeilen[0], "Pos").Trim();
        var nummerAusWort = false;
        // Ohne lesbare Nummer in einer Positions-Spalte gilt das erste Wort der obersten Zeile als Nummer, wenn
        // es wie eine Positionsnummer aussieht und die Seite keine eigene Positions-Spalte hat.
        if (!PositionsNummer.IsMatch(gedruckt))
        {
            gedruckt = string.Empty;
            // The fallback is only used when the top row has more than one word, so a lone number
            // is never consumed as a position number.
            if (!spalten.Any(s => s.Rolle == "Pos")
                && zeilen[0].Count > 1
                && PositionsNummer.IsMatch(zeilen[0][0].Text.Trim()))
            {
                gedruckt = zeilen[0][0].Text.Trim();
                nummerAusWort = true;
            }
        }
        // A printed "3." or "3)" is returned as "3".
        gedruckt = gedruckt.TrimEnd('.', ')');

        var menge = MengeAusSpalte();
        var einzelpreis = FeldText("Einzelpreis");
        var gesamt = FeldText("Gesamt");
        var einheit = FeldText("Einheit");
        // Words already assigned to a field are collected here so that later steps and the text do
        // not use them a second time.
        var verwendet = new HashSet<TextWort>();

        // Fehlen die Beträge in ihren Spalten, kommen Geldwörter der Hauptzeile ohne fremde Spalte in Frage:
        // das am weitesten rechts ist der Betrag, das nächste der Einzelpreis.
        if (gesamt.Length == 0 || einzelpreis.Length == 0 && !spalten.Any(s => s.Rolle == "Einzelpreis"))
        {
            // If the row has comma amounts, dot decimals like "12.50" are treated as something
            // else, such as an article number, and are not taken as money.
            var kommaBetraege = haupt.Zeile.Any(w => KommaBetrag.IsMatch(w.Text.Trim()));
            var kandidaten = haupt.Zeile.Where(w =>
            {
                // Zahlen mit Dezimalpunkt zählen nur, wenn die Zeile keine Komma-Beträge hat und das Wort nicht am Zeilenanfang steht.
                var geldwert = RechnungsExtraktor.IstGeldwertPosition(w.Text.Trim())
                    || !kommaBetraege && PunktDezimal.IsMatch(w.Text.Trim()) && !ReferenceEquals(w, haupt.Zeile[0]);
                // Words in columns other than Gesamt or Einzelpreis are excluded, so a quantity or
                // discount is never taken as an amount.
                return geldwert && RolleVon(w) is null or "Gesamt" or "Einzelpreis";
            }).OrderByDescending(w => w.X).ToList();
            if (gesamt.Length == 0 && kandidaten.Count > 0)
            {
                gesamt = kandidaten[0].Text.Trim();
                verwendet.Add(kandidaten[0]);
                kandidaten.RemoveAt(0);
            }
            if (einzelpreis.Length == 0)
            {
                if (!spalten.Any(s => s.Rolle == "Einzelpreis") && kandidaten.Count > 0)
                {
                    einzelpreis = kandidaten[0].Text.Trim();
                    verwendet.Add(kandidaten[0]);
                }
            }
        }

        // Ohne Menge-Spalte ist die Menge das am weitesten rechts stehende plausible Mengenwort ohne Spalte –
        // nur wenn ein Preis gefunden ist, und nie die aus dem ersten Wort gelesene Positionsnummer.
        if (menge.Length == 0 && !spalten.Any(s => s.Rolle == "Menge"))
        {
            var mengenKandidat = haupt.Zeile
                .Where(w => !verwendet.Contains(w) && RechnungsExtraktor.IstPlausibleMenge(w.Text) && RolleVon(w) == null)
                .Where(w => !ReferenceEquals(zeilen[0], haupt.Zeile) || !ReferenceEquals(w, zeilen[0][0]) || gedruckt.Length == 0 || !nummerAusWort)
                .OrderByDescending(w => w.X)
                .FirstOrDefault();
            // A lone number without any price is too likely to be a position or article number, so
            // it is not taken as a quantity.
            if (mengenKandidat is not null && (gesamt.Length > 0 || einzelpreis.Length > 0))
            {
                menge = mengenKandidat.Text.Trim();
                verwendet.Add(mengenKandidat);
            }
        }

        // Ohne Einheit-Spalte ist die Einheit das am weitesten rechts stehende bekannte Einheitenwort ohne Spalte
        // oder in der Menge-Spalte.
        if (einheit.Length == 0 && !spalten.Any(s => s.Rolle == "Einheit"))
        {
            var einheitKandidat = haupt.Zeile
                .Where(w => !verwendet.Contains(w) && ElreTro.Core.Einheiten.Code(w.Text.Trim().TrimEnd('.')) != null
                    && RolleVon(w) is null or "Menge")
                .OrderByDescending(w => w.X)
                .FirstOrDefault();
            if (einheitKandidat is not null)
            {
                einheit = einheitKandidat.Text.Trim();
                verwendet.Add(einheitKandidat);
            }
        }
        // Only the part before a slash is parsed, so "5/Stk" gives quantity 5; "0.####" keeps up
        // to four decimals, e.g. 2,5 stays "2,5".
        // A short unit attached directly, as in "5Stk", is split off the number the same way.
        var mengeTeile = Regex.Match(menge.Split('/')[0].Trim(), @"^(-?(?:\d{1,6}|\d{1,3}(?:\.\d{3})+)(?:,\d{1,4})?)([A-Za-z.]*)$");
        var mengeZahl = mengeTeile.Success ? mengeTeile.Groups[1].Value : menge.Split('/')[0].Trim();
        if (menge.Length > 0 && RechnungsExtraktor.TryParseDezimal(mengeZahl, out var mengeD))
            gefunden["Menge"] = mengeD.ToString("0.####", CultureInfo.GetCultureInfo("de-DE"));
        if (einheit.Length > 0)
            gefunden["Einheit"] = einheit.TrimEnd('.', ',');
        else if (menge.Contains('/')) // die Einheit gefaltet in der Menge
        {
            // For "5/Stk" the unit becomes "Stk"; a trailing slash with nothing after it sets no
            // unit.
            var nachSlash = menge.Split('/')[1].Trim();
            if (nachSlash.Length > 0)
                gefunden["Einheit"] = nachSlash;
        }
        else if (mengeTeile.Success && mengeTeile.Groups[2].Value.TrimEnd('.').Length > 0)
            gefunden["Einheit"] = mengeTeile.Groups[2].Value.TrimEnd('.');
        if (einzelpreis.Length > 0)
        {
            var preis = Geld(einzelpreis);
            if (preis != null)
                gefunden["Einzelpreis"] = preis;
        }
        if (gesamt.Length > 0)
        {
            var betrag = Geld(gesamt);
            if (betrag != null)
                gefunden["Betrag"] = betrag;
        }
        var rabatt = FeldText("RabattProzent");
        if (rabatt.Length > 0 && RechnungsExtraktor.TryParseDezimal(rabatt.TrimEnd('%').Trim(), out var rabattD))
            gefunden["Rabatt"] = rabattD.ToString("0.##", CultureInfo.GetCultureInfo("de-DE"));
        var steuer = FeldText("UstSatz");
        // Tax rates outside 0 to 30 percent are discarded as misread numbers.
        if (steuer.Length > 0 && RechnungsExtraktor.TryParseDezimal(steuer.TrimEnd('%').Trim(), out var steuerD) && steuerD is >= decimal.Zero and <= 30)
            gefunden["Steuersatz"] = steuerD.ToString("0.##", CultureInfo.GetCultureInfo("de-DE"));

        // Artikelnummer aus ihrer Spalte; die übrigen Wörter ohne fremde Spalte bilden je Zeile den Text.
        string nummer = string.Join(" ", zeilen.Select(z => TextIn(z, "Artikelnummer")).Where(s => s.Length > 0).Take(1));
        if (nummer.Length > 0)
            gefunden["ArtikelNummer"] = nummer;

        // Words in the Bezeichnung or Langtext column, or in no column, belong to the text; all
        // other column words are fields.
        bool InFremderSpalte(TextWort w) => RolleVon(w) is not (null or "Bezeichnung" or "Langtext");

        // Each row yields one text line; the printed position number taken from the first word is
        // left out.
        var artikelnummern = zeilen
            .Select(z => Verbinde(z.Where(w => !InFremderSpalte(w) && !verwendet.Contains(w) && (!nummerAusWort || !ReferenceEquals(w, zeilen[0][0])))))
            .Where(t => t.Length > 0)
            .ToList();
        // Ohne Artikelnummer-Spalte kann die Nummer das erste Wort des Textes sein.
        if (nummer.Length == 0 && artikelnummern.Count > 0 && !spalten.Any(s => s.Rolle == "Artikelnummer"))
        {
            var ersteWorte = artikelnummern[0].Split(' ', 2);
            // The leading token is only split off when it matches the article number pattern and
            // the remaining text contains a letter, so "5 Stück" or a lone code stays text.
            if (ersteWorte.Length == 2 && ArtikelNummer.IsMatch(ersteWorte[0]) && ersteWorte[1].Any(char.IsLetter))
            {
                gefunden["ArtikelNummer"] = ersteWorte[0];
                artikelnummern[0] = ersteWorte[1];
            }
        }
        if (artikelnummern.Count > 0)
            gefunden["Bezeichnung"] = artikelnummern[0];
        // The first text line is the name; all further lines are joined by line breaks into the
        // description.
        if (artikelnummern.Count > 1)
            gefunden["Beschreibung"] = string.Join(Environment.NewLine, artikelnummern.Skip(1));

        var hinweis = gefunden.ContainsKey("Betrag")
            ? "Die Werte stammen aus dem Rahmen – bitte prüfen."
            : "Im Rahmen steht kein Betrag – die Position bekommt 0,00 €, wenn Sie keinen eintragen.";
        return (gefunden, rahmen, gedruckt, hinweis);
    }

    /// <summary>
    /// Ein Betrag im deutschen Format mit zwei Nachkommastellen; eine Zahl mit Punkt als Dezimaltrenner wird als
    /// solche gelesen. Null, wenn der Text weder Geldbetrag noch Zahl ist.
    /// </summary>
    private static string? Geld(string text)
    {
        // With exactly two decimals after a dot, "1234.50" is read as 1234,50 and printed as
        // "1.234,50".
        if (PunktDezimal.IsMatch(text.Trim()))
        {
            var punkt = decimal.Parse(text.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            return punkt.ToString("N2", CultureInfo.GetCultureInfo("de-DE"));
        }
        // Text that is neither an amount nor a number yields null, and the caller then leaves the
        // field unset.
        if (!RechnungsExtraktor.IstGeldwertPosition(text.Trim()) && !RechnungsExtraktor.TryParseDezimal(text.Trim(), out _))
            return null;
        var betrag = RechnungsExtraktor.IstGeldwertPosition(text.Trim()) ? RechnungsExtraktor.ParseGeldPosition(text) : RechnungsExtraktor.ParseDezimal(text);
        return betrag.ToString("N2", CultureInfo.GetCultureInfo("de-DE"));
    }

    internal static string Verbinde(IEnumerable<TextWort> ws)
    {
        // Words are put back into left-to-right order regardless of how they were passed in.
        return string.Join(" ", ws.OrderBy(w => w.X).Select(w => w.Text.Trim()).Where(t => t.Length > 0));
    }

    /// <summary>
    /// Die Nummer der Position, hinter der die Position aus dem Rahmen einzuordnen ist: die letzte nicht entfernte
    /// Position, deren letzte Markierung auf einer früheren Seite oder auf derselben Seite oberhalb der Mitte des
    /// Rahmens liegt – 0, wenn keine davor liegt.
    /// </summary>
    public static int NachNummerFuer(IEnumerable<PruefPosition> positionen, IReadOnlySet<int> entfernt, Markierung rahmen)
    {
        double mitte = rahmen.Y + rahmen.Hoehe / 2;
        return positionen
            .Where(p => !entfernt.Contains(p.Nummer) && p.Stellen.Count > 0)
            .Select(p => (P: p, S: p.Stellen[p.Stellen.Count - 1]))
            .Where(t => t.S.Seite < rahmen.Seite || t.S.Seite == rahmen.Seite && t.S.Y + t.S.Hoehe / 2 > mitte)
            .OrderBy(t => t.S.Seite)
            .ThenByDescending(t => t.S.Y + t.S.Hoehe / 2)
            .LastOrDefault().P?.Nummer ?? 0;
    }
}
