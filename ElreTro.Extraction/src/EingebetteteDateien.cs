using ElreTro.Core;
using UglyToad.PdfPig;

namespace ElreTro.Extraction;

/// <summary>
/// Ermittelt die Dateien, die einer PDF-Datei beigelegt sind.
/// </summary>
/// <remarks>
/// Über denselben Mechanismus, mit dem ZUGFeRD seinen strukturierten Datensatz mitführt, kann einer PDF-Datei
/// eine XML-Datei beigelegt sein. Das Ergebnis wird je Dateiinhalt zwischengespeichert.
/// </remarks>
public static class EingebetteteDateien
{
    const string XmlArt = "xml";

    /// <summary>
    /// Liefert den Inhalt der ersten beigelegten Datei mit der Endung ".xml" in <paramref name="pdfPfad"/>;
    /// <see langword="null"/>, wenn keine vorhanden ist.
    /// </summary>
    public static byte[]? ErstesXml(string pdfPfad)
    {
        // The cache key is derived from the file content, not the path, so a changed file at the
        // same path is read again.
        var bytes = File.ReadAllBytes(pdfPfad);
        var schluessel = PdfDateiCache.Schluessel(XmlArt, PdfDateiCache.Pruefsumme(bytes));
        if (PdfDateiCache.Versuche(schluessel, out var gespeichert))
            return (gespeichert as byte[])?.ToArray(); // Kopie, damit der Cache unverändert bleibt

        byte[]? ergebnis = null;
        Messzaehler.PdfGeoeffnet();
        using (var pdf = PdfDocument.Open(bytes))
        {
            if (pdf.Advanced.TryGetEmbeddedFiles(out var dateien) && dateien != null)
                ergebnis = dateien.FirstOrDefault(d => d.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                               ?.Bytes.ToArray();
        }

        // The null result is cached as well, so PDFs without XML are not reopened.
        PdfDateiCache.Merke(schluessel, ergebnis); // auch "keine Datei" wird gemerkt
        // The caller again gets a copy separate from the stored array.
        return ergebnis?.ToArray();
    }
}
