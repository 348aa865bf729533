namespace ElreTro.Pipeline;

/// <summary>Eine zu archivierende Datei: Rolle, bereitliegender Quellpfad
/// und optionaler Speichername.</summary>
public sealed record ArchivQuelle(string Rolle, string Pfad, string? Name = null);

/// <summary>Auftrag zum Einsortieren eines Vorgangs ins Archiv: der fertige <see cref="ArchivEintrag"/>
/// und die in den Batch mitzunehmenden Quelldateien.</summary>
public sealed record ArchivAuftrag(ArchivEintrag Eckdaten, IReadOnlyList<ArchivQuelle> Quellen);
