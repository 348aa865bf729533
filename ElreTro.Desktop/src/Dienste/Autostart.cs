using System.Runtime.Versioning;
using Microsoft.Win32;
using ElreTro.Core;

namespace ElreTro.Desktop.Dienste;

/// <summary>
/// Der Eintrag "mit Windows starten": die Oberfläche trägt sich selbst unter HKCU\...\Run ein und startet dann mit
/// <c>--im-hintergrund</c>.
/// </summary>
public interface IAutostart
{
    bool IstAktiv { get; }
    void Setze(bool aktiv);
}

/// <summary>Ohne Registry (außerhalb von Windows): hält nur fest, ob der Schalter steht.</summary>
public sealed class SpeicherAutostart : IAutostart
{
    public bool IstAktiv { get; private set; }
    public void Setze(bool aktiv) => IstAktiv = aktiv;
}

/// <summary>
/// Was Windows an einem Autostart-Eintrag sperrt (StartupApproved\Run): ein Byte mit den Flags des Startobjekts –
/// ist Bit 0 gesetzt, ist der Eintrag abgeschaltet.
/// </summary>
public static class StartupApproved
{
    /// <summary>
    /// A missing or empty value counts as not disabled. Only bit 0 of the first byte is checked.
    /// </summary>
    public static bool IstAbgeschaltet(object? wert) => wert is byte[] b && b.Length > 0 && (b[0] & 0x01) != 0;
}

/// <summary>Echter Schalter: Run-Eintrag in der Registry des angemeldeten Benutzers.</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryAutostart : IAutostart
{
    private const string Schluessel = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Genehmigt = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Wert = "BRARITO-ZUGFeRD";

    private static string Befehl
    {
        // Der Eintrag startet die Oberfläche selbst, im Hintergrund.
        get => $"\"{Environment.ProcessPath}\" --im-hintergrund";
    }

    public bool IstAktiv
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Schluessel);
            // Gestartet wird, was Run trägt UND Windows nicht sperrt: der Task-Manager schaltet Autostart-Objekte über
            // StartupApproved ab, ohne Run anzufassen.
            return key?.GetValue(Wert) is string && !VonWindowsAbgeschaltet();
        }
    }

    public void Setze(bool aktiv)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Schluessel);
        if (aktiv)
        {
            key.SetValue(Wert, Befehl);
            // Das Einschalten hebt zugleich eine Sperre des Task-Managers auf.
            using var genehmigt = Registry.CurrentUser.OpenSubKey(Genehmigt, writable: true);
            // A missing StartupApproved key is skipped. Turning the entry off leaves any Task
            // Manager block in place.
            genehmigt?.DeleteValue(Wert, throwOnMissingValue: false);
        }
        else
        {
            key.DeleteValue(Wert, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// Schreibt den Befehl neu, wenn der vorhandene Eintrag auf einen anderen Pfad zeigt. Ohne Eintrag bleibt alles,
    /// wie es ist.
    /// </summary>
    public bool PfadAktualisieren()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Schluessel, writable: true);
        // The comparison ignores case, so a path that differs only in letter case is not
        // rewritten.
        if (key?.GetValue(Wert) is not string gelesen || string.Equals(gelesen, Befehl, StringComparison.OrdinalIgnoreCase))
            return false;
        key.SetValue(Wert, Befehl);
        return true;
    }

    /// <summary>Ob Windows den Eintrag im Task-Manager abgeschaltet hat.</summary>
    private static bool VonWindowsAbgeschaltet()
    {
        using var genehmigt = Registry.CurrentUser.OpenSubKey(Genehmigt);
        return StartupApproved.IstAbgeschaltet(genehmigt?.GetValue(Wert));
    }
}

/// <summary>
/// Einrichtung beim ersten Start: der Run-Eintrag wird einmal gesetzt. "Einmal" heißt: einmal <i>eingerichtet</i> –
/// löscht der Benutzer den Eintrag, bleibt er gelöscht; spätere Starts passen nur den Pfad eines vorhandenen Eintrags an.
/// </summary>
public static class ErsterStart
{
    /// <summary>
    /// Setzt den Autostart beim ersten Mal und merkt sich das in den Einstellungen der Oberfläche.
    /// </summary>
    public static void RichteEin(Arbeitsumgebung umgebung, IAutostart autostart)
    {
        var einstellungen = OberflaechenEinstellungen.Lade(umgebung);
        // The flag is saved only after the entry has been set. If Setze throws, the next start
        // tries again.
        if (einstellungen.AutostartEingerichtet)
        {
            // Schon eingerichtet: nur den Pfad eines vorhandenen Eintrags an diese Installation anpassen.
            if (OperatingSystem.IsWindows() && autostart is RegistryAutostart reg && reg.PfadAktualisieren())
                Protokoll.Info("Autostart: Pfad des Eintrags an diese Installation angepasst.");
            return;
        }
        // Any IAutostart is accepted here, but the path update for an existing entry only happens
        // for the registry variant on Windows.
        autostart.Setze(true);
        einstellungen.AutostartEingerichtet = true;
        einstellungen.Speichere(umgebung);
    }
}
