using System;
using System.Text.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Übersicht – der Betriebs-Tab: Stand der Einrichtung, die Zähler des Tages und Hinweise je Firma.
/// </summary>
/// <remarks>
/// Gelesen werden nur lokale Dateien und das Belegjournal der letzten <see cref="TageRueckblick"/> Tage
/// (<see cref="BelegJournal.Lese"/>) – kein Netz, kein Drucker. Mehrere Firmen werden nacheinander abgetastet.
/// <para>Fälligkeit und Liefer-/Leistungsdatum bekommen je einen eigenen Hinweis, weil beide getrennt
/// abgefragt werden. Die Pflege dieser Angaben heißt auf der Übersicht <b>Einstellungen</b>
/// (<see cref="UebersichtZiel.Stammdaten"/>).</para>
/// </remarks>
public static class Uebersicht
{
    /// <summary>Wie viele Tage das Journal für die Hinweise zurückgelesen wird.</summary>
    public const int TageRueckblick = 30;

    /// <summary>Ab so vielen Halten derselben Art gibt es einen Hinweis.</summary>
    public const int AbHalten = 3;

    #region Stand
    /// <summary>
    /// Der Stand aller angelegten Firmen – eine schnelle Abtastung der Logs (lokal, kein Netz, kein Drucker).
    /// <paramref name="bevorzugteFirma"/> ist die, die zuletzt gewählt war – dann hält die Leiste an der,
    /// an der gearbeitet wird, statt mit der ersten anzufangen.
    /// </summary>
    public static UebersichtStand Erzeuge(Arbeitsumgebung umgebung, IReadOnlyList<ProfilDatei> firmen,
        Func<string, bool?>? windowsDruckerVorhanden = null, DateTime? jetzt = null,
        string? bevorzugteFirma = null)
    {
        DateTime heute = (jetzt ?? DateTime.Now).Date;

        var hinweise = new List<UebersichtHinweis>();

        string? datenordner = umgebung.GewaehlterDatenordner();
        // No data folder configured gives no hint; only a configured folder that cannot be reached
        // does.
        if (datenordner is not null && !OrdnerErreichbar(datenordner))
        {
            hinweise.Add(new UebersichtHinweis(
                $"Der gemeinsame Datenordner {datenordner} ist nicht erreichbar. Einstellungen und Kunden fehlen, bis das Netzlaufwerk wieder da ist.",
                UebersichtZiel.Programm, null, "Ansehen", false));
        }

        (string Zeile, List<EinrichtungsSchritt> Schritte, string Firma) = Einrichtung(
            umgebung, firmen, windowsDruckerVorhanden, bevorzugteFirma);

        int neu = 0, fehler = 0, stempel = 0;

        foreach (ProfilDatei firma in firmen)
        {
            // Only the newest state of each document counts, so a document that failed and was
            // later drafted is not counted twice.
            IReadOnlyList<BelegJournalEintrag> stand = BelegJournal.NurNeuesterStand(
                BelegJournal.Lese(umgebung, firma.Name, heute));
            // These counts cover only the entries Lese returns for "heute", which gives today's
            // totals across all companies.
            neu += stand.Count(e => e.Status == BelegStatus.Erstellt);
            fehler += stand.Count(e => e.Status == BelegStatus.Fehler);
            stempel += stand.Count(e => e.Status == BelegStatus.Verworfen);

            hinweise.AddRange(FirmenHinweise(umgebung, firma, heute));
            hinweise.AddRange(ArchivHinweise(umgebung, firma));
        }

        var probleme = new ProfilVerwaltung(umgebung).Pruefe();
        if (probleme.Count > 0)
        {
            // Only the first problem is quoted; "…" marks that there are more.
            hinweise.Add(new UebersichtHinweis(
                $"Die Konfiguration hat {(probleme.Count == 1 ? "ein Problem" : $"{probleme.Count} Probleme")}: {probleme[0]}{(probleme.Count > 1 ? " …" : string.Empty)}",
                UebersichtZiel.Diagnose, null, "Ansehen", false));
        }

        // Uses the full time, not the date "heute", since the reminder may depend on the time of
        // day.
        string? sicherung = Datensicherung.Erinnerung(umgebung, firmen, jetzt ?? DateTime.Now);
        if (sicherung is not null)
        {
            hinweise.Add(new UebersichtHinweis(sicherung, UebersichtZiel.Programm, null, "Sichern", false));
        }

        if (fehler > 0)
        {
            hinweise.Add(new UebersichtHinweis(
                $"Heute {(fehler == 1 ? "1 Beleg" : $"{fehler} Belege")} mit Fehler – siehe Belege (Status „Fehler“).",
                UebersichtZiel.Belege, null, "Ansehen", false));
        }

        return new UebersichtStand(Zeile, Schritte, hinweise, neu, fehler, stempel, Firma);
    }
    #endregion

    #region Einrichtung
    /// <summary>
    /// Wo die Einrichtung steht. Gezeigt wird eine noch nicht fertige Firma, die zuletzt gewählte vor den
    /// anderen; sind alle fertig, die erste.
    /// </summary>
    private static (string Zeile, List<EinrichtungsSchritt> Schritte, string Firma) Einrichtung(Arbeitsumgebung umgebung,
        IReadOnlyList<ProfilDatei> firmen, Func<string, bool?>? windowsDruckerVorhanden, string? bevorzugteFirma)
    {
        if (firmen.Count == 0)
        {
            // Ohne Firma: die drei Schritte der Ersteinrichtung, alle noch offen.
            return ("Einrichtung",
                new List<EinrichtungsSchritt>
                {
                    new("Firma anlegen und ihre Angaben ausfüllen (oder eine exportierte Firma importieren)",
                        false, UebersichtZiel.FirmaAnlegen),
                    new("Drucker anlegen und in Windows einrichten", false, UebersichtZiel.Drucker),
                    new("Ersten Beleg drucken (Testdruck oder aus der Warenwirtschaft)", false, UebersichtZiel.Belege)
                }, null!);
        }

        var zu = firmen
            .Select(f => (Firma: f, Schritte: SchritteFuer(umgebung, f, windowsDruckerVorhanden)))
            .ToList();

        // Unfertige Firmen voran, die zuletzt gewählte zuerst – dort wird gearbeitet.
        var wahl = zu.FirstOrDefault(k => k.Schritte.Any(s => !s.Erledigt)
            && string.Equals(k.Firma.Name, bevorzugteFirma, StringComparison.OrdinalIgnoreCase));
        if (wahl.Firma is null)
        {
            wahl = zu.FirstOrDefault(k => k.Schritte.Any(s => !s.Erledigt));
        }
        if (wahl.Firma is null)
        {
            wahl = zu[0];
        }
        int erledigt = wahl.Schritte.Count(s => s.Erledigt);

        return ($"Einrichtung „{wahl.Firma.Name}“: {erledigt} von {wahl.Schritte.Count} erledigt", wahl.Schritte, wahl.Firma.Name);
    }

    /// <summary>
    /// Die Schritte einer angelegten Firma: vollständige Angaben, Drucker angelegt und in Windows vorhanden,
    /// und ein erster Beleg im Journal.
    /// </summary>
    /// <remarks>
    /// Kann Windows zu einem Drucker nichts sagen (keine Abfrage oder <c>null</c>), gilt er als vorhanden.
    /// </remarks>
    private static List<EinrichtungsSchritt> SchritteFuer(Arbeitsumgebung umgebung, ProfilDatei firma,
        Func<string, bool?>? windowsDruckerVorhanden)
    {
        bool stammGeraten = false;
        string stammdatenDatei = umgebung.StammdatenDateiFuer(firma.Name);
        try
        {
            if (File.Exists(stammdatenDatei))
            {
                // Counts as done only if the file exists, loads and validates with no errors.
                stammGeraten = StammdatenDienst.Validiere(StammdatenDienst.Lade(stammdatenDatei)).Count == 0;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            stammGeraten = false;        // lässt sich die Datei nicht lesen, ist die Firma nicht angelegt
        }

        bool druckerAngelegt = firma.Drucker.Count > 0;
        bool druckerInWindows = druckerAngelegt
            && firma.Drucker.All(d => windowsDruckerVorhanden?.Invoke(d.Name) != false);

        // Reads the journal from DateTime.MinValue, so one draft or confirmed document at any time
        // finishes this step.
        var belegeFertig = BelegJournal.Lese(umgebung, firma.Name, DateTime.MinValue)
            .Any(e => e.Status == BelegStatus.Erstellt || e.Status == BelegStatus.Testdruck);

        return
        [
            new("Firma angelegt, Angaben vollständig", stammGeraten, UebersichtZiel.Stammdaten),
            new("Drucker angelegt und in Windows eingerichtet",
                druckerAngelegt && druckerInWindows, UebersichtZiel.Drucker),
            new("Testdruck angekommen oder erste E-Rechnung erstellt", belegeFertig, UebersichtZiel.Drucker)
        ];
    }
    #endregion
    #region Halteursache
    /// <summary>
    /// Ordnet einen Halt seiner Ursache auf der Übersicht zu. Fehlende Lastschriftangaben liegen an der Firma,
    /// wenn der Halt aus den Einstellungen kommt, sonst am Kunden; was kein Datenproblem ist, zählt nicht.
    /// </summary>
    public static HalteUrsache Ursache(HaltGrund halt) => halt.IstLeer
        ? HalteUrsache.KeinProblem
        : halt.Art switch
        {
            HaltArt.Email => HalteUrsache.KundeEmail,
            HaltArt.KundenUStId => HalteUrsache.KundeUStId,
            HaltArt.Anschrift or HaltArt.Anschrift => HalteUrsache.KundeAnschrift,
            HaltArt.Leistungsdatum => HalteUrsache.Leistungsdatum,
            HaltArt.Faelligkeit => HalteUrsache.Faelligkeit,
            HaltArt.Mandat => halt.Einstellungen ? HalteUrsache.Firma : HalteUrsache.KundeMandat,
            HaltArt.NeuesLayout or HaltArt.Unbestaetigt or HaltArt.Dublette or HaltArt.Gutschrift
                or HaltArt.Testdruck or HaltArt.Nachfrage or HaltArt.Korrektur or HaltArt.Storno
                or HaltArt.Abbruch or HaltArt.Wartend or HaltArt.Vorschau or HaltArt.Manuell
                => HalteUrsache.KeinProblem,
            _ => HalteUrsache.Lesen
        };
    #endregion

    #region Hinweise je Firma/Kunde/Archiv
    /// <summary>
    /// Hinweise aus dem Belegarchiv: wartende Belege, Fundstellen der letzten Prüfung und noch nicht
    /// übernommener Altbestand im Archivordner.
    /// </summary>
    private static IEnumerable<UebersichtHinweis> ArchivHinweise(Arbeitsumgebung umgebung, ProfilDatei firma)
    {
        foreach (Belegarchiv archiv in Belegarchiv.FuerFirma(umgebung, firma))
        {
            int wartend = archiv.Wartend;
            if (wartend > 0)
            {
                yield return new UebersichtHinweis(
                    $"Belegarchiv: {(wartend == 1 ? "1 Beleg wartet" : $"{wartend} Belege warten")} auf diesem PC, weil {archiv.Archivordner} nicht erreichbar ist. Sie werden von selbst nachgereicht.",
                    UebersichtZiel.Stammdaten, firma.Name, "Ansehen", true);
            }

            (DateTimeOffset? geprueft, bool? ok, string zeilen) = archiv.LetztePruefung();
            if (ok == false || archiv.Defekt > 0)
            {
                yield return new UebersichtHinweis(
                    "„Archiv prüfen“ hat Fundstellen gemeldet" + (zeilen.Length > 0 ? ": " + zeilen : ".") + " Bitte den Prüfbericht ansehen.",
                    UebersichtZiel.Stammdaten, firma.Name, "Ansehen", false);
            }

            if (!archiv.UebernahmeErledigt && archiv.HatAltbestand())
            {
                yield return new UebersichtHinweis(
                    $"Die E-Rechnungen, die schon in {archiv.Archivordner} liegen, ins Belegarchiv übernehmen (die Dateien bleiben, wie sie sind).",
                    UebersichtZiel.Stammdaten, firma.Name, "Übernehmen", false);
            }
        }
    }

    /// <summary>
    /// Hinweise je Firma aus den letzten <see cref="TageRueckblick"/> Tagen: Bericht nach einem Programm-Update,
    /// neue Layouts, Kunden mit fehlenden Angaben, fehlende Gläubiger-ID, oft nachgefragte Daten und Layouts,
    /// die Belege oft nicht sicher lesen.
    /// </summary>
    /// <remarks>
    /// Ein Hinweis auf nachgefragte Daten oder unsicher lesende Layouts kommt erst ab <see cref="AbHalten"/>
    /// Halten; bei einem Layout zählen nur die Halte seit seiner letzten Änderung.
    /// </remarks>
    private static IEnumerable<UebersichtHinweis> FirmenHinweise(Arbeitsumgebung umgebung, ProfilDatei firma, DateTime heute)
    {
        string berichtDatei = UpdatePruefung.BerichtDatei(umgebung, firma.Name);
        string? bericht = null;
        try
        {
            bericht = File.Exists(berichtDatei) ? File.ReadAllText(berichtDatei) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            bericht = null;
        }

        // The report is only scanned for the fixed phrase "neu anders"; any other content yields
        // no hint.
        if (bericht is not null && bericht.Contains("neu anders", StringComparison.Ordinal))
        {
            yield return new UebersichtHinweis(
                "Nach dem Programm-Update lesen manche Layouts anders – bitte die nächsten Belege dazu im Prüffenster besonders genau ansehen.",
                UebersichtZiel.Diagnose, firma.Name, "Details", true);
        }

        IReadOnlyList<RechnungTemplate> vorlagen = Array.Empty<RechnungTemplate>();
        var aenderungDatum = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        string datenbank = umgebung.TemplateDbFuer(firma.Name);
        if (File.Exists(datenbank))
        {
            try
            {
                using var speicher = new SqliteTemplateStore(datenbank, umgebung: umgebung);
                vorlagen = speicher.LadeAlle();

                foreach (RechnungTemplate vorlage in vorlagen)
                {
                    DateTime? gespeichert = speicher.LadeVersionen(vorlage.Name)
                        .Select(x => (DateTime?)x.GespeichertAm).Max();
                    if (gespeichert is not null)
                    {
                        DateTime aJetzt = gespeichert.Value;
                        // Save times stored as UTC are moved to local time so they compare with
                        // journal times and the local window start "tage"; other kinds are taken
                        // as they are.
                        aenderungDatum[vorlage.Name] = aJetzt.Kind == DateTimeKind.Utc ? aJetzt.ToLocalTime() : aJetzt;
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException)
            {
                // Templates read before the error are dropped as well, so a failing store gives no
                // layout hints at all. Change dates already collected may remain, but they are
                // only used for templates that are present.
                vorlagen = [];
            }
        }

        List<RechnungTemplate> neuZuFassen = vorlagen.Where(v => v.Unbestaetigt).ToList();
        if (neuZuFassen.Count > 0)
        {
            yield return new UebersichtHinweis(
                (neuZuFassen.Count == 1 ? "Layout „" + neuZuFassen[0].Name + "“ ist neu" : $"{neuZuFassen.Count} Layouts sind neu") +
                " – mit dem ersten „E-Rechnung erstellen“ im Prüffenster ist es bestätigt.",
                UebersichtZiel.Layouts, firma.Name, "Layouts", true);
        }

        var tage = heute.AddDays(-TageRueckblick);
        // Unlike the daily counts in Erzeuge, this reads the full TageRueckblick window. Every
        // entry is kept here, because drafts are also needed for the layout ratio.
        IReadOnlyList<BelegJournalEintrag> halteLog = BelegJournal.Lese(umgebung, firma.Name, tage);

        // Only entries with status Wartet are holds. Each is mapped once to its cause so the
        // customer, company, date and layout checks all use the same mapping.
        var halte = halteLog
            .Where(e => e.Status == BelegStatus.Wartet)
            .Select(e => (Eintrag: e, Ursache: Ursache(e.Halt))).ToList();

        var stamm = new KundenStamm();
        try
        {
            string kundendatei = umgebung.KundenDateiFuer(firma.Name);
            stamm = File.Exists(kundendatei) ? KundenStamm.Lade(kundendatei) : new KundenStamm();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            stamm = new KundenStamm();
        }

        (HalteUrsache Ursache, string Inhalt, Func<Kunde, bool> Fehlt)[] sperren =
        [
            (HalteUrsache.KundeEmail, "ohne E-Mail-Adresse", k => string.IsNullOrWhiteSpace(k.Email)),
            (HalteUrsache.KundeUStId, "ohne USt-IdNr. (Pflicht bei Reverse Charge/EU-Lieferung)",
                k => string.IsNullOrWhiteSpace(k.UStIdNr)),
            (HalteUrsache.KundeAnschrift, "ohne vollständige Anschrift (Pflicht bei XRechnung)",
                k => !KundenStamm.HatAnschrift(k)),
            (HalteUrsache.KundeMandat, "ohne Lastschrift-Mandat (Mandatsreferenz/IBAN)",
                k => string.IsNullOrWhiteSpace(k.MandatsReferenz) || string.IsNullOrWhiteSpace(k.Iban))
        ];

        foreach ((HalteUrsache ursache, string inhalt, Func<Kunde, bool> fehlt) in sperren)
        {
            (string Kunde, int Anzahl)[] gruppen = halte
                .Where(g => g.Ursache == ursache && !string.IsNullOrWhiteSpace(g.Eintrag.Kunde))
                .GroupBy(g => g.Eintrag.Kunde.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => stamm.Finde(g.Key) is var k && (k is null || fehlt(k)))
                .Select(g => (g.Key, g.Count()))
                .OrderByDescending(k => k.Item2).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (gruppen.Length == 0)
            {
                continue;
            }

            int gesamt = gruppen.Sum(k => k.Anzahl);
            // At most three names are listed, the rest only counted. With five customers the text
            // reads "A, B, C und 2 weitere".
            string namen = string.Join(", ", gruppen.Take(3).Select(k => k.Kunde)) +
                           (gruppen.Length > 3 ? $" und {gruppen.Length - 3} weitere" : string.Empty);
            yield return new UebersichtHinweis(
                $"{(gruppen.Length == 1 ? "1 Kunde" : $"{gruppen.Length} Kunden")} {inhalt} – {namen}. " +
                $"Deren Belege halten jedes Mal an ({gesamt}× in {TageRueckblick} Tagen).",
                UebersichtZiel.Kunden, firma.Name, "Kunden ergänzen", false, gruppen.Select(k => k.Kunde).ToList());
        }

        // A missing direct-debit mandate counts against the company, not the customer, when the
        // hold came from the settings (HalteUrsache.Firma); see Ursache.
        if (halte.Any(g => g.Ursache == HalteUrsache.Firma))
        {
            yield return new UebersichtHinweis(
                "Für Lastschriften fehlt die Gläubiger-ID der Firma – diese Belege halten jedes Mal an.",
                UebersichtZiel.Stammdaten, firma.Name, "Ergänzen", false);
        }

        Stammdaten? stammdaten = null;
        try
        {
            string stammdatenDatei = umgebung.StammdatenDateiFuer(firma.Name);
            if (File.Exists(stammdatenDatei))
            {
                stammdaten = StammdatenDienst.Lade(stammdatenDatei);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            stammdaten = null;
        }

        (HalteUrsache Ursache, string Ding, bool Abfrage, string Datum)[] haltegruende =
        [
            (HalteUrsache.Leistungsdatum, "das Liefer-/Leistungsdatum", stammdaten?.LeistungsdatumAbfragen == true, "das Rechnungsdatum"),
            (HalteUrsache.Faelligkeit, "das Fälligkeitsdatum", stammdaten?.FaelligkeitAbfragen == true, "„sofort fällig“")
        ];

        foreach ((HalteUrsache ursache, string ding, bool abgefragt, string datum) in haltegruende)
        {
            List<(BelegJournalEintrag Eintrag, HalteUrsache Ursache)> fehlend = halte.Where(g => g.Ursache == ursache).ToList();
            // A date hint appears only while the company still asks for that date and it was asked
            // at least AbHalten times. If asking is turned off, the hint goes away even when old
            // holds remain.
            if (!abgefragt || fehlend.Count < AbHalten)
            {
                continue;
            }

            // The layout is named only when all holds share exactly one non-empty template name.
            List<string> ordners = fehlend.Select(f => f.Eintrag.Vorlage).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
            yield return new UebersichtHinweis(
                $"Bei {fehlend.Count} Belegen in {TageRueckblick} Tagen stand {ding} nicht auf dem Ausdruck" +
                (ordners.Count == 1 ? $" (Layout „{ordners[0]}“)" : string.Empty) +
                $" – jedes Mal wird nachgefragt. Genügt {datum}, lässt sich die Nachfrage unter Einstellungen → Firma abschalten; sonst das Datum in der Vorlage der Warenwirtschaft mit drucken.",
                UebersichtZiel.Stammdaten, firma.Name, "Einstellung", false);
        }

        // Only holds whose template still exists in the loaded store are grouped. If the store
        // could not be read, "vorlagen" is empty and no layout hint appears.
        var lern = halte
            .Where(g => g.Ursache == HalteUrsache.Lesen && !string.IsNullOrWhiteSpace(g.Eintrag.Vorlage) &&
                        vorlagen.Any(v => v.Name == g.Eintrag.Vorlage))
            .GroupBy(g => g.Eintrag.Vorlage, StringComparer.Ordinal);
        foreach (IGrouping<string, (BelegJournalEintrag Eintrag, HalteUrsache Ursache)> gruppe in lern)
        {
            // Counting starts at the later of the last template save and the start of the
            // look-back window, so holds from before a change no longer count against the layout.
            DateTime ab = aenderungDatum.TryGetValue(gruppe.Key, out DateTime geaendert)
                && geaendert > tage ? geaendert : tage;
            List<(BelegJournalEintrag Eintrag, HalteUrsache Ursache)> ws = gruppe
                .Where(g => g.Eintrag.Zeit >= ab).ToList();
            int freigegeben = halteLog.Count(e => e.Status == BelegStatus.Erstellt && e.Vorlage == gruppe.Key && e.Zeit >= ab);
            // A layout is only flagged when it has at least AbHalten holds and its holds are at
            // least half its released drafts. Example: 4 holds against 8 drafts passes (4*2 = 8,
            // not below 8), 4 holds against 9 drafts does not.
            if (ws.Count < AbHalten || ws.Count * 2 < freigegeben)
            {
                continue;
            }

            // The most frequent short reason among the counted holds is named in the text; ws
            // holds at least AbHalten entries here, so First() always has a group.
            string alt = ws.GroupBy(f => LayoutUebersicht.Kurzgrund(f.Eintrag.Hinweis))
                .OrderByDescending(x => x.Count()).First().Key;
            yield return new UebersichtHinweis(
                $"Layout „{gruppe.Key}“ liest Belege oft nicht sicher ({ws.Count} von {ws.Count + freigegeben}" +
                (ab > tage ? " seit der letzten Änderung" : $" in {TageRueckblick} Tagen") + $", meist: {alt}). Beim nächsten Beleg im Prüffenster korrigieren und „Fürs Layout merken“ anhaken.",
                UebersichtZiel.Layouts, firma.Name, "Layout ansehen", false, null, gruppe.Key);
        }
    }
    #endregion

    #region Ordnerprüfung
    /// <summary>
    /// Ob der Ordner vorhanden ist; ein Zugriffsfehler zählt als nicht erreichbar.
    /// </summary>
    private static bool OrdnerErreichbar(string ordner)
    {
        try
        {
            // Directory.Exists itself returns false on most access errors; the catch is only an
            // extra guard.
            return Directory.Exists(ordner);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
    #endregion
}
