using System.Text.Json;
using System.Text.Json.Serialization;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

public sealed record ZeilenRegelAngebot(
    PositionsRegelAktion Aktion,
    string Text,
    string Zeile);

/// <summary>
/// Eine Rechnungszeile, deren Prüfung keinen Treffer hat: was dahin gehört, tippt
/// der Kurator gleich und wir sichern es als Regel. Der Betrag ist die Probe —
/// ohne ihn gibt es nichts zu lernen.
/// </summary>
public sealed record FehlendeZeile(
    string Text,
    decimal Betrag,
    Markierung Rahmen)
{
    /// <summary>
    /// Null means no rule is suggested for this line.
    /// </summary>
    public ZeilenRegelAngebot? Angebot { get; init; }
}

/// <summary>
/// Record equality compares Felder by reference, so two points with equal field lists but different
/// list instances are not equal.
/// </summary>
public sealed record OffenerPunkt(
    PunktArt Art,
    Ampel Ampel,
    string Text,
    string Kurz)
{
    /// <summary>Die betroffenen Prüffelder.</summary>
    public IReadOnlyList<PruefFeld> Felder { get; init; } = Array.Empty<PruefFeld>();

    public int Position { get; init; }

    public bool Bestaetigbar { get; init; }

    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Folgen { get; init; } = "";

    public LueckenVorschlag? Luecke { get; init; }

    /// <summary>Ob die markierten Stellen die Summenblöcke treffen.</summary>
    public bool BetrifftSummen => Felder.Any(f => f.Schluessel == "Summen");

    /// <summary>
    /// Only a red light gives ✗; any other Ampel value, yellow included, shows ?.
    /// </summary>
    public string Symbol => Ampel == Ampel.Rot ? "✗" : "?";
}
