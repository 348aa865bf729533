/*
 * Lets the user pick one or more receipt or image files and passes each file's local path, one
 * after another, to the shell view model for processing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElreTro.Desktop.ViewModels;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Hauptfenster – Host für die Seitenansichten (Home / Archiv / Kunden / E-Rechnungen
/// prüfen) mit Tab-Leiste.
/// </summary>
public partial class HauptFenster : Window
{
    public HauptFenster()
    {
        InitializeComponent();
    }

    private async void BelegWaehlen_Click(object? sender, RoutedEventArgs e)
    {
        // Without a ShellViewModel as DataContext there is nowhere to send files, so the click
        // does nothing.
        if (DataContext is not ShellViewModel shell)
        {
            return;
        }

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        // Both a missing top level and a null picker result become an empty list, which makes the
        // loop below skip.
        IReadOnlyList<IStorageFile> files =
            topLevel is null
                ? []
                : await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Beleg wählen",
                    AllowMultiple = true,
                    FileTypeFilter =
                    [
                        new FilePickerFileType("Belege und Bilder")
                        {
                            Patterns = ["*.pdf", "*.xml", "*.png", "*.jpg", "*.jpeg", "*.tif", "*.tiff"],
                        },
                        FilePickerFileTypes.Pdf,
                    ],
                })
            ?? [];

        foreach (IStorageFile file in files)
        {
            // Each call is awaited before the next starts, so files are processed strictly in
            // picker order.
            await shell.VerarbeiteAsync(file.Path.LocalPath);
        }
    }
}
