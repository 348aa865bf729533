namespace ElreTro.Pipeline;

/// <summary>Korrektur einer Erkennung im Prüffenster — Wert, Fundstelle (Seite + Koordinaten), Kennzeichen „gibt es nicht“.</summary>
public sealed record FeldKorrektur(string Feld, string Wert, int Seite, double X, double Y)
{
    /// <summary>
    /// Set when the reviewer marks that the field does not exist on the document.
    /// </summary>
    public bool GibtEsNicht { get; init; }
}
