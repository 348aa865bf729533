namespace ElreTro.Desktop.ViewModels;

/// <summary>Ein Filter der Belegliste — einer der Statuswerte oder "Alle" (dann ohne Status). Zahl hält
/// die letzte Zählung unter diesem Filter.</summary>
public sealed class BelegFilter : ViewModelBasis
{
    public BelegFilter(ElreTro.Pipeline.BelegStatus? wert, string name)
    {
        Wert = wert;
        Name = name;
    }

    public ElreTro.Pipeline.BelegStatus? Wert { get; }
    public string Name { get; }

    private int _zahl;

    /// <summary>Wie viele Belege die letzte Auszählung unter diesem Filter fand (0 = kein Beleg, keine Zahl im Text).</summary>
    public int Zahl
    {
        get => _zahl;
        // Text is derived from Zahl, so changing the count also re-raises Text.
        set { if (Setze(ref _zahl, value)) Melde(nameof(Text)); }
    }

    /// <summary>Der Filtertext der Auswahl — "Name (Zahl)".</summary>
    public string Text => _zahl <= 0 ? Name : $"{Name} ({_zahl})";

    /// <summary>
    /// ToString returns Text so the selection box can display the entry even when there is no item
    /// template.
    /// </summary>
    public override string ToString() => Text; // so zeigt das Auswahlfeld den Eintrag, auch ohne Vorlage
}
