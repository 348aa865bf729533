/*
 * Declares the private kinds of table suggestion that PruefViewModel distinguishes.
 */
namespace ElreTro.Desktop.ViewModels;

public sealed partial class PruefViewModel : ViewModelBasis
{
    private enum TabellenVorschlagArt
    {
        Teilung,
        Lesarten,
        Spalten,
        Weglassen,
    }
}
