/*
 * Turns the parts of a payment-code layout into Avalonia geometries for screen preview and image
 * output. Formen maps each part to a TabellenForm. Without a giroCode string, text and pattern
 * parts become gray placeholder blocks instead of real glyphs and modules. Bild puts those shapes
 * on a white background sized by the layout. Code keeps the last module outline in a static
 * single-entry cache, and Vorschau fills sample content from master data.
 */
using System.Globalization;
using ElreTro.Core;
using ElreTro.Pdf;
using Avalonia;
using Avalonia.Media;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Der GiroCode als Avalonia-Zeichnung für Vorschau und Bilddruck – dieselben Formen wie im PDF.</summary>
internal static class BezahlCodeMaler
{
    /// <summary>
    /// Comma-separated list of families, tried in order as fallbacks.
    /// </summary>
    private static readonly FontFamily Schrift = new("Arial, Liberation Sans, Helvetica, DejaVu Sans");
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Shapes keep the order of the parts, so later parts paint over earlier ones. Every shape gets
    /// the same opacity.
    /// </summary>
    internal static List<TabellenForm> Formen(IEnumerable<BezahlCodeTeil> teile, string? giroCode, double deckkraft)
    {
        var formen = new List<TabellenForm>();
        foreach (var teil in teile)
        {
            switch (teil)
            {
                case BezahlCodeFlaeche f:
                    formen.Add(new()
                    {
                        Geometrie = new RectangleGeometry(new Rect(f.Links, f.Oben, f.Breite, f.Hoehe), f.Radius, f.Radius),
                        Fuellung = f.Fuellung is { } fu ? Pinsel(fu) : Brushes.Transparent,
                        Strich = f.Strich > 0 ? Brushes.Black : Brushes.Transparent,
                        Dicke = f.Strich,
                        Deckkraft = deckkraft,
                    });
                    break;

                case BezahlCodeLinie l:
                    formen.Add(new()
                    {
                        Geometrie = Linie(l), Strich = Brushes.Black, Dicke = l.Strich, Deckkraft = deckkraft,
                    });
                    break;

                // Placeholder bar standing in for text. Example: centered, Links 0, Breite 100,
                // Groesse 10, Grundlinie 50 gives x 15, y 44, width 70, height 4.5; left-aligned
                // text would get width 80 from x 0.
                case BezahlCodeSchrift s when giroCode is null:
                    formen.Add(new()
                    {
                        Geometrie = new RectangleGeometry(new Rect(
                            s.Mitte ? s.Links + s.Breite * 0.15 : s.Links,
                            s.Grundlinie - s.Groesse * 0.6, s.Breite * (s.Mitte ? 0.7 : 0.8), s.Groesse * 0.45)),
                        Fuellung = s.Farbe == BezahlCodeFarbe.Weiss ? Brushes.White : new SolidColorBrush(Color.Parse("#9CA3AF")),
                        Dicke = 0, Deckkraft = deckkraft,
                    });
                    break;

                // Reached only with a non-null giroCode, because the case above takes null. A null
                // geometry adds nothing.
                case BezahlCodeSchrift s:
                    if (Text(s) is { } geometrie)
                        formen.Add(new() { Geometrie = geometrie, Fuellung = Pinsel(s.Farbe), Dicke = 0, Deckkraft = deckkraft });
                    break;

                case BezahlCodeMuster m:
                    formen.Add(new()
                    {
                        Geometrie = new RectangleGeometry(new Rect(m.Links, m.Oben, m.Groesse, m.Groesse)),
                        Fuellung = Brushes.White, Dicke = 0, Deckkraft = deckkraft,
                    });
                    // The white square goes in first so the black modules sit on a white ground.
                    if (giroCode is not null)
                        formen.Add(new() { Geometrie = Code(giroCode, m), Fuellung = Brushes.Black, Dicke = 0, Deckkraft = deckkraft });
                    else
                        formen.Add(TabellenForm.Neu(new RectangleGeometry(new Rect(
                            m.Links + m.Groesse * 0.12, m.Oben + m.Groesse * 0.12,
                            m.Groesse * 0.76, m.Groesse * 0.76)), "#6B7280", 1, "#6B7280", 0.25, true, "", deckkraft));
                    break;
            }
        }
        return formen;
    }

    internal static DrawingImage Bild(BezahlCodeBild bild, double groesse)
    {
        // Only the first form of the layout is used for sizing and drawing.
        var form = bild.Formen(groesse)[0];
        var masse = bild.Masse(groesse, form);
        var gruppe = new DrawingGroup();
        gruppe.Children.Add(new GeometryDrawing
        {
            Geometry = new RectangleGeometry(new Rect(0, 0, masse.Breite, masse.Hoehe)),
            Brush = Brushes.White,
        });
        foreach (var form2 in Formen(bild.Zeichnung(masse.CodeLinks, masse.CodeOben, groesse, form),
                     bild.Inhalt.GiroCodeText, 1))
            gruppe.Children.Add(new GeometryDrawing
            {
                Geometry = form2.Geometrie,
                Brush = form2.Fuellung,
                Pen = form2.Dicke > 0
                    ? new Pen(form2.Strich, form2.Dicke, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round)
                    : null,
            });
        return new DrawingImage(gruppe);
    }

    private static IBrush Pinsel(BezahlCodeFarbe farbe) => farbe switch
    {
        BezahlCodeFarbe.Weiss => Brushes.White,
        BezahlCodeFarbe.Grau => new SolidColorBrush(Color.FromRgb(85, 85, 85)),
        _ => Brushes.Black,
    };

    private static StreamGeometry Linie(BezahlCodeLinie linie)
    {
        var geometrie = new StreamGeometry();
        using var ctx = geometrie.Open();
        // Punkte must hold at least one point, because the first is read directly.
        ctx.BeginFigure(new Point(linie.Punkte[0].X, linie.Punkte[0].Y), false);
        foreach (var (x, y) in linie.Punkte.Skip(1))
            ctx.LineTo(new Point(x, y));
        // Left open, so no segment joins the last point back to the first.
        ctx.EndFigure(false);
        return geometrie;
    }

    private static Geometry? Text(BezahlCodeSchrift s)
    {
        var perfekt = Formatiert(s.Text, s.Groesse, s.Fett);
        // Shrinks the size proportionally to fit, but not below 2.5. Example: Groesse 10, measured
        // width 120, Breite 100 gives 10·100/120 ≈ 8.33.
        if (perfekt.Width > s.Breite && perfekt.Width > 0)
            perfekt = Formatiert(s.Text, Math.Max(2.5, s.Groesse * s.Breite / perfekt.Width), s.Fett);
        // Centers on the leftover width. If the text is still too wide at the minimum size, the
        // offset turns negative and the text spills to both sides.
        var links = s.Mitte ? s.Links + (s.Breite - perfekt.Width) / 2 : s.Links;
        // BuildGeometry takes the top-left corner, so subtracting Baseline puts the baseline on
        // Grundlinie.
        return perfekt.BuildGeometry(new Point(links, s.Grundlinie - perfekt.Baseline));
    }

    private static FormattedText Formatiert(string text, double groesse, bool fett) => new(
        text, De, FlowDirection.LeftToRight,
        new Typeface(Schrift, FontStyle.Normal, fett ? FontWeight.Bold : FontWeight.Normal), groesse, Brushes.Black);

    /// <summary>
    /// Shared static cache holding only the most recent key and geometry.
    /// </summary>
    private static (string Code, Geometry Umriss)? _codeBild;

    /// <summary>Codebild wie im PDF: Umriss der Module mit vier Modulen Ruhezone ringsum; das zuletzt gebaute Bild wird wiederverwendet.</summary>
    private static Geometry Code(string giroCode, BezahlCodeMuster m)
    {
        // Coordinates are rounded to two decimals in the key, so positions differing by less than
        // that reuse the cached outline.
        var schluessel = string.Create(CultureInfo.InvariantCulture,
            $"{giroCode}|{m.Links:0.##}|{m.Oben:0.##}|{m.Groesse:0.##}");
        if (_codeBild is { } zwischen && zwischen.Code == schluessel)
            return zwischen.Umriss;

        var (pfad, module) = BezahlCodePlaner.Umriss(giroCode);
        // Eight extra modules make four of quiet zone on each side. Example: Groesse 100 and 42
        // modules give a module of 2 and an offset of 8.
        var modul = m.Groesse / (module + 8);
        var umriss = Geometry.Parse(pfad);
        // The path is in module units. It is scaled first, then moved past the quiet zone.
        umriss.Transform = new MatrixTransform(Matrix.CreateScale(modul, modul)
            * Matrix.CreateTranslation(m.Links + 4 * modul, m.Oben + 4 * modul));
        _codeBild = (schluessel, umriss);
        return umriss;
    }

    /// <summary>Musterinhalt mit Empfänger und IBAN aus den Stammdaten, soweit vorhanden; sonst bleiben die Musterdaten.</summary>
    internal static BezahlCodeInhalt Vorschau(Stammdaten? stammdaten)
    {
        if (stammdaten is null)
            return BezahlCodeBild.Beispiel;
        // Account holder first, then sender name, then the sample recipient.
        var empfaenger = !string.IsNullOrWhiteSpace(stammdaten.Kontoinhaber) ? stammdaten.Kontoinhaber.Trim()
            : !string.IsNullOrWhiteSpace(stammdaten.AbsenderName) ? stammdaten.AbsenderName.Trim()
            : BezahlCodeBild.Beispiel.Empfaenger;
        // The compacted IBAN is used only if it validates; otherwise the sample IBAN stays.
        var iban = IbanValidator.IstGueltig(GiroCode.Kompakt(stammdaten.Iban)) ? GiroCode.Kompakt(stammdaten.Iban)!
            : BezahlCodeBild.Beispiel.Iban;
        // Copies the sample and replaces only recipient, IBAN and purpose.
        return BezahlCodeBild.Beispiel with
        {
            Empfaenger = empfaenger, Iban = iban,
            Verwendungszweck = BezahlCodeRegeln.Verwendungszweck(Platzhalter.BeispielBeleg(), stammdaten.BezahlCodeZweck),
        };
    }
}
