using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Json;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>Ein Arbeitsplatz im Datenordner.</summary>
public sealed record ArbeitsplatzEintrag(
    string Pc,
    string Version,
    int FormatVersion,
    DateTime ZuletztGesehenUtc,
    string Rolle);

/// <summary>
/// Die Liste der Arbeitsplätze – für Veraltet-Hinweis
/// und Lizenz-PC-Hinweis. Keine Lizenzprüfung.
/// </summary>
public static class ArbeitsplatzRegister
{
    /// <summary>Mindestabstand zwischen zwei Meldungen.</summary>
    public static readonly TimeSpan Takt = TimeSpan.FromHours(1);

    /// <summary>Ein PC, der sich 30 Tage nicht gemeldet hat, zählt nicht.</summary>
    public static readonly TimeSpan Gueltigkeit = TimeSpan.FromDays(30);

    public const string RolleOberflaeche = "Oberfläche";
    public const string RolleDienst = "Dienst";

    /// <summary>
    /// Ab dem ersten dieser Zeichen gehört der Rest nicht zur Versionsnummer.
    /// </summary>
    private static readonly SearchValues<char> Anhang = SearchValues.Create("+- ");

    /// <summary>Versionsnummer ohne Hersteller-Merker.</summary>
    public static string SaubereVersion(string? version)
    {
        // Null becomes empty; "1.2.3+abc" and "1.2.3-beta" both become "1.2.3", and a leading "+"
        // or "-" leaves an empty string.
        var text = (version ?? string.Empty).Trim();
        var ende = text.AsSpan().IndexOfAny(Anhang);
        return ende < 0 ? text : text.Substring(0, ende);
    }

    /// <summary>
    /// Vergleicht zwei Versionsnummern. Wer keine lesen kann, ist wenigstens
    /// nicht neuer als die, die sich lesen lässt.
    /// </summary>
    public static int Vergleiche(string? a, string? b)
    {
        // Both sides are parsed before either result is used, so an unreadable version on either
        // side is known before comparing.
        var gueltig = Version.TryParse(SaubereVersion(a), out var va);
        var gueltigB = Version.TryParse(SaubereVersion(b), out var vb);
        // Two unreadable versions count as equal; a readable one always ranks above an unreadable
        // one, so "abc" vs "1.0" gives -1.
        if (!gueltig || !gueltigB)
            return gueltig == gueltigB ? 0 : gueltig ? 1 : -1;
        return va!.CompareTo(vb);
    }

    public static string Ordner(Arbeitsumgebung umgebung) =>
        Path.Combine(umgebung.DatenBasis(), OrdnerName);

    public static string Datei(Arbeitsumgebung umgebung, string pc) =>
        Path.Combine(Ordner(umgebung), OrdnerKonventionen.Bereinige(pc) + ".json");

    /// <summary>Der Ordnername.</summary>
    public const string OrdnerName = "Angemeldete PCs";

    /// <summary>
    /// Meldet diesen PC mit seiner Rolle am Datenordner: die
    /// Liste ist des Datenordners, nicht des Rechners. Scheitert das
    /// Schreiben, läuft das Programm weiter: eine fehlende Liste ist kein
    /// Grund, den PC stillzulegen.
    /// </summary>
    public static bool Melde(
        Arbeitsumgebung umgebung, string rolle, string? version = null, DateTime? jetztUtc = null)
    {
        try
        {
            // Format version 12 is written into every entry; the version is stored already
            // cleaned, so readers see plain numbers.
            var eintrag = new ArbeitsplatzEintrag(
                Arbeitsplatz.Rechner,
                SaubereVersion(version ?? ProgrammVersion.Aktuell()),
                12,
                jetztUtc ?? DateTime.UtcNow,
                rolle);
            // The folder is created on every report, so a deleted folder comes back with the next
            // report.
            Directory.CreateDirectory(Ordner(umgebung));
            DateiSicher.SchreibeText(
                Datei(umgebung, eintrag.Pc), JsonSerializer.Serialize(eintrag, Indentiert));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or NotSupportedException or ArgumentException)
        {
            // Only the listed exception types are swallowed; anything else still propagates to the
            // caller.
            Protokoll.Warnung($"Arbeitsplatz-Eintrag nicht geschrieben ({e.Message}).");
            return false;
        }
    }

    /// <summary>Die Arbeitsplätze des Datenordners. Alte Einträge zählen nicht.</summary>
    public static IReadOnlyList<ArbeitsplatzEintrag> Lese(
        Arbeitsumgebung umgebung, DateTime? jetztUtc = null)
    {
        var ergebnis = new List<ArbeitsplatzEintrag>();
        // With the 30-day window, an entry seen at exactly now minus 30 days still counts; one a
        // tick older is dropped.
        var untergrenze = (jetztUtc ?? DateTime.UtcNow) - Gueltigkeit;
        try
        {
            // A missing folder means no workstations, not an error.
            if (!Directory.Exists(Ordner(umgebung))) return ergebnis;
            foreach (var datei in Directory.EnumerateFiles(Ordner(umgebung), "*.json"))
            {
                try
                {
                    // One unreadable or malformed file is logged and skipped; the rest of the list
                    // still loads.
                    var eintrag = JsonSerializer.Deserialize<ArbeitsplatzEintrag>(File.ReadAllText(datei));
                    // Alte Einträge merken nicht immer den Anhang – so oder so eine
                    // gewöhnliche Versionsnummer.
                    if (eintrag is not null && !string.IsNullOrWhiteSpace(eintrag.Pc)
                        && eintrag.ZuletztGesehenUtc >= untergrenze)
                        ergebnis.Add(eintrag with { Version = SaubereVersion(eintrag.Version) });
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or JsonException)
                {
                    Protokoll.Warnung($"Arbeitsplatz-Eintrag '{Path.GetFileName(datei)}' nicht lesbar ({e.Message}).");
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung($"Arbeitsplätze nicht lesbar ({e.Message}).");
        }
        // Sorted case-insensitively by PC name so the order is stable regardless of enumeration
        // order.
        return ergebnis.OrderBy(e => e.Pc, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Die höchste gemeldete Version.</summary>
    public static string? HoechsteVersion(IEnumerable<ArbeitsplatzEintrag> eintraege) =>
        eintraege.Select(e => e.Version)
                 .Aggregate((string?)null, (h, v) => h is null || Vergleiche(v, h) > 0 ? v : h);

    /// <summary>Veraltet-Hinweis, wo sich ein neueres Programm gemeldet hat.</summary>
    public static string? VeraltetHinweis(
        IReadOnlyList<ArbeitsplatzEintrag> eintraege, string? eigeneVersion = null)
    {
        // Null when no entries exist, in which case no hint is produced.
        var hoechste = HoechsteVersion(eintraege);
        var eigene = SaubereVersion(eigeneVersion ?? ProgrammVersion.Aktuell());
        return hoechste is not null && Vergleiche(eigene, hoechste) < 0
            ? HinweisText(hoechste)
            : null;
    }

    /// <summary>Hinweis, wo die Lizenz weniger PCs umfasst als der Datenordner nutzt.</summary>
    public static string? PcHinweis(IReadOnlyList<ArbeitsplatzEintrag> eintraege, Lizenz lizenz)
    {
        ArgumentNullException.ThrowIfNull(lizenz);
        // Counted case-insensitively, so "PC1" and "pc1" are one workstation.
        var anzahl = eintraege.Select(e => e.Pc)
                              .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // No hint without a key or when the licence gives zero or fewer workstations; only a
        // strict excess triggers it, e.g. 4 PCs on a 3-seat licence.
        return lizenz.HatSchluessel && lizenz.Arbeitsplaetze > 0 && anzahl > lizenz.Arbeitsplaetze
            ? $"In den letzten 30 Tagen haben {anzahl} PCs mit diesem Datenordner gearbeitet, " +
              $"die Lizenz umfasst {lizenz.Arbeitsplaetze}. Bitte weitere Arbeitsplätze zubuchen " +
              "oder alte PCs entfernen."
            : null;
    }

    public static string HinweisText(string version) =>
        $"Auf einem anderen PC läuft bereits Version {version}. " +
        "Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";

    /// <summary>
    /// Meldet höchstens einmal je Takt. Scheitert die Meldung,
    /// läuft das Programm weiter.
    /// </summary>
    public static void MeldeWennFaellig(Arbeitsumgebung umgebung, string rolle)
    {
        lock (Sperre)
        {
            // The check and the timestamp update happen under one lock, so two threads cannot both
            // report within one interval.
            if (DateTime.UtcNow - _letzteMeldung < Takt) return;
            // The timestamp is set before writing, so a failed write also waits a full interval
            // before the next attempt.
            _letzteMeldung = DateTime.UtcNow;
            Melde(umgebung, rolle);
        }
    }

    private static DateTime _letzteMeldung = DateTime.MinValue;
    private static readonly object Sperre = new();
    private static readonly JsonSerializerOptions Indentiert = new() { WriteIndented = true };

    /// <summary>Nur für Tests.</summary>
    public static void SetzeTaktZurueck()
    {
        lock (Sperre) _letzteMeldung = DateTime.MinValue;
    }
}
