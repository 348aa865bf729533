using System.Text.Json.Serialization;

namespace ElreTro.Extraction;

/// <summary>
/// Eine gelernte Druckspalte der Positionstabelle: Name, linke und rechte Kante (Von/Bis),
/// dazu optional Typ, Titel und Steuersatz der Spalte.
/// </summary>
public sealed class SpaltenBand
{
    /// <summary>Der Name der Spalte (<c>Pos</c>, <c>Gesamt</c>, <c>BetragUst#2</c> …).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Linke Kante der Spalte.</summary>
    public double Von { get; set; }

    /// <summary>Rechte Kante der Spalte.</summary>
    public double Bis { get; set; }

    /// <summary>Der Typ der Spalte, wenn er vom Namen abweicht.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Typ { get; set; }

    /// <summary>Der gedruckte Spaltentitel.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Titel { get; set; }

    /// <summary>Der Steuersatz der Beträge dieser Spalte (Spalten „Betrag (USt x %)“).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? Steuersatz { get; set; }

    /// <summary>Die Rolle der Spalte, abgeleitet aus dem Typ oder ersatzweise aus dem Namen.</summary>
    [JsonIgnore]
    public string Rolle => SpaltenTyp.Basis(Typ ?? Name);

    /// <summary>Eine Kopie des Bands.</summary>
    public SpaltenBand Kopie() => (SpaltenBand)MemberwiseClone();
}
