using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Grenzlogik des Artikelbereichs über mehrere Seiten: wo die Tabelle endet (am Label oder
/// nach einer Zeilenzahl) und wie Folgeseiten behandelt werden. Standardwerte werden in der
/// Vorlage als <see langword="null"/> gespeichert.
/// </summary>
public sealed record TabellenBereichsRegel(
    TabellenEndeArt Ende,
    int? Zeilen,
    FolgeseitenArt Folgeseiten)
{
    /// <summary>
    /// The standard rule is end at the label with automatic following pages; Setze stores exactly
    /// this as all nulls.
    /// </summary>
    public static TabellenBereichsRegel Standard { get; } = new(
        TabellenEndeArt.Label,
        null,
        FolgeseitenArt.Automatisch);

    /// <summary>
    /// A null in the template becomes the first enum value by GetValueOrDefault, assumed to be the
    /// standard; the row count is read only for NachZeilen.
    /// </summary>
    public static TabellenBereichsRegel Aus(RechnungTemplate vorlage)
        => new(
            vorlage.TabellenEnde.GetValueOrDefault(),
            vorlage.TabellenEnde.GetValueOrDefault() == TabellenEndeArt.NachZeilen
                ? vorlage.TabellenEndeZeilen
                : null,
            vorlage.Folgeseiten.GetValueOrDefault());

    public void Setze(RechnungTemplate vorlage)
    {
        // Standard values are written as null so templates saved with defaults stay equal to those
        // never set; a stored row count is dropped unless the end type is NachZeilen.
        vorlage.TabellenEnde = Ende == TabellenEndeArt.Label ? null : Ende;
        vorlage.TabellenEndeZeilen = Ende == TabellenEndeArt.NachZeilen ? Zeilen : null;
        vorlage.Folgeseiten = Folgeseiten == FolgeseitenArt.Automatisch ? null : Folgeseiten;
    }
}
