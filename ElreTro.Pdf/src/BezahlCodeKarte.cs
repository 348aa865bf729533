using Net.Codecrete.QrCodeGenerator;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Pdf;

/// <summary>
/// Karte der Seitenfläche für den Bezahl-Code: Summentafel in 2-pt-Zellen, aus den gezeichneten
/// Objekten des Seiteninhalts gebildet. Der Code gehört der letzten Seite und ihr
/// allein; fremde Schriften und Bilder zählen ebenso wie unsere Zeichnung, weil die Prüfung nur die Fläche fragt.
/// </summary>
public sealed partial class BezahlCodeKarte
{
    private const double Zelle = 2.0, Luft = 3.0;
    /// <summary>
    /// Rand is 1 cm in PDF points (72 / 2.54 ≈ 28.35), the margin no placement may cross.
    /// </summary>
    private const double Rand = 28.34645669291339;

    private readonly PdfRectangle _box;
    private readonly int _spalten, _zeilen;
    /// <summary>
    /// Summed-area table with one extra leading row and column of zeros, so a query starting at row
    /// 0 or column 0 needs no special case.
    /// </summary>
    private readonly int[,] _summe;
    private readonly bool[,] _belegt;

    public static BezahlCodeKarte Aus(Page seite)
    {
        // Every cell starts free; only the areas returned for the page are marked.
        var karte = new BezahlCodeKarte(seite.MediaBox.Bounds);
        foreach (var flaeche in BezahlCodePlaner.Belegt(seite))
        {
            karte.Markiere(flaeche);
        }
        // Fertig must run after all marking and before any Frei call, because the sums are not
        // updated by later marking.
        karte.Fertig();
        return karte;
    }

    private BezahlCodeKarte(PdfRectangle box)
    {
        _box = box;
        // Grid size is rounded up so a partial strip at the edge still gets a cell. For example,
        // A4 at 595 × 842 pt gives 298 columns and 421 rows.
        _spalten = (int)Math.Ceiling(box.Width / Zelle);
        _zeilen = (int)Math.Ceiling(box.Height / Zelle);
        _belegt = new bool[_zeilen, _spalten];
        _summe = new int[_zeilen + 1, _spalten + 1];
    }

    private void Fertig()
    {
        for (var z = 0; z < _zeilen; z++)
        {
            for (var s = 0; s < _spalten; s++)
            {
                // Standard prefix-sum recurrence: the cell itself, plus the sums above and to the
                // left, minus the overlap counted twice.
                _summe[z + 1, s + 1] = (_belegt[z, s] ? 1 : 0) + _summe[z, s + 1] + _summe[z + 1, s] - _summe[z, s];
            }
        }
    }

    /// <summary>Frei, wenn das Rechteck innerhalb des Rands in der Fläche liegt und keine Zelle belegt ist.</summary>
    public bool Frei(double links, double oben, double breite, double hoehe)
    {
        // The 0.01 pt tolerance keeps rectangles lying exactly on the margin from failing through
        // floating-point error.
        if (links < Rand - .01 || oben < Rand - .01 || links + breite > Breite - Rand + .01 || oben + hoehe > Hoehe - Rand + .01)
        {
            return false;
        }
        // Bounds widen outward to whole cells and are clamped to the grid, so partly touched cells
        // count as occupied.
        var s0 = (int)Math.Floor(links / Zelle);
        var s1 = Math.Min(_spalten, (int)Math.Ceiling((links + breite) / Zelle));
        var z0 = (int)Math.Floor(oben / Zelle);
        var z1 = Math.Min(_zeilen, (int)Math.Ceiling((oben + hoehe) / Zelle));
        // Four-corner lookup: the number of occupied cells in the range, in constant time.
        return _summe[z1, s1] - _summe[z0, s1] - _summe[z1, s0] + _summe[z0, s0] == 0;
    }

    /// <summary>Die erste Form des Bilds, die an der Stelle frei liegt; sonst die erste passende Ersatzform.</summary>
    public BezahlCodeForm? Anordnung(double links, double oben, double groesse, BezahlCodeBild bild)
    {
        var form = Anordnung(links, oben, groesse, bild, bild.Formen(groesse));
        if (form == null)
        {
            return Anordnung(links, oben, groesse, bild, bild.Ersatz(groesse));
        }
        return form;
    }

    internal BezahlCodeForm? Anordnung(double links, double oben, double groesse, BezahlCodeBild bild, IEnumerable<BezahlCodeForm> formen)
    {
        foreach (var form in formen)
        {
            var masse = bild.Masse(groesse, form);
            // Masse gives the full extent including frame and caption. The code's top-left corner
            // is shifted back by its offset so the whole drawing is tested.
            if (Frei(links - masse.CodeLinks, oben - masse.CodeOben, masse.Breite, masse.Hoehe))
            {
                return form;
            }
        }
        return null;
    }

    /// <summary>Die freie Stelle nächst dem Anker, zuerst mit den Formen des Bilds, danach mit den Ersatzformen.</summary>
    internal BezahlCodeStelle? Suche(IEnumerable<double> groessen, BezahlCodeBild bild, (double X, double Y) anker)
    {
        var liste = groessen.ToList();
        // Ersatz forms are tried only when no regular form fits anywhere at any size.
        return Suche(liste, bild, anker, false) ?? Suche(liste, bild, anker, true);
    }

    internal BezahlCodeStelle? Suche(IEnumerable<double> groessen, BezahlCodeBild bild, (double X, double Y) anker, bool ersatz)
    {
        foreach (var groesse in groessen)
        {
            var formen = ersatz ? bild.Ersatz(groesse) : bild.Formen(groesse);
            // An empty form list ends the whole search, not just this size.
            if (formen.Count == 0)
            {
                return null;
            }
            foreach (var form in formen)
            {
                var masse = bild.Masse(groesse, form);
                (double X, double Y)? beste = null;
                var besterAbstand = double.MaxValue;
                // Raster scan in 2 pt steps. The loop bounds only keep the code square inside the
                // margin, while Frei checks the full extent.
                for (var oben = Rand; oben + groesse <= Hoehe - Rand; oben += Zelle)
                {
                    for (var links = Rand; links + groesse <= Breite - Rand; links += Zelle)
                    {
                        var dx = links + groesse / 2 - anker.X;
                        var dy = oben + groesse / 2 - anker.Y;
                        var abstand = dx * dx + dy * dy;
                        // The strict < keeps the first position found in scan order when two
                        // positions lie equally far from the anchor. The squared distance avoids a
                        // square root.
                        if (abstand < besterAbstand && Frei(links - masse.CodeLinks, oben - masse.CodeOben, masse.Breite, masse.Hoehe))
                        {
                            besterAbstand = abstand;
                            beste = (links, oben);
                        }
                    }
                }
                if (beste is { } stelle)
                {
                    // The first form with any free spot wins; later forms and sizes are not
                    // compared by distance.
                    return new BezahlCodeStelle(new BezahlCodePlatz(stelle.X, stelle.Y, groesse), form);
                }
            }
        }
        return null;
    }
}
