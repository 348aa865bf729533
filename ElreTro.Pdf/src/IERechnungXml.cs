using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Erzeugt und liest das XML einer elektronischen Rechnung.
/// </summary>
public interface IERechnungXml
{
    /// <summary>
    /// Erzeugt das XML einer Rechnung.
    /// </summary>
    /// <param name="rechnung">Die Rechnung.</param>
    /// <param name="stammdaten">Die Stammdaten des Absenders.</param>
    /// <param name="format">Das Format.</param>
    /// <returns>Die XML-Bytes.</returns>
    byte[] Erzeuge(Invoice rechnung, Stammdaten stammdaten, ZugferdFormat format);

    /// <summary>
    /// Liest den Inhalt eines XML.
    /// </summary>
    /// <param name="xml">Die XML-Bytes.</param>
    /// <returns>Der Inhalt.</returns>
    ERechnungInhalt Lese(byte[] xml);

    /// <summary>
    /// Der Code einer Steuerkategorie.
    /// </summary>
    /// <param name="kategorie">Die Steuerkategorie.</param>
    /// <returns>Der Code.</returns>
    string KategorieCode(Steuerkategorie kategorie);

    /// <summary>
    /// Ob eine Ausnahme ein Datenfehler ist.
    /// </summary>
    /// <param name="ex">Die Ausnahme.</param>
    /// <returns>Ob es ein Datenfehler ist.</returns>
    bool IstDatenfehler(Exception ex);
}
