/*
 * Sorts each start by its command line. The elevated printer step and the remove-all-printers mode
 * run without a window and return their own exit codes. Every other start sets the base folder
 * first, because the single-instance channel name comes from it. A check request goes to a running
 * instance when one answers; otherwise it opens a window that ends the process when it closes. A
 * normal start takes the instance channel and runs the desktop until it is shut down explicitly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ElreTro.Core;
using ElreTro.Desktop.Dienste;

namespace ElreTro.Desktop;

/// <summary>Startpunkt.</summary>
static class Program {
    /// <summary>Aufruf: optional <c>--basis &lt;Ordner&gt;</c>. Läuft schon eine Instanz, erhält sie den Aufruf, und dieser Aufruf endet.</summary>
    [STAThread]
    public static int Main(string[] args) {
        // This test comes before anything else, so the elevated child process sets no base folder,
        // touches no instance channel and opens no window.
        if(args.Length > 0 && args[0] == WindowsDrucker.Argument) {
            return WindowsDrucker.Hauptprogramm(args);
        }
        if(args.Length > 0 && args[0] == WindowsDrucker.AlleEntfernenArgument) {
            OrdnerKonventionen.SetzeBasis(ArgumentWert(args, "--basis"));
            return WindowsDrucker.AlleEntfernen();
        }
        // This must come before Basis() and Umgebung() are read below, or the channel and the
        // folder hints would use the wrong base folder.
        OrdnerKonventionen.SetzeBasis(ArgumentWert(args, "--basis"));

        string channel = EinzigeInstanz.NameFuer(OrdnerKonventionen.Basis());
        string wunsch = EinzigeInstanz.PruefWunsch(args);
        if(wunsch != null && wunsch.Length > 0) {
            // Eine laufende App übernimmt die Prüfung über den Kanal.
            // Ohne laufende App öffnet der Aufruf ein eigenes Fenster und
            // endet, sobald es geschlossen wird.
            if(EinzigeInstanz.LaeuftSchon(channel)
               && EinzigeInstanz.SendeAnLaufende(channel,
                                                 EinzigeInstanz.NachrichtAus(args),
                                                 3000)) {
                return 0;
            }
            Desktop.App.NurPruefen = wunsch;
            Absturzfaenger.Registriere("Pruefen");
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);
            return 0;
        }

        // A background start passes null instead of a message for the running instance. The call
        // waits up to ten seconds.
        var instanz = EinzigeInstanz.HoleOderGibWeiter(channel, Desktop.App.ImHintergrund(args) ? null : EinzigeInstanz.NachrichtAus(args), TimeSpan.FromSeconds(10));
        if(instanz == null) {
            return 0; // eine war schon da
        }
        Desktop.App.Instanz = instanz;
        Absturzfaenger.Registriere("Desktop");
        OrdnerHinweise.Anlegen(OrdnerKonventionen.Umgebung());
        // With OnExplicitShutdown, closing the main window does not end the process, unlike the
        // check-only run above.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        return 0;
    }

    /// <summary>Avalonia-App.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Desktop.App>()
                     .UsePlatformDetect()
                     .LogToTrace();

    /// <summary>
    /// Returns the value after the first case-insensitive match. The loop stops one short of the
    /// end, so an option given last has no value. For example, ["--basis"] gives null and ["x",
    /// "--BASIS", "D:\a"] gives "D:\a".
    /// </summary>
    private static string? ArgumentWert(string[] args, string option) {
        for(int i = 0; i < args.Length - 1; i++) {
            if(string.Equals(args[i], option, StringComparison.OrdinalIgnoreCase)) {
                return args[i + 1];
            }
        }
        return null;
    }
}
