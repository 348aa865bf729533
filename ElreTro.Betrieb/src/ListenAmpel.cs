using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Ampel der Belegliste. Sie liegt neben dem Beleg als Sidecar
/// (<c>&lt;name&gt;.txt</c>), zusammen mit dem Stand, auf dem sie errechnet wurde.
/// Passt der Stand nicht mehr, zeigt die Liste mindestens Gelb.
/// </summary>
public static class ListenAmpel
{
    /// <summary>Zeile des Sidecars mit der zuletzt errechneten Ampel.</summary>
    public const string Kopfzeile = "Ampel: ";

    /// <summary>Zeile des Sidecars mit dem Stand, auf dem die Ampel errechnet wurde.</summary>
    public const string StandKopfzeile = "Ampel-Stand: ";

    /// <summary>Die im Sidecar gemerkte Ampel, sofern lesbar.</summary>
    public static Ampel? Lies(string pdf) => LiesMitStand(pdf).Ampel;

    /// <summary>
    /// Only the first five lines are searched, so both header lines must stay near the top.
    /// Unknown, unparsable or undefined values give no light. Read errors count as "no light", not
    /// as failures.
    /// </summary>
    private static (Ampel? Ampel, string Stand) LiesMitStand(string pdf)
    {
        var sidecar = Path.ChangeExtension(pdf, ".txt");
        try
        {
            if (!File.Exists(sidecar)) return (null, string.Empty);
            var kopf = File.ReadLines(sidecar).Take(5).ToList();
            var wert = kopf.FirstOrDefault(z => z.StartsWith(Kopfzeile, StringComparison.Ordinal));
            var stand = kopf.FirstOrDefault(z => z.StartsWith(StandKopfzeile, StringComparison.Ordinal))
                ?.Substring(StandKopfzeile.Length).Trim() ?? string.Empty;
            return (wert != null && Enum.TryParse<Ampel>(wert.Substring(Kopfzeile.Length).Trim(), out var ampel)
                    && Enum.IsDefined(ampel)
                ? ampel
                : null, stand);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (null, string.Empty);
        }
    }

    /// <summary>
    /// Die Ampel für die Belegliste: ohne gemerkte Ampel die Vorab-Ampel des Halts;
    /// die gemerkte, solange ihr Stand gilt; sonst mindestens Gelb und nie unter der Vorab-Ampel.
    /// </summary>
    public static Ampel Von(Arbeitsumgebung umgebung, WartenderBeleg beleg)
    {
        ArgumentNullException.ThrowIfNull(beleg);
        return Von(umgebung, beleg.ProfilName, beleg.PdfPfad, beleg.Halt);
    }

    public static Ampel Von(Arbeitsumgebung umgebung, string profil, string pdf, HaltGrund halt)
    {
        // Without a stored light, the preliminary light applies. A stored light is trusted only
        // while its state is non-empty and matches the current one.
        var (gemerkt, stand) = LiesMitStand(pdf);
        var vorab = PruefBewertung.VorabAmpel(halt);
        if (gemerkt is not { } g) return vorab;
        if (stand.Length > 0 && stand == PruefAnsichtDienst.Stand(umgebung, profil, pdf)) return g;
        // Relies on a higher enum value meaning a worse light. A stale light never drops below
        // yellow or below the preliminary light.
        return (Ampel)Math.Max((int)g, Math.Max((int)vorab, (int)Ampel.Gelb));
    }

    /// <summary>
    /// Merkt Ampel und Stand im Sidecar. Geschieht nur, wenn Beleg und Sidecar schon da sind.
    /// </summary>
    public static void Merke(string pdf, Ampel ampel, string stand)
    {
        var sidecar = Path.ChangeExtension(pdf, ".txt");
        try
        {
            if (!File.Exists(sidecar) || !File.Exists(pdf)) return;
            var zeilen = File.ReadAllLines(sidecar);
            // Line breaks would split the state across lines, and it would no longer be read back.
            stand = (stand ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ');
            // Ampel und Stand stehen schon gleich: kein Schreiben.
            if (zeilen.Contains(Kopfzeile + ampel, StringComparer.Ordinal)
                && zeilen.Contains(StandKopfzeile + stand, StringComparer.Ordinal)) return;
            // Old header lines are removed and the new ones placed first, so reading within the
            // first five lines finds them. All other lines keep their order.
            var ohne = zeilen.Where(z => !z.StartsWith(Kopfzeile, StringComparison.Ordinal)
                && !z.StartsWith(StandKopfzeile, StringComparison.Ordinal));
            DateiSicher.SchreibeText(sidecar,
                string.Join(Environment.NewLine, new[] { Kopfzeile + ampel, StandKopfzeile + stand }.Concat(ohne))
                + Environment.NewLine);
            // Verschwand der Beleg inzwischen, bliebe der Sidecar als Waise liegen;
            // darum gleich weg mit ihm.
            if (!File.Exists(pdf)) File.Delete(sidecar);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Eine gesperrte Datei kostet nur die Anzeige in der Belegliste: kein Abbruch.
            Protokoll.Warnung($"Ampel für die Belegliste nicht gemerkt ({Path.GetFileName(pdf)}): {ex.Message}");
        }
    }
}
