/*
 * Event handlers that keep the window's view in step with user actions: a tap and a column width
 * change reapply the view, an image resize calls PasseBelegspalteAn, scrolling sets
 * _spalteVonHand, and the pointer leaving the image clears Hover.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Desktop.ViewModels;
using AvBrushes = Avalonia.Media.Brushes;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    private static readonly string[] Zeilenlisten =
    {
        "AbsenderFelder", "EmpfaengerFelder", "LieferFelder", "KopfFelder", "ZahlungsFelder",
        "BankFelder", "FormatFelder", "SummenFelder", "Positionen", "ZuschlagZeilen"
    };

    private void PageGewechselt(object? _, TappedEventArgs __) => WendeAnsichtAn();

    /// <summary>
    /// Scrolling only records that the column was moved by hand and triggers no re-layout here.
    /// </summary>
    private void SeiteGeschoben(object? _, VectorEventArgs __) => _spalteVonHand = true;

    private void BildGroessenwechsel(object? _, SizeChangedEventArgs __)
    {
        // When _manuell is set, resizing leaves the layout as it is.
        if (!_manuell && DataContext is PruefViewModel vorschau)
            PasseBelegspalteAn(vorschau);
    }

    private void SpalteBreitenwechsel(object? _, SizeChangedEventArgs __)
    {
        if (!_manuell)
            WendeAnsichtAn();
    }

    private void BildAusgeblendet(object? _, PointerEventArgs __)
    {
        if (DataContext is PruefViewModel vorschau)
        {
            // Hover is set to null before ZeigerAusDemBild is called.
            vorschau.Hover = null;
            vorschau.ZeigerAusDemBild();
        }
    }
}
