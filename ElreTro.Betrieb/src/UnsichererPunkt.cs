namespace ElreTro.Betrieb;

/// <summary>Ein auffälliger Punkt, der ungeprüft weitergeschrieben wurde. Der Benutzer erkennt genau diese Stellen
/// im Ergebnis aber leicht als Fehler wieder.</summary>
public sealed record UnsichererPunkt(string Name, int Anzahl)
{
    /// <summary>Die ausführliche Zeile („Ziele im Körper 5×", „Doppelt fortgeführte Nummern 9×").</summary>
    public string Text => $"{Name} {Anzahl}×";
}
