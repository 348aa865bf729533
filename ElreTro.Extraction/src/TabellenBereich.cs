using System.Collections.Generic;
using System.Linq;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>Eine gelernte Spalte der Positionstabelle.</summary>
public sealed class MusterSpalte
{
    /// <summary>X-Position der Spalte.</summary>
    public double X { get; set; }

    /// <summary>Enthält die Spalte Geldwerte?</summary>
    public bool Geld { get; set; }
}

/// <summary>Position einer Positionstabelle (Geld-Spalten + Zeilenmodell anhand des Kopfes).</summary>
public sealed class Musterposition
{
    /// <summary>X-Position der Betragsspalte.</summary>
    public double BetragX { get; set; }

    /// <summary>Abstand zur nächsten Betragsspalte.</summary>
    public double Abstand { get; set; }

    /// <summary>Alle gelernten Spalten der Tabelle.</summary>
    public List<MusterSpalte> Spalten { get; set; } = new();

    /// <summary>Linke Grenze um den Betrag-Kopf.</summary>
    public double Links { get; set; }

    /// <summary>
    /// Right edge of the range around the amount header, the counterpart of Links.
    /// </summary>
    public double Rechts { get; set; }
    public bool TextOben { get; set; }
    public bool TextUnten { get; set; }

    /// <summary>
    /// Number of text lines above the row that belong to one position.
    /// </summary>
    public int ZeilenOben { get; set; }

    /// <summary>Positions-X der Kopfzeile — unterscheidet den Tabellenkopf von einer wörtlich
    /// gleichen Positionsbezeichnung oder einem späteren Abschnittskopf.</summary>
    public double? KopfX { get; set; }

    /// <summary>Kleinster X-Anfang der Artikelwörter.</summary>
    public double StartX { get; set; }

    /// <summary>Beim Kopf gewählte Beschriftung der Betragsspalte (z.B. "Summe").</summary>
    public string BetragsLabel { get; set; }

    /// <summary>
    /// Defaults to an empty string, not null.
    /// </summary>
    public string StartForm { get; set; } = string.Empty;

    /// <summary>Kopie ohne gemeinsame Listeninstanzen: die manuelle Betragsspaltenauswahl
    /// soll die am gleichen Beleg gefundene automatische Geometrie nicht beschädigen.</summary>
    internal Musterposition Kopie()
    {
        // MemberwiseClone alone would share the Spalten list; it is rebuilt with new MusterSpalte
        // objects below.
        var kopie = (Musterposition)MemberwiseClone();
        kopie.Spalten = Spalten.Select(s => new MusterSpalte { X = s.X, Geld = s.Geld }).ToList();
        return kopie;
    }
}
