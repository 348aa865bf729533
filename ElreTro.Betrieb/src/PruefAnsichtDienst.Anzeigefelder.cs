/*
 * Builds parts of the review view for a waiting document and applies what the user enters in the
 * review window. UebernimmBedeutung stores a meaning for a label in the printer profile's template
 * database, and Ergaenze checks and applies entered values, saving due date and service date as
 * corrections for this document only. The private builders add PruefFeld rows to a shared list:
 * the totals block comes from the invoice together with a callback that finds where an amount is
 * printed, and the sender, contact, payment and format rows come from the company master data. A
 * row whose value is found on the page is green and carries its location; otherwise it is yellow
 * or red with a hint. Failures come back as messages or message lists rather than exceptions.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Prüfansicht eines wartenden Belegs und die Nacharbeit daraus.
/// </summary>
public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle,
    ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>
    /// Returns null on success and a message otherwise. Only I/O, invalid-operation, JSON and
    /// SQLite exceptions are caught, so any other exception reaches the caller.
    /// </summary>
    public string UebernimmBedeutung(WartenderBeleg beleg, BedeutungsVorschlag vorschlag, string vorlage)
    {
        var profil = FindeBetrieb(beleg);
        // A profile whose template database file is missing is reported like a vanished printer,
        // so nothing is opened.
        if (profil is null || !File.Exists(profil.TemplateDbDatei))
        {
            return $"Drucker '{beleg.DruckerName}' der Firma '{beleg.ProfilName}' gibt es nicht mehr.";
        }

        try
        {
            // The `using` disposes the template store right after the single save, including when
            // the save throws.
            using var templates = profil.OeffneVorlagen();
            templates.SpeichereLexikonEintrag(BedeutungsFinder.BaueEintrag(vorschlag, vorlage));
            // The log text treats a blank template name as an entry for every layout of the
            // company.
            Protokoll.Info(
                $"Lexikon ergänzt: '{vorschlag.Label}' bedeutet {vorschlag.Rolle} " +
                $"{(string.IsNullOrWhiteSpace(vorlage) ? "für alle Layouts der Firma" : "für Layout '" + vorlage + "'")} " +
                "(im Prüffenster übernommen).");
            return null;
        }
        catch (Exception ausnahme) when (ausnahme is IOException or InvalidOperationException
            or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException)
        {
            return "Bedeutung konnte nicht gespeichert werden: " + ausnahme.Message;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: profile, rebuilt view, recognised customer, required inputs,
    /// applying the inputs, per-document corrections. An empty message list means success, and each
    /// earlier step returns before anything is written.
    /// </summary>
    public EingabeErgebnis Ergaenze(WartenderBeleg beleg, IReadOnlyDictionary<string, string> eingaben)
    {
        var profil = FindeBetrieb(beleg);
        if (profil is null)
        {
            return new EingabeErgebnis([$"Drucker '{beleg.DruckerName}' der Firma '{beleg.ProfilName}' gibt es nicht mehr."]);
        }

        // The view is rebuilt here because it decides which inputs exist and which of them are
        // optional.
        var sicht = Erzeuge(beleg);
        if (string.IsNullOrWhiteSpace(sicht.KundeName))
        {
            return new EingabeErgebnis(KundeNichtErkannt);
        }

        // A fresh invoice that starts with only the customer number and name;
        // DruckEingaben.Uebernimm receives it together with the master-data file.
        var rechnung = new Invoice { KundenNummer = sicht.KundenNummer };
        rechnung.Kunde.Name = sicht.KundeName;
        // Blank values are dropped and the rest are trimmed, so an input holding only spaces
        // counts as missing. Example: {"A": " x ", "B": "  "} becomes {"A": "x"}.
        var ausgefuellt = eingaben
            .Where(e => !string.IsNullOrWhiteSpace(e.Value))
            .ToDictionary(e => e.Key, e => e.Value.Trim());
        // An input is still open when it is not optional and has no non-blank value; one message
        // is produced per open input.
        var offen = sicht.Eingaben.Where(e => !e.Optional && !ausgefuellt.ContainsKey(e.Schluessel)).ToList();
        if (offen.Count > 0)
        {
            // The label from DruckEingaben is preferred, and the view's own label is used when
            // that lookup yields null.
            return new EingabeErgebnis(offen
                .Select(e => (DruckEingaben.Feld(e.Schluessel)?.Bezeichnung ?? e.Bezeichnung) + ": bitte einen Wert eingeben.")
                .ToList());
        }

        // The corrections below are only written once this returns no errors, so rejected input
        // leaves no per-document override behind.
        var fehler = DruckEingaben.Uebernimm(ausgefuellt, rechnung, profil.StammdatenDatei);
        if (fehler.Count > 0)
        {
            return new EingabeErgebnis(fehler);
        }

        // Fälligkeit und Leistungsdatum gelten zusätzlich als Sonderwert nur für diesen Beleg.
        if (ausgefuellt.TryGetValue("Faelligkeit", out var faelligkeit))
        {
            // Stored under the document's PDF path, so the due date applies to this document
            // alone.
            BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur("Faelligkeit", faelligkeit, 0, 0, 0));
        }

        if (ausgefuellt.TryGetValue("Leistungsdatum", out var leistungsdatum))
        {
            BelegKorrekturen.Setze(beleg.PdfPfad, new FeldKorrektur("Leistungsdatum", leistungsdatum, 0, 0, 0));
        }

        Protokoll.Info($"Prüffenster: {string.Join(", ", ausgefuellt.Keys)} für '{sicht.KundeName}' gespeichert.");
        return new EingabeErgebnis([]);
    }

    /// <summary>
    /// Same entry point as the other follow-up actions, differing only in the action passed.
    /// </summary>
    public NacharbeitErgebnis ErneutVerarbeiten(WartenderBeleg beleg) => Fuehre(beleg, BelegAktion.ErneutVerarbeiten);

    /// <summary>Die Worte dürfen mit oder ohne Zwischenraum aufeinander folgen.</summary>
    private static Regex WortabstandsMuster(string[] worte) =>
        MusterCache.GetOrAdd(string.Join(@"\s*", worte.Select(Regex.Escape)),
            static muster => new Regex(muster, RegexOptions.Compiled));

    /// <summary>Bezeichnung eines Abschlags: ohne Bezug „Anzahlung“ mit Nummer, sonst
    /// „Abschlag“ mit Nummer und – wenn der Bezug nicht schon so beginnt – dem Bezug
    /// in Klammern.</summary>
    internal static string AbschlagsBezeichnung(string referenz, string nummer) =>
        string.IsNullOrWhiteSpace(referenz) ? $"Anzahlung{nummer}"
        : referenz.StartsWith("Abschlag ", StringComparison.Ordinal) ? $"Abschlag{nummer}"
        : $"Abschlag{nummer} ({referenz})";

    /// <summary>Ob aus dem Beleg ein Gesamtbetrag oder eine Steuersumme gelesen wurde.</summary>
    internal static bool SummeGedrucktVerglichen(VerarbeitungsErgebnis ergebnis) =>
        ergebnis.ExtrahierteWerte.ContainsKey(RegionRolle.BruttoSumme) ||
        ergebnis.ExtrahierteWerte.ContainsKey(RegionRolle.SteuerSumme);

    /// <summary>Schlüssel, unter dem die Bestätigung eines Feldes für diesen Beleg
    /// gespeichert wird.</summary>
    internal static string BestaetigtFeld(PruefFeld feld) => BestaetigtPraefix + feld.Schluessel + "|" + feld.Bezeichnung;

    /// <summary>
    /// With an empty value the hint text is confirmed instead, which ties the confirmation to what
    /// the user actually saw. Example: Wert "" and Hinweis "fehlt" give "fehlt".
    /// </summary>
    internal static string BestaetigtWert(PruefFeld feld) => feld.Wert.Length > 0 ? feld.Wert : feld.Hinweis;

    /// <summary>
    /// Only an unfilled field can turn green, and only when the first correction under its
    /// confirmation key still equals the current value or hint. If the shown value changes later,
    /// the confirmation no longer matches and the field keeps its original colour. A null
    /// correction list makes the pattern fail and returns the field unchanged.
    /// </summary>
    private static PruefFeld Bestaetigt(PruefFeld feld, IReadOnlyList<FeldKorrektur> korrekturen) =>
        PruefBewertung.IstUnbelegt(feld) && korrekturen?.FirstOrDefault(k => k.Feld == BestaetigtFeld(feld)) is { Wert: var wert }
        && wert == BestaetigtWert(feld)
            ? feld with { Ampel = Ampel.Gruen, Hinweis = "mit dem Beleg verglichen und bestätigt (nur dieser Beleg)" }
            : feld;

    /// <summary>Der Summenblock: Positionssumme, Zu- und Abschläge, jeweils mit der
    /// Stelle im Beleg, an der der Betrag steht.</summary>
    private static void SummenblockFelder(List<PruefFeld> felder, Invoice r, Func<decimal, decimal, Markierung> betragsstelle,
        IReadOnlyList<FeldKorrektur> korrekturen)
    {
        // Amounts are negated for credit notes printed with a minus sign, then formatted with two
        // decimals in the De culture.
        string Geld(decimal betrag) => (r.GutschriftMitMinus ? -betrag : betrag).ToString("N2", De) + " €";
        // First an exact search (tolerance 0) for the net sum of the positions.
        var spitzenwert = betragsstelle(r.PositionenGesamt, 0m);
        var hinweis = "vor Zu- und Abschlägen – wie im Beleg";
        // Gross per position, rounded to cents away from zero before summing. Example: net 100.00
        // at 19 gives 119.00; two such lines give 238.00.
        var brutto = r.Positionen.Sum(p => Math.Round(p.PositionsNetto * (1 + p.Steuersatz / 100m), 2, MidpointRounding.AwayFromZero));
        // The gross search only runs when the net sum was not found and gross differs from net.
        // Its 0.02 tolerance absorbs the per-line rounding.
        if (spitzenwert is null && brutto != r.PositionenGesamt)
        {
            var bruttomarke = betragsstelle(brutto, 0.02m);
            if (bruttomarke is not null)
            {
                spitzenwert = bruttomarke;
                hinweis = "vor Zu- und Abschlägen – im Beleg brutto (markiert), netto umgerechnet";
            }
        }
        // Found means green with the page location and the origin set to the document. Not found
        // means yellow, computed, with no location.
        felder.Add(spitzenwert is not null
            ? new PruefFeld("Positionssumme", "Summe der Positionen", Geld(r.PositionenGesamt), Ampel.Gruen, hinweis, spitzenwert, FeldHerkunft.Beleg, "BT-106", "")
            : new PruefFeld("Positionssumme", "Summe der Positionen", Geld(r.PositionenGesamt), Ampel.Gelb,
                SummeBerechnet, null, FeldHerkunft.Automatisch, "BT-106", "Summe der Positionen unten"));
        // The counter starts at 1 for each list and is reset for deductions, because the
        // correction field names are numbered separately for surcharges and deductions.
        var nummer = 0;
        foreach (var zuschlag in r.Zuschlaege)
        {
            nummer++;
            // A blank surcharge label falls back to "Zuschlag"; other labels are trimmed.
            Zeile("Zuschlag", string.IsNullOrWhiteSpace(zuschlag.Bezeichnung) ? "Zuschlag" : zuschlag.Bezeichnung.Trim(),
                Geld(zuschlag.Betrag), zuschlag.Betrag, zuschlag.Steuersatz, "BT-99",
                BelegKorrekturen.ZuAbschlagSatzFeld(r, false, nummer),
                BelegKorrekturen.ZuAbschlagSatzFeld(false, nummer));
        }

        nummer = 0;
        foreach (var abzug in r.Abzuege)
        {
            nummer++;
            // Deductions are shown as "− " plus the absolute amount whatever their stored sign,
            // but the raw amount is what gets searched.
            Zeile("Abzug", string.IsNullOrWhiteSpace(abzug.Bezeichnung) ? "Abzug" : abzug.Bezeichnung.Trim(),
                "− " + Math.Abs(abzug.Betrag).ToString("N2", De) + " €", abzug.Betrag, abzug.Steuersatz, "BT-92",
                BelegKorrekturen.ZuAbschlagSatzFeld(r, true, nummer),
                BelegKorrekturen.ZuAbschlagSatzFeld(true, nummer));
        }

        // Adds one surcharge or deduction row and reuses the location callback and the correction
        // list of the enclosing method.
        void Zeile(string schluessel, string bezeichnung, string wert, decimal betrag,
            decimal steuersatz, string bt, string feld, string altFeld)
        {
            // As with the sum, an exact match is tried first.
            var stelle = betragsstelle(betrag, 0m);
            var hinweis = string.Empty;
            // The gross fallback needs a positive rate and searches the absolute amount with one
            // cent of tolerance. Example: 50.00 at 19 % is searched as 59.50.
            if (stelle is null && steuersatz > 0)
            {
                var brutto = betragsstelle(Math.Round(Math.Abs(betrag) * (1 + steuersatz / 100m), 2, MidpointRounding.AwayFromZero), 0.01m);
                if (brutto is not null)
                {
                    stelle = brutto;
                    hinweis = "im Beleg brutto (markiert), netto mit " + steuersatz.ToString("0.##", De) + " % umgerechnet";
                }
            }

            // Both the current and the older correction field name count; entries marked
            // GibtEsNicht do not. A null list gives null, which is not true.
            if (korrekturen?.Any(u => (u.Feld == feld || u.Feld == altFeld) && !u.GibtEsNicht) == true)
            {
                // Empty parts are dropped, so the " · " separator only appears between two real
                // notes.
                hinweis = string.Join(" · ", new[] { hinweis, "Steuersatz " + steuersatz.ToString("0.##", De) + " % eingetragen (Nur dieser Beleg)" }
                    .Where(v => v.Length > 0));
            }
            // The origin stays "document" even when the amount was not found; only the colour and
            // hint show the miss.
            felder.Add(new PruefFeld(schluessel, bezeichnung, wert, stelle is not null ? Ampel.Gruen : Ampel.Gelb,
                stelle is not null ? hinweis : string.Join(" · ", new[] { "so nicht im Beleg gefunden – bitte vergleichen", hinweis }
                    .Where(w => w.Length > 0)),
                stelle, FeldHerkunft.Beleg, bt, string.Empty));
        }
    }

    /// <summary>Ländercode aus der Umsatzsteuer-Nummer des Kunden – oder aus der ersten
    /// nicht deutschen Nummer auf dem Beleg; DE gilt nicht.</summary>
    internal static string LandAusKundenUStId(Invoice r)
    {
        // The customer's own VAT number wins. Only when it is blank is the first number on the
        // document that does not start with "DE" used.
        var kennung = string.IsNullOrWhiteSpace(r.KundenUStIdNr)
            ? r.UStIdNrnAufBeleg.FirstOrDefault(n => !n.StartsWith("DE", StringComparison.Ordinal))
            : r.KundenUStIdNr;
        // A German code or an unrecognised number yields null. A customer number starting with DE
        // therefore gives null without falling back to the other numbers on the document.
        return Laendercodes.AusUStIdNr(kennung) is var code and not null and not "DE" ? code : null;
    }

    /// <summary>Ob links vor der Stelle, auf derselben Zeile, ein Wort mit Buchstaben
    /// steht.</summary>
    internal static bool Beschriftet(IReadOnlyList<TextWort> woerter, Markierung stelle) =>
        woerter.Any(w => w.Seite == stelle.Seite && w.X + w.Breite <= stelle.X + 1 &&
            Math.Abs(w.Y - (stelle.Y + 2)) < 2.5 && w.Text.Any(char.IsLetter));

    /// <summary>Ob nach der Stelle – rechts daneben auf derselben Zeile, weiter unten
    /// oder auf späteren Seiten – nur Beträge stehen, die schon bekannten Markierungen
    /// gehören.</summary>
    internal static bool NurBekannteBetraegeDanach(IReadOnlyList<TextWort> woerter, Markierung stelle,
        IReadOnlyCollection<Markierung> bekannt) =>
        woerter.Where(w => w.Seite > stelle.Seite ||
                (w.Seite == stelle.Seite && (w.Y < stelle.Y ||
                    (Math.Abs(w.Y - (stelle.Y + 2)) < 2.5 && w.X >= stelle.X + stelle.Breite - 1))))
            .Where(w => Fundstellen.GeldBetraege(w.Text).Any())
            .All(w => bekannt.Any(m => Fundstellen.Ueberlappt(m, new Markierung(w.Seite, w.X, w.Y, w.Breite, Math.Max(w.Hoehe, 7)))));

    /// <summary>
    /// Appends sender, contact, payment and format rows, and relabels a "SteuerSumme" row that is
    /// already in the list. That row must be added before this runs, or the relabel is skipped.
    /// </summary>
    private static void Rechnungsbild(List<PruefFeld> felder, Invoice r, ProfilBetrieb betrieb, Stammdaten firma,
        string kundenQuelle)
    {
        // Without company data, both the sender rows and the bank or creditor rows further down
        // are left out.
        if (firma is not null)
        {
            Wert(felder, "AbsenderName", "Firma", firma.AbsenderName, FeldHerkunft.Firma, "BT-27", "Einstellungen → Firma, „Firmenname“",
                Rechtsformen.KurznameHinweis(firma.AbsenderName, firma.Rechtsform));
            Wert(felder, "AbsenderAnschrift", "Anschrift", string.Join(" · ", new[] { firma.AbsenderStrasse, (firma.AbsenderPlz + " " + firma.AbsenderOrt).Trim() }.Where(t => !string.IsNullOrWhiteSpace(t))),
                FeldHerkunft.Firma, "BG-5", "Einstellungen → Firma", "");
            // The sender VAT number row is omitted when the invoice does not need it.
            if (!StammdatenValidator.UStIdNrEntfaellt(r))
            {
                Wert(felder, "AbsenderUStIdNr", "USt-IdNr.", firma.UStIdNr, FeldHerkunft.Firma, "BT-31", "Einstellungen → Firma", "");
            }

            // A non-null result is an error text: it becomes a red row with an empty value and the
            // text as its hint.
            var kennung = StammdatenValidator.PruefeVerkaeuferKennung(firma, r);
            if (kennung is not null)
            {
                felder.Add(new PruefFeld("VerkaeuferKennung", "Kennung der Firma", string.Empty, Ampel.Rot, kennung, null, FeldHerkunft.Firma,
                    "BT-29/BT-30", "Einstellungen → Firma"));
            }
            Wert(felder, "AbsenderSteuernummer", "St.-Nr.", firma.Steuernummer, FeldHerkunft.Firma, "BT-32", "Einstellungen → Firma", "");
            Wert(felder, "AbsenderRegister", "Register", firma.RegisternummerFuerXml() ?? string.Empty, FeldHerkunft.Firma, "BT-30", "Einstellungen → Firma", "");
        }
        // A routing ID replaces the e-mail row; otherwise only the first entry of a list split on
        // ';' or ',' is shown.
        if (!string.IsNullOrWhiteSpace(r.LeitwegId))
        {
            Wert(felder, "KundenLeitwegId", "Leitweg-ID", r.LeitwegId, FeldHerkunft.Kunden, "BT-10", kundenQuelle + ", Feld „Leitweg-ID“", "");
        }
        else
        {
            Wert(felder, "KundenEmail", "E-Mail", r.KundenEmail.Split(';', ',')[0], FeldHerkunft.Kunden, "BT-49", kundenQuelle + ", Feld „E-Mail“ – auch Empfänger beim Versand", "");
        }

        // Relabelled only when all positions share one rate and the category is standard. Example:
        // every line at 19 gives "USt 19 %".
        var steuerSaetze = r.Positionen.Select(p => p.Steuersatz).Distinct().ToList();
        var steuerZeile = felder.FindIndex(f => f.Schluessel == "SteuerSumme");
        if (steuerZeile >= 0 && steuerSaetze.Count == 1 && r.Steuerkategorie == Steuerkategorie.Standard)
        {
            felder[steuerZeile] = felder[steuerZeile] with { Bezeichnung = "USt " + steuerSaetze[0].ToString("0.##", De) + " %" };
        }
        // The payment-term text is split into lines, empty and '#'-prefixed lines are dropped, and
        // the rest is joined with spaces.
        Wert(felder, "Zahlungsbedingung", "Bedingung",
            string.Join(" ", (ElreTro.Pdf.ZugferdXmlGenerator.Zahlungsbedingung(r) ?? string.Empty)
                .Split('\n').Where(z => z.Length > 0 && !z.StartsWith('#'))),
            FeldHerkunft.Automatisch, "BT-20", "Aus Fälligkeit und Skonto gebildet", "");
        // IBAN and BIC only for bank transfer, the creditor ID only for direct debit; other
        // payment types get no bank row.
        if (firma is not null && r.Zahlungsart == Zahlungsart.Ueberweisung)
        {
            Wert(felder, "AbsenderIban", "IBAN", Iban(firma.Iban), FeldHerkunft.Firma, "BT-84", "Einstellungen → Firma, Bankverbindung", "");
            Wert(felder, "AbsenderBic", "BIC", firma.Bic, FeldHerkunft.Firma, "BT-86", "Einstellungen → Firma, Bankverbindung", "");
        }
        else if (firma is not null && r.Zahlungsart == Zahlungsart.Lastschrift)
        {
            Wert(felder, "GlaeubigerId", "Gläubiger-ID", firma.GlaeubigerId, FeldHerkunft.Firma, "BT-90", "Einstellungen → Firma", "");
        }

        // The format row needs the printer profile for both the target format and the printer
        // name.
        if (betrieb is not null)
        {
            Wert(felder, "Format", "Format", FormatText(betrieb.Zielformat) + " · " + BelegartText(r), FeldHerkunft.Firma, "BT-3",
                "Einstellungen → Drucker „" + betrieb.Drucker.Name + "“, E-Rechnungs-Format; die Belegart erkennt das Layout", "");
        }
    }

    /// <summary>IBAN in Vierergruppen – nur zur Anzeige.</summary>
    private static string Iban(string iban)
    {
        // Keeps letters and digits only and upper-cases them; a null IBAN becomes an empty string
        // and yields "".
        var kompakt = new string((iban ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // (length + 3) / 4 is the number of groups, rounded up, and the last group may be shorter.
        // Example: 22 characters give 6 groups, the last with 2 characters.
        return string.Join(" ", Enumerable.Range(0, (kompakt.Length + 3) / 4)
            .Select(i => kompakt.Substring(i * 4, Math.Min(4, kompakt.Length - i * 4))));
    }

    /// <summary>
    /// Any format other than the two XRechnung variants is shown as ZUGFeRD.
    /// </summary>
    private static string FormatText(ZugferdFormat format) => format switch
    {
        ZugferdFormat.XRechnungCii => "XRechnung (CII)",
        ZugferdFormat.XRechnungUbl => "XRechnung (UBL)",
        _ => "ZUGFeRD (EN 16931)",
    };

    /// <summary>Belegart mit ihrem Typcode.</summary>
    internal static string BelegartText(Belegart art) => art switch
    {
        Belegart.Gutschrift => "Gutschrift (381)",
        Belegart.Rechnungskorrektur => "Rechnungskorrektur (384)",
        _ => "Rechnung (380)",
    };

    /// <summary>Im Lauf kommt aus einer Rechnungskorrektur für das XML eine Gutschrift
    /// (<see cref="Invoice.BelegartFuerERechnung"/>) – sagen, als was der Stoff verarbeitet wird.</summary>
    internal static string BelegartText(Invoice r) =>
        r.Belegart == Belegart.Rechnungskorrektur && r.BelegartFuerERechnung == Belegart.Gutschrift
            ? "Rechnungskorrektur, als Gutschrift (381)"
            : r.Belegart != Belegart.Automatisch ? BelegartText(r.Belegart)
            : r.BelegartName + " (" + r.TypCode + ")";

    /// <summary>Ausländische Postleitzahlen tragen den Ländercode voraus (CH-8104,
    /// NL-1234 AB) – deutsche bleiben ohne Vorsatz, wie sie gedruckt stehen.</summary>
    private static string LandVorPlz(string land)
    {
        // The code is only prefixed, with a hyphen, when it is non-German and exactly two letters
        // long.
        var code = Laendercodes.AusKuerzel(land);
        return code is not null and not "DE" && code.Length == 2 ? code + "-" : string.Empty;
    }

    /// <summary>
    /// At most the first two offers are named, joined with "und".
    /// </summary>
    public static string FaelligkeitFrage(IReadOnlyList<AngabenAngebot> angebote) =>
        "kein Zahlungsziel auf dem Beleg gelesen – dort steht aber " +
        string.Join(" und ", angebote.Take(2).Select(a => a.Text)) + ". Ist das die Fälligkeit? " +
        "(unter „Auf dem Beleg steht noch“ zuordnen)";
}
