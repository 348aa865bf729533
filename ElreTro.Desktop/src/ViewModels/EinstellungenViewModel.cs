using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Kombinierte Einstellungsseite (Reiter Stammdaten · Drucker · Layouts ·
/// Programm). Delegiert an die unabhängigen ViewModels, hält deren Zustand
/// zwischen Seitenwechseln aber am Leben.
/// </summary>
public sealed class EinstellungenViewModel : ViewModelBasis, IFirmenSeite
{
    private int _reiter;

    public const int FirmaReiter = 0;

    public const int DruckerReiter = 1;

    public const int LayoutsReiter = 2;
    public const int ProgrammReiter = 3;

    public EinstellungenViewModel(StammdatenViewModel stammdaten,
        DruckerViewModel drucker, AllgemeinViewModel allgemein,
        FirmenVerwaltungViewModel firmen, LayoutsViewModel layouts)
    {
        Layouts = layouts;
        Stammdaten = stammdaten;
        Drucker = drucker;
        Allgemein = allgemein;
        Firmen = firmen;
    }

    public StammdatenViewModel Stammdaten { get; }

    /// <summary>Aktiver Reiter (Index).</summary>
    public int Reiter
    {
        get => _reiter;
        set
        {
            // Setze returns false when the tab index is unchanged; the early return keeps
            // re-selecting the same tab from reloading its data.
            if (!Setze(ref _reiter, value))
                return;
            // Only the company, layouts and program tabs reload on opening; the printer tab
            // refreshes nothing here.
            if (value == FirmaReiter)
                Stammdaten.AktualisierePflichten();
            else if (value == LayoutsReiter)
                Layouts.Aktualisiere();
            else if (value == ProgrammReiter)
                Allgemein.AktualisiereUpdateStand();
            // Im Programm-Reiter auch den Diagnose-Block live auffrischen
            if (value == ProgrammReiter && Diagnose != null)
            {
                // The configuration is checked before the refresh so that the refreshed block
                // shows current paths.
                Diagnose.PruefeKonfiguration();   // Pfade jederzeit aktuell
                Diagnose.Aktualisiere();
            }
        }
    }

    public DruckerViewModel Drucker { get; }

    public LayoutsViewModel Layouts { get; }

    public AllgemeinViewModel Allgemein { get; }

    private bool _diagnoseZeigen;

    /// <summary>Ein Sprung zur Diagnose steht an; die Ansicht holt den Block ins Bild und setzt es zurück.</summary>
    public bool DiagnoseZeigen
    {
        get => _diagnoseZeigen;
        set => Setze(ref _diagnoseZeigen, value);
    }

    /// <summary>Diagnose-Block des Programm-Reiters (wird nachträglich gesetzt).</summary>
    public DiagnoseViewModel? Diagnose { get; set; }

    /// <summary>Firmen-Verwaltung.</summary>
    public FirmenVerwaltungViewModel Firmen { get; }

    /// <summary>
    /// Wird von der Host-Seite gerufen, wenn die bearbeitete Firma wechselt.
    /// </summary>
    public void FirmaGewechselt(ProfilDatei firma)
    {
        // Only master data, printers and layouts follow the company; Allgemein, Firmen and
        // Diagnose are not told about the switch.
        Stammdaten.FirmaGewechselt(firma);
        Drucker.FirmaGewechselt(firma);
        Layouts.FirmaGewechselt(firma);
    }
}
