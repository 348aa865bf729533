namespace ElreTro.Betrieb;

/// <summary>
/// Der Vorschlag für EINE Position in der Linien-Sicht: die erkannten Felder, der
/// <see cref="Rahmen"/> um die Position und ein Hinweis, warum sie so abgelegt wurde.
/// </summary>
public sealed record PositionsVorschlag(
    /// <summary>Markierungsname → erkannter Wert,
    /// z.B. „MenLie" → „84 Stk".</summary>
    IReadOnlyDictionary<string, string> Felder,
    /// <summary>Der Rahmen um die Position herum.</summary>
    Markierung Rahmen,
    /// <summary>Die Nummer, hinter der die Position eingeordnet wird.</summary>
    int NachNummer,
    /// <summary>Der Wert, wie er auf der Rechnung gedruckt steht, z.B. „84 Stk".</summary>
    string Gedruckt,
    /// <summary>Warum hier abgelegt wurde – Anzeige im Rahmenpunkt.</summary>
    string Hinweis);
