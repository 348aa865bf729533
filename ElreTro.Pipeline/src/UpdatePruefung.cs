using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Einstellungen der Update-Suche.
/// </summary>
public sealed class UpdateEinstellungen
{
    /// <summary>Schaltet die Suche ein oder aus.</summary>
    public bool Aktiv { get; set; } = true;

    /// <summary>Basisadresse des Update-Verzeichnisses.</summary>
    public string? Adresse { get; set; }

    /// <summary>
    /// Kanal der Update-Suche; <c>test</c> kennzeichnet die Testgruppe.
    /// </summary>
    public string Kanal { get; set; } = "alle";

    /// <summary>Ob der Kanal die Testgruppe ist.</summary>
    public bool IstTestgruppe => string.Equals(Kanal, "test", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Stand am Update-Ort – Version, Datei, SHA-256-Prüfsumme, Erstelldatum und Größe.
/// </summary>
public sealed record OnlineStand(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("datei")] string Datei,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("erstellt")] DateOnly? Erstellt = null,
    [property: JsonPropertyName("groesse")] long? Groesse = null);
