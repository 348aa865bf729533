using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ElreTro.Extraction;

/// <summary>
/// Hält die aufbereitete Form einer einzelnen Tabelle bereit: Kopf- und Endelabel,
/// Folgeseiten, Ränder, Musterposition und Spalten, dazu Zahlformat und Preisart,
/// soweit diese von der Vorlage ohne Anpassung abweichen.
/// <see cref="Aus"/> liest die Fassung aus einer Vorlage, <see cref="Setze"/> schreibt
/// sie an eine Vorlage zurück.
/// </summary>
public sealed record TabellenFassung
{
    public string? TabellenKopfLabel { get; init; }
    public bool KopfIstPositionsPraefix { get; init; }
    public string? TabellenEndeLabel { get; init; }
    public TabellenEndeArt? TabellenEnde { get; init; }
    public int? TabellenEndeZeilen { get; init; }
    public FolgeseitenArt? Folgeseiten { get; init; }
    public string? SeitenEndeLabel { get; init; }
    public string? FolgeAnfangLabel { get; init; }
    public double? FusszeileOben { get; init; }
    public Musterposition? Musterposition { get; init; }
    public List<SpaltenBand> Spalten { get; init; } = new();
    public string? Zahlformat { get; init; }
    public string? Preise { get; init; }

    /// <summary>
    /// Liest die Fassung aus der Vorlage. Zahlformat und Preise werden nur übernommen,
    /// wenn sie von <paramref name="ohne"/> abweichen.
    /// </summary>
    public static TabellenFassung Aus(RechnungTemplate vorlage, RechnungTemplate ohne)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        ArgumentNullException.ThrowIfNull(ohne);
        // Zahlformat and Preise have three states: null means the template matches "ohne", an
        // empty string means the template has no value where "ohne" has one, and any other string
        // is the differing value. For example, PreiseBrutto null against true in "ohne" gives "".
        return new TabellenFassung
        {
            TabellenKopfLabel = vorlage.TabellenKopfLabel,
            KopfIstPositionsPraefix = vorlage.KopfIstPositionsPraefix,
            TabellenEndeLabel = vorlage.TabellenEndeLabel,
            TabellenEnde = vorlage.TabellenEnde,
            TabellenEndeZeilen = vorlage.TabellenEndeZeilen,
            Folgeseiten = vorlage.Folgeseiten,
            SeitenEndeLabel = vorlage.SeitenEndeLabel,
            FolgeAnfangLabel = vorlage.FolgeAnfangLabel,
            FusszeileOben = vorlage.FusszeileOben,
            Musterposition = Kopie(vorlage.Musterposition),
            Spalten = vorlage.Spalten.Select(s => s.Kopie()).ToList(),
            Zahlformat = vorlage.Zahlformat != ohne.Zahlformat
                ? vorlage.Zahlformat ?? string.Empty
                : null,
            Preise = vorlage.PreiseBrutto != ohne.PreiseBrutto
                ? vorlage.PreiseBrutto switch { true => Brutto, false => Netto, _ => string.Empty }
                : null,
        };
    }

    /// <summary>
    /// Schreibt die Fassung an die Vorlage an. Zahlformat und Preise bleiben unverändert,
    /// wenn sie nicht gesetzt sind; ein leerer Wert setzt sie an der Vorlage zurück.
    /// </summary>
    public void Setze(RechnungTemplate vorlage)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        vorlage.TabellenKopfLabel = TabellenKopfLabel;
        vorlage.KopfIstPositionsPraefix = KopfIstPositionsPraefix;
        vorlage.TabellenEndeLabel = TabellenEndeLabel;
        vorlage.TabellenEnde = TabellenEnde;
        vorlage.TabellenEndeZeilen = TabellenEndeZeilen;
        vorlage.Folgeseiten = Folgeseiten;
        vorlage.SeitenEndeLabel = SeitenEndeLabel;
        vorlage.FolgeAnfangLabel = FolgeAnfangLabel;
        vorlage.FusszeileOben = FusszeileOben;
        vorlage.Musterposition = Kopie(Musterposition);
        // Each column band is copied, so later changes to this record's list do not alter the
        // template.
        vorlage.Spalten = [.. Spalten.Select(s => s.Kopie())];
        if (Zahlformat is not null)
        {
            // The empty string written by Aus resets the template to null, so Aus followed by
            // Setze restores the original value.
            vorlage.Zahlformat = Zahlformat.Length == 0 ? null : Zahlformat;
        }
        if (Preise is not null)
        {
            // Any non-empty word other than "brutto" sets false, so "netto" and unknown words both
            // count as net.
            vorlage.PreiseBrutto = Preise.Length == 0 ? null : Preise == Brutto;
        }
    }

    /// <summary>
    /// "brutto"/"netto" als Protokollwort (<see cref="Preise"/>) statt eines bool:
    /// null heißt „nicht übernehmen“, ein leeres Wort „zurücksetzen“.
    /// </summary>
    public const string Brutto = "brutto";
    /// <inheritdoc cref="Brutto"/>
    public const string Netto = "netto";

    /// <summary>
    /// Kurzbeschreibung der Fassung für die Anzeige.
    /// </summary>
    [JsonIgnore]
    public string Beschreibung
    {
        get
        {
            // A set sample position takes precedence over any header or end labels in the
            // description.
            if (Musterposition is not null)
            {
                return "Positionen nach der umrahmten Position lesen";
            }
            // A blank template is filled only to reuse the label formatting of TabellenAnpassung.
            // Zahlformat and Preise left unset do not affect the text.
            var vorlage = new RechnungTemplate();
            Setze(vorlage);
            return !string.IsNullOrWhiteSpace(TabellenKopfLabel)
                ? $"Tabelle so lesen wie gezeigt (von {TabellenAnpassung.KopfText(vorlage)} bis {TabellenAnpassung.EndeText(vorlage)})"
                : "Tabelle so lesen wie gezeigt";
        }
    }

    /// <summary>
    /// The JSON round trip gives a deep copy, so the fassung and the template never share one
    /// Musterposition instance and an edit on one side cannot reach the other.
    /// </summary>
    private static Musterposition? Kopie(Musterposition? muster) => muster is null
        ? null
        : System.Text.Json.JsonSerializer.Deserialize<Musterposition>(
            System.Text.Json.JsonSerializer.Serialize(muster));
}
