using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Die Belegliste: das doppelte Klicken öffnet die E-Rechnung oder den Beleg, die
/// Touch-Knöpfe tun dasselbe am Finger.
/// </summary>
public partial class BelegeAnsicht : UserControl
{
    public BelegeAnsicht() => InitializeComponent();

    /// Doppelklick auf den Zeilenbereich — aber nicht auf einen Touch-Knopf darin, der hat seine eigene Wirkung, die der
    /// Knopf selbst erledigt; sonst würde derselbe Klick auf „Beleg prüfen" zugleich die E-Rechnung öffnen.
    private void BelegListe_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // A row button's own command already ran; without this check a double-click on it would
        // also fire the row's double-click command.
        if (e.Source is Visual vonQuelle && vonQuelle.FindAncestorOfType<Button>() is not null)
            return;
        // Acts on the selected item, not the tapped one; the first tap of the double-click has
        // already selected the row.
        if (sender is ListBox liste && liste.SelectedItem is BelegZeile zeile && zeile.DoppelklickBefehl.CanExecute(null))
            zeile.DoppelklickBefehl.Execute(null);
    }

    /// Die Breite des Belegbereichs an die Karte melden, damit die Ampelzeile ihren Zusammenbruchpunkt daran messen kann.
    private void ListenKarte_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Drives Breit, which swaps the Prüfung column for the narrow seal and folds the file
        // buttons into the ⋯ flyout.
        if (DataContext is BelegeViewModel viewModel) viewModel.SetzeBreite(e.NewSize.Width);
    }

    /// Die angezeigte Liste als Tabelle speichern (CSV), geöffnet in Excel oder der Buchhaltung — dieselbe Auswahl wie in der Anzeige.
    private void CsvExport_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Sicher.Lauf(async () =>
    {
        if (DataContext is not BelegeViewModel viewModel) return;
        var fenster = TopLevel.GetTopLevel(this);
        if (fenster is null) return;
        var datei = await fenster.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Belege als CSV speichern",
            SuggestedFileName = $"Belege {DateTime.Now:yyyy-MM-dd}.csv",
            FileTypeChoices = DateiFilter.NurCsv,
        });
        var ziel = datei?.TryGetLocalPath();
        // A cancelled picker or a storage item with no local path yields nothing to write, so the
        // export stops silently.
        if (string.IsNullOrWhiteSpace(ziel)) return;
        try
        {
            // Only I/O and access errors become a status message; anything else propagates to
            // Sicher.Lauf.
            var anzahl = viewModel.ExportiereCsv(ziel);
            viewModel.ExportMeldung = $"{anzahl} Beleg(e) gespeichert: {ziel}";
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            viewModel.ExportMeldung = "Nicht gespeichert: " + ex.Message;
        }
    }, "CSV-Export");
}
