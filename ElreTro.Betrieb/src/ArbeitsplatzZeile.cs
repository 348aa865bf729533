using System.Globalization;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Ein Eintrag des Arbeitsplatz-Registers als Anzeigezeile: die Spalten des Eintrags
/// und das Kennzeichen, ob seine Version hinter der höchsten bekannten Version liegt.
/// </summary>
public sealed record ArbeitsplatzZeile(ArbeitsplatzEintrag Eintrag, bool Veraltet)
{
    public string Pc => Eintrag.Pc;
    public string Version => Eintrag.Version;
    public string Rolle => Eintrag.Rolle;

    /// <summary>
    /// Converted to local time and shown with a fixed pattern, for example 03.07.2025 14:05,
    /// independent of the UI culture.
    /// </summary>
    public string ZuletztGesehen =>
        Eintrag.ZuletztGesehenUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

    public string VeraltetText => Veraltet ? "ja" : "nein";

    /// <summary>Bildet die Zeilen zum Bestand; veraltet ist eine Zeile, deren Version
    /// kleiner als die höchste Version im Bestand ist.</summary>
    public static IReadOnlyList<ArbeitsplatzZeile> Zeilen(IReadOnlyList<ArbeitsplatzEintrag> eintraege)
    {
        // With an empty list there is no highest version, and then no row is marked as outdated.
        var hoechste = ElreTro.Pipeline.ArbeitsplatzRegister.HoechsteVersion(eintraege);
        // The row with the highest version itself is never outdated, because its comparison gives
        // 0 rather than less than 0.
        return eintraege.Select(e => new ArbeitsplatzZeile(
                e, hoechste is not null && ElreTro.Pipeline.ArbeitsplatzRegister.Vergleiche(e.Version, hoechste) < 0))
            .ToList();
    }

    /// <summary>Liest den Bestand und bildet die Zeilen in einem Schritt.</summary>
    public static IReadOnlyList<ArbeitsplatzZeile> Lese(Arbeitsumgebung umgebung) =>
        Zeilen(ArbeitsplatzDienst.Lese(umgebung));
}
