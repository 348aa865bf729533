/*
 * Defines the immutable record for one entry of the archive log and the records for its attached
 * files; entries are built with object initializers, and any text property left unset is an empty
 * string rather than null.
 */
namespace ElreTro.Pipeline;

/// <summary>Eine Datei eines Archiveintrags.</summary>
public sealed record ArchivDatei(string Rolle, string Name, string Pruefsumme, long Groesse);

/// <summary>Ein Eintrag des Archiv-Protokolls — ein archivierter Vorgang.</summary>
public sealed record ArchivEintrag
{
    /// <summary>
    /// Defaults to 1 when an initializer omits it.
    /// </summary>
    public int Format { get; init; } = 1;
    public int Nr { get; init; }
    public string Vorgaenger { get; init; } = "";
    public ArchivArt Art { get; init; }
    public DateTimeOffset Zeit { get; init; }
    public DateTimeOffset Archiviert { get; init; }
    public string Firma { get; init; } = "";
    public string Belegart { get; init; } = "";
    public string Beleg { get; init; } = "";
    public string Nummer { get; init; } = "";
    public DateTime? Belegdatum { get; init; }
    public string Kunde { get; init; } = "";
    public decimal Brutto { get; init; }
    public string Zielformat { get; init; } = "";
    public string Pruefung { get; init; } = "";
    public string Rechner { get; init; } = "";
    public string Benutzer { get; init; } = "";
    public string Drucker { get; init; } = "";
    /// <summary>
    /// Nullable, so an entry can leave this open instead of reporting false.
    /// </summary>
    public bool? MailVorbereitet { get; init; }
    public int Version { get; init; }
    public string XmlPruefsumme { get; init; } = "";
    public string Herkunft { get; init; } = "";
    public string Vermerk { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so readers can enumerate it without a null check unless an
    /// initializer explicitly sets null.
    /// </summary>
    public IReadOnlyList<ArchivDatei> Dateien { get; init; } = Array.Empty<ArchivDatei>();
}
