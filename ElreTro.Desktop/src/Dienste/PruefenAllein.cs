using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.ViewModels;
using ElreTro.Desktop.Views;
using ElreTro.Pdf;

namespace ElreTro.Desktop.Dienste;

/// <summary>
///     Die eigenständige Prüfung einer einzelnen Datei – das Prüffenster ist dabei das Hauptfenster.
/// </summary>
internal static class PruefenAllein
{
    /// <summary>Macht das Fenster zum Hauptfenster – das Programm läuft allein für diese Datei.</summary>
    public static void Starte(IClassicDesktopStyleApplicationLifetime desktop, Arbeitsumgebung umgebung, string pfad,
        WindowIcon icon)
    {
        // The design is applied before the window is created so it opens in the stored appearance.
        Erscheinungsbild.Anwenden(OberflaechenEinstellungen.Lade(umgebung).Design);
        // Jede Prüfung mit Ergebnis wird als zuletzt geprüft gemerkt.
        var fenster = Fenster(pfad,
            pruefung => ZuletztGeprueft.Merke(umgebung, ERechnungPruefenViewModel.EintragAus(pruefung)));
        fenster.Icon = icon;
        // The check window is the only main window, so closing it ends the program.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        desktop.MainWindow = fenster;
    }

    /// <summary>
    ///     Das Prüffenster für die Datei – oder ein Hinweis, wenn sie sich nicht lesen lässt. Gemeldet wird nur eine
    ///     Prüfung mit Ergebnis.
    /// </summary>
    public static Window Fenster(string pfad, System.Action<ERechnungAnsichtViewModel> geprueft)
    {
        Window fenster;
        try
        {
            // Only a read failure from opening the file is caught and shown as a notice; other
            // exceptions pass through.
            ERechnungAnsichtViewModel ansicht = new(ERechnungBetrachter.Oeffne(pfad), false);
            ansicht.Geprueft += pruefung =>
            {
                // Checks with an empty short result are not reported, so they never reach the
                // recently-checked list.
                if (pruefung.Kurzergebnis.Length > 0)
                {
                    geprueft(pruefung);
                }
            };
            fenster = new ERechnungAnsicht(ansicht);
            // The check window is kept on screen, though its position is not remembered between
            // runs.
            FensterGedaechtnis.PasseAnArbeitsbereichAn(fenster);
        }
        catch (ERechnungLeseException fehler)
        {
            fenster = Hinweis(Path.GetFileName(pfad), fehler.Message);
        }

        // Both the check window and the notice open centered, overriding any earlier startup
        // location.
        fenster.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return fenster;
    }

    /// <summary>Ein freundliches Hinweis-Fenster, wenn die Datei nicht geprüft werden kann.</summary>
    internal static Window Hinweis(string datei, string grund)
    {
        Button schliessen = new()
        {
            Name = "HinweisSchliessen", Content = "Schließen",
            HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true
        };
        Window fenster = new()
        {
            Title = $"E-Rechnung prüfen – {datei}",
            Width = 480d,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(24d),
                Spacing = 12d,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Diese Datei lässt sich nicht als E-Rechnung prüfen", FontSize = 16d,
                        FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock { Name = "HinweisText", Text = $"{datei}: {grund}", TextWrapping = TextWrapping.Wrap },
                    schliessen
                }
            }
        };
        schliessen.Click += (_, _) => fenster.Close();
        return fenster;
    }
}
