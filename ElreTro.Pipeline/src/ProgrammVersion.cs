using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Welche Version gerade läuft. Die Version stammt aus der InformationalVersion;
/// ohne sie reicht die Assemblyversion.
/// </summary>
public static class ProgrammVersion
{
    /// <summary>Die laufende Version, wie sie in der Assembly steht.</summary>
    public static string Aktuell()
    {
        // This prefers the informational version, which may carry a "+build" suffix. Then it tries
        // the four-part assembly version, and finally "unbekannt", so the result is never null.
        string version = typeof(ProgrammVersion).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion
            ?? typeof(ProgrammVersion).Assembly.GetName().Version?.ToString()
            ?? "unbekannt";
        return version;
    }

    /// <summary>
    /// Die Version lesbar gegliedert: „2026.7.11 · Lauf 3 · abcdef1“. Ohne
    /// <paramref name="version"/> die laufende Version.
    /// </summary>
    public static string Anzeige(string? version = null)
    {
        // Surrounding whitespace is trimmed before splitting. Otherwise a padded version string
        // would fail Version.TryParse.
        string zeichenfolge = (version ?? Aktuell()).Trim();
        // Everything after the first '+' is treated as the build stamp, for example
        // "2026.7.11.3+abcdef1234".
        int plus = zeichenfolge.IndexOf('+', StringComparison.Ordinal);
        string kern = plus >= 0 ? zeichenfolge[..plus] : zeichenfolge;
        string buildstempel = plus >= 0 ? zeichenfolge[(plus + 1)..] : string.Empty;

        List<string> teile = [];
        // Only a parsable version with a revision above zero is split into date and "Lauf".
        // "2026.7.11.3" becomes "2026.7.11 · Lauf 3". "2026.7.11.0", and any text that does not
        // parse, is shown as it stands.
        if (global::System.Version.TryParse(kern, out global::System.Version? teil)
            && teil.Revision > 0)
        {
            teile.Add($"{teil.Major}.{teil.Minor}.{teil.Build}");
            teile.Add($"Lauf {teil.Revision}");
        }
        else
        {
            teile.Add(kern);
        }
        if (buildstempel.Length > 0)
        {
            // The stamp is cut to 7 characters, so "abcdef1234" becomes "abcdef1". Shorter stamps
            // are kept whole.
            teile.Add(buildstempel.Length > 7 ? buildstempel[..7] : buildstempel);
        }
        return string.Join(" · ", teile);
    }

    /// <summary>
    /// The month names are indexed by Month - 1, so January maps to index 0.
    /// </summary>
    private static readonly string[] Monate =
    [
        "Januar", "Februar", "März", "April", "Mai", "Juni", "Juli",
        "August", "September", "Oktober", "November", "Dezember"
    ];

    /// <summary>„Stand Juni 2026“.</summary>
    public static string StandText(DateOnly datum) => $"Stand {Monate[datum.Month - 1]} {datum.Year}";

    /// <summary>
    /// Die Anzeige der Version mit dem Builddatum hinter dem ersten Teil. Ohne Builddatum
    /// entspricht sie <see cref="Anzeige"/>.
    /// </summary>
    public static string AnzeigeMitStand(string? version = null, DateOnly? datum = null)
    {
        string anzeige = Anzeige(version);
        // An explicit date takes precedence over the license build date. Without either, the plain
        // display is returned.
        if ((datum ?? Lizenz.BuildDatum) is not { } builddatum)
        {
            return anzeige;
        }
        // The date is inserted after the first part. "2026.7.11 · Lauf 3" becomes "2026.7.11 ·
        // Stand Juni 2026 · Lauf 3". A display with a single part gets the date appended.
        int gedankenstrich = anzeige.IndexOf(" · ", StringComparison.Ordinal);
        return gedankenstrich >= 0
            ? anzeige[..gedankenstrich] + " · " + StandText(builddatum) + anzeige[gedankenstrich..]
            : anzeige + " · " + StandText(builddatum);
    }
}
