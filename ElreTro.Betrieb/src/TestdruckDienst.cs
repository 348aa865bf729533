using System.Net.Sockets;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Ergebnis des Zustellungstests: kam der Testdruck durchs System?</summary>
public sealed record TestdruckErgebnis(bool Angekommen, string Meldung);

/// <summary>
/// Verifiziert den Testdruck: schickt einen Testjob an den Druckerport und wartet darauf,
/// dass der Journaleintrag des Testdrucks für diesen Drucker binnen der Frist als erfolgreich
/// protokolliert ist. Kommt innerhalb der Frist nichts, ist der zustellende Dienst nicht erreichbar
/// bzw. blockiert.
/// </summary>
public static class TestdruckDienst
{
    /// <summary>So lange wartet der Test auf den Journaleintrag des Dienstes.</summary>
    public static readonly TimeSpan Frist = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Schickt einen Testausdruck (<see cref="Testdruck.Erzeuge"/>) an den Port des Druckers auf
    /// diesem PC und wartet, bis der Dienst ihn im Belegjournal als „Testdruck“ vermerkt hat.
    /// </summary>
    public static TestdruckErgebnis Sende(Arbeitsumgebung umgebung, string firma, DruckerEinstellungen drucker)
    {
        ArgumentNullException.ThrowIfNull(umgebung);
        ArgumentNullException.ThrowIfNull(drucker);
        if (drucker.Port <= 0)
            return new TestdruckErgebnis(false, $"Der Drucker „{drucker.Name}“ hat keinen Port – bitte in den Drucker-Einstellungen einen eintragen.");
        var start = DateTime.Now;
        var pdf = Testdruck.Erzeuge(firma, drucker.Name, start);
        try
        {
            // The print job goes to the loopback port exactly as the Windows TCP/IP port sends it:
            // the raw PDF, then the connection is closed.
            using var client = new TcpClient();
            client.Connect(System.Net.IPAddress.Loopback, drucker.Port);
            client.GetStream().Write(pdf);
            client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException)
        {
            return new TestdruckErgebnis(false, NichtErreichbar(drucker));
        }
        catch (IOException)
        {
            return new TestdruckErgebnis(false, NichtErreichbar(drucker));
        }

        // The journal clock has whole seconds at best, so an entry from the second of sending counts.
        var ab = start.AddSeconds(-1);
        var ende = DateTime.UtcNow + Frist;
        do
        {
            if (BelegJournal.Lese(umgebung, firma, ab.Date).Any(e => e.Status == BelegStatus.Testdruck
                    && e.Drucker == drucker.Name && e.Zeit >= ab))
                return new TestdruckErgebnis(true, Testdruck.AngekommenHinweis);
            Thread.Sleep(250);
        } while (DateTime.UtcNow < ende);
        return new TestdruckErgebnis(false,
            $"Der Testdruck wurde angenommen, kam aber in {Frist.TotalSeconds:0} Sekunden nicht im Journal an. Läuft der Dienst und ist der Drucker „{drucker.Name}“ aktiv?");
    }

    /// <summary>
    /// Builds the user-facing text for a test print that got no answer; it names the port and the
    /// printer so the user can check that the service is running and that this printer is active.
    /// </summary>
    private static string NichtErreichbar(DruckerEinstellungen drucker) =>
        $"Port {drucker.Port} antwortet nicht. Läuft der Dienst (Anzeige oben im Hauptfenster) und ist der Drucker „{drucker.Name}“ aktiv?";
}
