namespace ElreTro.Core;

/// <summary>
/// Macht aus einem Pfad auf einem Netzlaufwerk den UNC-Pfad, etwa für ein Programm, das unter dem
/// Systemkonto läuft und das Laufwerk (Z:) des Anwenders nicht kennt. Der UNC-Pfad steht im
/// Benutzerzweig der Registry unter „Network\Laufwerksbuchstabe“ (RemotePath). Fehlt er, bleibt der
/// Pfad, wie er ist.
/// </summary>
public static class NetzPfad
{
    /// <summary>Löst auf; setzt <paramref name="umgerechnet"/> wahr, wenn der Pfad auf einem Netzlaufwerk liegt.</summary>
    public static string Aufloesen( string pfad, out bool umgerechnet )
    {
        umgerechnet = false;
        var voll = ( pfad ?? string.Empty ).Trim();
        // Only "X:" or "X:\..." is handled; UNC and relative paths come back unchanged.
        if ( voll.Length < 2 || voll[ 1 ] != ':' || !char.IsAsciiLetter( voll[ 0 ] ) )
            return voll;
        // "C:Ordner" (drive-relative) is not a drive-root path and stays as it is.
        if ( voll.Length > 2 && voll[ 2 ] != '\\' && voll[ 2 ] != '/' )
            return voll;
        // Trailing backslashes are removed, so that root and rest do not collide with a double
        // backslash.
        var stamm = FreigabeLeser( voll[ 0 ] )?.TrimEnd( '\\' );
        // Only a genuine UNC entry counts; anything else leaves the path untouched.
        if ( string.IsNullOrWhiteSpace( stamm ) || !stamm.StartsWith( @"\\", StringComparison.Ordinal ) )
            return voll;
        umgerechnet = true;
        // Forward slashes are converted; "Z:/a/b" with root "\\srv\share" gives "\\srv\share\a\b".
        var rest = voll.Length > 2 ? voll[ 2.. ].Replace( '/', '\\' ) : string.Empty;
        return stamm + rest;
    }

    /// <summary>Wie <see cref="Aufloesen(string, out bool)"/>, ohne die Rückmeldung zu lesen.</summary>
    public static string Aufloesen( string pfad ) => Aufloesen( pfad, out _ );

    /// <summary>
    /// Liest den UNC-Pfad zu einem Laufwerksbuchstaben; austauschbar für Tests.
    /// </summary>
    internal static Func<char, string?> FreigabeLeser { get; set; } = LiesRegistry;

    /// <summary>
    /// Liest RemotePath unter HKEY_CURRENT_USER\Network\Laufwerksbuchstabe; außerhalb von Windows nichts.
    /// </summary>
    private static string? LiesRegistry( char buchstabe )
    {
        if ( !OperatingSystem.IsWindows() )
            return null;
        try
        {
            using var zweig = Microsoft.Win32.Registry.CurrentUser.OpenSubKey( @"Network\" + char.ToUpperInvariant( buchstabe ) );
            return zweig?.GetValue( "RemotePath" ) as string;
        }
        catch ( Exception ex )
        {
            // A read error only gets logged; the path then stays unchanged.
            Protokoll.Info( $"Netzlaufwerk-Eintrag nicht lesbar ({buchstabe}): {ex.GetType().Name}: {ex.Message}" );
            return null;
        }
    }
}
