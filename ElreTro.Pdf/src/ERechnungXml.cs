using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Zugriff auf die eingestellte Lesung eingebetteter E-Rechnungs-XML.
/// </summary>
public static class ERechnungXml
{
    /// <summary>Die verwendete Lesung eingebetteter E-Rechnungs-XML.</summary>
    public static IERechnungXml Standard { get; set; } = new EigeneXml();
}
