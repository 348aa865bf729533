using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Der Fehlerordner (<c>&lt;Ordner&gt;-Fehler</c>).
///
/// <para>Er beantwortet, ob ein Beleg <see cref="FehlerBelege.Finde">noch da ist</see>: gesucht wird dort
/// nur, wenn der Beleg im Journal als fehlgeschlagen gilt (<see cref="BelegStatus.Fehler" />). Fehlt
/// er, hat jemand den Ordner aufgeräumt – das zu prüfen, gäbe es nichts mehr.</para>
/// </summary>
public static partial class FehlerBelege
{
    public const string StandardGrund = "Beim letzten Versuch ist ein Fehler aufgetreten – bitte noch einmal prüfen und erstellen.";

    /// <summary>
    /// Das PDF des Belegs im Fehlerordner seiner Firma und seines Druckers (<see cref="Arbeitsumgebung.FehlerordnerVon" />) –
    /// oder <c>null</c>, wenn es dort nicht (mehr) liegt. Ein Zusatz wie „ (2)“ im Namen zählt nicht; bei mehreren gewinnt das jüngste.
    /// </summary>
    public static string? Finde(Arbeitsumgebung umgebung, BelegJournalEintrag eintrag)
    {
        // Only entries the journal marks as failed, and that have an input file name, are looked
        // for.
        if (eintrag.Status != BelegStatus.Fehler || string.IsNullOrWhiteSpace(eintrag.Eingang))
        {
            return null;
        }

        string ordner = umgebung.FehlerordnerVon(eintrag.Profil, eintrag.Drucker);
        if (!Directory.Exists(ordner))
        {
            return null;
        }

        // Names are compared in lowercase with " (n)" removed before the extension, so "Beleg
        // (2).PDF" counts as "beleg.pdf".
        string gesucht = Grundname(eintrag.Eingang);
        // Among several matching copies, the one most recently written wins.
        return Directory.EnumerateFiles(ordner, "*.pdf")
            .Where(datei => Grundname(Path.GetFileName(datei)) == gesucht)
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();
    }

    // Ob ein PDF lesbar ist, gemerkt zu Änderungszeit und Größe der Datei, damit nur neu geprüft wird, was sich geändert hat.
    private static readonly ConcurrentDictionary<string, (DateTime Geschrieben, long Groesse, bool Lesbar)> LesbarMerker = new();

    /// <summary>
    /// Lässt sich der Beleg mit <see cref="HoleZurueck" /> zurückholen? Das PDF muss noch im Fehlerordner liegen
    /// (<see cref="Finde" />), Firma und Drucker müssen noch eingerichtet sein, und das PDF muss lesbar sein.
    /// </summary>
    public static bool KannErneutPruefen(Arbeitsumgebung umgebung, BelegJournalEintrag eintrag, IEnumerable<ProfilDatei> profile)
    {
        string? pdf = Finde(umgebung, eintrag);
        // The readability check comes last because it may have to open the PDF.
        return pdf is not null && DruckerVorhanden(eintrag, profile) && IstLesbar(pdf);
    }

    private static bool IstLesbar(string pdf)
    {
        FileInfo info = new(pdf);
        // The cached answer is reused only while both the UTC write time and the size are
        // unchanged; any change makes it check again.
        if (LesbarMerker.TryGetValue(pdf, out (DateTime, long, bool) merker) && merker.Item1 == info.LastWriteTimeUtc && merker.Item2 == info.Length)
        {
            return merker.Item3;
        }

        bool ergebnis = PdfTextExtraktor.IstLesbar(pdf);
        LesbarMerker[pdf] = (info.LastWriteTimeUtc, info.Length, ergebnis);
        return ergebnis;
    }

    private static bool DruckerVorhanden(BelegJournalEintrag eintrag, IEnumerable<ProfilDatei> profile) =>
        profile.Any(p => p.Name == eintrag.Profil && p.Drucker.Any(d => d.Name == eintrag.Drucker));

    /// <summary>
    /// Holt einen Beleg aus dem Fehlerordner zurück in „Zu prüfen“: PDF verschieben, Hinweisdatei
    /// anlegen, Korrekturen mitnehmen (<see cref="BelegKorrekturen.Verschiebe" />), die alte Hinweisdatei
    /// im Fehlerordner löschen und im Journal eine „Zurückgeholt“-Zeile hinzufügen.
    /// </summary>
    public static ZurueckErgebnis HoleZurueck(Arbeitsumgebung umgebung, BelegJournalEintrag eintrag, IEnumerable<ProfilDatei> profile)
    {
        // Both conditions are checked again here because the folder or the setup may have changed
        // since the button was shown.
        if (!DruckerVorhanden(eintrag, profile) || Finde(umgebung, eintrag) is not string pdf)
        {
            return new(null, "Der Beleg liegt nicht mehr im Fehlerordner oder der Drucker gibt es nicht mehr.");
        }

        string ziel = umgebung.ZuPruefenOrdnerVon(eintrag.Profil, eintrag.Drucker);
        string stamm = Path.GetFileNameWithoutExtension(pdf);
        string endung = Path.GetExtension(pdf);
        // The name is kept; on a clash " (1)", " (2)" and so on are added until neither the PDF
        // nor its .txt exists.
        string neu = Path.Combine(ziel, stamm + endung);

        string grund = string.IsNullOrWhiteSpace(eintrag.Hinweis) ? StandardGrund : eintrag.Hinweis.Trim();
        string karte = string.Empty;
        try
        {
            Directory.CreateDirectory(ziel);
            int nr = 1;
            while (File.Exists(neu) || File.Exists(Path.ChangeExtension(neu, ".txt")))
            {
                neu = Path.Combine(ziel, $"{stamm} ({nr}){endung}");
                nr++;
            }

            // The note file is written before the copy, so "karte" being set means cleanup must
            // remove both files.
            karte = Path.ChangeExtension(neu, ".txt");
            File.WriteAllText(
                karte,
                $"Beleg: {Path.GetFileName(neu)}\n" +
                $"Drucker: {eintrag.Drucker} (Firma {eintrag.Profil})\n" +
                $"Zurückgeholt aus dem Fehlerordner: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n\n" +
                "Grund:\n- " + grund + "\n");

            // erst die Kopie, dann weg mit dem Original
            File.Copy(pdf, neu, true);
            // Deleting after copying with overwrite means that a failure leaves the original in
            // the error folder.
            File.Delete(pdf);
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            // If the note was never written, nothing in the target needs removing.
            if (karte.Length > 0)
            {
                foreach (string angefangen in new[] { neu, karte })
                {
                    try { File.Delete(angefangen); }
                    catch (Exception aufruf) when (aufruf is IOException or UnauthorizedAccessException) { Protokoll.Warnung($"Erneut prüfen: {Path.GetFileName(angefangen)} nicht aufgeräumt ({aufruf.Message})."); }
                }
            }

            Protokoll.Warnung($"Erneut prüfen: {Path.GetFileName(pdf)} nicht zurückgeholt ({ausnahme.Message}).");
            return new(null, "Der Beleg ließ sich nicht verschieben (vielleicht ist das PDF in einem anderen Programm geöffnet, oder es fehlen Schreibrechte). Bitte schließen und noch einmal versuchen. " + ausnahme.Message);
        }

        try
        {
            // This runs only after the move, because it needs both the old and the new path; if it
            // fails, the move still stands.
            BelegKorrekturen.Verschiebe(pdf, neu);
            string alteKarte = Path.ChangeExtension(pdf, ".txt");
            if (File.Exists(alteKarte))
            {
                File.Delete(alteKarte);
            }
        }
        catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung($"Erneut prüfen: Korrekturen zu {Path.GetFileName(pdf)} nicht mitgenommen ({ausnahme.Message}).");
        }

        // The journal gets the new file name, which may carry an added " (n)".
        BelegJournal.SchreibeZurueckgeholt(umgebung, eintrag, Path.GetFileName(neu), grund);
        Protokoll.Info(@"Erneut prüfen: " + Path.GetFileName(pdf) + " aus dem Fehlerordner nach „Zu prüfen“ zurückgeholt.");
        return new(new WartenderBeleg(eintrag.Profil, eintrag.Drucker, neu, File.GetLastWriteTime(neu), grund, null), null);
    }

    /// <summary>Ergebnis (<see cref="HoleZurueck" />): der Beleg im neuen Ziel – oder ein Fehlertext.</summary>
    public sealed record ZurueckErgebnis(WartenderBeleg? Beleg, string? Fehler);

    /// <summary>„…f7k2x1.pdf“ und „…f7k2x1 (2).pdf“ sind derselbe Name.</summary>
    [GeneratedRegex(@" \(\d+\)(?=\.[^.]+$)")]
    private static partial Regex Zusatz();

    private static string Grundname(string datei) => Zusatz().Replace(datei.ToLowerInvariant(), string.Empty);
}
