using System.Collections.Generic;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Eine Spalte des Musters: ihr Name, ihr Anzeigename, ob sie Pflicht ist, ihre Stellen im Muster,
/// der Spaltentyp (``Typ``), der Spaltenkopf aus dem Formular (``Titel``) und der Steuersatz (``Steuersatz``).
/// </summary>
public sealed record TabellenSpalte(
    string Name,
    string Anzeige,
    bool Pflicht,
    IReadOnlyList<Markierung> Stellen,
    string Typ = null,
    string Titel = null,
    decimal? Steuersatz = null)
{
    /// <summary>Ob zu der Spalte schon eine Stelle festgelegt ist.</summary>
    public bool Festgelegt => Stellen.Count > 0;

    /// <summary>Die Grundrolle der Spalte, aus ihrem Typ oder ersatzweise ihrem Namen.</summary>
    public string Rolle => SpaltenTyp.Basis(Typ ?? Name);
}
