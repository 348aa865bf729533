using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace ElreTro.Pipeline;

/// <summary>
/// Anmeldung eines Windows-Kontos per LogonUser: prüft Name und Kennwort und liefert
/// einen Token, unter dem Einrichtungsarbeiten laufen können.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsAnmeldung
{
    /// <summary>Netzwerkanmeldung — nur zur Prüfung von Name und Kennwort.</summary>
    public const int NetzAnmeldung = 3;
    /// <summary>Anmeldung mit neuen Anmeldedaten für den Zugriff unter dem Konto.</summary>
    public const int NeueAnmeldedaten = 9;
    /// <summary>
    /// The logon provider values are passed to LogonUser unchanged.
    /// </summary>
    public const int ProviderStandard = 0;
    public const int ProviderWinNt50 = 3;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string benutzer, string? domaene, string kennwort, int art,
        int anbieter, out nint token);

    /// <summary>"Domaene\Konto" → (Konto, Domaene); "." und fehlende Angabe sind das lokale Konto.</summary>
    public static (string Name, string? Domaene) Teile(string konto)
    {
        // A backslash at position 0 does not count as a separator, so "\Konto" is passed on whole
        // as the account name with no domain.
        var sep = konto.IndexOf('\\', StringComparison.Ordinal);
        return sep > 0
            ? (konto[(sep + 1)..], konto[..sep] is "." ? null : konto[..sep])
            : (konto, null);
    }

    /// <summary>Null bei Erfolg — sonst ein Grund, der dem Anwender zeigt, was am Konto zu tun ist.</summary>
    public static string? Melde(string konto, string kennwort, int art, int anbieter,
        out SafeAccessTokenHandle? token)
    {
        token = null;
        var (name, domaene) = Teile(konto);
        // LogonUser is declared with SetLastError, so the Win32 error code can still be read
        // directly after it fails.
        if (!LogonUser(name, domaene, kennwort, art, anbieter, out var handle))
        {
            var code = Marshal.GetLastWin32Error();
            // The known error codes map to plain advice for the user. Any other code falls back to
            // the system's own message for that code.
            return code switch
            {
                1326 => $"Benutzername oder Kennwort von {konto} stimmen nicht.",
                1327 or 1331 => $"Das Konto {konto} ist gesperrt oder darf sich nicht anmelden.",
                1385 or 1386 => $"Dem Konto {konto} fehlt das Recht, sich anzumelden.",
                _ => $"Die Anmeldung von {konto} ist fehlgeschlagen: {new Win32Exception(code).Message}"
            };
        }
        // The token is only handed out on success; on failure it stays null.
        token = new SafeAccessTokenHandle(handle);
        return null;
    }
}

[SupportedOSPlatform("windows")]
internal sealed class WindowsKontoZugriff : IKontoZugriff
{
    /// <summary>
    /// Two logons in a row: a network logon first, which only checks name and password, then a
    /// logon with new credentials, whose token the work runs under.
    /// </summary>
    public SetupErgebnis Ausfuehren(string konto, string kennwort, Func<SetupErgebnis> arbeit)
    {
        // Vorprüfung per Netzwerkanmeldung: stimmen Name und Kennwort?
        var pruefung = WindowsAnmeldung.Melde(konto, kennwort, WindowsAnmeldung.NetzAnmeldung,
            WindowsAnmeldung.ProviderStandard, out var vor);
        // If the check fails, the message gets a note that the account must exist on this PC or in
        // the domain, and also on the server with the same name and password.
        if (pruefung is not null)
            return SetupErgebnis.Fehler(pruefung +
                " Das Konto muss auf diesem PC bestehen (oder in der Domäne) und mit gleichem " +
                "Namen und Kennwort auch auf dem Server.", false);
        // The token from the check is not needed any more and is released before the second logon.
        vor?.Dispose();

        var melde = WindowsAnmeldung.Melde(konto, kennwort, WindowsAnmeldung.NeueAnmeldedaten,
            WindowsAnmeldung.ProviderWinNt50, out var token);
        if (melde is not null)
            return SetupErgebnis.Fehler(melde, false);
        // The token is released once the work has finished, even if the work throws. Melde always
        // sets the token when it returns null.
        using (token)
            return WindowsIdentity.RunImpersonated(token!, arbeit);
    }
}
