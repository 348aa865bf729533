using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Ein bei der Pruefung gehaltener Beleg: die PDF im zu-pruefen-Ordner einer Dienstinstanz (Unterordner je
/// Drucker) samt dem Grund aus der begleitenden Protokoll-Datei (ADR-0090: Konventionen;
/// ADR-0103 Betrieb startet Inbox-Verarbeitung). Der Grund liegt als Text und als maschinenlesbarer
/// Halt-Befund vor - aelteren Belegen ohne Befund-Kopfzeilen wird der Befund aus dem Grundtext abgeleitet.
/// </summary>
public sealed record WartenderBeleg(string ProfilName, string DruckerName, string PdfPfad, DateTime Seit,
    string Grund, HaltGrund? Haltgrund = null)
{
    /// <summary>
    /// Maschinenlesbarer Halt-Befund (ADR-0114); aelteren Belegen ohne Befund aus dem Grundtext ableitbar.
    /// </summary>
    public HaltGrund Halt => Haltgrund ?? HaltGrund.AusText(Grund);

    /// <summary>Kopie mit Grund und Befund aus einem Verarbeitungsbericht.</summary>
    public WartenderBeleg MitGrund(VerarbeitungsBericht bericht) => this with { Grund = bericht.Fehler, Haltgrund = bericht.Halt };
}

/// <summary>Die bei der Pruefung gehaltenen Belege in den zu-pruefen-Ordnern der Drucker sammeln (ADR-0114).</summary>
public static class WartendeBelege
{
    /// <summary>Alle PDFs in den zu-pruefen-Ordnern der Drucker aller Profile - mit dem Grund aus der gleichnamigen .txt, aelteste zuerst.</summary>
    public static IReadOnlyList<WartenderBeleg> Finde(Arbeitsumgebung umgebung, IEnumerable<ProfilDatei> profile)
    {
        List<WartenderBeleg> belege = [];
        foreach (ProfilDatei profil in profile)
        {
            foreach (DruckerEinstellungen drucker in profil.Drucker)
            {
                string ordner = umgebung.ZuPruefenOrdnerVon(profil.Name, drucker.Name);
                // Printers without a to-review folder are skipped rather than created.
                if (!Directory.Exists(ordner))
                {
                    continue;
                }

                foreach (string pdf in Directory.EnumerateFiles(ordner, "*.pdf"))
                {
                    (string grund, HaltGrund? haltgrund) = LeseGrund(pdf);
                    // Seit is the PDF's last write time, so touching the file changes its position
                    // in the list.
                    belege.Add(new WartenderBeleg(profil.Name, drucker.Name, pdf, File.GetLastWriteTime(pdf), grund, haltgrund));
                }
            }
        }

        // Oldest first across all profiles and printers.
        return belege.OrderBy(b => b.Seit).ToList();
    }

    /// <summary>
    /// Der wartende Beleg, aus dem ein eingegangener Beleg entstanden ist (ADR-0113/ADR-0114): gleicher Drucker und
    /// gleicher Grundname, bei mehreren der juengste. Explorer nummeriert Dubletten "Name (2).pdf"; der Grundname
    /// nimmt solche Nummern vor der Endung weg und ignoriert Gross-/Kleinschreibung.
    /// </summary>
    public static WartenderBeleg? Zu(Arbeitsumgebung umgebung, string profilName, string druckerName, string eingang,
        IEnumerable<ProfilDatei> profile)
    {
        // Example: "Rechnung (2).pdf" and "RECHNUNG.pdf" both become "rechnung.pdf" and are
        // treated as the same document.
        string gesucht = Grundname(eingang);
        // Only the profile with exactly this name is searched; among matches the most recent Seit
        // wins.
        return Finde(umgebung, profile.Where(p => p.Name == profilName))
            .Where(b => b.DruckerName == druckerName && Grundname(Path.GetFileName(b.PdfPfad)) == gesucht)
            .OrderByDescending(b => b.Seit)
            .FirstOrDefault();
    }

    /// <summary>
    /// Only a " (n)" directly before the last extension is removed; "a (2) b.pdf" stays unchanged,
    /// and names without an extension are never altered.
    /// </summary>
    private static string Grundname(string datei) =>
        Regex.Replace(datei.ToLowerInvariant(), @" \(\d+\)(?=\.[^.]+$)", string.Empty);

    /// <summary>
    /// Grundtext (erste Zeile mit "- ") der Protokoll-Datei und Halt-Befund aus den Kopfzeilen (ADR-0114); fehlt der
    /// Befund, leitet <see cref="WartenderBeleg.Halt" /> ihn aus dem Grundtext ab.
    /// </summary>
    private static (string Grund, HaltGrund? Haltgrund) LeseGrund(string pdf)
    {
        string protokoll = Path.ChangeExtension(pdf, ".txt");
        // Without a log file the reason is empty and no finding is returned, so Halt is derived
        // from the empty text.
        if (!File.Exists(protokoll))
        {
            return (string.Empty, null);
        }

        try
        {
            // Lines are trimmed, so an indented "- " line still counts as the reason line.
            List<string> zeilen = File.ReadLines(protokoll).Select(z => z.Trim()).ToList();
            // [2..] drops the "- " marker; with no such line the reason is empty.
            return (zeilen.FirstOrDefault(z => z.StartsWith("- ", StringComparison.Ordinal))?[2..] ?? string.Empty,
                HaltGrund.AusKopfzeilen(zeilen));
        }
        catch (IOException)
        {
            // A log that cannot be read is treated like a missing one and never stops the listing.
            return (string.Empty, null);
        }
    }
}
