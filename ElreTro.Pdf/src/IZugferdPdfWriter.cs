namespace ElreTro.Pdf;

/// <summary>
/// Erzeugt ein PDF mit eingebettetem Rechnungs-XML.
/// </summary>
public interface IZugferdPdfWriter
{
    /// <summary>
    /// Erzeugt aus einem PDF und einer XML-Datei das fertige PDF.
    /// </summary>
    /// <param name="quellPdf">Das Quell-PDF als Datei.</param>
    /// <param name="zugferdXml">Die XML-Datei.</param>
    /// <param name="zielPdf">Die fertige PDF-Datei.</param>
    /// <returns>Den Ablageweg.</returns>
    string ErzeugeZugferdPdf(string quellPdf, string zugferdXml, string zielPdf);
}
