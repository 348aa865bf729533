/*
 * Code-behind for a settings view that reacts to its view model and to button clicks. When the
 * data context changes, it moves its PropertyChanged subscription to the new view model, so a set
 * DiagnoseZeigen flag scrolls the diagnosis block into view once and is then cleared. Placeholder
 * buttons pass their Tag text to FuegeEin, which replaces the selection or inserts at the caret of
 * a target field. Folder buttons open the window's folder picker and write the chosen local path
 * into the matching view model property.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;
using System;
using System.Linq;

namespace ElreTro.Desktop.Views {
  public partial class EinstellungenAnsicht : UserControl {
    /// <summary>
    /// Remembers the last focused placeholder field and keeps it after focus moves to a button, so
    /// a placeholder click still targets that field; it is null until such a field gets focus.
    /// </summary>
    TextBox? _platzhalterZiel;

    /// <summary>
    /// Kept so the handler can be detached from the old view model before it is attached to the new
    /// one.
    /// </summary>
    EinstellungenViewModel? _vm;

    public EinstellungenAnsicht() => InitializeComponent();

    protected override void OnDataContextChanged(EventArgs e) {
      base.OnDataContextChanged(e);
      // Detaching first stops a replaced view model from still triggering scrolls in this view.
      if (_vm != null) _vm.PropertyChanged -= Geaendert;
      _vm = DataContext as EinstellungenViewModel;
      if (_vm != null) _vm.PropertyChanged += Geaendert;
      // Also checked immediately, because the flag may already be true when the view model is
      // assigned.
      HoleDiagnoseInsBild();
    }

    void Geaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
      if (e.PropertyName == nameof(EinstellungenViewModel.DiagnoseZeigen)) HoleDiagnoseInsBild();
    }

    // Ein Sprung zur Diagnose holt den Block ins Bild, sobald der Programm-Reiter aufgebaut ist.
    void HoleDiagnoseInsBild() {
      if (_vm is not { DiagnoseZeigen: true } vm) return;
      // Clearing the flag makes the jump happen once; if this raises PropertyChanged, the
      // re-entered call sees false and returns.
      vm.DiagnoseZeigen = false;
      // Background priority runs this after pending layout work, and the ?. skips the scroll if no
      // Border named AbschnittDiagnose is found.
      Avalonia.Threading.Dispatcher.UIThread.Post(
        () => this.FindControl<Border>("AbschnittDiagnose")?.BringIntoView(), Avalonia.Threading.DispatcherPriority.Background);
    }
    // Merkt sich das zuletzt angesteuerte Feld eines Platzhalter-Bandes
    // — unabhängig davon, welchen der Knöpfe man zuletzt angetippt hat.
    void PlatzhalterZiel_GotFocus(object? sender, FocusChangedEventArgs e) {
      if (sender is TextBox box) _platzhalterZiel = box;
    }

    void Platzhalter_Click(object? sender, RoutedEventArgs e) {
      if (sender is not Button { Tag: string platzhalter }) return;
      // Without a remembered field, the text goes to MailBetreff; if that field is absent too,
      // nothing happens.
      TextBox? ziel = _platzhalterZiel ?? this.FindControl<TextBox>("MailBetreff");
      if (ziel is null) return;
      FuegeEin(ziel, platzhalter);
    }

    // "Selbst benennen": der angetippte Platzhalter wird am Cursor bzw.
    // User-Auswahl ins Feld "Dateiname" eingefügt.
    void DateiPlatzhalter_Click(object? sender, RoutedEventArgs e) {
      if (sender is not Button { Tag: string platzhalter }) return;
      if (this.FindControl<TextBox>("DateiMuster") is { } box)
        FuegeEin(box, platzhalter);
    }

    // "Bezahlcode" Zweck: der angetippte Platzhalter wird am Cursor bzw.
    // User-Auswahl ins Feld "Zweck/Nachricht" eingefügt.
    void ZweckPlatzhalter_Click(object? sender, RoutedEventArgs e) {
      if (sender is not Button { Tag: string platzhalter }) return;
      if (this.FindControl<TextBox>("FirmaBezahlCodeZweck") is { } box)
        FuegeEin(box, platzhalter);
    }

    // Setzt den Text an der aktuellen Auswahl bzw. Cursor-Position des
    // Textfelds ein.
    internal static void FuegeEin(TextBox box, string einfuegen) {
      string text = box.Text ?? string.Empty;
      // Ordering and clamping the bounds handle reversed or out-of-range selections; for example,
      // "Rechnung" with a selection from 3 to 0 gives von 0 and bis 3, and inserting "X" yields
      // "Xhnung".
      int von = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, text.Length);
      int bis = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, text.Length);
      // With an empty selection, the caret position is used as the insertion point.
      if (von == bis) von = bis = Math.Clamp(box.CaretIndex, 0, text.Length);
      box.Text = text.Substring(0, von) + einfuegen + text.Substring(bis);
      box.CaretIndex = von + einfuegen.Length;
      // Collapsing the selection leaves the caret just after the inserted text instead of
      // selecting it.
      box.SelectionStart = box.SelectionEnd = box.CaretIndex;
      box.Focus();
    }

    void OrdnerWaehlen_Click(object? sender, RoutedEventArgs e) {
      Sicher.Lauf(async () => {
        if (sender is not Button { Tag: string feld } ||
            DataContext is not EinstellungenViewModel { Drucker: var drucker })
          return;
        TopLevel? oben = TopLevel.GetTopLevel(this);  // der Wähler ist modal zum Fenster
        if (oben == null) return;
        var wahl = await oben.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
          Title = "Ordner wählen", AllowMultiple = false });
        // TryGetLocalPath can return null for non-local storage, and a blank path leaves every
        // setting unchanged.
        string? pfad = wahl is { Count: > 0 }
          ? wahl[0]?.TryGetLocalPath() : null;
        if (string.IsNullOrWhiteSpace(pfad)) return;
        // The Tag must name one of the three DruckerViewModel properties; any other tag is
        // ignored.
        switch (feld) {
          case nameof(DruckerViewModel.Ausgabeordner):
            drucker.Ausgabeordner = pfad!; break;
          case nameof(DruckerViewModel.Archiv):
            drucker.Archiv = pfad!; break;
          case nameof(DruckerViewModel.LastschriftOrdner):
            drucker.LastschriftOrdner = pfad!; break;
        }
      }, "Ordner wählen");
    }

    void Springe_Click(object? sender, RoutedEventArgs e) {
      // The Tag names the control to scroll to; an unknown name does nothing.
      if (sender is Button { Tag: string ziel } &&
          this.FindControl<Control>(ziel) is { } bereich)
        bereich.BringIntoView();
    }

    void DatenordnerAdmin_Click(object? sender, RoutedEventArgs e) {
      if (this.FindControl<TextBlock>("DatenordnerAdmin") is not { } bereich ||
          this.FindControl<Button>("DatenordnerAdminKnopf") is not { } knopf) return;
      bereich.IsVisible = !bereich.IsVisible;
      knopf.Content = bereich.IsVisible
        ? "Für den Administrator ▾" : "Für den Administrator ▸";
    }

    void DatenordnerWaehlen_Click(object? sender, RoutedEventArgs e) {
      Sicher.Lauf(async () => {
        if (DataContext is not EinstellungenViewModel { Allgemein: var allgemein } ||
          TopLevel.GetTopLevel(this) is not { } oben) return;
        var wahl = await oben.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions {
          Title = "Datenordner wählen", AllowMultiple = false });
        string? pfad = wahl is { Count: > 0 }
          ? wahl[0]?.TryGetLocalPath() : null;
        // The chosen path is only stored in NeuerDatenordner here.
        if (!string.IsNullOrWhiteSpace(pfad)) allgemein.NeuerDatenordner = pfad!;
      }, "Datenordner wählen");
    }
  }
}
