using System.Runtime.InteropServices;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Eine Störung als Satz, den ein Mensch lesen kann – etwa beim Einlesen, Sichern, Speichern oder Suchen.</summary>
public static class FehlerText
{
    /// <summary>Die Ursache als Satz für den Menschen – nicht den Fachnamen der Ausnahme (Zugriff verweigert, Datei nicht gefunden, Ordner nicht erreichbar, gerade gesperrt, keine Antwort) und, wo keiner der bekannten Fälle trifft, den Text des Fehlers selbst.</summary>
    public static string Ursache(Exception ex)
    {

        // Eine einzelne gebündelte Störung wird unter ihrer eigenen Ursache gemeldet.
        if (ex is AggregateException gehaeuft && gehaeuft.InnerExceptions is { Count: 1 })
            return Ursache(gehaeuft.InnerExceptions[0]);

        // These are the low words of Windows error codes for sharing and lock violations and for
        // an unreachable network path or name.
        const int ZugriffsVerletzung = 0x20, Sperrverletzung = 0x21, NetzpfadNichtGefunden = 0x35, NetzwerkName = 0x43;
        // Only the low 16 bits are compared, so the facility part of the HResult does not matter.
        var code = ex.HResult & 0xFFFF;
        // Order matters: the specific exception types must come before the general IOException,
        // which also catches the ones not matched above.
        return ex switch
        {
            UnauthorizedAccessException => "Kein Zugriff auf die Datei oder den Ordner.",
            FileNotFoundException => "Die Datei wurde nicht gefunden.",
            DirectoryNotFoundException => "Der Ordner ist nicht erreichbar (nicht vorhanden oder das Netzwerk fehlt).",
            IOException when code is ZugriffsVerletzung or Sperrverletzung =>
                "Die Datei ist gerade in Benutzung oder gesperrt.",
            IOException when code is NetzpfadNichtGefunden or NetzwerkName =>
                "Der Ordner ist im Netzwerk nicht erreichbar.",
            IOException =>
                "Auf die Datei oder den Ordner ließ sich nicht zugreifen: " + ex.Message,
            TimeoutException =>
                "Es kam keine Antwort in der erwarteten Zeit.",
            _ => ex.Message,
        };
    }

    /// <summary>Die <c>Ursache</c> als Statusmeldung – „… hat nicht geklappt: Ursache. Einzelheiten im Protokoll …“; ein fehlender Schlusspunkt der Ursache wird ergänzt.</summary>
    public static string Meldung(string was, Exception ex)
    {
        // An empty cause gets no full stop, and a cause ending in ".", "!" or "?" is left as it
        // is.
        var ursache = Ursache(ex).TrimEnd();
        if (ursache.Length > 0 && ursache[^1] is not ('.' or '!' or '?'))
            ursache += ".";
        return was + " hat nicht geklappt: " + ursache
            + " Einzelheiten im Protokoll („?“ → Protokoll anzeigen).";
    }
}
