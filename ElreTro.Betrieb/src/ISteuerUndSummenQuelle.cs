using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>Was die Prüfansicht für Summenzeilen und Steuersätze braucht.</summary>
public interface ISteuerUndSummenQuelle
{
    /// <summary>Die Summenzeile an der Stelle, als Zeile des aktuellen Belegs gelesen – <c>null</c>, wo der Beleg
    /// dort keine Summenzeile nennt.</summary>
    (string Name, decimal Betrag, double Y)? SummenzeileAn(WartenderBeleg beleg, int seite, double y) => null;

    /// <summary>Die Summenzeile an der Stelle in der Vorlage merken.</summary>
    VorlagenAenderung MerkeSummenzeile(WartenderBeleg beleg, int seite, double y, bool abzug,
        decimal? steuersatz = null) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Einen Satz am Beleg merken, den die Layout-Erkennung nicht gelesen hat.</summary>
    VorlagenAenderung MerkeSteuer(WartenderBeleg beleg, int seite, double y, Steuerkategorie kategorie, decimal satz)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Einen Satz am Beleg merken, den die Layout-Erkennung nicht gelesen hat – mit Begründung, falls die
    /// Steuer befreit ist.</summary>
    VorlagenAenderung MerkeSteuer(WartenderBeleg beleg, int seite, double y, Steuerkategorie kategorie,
        decimal satz, string? befreiungsgrund) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Die Summenzeile an der Stelle einer Art zuordnen.</summary>
    VorlagenAenderung OrdneSummenzeileZu(WartenderBeleg beleg, int seite, double y, SummenzeilenArt art)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Die Summenzeile am Beleg ablegen.</summary>
    VorlagenAenderung SummenzeileAmBeleg(WartenderBeleg beleg, int seite, double y, bool abzug)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Den Vorschlag für eine Lücke übernehmen.</summary>
    VorlagenAenderung UebernimmLuecke(WartenderBeleg beleg, LueckenVorschlag vorschlag)
        => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Die Summenzeile am Beleg einer Art zuordnen.</summary>
    VorlagenAenderung SummenzeileZuordnenAmBeleg(WartenderBeleg beleg, int seite, double y,
        SummenzeilenArt art) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Einen Steuersatz am Beleg ablegen – mit Begründung, falls die Steuer befreit ist.</summary>
    VorlagenAenderung SteuerAmBeleg(WartenderBeleg beleg, int seite, double y, Steuerkategorie kategorie,
        decimal satz, string? befreiungsgrund) => VorlagenAenderung.Fehlschlag("Nicht möglich.");

    /// <summary>Eine neue Position mit ihren Werten anlegen.</summary>
    string? LegePositionMitWerten(WartenderBeleg beleg, int nummer, NeuePositionArt art,
        IReadOnlyDictionary<string, string> felder, Markierung? fundstelle = null, string? gedruckt = null)
        => "Nicht möglich.";
}
