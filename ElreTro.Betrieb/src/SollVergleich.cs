/*
 * Loads the expected invoice data for a PDF and compares it field by field with an extracted
 * Invoice, producing a list of FeldVergleich entries. LadeSoll prefers a JSON file next to the PDF
 * and otherwise reads an embedded e-invoice XML, or an XML file with the same base name.
 * Vergleiche adds one entry for each Soll field that is set, then hands over to VergleicheDetails
 * for dates, references, sums, tax rates, single positions and the delivery address. A Soll field
 * that is not set adds no entry. A null Ist still adds entries, but with empty actual text and no
 * match. Amounts ignore the sign and allow one cent of difference. Texts are compared on letters
 * and digits only, in upper case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Versand-Soll: die erwarteten Rechnungsangaben, neben der Rechnung abgelegt (<c>&lt;pdf&gt;.soll.json</c>)
/// oder aus der eingebetteten E-Rechnung. Macht falsche Beträge und abweichende Positionen messbar.
/// </summary>
public static class SollVergleich
{
    /// <summary>Dateiendung der Soll-Datei neben der Rechnung.</summary>
    public const string SollEndung = ".soll.json";

    /// <summary>
    /// Property names are matched case-insensitively when the Soll file is read. The indented
    /// setting only affects writing, for callers that serialize with these same options.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptionen = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Rest hinter dem kürzeren Namen, der nur aus Rechtsformzusätzen besteht.</summary>
    private static readonly System.Text.RegularExpressions.Regex NurRechtsformRest =
        new(
            @"^(?:GGMBH|GMBH|MBH|AG|KGAA|KG|OHG|GBR|UG|HAFTUNGSBESCHRAENKT|EKFM|EK|EV|SE|MBB|PARTG|CO|UND|LTD|INC|BV|NV|SARL|SRL|AS)+$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant
        );

    /// <summary>Absender aus den Soll-Feldern (null, wo keiner hinterlegt ist).</summary>
    public static Absender? AbsenderAus(SollBeleg soll)
    {
        // A sender is only built when a name or a postal code has text. City, VAT ID or IBAN on
        // their own give null.
        if (!string.IsNullOrWhiteSpace(soll.AbsenderName) || !string.IsNullOrWhiteSpace(soll.AbsenderPlz))
        {
            // Missing name, postal code and city become empty strings. Kennungen gets only the
            // non-blank identifiers, under the keys "UStIdNr" and "Iban", so it is empty when
            // neither is set.
            return new Absender(soll.AbsenderName ?? string.Empty, soll.AbsenderPlz ?? string.Empty, soll.AbsenderOrt ?? string.Empty)
            {
                Kennungen = new[]
                {
                    ("UStIdNr", soll.AbsenderUStIdNr),
                    ("Iban", soll.AbsenderIban),
                }
                    .Where(k => !string.IsNullOrWhiteSpace(k.Item2))
                    .ToDictionary(k => k.Item1, k => k.Item2!),
            };
        }
        return null;
    }

    /// <summary>
    /// Soll der Rechnung: liegt neben der PDF eine Soll-Datei, gilt die (der Versand-Entwurf);
    /// sonst die eingebettete E-Rechnung.
    /// </summary>
    public static SollBeleg? LadeSoll(string pdf)
    {
        string datei = SollDateiFuer(pdf);
        // An existing Soll file always takes precedence, and the embedded e-invoice is then read
        // only to fill a missing delivery address.
        if (File.Exists(datei))
        {
            // Errors from reading or parsing the file are not caught here. A file holding the JSON
            // literal null gives null without falling back to the embedded invoice.
            SollBeleg? soll = JsonSerializer.Deserialize<SollBeleg>(File.ReadAllText(datei), JsonOptionen);
            if (soll != null)
            {
                // Marks where the Soll came from, so it can be told apart from the "eingebettete
                // E-Rechnung" source.
                soll.Quelle = "Soll-Datei";
                // Lieferanschrift aus der eingebetteten E-Rechnung, wo die Soll-Datei keine hinterlegt
                soll.Lieferanschrift ??= LadeEingebettet(pdf)?.Lieferanschrift;
            }

            return soll;
        }

        // Only reached when no Soll file exists. The result may be null when the PDF has no
        // readable XML.
        return LadeEingebettet(pdf);
    }

    private static SollBeleg? LadeEingebettet(string pdf)
    {
        try
        {
            // If the PDF has no embedded XML, a sibling file is tried instead, e.g. "a/R1.pdf"
            // leads to "a/R1.xml".
            byte[]? xml = EingebetteteDateien.ErstesXml(pdf);
            if (xml == null)
            {
                string neben = Path.Combine(
                        Path.GetDirectoryName(pdf) ?? ".",
                        Path.GetFileNameWithoutExtension(pdf) + ".xml"
                    );
                if (File.Exists(neben))
                {
                    xml = File.ReadAllBytes(neben);
                }
            }

            // The source label is the same whether the XML came from inside the PDF or from the
            // sibling file.
            return xml == null ? null : Pdf.ERechnungLeser.AlsSoll(xml, "eingebettete E-Rechnung");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            // Unlesbare E-Rechnung: kein Soll, kein Fehler
            return null;
        }
    }

    /// <summary>Pfad der Soll-Datei zu einer Rechnung.</summary>
    public static string SollDateiFuer(string pdf)
    {
        // Example: "a/R1.pdf" gives "a/R1.soll.json". A path without a directory part falls back
        // to ".".
        string ordner = Path.GetDirectoryName(pdf) ?? ".";
        return Path.Combine(ordner, Path.GetFileNameWithoutExtension(pdf) + SollEndung);
    }

    /// <summary>Soll gegen Ist-Felder: Treffer und Abweichungen aller hinterlegten Felder.</summary>
    public static IReadOnlyList<FeldVergleich> Vergleiche(SollBeleg soll, Invoice? ist, bool kundeNachsichtig = false)
    {
        // Entries appear in a fixed order: number, date, customer, net, tax, gross, tax category,
        // position count, then the details.
        List<FeldVergleich> felder = [];
        if (soll.Nummer != null)
        {
            // The numbers match after Normalisiere, so "RE-17/A" and "re 17 a" count as equal.
            felder.Add(new FeldVergleich("Nummer", soll.Nummer, ist?.Nummer ?? "", ist != null && Normalisiere(soll.Nummer) == Normalisiere(ist.Nummer)));
        }

        if (soll.Datum is { } datum)
        {
            // An unset Ist date (default) is shown as empty text. The match check itself compares
            // only the date parts.
            felder.Add(new FeldVergleich("Datum", datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                ist == null || ist.Datum == default ? "" : ist.Datum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                ist != null && ist.Datum.Date == datum.Date));
        }

        // kundeNachsichtig chooses between KundeAehnlich (containment plus a length ratio) and
        // KundeGleich (only legal-form suffixes may differ).
        if (soll.Kunde != null)
        {
            // nachsichtig: ähnliche Namen genügen; sonst darf nur ein Rechtsformzusatz abweichen
            felder.Add(new FeldVergleich("Kunde", soll.Kunde, ist?.Kunde.Name ?? "",
                ist != null && (kundeNachsichtig ? KundeAehnlich(soll.Kunde, ist.Kunde.Name) : KundeGleich(soll.Kunde, ist.Kunde.Name))));
        }

        // Betrag adds nothing when the Soll amount is null. A null Ist amount gives empty text and
        // a mismatch.
        Betrag(felder, "Netto", soll.Netto, ist?.NettoGesamt);
        Betrag(felder, "Steuer", soll.Steuer, ist?.SteuerGesamt);
        Betrag(felder, "Brutto", soll.Brutto, ist?.BruttoGesamt);
        if (soll.Steuerkategorie is { } kategorie)
        {
            // Enum values must be equal. Both sides are shown as enum names.
            felder.Add(new FeldVergleich("Steuerart", kategorie.ToString(), ist?.Steuerkategorie.ToString() ?? "", ist != null && ist.Steuerkategorie == kategorie));
        }

        if (soll.Positionen is { } positionen)
        {
            // Only the number of positions is compared here. Their content is checked in
            // VergleichePosten when Soll.Posten is filled.
            felder.Add(new FeldVergleich("Positionen", positionen.ToString(CultureInfo.InvariantCulture), ist?.Positionen.Count.ToString(CultureInfo.InvariantCulture) ?? "", ist != null && ist.Positionen.Count == positionen));
        }

        // The detail entries are appended to the same list, after the header fields.
        VergleicheDetails(felder, soll, ist);
        return felder;
    }

    /// <summary>Die weiteren Soll-Felder: Daten, Konditionen, Summen, Steuersätze, Positionen, Lieferanschrift.</summary>
    private static void VergleicheDetails(List<FeldVergleich> felder, SollBeleg soll, Invoice? ist)
    {
        // Datumsfelder: Lieferdatum und Leistungszeitraum müssen stimmen wie das Rechnungsdatum
        DatumFeld(felder, "Lieferdatum", soll.LieferDatum, ist?.LieferDatum);
        // DatumFeld uses the same rules as the invoice date: it skips the entry when Soll is unset
        // and compares by calendar day.
        DatumFeld(felder, "LeistungVon", soll.LeistungVon, ist?.LeistungVon);
        DatumFeld(felder, "LeistungBis", soll.LeistungBis, ist?.LeistungBis);
        DatumFeld(felder, "Faellig", soll.Faellig, ist?.FaelligkeitsDatum);

        // Bestellreferenz ohne angehängtes Datum vergleichen
        if (soll.BestellReferenz != null)
        {
            // OhneDatum removes an appended date from the Soll reference. A null result becomes an
            // empty string, and only the Soll side is stripped.
            string bestell = KopfDatenErkenner.OhneDatum(soll.BestellReferenz) ?? string.Empty;
            felder.Add(new FeldVergleich("Bestellung", bestell, ist?.BestellReferenz ?? "", ist != null && Normalisiere(bestell) == Normalisiere(ist.BestellReferenz)));
        }

        if (soll.KundenNummer != null)
        {
            // The customer number is compared like the invoice number, on letters and digits only.
            felder.Add(new FeldVergleich("Kundennr", soll.KundenNummer, ist?.KundenNummer ?? "", ist != null && Normalisiere(soll.KundenNummer) == Normalisiere(ist.KundenNummer)));
        }

        if (soll.Zahlungsart is { } art)
        {
            // The payment method must be the same enum value.
            felder.Add(new FeldVergleich("Zahlungsart", art.ToString(), ist?.Zahlungsart.ToString() ?? "", ist != null && ist.Zahlungsart == art));
        }

        if (soll.Skonto is { } skonto)
        {
            // Only the presence of a discount is compared: any entry in Skonti counts as "ja",
            // whatever its terms.
            felder.Add(new FeldVergleich("Skonto", skonto ? "ja" : "nein", ist == null ? "" : (ist.Skonti.Count > 0 ? "ja" : "nein"), ist != null && ((ist.Skonti.Count > 0) == skonto)));
        }

        // Summen: Zuschläge, Abzüge, geleistete Anzahlungen und zu zahlender Teilbetrag
        Betrag(felder, "Zuschlaege", soll.Zuschlaege, ist?.ZuschlaegeGesamt);
        // Like net, tax and gross: the sign is ignored and one cent of difference is allowed.
        Betrag(felder, "Abzuege", soll.Abzuege, ist?.AbzuegeGesamt);
        Betrag(felder, "Vorauszahlung", soll.Vorauszahlung, ist?.BereitsGezahltGesamt);
        Betrag(felder, "Zahlbetrag", soll.Zahlbetrag, ist?.FaelligerBetrag);

        // Steuersätze: die Menge aller Sätze im Beleg
        if (soll.Steuersaetze is { Count: > 0 } sollSaetze)
        {
            // The rates are compared as sets. Soll [19, 7, 19] becomes "7/19" and matches an Ist
            // with rates 19 and 7 in any order. A null Ist gives an empty list and so always a
            // mismatch.
            List<decimal> istSaetze = ist == null
                ? []
                : ist.SteuerAufstellung().Select(t => t.Satz).Distinct().OrderBy(x => x).ToList();
            List<decimal> erwartet = sollSaetze.Distinct().OrderBy(x => x).ToList();
            felder.Add(new FeldVergleich("Steuersaetze", string.Join("/", erwartet.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture))),
                string.Join("/", istSaetze.Select(x => x.ToString("0.##", CultureInfo.InvariantCulture))), erwartet.SequenceEqual(istSaetze)));
        }

        // Einzelpositionen: Menge, Einheit, Preis, Positionssumme, Satz und Artikeltext je Position
        if (soll.Posten is { Count: > 0 } posten)
        {
            // Only checked when at least one Soll position is given. An empty list adds no
            // entries.
            VergleichePosten(felder, posten, ist);
        }

        // Lieferanschrift gehört zum Beleg wie die Summen
        if (soll.Lieferanschrift is { } ziel)
        {
            // Only compared when the Soll carries a delivery address object. An empty postal code
            // in it means that no different delivery address is expected.
            VergleicheLieferanschrift(felder, ziel, ist);
        }
    }

    /// <summary>Die im Soll hinterlegte Lieferanschrift gegen den erkannten Block der Rechnung.</summary>
    private static void VergleicheLieferanschrift(List<FeldVergleich> felder, SollAnschrift soll, Invoice? ist)
    {
        // An empty postal code is shown as "keine". An empty street leaves a leading ", ", which
        // is trimmed, e.g. ("", "12345", "Ort") gives "12345 Ort".
        static string Text(string strasse, string plz, string ort)
        {
            return plz.Trim().Length == 0 ? "keine" : $"{strasse.Trim()}, {plz.Trim()} {ort.Trim()}".TrimStart(',', ' ');
        }
        // Soll ohne Plz: keine abweichende Lieferanschrift erwartet
        Party? IstAnschrift = ist != null && ist.LieferanschriftWeichtAb ? ist.Lieferanschrift : null;
        // An Ist delivery address only counts when the invoice marks it as different. Otherwise it
        // is treated as absent.
        bool sollOhne = soll.Plz.Trim().Length == 0;
        // With no Ist address, the result matches only if the Soll has no postal code. With an Ist
        // address, the postal codes must be equal after AnschriftNormal, and the street must match
        // unless it is empty in the Soll. The city is shown but not compared.
        bool gleich = ist != null && (IstAnschrift == null
            ? sollOhne
            : !sollOhne && Invoice.AnschriftNormal(soll.Plz) == Invoice.AnschriftNormal(IstAnschrift.Plz)
                && (soll.Strasse.Trim().Length == 0 || Invoice.GleicheStrasse(soll.Strasse, IstAnschrift.Strasse)));
        felder.Add(new FeldVergleich("Lieferanschrift", Text(soll.Strasse, soll.Plz, soll.Ort),
            ist == null ? "" : (IstAnschrift == null ? "keine" : Text(IstAnschrift.Strasse, IstAnschrift.Plz, IstAnschrift.Ort)), gleich));
    }

    /// <summary>Datumsfeld im Vergleich: Soll gesetzt, Ist am selben Tag, sonst Abweichung.</summary>
    private static void DatumFeld(List<FeldVergleich> felder, string feld, DateTime? soll, DateTime? ist)
    {
        // A Soll date that is not set adds no entry.
        if (soll is not { } wert)
        {
            return;
        }

        // An Ist date that is null or default is shown empty and never matches.
        felder.Add(new FeldVergleich(feld, wert.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            ist is { } tatsaechlich && tatsaechlich != default ? tatsaechlich.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "",
            ist is { } korrekt && korrekt.Date == wert.Date));
    }

    /// <summary>Einzelpositionen 1:1 gegen die XML-Positionen, in Belegreihenfolge.</summary>
    private static void VergleichePosten(List<FeldVergleich> felder, List<SollPosition> posten, Invoice? ist)
    {
        // A null Ist gives an empty list, so every checked position is reported as "fehlt".
        List<InvoiceLine> istPos = ist?.Positionen ?? new List<InvoiceLine>();
        // Checks one aspect across all Soll positions that set it. gesetzt filters the positions,
        // sollText and istText build the shown text, and gleich decides the match.
        void Aspekt(string feld, Func<SollPosition, bool> gesetzt, Func<SollPosition, string> sollText, Func<InvoiceLine, string> istText, Func<SollPosition, InvoiceLine, bool> gleich)
        {
            // The original index is kept, so Soll position i is always compared with Ist position
            // i. A Soll position that skips an aspect does not shift the pairing.
            List<(SollPosition Pos, int Index)> gepraeft = posten.Select((p, i) => (p, i)).Where(t => gesetzt(t.p)).ToList();
            if (gepraeft.Count == 0)
            {
                return;
            }

            // Je Aspekt genau ein Eintrag: die erste abweichende Position, sonst die Zahl der geprüften
            foreach ((SollPosition p, int i) in gepraeft)
            {
                // An Ist list that is shorter than the Soll index counts as a mismatch, not as an
                // error.
                if (i >= istPos.Count || !gleich(p, istPos[i]))
                {
                    felder.Add(new FeldVergleich(
                        feld,
                        $"Pos {i + 1}: {sollText(p)}",
                        i >= istPos.Count ? $"Pos {i + 1}: fehlt" : $"Pos {i + 1}: {istText(istPos[i])}",
                        false));
                    // Only the first failing position is reported for each aspect. Later
                    // mismatches stay hidden until that one is resolved.
                    return;
                }
            }

            // When all checked positions pass, both sides show the count, e.g. "3 Pos.".
            felder.Add(new FeldVergleich(feld, $"{gepraeft.Count} Pos.", $"{gepraeft.Count} Pos.", true));
        }

        // Mengen ohne Vorzeichen vergleichen
        Aspekt("Pos.Menge",
            p => p.Menge.HasValue,
            p => p.Menge!.Value.ToString("0.###", CultureInfo.InvariantCulture),
            l => l.Menge.ToString("0.###", CultureInfo.InvariantCulture),
            (p, l) => CentGleich(Math.Abs(p.Menge!.Value), Math.Abs(l.Menge)));
        // A known unit code from Einheiten.Code is used when one exists, otherwise the normalized
        // text. So a code and its written name can match.
        Aspekt("Pos.Einheit",
            p => p.Einheit != null,
            p => p.Einheit!,
            l => l.Einheit,
            (p, l) => (Einheiten.Code(p.Einheit) ?? Normalisiere(p.Einheit)) == (Einheiten.Code(l.Einheit) ?? Normalisiere(l.Einheit)));
        // Einzelpreis mit bis zu vier Nachkommastellen
        Aspekt("Pos.Preis",
            p => p.Einzelpreis.HasValue,
            p => p.Einzelpreis!.Value.ToString("0.00##", CultureInfo.InvariantCulture),
            l => l.NettoEinzelpreis.ToString("0.00##", CultureInfo.InvariantCulture),
            (p, l) => CentGleich(Math.Abs(p.Einzelpreis!.Value), Math.Abs(l.NettoEinzelpreis)));
        // Listenpreis gegen den Einzelpreis vor Rabatt
        Aspekt("Pos.Listenpreis",
            p => Listenpreis(p) != null,
            p => Listenpreis(p)!.Value.ToString("0.00##", CultureInfo.InvariantCulture),
            l => l.Einzelpreis.ToString("0.00##", CultureInfo.InvariantCulture),
            (p, l) => Math.Abs(Math.Abs(Listenpreis(p)!.Value) - Math.Abs(l.Einzelpreis)) <= 0.01m);
        // The Soll line total is compared with the Ist net line amount, without sign and within
        // one cent.
        Aspekt("Pos.Gesamt",
            p => p.Gesamt.HasValue,
            p => p.Gesamt!.Value.ToString("0.00", CultureInfo.InvariantCulture),
            l => l.PositionsNetto.ToString("0.00", CultureInfo.InvariantCulture),
            (p, l) => CentGleich(Math.Abs(p.Gesamt!.Value), Math.Abs(l.PositionsNetto)));
        // Tax rates must be exactly equal. There is no tolerance here.
        Aspekt("Pos.Satz",
            p => p.Steuersatz.HasValue,
            p => p.Steuersatz!.Value.ToString("0.##", CultureInfo.InvariantCulture),
            l => l.Steuersatz.ToString("0.##", CultureInfo.InvariantCulture),
            (p, l) => p.Steuersatz!.Value == l.Steuersatz);
        // Matches when the normalized Soll text appears anywhere in the name and description
        // joined together. The Ist side is only shortened for display.
        Aspekt("Pos.Text",
            p => p.Text != null,
            p => p.Text!,
            l => Kurz(l.Bezeichnung),
            (p, l) => Normalisiere(l.Bezeichnung + l.Beschreibung).Contains(Normalisiere(p.Text)));
        // Uses the same containment test as Pos.Text, so a long text also passes when it stands in
        // the name.
        Aspekt("Pos.Langtext",
            p => p.Langtext != null,
            p => p.Langtext!,
            l => Kurz(l.Beschreibung),
            (p, l) => Normalisiere(l.Bezeichnung + l.Beschreibung).Contains(Normalisiere(p.Langtext)));
    }

    /// <summary>Zwei Werte gelten bis auf einen Cent als gleich.</summary>
    internal static bool CentGleich(decimal a, decimal b) => Math.Abs(a - b) <= 0.01m;

    /// <summary>
    /// Listenpreis der Position: der hinterlegte, sonst aus Einzelpreis und Rabatt zurückgerechnet
    /// und auf Cent gerundet (null, wo beides fehlt).
    /// </summary>
    internal static decimal? Listenpreis(SollPosition p)
    {
        // A list price given directly always wins over the value worked back from the discount.
        if (p.Listenpreis is { } gesetzt)
        {
            return gesetzt;
        }

        // The discount must be strictly between 0 and 100, which keeps the divisor positive.
        // Example: price 10, discount 3 gives 10 / 0.97 = 10.309…, rounded to 10.31.
        if (p.Rabatt is > 0 and < 100 && p.Einzelpreis is { } preis)
        {
            return Math.Round(preis / (1 - p.Rabatt.Value / 100m), 2, MidpointRounding.AwayFromZero);
        }

        return null;
    }

    /// <summary>
    /// Texts longer than 60 characters are cut to 60 and get "…". Line breaks become spaces in both
    /// cases.
    /// </summary>
    private static string Kurz(string text)
    {
        return text.Length > 60 ? text[..60].Replace('\n', ' ') + "…" : text.Replace('\n', ' ');
    }

    /// <summary>
    /// Example: Soll 119.00 and Ist -119.01 give an absolute difference of 0.01, so they match. A
    /// null Ist shows "" and does not match.
    /// </summary>
    private static void Betrag(List<FeldVergleich> felder, string feld, decimal? soll, decimal? ist)
    {
        if (soll is not { } wert)
        {
            return;
        }
        // Beträge ohne Vorzeichen vergleichen
        felder.Add(new FeldVergleich(feld, wert.ToString("0.00", CultureInfo.InvariantCulture), ist?.ToString("0.00", CultureInfo.InvariantCulture) ?? "", ist is { } t && Math.Abs(Math.Abs(t) - Math.Abs(wert)) <= 0.01m));
    }

    /// <summary>Zum Vergleich bereinigt: nur Buchstaben und Ziffern, ohne Groß-/Kleinschreibung.</summary>
    private static string Normalisiere(string wert)
    {
        // Example: "Müller & Co." becomes "MÜLLERCO". Umlauts are kept here and only resolved by
        // Streng.
        char[] behalten = wert.Where(char.IsLetterOrDigit).ToArray();
        return new string(behalten).ToUpperInvariant();
    }

    /// <summary>
    /// Strenger Kundenvergleich: ohne Anrede, Umlaute aufgelöst; gleich, oder hinter dem kürzeren
    /// Namen stehen im längeren nur Rechtsformzusätze.
    /// </summary>
    private static bool KundeGleich(string soll, string ist)
    {
        // Both names lose their salutation, and umlauts and ß are resolved, so "Müller" and
        // "Mueller" are equal.
        string a = Streng(OhneAnrede(soll));
        string b = Streng(OhneAnrede(ist));
        // A name that is empty after cleanup never matches, even if both are empty.
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        if (a == b)
        {
            return true;
        }

        (string Kurz, string Lang) = a.Length < b.Length ? (a, b) : (b, a);
        // Example: "MUELLERGMBHCOKG" against "MUELLER" leaves the rest "GMBHCOKG", which is made
        // only of legal-form words, so it matches. The rest "BAU" fails.
        return Lang.StartsWith(Kurz, StringComparison.Ordinal) && NurRechtsformRest.IsMatch(Lang[Kurz.Length..]);
    }

    /// <summary>
    /// Nachsichtiger Kundenvergleich: ohne Anrede gilt der kürzere Name als dieselbe Partei,
    /// wenn er im längeren steht und mindestens drei Viertel von dessen Länge hat.
    /// </summary>
    private static bool KundeAehnlich(string soll, string ist)
    {
        // Uses Normalisiere without resolving umlauts, unlike the strict comparison.
        string a = Normalisiere(OhneAnrede(soll));
        string b = Normalisiere(OhneAnrede(ist));
        if (a.Length == 0 || b.Length == 0)
        {
            return false;
        }

        if (a == b)
        {
            return true;
        }

        int kurz = Math.Min(a.Length, b.Length);
        int lang = Math.Max(a.Length, b.Length);
        // Example: "MEIERBAU" (8) inside "MEIERBAUAG" (10) gives a ratio of 0.8 and matches.
        // "MEIER" (5) against "MEIERBAU" gives 0.625 and fails.
        return kurz / (double)lang >= 0.75 && (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal));
    }

    private static string Streng(string wert)
    {
        // ß is replaced before upper-casing, and the upper-case umlauts after it, so lower-case
        // umlauts are resolved as well.
        string umlaute = wert.Replace("ß", "ss", StringComparison.Ordinal).ToUpperInvariant()
            .Replace("Ä", "AE", StringComparison.Ordinal)
            .Replace("Ö", "OE", StringComparison.Ordinal)
            .Replace("Ü", "UE", StringComparison.Ordinal);
        return Normalisiere(umlaute);
    }

    /// <summary>Anrede vor dem Namen streichen („Herr“, „Herrn“, „Frau“, „Firma“).</summary>
    private static string OhneAnrede(string name)
    {
        // Only a leading salutation followed by a word boundary is removed, case-insensitively.
        // "Firma Beispielbau" becomes "Beispielbau", while "Frauenhaus" stays as it is.
        return System.Text.RegularExpressions.Regex.Replace(name.Trim(), @"^(herrn?|frau|firma)\b\s*", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
