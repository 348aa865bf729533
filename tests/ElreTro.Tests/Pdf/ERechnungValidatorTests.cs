/*
 * These tests run ERechnungValidator.Pruefe against XML that ZugferdXmlGenerator makes from the
 * sample invoice, in CII and UBL syntax. For broken cases the valid CII is parsed with XDocument,
 * changed through the CII namespaces and serialized back to bytes. The assertions cover the rule
 * code, the source rule set, the location path and the English and German texts of each finding,
 * and also input that is not an e-invoice at all.
 */
using System.Xml.Linq;
using ElreTro.Core;
using ElreTro.Pdf;
using Xunit;

namespace ElreTro.Tests.Pdf;

public class ERechnungValidatorTests
{
    /// <summary>
    /// Elements in the generated CII can only be found by qualified names, so these two namespaces
    /// are used to reach the document ID and the grand total.
    /// </summary>
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    /// <summary>
    /// With no Leitweg-ID passed, the invoice has no buyer reference; that is what the BR-DE-15
    /// test checks.
    /// </summary>
    private static byte[] Xml(ZugferdFormat format, string leitwegId = "")
        => ZugferdXmlGenerator.ErzeugeXmlBytes(Beispiele.Rechnung(leitwegId), Beispiele.Stammdaten(), format);

    [Fact]
    public void KorrekteCiiRechnungHatKeinenFatalenBefund()
    {
        var bericht = ERechnungValidator.Pruefe(Xml(ZugferdFormat.ZugferdEn16931));

        // The failure message lists every finding as rule and text, so a broken check shows what
        // the validator found.
        Assert.True(bericht.IstGueltig, string.Join("\n", bericht.Befunde.Select(b => $"{b.Regel}: {b.Text}")));
    }

    /// <summary>Ein Fehler in der sonst korrekten CII-Rechnung gibt den fatalen Befund der Regel mit ihrem deutschen Text.</summary>
    [Theory]
    [InlineData("BR-02", "Die Rechnungsnummer (BT-1) fehlt.")]
    [InlineData("BR-CO-15", "Der Bruttobetrag (BT-112) ist nicht die Summe aus Nettobetrag (BT-109) und Umsatzsteuer (BT-110).")]
    public void FehlerInDerCiiRechnungGibtDenBefundDerRegel(string regel, string deutsch)
    {
        var dokument = XDocument.Parse(System.Text.Encoding.UTF8.GetString(Xml(ZugferdFormat.ZugferdEn16931)));
        // Removing the document ID takes away the invoice number; the other case keeps the totals
        // but sets the gross amount to 999.99, so it no longer equals net plus tax.
        if (regel == "BR-02")
            dokument.Root!.Element(Rsm + "ExchangedDocument")!.Element(Ram + "ID")!.Remove();
        else
            dokument.Descendants(Ram + "GrandTotalAmount").Single().Value = "999.99";

        var bericht = ERechnungValidator.Pruefe(System.Text.Encoding.UTF8.GetBytes(dokument.ToString()));

        // Assert.Single with a filter needs exactly one fatal finding of this rule; other fatal
        // findings may exist next to it.
        var befund = Assert.Single(bericht.Fatale, b => b.Regel == regel);
        Assert.Equal("EN 16931", befund.Quelle);
        Assert.Equal(deutsch, befund.TextDeutsch);
        // The location is a path from the root element with position indexes, so both changes must
        // be located inside the CII document.
        Assert.StartsWith("/CrossIndustryInvoice[1]", befund.Ort);
    }

    /// <summary>Eine XRechnung in UBL wird als UBL erkannt: Schema und Regeln der UBL-Syntax laufen, ohne fatalen Befund.</summary>
    [Fact]
    public void UblRechnungWirdAlsUblErkannt()
    {
        var xml = Xml(ZugferdFormat.XRechnungUbl, "991-12345-67");
        // A root element named Invoice shows that the generator wrote UBL and not CII.
        Assert.Equal("Invoice", XDocument.Load(new MemoryStream(xml)).Root!.Name.LocalName);

        // The expected format is passed here, while the first two tests call Pruefe without one.
        var bericht = ERechnungValidator.Pruefe(xml, ZugferdFormat.XRechnungUbl);

        Assert.True(bericht.IstGueltig, string.Join("\n", bericht.Befunde.Select(b => $"{b.Regel}: {b.Text}")));
    }

    /// <summary>Ohne Leitweg-ID fehlt einer XRechnung die Käuferreferenz: die XRechnung-Regel meldet es, in CII wie in UBL.</summary>
    [Theory]
    [InlineData(ZugferdFormat.XRechnungCii, "/CrossIndustryInvoice[1]/SupplyChainTradeTransaction[1]/ApplicableHeaderTradeAgreement[1]")]
    [InlineData(ZugferdFormat.XRechnungUbl, "/Invoice[1]")]
    public void XRechnungOhneLeitwegIdVerletztBrDe15(ZugferdFormat format, string ort)
    {
        var bericht = ERechnungValidator.Pruefe(Xml(format), format);

        // With no Leitweg-ID, the missing buyer reference must be the only fatal finding.
        var befund = Assert.Single(bericht.Fatale);
        Assert.Equal(("BR-DE-15", "XRechnung", ort), (befund.Regel, befund.Quelle, befund.Ort));
        Assert.Equal("Das Element \"Buyer reference\" (BT-10) muss übermittelt werden.", befund.Text);
        Assert.Contains("Leitweg-ID", befund.TextDeutsch);
    }

    /// <summary>Was keine E-Rechnung ist, endet mit einem einzigen fatalen Befund; eine ZUGFeRD-Datei, wo XRechnung erwartet wird, meldet BT-24.</summary>
    [Theory]
    [InlineData("<Rechnung><Nr>1</Nr>", "XML", "Kein wohlgeformtes XML")]
    [InlineData("<Rechnung><Nr>1</Nr></Rechnung>", "XML", "Keine E-Rechnung")]
    [InlineData(null, "BT-24", "XRechnung erwartet")]
    public void KeineOderFalscheERechnungGibtEinenFatalenBefund(string? xml, string regel, string anfang)
    {
        // A null case takes valid ZUGFeRD EN 16931 bytes, which are then checked as XRechnung CII
        // and so must report BT-24.
        var daten = xml is null ? Xml(ZugferdFormat.ZugferdEn16931) : System.Text.Encoding.UTF8.GetBytes(xml);

        var bericht = ERechnungValidator.Pruefe(daten, ZugferdFormat.XRechnungCii);

        // Assert.Single here runs over all findings, not only the fatal ones, so nothing else may
        // be reported.
        var befund = Assert.Single(bericht.Befunde);
        Assert.Equal((regel, BefundSchwere.Fatal), (befund.Regel, befund.Schwere));
        Assert.StartsWith(anfang, befund.Text);
    }
}
