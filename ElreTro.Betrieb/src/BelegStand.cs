namespace ElreTro.Betrieb;

/// <summary>
/// Ein Eintrag eines Stands: Schlüssel und Inhalt, dazu ein Anzeigetext, die erzeugten
/// Kennungen und die Kennungen, auf die der Eintrag verweist.
/// </summary>
public sealed record StandEintrag(
    string Schluessel,
    string Inhalt)
{
    /// <summary>Der Anzeigetext des Eintrags.</summary>
    public string Text { get; init; } = "";

    public IReadOnlyList<string> Erzeugt { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Verweist { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Ein Stand: die Einträge in ihrer Reihenfolge.
/// </summary>
public sealed record BelegStand(IReadOnlyList<StandEintrag> Eintraege)
{
    /// <summary>
    /// A shared instance for the state with no entries; a difference against it contains every key
    /// of the other state.
    /// </summary>
    public static BelegStand Leer { get; } = new([]);

    /// <summary>
    /// If a key appears more than once, only its first entry is found and later ones are ignored.
    /// </summary>
    public StandEintrag? Finde(string schluessel) => Eintraege.FirstOrDefault(e => e.Schluessel == schluessel);
}

/// <summary>
/// Der Unterschied zwischen zwei Ständen: die Schlüssel, deren Inhalt sich geändert hat,
/// samt Vorher- und Nachher-Stand. Dient zum Zurücknehmen und Wiederholen einer Änderung.
/// </summary>
public sealed class BelegUnterschied
{
    private readonly BelegStand _vorher;
    private readonly BelegStand _nachher;

    private BelegUnterschied(BelegStand vorher, BelegStand nachher,
        IReadOnlyList<string> schluessel)
    {
        _vorher = vorher;
        _nachher = nachher;
        Schluessel = schluessel;
    }

    /// <summary>
    /// Die Schlüssel, deren Inhalt sich zwischen Vorher und Nachher unterscheidet —
    /// auch hinzugekommene und entfernte Einträge.
    /// </summary>
    public IReadOnlyList<string> Schluessel { get; }

    public bool IstLeer => Schluessel.Count == 0;

    public static BelegUnterschied Zwischen(BelegStand vorher, BelegStand nachher)
    {
        // A missing entry compares as null content, so added and removed keys also count as
        // changed; entries whose content is equal but whose text differs do not.
        var schluessel = vorher.Eintraege.Select(e => e.Schluessel)
            .Concat(nachher.Eintraege.Select(e => e.Schluessel))
            .Distinct()
            .Where(s => vorher.Finde(s)?.Inhalt != nachher.Finde(s)?.Inhalt)
            .ToList();
        return new BelegUnterschied(vorher, nachher, schluessel);
    }

    public StandEintrag? Vorher(string schluessel) => _vorher.Finde(schluessel);
    public StandEintrag? Nachher(string schluessel) => _nachher.Finde(schluessel);

    /// <summary>
    /// True when the other difference restores exactly the same keys in reverse, for example an
    /// undo directly followed by its redo.
    /// </summary>
    public bool HebtAuf(BelegUnterschied anderer)
        => Schluessel.Count == anderer.Schluessel.Count
           && Schluessel.All(s => anderer.Schluessel.Contains(s)
                                  && Vorher(s)?.Inhalt == anderer.Nachher(s)?.Inhalt
                                  && Nachher(s)?.Inhalt == anderer.Vorher(s)?.Inhalt);

    /// <summary>
    /// Der Konflikt beim Zurücknehmen oder Wiederholen: der erste Schlüssel, dessen
    /// aktueller Inhalt nicht dem erwarteten entspricht; sonst der erste Eintrag des
    /// Ergebnisses, der auf eine Kennung verweist, die dabei wegfiele; null ohne Konflikt.
    /// </summary>
    public string? Konflikt(BelegStand aktuell, bool zurueck)
    {
        foreach (var schluessel in Schluessel)
        {
            // The current state must still match the expected content on every key, otherwise the
            // first differing key is reported and nothing is applied.
            if (aktuell.Finde(schluessel)?.Inhalt != (zurueck ? Nachher(schluessel) : Vorher(schluessel))?.Inhalt)
            {
                return schluessel;
            }
        }

        var ziel = Wende(aktuell, zurueck).Eintraege;
        // IDs that still exist after applying stay valid; only IDs generated now and missing in
        // the result count as dropped.
        var bleiben = ziel.SelectMany(e => e.Erzeugt).ToHashSet(StringComparer.Ordinal);
        var fallenWeg = aktuell.Eintraege.SelectMany(e => e.Erzeugt)
            .Where(id => !bleiben.Contains(id)).ToHashSet(StringComparer.Ordinal);
        // Reports the first entry of the result that would keep a reference to a dropped ID.
        return fallenWeg.Count > 0
            ? ziel.FirstOrDefault(e => e.Verweist.Any(fallenWeg.Contains))?.Schluessel
            : null;
    }

    /// <summary>
    /// Wendet den Unterschied auf den aktuellen Stand an — zurück auf den Vorher-Stand
    /// oder vor auf den Nachher-Stand. Geänderte Einträge werden ersetzt oder entfernt,
    /// fehlende an ihrem Platz gemäß der Reihenfolge des Ziels eingefügt.
    /// </summary>
    public BelegStand Wende(BelegStand aktuell, bool zurueck)
    {
        var ziel = zurueck ? _vorher : _nachher;
        // Changed keys missing from the target are removed; the rest take the target entry in
        // place, and unchanged entries stay as they are.
        var liste = aktuell.Eintraege
            .Where(e => !Schluessel.Contains(e.Schluessel) || ziel.Finde(e.Schluessel) is not null)
            .Select(e => Schluessel.Contains(e.Schluessel) ? ziel.Finde(e.Schluessel)! : e)
            .ToList();
        // Fehlende Einträge kommen hinter ihren nächsten vorhandenen Vorgänger im Ziel.
        var reihenfolge = ziel.Eintraege.Select(e => e.Schluessel).ToList();
        foreach (var ergaenzt in ziel.Eintraege.Where(e =>
                     Schluessel.Contains(e.Schluessel) && liste.All(x => x.Schluessel != e.Schluessel)))
        {
            var ort = reihenfolge.IndexOf(ergaenzt.Schluessel);
            var vorher = -1;
            // Searches the target order backwards for the nearest predecessor that already exists
            // in the list.
            for (var i = ort - 1; i >= 0 && vorher < 0; i--)
            {
                vorher = liste.FindIndex(x => x.Schluessel == reihenfolge[i]);
            }
            // Without such a predecessor the insert position is -1 + 1, that is, the start; with a
            // predecessor at index 2 it goes in at 3.
            liste.Insert(vorher + 1, ergaenzt);
        }
        return new BelegStand(liste);
    }
}
