/*
 * Builds shared sample data for the PDF tests: seller master data, a two-line invoice and a small
 * one-page text PDF made with PdfPig. Tests write the PDF into a fresh temporary folder from
 * Ordner and pass the invoice and master data to the code under test.
 */
using ElreTro.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Tests.Pdf;

/// <summary>
/// Beispielrechnung, Stammdaten und Beleg-PDF für die Tests des PDF-Teils.
/// </summary>
internal static class Beispiele
{
    public const string Iban = "DE02120300000000202051";

    public static Stammdaten Stammdaten() => new()
    {
        AbsenderName = "Muster Handwerk GmbH",
        AbsenderStrasse = "Hauptstraße 1",
        AbsenderPlz = "10115",
        AbsenderOrt = "Berlin",
        Iban = Iban,
        Bic = "BYLADEM1001",
        UStIdNr = "DE123456789",
        KontaktEmail = "rechnung@muster-handwerk.de",
        KontaktTelefon = "030 1234567",
        AnsprechpartnerName = "Erika Muster",
    };

    /// <summary>
    /// The Leitweg-ID is empty unless one is passed; the XRechnung tests rely on that empty default
    /// to make the buyer reference go missing.
    /// </summary>
    public static Invoice Rechnung(string leitwegId = "")
    {
        var rechnung = new Invoice
        {
            Nummer = "RE-2026-0042",
            Datum = new DateTime(2026, 3, 2),
            LieferDatum = new DateTime(2026, 2, 27),
            FaelligkeitsDatum = new DateTime(2026, 3, 16),
            KundenNummer = "K-1001",
            LeitwegId = leitwegId,
            Kunde = new Party { Name = "Beispiel AG", Strasse = "Am Markt 5", Plz = "80331", Ort = "München" },
        };
        // Both lines carry 19 percent tax; the second line sets no unit.
        rechnung.Positionen.Add(new InvoiceLine
        {
            Position = "1", Bezeichnung = "Wartung Heizungsanlage", Menge = 2m, Einheit = "Std", Einzelpreis = 85m, Steuersatz = 19m,
        });
        rechnung.Positionen.Add(new InvoiceLine
        {
            Position = "2", Bezeichnung = "Dichtungssatz", Menge = 1m, Einzelpreis = 12.50m, Steuersatz = 19m,
        });
        return rechnung;
    }

    /// <summary>Ein einseitiger Text-Beleg (A4) mit den Zeilen von oben nach unten.</summary>
    public static byte[] BelegPdf(params string[] zeilen)
    {
        // The page is 595 by 842 points, which is A4, and its text uses the built-in Helvetica
        // font, so no font file has to be embedded.
        var builder = new PdfDocumentBuilder();
        var schrift = builder.AddStandard14Font(Standard14Font.Helvetica);
        var seite = builder.AddPage(595, 842);
        // Lines start at y 780 and go down 18 points each, since PDF y values count upward from
        // the bottom edge; the third line sits at 744, and after 44 lines y would fall below zero,
        // off the page.
        var y = 780.0;
        foreach (var zeile in zeilen)
        {
            seite.AddText(zeile, 11, new UglyToad.PdfPig.Core.PdfPoint(60, y), schrift);
            y -= 18;
        }
        return builder.Build();
    }

    /// <summary>Ein frischer Ordner unter dem Temp-Ordner.</summary>
    public static string Ordner()
    {
        // The GUID in "N" format gives 32 hex digits without hyphens, so each call gets its own
        // folder; this helper does not delete it.
        var ordner = Path.Combine(Path.GetTempPath(), "elretro-pdf-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return ordner;
    }
}
