using System.Threading.Tasks;

namespace ElreTro.Core;

/// <summary>
/// Schreibt nicht behandelte Ausnahmen der Anwendung und unbeobachtete
/// Task-Ausnahmen ins Protokoll.
/// </summary>
public static class Absturzfaenger
{
    private static int _registriert;

    /// <summary>Registriert die Fänger je Laufzeit genau einmal.</summary>
    public static void Registriere(string programm)
    {
        // Exchange makes registration atomic: the first caller sets the flag and attaches the
        // handlers, every later or concurrent call returns, so no handler is ever attached twice.
        if (Interlocked.Exchange(ref _registriert, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            MeldeAbsturz(programm, e.ExceptionObject as Exception, e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            MeldeAbsturz(programm, e.Exception, beendetProgramm: false);
            // Marking the exception observed keeps the runtime from escalating it once it has been
            // logged.
            e.SetObserved();
        };
    }

    public static void MeldeAbsturz(string programm, Exception? ausnahme, bool beendetProgramm)
    {
        // Logging runs while the process may be dying; a failure in the log itself must not raise
        // a second exception from the handler.
        try
        {
            var art = beendetProgramm ? "Absturz" : "Nicht behandelte Ausnahme";
            Protokoll.Fehler($"{art} ({programm}): {ausnahme?.ToString() ?? "unbekannte Ausnahme"}");
        }
        catch (Exception)
        {
            // Die Meldung darf den Abbruch nicht selbst behindern.
        }
    }
}
