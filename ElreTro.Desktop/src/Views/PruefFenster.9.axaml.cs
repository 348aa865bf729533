/*
 * Avalonia window whose content comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    public PruefFenster()
    {
        // Loads the markup at construction, before the window is shown.
        AvaloniaXamlLoader.Load(this);
    }
}
