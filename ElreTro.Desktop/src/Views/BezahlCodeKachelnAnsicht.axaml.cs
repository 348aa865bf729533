/*
 * Code-behind whose constructor only loads the control's Avalonia XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ElreTro.Desktop.Views;

public partial class BezahlCodeKachelnAnsicht : UserControl
{
    public BezahlCodeKachelnAnsicht()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
