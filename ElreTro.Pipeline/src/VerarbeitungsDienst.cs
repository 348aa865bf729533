/*
 * Turns one printed PDF into an e-invoice: either a bare XML file, or a PDF with the XML embedded
 * next to a matching XML file. Verarbeite wraps the internal run and turns any exception into a
 * report, and VerarbeiteIntern chains the steps with ?? so that the first step returning a report
 * ends the run. All steps share one VerarbeitungsLauf: early steps read the document and fill in
 * the invoice, later steps check it, and only Erstelle writes files. Erstelle writes into a
 * temporary ErstellAblage, copies the files to their targets, runs follow-up tasks that only warn
 * when they fail, and then hands the result to the mail window and the document archive.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;

namespace ElreTro.Pipeline;

/// <summary>
/// Holds only the environment, the store and writer factories and an optional mail sender. Every
/// call to Verarbeite opens and disposes its own store and run state.
/// </summary>
public sealed class VerarbeitungsDienst
{
    /// <summary>
    /// Used for the profile folders, letterhead folders, templates of other profiles and licence
    /// lookups.
    /// </summary>
    private readonly Arbeitsumgebung _umgebung;
    /// <summary>
    /// Called with a database path. Every caller disposes the store it gets. Used for this
    /// profile's database in VerarbeiteIntern and MitNeuerVorlage, and for other profiles'
    /// databases in VorlageAndererFirma.
    /// </summary>
    private readonly Func<string, SqliteTemplateStore> _storeFabrik;
    /// <summary>
    /// Called once for each PDF that ErzeugeZugferdPdf creates.
    /// </summary>
    private readonly Func<IZugferdPdfWriter> _writerFabrik;
    /// <summary>
    /// When null, SchließeMitMail builds a sender from the output options at mail time, inside its
    /// try block.
    /// </summary>
    private readonly IMailVersender? _mailVersender;

    /// <summary>
    /// Public display texts and prefixes kept next to the halt reasons, so that other code can show
    /// or recognise the same wording.
    /// </summary>
    public const string NeueVorlagePraefix = "Neues Layout";
    public const string LernphasePraefix = "Layout in der Lernphase";

    /// <summary>
    /// So viele Belege lang gilt ein neu angelegtes Layout als vorläufig.
    /// </summary>
    public const int LernphaseBelege = 3;

    /// <summary>
    /// Grund, wenn das Layout unbekannt ist und keine einzige eigene Kennung (USt-IdNr., IBAN,
    /// Steuernummer) aus den Stammdaten im Text steht. Der Mensch entscheidet im Prüffenster.
    /// </summary>
    public const string FremdesLayoutGrund = "Layout unbekannt und keine Kennung Ihrer Firma (USt-IdNr., IBAN, Steuernummer) im Text gefunden – vielleicht eine Lieferantenrechnung, vielleicht steht Ihre Kennung nur als Bild im Briefkopf. Im Prüffenster entscheiden: fremder Beleg = verwerfen, Ihre Rechnung = als Ihre bestätigen.";
    public const string BereitGrund = "Bereit – bitte prüfen und erstellen.";

    public const string EmailGrund = "Bitte die E-Mail des Kunden eintragen – bei „Kunden automatisch anlegen“ ist sie Pflicht.";
    public const string FaelligkeitGrund = "Bitte das Fälligkeitsdatum eintragen – es steht nicht auf dem Beleg.";
    public const string KundenUStIdGrund = "Bitte die USt-IdNr. des Kunden eintragen – bei Reverse Charge und innergemeinschaftlicher Lieferung Pflicht.";
    public const string LieferlandGrund = "Bitte das Lieferland eintragen (Land des Kunden) – bei innergemeinschaftlicher Lieferung Pflicht.";
    public const string AusfuhrLandGrund = "Bitte das Land des Kunden eintragen – bei einer Ausfuhr ein Land außerhalb der EU (z. B. CH).";
    public const string EuLieferdatumGrund = "Bitte das Lieferdatum bzw. den Leistungszeitraum eintragen – bei innergemeinschaftlicher Lieferung Pflicht.";
    public const string AnschriftGrund = "Bitte die Anschrift des Kunden (PLZ/Ort) eintragen – für XRechnung Pflicht, auf dem Beleg nicht lesbar.";
    public const string LeistungsdatumGrund = "Bitte das Liefer-/Leistungsdatum eintragen – es steht nicht auf dem Beleg.";
    /// <summary>
    /// Field names matched against FeldKorrektur.Feld from the check window. LeistungsdatumFeld and
    /// FaelligkeitFeld carry a date read with RechnungsExtraktor.ParseDatum. EigenerBelegFeld,
    /// IstRechnungFeld, OhneMandatFeld and AbsenderMerkenFeld count by their presence alone in
    /// MitBestaetigtenAusnahmen. TabelleFeld carries a table frame as JSON.
    /// </summary>
    public const string LeistungsdatumFeld = "Leistungsdatum";
    public const string FaelligkeitFeld = "Faelligkeit";
    public const string EigenerBelegFeld = "IstUnserBeleg";
    public const string IstRechnungFeld = "IstDochRechnung";
    public const string OhneMandatFeld = "OhneMandatsdaten";
    public const string AbsenderMerkenFeld = "IstUnserBelegFuerLayout";
    public const string TabelleFeld = "TabelleImBeleg";
    public const string OhnePositionstabelleFeld = "OhnePositionstabelle";

    public const string PruefungRotPraefix = "Angaben unvollständig oder fehlerhaft";
    public const string SummePraefix = "Positionen und Summe passen nicht zusammen";
    public const string SummeAnweisung = "bitte unter „Layout bearbeiten“ prüfen.";
    public const string LueckenPraefix = "Beleg nicht ganz erkannt";
    public const string KeinTextPraefix = "Kein lesbarer Text im PDF";
    public const string NichtLesbarPraefix = "Layout unbekannt und nicht automatisch lesbar";
    public const string ProgrammfehlerPraefix = "Programmfehler";
    public const string FirmenangabenPraefix = "Angaben der Firma für XRechnung unvollständig";
    public const string FirmenEinstellungen = "Einstellungen → Firma";
    public const string RegelnPraefix = "Die E-Rechnung verletzt Prüfregeln: ";
    /// <summary>
    /// Upper limit on the rules listed in a rule halt. With 11 distinct fatal rules, RegelGrund
    /// lists 8 and adds a ninth entry reading "3 weitere Regeln im Protokoll".
    /// </summary>
    private const int RegelnImGrund = 8;
    internal const string RegelAnweisung = "bitte im Fenster korrigieren.";
    public const string FalscheFirmaPraefix = "Beleg der Firma";
    public const string FremdeKennungPraefix = "Dieser Beleg scheint nicht von Ihrer Firma zu stammen";
    public const string SteuerFuerBelegWaehlen = "Steuer für den ganzen Beleg";
    public const string TabelleHerkunft = "Tabelle im Prüffenster gezeigt";

    /// <summary>
    /// Read by LadeStammdaten only, so the keys in the master data JSON may differ in case from the
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions LesenOptionen = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Static and thread-safe, so it is shared by every instance and every parallel run. Keyed by
    /// letterhead path, ignoring case. An entry counts as current only while both the UTC
    /// last-write time and the length of the file are unchanged.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Geaendert, long Laenge, IReadOnlyList<TextWort> Woerter)> BriefpapierCache =
        new(StringComparer.OrdinalIgnoreCase);

    public VerarbeitungsDienst(Arbeitsumgebung umgebung, Func<string, SqliteTemplateStore> storeFabrik, Func<IZugferdPdfWriter> writerFabrik, IMailVersender? mailVersender = null)
    {
        _umgebung = umgebung;
        _storeFabrik = storeFabrik;
        _writerFabrik = writerFabrik;
        _mailVersender = mailVersender;
        TempOrdnung.RaeumeAuf();
    }

    /// <summary>
    /// Public entry point. It never throws: every exception from the run becomes either a plain
    /// failure or a halt, and successful or halted reports get extra data afterwards.
    /// </summary>
    public VerarbeitungsBericht Verarbeite(string eingangsPdf, string stammdatenDatei, string ausgabeordner, string dbPfad, VerarbeitungsOptionen? optionen = null)
    {
        try
        {
            // A missing options object means default options, so the rest of the run can
            // dereference optionen freely.
            optionen ??= new VerarbeitungsOptionen();
            var bericht = VerarbeiteIntern(eingangsPdf, stammdatenDatei, ausgabeordner, dbPfad, optionen);

            // Every report built by lauf.Halt sets WartetAufPruefung, so every halt counts here as
            // evaluable text, even the no-text halt. Outside preview, each such input is passed to
            // BeispielBelege.Merke together with the template name.
            bool textAuswertbar = bericht.Erfolgreich || bericht.WartetAufPruefung;
            if (!optionen.Ausnahmen.Vorschau && textAuswertbar)
            {
                BeispielBelege.Merke(dbPfad, bericht.VerwendetesTemplate, eingangsPdf);
            }

            // Runs after VerarbeiteIntern has disposed its store. MitNeuerVorlage therefore opens
            // the database a second time to look up the learning state of the template.
            return MitNeuerVorlage(bericht, dbPfad);
        }
        catch (Exception ex)
        {
            // Exceptions of any type end up here, including a missing master data file from
            // LadeStammdaten.
            Protokoll.Fehler($"Verarbeitung fehlgeschlagen ({Path.GetFileName(eingangsPdf)}): {ex.GetType().Name}: {ex.Message}");
            // An unreadable PDF gives a plain failure carrying the exception text. A readable one
            // becomes a Programmfehler halt, so the document still reaches the check window.
            if (!PdfTextExtraktor.IstLesbar(eingangsPdf))
                return new VerarbeitungsBericht { Erfolgreich = false, Fehler = ex.GetType().Name + ": " + ex.Message };
            return new VerarbeitungsBericht
            {
                Erfolgreich = false,
                WartetAufPruefung = true,
                Halt = HaltGrund.Programmfehler(ex)
            };
        }
    }

    /// <summary>
    /// Runs the steps in a fixed order, and each step relies on fields that earlier steps set.
    /// LiesBeleg sets Verarbeiter, Ergebnis and Vorschlag. LegeNeuesLayoutAn fills a missing
    /// Ergebnis and sets Vorlage. ErgaenzeFestwerte sets Kunde and may add a year folder.
    /// PruefeRegelnUndFreigabe sets RegelPruefung and GeprueftesXml, which Erstelle writes.
    /// </summary>
    private VerarbeitungsBericht VerarbeiteIntern(string eingangsPdf, string stammdatenDatei, string ausgabeordner, string dbPfad, VerarbeitungsOptionen optionen)
    {
        // Confirmed exceptions are merged before the run state exists, so every step sees one
        // consistent set of flags. The master data file is loaded here and throws when it is
        // missing.
        var lauf = new VerarbeitungsLauf(_umgebung, eingangsPdf, stammdatenDatei, ausgabeordner, dbPfad, optionen,
            MitBestaetigtenAusnahmen(optionen.Ausnahmen), LadeStammdaten(stammdatenDatei));
        // The store and the lexicon scope stay open until the chain ends. Erstelle and its
        // follow-up tasks, such as BestaetigeLernphase, still write through lauf.Store.
        using var store = _storeFabrik(dbPfad);
        using var lexika = LabelLexikon.AusStore(store).Gilt();
        // Set after construction because the store is opened only after the run state is built.
        lauf.Store = store;

        // Each step returns null to hand over to the next one, or a report that ends the run. For
        // example, a document with open questions stops in BaueBelegAuf, so PruefePflicht and the
        // later steps never run and no file is written.
        return LiesBeleg(lauf) ?? PruefeAbsender(lauf) ?? LegeNeuesLayoutAn(lauf) ?? BaueBelegAuf(lauf)
            ?? PruefePflicht(lauf) ?? ErgaenzeDaten(lauf) ?? ErgaenzeFestwerte(lauf) ?? PruefeRegelnUndFreigabe(lauf) ?? Erstelle(lauf);
    }

    /// <summary>
    /// Bei gesetzter Umgebungsvariable Eingangs-PDF und gemergtes PDF als Vergleichspaar ablegen.
    /// </summary>
    private static void DiagnoseKopie(string eingangsPdf, string gemergt)
    {
        // Nothing happens unless the environment variable names a folder. Each pair is stamped to
        // the second and overwrites older files, so two runs in the same second leave only the
        // later pair.
        string? ordner = Environment.GetEnvironmentVariable("BRARITO_DIAGNOSE_ORDNER");
        if (string.IsNullOrWhiteSpace(ordner)) return;
        try
        {
            Directory.CreateDirectory(ordner);
            // The invariant culture keeps the stamp in digits only, whatever the regional settings
            // are.
            string stempel = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            File.Copy(eingangsPdf, Path.Combine(ordner, stempel + "-1-EINGANG.pdf"), true);
            if (File.Exists(gemergt))
                File.Copy(gemergt, Path.Combine(ordner, stempel + "-2-GEMERGT.pdf"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Diagnose-Kopie fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Bezahlcode in das PDF stempeln. *Was* und *Wohin* plant der BezahlCodePlaner; hier steht
    /// nur das Ausführen – ein kaputter Code oder Stempel bricht die Rechnung nicht.
    /// </summary>
    private static string StempleBezahlCode(string pdf, ElreTro.Core.Invoice rechnung,
        ElreTro.Core.Stammdaten stammdaten, ElreTro.Core.Kunde? kunde,
        ElreTro.Extraction.RechnungTemplate? vorlage, ElreTro.Core.BezahlCodeBeleg wunsch,
        ElreTro.Core.BezahlCodeGestaltung gestaltung)
    {
        // Returns the path the next stage should read. That is the input path when the plan has no
        // code or stamping fails with one of the caught exception types, and a fresh temp PDF when
        // a code was stamped. Other exception types propagate to the caller.
        try
        {
            // A missing customer counts as not opted out of the payment code. The template's
            // payment code settings are null when there is no template.
            var plan = BezahlCodePlaner.Plane(pdf, rechnung, stammdaten, kunde?.OhneBezahlCode ?? false,
                vorlage?.BezahlCode, DateTime.Today, wunsch, gestaltung);
            if (!plan.MitCode) { Protokoll.Info("Bezahl-Code: keiner – " + plan.Grund); return pdf; }
            // The GUID name lets several runs stamp at the same time without colliding in the
            // shared temp subfolder.
            var ziel = Path.Combine(Path.GetTempPath(), "brarito-zugferd-bezahlcode", Guid.NewGuid().ToString("N") + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            BezahlCodeStempel.Stemple(pdf, ziel, plan.Lage);
            Protokoll.Info("Bezahl-Code: " + plan.Text);
            return ziel;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException
            or UnauthorizedAccessException or UglyToad.PdfPig.Core.PdfDocumentFormatException)
        {
            Protokoll.Warnung("Bezahl-Code nicht möglich (" + ex.Message + ") – Rechnung ohne Code erstellt.");
            return pdf;
        }
    }

    /// <summary>
    /// Final step. It runs only when every earlier step returned null, which means the rules passed
    /// or preview applies, the document is released and the licence allowed it.
    /// </summary>
    private VerarbeitungsBericht Erstelle(VerarbeitungsLauf lauf)
    {
        var rechnung = lauf.Rechnung;
        Directory.CreateDirectory(lauf.SchreibOrdner);
        // Example: invoice number 4711 with no special document type gives "RE-4711". The file
        // base comes from the configured name pattern instead.
        lauf.Belegname = Belegname(rechnung);
        lauf.DateiBasis = DateinamenFabrik.ErzeugeDateiBasis(lauf.Ausgabe.DateiMuster, rechnung, lauf.ProfilName);
        // For a ZUGFeRD target the XML is named after the document name passed through
        // DateinamenFabrik.Bereinige. For XRechnung it shares the pattern base with the PDF.
        string xmlDateiname = lauf.Zielformat == ZugferdFormat.ZugferdEn16931
            ? DateinamenFabrik.Bereinige(lauf.Belegname) + ".xml"
            : lauf.DateiBasis + ".xml";
        lauf.XmlPfad = Path.Combine(lauf.SchreibOrdner, xmlDateiname);
        // Disposed when Erstelle returns or throws. If Lege has not finished by then, Dispose
        // restores the earlier target files and the archive backups.
        using var ablage = new ErstellAblage();
        lauf.Ablage = ablage;

        // Archiv-Sicherungen früherer Fassungen vor der Erstellung festhalten –
        // nur im gemeinsamen Archiv (kein eigener Ausgabeordner).
        if (lauf.Ausgabeordner == null && lauf.ArchivZiel != null)
        {
            ablage.Sicherungen = SichereFruehereFassungen(lauf.SchreibOrdner, lauf.DateiBasis, lauf.Belegname);
        }

        // A data error in the XML stops the run here, before anything reaches the target folder.
        if (SchreibeXmlInArbeit(lauf) is { } xmlHalt)
            return xmlHalt;

        // Reads as NurXml OR (XRechnung AND no extra PDF). Example: an XRechnung target with
        // ErzeugeZusatzPdf off writes only the XML, while a ZUGFeRD target always builds a PDF
        // unless the output form is NurXml.
        if (lauf.Ausgabeform == AusgabeForm.NurXml
            || lauf.Zielformat != ZugferdFormat.ZugferdEn16931 && !lauf.Ausgabe.ErzeugeZusatzPdf)
        {
            // reines XML, oder XRechnung ohne Zusatz-PDF: kein Sichtbild
            ablage.Lege(lauf.ErzeugteDateien);
            NachgangNurXml(lauf);
            return Bericht(lauf, lauf.XmlPfad, lauf.XmlPfad, lauf.XmlPfad, null);
        }

        // PDF + gleichnamiges XML
        ErzeugeZugferdPdf(lauf);
        // Must follow ErzeugeZugferdPdf, because that method adds ZielPdf and the embedded XML to
        // ErzeugteDateien, which this call filters and places.
        LegeZugferdPdfAb(lauf);
        NachgangZugferdPdf(lauf);

        // The displayed e-invoice is the PDF for ZUGFeRD and the XML for XRechnung, falling back
        // to the PDF when the XML is not on disk. Whenever the XML is shown, the PDF goes along as
        // the view copy for the archive.
        string anzeige = lauf.Zielformat == ZugferdFormat.ZugferdEn16931 || !File.Exists(lauf.XmlPfad) ? lauf.ZielPdf : lauf.XmlPfad;
        return Bericht(lauf, lauf.ZielPdf, lauf.Zielformat == ZugferdFormat.ZugferdEn16931 ? lauf.ZielPdf : lauf.XmlPfad, anzeige,
            anzeige == lauf.ZielPdf ? null : lauf.ZielPdf);
    }

    // XML in den Arbeitsordner schreiben und prüfen – schlägt die Prüfung fehl, entsteht kein Ausgabe-PDF.
    private static VerarbeitungsBericht? SchreibeXmlInArbeit(VerarbeitungsLauf lauf)
    {
        // Writes into the ablage's work folder, not the target. A failed check therefore leaves
        // the target folder untouched.
        try
        {
            // Uses the bytes checked in RegelGrund when there are any, so the file matches what
            // the validator saw.
            SchreibeXml(lauf.Rechnung, lauf.Stammdaten, lauf.Ablage.Arbeit(lauf.XmlPfad), lauf.Zielformat, lauf.GeprueftesXml);
            // ErzeugteDateien holds target paths, and the work copies are found again through
            // Ablage.Arbeit. The XML is always entry 0, which ErzeugeZugferdPdf relies on when it
            // renames it.
            lauf.ErzeugteDateien.Add(lauf.XmlPfad);
            // Reads the written work file back and checks it against the invoice and master data.
            XmlIntegritaetsPruefer.Pruefe(lauf.Ablage.Arbeit(lauf.XmlPfad), lauf.Rechnung, lauf.Stammdaten);
            return null;
        }
        catch (Exception ex) when (IstXmlDatenfehler(ex))
        {
            // Only exceptions that IstXmlDatenfehler accepts become a halt. IO errors propagate to
            // the catch in Verarbeite.
            Protokoll.Fehler("XML-Prüfung: " + ex.Message);
            return lauf.Halt(HaltGrund.PruefungRot(new[] { ex.Message }, false), HaltAngaben.NachfragenZahlungsart);
        }
    }

    /// <summary>
    /// Maps each existing target path to the backup path that ArchivVersionen returns. A file that
    /// cannot be backed up gives a warning, and the other names are still tried.
    /// </summary>
    private static Dictionary<string, string> SichereFruehereFassungen(string ordner, string dateiBasis, string belegname)
    {
        var sicherungen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Distinct removes a duplicate when the file base equals the document name. Example: base
        // "RE-4711" and name "RE-4711" give "RE-4711.xml" twice, so three files are tried.
        foreach (var name in new[] { dateiBasis + ".pdf", dateiBasis + ".xml", dateiBasis + "-zugferd.xml", belegname + ".xml" }
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string pfad = Path.Combine(ordner, name);
            try
            {
                string? sicherung = ArchivVersionen.SichereVorgaenger(pfad);
                if (sicherung != null) sicherungen[pfad] = sicherung;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Protokoll.Warnung($"Archiv: vorige Fassung von '{name}' konnte nicht gesichert werden ({ex.Message}).");
            }
        }
        return sicherungen;
    }

    private static int SchliesseSicherungen(Dictionary<string, string> sicherungen, int version, string eRechnung, string? archivZiel)
    {
        // Each backup is passed to ArchivVersionen.VerwirfGleiche together with the newly written
        // file at the same path.
        foreach (var (datei, sicherung) in sicherungen)
            ArchivVersionen.VerwirfGleiche(sicherung, datei);
        // A version from the second copy is kept as it is. Without an archive target the given
        // version, normally 0, is returned.
        if (version > 0 || archivZiel == null) return version;
        return ArchivVersionen.AnzahlFruehere(eRechnung) + 1;
    }

    /// <summary>
    /// Every exception from a follow-up task becomes a warning in the log and in the report. The
    /// e-invoice already lies at its target, so the run still counts as successful.
    /// </summary>
    private static void Nachgang(string schritt, Action aktion, List<string> warnungen)
    {
        try
        {
            aktion();
        }
        catch (Exception ex)
        {
            string text = $"E-Rechnung erstellt, aber {schritt} fehlgeschlagen ({ex.GetType().Name}: {ex.Message}).";
            Protokoll.Warnung(text);
            warnungen.Add(text);
        }
    }

    /// <summary>
    /// Copies a backup back only where the target no longer exists. Called from
    /// ErstellAblage.Dispose when creation did not finish.
    /// </summary>
    private static void StelleSicherungenWiederHer(Dictionary<string, string> sicherungen)
    {
        foreach (var (datei, sicherung) in sicherungen)
        {
            try
            {
                // An existing target is left as it is. The backup is then passed to VerwirfGleiche
                // against it.
                if (!File.Exists(datei)) DateiSicher.Kopiere(sicherung, datei);
                ArchivVersionen.VerwirfGleiche(sicherung, datei);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Protokoll.Warnung($"Archiv: '{Path.GetFileName(datei)}' bleibt nur als '{sicherung}' erhalten ({ex.Message}).");
            }
        }
    }

    /// <summary>
    /// Follow-up tasks for the XML-only path, run after the files are placed. The order matters:
    /// the backup cleanup uses the version from the second copy, and the layout confirmation uses
    /// the training copy made just before it.
    /// </summary>
    private static void NachgangNurXml(VerarbeitungsLauf lauf)
    {
        var ausnahmen = lauf.Ausnahmen;
        var rechnung = lauf.Rechnung;
        var warnungen = lauf.NachgangWarnungen;
        string archivdatei1 = string.Empty;
        int archivversion1 = 0;
        // The locals start empty and at 0, so a failed second copy leaves an empty archive path
        // and version 0 in the report.
        Nachgang("die Zweitkopie ins Archiv",
            () => archivdatei1 = ArchiviereZweitKopie(lauf.XmlPfad, lauf.ArchivZiel, lauf.Ausgabeordner,
                lauf.Optionen.UnterordnerJeJahr, rechnung, out archivversion1),
            warnungen);
        // Example: archive target set and no output folder, so the second copy returns version 0.
        // With two earlier versions of the XML, the result becomes 3.
        Nachgang("das Aufräumen der Archiv-Sicherungen",
            () => archivversion1 = SchliesseSicherungen(lauf.Ablage.Sicherungen, archivversion1, lauf.XmlPfad, lauf.ArchivZiel),
            warnungen);
        lauf.ArchivDatei = archivdatei1; lauf.ArchivVersion = archivversion1;
        Protokoll.Info($"e-Rechnung als XML erzeugt: {lauf.XmlPfad} (Format {lauf.Zielformat})");
        Nachgang("der Eintrag im Protokoll",
            () => ProtokolliereErstellung(ausnahmen, lauf.ProfilName, lauf.Optionen.DruckerName, lauf.Belegname, lauf.XmlPfad, lauf.RegelPruefung), warnungen);
        // In preview the input PDF stands in as the document, and no training copy is made.
        // Otherwise a failed copy, which returns null, also falls back to the input.
        string lernbelegXml1 = ausnahmen.Vorschau ? lauf.EingangsPdf : (Lernbelege.Kopiere(lauf.Umgebung, lauf.ProfilName ?? string.Empty, lauf.Vorlage?.Name, lauf.EingangsPdf, lauf.XmlPfad) ?? lauf.EingangsPdf);
        Nachgang("die Bestätigung des Layouts",
            () => BestaetigeLernphase(lauf.Store, lauf.Vorlage, ausnahmen, lernbelegXml1), warnungen);
        Nachgang("das Merken der Kundenanschrift",
            () => MerkeBestaetigteAnschrift(rechnung, ausnahmen, lauf.StammdatenDatei), warnungen);
    }

    /// <summary>
    /// Produces the PDF with embedded XML in the work folder and records its target name in
    /// ZielPdf. The PDF passes through up to three stages: raw input, letterhead merge and payment
    /// code stamp.
    /// </summary>
    private void ErzeugeZugferdPdf(VerarbeitungsLauf lauf)
    {
        var ablage = lauf.Ablage;
        var rechnung = lauf.Rechnung;
        var stammdaten = lauf.Stammdaten;
        var optionen = lauf.Optionen;
        // The PDF, the embedded XML and the pattern-based XML share DateiBasis, so they sort
        // together in the target folder.
        lauf.PdfName = lauf.DateiBasis + ".pdf";
        string endgueltigesPdf = Path.Combine(lauf.SchreibOrdner, lauf.PdfName);
        string xmlDateiname = lauf.DateiBasis + "-zugferd.xml";
        lauf.PdfXmlPfad = Path.Combine(lauf.SchreibOrdner, xmlDateiname);
        // For ZUGFeRD, the checked XML is renamed in the work folder to the "-zugferd.xml" name
        // and replaces entry 0, so one file serves as both the embedded and the separate XML. For
        // XRechnung, a separate EN16931 XML is written for embedding.
        if (lauf.Zielformat == ZugferdFormat.ZugferdEn16931)
        {
            File.Move(ablage.Arbeit(lauf.XmlPfad), ablage.Arbeit(lauf.PdfXmlPfad), overwrite: true);
            lauf.ErzeugteDateien[0] = lauf.PdfXmlPfad;
        }
        else
        {
            SchreibeXml(rechnung, stammdaten, ablage.Arbeit(lauf.PdfXmlPfad), ZugferdFormat.ZugferdEn16931, lauf.GeprueftesXml); // eingebettete Kopie für das PDF – dieselben Bytes wie die geprüfte XML
            lauf.ErzeugteDateien.Add(lauf.PdfXmlPfad);
        }

        // stempelIn always names the PDF the next stage reads, starting with the raw input.
        string stempelIn = lauf.EingangsPdf;
        // The letterhead is merged only when there are letterhead pages, a profile and a printer
        // name, because BriefpapierMerger needs all three.
        if (optionen.Briefpapier is { Seiten.Count: > 0 } && lauf.ProfilName is not null && !string.IsNullOrWhiteSpace(optionen.DruckerName))
        {
            try
            {
                // Fresh temp name per run, so parallel runs never share the merged file.
                var vormerk = Path.Combine(Path.GetTempPath(), "brarito-zugferd-briefpapier", Guid.NewGuid().ToString("N") + ".pdf");
                Directory.CreateDirectory(Path.GetDirectoryName(vormerk)!);
                var ergebnis = BriefpapierMerger.Verbinde(lauf.Umgebung, lauf.EingangsPdf, vormerk, lauf.ProfilName!, optionen.DruckerName, optionen.Briefpapier);
                foreach (var w in ergebnis.Warnungen) ElreTro.Core.Protokoll.Warnung("Briefpapier: " + w);
                stempelIn = vormerk;
                DiagnoseKopie(lauf.EingangsPdf, vormerk);                        // BRARITO_DIAGNOSE_ORDNER: Vergleichspaar
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException)
            {
                ElreTro.Core.Protokoll.Warnung("Briefpapier nicht anwendbar (" + ex.Message + ") - Beleg ohne Briefpapier weiterverarbeitet.");
            }
        }

        // Bezahl-Code nach Einstellung; die letzte Angabe „BezahlCode“ aus dem Prüffenster gilt für diesen Beleg.
        if (BezahlCodeGestaltung.An(optionen.BezahlCode, stammdaten))
            stempelIn = StempleBezahlCode(stempelIn, rechnung, stammdaten, lauf.Kunde, lauf.Vorlage,
                BezahlCodeBeleg.Lies(lauf.Ausnahmen.Korrekturen.LastOrDefault(k => k.Feld == "BezahlCode")?.Wert),
                optionen.BezahlCodeGestaltung(stammdaten));

        // When the target is locked, SchreibbaresZiel.Finde gives another name. The writer then
        // writes under that name in the work folder.
        string zielPdf = SchreibbaresZiel.Finde(endgueltigesPdf);
        if (!string.Equals(zielPdf, endgueltigesPdf, StringComparison.OrdinalIgnoreCase))
            ElreTro.Core.Protokoll.Warnung($"Ziel-PDF gesperrt (z. B. in einem Viewer geöffnet) – geschrieben als '{Path.GetFileName(zielPdf)}'.");
        // The writer returns the path it actually wrote. Only its file name is used afterwards.
        string erzeugt = _writerFabrik().ErzeugeZugferdPdf(stempelIn, ablage.Arbeit(lauf.PdfXmlPfad), ablage.Arbeit(zielPdf));
        var befunde = PdfGlyphPruefung.PruefeDatei(erzeugt);          // PDF/A-Befunde (z. B. Schrift nicht eingebettet) – Protokoll + Warnung
        if (befunde.Count > 0) ElreTro.Core.Protokoll.Warnung($"PDF/A: {PdfGlyphPruefung.Text(befunde)}");
        // ZielPdf is rebuilt in SchreibOrdner from that file name, so Lege later copies it to the
        // target folder.
        lauf.ZielPdf = Path.Combine(lauf.SchreibOrdner, Path.GetFileName(erzeugt));
        lauf.ErzeugteDateien.Add(lauf.ZielPdf);
    }

    /// <summary>
    /// Decides which work files reach the target. With output form ZugferdPdf only the PDF remains,
    /// plus the XML for XRechnung.
    /// </summary>
    private static void LegeZugferdPdfAb(VerarbeitungsLauf lauf)
    {
        if (lauf.Ausgabeform == AusgabeForm.ZugferdPdf)
        {
            // nur das PDF – bei XRechnung bleibt die XML-Datei dazu
            bool xrechnung = lauf.Zielformat != ZugferdFormat.ZugferdEn16931;
            // Example: a ZUGFeRD target with ZugferdPdf keeps only ZielPdf and drops the
            // "-zugferd.xml". An XRechnung target keeps ZielPdf and XmlPfad.
            lauf.ErzeugteDateien.RemoveAll(d => d != lauf.ZielPdf && (!xrechnung || d != lauf.XmlPfad));
        }
        // Any XML path not being placed is deleted from the target, so a file left by an earlier
        // run with other settings does not stay behind. For ZUGFeRD, XmlPfad was replaced by
        // PdfXmlPfad, so the document-named XML is always deleted when present.
        lauf.Ablage.Lege(lauf.ErzeugteDateien,
            // nicht abgelegte Zwischendateien früherer Läufe entfernen
            veraltet: new[] { lauf.XmlPfad, lauf.PdfXmlPfad }.Except(lauf.ErzeugteDateien, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same order of follow-up tasks as NachgangNurXml, but with the PDF as the e-invoice file.
    /// </summary>
    private static void NachgangZugferdPdf(VerarbeitungsLauf lauf)
    {
        var ausnahmen = lauf.Ausnahmen;
        var rechnung = lauf.Rechnung;
        var warnungen = lauf.NachgangWarnungen;
        string zielPdf = lauf.ZielPdf;
        // The training copy takes the XML from the working folder, because that folder is still
        // there until the storage area is disposed. Preview makes no training copy.
        string? lernkopie = ausnahmen.Vorschau ? null : Lernbelege.Kopiere(lauf.Umgebung, lauf.ProfilName ?? string.Empty, lauf.Vorlage?.Name,
            lauf.EingangsPdf, lauf.Ablage.Arbeit(lauf.Zielformat == ZugferdFormat.ZugferdEn16931 ? lauf.PdfXmlPfad : lauf.XmlPfad));
        string archivdatei2 = string.Empty;
        int archivversion2 = 0;
        // The second copy archives the PDF only. When the target folder itself is the archive,
        // ArchiviereZweitKopie does nothing.
        Nachgang("die Zweitkopie ins Archiv",
            () => archivdatei2 = ArchiviereZweitKopie(zielPdf, lauf.ArchivZiel, lauf.Ausgabeordner,
                lauf.Optionen.UnterordnerJeJahr, rechnung, out archivversion2),
            warnungen);
        Nachgang("das Aufräumen der Archiv-Sicherungen",
            () => archivversion2 = SchliesseSicherungen(lauf.Ablage.Sicherungen, archivversion2, zielPdf, lauf.ArchivZiel),
            warnungen);
        lauf.ArchivDatei = archivdatei2; lauf.ArchivVersion = archivversion2;
        var gelesen = lauf.Gelesen;
        Protokoll.Info($"Beleg verarbeitet: {Path.GetFileName(lauf.EingangsPdf)} → {lauf.PdfName} (Template '{gelesen.VerwendetesTemplate?.Name}', " +
                       $"Ähnlichkeit {gelesen.MatchAehnlichkeit:P0})");
        Nachgang("der Eintrag im Protokoll",
            () => ProtokolliereErstellung(ausnahmen, lauf.ProfilName, lauf.Optionen.DruckerName, lauf.Belegname, zielPdf, lauf.RegelPruefung), warnungen);
        // Without a training copy, for example in preview, the created PDF stands in for the
        // document.
        string lernbelegPdf1 = lernkopie ?? zielPdf;
        Nachgang("die Bestätigung des Layouts",
            () => BestaetigeLernphase(lauf.Store, lauf.Vorlage, ausnahmen, lernbelegPdf1), warnungen);
        Nachgang("das Merken der Kundenanschrift",
            () => MerkeBestaetigteAnschrift(rechnung, ausnahmen, lauf.StammdatenDatei), warnungen);
    }

    /// <summary>
    /// Builds the success report and then runs mail and archive. The mail runs first so that the
    /// archive entry can record whether a mail was prepared, through MailBetreff.
    /// </summary>
    private VerarbeitungsBericht Bericht(VerarbeitungsLauf lauf, string ziel, string mailDatei, string eRechnung, string? ansichtPdf)
    {
        var gelesen = lauf.Gelesen;
        var rechnung = lauf.Rechnung;
        // mailDatei becomes the only mail attachment. eRechnung and ansichtPdf become the archive
        // sources.
        return LegeInsBelegarchiv(SchließeMitMail(new VerarbeitungsBericht
        {
            Erfolgreich = true,
            Belegname = lauf.Belegname,
            ZielPdf = ziel,
            ArchivDatei = lauf.ArchivDatei,
            ArchivVersion = lauf.ArchivVersion,
            VerwendetesTemplate = gelesen.VerwendetesTemplate?.Name,
            MatchAehnlichkeit = gelesen.MatchAehnlichkeit,
            Nachfragen = gelesen.Nachfragen,
            ErzeugteDateien = lauf.ErzeugteDateien,
            Zahlungsart = rechnung.Zahlungsart,
            KundeName = rechnung.Kunde.Name,
            Brutto = rechnung.BruttoGesamt,
            ZuZahlen = VerarbeitungsBericht.ZuZahlenVon(rechnung),
            Pruefung = lauf.RegelPruefung,
            Warnungen = lauf.NachgangWarnungen
        }, lauf.Ausgabe, rechnung, lauf.ProfilName, mailDatei), lauf.ArchivZiel, lauf.Optionen, lauf.Ausnahmen, lauf.Stammdaten, rechnung, lauf.EingangsPdf, lauf.Zielformat, eRechnung, ansichtPdf);
    }

    /// <summary>
    /// Zweitkopie der fertigen E-Rechnung ins Belegarchiv legen.
    /// Liegt die E-Rechnung schon im Archiv (kein Ausgabeordner), ist es keine Zweitkopie.
    /// </summary>
    private static string ArchiviereZweitKopie(string datei, string? archivZiel, string? ausgabeordner, bool unterordnerJeJahr, Invoice rechnung, out int version)
    {
        version = 0;
        // A second copy exists only when both an archive and a separate output folder are set.
        // Otherwise the method returns an empty path and version 0.
        if (string.IsNullOrWhiteSpace(archivZiel) || string.IsNullOrWhiteSpace(ausgabeordner)) return string.Empty;
        var zielOrdner = archivZiel;
        // Example: with year folders on, an invoice gets the four-digit year of its invoice date
        // as a subfolder of the archive.
        if (unterordnerJeJahr) zielOrdner = Path.Combine(zielOrdner, rechnung.Datum.ToString("yyyy", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(zielOrdner);
        var ziel = Path.Combine(zielOrdner, Path.GetFileName(datei));
        // The returned version number is passed back through the out parameter.
        version = ArchivVersionen.Lege(datei, ziel);
        return ziel;
    }

    /// <summary>Meldungstext ohne BT-Nummern.</summary>
    public static string OhneBtNummern(string text) => Klartext.OhneNummern(text);

    /// <summary>
    /// Hängt die Handlungsanweisung an, wenn die Meldung nicht schon selbst mit „Bitte“ dazu auffordert.
    /// </summary>
    internal static string MitAnweisung(string meldung, string anweisung)
    {
        // Example: "Betrag fehlt." becomes "Betrag fehlt – bitte im Fenster korrigieren.", while
        // "Bitte Datum eintragen." stays as it is, because "Bitte " is found regardless of case.
        meldung = OhneBtNummern(meldung).TrimEnd();
        return meldung.Contains("Bitte ", StringComparison.OrdinalIgnoreCase) ? meldung : meldung.TrimEnd('.') + " – " + anweisung;
    }

    /// <summary>
    /// An InvalidOperationException counts as a data error unless its inner exception is an IO or
    /// access error, so one with no inner exception counts too.
    /// </summary>
    internal static bool IstXmlDatenfehler(Exception ex)
    {
        return ERechnungXml.Standard.IstDatenfehler(ex)
            || (ex is InvalidOperationException ioe && ioe.InnerException is not (IOException or UnauthorizedAccessException));
    }

    /// <summary>
    /// Overload for callers that need only the halt reason.
    /// </summary>
    internal static HaltGrund? RegelGrund(ElreTro.Core.Invoice rechnung, ElreTro.Core.Stammdaten stammdaten,
        ElreTro.Core.ZugferdFormat zielformat, bool mitZusatzPdf)
        => RegelGrund(rechnung, stammdaten, zielformat, mitZusatzPdf, out _);

    /// <summary>
    /// Overload that drops the checked XML bytes.
    /// </summary>
    internal static HaltGrund? RegelGrund(ElreTro.Core.Invoice rechnung, ElreTro.Core.Stammdaten stammdaten,
        ElreTro.Core.ZugferdFormat zielformat, bool mitZusatzPdf, out string pruefung)
        => RegelGrund(rechnung, stammdaten, zielformat, mitZusatzPdf, out pruefung, out _);

    /// <summary>
    /// Das für die Prüfung erzeugte XML wird mit zurückgegeben: nach einer grünen Prüfung
    /// schreibt die Erstellung dieselben Bytes unverändert in die Datei.
    /// </summary>
    internal static HaltGrund? RegelGrund(ElreTro.Core.Invoice rechnung, ElreTro.Core.Stammdaten stammdaten,
        ElreTro.Core.ZugferdFormat zielformat, bool mitZusatzPdf,
        out string pruefung, out IReadOnlyDictionary<ElreTro.Core.ZugferdFormat, byte[]>? geprueftesXml)
    {
        // pruefung stays empty on every path that returns a halt. Only a clean run fills it.
        pruefung = string.Empty;
        var geprueft = new Dictionary<ElreTro.Core.ZugferdFormat, byte[]>();
        geprueftesXml = geprueft;
        // Example: an XRechnung target with an extra PDF checks both the XRechnung XML and the
        // EN16931 XML embedded in the PDF.
        var formate = new List<ElreTro.Core.ZugferdFormat> { zielformat };   // die XML im Zusatz-PDF wird mitgeprüft
        if (mitZusatzPdf && zielformat != ZugferdFormat.ZugferdEn16931) formate.Add(ZugferdFormat.ZugferdEn16931);
        var alle = new List<ValidatorBefund>();
        // dieselbe Hinweis-Regel zählt einmal, nicht je Format
        var gemeldet = new HashSet<string>(StringComparer.Ordinal);
        // Stops at the first format whose generation fails. Fatal rules of every format are
        // collected before deciding.
        foreach (var format in formate)
        {
            ValidatorBericht bericht;
            try
            {
                // Bytes are kept per format, so SchreibeXml later writes exactly the checked
                // bytes.
                var xml = ZugferdXmlGenerator.ErzeugeXmlBytes(rechnung, stammdaten, format);
                geprueft[format] = xml;
                bericht = ERechnungValidator.Pruefe(xml, format);
            }
            catch (Exception ex) when (IstXmlDatenfehler(ex))
            {
                Protokoll.Fehler("XML-Prüfung: " + ex.Message);
                // A generation error gives an immediate halt with that message, and the remaining
                // formats are not checked.
                return HaltGrund.PruefungRot(new[] { ex.Message }, false);
            }
            // Warnings are only logged and counted. They never block creation.
            foreach (var w in bericht.Warnungen)
            {
                gemeldet.Add(w.Regel);
                Protokoll.Warnung($"Prüfregel-Hinweis ({format}) [{w.Regel}] {MitOriginal(w)}");
            }
            foreach (var f in bericht.Fatale) Protokoll.Fehler($"Prüfregel ({format}, {f.Quelle}) [{f.Regel}] {MitOriginal(f)} – {f.Ort}");
            alle.AddRange(bericht.Fatale);
        }
        // Example: no fatal rules and one warning rule reported for both formats gives "gültig –
        // <rule set text>, 1 Hinweis".
        if (alle.Count == 0)
        {
            pruefung = "gültig – " + ERechnungValidator.RegelwerkText(formate, false) +
                       (gemeldet.Count == 0 ? string.Empty : gemeldet.Count == 1 ? ", 1 Hinweis" : $", {gemeldet.Count} Hinweise");
            return null;
        }
        // jede fatale Regel genau einmal
        var alleRegeln = alle.GroupBy(b => b.Regel)
            .Select(g => new HaltRegel(g.Key, OhneBtNummern(g.First().TextDeutsch.Replace("; [", ", [", StringComparison.Ordinal)).Trim()))
            .ToList();
        // Grouping by rule ID means one rule that fails in both formats, or in several places, is
        // listed once, with the text of its first finding.
        var regeln = alleRegeln.Take(RegelnImGrund).ToList();
        // Example: 11 distinct rules list 8 rules plus an entry saying 3 more are in the log.
        if (alleRegeln.Count > RegelnImGrund) regeln.Add(new HaltRegel("weitere", $"{alleRegeln.Count - RegelnImGrund} weitere Regeln im Protokoll"));
        // The last entry loses its trailing full stops.
        regeln[regeln.Count - 1] = regeln[regeln.Count - 1] with { Text = regeln[regeln.Count - 1].Text.TrimEnd('.') };
        return HaltGrund.PruefRegeln(regeln);
    }

    /// <summary>
    /// Geprüfte Bytes unverändert schreiben; gibt es keine, wird das XML neu erzeugt.
    /// </summary>
    private static void SchreibeXml(ElreTro.Core.Invoice rechnung, ElreTro.Core.Stammdaten stammdaten,
        string zielPfad, ElreTro.Core.ZugferdFormat format, IReadOnlyDictionary<ElreTro.Core.ZugferdFormat, byte[]>? geprueftesXml)
    {
        // The checked bytes are written unchanged when there are any for this format. In preview
        // RegelGrund does not run and the dictionary is null, so the XML is generated again.
        if (geprueftesXml is not null && geprueftesXml.TryGetValue(format, out var xmlBytes))
        {
            Core.DateiSicher.SchreibeBytes(zielPfad, xmlBytes);
            return;
        }
        ZugferdXmlGenerator.SchreibeXml(rechnung, stammdaten, zielPfad, format);
    }

    /// <summary>
    /// Preview writes no log entry. An empty check text is shown as "nicht gelaufen".
    /// </summary>
    private static void ProtokolliereErstellung(BelegAusnahmen ausnahmen, string? profilName, string druckerName, string belegname, string datei, string pruefung)
    {
        if (!ausnahmen.Vorschau)
            Protokoll.Info($"E-Rechnung erstellt: {Arbeitsplatz.Benutzer()}@{Arbeitsplatz.Rechner}, Firma {profilName}, Drucker {druckerName}, " +
                           $"Rechnung {belegname}, Datei {datei}, Prüfung: {(pruefung.Length == 0 ? "nicht gelaufen" : pruefung)}");
    }

    /// <summary>
    /// Der deutschen Meldung den Originaltext der Regel beifügen, wenn er abweicht.
    /// </summary>
    private static string MitOriginal(ValidatorBefund befund)
        => befund.TextDeutsch != befund.Text ? befund.TextDeutsch + " (Original: " + befund.Text + ")" : befund.Text;

    /// <summary>
    /// Derived values come from the line items rather than the PDF, and the text says so, while
    /// read values only ask for a short confirmation.
    /// </summary>
    private static string UrsacheJeNachfrage(ElreTro.Extraction.KonfidenzNachfrage n)
        => n.IstAbgeleitet
            ? $"{n.Bezeichnung}: im PDF nicht lesbar, aus den Positionen abgeleitet"
            : $"{n.Bezeichnung}: bitte kurz bestätigen";

    public static string FremdeKennungGrund(IReadOnlyList<string> fremde) => HaltGrund.FremdeKennung(fremde).Text;

    public static string LieferantGrund(IReadOnlyList<string> fremde, string layout) => HaltGrund.Lieferant(fremde, layout).Text;

    /// <summary>
    /// Null settings and an empty page list both count as no letterhead.
    /// </summary>
    public static bool HatBriefpapier(BriefpapierEinstellungen? briefpapier) => briefpapier?.Seiten is { Count: > 0 };

    /// <summary>
    /// Wörter der Briefpapier-Seiten dieses Druckers – zwischengespeichert, solange sich die Datei nicht ändert.
    /// </summary>
    public static IReadOnlyList<TextWort> BriefpapierText(Arbeitsumgebung umgebung, string? profilName, string? druckerName, BriefpapierEinstellungen? briefpapier)
    {
        // Without letterhead, profile or printer the result is empty, and the caller searches for
        // its own identifiers in the document text only.
        if (!HatBriefpapier(briefpapier) || string.IsNullOrWhiteSpace(profilName) || string.IsNullOrWhiteSpace(druckerName))
            return Array.Empty<TextWort>();
        // Letterhead files are looked up per profile and printer, so two printers of one profile
        // can use different pages.
        string ordner = umgebung.BriefpapierOrdnerVon(profilName, druckerName);
        var woerter = new List<TextWort>();
        // Pages may share one file, so each file is read once, and pages without a file name are
        // skipped.
        foreach (var datei in briefpapier!.Seiten.Select(s => s.Datei).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string pfad = Path.Combine(ordner, datei);
            try
            {
                var info = new FileInfo(pfad);
                // A missing file is skipped without a warning.
                if (!info.Exists) continue;
                // The text is extracted again only when the cache misses, or when the file's last
                // write time or length changed since it was cached.
                if (!BriefpapierCache.TryGetValue(pfad, out var eintrag) || eintrag.Geaendert != info.LastWriteTimeUtc || eintrag.Laenge != info.Length)
                {
                    using var extraktor = PdfTextExtraktor.AusDatei(pfad);
                    eintrag = (info.LastWriteTimeUtc, info.Length, extraktor.ExtrahiereAlleWoerter());
                    BriefpapierCache[pfad] = eintrag;
                }
                // Words of all files are appended in page order into one list.
                woerter.AddRange(eintrag.Woerter);
            }
            catch (Exception ex)
            {
                // Any error affects only this file. The other files are still read, and the
                // identifiers are then searched in the document text only.
                Protokoll.Warnung($"Briefpapier {datei} nicht lesbar ({ex.GetType().Name}: {ex.Message}) - eigene Kennungen nur im Belegtext gesucht.");
            }
        }
        return woerter;
    }

    public static string FalscheFirmaGrund(string firma) => HaltGrund.FalscheFirma(firma).Text;

    /// <summary>
    /// Name einer anderen Firma dieses Arbeitsplatzes, deren Kennung im Absenderbereich steht –
    /// null, wenn keine passt oder eine unbekannte Kennung dabei ist.
    /// </summary>
    private static string? FirmaMitKennung(Arbeitsumgebung umgebung, string eingangsPdf, string? profilName)
    {
        // Returns the first other profile whose identifier stands in the sender area of the input.
        // If that area also holds an identifier no profile knows, it returns null instead. Only
        // the first profile found decides, and later profiles are not looked at.
        if (string.IsNullOrWhiteSpace(profilName) || !Directory.Exists(umgebung.ProfileBasis())) return null;
        try
        {
            using var extraktor = PdfTextExtraktor.AusDatei(eingangsPdf);
            // Only words in the sender area count, so a customer identifier in the address block
            // does not point to another profile.
            var kopfWoerter = AbsenderBereich.Woerter(extraktor.ExtrahiereAlleWoerter(), extraktor.SeitenGroesse);
            var firmen = new List<(string Name, Absender Absender)>();
            // Each profile folder with a master data file is loaded. Profiles without any
            // identifier cannot be recognised and are left out.
            foreach (var ordner in Directory.GetDirectories(umgebung.ProfileBasis()))
            {
                string name = Path.GetFileName(ordner);
                string datei = umgebung.StammdatenDateiFuer(name);
                if (!File.Exists(datei)) continue;
                var absender = Absender.AusStammdaten(LadeStammdaten(datei));
                if (absender?.Kennungen is { Count: > 0 }) firmen.Add((name, absender));
            }
            // Identifiers of all profiles, reduced to letters and digits in upper case, so spacing
            // and punctuation do not matter when comparing.
            var bekannt = firmen.SelectMany(f => f.Absender.Kennungen.Values).Select(NurBuchstabenUndZiffern).ToHashSet();
            foreach (var (name, absender) in firmen)
            {
                // This profile itself is skipped, as is any profile none of whose identifiers
                // appear in the sender area.
                if (string.Equals(name, profilName, StringComparison.OrdinalIgnoreCase) || absender.GefundeneKennungen(kopfWoerter).Count == 0)
                    continue;
                // The foreign identifier text is cut after its first space to drop the label.
                // Example: "USt-IdNr. XY123" gives "XY123". Text without a space is taken whole,
                // because IndexOf gives -1 and the cut starts at 0.
                return absender.FremdeKennungen(kopfWoerter).Any(k => !bekannt.Contains(NurBuchstabenUndZiffern(k.Substring(k.IndexOf(' ') + 1))))
                    ? null : name;
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException)
        {
            Protokoll.Warnung("Andere Firmen nicht prüfbar: " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Example: "de 123 456-7" gives "DE1234567".
    /// </summary>
    internal static string NurBuchstabenUndZiffern(string text)
        => new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static string? LizenzGrund(Arbeitsumgebung umgebung, ElreTro.Core.Stammdaten stammdaten, string stammdatenDatei)
    {
        // The checks run in a fixed order: licence expiry, then update period against the build
        // date, then the firm check. The first failing one returns its text.
        var lizenz = Lizenz.Von(umgebung);
        var heute = Lizenz.Heute(umgebung);
        if (lizenz.IstAbgelaufen(heute)) return lizenz.AbgelaufenText();
        // BuildDatum is nullable, and without it the update period is not checked.
        if (Lizenz.BuildDatum is { } build && lizenz.UpdatesAbgelaufen(build)) return lizenz.UpdatesAbgelaufenText(build);
        // The firm check is given the folder of the master data file.
        string ordner = Path.GetDirectoryName(Path.GetFullPath(stammdatenDatei)) ?? string.Empty;
        var firma = lizenz.PruefeFirma(stammdaten, ordner, heute);
        if (!firma.Erlaubt) return firma.Text;
        // A firm check that allows the run but carries a text only logs a warning and does not
        // stop creation.
        if (firma.Text.Length > 0) Protokoll.Warnung(firma.Text);
        return null;
    }

    /// <summary>
    /// Bericht um die erkannten Rechnungsdaten ergänzen, sobald eine Rechnungsnummer gelesen ist.
    /// </summary>
    private static VerarbeitungsBericht MitErkanntem(VerarbeitungsBericht bericht, ElreTro.Core.Invoice? rechnung)
    {
        // Without an invoice number the report stays as it is. With one, a new report copies the
        // halt data and adds customer name, payment type and amounts from the invoice. This
        // overrides what the HaltAngaben flags chose in Halt for KundeName and Zahlungsart.
        if (rechnung is null || string.IsNullOrWhiteSpace(rechnung.Nummer)) return bericht;
        return new VerarbeitungsBericht
        {
            Erfolgreich = bericht.Erfolgreich,
            WartetAufPruefung = bericht.WartetAufPruefung,
            Fehler = bericht.Fehler,
            Halt = bericht.Halt,
            VerwendetesTemplate = bericht.VerwendetesTemplate,
            MatchAehnlichkeit = bericht.MatchAehnlichkeit,
            Nachfragen = bericht.Nachfragen,
            AnlernVorschlag = bericht.AnlernVorschlag,
            Zahlungsart = rechnung.Zahlungsart,
            Belegname = Belegname(rechnung),
            KundeName = rechnung.Kunde.Name,
            Brutto = rechnung.BruttoGesamt,
            ZuZahlen = VerarbeitungsBericht.ZuZahlenVon(rechnung)
        };
    }

    /// <summary>Anzeigename des Feldes im Klartext für die Nachfrage-Meldung.</summary>
    private static string FeldName(ElreTro.Extraction.RegionRolle rolle)
        => ElreTro.Core.FeldKatalog.Feld(rolle.ToString())?.Bezeichnung ?? rolle.ToString();

    /// <summary>
    /// Stimmt die Kundennummer mit einem Stammkunden mit Anschrift überein, gilt dessen Anschrift –
    /// und dessen Name, wenn der gelesene Name nicht zu ihm passt.
    /// </summary>
    public static bool WendeKundenGegenprobeAn(Invoice rechnung, ElreTro.Core.Kunde? kunde, out bool geaendert)
    {
        // Returns true only when the invoice's customer number matches a master customer that has
        // an address. That customer's address then always replaces the read one.
        geaendert = false;
        if (kunde is null || !KundenStamm.GleicheNummer(kunde.Kundennummer, rechnung.KundenNummer) || !KundenStamm.HatAnschrift(kunde))
            return false;
        // The read name stays when KundenStamm.PasstName accepts it. Otherwise the master name is
        // used.
        var name = KundenStamm.PasstName(kunde, rechnung.Kunde.Name) ? rechnung.Kunde.Name : kunde.Name.Trim();
        // geaendert compares trimmed, case-insensitive street, postcode and city, but the name
        // exactly. It only controls the log line in ErgaenzeKundenangaben.
        geaendert = name != rechnung.Kunde.Name
            || !string.Equals(rechnung.Kunde.Strasse?.Trim(), kunde.Strasse.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(rechnung.Kunde.Plz?.Trim(), kunde.Plz.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(rechnung.Kunde.Ort?.Trim(), kunde.Ort.Trim(), StringComparison.OrdinalIgnoreCase);
        rechnung.Kunde.Name = name;
        rechnung.Kunde.Strasse = kunde.Strasse.Trim();
        rechnung.Kunde.Plz = kunde.Plz.Trim();
        rechnung.Kunde.Ort = kunde.Ort.Trim();
        return true;
    }

    /// <summary>
    /// Bestätigte Anschrift in die Kundenangaben übernehmen. Vorschau und Dienst schreiben nichts;
    /// Speicherfehler sind nur eine Warnung.
    /// </summary>
    private static void MerkeBestaetigteAnschrift(Invoice rechnung, BelegAusnahmen ausnahmen, string stammdatenDatei)
    {
        // The service run and preview write nothing. IO and access errors only warn, and other
        // exceptions reach Nachgang.
        if (ausnahmen.ImDienst || ausnahmen.Vorschau) return;
        try
        {
            ElreTro.Core.Kunde? kunde = null;
            // The callback's result decides whether KundenStamm.Aendere saves, as the inline note
            // says. kunde is non-null only when UebernimmAnschrift took the address.
            KundenStamm.Aendere(KundenStamm.PfadNebenStammdaten(stammdatenDatei), stamm =>
            {
                kunde = UebernimmAnschrift(stamm, rechnung);
                return kunde is not null;                                   // nichts übernommen → Datei unverändert
            });
            if (kunde is not null)
                Protokoll.Info($"Kunde {kunde.Kundennummer}: bestätigte Anschrift in die Kundenangaben übernommen.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung("Kundenanschrift konnte nicht gespeichert werden: " + ex.Message);
        }
    }

    /// <summary>
    /// Übernimmt Straße und PLZ/Ort (und ein gültiges ausländisches Land) aus dem bestätigten Beleg in den
    /// eindeutigen Stammkunden – nur wenn genau ein Kunde die Nummer trägt und dessen Anschrift noch leer ist.
    /// Eine bestehende Adresse wird nie still überschrieben.
    /// </summary>
    public static ElreTro.Core.Kunde? UebernimmAnschrift(KundenStamm stamm, ElreTro.Core.Invoice rechnung)
    {
        // Requires customer number, name, street, postcode and city on the invoice, and exactly
        // one master customer with that number whose street, postcode and city are all blank.
        // Otherwise it returns null and changes nothing.
        var vorOrt = rechnung.Kunde;
        if (string.IsNullOrWhiteSpace(rechnung.KundenNummer)
            || string.IsNullOrWhiteSpace(vorOrt.Name) || string.IsNullOrWhiteSpace(vorOrt.Strasse)
            || string.IsNullOrWhiteSpace(vorOrt.Plz) || string.IsNullOrWhiteSpace(vorOrt.Ort))
            return null;
        var treffer = stamm.Kunden.Where(k => KundenStamm.GleicheNummer(k.Kundennummer, rechnung.KundenNummer)).ToList();
        // Two customers sharing a number, or an address already stored, both block the takeover.
        if (treffer.Count != 1 || !string.IsNullOrWhiteSpace(treffer[0].Strasse + treffer[0].Plz + treffer[0].Ort))
            return null;
        treffer[0].Strasse = vorOrt.Strasse.Trim();
        treffer[0].Plz = vorOrt.Plz.Trim();
        treffer[0].Ort = vorOrt.Ort.Trim();
        // The country is taken only when it is a valid code, not DE, and the master customer has
        // none yet. It is stored trimmed and in upper case.
        if (Laendercodes.IstGueltig(vorOrt.Land) && !string.Equals(vorOrt.Land!.Trim(), "DE", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(treffer[0].Land))
            treffer[0].Land = vorOrt.Land!.Trim().ToUpperInvariant();
        return treffer[0];
    }

    /// <summary>Eine bestätigte Kundenkorrektur hat Vorrang vor der automatischen Stammdaten-Übernahme.</summary>
    public static bool KundeKorrigiert(IEnumerable<FeldKorrektur> korrekturen)
        => korrekturen.Any(k => k.Feld is "Kundenname" or "Kundenstrasse" or "KundenPlzOrt");

    /// <summary>
    /// USt-IdNr., Land und Anschrift des Kunden aus Beleg und Kundenstamm ergänzen.
    /// </summary>
    public static void ErgaenzeKundenangaben(ElreTro.Core.Invoice rechnung, ElreTro.Core.Kunde? kunde, ElreTro.Core.Stammdaten stammdaten,
        bool kundeKorrigiert = false)
    {
        // Fills in the customer VAT ID and country, and then the address either from the customer
        // check or from the master customer, unless the user corrected the customer.
        var eigene = UStIdNrValidator.Normalisiere(stammdaten.UStIdNr)!;   // die eigene USt-IdNr. ist nicht die des Kunden
        // The first VAT ID on the document that is not this firm's wins. Without one, the master
        // customer's normalised VAT ID is used.
        if (string.IsNullOrWhiteSpace(rechnung.KundenUStIdNr))
            rechnung.KundenUStIdNr = rechnung.UStIdNrnAufBeleg.FirstOrDefault(n => n != eigene) ?? UStIdNrValidator.Normalisiere(kunde?.UStIdNr);
        // keine deutsche PLZ: das Land aus der USt-IdNr. des Kunden ableiten
        if (string.IsNullOrWhiteSpace(kunde?.Land) && string.Equals(rechnung.Kunde.Land, "DE", StringComparison.Ordinal)
            && !Regex.IsMatch(rechnung.Kunde.Plz.Trim(), "^\\d{5}$"))
        {
            // Example: country DE, postcode "1010" (not five digits), no stored country and a VAT
            // ID whose country AusUStIdNr reads as AT gives country AT. A DE result or none leaves
            // DE.
            var imLand = Laendercodes.AusUStIdNr(rechnung.KundenUStIdNr);
            if (imLand is not null && imLand != "DE") rechnung.Kunde.Land = imLand;
        }
        // Captured before the customer check overwrites name and address, so the log line shows
        // what was read.
        var textAufDemBeleg = $"'{rechnung.Kunde.Name}', {rechnung.Kunde.Strasse}, {rechnung.Kunde.Plz} {rechnung.Kunde.Ort}";
        // A confirmed customer correction skips the customer check. Otherwise only a missing
        // postcode or city on the invoice is filled from the master customer, and only when the
        // master customer has both.
        if (!kundeKorrigiert && WendeKundenGegenprobeAn(rechnung, kunde, out bool geaendert))
        {
            if (geaendert) Protokoll.Info($"Kunde {rechnung.KundenNummer}: Name/Anschrift aus den Kundenangaben übernommen (gelesen: {textAufDemBeleg}).");
        }
        else if (kunde is not null && !string.IsNullOrWhiteSpace(kunde.Plz) && !string.IsNullOrWhiteSpace(kunde.Ort)
                 && (string.IsNullOrWhiteSpace(rechnung.Kunde.Plz) || string.IsNullOrWhiteSpace(rechnung.Kunde.Ort)))
        {
            // The street is taken only when the master customer has one. The read street stays
            // otherwise.
            rechnung.Kunde.Plz = kunde.Plz.Trim();
            rechnung.Kunde.Ort = kunde.Ort.Trim();
            if (!string.IsNullOrWhiteSpace(kunde.Strasse)) rechnung.Kunde.Strasse = kunde.Strasse.Trim();
        }
    }

    /// <summary>
    /// Weist der gelesene Beleg Umsatzsteuer aus? Ja bei einem Steuerbetrag ungleich null
    /// oder wenn Brutto und Netto auseinanderliegen.
    /// </summary>
    public static bool BelegWeistSteuerAus(ElreTro.Extraction.VerarbeitungsErgebnis ergebnis)
    {
        // A value counts only when it was read and RechnungsExtraktor.TryParseDezimal accepts it.
        decimal? Gelesen(ElreTro.Extraction.RegionRolle rolle)
            => ergebnis.ExtrahierteWerte.TryGetValue(rolle, out var w)
               && ElreTro.Extraction.RechnungsExtraktor.TryParseDezimal(w.Wert, out var dez) ? dez : null;
        // A tax amount of exactly 0 is not proof either way, so the net and gross check decides.
        if (Gelesen(RegionRolle.SteuerSumme) is { } steuerbetrag && steuerbetrag != 0) return true;
        // kein Steuerbetrag gelesen: die Differenz von Brutto und Netto entscheidet
        if (Gelesen(RegionRolle.NettoSumme) is { } netto && Gelesen(RegionRolle.BruttoSumme) is { } brutto)
            return Math.Abs(brutto - netto) > 0.01m;
        return false;
    }

    /// <summary>
    /// Kleinunternehmer-Eintrag oder Steuerart des Kunden auf die Rechnung anwenden, wenn für den
    /// Beleg keine Steuer gewählt ist. Widerspricht der Beleg, wird der Grund zurückgegeben.
    /// </summary>
    public static string? WendeSteuerAusAngabenAn(Invoice rechnung, ElreTro.Core.Kunde? kunde, ElreTro.Core.Stammdaten stammdaten,
        bool belegWeistSteuerAus, bool steuerFuerBeleg)
    {
        // A tax rate chosen for the whole document overrides both the small-business setting and
        // the customer's tax type.
        if (steuerFuerBeleg) return null;
        Steuerkategorie kategorie;
        string grund;
        // The small-business setting wins over the customer's tax type. The customer's tax type
        // applies only while the invoice is still Standard.
        if (stammdaten.Kleinunternehmer)
        {
            kategorie = Steuerkategorie.Kleinunternehmer;
            grund = "Ihre Firma ist unter Einstellungen → Firma als Kleinunternehmer eingetragen";
        }
        else if (kunde is not null && kunde.Steuerkategorie != Steuerkategorie.Standard
                 && rechnung.Steuerkategorie == Steuerkategorie.Standard)
        {
            kategorie = kunde.Steuerkategorie;
            grund = $"Kunde „{kunde.Name}“ steht unter Kunden mit der Steuerart „{SteuerkategorieText.Anzeige(kategorie)}“";
        }
        else { return null; }

        // A document that shows tax contradicts the setting. The text is returned and the invoice
        // stays unchanged, and ErgaenzeFestwerte later halts with it.
        if (belegWeistSteuerAus)
            return grund + ", der Beleg weist aber Umsatzsteuer aus. Gilt der Beleg: „Steuer für den ganzen Beleg“ wählen. Gilt die Angabe: den Beleg ohne Umsatzsteuer neu drucken.";
        // No tax shown: the invoice becomes tax-exempt under the chosen category.
        rechnung.SetzeSteuerfrei(kategorie, null);
        return null;
    }

    /// <summary>
    /// Kunden im Kundenstamm suchen (bei Bedarf anlegen), Kundenangaben und Fixwerte übernehmen.
    /// Gibt false zurück, wenn für eine Lastschrift Mandatsdaten fehlen.
    /// </summary>
    private static bool ErgaenzeFixwerte(Invoice rechnung, IReadOnlyList<FixDefinition> fixwerte, ElreTro.Core.Stammdaten stammdaten,
        string stammdatenDatei, ZugferdFormat zielformat, bool vorschau, out ElreTro.Core.Kunde? kunde)
    {
        // The customer list next to the master data file is loaded fresh for every run. The
        // customer is looked up by name and customer number.
        var stamm = KundenStamm.LadeNebenStammdaten(stammdatenDatei);
        kunde = stamm.Finde(rechnung.Kunde.Name, rechnung.KundenNummer);
        // A new customer is created only with auto-create on, outside preview and with a read
        // name.
        if (kunde is null && stammdaten.KundenAutomatischAnlegen && !vorschau && !string.IsNullOrWhiteSpace(rechnung.Kunde.Name))
        {
            var neu = new ElreTro.Core.Kunde { Name = rechnung.Kunde.Name.Trim(), Kundennummer = rechnung.KundenNummer.Trim() };
            ElreTro.Core.Kunde? vorhanden = null;
            try
            {
                // The lookup is repeated inside Aendere against the current file, so a customer
                // added in the meantime is used instead of being added twice.
                KundenStamm.Aendere(KundenStamm.PfadNebenStammdaten(stammdatenDatei), aktuell =>
                {
                    vorhanden = aktuell.Finde(rechnung.Kunde.Name, rechnung.KundenNummer);
                    if (vorhanden is not null) return false;
                    aktuell.Kunden.Add(neu);
                    return true;
                });
                if (vorhanden is null)
                    Protokoll.Info("Kunde '" + neu.Name + "' in den Kundenangaben angelegt.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Protokoll.Warnung("Kunde '" + neu.Name + "' konnte nicht angelegt werden: " + ex.Message);
            }
            // If saving failed, the unsaved new customer still serves this run, so its empty
            // fields change nothing below.
            kunde = vorhanden ?? neu;
        }
        // Email, supplier number and country are taken from the customer only when set, so read
        // values are not blanked.
        if (!string.IsNullOrWhiteSpace(kunde?.Email)) rechnung.KundenEmail = kunde.Email.Trim();
        if (!string.IsNullOrWhiteSpace(kunde?.Lieferantennummer)) rechnung.Lieferantennummer = kunde.Lieferantennummer.Trim();
        if (!string.IsNullOrWhiteSpace(kunde?.Land)) rechnung.Kunde.Land = kunde.Land.Trim().ToUpperInvariant();
        // ErgaenzeLastschrift reports whether the mandate data are complete.
        bool mandatVollstaendig = KundenStamm.ErgaenzeLastschrift(rechnung, kunde, stammdaten.MandatsreferenzIstKundennummer);
        if (!mandatVollstaendig)
            Protokoll.Warnung("Lastschrift ohne vollständige Mandatsdaten (Mandatsreferenz/IBAN) für '" + rechnung.Kunde.Name + "' - bitte im Prüffenster eintragen.");
        // A direct debit without a creditor ID in the master data also counts as incomplete,
        // whatever the customer data say.
        if (rechnung.Zahlungsart == Zahlungsart.Lastschrift && string.IsNullOrWhiteSpace(stammdaten.GlaeubigerId))
        {
            mandatVollstaendig = false;
            Protokoll.Warnung("Lastschrift ohne Gläubiger-ID – bitte unter Einstellungen → Firma ergänzen.");
        }
        foreach (var fix in fixwerte)
        {
            // The printer's Leitweg-ID fix value reads the customer's master data: without a known
            // customer, or with none stored there, the value read from the receipt stays and the
            // LeitwegId halt asks for a missing one.
            if (fix.Quelle == FixQuelle.Kunde && string.IsNullOrWhiteSpace(kunde?.LeitwegId) && fix.Verweis == "LeitwegId")
                continue;
            // Every other fixed value is resolved and then applied by UebernehmeFixwert, which
            // sets only LeitwegId.
            string wert = FixwertAufloeser.Aufloesen(fix, stammdaten, kunde, rechnung);
            UebernehmeFixwert(rechnung, fix.Feld, wert);
            Protokoll.Info($"Fixwert gesetzt: {fix.Feld} ({fix.Quelle}: {fix.Verweis})");
        }
        return mandatVollstaendig;
    }

    private static void UebernehmeFixwert(Invoice rechnung, string feld, string wert)
    {
        // LeitwegId is the only field applied. Any other field name only gives a warning.
        if (feld == "LeitwegId")
        {
            rechnung.LeitwegId = wert;
            return;
        }
        Protokoll.Warnung("Fixwert für unbekanntes Feld '" + feld + "' ignoriert.");
    }

    internal static ElreTro.Core.Stammdaten LadeStammdaten(string pfad)
    {
        // A missing file throws FileNotFoundException, which Verarbeite turns into a report.
        if (!File.Exists(pfad))
            throw new FileNotFoundException("Stammdaten-Datei nicht gefunden. Bitte Stammdatenprofil anlegen.", pfad);
        // A JSON document that deserialises to null throws InvalidOperationException. Malformed
        // JSON throws JsonException from the serializer.
        return JsonSerializer.Deserialize<ElreTro.Core.Stammdaten>(File.ReadAllText(pfad), LesenOptionen)
               ?? throw new InvalidOperationException("Stammdaten-JSON konnte nicht gelesen werden.");
    }

    /// <summary>
    /// Im Prüffenster bestätigte Ausnahmen (als Feldkorrekturen übergeben) in die Beleg-Ausnahmen übernehmen.
    /// </summary>
    private static BelegAusnahmen MitBestaetigtenAusnahmen(BelegAusnahmen ausnahmen)
    {
        // Each flag is set by the presence of its field among the corrections. The value does not
        // matter.
        bool eigenerBeleg = ausnahmen.Korrekturen.Any(k => k.Feld == EigenerBelegFeld);
        bool absenderMerken = ausnahmen.Korrekturen.Any(k => k.Feld == AbsenderMerkenFeld);
        bool istRechnung = ausnahmen.Korrekturen.Any(k => k.Feld == IstRechnungFeld);
        bool ohneMandat = ausnahmen.Korrekturen.Any(k => k.Feld == OhneMandatFeld);
        // A new object is built only when a correction sets a flag that is still off. Otherwise
        // the same instance is returned. Example: an IstUnserBeleg correction with
        // OhneAbsenderMerkmale off gives a copy with it on.
        if (!ausnahmen.OhneAbsenderMerkmale && eigenerBeleg || !ausnahmen.AbsenderFuerLayoutMerken && absenderMerken
            || !ausnahmen.OhneBelegtitelPruefung && istRechnung || !ausnahmen.OhneMandatsdaten && ohneMandat)
        {
            // Flags are combined with OR, so a correction can switch an exception on but never
            // off. The original options object keeps its flags, which MerkenAusdruecklich relies
            // on.
            ausnahmen = new BelegAusnahmen
            {
                OhneMandatsdaten = ausnahmen.OhneMandatsdaten || ohneMandat,
                OhneBelegtitelPruefung = ausnahmen.OhneBelegtitelPruefung || istRechnung,
                OhneAbsenderMerkmale = ausnahmen.OhneAbsenderMerkmale || eigenerBeleg,
                AbsenderFuerLayoutMerken = ausnahmen.AbsenderFuerLayoutMerken || absenderMerken,
                ImPrueffensterFreigegeben = ausnahmen.ImPrueffensterFreigegeben,
                ImDienst = ausnahmen.ImDienst,
                Vorschau = ausnahmen.Vorschau,
                Korrekturen = ausnahmen.Korrekturen,
                PositionsKorrekturen = ausnahmen.PositionsKorrekturen,
                PositionsWerte = ausnahmen.PositionsWerte,
                PositionsAenderungen = ausnahmen.PositionsAenderungen
            };
        }
        return ausnahmen;
    }

    private static VerarbeitungsBericht? LiesBeleg(VerarbeitungsLauf lauf)
    {
        var ausnahmen = lauf.Ausnahmen;
        var stammdaten = lauf.Stammdaten;
        // The sender is built from this profile's master data. The checks that the confirmed
        // exceptions switched off are disabled on the processor.
        var verarbeiter = new BelegVerarbeiter(lauf.Store, null, lauf.Optionen.PositionLangtext, Absender.AusStammdaten(stammdaten), null)
        {
            PruefeBelegtitel = !ausnahmen.OhneBelegtitelPruefung,
            PruefeAbsenderMerkmale = !ausnahmen.OhneAbsenderMerkmale,
            NullZaehlerAlsPosition = stammdaten.NullZaehlerAlsPosition,
            Nullpositionen = stammdaten.Nullpositionen,
            MitBriefpapier = HatBriefpapier(lauf.Optionen.Briefpapier),
            BriefpapierWoerter = BriefpapierText(lauf.Umgebung, lauf.ProfilName, lauf.Optionen.DruckerName, lauf.Optionen.Briefpapier),
            EigeneFirmaAlsKunde = ausnahmen.OhneAbsenderMerkmale,
            FuerDiesenBeleg = BelegRegeln.Fuer(ausnahmen.Korrekturen)
        };
        lauf.Verarbeiter = verarbeiter;
        // "Standardlayout" is passed as the base name. The result is null when no template read
        // the document, and the proposal may then offer one.
        var (ergebnis, vorschlag) = verarbeiter.Verarbeite(lauf.EingangsPdf, "Standardlayout");
        lauf.Ergebnis = ergebnis;
        lauf.Vorschlag = vorschlag;
        var beste = verarbeiter.BesteVorlage;
        // For the log only: the form and template come from the result, else from the proposal,
        // else a placeholder.
        string formular = ergebnis?.VerwendetesTemplate?.Formular.ToString() ?? vorschlag?.Formular.ToString() ?? "unbekannt";
        string vorlageName = ergebnis?.VerwendetesTemplate?.Name ?? (vorschlag is not null ? vorschlag.Name + " (Vorschlag)" : "keine");
        Protokoll.Info($"Erkennung {Path.GetFileName(lauf.EingangsPdf)}: Formular {formular}, " + $"Vorlage '{vorlageName}' "
            + (ergebnis is not null
                ? $"({ergebnis.MatchAehnlichkeit:P0} ähnlich)"
                : "(beste Vorlage " + (beste.HasValue ? $"'{beste.Value.Item1}' {beste.Value.Item2:P0}" : "keine") + ")")
            + $", {verarbeiter.WoerterGefunden} Wörter gelesen"
            + (ergebnis is not null ? $", {ergebnis.PositionsZeilen.Count} Position(en)" : string.Empty) + ".");
        // No result and not a single word read means the PDF holds no text. Producer and creator
        // go into the halt, so the user can tell which driver printed it.
        if (ergebnis is null && verarbeiter.WoerterGefunden == 0)
        {
            var (erzeuger, produzent) = verarbeiter.LetzteHerkunft;
            string herkunft = string.Join(", ", new[] { erzeuger, produzent }.Where(w => !string.IsNullOrWhiteSpace(w)));
            Protokoll.Warnung("Kein lesbarer Text im PDF (" + Path.GetFileName(lauf.EingangsPdf)
                + ") - vermutlich druckt der PDF-Treiber die Seiten als Bild. Im Treiber 'Text als Text ausgeben' aktivieren oder einen anderen PDF-Drucker verwenden."
                + (herkunft.Length == 0 ? string.Empty : " Erzeugt von: " + herkunft + "."));
            return lauf.Halt(HaltGrund.KeinText(herkunft), HaltAngaben.Keine);
        }
        // A set exclusion from the document title check stops the run even when a template
        // matched.
        var ausschluss = verarbeiter.LetzterAusschluss;
        if (ausschluss is not null)
        {
            Protokoll.Warnung("Keine E-Rechnung: " + ausschluss.Grund);
            return lauf.Halt(HaltGrund.Belegtitel(ausschluss), HaltAngaben.Kunde);
        }
        return null;
    }

    private static VerarbeitungsBericht? PruefeAbsender(VerarbeitungsLauf lauf)
    {
        var ergebnis = lauf.Ergebnis;
        var verarbeiter = lauf.Verarbeiter;
        var ausnahmen = lauf.Ausnahmen;
        // Unknown layout without this firm's identifier: another profile of this workstation may
        // own the document.
        if (ergebnis is null && verarbeiter.OhneEigeneKennung && !ausnahmen.OhneAbsenderMerkmale)
        {
            string? firma = FirmaMitKennung(lauf.Umgebung, lauf.EingangsPdf, lauf.ProfilName);
            if (firma is not null) return lauf.Halt(HaltGrund.FalscheFirma(firma), HaltAngaben.Keine);
        }
        // A template the processor rejected for this document gives its own halt.
        if (ergebnis is null && verarbeiter.AbgewieseneVorlage is { } abgewiesen)
            return lauf.Halt(HaltGrund.AbgewiesenesLayout(abgewiesen), HaltAngaben.Keine);
        // A matched template still halts on foreign identifiers unless that template allows them
        // or the user confirmed the document as their own.
        if (ergebnis is not null && verarbeiter.FremdeKennungen.Count > 0 && !ausnahmen.OhneAbsenderMerkmale
            && (ergebnis.VerwendetesTemplate is null || !ergebnis.VerwendetesTemplate.FremdeKennungenErlaubt))
        {
            Protokoll.Warnung("Beleg scheint nicht von der eigenen Firma zu stammen: " + string.Join(", ", verarbeiter.FremdeKennungen) + ".");
            return lauf.Halt(HaltGrund.FremdeKennung(verarbeiter.FremdeKennungen), HaltAngaben.Kunde);
        }
        // Only an explicit request to remember for the layout switches the sender check off for
        // good. A confirmation for this document alone does not.
        if (ergebnis is not null && verarbeiter.OhneEigeneKennung && lauf.MerkenAusdruecklich)
            MerkeEigenenBeleg(lauf.Store, ergebnis.VerwendetesTemplate, ausnahmen);
        return null;
    }

    /// <summary>
    /// Liest keine Vorlage den Beleg, wird ein neues Layout in der Lernphase angelegt – aus der Vorlage
    /// einer anderen Firma, dem Vorschlag des Verarbeiters oder der im Prüffenster gezeichneten Tabelle.
    /// </summary>
    private VerarbeitungsBericht? LegeNeuesLayoutAn(VerarbeitungsLauf lauf)
    {
        // Runs only when no template read the document. Either it halts, or it builds, stores and
        // applies a new layout in the learning phase. In every case where it continues, it sets
        // Vorlage.
        var verarbeiter = lauf.Verarbeiter;
        var ausnahmen = lauf.Ausnahmen;
        var store = lauf.Store;
        if (lauf.Ergebnis is null)
        {
            var vorschlag = lauf.Vorschlag;
            // absenderFrei: a template matched the letterhead but read the document differently,
            // and the proposal already allows foreign identifiers or has the sender check off.
            bool absenderFrei = verarbeiter.AndereFormVon != null && vorschlag is not null
                && (vorschlag.FremdeKennungenErlaubt || vorschlag.AbgeschalteteMerkmale.Contains("Absendermerkmale"));
            if (verarbeiter.AndereFormVon is { } andereForm)
                Protokoll.Info("Layout '" + andereForm + "' passt zum Briefkopf, liest diesen Beleg aber nicht stimmig – andere Rechnungsform, neues Layout.");
            // No own identifier found, not confirmed and not freed by the proposal: the document
            // may be a supplier's, so the run halts before any layout is created.
            if (verarbeiter.OhneEigeneKennung && !ausnahmen.OhneAbsenderMerkmale && !absenderFrei)
            {
                var gesucht = Absender.AusStammdaten(lauf.Stammdaten)?.Kennungen.Keys.OrderBy(k => k).ToArray() ?? Array.Empty<string>();
                var beste = verarbeiter.BesteVorlage;
                Protokoll.Warnung("Layout unbekannt und keine eigene Firmen-Kennung auf dem Beleg gefunden. Gesucht aus den Stammdaten: "
                    + (gesucht.Length != 0 ? string.Join(", ", gesucht) : "keine") + ". "
                    + (beste.HasValue
                        ? $"Beste Vorlage '{beste.Value.Item1}' nur {beste.Value.Item2:P0} ähnlich (Schwelle 85%)."
                        : $"Keine passende Vorlage: {verarbeiter.GeladeneVorlagen} Vorlage(n) geladen aus {lauf.DbPfad}."));
                string? lieferantLayout = verarbeiter.AndererLieferantLayout;
                // A supplier layout found gives the supplier halt. Without foreign identifiers the
                // reason is an unknown layout. Otherwise the foreign identifiers are shown.
                return lauf.Halt(lieferantLayout != null
                        ? HaltGrund.Lieferant(verarbeiter.FremdeKennungen, lieferantLayout)
                        : verarbeiter.FremdeKennungen.Count == 0
                            ? HaltGrund.Einfach(HaltArt.FremdesLayout)
                            : HaltGrund.FremdeKennung(verarbeiter.FremdeKennungen),
                    HaltAngaben.Keine);
            }
            // Sources in order: a confirmed template of another profile, the processor's proposal,
            // then a table drawn in the check window. No source at all gives the not-readable
            // halt.
            var neu = VorlageAndererFirma(lauf.EingangsPdf, lauf.ProfilName, lauf.Stammdaten, lauf.Optionen.PositionLangtext, ausnahmen)
                      ?? lauf.Vorschlag
                      ?? VorlageAusTabellenRahmen(verarbeiter, lauf.EingangsPdf, ausnahmen);
            if (neu is null)
                return lauf.Halt(HaltGrund.Einfach(HaltArt.NichtLesbar), HaltAngaben.Keine);
            lauf.NeueVorlage = neu;
            // Layout flags are changed only outside preview, so a preview leaves no learned rules
            // behind.
            if (ausnahmen.OhneAbsenderMerkmale && !ausnahmen.Vorschau
                && (verarbeiter.FremdeKennungen.Count > 0 || ausnahmen.AbsenderFuerLayoutMerken))
                neu.FremdeKennungenErlaubt = true;
            if (ausnahmen.AbsenderFuerLayoutMerken && !ausnahmen.Vorschau && !neu.AbgeschalteteMerkmale.Contains("Absendermerkmale"))
                neu.AbgeschalteteMerkmale.Add("Absendermerkmale");
            if (verarbeiter.LieferantenKennungen.Count > 0 && !ausnahmen.Vorschau)
            {
                neu.LieferantenKennungen = verarbeiter.LieferantenKennungen.ToList();
                neu.LieferantenHinweis = verarbeiter.LieferantenHinweis;
            }
            // The readable name from AnlernSammlung gets a number appended when it is taken. The
            // learning phase starts at LernphaseBelege documents.
            neu.Name = FreierVorlagenName(store, AnlernSammlung.SprechenderName(neu));
            neu.KontrolleNoch = LernphaseBelege;
            neu.Unbestaetigt = true;
            // Preview still uses the new layout for this run but never saves it.
            if (!ausnahmen.Vorschau)
            {
                string herkunft = neu.Herkunft.Length > 0 ? " (" + neu.Herkunft + ")" : string.Empty;
                store.Speichere(neu, "Automatisch angelegt aus " + Path.GetFileName(lauf.EingangsPdf) + herkunft, false);
                Protokoll.Info("Neues Layout: Vorlage '" + neu.Name + "' angelegt" + herkunft + " – wartet auf Bestätigung im Prüffenster.");
            }
            // The document is read again with the new layout, so the later steps work on real
            // values.
            lauf.Ergebnis = verarbeiter.VerarbeiteMitVorlage(lauf.EingangsPdf, neu);
        }
        // Set for both paths, the matched template and the new layout. Gelesen assumes Ergebnis is
        // no longer null from here on.
        lauf.Vorlage = lauf.Gelesen.VerwendetesTemplate;
        return null;
    }

    private static VerarbeitungsBericht? BaueBelegAuf(VerarbeitungsLauf lauf)
    {
        var gelesen = lauf.Gelesen;
        var ausnahmen = lauf.Ausnahmen;
        // Corrections are applied in order: field values, then line item values, then line item
        // corrections, then line item changes. Each changed field is logged with its new value.
        foreach (var rolle in BelegKorrekturen.WendeAn(gelesen, ausnahmen.Korrekturen))
            Protokoll.Info("Wert aus dem Prüffenster übernommen: " + FeldName(rolle) + " = '"
                + (gelesen.ExtrahierteWerte.TryGetValue(rolle, out var wert) ? wert.Wert : "(gibt es nicht)") + "'.");
        BelegKorrekturen.WendeAnPositionsWerte(gelesen, ausnahmen.PositionsWerte);
        BelegKorrekturen.WendeAnPositionen(gelesen, ausnahmen.PositionsKorrekturen);
        if (ausnahmen.PositionsAenderungen.Count > 0)
        {
            // Changes that no longer match a line item are logged as orphaned and skipped.
            foreach (var verwaist in PositionsAenderungen.Wende(gelesen, ausnahmen.PositionsAenderungen).Verwaist)
                Protokoll.Warnung("Positions-Änderung nicht angewendet (verwaist): " + verwaist.Text);
        }
        // The customer is looked up separately here, from the file as it stands. A customer
        // auto-created later in ErgaenzeFixwerte is not considered.
        lauf.SteuerWiderspruch = WendeSteuerAusAngabenAn(gelesen.Rechnung,
            KundenStamm.LadeNebenStammdaten(lauf.StammdatenDatei).Finde(gelesen.Rechnung.Kunde.Name, gelesen.Rechnung.KundenNummer),
            lauf.Stammdaten, BelegWeistSteuerAus(gelesen), BelegKorrekturen.LeseBelegSteuer(ausnahmen.Korrekturen).HasValue);
        // The printed tax breakdown is taken over, with manual tax entries from the corrections
        // passed along.
        SteuerAufschluesselung.UebernimmGedruckte(gelesen, BelegKorrekturen.SteuerVonHand(ausnahmen.Korrekturen));
        foreach (var problem in gelesen.ExtraktionsProbleme)
            Protokoll.Warnung("Extraktionsproblem: " + problem);
        foreach (var nachfrage in gelesen.Nachfragen)
            Protokoll.Warnung("Nachfrage: " + nachfrage.Meldung);
        foreach (var vorschlag in gelesen.BedeutungsVorschlaege)
            Protokoll.Info($"Bedeutungs-Vorschlag (noch nicht im Lexikon): " + $"'{vorschlag.Label}' bedeutet vermutlich {vorschlag.Rolle} "
                + $"({vorschlag.Begruendung}) - im Prueffenster unter \"Neue Woerter gelernt\" oder mit "
                + $"'lexikon add \"{vorschlag.Label}\" {vorschlag.Rolle}' uebernehmen.");
        // steuerfreie Rechnung ohne gelesenen Steuerbetrag: keine Nachfrage zum Steuerbetrag
        if (gelesen.Rechnung.Steuerkategorie != Steuerkategorie.Standard && gelesen.Rechnung.SteuerGesamt == 0
            && (!gelesen.ExtrahierteWerte.TryGetValue(RegionRolle.SteuerSumme, out var steuer)
                || RechnungsExtraktor.TryParseDezimal(steuer.Wert, out var betrag) && betrag == 0))
            gelesen.Nachfragen.RemoveAll(n => n.Rolle == RegionRolle.SteuerSumme);
        // Any remaining question halts with both the labels and the reason for each question.
        if (gelesen.Nachfragen.Count > 0)
            return lauf.Halt(HaltGrund.Unsicher(gelesen.Nachfragen.Select(n => n.Bezeichnung), gelesen.Nachfragen.Select(UrsacheJeNachfrage)),
                HaltAngaben.Nachfragen);
        return null;
    }

    private static VerarbeitungsBericht? PruefePflicht(VerarbeitungsLauf lauf)
    {
        var gelesen = lauf.Gelesen;
        var stammdaten = lauf.Stammdaten;
        // Errors stop the run. Hints are only logged further down.
        var validierung = RechnungsValidator.Validiere(gelesen.Rechnung, stammdaten);
        if (!validierung.IstGueltig)
        {
            foreach (var fehler in validierung.Fehler)
                Protokoll.Fehler("Validierung: " + fehler.Meldung + (fehler.QuellVerweis != null ? " [" + fehler.QuellVerweis + "]" : string.Empty));
            // firmenangaben is true when any error message matches a master data error exactly, so
            // the halt can point to the firm settings.
            var firmenFehler = StammdatenValidator.Validate(stammdaten);
            bool firmenangaben = validierung.Fehler.Any(f => firmenFehler.Contains(f.Meldung));
            return lauf.Halt(HaltGrund.PruefungRot(validierung.Fehler.Select(f => f.Meldung), firmenangaben), HaltAngaben.Nachfragen);
        }
        foreach (var hinweis in validierung.Hinweise)
            Protokoll.Warnung("Hinweis: " + hinweis.Meldung);
        // Totals that do not match the line items are checked only after validation passed. Gaps
        // are checked after that.
        var abweichungen = gelesen.Abweichungen();
        if (abweichungen.Count > 0)
        {
            foreach (var abweichung in abweichungen)
                Protokoll.Fehler($"Abweichung: {abweichung}");
            return lauf.Halt(HaltGrund.Summe(abweichungen.Select(f => f.Meldung)), HaltAngaben.Kunde | HaltAngaben.Nachfragen);
        }
        var luecken = gelesen.Luecken();
        if (luecken.Count > 0)
        {
            foreach (var luecke in luecken)
                Protokoll.Fehler("Lücke: " + luecke);
            return lauf.Halt(HaltGrund.Luecken(luecken), HaltAngaben.Kunde | HaltAngaben.Nachfragen);
        }
        return null;
    }

    private static VerarbeitungsBericht? ErgaenzeDaten(VerarbeitungsLauf lauf)
    {
        var ausnahmen = lauf.Ausnahmen;
        var stammdaten = lauf.Stammdaten;
        var rechnung = lauf.Rechnung;
        // A due date is needed only for a real invoice that is not already paid and has none.
        // Source order: the check window entry, then a halt if the firm asks for it, otherwise the
        // invoice date.
        if (rechnung.Belegart == Belegart.Rechnung && rechnung.Zahlungsart != Zahlungsart.BereitsBezahlt && rechnung.FaelligkeitsDatum == default)
        {
            var eingetragen = ausnahmen.Korrekturen.FirstOrDefault(k => k.Feld == FaelligkeitFeld);
            if (eingetragen is not null && RechnungsExtraktor.ParseDatum(eingetragen.Wert) is { } faellig)
                rechnung.FaelligkeitsDatum = faellig;
            else if (stammdaten.FaelligkeitAbfragen)
                return lauf.Halt(HaltGrund.Einfach(HaltArt.Faelligkeit), HaltAngaben.Kunde);
            else
                rechnung.FaelligkeitsDatum = rechnung.Datum;
        }
        // A delivery date is missing only when neither LieferDatum nor LeistungBis is set. The
        // same order applies, with the invoice date as fallback.
        if (rechnung.LieferDatum == default && rechnung.LeistungBis == default)
        {
            var eingetragen = ausnahmen.Korrekturen.FirstOrDefault(k => k.Feld == LeistungsdatumFeld);
            if (eingetragen is not null && RechnungsExtraktor.ParseDatum(eingetragen.Wert) is { } geliefert)
                rechnung.LieferDatum = geliefert;
            else if (stammdaten.LeistungsdatumAbfragen)
                return lauf.Halt(HaltGrund.Einfach(HaltArt.Leistungsdatum), HaltAngaben.Kunde);
            else
            {
                // The flag records that the invoice date was assumed, and ErgaenzeFestwerte halts
                // on it for intra-community supplies.
                rechnung.LieferDatum = rechnung.Datum;
                lauf.LieferdatumAngenommen = true;
            }
        }
        // XRechnung needs firm data that ZUGFeRD does not, and a missing item halts with the firm
        // settings reason.
        if (lauf.Zielformat != ZugferdFormat.ZugferdEn16931)
        {
            var fehler = StammdatenValidator.ValidateXRechnung(stammdaten);
            if (fehler.Count > 0)
            {
                foreach (var f in fehler)
                    Protokoll.Fehler("Stammdaten: " + f);
                return lauf.Halt(HaltGrund.Firmenangaben(fehler), HaltAngaben.Nachfragen);
            }
        }
        return null;
    }

    private static VerarbeitungsBericht? ErgaenzeFestwerte(VerarbeitungsLauf lauf)
    {
        var ausnahmen = lauf.Ausnahmen;
        var stammdaten = lauf.Stammdaten;
        var zielformat = lauf.Zielformat;
        var rechnung = lauf.Rechnung;
        // The year folder is added here. Every later path, including the archive backups in
        // Erstelle, uses the folder with the year.
        if (lauf.Optionen.UnterordnerJeJahr)
            lauf.SchreibOrdner = Path.Combine(lauf.SchreibOrdner, rechnung.Datum.ToString("yyyy", CultureInfo.InvariantCulture));
        // Runs before the halts below, so a customer auto-created here remains even when the run
        // halts afterwards.
        bool mandatVollstaendig = ErgaenzeFixwerte(rechnung, lauf.Optionen.Fixwerte, stammdaten, lauf.StammdatenDatei, zielformat, ausnahmen.Vorschau, out var kunde);
        lauf.Kunde = kunde;
        // The tax conflict found in BaueBelegAuf halts only now, after the customer was resolved.
        if (lauf.SteuerWiderspruch is { } widerspruch)
        {
            Protokoll.Warnung(widerspruch);
            return lauf.Halt(HaltGrund.SteuerAngabe(widerspruch), HaltAngaben.NachfragenZahlungsart);
        }
        // XRechnung without a Leitweg-ID halts. An incomplete mandate is attached to the same
        // reason, so both are asked for at once.
        if (zielformat != ZugferdFormat.ZugferdEn16931 && string.IsNullOrWhiteSpace(rechnung.LeitwegId))
        {
            var leitwegGrund = HaltGrund.LeitwegId(rechnung.Kunde.Name,
                mandatVollstaendig ? null : HaltGrund.Mandat(rechnung.Kunde.Name, string.IsNullOrWhiteSpace(stammdaten.GlaeubigerId)));
            Protokoll.Warnung(leitwegGrund.Text);
            return lauf.Halt(leitwegGrund, HaltAngaben.NachfragenZahlungsart);
        }
        bool xrechnung = zielformat != ZugferdFormat.ZugferdEn16931;
        // The without-mandate exception applies to ZUGFeRD only. For XRechnung it is logged and
        // the run still halts.
        bool ohneMandat = ausnahmen.OhneMandatsdaten && !xrechnung;
        if (!mandatVollstaendig && ausnahmen.OhneMandatsdaten && xrechnung)
            Protokoll.Warnung("„Ohne Mandatsdaten erzeugen“ gilt nicht für XRechnung - Beleg bleibt angehalten.");
        if (!mandatVollstaendig && ohneMandat)
            Protokoll.Warnung("Lastschrift ohne vollständige Mandatsdaten erzeugt (Ausnahme nur für diesen Beleg).");
        if (!mandatVollstaendig && !ohneMandat)
            return lauf.Halt(HaltGrund.Mandat(rechnung.Kunde.Name, string.IsNullOrWhiteSpace(stammdaten.GlaeubigerId)), HaltAngaben.NachfragenZahlungsart);
        // Customer data are completed only after the fixed values, so the master customer's
        // country and email are already on the invoice.
        ErgaenzeKundenangaben(rechnung, kunde, stammdaten, KundeKorrigiert(ausnahmen.Korrekturen));
        HaltArt? fehlt = null;
        // Checked in order, and the first missing item wins. Example: reverse charge without a
        // customer VAT ID halts as KundenUStId even when the address is also missing.
        if (rechnung.Kategorien().Any(k => k is Steuerkategorie.ReverseCharge or Steuerkategorie.InnergemeinschaftlicheLieferung)
            && string.IsNullOrWhiteSpace(rechnung.KundenUStIdNr))
            fehlt = HaltArt.KundenUStId;
        else if (zielformat != ZugferdFormat.ZugferdEn16931
                 && (string.IsNullOrWhiteSpace(rechnung.Kunde.Plz) || string.IsNullOrWhiteSpace(rechnung.Kunde.Ort)))
            fehlt = HaltArt.Anschrift;
        else if (SteuerkategorieRegeln.IstInnergemeinschaftlich(rechnung) && lauf.LieferdatumAngenommen)
            fehlt = HaltArt.EuLieferdatum;
        else if (SteuerkategorieRegeln.IstInnergemeinschaftlich(rechnung) && SteuerkategorieRegeln.Lieferland(rechnung, stammdaten.AbsenderLand) == null)
            fehlt = HaltArt.Lieferland;
        else if (SteuerkategorieRegeln.AusfuhrOhneDrittland(rechnung, stammdaten.AbsenderLand))
            fehlt = HaltArt.AusfuhrLand;
        else if (StammdatenValidator.PruefeVerkaeuferKennung(stammdaten, rechnung) != null)
            fehlt = HaltArt.VerkaeuferKennung;
        if (fehlt is { } art)
        {
            var grund = HaltGrund.Einfach(art);
            Protokoll.Warnung(grund.Text + " (Kunde '" + rechnung.Kunde.Name + "')");
            return lauf.Halt(grund, HaltAngaben.NachfragenZahlungsart);
        }
        return null;
    }

    private static VerarbeitungsBericht? PruefeRegelnUndFreigabe(VerarbeitungsLauf lauf)
    {
        var ausnahmen = lauf.Ausnahmen;
        var vorlage = lauf.Vorlage;
        // The extra PDF is created unless the output is XML only, and it is always part of
        // ZUGFeRD. Its embedded XML is then checked as well.
        bool mitZusatzPdf = lauf.Ausgabeform != AusgabeForm.NurXml
            && (lauf.Zielformat == ZugferdFormat.ZugferdEn16931 || lauf.Ausgabe.ErzeugeZusatzPdf);
        string pruefung = string.Empty;
        IReadOnlyDictionary<ZugferdFormat, byte[]>? geprueftesXml = null;
        // Preview skips the rule check. RegelPruefung then stays empty and GeprueftesXml stays
        // null.
        if (!ausnahmen.Vorschau)
        {
            var regelGrund = RegelGrund(lauf.Rechnung, lauf.Stammdaten, lauf.Zielformat, mitZusatzPdf, out pruefung, out geprueftesXml);
            if (regelGrund is not null)
                return lauf.Halt(regelGrund, HaltAngaben.NachfragenZahlungsart);
        }
        lauf.RegelPruefung = pruefung;
        lauf.GeprueftesXml = geprueftesXml;
        // Preview counts as released, so it can create without the check window.
        bool freigegeben = ausnahmen.ImPrueffensterFreigegeben || ausnahmen.Vorschau;
        // A layout created in this run always halts, even in preview or when released, and offers
        // a copy without learning flags as a proposal. An unconfirmed existing layout halts only
        // until it is released.
        if (vorlage is not null && (lauf.NeueVorlage is not null || !freigegeben && vorlage.Unbestaetigt))
            return lauf.Halt(HaltGrund.AusVorlage(vorlage), HaltAngaben.NachfragenZahlungsart,
                lauf.NeueVorlage is null ? null : OhneLernphase(lauf.NeueVorlage));
        // Everything checked but not released: the document waits with the ready reason.
        if (!freigegeben)
            return lauf.Halt(HaltGrund.Einfach(HaltArt.Bereit), HaltAngaben.NachfragenZahlungsart);
        // The licence is checked last and outside preview only, so a preview never depends on it.
        if (!ausnahmen.Vorschau)
        {
            string? lizenz = LizenzGrund(lauf.Umgebung, lauf.Stammdaten, lauf.StammdatenDatei);
            if (lizenz is not null)
            {
                Protokoll.Warnung("Lizenz: keine E-Rechnung erstellt - " + lizenz);
                return lauf.Halt(HaltGrund.Lizenz(lizenz), HaltAngaben.NachfragenZahlungsart);
            }
        }
        return null;
    }

    public static string LernphaseGrund(ElreTro.Extraction.RechnungTemplate vorlage) => HaltGrund.AusVorlage(vorlage).Text;

    /// <summary>
    /// Nach der Erstellung den Lernphase-Zähler der Vorlage herunterzählen und die Vorlage mit dem
    /// Beleg verfeinern. Im Dienst und in der Vorschau geschieht nichts; ändert sich die Vorlage
    /// zwischendurch, wird einmal neu gelesen.
    /// </summary>
    private static void BestaetigeLernphase(ElreTro.Extraction.SqliteTemplateStore store,
        ElreTro.Extraction.RechnungTemplate? vorlage, BelegAusnahmen ausnahmen,
        string? belegPdf = null)
    {
        // Nothing is done for the service or preview, or when the layout is confirmed and its
        // count has already reached 0.
        if (vorlage is null || ausnahmen.ImDienst || ausnahmen.Vorschau || (!vorlage.Unbestaetigt && vorlage.KontrolleNoch <= 0)) return;
        // At most two attempts. The first save conflict rereads the template, and the second one
        // only warns.
        for (var versuch = 1; ; versuch++)
        {
            // Reloaded on each attempt, so changes made by another workstation are kept.
            var aktuelle = store.Lade(vorlage.Name);
            if (aktuelle is null) return;                                       // die Vorlage ist weg
            // A template from a newer version cannot be saved here, and the method returns.
            if (aktuelle.NurLesbar)
            {
                Protokoll.Warnung($"Vorlage '{aktuelle.Name}' nicht bestätigt: Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.");
                return;
            }
            aktuelle.Unbestaetigt = false;
            // The count never drops below 0. Example: a count of 1 becomes 0, and the save text
            // reads "Lernphase abgeschlossen".
            aktuelle.KontrolleNoch = Math.Max(0, aktuelle.KontrolleNoch - 1);
            string? reifung = null;
            // Refinement with the document is optional. Its failure only skips the refinement, and
            // the confirmation is still saved.
            if (!string.IsNullOrEmpty(belegPdf))
            {
                try { reifung = VorlagenReife.NimmAuf(aktuelle, belegPdf); }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
                {
                    Protokoll.Warnung($"Vorlage '{aktuelle.Name}': Verfeinerung übersprungen ({ex.Message}).");
                }
            }
            try
            {
                // The true argument marks this save as the one that may raise
                // VorlageGeaendertException when the template changed in the meantime.
                store.Speichere(aktuelle, (aktuelle.KontrolleNoch == 0 ? "Lernphase abgeschlossen" : $"Im Prüffenster bestätigt (noch {aktuelle.KontrolleNoch} zur Kontrolle)")
                                          + (reifung is null ? string.Empty : " - " + reifung), true);
            }
            catch (VorlageGeaendertException) when (versuch == 1)
            {
                // The loop restarts with a fresh load, so the count and the refinement are applied
                // again to the newer template.
                continue;                                           // einmal noch aus der Datei lesen
            }
            catch (VorlageGeaendertException ex)
            {
                Protokoll.Warnung($"Vorlage '{aktuelle.Name}' nicht bestätigt: {ex.Message}");
                return;
            }
            if (reifung is not null) Protokoll.Info($"Vorlage '{aktuelle.Name}': {reifung}.");
            Protokoll.Info($"Vorlage '{aktuelle.Name}' bestätigt" + (aktuelle.KontrolleNoch == 0 ? " – Lernphase abgeschlossen." : $", noch {aktuelle.KontrolleNoch} Beleg(e) zur Kontrolle."));
            return;
        }
    }

    /// <summary>
    /// Wartet ein Beleg aus einem anderen Grund und ist sein Layout noch in der Lernphase,
    /// kommt der Lernphase-Hinweis zum Haltgrund dazu.
    /// </summary>
    private VerarbeitungsBericht MitNeuerVorlage(VerarbeitungsBericht bericht, string dbPfad)
    {
        // Skipped unless the report waits, names a template and has a halt other than NeuesLayout,
        // and the database exists.
        var halt = bericht.Halt;
        if (!bericht.WartetAufPruefung || string.IsNullOrEmpty(bericht.VerwendetesTemplate)
            || halt is null || halt.Art == HaltArt.NeuesLayout
            || !System.IO.File.Exists(dbPfad)) return bericht;
        // A new store, because the run's store was disposed when VerarbeiteIntern returned.
        using var store = _storeFabrik(dbPfad);
        var vorlage = store.Lade(bericht.VerwendetesTemplate);
        if (vorlage is not { Unbestaetigt: true }) return bericht;
        // The layout reason becomes the main halt, and the original halt is passed to
        // MitAusserdem. The report is changed in place.
        bericht.Halt = HaltGrund.AusVorlage(vorlage).MitAusserdem(halt);
        return bericht;
    }

    /// <summary>
    /// „Ist unser Beleg“ ausdrücklich gemeldet: das Layout wird künftig ohne Absender-Prüfung gelesen.
    /// </summary>
    private static void MerkeEigenenBeleg(ElreTro.Extraction.SqliteTemplateStore store, ElreTro.Extraction.RechnungTemplate? vorlage, BelegAusnahmen ausnahmen)
    {
        // Only with the document confirmed as their own, and never in preview.
        if (vorlage is null || !ausnahmen.OhneAbsenderMerkmale || ausnahmen.Vorschau) return;
        // A null result means saved or nothing to change, and the info line is logged in both
        // cases.
        if (SetzeAbsenderPruefung(store, vorlage.Name, false, "Ist unser Beleg: Absender wird für dieses Layout nicht mehr geprüft") is null)
            Protokoll.Info("Layout '" + vorlage.Name + "': Absender wird nicht mehr geprüft („Ist unser Beleg“ für das Layout).");
    }

    /// <summary>
    /// Absender eines Layouts prüfen oder nicht. <paramref name="pruefen"/> = die Kennung mit
    /// den Stammdaten gegenprüfen. Gibt einen Fehlertext zurück, sonst null.
    /// </summary>
    public static string? SetzeAbsenderPruefung(ElreTro.Extraction.SqliteTemplateStore store, string name, bool pruefen, string beschreibung)
    {
        var vorlage = store.Lade(name);
        if (vorlage is null) return "Layout „" + name + "“ gibt es nicht mehr.";
        if (vorlage.NurLesbar)
            return "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
        // The sender check counts as off when the template allows foreign identifiers or lists
        // Absendermerkmale as switched off.
        bool abgeschaltet = vorlage.AbgeschalteteMerkmale.Contains("Absendermerkmale");
        // Nothing to change: both settings already match the request. Example: pruefen true with
        // foreign identifiers not allowed and the feature not switched off.
        if (vorlage.FremdeKennungenErlaubt != pruefen && abgeschaltet != pruefen) return null;   // nichts zu ändern
        // ohne gespeicherte Fassung zuerst den bisherigen Stand festhalten
        if (store.LadeVersionen(vorlage.Name).Count == 0)
            store.Speichere(vorlage, "", false);
        // Both settings are changed together, so PrueftAbsender gives the requested answer
        // afterwards.
        vorlage.FremdeKennungenErlaubt = !pruefen;
        if (pruefen)
            vorlage.AbgeschalteteMerkmale.RemoveAll(m => m == "Absendermerkmale");
        else if (!abgeschaltet) vorlage.AbgeschalteteMerkmale.Add("Absendermerkmale");
        // The false argument saves without the conflict check that BestaetigeLernphase uses. A
        // false result means the template came from a newer version.
        bool gespeichert = store.Speichere(vorlage, beschreibung, false);
        return gespeichert ? null : "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich neuere Layouts hier nur lesen.";
    }

    /// <summary>Prüft dieses Layout den Absender?</summary>
    public static bool PrueftAbsender(ElreTro.Extraction.RechnungTemplate vorlage)
        => !vorlage.FremdeKennungenErlaubt && !vorlage.AbgeschalteteMerkmale.Contains("Absendermerkmale");

    /// <summary>
    /// Kopie der Vorlage ohne Lernphase-Vermerk – als Anlern-Vorschlag, ohne das Original zu ändern.
    /// </summary>
    private static ElreTro.Extraction.RechnungTemplate OhneLernphase(ElreTro.Extraction.RechnungTemplate vorlage)
    {
        // A JSON round trip gives a separate copy of the public properties, so clearing the
        // learning flags does not touch the stored new layout.
        var kopie = JsonSerializer.Deserialize<ElreTro.Extraction.RechnungTemplate>(JsonSerializer.Serialize(vorlage))!;
        kopie.KontrolleNoch = 0;
        kopie.Unbestaetigt = false;
        return kopie;
    }

    /// <summary>
    /// Vorlage aus einer im Prüffenster gezeichneten Tabelle.
    /// </summary>
    private static ElreTro.Extraction.RechnungTemplate? VorlageAusTabellenRahmen(
        ElreTro.Extraction.BelegVerarbeiter verarbeiter, string eingangsPdf, BelegAusnahmen ausnahmen)
    {
        // The last step of the new layout sources. Without a table correction, or with JSON that
        // AusJson cannot read, it returns null.
        var json = ausnahmen.Korrekturen.FirstOrDefault(k => k.Feld == TabelleFeld)?.Wert;
        ElreTro.Extraction.TabellenRahmen? rahmen;
        if (json is null || (rahmen = ElreTro.Extraction.TabellenRahmen.AusJson(json)) is null) return null;
        ElreTro.Extraction.RechnungTemplate? vorlage;
        // SchlageVorMitTabelle explains its refusal through grund, which is logged.
        if ((vorlage = verarbeiter.SchlageVorMitTabelle(eingangsPdf, rahmen, out string grund, "Standardlayout")) is null)
        {
            Protokoll.Warnung($"Tabelle aus dem Prüffenster ergibt kein Layout ({Path.GetFileName(eingangsPdf)}): {grund}");
            return null;
        }
        // Herkunft ends up in the save description and the log of LegeNeuesLayoutAn.
        vorlage.Herkunft = TabelleHerkunft;
        return vorlage;
    }

    /// <summary>
    /// Ein Name, den der Store noch nicht kennt: die Basis, sonst mit angehängter Zahl ab 2.
    /// </summary>
    public static string FreierVorlagenName(ElreTro.Extraction.SqliteTemplateStore store, string basis)
    {
        // Names are compared ignoring case, so "layout a" counts as taken when "Layout A" exists.
        var belegt = store.LadeAlle().Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!belegt.Contains(basis)) return basis;
        // Example: "Layout A" and "Layout A 2" taken gives "Layout A 3". The loop ends because the
        // set is finite.
        for (var i = 2; ; i++)
            if (!belegt.Contains($"{basis} {i}")) return $"{basis} {i}";
    }

    /// <summary>
    /// Vorlage einer ANDEREN Firma anwenden: die erste bestätigte Vorlage eines anderen Profils,
    /// die den Beleg liest, wird als Kopie übernommen. Kein Treffer → kein Vorschlag.
    /// </summary>
    private ElreTro.Extraction.RechnungTemplate? VorlageAndererFirma(string eingangsPdf, string? profilName, ElreTro.Core.Stammdaten stammdaten, bool positionLangtext, BelegAusnahmen ausnahmen)
    {
        // Needs this profile's name, so it can be skipped among the profile folders.
        if (string.IsNullOrWhiteSpace(profilName) || !Directory.Exists(_umgebung.ProfileBasis())) return null;
        foreach (var ordner in Directory.GetDirectories(_umgebung.ProfileBasis()))
        {
            string name = Path.GetFileName(ordner);
            string db = _umgebung.TemplateDbFuer(name);
            // This profile and profiles without a template database are skipped.
            if (string.Equals(name, profilName, StringComparison.OrdinalIgnoreCase) || !File.Exists(db)) continue;
            try
            {
                using var anderer = _storeFabrik(db);
                // The document title check is off and the sender is this profile's own. The sender
                // check follows this document's exceptions.
                var verarbeiter = new ElreTro.Extraction.BelegVerarbeiter(anderer, null, positionLangtext,
                    ElreTro.Extraction.Absender.AusStammdaten(stammdaten), ElreTro.Extraction.LabelLexikon.AusStore(anderer))
                    { PruefeBelegtitel = false, PruefeAbsenderMerkmale = !ausnahmen.OhneAbsenderMerkmale };
                var treffer = verarbeiter.Verarbeite(eingangsPdf, "Standardlayout").Item1?.VerwendetesTemplate;
                // Only the first confirmed template that reads the document is used. Unconfirmed
                // ones are skipped.
                if (treffer is null || treffer.Unbestaetigt) continue;    // Lernphase der anderen Firma nicht auf diese ausweiten
                // Kopie – das Original gehört der anderen Firma
                var lernt = JsonSerializer.Deserialize<ElreTro.Extraction.RechnungTemplate>(JsonSerializer.Serialize(treffer))!;
                lernt.Herkunft = "von Firma " + name + " übernommen";
                lernt.KontrolleNoch = 0;
                // Store errors from one profile only warn, and the loop goes on to the next
                // profile.
                return lernt;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
            {
                Protokoll.Warnung($"Vorlagen der Firma {name} nicht lesbar: {ex.Message}");
            }
        }
        return null;
    }

    public static string Belegname(ElreTro.Core.Invoice rechnung)
    {
        // The prefix comes from the document type, and for plain invoices from the invoice kind.
        // Example: a credit note with number 17 gives "GS-17", and a partial invoice gives
        // "AR-17".
        string praefix = rechnung.BelegartFuerERechnung switch
        {
            ElreTro.Core.Belegart.Gutschrift => "GS",
            ElreTro.Core.Belegart.Rechnungskorrektur => "RK",
            _ => rechnung.Rechnungsart switch
            {
                ElreTro.Core.Rechnungsart.Abschlagsrechnung
                    or ElreTro.Core.Rechnungsart.Teilrechnung
                    or ElreTro.Core.Rechnungsart.Anzahlungsrechnung => "AR",
                ElreTro.Core.Rechnungsart.Teilschlussrechnung => "TSR",
                ElreTro.Core.Rechnungsart.Schlussrechnung => "SR",
                _ => "RE"
            }
        };
        // A number that already starts with the prefix and a hyphen, in any case, stays as it is.
        // Example: "re-4711" is not doubled.
        return rechnung.Nummer.StartsWith(praefix + "-", StringComparison.OrdinalIgnoreCase) ? rechnung.Nummer : praefix + "-" + rechnung.Nummer;
    }

    /// <summary>
    /// Mail-Fenster mit der E-Rechnung öffnen – senden tut der Bediener.
    /// </summary>
    private VerarbeitungsBericht SchließeMitMail(VerarbeitungsBericht bericht, ElreTro.Core.AusgabeOptionen ausgabe,
        ElreTro.Core.Invoice rechnung, string? profilName, string eRechnung)
    {
        // Mail off, or no e-invoice file: the report is returned unchanged.
        if (!ausgabe.MailAktiv || string.IsNullOrWhiteSpace(eRechnung)) return bericht;
        var anhaenge = new[] { eRechnung };
        string betreff = MailTexte.ErzeugeBetreff(ausgabe.MailBetreffMuster, rechnung, profilName, anhaenge.Select(d => Path.GetFileName(d) ?? string.Empty));
        try
        {
            // Inside the try: a mail path that is not available on this system is a mail error,
            // not a failed run, since the e-invoice is already written.
            var versender = _mailVersender ?? ErzeugeMailVersender(ausgabe);
            // The customer's email wins. The configured recipient is used only when the invoice
            // has none.
            string empfaenger = string.IsNullOrWhiteSpace(rechnung.KundenEmail) ? ausgabe.MailEmpfaenger : rechnung.KundenEmail;
            bool ueberOutlook = ausgabe.MailUeberOutlook;
            // HTML and the sender and template values apply only on the MailUeberOutlook path. The
            // MAPI path gets plain text.
            bool mitHtml = ueberOutlook && ausgabe.MailHtml;
            versender.OeffneMail(new MailEntwurf(betreff, empfaenger, anhaenge,
                MailTexte.ErzeugeText(ausgabe.MailText, rechnung, profilName, mitHtml), mitHtml,
                ueberOutlook ? ausgabe.MailAbsender : string.Empty, ausgabe.MailOutlookSignatur)
            {
                Vorlage = ueberOutlook ? ausgabe.MailOutlookVorlage.Trim() : string.Empty,   // nur auf dem Outlook-Weg
                Werte = Platzhalter.Werte(rechnung, profilName, anhaenge.Select(d => Path.GetFileName(d) ?? string.Empty))
            });
            // MailBetreff is set only after the window opened, and LegeInsBelegarchiv reads it as
            // the mail-prepared flag.
            bericht.MailBetreff = betreff;
        }
        catch (Exception ex)
        {
            Protokoll.Fehler($"Mail-Übergabe fehlgeschlagen ({ex.GetType().Name}: {ex.Message}) – " +
                             "Dateien liegen dennoch im Rechnungsordner.");
            // Any exception only sets MailFehler. The report stays successful because the files
            // are already in place.
            bericht.MailFehler = "Das Mail-Fenster ließ sich nicht öffnen (" + ex.Message + ").";
        }
        return bericht;
    }

    private static StandardMailVersender ErzeugeMailVersender(ElreTro.Core.AusgabeOptionen ausgabe)
    {
        // Thrown inside the caller's try, so it ends up as a mail error in the report.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(
                "Mail-Übergabe ist nur unter Windows verfügbar (MAPI/Outlook). Bitte das Mail-Fenster am Drucker deaktivieren.");
        return new StandardMailVersender(ausgabe.MailUeberOutlook);
    }

    /// <summary>
    /// Fertige Erstellung ins Belegarchiv legen. Ohne Archivordner, im Vorschau-Lauf oder ohne
    /// Erstellung nichts zu tun.
    /// </summary>
    private VerarbeitungsBericht LegeInsBelegarchiv(VerarbeitungsBericht bericht, string? archivZiel, VerarbeitungsOptionen optionen, BelegAusnahmen ausnahmen, ElreTro.Core.Stammdaten stammdaten, ElreTro.Core.Invoice rechnung, string eingangsPdf, ElreTro.Core.ZugferdFormat zielformat, string eRechnung, string? ansichtPdf)
    {
        // Skipped for failed runs, preview, a missing profile or archive folder, or an e-invoice
        // file that is not on disk.
        if (!bericht.Erfolgreich || ausnahmen.Vorschau || string.IsNullOrWhiteSpace(optionen.ProfilName) || string.IsNullOrWhiteSpace(archivZiel) || !File.Exists(eRechnung))
            return bericht;
        // Up to three sources: the e-invoice, the view PDF when it exists, and the original print
        // when the master data ask for it.
        var quellen = new List<ArchivQuelle> { new("E-Rechnung", eRechnung, null) };
        // die Ansicht als zweite Quelle
        if (ansichtPdf is not null && File.Exists(ansichtPdf))
            quellen.Add(new ArchivQuelle("Ansicht", ansichtPdf, null));
        if (stammdaten.BelegarchivMitOriginaldruck && File.Exists(eingangsPdf))
            quellen.Add(new ArchivQuelle("Originaldruck", eingangsPdf, null));
        // MailVorbereitet follows MailBetreff, which SchließeMitMail set only after a successful
        // hand-over.
        var eintrag = new ArchivEintrag
        {
            Art = ArchivArt.Erstellt, Zeit = DateTimeOffset.Now, Belegart = rechnung.Belegart.ToString(), Beleg = bericht.Belegname,
            Nummer = rechnung.Nummer, Belegdatum = rechnung.Datum, Kunde = rechnung.Kunde.Name, Brutto = rechnung.BruttoGesamt,
            Zielformat = zielformat.ToString(), Pruefung = bericht.Pruefung, Benutzer = Arbeitsplatz.Benutzer(), Drucker = optionen.DruckerName ?? string.Empty,
            MailVorbereitet = !string.IsNullOrEmpty(bericht.MailBetreff)
        };
        // The archive status and version go into the report. The version is 0 when there is no
        // entry.
        var ergebnis = Belegarchiv.FuerArchivordner(_umgebung, optionen.ProfilName, archivZiel).Archiviere(new ArchivAuftrag(eintrag, quellen));
        bericht.Belegarchiv = ergebnis.Status;
        bericht.BelegarchivVersion = ergebnis.Eintrag?.Version ?? 0;
        return bericht;
    }

    /// <summary>
    /// Arbeitsordner der Erstellung: Dateien entstehen hier und werden erst mit <see cref="Lege"/>
    /// an ihr Ziel kopiert. Ohne Ablage stellt <see cref="Dispose"/> den vorigen Stand wieder her.
    /// </summary>
    private sealed class ErstellAblage : IDisposable
    {
        /// <summary>
        /// Set once every target of Lege has been copied. Dispose uses it to choose between keeping
        /// and rolling back.
        /// </summary>
        private bool _erstellt;
        /// <summary>
        /// One GUID folder per instance, so parallel runs never share work files.
        /// </summary>
        private readonly string _ordner = Path.Combine(Path.GetTempPath(), "brarito-zugferd-erstellen", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Each placed target, with the path of the copy made before it was overwritten, or null
        /// when no file existed.
        /// </summary>
        private readonly List<(string Ziel, string? Vorher)> _abgelegt = new();

        /// <summary>
        /// Filled by Erstelle when the archive is the write folder. Restored in Dispose when
        /// creation did not finish.
        /// </summary>
        public Dictionary<string, string> Sicherungen { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        public ErstellAblage()
        {
            Directory.CreateDirectory(_ordner);
        }

        /// <summary>
        /// Maps by file name only, so every target's work copy lies flat in the one folder.
        /// </summary>
        public string Arbeit(string ziel) => Path.Combine(_ordner, Path.GetFileName(ziel));

        /// <summary>
        /// Copies each work file to its target, saving any existing target first. If a copy fails
        /// part way, _erstellt stays false, and Dispose restores the targets placed so far.
        /// </summary>
        public void Lege(IEnumerable<string> ziele, IEnumerable<string>? veraltet = null)
        {
            foreach (var ziel in ziele)
            {
                string? vorher = null;
                if (File.Exists(ziel))
                {
                    // The running index keeps two saved files with the same name apart.
                    vorher = Path.Combine(_ordner, "vorher", _abgelegt.Count.ToString(CultureInfo.InvariantCulture) + "-" + Path.GetFileName(ziel));
                    Directory.CreateDirectory(Path.GetDirectoryName(vorher)!);
                    File.Copy(ziel, vorher);
                }
                DateiSicher.Kopiere(Arbeit(ziel), ziel);
                _abgelegt.Add((ziel, vorher));
            }
            _erstellt = true;
            // Stale files are deleted only after all targets are placed. A file that cannot be
            // removed only gives a warning.
            foreach (var datei in veraltet ?? Array.Empty<string>())
            {
                try
                {
                    if (File.Exists(datei)) File.Delete(datei);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Protokoll.Warnung($"Veraltete Datei '{Path.GetFileName(datei)}' ließ sich nicht entfernen ({ex.Message}).");
                }
            }
        }

        public void Dispose()
        {
            // Not created: targets that existed before get their saved copy back, and new ones are
            // deleted. The archive backups are then restored.
            if (!_erstellt)
            {
                foreach (var (ziel, vorher) in _abgelegt)
                {
                    try
                    {
                        if (vorher != null) DateiSicher.Kopiere(vorher, ziel);
                        else File.Delete(ziel);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Protokoll.Warnung($"Nicht erstellt, aber '{Path.GetFileName(ziel)}' ließ sich nicht zurückstellen ({ex.Message}).");
                    }
                }
                StelleSicherungenWiederHer(Sicherungen);
            }
            try
            {
                // The work folder is removed in every case. Failure to remove it is ignored.
                Directory.Delete(_ordner, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // der Arbeitsordner bleibt liegen
            }
        }
    }

    /// <summary>Zustand eines Verarbeitungslaufs über alle Schritte hinweg.</summary>
    private sealed class VerarbeitungsLauf
    {
        /// <summary>
        /// Built once per run in VerarbeiteIntern. The steps read its fixed inputs and fill its
        /// settable fields in chain order.
        /// </summary>
        public VerarbeitungsLauf(Arbeitsumgebung umgebung, string eingangsPdf, string stammdatenDatei, string ausgabeordner, string dbPfad,
            VerarbeitungsOptionen optionen, BelegAusnahmen ausnahmen, ElreTro.Core.Stammdaten stammdaten)
        {
            Umgebung = umgebung;
            EingangsPdf = eingangsPdf;
            StammdatenDatei = stammdatenDatei;
            DbPfad = dbPfad;
            Optionen = optionen;
            Ausnahmen = ausnahmen;
            Stammdaten = stammdaten;
            // A blank output folder counts as none, so the archive folder or the temp folder is
            // used instead.
            Ausgabeordner = string.IsNullOrWhiteSpace(ausgabeordner) ? null : ausgabeordner;
            ArchivZiel = string.IsNullOrWhiteSpace(optionen.ArchivZiel) ? null : optionen.ArchivZiel;
            // Output folder first, then archive, then a shared temp folder. ErgaenzeFestwerte may
            // add a year subfolder later.
            SchreibOrdner = Ausgabeordner ?? ArchivZiel ?? Path.Combine(Path.GetTempPath(), "brarito-zugferd-drucke");
        }

        public Arbeitsumgebung Umgebung { get; }
        public string EingangsPdf { get; }
        public string StammdatenDatei { get; }
        public string DbPfad { get; }
        public VerarbeitungsOptionen Optionen { get; }
        public ZugferdFormat Zielformat => Optionen.Zielformat;
        public AusgabeOptionen Ausgabe => Optionen.Ausgabe;
        public string? ProfilName => Optionen.ProfilName;
        public AusgabeForm Ausgabeform => Optionen.Ausgabeform;
        public BelegAusnahmen Ausnahmen { get; }
        /// <summary>
        /// Reads the original options, not the merged exceptions, so only an explicit request
        /// counts, not one derived from a check window correction.
        /// </summary>
        public bool MerkenAusdruecklich => Optionen.Ausnahmen.AbsenderFuerLayoutMerken;
        public ElreTro.Core.Stammdaten Stammdaten { get; }
        public string? Ausgabeordner { get; }
        public string? ArchivZiel { get; }
        public string SchreibOrdner { get; set; }

        /// <summary>
        /// Set right after construction in VerarbeiteIntern, and so never null during the steps.
        /// </summary>
        public SqliteTemplateStore Store { get; set; } = null!;
        public BelegVerarbeiter Verarbeiter { get; set; } = null!;
        public VerarbeitungsErgebnis? Ergebnis { get; set; }
        /// <summary>
        /// Valid only after LegeNeuesLayoutAn. Before that, PruefeAbsender and LiesBeleg use
        /// Ergebnis, which may be null.
        /// </summary>
        public VerarbeitungsErgebnis Gelesen => Ergebnis!;
        public Invoice Rechnung => Gelesen.Rechnung;
        public string? SteuerWiderspruch { get; set; }
        public RechnungTemplate? Vorschlag { get; set; }
        public RechnungTemplate? NeueVorlage { get; set; }
        public RechnungTemplate? Vorlage { get; set; }
        public bool LieferdatumAngenommen { get; set; }
        public ElreTro.Core.Kunde? Kunde { get; set; }
        public IReadOnlyDictionary<ZugferdFormat, byte[]>? GeprueftesXml { get; set; }
        /// <summary>
        /// Set in Erstelle only. Steps before it must not touch the ablage.
        /// </summary>
        public ErstellAblage Ablage { get; set; } = null!;

        /// <summary>
        /// Check text from RegelGrund, empty in preview. It goes into the log entry and the archive
        /// entry.
        /// </summary>
        public string RegelPruefung { get; set; } = string.Empty;
        public string Belegname { get; set; } = string.Empty;
        public string DateiBasis { get; set; } = string.Empty;
        public string XmlPfad { get; set; } = string.Empty;
        public string PdfName { get; set; } = string.Empty;
        public string ZielPdf { get; set; } = string.Empty;
        public string PdfXmlPfad { get; set; } = string.Empty;
        /// <summary>
        /// Target paths in order of creation. Entry 0 is always the XML written by
        /// SchreibeXmlInArbeit.
        /// </summary>
        public List<string> ErzeugteDateien { get; } = new();
        public string ArchivDatei { get; set; } = string.Empty;
        public int ArchivVersion { get; set; }
        /// <summary>
        /// Collected by Nachgang and handed to the report as warnings.
        /// </summary>
        public List<string> NachgangWarnungen { get; } = new();

        /// <summary>
        /// Bericht für einen Beleg, der auf das Prüffenster wartet; <paramref name="angaben"/> legt fest,
        /// welche gelesenen Angaben mitgehen.
        /// </summary>
        public VerarbeitungsBericht Halt(HaltGrund grund, HaltAngaben angaben = HaltAngaben.Keine, RechnungTemplate? anlernVorschlag = null)
        {
            // A halt may come before any result exists, for example no text or a foreign layout,
            // so every read value is null-safe here.
            var rechnung = Ergebnis?.Rechnung;
            // Open questions are passed on only when requested and a result exists.
            IReadOnlyList<KonfidenzNachfrage> nachfragen = (angaben & HaltAngaben.Nachfragen) == 0 || Ergebnis is null
                ? Array.Empty<KonfidenzNachfrage>()
                : Ergebnis.Nachfragen;
            // KundeName and Zahlungsart are filled only for the chosen flags. MitErkanntem then
            // overrides them when an invoice number was read.
            var bericht = new VerarbeitungsBericht
            {
                Erfolgreich = false,
                WartetAufPruefung = true,
                Halt = grund,
                VerwendetesTemplate = Ergebnis?.VerwendetesTemplate?.Name,
                MatchAehnlichkeit = Ergebnis?.MatchAehnlichkeit ?? 0d,
                AnlernVorschlag = anlernVorschlag,
                Nachfragen = nachfragen,
                KundeName = (angaben & HaltAngaben.Kunde) == 0 ? string.Empty : rechnung?.Kunde.Name ?? string.Empty,
                Zahlungsart = (angaben & HaltAngaben.Zahlungsart) != 0 && rechnung is not null ? rechnung.Zahlungsart : default
            };
            return MitErkanntem(bericht, rechnung);
        }
    }

    /// <summary>
    /// Combinable choices of read values for Halt. Example: Kunde | Nachfragen is 3, and
    /// NachfragenZahlungsart is 6.
    /// </summary>
    [Flags]
    private enum HaltAngaben
    {
        Keine = 0,
        Kunde = 1,
        Nachfragen = 2,
        Zahlungsart = 4,
        NachfragenZahlungsart = Nachfragen | Zahlungsart
    }
}
