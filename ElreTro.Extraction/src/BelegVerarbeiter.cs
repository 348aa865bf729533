/*
 * Reads a PDF's words, recognises which stored layout (template) fits the document, reads fields,
 * positions, taxes and totals with it, validates the result and raises follow-up questions; if no
 * layout fits, it proposes a new one instead. Every entry point first extracts words and lines and
 * calls PruefeAbsender, which sets the sender state (FremdeKennungen, _keineKennungErwartet,
 * OhneEigeneKennung, _kennungsWoerter, supplier checksums) that the later sender checks read.
 * Verarbeite narrows the loaded templates by supplier checksums and markers, matches by layout
 * fingerprint and hands the winner to Lies, the shared reading pipeline. AndereForm can then
 * replace a faulty read with a proposal for a second form of the same document. Public properties
 * with private setters report outcomes of the most recent call and are overwritten by the next
 * one.
 */
using ElreTro.Core;

namespace ElreTro.Extraction
{
    /// <summary>
    /// Die geführte Verarbeitung (docs/UEBERGANG.md): Legacy-Beleg → bekannte Vorlage
    /// finden → Felder lesen → prüfen → melden. Findet sich keine Vorlage, schlägt der
    /// Beleg ein neues Layout vor – die einmalige Einrichtung je Lieferant.
    /// </summary>
    public sealed class BelegVerarbeiter
    {
        /// <summary>
        /// May be null; Verarbeite then works with an empty template list and always ends in a
        /// proposal.
        /// </summary>
        private readonly SqliteTemplateStore _store;
        private readonly LabelLexikon _lexikon;
        /// <summary>
        /// Defaults to a matcher constructed with 0.85 when none is passed in.
        /// </summary>
        private readonly TemplateMatcher _matcher;
        /// <summary>
        /// Own-company data; may be null, and every sender check then short-circuits (features
        /// pass, proposals carry no sender features).
        /// </summary>
        private readonly Absender _absender;
        /// <summary>
        /// Passed to the position readers in Lies and FindeUebergangene.
        /// </summary>
        private readonly bool _positionLangtext;

        /// <summary>
        /// Reason attached when an unconfirmed layout reads the own company's name as customer on a
        /// document carrying foreign identifiers.
        /// </summary>
        public const string EigeneFirmaAlsKundeGrund =
            "der Kunde ist Ihre eigene Firma – neues Layout, bitte einmal bestätigen";

        /// <summary>
        /// Reason attached when the customer name contains the own name while foreign identifiers
        /// are neither expected nor present.
        /// </summary>
        public const string EigenerNameAlsKundeGrund =
            "das ist der Name Ihrer eigenen Firma – steht hier wirklich der Kunde?";

        /// <summary>
        /// Set by PruefeAbsender: the sender has identifiers, none are on the document, letterhead
        /// is used and no foreign ones appear; HatAbsenderMerkmal then accepts every template.
        /// </summary>
        private bool _keineKennungErwartet;

        public BelegVerarbeiter(SqliteTemplateStore store = null, TemplateMatcher matcher = null,
            bool positionLangtext = false, Absender absender = null, LabelLexikon lexikon = null)
        {
            _absender = absender;
            _store = store;
            _lexikon = lexikon;
            _matcher = matcher ?? new TemplateMatcher(0.85);
            _positionLangtext = positionLangtext;
        }

        /// <summary>
        /// Handed to ZaehlerPositionsExtraktor; it matters only for templates whose form type is
        /// Zaehler.
        /// </summary>
        public bool NullZaehlerAlsPosition { get; init; }

        /// <summary>Begründung, falls der Beleg kein Buchhaltungsdokument ist.</summary>
        public BelegAusschluss LetzterAusschluss { get; private set; }

        /// <summary>Die zwar erkannte, aber am Absender-Merkmal gescheiterte Vorlage.</summary>
        public string AbgewieseneVorlage { get; private set; }

        /// <summary>Nach Verarbeitungsaufrufen die ähnlichste geladene Vorlage und ihr Wert.</summary>
        public (string Name, double Aehnlichkeit)? BesteVorlage { get; private set; }

        /// <summary>Anzahl der Vorlagen im Speicher.</summary>
        public int GeladeneVorlagen { get; private set; }

        /// <summary>Anzahl gelesener Wörter aus der letzten Verarbeitung.</summary>
        public int WoerterGefunden { get; private set; }

        /// <summary>
        /// Copied from the extractor's Herkunft by Verarbeite and VerarbeiteMitVorlage.
        /// </summary>
        public (string Herkunft, string Ocr) LetzteHerkunft { get; private set; }

        /// <summary>Der Absender hat Kennungen, aber keine davon steht auf dem Beleg.</summary>
        public bool OhneEigeneKennung { get; private set; }

        /// <summary>
        /// Makes a missing own identifier count as expected (see _keineKennungErwartet) when no
        /// foreign identifiers are found either.
        /// </summary>
        public bool MitBriefpapier { get; init; }

        /// <summary>
        /// Appended to the document words for identifier searches, but only while no foreign
        /// identifiers were found.
        /// </summary>
        public IReadOnlyList<TextWort> BriefpapierWoerter { get; init; } = Array.Empty<TextWort>();

        /// <summary>
        /// Filled only when OhneEigeneKennung is true, from the header and footer area of the
        /// pages.
        /// </summary>
        public IReadOnlyList<string> LieferantenKennungen { get; private set; } = Array.Empty<string>();

        public string LieferantenHinweis { get; private set; } = string.Empty;

        /// <summary>
        /// The words searched for own sender features: document words, plus letterhead words when
        /// allowed by PruefeAbsender.
        /// </summary>
        private IReadOnlyList<TextWort> _kennungsWoerter = Array.Empty<TextWort>();

        /// <summary>
        /// Together with foreign identifiers, proposals are built without the sender so its data is
        /// not offered as part of the new layout.
        /// </summary>
        public bool EigeneFirmaAlsKunde { get; init; }

        /// <summary>Für einen Beleg einer gesplitteten Sammeldatei: der Aufrufer baut pro Beleg
        /// eine Kopie des Templates.</summary>
        public Func<RechnungTemplate, RechnungTemplate> FuerDiesenBeleg { get; init; }

        /// <summary>Nach einer Verarbeitung: das passende Layout eines anderen Lieferanten, falls
        /// die Lieferantenkennungen es ausgeschlossen haben.</summary>
        public string AndererLieferantLayout { get; private set; }

        /// <summary>Nullpositionen (Menge, Einzelpreis und Betrag 0) bleiben im Standardlauf erhalten.</summary>
        public bool Nullpositionen { get; init; } = true;

        /// <summary>
        /// When false, LetzterAusschluss stays null and no title check runs.
        /// </summary>
        public bool PruefeBelegtitel { get; init; } = true;

        /// <summary>
        /// When false, HatAbsenderMerkmal passes every template.
        /// </summary>
        public bool PruefeAbsenderMerkmale { get; init; } = true;

        /// <summary>Die fremden Absender-Kennungen des letzten Belegs.</summary>
        public IReadOnlyList<string> FremdeKennungen { get; private set; } = Array.Empty<string>();

        /// <summary>
        /// Returns (result, null) when a template was read, or (null, proposal) when none fits or
        /// AndereForm suggests a second form; the proposal itself can be null when the assistant
        /// finds nothing.
        /// </summary>
        public (VerarbeitungsErgebnis, RechnungTemplate) Verarbeite(string pdfPfad, string vorschlagsName = "Standardlayout")
        {
            // The lexicon scope stays active until the method returns, covering extraction,
            // matching and reading.
            using var conditions = _lexikon?.Gilt();
            using var extraktor = PdfTextExtraktor.AusDatei(pdfPfad);
            var woerter = extraktor.ExtrahiereAlleWoerter();
            WoerterGefunden = woerter.Count;
            LetzteHerkunft = extraktor.Herkunft;
            var zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter);
            // A document without lines, or with the title check switched off, gets no exclusion
            // reason.
            LetzterAusschluss = zeilen.Count == 0 || !PruefeBelegtitel ? null : BelegtitelErkenner.Pruefe(zeilen);
            // Must run before matching: HatAbsenderMerkmal and AbsenderBelegt read
            // _kennungsWoerter, and the proposal branch reads FremdeKennungen.
            PruefeAbsender(woerter, extraktor);
            var gesamtseitenzahl = extraktor.Seitenzahl;
            var alleVorlagen = _store?.LadeAlle() ?? Array.Empty<RechnungTemplate>();
            GeladeneVorlagen = alleVorlagen.Count;
            var fingerprint = LayoutFingerprint.Erzeuge(
                woerter, extraktor.SeitenBreite, extraktor.SeitenHoehe, gesamtseitenzahl);

            // Checksums of identifiers found in the text, compared ordinally against each
            // template's LieferantenKennungen.
            var belegKennungen = Absender.KennungenImText(woerter).Select(Absender.Pruefsumme)
                .ToHashSet(StringComparer.Ordinal);
            // Templates without supplier checksums stay eligible; a template with checksums needs
            // at least one on the document, e.g. template {"A"} with document {"B"} is dropped.
            var passendeVorlagen = alleVorlagen
                .Where(t =>
                {
                    var kennungen = t.LieferantenKennungen;
                    return kennungen is null or { Count: 0 }
                           || kennungen.Any(belegKennungen.Contains);
                }).ToList();
            // Only templates whose markers match the document lines are matched by fingerprint.
            var markerPassend = passendeVorlagen
                .Where(t => RechnungsExtraktor.MarkerPassen(zeilen, t))
                .ToList();
            var (template, aehnlichkeit) = _matcher.FindeBestes(fingerprint, markerPassend, true);
            // Only when nothing matched and the checksum filter removed some templates is the full
            // set rematched, to name the layout of another supplier that would have fit.
            AndererLieferantLayout = template is null && passendeVorlagen.Count < alleVorlagen.Count
                ? _matcher.FindeBestes(fingerprint, alleVorlagen, false).Item1?.Name
                : null;
            // Computed over all loaded templates regardless of filters, so the report shows the
            // closest layout even when none was accepted.
            var (besterName, besteAehnlichkeit) = TemplateMatcher.Beste(fingerprint, alleVorlagen, false);
            BesteVorlage = besterName is null ? null : (besterName, besteAehnlichkeit);
            // Reset per call so values from an earlier document do not leak into this result.
            AbgewieseneVorlage = null;
            AndereFormVon = null;
            // If the winner lacks the expected sender feature, matching is repeated among
            // marker-matching templates whose sender is established; the rejected name is kept
            // only when that retry also fails.
            if (template is not null && !HatAbsenderMerkmal(template, woerter))
            {
                var abgewiesen = template.Name;
                (template, aehnlichkeit) = _matcher.FindeBestes(
                    fingerprint, markerPassend.Where(AbsenderBelegt).ToList(), true);
                if (template is null)
                    AbgewieseneVorlage = abgewiesen;
            }

            if (template is null)
            {
                // Own-company-as-customer mode applies only when foreign identifiers were actually
                // found.
                var eigeneFirma = EigeneFirmaAlsKunde && FremdeKennungen.Count > 0;
                var vorschlag = AnlernAssistent.SchlageVor(vorschlagsName, woerter, zeilen,
                    extraktor.SeitenBreite, extraktor.SeitenHoehe,
                    eigeneFirma ? null : _absender);
                // With letterhead, the own sender features found in words plus letterhead are
                // stored sorted on the proposal.
                if (vorschlag is not null && _absender is not null && BriefpapierWoerter.Count > 0)
                    vorschlag.AbsenderMerkmale = _absender.GefundeneKennungen(_kennungsWoerter).OrderBy(k => k).ToList();

                return (null, vorschlag);
            }

            // Lets the caller substitute a per-document copy; a null return keeps the matched
            // template.
            template = FuerDiesenBeleg?.Invoke(template) ?? template;
            var ergebnis = Lies(pdfPfad, woerter, zeilen, extraktor.SeitenBreite, extraktor.SeitenHoehe,
                template, aehnlichkeit);
            // A non-null second-form proposal takes precedence over the read result.
            var andereForm = AndereForm(
                pdfPfad, woerter, zeilen, extraktor, template, ergebnis, vorschlagsName, belegKennungen);
            if (andereForm is not null)
                return (null, andereForm);

            return (ergebnis, null);
        }

        /// <summary>
        /// Proposes a second layout for a document whose standard template read with deviations. It
        /// gives up for non-standard forms, templates with a Musterposition, reads without
        /// deviations, a null or non-standard proposal, or a proposal whose table header label
        /// equals the template's (trimmed, case-insensitive).
        /// </summary>
        private RechnungTemplate AndereForm(
            string pdfPfad, IReadOnlyList<TextWort> woerter, IReadOnlyList<List<TextWort>> zeilen,
            PdfTextExtraktor extraktor, RechnungTemplate template, VerarbeitungsErgebnis ergebnis,
            string vorschlagsName, IReadOnlySet<string> belegKennungen)
        {
            // Cleared first so every early return leaves it null.
            AndereFormVon = null;
            if (template.Formular != FormularTyp.Standard
                || template.Musterposition is not null || ergebnis.Abweichungen().Count == 0)
                return null;

            var eigeneFirma = EigeneFirmaAlsKunde && FremdeKennungen.Count > 0;
            var vorschlag = AnlernAssistent.SchlageVor(vorschlagsName, woerter, zeilen,
                extraktor.SeitenBreite, extraktor.SeitenHoehe,
                eigeneFirma ? null : _absender);
            if (vorschlag is null || vorschlag.Formular != FormularTyp.Standard
                || StringComparer.OrdinalIgnoreCase.Equals(
                    vorschlag.TabellenKopfLabel?.Trim(), template.TabellenKopfLabel?.Trim()))
                return null;

            // The proposal is read with similarity 0, since it was not matched by fingerprint.
            var zweiterVersuch = Lies(pdfPfad, woerter, zeilen,
                extraktor.SeitenBreite, extraktor.SeitenHoehe, vorschlag, 0);
            // Because && binds tighter than ||, the proposal is rejected when it yields no
            // positions, has deviations, or has neither a net nor a gross total.
            if (zweiterVersuch.PositionsZeilen.Count == 0 || zweiterVersuch.Abweichungen().Count > 0
                || !zweiterVersuch.ExtrahierteWerte.ContainsKey(RegionRolle.NettoSumme)
                      && !zweiterVersuch.ExtrahierteWerte.ContainsKey(RegionRolle.BruttoSumme))
                return null;

            // For the same supplier the sender data of the existing template is carried over, so
            // the new form is tied to the same sender as the old one.
            if (GleicherAbsender(template, belegKennungen))
            {
                // Collection expressions copy the lists, so later edits on the proposal do not
                // change the stored template.
                vorschlag.AbsenderMerkmale = [.. template.AbsenderMerkmale];
                vorschlag.AbgeschalteteMerkmale = [.. template.AbgeschalteteMerkmale];
                vorschlag.FremdeKennungenErlaubt = template.FremdeKennungenErlaubt;
                vorschlag.LieferantenKennungen = template.LieferantenKennungen?.ToList();
                vorschlag.LieferantenHinweis = template.LieferantenHinweis;
            }
            else if (_absender is not null && BriefpapierWoerter.Count > 0)
                vorschlag.AbsenderMerkmale = _absender.GefundeneKennungen(_kennungsWoerter).OrderBy(k => k).ToList();

            // Set only on success, telling the caller which template the new form belongs to.
            AndereFormVon = template.Name;
            return vorschlag;
        }

        /// <summary>Der Name der Vorlage, zu der eine andere Form vorgeschlagen wurde.</summary>
        public string AndereFormVon { get; private set; }

        /// <summary>
        /// Anlernen ab Tabellenrahmen (docs/REGIONEN.md): das Druckbild muss nicht
        /// erraten werden, wenn der Mensch die Tabelle zieht.
        /// </summary>
        public RechnungTemplate SchlageVorMitTabelle(
            string pdfPfad, TabellenRahmen rahmen, out string fehler,
            string vorschlagsName = "Standardlayout")
        {
            // Builds a proposal from a table frame drawn by the user; it runs the same sender
            // check as Verarbeite but no title check or matching, and error text from the
            // assistant is returned through fehler.
            using var conditions = _lexikon?.Gilt();
            using var extraktor = PdfTextExtraktor.AusDatei(pdfPfad);
            var woerter = extraktor.ExtrahiereAlleWoerter();
            var zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter);
            // Needed for FremdeKennungen and _kennungsWoerter used just below.
            PruefeAbsender(woerter, extraktor);
            var eigeneFirma = EigeneFirmaAlsKunde && FremdeKennungen.Count > 0;

            var vorschlag = AnlernAssistent.SchlageVorMitTabelle(
                vorschlagsName, woerter, zeilen, extraktor.SeitenBreite, extraktor.SeitenHoehe,
                eigeneFirma ? null : _absender, rahmen, out fehler);
            if (vorschlag is not null && _absender is not null && BriefpapierWoerter.Count > 0)
                vorschlag.AbsenderMerkmale = _absender.GefundeneKennungen(_kennungsWoerter).OrderBy(k => k).ToList();

            return vorschlag;
        }

        /// <summary>Liest einen Beleg mit einer gegebenen Vorlage (ohne Vorlagen-Erkennung).</summary>
        public VerarbeitungsErgebnis VerarbeiteMitVorlage(string pdfPfad, RechnungTemplate template)
        {
            // Reads with a fixed template; BesteVorlage, AndereFormVon and AndererLieferantLayout
            // keep values from earlier calls.
            using var conditions = _lexikon?.Gilt();
            using var extraktor = PdfTextExtraktor.AusDatei(pdfPfad);
            var woerter = extraktor.ExtrahiereAlleWoerter();
            WoerterGefunden = woerter.Count;
            LetzteHerkunft = extraktor.Herkunft;
            var zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter);
            LetzterAusschluss = zeilen.Count == 0 || !PruefeBelegtitel ? null : BelegtitelErkenner.Pruefe(zeilen);
            PruefeAbsender(woerter, extraktor);
            AbgewieseneVorlage = null;
            template = FuerDiesenBeleg?.Invoke(template) ?? template; // eingelesenes Exemplar aus gesplitteter Sammeldatei
            // Similarity 1.0 is reported because the template was given, not matched.
            return Lies(pdfPfad, woerter, zeilen, extraktor.SeitenBreite, extraktor.SeitenHoehe, template, 1.0);
        }

        /// <summary>
        /// The full reading pipeline, always reporting the similarity it was given. punktProbe
        /// guards the number-format probe: nested calls pass false, so at most two extra reads
        /// happen.
        /// </summary>
        private VerarbeitungsErgebnis Lies(
            string pdfPfad, IReadOnlyList<TextWort> woerter, IReadOnlyList<List<TextWort>> zeilen,
            double seitenBreite, double seitenHoehe, RechnungTemplate template, double aehnlichkeit,
            bool punktProbe = true)
        {
            // Layout-specific label lexicon, active for the rest of the read.
            using var _1 = LabelLexikon.Aktuell.FuerVorlage(template.Name).Gilt();
            var sperrbereiche = template.Sperrbereiche;
            if (sperrbereiche is not null && sperrbereiche.Count > 0)
            {
                // Words inside exclusion zones are removed; lines are regrouped only when
                // something was actually removed.
                var ausserhalb = SperrBereich.Ohne(woerter, template.Sperrbereiche);
                if (ausserhalb.Count != woerter.Count)
                {
                    woerter = ausserhalb;
                    zeilen = PdfTextExtraktor.GruppiereNachZeilen(woerter);
                }
            }

            // Anpassen: Zahlen- und Prozentregeln aus der Vorlage vor allem weiteren Lesen.
            if (template.Zahlformat is not null)
                (woerter, zeilen) = Zahlformate.Wende(woerter, zeilen, template);
            else if (punktProbe && Zahlformate.HatLangePunktBetraege(woerter))
            {
                // First read the numbers unchanged; if its totals add up, that read wins.
                var ohneName = Lies(pdfPfad, woerter, zeilen, seitenBreite, seitenHoehe, template, aehnlichkeit, false);
                if (SummenGehenAuf(ohneName))
                    return ohneName;
                // Otherwise reinterpret the long point-separated amounts and read again, keeping
                // that read only when its totals add up and falling back to the first read
                // otherwise.
                var (umgebogen, umgebogeneZeilen) = Zahlformate.LangePunktBetraege(woerter, zeilen, template);
                var mitName = Lies(pdfPfad, umgebogen, umgebogeneZeilen, seitenBreite, seitenHoehe, template, aehnlichkeit, false);
                return SummenGehenAuf(mitName) ? mitName : ohneName;
            }

            var blockmodell = Blockmodell.Erzeuge(pdfPfad, zeilen, woerter, seitenBreite, seitenHoehe);
            var extraktion = RechnungsExtraktor.Extrahiere(zeilen, template, blockmodell);
            // Set when the table header or end label is a marker.
            extraktion.OhneBetragszeilenRueckfall =
                RechnungTemplate.IstMarker(template.TabellenKopfLabel)
                || RechnungTemplate.IstMarker(template.TabellenEndeLabel);

            var extraktorProbleme = new List<string>();
            // Counter forms use their own position reader; all other forms use the self-learning
            // reader with the block model.
            var positionsZeilen = template.Formular == FormularTyp.Zaehler
                ? ZaehlerPositionsExtraktor.ExtrahierePositionen(
                    zeilen, extraktorProbleme, NullZaehlerAlsPosition, null, template.Zaehler)
                : RechnungsExtraktor.ExtrahierePositionenSelbstlernend(
                    zeilen, template, _positionLangtext, blockmodell);
            // With Nullpositionen off, a position is dropped only when Menge, Einzelpreis and
            // Gesamt are all 0; quantity 0 with price 5 stays. Counter forms are exempt.
            if (!Nullpositionen && template.Formular != FormularTyp.Zaehler)
                positionsZeilen = positionsZeilen
                    .Where(p => p.Menge != 0 || p.Einzelpreis != 0 || p.Gesamt != 0)
                    .ToList();
            positionsZeilen = ExtraktionsErgebnisBuilder.OhneDoppeltenLangtext(
                ExtraktionsErgebnisBuilder.MitBetragszeilen(extraktion, positionsZeilen, zeilen));
            // Positions with a tax code that the layout cannot map to a rate; one problem text is
            // added per distinct code.
            var ohneSteuersatz = positionsZeilen
                .Where(p => p.Steuerkennzeichen.Length > 0
                    && !RechnungsExtraktor.SatzFuerKennzeichen(template.Steuerkennzeichen, p.Steuerkennzeichen).HasValue)
                .ToList();
            foreach (var kennzeichen in ohneSteuersatz.Select(p => p.Steuerkennzeichen).Distinct())
                extraktion.Probleme.Add("Steuerkennzeichen „" + kennzeichen
                    + "“ hat im Layout keinen Steuersatz – bitte die Zuordnung ergänzen.");

            RechnungsExtraktor.LeseStellen(zeilen, template, positionsZeilen, extraktion);
            // A document type fixed in the template is used with confidence 1 instead of
            // recognising it from the lines.
            var belegart = template.Belegart is { } festgelegt
                ? new BelegartErkennung(festgelegt, 1, "Template-Festlegung")
                : BelegartErkenner.Erkenne(zeilen);
            foreach (var k in positionsZeilen)
                k.Merkmale ??= PositionsMerkmale.Lies(k.Beschreibung);
            // The rule results are added to the invoice as surcharges below, once the invoice
            // exists.
            var positionsRegeln = PositionsRegeln.Wende(positionsZeilen, template);
            var uebergangene = template.Formular == FormularTyp.Zaehler
                ? new List<UebergangenePosition>()
                : RechnungsExtraktor.FindeUebergangene(
                    zeilen, template, positionsZeilen, _positionLangtext, blockmodell);
            uebergangene = RechnungsExtraktor.FuegeBetragloseEin(positionsZeilen, uebergangene, template);

            var rechnung = ExtraktionsErgebnisBuilder.BaueRechnung(
                extraktion, belegart, positionsZeilen, zeilen,
                template.PreiseBrutto);
            foreach (var rabatt in positionsRegeln)
            {
                // The surcharge rate falls back to the first position's rate, then to 19.
                rechnung.Zuschlaege.Add(new Zuschlag
                {
                    Bezeichnung = rabatt.Bezeichnung,
                    Betrag = rabatt.Gesamt,
                    Steuersatz = rabatt.Steuersatz
                        ?? rechnung.Positionen.FirstOrDefault()?.Steuersatz
                        ?? 19m
                });
            }
            // Printed tax breakdown is found once and used for applying tax rules, distributing
            // rates and comparing.
            var gedruckteSteuer = SteuerAufschluesselung.Finde(zeilen);
            LayoutRegeln.WendeSteuer(
                rechnung, template, zeilen, positionsZeilen,
                ExtraktionsErgebnisBuilder.HatGedruckteSteuer(extraktion) || gedruckteSteuer.Count > 0);
            LayoutRegeln.WendeSummenzeilen(
                rechnung, template, zeilen, positionsZeilen, extraktion.Probleme);
            Summenzuordnung.Wende(
                rechnung, extraktion, template, zeilen, positionsZeilen);
            SteuerAufschluesselung.VerteileSaetze(gedruckteSteuer, rechnung);
            // The printed tax total is passed only if SteuerSumme was read and parses as a
            // decimal; otherwise null.
            SteuerAufschluesselung.UebernimmGedruckte(
                gedruckteSteuer,
                extraktion.Werte.TryGetValue(RegionRolle.SteuerSumme, out var steuerWert)
                    && RechnungsExtraktor.TryParseDezimal(steuerWert.Wert, out var steuerSumme)
                    ? steuerSumme : (decimal?)null,
                rechnung);
            // Runs after all sum and tax rules, so it compares the read totals with the final
            // computed ones.
            BestaetigeNachgerechneteSummen(extraktion, rechnung, template);
            // Compared against the larger of gross and gross with rounding; with deductions, a
            // second candidate adds each deduction grossed up, e.g. gross 100 plus 10 at 19 %
            // gives 111.90.
            var hoehererEndbetrag = ExtraktionsErgebnisBuilder.HoehererEndbetrag(
                zeilen, Math.Max(rechnung.BruttoGesamt, rechnung.BruttoMitRundung),
                rechnung.Abzuege.Count == 0 ? null
                    : rechnung.BruttoGesamt + rechnung.Abzuege.Sum(a => Math.Round(a.Betrag * (1 + a.Steuersatz / 100), 2)));
            var validierung = RechnungsValidator.ValidiereBeleg(rechnung);
            // Total and tax-breakdown mismatches are appended as validation errors.
            foreach (var fehler in ExtraktionsErgebnisBuilder.VergleicheSummen(extraktion, rechnung)
                                       .Concat(SteuerAufschluesselung.Vergleiche(gedruckteSteuer, rechnung)))
                validierung.Fehler.Add(fehler);

            // A layout that disables the title check also clears the property, not only this
            // result.
            if (template.AbgeschalteteMerkmale.Contains("Belegtitel"))
                LetzterAusschluss = null;
            var ergebnis = new VerarbeitungsErgebnis(
                pdfPfad, template, aehnlichkeit, belegart, rechnung, validierung)
            {
                Ausschluss = LetzterAusschluss,
                Zeilen = zeilen,
                HoehererEndbetrag = hoehererEndbetrag,
                OhnePositionstabelle = template.PositionsRegeln.Any(r => r.Aktion == PositionsRegelAktion.OhnePositionstabelle),
                PositionenAusBetragszeilen = extraktion.PositionenAusBetragszeilen,
            };
            ergebnis.GedruckteSteuer.AddRange(gedruckteSteuer);
            ergebnis.PositionsZeilen.AddRange(positionsZeilen);
            ergebnis.UebergangenePositionen.AddRange(uebergangene);
            ergebnis.ExtraktionsProbleme.AddRange(extraktion.Probleme);
            // Problems from the counter reader are reported only for counter forms.
            if (template.Formular == FormularTyp.Zaehler) ergebnis.ExtraktionsProbleme.AddRange(extraktorProbleme);

            // These changes to extraktion.Werte happen before the values are scored and copied
            // into the result, so the lowered confidence reaches both.
            if (template.Unbestaetigt && FremdeKennungen.Count > 0 && _absender is not null
                && template.Regionen.Any(r => r.Rolle == RegionRolle.Kundenname && r.Typ == RegionTyp.RegexZeile
                    && (r.NamensAufbau is null || r.NamensAufbau.WieAbsender))
                && extraktion.Werte.TryGetValue(RegionRolle.Kundenname, out var kundeInLayout)
                && _absender.EnthaeltName(kundeInLayout.Wert) && kundeInLayout.Konfidenz >= 0.7)
                extraktion.Werte[RegionRolle.Kundenname] = kundeInLayout.MitKonfidenz(0.6, EigeneFirmaAlsKundeGrund);

            // Outside own-company mode and without foreign identifiers, a customer name containing
            // the own name with confidence ≥ 0.7 is lowered to 0.6 so it gets asked.
            if (!EigeneFirmaAlsKunde && FremdeKennungen.Count == 0 && _absender is not null
                && extraktion.Werte.TryGetValue(RegionRolle.Kundenname, out var kunde)
                && _absender.EnthaeltName(kunde.Wert) && kunde.Konfidenz >= 0.7)
                extraktion.Werte[RegionRolle.Kundenname] = kunde.MitKonfidenz(0.6, EigenerNameAlsKundeGrund);

            ergebnis.Nachfragen.AddRange(KonfidenzBewerter.Bewerte(extraktion, pdfPfad, zeilen));
            // Added only when no tax-rate question exists yet; rates are listed as de-DE text (19
            // becomes "19 %", 7.5 becomes "7,5 %") and the question points at the first affected
            // position.
            if (ohneSteuersatz.Count > 0 && ergebnis.Nachfragen.All(n => n.Rolle != RegionRolle.Steuersatz))
            {
                var saetze = string.Join(", ", rechnung.Positionen.Select(p => p.Steuersatz).Distinct()
                    .Select(s => s.ToString("0.##", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " %"));
                var kennzeichen = string.Join("“, „", ohneSteuersatz.Select(p => p.Steuerkennzeichen).Distinct());
                ergebnis.Nachfragen.Add(new KonfidenzNachfrage(RegionRolle.Steuersatz, "Steuersatz", "BT-152", saetze,
                    0.5, "Steuerkennzeichen „" + kennzeichen + "“ ohne Zuordnung im Layout – bitte den Steuersatz prüfen.",
                    ohneSteuersatz[0].Seite, ohneSteuersatz[0].X, ohneSteuersatz[0].Y, pdfPfad, true));
            }

            foreach (var (rolle, wert) in extraktion.Werte)
                ergebnis.ExtrahierteWerte[rolle] = wert;
            foreach (var rolle in extraktion.AusGenerischemFallback)
                ergebnis.AusGenerischemFallback.Add(rolle);
            ergebnis.GelernteKopfAngaben.AddRange(extraktion.GelernteKopfAngaben);
            // Runs after the values are copied, because it checks ergebnis.ExtrahierteWerte for
            // missing totals.
            MarkiereAbgeleiteteSummenAlsNachfrage(ergebnis, pdfPfad); // Fallback-Werte werden nicht blind „bestätigt"
            ergebnis.BedeutungsVorschlaege.AddRange(
                BedeutungsFinder.Finde(zeilen, template, BedeutungsFinder.ErwarteteSummen(rechnung)));
            return ergebnis;
        }

        /// <summary>Stimmen alle gelesenen Summen mit den nachgerechneten überein, gelten sie als bestätigt.</summary>
        internal static void BestaetigeNachgerechneteSummen(
            ExtraktionsErgebnis extraktion, Invoice rechnung, RechnungTemplate template = null)
        {
            // Without positions there is nothing to recompute against.
            if (rechnung.Positionen.Count == 0)
                return;
            var summen = new (RegionRolle Rolle, decimal Betrag)[]
            {
                (RegionRolle.NettoSumme, rechnung.NettoGesamt),
                (RegionRolle.SteuerSumme, rechnung.SteuerGesamt),
                (RegionRolle.BruttoSumme, rechnung.BruttoGesamt),
            };
            // True when no total came from the generic fallback (with a template, only roles the
            // template has a region for count), positions did not come from amount lines, and none
            // is a substitute position.
            var keinFallback = !summen.Any(s => extraktion.AusGenerischemFallback.Contains(s.Rolle)
                    && (template is null || template.Regionen.Any(r => r.Rolle == s.Rolle)))
                && !extraktion.PositionenAusBetragszeilen
                && rechnung.Positionen.All(p => !ExtraktionsErgebnisBuilder.IstErsatzposition(p));
            // Confirms only when all three totals match and either one was read with confidence ≥
            // 0.7 or no fallback was involved.
            if (!AlleSummenStimmen(out var eineSicher) || !(eineSicher || keinFallback))
                return;
            foreach (var (rolle, _) in summen)
            {
                // The indexer is safe here because AlleSummenStimmen has checked that all three
                // roles exist.
                var wert = extraktion.Werte[rolle];
                // Only values below 0.7 are raised to 0.9; values already above stay unchanged.
                if (wert.Konfidenz < 0.7)
                    extraktion.Werte[rolle] = new ExtrahierterWert(wert.Wert, wert.Seite, wert.X, wert.Y, 0.9);
            }

            bool AlleSummenStimmen(out bool sicher)
            {
                sicher = false;
                foreach (var (rolle, betrag) in summen)
                {
                    // Compares absolute values within 0.01, so a read −100.00 matches a computed
                    // 100.00, and 100.00 matches 100.004.
                    if (!extraktion.Werte.TryGetValue(rolle, out var wert)
                        || !RechnungsExtraktor.TryParseDezimal(wert.Wert, out var gelesen)
                        || Math.Abs(Math.Abs(gelesen) - Math.Abs(betrag)) > 0.01m)
                        return false;
                    if (wert.Konfidenz >= 0.7)
                        sicher = true;
                }
                return true;
            }
        }

        private static bool SummenGehenAuf(VerarbeitungsErgebnis ergebnis)
        {
            // Totals add up when positions exist, none is a substitute, net or gross was read, and
            // the total comparison finds no mismatch.
            return ergebnis.Rechnung.Positionen.Count > 0
                && !ergebnis.Rechnung.Positionen.Any(p => ExtraktionsErgebnisBuilder.IstErsatzposition(p))
                && (ergebnis.ExtrahierteWerte.ContainsKey(RegionRolle.NettoSumme)
                    || ergebnis.ExtrahierteWerte.ContainsKey(RegionRolle.BruttoSumme))
                && ExtraktionsErgebnisBuilder.VergleicheSummen(ergebnis.ExtrahierteWerte, ergebnis.Rechnung).Count == 0;
        }

        /// <summary>Fehlen alle gedruckten Summen, werden die aus den Positionen abgeleiteten Werte nachgefragt.</summary>
        private static void MarkiereAbgeleiteteSummenAlsNachfrage(VerarbeitungsErgebnis ergebnis, string pdfPfad)
        {
            bool summeFehlt(RegionRolle rolle) => !ergebnis.ExtrahierteWerte.ContainsKey(rolle);
            // Only when net, tax and gross are all missing; one read total is enough to skip the
            // question.
            if (!summeFehlt(RegionRolle.NettoSumme) || !summeFehlt(RegionRolle.SteuerSumme)
                || !summeFehlt(RegionRolle.BruttoSumme))
                return;
            if (ergebnis.Rechnung.Positionen.Count == 0)
                return;
            var netto = ergebnis.Rechnung.NettoGesamt.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            var feld = FeldKatalog.Feld("NettoSumme");
            // One question for the net total at confidence 0.5, placed on page 1 at 0,0; the value
            // uses invariant "0.00" formatting.
            ergebnis.Nachfragen.Add(new KonfidenzNachfrage(
                RegionRolle.NettoSumme, feld?.Bezeichnung ?? "Summe netto",
                feld?.Bt ?? string.Empty, netto, 0.5,
                "'Summen' (BT-106/110/112) sind im PDF nicht lesbar – Werte wurden aus den Positionen abgeleitet (Netto " + netto + "): bitte prüfen.",
                1, 0, 0, pdfPfad, true));
        }

        /// <summary>
        /// Same sender when the template's supplier checksums overlap the document's, or when one
        /// of its sender features is found in _kennungsWoerter.
        /// </summary>
        private bool GleicherAbsender(RechnungTemplate template, IReadOnlySet<string> belegKennungen)
        {
            var kennungen = template.LieferantenKennungen;
            if (kennungen is { Count: > 0 } && kennungen.Any(belegKennungen.Contains))
                return true;
            if (_absender is null || template.AbsenderMerkmale.Count == 0)
                return false;
            var kopfKennungen = _absender.GefundeneKennungen(_kennungsWoerter);
            return template.AbsenderMerkmale.Any(kopfKennungen.Contains);
        }

        /// <summary>
        /// Templates with supplier checksums count as established, since they already passed the
        /// checksum filter; otherwise a feature known to the sender must be found.
        /// </summary>
        private bool AbsenderBelegt(RechnungTemplate template)
        {
            var kennungen = template.LieferantenKennungen;
            if (kennungen is { Count: > 0 })
                return true;
            if (_absender is null)
                return false;
            var bekannteMerkmale = template.AbsenderMerkmale
                .Where(_absender.Kennungen.ContainsKey).ToList();
            return bekannteMerkmale.Count > 0
                && bekannteMerkmale.Any(_absender.GefundeneKennungen(_kennungsWoerter).Contains);
        }

        /// <summary>
        /// Passes when the check is off, the template has no features, there is no sender, the
        /// feature check is disabled in the template, no identifier is expected, or none of its
        /// features is known to the sender; otherwise one must be found.
        /// </summary>
        private bool HatAbsenderMerkmal(RechnungTemplate template, IEnumerable<TextWort> woerter)
        {
            if (!PruefeAbsenderMerkmale || template.AbsenderMerkmale.Count == 0 || _absender is null
                || template.AbgeschalteteMerkmale.Contains("Absendermerkmale"))
                return true;
            if (_keineKennungErwartet)
                return true;
            var bekannteMerkmale = template.AbsenderMerkmale
                .Where(_absender.Kennungen.ContainsKey).ToList();
            if (bekannteMerkmale.Count == 0)
                return true;
            var gefunden = _absender.GefundeneKennungen(_kennungsWoerter);
            return bekannteMerkmale.Any(gefunden.Contains);
        }

        /// <summary>
        /// Sets all sender state for the current document. If identifiers exist but none is found,
        /// foreign ones are searched; with letterhead and no foreign ones the absence is expected,
        /// otherwise OhneEigeneKennung is set and supplier checksums are taken from header and
        /// footer.
        /// </summary>
        private void PruefeAbsender(IReadOnlyList<TextWort> woerter, PdfTextExtraktor extraktor)
        {
            var hatAbsender = _absender is not null && _absender.Kennungen.Count > 0;
            var gefunden = hatAbsender && _absender.GefundeneKennungen(woerter).Count > 0;
            FremdeKennungen = !hatAbsender || gefunden
                ? Array.Empty<string>()
                : _absender.FremdeKennungen(woerter);
            _keineKennungErwartet = hatAbsender && !gefunden && MitBriefpapier
                && FremdeKennungen.Count == 0;
            OhneEigeneKennung = hatAbsender && !gefunden && !_keineKennungErwartet;
            // Letterhead words join the search only when no foreign identifiers were found.
            _kennungsWoerter = BriefpapierWoerter.Count > 0 && FremdeKennungen.Count == 0
                ? woerter.Concat(BriefpapierWoerter).ToList()
                : woerter;
            var kopf = OhneEigeneKennung
                ? AbsenderBereich.KopfUndFuss(woerter, extraktor.SeitenGroesse)
                : Array.Empty<TextWort>();
            LieferantenKennungen = OhneEigeneKennung
                ? _absender.LieferantenPruefsummen(kopf) : Array.Empty<string>();
            LieferantenHinweis = OhneEigeneKennung ? _absender.LieferantenHinweis(kopf) : string.Empty;
        }
    }
}
