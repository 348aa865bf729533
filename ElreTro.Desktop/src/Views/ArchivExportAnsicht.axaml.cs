/*
 * Lets the user choose one export target folder with the platform folder picker and stores its
 * local path in the view model's Ziel property.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class ArchivExportAnsicht : UserControl
{
    public ArchivExportAnsicht()
    {
        InitializeComponent();
    }
    private void Ziel_Click(object sender, RoutedEventArgs e)
        => Sicher.Lauf(async () =>
        {
            // Without an ArchivExportViewModel or a top level there is nothing to set and no
            // storage provider, so the click does nothing.
            if (DataContext is not ArchivExportViewModel vm
                || TopLevel.GetTopLevel(this) is not { } oben)
                return;

            var ordner = await oben.StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    Title = "Zielordner für den Export wählen",
                    AllowMultiple = false,
                });
            if (ordner is { Count: > 0 })
            {
                var pfad = ordner[0]?.TryGetLocalPath();
                // A cancelled picker or a folder with no local path leaves Ziel unchanged.
                if (!string.IsNullOrWhiteSpace(pfad))
                    vm.Ziel = pfad;
            }
        }, "Zielordner wählen");
}
