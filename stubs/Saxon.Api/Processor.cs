// Stand-in for Saxon (Saxon.Api): Saxon is not served by any package registry here, so this small
// project offers only the members ERechnungValidator calls and hands the work to .NET's
// XslCompiledTransform (XSLT 1.0). The rule stylesheets shipped with ElreTro.Pdf are XSLT 1.0 for that reason.
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Saxon.Api;

/// <summary>
/// Einstieg der Saxon-Schnittstelle: liefert Dokumentleser und XSLT-Übersetzer.
/// </summary>
public sealed class Processor
{
    /// <summary>Ein neuer Dokumentleser.</summary>
    public DocumentBuilder NewDocumentBuilder() => new();

    /// <summary>Ein neuer XSLT-Übersetzer.</summary>
    public XsltCompiler NewXsltCompiler() => new();

    /// <summary>Lesereinstellungen ohne DTD und ohne externes Auflösen.</summary>
    internal static XmlReaderSettings Leser() => new() { XmlResolver = null, DtdProcessing = DtdProcessing.Ignore };
}

/// <summary>
/// Liest XML-Dokumente als <see cref="XdmNode"/>.
/// </summary>
public sealed class DocumentBuilder
{
    /// <summary>Die Basis-URI der gelesenen Dokumente.</summary>
    public Uri? BaseUri { get; set; }

    /// <summary>Liest ein Dokument aus dem Datenstrom.</summary>
    public XdmNode Build(Stream eingabe)
    {
        try
        {
            using var reader = XmlReader.Create(eingabe, Processor.Leser(), BaseUri?.ToString());
            return new XdmNode(new XPathDocument(reader));
        }
        catch (XmlException ex)
        {
            throw new SaxonApiException(ex.Message, ex);
        }
    }
}

/// <summary>
/// Übersetzt Stylesheets zu <see cref="XsltExecutable"/>.
/// </summary>
public sealed class XsltCompiler
{
    /// <summary>Übersetzt das Stylesheet aus dem Datenstrom; <paramref name="basis"/> ist seine Basis-URI.</summary>
    public XsltExecutable Compile(Stream stylesheet, Uri basis)
    {
        try
        {
            using var reader = XmlReader.Create(stylesheet, Processor.Leser(), basis.ToString());
            var xslt = new XslCompiledTransform();
            // No document() and no scripts: the rules only read the invoice they are given.
            xslt.Load(reader, XsltSettings.Default, null);
            return new XsltExecutable(xslt);
        }
        catch (Exception ex) when (ex is XsltException or XmlException)
        {
            throw new SaxonApiException(ex.Message, ex);
        }
    }
}
