/*
 * Click handlers for the settings view let the user pick a file through the window's storage
 * provider and hand its local path to the settings view model, either to save a backup, restore
 * one or import a letterhead PDF. Each body runs through Sicher.Lauf with a label. A cancelled
 * dialog or a file without a local path ends the handler with no action.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;
using System.IO;

namespace ElreTro.Desktop.Views;

public partial class EinstellungenAnsicht : UserControl
{
    private void AllesSichern_Click(object? sender, RoutedEventArgs e) => Sicher.Lauf(async () =>
    {
        // The pattern checks the view model type and binds its Allgemein part in one step; the
        // top-level window is needed because the storage provider hangs off it.
        if (DataContext is not EinstellungenViewModel { Allgemein: var allgemein }
            || TopLevel.GetTopLevel(this) is not { } oben) return;

        var datei = await oben.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Alles sichern",
            SuggestedFileName = allgemein.SicherungDateiname,
            FileTypeChoices = DateiFilter.NurSicherung,
        });
        string? ziel = datei?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(ziel))
            await allgemein.SichereAsync(ziel);
    }, "Datensicherung");

    private void SicherungZurueckholen_Click(object? sender, RoutedEventArgs e) => Sicher.Lauf(async () =>
    {
        if (DataContext is not EinstellungenViewModel { Allgemein: var allgemein }
            || TopLevel.GetTopLevel(this) is not { } oben) return;

        var dateien = await oben.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Sicherung zurückholen",
            AllowMultiple = false,
            FileTypeFilter = DateiFilter.NurSicherung,
        });
        // Only the first picked file is used; an empty or null result gives a null path, which the
        // next check turns into a no-op.
        string? quelle = dateien is { Count: > 0 } ? dateien[0]?.TryGetLocalPath() : null;
        if (!string.IsNullOrWhiteSpace(quelle))
            await allgemein.HoleZurueckAsync(quelle);
    }, "Datensicherung zurückholen");

    private void DateiWaehlen_Click(object? sender, RoutedEventArgs e) => Sicher.Lauf(async () =>
    {
        // The button's Tag names the target field, so a button without a string Tag is ignored.
        if (sender is not Button { Tag: string feld }
            || DataContext is not EinstellungenViewModel { Drucker: var drucker }) return;

        if (TopLevel.GetTopLevel(this) is not { } oben)
            return;

        // Only the Briefpapier field is handled; any other Tag returns before a dialog opens.
        if (feld != "Briefpapier")
            return;

        var dateien = await oben.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Briefpapier-PDF wählen",
            AllowMultiple = false,
            FileTypeFilter = DateiFilter.NurPdf,
        });
        string? quelle = dateien is { Count: > 0 } ? dateien[0]?.TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(quelle)) return;

        // The bare file name, such as letterhead.pdf from a full path, goes in as both the second
        // and third argument.
        string name = Path.GetFileName(quelle);
        drucker.Briefpapier.Importiere(quelle, name, name);
    }, "Datei wählen");
}
