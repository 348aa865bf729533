namespace ElreTro.Betrieb;

/// <summary>
/// Eine beim Lesen übergangene Zeile ohne Betrag (aus <see cref="ElreTro.Extraction.UebergangenePosition"/>),
/// mit ihrem Rahmen im Beleg und der Stelle, an der sie als Position eingefügt würde: hinter der
/// Position mit der Nummer <see cref="NachNummer"/> und der Kennung <see cref="NachId"/>.
/// </summary>
public sealed record UebergangeneZeile(string Nummer, string Bezeichnung, string Langtext, string Einheit,
    decimal? Menge, Markierung Rahmen, int NachNummer, string NachId, IReadOnlyList<string> Zeilen)
{
    /// <summary>Bezeichnung samt Langtext in einer Zeile, wie das Fenster sie zeigt.</summary>
    public string Text => string.IsNullOrWhiteSpace(Langtext) ? Bezeichnung : Bezeichnung + " " + Langtext;
}
