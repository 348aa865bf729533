using System;
using ElreTro.Signatur;

namespace ElreTro.Pipeline;

/// <summary>
/// Prüft die Signatur eines Setups vor der Verteilung.
/// </summary>
public static class SetupSignatur
{
    /// <summary>
    /// Der im Zertifikat genannte Herausgeber.
    /// </summary>
    public const string Herausgeber = "Musterhaus Softwarevertrieb";

    /// <summary>
    /// Prüft die Signatur der Datei. Rückgabe null bei gültiger Signatur, sonst der Grund.
    /// </summary>
    public static string? Pruefe(string datei)
    {
        // The check needs Windows. Elsewhere it returns a reason, so the caller discards the copy
        // rather than staging it unchecked.
        if (!OperatingSystem.IsWindows())
        {
            return "Die Signatur lässt sich nur unter Windows prüfen.";
        }
        string? fehler = SignaturBindung.PruefeDatei(datei, null);
        // The appended sentence makes the reason readable as a log message on its own.
        return fehler is null ? null : fehler + " Es wird nicht verteilt.";
    }
}
