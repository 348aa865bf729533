using System.Xml.Linq;
using ElreTro.Core;
using ElreTro.Pdf;
using Xunit;

namespace ElreTro.Tests.Pdf;

public class ERechnungValidatorTests
{
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    private static byte[] Xml(ZugferdFormat format, string leitwegId = "")
        => ZugferdXmlGenerator.ErzeugeXmlBytes(Beispiele.Rechnung(leitwegId), Beispiele.Stammdaten(), format);

    [Fact]
    public void KorrekteCiiRechnungHatKeinenFatalenBefund()
    {
        var bericht = ERechnungValidator.Pruefe(Xml(ZugferdFormat.ZugferdEn16931));

        Assert.True(bericht.IstGueltig, string.Join("\n", bericht.Befunde.Select(b => $"{b.Regel}: {b.Text}")));
    }

    /// <summary>Ein Fehler in der sonst korrekten CII-Rechnung gibt den fatalen Befund der Regel mit ihrem deutschen Text.</summary>
    [Theory]
    [InlineData("BR-02", "Die Rechnungsnummer (BT-1) fehlt.")]
    [InlineData("BR-CO-15", "Der Bruttobetrag (BT-112) ist nicht die Summe aus Nettobetrag (BT-109) und Umsatzsteuer (BT-110).")]
    public void FehlerInDerCiiRechnungGibtDenBefundDerRegel(string regel, string deutsch)
    {
        var dokument = XDocument.Parse(System.Text.Encoding.UTF8.GetString(Xml(ZugferdFormat.ZugferdEn16931)));
        if (regel == "BR-02")
            dokument.Root!.Element(Rsm + "ExchangedDocument")!.Element(Ram + "ID")!.Remove();
        else
            dokument.Descendants(Ram + "GrandTotalAmount").Single().Value = "999.99";

        var bericht = ERechnungValidator.Pruefe(System.Text.Encoding.UTF8.GetBytes(dokument.ToString()));

        var befund = Assert.Single(bericht.Fatale, b => b.Regel == regel);
        Assert.Equal("EN 16931", befund.Quelle);
        Assert.Equal(deutsch, befund.TextDeutsch);
        Assert.StartsWith("/CrossIndustryInvoice[1]", befund.Ort);
    }
}
