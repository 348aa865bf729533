using System.Xml.Schema;

using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Befund einer Prüfung: die Regel, die Schwere, der Text, die
/// Fundstelle und die Quelle.
/// </summary>
public sealed record ValidatorBefund(string Regel, BefundSchwere Schwere, string Text, string Ort, string Quelle)
{
    /// <summary>
    /// Die deutsche Fassung des Befundtextes (<see cref="Regeltexte"/>).
    /// </summary>
    public string TextDeutsch => Regeltexte.Deutsch(Regel, Text);
}

/// <summary>
/// Ergebnis einer Prüfung: Befunde und Laufdauer.
/// <para>
/// <see cref="IstGueltig"/> heißt: keine fatalen Befunde.
/// </para>
/// </summary>
public sealed record ValidatorBericht(IReadOnlyList<ValidatorBefund> Befunde, TimeSpan Dauer)
{
    /// <summary>Die fatalen Befunde.</summary>
    public IReadOnlyList<ValidatorBefund> Fatale => Befunde.Where(b => b.Schwere == BefundSchwere.Fatal).ToList();

    /// <summary>Die Warnungen.</summary>
    public IReadOnlyList<ValidatorBefund> Warnungen => Befunde.Where(b => b.Schwere == BefundSchwere.Warnung).ToList();

    /// <summary>Keine fatalen Befunde (Warnungen sind zulässig).</summary>
    public bool IstGueltig => Befunde.All(b => b.Schwere != BefundSchwere.Fatal);
}
