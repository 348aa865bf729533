namespace ElreTro.Core;

/// <summary>
/// Zählt, wie oft teure Arbeitsschritte laufen: PDF öffnen, XML erzeugen, Regeln prüfen.
/// Die Zähler sind threadsicher.
/// </summary>
public static class Messzaehler
{
    /// <summary>
    /// Read and written only via Interlocked, so the 64-bit values are not torn on 32-bit processes
    /// either.
    /// </summary>
    private static long _pdfOeffnungen;
    private static long _xmlErzeugungen;
    private static long _regelPruefungen;

    /// <summary>Wie oft ein PDF geöffnet wurde.</summary>
    public static long PdfOeffnungen => Interlocked.Read( ref _pdfOeffnungen );

    /// <summary>Wie oft ein XML erzeugt wurde.</summary>
    public static long XmlErzeugungen => Interlocked.Read( ref _xmlErzeugungen );

    /// <summary>Wie oft die Regeln geprüft wurden.</summary>
    public static long RegelPruefungen => Interlocked.Read( ref _regelPruefungen );

    public static void PdfGeoeffnet() => Interlocked.Increment( ref _pdfOeffnungen );

    public static void XmlErzeugt() => Interlocked.Increment( ref _xmlErzeugungen );

    public static void RegelnGeprueft() => Interlocked.Increment( ref _regelPruefungen );
}
