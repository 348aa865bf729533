using Avalonia;
using Avalonia.Styling;

namespace ElreTro.Desktop.Dienste;

/// <summary>Das erzwungene Design (hell/dunkel) der Oberfläche.</summary>
public static class Erscheinungsbild
{
    public const string Hell = "Hell";
    public const string Dunkel = "Dunkel";

    /// <summary>
    ///     Erzwingt Hell oder Dunkel (sonst: wie der Rechner). Wirkt sofort – Avalonia liest den
    ///     Modus bei jedem Zeichnen.
    /// </summary>
    public static void Anwenden(string design)
    {
        // Without a running application there is nothing to set, so the call is silently ignored.
        if (Application.Current is not { } anwendung)
        {
            return; // Oberfläche ohne echte Anwendung (Prüfweise)
        }

        // Any value other than the two constants, including null, falls back to following the
        // system setting; the match is exact and case-sensitive.
        anwendung.RequestedThemeVariant = design switch
        {
            Hell => ThemeVariant.Light,
            Dunkel => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }

    /// <summary>Wird gerade die dunkle Seite gezeigt (nach <see cref="Anwenden" />)? – für die Windows-Titelleiste.</summary>
    public static bool IstDunkel => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
}
