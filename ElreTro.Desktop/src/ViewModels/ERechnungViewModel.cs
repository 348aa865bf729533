using Avalonia.Media;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Eine Zeile der Rechnungs-Position: Nr., Bezeichnung, Menge, Einzelpreis, Steuer, Summe.</summary>
public sealed record ERechnungPositionZeile(
    string Nr, string Bezeichnung, string Zusatz,
    string Menge, string Einzelpreis, string Steuer, string Betrag)
{
    /// <summary>
    /// Zusatz must not be null, since a null value would throw here instead of reading as empty.
    /// </summary>
    public bool HatZusatz => Zusatz.Length > 0;
}

/// <summary>Eine Zeile der Werte-Aufstellung in der Vorschau-Liste.</summary>
public sealed record ERechnungWertZeile(string Name, string Wert, bool Fett = false)
{
    public FontWeight Gewicht => Fett ? FontWeight.Bold : FontWeight.Normal;
}

/// <summary>Ein Befund der E-Rechnungs-Prüfung.</summary>
public sealed record ERechnungBefundZeile(
    string Regel, string Art, string Text, string Ort, bool IstFatal)
{
    /// <summary>
    /// Technische Angabe: Art und Regel, bei bekanntem Fundort auch dieser.
    /// </summary>
    public string Technik => Ort.Length > 0 ? $"{Art} {Regel} · {Ort}" : $"{Art} {Regel}";

    /// <summary>
    /// Nr is not a constructor parameter, so it stays empty unless set with an initializer.
    /// </summary>
    public string Nr { get; init; } = string.Empty;
}

/// <summary>Eine Zeile im Element-Abgleich (Zeichen, Farbe, Text).</summary>
public sealed record ERechnungAbgleichZeile(
    string Zeichen, string Farbe, string Text, bool Fett)
{
    /// <summary>
    /// Bold rows here use SemiBold, lighter than the Bold used by value rows.
    /// </summary>
    public FontWeight Gewicht => Fett ? FontWeight.SemiBold : FontWeight.Normal;
}
