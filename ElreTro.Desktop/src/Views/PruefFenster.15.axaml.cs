using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Core;
using ElreTro.Desktop.Services;
using ElreTro.Desktop.ViewModels;
using System;
using System.Threading.Tasks;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Modale Prüfansicht: zeigt die Stammdaten der Rechnung und setzt die Pflicht-Felder,
/// die vor dem Export gültig sein müssen (BR-16).
/// </summary>
public partial class PruefFenster : Window
{
    private PruefFensterErgebnis? _ergebnis;

    private PruefFenster(
        FinalisierungsVorschauViewModel vorschau,
        IUebersetzungsDienst? uebersetzung)
    {
        InitializeComponent();
        // The view model is created per window, so each dialog edits its own copy of the fields.
        DataContext = new PruefFensterViewModel(vorschau, uebersetzung);
    }

    /// <summary>Öffnet das Fenster modal und liefert bei „Akzeptieren" das Ergebnis.</summary>
    public static async Task<PruefFensterErgebnis?> ZeigenAsync(
        FinalisierungsVorschauViewModel vorschau,
        IUebersetzungsDienst? uebersetzung,
        Window? eltern)
    {
        var fenster = new PruefFenster(vorschau, uebersetzung);
        // Without an owner the window is shown on its own and awaited until closed; otherwise
        // it is modal to eltern.
        if (eltern is null)
        {
            var tcs = new TaskCompletionSource<PruefFensterErgebnis?>();
            fenster.Closed += (_, _) => tcs.TrySetResult(fenster._ergebnis);
            fenster.Show();
            return await tcs.Task;
        }
        return await fenster.ShowDialog<PruefFensterErgebnis?>(eltern);
    }

    /// <summary>
    /// The result is only produced when the DataContext is the view model set in the constructor;
    /// otherwise the click leaves the window open.
    /// </summary>
    private void Akzeptieren_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is PruefFensterViewModel vm)
        {
            _ergebnis = vm.ErzeugeErgebnis();
            Close(_ergebnis);
        }
    }

    /// <summary>
    /// Closing with null makes ZeigenAsync return null, which callers read as cancelled.
    /// </summary>
    private void Abbrechen_Click(object? sender, RoutedEventArgs e) => Close(null);
}
