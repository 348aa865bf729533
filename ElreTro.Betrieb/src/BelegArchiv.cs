namespace ElreTro.Betrieb;

/// <summary>
/// Ein Eintrag des Beleg-Archivs: ein verarbeiteter Druckjob mit Drucker, Datei,
/// Ziel- und Quell-PDF, Fehlertext und Ergebnis.
/// </summary>
public sealed class BelegEintrag
{
    public DateTime Zeitstempel { get; init; }
    public bool Erfolgreich { get; init; }

    /// <summary>Für den Beleg liegt ein Anlern-Vorschlag vor.</summary>
    public bool AnlernVorschlagVorhanden { get; init; }

    /// <summary>Der Beleg wartet auf eine Prüfung.</summary>
    public bool WartetAufPruefung { get; init; }

    public string DruckerName { get; init; } = "";
    public string DateiName { get; init; } = "";
    public string ZielPdf { get; init; } = "";
    public string Fehler { get; init; } = "";
    public string QuellPdf { get; init; } = "";
}

/// <summary>
/// Der Betriebszustand: ob verarbeitet wird, eine Meldung dazu und die Drucker.
/// </summary>
public sealed class BetriebsZustand
{
    public bool Laufend { get; init; }
    public int DruckerAnzahl { get; init; }
    public string Meldung { get; init; } = "";
    public IReadOnlyList<DruckerStatus> Drucker { get; init; } = Array.Empty<DruckerStatus>();
}

/// <summary>
/// Eine Zeile der Drucker-Aufzählung: Port, Druckername, Profilname, eine Warnung und
/// ob der Listener aktiv ist.
/// </summary>
public sealed class DruckerStatus
{
    public int Port { get; init; }
    public bool ListenerAktiv { get; init; }
    public string DruckerName { get; init; } = "";
    public string ProfilName { get; init; } = "";

    /// <summary>Nicht leer, wenn zum Drucker eine Warnung vorliegt.</summary>
    public string Warnung { get; init; } = "";
}
