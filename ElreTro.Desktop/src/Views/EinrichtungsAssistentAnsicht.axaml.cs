using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Ansicht für den Einrichtungsassistenten.
/// </summary>
public partial class EinrichtungsAssistentAnsicht : UserControl
{
    public EinrichtungsAssistentAnsicht()
    {
        InitializeComponent();
        // The step bar, its titles and the frame around the steps are built in code.
        AssistentSchrittleiste.ItemsPanel = SchrittLeistenVorlage;
        AssistentSchrittleiste.ItemTemplate = SchrittTitelVorlage;
        AssistentRahmen.Template = RahmenVorlage;
    }

    /// <summary>
    /// Öffnet den nativen Dateidialog zur Auswahl des Rechnungsordners.
    /// </summary>
    private void Ordner_Click(object? sender, RoutedEventArgs e)
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not EinrichtungsAssistentViewModel vm)
                return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;
            var ordner = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Rechnungsordner wählen",
                AllowMultiple = false,
            });
            var pfad = ordner is { Count: > 0 } ? ordner[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
            {
                vm.SetzeRechnungsordner(pfad);
            }
        }, "Rechnungsordner wählen");
    }

    /// <summary>
    /// Öffnet den nativen Dateidialog zur Auswahl des Archivordners.
    /// </summary>
    private void ArchivOrdner_Click(object? sender, RoutedEventArgs e)
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not EinrichtungsAssistentViewModel vm)
                return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;
            var ordner = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Archivordner wählen",
                AllowMultiple = false,
            });
            var pfad = ordner is { Count: > 0 } ? ordner[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
            {
                vm.SetzeArchivordner(pfad);
            }
        }, "Archivordner wählen");
    }

    /// <summary>
    /// Öffnet den nativen Dateidialog zur Auswahl einer Briefpapier-PDF.
    /// </summary>
    private void Briefpapier_Click(object? sender, RoutedEventArgs e)
    {
        Sicher.Lauf(async () =>
        {
            if (DataContext is not EinrichtungsAssistentViewModel vm)
                return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;
            var dateien = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Briefpapier-PDF wählen",
                AllowMultiple = false,
                FileTypeFilter = DateiFilter.NurPdf,
            });
            var pfad = dateien is { Count: > 0 } ? dateien[0]?.TryGetLocalPath() : null;
            if (!string.IsNullOrWhiteSpace(pfad))
            {
                vm.SetzeBriefpapier(pfad);
            }
        }, "Briefpapier wählen");
    }
}
