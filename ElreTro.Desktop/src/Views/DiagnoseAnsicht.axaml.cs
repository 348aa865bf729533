/*
 * Avalonia user control whose layout comes entirely from its XAML markup.
 */
using Avalonia.Controls;

namespace ElreTro.Desktop.Views;

public partial class DiagnoseAnsicht : UserControl
{
    public DiagnoseAnsicht() => InitializeComponent();
}
