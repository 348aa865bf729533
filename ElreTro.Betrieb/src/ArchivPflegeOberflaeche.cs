using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Pflege der Belegarchive durch das Programm: je Firma wird jedes Archiv nachgereicht
/// und geprüft, im Hintergrund über einen Zeitgeber. Fehler werden als Warnung
/// protokolliert.
/// </summary>
public static class ArchivPflegeOberflaeche
{
    /// <summary>Der Abstand zwischen zwei Pflegerunden.</summary>
    public static readonly TimeSpan Takt = TimeSpan.FromHours(6);

    /// <summary>Eine Pflegerunde über die Archive der angegebenen Firmen, die der Dienst
    /// nicht sieht. Beim Start wird ein Archiv, dessen letzte Prüfung fehlschlug, sofort
    /// geprüft, sonst nur bei Fälligkeit. Liefert die Zahl der gepflegten Archive.</summary>
    public static int Pflege(
        Arbeitsumgebung umgebung,
        IEnumerable<ProfilDatei> firmen,
        bool beimStart,
        Func<string, bool>? siehtNicht = null)
    {
        // Without an explicit filter, only archives the service cannot see are maintained here, so
        // the service and the program never maintain the same archive.
        siehtNicht ??= DienstOrdnerSicht.DienstSiehtNicht;
        var geprueft = 0;
        foreach (var firma in firmen)
        {
            // Scopes log entries to this company until the end of the loop body, including the
            // warning from the catch.
            using var _ = Protokoll.FuerProfil(firma.Name);
            foreach (var bestand in Belegarchiv.FuerFirma(umgebung, firma).Where(b => siehtNicht(b.Archivordner)))
            {
                try
                {
                    // Backfilling runs before the check so that the check also covers the receipts
                    // that were just backfilled.
                    bestand.Nachreichen();
                    // Only the first round after start checks an archive whose last check failed
                    // immediately; every later round waits for the check to be due.
                    if (beimStart && bestand.LetztePruefung().Item2 is false)
                    {
                        bestand.Pruefe();
                    }
                    else
                    {
                        bestand.PruefeWennFaellig(Belegarchiv.PruefIntervall);
                    }
                    // Counts only archives whose backfill and check completed without an
                    // exception.
                    geprueft++;
                }
                catch (Exception ex)
                {
                    // One failing archive does not abort the round; the remaining archives and
                    // companies are still maintained.
                    Protokoll.Warnung("Belegarchiv: Pflege durch das Programm fehlgeschlagen "
                        + $"({ex.GetType().Name}: {ex.Message}).");
                }
            }
        }
        return geprueft;
    }

    /// <summary>
    /// Startet die Pflege im Hintergrund: die erste Runde nach der angegebenen Wartezeit,
    /// danach im Takt. Die erste Runde gilt als Runde beim Start. Läuft noch eine Runde,
    /// wird die nächste übersprungen.
    /// </summary>
    public static IDisposable Starte(
        Arbeitsumgebung umgebung,
        Func<IEnumerable<ProfilDatei>> firmen,
        TimeSpan ersteRunde)
    {
        var runde = 0;
        var laeuft = 0;
        return new Timer(_ =>
            {
                // A callback that fires while a round is still running returns at once, so rounds
                // never overlap and the skipped round is not made up.
                if (Interlocked.Exchange(ref laeuft, 1) == 1)
                {
                    return;
                }
                try
                {
                    // The counter is raised only when a round actually runs, so exactly the first
                    // round that runs counts as the round at startup.
                    Pflege(umgebung, firmen(), Interlocked.Increment(ref runde) == 1);
                }
                catch (Exception ex)
                {
                    // Catches exceptions from the company enumeration as well, so an error never
                    // escapes into the timer thread.
                    Protokoll.Warnung("Belegarchiv: Pflege durch das Programm fehlgeschlagen "
                        + $"({ex.GetType().Name}: {ex.Message}).");
                }
                finally
                {
                    // Reset in finally so that an exception does not block every later round.
                    Volatile.Write(ref laeuft, 0);
                }
            },
            null,
            ersteRunde,
            Takt);
    }
}
