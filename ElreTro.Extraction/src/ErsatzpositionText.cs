using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Texte für eine Ersatzposition, wenn der Beleg keine lesbaren Positionen hat.
/// </summary>
/// <remarks>
/// Die Bezeichnung nennt nach Möglichkeit die Leistungsart, die der Beleg selbst angibt; die Beschreibung
/// sammelt Kopfangaben wie Bauvorhaben oder Gewerk.
/// </remarks>
public static class ErsatzpositionText
{
    const int MaxWert = 120;

    /// <summary>
    /// Liefert die Bezeichnung der Ersatzposition: die im Text genannte Leistungsart mit
    /// <c>… laut &lt;Belegart&gt; &lt;Nummer&gt;</c>, sonst die allgemeine Ersatzbezeichnung.
    /// </summary>
    public static string Bezeichnung(IReadOnlyList<List<TextWort>>? zeilen, string belegart, string nummer)
    {
        var ersatz = ExtraktionsErgebnisBuilder.ErsatzBezeichnung(belegart, nummer);
        if (zeilen is null)
            return ersatz;

        var text = string.Join(" ", zeilen.Select(Text));
        var hit = Leistungsart.Match(text);
        // The captured type must be longer than "leistungen" itself, so only a compound such as
        // "Montageleistungen" is used.
        if (!hit.Success || hit.Groups["art"].Value.Length <= "leistungen".Length)
            return ersatz; // bloßes "Leistungen" sagt nichts über die Art

        var rumpf = Regex.Replace(hit.Groups["art"].Value, @"\s+", " ").Trim();
        // Capitalises the first letter, since the match may be lowercase inside a sentence; the
        // length check above ensures rumpf is not empty.
        var c = char.ToUpperInvariant(rumpf[0]);
        rumpf = c + rumpf[1..];
        if (!string.IsNullOrWhiteSpace(nummer))
            return $"{rumpf} laut {belegart} {nummer.Trim()}";
        return rumpf + " laut " + belegart;
    }

    /// <summary>
    /// Sammelt aus dem gedruckten Text die Kopfangaben (Bauvorhaben, BV, Gewerk, Gewerk-Nr., Leistung),
    /// je Art nur die erste, getrennt durch „ · “.
    /// </summary>
    /// <remarks>
    /// Überlange Werte werden auf <see cref="MaxWert"/> Zeichen gekürzt.
    /// </remarks>
    public static string Beschreibung(IReadOnlyList<List<TextWort>>? zeilen)
    {
        if (zeilen is null)
            return string.Empty;

        var teile = new List<string>();
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var zeile in zeilen)
        {
            // Only lines starting with a header label match, because the pattern is anchored to
            // the start of the line text.
            var hit = KopfAngabe.Match(Text(zeile));
            if (!hit.Success)
                continue;
            var name = hit.Groups["name"].Value.Trim();
            // "Gewerk", "Gewerke" and "Gewerk-Nr." share one key and BV counts as Bauvorhaben, so
            // only the first of each kind is kept.
            var schluessel = name.StartsWith("Gewerk", StringComparison.OrdinalIgnoreCase) ? "Gewerk"
                : name.Equals("BV", StringComparison.OrdinalIgnoreCase) ? "Bauvorhaben"
                : name;
            if (!gesehen.Add(schluessel))
                continue;
            var wert = Regex.Replace(hit.Groups["wert"].Value, @"\s+", " ").Trim();
            if (wert.Length > MaxWert)
                wert = wert[..MaxWert].TrimEnd() + " …";
            teile.Add(name + ": " + wert);
        }

        return string.Join(" · ", teile);
    }

    static string Text(List<TextWort> zeile) =>
        string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>
    /// Erkennt die genannte Leistungsart, etwa „führten wir für Sie folgende Montageleistungen …“.
    /// </summary>
    static readonly Regex Leistungsart = new(
        @"(?:führten|erbrachten|haben|habe|hat)\s+(?:wir|ich)\s+(?:für\s+Sie\s+)?(?:folgende\s+)?(?<art>\p{L}*leistungen(?:\s*\([^)]{1,30}\))?(?:\s+und\s+\p{L}*leistungen)?)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Kopfangabe einer Zeile – <c>Bauvorhaben</c>, <c>BV</c>, <c>Gewerk</c>, <c>Gewerk-Nr.</c> oder <c>Leistung</c>, gefolgt von Doppelpunkt und Wert.
    /// </summary>
    static readonly Regex KopfAngabe = new(
        @"^(?<name>Bauvorhaben|BV|Gewerke?(?:\s*-\s*Nr\.?)?|Leistung)\s*:\s*(?<wert>\S.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
