/*
 * Two click handlers in the settings view let the user pick a file or folder through the window's
 * storage provider. They write the chosen local path into the Drucker object of the view model.
 * Each handler reads its purpose from the clicked button's Tag and needs an EinstellungenViewModel
 * as DataContext and a top-level window. It returns silently if any of these is missing or the
 * dialog yields no local path.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class EinstellungenAnsicht : UserControl
{
    /// <summary>
    /// Öffnet den PDF-Wähler und übernimmt die gewählte Datei als Briefpapier.
    /// </summary>
    private async void BriefpapierImportierenKlick(
        object? sender, RoutedEventArgs e)
    {
        if (sender is not Button knopf || knopf.Tag is not string zweck)
        {
            return;
        }

        if (DataContext is not EinstellungenViewModel modell)
        {
            return;
        }

        var drucker = modell.Drucker;
        var oben = TopLevel.GetTopLevel(this);
        if (oben is null)
        {
            return;
        }

        // Only a Tag of "Briefpapier" goes on, so any other Tag ends the handler before a dialog
        // opens.
        if (zweck != "Briefpapier")
        {
            return;
        }

        var dateien = await oben.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = "Briefpapier-PDF wählen",
                AllowMultiple = false,
                FileTypeFilter = DateiFilter.NurPdf,
            });
        // A cancelled dialog gives an empty list, and a file with no local path gives null; both
        // lead to the early return below.
        var quellpfad = (dateien is not null && dateien.Count > 0)
            ? dateien[0]?.TryGetLocalPath()
            : null;
        if (string.IsNullOrWhiteSpace(quellpfad))
        {
            return;
        }

        var dateiname = System.IO.Path.GetFileName(quellpfad);
        // The bare file name, for example "kopf.pdf" from "C:\Vorlagen\kopf.pdf", is passed as
        // both the second and third argument.
        drucker.Briefpapier.Importiere(quellpfad, dateiname, dateiname);
    }

    /// <summary>Öffnet den Ordner-Wähler für das Zielfeld des geklickten Knopfs.</summary>
    private async void VerzeichnisWähleZiel_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button knopf || knopf.Tag is not string zweck
            || DataContext is not EinstellungenViewModel modell)
        {
            return;
        }

        var drucker = modell.Drucker;
        var oben = TopLevel.GetTopLevel(this);
        if (oben is null)
        {
            return;
        }

        var ordner = await oben.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Ordner wählen", AllowMultiple = false });

        var pfad = (ordner is { Count: > 0 })
            ? ordner[0]?.TryGetLocalPath()
            : null;
        if (string.IsNullOrWhiteSpace(pfad))
        {
            return;
        }

        // A Tag that matches none of the cases leaves every setting unchanged, even though the
        // folder dialog was already shown.
        switch (zweck)
        {
            case "Ausgabeordner":
                drucker.Ausgabeordner = pfad;
                break;
            case "Archiv":
                drucker.Archiv = pfad;
                break;
            case "LastschriftOrdner":
                drucker.LastschriftOrdner = pfad;
                break;
        }
    }
}
