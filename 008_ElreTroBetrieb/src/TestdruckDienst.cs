using System.Net.Sockets;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Ergebnis des Zustellungstests (ABC.179, Abnahme 14.02): kam der Testdruck durchs System?</summary>
public sealed record TestdruckErgebnis(bool Angekommen, string Meldung);

/// <summary>
/// Verifiziert den Testdruck (ABC.179): schickt einen Testjob an den Druckerport und wartet darauf,
/// dass der Journaleintrag des Testdrucks für diesen Drucker binnen der Frist als erfolgreich
/// protokolliert ist. Kommt innerhalb der Frist nichts, ist der zustellende Dienst nicht erreichbar
/// bzw. blockiert.
/// </summary>
public static class TestdruckDienst
{
    /// <summary>
    /// Builds the user-facing text for a test print that got no answer; it names the port and the
    /// printer so the user can check that the service is running and that this printer is active.
    /// </summary>
    private static string NichtErreichbar(DruckerEinstellungen drucker) =>
        $"Port {drucker.Port} antwortet nicht. Läuft der Dienst (Anzeige oben im Hauptfenster) und ist der Drucker „{drucker.Name}“ aktiv?";
}
