using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreTro.Pipeline;

/// <summary>
/// Journal row for one document. Every field after Hinweis has a default, so older rows or
/// documents that lack these fields still deserialize. Halt is marked JsonIgnore, so only Haltart
/// and Haltparameter are stored, and Halt is rebuilt from them on every read.
/// </summary>
public sealed record BelegJournalEintrag(
    DateTime Zeit,
    string Profil, string Drucker, string Eingang,
    BelegStatus Status,
    string Belegname, string Kunde, decimal Brutto,
    string Datei, string Hinweis,
    // Revisionssichtbarkeit (v0.41.0: optional, Altzeilen/-Belege ohne diese Felder deserialisieren ⇒ "")
    string Vorlage = "", string Archiv = "", string Rechner = "", string Benutzer = "",
    string Pruefung = "", string Pruefsumme = "",       // v0.45.0 ZUGFeRD-Attest des Archivschritts
    int ArchivVersion = 0,
    // v0.49.0: strukturierter Haltgrund + Zahlbetrag (optional ⇒ Altbelege/-zeilen deserialisieren mit null)
    [property: System.Text.Json.Serialization.JsonConverter(typeof(HaltArtOptionalJson))] HaltArt? Haltart = null,
    HaltParameter? Haltparameter = null,
    decimal? ZuZahlen = null)
{
    /// <summary>Der strukturierte Haltgrund; ohne gesetzte <see cref="Haltart"/> wird er aus dem Hinweistext abgeleitet.</summary>
    [JsonIgnore] public HaltGrund Halt => Haltart is HaltArt art && art != default ? new HaltGrund(art, Haltparameter) : HaltGrund.AusText(Hinweis);
}
