/*
 * Code-behind for a customer view that, when its view model turns on the removal prompt, scrolls
 * the removal card into view, and imports a CSV by letting the user pick one file and passing its
 * local path to the view model. The property-change subscription follows DataContext, moving from
 * the old view model to the new one on each change.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class KundenAnsicht : UserControl
{
    private KundenViewModel? _vm;

    public KundenAnsicht()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribe the previous view model first, so a replaced DataContext no longer triggers
        // Geaendert.
        if (_vm != null)
        {
            _vm.PropertyChanged -= Geaendert;
        }
        _vm = DataContext as KundenViewModel;
        if (_vm != null)
        {
            _vm.PropertyChanged += Geaendert;
        }
    }

    /// <summary>
    /// Holt die Karte zum Entfernen in die Sicht, sobald sie eingeblendet wird – sie liegt am
    /// unteren Ende der Detailansicht. Nur beim Einblenden, nicht bei jeder anderen Änderung.
    /// </summary>
    private void Geaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(KundenViewModel.EntfernenFragen)
            && _vm?.EntfernenFragen == true)
        {
            // Posted at Background priority instead of running at once, so the scroll waits behind
            // higher-priority UI work queued after the card became visible.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => this.FindControl<Border>("EntfernenKarte")?.BringIntoView(), Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private void CsvImport_Click(object? sender, RoutedEventArgs e)
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not KundenViewModel vm) return;
            var oben = TopLevel.GetTopLevel(this);
            if (oben == null) return;
            var dateien = await oben.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Kundenliste (CSV) wählen",
                AllowMultiple = false,
                FileTypeFilter = DateiFilter.NurCsvText,
            });
            // A cancelled picker gives no files, and a file without a local path gives null; both
            // skip the import.
            var pfad = dateien is { Count: > 0 } ? dateien[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
            {
                vm.ImportiereCsv(pfad);
            }
        }, "Kunden-CSV-Import");
    }
}
