using Avalonia.Controls;

namespace ElreTro.Desktop.Views;

public partial class UeberAnsicht : UserControl
{
    /// <summary>
    /// Bindings come from the DiagnoseViewModel data context set by the host, not here.
    /// </summary>
    public UeberAnsicht()
    {
        InitializeComponent();
    }
}
