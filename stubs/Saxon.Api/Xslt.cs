// Stand-in for Saxon (Saxon.Api): Saxon is not served by any package registry here; these types
// hand the transformation on to .NET's XslCompiledTransform (XSLT 1.0).
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Saxon.Api;

/// <summary>
/// Ein übersetztes Stylesheet.
/// </summary>
public sealed class XsltExecutable
{
    private readonly XslCompiledTransform _xslt;

    internal XsltExecutable(XslCompiledTransform xslt) => _xslt = xslt;

    /// <summary>Ein neuer Transformer für dieses Stylesheet.</summary>
    public Xslt30Transformer Load30() => new(_xslt);
}

/// <summary>
/// Führt ein übersetztes Stylesheet auf einem Dokument aus.
/// </summary>
public sealed class Xslt30Transformer
{
    private readonly XslCompiledTransform _xslt;

    internal Xslt30Transformer(XslCompiledTransform xslt) => _xslt = xslt;

    /// <summary>Der globale Kontext; bei XSLT 1.0 ist das stets das Eingabedokument.</summary>
    public XdmItem? GlobalContextItem { get; set; }

    /// <summary>Wendet die Vorlagen auf <paramref name="eingabe"/> an und legt das Ergebnis in <paramref name="ziel"/> ab.</summary>
    public void ApplyTemplates(XdmNode eingabe, XdmDestination ziel)
    {
        try
        {
            var ausgabe = new XmlDocument();
            using (var writer = ausgabe.CreateNavigator()!.AppendChild())
            {
                _xslt.Transform(eingabe.Dokument, null, writer);
            }
            ziel.XdmNode = new XdmNode(ausgabe);
        }
        catch (XsltException ex)
        {
            throw new SaxonApiException(ex.Message, ex);
        }
    }
}
