using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Ergebnis einer Vorlagenprüfung: die Rechnung und alle Befunde (leer = gültig, ADR-0123 §6.1).</summary>
/// <param name="Fehler">Jeder Eintrag ein Satz, der wortgleich im Archiv-Feld fehler der Belegakte steht.</param>
/// <param name="Rechnung">Das - trotz möglicher Befunde - gelesene Objekt.</param>
public sealed record VorlagenPruefung(IReadOnlyList<string> Fehler, Invoice Rechnung)
{
    /// <summary>Gültig, wenn die Prüfung keinen Befund hat.</summary>
    public bool Gueltig => Fehler.Count == 0;
}

/// <summary>Abweichung eines Gegentest-Belegs: PDF samt den abweichend gelesenen Feldern des Soll-Vergleichs.</summary>
public sealed record GegentestAbweichung(string Datei, IReadOnlyList<FeldVergleich> Felder);

/// <summary>Ergebnis des Gegentests (ADR-0123 §6.2).</summary>
public sealed record GegentestErgebnis(int Geprueft, IReadOnlyList<GegentestAbweichung> Anders, int OhneSoll)
{
    /// <summary>Belege, deren Ist dem Soll entspricht - abweichend gelesene haben einen eigenen Eintrag in <see cref="Anders" />.</summary>
    public int Gleich => Geprueft - Anders.Count;

    /// <summary>Satz fürs Ergebnisfenster, an Ist-Soll und Lernvorschau angelehnt.</summary>
    public string Zusammenfassung => Geprueft == 0
        ? "Keine früheren Belege zum Vergleichen vorhanden."
        : Anders.Count == 0
            ? $"{Geprueft} frühere Belege: alle gleich gelesen."
            : $"{Geprueft} frühere Belege: {Gleich} gleich, {Anders.Count} anders gelesen.";
}

/// <summary>
/// Vorlagen-Werkzeuge (ADR-0123 §6.1/§6.2). Beide sind reine Funktionen: Vorlage, Profil-Stammdaten und bereits
/// bekannte Belege gehen hinein, ein Befund kommt heraus. Keine Datenbank, kein Profil geladen.
/// </summary>
public sealed class VorlagenPruefDienst
{
    /// <summary>Standardzahl der frueheren Belege fuer den Gegentest (ADR-0123 §6.2).</summary>
    public const int GegentestBelege = 20;

    /// <summary>
    /// Gueltigkeitspruefung (ADR-0123 §6.1): liest die Probe-PDF nach dieser Vorlage aus und prueft gegen die
    /// Stammdaten, was der laufende Betrieb prueft - Vorlagen-Ausschluss, Datenbefund und die Abweichungen des
    /// Verarbeitungsergebnisses -, zuletzt die XML-Probe: XML erzeugen und auf selbstkonsistente Summen pruefen.
    /// Mehrere PDFs prueft der Aufrufer.
    /// </summary>
    public static VorlagenPruefung Pruefe(string pdf, RechnungTemplate vorlage, Stammdaten stammdaten, Absender? absender = null)
    {
        // Findings are collected in a fixed order: template exclusion, data validation, processing
        // deviations, and last the XML probe.
        List<string> fehler = [];
        // No template store, matcher or lexicon, and no saved artifacts, so only the given
        // template is applied and the check leaves nothing behind.
        BelegVerarbeiter verarbeiter = new(store: null, matcher: null, positionLangtext: false,
            absender: absender, lexikon: null);
        VerarbeitungsErgebnis ergebnis = verarbeiter.VerarbeiteMitVorlage(pdf, vorlage);
        Invoice rechnung = ergebnis.Rechnung;
        if (ergebnis.Ausschluss is { } ausschluss)
        {
            fehler.Add(ausschluss.Grund);
        }

        fehler.AddRange(RechnungsValidator.Validiere(rechnung, stammdaten).Fehler.Select(f => f.Meldung));
        fehler.AddRange(ergebnis.Abweichungen().Select(f => f.Meldung));
        // The XML probe runs only on an otherwise clean result, so a template with findings never
        // gets an XML message added on top.
        if (fehler.Count == 0)
        {
            try
            {
                byte[] xml = ZugferdXmlGenerator.ErzeugeXmlBytes(rechnung, stammdaten);
                XmlIntegritaetsPruefer.PruefeBytes(xml, rechnung, stammdaten);
            }
            catch (Exception ex)
            {
                // Any exception from generation or the integrity check becomes a finding with this
                // prefix, so the method reports XML failures instead of throwing them.
                fehler.Add("XML-Probe: " + ex.Message);
            }
        }

        return new VorlagenPruefung(fehler, rechnung);
    }

    /// <summary>
    /// Gegentest (ADR-0123 §6.2): liest frühere Belege mit der neuen Vorlage neu ein und vergleicht jedes Ist mit
    /// seiner Soll-JSON. Belege ohne Soll-Datei werden nur gezaehlt; eine Datei, die sich nicht auslesen laesst,
    /// wird ohne Ist mit ihrem Soll verglichen. Die Belege liefert etwa <see cref="FruehereBelege" />.
    /// </summary>
    public static GegentestErgebnis Gegentest(RechnungTemplate vorlage, IEnumerable<string> fruehereBelege)
    {
        int pruefenMenge = 0;
        int ohneSoll = 0;
        List<GegentestAbweichung> anders = [];
        foreach (string pdf in fruehereBelege)
        {
            // Documents without an expected-value file add to OhneSoll only and never count toward
            // Geprueft.
            SollBeleg? soll = SollVergleich.LadeSoll(pdf);
            if (soll is null)
            {
                ohneSoll++;
                continue;
            }

            Invoice? rechnung;
            try
            {
                // Each document gets its own processor, built the same way as in Pruefe but
                // without a configured sender.
                BelegVerarbeiter verarbeiter = new(store: null, matcher: null, positionLangtext: false,
                    absender: null, lexikon: null);
                rechnung = verarbeiter.VerarbeiteMitVorlage(pdf, vorlage).Rechnung;
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or ArgumentException)
            {
                // Only I/O, invalid-operation and argument errors are absorbed; the document is
                // then compared with no actual invoice. Any other exception ends the whole run.
                rechnung = null;
            }

            // Geprueft counts every document with an expected value, including unreadable ones, so
            // Gleich is Geprueft minus the documents with differences.
            pruefenMenge++;
            // Only fields that do not match are kept, and the header fields are compared as well;
            // a document with no mismatching field is not listed.
            List<FeldVergleich> abweichungen = [.. SollVergleich.Vergleiche(soll, rechnung).Where(f => !f.Treffer)];
            if (abweichungen.Count > 0)
            {
                anders.Add(new GegentestAbweichung(Path.GetFileName(pdf), abweichungen));
            }
        }

        return new GegentestErgebnis(pruefenMenge, anders, ohneSoll);
    }

    /// <summary>
    /// Die bekannten Belege einer Vorlage für Vorlagenprüfung und Gegentest (ADR-0123 §6.2): erst das Journal (die
    /// akzeptierten Belege nach Vorlagenname, je die erste vorhandene PDF aus Datei oder Archiv, ohne Doubletten
    /// nach Pfad), dann - wenn das Journal keine liefert - der lernbelege-Ordner der Vorlage, neueste zuerst.
    /// Höchstens <paramref name="anzahl" /> Belege.
    /// </summary>
    public static IReadOnlyList<string> FruehereBelege(Arbeitsumgebung umgebung, string profilName, string vorlagenName,
        int anzahl = GegentestBelege, int tage = 730)
    {
        // Cut-off in local time; with the default of 730 days, only journal entries from about the
        // last two years are read.
        DateTime seit = DateTime.Now.AddDays(-tage);
        // Per journal entry Datei is tried before Archiv, and only an existing .pdf counts.
        // Duplicates are removed case-insensitively before Take, so the limit counts distinct
        // paths.
        List<string> aus_journal = [.. BelegJournal.Lese(umgebung, profilName, seit)
            .Where(e => e.Status == BelegStatus.Erstellt && string.Equals(e.Vorlage, vorlagenName, StringComparison.Ordinal))
            .Select(e => new[] { e.Datei, e.Archiv }
                .FirstOrDefault(d => !string.IsNullOrEmpty(d) && d.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(d)))
            .Where(d => d is not null)
            .Select(d => d!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(anzahl)];
        // The learning-documents folder is used only when the journal yields no document at all;
        // the two sources are never mixed.
        if (aus_journal.Count > 0)
        {
            return aus_journal;
        }

        string ordner = Path.Combine(umgebung.LernbelegeOrdner(profilName), OrdnerKonventionen.Bereinige(vorlagenName));
        // Newest first by last write time, at most anzahl files; a missing folder gives an empty
        // list.
        return Directory.Exists(ordner)
            ? [.. Directory.EnumerateFiles(ordner, "*.pdf").OrderByDescending(File.GetLastWriteTime).Take(anzahl)]
            : [];
    }
}
