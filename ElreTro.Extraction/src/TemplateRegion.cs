using System.Text.Json.Serialization;

namespace ElreTro.Extraction;

/// <summary>
/// Eine gelernte Region einer Vorlage: welche Rolle der Wert hat und wie er gefunden wird
/// (am Label, unter einem Anker, per Muster oder an einer festen Stelle).
/// </summary>
public sealed class TemplateRegion
{
    /// <summary>Welcher Wert der Rechnung hier steht.</summary>
    public RegionRolle Rolle { get; set; }

    /// <summary>Wie der Wert gefunden wird.</summary>
    public RegionTyp Typ { get; set; }

    /// <summary>Das Label bzw. der Anker, an dem der Wert steht.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Regulärer Ausdruck, der den Wert aus der Zeile holt; null = der Wert selbst.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Muster { get; set; }

    /// <summary>Abstand der Wertzeile zur Zeile des Labels (negativ = darüber).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ZeilenOffset { get; set; }

    /// <summary>Der wievielte Wert hinter dem Label gilt; null = der erste.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? WertIndex { get; set; }

    /// <summary>Auf welchen Zeilen des Adressblocks der Name steht (Format-Stufe 12).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NamensAufbau? NamensAufbau { get; set; }

    /// <summary>Weitere Schreibweisen des Labels.</summary>
    public List<string> AlternativeLabels { get; set; } = new();

    /// <summary>Vorläufig gelernt, noch nicht bestätigt (Format-Stufe 3).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Vorlaeufig { get; set; }

    /// <summary>Bei <see cref="RegionTyp.Stelle"/>: linke Kante der gelernten Stelle.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StelleLinks { get; set; }

    /// <summary>Bei <see cref="RegionTyp.Stelle"/>: rechte Kante der gelernten Stelle.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StelleRechts { get; set; }

    /// <summary>Bei <see cref="RegionTyp.Stelle"/>: Bezug der Stelle („Tabelle“ = unter der Positionstabelle).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StelleBezug { get; set; }

    /// <summary>Bei Bezug „Tabelle“: die wievielte Betragszeile unter der Tabelle.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? StelleZeile { get; set; }

    /// <summary>Die Seite der Stelle: 1 = erste Seite, -1 = letzte Seite.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int StelleSeiteNr { get; set; }

    /// <summary>Die Höhe (Y) der Zeile an der gelernten Stelle.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? StelleY { get; set; }
}
