using UglyToad.PdfPig.Core;

namespace ElreTro.Pdf;

public sealed partial class BezahlCodeKarte
{
    /// <summary>Breite der Seitenfläche in Punkt.</summary>
    public double Breite => _box.Width;

    /// <summary>Höhe der Seitenfläche in Punkt.</summary>
    public double Hoehe => _box.Height;

    /// <summary>Belegt die Zellen unter einem Rechteck der Seite (PDF-Koordinaten, y nach oben), um die Luft erweitert.</summary>
    private void Markiere(PdfRectangle r)
    {
        // The grid counts from the top left, so y is turned round against the page box.
        var links = Math.Min(r.Left, r.Right) - _box.Left - Luft;
        var rechts = Math.Max(r.Left, r.Right) - _box.Left + Luft;
        var oben = _box.Top - Math.Max(r.Top, r.Bottom) - Luft;
        var unten = _box.Top - Math.Min(r.Top, r.Bottom) + Luft;
        var s0 = Math.Max(0, (int)Math.Floor(links / Zelle));
        var s1 = Math.Min(_spalten, (int)Math.Ceiling(rechts / Zelle));
        var z0 = Math.Max(0, (int)Math.Floor(oben / Zelle));
        var z1 = Math.Min(_zeilen, (int)Math.Ceiling(unten / Zelle));
        for (var z = z0; z < z1; z++)
        {
            for (var s = s0; s < s1; s++)
            {
                _belegt[z, s] = true;
            }
        }
    }
}
