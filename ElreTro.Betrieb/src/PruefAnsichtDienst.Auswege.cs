/*
 * Builds what the review view needs for a held document. Aktionen picks a branch by the halt's
 * kind and assembles the offered actions from ZuordnenAngebot, HauptAngebot, EigenerBelegAngebote
 * and AuswegeNurDieserBeleg. XmlVorschau runs the full processing into a throwaway folder with the
 * stored corrections and returns the XML text, and PruefregelText turns that text into validator
 * lines. PraegnantePosition looks for the line item that explains a reported difference.
 * SetzePositionsAktion stores a line-item change in the correction store keyed by the PDF path,
 * then counts repeats per layout to suggest a layout rule.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

// ReSharper disable once CheckNamespace
namespace ElreTro.Betrieb;

/// <summary>
/// Was die Prüfansicht („Zu prüfen“) am Datenbestand braucht: die Auswege zu einem Halt,
/// die XML-Vorschau eines wartenden Belegs, die Prüfregeln der erzeugten XML und die
/// Korrekturen an einzelnen Positionen.
/// </summary>
public sealed partial class PruefAnsichtDienst :
    IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle,
    ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    // ==== Beleg zuordnen: ein Button, nach dem was der Beleg zu bieten hat ====

    /// <summary>
    /// Das Zuordnen-Angebot zu einem Halt: <c>null</c>, wenn der Halt nicht „Beleg-Layout
    /// nicht aktiv“ ist oder kein Layout nennt. Der Text unterscheidet Beleg ohne Kennung
    /// (das Layout gilt danach für jeden Absender) von Beleg mit einer Kennung
    /// („gleicher Lieferant“).
    /// </summary>
    private static AktionsAngebot? ZuordnenAngebot(
        ElreTro.Pipeline.HaltGrund? halt,
        ElreTro.Pipeline.ProfilBetrieb? betrieb,
        bool mitKennung)
    {
// Only a halt of kind Lieferant that names a non-empty layout gets an offer; every other halt
// falls through to the null at the end.
if (halt is not null && halt.Art == ElreTro.Pipeline.HaltArt.Lieferant
            && halt.Layout is { Length: > 0 })
        {
            var layout = halt.Layout;
            string? lieferant = null;
            // The template database is opened only when its file exists, so a missing file just
            // leaves the supplier hint empty. The store is disposed right after the single Lade
            // call.
            if (betrieb is not null && System.IO.File.Exists(betrieb.TemplateDbDatei))
                using (var speicher = betrieb.OeffneVorlagen())
                    lieferant = speicher.Lade(layout)?.LieferantenHinweis;
            // A hint X gives the suffix " (Lieferant mit X)". A null or whitespace-only hint gives
            // an empty suffix, so the text reads "gehört zu einem Lieferanten;".
            var mitLieferant = string.IsNullOrWhiteSpace(lieferant)
                ? string.Empty
                : $" (Lieferant mit {lieferant})";
            // Aktionen passes false from the branch for halts without own identifier and true from
            // the branch for foreign identifiers. Both offers carry the same action
            // ZuLayoutZuordnen; only the wording and the short button label differ.
            if (!mitKennung)
                // ohne Kennung auf dem Beleg liest das Layout danach die Belege aller
                // Absender – das muss der Nutzer sehen.
                return new AktionsAngebot(
                    BelegAktion.ZuLayoutZuordnen,
                    $"Ist unser Beleg – zu „{layout}“ zuordnen (Bindung lösen)",
                    $"{LayoutFuerJedenAbsender} Das Layout „{layout}“ gehört bisher zu einem Lieferanten{mitLieferant}; auf diesem Beleg steht "
                    + "keine Kennung. Danach liest es jeden Beleg mit diesem Aufbau, auch von anderen Absendern. "
                    + "Nur wählen, wenn das gewollt ist. "
                    + "Der Beleg wird damit neu gelesen und wartet zum Erstellen. "
                    + "Zurücknehmbar unter „Änderungen“ oder Layouts → Versionen.",
                    $"Zu „{layout}“ zuordnen (Bindung lösen)");

            // der Beleg trägt eine Kennung, die einem anderen Layout zugewiesen ist
            return new AktionsAngebot(
                BelegAktion.ZuLayoutZuordnen,
                $"Ist doch unser Beleg – zu „{layout}“ zuordnen",
                $"Das Layout „{layout}“ gehört zu einem Lieferanten{mitLieferant}. Nur wählen, wenn dieser Beleg vom selben Lieferanten "
                + "ist und nur eine Kennung neu ist (z. B. neue Bankverbindung): "
                + "Die Kennungen dieses Belegs gehören danach auch zu dem Layout; der Beleg wird damit "
                + "neu gelesen und wartet zum Erstellen. "
                + "Zurücknehmbar unter „Änderungen“ oder Layouts → Versionen.",
                $"Zu „{layout}“ zuordnen (gleicher Lieferant)");
        }

        // Null tells the callers to add no offer.
        return null;
    }

    /// <summary>
    /// Die Auswege zu einem Halt, je nach seiner Art (kein Text im PDF, Beleg einer
    /// anderen Firma, nur fremde oder keine eigene Kennung, Nullposition, unbekanntes
    /// Layout …).
    /// </summary>
    private List<AktionsAngebot> Aktionen(
        ElreTro.Pipeline.HaltGrund halt,
        ElreTro.Pipeline.ProfilBetrieb? betrieb,
        bool layoutBekannt = true)
    {
// Layout editing mode outranks every halt kind. It is checked first, so only the "Fertig" offer is
// returned and no later branch adds anything.
if (IstLayoutModus(halt))
            return new List<AktionsAngebot>
            {
                new(BelegAktion.LayoutBearbeitungBeenden, "Fertig", string.Empty)
            };

        // der PDF-Drucker hat die Seiten als Bild gedruckt – es gibt nichts zu lesen.
        if (halt.Art == ElreTro.Pipeline.HaltArt.KeinText)
            return new List<AktionsAngebot>
            {
                new(BelegAktion.Verwerfen, "Keine E-Rechnung – Beleg entfernen",
                    "Der Beleg wird aus „Zu prüfen“ entfernt, es entsteht keine E-Rechnung. Das PDF enthält keinen Text, den das "
                    + "Programm lesen kann (der Treiber druckt die Seiten als Bild). " +
                    "Am PDF-Drucker „Text als Text ausgeben“ einstellen oder einen anderen PDF-Drucker wählen, dann den Beleg neu drucken.")
            };

        // Wrong company: the own-document offers depend on layoutBekannt. A known layout gives two
        // choices (only this document, or remember for the layout). An unknown layout gives one
        // offer that learns a new layout. The handover offer is optional, and discarding is always
        // added last.
        if (halt.Art == ElreTro.Pipeline.HaltArt.FalscheFirma)
        {
            // Falls back to "diese Firma" when no operation was found for the document.
            var meine = betrieb?.Profil.Name ?? "diese Firma";
            var eigener = new List<AktionsAngebot>();
            if (layoutBekannt)
            {
                eigener.Add(new AktionsAngebot(BelegAktion.IstEigenerBeleg,
                    $"Ist doch ein Beleg von {meine} – Nur dieser Beleg",
                    $"Die Kennung der anderen Firma steht auf dem Beleg, er ist aber doch von Ihrer Firma "
                    + "(z. B. Rechnung zwischen zwei Ihrer Firmen). Gilt nur für diesen Beleg. "
                    + "Ist danach nichts mehr offen, wird die E-Rechnung gleich erstellt.",
                    "Nur dieser Beleg"));

                eigener.Add(new AktionsAngebot(BelegAktion.IstEigenerBelegFuerLayout,
                    $"Ist doch ein Beleg von {meine} – Fürs Layout merken",
                    $"Die Kennung der anderen Firma steht auf dem Beleg, er ist aber doch von Ihrer Firma "
                    + "(z. B. Rechnung zwischen zwei Ihrer Firmen). Die Entscheidung gilt für alle "
                    + "Belege dieses Layouts (zurücknehmbar unter „Änderungen“ oder unter Layouts → Versionen). "
                    + "Ist danach nichts mehr offen, wird die E-Rechnung gleich erstellt.",
                    "Fürs Layout merken"));
            }
            else
            {
                // kein Layout: der Beleg wird erst als neues Layout angelernt
                eigener.Add(new AktionsAngebot(BelegAktion.IstEigenerBelegFuerLayout,
                    $"Ist doch ein Beleg von {meine} – als neues Layout anlernen und merken",
                    $"Die Kennung der anderen Firma steht auf dem Beleg, er ist aber doch von Ihrer Firma "
                    + "(z. B. Rechnung zwischen zwei Ihrer Firmen). Dafür entsteht ein neues Layout, "
                    + "das diese Entscheidung für alle seine Belege merkt "
                    + "(zurücknehmbar unter „Änderungen“ oder unter Layouts → Versionen).",
                    "Als neues Layout anlernen und merken"));
            }

            // übergeben: wenn es für die andere Firma ein Ziel gibt
            var andereFirma = AndereFirma(halt);
            // The handover is offered only when the other company can be read from the halt and
            // UebergabeZiel also yields a target for it.
            if (andereFirma is not null && UebergabeZiel(andereFirma) is not null)
                eigener.Add(new AktionsAngebot(BelegAktion.AnAndereFirmaUebergeben,
                    $"An {andereFirma} übergeben",
                    $"Der Beleg wandert in „Zu prüfen“ von {andereFirma} und wird dort verarbeitet. "
                    + "Hier bleibt keine E-Rechnung zurück."));

            eigener.Add(new AktionsAngebot(BelegAktion.Verwerfen,
                "Keine E-Rechnung – über den richtigen Drucker neu drucken",
                "Der Beleg wird aus „Zu prüfen“ entfernt, es entsteht keine E-Rechnung."));
            return eigener;
        }

        // This flag is checked before the Nullposition and layout-unknown branches. Any halt with
        // only foreign identifiers therefore gets this list, unless it was already handled by
        // layout mode, KeinText or FalscheFirma.
        if (halt.MitFremdenKennungen)
        {
            // ToList turns the offers into a list so the assign offer and the discard offer can be
            // appended.
            var kein = EigenerBelegAngebote("Ist doch unser Beleg", layoutBekannt,
                "Auf dem Beleg stehen nur fremde Kennungen (IBAN/USt-IdNr.), keine Ihrer eigenen.").ToList();
            // True selects the "same supplier" wording, because the document does carry an
            // identifier.
            var zuordnen = ZuordnenAngebot(halt, betrieb, true);
            if (zuordnen is not null) kein.Add(zuordnen);
            kein.Add(new AktionsAngebot(BelegAktion.Verwerfen,
                "Keine E-Rechnung", "Der Beleg wird aus „Zu prüfen“ entfernt, es entsteht keine E-Rechnung. Das lässt sich nur durch erneutes Drucken rückgängig machen."));
            return kein;
        }

        // For a zero-amount line item, the main offer is built from halt.Kern rather than the
        // whole halt. The optional halt.Ausserdem contributes its own single-document escape
        // routes. The discard text also says the new layout is deleted again.
        if (halt.Art == ElreTro.Pipeline.HaltArt.Nullposition)
        {
            var angebote = new List<AktionsAngebot> { HauptAngebot(betrieb, halt.Kern) };
            var nebenbei = halt.Ausserdem;
            if (nebenbei is not null)
                angebote.AddRange(AuswegeNurDieserBeleg(nebenbei, betrieb));
            angebote.Add(new AktionsAngebot(
                BelegAktion.Verwerfen,
                "Keine E-Rechnung – Layout wieder löschen",
                "Der Beleg wird aus „Zu prüfen“ entfernt, es entsteht keine E-Rechnung, und das neue Layout wird "
                + "wieder gelöscht. Richtig z. B. bei einer fremden Rechnung."));
            return angebote;
        }

        // nur neu verarbeiten oder verwerfen
        if (halt.Art is ElreTro.Pipeline.HaltArt.LayoutUnbekannt or ElreTro.Pipeline.HaltArt.ErfassungGestoppt
            || halt.Enthaelt(ElreTro.Pipeline.HaltArt.Fremdrechnung))
            return new List<AktionsAngebot>
            {
                new(BelegAktion.ErneutVerarbeiten, Hauptknopf(betrieb), string.Empty),
                new(BelegAktion.Verwerfen, "Keine E-Rechnung",
                    "Der Beleg wird aus „Zu prüfen“ entfernt, es entsteht keine E-Rechnung. Das lässt sich nur durch erneutes Drucken rückgängig machen.")
            };

        // General case, in fixed order: main offer, IstDochRechnung offers, own-document offers,
        // OhneMandatsdaten offers, discard. AuswegeNurDieserBeleg is called twice with different
        // filters so its two groups sit on either side of the own-document offers.
        var overall = new List<AktionsAngebot> { HauptAngebot(betrieb, halt) };
        overall.AddRange(AuswegeNurDieserBeleg(halt, betrieb).Where(a => a.Aktion == BelegAktion.IstDochRechnung));
        if (halt.OhneEigeneKennung)
        {
            // Without own identifier, layoutBekannt is forced to false whatever the caller passed,
            // and the assign offer uses the wording for a document without identifier. The
            // EigeneKennungFehlt branch below keeps layoutBekannt and adds no assign offer.
            overall.AddRange(EigenerBelegAngebote("Ist unser Beleg", false,
                "Auf dem Beleg steht keine Kennung Ihrer Firma (USt-IdNr., IBAN, Steuernummer)."));
            var zuordnen = ZuordnenAngebot(halt, betrieb, false);
            if (zuordnen is not null) overall.Add(zuordnen);
        }
        else if (halt.Art == ElreTro.Pipeline.HaltArt.EigeneKennungFehlt)
        {
            // „Eigene Kennung fehlt“: dieselben Eigener-Beleg-Auswege wie ohne eigene Kennung.
            overall.AddRange(EigenerBelegAngebote("Ist unser Beleg", layoutBekannt,
                "Auf dem Beleg steht keine Kennung Ihrer Firma (USt-IdNr., IBAN, Steuernummer)."));
        }

        overall.AddRange(AuswegeNurDieserBeleg(halt, betrieb).Where(a => a.Aktion == BelegAktion.OhneMandatsdaten));

        overall.Add(new AktionsAngebot(BelegAktion.Verwerfen,
            "Keine E-Rechnung", "Der Beleg wird aus „Zu prüfen“ entfernt, es entsteht keine E-Rechnung. Das lässt sich nur durch erneutes Drucken rückgängig machen."));
        return overall;
    }

    // ==== XML-Vorschau (für Anzeige im Programm) ====

    /// <summary>
    /// Die Entwurfs-XML dieses Belegs: der Lauf mit den gemerkten Korrekturen und
    /// Positionsänderungen, aber in einen Zwischenordner, der danach wieder gelöscht wird.
    /// </summary>
    public string XmlVorschau(WartenderBeleg beleg)
    {
        // Migration runs before the lookup, so the lookup and the preview see the document's files
        // afterwards. The result is always displayable text: either XML or a German message.
        MigriereAlteDateien(beleg);
        var betrieb = FindeBetrieb(beleg);
        return betrieb is null
            ? "Drucker nicht gefunden."
            : XmlVorschau(beleg, betrieb, betrieb.Zielformat);
    }

    private static string XmlVorschau(WartenderBeleg beleg, ElreTro.Pipeline.ProfilBetrieb betrieb,
        ElreTro.Core.ZugferdFormat format)
    {
        // A fresh GUID-named folder per call keeps parallel previews apart. It also keeps the XML
        // search below from finding files left by another run.
        var ergebnisOrdner = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brarito-zugferd-vorschau",
            Guid.NewGuid().ToString("N"));
        try
        {
            // The options mirror the real run, with two differences: Vorschau is set and there are
            // no per-year subfolders. Corrections and line-item changes come from the store keyed
            // by the PDF path, so the preview shows what the user already changed. In layout mode
            // the sender features are left out.
            var optionen = new VerarbeitungsOptionen
            {
                Zielformat = format,
                ProfilName = beleg.ProfilName,
                Fixwerte = HotfolderWatcher.FixwerteFuer(betrieb),
                // wie im richtigen Lauf
                PositionLangtext = betrieb.Drucker.Langtext,
                UnterordnerJeJahr = false,
                Ausgabeform = AusgabeForm.ZugferdPdfMitXml,
                Ausnahmen = new BelegAusnahmen
                {
                    Vorschau = true,
                    OhneAbsenderMerkmale = IstLayoutModus(beleg.Halt),
                    Korrekturen = BelegKorrekturen.Lade(beleg.PdfPfad),
                    PositionsAenderungen = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad)
                }
            };
            // The service gets factories for the template store and the writer, both bound to the
            // operation's environment. Verarbeite writes its output into the temporary folder.
            var bericht = new VerarbeitungsDienst(betrieb.Umgebung,
                    db => new SqliteTemplateStore(db, umgebung: betrieb.Umgebung),
                    () => new PdfPigZugferdWriter())
                .Verarbeite(beleg.PdfPfad, betrieb.StammdatenDatei, ergebnisOrdner, betrieb.TemplateDbDatei, optionen);
            // A failed run returns its error text behind "Noch keine XML: ". PruefregelText later
            // ignores such text because it does not start with '<'.
            if (!bericht.Erfolgreich)
                return "Noch keine XML: " + bericht.Fehler;
            // Searches all subfolders and takes the first XML the enumeration yields.
            var xmlDatei = Directory.EnumerateFiles(ergebnisOrdner, "*.xml", SearchOption.AllDirectories)
                .FirstOrDefault();
            return xmlDatei is null ? "Keine XML erzeugt." : File.ReadAllText(xmlDatei);
        }
        finally
        {
            // The finally block deletes the folder on every return or exception. Only IOException
            // is caught, so a locked file does not replace the preview result.
            try { if (Directory.Exists(ergebnisOrdner)) Directory.Delete(ergebnisOrdner, recursive: true); }
            catch (IOException) { /* Ordner ignorieren */ }
        }
    }

    /// <summary>
    /// Die Prüfregeln der erzeugten XML: verletzte Regeln als Fehler-/Hinweiszeilen, je
    /// Regel eine Zeile; leerer Text, wenn es nichts zu melden gibt oder der Text keine
    /// XML ist.
    /// </summary>
    public static string PruefregelText(string xml)
    {
        // Leading whitespace is tolerated. Any message text from XmlVorschau, such as "Keine XML
        // erzeugt.", does not start with '<' and so yields an empty result.
        if (string.IsNullOrWhiteSpace(xml) || !xml.TrimStart().StartsWith('<'))
            return string.Empty;
        // The validator receives the text as UTF-8 bytes.
        var bericht = ERechnungValidator.Pruefe(Encoding.UTF8.GetBytes(xml));
        // Grouping by rule gives one line per rule with the first finding's German text. Fatal
        // lines (marked ✗) come before the hints. Example: three fatal findings for one rule plus
        // one warning for another give two lines.
        var zeilen = bericht.Fatale
            .GroupBy(b => b.Regel)
            .Select(g => "✗ [" + g.Key + "] " + g.First().TextDeutsch)
            .Concat(bericht.Warnungen.GroupBy(b => b.Regel)
                .Select(g => "Hinweis [" + g.Key + "] " + g.First().TextDeutsch))
            .ToList();
        if (zeilen.Count == 0)
            return string.Empty;
        // The heading follows IstGueltig, not the line counts. With only hints, it says there are
        // no errors.
        var kopf = bericht.IstGueltig
            ? "Prüfregeln der E-Rechnung: keine Fehler, Hinweise:"
            : "Prüfregeln der E-Rechnung: verletzt – „E-Rechnung erstellen“ erstellt so nicht:";
        return kopf + Environment.NewLine + string.Join(Environment.NewLine, zeilen);
    }

    /// <summary>
    /// Die eine Rechnungsposition, deren Betrag fast genau der gemeldeten Differenz
    /// entspricht (bis 0,02 € und um mehr als 0,01 € näher als jede andere): vielleicht ein
    /// Rabatt/Zuschlag, eine Zeile ohne Betrag oder etwas, das nicht zur Rechnung gehört.
    /// </summary>
    private static PraegnantePosition? PraegnantePosition(ElreTro.Extraction.VerarbeitungsErgebnis ergebnis)
    {
        // Without any reported deviation there is no difference to explain.
        var abweichungen = ergebnis.Abweichungen();
        if (abweichungen.Count == 0)
            return null;
        // Takes the first non-zero amount written in parentheses with two decimals across all
        // messages. For example, "(12,50)" becomes 12.50 after the comma is replaced for invariant
        // parsing. The pattern has no sign, so the value is never negative. With no match,
        // FirstOrDefault yields 0 and the method returns null.
        var differenz = abweichungen
            .Select(a => a.Meldung)
            .SelectMany(m => Regex.Matches(m, @"\((\d+[.,]\d\d)\)"))
            .Where(t => decimal.TryParse(t.Groups[1].Value.Replace(",", "."), CultureInfo.InvariantCulture, out _))
            .Select(t => decimal.Parse(t.Groups[1].Value.Replace(",", "."), CultureInfo.InvariantCulture))
            .FirstOrDefault(x => x != 0m);
        if (differenz == 0m)
            return null;

        // Line items are numbered from 1. The distance compares absolute values, so the sign is
        // ignored: an item of -12.49 against a difference of 12.50 has distance 0.01. Only the two
        // closest items are kept.
        var kandidaten = ergebnis.Rechnung.Positionen
            .Select((p, i) => (Nummer: i + 1, Position: p,
                Abstand: Math.Abs(Math.Abs(p.PositionsNetto) - Math.Abs(differenz))))
            .OrderBy(k => k.Abstand)
            .Take(2)
            .ToList();
        // Example with difference 12.50: items 12.49 and 3.00 give distances 0.01 and 9.50, so
        // item 1 is chosen. If the second were 12.51, its distance 0.01 is not more than 0.01
        // above the best, so neither is chosen.
        if (kandidaten.Count == 0 || kandidaten[0].Abstand > 0.02m)
            return null;
        // zwei fast gleich gute Kandidaten: keiner ist auffällig
        if (kandidaten.Count > 1 && kandidaten[1].Abstand <= kandidaten[0].Abstand + 0.01m)
            return null;

        var treffer = kandidaten[0];
        // A zero amount can only win when the difference is at most 0.02. Such an item is then
        // described as stray text or as not an article.
        var hinweis = treffer.Position.PositionsNetto == 0m
            ? $"Position {treffer.Nummer} („{treffer.Position.Bezeichnung}“) hat den Betrag 0,00 – vielleicht gehört der Text zur Position darüber oder es ist kein Artikel."
            : $"Position {treffer.Nummer} („{treffer.Position.Bezeichnung}“) mit {treffer.Position.PositionsNetto:N2} € entspricht fast genau der Differenz ({differenz:N2} €) – vielleicht ist es ein Rabatt/Zuschlag oder gehört nicht zur Rechnung.";
        return new PraegnantePosition(treffer.Nummer, treffer.Position.Bezeichnung,
            treffer.Position.PositionsNetto, differenz, hinweis);
    }

    /// <summary>
    /// Returns an error text, null when the change was saved with nothing to report, or
    /// "GESPEICHERT|" followed by the repeat-count message.
    /// </summary>
    public string? SetzePositionsAktion(WartenderBeleg beleg, int nummer,
        ElreTro.Pipeline.PositionsKorrekturAktion aktion)
    {
        // The view is rebuilt from the document on each call, so the index and the set of handled
        // items reflect the stored changes.
        var ansicht = Erzeuge(beleg);
        var position = PositionNr(ansicht, nummer);
        if (position is null)
            return $"Position {nummer} gibt es nicht.";
        // Position in display order; the index is used for the first-item check and for
        // Take(index) below.
        var index = ansicht.Positionen.ToList().IndexOf(position);
        if (aktion == ElreTro.Pipeline.PositionsKorrekturAktion.LangtextNachOben && index == 0)
            return "Die erste Position hat keine Position darüber.";
        // die nächste darüberstehende Position, die nicht schon entfernt ist
        string? darüber = null;
        if (aktion == ElreTro.Pipeline.PositionsKorrekturAktion.LangtextNachOben)
        {
            // Items that already carry an action are skipped as targets. Example: items 1, 2 and 3
            // with item 2 already handled; moving item 3 up targets item 1's Id. If every item
            // above is handled, the same message as for the first item is returned.
            var entfernt = ansicht.PositionsAktionen.Select(a => a.Nummer).ToHashSet();
            darüber = ansicht.Positionen.Take(index)
                .Where(p => !entfernt.Contains(p.Nummer))
                .Select(p => p.Id)
                .LastOrDefault();
            if (darüber is null)
                return "Die erste Position hat keine Position darüber.";
        }

        var pfad = beleg.PdfPfad;
        // Mapping: LangtextNachOben becomes AlsLangtext and KeinePosition becomes Loesche; any
        // other action becomes AlsZuschlag. Zu is only non-null for AlsLangtext.
        var aenderung = new ElreTro.Pipeline.PositionsAenderung
        {
            Operation = aktion switch
            {
                ElreTro.Pipeline.PositionsKorrekturAktion.LangtextNachOben
                    => ElreTro.Pipeline.PositionsOperation.AlsLangtext,
                ElreTro.Pipeline.PositionsKorrekturAktion.KeinePosition
                    => ElreTro.Pipeline.PositionsOperation.Loesche,
                _ => ElreTro.Pipeline.PositionsOperation.AlsZuschlag
            },
            Id = position.Id,
            Zu = darüber,
            Anzeige = AnzeigeVon(position)
        };
        // The predicate picks out stored action entries for this same position Id.
        ElreTro.Pipeline.BelegKorrekturen.FuegePositionsAenderungHinzu(
            pfad, aenderung, a => IstAktion(a) && a.Id == position.Id);
        // The log entry is written inside the profile's logging scope, which ends when the using
        // statement is left.
        using (Protokoll.FuerProfil(beleg.ProfilName))
            Protokoll.Info($"Prüffenster: Position {nummer} → {aktion} (nur {Path.GetFileName(beleg.PdfPfad)}).");
        // Counting happens after the change is stored. A null count returns null, which still
        // means the change was saved.
        var zähler = this.ZaehlePositionsKorrektur(beleg, ansicht.Vorlage, position.Bezeichnung, aktion);
        return zähler is null ? null : "GESPEICHERT|" + zähler;
    }

    /// <summary>
    /// Returns null when there is no operation, no template database file, no layout name, or no
    /// usable line start, and when the layout is missing or already has a rule for that start.
    /// Otherwise it counts the correction under a key built from the action and the line start.
    /// </summary>
    private string? ZaehlePositionsKorrektur(
        WartenderBeleg beleg, string vorlage, string bezeichnung,
        ElreTro.Pipeline.PositionsKorrekturAktion aktion)
    {
        var betrieb = FindeBetrieb(beleg);
        var anfang = PositionsRegeln.Anfang(bezeichnung);
        if (betrieb is null || !File.Exists(betrieb.TemplateDbDatei)
            || string.IsNullOrEmpty(vorlage) || anfang is null)
            return null;
        using var speicher = betrieb.OeffneVorlagen();
        var layout = speicher.Lade(vorlage);
        // kein Layout oder schon eine Regel für diesen Anfang: nichts zu melden
        if (layout is null || layout.PositionsRegeln.Any(r => r.Beginnt == anfang))
            return null;
        var verwendung = speicher.ZaehleKorrektur(
            vorlage, "Position", $"Position:{aktion}:{anfang}");
        // Below 2 nothing is reported, so the first correction stays quiet. From the second count
        // on, the message suggests remembering the rule for the layout.
        return verwendung < 2 ? null
            : $"Zeilen, die mit „{anfang}“ beginnen, jetzt {verwendung}-mal als "
              + $"„{PositionsAktionText(aktion)}“ korrigiert. {MitHakenText}";
    }

    /// <summary>
    /// Hint appended to every repeat-count message.
    /// </summary>
    private static string MitHakenText =>
        "Mit dem Haken unter „Fürs Layout merken“ passt das Programm beim Erstellen das " +
        "Layout an (nach einem Vergleich mit früheren Belegen).";

    /// <summary>
    /// The labels follow the same mapping as SetzePositionsAktion, including the fallback to
    /// Rabatt/Zuschlag, so the message matches the stored operation.
    /// </summary>
    private static string PositionsAktionText(
        ElreTro.Pipeline.PositionsKorrekturAktion aktion) =>
        aktion switch
        {
            ElreTro.Pipeline.PositionsKorrekturAktion.LangtextNachOben =>
                "zur Position darüber",
            ElreTro.Pipeline.PositionsKorrekturAktion.KeinePosition =>
                "keine Position",
            _ => "Rabatt/Zuschlag"
        };

    /// <summary>
    /// Public overload that forwards to the four-argument version with null as the last argument.
    /// </summary>
    public string UebernimmPositionsRegel(
        WartenderBeleg beleg, ElreTro.Pipeline.PositionsKorrekturAktion aktion,
        string anfang) => this.UebernimmPositionsRegel(beleg, aktion, anfang, null);
}
