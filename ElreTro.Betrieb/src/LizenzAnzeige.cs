/*
 * Builds the text lines that show the licence state, from the licence, today's date, the number of
 * occupied PCs and the companies that FirmenImDatenordner reads from the data folder. An invalid
 * stored key first adds an error line. Without a key the list ends after a single demo or
 * full-version line. With a key it goes on with the number, validity, PCs, companies and modules.
 */
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Die Zeilen, die den Lizenzstand anzeigen.</summary>
public static class LizenzAnzeige
{
    public static IReadOnlyList<string> Zeilen(
        Lizenz lizenz,
        DateOnly heute,
        int pcsBelegt,
        IReadOnlyList<(string Name, Stammdaten Stammdaten)> firmen)
    {
        ArgumentNullException.ThrowIfNull(lizenz);
        ArgumentNullException.ThrowIfNull(firmen);
        var zeilen = new List<string>();
        // The error line does not stop the rest of the output.
        if (lizenz.Fehler.Length > 0)
            zeilen.Add("Der gespeicherte Lizenzschlüssel gilt nicht: " + lizenz.Fehler);
        if (!lizenz.HatSchluessel)
        {
            // Ohne Schlüssel: Demo oder Vollversion ohne Beschränkung.
            zeilen.Add(lizenz.IstDemo
                ? lizenz.Hinweis(heute) + " Mit einem Lizenzschlüssel wird daraus die Vollversion."
                : "Vollversion ohne Lizenzschlüssel (ohne Beschränkung).");
            return zeilen;
        }

        zeilen.Add($"Lizenz {lizenz.Lizenznummer} – {lizenz.Bezeichnung()}, Edition {lizenz.Edition}.");
        zeilen.Add("Gültig bis: " + Datum(lizenz.GueltigBis)
                   + (lizenz.IstAbgelaufen(heute) ? " (abgelaufen)" : string.Empty)
                   + " · Updates bis: " + Datum(lizenz.UpdatesBis));
        zeilen.Add($"PCs: {pcsBelegt} von {lizenz.Arbeitsplaetze} (letzte 30 Tage)");
        // The company line is left out when no company was found.
        if (firmen.Count > 0)
        {
            zeilen.Add("Firmen: " + string.Join(", ", firmen.Select(f =>
                f.Name + (lizenz.EnthaeltFirma(f.Stammdaten) ? " ✓" : " – nicht in der Lizenz"))));
        }

        zeilen.Add("Module: " + (lizenz.Module == Modul.Alle
            ? "alle"
            : lizenz.Module.ToString()));
        return zeilen;
    }

    /// <summary>
    /// Die Firmen im Datenordner samt ihren Stammdaten. Eine Firma, deren Stammdaten
    /// nicht zu lesen sind, fällt hier mit einer Warnung heraus.
    /// </summary>
    public static IReadOnlyList<(string Name, Stammdaten Stammdaten)> FirmenImDatenordner(Arbeitsumgebung umgebung)
    {
        var firmen = new List<(string, Stammdaten)>();
        foreach (var name in DatenordnerWechsel.FirmenIn(umgebung.DatenBasis()))
        {
            // Each company is loaded in its own try, so an unreadable file drops only that
            // company.
            try
            {
                firmen.Add((name, StammdatenDienst.Lade(umgebung.StammdatenDateiFuer(name))));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // Eine beschädigte Stammdatendatei sperrt den Abgleich nicht.
                Protokoll.Warnung($"Stammdaten von {name} nicht lesbar ({ex.Message}).");
            }
        }

        return firmen;
    }

    /// <summary>
    /// A missing date shows as "unbefristet", and the invariant culture keeps the format
    /// day.month.year independent of the system settings.
    /// </summary>
    private static string Datum(DateOnly? tag) => tag?.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "unbefristet";
}
