using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

// Gemeinsame Anschriften-Erkennung fuer Layout und Lesen: dasselbe PLZ/Ort-Muster dient beiden,
// damit erkannte und gelesene Gruppen immer dieselben sind.
public static class Anschrift
{
    /// <summary>
    /// Country prefixes accepted with a 4-digit postal code; the 5-digit branch allows any one or
    /// two capital letters.
    /// </summary>
    private const string Kuerzel4 = "(?:A|AT|CH|FL|LI|L|LU|B|BE|DK|NL|H|HU|SLO|SI)";

    private const string LandZeile = @"(?i:österreich|oesterreich|austria|autriche|schweiz|switzerland|suisse|svizzera|schweiz/suisse|(?:fürstentum\s+)?liechtenstein|luxemburg|luxembourg|belgien|belgium|belgique|belgië|niederlande|netherlands|nederland|dänemark|denmark|danmark|ungarn|hungary|slowenien|slovenia|norwegen|norway)";

    // PLZ/Ort-Muster: 5-stellig (ggf. mit Laenderkuerzel), 4-stellig nur mit Laenderkuerzel,
    // niederlaendisch "1234 AB Ort", oder 4-stellige PLZ mit Landeszeile in der Folgezeile.
    public const string PlzOrtMuster = @"^(?:(?:[A-Z]{1,2}\s?-?\s?)?\d{5}|" + Kuerzel4 + @"(?:\s?-\s?|\s)\d{4}|\d{4}\s?[A-Z]{2}(?=\s))\s+\S|^\d{4}\s+\p{L}[^\n\d]*\n\s*" + LandZeile + @"\.?\s*$";

    // Zeilentext; enthaelt das Muster einen Zeilenumbruch, wird die Folgezeile der Anschrift angehaengt.
    public static string TextFuerMuster(IReadOnlyList<List<TextWort>> zeilen, int index, string muster)
    {
        var zeile = string.Join(" ", zeilen[index].Select(w => w.Text.Trim()).Where(t => t.Length > 0));
        // The next line is only appended when the pattern itself expects a line break.
        if (!muster.Contains(@"\n", StringComparison.Ordinal)) return zeile;
        if (index + 1 >= zeilen.Count || zeilen[index].Count == 0) return zeile;
        return zeile + "\n" + Folgezeile(zeilen, index);
    }

    public static bool IstPlzOrtZeile(IReadOnlyList<List<TextWort>> zeilen, int index)
        => PlzOrtRegex.IsMatch(TextFuerMuster(zeilen, index, PlzOrtMuster));

    // Prueft einen rohen Text gegen dasselbe Muster.
    public static bool IstPlzOrtText(string text)
        => PlzOrtRegex.IsMatch(text.Trim());

    private static readonly Regex PlzOrtRegex = new(PlzOrtMuster, RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Teile = new(@"^(?:(?<land>[A-Z]{1,3})\s?-?\s?)?(?<plz>\d{4,5}(?:\s?[A-Z]{2}(?=\s))?)\s+(?<ort>.+)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Naechste Zeile des Adresslaufs: gleiche Seite, dicht darunter und an derselben linken Kante.
    private static string Folgezeile(IReadOnlyList<List<TextWort>> zeilen, int index)
    {
        if (zeilen[index].Count == 0) return string.Empty;
        var anker = zeilen[index].Min(w => w.X);
        var basis = zeilen[index][0];
        // Line spacing is at least 6 units; a following line counts only within 2.2 times that,
        // e.g. 13.2 below for small text.
        var zeilenAbstand = Math.Max(basis.Hoehe, 6.0);
        for (var j = index + 1; j < zeilen.Count; j++)
        {
            var zeile = zeilen[j];
            if (zeile.Count == 0 || zeile[0].Seite != basis.Seite || basis.Y - zeile[0].Y > zeilenAbstand * 2.2) break;
            var spalte = RechnungsExtraktor.AdressSpalte(zeile, anker);
            // The following line must start within 20 units of the left edge of the postal-code
            // line.
            if (spalte.Count > 0 && Math.Abs(spalte[0].X - anker) <= 20.0)
                return string.Join(" ", spalte.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
            if (zeile.Any(w => !string.IsNullOrWhiteSpace(w.Text) && w.X < anker + 20.0))
                break; // linksbuendig, aber kein Adresslauf
        }
        return string.Empty;
    }

    // Land aus dem Laenderkuerzel vor der PLZ, sonst aus der Landeszeile darunter.
    public static string? Land(IReadOnlyList<List<TextWort>> zeilen, int plzIndex)
    {
        var mitLand = Zerlege(string.Join(" ", zeilen[plzIndex].Select(w => w.Text.Trim()).Where(t => t.Length > 0)));
        if (mitLand is { } teile && teile.Land is not null)
            return teile.Land;
        // Falls back to a country line beneath only when the postal-code line has no known prefix.
        if (plzIndex + 1 >= zeilen.Count || zeilen[plzIndex].Count == 0) return null;
        return Laendercodes.AusName(Folgezeile(zeilen, plzIndex));
    }

    public static (string Plz, string Ort, string? Land)? Zerlege(string text)
    {
        var m = Teile.Match(text.Trim());
        if (!m.Success) return null;
        string? land = null;
        if (m.Groups["land"].Success)
        {
            land = Laendercodes.AusKuerzel(m.Groups["land"].Value);
            // Nach einem unbekannten Kuerzel gilt eine vierstellige PLZ nicht.
            if (land is null && m.Groups["plz"].Value.Length == 4) return null;
        }
        // The Dutch letter pair such as "1234 AB" stays inside the postal code.
        return (m.Groups["plz"].Value, m.Groups["ort"].Value.Trim(), land);
    }
}
