using Avalonia.Controls;

namespace ElreTro.Desktop.Views;

public partial class HauptFenster : Window
{
    /// <summary>
    /// Schließen blendet das Fenster nur aus; das Programm bleibt im Tray, bis «Beenden» das Schließen erlaubt.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (!_schliessenErlaubt)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
