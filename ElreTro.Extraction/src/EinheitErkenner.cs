using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt die Mengeneinheit einer Tabellenzeile.
/// </summary>
/// <remarks>
/// Die Einheit steht entweder als eigenes Wort rechts neben der Menge oder hängt direkt an ihr – als „2,5 h“
/// oder „7,5/KG“. Wird keine Einheit gefunden, gilt "Stk".
/// </remarks>
public static class EinheitErkenner
{
    /// <summary>
    /// Liefert die gedruckte Mengeneinheit einer Tabellenzeile oder "Stk".
    /// </summary>
    /// <remarks>
    /// <paramref name="menge"/> ist die bereits gelesene Menge: Die Einheit muss an einem Wort hängen oder einem
    /// Wort folgen, das diese Menge zeigt. Steht die Positionsnummer <paramref name="position"/> als erstes
    /// Wort, wird sie übersprungen.
    /// </remarks>
    public static string Erkenne(IEnumerable<TextWort> zeile, decimal menge, string? position = null)
    {
        var zellen = zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.X).ToList();
        // Skip the first word only if it is exactly the position number, so a number equal to the
        // quantity is not mistaken for it.
        var naechste = zellen.Count > 0 && position is not null && zellen[0].Text.Trim() == position.Trim()
                           ? 1
                           : 0;

        for (var i = naechste; i < zellen.Count; i++)
        {
            var text = zellen[i].Text.Trim();

            // First case: unit attached to the quantity, e.g. "7,5/KG" gives "KG", "2,5h" gives
            // "h".
            var m = MitAnhang.Match(text);
            // The part before the unit must show the read quantity, so "7,5/KG" with quantity 2 is
            // ignored.
            if (m.Success && Einheiten.IstEinheit(m.Groups[1].Value) &&
                IstMenge(text[..m.Groups[1].Index], menge))
                return m.Groups[1].Value.TrimEnd('.');

            // Second case: the quantity is its own word and the next word is a known unit;
            // trailing dots and commas are trimmed.
            if (i + 1 < zellen.Count && IstMenge(text, menge) && Einheiten.IstEinheit(zellen[i + 1].Text))
                return zellen[i + 1].Text.Trim().TrimEnd('.', ',');
        }

        return "Stk";
    }

    /// <summary>
    /// Prüft, ob der Text die gelesene Menge zeigt.
    /// </summary>
    /// <param name="text">Der zu prüfende Text.</param>
    /// <param name="menge">Die gelesene Menge.</param>
    static bool IstMenge(string text, decimal menge)
    {
        // A trailing slash is removed so "7,5/" from a split "7,5/KG" still counts as a quantity.
        var rumpf = text.Trim().TrimEnd('/', ' ');
        // Signs are ignored, so a credit line with -2 matches quantity 2; the tolerance covers
        // differences under half a thousandth.
        return Regex.IsMatch(rumpf, @"\d") && RechnungsExtraktor.TryParseDezimal(rumpf, out var wert) &&
               Math.Abs(Math.Abs(wert) - Math.Abs(menge)) < 0.0005M;
    }

    /// <summary>
    /// Einheit unmittelbar an der gedruckten Menge, wahlweise mit „/“ getrennt.
    /// </summary>
    static readonly Regex MitAnhang = new(@"^-?[\d.,]+\s*/?\s*([A-Za-zÄÖÜäöü²³0-9]+\.?)$");
}
