namespace ElreTro.Core;

/// <summary>
/// Erkennt Umleitungen (Junction oder symbolische Verknüpfung) im Pfad, bevor dort etwas angelegt oder gewählt wird.
/// </summary>
public static class OrdnerUmleitung
{
    /// <summary>
    /// Erster Knoten von der Basis bis zum Ziel, der eine Umleitung ist (Junction/Symlink); liegt das Ziel
    /// außerhalb der Basis, wird nur das Ziel selbst geprüft. Sonst null.
    /// </summary>
    public static string? Finde(string basis, string ziel)
    {
        // Both paths are made absolute and lose any trailing separator, so the prefix test and the
        // slice below line up.
        var A = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(basis));
        var Z = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(ziel));

        // The separator is appended so that a sibling such as "C:\Basis2" does not count as lying
        // under "C:\Basis".
        if (!Z.Equals(A, StringComparison.OrdinalIgnoreCase)
            && !Z.StartsWith(A + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return IstUmleitung(Z) ? Z : null;

        // The base itself is checked first, then each deeper segment, so the outermost redirect is
        // the one reported.
        var p = A;
        if (IstUmleitung(p)) return p;
        // Slicing off the base length leaves the part below it; RemoveEmptyEntries drops the
        // leading separator.
        foreach (var teil in Z[A.Length..].Split(System.IO.Path.DirectorySeparatorChar,
                                                 StringSplitOptions.RemoveEmptyEntries))
        {
            p = System.IO.Path.Combine(p, teil);
            if (IstUmleitung(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// Darf auf <paramref name="ziel"/> entstehen/gewaehlt werden? Unter einer Umleitung: Warnung
    /// ins Protokoll, false.
    /// </summary>
    public static bool IstSicher(string basis, string ziel, string vorgang)
    {
        var u = Finde(basis, ziel);
        if (u == null) return true;
        Protokoll.Warnung(Meldung(u, vorgang));
        return false;
    }

    public static string Meldung(string umleitung, string vorgang)
        => umleitung + " ist eine Umleitung (Junction oder Verknüpfung) – " + vorgang
        + " übersprungen. Bitte den Ordner prüfen und durch einen normalen Ordner ersetzen.";

    static bool IstUmleitung(string pfad)
    {
        // A path that does not exist yet cannot be a redirect, so folders still to be created pass
        // the check.
        if (!File.Exists(pfad) && !Directory.Exists(pfad))
            return false;
        try
        {
            var info = new FileInfo(pfad);
            // LinkTarget also catches symbolic links that may not show the reparse-point
            // attribute.
            return info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget != null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // If the attributes cannot be read, the path counts as a redirect, so the caller skips
            // it instead of writing into an unknown target.
            return true;
        }
    }
}
