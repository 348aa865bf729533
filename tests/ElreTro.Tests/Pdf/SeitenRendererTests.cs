using ElreTro.Pdf;
using Xunit;

namespace ElreTro.Tests.Pdf;

public class SeitenRendererTests
{
    /// <summary>Eine Seite wird mit PDFium zu einer PNG-Datei in Seitengröße bei der verlangten Auflösung.</summary>
    [Fact]
    public void SeiteWirdZuPng()
    {
        var pdf = Path.Combine(Beispiele.Ordner(), "beleg.pdf");
        File.WriteAllBytes(pdf, Beispiele.BelegPdf("Rechnung RE-2026-0042", "Gesamtbetrag 234,43 EUR"));

        var png = SeitenRenderer.Rendere(pdf, 1, 72);

        Assert.NotNull(png);
        var daten = File.ReadAllBytes(png);
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, daten[..8]);
        // IHDR: width and height big-endian at bytes 16..23; A4 at 72 dpi is 595 × 842 pixels.
        Assert.Equal((595, 842), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(daten.AsSpan(16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(daten.AsSpan(20))));
        // The single IDAT chunk follows IHDR at byte 33; dark pixels there are the rendered text.
        var laenge = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(daten.AsSpan(33));
        using var pixel = new System.IO.Compression.ZLibStream(new MemoryStream(daten, 41, laenge), System.IO.Compression.CompressionMode.Decompress);
        using var roh = new MemoryStream();
        pixel.CopyTo(roh);
        Assert.Contains(roh.ToArray(), b => b is > 0 and < 128);
        Assert.Null(SeitenRenderer.Rendere(pdf, 2, 72));
    }
}
