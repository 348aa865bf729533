using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

// ---------------------------------------------------------------------------
//  Die Handgriffe einer Tabelle, als Daten.
// ---------------------------------------------------------------------------

/// <summary>
/// Ein Handgriff einer Tabelle: die Art des Griffes und sein Index.
/// </summary>
public sealed record TabellenGriff(TabellenGriffArt Art, int Index = 0)
{
    /// <summary>
    /// Waagrechte Griffe werden vertikal gezogen; sie aendern eine Y-Position
    /// und lassen X unangetastet. Alle anderen greifen horizontal.
    /// </summary>
    public bool Waagrecht => Art is TabellenGriffArt.Oben or TabellenGriffArt.Unten
        or TabellenGriffArt.PositionsEnde or TabellenGriffArt.PositionsAnfang
        or TabellenGriffArt.SeitenEnde or TabellenGriffArt.FolgeAnfang;

    /// <summary>
    /// Oben, Links, PositionsEnde and FolgeAnfang count as frame edges; the other kinds do not.
    /// </summary>
    public bool IstRahmenKante => Art is TabellenGriffArt.Oben or TabellenGriffArt.Links
        or TabellenGriffArt.PositionsEnde or TabellenGriffArt.FolgeAnfang;
}

/// <summary>
/// Abschnitt in der Spaltenleiste: ein Bereich von <c>Von</c> bis <c>Bis</c> mit Namen.
/// </summary>
public sealed record SpaltenAbschnitt(double Von, double Bis, string Name);

/// <summary>
/// Ein Punkt im Menue einer Tabelle. Ohne Aktion und ohne Hinweis ist er eine Ueberschrift.
/// </summary>
public sealed record TabellenMenuePunkt(
    string Text, Action? Aktion = null, bool Gewaehlt = false, bool IstHinweis = false)
{
    /// <summary>
    /// A hint without an action is shown as a hint, not as a heading.
    /// </summary>
    public bool IstUeberschrift => Aktion == null && !IstHinweis;
    public string Taste { get; init; } = string.Empty;
    public string Tipp { get; init; } = string.Empty;
}

/// <summary>
/// Eine gezeichnete Form ueber der Seite: Geometrie, Strich, Fuellung und Tipp.
/// </summary>
public sealed class TabellenForm
{
    public Geometry Geometrie { get; init; } = new RectangleGeometry();
    public IBrush Strich { get; init; } = Brushes.Transparent;
    public IBrush Fuellung { get; init; } = Brushes.Transparent;
    public double Dicke { get; init; } = 1.2;
    public string Tipp { get; init; } = string.Empty;
    public double Deckkraft { get; init; } = 1;
    public AvaloniaList<double>? Strichelung { get; init; }

    /// <summary>Ohne Tipp kein Tooltip.</summary>
    public string? Tooltip => Tipp.Length > 0 ? Tipp : null;

    internal static TabellenForm Neu(Geometry geometrie, string strich, double dicke,
        string? fuellung = null, double fuellDeckkraft = 0,
        bool gestrichelt = false, string tipp = "", double deckkraft = 1) => new()
        {
            Geometrie = geometrie,
            Strich = new SolidColorBrush(Color.Parse(strich)),
            Fuellung = fuellung != null
                ? new SolidColorBrush(Color.Parse(fuellung), fuellDeckkraft)
                : Brushes.Transparent,
            Dicke = dicke,
            Strichelung = gestrichelt ? new AvaloniaList<double> { 4, 3 } : null,
            Tipp = tipp,
            Deckkraft = deckkraft
        };

    /// <summary>
    /// Turns bottom-up page coordinates into top-down screen ones. Example: height 842, unten 100,
    /// oben 150 gives y 692 and height 50. Width and height are at least 0.5, so flat or inverted
    /// spans remain visible.
    /// </summary>
    internal static RectangleGeometry Rechteck(double seitenHoehe, double links, double unten,
        double rechts, double oben, double radius = 0) => new(
            new Rect(links, seitenHoehe - oben, Math.Max(0.5, rechts - links), Math.Max(0.5, oben - unten)), radius, radius);
}

/// <summary>
/// Ein Eintrag der Farbauswahl: Text, Farbe und Tipp.
/// </summary>
public sealed record FarbEintrag(string Text, IBrush Farbe, string Tipp);
