namespace ElreTro.Betrieb;

/// <summary>
/// Worttexte der Ursachen-Wahl, festen Wortlauts,
/// feldspezifisch: "die Erkennung von {Feld} unsicher ist" / "das Label für
/// {Feld} auf diesen Belegen fehlt oder unerkannt ist" / "der Wert für
/// {Feld} an einer anderen Stelle steht als gelernt" / "das Label für
/// {Feld} hier anders heißt".
/// </summary>
public static class KorrekturUrsachen
{
    /// <summary>
    /// Any cause not listed here, including unknown enum values, falls back to the text about
    /// uncertain recognition. The field name is inserted without any checks, so a null name
    /// produces an empty gap in the sentence.
    /// </summary>
    public static string Text(KorrekturUrsache ursache, string feldName) => ursache switch
    {
        KorrekturUrsache.LabelFehlt => $"das Label für {feldName} auf diesen Belegen fehlt oder unerkannt ist",
        KorrekturUrsache.AndereStelle => $"der Wert für {feldName} an einer anderen Stelle steht als gelernt",
        KorrekturUrsache.AnderesLabel => $"das Label für {feldName} hier anders heißt",
        _ => $"die Erkennung von {feldName} unsicher ist"
    };
}
