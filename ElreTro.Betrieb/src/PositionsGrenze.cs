using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Grenze zwischen der Bezeichnung einer Position und den Zeilen, die davor stehen: sie
/// zusammenziehen, sie vorn wieder abtrennen und den Langtext dazu auffrischen.
/// </summary>
public static class PositionsGrenze
{
    /// <summary>
    /// Die Zeilen, gefolgt von der Bezeichnung, zu einem Text zusammengezogen: Leerraum in jedem Teil
    /// vereinheitlicht, leere Teile fallen weg.
    /// </summary>
    public static string MitZeilenVorn(
        string bezeichnung, IEnumerable<string> zeilen)
    {
        // Parts are collapsed to single spaces and trimmed before joining, so a part made only of
        // whitespace drops out and never leaves a double space.
        return string.Join(" ", zeilen.Append(bezeichnung ?? string.Empty)
            .Select(z => Leerraum.Replace(z, " ").Trim())
            .Where(z => z.Length > 0));
    }

    /// <summary>
    /// Die Bezeichnung ohne die davorstehenden Zeilen, bereinigt. <c>null</c>, wenn sich eine der
    /// Zeilen vorn in der Bezeichnung nicht wiederfinden lässt.
    /// </summary>
    public static string OhneZeilenVorn(
        string bezeichnung, IEnumerable<string> zeilen)
    {
        var rest = (bezeichnung ?? string.Empty).Trim();
        foreach (var zeile in zeilen)
        {
            // Erst die ganze Zeile probieren, dann jeweils ab dem Wort hinter einem Nummernwort.
            var wörter = zeile.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            var vorn = -1;
            // Later start points are tried only while the word before is a number word, so "Pos. 3
            // Fliesen" may match from "3" or "Fliesen" but an ordinary prefix is never skipped.
            for (var i = 0; i < wörter.Length && vorn < 0 && (i == 0 || Nummernwort.IsMatch(wörter[i - 1])); i++)
                vorn = Vorn(rest, string.Concat(wörter.Skip(i)));
            // One line that cannot be found voids the whole result; no partial stripping is
            // returned.
            if (vorn < 0) return null;
            // Each line is cut from the front in turn, so the lines must be given in the order
            // they stand before the description.
            rest = rest[vorn..].Trim();
        }
        return rest;
    }

    /// <summary>
    /// Der Langtext frisch: die bisherigen Zeilen ohne jene, die in den <paramref name="weg"/>
    /// genommenen aufgehen oder diese enthalten, dahinter die <paramref name="dazu"/> kommenden Zeilen.
    /// </summary>
    public static string Langtext(
        string langtext, IEnumerable<string> weg, IEnumerable<string> dazu)
    {
        var wegNorm = weg.Select(Norm).Where(t => t.Length > 0).ToList();
        var erhalten = (langtext ?? string.Empty)
            .Split('\n').Select(z => z.TrimEnd('\r'))
            .Where(z => z.Trim().Length > 0)
            .Where(z =>
            {
                var n = Norm(z);
                // Lines made only of punctuation normalise to empty and are always kept; matching
                // is by containment both ways after lowercasing and dropping everything but
                // letters and digits.
                return n.Length == 0 || !wegNorm.Any(w
                    => w.Contains(n, StringComparison.Ordinal)
                    || n.Contains(w, StringComparison.Ordinal));
            });
        // New lines go after the kept ones; blank new lines are dropped.
        return string.Join('\n', erhalten.Concat(dazu.Select(z => z.Trim()).Where(z => z.Length > 0)));
    }

    private static string Norm(string text)
        => Regex.Replace(text.ToLowerInvariant(), @"[^\p{L}\p{N}]", string.Empty);

    /// <summary>Die Stelle in <paramref name="text"/> hinter <paramref name="zeichen"/>, wenn der Text –
    /// Leerraum übergangen – damit beginnt und dort ein Wort endet; sonst -1.</summary>
    private static int Vorn(string text, string zeichen)
    {
        if (zeichen.Length == 0) return -1;
        var i = 0;
        // A match must end at a word boundary: "Pos" against "Position" gives -1.
        for (var src = 0; src < text.Length; src++)
        {
            if (char.IsWhiteSpace(text[src])) continue;
            // The comparison is exact and case-sensitive, unlike the number-word check.
            if (text[src] != zeichen[i]) return -1;
            if (++i == zeichen.Length)
                return src + 1 == text.Length || char.IsWhiteSpace(text[src + 1]) ? src + 1 : -1;
        }
        return -1;
    }

    private static readonly Regex Leerraum = new(@"\s+", RegexOptions.Compiled);

    /// <summary>Ein Wort mit Ziffer oder ein Kürzel, hinter dem eine Nummer folgt ("Pos.", "NT", "Nachtrag").</summary>
    private static readonly Regex Nummernwort = new(
        @"\d|^(pos\.?|nt|n\.t\.?|nachtrag)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
