/*
 * Works out where a payment QR code, encoded from a GiroCode text, can be drawn on the last page
 * of an invoice PDF. Vorschau opens or takes the document and checks the invoice rules against the
 * IBANs already printed. It then builds an occupancy map of the last page and anchors the search
 * at the printed amount. FindeLage settles the final position in this order: the manual position,
 * then the remembered one or a fallback near it, then a search, and last the bottom-right corner.
 * The Plane overloads return only the plan, and the path overloads open the file and dispose it
 * after the call.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Net.Codecrete.QrCodeGenerator;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Sucht auf der letzten Seite die Stelle für den Bezahl-Code (QR-Code ohne Quiet-Zone).
/// </summary>
public static class BezahlCodePlaner
{
    /// <summary>
    /// Edge length the automatic search starts from before Groessen steps it down towards the
    /// minimum.
    /// </summary>
    public const double StandardGroesse = 85.03937007874016;

    /// <summary>Die kleinste Modulgröße in PDF-Punkten.</summary>
    public const double MinModul = 1.1338582677165356;
    /// <summary>
    /// Upper bound for every clamp of manual and remembered sizes.
    /// </summary>
    public const double MaxGroesse = 141.73228346456693;
    /// <summary>
    /// Quiet-zone width in modules per side; MindestGroesse counts it twice, even though the drawn
    /// path leaves it out.
    /// </summary>
    public const int Ruhezone = 4;
    /// <summary>
    /// Page margin used by UntenRechts for the last-resort corner.
    /// </summary>
    internal const double Rand = 28.34645669291339;
    internal const double Luft = 3;
    internal const double Zelle = 2;
    /// <summary>
    /// Reason reported only when the rules allowed a code but the request switched it off.
    /// </summary>
    public const string AbgeschaltetGrund = "Für diesen Beleg abgeschaltet.";

    /// <summary>Der Code ohne Quiet-Zone.</summary>
    public static QrCode Code(string giroCodeText)
    {
        // The whole text becomes one binary segment of UTF-8 bytes, so each non-ASCII character
        // such as an umlaut costs more than one byte of capacity.
        var data = DataSegment.MakeSegment(DataSegmentMode.Binary, new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(giroCodeText)));
        // Der GiroCode verlangt Fehlerkorrektur nach M.
        return QrCode.EncodeSegments(new List<DataSegment> { data }, QrCode.Ecc.Medium, 1, 13, false);
    }

    /// <summary>Die dunklen Module als Pfad, je Zeile zu Streifen zusammengefasst, dazu die Modulzahl je Kante.</summary>
    public static (string Pfad, int Modulzahl) Umriss(string giroCodeText)
    {
        var code = Code(giroCodeText);
        var pfad = new System.Text.StringBuilder();
        // Each row is scanned left to right, and each run of dark modules becomes one rectangle in
        // module units; dark modules at x=3..5 in row 7 give "M3,7h3v1h-3z".
        for (var y = 0; y < code.Size; y++)
        {
            var x = 0;
            while (x < code.Size)
            {
                if (!code.GetModule(x, y))
                {
                    x++;
                    continue;
                }

                var start = x;
                while (x < code.Size && code.GetModule(x, y))
                {
                    x++;
                }
                pfad.Append(CultureInfo.InvariantCulture, $"M{start},{y}h{x - start}v1h{start - x}z");
            }
        }
        // The edge count is the symbol size without quiet zone, so a caller scales the path by
        // size divided by this count.
        return (pfad.ToString(), code.Size);
    }

    /// <summary>Die kleinste zulässige Kantenlänge: alle Module samt Ruhezone auf beiden Seiten, je Modul <see cref="MinModul"/>.</summary>
    public static double MindestGroesse(BezahlCodeInhalt inhalt) =>
        (Code(inhalt.GiroCodeText).Size + 2 * Ruhezone) * MinModul;

    /// <summary>Nur der Plan aus <see cref="Vorschau(string, Invoice, Stammdaten, bool, BezahlCodePlatz?, DateTime, BezahlCodeBeleg, BezahlCodeGestaltung?)"/>.</summary>
    public static BezahlCodePlan Plane(string pdfPfad, Invoice rechnung, Stammdaten stammdaten,
        bool kundeOhneCode, BezahlCodePlatz? gemerkt, DateTime heute, BezahlCodeBeleg wunsch = null,
        BezahlCodeGestaltung? gestaltung = null)
    {
        Messzaehler.PdfGeoeffnet();
        // The document is disposed when this overload returns, so the plan must not keep
        // references into pages.
        using var dokument = PdfDocument.Open(pdfPfad, null);
        return Plane(dokument, rechnung, stammdaten, kundeOhneCode, gemerkt, heute, wunsch, gestaltung);
    }

    /// <summary>Derselbe Plan gegen ein schon geöffnetes Dokument.</summary>
    public static BezahlCodePlan Plane(PdfDocument dokument, Invoice rechnung, Stammdaten stammdaten,
        bool kundeOhneCode, BezahlCodePlatz? gemerkt, DateTime heute, BezahlCodeBeleg wunsch = null,
        BezahlCodeGestaltung? gestaltung = null) =>
        Vorschau(dokument, rechnung, stammdaten, kundeOhneCode, gemerkt, heute, wunsch, gestaltung).Plan;

    /// <summary>Plant den Bezahl-Code für die letzte Seite, samt Karte, automatischer Stelle und Mindestgröße.</summary>
    public static BezahlCodeVorschau Vorschau(string pdfPfad, Invoice rechnung, Stammdaten stammdaten,
        bool kundeOhneCode, BezahlCodePlatz? gemerkt, DateTime heute, BezahlCodeBeleg wunsch = null,
        BezahlCodeGestaltung? gestaltung = null)
    {
        Messzaehler.PdfGeoeffnet();
        using var dokument = PdfDocument.Open(pdfPfad, null);
        return Vorschau(dokument, rechnung, stammdaten, kundeOhneCode, gemerkt, heute, wunsch, gestaltung);
    }

    /// <summary>Dasselbe gegen ein schon geöffnetes Dokument.</summary>
    public static BezahlCodeVorschau Vorschau(PdfDocument dokument, Invoice rechnung,
        Stammdaten stammdaten, bool kundeOhneCode, BezahlCodePlatz? gemerkt, DateTime heute,
        BezahlCodeBeleg wunsch = null, BezahlCodeGestaltung? gestaltung = null)
    {
        // Every later step, including the rotated-page result, uses this non-null design.
        gestaltung ??= BezahlCodeGestaltung.Standard;

        // IBANs printed anywhere in the document are passed in so the rules can compare them with
        // the invoice data.
        var (inhalt, ohneGrund) = BezahlCodeRegeln.Pruefe(rechnung, stammdaten, kundeOhneCode,
            GedruckteIbans(dokument), heute);
        // A request to switch off only applies when there is content; an existing reason from the
        // rules is kept otherwise.
        if (inhalt is not null && wunsch is { Aus: true })
        {
            inhalt = null;
            ohneGrund = AbgeschaltetGrund;
        }

        // PdfPig numbers pages from 1, so this is the last page.
        var seite = dokument.GetPage(dokument.NumberOfPages);
        var box = seite.MediaBox.Bounds;

        // The modulo makes a rotation of 360 count as unrotated; any other value ends planning
        // here without map or automatic place.
        var rotation = seite.Rotation.Value % 360;
        if (rotation != 0)
        {
            return new BezahlCodeVorschau(
                new BezahlCodePlan(null, null, inhalt is null
                    ? ohneGrund
                    : "Die letzte Seite ist gedreht – dort kann kein Bezahl-Code stehen."),
                null,
                null, gemerkt, seite.Number, new BezahlCodeBild(gestaltung, inhalt), StandardGroesse);
        }

        var karte = BezahlCodeKarte.Aus(seite);
        var bild = new BezahlCodeBild(gestaltung, inhalt);
        // Without content a fixed minimum is reported so the preview still has a size. Example: a
        // 25-module code gives (25 + 8) × 1.1339 ≈ 37.42 points.
        var mindest = inhalt is not null ? MindestGroesse(inhalt) : 62.36220472440945;
        // When no amount is found, the search centres at 70 % of the width and 72 % of the height,
        // measured from the top left.
        var anker = Betragsstelle(seite, box, rechnung.FaelligerBetrag, rechnung.BruttoGesamt)
                    ?? (box.Width * 0.7, box.Height * 0.72);
        // The automatic place is computed even when a manual or remembered place wins, so the
        // preview can show both; it is null when nothing fits.
        var automatisch = karte.Suche(Groessen(StandardGroesse, mindest), bild, anker)?.Platz;

        return new BezahlCodeVorschau(
            inhalt is null
                ? new BezahlCodePlan(null, null, ohneGrund)
                : new BezahlCodePlan(inhalt, FindeLage(seite.Number, karte, inhalt, bild, gemerkt, wunsch?.Platz, anker), null),
            karte, automatisch, gemerkt, seite.Number, bild, mindest);
    }

    /// <summary>Die gültigen Ibans, die schon im Dokument stehen.</summary>
    public static IReadOnlyList<string> GedruckteIbans(PdfDocument dokument)
    {
        var gefunden = new List<string>();
        foreach (var seite in dokument.GetPages())
        {
            // Words are joined with spaces, so an IBAN printed as separate four-character groups
            // still matches as one candidate.
            foreach (Match treffer in IbanKandidat.Matches(string.Join(" ", seite.GetWords().Select(w => w.Text))))
            {
                var iban = GiroCode.Kompakt(treffer.Value);
                // The list keeps page order and first occurrence; repeats of the same compacted
                // IBAN are dropped.
                if (IbanValidator.IstGueltig(iban) && !gefunden.Contains(iban))
                {
                    gefunden.Add(iban);
                }
            }
        }
        return gefunden;
    }

    /// <summary>Die Lage des Codes: von Hand gesetzt, an der gemerkten Stelle oder ihrem Ausweichplatz,
    /// sonst gesucht und zuletzt unten rechts.</summary>
    private static BezahlCodeLage FindeLage(int seite, BezahlCodeKarte karte, BezahlCodeInhalt inhalt,
        BezahlCodeBild bild, BezahlCodePlatz? gemerkt, BezahlCodePlatz? vonHand, (double X, double Y) anker)
    {
        var mindest = MindestGroesse(inhalt);
        if (vonHand is not null)
        {
            // A manual size is clamped to the minimum and maximum, but the manual position is
            // never moved.
            var groesse = Math.Clamp(vonHand.Groesse, mindest, MaxGroesse);
            var form = karte.Anordnung(vonHand.Links, vonHand.Oben, groesse, bild);
            // If the map finds no arrangement at the manual position, the first form for that size
            // is used and the last flag records that it did not fit.
            return new BezahlCodeLage(seite, vonHand.Links, vonHand.Oben, groesse, bild,
                form ?? bild.Formen(groesse)[0], false, false, true, form is null);
        }

        var stelle = gemerkt is not null
            ? Ausweichplatz(karte, gemerkt, mindest, bild)
            : karte.Suche(Groessen(StandardGroesse, mindest), bild, anker);
        if (stelle is not null)
        {
            var platz = stelle.Platz;
            // Exact coordinate comparison: any change by the fallback search marks the place as
            // moved.
            var verschoben = gemerkt is not null && (platz.Links != gemerkt.Links || platz.Oben != gemerkt.Oben);
            return new BezahlCodeLage(seite, platz.Links, platz.Oben, platz.Groesse, bild, stelle.Form,
                gemerkt is null, verschoben, false, false);
        }

        // If neither the remembered place nor the search yields a spot, the remembered place is
        // reused with a clamped size, or the code goes to the bottom-right corner at minimum size.
        var ersatz = gemerkt is not null
            ? gemerkt with { Groesse = Math.Clamp(gemerkt.Groesse, mindest, MaxGroesse) }
            : UntenRechts(karte, mindest, bild);
        return new BezahlCodeLage(seite, ersatz.Links, ersatz.Oben, ersatz.Groesse, bild,
            bild.Formen(ersatz.Groesse)[0], gemerkt is null, false, false, true);
    }

    /// <summary>Die Ecke unten rechts innerhalb des Randes, aber nie über den Rand oben links hinaus.</summary>
    private static BezahlCodePlatz UntenRechts(BezahlCodeKarte karte, double groesse, BezahlCodeBild bild)
    {
        // Position refers to the code inside the image, so the image's code offset is added back.
        // Example: width 595.28, image width 100, offset 10 gives max(38.35, 476.93) = 476.93.
        var masse = bild.Masse(groesse, bild.Formen(groesse)[0]);
        return new BezahlCodePlatz(
            Math.Max(Rand + masse.CodeLinks, karte.Breite - Rand - masse.Breite + masse.CodeLinks),
            Math.Max(Rand + masse.CodeOben, karte.Hoehe - Rand - masse.Hoehe + masse.CodeOben),
            groesse);
    }

    /// <summary>
    /// Prüft die gemerkte Stelle und bietet sonst einen Ausweichplatz: dieselbe Stelle in den Formen des Bildes,
    /// dann die Suche um ihre Mitte, dann die Ersatzformen an der Stelle, zuletzt die erweiterte Suche.
    /// </summary>
    public static BezahlCodeStelle? Ausweichplatz(BezahlCodeKarte karte, BezahlCodePlatz platz, double mindest, BezahlCodeBild bild)
    {
        // Size is clamped first so the centre and every later attempt use the same edge length.
        var groesse = Math.Clamp(platz.Groesse, mindest, MaxGroesse);
        var mitte = (platz.Links + groesse / 2, platz.Oben + groesse / 2);

        if (karte.Anordnung(platz.Links, platz.Oben, groesse, bild, bild.Formen(groesse)) is { } form)
        {
            return new BezahlCodeStelle(platz with { Groesse = groesse }, form);
        }

        // Only when the remembered spot fails in the normal forms is a search around its centre
        // tried, before the fallback forms and the wider search.
        var stelle = karte.Suche(Groessen(groesse, mindest), bild, mitte, false);
        if (stelle is not null)
        {
            return stelle;
        }

        if (karte.Anordnung(platz.Links, platz.Oben, groesse, bild, bild.Ersatz(groesse)) is { } ersatz)
        {
            return new BezahlCodeStelle(platz with { Groesse = groesse }, ersatz);
        }

        return karte.Suche(Groessen(groesse, mindest), bild, mitte, true);
    }

    /// <summary>Die Größen von der gewünschten abwärts bis zur Mindestgröße, die zuletzt immer dabei ist.</summary>
    private static IEnumerable<double> Groessen(double gewuenscht, double mindest)
    {
        const double schritt = 5.669291338582677;
        // Steps down from the larger of both values while still above the minimum, within 0.01
        // tolerance.
        for (var g = Math.Max(gewuenscht, mindest); g > mindest - 0.01; g -= schritt)
        {
            yield return g;
        }
        // The minimum is added when the steps miss it. Example: 85.04 down to 37.42 yields 85.04 …
        // 39.68, then 37.42, since 47.62 is not a multiple of 5.67.
        if (gewuenscht - mindest > 0.01 && (gewuenscht - mindest) % schritt > 0.01)
        {
            yield return mindest;
        }
    }

    /// <summary>Wo der fällige oder der Bruttobetrag auf der Seite steht, gemessen von links oben.</summary>
    private static System.Nullable<(double X, double Y)> Betragsstelle(Page seite, PdfRectangle box, decimal faellig, decimal brutto)
    {
        var de = CultureInfo.GetCultureInfo("de-DE");
        // Both amounts are searched with thousands separators ("1.234,56") and without
        // ("1234,56"); Distinct drops the second amount when they are equal.
        var gesucht = new[] { faellig, brutto }
            .Distinct()
            .SelectMany(b => new[] { b.ToString("N2", de), b.ToString("0.00", de) })
            .ToHashSet();
        var treffer = seite.GetWords()
            .Where(w => gesucht.Contains(w.Text.Trim().TrimEnd('€').Trim().TrimStart('€')))
            .OrderBy(w => w.BoundingBox.Bottom)
            .FirstOrDefault();
        return treffer is { } w
            ? (w.BoundingBox.Centroid.X - box.Left, box.Top - w.BoundingBox.Centroid.Y)
            : null;
    }

    /// <summary>Was schon auf der Seite steht: Zeichen, Bilder und sichtbare Pfade, ohne weiße Flächen und ohne
    /// solche, die mehr als die halbe Seite bedecken.</summary>
    internal static IEnumerable<PdfRectangle> Belegt(Page seite)
    {
        var flaeche = seite.MediaBox.Bounds.Width * seite.MediaBox.Bounds.Height;

        foreach (var zeichen in seite.Letters)
        {
            if (!string.IsNullOrWhiteSpace(zeichen.Value))
            {
                yield return Zeichenflaeche(zeichen);
            }
        }

        foreach (var bild in seite.GetImages())
        {
            var box = bild.BoundingBox;
            // Written as a negated comparison, so an area that compares as NaN is still yielded as
            // occupied.
            if (!(box.Width * box.Height > flaeche * 0.5))
            {
                yield return box;
            }
        }

        foreach (var pfad in seite.Paths)
        {
            // Clipping paths and paths neither filled nor stroked draw nothing and do not block
            // the code.
            if (pfad.IsClipping || !(pfad.IsFilled || pfad.IsStroked))
            {
                continue;
            }
            if (pfad.GetBoundingRectangle() is not { } box)
            {
                continue;
            }
            // Only pure fills are checked for white; a stroked path counts as occupied whatever
            // its fill.
            if (pfad.IsFilled && !pfad.IsStroked && IstWeiss(pfad.FillColor))
            {
                continue;
            }
            if (box.Width * box.Height > flaeche * 0.5)
            {
                continue;
            }
            yield return box;
        }
    }

    /// <summary>Die Fläche eines Zeichens; ist sein Umriss viel größer als die Schrift, zählt die Grundlinie mit der
    /// Schriftgröße.</summary>
    internal static PdfRectangle Zeichenflaeche(Letter zeichen)
    {
        var umriss = zeichen.BoundingBox;
        var groesse = zeichen.PointSize > 0 ? zeichen.PointSize : zeichen.FontSize;
        // The outline is kept when the size is unknown or when it stays within three times the
        // font size. Example: size 10 with outline height 200 is replaced.
        if (groesse <= 0 || umriss.Height <= 3 * groesse && umriss.Width <= 3 * Math.Max(groesse, zeichen.Width))
        {
            return umriss;
        }

        var anfang = zeichen.StartBaseLine;
        var ende = zeichen.EndBaseLine;
        var linksX = Math.Min(anfang.X, ende.X);
        var rechtsX = Math.Max(anfang.X, ende.X);
        // A baseline narrower than 0.1 points gets half the font size as width so the area never
        // collapses.
        if (rechtsX - linksX < 0.1)
        {
            rechtsX = linksX + groesse * 0.5;
        }
        var unten = Math.Min(anfang.Y, ende.Y);
        // The area spans from a quarter of the size below the lowest baseline point to one full
        // size above the highest; baseline (100,500)–(106,500) at size 10 gives
        // (100,497.5)–(106,510).
        return new PdfRectangle(linksX, unten - groesse * 0.25, rechtsX, Math.Max(anfang.Y, ende.Y) + groesse);
    }

    /// <summary>Ob eine Farbe so gut wie weiß ist.</summary>
    private static bool IstWeiss(UglyToad.PdfPig.Graphics.Colors.IColor? farbe)
    {
        if (farbe is null)
        {
            // A fill without colour is treated as not white, so it stays occupied.
            return false;
        }
        var (r, g, b) = farbe.ToRGBValues();
        // Each RGB channel must exceed 0.97 on the 0–1 scale for the colour to count as white.
        return r > 0.97 && g > 0.97 && b > 0.97;
    }

    /// <summary>
    /// Matches two letters, two check digits, three to seven groups of four with at most one
    /// whitespace before each group, and an optional shorter last group.
    /// </summary>
    private static readonly Regex IbanKandidat = new(@"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b", RegexOptions.Compiled);
}
