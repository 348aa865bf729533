// Stand-in for Saxon (Saxon.Api): Saxon is not served by any package registry here; the Xdm types
// wrap System.Xml documents for XslCompiledTransform.
using System.Xml.XPath;

namespace Saxon.Api;

/// <summary>
/// Ein Wert des Datenmodells.
/// </summary>
public abstract class XdmItem
{
}

/// <summary>
/// Ein Dokumentknoten.
/// </summary>
public sealed class XdmNode : XdmItem
{
    internal XdmNode(IXPathNavigable dokument) => Dokument = dokument;

    internal IXPathNavigable Dokument { get; }

    /// <summary>Der Knoten als XML-Text.</summary>
    public string OuterXml => Dokument.CreateNavigator()!.OuterXml;
}

/// <summary>
/// Nimmt das Ergebnis einer Transformation als Baum auf.
/// </summary>
public sealed class XdmDestination
{
    /// <summary>Das Ergebnisdokument, sobald die Transformation lief.</summary>
    public XdmNode XdmNode { get; internal set; } = null!;
}

/// <summary>
/// Fehler beim Lesen, Übersetzen oder Ausführen.
/// </summary>
public sealed class SaxonApiException : Exception
{
    /// <summary>Ein Fehler mit Meldung und Ursache.</summary>
    public SaxonApiException(string message, Exception? inner = null) : base(message, inner) { }
}
