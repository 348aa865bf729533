namespace ElreTro.Betrieb;

/// <summary>
/// Die Zählungen eines Layouts aus dem Journal der letzten zwölf Monate.
/// </summary>
public sealed record LayoutNutzung(
    string Vorlage,
    int Erstellt,
    int Angehalten,
    int Fehler,
    int Verworfen,
    DateTime? Zuletzt,
    string HaeufigsterGrund,
    int Unsicher = 0,
    IReadOnlyList<UnsichererPunkt>? Punkte = null)
{
    /// <summary>Die zuletzt unsicher gelesenen Punkte, nie null.</summary>
    public IReadOnlyList<UnsichererPunkt> UnsicherePunkte => Punkte ?? Array.Empty<UnsichererPunkt>();

    /// <summary>Die unsicheren Punkte als Satz, leer ohne solche.</summary>
    public string WarumText => UnsicherePunkte.Count != 0
        ? "zuletzt unsicher: " + string.Join(", ", UnsicherePunkte.Select(p => p.Text))
        : string.Empty;

    /// <summary>Mindestens drei unsichere Belege und nicht weniger als halb so viele wie erstellte.</summary>
    public bool BrauchtHilfe => Unsicher >= 3 && Unsicher * 2 >= Erstellt;

    /// <summary>
    /// Unsicher is not added because it is already part of Angehalten.
    /// </summary>
    public int Gesamt => Erstellt + Angehalten + Fehler + Verworfen;

    /// <summary>Anteil der erstellten Belege; null ohne Beleg.</summary>
    public double? Quote => Gesamt != 0 ? (double)Erstellt / Gesamt : null;

    public string Text
    {
        get
        {
            // All four counts are zero, for example when only halts for review were filtered out.
            if (Gesamt == 0)
                return "noch kein Beleg in den letzten 12 Monaten";
            List<string> teile = [$"{Erstellt} erstellt"];
            // The most common reason is attached only to the unsure count, because it is computed
            // from unsure documents alone.
            if (Unsicher > 0)
                teile.Add($"{Unsicher} nicht sicher gelesen"
                          + (HaeufigsterGrund.Length > 0 ? $" (meist: {HaeufigsterGrund})" : string.Empty));
            // Unsure documents are counted among the halted ones, so only the excess is shown
            // here; with 5 halted and 2 unsure, "3 … angehalten" appears.
            if (Angehalten > Unsicher)
                teile.Add($"{Angehalten - Unsicher} zur Kontrolle oder Ergänzung angehalten");
            if (Fehler > 0)
                teile.Add($"{Fehler} mit Fehler");
            if (Verworfen > 0)
                teile.Add($"{Verworfen} ohne E-Rechnung");
            if (Zuletzt is DateTime zuletzt)
                teile.Add($"zuletzt {zuletzt:dd.MM.yyyy}");
            return string.Join(" · ", teile);
        }
    }
}
