using System.Collections.Generic;
using ElreTro.Pdf.Nachbau;

namespace ElreTro.Betrieb;

/// <summary>Der Nachbau zur Ansicht: wie er aussieht, und was daran ehrlicherweise zweifelhaft ist.</summary>
public sealed record NachbauVorschau(
    string PdfPfad,
    IReadOnlyList<NachbauWort> Woerter,
    IReadOnlyList<(double Breite, double Hoehe)> SeitenGroessen,
    bool BetraegeVerfremdet,
    bool Sauber,
    IReadOnlyList<string> Unterschiede,
    string Bericht,
    int Bilder);

/// <summary>Was an der Sendung geschah.</summary>
public sealed record NachbauSendung(bool Gesendet, string Text);

/// <summary>
/// Der Nachbau, der Versand, die Seitenbilder – was <c>NachbauFenster</c> und die Ansicht
/// brauchen.
/// </summary>
public interface INachbauQuelle
{
    /// <summary>
    /// The default returns null, so a host without reconstruction shows no preview. The startwert
    /// is passed through unchanged.
    /// </summary>
    NachbauVorschau? BaueNachbau(WartenderBeleg beleg,
        IReadOnlyCollection<NachbauStelle> zusaetzlich, int startwert)
        => null;

    /// <summary>
    /// A null result means no page image; the default of 110 dpi is used when the caller gives
    /// none.
    /// </summary>
    string? PdfSeitenbild(string pdfPfad, int seite, int dpi = 110)
        => null;

    /// <summary>
    /// The default never sends and returns a text for the user, so callers always get a result they
    /// can show.
    /// </summary>
    NachbauSendung SendeNachbau(NachbauVorschau vorschau, string beschreibung, string kontakt)
        => new(false, "Senden ist hier nicht möglich.");
}
