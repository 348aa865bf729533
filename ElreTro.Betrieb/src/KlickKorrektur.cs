using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// „Klick mich“: ein Klick aufs gezeigte Stück Beleg füllt
/// das Korrekturblatt vor, <i>„Fürs Layout merken“</i> macht daraus eine
/// Vorlagen-Regel. Die Darstellung wird in der Oberfläche gezeichnet; hier
/// stehen die <i>testbaren Entscheidungen</i>: welche Art der Hinweis bekommt,
/// was in die Regel kommt, und wann eine Regel <i>sicher</i> genug für einen
/// Einklick ist – sonst bleibt das ausdrückliche Bestätigen.
/// </summary>
public static partial class KlickKorrektur
{
    public const string VorlaeufigHinweis = "Vorläufig – beim nächsten Beleg dieses Layouts noch einmal bestätigen.";

    public const int MaxVarianten = 3;

    /// <summary>Ob sich das Feld auf dem PDF zeigen lässt.</summary>
    public static bool IstZeigbar(string feld)
        => Enum.TryParse<RegionRolle>(feld, out _) || IstKopfFeld(feld);

    /// <summary>
    /// Felder ohne eigene Rolle zeigen sich trotzdem auf dem PDF: der
    /// <i>Kopfbereich</i> des Belegs – wer dort klickt, klickt die
    /// Kundennummer, die Kostenstelle oder die Lieferzeile an.
    /// </summary>
    public static bool IstKopfFeld(string feld)
        => feld is "KundenNummer" or "Kostenstelle" or "AuftragsNummer"
            or "BestellReferenz" or "ProjektReferenz" or "VertragsReferenz"
            or "LieferscheinNummer" or "LieferDatum" or "Faelligkeit" or "Leistungszeitraum"
            or "ReferenzDatum" or "Rundung";

    private static bool IstKopfDatum(string feld)
        => feld is "LieferDatum" or "Leistungszeitraum" or "Faelligkeit" or "ReferenzDatum";

    /// <summary>
    /// Unter welchem Zeilenschlüssel ein Feld im Blatt steht: Lieferdatum und
    /// Leistungszeitraum stehen beide unter <c>Leistungsdatum</c>.
    /// </summary>
    public static string KorrekturSchluessel(string feld)
        => feld is "LieferDatum" or "Leistungszeitraum" ? "Leistungsdatum" : feld;

    private static bool IstDatumsEingabe(string schluessel)
        => schluessel is "Faelligkeit" or "Leistungsdatum" or "MandatsDatum" or "ReferenzDatum";

    /// <summary>
    /// Mit welcher Lesart ein Schlüssel aus dem Korrekturblatt gezeigt wird:
    /// Daten, Postleitzahl und USt-IdNr. wie das Belegdatum, alles andere wie
    /// die Kundenstraße.
    /// </summary>
    public static string LeseartFuerEingabe(string schluessel) => IstDatumsEingabe(schluessel)
        || schluessel is "KundenPlz" or "KundenUStIdNr"
        ? "Belegdatum"
        : "Kundenstrasse";

    /// <summary>
    /// Mit welcher Lesart eine gezeigte Zelle gelesen wird: Menge und
    /// Einheit wie die Belegnummer, der Steuersatz eigen, die Bezeichnung wie
    /// die Kundenstraße, der Rest als Betrag.
    /// </summary>
    public static string LeseartFuerZelle(string zelle) => zelle switch
    {
        "PositionBezeichnung" => "Kundenstrasse",
        "PositionMenge" or "PositionEinheit" => "Belegnummer",
        "PositionSteuersatz" => "Steuersatz",
        _ => "NettoSumme"
    };

    /// <summary>
    /// Der Wert für eine Zelle, sauber aus der Auswahl: Bezeichnung und Einheit
    /// als Text, alles andere nur als Zahl (ohne „€“ und „%“). <c>null</c> heißt:
    /// nicht aus der Auswahl abzuleiten.
    /// </summary>
    public static string? ZellenWert(string zelle, KlickAuswahl? auswahl)
    {
        // Runs of whitespace are collapsed first, so a value split across PDF words compares as
        // single-spaced text.
        var wort = Normal(auswahl?.Vorschlag ?? string.Empty);
        if (wort.Length == 0) return null;
        // Bezeichnung und Einheit sind Text – das ganze Wort zählt.
        if (zelle is "PositionBezeichnung" or "PositionEinheit") return wort;
        // Only '€' and '%' are stripped. The returned value is the cleaned text, not the parsed
        // number, so its German formatting such as "1.234,50" is kept.
        var zahl = wort.Replace("€", string.Empty, StringComparison.Ordinal)
            .Replace("%", string.Empty, StringComparison.Ordinal).Trim();
        return decimal.TryParse(zahl, NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE"), out _) ? zahl : null;
    }

    /// <summary>
    /// Der Wert für eine Eingabezeile aus der Auswahl: bei einer Datumszeile
    /// das <i>Datum selbst</i> – aus dem Angeklickten oder, wenn dort keines steht,
    /// das einzige Datum der Zeile – sonst das Angeklickte.
    /// Formatiert <c>TT.MM.JJJJ</c>; <c>null</c> heißt: nicht aus der Auswahl
    /// abzuleiten, die Zeile wird ausgelassen.
    /// </summary>
    public static string? EingabeWert(string schluessel, KlickAuswahl? auswahl)
    {
        if (auswahl is null) return null;
        if (!IstDatumsEingabe(schluessel))
            return Normal(auswahl.Vorschlag) is { Length: > 0 } wort ? wort : null;
        // A date inside the clicked text is preferred. Only when there is none is the whole row
        // searched.
        var treffer = DatumImText.Match(auswahl.Vorschlag);
        if (!treffer.Success)
        {
            var alle = DatumImText.Matches(auswahl.Zeile);
            // With no date, or with several dates, in the row it is unclear which one is meant, so
            // the line is left out.
            if (alle.Count != 1) return null;
            treffer = alle[0];
        }
        // A two-digit year is read as 20xx, so "5.3.24" becomes "05.03.2024". A date that does not
        // exist in the calendar, such as 31.02, fails to parse and gives null.
        var jahr = treffer.Groups[3].Value.Length == 2 ? "20" + treffer.Groups[3].Value : treffer.Groups[3].Value;
        return DateTime.TryParseExact(
            $"{treffer.Groups[1].Value}.{treffer.Groups[2].Value}.{jahr}", ["d.M.yyyy"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum)
                ? datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
                : null;
    }

    private static readonly Regex DatumImText = new(@"\b(\d{1,2})\.(\d{1,2})\.(\d{4}|\d{2})\b");

    /// <summary>
    /// An amount word has exactly two decimals after a comma, plain digits or dot-grouped
    /// thousands, and an optional minus at the front or the end, e.g. "1.234,50-".
    /// </summary>
    private static readonly Regex BetragsWort = new(@"^-?(\d{1,3}(\.\d{3})+|\d+),\d{2}-?$", RegexOptions.CultureInvariant);

    private static readonly Lazy<LabelLexikon> Lexikon = new(LabelLexikon.Standard);

    /// <summary>Warum der gelesene Wert nicht stimmt.</summary>
    public static KorrekturUrsache UrsacheFuer(RechnungTemplate vorlage, KlickAuswahl auswahl, string? gelesenerWert)
    {
        if (!Enum.TryParse<RegionRolle>(auswahl.Feld, out var rolle))
            return KorrekturUrsache.LabelFehlt;
        var region = vorlage.Regionen.FirstOrDefault(r => r.Rolle == rolle);
        if (region is null) return KorrekturUrsache.LabelFehlt;
        // Eine vorhandene Beschriftung, die nicht zum Gezeigten passt, ist so gut
        // wie keine – sonst bekommt man „steht nicht in der Regel“, obwohl eine
        // da steht.
        if (!string.IsNullOrWhiteSpace(region.Label)
            && !Normal(auswahl.Zeile).Contains(Normal(region.Label), StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(gelesenerWert))
            return KorrekturUrsache.AnderesLabel;
        return string.IsNullOrWhiteSpace(gelesenerWert)
            ? KorrekturUrsache.LabelFehlt : KorrekturUrsache.AndereStelle;
    }

    /// <summary>Der Schlüssel, unter dem der gezeigte Fall vermerkt wird.</summary>
    public static string Signatur(string feld, KorrekturUrsache ursache) => $"Gezeigt:{feld}:{ursache}";

    private static bool IstEinzelwert(RegionRolle rolle)
        => rolle is RegionRolle.Belegnummer or RegionRolle.Belegdatum or RegionRolle.Kundennummer
            or RegionRolle.NettoSumme or RegionRolle.SteuerSumme or RegionRolle.BruttoSumme
            or RegionRolle.Steuersatz;

    private static string Normal(string? text)
        => Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();

    private static string ZeilenText(IEnumerable<TextWort> zeile)
        => string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>
    /// Der Text im gezogenen Rechteck: alle Wörter, deren Mitte darin liegt,
    /// zeilenweise von oben nach unten. Bei einem Kopfdatum wird der Vorschlag
    /// zum Datum <c>TT.MM.JJJJ</c> aufbereitet.
    /// </summary>
    /// <param name="woerter">Alle Wörter des Belegs.</param>
    /// <param name="feld">Das gewünschte Feld.</param>
    /// <param name="seite">Die gezeigte Seite (0-basiert).</param>
    /// <param name="x1">Start des Ziehens (Punkte, Ursprung unten links).</param>
    /// <param name="y1">Start des Ziehens (Punkte, Ursprung unten links).</param>
    /// <param name="x2">Ende des Ziehens (Punkte, Ursprung unten links).</param>
    /// <param name="y2">Ende des Ziehens (Punkte, Ursprung unten links).</param>
    public static KlickAuswahl? TextIn(
        IReadOnlyList<TextWort> woerter, string feld, int seite,
        double x1, double y1, double x2, double y2)
    {
        // The drag may run in any direction, so both corners are sorted into left, right, bottom
        // and top before the hit test.
        var links = Math.Min(x1, x2);
        var rechts = Math.Max(x1, x2);
        var unten = Math.Min(y1, y2);
        var oben = Math.Max(y1, y2);
        var getroffen = woerter
            .Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text))
            .Where(w =>
            {
                var mx = w.X + w.Breite / 2;
                // Word heights are raised to at least 7 points so that words reported with a tiny
                // or zero height still have a centre inside a normal-sized drag.
                var my = w.Y + Math.Max(w.Hoehe, 7) / 2;
                return mx >= links && mx <= rechts && my >= unten && my <= oben;
            }).ToList();
        if (getroffen.Count == 0) return null;

        // Zeilenweise, Reihen nah beieinander zusammengefasst.
        var texte = getroffen.GroupBy(w => Math.Round(w.Y / 2.5)).OrderByDescending(g => g.Key)
            .Select(g => ZeilenText(g.OrderBy(w => w.X).ToList()).Trim()).Where(t => t.Length > 0).ToList();
        // Trailing ':', ',' and ';' are dropped so that a selection ending on a label separator
        // still yields a usable value.
        var vorschlag = string.Join(" ", texte).Trim().TrimEnd(':', ',', ';');
        // The date logic is reached through EingabeWert with a date key. It returns null when no
        // single date is found, and then the raw text is kept.
        if (IstKopfDatum(feld))
            vorschlag = EingabeWert("Faelligkeit",
                new KlickAuswahl(feld, vorschlag, vorschlag, new Markierung(seite, 0, 0, 0, 0))) ?? vorschlag;
        var x = getroffen.Min(w => w.X);
        var rechte = getroffen.Max(w => w.X + w.Breite);
        // The box is padded by 2 points below, 1 point to the left and 1 point to the right. The 7
        // point minimum height is reused so the drawn marking covers the same area as the hit
        // test.
        var y = getroffen.Min(w => w.Y) - 2;
        var obere = getroffen.Max(w => w.Y + Math.Max(w.Hoehe, 7));
        return new KlickAuswahl(feld, vorschlag, string.Join(" ", texte),
            new Markierung(seite, x - 1, y, rechte - x + 2, obere - y + 1));
    }

    /// <summary>
    /// Der Text am Klickpunkt: das nächste Wort (höchstens 12 Punkte entfernt),
    /// bei Einzelwerten nur dieses Wort, sonst die zusammenhängende Spalte
    /// zwischen zwei Beschriftungen mit ':'.
    /// </summary>
    public static KlickAuswahl? TextAn(IReadOnlyList<TextWort> woerter, string feld, int seite, double x, double y)
    {
        // Header fields have no role of their own. Date fields are measured like Belegdatum and
        // all other header fields like Belegnummer, so both take only the single word that was
        // hit.
        var rolleMuss = IstKopfFeld(feld)
            ? (IstKopfDatum(feld) ? RegionRolle.Belegdatum.ToString() : RegionRolle.Belegnummer.ToString())
            : feld;
        if (!Enum.TryParse<RegionRolle>(rolleMuss, out var rolle)) return null;
        var seitenWoerter = woerter
            .Where(w => w.Seite == seite && !string.IsNullOrWhiteSpace(w.Text))
            .ToList();
        if (seitenWoerter.Count == 0) return null;
        static double Abstand(TextWort w, double px, double py)
        {
            var dx = px < w.X ? w.X - px : px > w.X + w.Breite ? px - (w.X + w.Breite) : 0;
            var oben = w.Y + Math.Max(w.Hoehe, 7);
            var dy = py < w.Y - 2 ? w.Y - 2 - py : py > oben ? py - oben : 0;
            // The vertical distance is squared and multiplied by 4, so it counts twice as much as
            // the horizontal one. A click between two rows therefore prefers a word on the same
            // row that lies a little to the side.
            return Math.Sqrt(dx * dx + dy * dy * 4);
        }
        var getroffen = seitenWoerter.OrderBy(w => Abstand(w, x, y)).First();
        // A click more than 12 points from every word selects nothing rather than jumping to a
        // distant word.
        if (Abstand(getroffen, x, y) > 12) return null;
        // Words whose Y lies within 2.5 points of the hit word count as the same row, sorted left
        // to right.
        var zeile = seitenWoerter.Where(w => Math.Abs(w.Y - getroffen.Y) < 2.5).OrderBy(w => w.X).ToList();
        var idx = zeile.IndexOf(getroffen);

        List<TextWort> messung;
        // Einzelwerte bestehen nur aus dem getroffenen Wort.
        if (IstEinzelwert(rolle))
        {
            messung = [getroffen];
        }
        else
        {
            const double spaltenabstand = 30;
            var von = idx;
            while (von > 0 && zeile[von].X - (zeile[von - 1].X + zeile[von - 1].Breite) < spaltenabstand) von--;
            var bis = idx;
            while (bis < zeile.Count - 1 && zeile[bis + 1].X - (zeile[bis].X + zeile[bis].Breite) < spaltenabstand) bis++;
            messung = zeile.GetRange(von, bis - von + 1);
            // Eine Beschriftung mit ':' links vom Ziel schließt die Spalte nach
            // links ab.
            var zielIndex = idx - von;
            // The search runs backwards from the target word and includes it. A target that itself
            // ends in ':' is therefore treated as the label.
            var beschriftungIndex = messung.FindLastIndex(zielIndex, w => w.Text.TrimEnd().EndsWith(':'));
            // A colon word in last position is not cut away, so the measured column can never
            // become empty.
            if (beschriftungIndex >= 0 && beschriftungIndex < messung.Count - 1)
            {
                messung = messung.Skip(beschriftungIndex + 1).ToList();
                // The target's index is shifted by the number of words removed, so it still points
                // at the same word in the shortened list.
                zielIndex = Math.Max(0, zielIndex - beschriftungIndex - 1);
            }
            // Eine Beschriftung mit ':' nach dem Ziel beendet die Spalte an der
            // größten Lücke davor.
            var naechste = messung.FindIndex(zielIndex + 1, w => w.Text.TrimEnd().EndsWith(':'));
            if (naechste > zielIndex)
            {
                // Only a gap wider than 4.5 points, or 0.6 times the height of the hit word if
                // that is larger, counts as a real break.
                var schwelle = Math.Max(4.5, getroffen.Hoehe * 0.6);
                var schnitt = naechste;
                var luecke = schwelle;
                // The cut lands at the widest gap between the target and the next label. If no gap
                // passes the threshold, the cut lands at the label itself, and the label is never
                // included.
                for (var i = zielIndex + 1; i <= naechste; i++)
                {
                    var l = messung[i].X - (messung[i - 1].X + messung[i - 1].Breite);
                    if (l > luecke) { luecke = l; schnitt = i; }
                }
                messung = messung.Take(schnitt).ToList();
            }
        }

        var vorschlag = ZeilenText(messung).TrimEnd(':', ',', ';');
        if (IstKopfDatum(feld))
            vorschlag = EingabeWert("Faelligkeit",
                new KlickAuswahl(feld, vorschlag, ZeilenText(zeile), new Markierung(seite, 0, 0, 0, 0))) ?? vorschlag;
        // Der Zeitraum wird aus der ganzen Zeile gelesen und aufbereitet.
        if (feld == "Leistungszeitraum"
            && KopfDatenErkenner.LeseZeitraum(ZeilenText(zeile)) is (var beginn, var ende))
            vorschlag = string.Create(CultureInfo.InvariantCulture, $"{beginn:dd.MM.yyyy} – {ende:dd.MM.yyyy}");
        var links = messung.Min(w => w.X);
        var rechts = messung.Max(w => w.X + w.Breite);
        var unten = messung.Min(w => w.Y) - 2;
        var oben = messung.Max(w => w.Y + Math.Max(w.Hoehe, 7));
        return new KlickAuswahl(feld, vorschlag, ZeilenText(zeile),
            new Markierung(seite, links - 1, unten, rechts - links + 2, oben - unten + 1));
    }

    /// <summary>
    /// Prüft den vom Benutzer übernommenen Wert gegen die Zeile:
    /// darf nur Text, nie erfundene Inhalte enthalten. <c>null</c> heißt: die Regel
    /// darf aus der Auswahl entstehen; sonst der Grund, der dem Benutzer gezeigt wird.
    /// </summary>
    public static string? PruefeWert(KlickAuswahl auswahl, string wert)
    {
        if (IstKopfDatum(auswahl.Feld))
        {
            // Lieferdatum und Leistungszeitraum dürfen auch ein Zeitraum sein.
            var ungueltig = RechnungsExtraktor.ParseDatum(Normal(wert)) is null
                && (!(auswahl.Feld is "LieferDatum" or "Leistungszeitraum")
                    || KopfDatenErkenner.LeseZeitraum(Normal(wert)) is null);
            return ungueltig ? $"„{wert}“ ist kein Datum." : null;
        }
        // Header fields only accept text found unchanged in the clicked row, after whitespace is
        // collapsed. Shortening is allowed, but rewriting is not.
        if (IstKopfFeld(auswahl.Feld))
            return Normal(auswahl.Zeile).Contains(Normal(wert), StringComparison.Ordinal)
                ? null
                : $"„{wert}“ steht so nicht auf dem Beleg. Bitte nur kürzen, nicht ändern.";
        if (!Enum.TryParse<RegionRolle>(auswahl.Feld, out var rolle))
            return "Dieses Feld lässt sich nicht im PDF zeigen.";
        wert = Normal(wert);
        if (!Normal(auswahl.Zeile).Contains(wert, StringComparison.Ordinal))
            return $"„{wert}“ steht so nicht auf dem Beleg. Bitte nur kürzen, nicht ändern.";
        return Pipeline.BelegKorrekturen.PruefeWert(rolle, wert);
    }

    /// <summary>
    /// Ein getippter Summenbetrag, der so nicht in der Zeile steht, wird durch
    /// das gleichwertige Betragswort aus Vorschlag oder Zeile ersetzt – ein
    /// nachgestelltes Minus zählt als Vorzeichen. Sonst bleibt der Wert.
    /// </summary>
    public static string StimmtWert(KlickAuswahl auswahl, string wert)
    {
        if (auswahl.Feld is "NettoSumme" or "SteuerSumme" or "BruttoSumme"
            && !Normal(auswahl.Zeile).Contains(Normal(wert), StringComparison.Ordinal)
            && RechnungsExtraktor.TryParseDezimal(wert, out var angetippt))
        {
            // The suggestion is tried before the row words, so when the same amount appears twice,
            // the clicked one wins.
            foreach (var wort in new[] { auswahl.Vorschlag }
                .Concat(Normal(auswahl.Zeile).Split(' ')))
            {
                var sauber = wort.Trim().TrimEnd(':', ';');
                if (BetragsWort.IsMatch(sauber)
                    && RechnungsExtraktor.TryParseDezimal(sauber.TrimEnd('-'), out var probe))
                {
                    // A trailing minus makes the amount negative, so "12,00-" matches a typed -12.
                    if ((sauber.EndsWith('-') ? -probe : probe) == angetippt)
                    { wert = sauber; break; }
                }
            }
        }
        return wert;
    }

    /// <summary>
    /// Schlägt zur gezeigten Stelle eine Vorlagen-Regel vor: zuerst den Aufbau
    /// des Adressblocks, dann Beschriftungen neben, über oder unter dem Wert, dann
    /// eine andere Beschriftung, zuletzt eine feste Stelle. Jede Regel muss den
    /// Wert auf diesem Beleg wieder lesen; frühere Belege dienen als Gegentest.
    /// </summary>
    public static VorlagenVorschlag SchlageRegelVor(
        string pdf, RechnungTemplate vorlage, KlickAuswahl auswahl, string wert,
        IReadOnlyList<string> fruehereBelege, bool nurNamensAufbau = false)
    {
        if (IstKopfFeld(auswahl.Feld))
            return Abbruch("„Fürs Layout merken“ gibt es für diese Angabe noch nicht – „Nur dieser Beleg“ gilt nur für diesen Beleg.");
        if (!Enum.TryParse<RegionRolle>(auswahl.Feld, out var rolle))
            return Abbruch("Dieses Feld lässt sich nicht im PDF zeigen.");
        wert = Normal(wert);

        IReadOnlyList<TextWort> woerter;
        // Disposing the extractor closes the PDF once all words have been read.
        using (var extraktor = PdfTextExtraktor.AusDatei(pdf))
            woerter = extraktor.ExtrahiereAlleWoerter();
        var zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter, 2);

        // Der Name über der Straße: der Adressblock als Vorlage.
        if (rolle == RegionRolle.Kundenname
            && NamensAufbauKandidat(vorlage, zeilen, wert) is (var namensRegion, var aufbau))
        {
            var bereinigt = RechnungsExtraktor.NamensZeilenNurNachFormBereinigt(zeilen, namensRegion);
            // The cleaned-up name layout is passed as not confirmed, but it is allowed a reading
            // below 0.7 confidence.
            var vorschlag = Versuche(namensRegion, string.Empty, !bereinigt, NamensAufbauSatz(aufbau), bereinigt);
            if (vorschlag is not null) return vorschlag;
        }
        // When only the name layout was asked for, none of the other rule kinds are tried.
        if (nurNamensAufbau) return Abbruch("Der Aufbau des Adressblocks ließ sich nicht merken.");

        foreach (var (region, beschreibung, belegt) in Kandidaten(zeilen, auswahl, rolle, wert))
        {
            var vorschlag = Versuche(region, beschreibung, belegt);
            if (vorschlag is not null) return vorschlag;
        }

        var andere = AnderesLabelKandidat(zeilen, auswahl, rolle, wert);
        if (andere is not null)
        {
            var feldname = FeldKatalog.Feld(rolle.ToString())?.Bezeichnung ?? rolle.ToString();
            var satz = $"Das Label „{andere}“ heißt auf diesen Belegen anders als gelernt – "
                + $"es wird diesem Layout als zweite Beschriftung für {feldname} beigebracht. Sonst ändert sich nichts.";
            // This proposal carries no region. It only names the label to add, so no check run
            // against earlier documents happens for it.
            var fallstufe = KorrekturRegeln.Stufe(rolle.ToString(),
                KorrekturAktion.AndereStelleZeigen, KorrekturReichweite.DieseVorlage, false);
            return new VorlagenVorschlag(auswahl.Feld, vorlage.Name, null, satz, null, 0,
                fallstufe, KorrekturRegeln.HinweisText(vorlage.Name, satz, null),
                null, KorrekturUrsache.AnderesLabel, andere);
        }

        foreach (var (region, beschreibung) in StelleKandidaten(pdf, vorlage, zeilen, auswahl, rolle, wert))
        {
            var vorschlag = Versuche(region, beschreibung, false);
            if (vorschlag is not null) return vorschlag;
        }

        return Abbruch(
            "Aus dieser Stelle ließ sich keine sichere Regel ableiten (weder eine Beschriftung daneben noch ein fester Platz). Der Wert gilt nur für diesen Beleg.");

        VorlagenVorschlag Abbruch(string grund)
            => new(auswahl.Feld, vorlage.Name, null, string.Empty, null, 0,
                HinweisStufe.KurzeBestaetigung, string.Empty, grund, KorrekturUrsache.AndereStelle, null);

        VorlagenVorschlag? Versuche(TemplateRegion region, string beschreibung, bool belegt,
            string? satz = null, bool gelbErlaubt = false)
            => Pruefe(region, beschreibung, true, belegt, satz, gelbErlaubt)
                ?? Pruefe(region, beschreibung, false, belegt, satz, gelbErlaubt);

        VorlagenVorschlag? Pruefe(TemplateRegion region, string beschreibung, bool varianten, bool belegt,
            string? satz, bool gelbErlaubt)
        {
            // The candidate is a copy, so the stored template stays unchanged until the proposal
            // is accepted.
            var kandidat = MitRegion(vorlage, region, varianten);
            VerarbeitungsErgebnis ergebnis;
            try
            {
                // A failure while processing with the candidate only discards this candidate; the
                // next one is tried. Other exception types are not caught.
                ergebnis = new BelegVerarbeiter(null, null, false, null, null).VerarbeiteMitVorlage(pdf, kandidat);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
            {
                return null;
            }
            // Die Regel muss den Wert auf diesem Beleg selbst wieder lesen.
            if (ergebnis.AusGenerischemFallback.Contains(rolle)
                || !ergebnis.ExtrahierteWerte.TryGetValue(rolle, out var gelesen)
                || gelesen.Konfidenz < KonfidenzBewerter.Schwelle && !gelbErlaubt
                || !string.Equals(Normal(gelesen.Wert), wert, StringComparison.Ordinal))
                return null;

            GegentestErgebnis? gegentest = null;
            var neuAnders = 0;
            IReadOnlyList<GegentestAbweichung> neuAndersBelege = [];
            if (fruehereBelege.Count > 0)
            {
                // Nur Belege, die erst mit der neuen Regel anders gelesen werden, zählen.
                var bisher = VorlagenPruefDienst.Gegentest(vorlage, fruehereBelege);
                gegentest = VorlagenPruefDienst.Gegentest(kandidat, fruehereBelege);
                var bisherAnders = bisher.Anders.Select(o => o.Datei).ToHashSet(StringComparer.OrdinalIgnoreCase);
                neuAndersBelege = gegentest.Anders.Where(r => !bisherAnders.Contains(r.Datei)).ToList();
                neuAnders = neuAndersBelege.Count;
                // When none of the earlier documents could be checked, the result counts as no
                // check at all, which leads to the rule being marked provisional.
                if (gegentest.Geprueft == 0) gegentest = null;
            }

            var feldname = FeldKatalog.Feld(rolle.ToString())?.Bezeichnung ?? rolle.ToString();
            var text = satz ?? feldname + " wird künftig " + beschreibung + " gelesen.";
            var vorlaeufig = (gegentest is null || gegentest.Geprueft <= 0) && !GiltOhneGegentest(region, belegt);
            // The region is marked here, so whoever keeps the proposal also keeps the provisional
            // flag.
            region.Vorlaeufig = vorlaeufig;
            if (vorlaeufig) text += " " + VorlaeufigHinweis;
            var stufe = KorrekturRegeln.Stufe(rolle.ToString(),
                KorrekturAktion.AndereStelleZeigen, KorrekturReichweite.DieseVorlage, false);
            return new VorlagenVorschlag(auswahl.Feld, vorlage.Name, region, text, gegentest, neuAnders, stufe,
                KorrekturRegeln.HinweisText(vorlage.Name, text, gegentest), null, KorrekturUrsache.AndereStelle, null)
            {
                NeuAndersBelege = neuAndersBelege,
                MitVarianten = varianten,
                Vorlaeufig = vorlaeufig
            };
        }
    }

    /// <summary>
    /// Ein Adressblock lässt sich als zusammenhängende Zeilenfolge lernen: aus
    /// der gelernten Empfänger-Region der Vorlage wird eine Kopie mit dem
    /// gelernten Namensaufbau.
    /// </summary>
    private static (TemplateRegion Template, NamensAufbau Aufbau)? NamensAufbauKandidat(
        RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, string wert)
    {
        var template = vorlage.Regionen.LastOrDefault(r =>
            r.Rolle == RegionRolle.Kundenname && r.Typ == RegionTyp.RegexZeile);
        if (template is null) return null;
        var aufbau = RechnungsExtraktor.LerneNamensAufbau(zeilen, template, wert);
        if (aufbau is null) return null;

        // The template is copied through a JSON round trip, so setting the name layout does not
        // change the template's own region.
        var kandidat = System.Text.Json.JsonSerializer.Deserialize<TemplateRegion>(
            System.Text.Json.JsonSerializer.Serialize(template))!;
        kandidat.NamensAufbau = aufbau;
        kandidat.Vorlaeufig = false;
        return (kandidat, aufbau);
    }

    internal static string NamensAufbauSatz(NamensAufbau aufbau)
        => "Der Name ist " + aufbau.Text + " über der Straße "
            + "– bei gleich aufgebautem Adressblock liest das Layout ihn künftig sicher, sonst fragt es wieder nach.";

    /// <summary>
    /// Ob eine Regel ohne Gegentest gelten darf: ein Namensaufbau, der nicht wie
    /// der Absender aussieht, oder ein Einzelwert mit belegter Beschriftung
    /// darüber/darunter bzw. rechts daneben mit Muster.
    /// </summary>
    public static bool GiltOhneGegentest(TemplateRegion region, bool beschriftungBelegt)
    {
        ArgumentNullException.ThrowIfNull(region);
        if (region.NamensAufbau is not null)
            return !region.NamensAufbau.WieAbsender && beschriftungBelegt;
        return beschriftungBelegt && IstEinzelwert(region.Rolle) && !string.IsNullOrWhiteSpace(region.Label)
            && (region.Typ == RegionTyp.LabelSpalte
                || region.Typ == RegionTyp.LabelWert && !string.IsNullOrEmpty(region.Muster));
    }

    private static bool BekannteBeschriftung(RegionRolle rolle, string label)
        => Enum.TryParse<LexikonRolle>(rolle.ToString(), out var lexikonRolle)
            && Lexikon.Value.KenntLabel(lexikonRolle, label);

    /// <summary>
    /// Die Beschriftung direkt links vor der gezeigten Stelle, wenn sie nicht
    /// schon im Vorschlag steht.
    /// </summary>
    private static string? AnderesLabelKandidat(
        IReadOnlyList<List<TextWort>> zeilen, KlickAuswahl auswahl, RegionRolle rolle, string wert)
    {
        var stelle = auswahl.Stelle;
        foreach (var zeile in zeilen)
        {
            // Only the first row on the same page that overlaps the marking vertically is
            // examined. If its word to the left is not usable, nothing is suggested.
            if (zeile.Count == 0 || zeile[0].Seite != stelle.Seite) continue;
            if (!zeile.Any(w => w.Y >= stelle.Y - 1 && w.Y <= stelle.Y + stelle.Hoehe)) continue;
            var davor = zeile.Where(w => w.X + w.Breite <= stelle.X + 1.5).ToList();
            var label = davor.Count > 0 ? davor[^1] : null;
            if (label is null || !IstBeschriftung(label.Text)
                || Normal(auswahl.Vorschlag).Contains(Normal(label.Text), StringComparison.Ordinal))
                return null;
            return label.Text.Trim().TrimEnd(':');
        }
        return null;
    }

    /// <summary>
    /// Eine Kopie der Vorlage mit der neuen Region. Mit Varianten bleiben bis zu
    /// zwei andere Wege derselben Rolle erhalten, sonst ersetzt die Region alle.
    /// </summary>
    public static RechnungTemplate MitRegion(RechnungTemplate vorlage, TemplateRegion region, bool varianten = true)
    {
        var kopie = JsonSerializer.Deserialize<RechnungTemplate>(JsonSerializer.Serialize(vorlage))!;
        var bleiben = varianten
            ? kopie.Regionen.Where(r => r.Rolle == region.Rolle && !GleicherWeg(r, region)).ToList()
            : new List<TemplateRegion>();
        // Only the newest MaxVarianten - 1 = 2 other ways are kept. With 5 of them, the first 3
        // are dropped, so after adding the new region a role has at most 3 ways.
        bleiben = bleiben.Skip(Math.Max(0, bleiben.Count - (MaxVarianten - 1))).ToList();
        // Every other region of the role is removed, including an earlier one that takes the same
        // way, which the new region replaces.
        kopie.Regionen.RemoveAll(r => r.Rolle == region.Rolle && !bleiben.Contains(r));
        kopie.Regionen.Add(region);
        return kopie;
    }

    private static bool GleicherWeg(TemplateRegion erste, TemplateRegion zweite)
        => erste.Typ == zweite.Typ
            && string.Equals(Normal(erste.Label).TrimEnd(':'), Normal(zweite.Label).TrimEnd(':'),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Regeln aus Beschriftungen: links daneben (ein oder zwei Wörter), in
    /// derselben Spalte darüber oder darunter, und – wenn die Zeile nur aus dem
    /// Wert besteht – als Zeile unter einer Beschriftung.
    /// </summary>
    /// <summary>
    /// Die festen Stellen für einen Wert ohne Beschriftung: der Platz auf der Seite (erste oder
    /// letzte Seite) und, steht er unter der Positionstabelle, die wievielte Betragszeile dort.
    /// </summary>
    private static IEnumerable<(TemplateRegion Region, string Beschreibung)> StelleKandidaten(
        string pdf, RechnungTemplate vorlage, IReadOnlyList<List<TextWort>> zeilen, KlickAuswahl auswahl,
        RegionRolle rolle, string wert)
    {
        var stelle = auswahl.Stelle;
        int letzteSeite = zeilen.Where(z => z.Count > 0).Select(z => z[0].Seite).DefaultIfEmpty(1).Max();
        // A value on the last page of a multi-page receipt is learned relative to the last page,
        // because the number of pages varies from receipt to receipt.
        int seiteNr = stelle.Seite == 1 ? 1 : stelle.Seite == letzteSeite ? -1 : stelle.Seite;
        var positionen = RechnungsExtraktor.ExtrahierePositionen(zeilen, vorlage);
        var letzte = positionen.OrderBy(p => p.Seite).ThenByDescending(p => p.Y).LastOrDefault();
        if (letzte is not null && (stelle.Seite > letzte.Seite || (stelle.Seite == letzte.Seite && stelle.Y < letzte.Y)))
        {
            // Amount lines below the table are counted from the top, so the n-th amount line stays
            // the same when the table grows.
            var darunter = zeilen.Where(z => z.Count > 0
                    && (z[0].Seite > letzte.Seite || (z[0].Seite == letzte.Seite && z[0].Y < letzte.Y - 2.5))
                    && z.Any(w => BetragsWort.IsMatch(w.Text.Trim())))
                .OrderBy(z => z[0].Seite).ThenByDescending(z => z[0].Y).ToList();
            int nr = darunter.FindIndex(z => z[0].Seite == stelle.Seite && Math.Abs(z[0].Y - stelle.Y) < 2.5);
            if (nr >= 0)
                yield return (new TemplateRegion
                {
                    Rolle = rolle, Typ = RegionTyp.Stelle, StelleBezug = "Tabelle", StelleZeile = nr,
                    StelleLinks = Math.Round(stelle.X, 1), StelleRechts = Math.Round(stelle.X + stelle.Breite, 1),
                    StelleSeiteNr = seiteNr,
                }, $"die {nr + 1}. Betragszeile unter der Positionstabelle");
        }
        yield return (new TemplateRegion
        {
            Rolle = rolle, Typ = RegionTyp.Stelle, StelleSeiteNr = seiteNr,
            StelleLinks = Math.Round(stelle.X, 1), StelleRechts = Math.Round(stelle.X + stelle.Breite, 1),
            StelleY = Math.Round(stelle.Y, 1),
        }, seiteNr == -1 ? "der feste Platz auf der letzten Seite" : $"der feste Platz auf Seite {stelle.Seite}");
    }

    private static IEnumerable<(TemplateRegion Region, string Beschreibung, bool Belegt)> Kandidaten(
        IReadOnlyList<List<TextWort>> zeilen, KlickAuswahl auswahl, RegionRolle rolle, string wert)
    {
        var stelle = auswahl.Stelle;
        var zeilenIndex = -1;
        for (var i = 0; i < zeilen.Count; i++)
        {
            var kandidat = zeilen[i];
            if (kandidat.Count > 0 && kandidat[0].Seite == stelle.Seite
                && kandidat.Any(w => w.Y >= stelle.Y - 1 && w.Y <= stelle.Y + stelle.Hoehe
                    && w.X + w.Breite > stelle.X && w.X < stelle.X + stelle.Breite))
            {
                zeilenIndex = i;
                break;
            }
        }
        if (zeilenIndex < 0) yield break;

        var zeile = zeilen[zeilenIndex];
        var davor = zeile.Where(w => w.X + w.Breite <= stelle.X + 1.5).ToList();
        // The tolerance of 1.5 points allows for words that touch the marking edge.
        var textDanach = zeile.Any(w => w.X >= stelle.X + stelle.Breite - 1.5);
        var wertMuster = Verallgemeinere(wert);
        foreach (var anzahl in new[] { 1, 2 })
        {
            if (davor.Count < anzahl) break;
            var label = ZeilenText(davor.Skip(davor.Count - anzahl).ToList());
            if (IstBeschriftung(label))
            {
                yield return (new TemplateRegion
                {
                    Rolle = rolle, Typ = RegionTyp.LabelWert, Label = label,
                    Muster = Regex.Escape(label) + @"\s*(" + wertMuster + ")"
                }, "rechts neben „" + label + "“", true);
                // A label-only rule without a value pattern is offered only when the label words
                // are everything before the value and nothing follows it, so the rest of the line
                // can only be the value.
                if (!textDanach && davor.Count == anzahl)
                    yield return (new TemplateRegion { Rolle = rolle, Typ = RegionTyp.LabelWert, Label = label },
                        "rechts neben „" + label + "“", true);
            }
        }

        var hoehe = Math.Max(stelle.Hoehe, 8);
        foreach (var richtung in new[] { -1, 1 })
        {
            TextWort? nachbar = null;
            for (var j = zeilenIndex + richtung; j >= 0 && j < zeilen.Count; j += richtung)
            {
                if (zeilen[j].Count == 0 || zeilen[j][0].Seite != stelle.Seite
                    || Math.Abs(zeilen[j][0].Y - stelle.Y) > 6 * hoehe)
                    break;
                // A neighbour starts within 12 points of the value's left edge or covers that
                // edge. The one closest to the edge wins.
                nachbar = zeilen[j]
                    .Where(w => Math.Abs(w.X - stelle.X) < 12 || w.X <= stelle.X + 1 && w.X + w.Breite >= stelle.X)
                    .OrderBy(w => Math.Abs(w.X - stelle.X))
                    .FirstOrDefault();
                if (nachbar is not null) break;
            }
            if (nachbar is not null && IstBeschriftung(nachbar.Text))
            {
                var label = nachbar.Text.Trim();
                // A label within 3 row heights, or one the lexicon knows for this role, counts as
                // confirmed.
                var belegt = Math.Abs(nachbar.Y - stelle.Y) <= 3 * hoehe || BekannteBeschriftung(rolle, label);
                yield return (new TemplateRegion
                {
                    Rolle = rolle, Typ = RegionTyp.LabelSpalte, Label = label, ZeilenOffset = -richtung
                }, richtung < 0 ? "unter „" + label + "“" : "über „" + label + "“", belegt);
            }
        }

        // The "row under a label" rule is tried only for multi-word values standing alone on their
        // row. Up to 4 rows above are tried, each giving its own candidate.
        if (!IstEinzelwert(rolle) && Normal(ZeilenText(zeile)) == wert)
        {
            for (var abstand = 1; abstand <= 4 && zeilenIndex - abstand >= 0; abstand++)
            {
                var darueber = zeilen[zeilenIndex - abstand];
                if (darueber.Count == 0 || darueber[0].Seite != stelle.Seite) break;
                var label = darueber[0].Text.Trim();
                if (IstBeschriftung(label))
                    yield return (new TemplateRegion
                    {
                        Rolle = rolle, Typ = RegionTyp.AnkerZeilenOffset, Label = label, ZeilenOffset = abstand
                    }, abstand == 1 ? "als Zeile unter „" + label + "“" : $"als {abstand}. Zeile unter „{label}“", false);
            }
        }
    }

    /// <summary>
    /// Eine Beschriftung hat mindestens zwei Zeichen und Buchstaben, keine drei
    /// Ziffern am Stück und ist keine bloße Währung.
    /// </summary>
    internal static bool IstBeschriftung(string text)
    {
        text = text.Trim();
        // A text with three digits in a row looks like a number or an ID rather than a label. A
        // bare currency word such as "EUR:" is not a label either.
        return text.Length >= 2 && text.Any(char.IsLetter) && !Regex.IsMatch(text, @"\d{3,}")
            && !Regex.IsMatch(text, @"^(?:EUR|Euro|€|CHF|USD)\.?:?$", RegexOptions.IgnoreCase);
    }

    /// <summary>Macht aus einem Wert ein Muster: Ziffern-, Buchstaben- und
    /// Leerraumfolgen werden zu Klassen, alles andere bleibt wörtlich.</summary>
    public static string Verallgemeinere(string wert)
    {
        var sb = new System.Text.StringBuilder();
        char? letzte = null;
        foreach (var ch in wert)
        {
            // Runs of the same kind collapse into one class, so "AB 12" becomes \p{L}+\s+\d+.
            // Punctuation repeats literally, each character escaped.
            var klasse = char.IsDigit(ch) ? 'd' : char.IsLetter(ch) ? 'l' : char.IsWhiteSpace(ch) ? 's' : ch;
            if (klasse == letzte && klasse is 'd' or 'l' or 's') continue;
            sb.Append(klasse switch { 'd' => @"\d+", 'l' => @"\p{L}+", 's' => @"\s+", _ => Regex.Escape(ch.ToString()) });
            letzte = klasse;
        }
        return sb.ToString();
    }
}
