using Avalonia.Controls;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Die Seite „Belege“: Zustand, Zu erledigen, Hinweise, darunter die Belegliste oder der Einrichtungs-Assistent.
/// </summary>
public partial class StartAnsicht : UserControl
{
    public StartAnsicht()
    {
        InitializeComponent();
    }
}
