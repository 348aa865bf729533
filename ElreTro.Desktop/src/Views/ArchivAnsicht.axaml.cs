using System;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

// Die Code-Behind der Archiv-Ansicht; sie bleibt dünn. Der Rest der Bedienung -- Suchen,
// Filtern, Herunterladen, Sperren, Löschen -- ist XAML und Befehle im `ArchivViewModel`.
public partial class ArchivAnsicht : UserControl
{
    private ArchivViewModel? _vm;

    public ArchivAnsicht() => InitializeComponent();

    // Wechselt der `DataContext`, wird das Ereignis vom alten ViewModel gelöst und beim
    // neuen angemeldet.
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model first, so a swap never leaves two handlers
        // registered and the old view model never keeps calling into this view.
        if (_vm != null)
            _vm.SpeichernUnterAngefordert -= SpeichernUnter;
        _vm = DataContext as ArchivViewModel;
        if (_vm != null)
            _vm.SpeichernUnterAngefordert += SpeichernUnter;
    }

    // "Speichern unter": der Systemdialog öffnet sich zu diesem Fenster und holt sich den
    // Zielpfad; das ViewModel schreibt die Datei dorthin (der Endnutzer hat den Pfad in
    // diesem Dialog gewählt -- das ist die Absicht).
    private void SpeichernUnter(ArchivVersionZeile zeile)
    {
        Sicher.Lauf(async () =>
        {
            if (_vm == null || zeile.ERechnung == null)
                return;
            // The control may no longer be attached to a window, so no dialog can be opened.
            var oberste = TopLevel.GetTopLevel(this);
            if (oberste == null)
                return;
            var datei = await oberste.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "E-Rechnung speichern unter",
                SuggestedFileName = zeile.ERechnung.Name,
            });
            // The result is null when the dialog is cancelled or the chosen item has no local file
            // path; nothing is written then.
            var pfad = datei?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(pfad))
                _vm.SpeichereUnter(zeile, pfad);
        }, "Archiv: Speichern unter");
    }
}
