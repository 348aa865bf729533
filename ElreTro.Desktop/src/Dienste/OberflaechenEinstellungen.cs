using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ElreTro.Core;

namespace ElreTro.Desktop.Dienste;

/// <summary>
///     Wo ein Arbeitsfenster steht und wie groß es ist – die Rahmenmaße des Bildschirms.
/// </summary>
public sealed class FensterPlatz
{
    public int X { get; set; }
    public int Y { get; set; }
    public double Breite { get; set; }
    public double Hoehe { get; set; }

    /// <summary>Zustand am Schluss: Normal, Maximized oder FullScreen.</summary>
    public string Zustand { get; set; } = "Normal";
}

/// <summary>
///     Was die Oberfläche sich merkt – getrennt von den fachlichen Einstellungen.
/// </summary>
public sealed class OberflaechenEinstellungen
{
    public bool AutostartEingerichtet { get; set; }
    public bool PrueffensterAutomatisch { get; set; } = true;
    public bool PrueffensterMiniaturen { get; set; } = true;
    public bool PrueffensterSeitenbreite { get; set; }
    public bool PrueffensterZweiSeiten { get; set; }
    public bool FertigKarteZeigen { get; set; } = true;
    public string? UpdateHinweisVersion { get; set; }
    public DateTime? UpdateHinweisZuletzt { get; set; }
    /// <summary>Das erzwungene Design: Hell, Dunkel oder nichts (wie der Rechner).</summary>
    public string? Design { get; set; }

    /// <summary>Gemerkte Arbeitsfenster nach Schlüssel.</summary>
    public Dictionary<string, FensterPlatz> Fenster { get; set; } = new();

    public static OberflaechenEinstellungen Lade(Arbeitsumgebung umgebung)
    {
        try
        {
            var datei = umgebung.OberflaechenDatei();
            // An empty or "null" file yields defaults instead of null.
            return File.Exists(datei)
                ? JsonSerializer.Deserialize<OberflaechenEinstellungen>(File.ReadAllText(datei)) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Nicht lesbar heißt „noch nichts gesetzt" – aber eine kaputte Datei soll man finden.
            Protokoll.Warnung($"Einstellungen der Oberfläche nicht lesbar: {ex.Message}");
            return new();
        }
    }

    public void Speichere(Arbeitsumgebung umgebung)
    {
        try
        {
            var datei = umgebung.OberflaechenDatei();
            // The folder may not exist yet on first save; the file path always has a directory
            // part here.
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            // The whole object is written, so every caller must load, change and save to avoid
            // dropping other fields.
            File.WriteAllText(datei, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nicht gespeichert heißt beim nächsten Start die Voreinstellungen – fällt sonst niemandem auf.
            Protokoll.Warnung($"Einstellungen der Oberfläche nicht gespeichert: {ex.Message}");
        }
    }
}
