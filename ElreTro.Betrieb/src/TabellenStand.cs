using System;
using System.Collections.Generic;
using System.Linq;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Der Stand eines angelernten Tabellenmusters: der Name der Vorlage, seine Beschreibung, der Bereich im Muster,
/// die erkannten Spalten, ein etwaiger Fehler sowie Hinweise, vorgeschlagene Spaltengrenzen, Kopftitel,
/// Bereichsregel, Zeilenzahl, Ränder, Seiten mit Kopf, Zahlformat und ob die Preise brutto sind.
/// </summary>
public sealed record TabellenStand(
    string Vorlage,
    string Beschreibung,
    IReadOnlyList<Markierung> Bereich,
    IReadOnlyList<TabellenSpalte> Spalten,
    string Fehler,
    IReadOnlyList<string> Hinweise = null,
    IReadOnlyList<SpaltenGrenze> Vorschlag = null,
    IReadOnlyList<KopfTitel> Kopf = null,
    bool Neu = false,
    TabellenBereichsRegel Regel = null, int Zeilen = 0, bool Muster = false, TabellenRaender Raender = null,
    IReadOnlyList<int> SeitenMitKopf = null, string Zahlformat = null, bool? PreiseBrutto = null)
{
    /// <summary>Ob schon ein Tabellenbereich markiert ist.</summary>
    public bool HatTabelle => Bereich.Count > 0;

    /// <summary>Ob mindestens eine Spalte einen Titel trägt.</summary>
    public bool Gedruckt => Spalten.Any(s => s.Titel != null);

    /// <summary>
    /// Der leere Stand für ein neues Layout ohne Bereich und Spalten.
    /// </summary>
    public static TabellenStand NeuesLayout { get; } = new(
        string.Empty,
        "Noch kein Layout – im Beleg einen Rahmen um die Positionstabelle ziehen.",
        Array.Empty<Markierung>(),
        Array.Empty<TabellenSpalte>(),
        null,
        Neu: true);
}
