using System.Text.Json;

namespace ElreTro.Core;

/// <summary>
/// Momentaufnahme für die Drucküberwachung. Der Dienst schreibt sie in die Arbeitsumgebung, damit die
/// Drucküberwachung sehen kann, ob er läuft.
/// </summary>
public sealed record DienstStatus(DateTime Zeit, DienstLage Lage, string Konto, string Meldung)
{
    /// <summary>
    /// Only used for writing; reading takes the default options, which accept indented JSON as
    /// well.
    /// </summary>
    private static readonly JsonSerializerOptions Indentiert = new() { WriteIndented = true };

    /// <summary>
    /// Never throws on I/O or access errors, so a failing status write cannot stop the service.
    /// Other exceptions still propagate.
    /// </summary>
    public static void Schreibe(Arbeitsumgebung umgebung, DienstLage lage, string meldung = "")
    {
        try
        {
            var datei = umgebung.DienstStatusDatei();
            // The target folder may not exist yet on first start; CreateDirectory is a no-op when
            // it does.
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            // Local time, not UTC, so the monitor shows the time as the user reads it.
            var inhalt = new DienstStatus(DateTime.Now, lage, DiesesKonto(), meldung);
            File.WriteAllText(datei, JsonSerializer.Serialize(inhalt, Indentiert));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* Statusdatei ist Zugabe – der Dienst arbeitet auch ohne sie weiter. */ }
    }

    /// <summary>Liest die letzte Statusmeldung – oder <c>null</c>, wenn sie fehlt oder nicht lesbar ist.</summary>
    public static DienstStatus? Lese(Arbeitsumgebung umgebung)
    {
        try
        {
            var datei = umgebung.DienstStatusDatei();
            // A missing file yields null, the same as an unreadable or malformed one, so callers
            // cannot tell "never written" from "broken".
            return File.Exists(datei)
                ? JsonSerializer.Deserialize<DienstStatus>(File.ReadAllText(datei))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return null; }
    }

    /// <summary>
    /// Das Konto, unter dem der Dienst läuft, in der Form, in der es auf einer Freigabe berechtigt wird:
    /// Domäne\Benutzer – und als Dienstkonto das Computerkonto.
    /// </summary>
    public static string DiesesKonto()
    {
        var domaene = Environment.UserDomainName;
        var benutzer = Environment.UserName;
        // The machine account name ends in "$", so a service running as the computer account is
        // caught by the second test.
        if (string.Equals(benutzer, "SYSTEM", StringComparison.OrdinalIgnoreCase)
            || string.Equals(benutzer, Environment.MachineName + "$", StringComparison.OrdinalIgnoreCase))
        {
            // „Lokales System“ greift im Netz als Computerkonto zu.
            return domaene + "\\" + Environment.MachineName + "$ (Computerkonto, Dienst als „Lokales System“)";
        }

        if (string.Equals(domaene, "NT SERVICE", StringComparison.OrdinalIgnoreCase))
        {
            // Ein virtuelles Dienstkonto steht auf einer Freigabe als Computername$ – der Name
            // allein findet sich bei der Suche nicht.
            return Environment.MachineName + "$ (Computerkonto, Dienst als „NT SERVICE\\" + benutzer + "“)";
        }

        // Without a domain the plain user name is returned, e.g. a local account "Drucken" stays
        // "Drucken".
        return string.IsNullOrWhiteSpace(domaene) ? benutzer : domaene + "\\" + benutzer;
    }

    /// <summary>
    /// Prüft Lese- und Schreibzugriff auf den Datenordner und die Profilbasis. <c>null</c>, wenn alles
    /// klappt oder kein Datenordner gewählt ist.
    /// </summary>
    public static string? PruefeDatenzugriff(Arbeitsumgebung umgebung)
    {
        var ordner = umgebung.GewaehlterDatenordner();
        // No chosen data folder means nothing to check, which is reported the same as success.
        if (ordner is null)
            return null;
        try
        {
            // Lesen: Ordner auflisten; Schreiben: einmal kurz eine Datei anlegen und löschen.
            if (!Directory.Exists(ordner))
                return "Der Datenordner " + ordner + " ist nicht erreichbar (Freigabe nicht da oder kein Zugriff).";
            // Die Profilbasis muss sich anlegen und lesen lassen.
            var profile = umgebung.ProfileBasis();
            // Creating and then listing the profile base tests both write and read access before
            // the data folder itself is written to.
            Directory.CreateDirectory(profile);
            Directory.GetDirectories(profile);
            // The file name carries the machine name so that several machines checking the same
            // share do not collide on one probe file.
            var pruef = Path.Combine(ordner, ".zugriff-" + Environment.MachineName + ".tmp");
            var jetzt = DateTime.Now;
            // The written text does not matter; only that the write and the delete succeed.
            File.WriteAllText(pruef, jetzt.ToString("O"));
            File.Delete(pruef);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Other exception types are not caught here and reach the caller.
            return "Kein Lese-/Schreibzugriff auf den Datenordner " + ordner + ": " + ex.Message;
        }
    }

    /// <summary>Hinweis, wie dem Dienstkonto Zugriff auf den Datenordner verschafft wird.</summary>
    public static string Abhilfe(string konto) =>
        "Der Dienst greift als " + konto + " zu, nicht mit Ihrem Benutzer. Abhilfe: (1) auf der Freigabe und im Ordner dem Computerkonto bzw. der Gruppe „Domänencomputer“ das Recht „Ändern“ geben, oder (2) in der Dienstverwaltung (services.msc) beim Dienst „BRARITO-ZUGFeRD-Drucker“ unter „Anmelden“ ein Benutzerkonto mit Zugriff eintragen (ohne Domäne nötig: ein Konto, das es mit gleichem Namen und Kennwort auch auf dem Server gibt). Der Dienst versucht es alle 30 Sekunden erneut.";
}
