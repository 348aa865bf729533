using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>Versionierte Exportziele: eine vorhandene Fassung wird nicht überschrieben, sondern beiseitegelegt –
/// nebeneinander bleibt sichtbar, welche Belege neu erzeugt wurden und welcher Satz wann stand.</summary>
public static class ArchivVersionen
{
    /// <summary>Unterordner neben dem Exportziel, der die vorigen Fassungen hält.</summary>
    public const string Unterordner = "Frühere Versionen";

    /// <summary>Kopiert <paramref name="quelle"/> nach <paramref name="ziel"/> – räumt eine abweichende Vorgängerfassung
    /// erst beiseite. <returns>Die neue Versionsnummer: <c>1</c> beim Erstwurf, sonst eins über der höchsten Sicherung.</returns></summary>
    public static int Lege(string quelle, string ziel)
    {
        if (File.Exists(ziel))
        {
            // Byte-gleiche Fassung ist kein neuer Stand – sie bleibt einfach stehen, die Versionszahl bleibt.
            if (Gleich(quelle, ziel))
                return AnzahlFruehere(ziel) + 1;
            // Without this step, DateiSicher.Kopiere would overwrite the differing earlier
            // version.
            SichereVorgaenger(ziel);
        }
        DateiSicher.Kopiere(quelle, ziel);
        return AnzahlFruehere(ziel) + 1;
    }

    /// <summary>Legt die aktuell stehende Fassung als nächste Version beiseite – ohne Vorgänger <see langword="null"/>.</summary>
    public static string? SichereVorgaenger(string ziel)
    {
        if (!File.Exists(ziel))
            return null;
        // The number is derived from the files already present, for example V1 and V3 lead to V4.
        // Two writers running at the same moment could pick the same path.
        string sicher = NaechsterVersionsPfad(ziel);
        DateiSicher.Kopiere(ziel, sicher);
        Protokoll.Info($"Archiv: vorige Fassung von '{Path.GetFileName(ziel)}' als '{Path.GetFileName(sicher)}' aufbewahrt.");
        return sicher;
    }

    /// <summary>Entfernt eine gerade angelegte Sicherung wieder, wenn die in sie gelegte Fassung gar nicht anders ist –
    /// sonst steht im Ordner eine Vorversion, die zur aktuellen Fassung wird, ohne je eine andere gewesen zu sein.</summary>
    public static void VerwirfGleiche(string? sicherung, string ziel)
    {
        // Any missing file or any difference leaves the backup in place.
        if (sicherung == null || !File.Exists(sicherung) || !File.Exists(ziel) || !Gleich(sicherung, ziel))
            return;
        try { File.Delete(sicherung); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { /* Übrigbleibende Gleich-Kopie schadet nicht – sie wird nächstes Mal wieder verworfen. */ }
    }

    /// <summary>Höchste bereits vorhandene Vorversionsnummer neben <paramref name="ziel"/> – die Quelle der nächsten Nummer.</summary>
    public static int AnzahlFruehere(string ziel) => Nummern(ziel).DefaultIfEmpty(0).Max();

    /// <summary>Nächster freier Pfad für die beiseitegelegte Vorversion, ohne zu schreiben.</summary>
    public static string NaechsterVersionsPfad(string ziel)
    {
        // Backups sit in a subfolder next to the target, so invoice.pdf becomes "Frühere
        // Versionen/invoice V2.pdf".
        string ordner = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ziel)) ?? ".", Unterordner);
        int nr = AnzahlFruehere(ziel) + 1;
        return Path.Combine(ordner, $"{Path.GetFileNameWithoutExtension(ziel)} V{nr}{Path.GetExtension(ziel)}");
    }

    /// <summary>SHA-256 der Datei als Hex – leer, wenn die Datei fehlt oder nicht lesbar ist.</summary>
    public static string Pruefsumme(string datei)
    {
        if (string.IsNullOrWhiteSpace(datei) || !File.Exists(datei))
            return string.Empty;
        try
        {
            using FileStream strom = new(datei, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexString(SHA256.HashData(strom));
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            // Eine nicht lesbare Datei trägt keine Aussage über unveränderten Stand.
            return string.Empty;
        }
    }

    private static IEnumerable<int> Nummern(string ziel)
    {
        string ordner = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ziel)) ?? ".", Unterordner);
        if (!Directory.Exists(ordner))
            yield break;
        string stamm = Path.GetFileNameWithoutExtension(ziel);
        string ext = Path.GetExtension(ziel);
        // Both the stem and the extension are escaped, so dots or brackets in a name match
        // literally. The comparison ignores case, matching how Windows treats file names.
        Regex muster = new("^" + Regex.Escape(stamm) + " V(\\d+)" + Regex.Escape(ext) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        foreach (string datei in Directory.EnumerateFiles(ordner))
        {
            Match treffer = muster.Match(Path.GetFileName(datei));
            // TryParse skips numbers too large for int instead of throwing.
            if (treffer.Success && int.TryParse(treffer.Groups[1].Value, out int nr))
                yield return nr;
        }
    }

    private static bool Gleich(string a, string b)
    {
        try
        {
            FileInfo fa = new(a);
            FileInfo fb = new(b);
            // Comparing lengths first avoids hashing files that cannot be equal. The last
            // condition keeps two unreadable files, both hashing to an empty string, from counting
            // as equal.
            return fa.Length == fb.Length && Pruefsumme(a) == Pruefsumme(b) && Pruefsumme(a).Length > 0;
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        { return false; }
    }
}
