/*
 * Defines the fixed fields that can be typed in when printing an invoice, checks the entered
 * values, and writes them into the invoice, the customer file kept next to the master data file,
 * and the company master data. Uebernimm works in two passes. The first pass collects every error
 * and returns them without writing anything. The second pass, under a lock on the customer file,
 * applies each value and saves each store only if it was touched. PruefeWert reuses the same rules
 * for live checks, and StehtImBeleg tells whether a value can already be found in the template's
 * text lines.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Die festen Felder, die 'Rechnung drucken' anbietet.
/// </summary>
public static class DruckEingaben
{
    /// <summary>
    /// Lookup table for Feld. Each entry's label becomes the prefix of that field's error messages
    /// in Uebernimm.
    /// </summary>
    public static readonly IReadOnlyList<EingabeFeld> Frei =
    [
        new("LeitwegId", "Leitweg-ID des Kunden", EingabeZiel.Kundenstamm),
        new("KundenLand", "Land des Kunden (z. B. AT)", EingabeZiel.Kundenstamm),
        new("MandatsReferenz", "Mandatsreferenz", EingabeZiel.Kundenstamm),
        new("MandatsDatum", "Datum des Mandats", EingabeZiel.Kundenstamm),
        new("KundenIban", "IBAN des Kunden", EingabeZiel.Kundenstamm),
        new("Steuerkategorie", "Warum keine Mehrwertsteuer?", EingabeZiel.Kundenstamm),
        new("GlaeubigerId", "Gläubiger-ID der eigenen Firma", EingabeZiel.Firmenstammdaten),
        new("BestellReferenz", "Bestellnummer des Kunden", EingabeZiel.NurDieserBeleg),
        new("KundenEmail", "E-Mail des Kunden", EingabeZiel.Kundenstamm),
        new("Faelligkeit", "Fälligkeitsdatum", EingabeZiel.NurDieserBeleg),
        new("Leistungsdatum", "Liefer-/Leistungsdatum", EingabeZiel.NurDieserBeleg),
        new("KundenUStIdNr", "USt-IdNr. des Kunden", EingabeZiel.Kundenstamm),
        new("Lieferantennummer", "Unsere Lieferantennr. beim Kunden", EingabeZiel.Kundenstamm),
        new("KundenStrasse", "Straße des Kunden", EingabeZiel.Kundenstamm),
        new("KundenPlz", "PLZ des Kunden", EingabeZiel.Kundenstamm),
        new("KundenOrt", "Ort des Kunden", EingabeZiel.Kundenstamm),
    ];

    /// <summary>
    /// Month-name fragment, case-insensitive through the inline (?i:) group, spliced into the date
    /// pattern of StehtImBeleg.
    /// </summary>
    private const string AusgeschriebenerMonat =
        @"(?i:jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?)";

    /// <summary>
    /// Matches the key case-insensitively and returns the first hit, or null for a key not in Frei;
    /// Uebernimm reports such a key as an error.
    /// </summary>
    public static EingabeFeld? Feld(string schluessel) =>
        Frei.FirstOrDefault(f => string.Equals(f.Schluessel, schluessel, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Prüft die eingegebenen Werte und übernimmt sie in die Rechnung, den Kundenstamm
    /// und die Firmenstammdaten. Gibt die Fehler zurück; bei Fehlern wird nichts übernommen.
    /// </summary>
    public static IReadOnlyList<string> Uebernimm(IReadOnlyDictionary<string, string> eingaben,
        Invoice rechnung, string stammdatenDatei)
    {
        // Errors are gathered over all inputs rather than stopping at the first one, so every
        // problem is reported at once.
        var fehler = new List<string>();

        foreach (var (schluessel, wert) in eingaben)
        {
            var feld = Feld(schluessel);
            if (feld is null)
            {
                fehler.Add($"'{schluessel}' steht auf dem Beleg bzw. ist nicht frei eingebbar.");
                continue;
            }

            // A null value becomes empty, and a value of only whitespace also counts as empty.
            var wertGetrimmt = (wert ?? string.Empty).Trim();
            if (wertGetrimmt.Length == 0)
            {
                fehler.Add($"{feld.Bezeichnung}: bitte einen Wert eingeben.");
                continue;
            }

            // Pruefe gets the trimmed value and answers null when the value is accepted.
            var pruefung = Pruefe(schluessel, wertGetrimmt);
            if (pruefung is not null)
                fehler.Add($"{feld.Bezeichnung}: {pruefung}");
        }

        // Eine Mandatsreferenz gehört nur zu einem Kunden.
        if (eingaben.TryGetValue("MandatsReferenz", out var neueReferenz) && fehler.Count == 0)
        {
            // Runs only when the first pass found no errors. The customer file is loaded, the
            // invoice's own customer is found by name and number, and any other customer with the
            // same reference (trimmed, ignoring case) is a conflict. For example, if customer A
            // holds "m-1", entering "M-1 " for customer B is rejected.
            var stamm = KundenStamm.LadeNebenStammdaten(stammdatenDatei);
            var eigener = stamm.Finde(rechnung.Kunde.Name, rechnung.KundenNummer);
            if (stamm.Kunden.Any(k => k != eigener
                && string.Equals(k.MandatsReferenz?.Trim(), neueReferenz.Trim(), StringComparison.OrdinalIgnoreCase)))
                fehler.Add($"Mandatsreferenz: '{neueReferenz.Trim()}' ist bereits einem anderen Kunden zugeordnet.");
        }

        // On any error nothing is written to the invoice or to either file.
        if (fehler.Count > 0)
            return fehler;

        var pfadKunden = KundenStamm.PfadNebenStammdaten(stammdatenDatei);
        // The lock on the customer file is held until the method returns, and the file is loaded
        // again under it. The saved list therefore starts from the file's state at lock time
        // rather than from the earlier check.
        using var sperre = DateiSicher.Sperre(pfadKunden);
        var kunden = KundenStamm.LadeNebenStammdaten(stammdatenDatei);
        Kunde? kunde = null;
        Stammdaten? stammdaten = null;

        // Finds or creates the invoice's customer once and caches it in kunde; a non-null kunde
        // later means the customer file must be saved. Fields that go only to this document
        // (BestellReferenz, Faelligkeit, Leistungsdatum) never call it, so they leave the file
        // unchanged.
        Kunde eigenerKunde() => kunde ??= kunden.Finde(rechnung.Kunde.Name, rechnung.KundenNummer) ?? neuerKunde();
        Kunde neuerKunde()
        {
            var neuer = new Kunde
            {
                Name = rechnung.Kunde.Name,
                Kundennummer = rechnung.KundenNummer,
            };
            // A new customer is only added to the in-memory list here; the file is written at the
            // end.
            kunden.Kunden.Add(neuer);
            return neuer;
        }

        foreach (var (schluessel, wert) in eingaben)
        {
            // Values here passed the first pass, so they are not null or blank.
            var daten = wert.Trim();
            // Switches on the key as stored in Frei, so an input key in other letter case still
            // reaches its case; the null-forgiving operator rests on the first pass having
            // rejected unknown keys.
            switch (Feld(schluessel)!.Schluessel)
            {
                case "LeitwegId":
                    rechnung.LeitwegId = daten;
                    eigenerKunde().LeitwegId = daten;
                    break;

                case "KundenLand":
                    // Invoice and customer both get the upper-cased code, e.g. "at" becomes "AT".
                    rechnung.Kunde.Land = daten.ToUpperInvariant();
                    eigenerKunde().Land = daten.ToUpperInvariant();
                    break;

                case "MandatsReferenz":
                    rechnung.MandatsReferenz = daten;
                    eigenerKunde().MandatsReferenz = daten;
                    break;

                case "MandatsDatum":
                    // The mandate date is kept only on the customer, not on the invoice.
                    eigenerKunde().MandatsDatum = RechnungsExtraktor.ParseDatum(daten);
                    break;

                case "KundenIban":
                    // All whitespace is removed and letters upper-cased, so "de89 3704 0044" is
                    // stored as "DE8937040044".
                    var iban = Regex.Replace(daten, @"\s", string.Empty).ToUpperInvariant();
                    rechnung.KundenIban = iban;
                    eigenerKunde().Iban = iban;
                    break;

                case "Steuerkategorie":
                    // Parsed ignoring case. Standard is set directly; any other category goes
                    // through SetzeSteuerfrei with null as second argument, and the customer keeps
                    // the category either way.
                    var steuerkategorie = Enum.Parse<Steuerkategorie>(daten, ignoreCase: true);
                    if (steuerkategorie == Steuerkategorie.Standard)
                        rechnung.Steuerkategorie = Steuerkategorie.Standard;
                    else
                        rechnung.SetzeSteuerfrei(steuerkategorie, null);
                    eigenerKunde().Steuerkategorie = steuerkategorie;
                    break;

                case "GlaeubigerId":
                    // Company master data is loaded only when a creditor ID is entered, and at
                    // most once.
                    stammdaten ??= StammdatenDienst.Lade(stammdatenDatei);
                    stammdaten.GlaeubigerId = Regex.Replace(daten, @"\s", string.Empty).ToUpperInvariant();
                    break;

                case "KundenEmail":
                    rechnung.KundenEmail = daten;
                    eigenerKunde().Email = daten;
                    break;

                case "BestellReferenz":
                    rechnung.BestellReferenz = daten;
                    break;

                case "KundenUStIdNr":
                    // Invoice and customer share the same normalised number.
                    rechnung.KundenUStIdNr = UStIdNrValidator.Normalisiere(daten);
                    eigenerKunde().UStIdNr = rechnung.KundenUStIdNr;
                    break;

                case "Lieferantennummer":
                    rechnung.Lieferantennummer = daten;
                    eigenerKunde().Lieferantennummer = daten;
                    break;

                case "KundenStrasse":
                    rechnung.Kunde.Strasse = daten;
                    eigenerKunde().Strasse = daten;
                    break;

                case "KundenPlz":
                    rechnung.Kunde.Plz = daten;
                    eigenerKunde().Plz = daten;
                    break;

                case "KundenOrt":
                    rechnung.Kunde.Ort = daten;
                    eigenerKunde().Ort = daten;
                    break;

                case "Leistungsdatum":
                    // 'vom 1. Oktober 2026 bis 31. Oktober 2026' meint einen Zeitraum, kein Datum.
                    if (KopfDatenErkenner.LeseZeitraum(daten) is (var von, var bis))
                    {
                        // A recognised period sets start and end and resets LieferDatum to
                        // default, so the invoice carries the period instead of a single date.
                        rechnung.LeistungVon = von;
                        rechnung.LeistungBis = bis;
                        rechnung.LieferDatum = default;
                    }
                    else
                    {
                        // Otherwise a single date; the first pass checked that it parses.
                        rechnung.LieferDatum = RechnungsExtraktor.ParseDatum(daten)!.Value;
                    }
                    break;

                case "Faelligkeit":
                    rechnung.FaelligkeitsDatum = RechnungsExtraktor.ParseDatum(daten)!.Value;
                    break;
            }
        }

        // Each store is written only if the loop touched it: the customer file when a customer was
        // found or created, the master data when they were loaded.
        if (kunde is not null)
            kunden.Speichern(pfadKunden);
        if (stammdaten is not null)
            StammdatenDienst.Speichere(stammdatenDatei, stammdaten);

        // An empty list here means every value was applied.
        return fehler;
    }

    /// <summary>
    /// Für die Live-Prüfung im Formular: prüft den Wert, ohne etwas zu speichern.
    /// </summary>
    public static string? PruefeWert(string schluessel, string wert) =>
        string.IsNullOrWhiteSpace(wert) ? null : Pruefe(schluessel, wert.Trim());

    /// <summary>
    /// The first matching arm decides. A null result means the value is accepted, and keys without
    /// an arm (such as BestellReferenz, Lieferantennummer, KundenStrasse, KundenOrt) are accepted
    /// for any non-empty value. For example, "04011000-1234512345-06" passes the Leitweg-ID pattern
    /// as 8 digits, a part of 10 letters or digits, and a 2-digit end. A postcode must have 3 to 10
    /// letters, digits, spaces or hyphens.
    /// </summary>
    private static string? Pruefe(string schluessel, string wert) => schluessel switch
    {
        "KundenIban" when !IbanValidator.IstGueltig(wert) => "IBAN ungültig.",
        // XRechnung-CIUS: die Leitweg-ID gehört in BT-10.
        "LeitwegId" when
            !Regex.IsMatch(wert, @"^\d{2,12}(-[A-Za-z0-9]{1,30})?-\d{2}$") =>
            "Leitweg-ID ungültig (z. B. 04011000-1234512345-06).",

        "UStIdNr" when !UStIdNrValidator.IstGueltig(wert) => "USt-IdNr. ungültig (z. B. DE123456789).",
        "Iban" when !IbanValidator.IstGueltig(wert) => "IBAN ungültig.",

        "KundenEmail" when !Regex.IsMatch(wert, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") =>
            "keine gültige E-Mail-Adresse.",

        "KundenLand" when !Laendercodes.IstGueltig(wert) =>
            "bitte als gültiges zweistelliges Kürzel (z. B. AT).",

        // Die Referenz darf nur aus zugelassenen Zeichen bestehen.
        "MandatsReferenz" when MandatsReferenzValidator.Pruefe(wert) is { } fehler => fehler,

        "MandatsDatum" when RechnungsExtraktor.ParseDatum(wert) is null =>
            "Datum nicht lesbar (z. B. 01.02.2026).",

        "KundenUStIdNr" when !UStIdNrValidator.IstGueltigKunde(wert) =>
            "USt-IdNr. ungültig (z. B. ATU12345678, NL123456789B01 oder CHE-123.456.789 MWST).",

        "KundenPlz" when !Regex.IsMatch(wert, @"^[A-Za-z0-9 -]{3,10}$") => "PLZ ungültig.",
        "Faelligkeit" or "Leistungsdatum" when RechnungsExtraktor.ParseDatum(wert) is null =>
            "Datum nicht lesbar (z. B. 14.10.2026).",

        "GlaeubigerId" when !Regex.IsMatch(
            Regex.Replace(wert, @"\s", string.Empty),
            @"^[A-Za-z]{2}\d{2}[A-Za-z0-9]{3}[A-Za-z0-9]{1,28}$") =>
            "Gläubiger-ID ungültig (z. B. DE98ZZZ09999999999).",

        "Steuerkategorie" when !Enum.TryParse<Steuerkategorie>(wert, ignoreCase: true, out _) =>
            "unbekannte Steuerart.",

        _ => null,
    };

    /// <summary>
    /// Lässt sich ein eingegebener Wert in der Vorlage wiederfinden?
    /// </summary>
    public static bool StehtImBeleg(IReadOnlyList<List<TextWort>> zeilen, string wert)
    {
        // A blank value is never reported as found.
        var gesucht = wert.Trim();
        if (gesucht.Length == 0)
            return false;

        // Eine Zeile setzt sich aus einzelnen Textstücken zusammen.
        var textzeilen = zeilen.Select(z => string.Join(" ", z.Select(t => t.Text))).ToList();

        // When the value parses as a date and contains a digit, the answer rests only on date
        // matching. Each line is scanned for date-like substrings (day.month.year with 2- or
        // 4-digit year, ISO, slashes, written months), and the lookarounds keep matches from
        // starting or ending inside a longer number. A candidate counts when it parses to the same
        // date, so "01.06.2026" finds "1.6.26" when ParseDatum reads both as that day.
        if (RechnungsExtraktor.ParseDatum(gesucht) is { } datum)
        {
            // Der Druckweg schreibt das Datum immer zweistellig, 01.06.2026. Auf einem
            // Beleg steht es oft auch so: 1.6.26. Der muss wiedererkannt werden.
            if (Regex.IsMatch(gesucht, @"\d"))
            {
                return textzeilen.Any(t => Regex
                    .Matches(t, @"(?<!\d)(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}" +
                        // Auch ausgeschriebene Monatsnamen (deutsch, englisch, französisch, niederländisch).
                        @"|\d{1,2}\.?\s+" + AusgeschriebenerMonat + @"\.?,?\s+\d{4}" +
                        @"|" + AusgeschriebenerMonat + @"\.?\s+\d{1,2}\s*,?\s+\d{4}" +
                        @"|\d{1,2}-" + AusgeschriebenerMonat + "-\\d{4})" +
                        @"(?!\d|\.\d)")
                    .Any(m => RechnungsExtraktor.ParseDatum(m.Value) == datum));
            }
        }

        // Values of only digits, dots, commas and an optional leading minus are compared as
        // amounts against each single text piece, after trimming a trailing '-' or '€'. Signs are
        // ignored and a difference below 0.005 counts as equal, so "1.234,50" finds "1.234,50-" if
        // TryParseDezimal reads both as 1234.50.
        if (Regex.IsMatch(gesucht, @"^-?[\d.,]+$") &&
            RechnungsExtraktor.TryParseDezimal(gesucht, out var betrag))
        {
            // Ein Betrag steht in der Vorlage oft als eigenes Textstück, getrennt von
            // Währung und Beschriftung. Gefunden ist er, wenn irgendein Textstück ihn meint.
            return zeilen.SelectMany(z => z).Any(t =>
                Regex.IsMatch(t.Text.Trim(), @"\d")
                && RechnungsExtraktor.TryParseDezimal(t.Text.Trim().TrimEnd('-', '€'), out var belegbetrag)
                && Math.Abs(Math.Abs(belegbetrag) - Math.Abs(betrag)) < 0.005m);
        }

        // Ohne Satz- und Leerzeichen, Groß und Klein: 'DE89370400440532013000' steht auf der
        // Vorlage als 'DE89 3704 0044 0532 0130 00', und 'Handwerksmuster GmbH' als
        // 'Handwerksmuster  GmbH'.
        var kompakt = Kompakt(gesucht);
        // Fallback: the compacted value must occur inside a compacted line. A value with no
        // letters or digits compacts to empty and is not found.
        return kompakt.Length > 0 && textzeilen.Any(t => Kompakt(t).Contains(kompakt, StringComparison.Ordinal));
    }

    /// <summary>
    /// Keeps only characters that char.IsLetterOrDigit accepts, which includes letters such as 'ä',
    /// and upper-cases the result.
    /// </summary>
    private static string Kompakt(string text) =>
        new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
