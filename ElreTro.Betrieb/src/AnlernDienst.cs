/*
 * Runs the learning pass for invoice templates. A single PDF yields one proposal directly. A
 * folder is hashed, deduplicated, read as text, grouped into layout clusters against the stored
 * templates, and each cluster gets a proposed template with self-test, gap analysis, structure
 * comparison, spot-check values and an optional ZUGFeRD XML probe. The result object collects
 * proposals, per-file messages and a completeness tally for a person to review. The selected,
 * storable proposals are then written through LernergebnisSpeichern, which also records a label
 * fingerprint and per-file test status for the next relearn. The remaining methods each open a
 * short-lived template store to list, version, reset, rename or delete templates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb
{
    /// <summary>
    /// Lernlauf. Liest ein einzelnes PDF oder einen
    /// Ordner nacheinander, ordnet gleichartige Rechnungen je Layout, schlaegt
    /// je Gruppe ein <see cref="RechnungTemplate"/> mit Spot-Check vor; der
    /// Mensch entscheidet bzw. verwirft, und die genehmigten Vorlagen kommen
    /// versioniert in die Vorlagendatenbank.
    ///
    /// Schichtgrenze: ein reiner Dienst ohne Oberfläche und ohne verdeckte
    /// Rückfragen — Layout-Gruppierung und Vorschlag sind reine
    /// Berechnungen auf Text-PDFs (kein OCR). Gemischte Layouts in einem Ordner
    /// werden nicht geraten, sondern geteilt: jedes findet seine eigene
    /// Vorlage.
    /// </summary>
    public sealed class AnlernDienst
    {
        /// <summary>
        /// Dispatches on whether the source is an existing directory; any other path, including one
        /// that does not exist, takes the single-file route.
        /// </summary>
        public static AnlernErgebnis Lerne(
            Arbeitsumgebung umgebung, string quelle, string praefix, string dbPfad,
            Stammdaten? stammdaten = null)
        {
            try
            {
                return Directory.Exists(quelle)
                    ? LerneOrdner(umgebung, quelle, praefix, dbPfad, stammdaten)
                    : LerneEinzel(umgebung, quelle, praefix, dbPfad, stammdaten);
            }
            catch (Exception ex)
            {
                Protokoll.Fehler(
                    $"Anlernlauf abgebrochen ({quelle}): {ex.GetType().Name}: {ex.Message}");
                // throw; rethrows the same exception with its stack trace intact, so the log entry
                // is added on top of the failure rather than replacing it.
                throw;
            }
        }

        /// <summary>
        /// Learns from one file without hashing, clustering, self-test, gap analysis or XML probe:
        /// the proposal comes straight from the assistant, and the spot-check uses an invoice built
        /// locally by BaueRechnung.
        /// </summary>
        private static AnlernErgebnis LerneEinzel(
            Arbeitsumgebung umgebung, string pdf, string praefix, string dbPfad,
            Stammdaten? stammdaten = null)
        {
            var ergebnis = new AnlernErgebnis();
            // Set before reading, so PdfsGesamt stays 1 even when no proposal results.
            ergebnis.PdfsGesamt = 1;

            using var extraktor = PdfTextExtraktor.AusDatei(pdf);
            var woerter = extraktor.ExtrahiereAlleWoerter();
            var zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter);
            // A null praefix falls back to "Vorschlag" as the name prefix; the sender passed in is
            // whatever Absender.AusStammdaten derives from the optional master data.
            var template = AnlernAssistent.SchlageVor(
                praefix ?? "Vorschlag", woerter, zeilen, extraktor.SeitenBreite, extraktor.SeitenHoehe,
                Absender.AusStammdaten(stammdaten));
            // Null means the table head or end was not found; the result then carries only this
            // log message and no template.
            if (template == null)
            {
                ergebnis.Protokoll.Add(
                    "Kein Vorschlag moeglich: Tabellenkopf/-ende nicht erkannt. " +
                    "Bitte Label pruefen (z. B. 'Pos', 'Netto:') und erneut versuchen.");
                return ergebnis;
            }

            var vorlage = new AnlernVorlage { Template = template };
            vorlage.Dateinamen.Add(Path.GetFileName(pdf));
            // The spot-check invoice is built from the same lines the template was proposed from,
            // so the shown values are what the template extracts from its own source.
            FuelleSpotCheck(vorlage, BaueRechnung(zeilen, template));
            ergebnis.Vorlagen.Add(vorlage);
            // Finder-Belegarten-Muster werden vorgeschlagen
            ergebnis.BedeutungsVorschlaege.AddRange(
                BedeutungsFinder.FindeFuerBeleg(zeilen, template));
            return ergebnis;
        }

        /// <summary>
        /// Works in phases: read and deduplicate every PDF, group the readable ones, learn and test
        /// one template per cluster, then log a tally and per-template status. Per-file failures
        /// never stop the loop; they end up in FehlerhaftePdf or Duplikate instead.
        /// </summary>
        private static AnlernErgebnis LerneOrdner(
            Arbeitsumgebung umgebung, string ordner, string praefix, string dbPfad,
            Stammdaten? stammdaten = null)
        {
            var ergebnis = new AnlernErgebnis();
            // Only the folder's top level is scanned, and the case-insensitive sort fixes the
            // processing order and thus which copy of identical content counts as the original:
            // for a.pdf and B.pdf with equal bytes, a.pdf is kept and B.pdf is reported as a
            // duplicate.
            var pdfs = Directory.EnumerateFiles(ordner, "*.pdf", SearchOption.TopDirectoryOnly)
                                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                                .ToList();
            if (pdfs.Count == 0)
            {
                ergebnis.Protokoll.Add($"Keine PDFs in '{ordner}' gefunden.");
                return ergebnis;
            }
            // Counts every file found, including ones later rejected as unreadable or duplicate.
            ergebnis.PdfsGesamt = pdfs.Count;

            // alle lesbaren PDFs einmalig extrahieren (Duplikat: gleiche Datei)
            var belege = new List<(AnlernSammlung.Beleg Beleg, string Sha)>();
            var gesehenSha = new HashSet<string>();
            foreach (var pdf in pdfs)
            {
                string sha;
                try
                {
                    // Hashing comes before extraction, so byte-identical files are skipped without
                    // parsing; a file that cannot even be opened for hashing is reported as
                    // unreadable.
                    sha = BerechneSha256(pdf);
                }
                catch (Exception ex)
                {
                    ergebnis.FehlerhaftePdf.Add($"{Path.GetFileName(pdf)}: {ex.Message}");
                    continue;
                }
                // HashSet.Add returns false for a hash already seen, so duplicates are decided by
                // file content, not by name.
                if (!gesehenSha.Add(sha))
                {
                    ergebnis.Duplikate.Add(Path.GetFileName(pdf));
                    continue;
                }
                try
                {
                    using var extraktor = PdfTextExtraktor.AusDatei(pdf);
                    var woerter = extraktor.ExtrahiereAlleWoerter();
                    // A PDF that opens but yields no words is rejected here rather than grouped,
                    // because grouping and proposals work only on the text layer.
                    if (woerter.Count == 0)
                    {
                        ergebnis.FehlerhaftePdf.Add(
                            $"{Path.GetFileName(pdf)}: kein lesbarer Text " +
                            "(kein Text-Layer, Seiten vermutlich als Bild gedruckt)");
                        continue;
                    }
                    var zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter);
                    // Each Beleg keeps its own words, lines, page size and page count; the hash
                    // travels alongside so it can be attached per file name later.
                    belege.Add((new AnlernSammlung.Beleg(pdf, woerter, zeilen,
                                 extraktor.SeitenBreite, extraktor.SeitenHoehe,
                                 extraktor.Seitenzahl), sha));
                }
                catch (Exception ex)
                {
                    ergebnis.FehlerhaftePdf.Add($"{Path.GetFileName(pdf)}: {ex.Message}");
                }
            }
            if (belege.Count == 0)
            {
                ergebnis.Protokoll.Add("Keine lesbaren Belege.");
                return ergebnis;
            }

            // The store stays open until the method returns; with using var, the lexicon and the
            // store are disposed at that point in reverse order of declaration.
            using var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung);
            // Die gelernte Sprachdatei ist fuer Gruppierung,
            // Selbsttest und Bewertung aktiv
            using var lexikon = LabelLexikon.AusStore(store).Gilt();
            var bestehend = store.LadeAlle();
            var cluster = AnlernSammlung.Gruppiere(belege.Select(b => b.Beleg).ToList(), bestehend);
            // Readable documents that grouping placed in no cluster are counted as already known:
            // with 10 readable documents and clusters holding 4 and 3, BereitsBekannt is 3.
            ergebnis.BereitsBekannt =
                belege.Count - cluster.Sum(c => c.Belege.Count);
            // SHA-256 je Beleg aus dem wirklich gelesenen PDF
            var shaJeBeleg = belege.ToDictionary(b => b.Beleg, b => b.Sha);

            // Stored names seed the used-name set, compared case-insensitively, and each newly
            // learned name is added before the next cluster, so later clusters in the same run are
            // handed the updated set.
            var verwendet = new HashSet<string>(
                bestehend.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            // 1-based cluster position used only in log text; it counts clusters with and without
            // a template.
            int nummer = 0;
            // Collects invoice and page-count pairs from every cluster's self-test for the
            // coverage scoring after the loop.
            var kalibrierBelege = new List<(Invoice, int)>();
            foreach (var c in cluster)
            {
                nummer++;
                var template = AnlernSammlung.Lerne(
                    c, praefix, verwendet, Absender.AusStammdaten(stammdaten));
                if (template != null)
                    verwendet.Add(template.Name);
                // The self-test runs only when a template was learned; its dictionary is keyed by
                // Beleg and holds the problems and, where extraction worked, the invoice.
                var selbsttestBelege = template == null
                    ? null
                    : AnlernSammlung.SelbsttestMitRechnungen(c, template);
                if (selbsttestBelege != null)
                {
                    // Unreadable samples have no invoice to count.
                    kalibrierBelege.AddRange(selbsttestBelege.Where(kv => kv.Value.Rechnung is not null).Select(kv =>
                        (kv.Value.Rechnung!, kv.Key.Seitenzahl)));
                }

                if (template == null)
                {
                    ergebnis.Protokoll.Add(
                        $"Cluster {nummer}: kein Vorschlag moeglich " +
                        "(Tabellenkopf/-ende nicht erkannt) - Belege: " +
                        string.Join(", ", c.Belege.Select(b => Path.GetFileName(b.Pfad))));
                    continue;
                }
                // The null-forgiving operator holds because the null-template case has already
                // continued and selbsttestBelege is null only when template is.
                var selbsttest = selbsttestBelege!;
                var vorlage = new AnlernVorlage
                {
                    Template = template,
                    Dateinamen =
                        c.Belege.Select(b => Path.GetFileName(b.Pfad)).ToList(),
                    Sha256 = c.Belege.ToDictionary(
                        b => Path.GetFileName(b.Pfad), b => shaJeBeleg[b]),
                    Selbsttest = selbsttest.ToDictionary(
                        kv => Path.GetFileName(kv.Key.Pfad),
                        kv => kv.Value.Probleme),
                };
                // Gap analysis looks at every document in the cluster, not just the
                // representative.
                vorlage.Luecken.AddRange(AnlernLueckenAnalyse.Finde(c.Belege, template));
                // Struktur-Vergleich gegen die bereits gelernte Version des Names
                var stand = store.LadeLernStand(template.Name);
                if (stand != null)
                {
                    // Compares the stored fingerprint with one computed from the fresh template.
                    vorlage.StrukturHinweise.AddRange(LernStand.Vergleiche(
                        stand, LernStand.Fingerabdruck(template)));
                }
                // Spot-Check-Rechnung: berechnet wird der lesbare Beleg des
                // Clusters mit den meisten Woertern im Text-Layer
                // Every cluster that reaches this point got a template, so the self-test ran on
                // all of its documents and the dictionary lookup holds. A sample that threw has
                // no invoice; its problem is already in the self-test.
                var repraesentant = c.Belege.Where(b => selbsttest[b].Rechnung is not null)
                    .OrderByDescending(b => b.Woerter.Count).FirstOrDefault();
                // If no sample produced an invoice there is no representative: the spot-check
                // stays empty and PruefeXmlProbe is not called, so XmlProbeOkay is not set for
                // this template.
                if (repraesentant is not null)
                {
                    var rechnung = selbsttest[repraesentant].Rechnung!;
                    FuelleSpotCheck(vorlage, rechnung);
                    PruefeXmlProbe(vorlage, rechnung, repraesentant, stammdaten);
                }
                ergebnis.Vorlagen.Add(vorlage);
                // Belegart-Muster je Cluster ueber alle Belege
                ergebnis.BedeutungsVorschlaege.AddRange(
                    BedeutungsFinder.FindeFuerBelege(
                        c.Belege.Select(b => b.Zeilen).ToList(), template));
            }
            // Abdeckung je Belegart-Kategorie der kalibrierten
            // Rechnungen
            if (kalibrierBelege.Count > 0)
            {
                // Coverage is scored once over the calibration invoices of all clusters together,
                // not per template.
                ergebnis.Abdeckung.AddRange(
                    Abdeckung.Bewerte(kalibrierBelege));
            }

            // Vollstaendigkeits-Bilanz: jeder eingelesene Beleg
            // erscheint genau einmal - in einer Vorlage, als Bestand oder als
            // Meldung; hier wird die Bilanz protokolliert
            string bilanz = $"Vollstaendigkeit - Bilanz: {pdfs.Count} PDFs gefunden = " +
                $"{ergebnis.Vorlagen.Sum(v => v.Dateinamen.Count)} zugeordnet, " +
                $"{ergebnis.BereitsBekannt} bereits bekannt, " +
                $"{ergebnis.Duplikate.Count} Duplikat(e), " +
                $"{ergebnis.FehlerhaftePdf.Count} unlesbar.";
            // Inserting at index 0 puts the tally ahead of the cluster messages added during the
            // loop.
            ergebnis.Protokoll.Insert(0, bilanz);
            Protokoll.Info("Anlernlauf: " + bilanz);
            foreach (var fehler in ergebnis.FehlerhaftePdf)
                Protokoll.Warnung("Anlernlauf, unlesbares PDF: " + fehler);
            foreach (var vorlage in ergebnis.Vorlagen)
            {
                // XmlProbeOkay is tri-state: true is green, null yellow and false red.
                string xmlStatus = vorlage.XmlProbeOkay == true
                    ? "XML-Probe gruen"
                    : vorlage.XmlProbeOkay == null
                        ? "XML-Probe gelb (keine Stammdaten)"
                        : "XML-Probe rot";
                // Only the full-pass flags are checked here; the majority variants that
                // IstSpeicherbar also accepts do not affect this color.
                string selbsttestStatus = vorlage.SelbsttestOkay
                    ? "gruen"
                    : vorlage.SelbsttestOkayMitLayerDefekten
                        ? "gelb (nur Text-Layer-Defekte, speicherbar)"
                        : "rot";
                string status =
                    $"Selbsttest {selbsttestStatus}, {xmlStatus}";
                // Error when the self-test is red or the probe failed, warning when only the probe
                // is unchecked, info otherwise.
                if (!(vorlage.SelbsttestOkay || vorlage.SelbsttestOkayMitLayerDefekten) ||
                    vorlage.XmlProbeOkay == false)
                    Protokoll.Fehler(
                        $"Anlernlauf, Vorlage '{vorlage.Template.Name}': {status}");
                else if (vorlage.XmlProbeOkay == null)
                    Protokoll.Warnung(
                        $"Anlernlauf, Vorlage '{vorlage.Template.Name}': {status}");
                else
                    Protokoll.Info(
                        $"Anlernlauf, Vorlage '{vorlage.Template.Name}': {status}");
                // For counter forms, the learned counter features are logged so a reviewer can
                // check what the template will look for.
                if (vorlage.Template.Formular == FormularTyp.Zaehler &&
                    vorlage.Template.Zaehler != null)
                {
                    var zaehler = vorlage.Template.Zaehler;
                    string farben = string.Join("/", zaehler.Farben);
                    // An empty WertStruktur stands for the default five-column row; otherwise
                    // entries are ordered by column count, so key 4 with values a, b, c, d logs "4
                    // Spalten: a-b-c-d" before any entry with key 6.
                    string struktur = zaehler.WertStruktur.Count == 0
                        ? "Standard (5 Spalten: alt/Freikopien/Kopien/Preis/Netto)"
                        : string.Join(", ", zaehler.WertStruktur
                            .OrderBy(kv => kv.Key).Select(kv =>
                                $"{kv.Key} Spalten: " +
                                string.Join("-", kv.Value.Select(v => v.ToString()))));
                    Protokoll.Info(
                        $"Anlernlauf, Vorlage '{vorlage.Template.Name}' hat gelernt: " +
                        $"Farben [{farben}], Geraete-Woerter [{string.Join("/", zaehler.GeraeteWoerter)}], " +
                        $"Pauschalen-Wort '{zaehler.PauschaleWort}', " +
                        $"Vertrags-Label '{zaehler.VertragWort}' " +
                        $"(Fenster {zaehler.VertragFenster}), " +
                        $"Summen-Labels '{zaehler.NettoWort}'/'{zaehler.EndbetragWort}', " +
                        $"Wertzeilen-Struktur: {struktur}, " +
                        $"Sammel-Wort '{zaehler.ZaehlerSummeWort}'.");
                }
                foreach (var meldung in vorlage.XmlProbeMeldungen)
                {
                    // Probe messages take the probe's level: errors if it failed, warnings
                    // otherwise, which includes the note about missing master data.
                    if (vorlage.XmlProbeOkay == false)
                        Protokoll.Fehler(
                            $"Anlernlauf, Vorlage '{vorlage.Template.Name}', XML-Probe: {meldung}");
                    else
                        Protokoll.Warnung(
                            $"Anlernlauf, Vorlage '{vorlage.Template.Name}', XML-Probe: {meldung}");
                }
                // Only files whose self-test reported at least one problem are logged.
                foreach (var selbst in vorlage.Selbsttest.Where(k => k.Value.Count > 0))
                {
                    Protokoll.Warnung(
                        $"Anlernlauf, Vorlage '{vorlage.Template.Name}', " +
                        $"Selbsttest {selbst.Key}: {string.Join("; ", selbst.Value)}");
                }
            }
            return ergebnis;
        }

        /// <summary>Mit Stammdaten wird das erzeugte ZUGFeRD-XML
        /// des repraesentativen Belegs gegen die Integritaetspruefung
        /// geprueft.</summary>
        private static void PruefeXmlProbe(
            AnlernVorlage vorlage, Invoice rechnung, AnlernSammlung.Beleg repraesentant,
            Stammdaten? stammdaten)
        {
            // Without master data no XML can be generated; null marks the probe as skipped, which
            // IstSpeicherbar still accepts as storable.
            if (stammdaten == null)
            {
                vorlage.XmlProbeOkay = null;
                vorlage.XmlProbeMeldungen.Add(
                    "XML-Probe nicht geprueft: keine Angaben der Firma gespeichert.");
                return;
            }
            try
            {
                // Generation and integrity check share one try, so a failure in either marks the
                // probe red, with the representative's file name in front of the message.
                var xml = ZugferdXmlGenerator.ErzeugeXmlBytes(rechnung, stammdaten);
                // wirft bei Befund; gefangen und gemeldet wird hier je Vorlage
                XmlIntegritaetsPruefer.PruefeBytes(xml, rechnung, stammdaten);
                vorlage.XmlProbeOkay = true;
            }
            catch (Exception ex)
            {
                vorlage.XmlProbeOkay = false;
                vorlage.XmlProbeMeldungen.Add(
                    $"{Path.GetFileName(repraesentant.Pfad)}: {ex.Message}");
            }
        }

        /// <summary>
        /// Overwrites five fixed keys with display strings. DateTime.MinValue marks a missing date
        /// and becomes an empty string. Amounts use invariant culture with at most two decimals and
        /// no trailing zeros: 1234.50 becomes "1234.5" and 1234.00 becomes "1234".
        /// </summary>
        private static void FuelleSpotCheck(AnlernVorlage vorlage, Invoice rechnung)
        {
            vorlage.SpotCheck["Belegnummer"] = rechnung.Nummer;
            vorlage.SpotCheck["Datum"] = rechnung.Datum == DateTime.MinValue
                ? string.Empty
                : rechnung.Datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            vorlage.SpotCheck["Kundenname"] = rechnung.Kunde.Name;
            vorlage.SpotCheck["Netto"] = rechnung.NettoGesamt
                .ToString("0.##", CultureInfo.InvariantCulture);
            vorlage.SpotCheck["Brutto"] = rechnung.BruttoGesamt
                .ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Verdrahtet Kopfextraktion, Positionserkennung und Belegart zu
        /// der Rechnung, die beim Spot-Check gegen den Original-Beleg geprüft
        /// wird.
        /// </summary>
        private static Invoice BaueRechnung(
            IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template)
        {
            // Header fields come from the generic extractor for every form type; only the
            // positions differ by form.
            var kopfStrom = RechnungsExtraktor.Extrahiere(zeilen, template);
            var meldungen = new List<string>();
            // Counter forms use their own position extractor, fed with the template's counter
            // features; other forms use the template's table rules.
            var positionsZeilen = template.Formular == FormularTyp.Zaehler
                ? ZaehlerPositionsExtraktor.ExtrahierePositionen(
                    zeilen, meldungen, merkmale: template.Zaehler)
                : RechnungsExtraktor.ExtrahierePositionen(zeilen, template);
            // A document type fixed in the template wins with confidence 1.0; otherwise the type
            // is detected from the lines.
            var belegart = template.Belegart.HasValue
                ? new BelegartErkennung(
                    template.Belegart.Value, 1.0, "Template-Festlegung")
                : BelegartErkenner.Erkenne(zeilen);
            return ExtraktionsErgebnisBuilder.BaueRechnung(
                kopfStrom, belegart, positionsZeilen, zeilen);
        }

        /// <summary>
        /// Schreibt die freigegebenen Vorlagen in die Datenbank. Rückgabe:
        /// Anzahl der gespeicherten Vorlagen.
        /// </summary>
        public static int SpeichereVorlagen(
            Arbeitsumgebung umgebung, string dbPfad, IEnumerable<RechnungTemplate> templates)
        {
            // Counts only the saves for which Speichere returned true.
            using var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung);
            int gespeichert = 0;
            foreach (var template in templates)
            {
                if (store.Speichere(template))
                    gespeichert++;
            }
            return gespeichert;
        }

        /// <summary>
        /// Speichert alle speicherbaren Vorlagen des Lernergebnisses
        /// (siehe <see cref="IstSpeicherbar"/>).
        /// </summary>
        public static int LernergebnisSpeichern(
            Arbeitsumgebung umgebung, string dbPfad, AnlernErgebnis ergebnis)
            => LernergebnisSpeichern(umgebung, dbPfad, ergebnis, null);

        /// <summary>
        /// Speichert nur die gewaehlten Vorlagen
        /// (<c>null</c> = alle), sofern sie speicherbar sind.
        /// </summary>
        public static int LernergebnisSpeichern(
            Arbeitsumgebung umgebung, string dbPfad, AnlernErgebnis ergebnis,
            IEnumerable<string>? gewaehlteNamen)
        {
            // Filters first by selection (case-insensitive name match, null selects all) and then
            // by IstSpeicherbar; the same list drives both saving and the learn-state records
            // below.
            var speicherfaehig = ergebnis.Vorlagen
                .Where(v => gewaehlteNamen == null
                    || gewaehlteNamen.Contains(
                        v.Template.Name, StringComparer.OrdinalIgnoreCase))
                .Where(IstSpeicherbar).ToList();
            int anzahl = SpeichereVorlagen(
                umgebung, dbPfad, speicherfaehig.Select(v => v.Template));
            // Pro gespeicherter Vorlage den Label-Fingerabdruck
            // und den Pruefstatus je Datei merken, damit das naechste
            // Wiederanlernen Layout-Aenderungen vergleicht
            using var nachTrag = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung);
            foreach (var vorlage in speicherfaehig)
            {
                nachTrag.SpeichereLernStand(
                    vorlage.Template.Name,
                    LernStand.Fingerabdruck(vorlage.Template));
                // Each row holds the file name, its hash or an empty string when none was recorded
                // (single-file runs record none), a passed flag that is true when the problem list
                // is empty, and the problems.
                nachTrag.SpeichereLerndokumente(
                    vorlage.Template.Name,
                    vorlage.Selbsttest.Select(k =>
                        (k.Key, vorlage.Sha256.GetValueOrDefault(k.Key, string.Empty),
                            k.Value.Count == 0,
                            (IReadOnlyList<string>)k.Value)).ToList());
            }
            return anzahl;
        }

        /// <summary>Speicherbar ist eine Vorlage mit bestandenem Selbsttest
        /// (auch mehrheitlich oder nur mit Text-Layer-Defekten), deren
        /// XML-Probe nicht rot ist.</summary>
        public static bool IstSpeicherbar(AnlernVorlage vorlage)
            => (vorlage.SelbsttestOkay || vorlage.SelbsttestMehrheitOkay
                || vorlage.SelbsttestOkayMitLayerDefekten
                || vorlage.SelbsttestMehrheitOkayMitLayerDefekten)
            && vorlage.XmlProbeOkay != false;

        /// <summary>
        /// Streams the file through SHA-256 and returns the hash as 64 uppercase hex characters.
        /// </summary>
        private static string BerechneSha256(string pfad)
        {
            using var sha = SHA256.Create();
            using var datei = File.OpenRead(pfad);
            var hash = sha.ComputeHash(datei);
            return Convert.ToHexString(hash);
        }

        /// <summary>Bestehende Vorlagen — Grundlage fuer das Bewertungsfenster.</summary>
        public static IReadOnlyList<RechnungTemplate> LadeTemplates(
            Arbeitsumgebung umgebung, string dbPfad)
        {
            using var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung);
            return store.LadeAlle();
        }

        public static IReadOnlyList<VorlagenVersion> LadeVersionen(
            Arbeitsumgebung umgebung, string dbPfad, string name)
        {
            using var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung);
            // Reverse flips the order the store returns before the list is built.
            return store.LadeVersionen(name).Reverse().ToList();
        }

        /// <summary>
        /// Passes the store's result straight through; ZuruecksetzenGehtNicht gives the reason in
        /// words.
        /// </summary>
        public static bool SetzeZurueck(
            Arbeitsumgebung umgebung, string dbPfad, string name, int version)
        {
            using var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung);
            return store.SetzeZurueck(name, version);
        }

        /// <summary>Warum ein Zuruecksetzen scheitert, in Worten.</summary>
        public static string? ZuruecksetzenGehtNicht(
            Arbeitsumgebung umgebung, string dbPfad, string name, int version)
        {
            using var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung);
            return store.ZuruecksetzenGehtNicht(name, version);
        }

        /// <summary>
        /// Benennt eine Vorlage um UND zieht die Lernbelege, die unter ihrem
        /// <b>Namen</b> liegen, mit: die Beispielbelege und den
        /// Lernbelege-Ordner des Profils.
        ///
        /// Verschieben statt kopieren. Scheitert die Datenbank am Namen,
        /// wird KEIN einziger Beleg bewegt.
        /// </summary>
        /// <returns><c>null</c> bei Erfolg; sonst eine in Worten sagende
        /// Meldung, warum das Umbenennen nicht geht.</returns>
        public static string? BenenneTemplate(
            Arbeitsumgebung umgebung, string dbPfad, string profilName, string alt, string neu)
        {
            // The database rename runs in its own using block, so the store is disposed before any
            // files move.
            string? fehler;
            using (var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung))
                fehler = store.Benenne(alt, neu);
            // ein rein additiver Versuch darf nie die Hauptaktion kosten:
            // scheitert die Datenbank am Namen, wird kein Beleg bewegt
            if (fehler != null || string.Equals(alt, neu.Trim(), StringComparison.Ordinal))
                return fehler;
            // Both the example documents and the folder below move to the trimmed name; a rename
            // that equals alt after trimming has already returned without moving anything.
            BeispielBelege.Benenne(dbPfad, alt, neu.Trim());
            // Der Lernbelege-Ordner traegt den Namen der
            // Vorlage und zieht mit um
            try
            {
                // Both names pass through OrdnerKonventionen.Bereinige; the move happens only when
                // the source exists and the target does not, so an existing target folder is never
                // merged or overwritten.
                string wurzel = umgebung.LernbelegeOrdner(profilName);
                string von = Path.Combine(
                    wurzel, OrdnerKonventionen.Bereinige(alt));
                string nach = Path.Combine(
                    wurzel, OrdnerKonventionen.Bereinige(neu.Trim()));
                if (Directory.Exists(von) && !Directory.Exists(nach))
                    Directory.Move(von, nach);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException)
            {
                // Warnung statt die Hauptaktion kippen zu lassen
                Protokoll.Warnung(
                    $"Lernbelege von „{alt}“ konnten nicht umbenannt werden: " + ex.Message);
            }
            // Null is returned even if the folder move failed, because the database rename has
            // already succeeded.
            return null;
        }

        /// <summary>
        /// Example documents are removed only after the store reports that the delete succeeded.
        /// </summary>
        public static bool LoescheTemplate(
            Arbeitsumgebung umgebung, string dbPfad, string name)
        {
            bool ok;
            using (var store = new SqliteTemplateStore(dbPfad, 12, null, null, umgebung))
                ok = store.Loesche(name);
            // Die Gruppe zieht ihre Lernbelege im SELBEN
            // Arbeitsgang mit
            if (ok)
                BeispielBelege.Loesche(dbPfad, name);
            return ok;
        }
    }
}
