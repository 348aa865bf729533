namespace ElreTro.Betrieb;

/// <summary>Der Nachsatz einer Änderung am Beleg: wofür sie gilt.</summary>
internal static class LaufAdresse
{
    /// <summary>Korrekturen im Lauf gelten nur für den Beleg, an dem sie gesetzt wurden.</summary>
    public static string Nachsatz(string feld) => "Nur dieser Beleg";
}

/// <summary>Vergleich zweier Stellen im Beleg.</summary>
internal static class Intervall
{
    /// <summary>Dieselbe Stelle: gleiche Seite, Anfang auf einen Punkt genau.</summary>
    public static bool Gleich(Markierung a, Markierung b) =>
        a.Seite == b.Seite && Math.Abs(a.X - b.X) < 1 && Math.Abs(a.Y - b.Y) < 1;
}

/// <summary>Ob eine Kopfangabe von einer anderen oder von der Positionstabelle verdeckt ist.</summary>
internal static class ReferenzFremd
{
    /// <summary>
    /// Verdeckt ist <paramref name="hier"/>, wenn es auf der Zeile von <paramref name="stelle"/>
    /// liegt oder in das Band der Positionen seiner Seite fällt.
    /// </summary>
    public static bool Verdeckt(Markierung stelle, Markierung hier, IReadOnlyDictionary<int, (double Oben, double Unten)> baender) =>
        (stelle.Seite == hier.Seite && Math.Abs(stelle.Y - hier.Y) < 2.5)
        || (baender.TryGetValue(hier.Seite, out var band) && hier.Y >= band.Oben && hier.Y <= band.Unten);
}
