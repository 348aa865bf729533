using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Ergebnis einer Nacharbeit: ob der Beleg weg ist, was die Prüfung sagt und – bei Weiterleiten – die Beschreibung der Ausgabe.</summary>
public sealed record NacharbeitErgebnis(
    bool Erledigt,
    VerarbeitungsBericht Bericht,
    WartenderBeleg? UebergebenAls = null);

/// <summary>
/// Die Nacharbeit eines Belegs aus „zu prüfen“: erneut verarbeiten und je nach Ergebnis aufräumen,
/// angehalten lassen oder in den Fehlerordner verschieben.
/// </summary>
public static class Nacharbeit
{
    /// <summary>Meldung, wenn der Beleg gerade an anderer Stelle gesperrt ist (Fall 181).</summary>
    public const string WirdBearbeitet = "Dieser Beleg wird gerade an einem anderen Platz bearbeitet.";

    /// <summary>
    /// Nimmt den Beleg erneut auf (über <paramref name="verarbeite"/>, in der Regel die <see cref="Verarbeitung"/>),
    /// protokolliert das, schafft er es: Beleg und Bestand löschen, als erledigt. Schafft er's nicht und liegt er
    /// weiter in „zu prüfen“: der Vermerk wird erneuert, als nicht erledigt. Fällt der Beleg wirklich
    /// durch: in den Fehlerordner verschoben – außer <paramref name="fehlerBleibtZuPruefen"/>:
    /// dann liegt er bis zur Entscheidung in „zu prüfen“.
    /// </summary>
    public static NacharbeitErgebnis Erledige(Arbeitsumgebung umgebung, WartenderBeleg beleg,
        Func<string, VerarbeitungsBericht> verarbeite, bool fehlerBleibtZuPruefen = false)
    {
        // Den Beleg unter einer Sperre prüfen (Fall 181): wer sie nicht bekommt, erhält die Meldung
        // WirdBearbeitet, statt den Beleg doppelt zu verarbeiten.
        IDisposable? sperre;
        try
        {
            // A wait of zero means the lock is tried once; if another place holds it, IOException
            // ends the attempt at once.
            sperre = DateiSicher.Sperre(beleg.PdfPfad, TimeSpan.Zero);
        }
        catch (IOException)
        {
            return new NacharbeitErgebnis(false, new VerarbeitungsBericht { Erfolgreich = false, Fehler = WirdBearbeitet });
        }

        using (sperre)
            return ErledigeGesperrt(umgebung, beleg, verarbeite, fehlerBleibtZuPruefen);
    }

    private static NacharbeitErgebnis ErledigeGesperrt(Arbeitsumgebung umgebung, WartenderBeleg beleg,
        Func<string, VerarbeitungsBericht> verarbeite, bool fehlerBleibtZuPruefen)
    {
        // This check comes after the lock because the invoice may have been finished or moved
        // elsewhere while the lock was being taken.
        if (!File.Exists(beleg.PdfPfad))
            return new NacharbeitErgebnis(false, new VerarbeitungsBericht { Erfolgreich = false, Fehler = "Der Beleg liegt nicht mehr in „Zu prüfen“." });

        var bericht = verarbeite(beleg.PdfPfad);
        // The result is logged before any clean-up, so it is recorded even if a delete or move
        // below fails.
        BelegJournal.Schreibe(umgebung, beleg.ProfilName, beleg.DruckerName, beleg.PdfPfad, bericht);

        var vermerkPfad = Path.ChangeExtension(beleg.PdfPfad, ".txt");
        if (bericht.Erfolgreich)
        {
            // The invoice is deleted first; the note and corrections share its path and are
            // removed after it.
            File.Delete(beleg.PdfPfad);
            if (File.Exists(vermerkPfad)) File.Delete(vermerkPfad);
            BelegKorrekturen.Loesche(beleg.PdfPfad);
            BelegKorrekturen.LoeschePositionsDateien(beleg.PdfPfad);
            Protokoll.Info($"Nacharbeit erledigt: {Path.GetFileName(beleg.PdfPfad)} → {bericht.Belegname}");
            return new NacharbeitErgebnis(true, bericht);
        }

        // With fehlerBleibtZuPruefen a real failure also stays here, and the note is rewritten
        // with the new time and reason.
        if (bericht.WartetAufPruefung || fehlerBleibtZuPruefen)
        {
            File.WriteAllText(vermerkPfad,
                $"{bericht.Halt?.Kopfzeilen()}Beleg: {Path.GetFileName(beleg.PdfPfad)}\n" +
                $"Drucker: {beleg.DruckerName} (Firma {beleg.ProfilName})\n" +
                $"Erneut angehalten: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\nGrund:\n- {bericht.Fehler}\n");
            return new NacharbeitErgebnis(false, bericht);
        }

        var fehlerordner = umgebung.FehlerordnerVon(beleg.ProfilName, beleg.DruckerName);
        Directory.CreateDirectory(fehlerordner);
        var ziel = Path.Combine(fehlerordner, Path.GetFileName(beleg.PdfPfad));
        // A suffix is only chosen while the name is taken, so an older file in the error folder is
        // never overwritten; for example "a.pdf" becomes "a (1).pdf", then "a (2).pdf".
        for (var n = 1; File.Exists(ziel); n++)
            ziel = Path.Combine(fehlerordner, $"{Path.GetFileNameWithoutExtension(beleg.PdfPfad)} ({n}){Path.GetExtension(beleg.PdfPfad)}");

        // The copy finishes before the delete, so a failed copy leaves the invoice in "to review"
        // instead of losing it.
        File.Copy(beleg.PdfPfad, ziel, true);
        File.Delete(beleg.PdfPfad);
        // Die Korrekturen zum Beleg wandern mit (Fall 134).
        BelegKorrekturen.Verschiebe(beleg.PdfPfad, ziel);
        if (File.Exists(vermerkPfad))
        {
            // The note takes the final target name with ".txt", so it stays next to the renamed
            // invoice.
            File.Copy(vermerkPfad, Path.ChangeExtension(ziel, ".txt"), true);
            File.Delete(vermerkPfad);
        }

        Protokoll.Warnung($"Nacharbeit fehlgeschlagen, Beleg im Fehlerordner: {ziel} ({bericht.Fehler})");
        return new NacharbeitErgebnis(false, bericht);
    }
}
