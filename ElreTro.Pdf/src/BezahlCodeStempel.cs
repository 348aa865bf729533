/*
 * Copies every page of the source PDF into a new document through PdfSeitenMontage and adds
 * overlays to the last page only. One overlay is a form built from a raw PDF content stream
 * holding the planned fills, outlines, lines and QR modules. The other is an optional page from a
 * small PDF that embeds TrueType fonts for the text items. The planned parts measure Oben downward
 * from the top edge, so each drawing step converts to PDF's bottom-up coordinates by subtracting
 * from the page height. All numbers pass through Z, so the operators stay locale-independent.
 */
using Net.Codecrete.QrCodeGenerator;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Writer;
using System.Globalization;

namespace ElreTro.Pdf;

/// <summary>
/// Stempel des Bezahl-Codes: gepackte Quellseiten, reine Vektoren und die zusätzlichen Schriftzeilen auf der letzten
/// Seite. Der Code wird nicht geladen oder geparst - die geplanten QR-Quadrate werden als Rechtecke geschrieben.
/// </summary>
public static class BezahlCodeStempel
{
    public static void Stemple(string quellPdf, string zielPdf, BezahlCodeLage lage)
    {
        Messzaehler.PdfGeoeffnet();
        using var quelle = PdfDocument.Open(quellPdf);
        var zeichnung = lage.Zeichnung;
        // The text PDF is built once, before the loop, from the last page's media box, because
        // that is the only page that receives it. It is null when there are no text items or no
        // font worked.
        using var texte = Texte(quelle.GetPage(quelle.NumberOfPages).MediaBox.Bounds, zeichnung.OfType<BezahlCodeSchrift>().ToList());
        using var ausgabe = new PdfSeitenMontage();
        for (var nummer = 1; nummer <= quelle.NumberOfPages; nummer++)
        {
            var seite = quelle.GetPage(nummer);
            var box = seite.MediaBox.Bounds;
            // The copied source page is always the first entry, at scale 1 and origin 0,0. The
            // overlays are listed after it with the same placement.
            var teile = new List<(PdfSeitenMontage.Form Form, double Skalierung, double X, double Y)>
            {
                (ausgabe.FormAusSeite(quelle, nummer), 1, 0, 0)
            };
            if (nummer == quelle.NumberOfPages)
            {
                // The form box spans the full page from the origin, so the content stream's
                // absolute page coordinates need no offset.
                teile.Add((ausgabe.FormAusInhalt(
                    new PdfRectangle(0, 0, box.Width, box.Height),
                    Grafik(zeichnung, lage.Bild.Inhalt.GiroCodeText, box.Height)), 1, 0, 0));
                if (texte != null)
                {
                    teile.Add((ausgabe.FormAusSeite(texte, 1), 1, 0, 0));
                }
            }
            // The source page's rotation is carried over, so the stamped page keeps its
            // orientation.
            ausgabe.Seite(box.Width, box.Height, seite.Rotation.Value, teile);
        }
        File.WriteAllBytes(zielPdf, ausgabe.Abschliessen(quelle.Information.Title));
    }

    internal static string Grafik(IEnumerable<BezahlCodeTeil> teile, string giroCodeText, double seitenHoehe)
    {
        // "q" saves the graphics state, and the "Q" at the end restores it, so colours and widths
        // set here stay inside this stream. "1 J 1 j" sets round line caps and joins.
        var s = new System.Text.StringBuilder("q\n1 J 1 j\n");
        foreach (var teil in teile)
        {
            switch (teil)
            {
                case BezahlCodeFlaeche flaeche:
                    if (flaeche.Fuellung is { } farbe)
                    {
                        s.Append(CultureInfo.InvariantCulture, $"{Farbe(farbe)} rg\n");
                    }
                    if (flaeche.Strich > 0)
                    {
                        s.Append(CultureInfo.InvariantCulture, $"0 0 0 RG {Z(flaeche.Strich)} w\n");
                    }
                    // Flips from top-based to bottom-based coordinates. For example, page height
                    // 842, Oben 100 and Hoehe 50 give y = 692.
                    Rechteck(s, flaeche.Links, seitenHoehe - flaeche.Oben - flaeche.Hoehe,
                             flaeche.Breite, flaeche.Hoehe, flaeche.Radius);
                    // Uses B to fill and stroke when both a fill and a stroke are set, S when only
                    // a stroke is set, and f otherwise.
                    s.Append(flaeche.Fuellung != null && flaeche.Strich > 0 ? "B\n"
                             : flaeche.Strich > 0 ? "S\n" : "f\n");
                    break;
                // The pattern skips lines with fewer than two points, because a path needs a move
                // plus at least one segment.
                case BezahlCodeLinie { Punkte.Count: > 1 } linie:
                    s.Append(CultureInfo.InvariantCulture, $"0 0 0 RG {Z(linie.Strich)} w\n");
                    for (var i = 0; i < linie.Punkte.Count; i++)
                    {
                        // The first point opens the path with m, and each later point adds a
                        // segment with l.
                        s.Append(CultureInfo.InvariantCulture,
                                 $"{Z(linie.Punkte[i].X)} {Z(seitenHoehe - linie.Punkte[i].Y)} {(i == 0 ? "m" : "l")}\n");
                    }
                    s.Append("S\n");
                    break;
                case BezahlCodeMuster muster:
                    Code(s, giroCodeText, muster, seitenHoehe);
                    break;
            }
        }
        s.Append("Q\n");
        return s.ToString();
    }

    private static void Code(System.Text.StringBuilder s, string giroCodeText, BezahlCodeMuster muster, double seitenHoehe)
    {
        var code = BezahlCodePlaner.Code(giroCodeText);
        var groesse = code.Size;
        // The pattern's side length is divided into modules plus a quiet zone on both sides. For
        // example, size 120 with 25 modules and a quiet zone of 4 gives q = 120 / 33 ≈ 3.64 pt.
        var q = muster.Groesse / (groesse + 2 * BezahlCodePlaner.Ruhezone);
        var x = muster.Links + BezahlCodePlaner.Ruhezone * q;
        var y = seitenHoehe - muster.Oben - BezahlCodePlaner.Ruhezone * q;
        // First paints a white square over the whole pattern, quiet zone included, then switches
        // to black for the modules.
        s.Append(CultureInfo.InvariantCulture,
                 $"1 1 1 rg {Z(muster.Links)} {Z(seitenHoehe - muster.Oben - muster.Groesse)} {Z(muster.Groesse)} {Z(muster.Groesse)} re f\n0 0 0 rg\n");
        // Each row is run-length merged: consecutive dark modules become one rectangle. All
        // rectangles are filled by the single f at the end.
        for (var z = 0; z < groesse; z++)
        {
            for (var s0 = 0; s0 < groesse; s0++)
            {
                if (!code.GetModule(s0, z))
                {
                    continue;
                }
                var anfang = s0;
                while (s0 < groesse && code.GetModule(s0, z))
                {
                    // After this loop s0 points at a light module or the row end, so the for
                    // loop's increment skips only a light module.
                    s0++;
                }
                // Row z lies (z + 1) modules below the top edge y, because PDF rectangles start at
                // their lower-left corner.
                s.Append(CultureInfo.InvariantCulture,
                         $"{Z(x + anfang * q)} {Z(y - (z + 1) * q)} {Z((s0 - anfang) * q)} {Z(q)} re\n");
            }
        }
        s.Append("f\n");
    }

    private static void Rechteck(System.Text.StringBuilder s, double x, double y, double b, double h, double r)
    {
        // Clamps the radius to half the shorter side, so opposite corners cannot overlap. A radius
        // of about zero falls back to a plain re.
        r = Math.Min(r, Math.Min(b, h) / 2);
        if (r <= .01)
        {
            s.Append(CultureInfo.InvariantCulture, $"{Z(x)} {Z(y)} {Z(b)} {Z(h)} re\n");
            return;
        }
        // Bezier handle factor that approximates a quarter circle with one cubic curve.
        const double k = .5523;
        var rechts = x + b;
        var oben = y + h;
        // Traces the edges counter-clockwise from the bottom edge: bottom-right corner, top-right,
        // top-left, bottom-left, then h closes the path.
        s.Append(CultureInfo.InvariantCulture, $"{Z(x + r)} {Z(y)} m {Z(rechts - r)} {Z(y)} l ");
        s.Append(CultureInfo.InvariantCulture,
                 $"{Z(rechts - r + r * k)} {Z(y)} {Z(rechts)} {Z(y + r - r * k)} {Z(rechts)} {Z(y + r)} c {Z(rechts)} {Z(oben - r)} l ");
        s.Append(CultureInfo.InvariantCulture,
                 $"{Z(rechts)} {Z(oben - r + r * k)} {Z(rechts - r + r * k)} {Z(oben)} {Z(rechts - r)} {Z(oben)} c {Z(x + r)} {Z(oben)} l ");
        s.Append(CultureInfo.InvariantCulture,
                 $"{Z(x + r - r * k)} {Z(oben)} {Z(x)} {Z(oben - r + r * k)} {Z(x)} {Z(oben - r)} c {Z(x)} {Z(y + r)} l ");
        s.Append(CultureInfo.InvariantCulture,
                 $"{Z(x)} {Z(y + r - r * k)} {Z(x + r - r * k)} {Z(y)} {Z(x + r)} {Z(y)} c h\n");
    }

    /// <summary>
    /// Any colour other than Weiss or Grau is drawn black. Grau matches the 85/255 used for text.
    /// </summary>
    private static string Farbe(BezahlCodeFarbe farbe) => farbe switch
    {
        BezahlCodeFarbe.Weiss => "1 1 1",
        BezahlCodeFarbe.Grau => "0.33 0.33 0.33",
        _ => "0 0 0"
    };

    /// <summary>Die zusätzlichen Schichten als eigene kleine PDF: eine normale und eine fette Schrift, je einmal eingebettet.</summary>
    private static PdfDocument? Texte(PdfRectangle box, List<BezahlCodeSchrift> texte)
    {
        if (texte.Count == 0)
        {
            return null;
        }
        string? fehler = null;
        // Only the first bold font found is used. It may be null, and then bold text falls back to
        // the regular font.
        var fett = Schriften(true).FirstOrDefault();
        // Tries each regular font in order and returns the first page that opens. If a bold font
        // was present, a failure is retried once without it.
        foreach (var normal in Schriften(false))
        {
            try
            {
                Messzaehler.PdfGeoeffnet();
                return PdfDocument.Open(TextSeite(box, texte, normal, fett));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException or NotSupportedException)
            {
                fehler = ex.Message;
                try
                {
                    if (fett != null)
                    {
                        return PdfDocument.Open(TextSeite(box, texte, normal, null));
                    }
                }
                catch (Exception ex2) when (ex2 is ArgumentException or InvalidOperationException or IndexOutOfRangeException or NotSupportedException)
                {
                    fehler = ex2.Message;
                }
            }
        }
        // Logs a warning and returns null when every regular font failed or none was found, so the
        // code is stamped without text.
        Protokoll.Warnung("Bezahl-Code: Texte nicht möglich (" + (fehler ?? "keine Schrift gefunden") + ") – der Code steht ohne Text.");
        return null;
    }

    /// <summary>Unsere einzige Spur: die benötigten TrueType-Glyphen werden eingebettet, nichts aus der Fremdseite übernommen.</summary>
    private static byte[] TextSeite(PdfRectangle box, List<BezahlCodeSchrift> texte, byte[] normalDaten, byte[]? fettDaten)
    {
        var builder = new PdfDocumentBuilder();
        var normal = builder.AddTrueTypeFont(normalDaten);
        var fett = fettDaten != null ? builder.AddTrueTypeFont(fettDaten) : normal;
        var seite = builder.AddPage(box.Width, box.Height);
        foreach (var text in texte)
        {
            var schrift = text.Fett ? fett : normal;
            var groesse = text.Groesse;
            var breite = Breite(seite, text.Text, groesse, schrift);
            // Text wider than its box is scaled down in proportion, with a floor of 2.5 pt, and
            // then measured again. For example, size 10 at width 120 in a 100-wide box becomes
            // 8.33.
            if (breite > text.Breite && breite > 0)
            {
                groesse = Math.Max(2.5, groesse * text.Breite / breite);
                breite = Breite(seite, text.Text, groesse, schrift);
            }
            // Centred text splits the leftover width evenly. A floored size can still exceed the
            // box and yield a negative offset.
            var x = text.Mitte ? text.Links + (text.Breite - breite) / 2 : text.Links;
            byte farbe = text.Farbe switch
            {
                BezahlCodeFarbe.Weiss => 255,
                BezahlCodeFarbe.Grau => 85,
                _ => 0
            };
            seite.SetTextAndFillColor(farbe, farbe, farbe);
            // Grundlinie is measured from the top, so the baseline is flipped against the box
            // height.
            seite.AddText(text.Text, groesse, new PdfPoint(x, box.Height - text.Grundlinie), schrift);
        }
        return builder.Build();
    }

    private static double Breite(PdfPageBuilder seite, string text, double groesse, PdfDocumentBuilder.AddedFont schrift)
    {
        var buchstaben = seite.MeasureText(text, groesse, new PdfPoint(0, 0), schrift);
        // Width is the span from the leftmost glyph edge to the rightmost one. Empty text measures
        // 0.
        return buchstaben.Count == 0 ? 0
            : buchstaben.Max(b => b.BoundingBox.Right) - buchstaben.Min(b => b.BoundingBox.Left);
    }

    /// <summary>Fest geladene Schriften des Geräts: Arial sieht wie die Produktstandard-Schrift aus und bettet sauber ein; Liberation ersetzt sie auf Linux.</summary>
    private static IEnumerable<byte[]> Schriften(bool fett)
    {
        var fonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        // Windows font-folder candidates come before the Linux paths. The order decides which font
        // wins.
        string[] kandidaten = fett
            ? [Path.Combine(fonts, "arialbd.ttf"), Path.Combine(fonts, "segoeuib.ttf"),
               "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"]
            : [Path.Combine(fonts, "arial.ttf"), Path.Combine(fonts, "segoeui.ttf"),
               "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"];
        // The iterator is lazy, so files are read only as far as a caller enumerates. Missing or
        // unreadable files are skipped without notice.
        foreach (var kandidat in kandidaten)
        {
            byte[]? daten = null;
            try
            {
                if (File.Exists(kandidat))
                {
                    daten = File.ReadAllBytes(kandidat);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            if (daten != null)
            {
                yield return daten;
            }
        }
    }

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros with an invariant decimal point. For
    /// example, 12.50004 becomes "12.5" and 3 becomes "3".
    /// </summary>
    private static string Z(double wert) => Math.Round(wert, 4).ToString("0.####", CultureInfo.InvariantCulture);
}
