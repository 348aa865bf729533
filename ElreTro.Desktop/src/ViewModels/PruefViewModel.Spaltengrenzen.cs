using ElreTro.Betrieb;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Die Sicht auf eine Rechnung: Datei, Format, Regeljagd und Ergebnis.
/// </summary>
public sealed partial class PruefViewModel : ViewModelBasis
{
    /// <returns>Den bedeuteten Spaltensatz: den gemalten Abschnitt benannt.</returns>
    internal static List<SpaltenGrenze> SetzeBedeutung(
        IReadOnlyList<SpaltenGrenze> spalten, SpaltenAbschnitt abschnitt, string? name)
    {
        // A name that does not mean reading gets a fresh unique name, so several non-read sections
        // can coexist; a reading name instead takes over, and any other column already bearing it
        // is renamed to a fresh "Ignorieren" and loses its type.
        var ansLesen = IstNichtLesen(name);
        // The painted section's old title carries over into the renamed band.
        var alt = spalten.FirstOrDefault(s => s.Name == abschnitt.Name)?.Titel;
        var neu = new List<SpaltenGrenze>();
        foreach (var s in spalten.Where(s => s.Name != abschnitt.Name))
            neu.Add(!ansLesen && name != null && s.Name == name
                ? s with { Name = NeuerName(spalten.Concat(neu), "Ignorieren"), Typ = null } : s);
        // A null name only removes the section.
        if (name != null) neu.Add(new SpaltenGrenze(ansLesen ? NeuerName(neu, name) : name,
            abschnitt.Von, abschnitt.Bis, null, alt, null));
        return neu.OrderBy(s => s.Von).ToList();
    }

    static string NeuerName(IEnumerable<SpaltenGrenze> vorhanden, string typ) =>
        TabellenAnpassung.NeuerName(vorhanden.Select(s => new SpaltenBand { Name = s.Name }), typ);

    /// <returns>Den gemalten Band geteilt, unverändert, wo die Kante nicht im Bande liegt.</returns>
    internal static List<SpaltenGrenze> TeileBand(IReadOnlyList<SpaltenGrenze> spalten, double x,
        IReadOnlyList<KopfTitel>? kopf = null)
    {
        // Bounds are exclusive, so an edge exactly on a band border splits nothing.
        var band = spalten.FirstOrDefault(s => s.Von < x && s.Bis > x);
        if (band == null) return spalten.ToList();
        var links = KopfTitel.Aufspalten(band.Von, x, kopf);
        var rechts = KopfTitel.Aufspalten(x, band.Bis, kopf);
        var neu = spalten.Where(s => s.Name != band.Name).ToList();
        // The left half keeps its name and type; it takes the header text found left of the edge,
        // or the old title if none is found.
        neu.Add(band with { Bis = x, Titel = string.IsNullOrEmpty(links) ? band.Titel : links });
        // The new right half always starts as "Ignorieren" with the header text right of the edge.
        neu.Add(new SpaltenGrenze(NeuerName(spalten.Concat(neu), "Ignorieren"), x, band.Bis, null, rechts, null));
        return neu.OrderBy(s => s.Von).ToList();
    }

    /// <returns>Den bedeuteten Spaltensatz: die Kante zwischen den beiden Bändern fort.</returns>
    internal static List<SpaltenGrenze> EntferneGrenze(IReadOnlyList<SpaltenGrenze> spalten,
        double links, double rechts, int index, IReadOnlyList<(double, double)>? werte = null)
    {
        var band = Abschnitte(spalten, links, rechts, werte);
        // The index names the border between sections index and index + 1, so it must be below
        // Count - 1.
        if (index < 0 || index >= band.Count - 1) return spalten.ToList();
        var a = band[index];
        var b = band[index + 1];
        // A reading name from the left section wins; otherwise the right one's name, then the
        // left's.
        var name = a.Name != null && !IstNichtLesen(a.Name) ? a.Name : b.Name ?? a.Name;
        var titelA = spalten.FirstOrDefault(s => s.Name == a.Name)?.Titel;
        var titelB = spalten.FirstOrDefault(s => s.Name == b.Name)?.Titel;
        // Titles are joined with a space, skipping blank ones; null only when neither side had a
        // title.
        string? titel = titelA == null && titelB == null ? null
            : string.Join(" ", new[] { titelA, titelB }.Where(t => !string.IsNullOrWhiteSpace(t)));
        var neu = spalten.Where(s => s.Name != a.Name && s.Name != b.Name).ToList();
        // If neither section had a name, both are simply dropped.
        if (name != null) neu.Add(new SpaltenGrenze(name, a.Von, b.Bis, null, titel, null));
        return neu.OrderBy(s => s.Von).ToList();
    }

    /// <summary>Die Farbumkehr auf der gezeigten Seite.</summary>
    IReadOnlyList<(double Von, double Bis)>? WerteHier => WerteAuf(Seite);

    /// <returns>Die Farbumkehrung auf einer Seite; ohne eine gar keine.</returns>
    List<(double, double)>? WerteAuf(int seite) => Tabellenbild
        ?.Werte.Where(w => w.Seite == seite).Select(w => (w.Links, w.Rechts)).ToList() is { Count: > 0 } w ? w : null;

    /// <returns>Die Spalten auf einer Seite: die auf den anderen kommen von der Geometrie.</returns>
    List<SpaltenAbschnitt> AktuelleAbschnitte(int seite)
    {
        var (links, rechts) = TabellenBreite(seite);
        return Abschnitte(_entwurf?.Spalten ?? [], links, rechts, WerteAuf(seite));
    }

    void LadeTabellenAnsicht(PruefAnsicht ansicht, TabellenStand stand, string meldung)
    {
        BeendeZeigen();
        _ansicht = ansicht;
        _xml = null;
        MeldeXml();
        Uebernimm();
        _vorschauAktiv = false;
        LadeLesartenNeu();
        MeldeSiegel();
        _musterRahmen = null;
        _aufziehen = false;
        _gezeigteSpalte = null;
        _spaltenHinweis = null;
        GedruckteSpaltenSicht.Zuruecksetzen();
        // Undo steps without a way back are dropped before the new table is shown.
        _verlauf.RemoveAll(s => s.Zurueck == null);
        ZeigeTabelle(stand, EntwurfAus(stand));
        Meldung = meldung.Trim();
        MeldungIstFehler = false;
    }

    static string PositionsZusammenfassung(PruefAnsicht ansicht)
    {
        // Items whose origin is Ersatz are not counted as read.
        var n = ansicht.Positionen.Count(p => p.Herkunft != PositionsHerkunft.Ersatz);
        return n == 1
            ? "Dieser Beleg: 1 Position gelesen."
            : n == 0 && ansicht.OhnePositionenGrund.Length > 0
                ? $"Dieser Beleg: 0 Positionen gelesen – {ansicht.OhnePositionenGrund}."
                : $"Dieser Beleg: {n} Positionen gelesen.";
    }

    /// <summary>Die Seitenbreite, jederzeit, erzeugt die Tabelle sie nicht.</summary>
    (double Links, double Rechts) TabellenBreite(int seite)
    {
        // Falls back to the first measured range when this page has none; a width of 0 or less
        // counts as unmeasured.
        var m = _tabelle?.Bereich?.FirstOrDefault(m => m.Seite == seite) ?? _tabelle?.Bereich?[0];
        if (m is { Breite: > 0 })
            return (m.X, m.X + m.Breite);
        var spalten = _entwurf?.Spalten;
        return spalten is { Count: > 0 }
            ? (spalten.Min(s => s.Von) - 6, spalten.Max(s => s.Bis) + 6)
            : (20, SeitenBreite - 20);
    }

    /// <returns>Die Oberkante und die Unterkante des Entwurfs auf dieser Seite.</returns>
    (double Oben, double Unten)? TabellenHoehe(int seite)
    {
        if (_entwurf is not { } e || seite < e.KopfSeite || seite > e.EndeSeite)
            return null;
        var m = _tabelle?.Bereich?.FirstOrDefault(m => m.Seite == seite);
        // Continuation pages start at the top of their measured range (Y plus height),
        // otherwise 40 points below the page top; pages before the end page run down to the
        // range's Y or 40.
        var oben = seite == e.KopfSeite ? e.Oben
            : m is { } ? m.Y + m.Hoehe
            : SeitenHoehe - 40;
        var unten = seite == e.EndeSeite ? e.Unten
            : m?.Y ?? 40;
        // Der Griff zeigt, was die Loslassen bewirken wird, nicht die alte Kante.
        if (_ziehY is { } zy && _aktiverGriff is { Art: TabellenGriffArt.SeitenEnde or TabellenGriffArt.FolgeAnfang } g
            && g.Index == seite)
        {
            // While dragging a page-end or follow-start handle on this page, the dragged Y
            // replaces the edge, so the preview follows the pointer.
            if (g.Art == TabellenGriffArt.FolgeAnfang)
                oben = zy;
            else
                unten = zy;
        }
        return (oben, unten);
    }

    /// <summary>Der Kopf steht auf der Kopfseite des Entwurfs oder auf einer gemessenen Seite mit Kopf.</summary>
    bool KopfAufSeite(int seite) => seite == _entwurf?.KopfSeite
        || _tabelle?.SeitenMitKopf?.Contains(seite) == true;

    TabellenRaender Raender => _tabelle?.Raender ?? TabellenRaender.Keine;

    /// <summary>Die Fußzeile nach oben, ohne Wanderer: nichts sucht sie dann mehr.</summary>
    public bool TabelleFusszeileNieLesen
    {
        get => Raender.FusszeileOben.HasValue;
        set
        {
            // Setting the current value again does not trigger a redundant preview.
            if (_entwurf is not { } e || value == TabelleFusszeileNieLesen) return;
            ZeigeVorschau(e with { Fusszeile = value }, null, false);
        }
    }

    /// <returns>Den Entwurf mit dieser einen Kante, Messung und Etiketten bleiben.</returns>
    static TabellenEntwurf MitKante(TabellenEntwurf e, SeitenKante kante) => e with
    {
        Kanten = (e.Kanten ?? [])
            .Where(k => k.Art != kante.Art).Append(kante).ToList()
    };

    void EntferneRand(SeitenKantenArt art)
    {
        if (_entwurf is not { } e) return;
        // NaN as the position marks the edge of this kind as removed; MitKante keeps only one edge
        // per kind.
        ZeigeVorschau(MitKante(e, new SeitenKante(art, Seite, double.NaN)), null, false);
    }

    /// <returns>Links der Tabelle, wo die Klammern ansetzen.</returns>
    double KlammerX => KlammerXAuf(Seite);

    /// <summary>
    /// Brackets sit 9 points left of the table, but never left of x = 16.
    /// </summary>
    double KlammerXAuf(int seite) => Math.Max(16,
        TabellenBreite(seite).Links - 9);

    /// <returns>Die Klammern dieser Seite: Kopf und Reihen, was unlesbar saß länger.</returns>
    IEnumerable<(PositionsBlock Block, double Oben, double Unten)> Klammern() => KlammernAuf(Seite);

    IEnumerable<(PositionsBlock Block, double Oben, double Unten)> KlammernAuf(int seite) => (Tabellenbild?.Positionen ?? [])
        .Select(b => (b, Zeilen: b.Zeilen.Where(z => z.Seite == seite).ToList()))
        .Where(t => t.b.Kopf.Seite == seite || t.Zeilen.Count > 0)
        .Select(t => (t.b,
            Oben: t.Zeilen.Select(z => z.Oben).Append(t.b.Kopf.Seite == seite ? t.b.Kopf.Y + t.b.Kopf.Hoehe : double.MinValue).Max(),
            Unten: t.Zeilen.Select(z => z.Unten).Append(t.b.Kopf.Seite == seite ? t.b.Kopf.Y : double.MaxValue).Min()));

    /// <returns>Den anfaßbaren Griff am Punkt, aber nur auf der eigenen Seite.</returns>
    public TabellenGriff? GriffBei(double x, double y)
    {
        // The payment-code view has its own handles; while it is shown, table handles are never
        // offered, and nothing at all is offered without a measured table.
        if (BezahlCode.BezahlCodeSicht)
            return _tabelle != null ? BezahlCode.GriffBei(x, y) : null;
        // Die Spaltengriffe gelten der Auffaltung und der Spaltenmalerei, nicht der Messung.
        if (_tabelle == null || TabelleAufziehenAktiv || _gezeigteSpalte != null
            || TabellenHoehe(Seite) is not var (oben, unten)) return null;
        var e = _entwurf!;
        var (links, rechts) = TabellenBreite(Seite);
        // Nur unmittelbar an der Breite nennt er sich zuständig.
        var nah = x >= Math.Max(2, links - 46) - 4 && x <= rechts + 4;
        // The top handle is only grabbable from 4 points above the top edge to half a point below
        // it, so a click just inside the table falls through to the column borders.
        if (nah && Seite == e.KopfSeite && y <= oben + 0.5 && y >= oben - 4)
            return new TabellenGriff(TabellenGriffArt.Oben, 0);
        if (nah && Seite == e.EndeSeite && Math.Abs(y - unten) <= 4)
            return new TabellenGriff(TabellenGriffArt.Unten, 0);
        // Am unteren Ende einer jeden Seite und am Anfang einer jeden Folgeseite.
        if (nah && Seite < e.EndeSeite && Math.Abs(y - unten) <= 4)
            return new TabellenGriff(TabellenGriffArt.SeitenEnde, Seite);
        if (nah && !KopfAufSeite(Seite) && _tabelle.Bereich.Any(m => m.Seite == Seite) && Math.Abs(y - oben) <= 4)
            return new TabellenGriff(TabellenGriffArt.FolgeAnfang, Seite);
        var klammer = KlammerGriffBei(x, y);
        // Die Kopfzeile der Tabelle und die Grenzlinien der Spalten gelten weiter.
        if (y > oben + 8 + PunktSchild || y < unten)
            return klammer;
        var grenzen = Grenzen(AktuelleAbschnitte(Seite));
        // Among borders within 4 points, the nearest wins, so two close borders never both claim
        // the click.
        return Enumerable.Range(0, grenzen.Count)
            .Select(i => (i, d: Math.Abs(x - grenzen[i])))
            .Where(t => t.d <= 4)
            .OrderBy(t => t.d)
            .Select(t => new TabellenGriff(TabellenGriffArt.Grenze, t.i))
            .FirstOrDefault() ?? klammer;
    }
}
