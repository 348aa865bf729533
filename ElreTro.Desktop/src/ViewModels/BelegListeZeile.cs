using System;
using System.IO;
using Avalonia.Media;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Eine Zeile im Arbeitsvorrat. "Oeffnen" springt zum Beleg dieser Zeile.
/// </summary>
public sealed class BelegListeZeile
{
    public BelegListeZeile(ElreTro.Betrieb.WartenderBeleg beleg, bool aktuell,
        Action<ElreTro.Betrieb.WartenderBeleg> springen,
        ElreTro.Betrieb.Ampel ampel)
    {
        Beleg = beleg;
        IstAktuell = aktuell;
        Ampel = ampel;
        // The status colour is parsed once here; a later change of the traffic light needs a new
        // row.
        Farbe = Brush.Parse(PruefViewModel.FarbeFuer(ampel));
        // Disabled for the current row, so the user cannot jump to the document already open. The
        // lambda captures this row's document.
        Befehl = new Befehl(() => springen(beleg), () => !aktuell);
    }

    public ElreTro.Betrieb.WartenderBeleg Beleg { get; }
    public bool IstAktuell { get; }
    public ElreTro.Betrieb.Ampel Ampel { get; }
    public IBrush Farbe { get; }
    public Befehl Befehl { get; }

    /// <summary>
    /// Der Dateiname mit seinem Profil.
    /// </summary>
    public string Text => Path.GetFileName(Beleg.PdfPfad) + " · " + Beleg.ProfilName;
    /// <summary>
    /// Der erste Satz des Grundes, auf 80 Zeichen begrenzt.
    /// </summary>
    public string Grund => PruefViewModel.ErsterSatz(Beleg.Grund, 80);
    /// <summary>Der aktuelle Beleg steht fett.</summary>
    public FontWeight Gewicht => IstAktuell ? FontWeight.Bold : FontWeight.Normal;
}
