/*
 * A window that shows an e-invoice check view model and, when that model raises its PDF request,
 * asks the user for a target path and hands it back for saving.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class ERechnungAnsicht : Window
{
    public ERechnungAnsicht()
    {
        OberflaecheAufbauen();
    }

    public ERechnungAnsicht(ERechnungAnsichtViewModel vm) : this()
    {
        DataContext = vm;
        // Der Fenstertitel trägt den Dateinamen
        //  ("E-Rechnung prüfen – Rechnung.pdf" o.Ä.).
        Title = $"E-Rechnung prüfen – {vm.Dateiname}";
        // The window answers the model's save request by opening its own dialog.
        vm.PdfSpeichernAngefordert += FrageNachPdf;
    }

    /// Speichert die lesbare PDF – mit dem Dateidialog, den das Fenster selbst stellt.
    private void FrageNachPdf()
    {
        Sicher.Lauf(async () =>
        {
            // If DataContext no longer holds this view model type, the request is ignored.
            if (DataContext is not ERechnungAnsichtViewModel vm) return;
            var pfad = (await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Lesbare PDF speichern unter",
                SuggestedFileName = vm.PdfDateiname,
                DefaultExtension = "pdf",
                FileTypeChoices = DateiFilter.NurPdf,
            }))?.TryGetLocalPath();

            // A cancelled dialog, or a file with no local path, yields null, so nothing is saved.
            if (!string.IsNullOrWhiteSpace(pfad)) vm.SpeichereUnter(pfad);
        }, "E-Rechnung prüfen: PDF speichern");
    }
}
