/*
 * Avalonia user control whose constructor builds the controls declared in its paired XAML markup.
 */
using Avalonia.Controls;

namespace ElreTro.Desktop.Views;

public partial class LayoutsAnsicht : UserControl
{
    public LayoutsAnsicht()
    {
        InitializeComponent();
    }
}
