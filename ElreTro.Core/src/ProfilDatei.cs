using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreTro.Core;

/// <summary>Eine Firma mit ihren Druckern – als eigene Datei im Firmenordner.</summary>
public sealed class ProfilDatei
{
    /// <summary>
    /// Enums are written in camelCase and names are read case-insensitively; changing this would
    /// make existing profile files unreadable.
    /// </summary>
    static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>Wirft bei defekter Datei – kein stilles „neues leeres Profil".</summary>
    public static ProfilDatei Lade(string pfad)
    {
        try
        {
            var json = File.ReadAllText(pfad);
            // A file containing only "null" gives an empty profile instead of null.
            return JsonSerializer.Deserialize<ProfilDatei>(json, Optionen) ?? new ProfilDatei();
        }
        catch (JsonException e)
        {
            // Only JSON errors are wrapped; a missing or locked file throws the original I/O
            // exception.
            throw new InvalidOperationException($"Profil-Datei '{pfad}' ist defekt: {e.Message}");
        }
    }

    public void Speichere(string pfad) => DateiSicher.SchreibeText(pfad, JsonSerializer.Serialize(this, Optionen));

    public string Name { get; set; } = string.Empty;
    public List<DruckerEinstellungen> Drucker { get; set; } = [];
}

/// <summary>Die Profil-Dateien im Firmenordner.</summary>
public sealed class ProfilVerwaltung
{
    readonly string? _festerOrdner;
    readonly Arbeitsumgebung? _umgebung;

    public ProfilVerwaltung(Arbeitsumgebung umgebung) => _umgebung = umgebung;

    /// <summary>Ohne Umgebung gilt der übergebene Ordner als Basisordner der Profile.</summary>
    public ProfilVerwaltung(string basisOrdner) => _festerOrdner = basisOrdner;

    /// <summary>
    /// Exactly one of the two fields is set by the constructors, so the null-forgiving access is
    /// safe only when no fixed folder was given.
    /// </summary>
    string _basisOrdner => _festerOrdner ?? _umgebung!.ProfileBasis();
    public string BasisOrdner => _basisOrdner;

    /// <summary>Neuester Schreibzeitpunkt (UTC-Ticks) aller profil.json – 0 bei leerem Ordner. Billige Änderungsprüfung.</summary>
    public long NeuesterStand()
    {
        long neuest = 0;
        if (!Directory.Exists(_basisOrdner))
            return 0;
        // Only the direct subfolders are searched, one profil.json each; a profile file deleted
        // while the loop runs is skipped through the IOException catch.
        foreach (var ordner in Directory.GetDirectories(_basisOrdner))
        {
            var datei = Path.Combine(ordner, "profil.json");
            if (File.Exists(datei))
                try
                {
                    var zeit = File.GetLastWriteTimeUtc(datei).Ticks;
                    if (zeit > neuest)
                        neuest = zeit;
                }
                catch (IOException)
                { }
        }
        return neuest;
    }

    public List<ProfilDatei> LadeAlle()
    {
        var ergebnis = new List<ProfilDatei>();
        if (!Directory.Exists(_basisOrdner))
            return ergebnis;
        // The sorted order makes "first company" in Pruefe deterministic.
        foreach (var ordner in Directory.GetDirectories(_basisOrdner).OrderBy(o => o, StringComparer.OrdinalIgnoreCase))
        {
            var datei = Path.Combine(ordner, "profil.json");
            if (File.Exists(datei))
                ergebnis.Add(ProfilDatei.Lade(datei));
        }
        return ergebnis;
    }

    /// <summary>Alle Drucker aller Firmen, jeweils mit ihrer Firma.</summary>
    public List<(ProfilDatei Firma, DruckerEinstellungen Drucker)> LadeAlleDrucker()
    {
        var ergebnis = new List<(ProfilDatei, DruckerEinstellungen)>();
        foreach (var firma in LadeAlle())
            foreach (var drucker in firma.Drucker)
                ergebnis.Add((firma, drucker));
        return ergebnis;
    }

    /// <summary>
    /// Two company names that clean up to the same folder name share one file and overwrite each
    /// other.
    /// </summary>
    public string DateiFuer(string profilName)
        => Path.Combine(_basisOrdner, OrdnerKonventionen.Bereinige(profilName), "profil.json");

    /// <summary>Name ist Pflicht (der Ordner wird aus ihm gebildet).</summary>
    public void Speichere(ProfilDatei profil)
    {
        if (string.IsNullOrWhiteSpace(profil.Name))
            throw new InvalidOperationException("Eine Firma braucht einen Namen.");
        profil.Speichere(DateiFuer(profil.Name));
    }

    /// <summary>
    /// Prüft alle Profile quer über die Firmen: fehlende oder doppelte Druckernamen, ungültige oder doppelte Ports
    /// und aktive Drucker ohne Ziel. Liefert Problembeschreibungen, leer = alles in Ordnung.
    /// </summary>
    public List<string> Pruefe()
    {
        var probleme = new List<string>();
        var druckerNamen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // name → firma
        var ports = new Dictionary<int, string>();                                            // port → zuerst belegende Firma
        foreach (var firma in LadeAlle())
            foreach (var drucker in firma.Drucker)
            {
                // A printer without a name is not checked further, so its port is neither checked
                // nor reserved.
                if (string.IsNullOrWhiteSpace(drucker.Name))
                {
                    probleme.Add($"Firma '{firma.Name}': Ein Drucker hat keinen Namen.");
                    continue;
                }
                // The first company seen keeps the name; each further duplicate is reported
                // against that company.
                if (druckerNamen.TryGetValue(drucker.Name, out var vorher))
                    probleme.Add($"Der Druckername '{drucker.Name}' kommt bei den Firmen '{firma.Name}' und '{vorher}' vor – Drucker brauchen auf diesem PC eindeutige Namen.");
                else
                    druckerNamen[drucker.Name] = firma.Name;
                // An invalid port is not entered in the dictionary, so it never triggers a
                // duplicate message as well.
                if (drucker.Port is < 1 or > 65535)
                    probleme.Add($"Drucker '{drucker.Name}': Ungueltiger Port {drucker.Port} (1-65535).");
                else if (ports.TryGetValue(drucker.Port, out var belegt))
                    probleme.Add($"Port {drucker.Port} von Drucker '{drucker.Name}' (Firma '{firma.Name}') ist schon von Firma '{belegt}' belegt – jeder Drucker braucht einen eigenen Port.");
                else
                    ports[drucker.Port] = firma.Name;
                // Ein aktiver Drucker ohne jedes Ziel würde Belege spurlos verschlucken.
                if (drucker.Aktiv && !HatZiel(drucker))
                    probleme.Add($"Drucker '{drucker.Name}' (Firma '{firma.Name}'): Kein aktives Ziel - Rechnungsordner, Archiv oder Mail einschalten. Ein Beleg darf nie spurlos verschwinden.");
            }
        return probleme;
    }

    /// <summary>Hat der Drucker mindestens ein Ziel: Ausgabeordner, Archiv oder eingeschaltete Mail?</summary>
    public static bool HatZiel(DruckerEinstellungen drucker)
        => !string.IsNullOrWhiteSpace(drucker.Ausgabeordner?.Pfad)
           || !string.IsNullOrWhiteSpace(drucker.Archiv?.Pfad)
           || (drucker.Mail?.Aktiv ?? false);

    /// <summary>Der kleinste freie Port ab <paramref name="ab"/> (Vorgabe 9610).</summary>
    public int FreierPort(int ab = 9610)
    {
        // Ports of every company count, including inactive printers and invalid values.
        var belegt = LadeAlleDrucker().Select(d => d.Drucker.Port).ToHashSet();
        var port = ab;
        // The search counts up from ab without an upper limit, so with a high ab it can go past
        // 65535.
        while (belegt.Contains(port))
            port++;
        return port;
    }
}
