using System.Collections.Generic;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Ränder um die Lesung, die in einer Vorschau oder auf einem Beleg gelten. Auch die
/// Textsuche (ohne aktuelles Ziel) braucht sie: nach der Entscheidung zum Gedruckten darf
/// sie nicht mehr aus der Datei lesen – die Zahl stünde sonst gegen das, was Feld,
/// Vorschau und Buchungssatz zeigen.
/// </summary>
public interface ILesartenQuelle
{
    /// <summary>Leer, wenn der Beleg nicht von der Platte ist oder die Ansicht kein Ziel hat.</summary>
    IReadOnlyList<TabellenLesart> TabellenLesarten(WartenderBeleg beleg, PruefAnsicht gezeigt)
        => [];
}
