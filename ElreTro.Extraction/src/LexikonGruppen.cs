/*
 * Defines the lexicon group names as string constants and offers all of them as a single array.
 */
namespace ElreTro.Extraction;

public static class LexikonGruppen
{
    /// <summary>
    /// Each value is spelled exactly like its constant's name, so a stored group string can be
    /// compared directly with these constants.
    /// </summary>
    public const string AnlernKopf = "AnlernKopf";
    public const string TabellenKopfArtikel = "TabellenKopfArtikel";
    public const string TabellenKopfWort = "TabellenKopfWort";
    public const string KundenAnker = "KundenAnker";
    public const string SummenBlockLabel = "SummenBlockLabel";
    public const string TabellenEnde = "TabellenEnde";
    public const string SummenRolle = "SummenRolle";
    public const string NrAusschluss = "NrAusschluss";
    public const string BelegartGutschrift = "BelegartGutschrift";
    public const string BelegartRechnung = "BelegartRechnung";
    public const string BelegartKorrektur = "BelegartKorrektur";
    public const string UStAusschluss = "UStAusschluss";
    public const string ZellenTitel = "ZellenTitel";
    public const string HistogrammTitel = "HistogrammTitel";
    public const string SpaltenTitel = "SpaltenTitel";
    public const string KopfAngabe = "KopfAngabe";

    /// <summary>
    /// Returns a new array on every call, so a caller can change it without touching other callers'
    /// arrays. It holds all sixteen constants, but UStAusschluss comes after HistogrammTitel rather
    /// than in declaration order.
    /// </summary>
    public static string[] Alle() =>
    [
        AnlernKopf,
        TabellenKopfArtikel,
        TabellenKopfWort,
        KundenAnker,
        SummenBlockLabel,
        TabellenEnde,
        SummenRolle,
        NrAusschluss,
        BelegartGutschrift,
        BelegartRechnung,
        BelegartKorrektur,
        ZellenTitel,
        HistogrammTitel,
        UStAusschluss,
        SpaltenTitel,
        KopfAngabe
    ];
}
