/*
 * Command-line step of the setup: it optionally switches the base folder with --basis, stores the
 * key given with --schluessel, and writes a report to the --ergebnis target or the given writer.
 * The return value is 0 when the key was stored and 1 otherwise, also when it was rejected or
 * could not be written.
 */
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Trägt beim Setup den Lizenzschlüssel aus der Befehlszeile ein und meldet das Ergebnis.
/// </summary>
public static class LizenzSetup
{
    public const string Argument = "--setup-lizenz";

    public static int Hauptprogramm(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var basis = DatenordnerSetup.ArgumentWert(args, "--basis");
        // Without --basis the current base folder stays in use.
        if (basis is not null) OrdnerKonventionen.SetzeBasis(basis);
        return Hauptprogramm(args, OrdnerKonventionen.Umgebung(), Console.Out);
    }

    internal static int Hauptprogramm(string[] args, Arbeitsumgebung umgebung, TextWriter ausgabe)
    {
        ArgumentNullException.ThrowIfNull(args);
        string bericht;
        bool gespeichert;
        Lizenz lizenz;
        try
        {
            gespeichert = Lizenz.SpeichereSchluessel(umgebung, Wert("--schluessel"), out lizenz);
            bericht = gespeichert
                ? $"Lizenzschlüssel eingetragen: Lizenz {lizenz.Lizenznummer}, {lizenz.Bezeichnung()}."
                : "Der Lizenzschlüssel wurde nicht eingetragen: " + lizenz.Fehler
                  + " Er lässt sich später unter Einstellungen → Programm → Lizenz eintragen.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File errors become a report with exit code 1 instead of an exception.
            bericht = "Der Lizenzschlüssel ließ sich nicht speichern: " + ex.Message;
            gespeichert = false;
        }

        // Only success is logged, but the report is written in every case.
        if (gespeichert) Protokoll.Info(bericht);
        DatenordnerSetup.Schreibe(Wert("--ergebnis"), bericht, ausgabe);
        return gespeichert ? 0 : 1;

        // Reads the value of an option from the captured arguments.
        string? Wert(string option) => DatenordnerSetup.ArgumentWert(args, option);
    }
}
