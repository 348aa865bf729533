/*
 * Holds German VAT rates and a wider list of rates, plus an immutable result tying a found total's
 * role and amount to its line index and layout form.
 */
using ElreTro.Core;

namespace ElreTro.Extraction;

internal static class Steuersaetze
{
    internal static readonly decimal[] Deutsch = [5m, 7m, 16m, 19m];
    /// <summary>
    /// The spread gives 0, 5, 7, 16, 19, 25 in that order.
    /// </summary>
    internal static readonly decimal[] Gesetzlich = [0m, .. Deutsch, 25m];
}

/// <summary>
/// Ergebnis der Summen-Block-Erkennung.
/// </summary>
public sealed class SummenBlockErgebnis
{
    public RegionRolle Rolle { get; }
    public decimal Wert { get; }
    public int ZeilenIndex { get; }
    public string Form { get; }

    public SummenBlockErgebnis(RegionRolle rolle, decimal wert, int zeilenIndex, string form)
    {
        Rolle = rolle;
        Wert = wert;
        ZeilenIndex = zeilenIndex;
        Form = form;
    }
}
