using ElreTro.Core;

namespace ElreTro.Extraction;

// Eine Luecke: ueber die angelernten Belege hinweg wurde ein Kernfeld nie gefunden (oder nie ein Wert gelesen).
public sealed class AnlernLuecke
{
    public RegionRolle Rolle { get; }
    public int BelegeBetroffen { get; }
    public int BelegeGesamt { get; }
    public string Beschreibung { get; }

    public AnlernLuecke(RegionRolle rolle, int belegeBetroffen, int belegeGesamt, string beschreibung)
    {
        Rolle = rolle;
        BelegeBetroffen = belegeBetroffen;
        BelegeGesamt = belegeGesamt;
        Beschreibung = beschreibung;
    }

    /// <summary>
    /// Falls back to the raw enum name when the field catalogue has no entry for this role, so the
    /// text never shows an empty label.
    /// </summary>
    public string Text => $"{FeldKatalog.Feld(Rolle.ToString())?.Bezeichnung ?? Rolle.ToString()}: auf {BelegeBetroffen} von {BelegeGesamt} Belegen nicht gelesen - {Beschreibung}.";
}
