using System.Globalization;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Was aus einer Position zwei macht oder zwei zu einer – geteilt nach Menge, nach Betrag
/// oder ab einer Langtextzeile, zusammengeführt mit der nächsten – und was Zeilen zwischen
/// den Positionen verschiebt.
/// </summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <summary>
    /// Schließt die Position unter der angeklickten Zeile mit dieser an – gilt nur für diesen Beleg.
    /// </summary>
    internal void FuehreMitNaechsterZusammen(PositionsZeileAnzeige zeile)
    {
        // Nothing happens when there is no counting item below to merge with.
        if (ZaehlendeDarunter(zeile) is not { } naechste)
            return;
        var id = zeile.Position.Id;
        var naechsteId = naechste.Position.Id;
        SpeicherePositionsAenderung(
            beleg => _dienst.FuehrePositionenZusammen(beleg, id, naechsteId),
            $"Position {NameVon(zeile)} und {NameVon(naechste)} zusammengeführt – gilt nur für diesen Beleg.", null);
    }

    /// <summary>Alle Angebote, die die Oberfläche zu teilen macht – die Listen der
    /// Oberfläche ordnen die Zahl der Reihenfolge von <see cref="PositionsTeilung"/> zu.</summary>
    public IReadOnlyList<string> TeilenArten { get; } = ["nach Menge", "nach Betrag", "ab Langtextzeile"];

    /// <summary>Das Angebot, mit dem geteilt wird – als Zahl, die Liste der Oberfläche.
    /// Das Umschalten setzt den Kasten auf den Vorschlag des Angebots.</summary>
    public int TeilenArt
    {
        get => _teilenArt;
        set
        {
            // The index is clamped to the valid range, and nothing further runs when the value is
            // unchanged, so re-selecting the same mode keeps a value the user has typed.
            if (!Setze(ref _teilenArt, Math.Clamp(value, 0, TeilungsArten.Length - 1)))
                return;
            // Switching the mode while the box is open overwrites the typed value with the new
            // mode's default.
            if (_teilenZeile is not null)
                TeilenWert = TeilenVorschlag(_teilenZeile, _teilenArt);
            Melde(nameof(TeilenHinweis));
        }
    }

    /// <summary>Der Wert des Angebots – die Mengenzahl, der Kostenbetrag in Euro oder
    /// die Nummer der Langtextzeile –, durch einen Klick auf „teilen“ wirksam.</summary>
    public string TeilenWert
    {
        get => _teilenWert;
        set => Setze(ref _teilenWert, value);
    }

    /// <summary>Der begleitende Satz zum Angebot und der zu tragenden Zahl.</summary>
    public string TeilenHinweis
    {
        get
        {
            return _teilenZeile is { } zeile ? _teilenArt switch
            {
                0 => $"Menge der ersten Position (von {PositionsZeileAnzeige.MengeText(zeile.Position.Menge)})",
                1 => $"Betrag der ersten Position (von {zeile.Position.Gesamt.ToString("N2", DeAktion)} €)",
                _ => $"Langtextzeile, mit der die zweite Position beginnt (1 bis {Langtextzeilen(zeile).Length})",
            } : string.Empty;
        }
    }

    /// <summary>Der Befehl „teilen“ – prüft den Wert, teilt die Position und schließt den
    /// Kasten; ein ungültiger Wert bleibt in der Zeile, der Kasten offen.</summary>
    public Befehl TeilenBefehl => _teilenBefehl ??= new Befehl(Teile);

    /// <summary>Der Befehl, der den Kasten zurücknimmt, ohne die Position anzurühren.</summary>
    public Befehl TeilenAbbrechenBefehl => _teilenAbbrechenBefehl ??= new Befehl(() => SchliesseTeilen());

    /// <summary>Die Zeilen des Langtextes; eine Position ohne Langtext hat keine.</summary>
    private static string[] Langtextzeilen(PositionsZeileAnzeige zeile) =>
        string.IsNullOrWhiteSpace(zeile.Position.Beschreibung)
            ? []
            : zeile.Position.Beschreibung.Split(Umbrueche, StringSplitOptions.None);

    /// <summary>Öffnet den Kasten zum Teilen dieser Position. Die Position, die der Prüfer
    /// wählt, wird zuerst die markierte: der Kasten zeigt sonst eine andere, als er trägt.
    /// Läuft gerade etwas oder lässt sich die Position nicht verschieben, geht kein Angebot auf.</summary>
    internal void OeffneTeilen(PositionsZeileAnzeige zeile)
    {
        if (Laeuft || !zeile.KannVerschieben)
            return;
        if (!ReferenceEquals(PositionsAuswahl, zeile))
            PositionsAuswahl = zeile;
        // Setting PositionsAuswahl can be refused, for example by pending edits elsewhere; if the
        // selection did not move, the box stays shut so it never shows one item while carrying
        // another.
        if (!ReferenceEquals(PositionsAuswahl, zeile))
            return;
        PositionWerteAbbrechen();
        SchliesseTeilen();
        _teilenZeile = zeile;
        // The default mode is by quantity when there is more than one unit, else by description
        // line when there is a description, else by amount. Indices 0, 1 and 2 must match the
        // order of TeilenArten and TeilungsArten.
        _teilenArt = zeile.Position.Menge > 1m ? 0
            : Langtextzeilen(zeile).Length > 0 ? 2 : 1;
        TeilenWert = TeilenVorschlag(zeile, _teilenArt);
        zeile.TeilenOffen = true;
        Melde(nameof(TeilenArt));
        Melde(nameof(TeilenHinweis));
    }

    /// <summary>Der Wert, mit dem der Kasten aufgeht – die Hälfte der Menge oder des Betrags,
    /// sonst die erste Langtextzeile.</summary>
    private static string TeilenVorschlag(PositionsZeileAnzeige zeile, int art) => art switch
    {
        0 => (zeile.Position.Menge >= 2m ? Math.Floor(zeile.Position.Menge / 2m)
            : Math.Round(zeile.Position.Menge / 2m, 2, MidpointRounding.AwayFromZero))
            .ToString("0.##", DeAktion),
        1 => Math.Round(zeile.Position.Gesamt / 2m, 2, MidpointRounding.AwayFromZero)
            .ToString("N2", DeAktion),
        _ => "1",
    };

    /// <summary>Nimmt das Angebot zurück – die Zeile findet das Angebot wieder geschlossen.</summary>
    internal bool SchliesseTeilen()
    {
        if (_teilenZeile is null)
            return false;
        _teilenZeile.TeilenOffen = false;
        _teilenZeile = null;
        Melde(nameof(TeilenHinweis));
        return true;
    }

    /// <summary>Der Grund, aus dem der Wert nicht trägt – oder <see langword="null"/>, dann mit
    /// dem Parameter in invarianter Schreibweise. Ein ungültiger Wert fällt hier in der Zeile auf,
    /// neben dem Wert.</summary>
    private string? PruefeTeilung(PositionsZeileAnzeige zeile, out string parameter)
    {
        parameter = string.Empty;
        // A euro sign is stripped so the amount can be typed as it is shown, e.g. "12,50 €".
        var roh = TeilenWert.Replace("€", string.Empty).Trim();
        if (_teilenArt == 2)
        {
            var zeilen = Langtextzeilen(zeile).Length;
            // NumberStyles.None accepts digits only, with no sign, spaces or separators. Line
            // numbers are 1-based, and the line given starts the second item.
            if (!int.TryParse(roh, NumberStyles.None, DeAktion, out var nummer)
                || nummer < 1 || nummer > zeilen)
                return zeilen == 0
                    ? "Diese Position hat keinen Langtext – teilen Sie nach Menge oder Betrag."
                    : $"Bitte eine Langtextzeile von 1 bis {zeilen} angeben.";
            parameter = nummer.ToString(CultureInfo.InvariantCulture);
            return null;
        }
        if (!decimal.TryParse(roh, NumberStyles.Number, DeAktion, out var wert))
            return $"„{TeilenWert}“ ist keine Zahl.";
        if (_teilenArt == 0)
        {
            var menge = zeile.Position.Menge;
            // Both parts must keep a positive quantity: for 5 only values strictly between 0 and 5
            // are accepted.
            if (wert <= 0m || wert >= menge)
                return $"Die Menge der ersten Position muss zwischen 0 und {PositionsZeileAnzeige.MengeText(menge)} liegen.";
        }
        else
        {
            var gesamt = zeile.Position.Gesamt;
            // The first amount must have the same sign as the total, be nonzero and be smaller in
            // magnitude. For a credit of -20,00, a value of -5,00 passes and 5,00 fails.
            if (wert == 0m || wert == gesamt
                || Math.Sign(wert) != Math.Sign(gesamt) || Math.Abs(wert) > Math.Abs(gesamt))
                return $"Der Betrag der ersten Position muss zwischen 0 und {gesamt.ToString("N2", DeAktion)} € liegen.";
        }
        // The service gets the value in invariant notation, e.g. "2.5", whatever culture it was
        // typed in.
        parameter = wert.ToString(CultureInfo.InvariantCulture);
        return null;
    }

    private void Teile()
    {
        if (_teilenZeile is not { } zeile || Laeuft)
            return;
        if (PruefeTeilung(zeile, out var parameter) is { } grund)
        {
            (Meldung, MeldungIstFehler) = (grund, true);
            return;
        }
        // Id, name and mode are read before SchliesseTeilen clears _teilenZeile, which the lambda
        // can no longer reach afterwards.
        var id = zeile.Position.Id;
        var name = NameVon(zeile);
        var art = TeilungsArten[_teilenArt];
        SchliesseTeilen();
        SpeicherePositionsAenderung(
            beleg => _dienst.TeilePosition(beleg, id, art, parameter),
            $"Position {name} geteilt – gilt nur für diesen Beleg.", id);
    }

    /// <summary>Die senkrechte Mitte einer Zeile, in Punkten.</summary>
    private static double MitteVon(ZeilenStueck zeile) => (zeile.Unten + zeile.Oben) / 2.0;

    /// <summary>Die Titelzeilen der Position auf dieser Seite, die über ihrem Kopf stehen – oder
    /// auf einer Seite vor der des Kopfes.</summary>
    private static List<ZeilenStueck> TitelZeilen(PositionsBlock block, int seite) =>
        [.. block.Zeilen.Where(z => z.Seite == seite && z.Rolle == ZeilenRolle.Bezeichnung
            && (z.Seite < block.Kopf.Seite
                || MitteVon(z) > block.Kopf.Y + block.Kopf.Hoehe))];

    /// <summary>Der Anfang der Position auf der angezeigten Seite – oder <see langword="null"/>, trägt
    /// die Seite die Position nicht.</summary>
    private double? AnfangAuf(PositionsBlock block, int seite) =>
        KlammernAuf(seite).Where(k => k.Block.Nummer == block.Nummer)
            .Select<(PositionsBlock Block, double Anfang, double Ende), double?>(k => k.Anfang)
            .FirstOrDefault();

    /// <summary>Die Zeilen zwischen dem alten und dem neuen Anfang, die die Position vorn
    /// aufnimmt – freie Zeilen und Langtextzeilen anderer Positionen, nicht aber über die
    /// nächste Grenze einer anderen Position hinaus. Von oben nach unten geordnet.</summary>
    private List<(ZeilenStueck Zeile, int? Von)> ZeilenDarueber(
        TabellenBild bild, PositionsBlock block, double oben, double y)
    {
        var fremde = bild.Positionen.Where(b => b.Nummer != block.Nummer).ToList();
        // The boundary is the lowest bottom edge of another item's line on this page that is not
        // description text, or of another item's heading, lying above the old start. Lines are
        // taken only up to that boundary, so an item never jumps over a foreign item. The 1-point
        // tolerance absorbs rounding of coordinates.
        var grenze = fremde.SelectMany(b => b.Zeilen.Where(z => z.Seite == Seite
                && z.Rolle != ZeilenRolle.Langtext)
                .Select(z => z.Unten)
                .Append(b.Kopf.Seite == Seite ? b.Kopf.Y : double.MinValue))
            .Where(u => u > oben - 1)
            .DefaultIfEmpty(double.MaxValue).Min();
        return [.. bild.Freie.Where(z => z.Seite == Seite).Select(z => (z, (int?)null))
            .Concat(fremde.SelectMany(b => b.Zeilen.Where(z => z.Seite == Seite
                && z.Rolle == ZeilenRolle.Langtext).Select(z => (z, (int?)b.Nummer))))
            .Where(t => MitteVon(t.z) > oben && MitteVon(t.z) < y && MitteVon(t.z) < grenze)
            .OrderByDescending(t => t.z.Oben)];
    }

    /// <summary>Die Position davor, deren Langtext unmittelbar über dieser Zeile endet – oder
    /// <see langword="null"/>, ist der Langtext nicht aktiv oder liegt etwas dazwischen.</summary>
    private PositionsBlock? LangtextDarueber(TabellenBild bild, PositionsBlock block, ZeilenStueck zeile)
    {
        if (!bild.LangtextAktiv)
            return null;
        var ueber = bild.Positionen.Where(b => b.Nummer < block.Nummer
                && b.Kopf.Seite == zeile.Seite && b.Kopf.Y > zeile.Oben - 1)
            .OrderBy(b => b.Kopf.Y).FirstOrDefault();
        if (ueber is null)
            return null;
        // The preceding item ends at its lowest line on this page, or at its heading if that is
        // lower.
        var ende = ueber.Zeilen.Where(z => z.Seite == zeile.Seite)
            .Select(z => z.Unten).Append(ueber.Kopf.Y).Min();
        // The gap counts as direct when it is at most half a line height and no free line lies
        // between them.
        return ende - zeile.Oben <= (zeile.Oben - zeile.Unten) / 2.0
            && !bild.Freie.Any(z => z.Seite == zeile.Seite && MitteVon(z) < ende && MitteVon(z) > zeile.Oben)
            ? ueber : null;
    }

    /// <summary>
    /// Verschiebt den Anfang der Position auf der angezeigten Seite. Weiter oben nimmt sie die
    /// Zeilen darüber vorn auf; weiter unten gibt sie ihre Titelzeilen darüber ab. Geht keins
    /// von beiden, werden nur die Markierungen neu gebaut.
    /// </summary>
    private void AenderePositionsAnfang(int nummer, double y)
    {
        if (Tabellenbild is not { } bild
            || bild.Positionen.FirstOrDefault(b => b.Nummer == nummer) is not { } block
            || AnfangAuf(block, Seite) is not { } alterAnfang)
        {
            // An unknown item, or one not on this page, only rebuilds the markers so the dragged
            // marker springs back.
            BaueMarkierungen();
            return;
        }
        // Dragging the start up takes in lines above. Dragging it down gives away title lines
        // whose middle lies above the new start.
        if (y > alterAnfang
            && ZeilenDarueber(bild, block, alterAnfang, y) is { Count: > 0 } zeilen)
        {
            NimmVorn(nummer, zeilen);
            return;
        }
        if (y < alterAnfang
            && TitelZeilen(block, Seite).Where(z => MitteVon(z) > y).ToList() is { Count: > 0 } darunter)
        {
            // darunter[0] is the topmost title line given up. A description that ends directly
            // above it takes the lines over.
            GibVornAb(nummer, darunter, LangtextDarueber(bild, block, darunter[0])?.Nummer);
            return;
        }
        BaueMarkierungen();
    }

    /// <summary>Stellt die geholten Zeilen der Position vorn an ihre Bezeichnung und nimmt sie
    /// aus dem Langtext der Positionen, von denen sie kommen.</summary>
    private void NimmVorn(int nummer, List<(ZeilenStueck Zeile, int? Von)> zeilen)
    {
        if (_ansicht.Positionen.FirstOrDefault(p => p.Nummer == nummer) is not { } block)
            return;
        var schnitte = new List<(int Nummer, string? Bezeichnung, string? Beschreibung)> { (nummer,
            PositionsGrenze.MitZeilenVorn(block.Bezeichnung, zeilen.Select(t => t.Zeile.Text)), null) };
        // Each item that gives lines loses exactly those lines from its description. Free lines
        // (Von null) need no removal.
        foreach (var von in zeilen.Where(t => t.Von is not null).GroupBy(t => t.Von!.Value))
            if (_ansicht.Positionen.FirstOrDefault(p => p.Nummer == von.Key) is { } gebend)
                schnitte.Add((von.Key, null, PositionsGrenze.Langtext(gebend.Beschreibung,
                    von.Select(t => t.Zeile.Text), [])));
        AenderePositionen(schnitte, (zeilen.Count == 1 ? "Eine Zeile gehört" : $"{zeilen.Count} Zeilen gehören")
            + $" jetzt vorn zu Position {nummer}");
    }
}
