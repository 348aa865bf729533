// Wo ein Angabenangebot landet. Mehr als ein Ziel, wenn ein Angebot sich aufteilt.

using ElreTro.Extraction;

namespace ElreTro.Betrieb;

public sealed record AngabenZiel( string Feld, string Name, LexikonRolle Rolle );

public sealed record AngabenAngebot(
    string Beschriftung, string Wert, AngabenArt Art, Markierung Stelle,
    IReadOnlyList<AngabenZiel> Ziele )
{
    /// <summary>
    /// Equal label and value give the same key, so duplicate offers collapse; a "|" inside the
    /// label can make different pairs collide.
    /// </summary>
    public string Schluessel => Beschriftung + "|" + Wert;
    public string Text => "„" + Beschriftung + "“ " + Wert;
}

public sealed record AngabenZuordnung( string Beschriftung, AngabenZiel Ziel, Markierung Stelle,
    IReadOnlyList<string> AndereLayouts );
