/*
 * Parses the bytes of an embedded e-invoice into an ERechnungBeleg, picking the CII or UBL reader
 * from the root element and filling the same result type from either syntax. Every lookup goes
 * through small helpers that match elements by local name only, so any namespace prefix works.
 * These helpers turn absent elements into empty strings or null numbers and dates instead of
 * throwing. Lese loads the XML once and hands the root to LeseCii or LeseUbl, which read the
 * header, parties, lines, allowances, taxes, totals and payment means through dedicated mapping
 * methods. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ElreTro.Pdf;

/// <summary>
/// Liest die eingebettete E-Rechnung in einen <see cref="ERechnungBeleg"/> — in beiden Syntaxen, CII und UBL.
/// Nicht ob die XML regeltreu ist, interessiert hier, sondern ihr Inhalt.
/// <para>
/// Namensräume werden ignoriert. Wo ein Element einen eigenen Wert verdient — ein Betrag, ein Datum — und fehlt,
/// ist daraus <c>null</c>, nie ein Nullwert, der so aussähe wie gemessen. Texte liegen getrimmt und ohne
/// Zeilenumbrüche vor; nur freie Textfelder behalten ihre Zeilen.
/// </para>
/// </summary>
public static class ERechnungBelegLeser
{
    /// <summary>CII braucht keinen solchen Fingerzeig — das Wurzelelement nennt die Syntax selbst.</summary>
    private const string UblNamensraum = "urn:oasis:names:specification:ubl:schema:xsd:";

    /// <summary>
    /// Fixed culture for all number and date parsing, so a decimal point is always read as "."
    /// whatever the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Die XML-Datei als Beleg; Ausnahme, wenn es gar keine lesbare E-Rechnung ist. Nicht regeltreu gebaut, ist sie lesbar.</summary>
    public static ERechnungBeleg Lese(byte[] xml)
    {
        // A null array is rejected before any parsing starts.
        ArgumentNullException.ThrowIfNull(xml);

        XDocument doc;
        try
        {
            using var strom = new MemoryStream(xml);
            // The reader forbids DTDs and resolves no external resources, so a document with a
            // DOCTYPE fails with an XmlException instead of being processed.
            using var leser = XmlReader.Create(strom, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            // The whole tree is loaded into memory; every later lookup works on this tree.
            doc = XDocument.Load(leser);
        }
        catch (XmlException fehler)
        {
            // Only XmlException is converted; its message is appended and it is kept as the inner
            // exception, so callers handle a single exception type for unreadable input.
            throw new ERechnungLeseException("Die Datei ist kein lesbares XML: " + fehler.Message, fehler);
        }

        var wurzel = doc.Root ?? throw new ERechnungLeseException("Die Datei ist leer.");
        // CII is recognized by the local name of the root alone, whatever namespace it carries.
        if (wurzel.Name.LocalName == "CrossIndustryInvoice")
        {
            return LeseCii(wurzel);
        }
        // UBL needs both the root name Invoice or CreditNote and a namespace that begins with the
        // UBL schema prefix; an Invoice root in any other namespace falls through to the exception
        // below.
        if (wurzel.Name.LocalName is "Invoice" or "CreditNote" && wurzel.Name.NamespaceName.StartsWith(UblNamensraum, StringComparison.Ordinal))
        {
            return LeseUbl(wurzel);
        }
        // The message quotes the root name that was found, so the caller can see what kind of XML
        // was supplied.
        throw new ERechnungLeseException($"Das ist keine E-Rechnung im Format CII oder UBL (Wurzelelement „{wurzel.Name.LocalName}“).");
    }

    // ----- Bausteine -------------------------------------------------------------------------------------------------

    /// <summary>Folgt dem Pfad Kind für Kind — durch die Namensräume hindurch, deren Vorsilben derselbe Schema-Satz auf verschiedene Weise wählt.</summary>
    private static XElement? K(XElement? e, params string[] pfad)
    {
        // Each step takes the first child with a matching local name. With two A children, K(w,
        // "A", "B") searches only inside the first A, even if only the second one contains B. With
        // an empty path, the start element itself is returned.
        foreach (var name in pfad)
        {
            e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            // A missing step ends the walk at once with null. The null-conditional above also
            // keeps a null start element from throwing.
            if (e is null)
            {
                return null;
            }
        }
        return e;
    }

    /// <summary>Alle Kindelemente mit dem gegebenen Namen.</summary>
    private static IEnumerable<XElement> Alle(XElement? e, string name) => e?.Elements().Where(x => x.Name.LocalName == name) ?? [];

    /// <summary>Der Text eines Elements, so wie ihn ein Mensch liest.</summary>
    private static string T(XElement? e, params string[] pfad) => Normal(K(e, pfad)?.Value);

    /// <summary>
    /// Splitting on a null char array splits on any whitespace, and empty pieces are removed. Every
    /// run of spaces, tabs or line breaks therefore becomes one space, and the ends are trimmed: "
    /// A\n\t B  " becomes "A B". Null gives an empty string.
    /// </summary>
    private static string Normal(string? text) => string.Join(' ', (text ?? string.Empty).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Der Text eines freien Textfelds — Absätze und Zeilen bleiben, jede Zeile getrimmt.</summary>
    private static string Frei(XElement? e)
    {
        // Carriage returns are dropped first, so CRLF and LF line endings both split on '\n'
        // alone.
        var text = (e?.Value ?? string.Empty).Replace("\r", string.Empty);
        // Each line is trimmed, but empty lines inside the text stay, so paragraph breaks survive;
        // only newlines at the very start and end are removed. Example: "\n  first \n\n second\n"
        // gives "first\n\nsecond".
        return string.Join('\n', text.Split('\n').Select(z => z.Trim())).Trim('\n');
    }

    /// <summary>Das freie Textfeld ohne die Maschinenzeilen, die mit <c>#SKONTO#</c> beginnen.</summary>
    private static string FreiOhneMaschinenzeilen(XElement? e) => string.Join('\n', Frei(e).Split('\n').Where(z => !z.StartsWith("#SKONTO#", StringComparison.Ordinal))).Trim('\n');

    /// <summary>
    /// Returns null both for a missing element and for text that does not parse, so a zero returned
    /// here was really read. NumberStyles.Number accepts a sign, surrounding whitespace and the
    /// invariant decimal point, but no currency symbol or exponent.
    /// </summary>
    private static decimal? Zahl(XElement? e) => e is not null && decimal.TryParse(e.Value.Trim(), NumberStyles.Number, Invariant, out var zahl) ? zahl : null;

    /// <summary>
    /// Resolves the path with K first, so a missing step anywhere also yields null.
    /// </summary>
    private static decimal? Zahl(XElement? e, params string[] pfad) => Zahl(K(e, pfad));

    /// <summary>Ein Datum aus einem Element — <c>102</c> (JJJJMMTT), <c>610</c> (JJJJMM, auf den Ersten) oder ISO (JJJJ-MM-TT).</summary>
    private static DateTime? Datum(XElement? e)
    {
        // The text is normalized first, so whitespace around the value does not block parsing; a
        // missing or empty element gives null.
        var wert = Normal(e?.Value);
        if (wert.Length == 0)
        {
            return null;
        }
        // The format attribute is looked for on the first child element, where CII's
        // DateTimeString child carries it, and otherwise on the element itself. A plain date
        // element without it leaves format null.
        var format = (string?)(e?.Elements().FirstOrDefault())?.Attribute("format") ?? (string?)e?.Attribute("format");
        // Format 102 means eight digits: year, month, day.
        if (format == "102" && DateTime.TryParseExact(wert, "yyyyMMdd", Invariant, DateTimeStyles.None, out var cii))
        {
            return cii;
        }
        // Format 610 has only year and month; the exact parse fills in day 1, so a six-digit value
        // maps to the first of that month.
        if (format == "610" && DateTime.TryParseExact(wert, "yyyyMM", Invariant, DateTimeStyles.None, out var monat))
        {
            return monat;
        }
        // ISO dates are checked on the first ten characters only, so a time or offset after the
        // date is ignored. This check also runs when format was 102 or 610 but the value did not
        // match it.
        if (wert.Length >= 10 && DateTime.TryParseExact(wert[..10], "yyyy-MM-dd", Invariant, DateTimeStyles.None, out var iso))
        {
            return iso;
        }
        // The last fallback accepts eight digits without any format attribute; anything else gives
        // null rather than a guessed date.
        return DateTime.TryParseExact(wert, "yyyyMMdd", Invariant, DateTimeStyles.None, out var kurz) ? kurz : default(DateTime?);
    }

    /// <summary>
    /// Same normalization as T, for an element that has already been resolved.
    /// </summary>
    private static string Wert(XElement? e) => Normal(e?.Value);

    /// <summary>Nur die ausgefüllten Referenzen, in der gegebenen Reihenfolge.</summary>
    private static List<(string Feld, string Wert)> Referenzen(params (string Feld, string Wert)[] liste) => liste.Where(r => r.Wert.Length > 0).ToList();

    /// <summary>Der Belegart-Name nach Typcode — für die Syntax-Eigenheiten CII-Gutschrift und fehlenden Code.</summary>
    private static string Belegart(string typcode, bool gutschriftWurzel) => typcode switch
    {
        "380" => "Rechnung",
        "381" => "Gutschrift",
        "384" => "Korrekturrechnung",
        "389" => "Rechnung (selbst ausgestellt)",
        "326" => "Abschlags- bzw. Teilrechnung",
        "875" => "Abschlagsrechnung (Bau)",
        "876" => "Teilschlussrechnung (Bau)",
        "877" => "Schlussrechnung (Bau)",
        "386" => "Vorauszahlungsrechnung",
        "393" => "Rechnung (Factoring)",
        "751" => "Rechnungsinformation",
        "80" => "Lastschriftanzeige (Waren und Dienstleistungen)",
        "82" => "Lastschriftanzeige (Messdienstleistungen)",
        "84" => "Lastschriftanzeige (Finanzanpassungen)",
        "261" or "296" or "262" or "532" or "81" or "83" => $"Gutschrift (Typ {typcode})",
        "" => gutschriftWurzel ? "Gutschrift" : "Rechnung",
        _ => $"Rechnung (Typ {typcode})",
    };

    // ----- Zahlart-Schlüssel (UNTDID 4461) ---------------------------------------------------------------------------

    private static string Zahlart(string code) => code switch
    {
        "30" => "Überweisung",
        "58" => "SEPA-Überweisung",
        "59" => "SEPA-Lastschrift",
        "49" => "Lastschrift",
        "48" => "Karte",
        "54" => "Kreditkarte",
        "55" => "Debitkarte",
        "10" => "Bar",
        "20" => "Scheck",
        "42" => "Zahlung auf ein Bankkonto",
        "57" => "Dauerauftrag",
        "97" => "Verrechnung",
        "1" => "nicht näher bestimmt",
        "" => string.Empty,
        _ => $"Zahlart {code}",
    };

    // ----- CII -------------------------------------------------------------------------------------------------------

    private static ERechnungBeleg LeseCii(XElement w)
    {
        // Each header section may be null. Every helper below accepts null and returns empty or
        // null values, so a partial document still produces a result.
        var dokument = K(w, "ExchangedDocument");
        var transaktion = K(w, "SupplyChainTradeTransaction");
        var abrede = K(transaktion, "ApplicableHeaderTradeAgreement");
        var lieferung = K(transaktion, "ApplicableHeaderTradeDelivery");
        var abrechnung = K(transaktion, "ApplicableHeaderTradeSettlement");
        var summen = K(abrechnung, "SpecifiedTradeSettlementHeaderMonetarySummation");
        var typcode = T(dokument, "TypeCode");
        // The payment terms are read once here. They feed the due date, the payment condition text
        // and, through CiiZahlung, the mandate reference of every payment means.
        var bedingungen = K(abrechnung, "SpecifiedTradePaymentTerms");
        var periode = K(abrechnung, "BillingSpecifiedPeriod");

        // Header-level allowances and charges, in document order; line-level ones are read
        // separately in CiiPosition.
        var zuAbschlaege = Alle(abrechnung, "SpecifiedTradeAllowanceCharge").Select(CiiZuAbschlag).ToList();
        // The fixed references come first in this order, and empty ones are dropped by Referenzen.
        // Each AdditionalReferencedDocument with a non-empty ID is then appended as "Weitere
        // Unterlage", so several entries with that label are possible.
        var referenzen = Referenzen(
                ("Bestellnummer des Käufers", T(abrede, "BuyerOrderReferencedDocument", "IssuerAssignedID")),
                ("Auftragsnummer des Verkäufers", T(abrede, "SellerOrderReferencedDocument", "IssuerAssignedID")),
                ("Vertragsnummer", T(abrede, "ContractReferencedDocument", "IssuerAssignedID")),
                ("Projekt", T(abrede, "SpecifiedProcuringProject", "ID")),
                ("Lieferschein", T(lieferung, "DespatchAdviceReferencedDocument", "IssuerAssignedID")),
                ("Wareneingangsmeldung", T(lieferung, "ReceivingAdviceReferencedDocument", "IssuerAssignedID")),
                ("Vorherige Rechnung", T(abrechnung, "InvoiceReferencedDocument", "IssuerAssignedID")),
                ("Buchungskonto des Käufers", T(abrechnung, "ReceivableSpecifiedTradeAccountingAccount", "ID")))
            .Concat(Alle(abrede, "AdditionalReferencedDocument").Select(d => ("Weitere Unterlage", T(d, "IssuerAssignedID"))).Where(r => r.Item2.Length > 0))
            .ToList();

        // Belegart is derived with gutschriftWurzel false, so a missing CII type code reads as
        // "Rechnung". The currency falls back to EUR when InvoiceCurrencyCode is empty.
        // Lieferanschrift is built only when ShipToTradeParty exists and otherwise stays null. Of
        // several TaxTotalAmount elements, only the first in document order is taken; its
        // currencyID is not checked. Notes that are empty after Frei are dropped.
        return new ERechnungBeleg
        {
            Syntax = "CII",
            Kennung = T(K(w, "ExchangedDocumentContext"), "GuidelineSpecifiedDocumentContextParameter", "ID"),
            Nummer = T(dokument, "ID"),
            Typcode = typcode,
            Belegart = Belegart(typcode, false),
            Datum = Datum(K(dokument, "IssueDateTime")),
            Faelligkeit = Datum(K(bedingungen, "DueDateDateTime")),
            Leistungsdatum = Datum(K(lieferung, "ActualDeliverySupplyChainEvent", "OccurrenceDateTime")),
            LeistungVon = Datum(K(periode, "StartDateTime")),
            LeistungBis = Datum(K(periode, "EndDateTime")),
            Waehrung = EntferneLeer(T(abrechnung, "InvoiceCurrencyCode"), "EUR"),
            Verkaeufer = CiiPartei(K(abrede, "SellerTradeParty")),
            Kaeufer = CiiPartei(K(abrede, "BuyerTradeParty")),
            Lieferanschrift = K(lieferung, "ShipToTradeParty") is { } warenempfaenger ? CiiPartei(warenempfaenger) : null,
            Positionen = Alle(transaktion, "IncludedSupplyChainTradeLineItem").Select(CiiPosition).ToList(),
            ZuAbschlaege = zuAbschlaege,
            Steuern = Alle(abrechnung, "ApplicableTradeTax").Select(t => new ERechnungBelegSteuer(
                T(t, "CategoryCode"), Zahl(t, "RateApplicablePercent"), Zahl(t, "BasisAmount"), Zahl(t, "CalculatedAmount"),
                BefreiungsText(T(t, "ExemptionReason"), T(t, "ExemptionReasonCode")))).ToList(),
            Positionssumme = Zahl(summen, "LineTotalAmount"),
            Zuschlaege = Zahl(summen, "ChargeTotalAmount"),
            Abschlaege = Zahl(summen, "AllowanceTotalAmount"),
            Netto = Zahl(summen, "TaxBasisTotalAmount"),
            Steuer = Alle(summen, "TaxTotalAmount").Select(Zahl).FirstOrDefault(),
            Brutto = Zahl(summen, "GrandTotalAmount"),
            Vorauszahlung = Zahl(summen, "TotalPrepaidAmount"),
            Rundung = Zahl(summen, "RoundingAmount"),
            Zahlbetrag = Zahl(summen, "DuePayableAmount"),
            Zahlungen = Alle(abrechnung, "SpecifiedTradeSettlementPaymentMeans").Select(m => CiiZahlung(m, bedingungen, abrechnung)).ToList(),
            Zahlungsbedingung = FreiOhneMaschinenzeilen(K(bedingungen, "Description")),
            Verwendungszweck = T(abrechnung, "PaymentReference"),
            Leitweg = T(abrede, "BuyerReference"),
            Referenzen = referenzen,
            Hinweise = Alle(dokument, "IncludedNote").Select(n => Frei(K(n, "Content"))).Where(n => n.Length > 0).ToList(),
        };
    }

    /// <summary>Der Wert, oder der Ersatz, wenn der Wert leer ist.</summary>
    private static string EntferneLeer(string wert, string ersatz) => wert.Length == 0 ? ersatz : wert;

    /// <summary>
    /// Gives "reason (code)" when both exist, otherwise whichever one is non-empty; "X" and "Y"
    /// give "X (Y)", and both empty give an empty string.
    /// </summary>
    private static string BefreiungsText(string grund, string code) => grund.Length > 0 && code.Length > 0 ? $"{grund} ({code})" : grund.Length > 0 ? grund : code;

    private static ERechnungBelegPartei CiiPartei(XElement? p)
    {
        // A missing party yields an empty ERechnungBelegPartei instead of null, so the callers
        // always get an object.
        if (p is null)
        {
            return new ERechnungBelegPartei();
        }
        var postanschrift = K(p, "PostalTradeAddress");
        var kontakt = K(p, "DefinedTradeContact");
        // Each tax registration becomes a pair of schemeID and ID text. A missing schemeID becomes
        // an empty string, so that registration matches neither VA nor FC below.
        var eintragungen = Alle(p, "SpecifiedTaxRegistration").Select(r => ((string)K(r, "ID")?.Attribute("schemeID") is { } schema ? schema : string.Empty, T(r, "ID"))).ToList();
        // Up to three address lines are joined with ", ", skipping empty ones: "A", "", "C" gives
        // "A, C".
        var adresse = string.Join(", ", new[] { T(postanschrift, "LineOne"), T(postanschrift, "LineTwo"), T(postanschrift, "LineThree") }.Where(s => s.Length > 0));
        // VA selects the VAT ID and FC the tax number, and with duplicates the first wins. When
        // nothing matches, FirstOrDefault returns the default tuple, whose Item2 is null, and ??
        // turns that into an empty string.
        return new ERechnungBelegPartei
        {
            Name = T(p, "Name"),
            Strasse = adresse,
            Plz = T(postanschrift, "PostcodeCode"),
            Ort = T(postanschrift, "CityName"),
            Land = T(postanschrift, "CountryID"),
            UStIdNr = eintragungen.FirstOrDefault(s => s.Item1 == "VA").Item2 ?? string.Empty,
            Steuernummer = eintragungen.FirstOrDefault(s => s.Item1 == "FC").Item2 ?? string.Empty,
            Ansprechpartner = T(kontakt, "PersonName"),
            Telefon = T(kontakt, "TelephoneUniversalCommunication", "CompleteNumber"),
            Mail = T(kontakt, "EmailURIUniversalCommunication", "URIID"),
            Register = T(p, "SpecifiedLegalOrganization", "ID"),
        };
    }

    /// <summary>
    /// Only the indicator text "true", in any letter case, marks a charge; anything else, including
    /// a missing indicator, counts as an allowance. The reason falls back to the reason code, and a
    /// missing or unparsable amount becomes 0.
    /// </summary>
    private static ERechnungBelegZuAbschlag CiiZuAbschlag(XElement a) => new(
        string.Equals(T(a, "ChargeIndicator", "Indicator"), "true", StringComparison.OrdinalIgnoreCase),
        EntferneLeer(T(a, "Reason"), T(a, "ReasonCode")),
        Zahl(a, "ActualAmount") ?? 0);

    private static ERechnungBelegPosition CiiPosition(XElement l)
    {
        var produkt = K(l, "SpecifiedTradeProduct");
        var abrechnung = K(l, "SpecifiedLineTradeSettlement");
        // BilledQuantity holds the amount as its text and, in its unitCode attribute, the unit
        // code that Einheit shortens.
        var menge = K(l, "SpecifiedLineTradeDelivery", "BilledQuantity");
        var steuer = K(abrechnung, "ApplicableTradeTax");
        // The seller's ID is preferred, then the buyer's, then the global ID; the first non-empty
        // one wins.
        var artikelnummer = EntferneLeer(T(produkt, "SellerAssignedID"), EntferneLeer(T(produkt, "BuyerAssignedID"), T(produkt, "GlobalID")));
        // The net price feeds Einzelpreis and the gross price Listenpreis. Line-level allowances
        // and charges use the same mapping as header-level ones.
        return new ERechnungBelegPosition
        {
            Nr = T(l, "AssociatedDocumentLineDocument", "LineID"),
            Bezeichnung = T(produkt, "Name"),
            Beschreibung = Frei(K(produkt, "Description")),
            Artikelnummer = artikelnummer,
            Menge = Zahl(menge),
            Einheit = Einheit((string)menge?.Attribute("unitCode")),
            Einzelpreis = Zahl(K(l, "SpecifiedLineTradeAgreement", "NetPriceProductTradePrice", "ChargeAmount")),
            Listenpreis = Zahl(K(l, "SpecifiedLineTradeAgreement", "GrossPriceProductTradePrice", "ChargeAmount")),
            Betrag = Zahl(K(abrechnung, "SpecifiedTradeSettlementLineMonetarySummation", "LineTotalAmount")),
            Kategorie = T(steuer, "CategoryCode"),
            Steuersatz = Zahl(steuer, "RateApplicablePercent"),
            ZuAbschlaege = Alle(abrechnung, "SpecifiedTradeAllowanceCharge").Select(CiiZuAbschlag).ToList(),
        };
    }

    /// <summary>
    /// IBAN, holder and BIC come from this payment means. Mandat and Glaeubiger come from
    /// header-level elements instead, so several payment means in one document all show the same
    /// mandate and creditor reference.
    /// </summary>
    private static ERechnungBelegZahlung CiiZahlung(XElement m, XElement? bedingungen, XElement? abrechnung) => new()
    {
        Zahlart = Zahlart(T(m, "TypeCode")),
        Iban = T(m, "PayeePartyCreditorFinancialAccount", "IBANID"),
        Kontoinhaber = T(m, "PayeePartyCreditorFinancialAccount", "AccountName"),
        Bic = T(m, "PayeeSpecifiedCreditorFinancialInstitution", "BICID"),
        BelastetesKonto = T(m, "PayerPartyDebtorFinancialAccount", "IBANID"),
        Mandat = T(bedingungen, "DirectDebitMandateID"),
        Glaeubiger = T(abrechnung, "CreditorReferenceID"),
    };

    // ----- UBL -------------------------------------------------------------------------------------------------------

    private static ERechnungBeleg LeseUbl(XElement w)
    {
        // Credit notes use their own element names for the type code and the lines, so the root
        // name decides which names are read.
        var gutschrift = w.Name.LocalName == "CreditNote";
        // A credit note without a type code is treated as 381. An invoice without one keeps an
        // empty code, which Belegart maps to "Rechnung".
        var typcode = EntferneLeer(T(w, gutschrift ? "CreditNoteTypeCode" : "InvoiceTypeCode"), gutschrift ? "381" : string.Empty);
        var summen = K(w, "LegalMonetaryTotal");
        var waehrung = EntferneLeer(T(w, "DocumentCurrencyCode"), "EUR");
        // The first TaxTotal that has TaxSubtotal children supplies both the tax breakdown and the
        // tax total; only if none has any is the first TaxTotal used. Example: a TaxTotal with
        // only a TaxAmount followed by one with subtotals leads to the second one being used.
        var steuerkopf = Alle(w, "TaxTotal").FirstOrDefault(t => Alle(t, "TaxSubtotal").Any()) ?? K(w, "TaxTotal");
        var periode = K(w, "InvoicePeriod");
        // The payment means are materialized once because they feed the due-date fallback, the
        // payment list and the payment reference.
        var zahlungen = Alle(w, "PaymentMeans").ToList();
        var zahlungsbedingungen = K(w, "PaymentTerms");
        var lieferung = K(w, "Delivery");
        // The delivery address sits under DeliveryLocation, apart from the optional DeliveryParty.
        var lieferort = K(lieferung, "DeliveryLocation", "Address");
        // Same labels and order as in CII, except that no buyer accounting account is read here;
        // additional document references with a non-empty ID are appended.
        var referenzen = Referenzen(
                ("Bestellnummer des Käufers", T(w, "OrderReference", "ID")),
                ("Auftragsnummer des Verkäufers", T(w, "OrderReference", "SalesOrderID")),
                ("Vertragsnummer", T(w, "ContractDocumentReference", "ID")),
                ("Projekt", T(w, "ProjectReference", "ID")),
                ("Lieferschein", T(w, "DespatchDocumentReference", "ID")),
                ("Wareneingangsmeldung", T(w, "ReceiptDocumentReference", "ID")),
                ("Vorherige Rechnung", T(w, "BillingReference", "InvoiceDocumentReference", "ID")))
            .Concat(Alle(w, "AdditionalDocumentReference").Select(d => ("Weitere Unterlage", T(d, "ID"))).Where(r => r.Item2.Length > 0))
            .ToList();

        // The due date prefers DueDate and falls back to PaymentDueDate of the first payment means
        // only. Lieferanschrift is built when either a delivery address or a delivery party
        // exists. Netto maps to TaxExclusiveAmount and Brutto to TaxInclusiveAmount.
        // Verwendungszweck is the first non-empty PaymentID across all payment means, or empty.
        // Every root-level Note that is non-empty after Frei becomes a hint.
        return new ERechnungBeleg
        {
            Syntax = "UBL",
            Kennung = T(w, "CustomizationID"),
            Nummer = T(w, "ID"),
            Typcode = typcode,
            Belegart = Belegart(typcode, gutschrift),
            Datum = Datum(K(w, "IssueDate")),
            Faelligkeit = Datum(K(w, "DueDate")) ?? Datum(K(zahlungen.FirstOrDefault(), "PaymentDueDate")),
            Leistungsdatum = Datum(K(lieferung, "ActualDeliveryDate")),
            LeistungVon = Datum(K(periode, "StartDate")),
            LeistungBis = Datum(K(periode, "EndDate")),
            Waehrung = waehrung,
            Verkaeufer = UblPartei(K(w, "AccountingSupplierParty", "Party")),
            Kaeufer = UblPartei(K(w, "AccountingCustomerParty", "Party")),
            Lieferanschrift = lieferort is not null || K(lieferung, "DeliveryParty") is not null
                ? UblLieferung(K(lieferung, "DeliveryParty"), lieferort)
                : null,
            Positionen = Alle(w, gutschrift ? "CreditNoteLine" : "InvoiceLine").Select(l => UblPosition(l, gutschrift)).ToList(),
            ZuAbschlaege = Alle(w, "AllowanceCharge").Select(UblZuAbschlag).ToList(),
            Steuern = Alle(steuerkopf, "TaxSubtotal").Select(t => new ERechnungBelegSteuer(
                T(t, "TaxCategory", "ID"), Zahl(t, "TaxCategory", "Percent"), Zahl(t, "TaxableAmount"), Zahl(t, "TaxAmount"),
                BefreiungsText(T(t, "TaxCategory", "TaxExemptionReason"), T(t, "TaxCategory", "TaxExemptionReasonCode")))).ToList(),
            Positionssumme = Zahl(summen, "LineExtensionAmount"),
            Zuschlaege = Zahl(summen, "ChargeTotalAmount"),
            Abschlaege = Zahl(summen, "AllowanceTotalAmount"),
            Netto = Zahl(summen, "TaxExclusiveAmount"),
            Steuer = Zahl(steuerkopf, "TaxAmount"),
            Brutto = Zahl(summen, "TaxInclusiveAmount"),
            Vorauszahlung = Zahl(summen, "PrepaidAmount"),
            Rundung = Zahl(summen, "PayableRoundingAmount"),
            Zahlbetrag = Zahl(summen, "PayableAmount"),
            Zahlungen = zahlungen.Select(UblZahlung).ToList(),
            Zahlungsbedingung = FreiOhneMaschinenzeilen(K(zahlungsbedingungen, "Note")),
            Verwendungszweck = zahlungen.Select(m => T(m, "PaymentID")).FirstOrDefault(s => s.Length > 0) ?? string.Empty,
            Leitweg = T(w, "BuyerReference"),
            Referenzen = referenzen,
            Hinweise = Alle(w, "Note").Select(n => Frei(n)).Where(n => n.Length > 0).ToList(),
        };
    }

    private static ERechnungBelegPartei UblPartei(XElement? p)
    {
        // A missing party yields an empty ERechnungBelegPartei, as in CiiPartei.
        if (p is null)
        {
            return new ERechnungBelegPartei();
        }
        var adresse = K(p, "PostalAddress");
        var kontakt = K(p, "Contact");
        // Pairs of tax scheme ID and company ID, in document order.
        var steuer = Alle(p, "PartyTaxScheme").Select(s => (T(s, "TaxScheme", "ID"), T(s, "CompanyID"))).ToList();
        // The legal registration name is preferred; the trade name is used only when that is
        // empty.
        var name = T(p, "PartyLegalEntity", "RegistrationName");
        if (name.Length == 0)
        {
            name = T(p, "PartyName", "Name");
        }
        // Street name, additional street name and the first address line are joined with ", ",
        // skipping empty parts.
        var strasse = string.Join(", ", new[] { T(adresse, "StreetName"), T(adresse, "AdditionalStreetName"), T(adresse, "AddressLine", "Line") }.Where(s => s.Length > 0));
        // Scheme "VAT" in any letter case gives the VAT ID. The first entry with any other scheme,
        // including an empty one, becomes the tax number. With no match, the default tuple's null
        // Item2 becomes an empty string.
        return new ERechnungBelegPartei
        {
            Name = name,
            Strasse = strasse,
            Plz = T(adresse, "PostalZone"),
            Ort = T(adresse, "CityName"),
            Land = T(adresse, "Country", "IdentificationCode"),
            UStIdNr = steuer.FirstOrDefault(s => s.Item1.Equals("VAT", StringComparison.OrdinalIgnoreCase)).Item2 ?? string.Empty,
            Steuernummer = steuer.FirstOrDefault(s => !s.Item1.Equals("VAT", StringComparison.OrdinalIgnoreCase)).Item2 ?? string.Empty,
            Ansprechpartner = T(kontakt, "Name"),
            Telefon = T(kontakt, "Telephone"),
            Mail = T(kontakt, "ElectronicMail"),
            Register = T(p, "PartyLegalEntity", "CompanyID"),
        };
    }

    /// <summary>
    /// Builds a reduced party holding only name and address; tax IDs, contact and register are not
    /// set. Either argument may be null, which leaves the matching fields empty.
    /// </summary>
    private static ERechnungBelegPartei UblLieferung(XElement? partei, XElement? adresse) => new()
    {
        Name = T(partei, "PartyName", "Name"),
        Strasse = string.Join(", ", new[] { T(adresse, "StreetName"), T(adresse, "AdditionalStreetName") }.Where(s => s.Length > 0)),
        Plz = T(adresse, "PostalZone"),
        Ort = T(adresse, "CityName"),
        Land = T(adresse, "Country", "IdentificationCode"),
    };

    /// <summary>
    /// Same rule as CII: only "true" marks a charge, the reason falls back to its code, and a
    /// missing amount is 0.
    /// </summary>
    private static ERechnungBelegZuAbschlag UblZuAbschlag(XElement a) => new(
        string.Equals(T(a, "ChargeIndicator"), "true", StringComparison.OrdinalIgnoreCase),
        EntferneLeer(T(a, "AllowanceChargeReason"), T(a, "AllowanceChargeReasonCode")),
        Zahl(a, "Amount") ?? 0);

    private static ERechnungBelegPosition UblPosition(XElement l, bool gutschrift)
    {
        // The quantity element name depends on invoice or credit note; its unitCode attribute
        // feeds Einheit.
        var menge = K(l, gutschrift ? "CreditedQuantity" : "InvoicedQuantity");
        var artikel = K(l, "Item");
        var steuer = K(artikel, "ClassifiedTaxCategory");
        // The item number prefers the seller's ID over the buyer's, with no global-ID fallback.
        // Listenpreis is the base amount of the price's own allowance.
        return new ERechnungBelegPosition
        {
            Nr = T(l, "ID"),
            Bezeichnung = T(artikel, "Name"),
            Beschreibung = Frei(K(artikel, "Description")),
            Artikelnummer = EntferneLeer(T(artikel, "SellersItemIdentification", "ID"), T(artikel, "BuyersItemIdentification", "ID")),
            Menge = Zahl(menge),
            Einheit = Einheit((string)menge?.Attribute("unitCode")),
            Einzelpreis = Zahl(l, "Price", "PriceAmount"),
            Listenpreis = Zahl(l, "Price", "AllowanceCharge", "BaseAmount"),
            Betrag = Zahl(l, "LineExtensionAmount"),
            Kategorie = T(steuer, "ID"),
            Steuersatz = Zahl(steuer, "Percent"),
            ZuAbschlaege = Alle(l, "AllowanceCharge").Select(UblZuAbschlag).ToList(),
        };
    }

    /// <summary>
    /// The mandate ID and the debited account come from this payment means's own PaymentMandate.
    /// Glaeubiger is not assigned here.
    /// </summary>
    private static ERechnungBelegZahlung UblZahlung(XElement m) => new()
    {
        Zahlart = Zahlart(T(m, "PaymentMeansCode")),
        Iban = T(m, "PayeeFinancialAccount", "ID"),
        Kontoinhaber = T(m, "PayeeFinancialAccount", "Name"),
        Bic = T(m, "PayeeFinancialAccount", "FinancialInstitutionBranch", "ID"),
        BelastetesKonto = T(m, "PaymentMandate", "PayerFinancialAccount", "ID"),
        Mandat = T(m, "PaymentMandate", "ID"),
    };

    /// <summary>UN/ECE-Recommendation-20-Code einer Mengeneinheit als Kurzform — der Rest bleibt der Code.</summary>
    public static string Einheit(string code) => (code ?? string.Empty).Trim() switch
    {
        "H87" or "EA" => "Stk",
        "C62" => "Einh.",
        "HUR" => "Std",
        "DAY" => "Tag",
        "MON" => "Monat",
        "MIN" => "Min",
        "MTR" => "m",
        "MTK" => "m²",
        "MTQ" => "m³",
        "KGM" => "kg",
        "GRM" => "g",
        "LTR" => "l",
        "KMT" => "km",
        "SET" => "Satz",
        "LS" => "pauschal",
        "XPA" => "Pack",
        "P1" => "%",
        var sonst => sonst,
    };
}
