/*
 * Answers each pointer press it is wired to by calling BaueFirmenMenue again.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace ElreTro.Desktop.Views;

public partial class HauptFenster : Window
{
    private void FirmenAuswahlGedrueckt(object? absender, PointerPressedEventArgs e)
    {
        BaueFirmenMenue();
    }
}
