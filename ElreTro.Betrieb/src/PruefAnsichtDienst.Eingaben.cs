/*
 * Builds two things for the review window from a document's stored state. First, the list of
 * change rows shown for the saved corrections and position edits. Second, the input requests of
 * the "missing details" notice, derived from the hold reasons, the invoice, company data and the
 * customer's stored data. Company data is read from the master data file on each call and yields
 * null when unreadable. The customer entry is matched by name and customer number. A value typed
 * into one of those requests can then be written back to the customer entry through
 * SpeichereBeimKunden, which works only for the keys that KundenEingabe maps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Bildschirmseite des Prüf- und Layoutfensters.
/// Wandelt den Beleg in das, was das Fenster zeigt: die Maske je Rechnungsart, die Änderungen und die
/// Einordnung.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    // ══ Der Lauf erzeugt ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Die Änderungen der gespeicherten Nachbesserung als Zeilen für das Fenster.
    /// </summary>
    internal static IReadOnlyList<BelegAenderung> Aenderungen(
        IReadOnlyList<FeldKorrektur> korrekturen, IReadOnlyList<PruefFeld> felder,
        IReadOnlyList<PruefPosition> positionen, IReadOnlyList<PositionsAenderung> protokoll,
        PositionsAnwendung? anwendung, PositionsKennungen kennungen,
        IReadOnlyCollection<string>? ohneZiel = null)
    {
        // Rows are added in a fixed order: field corrections first, then per-position actions,
        // grouped value edits, every structural log entry, and finally the orphaned changes.
        var aenderungen = new List<BelegAenderung>();
        foreach (var korrektur in korrekturen)
        {
            // This marker gets no row of its own; it only adds the "für das Layout gemerkt" suffix
            // to the IstUnserBeleg row.
            if (korrektur.Feld == "IstUnserBelegFuerLayout") continue;
            // The conditional chain is checked top to bottom and the first match wins, so a key
            // that fits several tests gets the earliest text. For a confirmed key the label is the
            // part after the first '|'; with no '|', IndexOf gives -1, so the whole key is used.
            // The final fallback takes the form field's label, else fixed names for two keys, else
            // the raw key.
            var text = korrektur.Feld == "IstUnserBeleg"
                    ? $"Als eigener Beleg bestätigt{(korrekturen.Any(m => m.Feld == "IstUnserBelegFuerLayout") ? " – für das Layout gemerkt" : string.Empty)}"
                : korrektur.Feld == "IstDochRechnung"
                    ? "Als Rechnung bestätigt (keine Kopie, kein Angebot)"
                : korrektur.Feld == "OhneMandatsdaten"
                    ? "Ohne Mandatsdaten erstellen – Nur dieser Beleg"
                : korrektur.Feld == "TabelleImBeleg"
                    ? "Tabelle im Beleg gezeigt (neues Layout)"
                : korrektur.Feld.StartsWith(BestaetigtPraefix, StringComparison.Ordinal)
                    ? $"{korrektur.Feld[(korrektur.Feld.IndexOf('|', StringComparison.Ordinal) + 1)..]}: mit dem Beleg verglichen und bestätigt – Nur dieser Beleg"
                : BelegRegeln.IstRegel(korrektur.Feld)
                    ? BelegRegeln.Lies(korrektur) is { } regel
                        ? regel.Text + " (gilt für diesen Beleg)"
                        : "Layout-Regel nicht lesbar (aus einer anderen Programmversion?) – wirkt nicht, bitte zurücknehmen"
                : korrektur.Feld == "OhnePositionstabelle"
                    ? "Ohne Positionstabelle übernommen (Rechnungsbetrag als eine Position) – Nur dieser Beleg"
                : BelegKorrekturen.KeinAbschlagBetrag(korrektur.Feld) is { } grenzbetrag
                    ? $"Vorauszahlung {grenzbetrag.ToString("N2", De)} €: weggelassen – " + LaufAdresse.Nachsatz(korrektur.Feld)
                : BelegKorrekturen.LeseZuAbschlagSatzKennung(korrektur.Feld) is (var kennungAbzug, var kennungText, var kennungBetrag)
                    ? $"{(kennungAbzug ? "Abzug" : "Zuschlag")} „{kennungText}“ {kennungBetrag.ToString("N2", De)} €: {korrektur.Wert.Replace('.', ',')} % Umsatzsteuer – " + LaufAdresse.Nachsatz(korrektur.Feld)
                : BelegKorrekturen.LeseZuAbschlagSatzFeld(korrektur.Feld) is (var feldAbzug, var feldNummer)
                    ? $"{(feldAbzug ? "Abzug" : "Zuschlag")} {feldNummer}: {korrektur.Wert.Replace('.', ',')} % Umsatzsteuer – " + LaufAdresse.Nachsatz(korrektur.Feld)
                : korrektur.Feld == "BezahlCode"
                    ? (BezahlCodeBeleg.Lies(korrektur.Wert) is { Aus: true } ? "Bezahl-Code: für diesen Beleg abgeschaltet" : "Bezahl-Code: auf diesem Beleg von Hand platziert")
                : korrektur.Feld == "Zahlungsart" && Enum.TryParse<Zahlungsart>(korrektur.Wert, out var zahlungsart)
                    ? $"Zahlung: {ZahlungsartText(zahlungsart)} – Nur dieser Beleg"
                : korrektur.Feld.StartsWith(KeineAngabePraefix, StringComparison.Ordinal)
                    ? KeineAngabeText(korrektur.Feld)
                : korrektur.Feld == "BelegSteuer"
                    ? "Steuer für den ganzen Beleg: " + (BelegKorrekturen.LeseBelegSteuer(new[] { korrektur }) is (var steuerRegel, var steuerSatz, _)
                        ? (steuerRegel == Steuerkategorie.Standard
                            ? $"alle Positionen {steuerSatz.ToString("0.##", De)} %"
                            : SteuerkategorieText.Anzeige(steuerRegel))
                        : korrektur.Wert)
                : (felder.FirstOrDefault(f => f.Schluessel == korrektur.Feld)?.Bezeichnung ?? korrektur.Feld switch { "Faelligkeit" => "Fällig am", "Leistungsdatum" => "Liefer-/Leistungsdatum", _ => korrektur.Feld }) switch
                {
                    var bezeichnung when korrektur.GibtEsNicht => $"{bezeichnung}: steht nicht auf diesem Beleg",
                    var bezeichnung when korrektur.Seite == 0 => $"{bezeichnung}: „{korrektur.Wert}“ eingetragen",
                    var bezeichnung => $"{bezeichnung}: „{korrektur.Wert}“ im Beleg gezeigt"
                };
            // Field rows carry the correction key and running number 0, because they belong to no
            // position.
            aenderungen.Add(new BelegAenderung(AenderungsArt.Feld, korrektur.Feld, 0, text));
        }

        // Positionen: die Aktionen je Position, die von Hand korrigierten Werte, der Aufbau und was nicht mehr anwendbar ist.
        var verwaist = anwendung?.Verwaist.Select(v => v.Aenderung.Nr).ToHashSet() ?? new HashSet<string>();
        // Only delete, long-text and surcharge actions whose log number is not orphaned are listed
        // here, sorted by the position's running number. The same entries appear again below as
        // structural rows.
        foreach (var a in protokoll.Where(a => a.Operation is PositionsOperation.Loesche or PositionsOperation.AlsLangtext or PositionsOperation.AlsZuschlag)
                     .Where(a => !verwaist.Contains(a.Nr)).OrderBy(a => kennungen.NummerVon(a.Id)))
        {
            // The running number comes from the identifier mapping, not from the log entry, so the
            // row follows the position as it is numbered now.
            var laufnummer = kennungen.NummerVon(a.Id);
            var name = Name(a);
            var aktion = a.Operation switch
            {
                PositionsOperation.Loesche => "weggelassen",
                PositionsOperation.AlsLangtext => LangtextText(a),
                _ => "als Rabatt/Zuschlag ohne Position"
            };
            // The log number is passed along, which links the row to its log entry.
            aenderungen.Add(new BelegAenderung(AenderungsArt.PositionsAktion, string.Empty, laufnummer, $"{name}: {aktion}", a.Nr));
        }

        // All value edits on one position collapse into a single row; three SetzeWert entries on
        // position 4 give one "Position 4 …: Werte von Hand korrigiert" row.
        foreach (var gruppe in protokoll.Where(a => a.Operation == PositionsOperation.SetzeWert && !verwaist.Contains(a.Nr))
                     .GroupBy(a => kennungen.NummerVon(a.Id)).OrderBy(g => g.Key))
            aenderungen.Add(new BelegAenderung(AenderungsArt.PositionsWerte, string.Empty, gruppe.Key, $"{Bezeichnung(gruppe.Key)}: Werte von Hand korrigiert"));

        // Every non-orphaned log entry, whatever its operation, becomes one structural row, in log
        // order rather than sorted.
        foreach (var a in protokoll.Where(a => !verwaist.Contains(a.Nr)))
        {
            // A created position is named by its "Bezeichnung" value, else its display text, else
            // its identifier, shortened to 40 characters.
            var text = a.Operation == PositionsOperation.LegeAn ? "Position angelegt: " + Kuerze(a.Werte?.GetValueOrDefault("Bezeichnung") ?? a.Anzeige ?? a.Id)
                     : a.Operation == PositionsOperation.Teile ? $"{Name(a)}: geteilt"
                     : a.Operation == PositionsOperation.FuehreZusammen ? $"{a.Ids?.Count ?? 0} Positionen zusammengeführt"
                     : a.Operation == PositionsOperation.Verschiebe ? $"{Name(a)}: verschoben"
                     : a.Operation == PositionsOperation.SetzeWert ? $"{Name(a)}: Werte von Hand"
                     : a.Operation == PositionsOperation.Loesche ? $"{Name(a)}: weggelassen"
                     : a.Operation == PositionsOperation.AlsLangtext ? $"{Name(a)}: {LangtextText(a)}"
                     : $"{Name(a)}: als Rabatt/Zuschlag ohne Position";
            // Structural rows use running number 0 and carry the log number.
            aenderungen.Add(new BelegAenderung(AenderungsArt.PositionsStruktur, string.Empty, 0, text, a.Nr));
        }

        // Orphaned changes come last, each with the reason text from the application result and
        // its own log number.
        foreach (var verwaiste in anwendung?.Verwaist ?? Array.Empty<VerwaisteAenderung>())
            aenderungen.Add(new BelegAenderung(AenderungsArt.PositionsVerwaist, string.Empty, 0, $"Nicht mehr anwendbar: {verwaiste.Text}", verwaiste.Aenderung.Nr));
        // The two local functions below close over positionen and kennungen.
        return aenderungen;

        // A position is named by its running number and, where still shown, its shortened label.
        string Bezeichnung(int nummer) =>
            positionen.FirstOrDefault(p => p.Nummer == nummer) is { Bezeichnung.Length: > 0 } p
                ? $"Position {nummer} „{Kuerze(p.Bezeichnung)}“"
                : $"Position {nummer}";

        // The log entry's own display text wins; otherwise the position it points at.
        string Name(PositionsAenderung a) =>
            !string.IsNullOrWhiteSpace(a.Anzeige) ? Kuerze(a.Anzeige) : Bezeichnung(kennungen.NummerVon(a.Id));
    }

    /// <summary>Der Name für die Aufmachung: ein langer Name wird gekürzt.</summary>
    private static string Kuerze(string text) => text.Length <= 40 ? text : text[..39] + "…";

    /// <summary>
    /// "Vorn" attaches the text to the position below; any other value attaches it to the position
    /// above.
    /// </summary>
    private static string LangtextText(PositionsAenderung a) => a.Art == "Vorn" ? "als Langtext zur Position darunter" : "als Langtext zur Position darüber";

    /// <summary>Die Eingabefelder des Hinweises „Es fehlen Angaben“: was das Annehmen noch braucht.</summary>
    private static List<EingabeAnfrage> Eingaben(HaltGrund halt, Invoice? rechnung, ProfilBetrieb? betrieb, string? pdfPfad)
    {
        // The order of additions is the order the requests appear in the window.
        var felder = new List<EingabeAnfrage>();
        // Without an invoice or a business profile there is nothing to check against, so no
        // request is produced.
        if (rechnung == null || betrieb == null) return felder;
        var firma = LadeFirma(betrieb);
        // When no customer entry matches, kunde is null, and every kunde?.X test below treats the
        // stored value as missing.
        var kunde = KundenStamm.LadeNebenStammdaten(betrieb.StammdatenDatei).Finde(rechnung.Kunde.Name, rechnung.KundenNummer);
        var schonBestaetigt = BelegKorrekturen.Lade(pdfPfad).Select(k => k.Feld)
            .ToHashSet(StringComparer.Ordinal);

        // ── SEPA-Lastschrift ────────────────────────────────────────────────
        // "Ohne Mandatsdaten" chosen for this document answers the mandate question, so it is not
        // asked again.
        var mandatFehlt = halt.Enthaelt(HaltArt.Mandat) || FehltMandat(rechnung, betrieb, firma)
            && !schonBestaetigt.Contains(VerarbeitungsDienst.OhneMandatFeld);
        // The creditor ID is checked on company data only. It does not depend on the customer
        // lookup.
        if (mandatFehlt)
        {
            // Die Gläubiger-ID ist eine Angabe über Ihr Unternehmen, die Mandatsreferenz gehört zum Kunden.
            if (string.IsNullOrWhiteSpace(firma?.GlaeubigerId))
                felder.Add(new EingabeAnfrage("GlaeubigerId", "Gläubiger-ID Ihrer Firma", "Steht in den Lastschrift-Unterlagen Ihrer Bank, z. B. DE98ZZZ09999999999."));
        }
        // The customer-side details are asked only under the same mandate condition as the
        // creditor ID above.
        if (mandatFehlt)
        {
            // The customer number counts as mandate reference only if the company setting says so
            // and the trimmed number passes the validator.
            var kundennummerIstReferenz = firma?.MandatsreferenzIstKundennummer == true && MandatsReferenzValidator.IstGueltig(rechnung.KundenNummer.Trim());
            // The reference is requested only when the invoice, the stored customer and the
            // customer-number rule all fail to provide one.
            if (string.IsNullOrWhiteSpace(rechnung.MandatsReferenz) && string.IsNullOrWhiteSpace(kunde?.MandatsReferenz) && !kundennummerIstReferenz)
                felder.Add(new EingabeAnfrage("MandatsReferenz", "Mandatsreferenz", "Aus dem unterschriebenen Lastschriftmandat, z. B. die Kundennummer; ohne Leerzeichen und Umlaute."));
            // The IBAN may come from the invoice or the stored customer; either one is enough.
            if (string.IsNullOrWhiteSpace(rechnung.KundenIban) && string.IsNullOrWhiteSpace(kunde?.Iban))
                felder.Add(new EingabeAnfrage("KundenIban", "IBAN des Kunden", "Konto, von dem abgebucht wird."));
            // The date is asked only when the stored customer has none and either a reference or
            // IBAN was just requested or one of them is blank on the invoice. It is optional.
            if (felder.Any(e => e.Schluessel == "MandatsReferenz" || e.Schluessel == "KundenIban") || string.IsNullOrWhiteSpace(rechnung.MandatsReferenz) || string.IsNullOrWhiteSpace(rechnung.KundenIban)
                ? kunde?.MandatsDatum == null : false)
                felder.Add(new EingabeAnfrage("MandatsDatum", "Mandat erteilt am", "Optional, z. B. 01.02.2026.", kannLeer: true));
        }

        // ── ZUGFeRD XRechnung-Profil ────────────────────────────────────────
        // The hold stays as printed, but the run takes these values from the customer's stored
        // data: a request that data now answers is no longer open (as with the mandate above).
        if (halt.Enthaelt(HaltArt.LeitwegId) && string.IsNullOrWhiteSpace(kunde?.LeitwegId))
            felder.Add(new EingabeAnfrage("LeitwegId", "Leitweg-ID des Kunden", "Vom öffentlichen Auftraggeber mitgeteilt, z. B. 04011000-1234512345-06."));
        // As with the Leitweg-ID, stored data answers the request even if the hold remains.
        if (halt.Enthaelt(HaltArt.KundenUStId) && string.IsNullOrWhiteSpace(kunde?.UStIdNr))
            felder.Add(new EingabeAnfrage("KundenUStIdNr", "Umsatzsteuer-ID (USt-IdNr.) des Kunden", "Mit Ländercode, z. B. ATU12345678."));

        // ── Land des Kunden ─────────────────────────────────────────────────
        var innergemeinschaftlich = SteuerkategorieRegeln.IstInnergemeinschaftlich(rechnung);
        // The country is asked when the hold names it, or when an intra-community invoice yields
        // no delivery country, and the stored customer has no country. The else branch covers
        // exports, so at most one country request is added.
        if ((halt.Enthaelt(HaltArt.Lieferland) || (innergemeinschaftlich && SteuerkategorieRegeln.Lieferland(rechnung, LadeFirma(betrieb)?.AbsenderLand) == null))
            && string.IsNullOrWhiteSpace(kunde?.Land))
        {
            // When a country can be read from the customer's VAT ID, it is shown in the hint as a
            // suggestion.
            var gesehen = LandAusKundenUStId(rechnung);
            felder.Add(new EingabeAnfrage("KundenLand", "Land des Kunden (Lieferland)",
                gesehen is null
                    ? "Ländercode, z. B. AT – bei EU-Lieferung Pflicht."
                    : $"Ländercode, laut USt-IdNr. des Kunden {gesehen}" + " – bei EU-Lieferung Pflicht."));
        }
        else if ((halt.Enthaelt(HaltArt.AusfuhrLand) || SteuerkategorieRegeln.AusfuhrOhneDrittland(rechnung, LadeFirma(betrieb)?.AbsenderLand))
            && string.IsNullOrWhiteSpace(kunde?.Land))
            felder.Add(new EingabeAnfrage("KundenLand", "Land des Kunden", "Ländercode außerhalb der EU, z. B. CH – bei Ausfuhr Pflicht."));

        // The supplier number is requested on a hold or when the company's seller identification
        // check reports a problem, unless the customer already has one stored.
        if ((halt.Enthaelt(HaltArt.VerkaeuferKennung)
            || (LadeFirma(betrieb) is { } eigeneFirma && StammdatenValidator.PruefeVerkaeuferKennung(eigeneFirma, rechnung) != null))
            && string.IsNullOrWhiteSpace(kunde?.Lieferantennummer))
            felder.Add(new EingabeAnfrage("Lieferantennummer", "Unsere Lieferantennr. beim Kunden",
                "Ohne USt-IdNr. Pflicht, wenn die Firma keine Registernummer hat (Einstellungen → Firma)."));

        // ── Prüfliste: die Straßenanschrift ohne PLZ/Ort ────────────────────
        if (halt.Enthaelt(HaltArt.Anschrift) && (string.IsNullOrWhiteSpace(kunde?.Plz) || string.IsNullOrWhiteSpace(kunde?.Ort)))
        {
            // Street is optional, but postcode and town are required; all three are asked when
            // either postcode or town is missing in the stored data.
            felder.Add(new EingabeAnfrage("KundenStrasse", "Straße und Hausnummer des Kunden", "Optional.", kannLeer: true));
            felder.Add(new EingabeAnfrage("KundenPlz", "Postleitzahl des Kunden", "z. B. 04109"));
            felder.Add(new EingabeAnfrage("KundenOrt", "Ort des Kunden", "z. B. Leipzig"));
        }

        // ── Termine und Benachrichtigungsmail ───────────────────────────────
        if (halt.Enthaelt(HaltArt.Leistungsdatum) || halt.Enthaelt(HaltArt.EuLieferdatum)
            || (innergemeinschaftlich && !SteuerkategorieRegeln.HatLieferdatum(rechnung)))
        {
            // A delivery date already entered as a correction for this document is not asked
            // again.
            if (!schonBestaetigt.Contains("Leistungsdatum"))
                felder.Add(new EingabeAnfrage("Leistungsdatum", "Wann wurde geliefert bzw. die Leistung erbracht?", $"Gilt nur für diesen Beleg, z. B. {rechnung.Datum:dd.MM.yyyy}."));
        }
        // The hint proposes the invoice date plus 14 days; an invoice dated 01.03.2026 shows
        // 15.03.2026.
        if (halt.Enthaelt(HaltArt.Faelligkeit) && !schonBestaetigt.Contains("Faelligkeit"))
            felder.Add(new EingabeAnfrage("Faelligkeit", "Bis wann muss der Kunde zahlen?", $"Gilt nur für diesen Beleg, z. B. {rechnung.Datum.AddDays(14):dd.MM.yyyy}."));
        // A list with only optional requests, such as a lone mandate date, is dropped entirely, so
        // the notice does not open for nothing.
        if (felder.All(e => e.Optional)) felder.Clear();

        // The e-mail request is added after that check, so it can stand alone; it needs a
        // recognised customer name because the address is stored with the customer.
        if (!string.IsNullOrWhiteSpace(rechnung.Kunde.Name))
        {
            var mail = betrieb.Drucker.Mail;
            // The request appears only when sending by mail is active and the customer has no
            // stored address. The hint names what an empty answer does.
            if (mail is { Aktiv: true } && string.IsNullOrWhiteSpace(kunde?.Email))
                felder.Add(new EingabeAnfrage("KundenEmail", "An welche E-Mail-Adresse geht die Rechnung?",
                    "Wird beim Kunden gespeichert. " + (string.IsNullOrWhiteSpace(mail.Empfaenger) ? "Leer lassen = Empfänger im Mailprogramm wählen." : $"Leer lassen = {mail.Empfaenger}."), kannLeer: true));
        }
        // The result may be empty, which means nothing blocks acceptance.
        return felder;
    }

    /// <summary>Ob ein Lastschrift-Beleg ohne Gläubiger-ID, Mandatsreferenz oder IBAN des Kunden dasteht.</summary>
    private static bool FehltMandat(Invoice rechnung, ProfilBetrieb betrieb, Stammdaten? firma)
    {
        // Only direct-debit invoices can lack mandate data.
        if (rechnung.Zahlungsart != Zahlungsart.Lastschrift) return false;
        var kunde = KundenStamm.LadeNebenStammdaten(betrieb.StammdatenDatei).Finde(rechnung.Kunde.Name, rechnung.KundenNummer);
        // The same customer-number rule as in Eingaben applies here, with the customer entry
        // loaded afresh.
        var kundennummerIstReferenz = firma?.MandatsreferenzIstKundennummer == true && MandatsReferenzValidator.IstGueltig(rechnung.KundenNummer.Trim());
        // Any one of the three gaps is enough: no creditor ID, no reference from any source, or no
        // IBAN from invoice or customer.
        if (string.IsNullOrWhiteSpace(firma?.GlaeubigerId)
            || (string.IsNullOrWhiteSpace(rechnung.MandatsReferenz) && string.IsNullOrWhiteSpace(kunde?.MandatsReferenz) && !kundennummerIstReferenz)
            || (string.IsNullOrWhiteSpace(rechnung.KundenIban) && string.IsNullOrWhiteSpace(kunde?.Iban)))
            return true;
        return false;
    }

    /// <summary>
    /// Returns null when the master data file does not exist.
    /// </summary>
    private static Stammdaten? LadeFirma(ProfilBetrieb betrieb)
    {
        // Read, state and JSON errors also yield null, so callers treat unreadable company data
        // like absent data. Other exceptions propagate.
        try
        { return File.Exists(betrieb.StammdatenDatei) ? StammdatenDienst.Lade(betrieb.StammdatenDatei) : null; }
        catch (Exception ausnahme) when (ausnahme is IOException or InvalidOperationException or JsonException)
        { return null; }
    }

    /// <summary>
    /// Maps a request key to the customer field it is stored in; both Leitweg-ID keys go to
    /// "LeitwegId". A null result means the value cannot be stored with the customer, as for
    /// MandatsReferenz or the address fields.
    /// </summary>
    public static string? KundenEingabe(string feldSchluessel) => feldSchluessel switch
    {
        "Lieferantennummer" => "Lieferantennummer",
        "KundenEmail" => "KundenEmail",
        "KundenUStIdNr" => "KundenUStIdNr",
        "KundenLeitwegId" => "LeitwegId",
        "LeitwegId" => "LeitwegId",
        "KundenIban" => "KundenIban",
        _ => null
    };

    /// <summary>
    /// Speichert die bestätigte Eingabe beim Kunden.
    /// </summary>
    /// <returns>Leer im Erfolgsfall, sonst die Meldungen für das Fenster.</returns>
    public IReadOnlyList<string> SpeichereBeimKunden(WartenderBeleg beleg, string feld, string wert)
    {
        // The profile is looked up from the waiting document's printer and company names; it may
        // have been removed since.
        var betrieb = FindeBetrieb(beleg);
        if (betrieb == null) return new[] { $"Drucker '{beleg.DruckerName}' der Firma '{beleg.ProfilName}' gibt es nicht mehr." };
        var kundenFeld = KundenEingabe(feld);
        // Keys without a customer field are rejected before any view is built.
        if (kundenFeld == null) return new[] { "Dieser Wert lässt sich hier nicht beim Kunden speichern." };
        // The view is rebuilt to get the customer name and number as currently recognised on the
        // document.
        var ansicht = Erzeuge(beleg);
        // Without a recognised name no customer entry can be addressed.
        if (string.IsNullOrWhiteSpace(ansicht.KundeName))
            return new[] { "Der Kunde wurde auf dem Beleg nicht erkannt – den Wert bitte unter „Kunden“ eintragen." };
        // Die Kundennummer des Belegs sucht den Stammeintrag unabhängig von der Schreibweise des Namens.
        var rechnung = new Invoice { KundenNummer = ansicht.KundenNummer };
        // The minimal invoice carries only what the lookup needs: name and customer number.
        rechnung.Kunde.Name = ansicht.KundeName;
        // The single value is passed as a one-entry map to the shared input transfer, which writes
        // to the profile's master data file and returns any messages.
        var meldungen = DruckEingaben.Uebernimm(new Dictionary<string, string> { [kundenFeld] = wert }, rechnung, betrieb.StammdatenDatei);
        // Success is logged only when no message came back; the messages themselves are returned
        // unchanged for the window.
        if (meldungen.Count == 0) Protokoll.Info($"Prüffenster: {kundenFeld} für '{ansicht.KundeName}' in den Kundenangaben gespeichert.");
        return meldungen;
    }
}
