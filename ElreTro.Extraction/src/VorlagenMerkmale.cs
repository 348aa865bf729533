using System.Text.Json;
using System.Text.Json.Serialization;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>Die Merkmale einer Vorlage, die sich einzeln abschalten lassen.</summary>
public static class VorlagenMerkmale
{
    /// <summary>
    /// These constants are the names under which the features are switched off, so changing them
    /// orphans existing entries.
    /// </summary>
    public const string Belegtitel = "Belegtitel";
    public const string Absender = "Absendermerkmale";

    /// <summary>
    /// Only the features listed here can be switched off individually.
    /// </summary>
    public static readonly IReadOnlyList<string> Abschaltbar = new[] { Belegtitel, Absender };
}

/// <summary>
/// Ein Fingerabdruck-Eintrag: nur die relative Lage im Layout (nie Name oder
/// Anschrift des gedruckten Belegs — die nämlich stünden als Text mit in der
/// Datei).
/// </summary>
public sealed class FingerprintEintrag
{
    /// <summary>
    /// The anchor text and its vertical position relative to the page.
    /// </summary>
    public string Label { get; set; } = string.Empty;
    public double RelativeY { get; set; }
}

/// <summary>
/// Der Fingerabdruck einer Vorlage zum Wiedererkennen: Seitenzahl, Rasterzellen
/// und der Textspalten-Vektor.
/// </summary>
public sealed class FingerprintDaten
{
    /// <summary>
    /// Defaults to one page for data that has no page count.
    /// </summary>
    public int Seitenzahl { get; set; } = 1;
    public List<string> RasterZellen { get; set; } = new();
    /// <summary>
    /// Der Textspalten-Vektor: der Briefkopf — Logo links, Adresse weiter rechts —
    /// ist so charakteristisch wie die Bildzellen. Leer bei Daten aus älteren
    /// Versionen.
    /// </summary>
    public List<double> SpaltenVektor { get; set; }

    /// <summary>
    /// Copies the cells into the new fingerprint's own collection instead of handing over the list.
    /// </summary>
    public LayoutFingerprint AlsFingerprint()
    {
        var fp = new LayoutFingerprint { Seitenzahl = Seitenzahl };
        foreach (var zelle in RasterZellen) fp.RasterZellen.Add(zelle);
        // A missing or empty vector leaves the fingerprint's default, so data from older versions
        // still converts.
        if (SpaltenVektor is { Count: > 0 }) fp.SpaltenVektor = SpaltenVektor.ToArray();
        return fp;
    }

    /// <summary>
    /// Assumes fp.SpaltenVektor is set; an empty array gives an empty list, which AlsFingerprint
    /// treats like a missing vector.
    /// </summary>
    public static FingerprintDaten AusFingerprint(LayoutFingerprint fp) => new()
    {
        Seitenzahl = fp.Seitenzahl,
        RasterZellen = fp.RasterZellen.ToList(),
        SpaltenVektor = fp.SpaltenVektor.ToList(),
    };
}
