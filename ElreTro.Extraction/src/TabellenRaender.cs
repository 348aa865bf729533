using System;
using System.Collections.Generic;

namespace ElreTro.Extraction;

/// <summary>
/// Hält die Ränder einer einzelnen Tabelle bereit: das Label vor dem Seitenende, das
/// Label, nach dem die Tabelle auf Folgeseiten beginnt, und die Oberkante der Fußzeile.
/// </summary>
public sealed record TabellenRaender(
    string? SeitenEnde, string? FolgeAnfang, double? FusszeileOben)
{
    public static TabellenRaender Keine { get; } = new(null, null, null);

    /// <summary>
    /// True only when all three edges are unset. An empty label cannot make it false when the
    /// record comes from Aus.
    /// </summary>
    public bool Leer => SeitenEnde is null && FolgeAnfang is null && FusszeileOben is null;

    /// <summary>
    /// Labels are normalised on reading, so a whitespace-only label in the template counts as unset
    /// and Leer is true.
    /// </summary>
    public static TabellenRaender Aus(RechnungTemplate vorlage) => new(
        Text(vorlage.SeitenEndeLabel), Text(vorlage.FolgeAnfangLabel), vorlage.FusszeileOben);

    public void Setze(RechnungTemplate vorlage)
    {
        // Labels are normalised again on writing, so records built directly with padded or blank
        // labels store the same values as ones read by Aus.
        vorlage.SeitenEndeLabel = Text(SeitenEnde);
        vorlage.FolgeAnfangLabel = Text(FolgeAnfang);
        vorlage.FusszeileOben = FusszeileOben;
    }

    /// <summary>
    /// Ein leeres oder nur aus Leerzeichen bestehendes Label gilt als nicht gesetzt;
    /// sonst wird es ohne umgebende Leerzeichen übernommen.
    /// </summary>
    private static string? Text(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Die gesetzten Ränder in der Sprache des Anpassungsdialogs.
    /// </summary>
    public IReadOnlyList<string> Texte
    {
        get
        {
            var texte = new List<string>();
            if (SeitenEnde is not null)
            {
                texte.Add("Ende auf jeder Seite vor „" + SeitenEnde + "“");
            }
            if (FolgeAnfang is not null)
            {
                texte.Add("Anfang auf Folgeseiten nach „" + FolgeAnfang + "“");
            }
            if (FusszeileOben is not null)
            {
                // Only the presence of a footer edge is reported. Its position is not shown.
                texte.Add("Fußzeile auf allen Seiten nie lesen");
            }
            return texte;
        }
    }
}

/// <summary>
/// Eine Kante einer Tabelle: ihre <see cref="Art"/>, die <see cref="Seite"/>, auf der
/// sie liegt, und ihre Lage <see cref="Y"/> auf dieser Seite.
/// </summary>
public sealed record SeitenKante(SeitenKantenArt Art, int Seite, double Y);

/// <summary>
/// Der Rahmen um eine erkannte Tabelle, von der Kopfseite bis zur Endeseite, mit den
/// Spaltenbändern der Tabelle.
/// </summary>
public sealed record TabellenRahmen(
    int KopfSeite, double Oben, int EndeSeite, double Unten, List<SpaltenBand> Spalten)
{
    /// <summary>
    /// Der Rahmen als einzeiliges JSON.
    /// </summary>
    public string AlsJson() =>
        System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>Liest den Rahmen aus JSON; bei leerem oder ungültigem Text null.</summary>
    public static TabellenRahmen? AusJson(string json)
    {
        // Empty or whitespace-only input returns null before the serializer runs, because the
        // serializer would throw on it.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // A JSON literal null also deserializes to null, so callers must handle null even for
            // non-empty input.
            return System.Text.Json.JsonSerializer.Deserialize<TabellenRahmen>(json, Json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// WriteIndented stays off so AlsJson always yields a single line.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
    };
}
