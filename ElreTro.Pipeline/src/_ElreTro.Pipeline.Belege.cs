/*
 * Holds the process-documentation details of one generation run, which Aus fills from the company
 * profile, its master data and a given program version.
 */
namespace ElreTro.Pipeline;

/// <summary>
/// Verfahrensdokumentations-Angaben eines Erzeugungslaufs (§146 AO, GoBD): wer erzeugt, womit, wann.
/// </summary>
public sealed record VerfahrensdokuAngaben
{
    public string Firma { get; init; } = string.Empty;
    public string Programmversion { get; init; } = string.Empty;
    public string Rechner { get; init; } = string.Empty;
    /// <summary>
    /// One tuple per profile printer: name, readable format label, and trimmed output and archive
    /// paths, empty where a folder or path is missing.
    /// </summary>
    public IReadOnlyList<(string Name, string Format, string AusgabePfad, string ArchivPfad)> Drucker { get; init; } = Array.Empty<(string, string, string, string)>();

    public bool MitOriginaldruck { get; init; } = true;

    /// <summary>Aufbewahrungsfrist in Jahren.</summary>
    public int AufbewahrungJahre { get; init; } = 8;

    public DateOnly Stand { get; init; } = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Angaben aus Profil und Programmwerten.</summary>
    public static VerfahrensdokuAngaben Aus(Core.ProfilDatei firma, Core.Stammdaten stammdaten, string programmversion)
        => new()
        {
            Firma = string.IsNullOrWhiteSpace(stammdaten?.AbsenderName) ? firma.Name : stammdaten.AbsenderName.Trim(),
            Programmversion = programmversion,
            Rechner = Core.Arbeitsplatz.Rechner,
            MitOriginaldruck = stammdaten?.BelegarchivMitOriginaldruck ?? true,
            Drucker = firma.Drucker.Select(d => (
                d.Name, FormatText(d.Zielformat),
                d.Ausgabeordner?.Pfad?.Trim() ?? string.Empty,
                d.Archiv?.Pfad?.Trim() ?? string.Empty)).ToList(),
        };

    /// <summary>
    /// Every format other than the two XRechnung variants falls to the ZUGFeRD label.
    /// </summary>
    private static string FormatText(Core.ZugferdFormat f) => f switch
    {
        Core.ZugferdFormat.XRechnungCii => "XRechnung (CII)",
        Core.ZugferdFormat.XRechnungUbl => "XRechnung (UBL)",
        _ => "ZUGFeRD (EN 16931)",
    };
}
