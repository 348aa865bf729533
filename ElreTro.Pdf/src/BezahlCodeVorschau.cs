using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>Ein Code, das Blatt, die Stelle, die Gestaltung, der Mindestmaßstab.</summary>
public sealed record BezahlCodeVorschau(
    BezahlCodePlan Plan,
    BezahlCodeKarte? Karte,
    BezahlCodePlatz? Automatisch,
    BezahlCodePlatz? Gemerkt,
    int Seite,
    BezahlCodeBild Bild,
    double MindestGroesse);
