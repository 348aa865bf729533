using System.Text.Json;
using ElreTro.Core;

namespace ElreTro.Betrieb;

/// <summary>
/// Liest und schreibt die Eigenfirmen-Stammdaten-JSON.
/// </summary>
public sealed class StammdatenDienst
{
    /// <summary>
    /// Case-insensitive names let the loader accept files whose property casing differs. Indented
    /// output keeps the file readable for manual edits.
    /// </summary>
    private static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Lädt Stammdaten. Fehlende Datei → leere Defaults (kein Fehler).</summary>
    public static Stammdaten Lade(string pfad)
    {
        // A missing file is the normal first-run state, so the loader returns defaults instead of
        // failing.
        if (!File.Exists(pfad))
        {
            return new Stammdaten();
        }

        var text = File.ReadAllText(pfad);
        // A file holding the JSON literal null deserializes to null and falls back to defaults.
        // Malformed JSON still throws.
        return JsonSerializer.Deserialize<Stammdaten>(text, Optionen) ?? new Stammdaten();
    }

    /// <summary>Schreibt Stammdaten über DateiSicher.</summary>
    public static void Speichere(string pfad, Stammdaten stammdaten)
    {
        var text = JsonSerializer.Serialize(stammdaten, Optionen);
        // Writing goes through DateiSicher rather than File.WriteAllText, with the same options as
        // loading.
        DateiSicher.SchreibeText(pfad, text);
    }

    /// <summary>Delegiert an den Core-Validator.</summary>
    public static IReadOnlyList<string> Validiere(Stammdaten stammdaten)
        => StammdatenValidator.Validate(stammdaten);
}
