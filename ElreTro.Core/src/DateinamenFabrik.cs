using System.Text.RegularExpressions;

namespace ElreTro.Core;

/// <summary>
///     Dateiname für eine abgelegte Rechnung: das Dateimuster der Firma wird mit den Rechnungsfeldern
///     gefüllt und windowstauglich gemacht.
/// </summary>
public static class DateinamenFabrik
{
    public const string StandardDateiMuster = "[Belegart] [RG-Nr]";
    private const int MaxLaenge = 150;

    /// <summary>
    ///     Dateibasisname; enthält das Muster keine Nummer, wird die Belegnummer angehängt.
    /// </summary>
    public static string ErzeugeDateiBasis(string muster, Invoice rechnung, string profilName = null)
    {
        var vorlage = string.IsNullOrWhiteSpace(muster) ? StandardDateiMuster : muster;
        var name = Platzhalter.Ersetze(vorlage, rechnung, profilName, null, null);
        // Removes leftover "{…}" tokens that could not be filled.
        name = Regex.Replace(name, @"([{][^}]*[}])", string.Empty); // nicht ersetzbare Platzhalter weg
        // The check runs on the template, not the result, so an empty number field still counts as
        // present.
        if (!Platzhalter.EnthaeltNummer(vorlage)) name = name.TrimEnd() + " " + rechnung.Nummer;
        name = Bereinige(name);
        // If cleaning removed everything, the cleaned number alone is the name.
        return name.Length > 0 ? name : Bereinige(rechnung.Nummer);
    }

    /// <summary>
    ///     Macht einen Vorschlag ablagesicher: verbotene Zeichen ersetzen, Mehrfach-Leerzeichen zusammenfassen,
    ///     an den Rändern bereinigen, kürzen und Gerätenamen wie AUX/CON meiden.
    /// </summary>
    public static string Bereinige(string name)
    {
        name = WindowsName.ErsetzeZeichen(name);
        name = Regex.Replace(name, @"\s{2,}", " ");
        // Leading or trailing dots, underscores and spaces are removed because Windows rejects or
        // alters them.
        name = name.Trim().Trim('_', '.', ' ');
        // The cut is trimmed again so the shortened name does not end in a dot or space.
        if (name.Length > MaxLaenge) name = name[..MaxLaenge].TrimEnd('_', '.', ' ');
        // This runs last so a shortened or trimmed result is also checked against device names.
        return WindowsName.OhneGeraetenamen(name);
    }
}
