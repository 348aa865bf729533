using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Zugriff der Oberfläche auf das Register der Arbeitsplätze: den Gesamtbestand lesen,
/// den Meldetakt zurücksetzen, fällige Meldungen je Rolle schreiben und die Hinweise
/// zu veralteten Versionen und zum Lizenz-PC bilden.
/// </summary>
public static class ArbeitsplatzDienst
{
    /// <summary>Die Rolle, unter der sich die Oberfläche im Register meldet.</summary>
    public const string RolleOberflaeche = "Oberfläche";

    /// <summary>Der Gesamtbestand im Mandantenraum.</summary>
    public static IReadOnlyList<ArbeitsplatzEintrag> Lese(Arbeitsumgebung umgebung) =>
        ElreTro.Pipeline.ArbeitsplatzRegister.Lese(umgebung);

    /// <summary>Setzt den Meldetakt des Registers zurück.</summary>
    public static void SetzeTaktZurueck() => ElreTro.Pipeline.ArbeitsplatzRegister.SetzeTaktZurueck();

    /// <summary>Meldet den Arbeitsplatz unter der angegebenen Rolle, sofern eine Meldung
    /// fällig ist.</summary>
    public static void MeldeWennFaellig(Arbeitsumgebung umgebung, string rolle) =>
        ElreTro.Pipeline.ArbeitsplatzRegister.MeldeWennFaellig(umgebung, rolle);

    /// <summary>Der Hinweistext zu Arbeitsplätzen mit veralteter Version; null, wenn
    /// kein Hinweis nötig ist.</summary>
    public static string? VeraltetHinweis(IReadOnlyList<ArbeitsplatzEintrag> eintraege) =>
        ElreTro.Pipeline.ArbeitsplatzRegister.VeraltetHinweis(eintraege);

    /// <summary>Der Hinweistext zum Lizenz-PC; null, wenn kein Hinweis nötig ist.</summary>
    public static string? PcHinweis(IReadOnlyList<ArbeitsplatzEintrag> eintraege, Lizenz lizenz) =>
        ElreTro.Pipeline.ArbeitsplatzRegister.PcHinweis(eintraege, lizenz);
}
