using Avalonia.Controls;
using Avalonia.Input;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Der Editor der gewählten Position im Prüf-Fenster: Zellen der Zeile, „Mehr“ mit Langtext,
/// Artikelnummer, Rabatt und Steuerart, darunter die Rechen- und Steuerhinweise.
/// </summary>
public partial class PositionsEditor : UserControl
{
    public PositionsEditor()
    {
        InitializeComponent();
    }

    // The window keeps the cell bookkeeping, so the focus of a cell is handed on to it.
    private void ZelleFokus(object? sender, FocusChangedEventArgs e)
        => (TopLevel.GetTopLevel(this) as PruefFenster)?.ZelleFokus(sender, e);
}
