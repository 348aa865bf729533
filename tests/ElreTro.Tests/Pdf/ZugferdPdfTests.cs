/*
 * Builds a one-page PDF and the invoice's factur-x XML, lets PdfPigZugferdWriter join them, and
 * reads the result back with PdfPig. The checks cover the single embedded file, its byte-for-byte
 * content, the XMP marks for PDF/A-3 and the file name, the page text that was kept, and that
 * ERechnungBelegLeser and ERechnungValidator accept the embedded XML.
 */
using ElreTro.Core;
using ElreTro.Pdf;
using UglyToad.PdfPig;
using Xunit;

namespace ElreTro.Tests.Pdf;

public class ZugferdPdfTests
{
    /// <summary>Der Schreiber hängt die XML als factur-x.xml samt XMP an; zurückgelesen ergibt sie wieder die Rechnung.</summary>
    [Fact]
    public void ZugferdPdfTraegtXmlUndXmpUndLaesstSichZuruecklesen()
    {
        var ordner = Beispiele.Ordner();
        var quelle = Path.Combine(ordner, "beleg.pdf");
        var xmlPfad = Path.Combine(ordner, "factur-x.xml");
        File.WriteAllBytes(quelle, Beispiele.BelegPdf("Rechnung RE-2026-0042", "Summe 234,43 EUR"));
        ZugferdXmlGenerator.SchreibeXml(Beispiele.Rechnung(), Beispiele.Stammdaten(), xmlPfad);

        var ziel = new PdfPigZugferdWriter().ErzeugeZugferdPdf(quelle, xmlPfad, Path.Combine(ordner, "RE-2026-0042.pdf"));

        using var pdf = PdfDocument.Open(ziel);
        Assert.True(pdf.Advanced.TryGetEmbeddedFiles(out var dateien));
        var anhang = Assert.Single(dateien!);
        Assert.Equal(PdfPigZugferdWriter.AnhangName, anhang.Name);
        // The attachment must match the XML file byte for byte, so the writer may not change it.
        Assert.Equal(File.ReadAllBytes(xmlPfad), anhang.Bytes.ToArray());

        Assert.True(pdf.TryGetXmpMetadata(out var xmp));
        var text = xmp.GetXDocument().ToString();
        // PDF/A part 3 is the level that allows embedded files, which the ZUGFeRD attachment
        // needs.
        Assert.Contains("<pdfaid:part>3</pdfaid:part>", text);
        Assert.Contains("<fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>", text);
        Assert.Contains("RE-2026-0042", text);
        // The first two words of page 1 must still read as the source's first line, so the writer
        // keeps the page content.
        Assert.Equal("Rechnung RE-2026-0042", string.Join(" ", pdf.GetPage(1).GetWords().Take(2).Select(w => w.Text)));

        var beleg = ERechnungBelegLeser.Lese(anhang.Bytes.ToArray());
        Assert.Equal(("RE-2026-0042", "Muster Handwerk GmbH", "Beispiel AG"), (beleg.Nummer, beleg.Verkaeufer.Name, beleg.Kaeufer.Name));
        Assert.Equal(Beispiele.Rechnung().BruttoGesamt, beleg.Brutto);
        Assert.False(beleg.IstXRechnung);
        Assert.True(ERechnungValidator.Pruefe(anhang.Bytes.ToArray()).IstGueltig);
    }
}
