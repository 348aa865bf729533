using Avalonia.Controls;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Die Leiste für ungespeicherte Änderungen: Text, „Speichern“, „Verwerfen“ und bei einer Frage „Abbrechen“.
/// </summary>
public partial class AenderungsLeisteAnsicht : UserControl
{
    public AenderungsLeisteAnsicht()
    {
        InitializeComponent();
    }
}
