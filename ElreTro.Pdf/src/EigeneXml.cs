/*
 * Turns an Invoice plus master data into EN 16931 e-invoice XML in either CII or UBL syntax, and
 * reads such XML back into a neutral ERechnungInhalt. Erzeuge first calls Abbilde, which flattens
 * the invoice into the format-neutral Beleg model (parties, lines, allowances and charges, tax
 * breakdown, totals). SchreibeCii or SchreibeUbl then walk that Beleg in a fixed element order
 * through the nested Schreiber, which tracks nesting depth to indent by hand and strips characters
 * that XML 1.0 forbids. Lese parses the bytes with DTDs prohibited and picks a reader by root
 * element name. The CII reader matches children by local name only, while the UBL reader uses
 * namespace-qualified names. Shared formatters write amounts with two decimals and quantities with
 * four, always in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Die eigene XML-Fassung einer E-Rechnung (EN 16931, XRechnung 3.0):
/// Erzeugung von CII und UBL sowie das Gegenstück, das Lesen von CII- und
/// UBL-Daten.
/// </summary>
public sealed class EigeneXml : IERechnungXml
{
    // EN-16931-Leitlinien; XRechnung trägt zusätzlich den Geschäftsprozess.
    private const string LeitlinieZugferd =
        "urn:cen.eu:en16931:2017";
    /// <summary>
    /// Written as the guideline ID for both XRechnung formats; the ZUGFeRD EN 16931 format gets the
    /// shorter LeitlinieZugferd.
    /// </summary>
    private const string LeitlinieXRechnung =
        "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";
    /// <summary>
    /// Set on the Beleg only for XRechnung; CII writes it as
    /// BusinessProcessSpecifiedDocumentContextParameter ahead of the guideline, UBL as ProfileID.
    /// </summary>
    private const string Geschaeftsprozess =
        "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

    // CII
    private const string Rsm =
        "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    /// <summary>
    /// Each namespace constant is handed to a Schreiber together with its prefix; Schreiber looks
    /// up the URI by prefix for every element, so any prefix passed to Start or Wert must be
    /// registered in that Schreiber's constructor.
    /// </summary>
    private const string Ram =
        "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private const string Udt =
        "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private const string Qdt =
        "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";
    private const string Xs =
        "http://www.w3.org/2001/XMLSchema";

    // UBL
    private const string Cac =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string Cbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string Ext =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

    /// <summary>
    /// XNamespace forms of the UBL namespaces, used by the UBL reader to build qualified element
    /// names with the + operator.
    /// </summary>
    private static readonly XNamespace XCac = Cac;
    private static readonly XNamespace XCbc = Cbc;
    /// <summary>
    /// Used for all number and date parsing and formatting, so amounts always use '.' as decimal
    /// point whatever the machine culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ─────────────────────────────  Abbildung Core → Beleg  ──────────────────

    /// <summary>
    /// USt-IdNr für das XML: eine gültige EU-Nummer wird normalisiert, andere
    /// Eingaben bleiben bis auf das Trimmen unangetastet.
    /// </summary>
    internal static string UStIdNrFuerXml(string ustIdNr) =>
        UStIdNrValidator.IstGueltigEu(ustIdNr)
            ? UStIdNrValidator.Normalisiere(ustIdNr)!
            : ustIdNr.Trim();

    /// <summary>
    /// BT-113 / BT-115: Die Anzahlung wird nur ausgewiesen, wenn etwas verrechnet
    /// wurde; der Zahlbetrag (BT-115) ist Null, wenn die Zahlungsart die Rechnung
    /// als bereits beglichen ausweist.
    /// </summary>
    internal static (decimal? vorausgezahlt, decimal faellig) Zahlbetraege(Invoice rechnung)
    {
        // When the payment method marks the invoice as paid, the prepaid amount is written even if
        // it is 0 and the due amount is 0. Otherwise the prepaid amount is written only if it is
        // above 0. Example: BereitsGezahltGesamt 0 with Zahlungsart.BereitsBezahlt gives (0, 0); with
        // another payment method it gives (null, FaelligerBetrag).
        var bereitsBezahlt = rechnung.Zahlungsart == Zahlungsart.BereitsBezahlt;
        return (bereitsBezahlt || rechnung.BereitsGezahltGesamt > 0
                    ? rechnung.BereitsGezahltGesamt
                    : null,
                bereitsBezahlt ? 0 : rechnung.FaelligerBetrag);
    }

    /// <summary>
    /// Neutrale Belegabbildung der eigenen Fassung. Beide formatspezifischen
    /// Erzeuger serialisieren das Ergebnis. Alle Beträge sind unverändert die des
    /// Belegs.
    /// </summary>
    internal static Beleg Abbilde(Invoice rechnung, Stammdaten stammdaten, ZugferdFormat format)
    {
        // Checked before anything is mapped; the ERechnungDatenException is what IstDatenfehler
        // reports as a data error rather than a program error.
        if (string.IsNullOrWhiteSpace(rechnung.Nummer))
            throw new ERechnungDatenException("Die Rechnungsnummer (BT-1) fehlt.");

        // Any format other than ZugferdEn16931 counts as XRechnung, so XRechnungCii and
        // XRechnungUbl both get the XRechnung guideline and the business process.
        var xrechnung = format != ZugferdFormat.ZugferdEn16931;

        // Lieferdatum always ends up with a value, so both writers can emit the delivery date
        // unconditionally. The billing period is taken only when both ends are set; with only
        // LeistungBis set there is no period, but LeistungBis still becomes the delivery date when
        // no LieferDatum exists.
        var b = new Beleg
        {
            Nummer = rechnung.Nummer, Datum = rechnung.Datum,
            // Typcode und Gutschriftkennzeichen aus der Belegart
            TypCode = rechnung.TypCode, Gutschrift = rechnung.Belegart == Belegart.Gutschrift,
            Leitlinie = xrechnung ? LeitlinieXRechnung : LeitlinieZugferd,
            Geschaeftsprozess = xrechnung ? Geschaeftsprozess : null,
            // Leistungsdatum (BT-72): Lieferdatum, sonst Ende des Leistungszeitraums,
            // sonst das Rechnungsdatum.
            Lieferdatum = rechnung.LieferDatum != default ? rechnung.LieferDatum
                          : rechnung.LeistungBis != default ? rechnung.LeistungBis
                          : rechnung.Datum,
            ZeitraumVon = rechnung.LeistungVon != default && rechnung.LeistungBis != default
                ? rechnung.LeistungVon : null,
            ZeitraumBis = rechnung.LeistungVon != default && rechnung.LeistungBis != default
                ? rechnung.LeistungBis : null,
        };

        // Vorgangsverweis (BT-25/BT-26): beim Korrekturbeleg die Referenz samt Datum
        var vorrechnungen = new List<string>();
        // The correction reference goes into the list first, so it wins the single Vorrechnung
        // slot over any prepayment reference collected further down.
        if (rechnung.IstKorrekturbeleg
            && !string.IsNullOrWhiteSpace(rechnung.Referenz))
        {
            // Trimmed here so that the duplicate check against the trimmed prepayment references
            // compares like with like.
            vorrechnungen.Add(rechnung.Referenz.Trim());
            // The date is taken only for the correction reference; prepayment references never
            // carry one, so VorrechnungDatum stays null whenever no correction reference was
            // added.
            if (rechnung.ReferenzDatum != default)
                b.VorrechnungDatum = rechnung.ReferenzDatum;
        }

        // A single decision suppresses the VAT ID of both seller and buyer.
        var ustIdEntfaellt = StammdatenValidator.UStIdNrEntfaellt(rechnung);
        // Address fields pass through LeereStringAlsNull and keep their untrimmed text, while
        // Kennung and tax number are trimmed. Laendercode throws for an unknown country. The
        // contact email also becomes the seller's electronic address under scheme "EM".
        b.Verkaeufer = new Partei
        {
            Name = stammdaten.AbsenderName,
            Kennung = Getrimmt(rechnung.Lieferantennummer),
            Strasse = LeereStringAlsNull(stammdaten.AbsenderStrasse),
            Plz = LeereStringAlsNull(stammdaten.AbsenderPlz),
            Ort = LeereStringAlsNull(stammdaten.AbsenderOrt),
            Land = Laendercode(stammdaten.AbsenderLand),
            Registernummer = stammdaten.RegisternummerFuerXml(),
            UStIdNr = !ustIdEntfaellt && !string.IsNullOrWhiteSpace(stammdaten.UStIdNr)
                ? UStIdNrFuerXml(stammdaten.UStIdNr) : null,
            Steuernummer = string.IsNullOrWhiteSpace(stammdaten.Steuernummer)
                ? null : stammdaten.Steuernummer.Trim(),
            Adresse = string.IsNullOrWhiteSpace(stammdaten.KontaktEmail)
                ? null : new Adresse("EM", stammdaten.KontaktEmail.Trim()),
            Kontakt = KontaktVon(stammdaten),
        };

        // Buyer address mirrors the seller's, but without register number, tax number or contact;
        // Zusatz is trimmed, the other address fields are only blank-checked.
        b.Kaeufer = new Partei
        {
            Name = rechnung.Kunde.Name,
            Kennung = LeereStringAlsNull(rechnung.KundenNummer),
            Strasse = LeereStringAlsNull(rechnung.Kunde.Strasse),
            Zusatz = Getrimmt(rechnung.Kunde.Adresszusatz),
            Plz = LeereStringAlsNull(rechnung.Kunde.Plz),
            Ort = LeereStringAlsNull(rechnung.Kunde.Ort),
            Land = Laendercode(rechnung.Kunde.Land),
            UStIdNr = !ustIdEntfaellt && !string.IsNullOrWhiteSpace(rechnung.KundenUStIdNr)
                ? UStIdNrFuerXml(rechnung.KundenUStIdNr) : null,
        };

        // Empfänger-Adresse (BT-49): Leitweg-ID (zugleich BT-10) oder E-Mail
        if (!string.IsNullOrWhiteSpace(rechnung.LeitwegId))
        {
            // The Leitweg-ID serves twice: as buyer reference (BT-10) and as electronic address
            // with scheme "0204"; it takes precedence over any customer email.
            b.KaeuferReferenz = rechnung.LeitwegId.Trim();
            b.Kaeufer.Adresse = new Adresse("0204", rechnung.LeitwegId.Trim());
        }
        else if (ErsteMail(rechnung.KundenEmail) is { } empfaenger)
        {
            // ErsteMail returns null when no entry of the list matches its pattern; then the buyer
            // has no electronic address and neither URIUniversalCommunication nor EndpointID is
            // written.
            b.Kaeufer.Adresse = new Adresse("EM", empfaenger);
        }

        // abweichender Lieferort (BT-80..89); bei innergemeinschaftlicher
        // Lieferung ersatzweise die Kundenanschrift mit dem Lieferland.
        if (rechnung.LieferanschriftWeichtAb && rechnung.Lieferanschrift is
            { } lieferort)
        {
            // Only used when the invoice flags a differing delivery address and one is present; a
            // null name becomes an empty string and a blank country becomes DE through
            // Laendercode.
            b.Lieferanschrift = new Partei
            {
                Name = (lieferort.Name ?? string.Empty).Trim(),
                Strasse = Getrimmt(lieferort.Strasse),
                Zusatz = Getrimmt(lieferort.Adresszusatz),
                Plz = Getrimmt(lieferort.Plz),
                Ort = Getrimmt(lieferort.Ort),
                Land = Laendercode(lieferort.Land),
            };
        }
        // Fallback for intra-community supplies without an explicit delivery address: the customer
        // address is reused with the delivery country from SteuerkategorieRegeln; Adresszusatz is
        // not copied in this case. If Lieferland yields null, no delivery address is set.
        if (b.Lieferanschrift == null
            && SteuerkategorieRegeln.IstInnergemeinschaftlich(rechnung)
            && SteuerkategorieRegeln.Lieferland(rechnung,
                   stammdaten.AbsenderLand) is { } lieferland)
        {
            b.Lieferanschrift = new Partei
            {
                Name = (rechnung.Kunde.Name ?? string.Empty).Trim(),
                Strasse = Getrimmt(rechnung.Kunde.Strasse),
                Plz = Getrimmt(rechnung.Kunde.Plz),
                Ort = Getrimmt(rechnung.Kunde.Ort),
                Land = Laendercode(lieferland),
            };
        }

        // Getrimmt trims and turns blank input into null, so empty reference fields produce no XML
        // element.
        b.Auftragsnummer = Getrimmt(rechnung.AuftragsNummer);
        b.Lieferscheinnummer = Getrimmt(rechnung.LieferscheinNummer);
        b.Kostenstelle = Getrimmt(rechnung.Kostenstelle);
        // The text is collapsed to one line first and then blank-checked, so input that is only
        // line breaks becomes null; "A\n   B" becomes "A B".
        b.Bestellreferenz = LeereStringAlsNull(EinzeiligGekuerzt(rechnung.BestellReferenz));
        b.Vertragsreferenz = LeereStringAlsNull(EinzeiligGekuerzt(rechnung.VertragsReferenz));
        b.Projektreferenz = Getrimmt(rechnung.ProjektReferenz);
        // Correction documents carry no payment reference, even if BezahlCodeRegeln would supply
        // one.
        b.Verwendungszweck = rechnung.IstKorrekturbeleg ? null : LeereStringAlsNull(
            BezahlCodeRegeln.Verwendungszweck(rechnung, stammdaten.BezahlCodeZweck));

        // Zahlungsmittel nach der Zahlungsart: Lastschrift (Code 59; Gläubiger-ID,
        // Mandatsreferenz und Kunden-IBAN) oder Überweisung (58)
        if (rechnung.Zahlungsart == Zahlungsart.Lastschrift)
        {
            // Direct debit: seller IBAN and BIC stay null, so CII writes no creditor account and
            // UBL no PayeeFinancialAccount; GiroCode.Kompakt output is still blank-checked.
            b.Zahlungsmittel = "59";
            b.GlaeubigerId = LeereStringAlsNull(GiroCode.Kompakt(stammdaten.GlaeubigerId));
            b.Mandatsreferenz = LeereStringAlsNull(rechnung.MandatsReferenz);
            b.KundenIban = LeereStringAlsNull(GiroCode.Kompakt(rechnung.KundenIban));
        }
        else
        {
            // Credit transfer: creditor ID, mandate reference and customer IBAN stay null, so
            // neither the mandate block nor the debtor account is written.
            b.Zahlungsmittel = "58";
            b.Iban = LeereStringAlsNull(GiroCode.Kompakt(stammdaten.Iban));
            // Eine fehlende IBAN macht auch einen vorhandenen BIC überflüssig.
            b.Bic = b.Iban == null ? null : LeereStringAlsNull(stammdaten.Bic);
        }
        // The due date is only kept when a payment terms text exists, so a due date without any
        // terms text is dropped from both outputs.
        b.Zahlungsbedingung = ZugferdXmlGenerator.Zahlungsbedingung(rechnung);
        if (b.Zahlungsbedingung != null && rechnung.FaelligkeitsDatum != default)
            b.Faelligkeit = rechnung.FaelligkeitsDatum;

        // Positionen mit stabilen Kennungen ("1", "2", …)
        var positionsKennungen = rechnung.PositionsKennungen();
        // pos walks PositionsKennungen in step with Positionen, so that list needs an entry for
        // every line in the same order, otherwise the index access throws.
        int pos = 0;
        foreach (var z in rechnung.Positionen)
            b.Positionen.Add(PositionVon(z, positionsKennungen[pos++],
                SteuerkategorieText.Code(rechnung.KategorieVon(z))));

        // Zu-/Abschläge auf Belegebene
        foreach (var a in rechnung.Abzuege)
            b.ZuAbschlaege.Add(new ZuAbschlag(
                Zuschlag: false, a.Betrag,
                string.IsNullOrWhiteSpace(a.Bezeichnung) ? "Abzug" : a.Bezeichnung,
                SteuerkategorieText.Code(rechnung.KategorieFuerBelegebene(a.Steuersatz)), a.Steuersatz));
        // Allowances are added before charges and this order carries into both outputs; a blank
        // label becomes "Abzug" or "Zuschlag", and the tax category is derived from the rate at
        // document level.
        foreach (var z in rechnung.Zuschlaege)
            b.ZuAbschlaege.Add(new ZuAbschlag(
                Zuschlag: true, z.Betrag,
                string.IsNullOrWhiteSpace(z.Bezeichnung) ? "Zuschlag" : z.Bezeichnung,
                SteuerkategorieText.Code(rechnung.KategorieFuerBelegebene(z.Steuersatz)), z.Steuersatz));

        // Referenzen der Vorauszahlungen: die erste wird der Verweis, mehrere
        // erscheinen zusätzlich als Sammelbemerkung.
        foreach (var a in rechnung.Vorauszahlungen)
        {
            // Prepayment references are trimmed, blank ones skipped and exact duplicates dropped.
            // Example: correction reference "R-1" and prepayment references "R-1" and "A-2" give
            // the list R-1, A-2, so Vorrechnung is R-1 and the note reads "Vorrechnungen: R-1,
            // A-2".
            var referenz = (a.ReferenzNummer ?? string.Empty).Trim();
            if (referenz.Length > 0 && !vorrechnungen.Contains(referenz))
                vorrechnungen.Add(referenz);
        }
        // Only the first reference reaches InvoiceReferencedDocument or BillingReference; the rest
        // survive only in the collective note.
        b.Vorrechnung = vorrechnungen.Count > 0 ? vorrechnungen[0] : null;
        if (vorrechnungen.Count > 1)
            b.Bemerkungen.Add("Vorrechnungen: "
                + string.Join(", ", vorrechnungen));

        // Rechnungsart in die Bemerkung
        if (rechnung.Belegart == Belegart.Rechnung
            && rechnung.Rechnungsart != Rechnungsart.Rechnung)
            b.Bemerkungen.Insert(0, rechnung.BelegartName);

        // Bemerkung der Abschlagsrechnung
        if (rechnung.AbschlagsBemerkung() is { } abschlagBemerkung)
            b.Bemerkungen.Add(abschlagBemerkung);

        // Totals are taken from the invoice as they are, none is recomputed here.
        b.Positionssumme = rechnung.PositionenGesamt;
        // Charge and allowance totals are written whenever the list has entries, even if they sum
        // to 0, and omitted when the list is empty.
        b.Zuschlagssumme = rechnung.Zuschlaege.Count > 0 ? rechnung.ZuschlaegeGesamt : null;
        b.Abzugssumme = rechnung.Abzuege.Count > 0 ? rechnung.AbzuegeGesamt : null;
        b.Netto = rechnung.NettoGesamt;
        b.Steuer = rechnung.SteuerGesamt;
        b.Brutto = rechnung.BruttoGesamt;
        // A rounding amount of 0 is omitted instead of being written as 0.00.
        b.Rundung = rechnung.Rundungsbetrag != 0 ? rechnung.Rundungsbetrag : null;
        // The deconstruction order matches Zahlbetraege: prepaid amount first, due amount second.
        var(vorausgezahlt, faellig) = Zahlbetraege(rechnung);
        b.Vorausgezahlt = vorausgezahlt;
        b.Faellig = faellig;
        // Befreiungsgrund pro Kategorie (BT-120/BT-121)
        foreach (var (kategorie, satz, basis, betrag) in rechnung.SteuerAufstellungJeKategorie())
        {
            // An exemption reason is looked up only for categories that SteuerkategorieText marks
            // as needing one; for the others it stays null.
            var grund = SteuerkategorieText.MitBefreiungsgrund(kategorie)
                ? rechnung.BefreiungsgrundFuer(kategorie) : null;
            // The "?? string.Empty" guards the null from the line above, and LeereStringAlsNull
            // then turns null or blank into null, so no ExemptionReason element is written.
            b.Steuern.Add(new Steuer(basis, satz, betrag,
                SteuerkategorieText.Code(kategorie),
                BefreiungsCode(kategorie),
                LeereStringAlsNull(grund ?? string.Empty)));
        }
        // The returned Beleg is complete; the writers only serialize it and add nothing but fixed
        // codes and formatting.
        return b;
    }

    /// <summary>VATEX-Befreiungscode (BT-121) je Steuerkategorie, sonst Null.</summary>
    internal static string? BefreiungsCode(Steuerkategorie kategorie) => kategorie switch
    {
        Steuerkategorie.ReverseCharge => "VATEX-EU-AE",
        Steuerkategorie.InnergemeinschaftlicheLieferung => "VATEX-EU-IC",
        Steuerkategorie.Ausfuhr => "VATEX-EU-G",
        Steuerkategorie.NichtSteuerbar => "VATEX-EU-O",
        _ => null,
    };

    /// <summary>
    /// Eine Positionszeile des Belegs. Der Nettopreis bezieht sich auf die
    /// Preiseinheit; ein ausreichend großer Nachlass gegenüber dem Einzelpreis
    /// wird als Bruttopreis mit Nachlass (BT-148/BT-147) ausgewiesen.
    /// </summary>
    private static Position PositionVon(InvoiceLine p, string kennung, string kategorie)
    {
        // A price unit is only honoured when it is above 1 and the quantity is non-zero; otherwise
        // the price refers to a single unit.
        var einheiten = p.Preiseinheit > 1 && p.Menge != 0 ? p.Preiseinheit : 1;
        // With a price unit, the net price is derived from the line net and the count of price
        // units through InvoiceLine.PreisZuBetrag; example: Menge 250 with Preiseinheit 100 gives
        // 2.5 price units.
        var nettopreis = einheiten == 1
            ? p.NettoEinzelpreis
            : InvoiceLine.PreisZuBetrag(p.PositionsNetto, p.Menge / einheiten);
        var menge = p.Menge;
        // Gross price per price base: the unit price times the price unit, e.g. 0.12 per piece
        // with Preiseinheit 100 gives 12.
        var brutto = p.Einzelpreis * einheiten;
        // A negative net price swaps the sign onto the quantity, so price 5 with quantity -2 is
        // written instead of price -5 with quantity 2; the line net is left unchanged.
        if (nettopreis < 0)
        {
            (nettopreis, menge) = (-nettopreis, -menge);
        }
        // Stays null unless the gross/discount form is worthwhile; then Nachlass is derived from
        // it when the Position is built.
        decimal? bruttopreis = null;
        var nachlass = brutto - nettopreis;
        // All conditions must hold: the read net is non-zero, both prices are positive, the
        // discount over the whole line is at least 0.01, at least 0.1 % of gross, net is at least
        // 30 % of gross, and the original quantity has the sign of the read net. Example: gross
        // 10, net 9, quantity 3 gives discount 1, line discount 3, ratios 0.1 and 0.9, so gross
        // price 10 with discount 1 is written.
        if (p.GelesenesNetto != 0 && brutto > 0 && nettopreis > 0
            && nachlass * Math.Abs(menge) / einheiten >= 0.01m
            && nachlass / brutto >= 0.001m && nettopreis / brutto >= 0.3m
            && Math.Sign(p.Menge) == Math.Sign(p.GelesenesNetto))
            bruttopreis = Math.Round(brutto, 4, MidpointRounding.AwayFromZero);

        // Uppercased and kept only when Laendercodes accepts it; an invalid origin country is
        // dropped silently, unlike party countries, where Laendercode throws.
        var ursprungsland = (p.Ursprungsland ?? string.Empty).Trim().ToUpperInvariant();

        // Eine Einheit ohne Code der Codeliste landet in der Positionsbeschreibung;
        // im XML steht dann C62.
        var einheitRoh = (p.Einheit ?? string.Empty).Trim().TrimEnd('.', ',', ':');
        // Trailing '.', ',' and ':' are stripped before the lookup, so a unit written with a
        // trailing dot looks up the same as one without.
        var einheitCode = Einheiten.Code(einheitRoh);
        // Only a non-empty unit without code counts as unknown; an empty unit falls through to the
        // default code "H87" below.
        var einheitUnbekannt = einheitCode is null && einheitRoh.Length > 0;

        // The unknown unit is appended on its own line; with no description the result is only
        // "Mengeneinheit: Karton" for unit "Karton".
        var beschreibung = string.IsNullOrWhiteSpace(p.Beschreibung) ? null : p.Beschreibung;
        if (einheitUnbekannt)
            beschreibung = (beschreibung == null ? string.Empty : beschreibung + "\n")
                + "Mengeneinheit: " + einheitRoh;

        // Nachlass is the rounded gross price minus the unrounded net price; both writers read
        // Bruttopreis and Nachlass as a pair.
        return new Position
        {
            Kennung = kennung,
            Name = p.Bezeichnung,
            Beschreibung = beschreibung,
            Artikelnummer = string.IsNullOrWhiteSpace(p.ArtikelNummer) ? null : p.ArtikelNummer,
            Gtin = Getrimmt(p.Gtin),
            Warentarifnummer = Getrimmt(p.Warentarifnummer),
            Ursprungsland = ursprungsland.Length > 0 && Laendercodes.IstGueltig(ursprungsland)
                ? ursprungsland : null,
            Nettopreis = nettopreis,
            Basismenge = einheiten > 1 ? einheiten : null,
            Bruttopreis = bruttopreis,
            Nachlass = bruttopreis == null ? null : bruttopreis - nettopreis,
            Menge = menge,
            Einheit = einheitCode ?? (einheitUnbekannt ? "C62" : "H87"),
            Kategorie = kategorie,
            Satz = p.Steuersatz,
            Netto = p.PositionsNetto,
        };
    }

    /// <summary>
    /// Returns null only when all four fields are blank; a contact email alone still yields a
    /// contact with no name and no phone.
    /// </summary>
    private static Kontakt? KontaktVon(Stammdaten stammdaten)
    {
        if (string.IsNullOrWhiteSpace(stammdaten.AnsprechpartnerName)
            && string.IsNullOrWhiteSpace(stammdaten.AnsprechpartnerAbteilung)
            && string.IsNullOrWhiteSpace(stammdaten.KontaktTelefon)
            && string.IsNullOrWhiteSpace(stammdaten.KontaktEmail))
            return null;
        // Name und abweichende Abteilung in einer Angabe; gleiche Angaben
        // bleiben ein Eintrag.
        var name = LeereStringAlsNull(stammdaten.AnsprechpartnerName);
        // Name and department are joined as "name (department)" unless they are equal when trimmed
        // and compared ignoring case; example "Vertrieb" and " vertrieb" stay one entry, while a
        // blank name takes the department alone.
        var abteilung = LeereStringAlsNull(stammdaten.AnsprechpartnerAbteilung);
        if (name != null && abteilung != null
            && !string.Equals(name.Trim(), abteilung.Trim(),
                StringComparison.OrdinalIgnoreCase))
            name = $"{name} ({abteilung})";
        else if (name == null)
            name = abteilung;
        // Phone and email are kept untrimmed; only blank values become null.
        return new Kontakt(
            name,
            LeereStringAlsNull(stammdaten.KontaktTelefon),
            LeereStringAlsNull(stammdaten.KontaktEmail));
    }

    /// <summary>Datenfeld, leer als Null.</summary>
    private static string? LeereStringAlsNull(string? wert) =>
        string.IsNullOrWhiteSpace(wert) ? null : wert;

    /// <summary>Getrimmtes Datenfeld, leer als Null.</summary>
    private static string? Getrimmt(string? wert) =>
        string.IsNullOrWhiteSpace(wert) ? null : wert.Trim();

    /// <summary>Ländercode nach ISO 3166; leer gilt als DE.</summary>
    private static string Laendercode(string? land)
    {
        // A blank country defaults to DE instead of raising an error.
        if (string.IsNullOrWhiteSpace(land))
            return "DE";
        // An unknown code stops the whole mapping with a data exception whose message names the
        // rejected value.
        if (!Laendercodes.IstGueltig(land))
            throw new ERechnungDatenException(
                "Ländercode „" + land + "“ ist unbekannt (z. B. DE, AT, CH).");
        // The returned code is always trimmed and uppercased.
        return land.Trim().ToUpperInvariant();
    }

    /// <summary>Trennzeichen einer Liste von E-Mail-Adressen.</summary>
    private static readonly char[] TrennZeichen = { ';', ',', ' ' };

    /// <summary>Empfänger-E-Mail: erste gültige Adresse der Liste.</summary>
    private static string? ErsteMail(string? text) => (text ?? string.Empty)
        .Split(TrennZeichen, StringSplitOptions.RemoveEmptyEntries)
        .Select(t => t.Trim())
        .FirstOrDefault(t => System.Text.RegularExpressions.Regex
            .IsMatch(t, @"^[^@\s]+@[^@\s]+\.[A-Za-z]{2,}$"));

    /// <summary>
    /// Einzeiliger Text: Zeilenumbrüche und Leerzeichenfolgen kollabieren auf
    /// ein Leerzeichen.
    /// </summary>
    private static string EinzeiligGekuerzt(string? text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"\s+", " ")
            .Trim();

    /// <summary>
    /// Entfernt Zeichen, die in XML 1.0 nicht zulässig sind, samt unpaariger
    /// Ersatzzeichen.
    /// </summary>
    internal static string Sauber(string text)
    {
        // Fast path: the loop stops at the first invalid character; when none is found the same
        // string instance is returned without any allocation.
        var ok = true;
        for (var i = 0; i < text.Length && ok; i++)
            ok = GueltigesZeichen(text, i);
        if (ok) return text;
        var sb = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
            if (GueltigesZeichen(text, i))
            {
                sb.Append(text[i]);
                // A high surrogate only passes when a low surrogate follows, so the pair is copied
                // together and the index skips the low half; a lone surrogate of either kind is
                // dropped.
                if (char.IsHighSurrogate(text[i])) sb.Append(text[++i]);
            }
        return sb.ToString();
    }

    /// <summary>
    /// In XML 1.0 gültiges Zeichen an der Stelle; ein Ersatzzeichen nur mit
    /// passendem Gegenstück.
    /// </summary>
    private static bool GueltigesZeichen(string text, int i)
    {
        // Decides validity per UTF-16 unit, looking at the neighbour for surrogates because
        // XmlConvert.IsXmlChar alone rejects each half of a pair.
        var z = text[i];
        // A high surrogate is valid only when followed by a low surrogate; one at the end of the
        // string is invalid.
        if (char.IsHighSurrogate(z))
            return i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]);
        // A low surrogate is valid only right after a high surrogate, which makes the pair check
        // symmetric.
        if (char.IsLowSurrogate(z))
            return i > 0 && char.IsHighSurrogate(text[i - 1]);
        // All other units go through XmlConvert.IsXmlChar, which rejects most control characters
        // below 0x20 apart from tab, LF and CR.
        return XmlConvert.IsXmlChar(z);
    }

    /// <inheritdoc />
    public byte[] Erzeuge(Invoice rechnung, Stammdaten stammdaten, ZugferdFormat format)
    {
        // The invoice is first reduced by FuerERechnung, then mapped; only XRechnungUbl goes to
        // UBL, every other format to CII, with XRechnung line handling only for XRechnungCii.
        var beleg = Abbilde(rechnung.FuerERechnung(), stammdaten, format);
        return format == ZugferdFormat.XRechnungUbl
            ? SchreibeUbl(beleg)
            : SchreibeCii(beleg, format == ZugferdFormat.XRechnungCii);
    }

    /// <inheritdoc />
    public string KategorieCode(Steuerkategorie kategorie) =>
        SteuerkategorieText.Code(kategorie);

    /// <inheritdoc />
    public bool IstDatenfehler(Exception ex) => ex is ERechnungDatenException;

    // ───────────────────  Serialisierung: Beleg → CII-Fassung  ────────────────

    /// <summary>CII-Fassung (D16B) des Belegs.</summary>
    private static byte[] SchreibeCii(Beleg b, bool xrechnung)
    {
        // CII is written without a byte order mark, UBL with one; the four prefixes registered
        // here are the only ones Start and Wert may use in this document.
        using var w = new Schreiber(mitBom: false,
            ("rsm", Rsm), ("ram", Ram), ("udt", Udt), ("qdt", Qdt));

        // The namespace declarations must follow directly, because Namensraum writes attributes of
        // the element opened last and must come before any child or text.
        w.Start("rsm", "CrossIndustryInvoice");
        // The extra prefix "a" is bound to the same QDT namespace as "qdt"; both appear as
        // declarations on the root element.
        w.Namensraum("a", Qdt);
        w.Namensraum("rsm", Rsm);
        w.Namensraum("qdt", Qdt);
        w.Namensraum("ram", Ram);
        w.Namensraum("xs", Xs);
        w.Namensraum("udt", Udt);

        // ExchangedDocumentContext: Prozess (XRechnung) vor der Leitlinie
        w.Start("rsm", "ExchangedDocumentContext");
        // The business process is only present for XRechnung and must precede the guideline
        // element inside the context.
        if (b.Geschaeftsprozess is not null)
        {
            w.Start("ram", "BusinessProcessSpecifiedDocumentContextParameter");
            w.Wert("ram", "ID", b.Geschaeftsprozess);
            w.Ende();
        }
        w.Start("ram", "GuidelineSpecifiedDocumentContextParameter");
        w.Wert("ram", "ID", b.Leitlinie);
        w.Ende();
        w.Ende();

        // ExchangedDocument: Nummer, Typ, Datum, Bemerkungen
        w.Start("rsm", "ExchangedDocument");
        // Number, type code, issue date and notes keep this order; notes are written in list
        // order, so an inserted invoice type note comes first.
        w.Wert("ram", "ID", b.Nummer);
        w.Wert("ram", "TypeCode", b.TypCode);
        w.Start("ram", "IssueDateTime");
        CiiDatum(w, b.Datum);
        w.Ende();
        foreach (var bemerkung in b.Bemerkungen)
        {
            w.Start("ram", "IncludedNote");
            w.Wert("ram", "Content", bemerkung);
            w.Ende();
        }
        w.Ende();

        // Line items come first, then agreement, delivery and settlement; the call order here is
        // the element order of the output.
        w.Start("rsm", "SupplyChainTradeTransaction");
        foreach (var p in b.Positionen)
            CiiPosition(w, p);
        CiiVereinbarung(w, b);
        CiiLieferung(w, b);
        CiiAbrechnung(w, b, xrechnung);
        w.Ende(); // Transaction
        w.Ende(); // CrossIndustryInvoice

        // Bytes flushes the XmlWriter before copying the buffer; the using declaration disposes
        // the writer only after the array has been taken.
        return w.Bytes();
    }

    /// <summary>
    /// Every CII date in the output goes through here as udt:DateTimeString with format "102" and
    /// eight digits; it shares its name with the reader's CiiDatum(XElement?) overload.
    /// </summary>
    private static void CiiDatum(Schreiber w, DateTime datum) =>
        w.Wert("udt", "DateTimeString", DatumCii(datum), attribut: "format", attributWert: "102");

    /// <summary>
    /// Writes one line item; the order is fixed: line ID, product, agreement (prices), delivery
    /// (quantity), settlement (tax and line total).
    /// </summary>
    private static void CiiPosition(Schreiber w, Position p)
    {
        w.Start("ram", "IncludedSupplyChainTradeLineItem");
        w.Start("ram", "AssociatedDocumentLineDocument");
        w.Wert("ram", "LineID", p.Kennung);
        w.Ende();

        w.Start("ram", "SpecifiedTradeProduct");
        // The GTIN is only written with scheme "0160"; Artikelnummer is the seller's own ID.
        if (p.Gtin is not null)
            w.Wert("ram", "GlobalID", p.Gtin, attribut: "schemeID", attributWert: "0160");
        if (p.Artikelnummer is not null)
            w.Wert("ram", "SellerAssignedID", p.Artikelnummer);
        w.Wert("ram", "Name", p.Name);
        if (p.Beschreibung is not null)
            w.Wert("ram", "Description", p.Beschreibung);
        if (p.Warentarifnummer is not null)
        {
            w.Start("ram", "DesignatedProductClassification");
            w.Wert("ram", "ClassCode", p.Warentarifnummer, attribut: "listID", attributWert: "HS");
            w.Ende();
        }
        if (p.Ursprungsland is not null)
        {
            w.Start("ram", "OriginTradeCountry");
            w.Wert("ram", "ID", p.Ursprungsland);
            w.Ende();
        }
        w.Ende(); // SpecifiedTradeProduct

        w.Start("ram", "SpecifiedLineTradeAgreement");
        // Both values are set together by PositionVon, so the gross price block appears with its
        // discount or not at all.
        if (p.Bruttopreis is { } brutto && p.Nachlass is { } rabatt)
        {
            w.Start("ram", "GrossPriceProductTradePrice");
            w.Wert("ram", "ChargeAmount", Preis(brutto));
            w.Start("ram", "AppliedTradeAllowanceCharge");
            w.Start("ram", "ChargeIndicator");
            w.Wert("udt", "Indicator", "false");
            w.Ende();
            w.Wert("ram", "ActualAmount", Preis(rabatt));
            w.Ende();
            w.Ende();
        }
        w.Start("ram", "NetPriceProductTradePrice");
        // Preis writes two decimals unless the price is finer than a cent, then four;
        // BasisQuantity reuses the line's unit code.
        w.Wert("ram", "ChargeAmount", Preis(p.Nettopreis));
        if (p.Basismenge is { } einheiten)
            w.Wert("ram", "BasisQuantity", Menge(einheiten), attribut: "unitCode",
                attributWert: p.Einheit);
        w.Ende();
        w.Ende(); // SpecifiedLineTradeAgreement

        w.Start("ram", "SpecifiedLineTradeDelivery");
        w.Wert("ram", "BilledQuantity", Menge(p.Menge), attribut: "unitCode",
            attributWert: p.Einheit);
        w.Ende();

        w.Start("ram", "SpecifiedLineTradeSettlement");
        w.Start("ram", "ApplicableTradeTax");
        w.Wert("ram", "TypeCode", "VAT");
        w.Wert("ram", "CategoryCode", p.Kategorie);
        // Category "O" gets no rate element; every other category writes the rate, even 0.
        if (p.Kategorie != "O")
            w.Wert("ram", "RateApplicablePercent", Prozent(p.Satz));
        w.Ende();
        w.Start("ram", "SpecifiedTradeSettlementLineMonetarySummation");
        w.Wert("ram", "LineTotalAmount", Betrag(p.Netto));
        w.Ende();
        w.Ende(); // LineTradeSettlement

        w.Ende(); // IncludedSupplyChainTradeLineItem
    }

    private static void CiiVereinbarung(Schreiber w, Beleg b)
    {
        w.Start("ram", "ApplicableHeaderTradeAgreement");
        // BuyerReference must come before the parties; it holds the Leitweg-ID when one exists.
        if (b.KaeuferReferenz is not null)
            w.Wert("ram", "BuyerReference", b.KaeuferReferenz);
        // Seller before buyer, then the document references in the order order, buyer order,
        // contract.
        CiiPartei(w, "SellerTradeParty", b.Verkaeufer);
        CiiPartei(w, "BuyerTradeParty", b.Kaeufer);
        if (b.Auftragsnummer is not null)
            CiiDokument(w, "SellerOrderReferencedDocument", b.Auftragsnummer);
        if (b.Bestellreferenz is not null)
            CiiDokument(w, "BuyerOrderReferencedDocument", b.Bestellreferenz);
        if (b.Vertragsreferenz is not null)
            CiiDokument(w, "ContractReferencedDocument", b.Vertragsreferenz);
        if (b.Projektreferenz is not null)
        {
            // The project name is always the fixed text "Projekt"; only the ID comes from the
            // document.
            w.Start("ram", "SpecifiedProcuringProject");
            w.Wert("ram", "ID", b.Projektreferenz);
            w.Wert("ram", "Name", "Projekt");
            w.Ende();
        }
        w.Ende(); // ApplicableHeaderTradeAgreement
    }

    private static void CiiDokument(Schreiber w, string element, string kennung)
    {
        w.Start("ram", element);
        w.Wert("ram", "IssuerAssignedID", kennung);
        w.Ende();
    }

    /// <summary>
    /// Shared by seller, buyer and ship-to party. Register number and tax number are only ever set
    /// on the seller by Abbilde, so for the others those blocks simply stay absent.
    /// </summary>
    private static void CiiPartei(Schreiber w, string element, Partei p)
    {
        w.Start("ram", element);
        if (p.Kennung is not null)
            w.Wert("ram", "ID", p.Kennung);
        w.Wert("ram", "Name", p.Name);
        if (p.Registernummer is not null)
        {
            // The legal organization repeats the party name as trading name next to the register
            // number.
            w.Start("ram", "SpecifiedLegalOrganization");
            w.Wert("ram", "ID", p.Registernummer);
            w.Wert("ram", "TradingBusinessName", p.Name);
            w.Ende();
        }
        if (p.Kontakt is { } kontakt)
        {
            w.Start("ram", "DefinedTradeContact");
            if (kontakt.Name is not null)
                w.Wert("ram", "PersonName", kontakt.Name);
            if (kontakt.Telefon is not null)
            {
                w.Start("ram", "TelephoneUniversalCommunication");
                w.Wert("ram", "CompleteNumber", kontakt.Telefon);
                w.Ende();
            }
            if (kontakt.Email is not null)
            {
                w.Start("ram", "EmailURIUniversalCommunication");
                w.Wert("ram", "URIID", kontakt.Email);
                w.Ende();
            }
            w.Ende();
        }
        w.Start("ram", "PostalTradeAddress");
        // Address lines are optional, but CountryID is always written, since Land defaults to DE.
        if (p.Plz is not null)
            w.Wert("ram", "PostcodeCode", p.Plz);
        if (p.Strasse is not null)
            w.Wert("ram", "LineOne", p.Strasse);
        if (p.Zusatz is not null)
            w.Wert("ram", "LineTwo", p.Zusatz);
        if (p.Ort is not null)
            w.Wert("ram", "CityName", p.Ort);
        w.Wert("ram", "CountryID", p.Land);
        w.Ende();
        // The electronic address is written with its scheme, e.g. "EM" for email or "0204" for a
        // Leitweg-ID.
        if (p.Adresse is { } ziel)
        {
            w.Start("ram", "URIUniversalCommunication");
            w.Wert("ram", "URIID", ziel.Wert, attribut: "schemeID", attributWert: ziel.Schema);
            w.Ende();
        }
        // VAT ID is registered under "VA" before the tax number under "FC"; the CII reader gives
        // back these scheme IDs unchanged.
        if (p.UStIdNr is not null)
            CiiSteuerregistrierung(w, "VA", p.UStIdNr);
        if (p.Steuernummer is not null)
            CiiSteuerregistrierung(w, "FC", p.Steuernummer);
        w.Ende(); // element
    }

    private static void CiiSteuerregistrierung(Schreiber w, string schema, string nummer)
    {
        w.Start("ram", "SpecifiedTaxRegistration");
        w.Wert("ram", "ID", nummer, attribut: "schemeID", attributWert: schema);
        w.Ende();
    }

    /// <summary>
    /// The ship-to party precedes the delivery event; the delivery date is always written because
    /// Abbilde always sets Lieferdatum.
    /// </summary>
    private static void CiiLieferung(Schreiber w, Beleg b)
    {
        w.Start("ram", "ApplicableHeaderTradeDelivery");
        if (b.Lieferanschrift is { } anschrift)
            CiiPartei(w, "ShipToTradeParty", anschrift);
        w.Start("ram", "ActualDeliverySupplyChainEvent");
        w.Start("ram", "OccurrenceDateTime");
        CiiDatum(w, b.Lieferdatum);
        w.Ende();
        w.Ende();
        if (b.Lieferscheinnummer is not null)
            CiiDokument(w, "DespatchAdviceReferencedDocument", b.Lieferscheinnummer);
        w.Ende();
    }

    /// <summary>
    /// Element order in the settlement: creditor ID, payment reference, currency, payment means,
    /// taxes, period, allowances and charges, terms, totals, invoice reference, accounting account.
    /// </summary>
    private static void CiiAbrechnung(Schreiber w, Beleg b, bool xrechnung)
    {
        w.Start("ram", "ApplicableHeaderTradeSettlement");
        if (b.GlaeubigerId is not null)
            w.Wert("ram", "CreditorReferenceID", b.GlaeubigerId);
        if (b.Verwendungszweck is not null)
            w.Wert("ram", "PaymentReference", b.Verwendungszweck);
        // Currency is fixed to EUR here and in every currencyID attribute; the Beleg carries no
        // currency.
        w.Wert("ram", "InvoiceCurrencyCode", "EUR");
        // Exactly one payment means is written; which accounts appear depends on the direct debit
        // or transfer branch in Abbilde.
        w.Start("ram", "SpecifiedTradeSettlementPaymentMeans");
        w.Wert("ram", "TypeCode", b.Zahlungsmittel);
        if (b.KundenIban is not null)
        {
            w.Start("ram", "PayerPartyDebtorFinancialAccount");
            w.Wert("ram", "IBANID", b.KundenIban);
            w.Ende();
        }
        if (b.Iban is not null)
        {
            w.Start("ram", "PayeePartyCreditorFinancialAccount");
            w.Wert("ram", "IBANID", b.Iban);
            w.Ende();
        }
        if (b.Bic is not null)
        {
            w.Start("ram", "PayeeSpecifiedCreditorFinancialInstitution");
            w.Wert("ram", "BICID", b.Bic);
            w.Ende();
        }
        w.Ende();

        // One tax block per category from the breakdown; unlike lines and allowances, the rate is
        // written here for category "O" as well.
        foreach (var steuer in b.Steuern)
        {
            w.Start("ram", "ApplicableTradeTax");
            w.Wert("ram", "CalculatedAmount", Betrag(steuer.Betrag));
            w.Wert("ram", "TypeCode", "VAT");
            if (steuer.Befreiungsgrund is not null)
                w.Wert("ram", "ExemptionReason", steuer.Befreiungsgrund);
            w.Wert("ram", "BasisAmount", Betrag(steuer.Basis));
            w.Wert("ram", "CategoryCode", steuer.Kategorie);
            if (steuer.BefreiungsCode is not null)
                w.Wert("ram", "ExemptionReasonCode", steuer.BefreiungsCode);
            w.Wert("ram", "RateApplicablePercent", Prozent(steuer.Satz));
            w.Ende();
        }

        // Written only when both period ends were set by Abbilde.
        if (b.ZeitraumVon is { } von && b.ZeitraumBis is { } bis)
        {
            w.Start("ram", "BillingSpecifiedPeriod");
            w.Start("ram", "StartDateTime");
            CiiDatum(w, von);
            w.Ende();
            w.Start("ram", "EndDateTime");
            CiiDatum(w, bis);
            w.Ende();
            w.Ende();
        }

        // Document-level allowances and charges, allowances first, distinguished only by the
        // indicator.
        foreach (var posten in b.ZuAbschlaege)
        {
            w.Start("ram", "SpecifiedTradeAllowanceCharge");
            w.Start("ram", "ChargeIndicator");
            w.Wert("udt", "Indicator", posten.Zuschlag ? "true" : "false");
            w.Ende();
            w.Wert("ram", "ActualAmount", Betrag(posten.Betrag));
            w.Wert("ram", "Reason", posten.Grund);
            w.Start("ram", "CategoryTradeTax");
            w.Wert("ram", "TypeCode", "VAT");
            w.Wert("ram", "CategoryCode", posten.Kategorie);
            if (posten.Kategorie != "O")
                w.Wert("ram", "RateApplicablePercent", Prozent(posten.Satz));
            w.Ende();
            w.Ende();
        }

        // The terms block appears if any one of the three parts exists; the due date is only set
        // when a terms text exists, so on its own it never opens the block.
        if (b.Zahlungsbedingung is not null || b.Faelligkeit is not null || b.Mandatsreferenz is not null)
        {
            w.Start("ram", "SpecifiedTradePaymentTerms");
            // XRechnung: mehrzeilige Zahlungsbedingungen werden zeilenweise geschrieben.
            if (b.Zahlungsbedingung is { } bedingung)
                if (xrechnung)
                    w.WertZeilenweise("ram", "Description", bedingung);
                else
                    w.Wert("ram", "Description", bedingung);
            // DueDateDateTime follows the description and precedes the mandate reference.
            if (b.Faelligkeit is { } faellig)
            {
                w.Start("ram", "DueDateDateTime");
                CiiDatum(w, faellig);
                w.Ende();
            }
            if (b.Mandatsreferenz is not null)
                w.Wert("ram", "DirectDebitMandateID", b.Mandatsreferenz);
            w.Ende();
        }

        // The totals keep a fixed order; optional charge, allowance, rounding and prepaid totals
        // are skipped when null.
        w.Start("ram", "SpecifiedTradeSettlementHeaderMonetarySummation");
        w.Wert("ram", "LineTotalAmount", Betrag(b.Positionssumme));
        if (b.Zuschlagssumme is { } zuschlaege)
            w.Wert("ram", "ChargeTotalAmount", Betrag(zuschlaege));
        if (b.Abzugssumme is { } abzuege)
            w.Wert("ram", "AllowanceTotalAmount", Betrag(abzuege));
        w.Wert("ram", "TaxBasisTotalAmount", Betrag(b.Netto));
        // currencyID am Steuergesamtbetrag
        w.Wert("ram", "TaxTotalAmount", Betrag(b.Steuer),
            attribut: "currencyID", attributWert: "EUR");
        // Rounding sits between the tax total and the grand total.
        if (b.Rundung is { } rundung)
            w.Wert("ram", "RoundingAmount", Betrag(rundung));
        w.Wert("ram", "GrandTotalAmount", Betrag(b.Brutto));
        // Written only when Zahlbetraege returned a value, i.e. something was prepaid or the
        // invoice counts as already paid.
        if (b.Vorausgezahlt is { } vorausgezahlt)
            w.Wert("ram", "TotalPrepaidAmount", Betrag(vorausgezahlt));
        // The due amount is always written and is 0 when the payment method marks the invoice as
        // paid.
        w.Wert("ram", "DuePayableAmount", Betrag(b.Faellig));
        w.Ende();

        // The referenced document's date uses the qdt namespace, unlike other CII dates, which use
        // udt.
        if (b.Vorrechnung is not null)
        {
            w.Start("ram", "InvoiceReferencedDocument");
            w.Wert("ram", "IssuerAssignedID", b.Vorrechnung);
            if (b.VorrechnungDatum is { } datum)
            {
                w.Start("ram", "FormattedIssueDateTime");
                w.Wert("qdt", "DateTimeString", DatumCii(datum), attribut: "format", attributWert: "102");
                w.Ende();
            }
            w.Ende();
        }

        // The cost centre is written as the receivable accounting account.
        if (b.Kostenstelle is not null)
        {
            w.Start("ram", "ReceivableSpecifiedTradeAccountingAccount");
            w.Wert("ram", "ID", b.Kostenstelle);
            w.Ende();
        }
        w.Ende(); // ApplicableHeaderTradeSettlement
    }

    // ──────────────────────  Lesen: CII- bzw. UBL-Daten  ─────────────────────

    /// <summary>
    /// Untersucht, ob die Datei einer E-Rechnung-Fassung folgt (CII-Wurzeln
    /// <c>CrossIndustryInvoice</c>/<c>CrossIndustryDocument</c>, UBL-Wurzeln
    /// <c>Invoice</c>/<c>CreditNote</c>) und liefert die neutralen Daten.
    /// </summary>
    public ERechnungInhalt? Lese(byte[] xml)
    {
        // The whole input is loaded into an XDocument; malformed XML is not caught here, so the
        // XmlException from Load reaches the caller.
        XDocument doc;
        using (var ms = new MemoryStream(xml))
        using (var reader = XmlReader.Create(ms, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            doc = XDocument.Load(reader);
        // Kept as a guard: a null root yields null just like an unsupported root.
        var wurzel = doc.Root;
        if (wurzel is null)
            return null;

        // CII roots are accepted in any namespace, UBL roots only when their namespace starts with
        // the UBL schema prefix; any other root returns null, meaning "not an e-invoice".
        return wurzel.Name.LocalName switch
        {
            "CrossIndustryInvoice" or "CrossIndustryDocument" => LeseCii(wurzel),
            "Invoice" or "CreditNote" when wurzel.Name.NamespaceName.StartsWith("urn:oasis:names:specification:ubl:schema:xsd:", StringComparison.Ordinal)
                => LeseUbl(wurzel),
            _ => null,
        };
    }

    // ─────────────  CII (UN/CEFACT Cross Industry Invoice)  ──────────────────

    /// <summary>Erstes Kind mit dem Lokalnamen, unabhängig vom Namensraum.</summary>
    private static XElement? Kind(XElement? element, string name) =>
        element?.Elements().FirstOrDefault(k => k.Name.LocalName == name);

    /// <summary>Kind unter dem eigenen Namen, sonst unter dem Namen der älteren Fassung.</summary>
    private static XElement? Kind(XElement? element, string name, string alterName) =>
        Kind(element, name) ?? Kind(element, alterName);

    /// <summary>Alle Kinder mit dem Lokalnamen.</summary>
    private static IEnumerable<XElement> Kinder(XElement? element, string name) =>
        element?.Elements().Where(k => k.Name.LocalName == name) ?? Enumerable.Empty<XElement>();

    /// <summary>
    /// Each lookup tries the current element name first and then the older one, so one reader
    /// serves both generations of CII; a missing parent gives null, and all later lookups then
    /// yield null as well.
    /// </summary>
    private static ERechnungInhalt LeseCii(XElement wurzel)
    {
        // Kind tolerates a null parent, so a missing transaction only empties the fields below it
        // instead of throwing.
        var nachricht = Kind(wurzel, "ExchangedDocument", "HeaderExchangedDocument");
        var transaktion = Kind(wurzel, "SupplyChainTradeTransaction", "SpecifiedSupplyChainTradeTransaction");
        var vereinbarung = Kind(transaktion, "ApplicableHeaderTradeAgreement", "ApplicableSupplyChainTradeAgreement");
        var lieferung = Kind(transaktion, "ApplicableHeaderTradeDelivery", "ApplicableSupplyChainTradeDelivery");
        var abrechnung = Kind(transaktion, "ApplicableHeaderTradeSettlement", "ApplicableSupplyChainTradeSettlement");
        var summen = Kind(abrechnung, "SpecifiedTradeSettlementHeaderMonetarySummation", "SpecifiedTradeSettlementMonetarySummation");
        // The seller element is reused for the party and for its tax registrations.
        var verkaeufer = Kind(vereinbarung, "SellerTradeParty");

        // A missing number becomes an empty string; CII has no credit note root, so only type code
        // 381 yields a credit note here.
        return new ERechnungInhalt
        {
            Nummer = Text(Kind(nachricht, "ID")) ?? string.Empty,
            Datum = CiiDatum(Kind(nachricht, "IssueDateTime")),
            Belegart = BelegartVon(Text(Kind(nachricht, "TypeCode")), creditNote: false),
            TypCode = Text(Kind(nachricht, "TypeCode"))?.Trim() ?? string.Empty,

            Verkaeufer = CiiPartei(verkaeufer),
            Kaeufer = CiiPartei(Kind(vereinbarung, "BuyerTradeParty")),
            Lieferanschrift = CiiPartei(Kind(lieferung, "ShipToTradeParty")),
            VerkaeuferSteuerNummern = Kinder(verkaeufer, "SpecifiedTaxRegistration")
                .Select(r => Kind(r, "ID"))
                .Where(id => id is not null)
                .Select(id => ((string?)id!.Attribute("schemeID") ?? string.Empty, id.Value))
                .ToList(),
            Ibans = Kinder(abrechnung, "SpecifiedTradeSettlementPaymentMeans")
                .Select(m => Text(Kind(Kind(m, "PayeePartyCreditorFinancialAccount"), "IBANID")))
                .Where(iban => iban is not null)
                .ToList(),
            Steuern = Kinder(abrechnung, "ApplicableTradeTax")
                .Select(t => new ERechnungSteuer(
                    Kategorie: Text(Kind(t, "CategoryCode")),
                    Satz: Zahl(Kind(t, "RateApplicablePercent", "ApplicablePercent")) ?? 0,
                    Basis: Zahl(Kind(t, "BasisAmount")) ?? 0,
                    Betrag: Zahl(Kind(t, "CalculatedAmount")) ?? 0,
                    Befreiungsgrund: Text(Kind(t, "ExemptionReason")),
                    MitBefreiungsCode: Kind(t, "ExemptionReasonCode") != null))
                .ToList(),
            Positionen = Kinder(transaktion, "IncludedSupplyChainTradeLineItem")
                .Select(l =>
                {
                    // Line tax and total are read from the current or older settlement element; a
                    // missing quantity becomes 0, a missing line total stays null.
                    var settlement = Kind(l, "SpecifiedLineTradeSettlement", "SpecifiedSupplyChainTradeSettlement");
                    return new ERechnungPosition(
                        Kategorie: Text(Kind(Kind(settlement, "ApplicableTradeTax"), "CategoryCode")),
                        Netto: Zahl(Kind(Kind(settlement, "SpecifiedTradeSettlementLineMonetarySummation",
                            "SpecifiedTradeSettlementMonetarySummation"), "LineTotalAmount")),
                        Menge: Zahl(Kind(Kind(l, "SpecifiedLineTradeDelivery", "SpecifiedSupplyChainTradeDelivery"),
                            "BilledQuantity")) ?? 0);
                })
                .ToList(),
            SteuerBasisSumme = Zahl(Kind(summen, "TaxBasisTotalAmount")),
            SteuerSumme = Zahl(Kind(summen, "TaxTotalAmount")),
            Brutto = Zahl(Kind(summen, "GrandTotalAmount")),
            Vorauszahlung = Zahl(Kind(summen, "TotalPrepaidAmount")),
            Rundung = Zahl(Kind(summen, "RoundingAmount")),
            Zahlbetrag = Zahl(Kind(summen, "DuePayableAmount")),
        };
    }

    /// <summary>
    /// Returns null only when the party element is absent; a missing address leaves street,
    /// postcode and city null while the name is still read.
    /// </summary>
    private static ERechnungPartei? CiiPartei(XElement? partei)
    {
        if (partei is null)
            return null;
        var adresse = Kind(partei, "PostalTradeAddress");
        // Only name, first address line, postcode and city are read back; country, contact and IDs
        // are not.
        return new ERechnungPartei(
            Name: Text(Kind(partei, "Name")),
            Strasse: Text(Kind(adresse, "LineOne")),
            Plz: Text(Kind(adresse, "PostcodeCode")),
            Ort: Text(Kind(adresse, "CityName")));
    }

    /// <summary>CII-Datum: <c>udt:DateTimeString</c> als JJJJMMTT, auch mit Uhrzeit.</summary>
    private static readonly string[] CiiDatumsformate = { "yyyyMMdd", "yyyyMMddHHmm", "yyyyMMddHHmmss" };

    /// <summary>
    /// Reads the DateTimeString child of the element: exact forms with eight, twelve or fourteen
    /// digits are tried first, then a lenient invariant parse; unparsable text gives null.
    /// </summary>
    private static DateTime? CiiDatum(XElement? element)
    {
        var text = Text(Kind(element, "DateTimeString"))?.Trim();
        return text is null
            ? null
            : DateTime.TryParseExact(text, CiiDatumsformate, Inv,
                    DateTimeStyles.None, out var tag)
                ? tag
                : DateTime.TryParse(text, Inv, DateTimeStyles.None, out tag) ? tag : null;
    }

    /// <summary>
    /// Belegart aus dem Typcode (BT-3): 381 Gutschrift, 384 Korrektur, sonst
    /// nach der Wurzel (UBL-CreditNote = Gutschrift).
    /// </summary>
    private static Belegart BelegartVon(string? typCode, bool creditNote)
    {
        // The code is trimmed before matching; any code other than the two listed falls back to
        // the root kind, so a UBL CreditNote with another code still counts as a credit note.
        return typCode?.Trim() switch
        {
            "381" => Belegart.Gutschrift,
            "384" => Belegart.Rechnungskorrektur,
            _ => creditNote ? Belegart.Gutschrift : Belegart.Rechnung,
        };
    }

    // ──────────────────────────────  UBL 2.1  ───────────────────────────────

    private static ERechnungInhalt LeseUbl(XElement wurzel)
    {
        // The root kind decides which element names are read for type code, lines and quantities.
        var gutschrift = wurzel.Name.LocalName == "CreditNote";
        XNamespace cac = XCac;
        XNamespace cbc = XCbc;

        // Unlike the CII reader, these lookups are namespace-qualified, so elements in any other
        // namespace are not found.
        var lieferant = wurzel.Element(cac + "AccountingSupplierParty")?.Element(cac + "Party");
        var kunde = wurzel.Element(cac + "AccountingCustomerParty")?.Element(cac + "Party");
        var lieferung = wurzel.Element(cac + "Delivery");
        var summen = wurzel.Element(cac + "LegalMonetaryTotal");
        // An invoice reads InvoiceTypeCode and a credit note CreditNoteTypeCode; missing gives an
        // empty string.
        var typCode = Text(wurzel.Element(cbc + (gutschrift ? "CreditNoteTypeCode" : "InvoiceTypeCode"))) ?? string.Empty;
        // The delivery address is only read from DeliveryLocation/Address; without it no delivery
        // party is returned even if a DeliveryParty exists.
        var lieferanschriftElement = lieferung?.Element(cac + "DeliveryLocation")?.Element(cac + "Address");

        // Steuern collects the subtotals of all TaxTotal elements, while SteuerSumme only takes
        // the amount of the first TaxTotal.
        return new ERechnungInhalt
        {
            Nummer = Text(wurzel.Element(cbc + "ID")) ?? string.Empty,
            Datum = UblDatum(wurzel.Element(cbc + "IssueDate")),
            Belegart = BelegartVon(typCode, gutschrift),
            TypCode = typCode.Trim(),

            Verkaeufer = UblPartei(lieferant, lieferant?.Element(cac + "PostalAddress")),
            Kaeufer = UblPartei(kunde, kunde?.Element(cac + "PostalAddress")),
            Lieferanschrift = lieferanschriftElement is null
                ? null
                : UblPartei(lieferung?.Element(cac + "DeliveryParty"), lieferanschriftElement),
            VerkaeuferSteuerNummern = (lieferant?.Elements(cac + "PartyTaxScheme") ?? Enumerable.Empty<XElement>())
                .Select(tax => (Schema: UblSteuerschema(Text(tax.Element(cac + "TaxScheme")?.Element(cbc + "ID"))), Nummer: Text(tax.Element(cbc + "CompanyID"))))
                .Where(tax => tax.Nummer is not null)
                .Select(tax => (tax.Schema, tax.Nummer!))
                .ToList(),
            Ibans = wurzel.Elements(cac + "PaymentMeans")
                .Select(m => Text(m.Element(cac + "PayeeFinancialAccount")?.Element(cbc + "ID")))
                .Where(iban => iban is not null)
                .ToList(),
            Steuern = (wurzel.Elements(cac + "TaxTotal").Elements(cac + "TaxSubtotal"))
                .Select(tax =>
                {
                    // A missing rate, base or amount becomes 0; the exemption code is only
                    // recorded as present or absent.
                    var kategorie = tax.Element(cac + "TaxCategory");
                    return new ERechnungSteuer(
                        Kategorie: Text(kategorie?.Element(cbc + "ID")),
                        Satz: Zahl(kategorie?.Element(cbc + "Percent")) ?? 0,
                        Basis: Zahl(tax.Element(cbc + "TaxableAmount")) ?? 0,
                        Betrag: Zahl(tax.Element(cbc + "TaxAmount")) ?? 0,
                        Befreiungsgrund: Text(kategorie?.Element(cbc + "TaxExemptionReason")),
                        MitBefreiungsCode: kategorie?.Element(cbc + "TaxExemptionReasonCode") != null);
                })
                .ToList(),
            Positionen = (wurzel.Elements(cac + (gutschrift ? "CreditNoteLine" : "InvoiceLine")))
                .Select(l => new ERechnungPosition(
                    Kategorie: Text(l.Element(cac + "Item")?.Element(cac + "ClassifiedTaxCategory")?.Element(cbc + "ID")),
                    Netto: Zahl(l.Element(cbc + "LineExtensionAmount")),
                    Menge: Zahl(l.Element(cbc + (gutschrift ? "CreditedQuantity" : "InvoicedQuantity"))) ?? 0))
                .ToList(),
            SteuerBasisSumme = Zahl(summen?.Element(cbc + "TaxExclusiveAmount")),
            SteuerSumme = Zahl(wurzel.Element(cac + "TaxTotal")?.Element(cbc + "TaxAmount")),
            Brutto = Zahl(summen?.Element(cbc + "TaxInclusiveAmount")),
            Vorauszahlung = Zahl(summen?.Element(cbc + "PrepaidAmount")),
            Rundung = Zahl(summen?.Element(cbc + "PayableRoundingAmount")),
            Zahlbetrag = Zahl(summen?.Element(cbc + "PayableAmount")),
        };
    }

    /// <summary>
    /// Returns null only when both party and address are absent, so a delivery address without a
    /// DeliveryParty still gives a party without a name.
    /// </summary>
    private static ERechnungPartei? UblPartei(XElement? partei, XElement? anschrift)
    {
        if (partei is null && anschrift is null)
            return null;
        XNamespace cac = XCac;
        XNamespace cbc = XCbc;
        // Name aus PartyName, ersatzweise aus PartyLegalEntity/RegistrationName
        var name = Text(partei?.Element(cac + "PartyName")?.Element(cbc + "Name"));
        // A missing or blank PartyName falls back to the legal entity's registration name.
        name ??= Text(partei?.Element(cac + "PartyLegalEntity")
            ?.Element(cbc + "RegistrationName"));
        return new ERechnungPartei(
            Name: name,
            Strasse: Text(anschrift?.Element(cbc + "StreetName")),
            Plz: Text(anschrift?.Element(cbc + "PostalZone")),
            Ort: Text(anschrift?.Element(cbc + "CityName")));
    }

    /// <summary>
    /// Reverse of the writer's mapping: a scheme "VAT" in any case becomes "VA", anything else
    /// including a missing ID becomes "FC".
    /// </summary>
    private static string UblSteuerschema(string? taxScheme) =>
        string.Equals(taxScheme?.Trim(), "VAT", StringComparison.OrdinalIgnoreCase) ? "VA" : "FC";

    /// <summary>UBL-Datum (<c>JJJJ-MM-TT</c>), ersatzweise frei gelesen.</summary>
    private static DateTime? UblDatum(XElement? element)
    {
        // Tries the plain UBL date form first, then a lenient invariant parse; unparsable text
        // gives null.
        var text = Text(element)?.Trim();
        return text is null
            ? null
            : DateTime.TryParseExact(text, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d)
            || DateTime.TryParse(text, Inv, DateTimeStyles.None, out d) ? d : null;
    }

    /// <summary>
    /// Whitespace-only or missing elements count as absent; otherwise the untrimmed Value,
    /// including text of descendants, is returned.
    /// </summary>
    private static string? Text(XElement? element) =>
        string.IsNullOrWhiteSpace(element?.Value) ? null : element!.Value;

    /// <summary>
    /// Only a leading sign and a decimal point are allowed after trimming; "-12.50" parses, while
    /// "1,234.50" or an exponent fails and gives null instead of throwing.
    /// </summary>
    internal static decimal? Zahl(XElement? element) =>
        element is not null && decimal.TryParse(element.Value.Trim(),
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var zahl) ? zahl : null;

    // ──────────────────  Zahlenformatierung für die E-Rechnung  ─────────────

    /// <summary>Betrag mit exakt zwei Nachkommastellen und Dezimalpunkt.</summary>
    internal static string Betrag(decimal wert) =>
        Math.Round(wert, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv);

    /// <summary>Menge mit vier Nachkommastellen.</summary>
    internal static string Menge(decimal wert) =>
        Math.Round(wert, 4, MidpointRounding.AwayFromZero).ToString("0.0000", Inv);

    /// <summary>
    /// Preis: zwei Nachkommastellen, vier nur, wenn der Preis feiner als ein
    /// Cent ist.
    /// </summary>
    internal static string Preis(decimal wert)
    {
        // Rounds to four places first, then to two from that; if both agree the two-decimal form
        // is used. Example: 12.30001 becomes 12.3000, equal to 12.30, so "12.30"; 12.345 becomes
        // 12.3450, differing from 12.35, so "12.3450".
        var vierstellig = Math.Round(wert, 4, MidpointRounding.AwayFromZero);
        var zweistellig = Math.Round(vierstellig, 2, MidpointRounding.AwayFromZero);
        return zweistellig == vierstellig
            ? zweistellig.ToString("0.00", Inv)
            : vierstellig.ToString("0.0000", Inv);
    }

    /// <summary>UBL-Preis (<c>PriceAmount</c>) mit vier Nachkommastellen.</summary>
    internal static string PreisUbl(decimal wert)
    {
        // UBL prices always get four decimals, unlike CII, which uses Preis with two or four.
        return Math.Round(wert, 4, MidpointRounding.AwayFromZero).ToString("0.0000", Inv);
    }

    /// <summary>Steuersatz als Prozentzahl mit zwei Nachkommastellen.</summary>
    internal static string Prozent(decimal wert) => Betrag(wert);

    /// <summary>CII-<c>udt:DateTimeString</c> Format 102 (JJJJMMTT).</summary>
    internal static string DatumCii(DateTime datum) => datum.ToString("yyyyMMdd", Inv);

    /// <summary>
    /// UBL dates in the form year-month-day with hyphens, used for all UBL date elements.
    /// </summary>
    internal static string DatumUbl(DateTime datum) => datum.ToString("yyyy-MM-dd", Inv);

    // ─────────────────────────────  XML-Schreiber  ───────────────────────────

    /// <summary>
    /// Eigener XML-Schreiber: eingerückte Elemente mit LF als Zeilenende, eigene
    /// XML-Deklaration, Text wird vor dem Schreiben von ungültigen Zeichen
    /// gesäubert.
    /// </summary>
    private sealed class Schreiber : IDisposable
    {
        /// <summary>
        /// The XmlWriter writes into _puffer with indentation turned off; all line breaks and
        /// indentation come from this class.
        /// </summary>
        private readonly XmlWriter _xml;
        /// <summary>
        /// Owned by the Schreiber and disposed with it; Bytes copies its content.
        /// </summary>
        private readonly MemoryStream _puffer = new();
        /// <summary>
        /// Prefix-to-URI map filled once in the constructor; every element name is resolved through
        /// it.
        /// </summary>
        private readonly Dictionary<string, string> _namensraeume = new(StringComparer.Ordinal);
        /// <summary>
        /// One flag per open Start element, telling whether it has received a child element; its
        /// count is the current depth.
        /// </summary>
        private readonly List<bool> _mitKindern = new();
        /// <summary>
        /// Set after an Einzeilig block so the next element continues on the same line instead of
        /// starting a new one.
        /// </summary>
        private bool _naechstenUmbruchUnterdruecken;
        /// <summary>
        /// While true, neither Umbruch nor Ende writes any line break or indentation.
        /// </summary>
        private bool _einzeilig;

        /// <summary>
        /// The writer works at fragment level with the declaration omitted so that the class can
        /// write its own declaration with an LF line end; CloseOutput is off because the buffer is
        /// disposed separately.
        /// </summary>
        public Schreiber(bool mitBom, params (string Praefix, string Uri)[] namensraeume)
        {
            foreach (var (praefix, uri) in namensraeume)
                _namensraeume[praefix] = uri;
            _xml = XmlWriter.Create(_puffer, new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(mitBom),
                Indent = false,
                OmitXmlDeclaration = true,
                ConformanceLevel = ConformanceLevel.Fragment,
                NewLineHandling = NewLineHandling.None,
                CloseOutput = false,
            });
            // The declaration always says utf-8, matching the UTF8Encoding passed above, with or
            // without BOM.
            _xml.WriteRaw("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
        }

        /// <summary>
        /// Depth counts only Start elements; leaf elements from Wert never push onto the stack.
        /// </summary>
        private int Tiefe => _mitKindern.Count;

        /// <summary>
        /// Two spaces per level, e.g. depth 3 gives six spaces.
        /// </summary>
        private static string Einrueckung(int tiefe) => new(' ', 2 * tiefe);

        /// <summary>
        /// The root at depth 0 gets no leading line break, so it follows the declaration's LF
        /// directly.
        /// </summary>
        private void Umbruch()
        {
            if (_naechstenUmbruchUnterdruecken)
            {
                _naechstenUmbruchUnterdruecken = false;
                return;
            }
            if (Tiefe > 0 && !_einzeilig)
                _xml.WriteWhitespace("\n" + Einrueckung(Tiefe));
        }

        /// <summary>
        /// Marks the parent as having a child, so that Ende puts the parent's end tag on its own
        /// line.
        /// </summary>
        private void Beginne(string praefix, string name)
        {
            Umbruch();
            if (Tiefe > 0)
                _mitKindern[^1] = true;
            // A prefix not registered in the constructor throws KeyNotFoundException here.
            _xml.WriteStartElement(praefix, name, _namensraeume[praefix]);
        }

        /// <summary>
        /// Opens an element that may contain children; every Start needs a matching Ende.
        /// </summary>
        public void Start(string praefix, string name)
        {
            Beginne(praefix, name);
            _mitKindern.Add(false);
        }

        /// <summary>
        /// The flag is popped first, so the end tag's indentation uses the parent's depth; an
        /// element without child elements closes on the same line, and WriteFullEndElement never
        /// produces a self-closing tag. An Ende without an open Start throws.
        /// </summary>
        public void Ende()
        {
            var hatteKinder = _mitKindern[^1];
            _mitKindern.RemoveAt(_mitKindern.Count - 1);
            if (hatteKinder && !_einzeilig)
                _xml.WriteWhitespace("\n" + Einrueckung(Tiefe));
            _xml.WriteFullEndElement();
        }

        /// <summary>
        /// Writes an xmlns attribute on the element opened last, so it only works straight after
        /// Start and before any child or text.
        /// </summary>
        public void Namensraum(string praefix, string uri)
        {
            // leeres Präfix: Standardnamensraum
            if (praefix.Length == 0)
                _xml.WriteAttributeString("xmlns", uri);
            else
                _xml.WriteAttributeString("xmlns", praefix, null, uri);
        }

        /// <summary>Element mit Text und optional einem Attribut.</summary>
        public void Wert(string praefix, string name, string text,
            string? attribut = null, string? attributWert = null)
        {
            // A leaf element that is not pushed onto the stack; only the text is passed through
            // Sauber, the attribute value is written as given.
            Beginne(praefix, name);
            if (attribut is not null)
                _xml.WriteAttributeString(attribut, attributWert);
            _xml.WriteString(Sauber(text));
            _xml.WriteFullEndElement();
        }

        /// <summary>
        /// Element mit mehrzeiligem Text: jede nichtleere Zeile mit LF, danach
        /// die Einrückung der Ebene.
        /// </summary>
        public void WertZeilenweise(string praefix, string name, string text)
        {
            // Splits only on LF and drops empty lines; each remaining line gets an LF, then the
            // indentation of the current level precedes the end tag. Example "A\n\nB" gives
            // "A\nB\n" plus indentation; a CR stays part of its line.
            Beginne(praefix, name);
            foreach (var zeile in text.Split('\n'))
                if (zeile.Length > 0)
                    _xml.WriteString(Sauber(zeile) + "\n");
            _xml.WriteWhitespace(Einrueckung(Tiefe));
            _xml.WriteFullEndElement();
        }

        /// <summary>Element mit eingerücktem Text auf eigener Zeile.</summary>
        public void WertEingerueckt(string praefix, string name, string text)
        {
            // The text sits on its own line one level deeper than the element, and the end tag
            // follows on the next line at the element's own depth.
            Beginne(praefix, name);
            _xml.WriteString("\n" + Einrueckung(Tiefe + 1) + Sauber(text)
                                  + "\n" + Einrueckung(Tiefe));
            _xml.WriteFullEndElement();
        }

        /// <summary>Schreibt den Inhalt ohne Umbrüche auf eine Zeile.</summary>
        public void Einzeilig(Action inhalt)
        {
            // Writes the leading line break once, then the whole block without whitespace; the
            // suppression flag makes the next element start directly after the block.
            Umbruch();
            _einzeilig = true;
            inhalt();
            _einzeilig = false;
            _naechstenUmbruchUnterdruecken = true;
        }

        /// <summary>Bisher geschriebenes XML als Bytes.</summary>
        public byte[] Bytes()
        {
            // Flush must come before ToArray, otherwise buffered output would be missing from the
            // returned bytes.
            _xml.Flush();
            return _puffer.ToArray();
        }

        /// <summary>
        /// Disposes the writer before the buffer it writes into.
        /// </summary>
        public void Dispose()
        {
            _xml.Dispose();
            _puffer.Dispose();
        }
    }

    // ─────────────────────────  UBL-Belegserialisierung  ───────────────────

    private static byte[] SchreibeUbl(Beleg b)
    {
        // Credit notes get the CreditNote root and namespace, everything else the Invoice root;
        // the "ubl" prefix is bound to that root namespace.
        var wurzel = b.Gutschrift ? "CreditNote" : "Invoice";
        var rahmen = "urn:oasis:names:specification:ubl:schema:xsd:" + wurzel + "-2";
        // UBL output starts with a UTF-8 byte order mark, unlike the CII output.
        using var w = new Schreiber(mitBom: true,
            ("ubl", rahmen), ("cac", Cac), ("cbc", Cbc));

        // The root namespace is declared both as default namespace and under "ubl", next to cac,
        // cbc, ext and xs.
        w.Start("ubl", wurzel);
        w.Namensraum(string.Empty, rahmen);
        w.Namensraum("cac", Cac);
        w.Namensraum("cbc", Cbc);
        w.Namensraum("ext", Ext);
        w.Namensraum("xs", Xs);
        w.Namensraum("ubl", rahmen);

        // Kopf
        w.Wert("cbc", "CustomizationID", b.Leitlinie);
        // ProfileID is only written for XRechnung, i.e. when Abbilde set a business process.
        if (b.Geschaeftsprozess is not null)
            w.Wert("cbc", "ProfileID", b.Geschaeftsprozess);
        w.Wert("cbc", "ID", b.Nummer);
        w.Wert("cbc", "IssueDate", DatumUbl(b.Datum));
        // Invoices carry the due date in the header; credit notes carry it as PaymentDueDate
        // inside PaymentMeans.
        if (!b.Gutschrift && b.Faelligkeit is { } faelligKopf)
            w.Wert("cbc", "DueDate", DatumUbl(faelligKopf));
        // The same type code is written under the element name matching the root.
        w.Wert("cbc", b.Gutschrift ? "CreditNoteTypeCode" : "InvoiceTypeCode", b.TypCode);
        foreach (var bemerkung in b.Bemerkungen)
            w.Wert("cbc", "Note", bemerkung);
        // Document currency is fixed to EUR, matching every currencyID attribute written below.
        w.Wert("cbc", "DocumentCurrencyCode", "EUR");
        if (b.Kostenstelle is not null)
            w.Wert("cbc", "AccountingCost", b.Kostenstelle);
        if (b.KaeuferReferenz is not null)
            w.Wert("cbc", "BuyerReference", b.KaeuferReferenz);

        // Written only when both period ends were set by Abbilde.
        if (b.ZeitraumVon is { } zVon && b.ZeitraumBis is { } zBis)
        {
            w.Start("cac", "InvoicePeriod");
            w.Wert("cbc", "StartDate", DatumUbl(zVon));
            w.Wert("cbc", "EndDate", DatumUbl(zBis));
            w.Ende();
        }

        // With a buyer order reference, the seller's order number becomes its SalesOrderID.
        if (b.Bestellreferenz is not null)
        {
            w.Start("cac", "OrderReference");
            w.Wert("cbc", "ID", b.Bestellreferenz);
            if (b.Auftragsnummer is not null)
                w.Wert("cbc", "SalesOrderID", b.Auftragsnummer);
            w.Ende();
        }
        else if (b.Auftragsnummer is { } auftrag)
        {
            // ohne Bestellreferenz trägt die OrderReference die Kennung "NA"
            w.Einzeilig(() =>
            {
                // Without an order reference the ID is the fixed "NA", and the block is written
                // compactly on one line.
                w.Start("cac", "OrderReference");
                w.Wert("cbc", "ID", "NA");
                w.Wert("cbc", "SalesOrderID", auftrag);
                w.Ende();
            });
        }

        // Only the first collected reference is written, with its date if one was set.
        if (b.Vorrechnung is not null)
        {
            w.Start("cac", "BillingReference");
            w.Start("cac", "InvoiceDocumentReference");
            w.Wert("cbc", "ID", b.Vorrechnung);
            if (b.VorrechnungDatum is { } vorDatum)
                w.Wert("cbc", "IssueDate", DatumUbl(vorDatum));
            w.Ende();
            w.Ende();
        }

        if (b.Lieferscheinnummer is not null)
            UblKennung(w, "DespatchDocumentReference", b.Lieferscheinnummer);

        if (b.Vertragsreferenz is not null)
            UblKennung(w, "ContractDocumentReference", b.Vertragsreferenz);

        // Invoices write the project as ProjectReference; credit notes use the document reference
        // with type code 50 instead.
        if (b.Projektreferenz is { } projekt)
        {
            // Gutschriften tragen die Projektreferenz als AdditionalDocumentReference
            // mit Typcode 50.
            if (b.Gutschrift)
            {
                w.Start("cac", "AdditionalDocumentReference");
                w.Wert("cbc", "ID", projekt);
                w.Wert("cbc", "DocumentTypeCode", "50");
                w.Ende();
            }
            else
                UblKennung(w, "ProjectReference", projekt);
        }

        // The call order is the element order of the output: parties, delivery and payment come
        // before allowances, taxes, totals and lines.
        UblVerkaeufer(w, b);
        UblKaeufer(w, b.Kaeufer);
        UblLieferung(w, b);
        UblZahlung(w, b);

        // Document-level allowances and charges, allowances first; each carries its own tax
        // category.
        foreach (var posten in b.ZuAbschlaege)
        {
            w.Start("cac", "AllowanceCharge");
            w.Wert("cbc", "ChargeIndicator", posten.Zuschlag ? "true" : "false");
            w.Wert("cbc", "AllowanceChargeReason", posten.Grund);
            w.Wert("cbc", "Amount", Betrag(posten.Betrag), attribut: "currencyID",
                attributWert: "EUR");
            w.Start("cac", "TaxCategory");
            w.Wert("cbc", "ID", posten.Kategorie);
            // Category "O" gets no Percent, all others do, even at 0.
            if (posten.Kategorie != "O")
                w.Wert("cbc", "Percent", Prozent(posten.Satz));
            w.Start("cac", "TaxScheme");
            w.Wert("cbc", "ID", "VAT");
            w.Ende();
            w.Ende();
            w.Ende();
        }

        // Tax totals and monetary totals must come after the allowances and before the lines.
        UblSteuern(w, b);
        UblSummen(w, b);

        // Lines come last; the root decides between InvoiceLine and CreditNoteLine.
        foreach (var p in b.Positionen)
            UblPosition(w, p, b.Gutschrift);

        w.Ende();
        return w.Bytes();
    }

    /// <summary>Aggregat mit einer einzelnen ID.</summary>
    private static void UblKennung(Schreiber w, string element, string kennung)
    {
        // Used for several single-ID references, party identifications, item identification, the
        // financial institution branch and the payer account.
        w.Start("cac", element);
        w.Wert("cbc", "ID", kennung);
        w.Ende();
    }

    /// <summary>Postanschrift mit Straße, Ort, Postleitzahl und Ländercode.</summary>
    private static void UblAnschrift(Schreiber w, string element, Partei p)
    {
        // Order is street, additional street, city, postcode, country; only the country is always
        // written.
        w.Start("cac", element);
        if (p.Strasse is not null)
            w.Wert("cbc", "StreetName", p.Strasse);
        if (p.Zusatz is not null)
            w.Wert("cbc", "AdditionalStreetName", p.Zusatz);
        if (p.Ort is not null)
            w.Wert("cbc", "CityName", p.Ort);
        if (p.Plz is not null)
            w.Wert("cbc", "PostalZone", p.Plz);
        w.Start("cac", "Country");
        w.Wert("cbc", "IdentificationCode", p.Land);
        w.Ende();
        w.Ende();
    }

    /// <summary>Steuerregistrierung einer Partei mit dem angegebenen Schema.</summary>
    private static void UblSteuerschema(Schreiber w, string element, string nummer, string schema)
    {
        // The writer passes scheme "VAT" for the VAT ID and "ID" for the tax number; the reader's
        // UblSteuerschema maps these back to "VA" and "FC".
        w.Start("cac", element);
        w.Wert("cbc", "CompanyID", nummer);
        w.Start("cac", "TaxScheme");
        w.Wert("cbc", "ID", schema);
        w.Ende();
        w.Ende();
    }

    /// <summary>
    /// Order inside Party: endpoint, creditor ID with scheme "SEPA", seller ID, name, address, tax
    /// schemes, legal entity, contact.
    /// </summary>
    private static void UblVerkaeufer(Schreiber w, Beleg b)
    {
        var p = b.Verkaeufer;
        w.Start("cac", "AccountingSupplierParty");
        w.Start("cac", "Party");
        if (p.Adresse is { } ziel)
            w.Wert("cbc", "EndpointID", ziel.Wert, attribut: "schemeID", attributWert: ziel.Schema);
        if (b.GlaeubigerId is not null)
        {
            w.Start("cac", "PartyIdentification");
            w.Wert("cbc", "ID", b.GlaeubigerId, attribut: "schemeID", attributWert: "SEPA");
            w.Ende();
        }
        if (p.Kennung is not null)
            UblKennung(w, "PartyIdentification", p.Kennung);
        // PartyName is only written together with a register number; the legal entity always
        // carries the name.
        if (p.Registernummer is not null)
        {
            w.Start("cac", "PartyName");
            w.Wert("cbc", "Name", p.Name);
            w.Ende();
        }
        UblAnschrift(w, "PostalAddress", p);
        if (p.UStIdNr is not null)
            UblSteuerschema(w, "PartyTaxScheme", p.UStIdNr, "VAT");
        if (p.Steuernummer is not null)
            UblSteuerschema(w, "PartyTaxScheme", p.Steuernummer, "ID");
        w.Start("cac", "PartyLegalEntity");
        w.Wert("cbc", "RegistrationName", p.Name);
        if (p.Registernummer is not null)
            w.Wert("cbc", "CompanyID", p.Registernummer);
        w.Ende();
        if (p.Kontakt is { } kontakt)
        {
            w.Start("cac", "Contact");
            if (kontakt.Name is not null)
                w.Wert("cbc", "Name", kontakt.Name);
            if (kontakt.Telefon is not null)
                w.Wert("cbc", "Telephone", kontakt.Telefon);
            if (kontakt.Email is not null)
                w.Wert("cbc", "ElectronicMail", kontakt.Email);
            w.Ende();
        }
        w.Ende(); // Party
        w.Ende(); // AccountingSupplierParty
    }

    /// <summary>
    /// The buyer gets endpoint, ID, address, VAT ID and legal entity, but no contact and no tax
    /// number.
    /// </summary>
    private static void UblKaeufer(Schreiber w, Partei p)
    {
        w.Start("cac", "AccountingCustomerParty");
        w.Start("cac", "Party");
        if (p.Adresse is { } ziel)
            w.Wert("cbc", "EndpointID", ziel.Wert, attribut: "schemeID", attributWert: ziel.Schema);
        if (p.Kennung is not null)
            UblKennung(w, "PartyIdentification", p.Kennung);
        UblAnschrift(w, "PostalAddress", p);
        if (p.UStIdNr is not null)
            UblSteuerschema(w, "PartyTaxScheme", p.UStIdNr, "VAT");
        w.Start("cac", "PartyLegalEntity");
        w.Wert("cbc", "RegistrationName", p.Name);
        w.Ende();
        w.Ende(); // Party
        w.Ende(); // AccountingCustomerParty
    }

    /// <summary>
    /// ActualDeliveryDate is always written, since Lieferdatum always has a value.
    /// </summary>
    private static void UblLieferung(Schreiber w, Beleg b)
    {
        w.Start("cac", "Delivery");
        w.Wert("cbc", "ActualDeliveryDate", DatumUbl(b.Lieferdatum));
        if (b.Lieferanschrift is { } anschrift)
        {
            w.Start("cac", "DeliveryLocation");
            UblAnschrift(w, "Address", anschrift);
            w.Ende();
            // The delivery party's name comes from the delivery address and may be an empty
            // string.
            w.Start("cac", "DeliveryParty");
            w.Start("cac", "PartyName");
            w.Wert("cbc", "Name", anschrift.Name);
            w.Ende();
            w.Ende();
        }
        w.Ende(); // Delivery
    }

    /// <summary>
    /// Exactly one PaymentMeans is written; which accounts appear depends on the direct debit or
    /// transfer branch in Abbilde.
    /// </summary>
    private static void UblZahlung(Schreiber w, Beleg b)
    {
        w.Start("cac", "PaymentMeans");
        w.Wert("cbc", "PaymentMeansCode", b.Zahlungsmittel);
        // Fälligkeit der Gutschrift hier; die Rechnung trägt sie als DueDate im Kopf
        if (b.Gutschrift && b.Faelligkeit is { } faellig)
            w.Wert("cbc", "PaymentDueDate", DatumUbl(faellig));
        if (b.Verwendungszweck is not null)
            w.Wert("cbc", "PaymentID", b.Verwendungszweck);
        if (b.Iban is not null)
        {
            w.Start("cac", "PayeeFinancialAccount");
            w.Wert("cbc", "ID", b.Iban);
            if (b.Bic is not null)
                UblKennung(w, "FinancialInstitutionBranch", b.Bic);
            w.Ende();
        }
        // The mandate block appears when either mandate reference or customer IBAN exists.
        if (b.Mandatsreferenz is not null || b.KundenIban is not null)
        {
            w.Start("cac", "PaymentMandate");
            if (b.Mandatsreferenz is not null)
                w.Wert("cbc", "ID", b.Mandatsreferenz);
            if (b.KundenIban is not null)
                UblKennung(w, "PayerFinancialAccount", b.KundenIban);
            w.Ende();
        }
        w.Ende();

        // Zahlungsbedingungstext (BT-20)
        if (b.Zahlungsbedingung is { } bedingung)
        {
            // The terms text is written on its own indented line inside Note.
            w.Start("cac", "PaymentTerms");
            w.WertEingerueckt("cbc", "Note", bedingung);
            w.Ende();
        }
    }

    /// <summary>
    /// A null rate omits Percent; the exemption code is written before the reason, each only when
    /// present.
    /// </summary>
    private static void UblSteuerkategorie(Schreiber w, string element, string kategorie,
        decimal? satz, string? befreiungsCode = null, string? befreiungsgrund = null)
    {
        w.Start("cac", element);
        w.Wert("cbc", "ID", kategorie);
        if (satz is { } wert)
            w.Wert("cbc", "Percent", Prozent(wert));
        if (befreiungsCode is not null)
            w.Wert("cbc", "TaxExemptionReasonCode", befreiungsCode);
        if (befreiungsgrund is not null)
            w.Wert("cbc", "TaxExemptionReason", befreiungsgrund);
        w.Start("cac", "TaxScheme");
        w.Wert("cbc", "ID", "VAT");
        w.Ende();
        w.Ende();
    }

    /// <summary>
    /// The overall tax amount comes first, then one subtotal per category; Percent is passed here
    /// for every category, including "O".
    /// </summary>
    private static void UblSteuern(Schreiber w, Beleg b)
    {
        w.Start("cac", "TaxTotal");
        w.Wert("cbc", "TaxAmount", Betrag(b.Steuer), attribut: "currencyID", attributWert: "EUR");
        foreach (var steuer in b.Steuern)
        {
            w.Start("cac", "TaxSubtotal");
            w.Wert("cbc", "TaxableAmount", Betrag(steuer.Basis), attribut: "currencyID", attributWert: "EUR");
            w.Wert("cbc", "TaxAmount", Betrag(steuer.Betrag), attribut: "currencyID", attributWert: "EUR");
            UblSteuerkategorie(w, "TaxCategory", steuer.Kategorie, steuer.Satz,
                steuer.BefreiungsCode, steuer.Befreiungsgrund);
            w.Ende();
        }
        w.Ende();
    }

    /// <summary>
    /// Order: line total, tax-exclusive, tax-inclusive, allowances, charges, prepaid, rounding,
    /// payable.
    /// </summary>
    private static void UblSummen(Schreiber w, Beleg b)
    {
        w.Start("cac", "LegalMonetaryTotal");
        w.Wert("cbc", "LineExtensionAmount", Betrag(b.Positionssumme), attribut: "currencyID", attributWert: "EUR");
        w.Wert("cbc", "TaxExclusiveAmount", Betrag(b.Netto), attribut: "currencyID", attributWert: "EUR");
        w.Wert("cbc", "TaxInclusiveAmount", Betrag(b.Brutto), attribut: "currencyID", attributWert: "EUR");
        if (b.Abzugssumme is { } abzuege)
            w.Wert("cbc", "AllowanceTotalAmount", Betrag(abzuege), attribut: "currencyID", attributWert: "EUR");
        if (b.Zuschlagssumme is { } zuschlag)
            w.Wert("cbc", "ChargeTotalAmount", Betrag(zuschlag), attribut: "currencyID", attributWert: "EUR");
        if (b.Vorausgezahlt is { } vorausgezahlt)
            w.Wert("cbc", "PrepaidAmount", Betrag(vorausgezahlt), attribut: "currencyID", attributWert: "EUR");
        if (b.Rundung is { } rundung)
            w.Wert("cbc", "PayableRoundingAmount", Betrag(rundung), attribut: "currencyID", attributWert: "EUR");
        w.Wert("cbc", "PayableAmount", Betrag(b.Faellig), attribut: "currencyID", attributWert: "EUR");
        w.Ende();
    }

    /// <summary>
    /// Quantity and its element name depend on the document kind; the unit code comes from
    /// PositionVon.
    /// </summary>
    private static void UblPosition(Schreiber w, Position p, bool gutschrift)
    {
        w.Start("cac", gutschrift ? "CreditNoteLine" : "InvoiceLine");
        w.Wert("cbc", "ID", p.Kennung);
        var mengenFeld = gutschrift ? "CreditedQuantity" : "InvoicedQuantity";
        w.Wert("cbc", mengenFeld, Menge(p.Menge), attribut: "unitCode", attributWert: p.Einheit);
        w.Wert("cbc", "LineExtensionAmount", Betrag(p.Netto), attribut: "currencyID", attributWert: "EUR");

        // Description precedes Name in the item.
        w.Start("cac", "Item");
        if (p.Beschreibung is not null)
            w.Wert("cbc", "Description", p.Beschreibung);
        w.Wert("cbc", "Name", p.Name);
        if (p.Artikelnummer is not null)
            UblKennung(w, "SellersItemIdentification", p.Artikelnummer);
        // GTIN and origin country are each written compactly on one line.
        if (p.Gtin is { } gtin)
            w.Einzeilig(() =>
            {
                w.Start("cac", "StandardItemIdentification");
                w.Wert("cbc", "ID", gtin, attribut: "schemeID", attributWert: "0160");
                w.Ende();
            });
        if (p.Ursprungsland is { } ursprung)
            w.Einzeilig(() =>
            {
                w.Start("cac", "OriginCountry");
                w.Wert("cbc", "IdentificationCode", ursprung);
                w.Ende();
            });
        if (p.Warentarifnummer is not null)
        {
            w.Start("cac", "CommodityClassification");
            w.Wert("cbc", "ItemClassificationCode", p.Warentarifnummer,
                attribut: "listID", attributWert: "HS");
            w.Ende();
        }
        // Category "O" is passed without a rate, so its Percent is omitted.
        UblSteuerkategorie(w, "ClassifiedTaxCategory", p.Kategorie,
            p.Kategorie == "O" ? null : p.Satz);
        w.Ende(); // Item

        // The price is always written with four decimals through PreisUbl.
        w.Start("cac", "Price");
        w.Wert("cbc", "PriceAmount", PreisUbl(p.Nettopreis), attribut: "currencyID", attributWert: "EUR");
        // BaseQuantity is formatted with Betrag, i.e. two decimals, while CII's BasisQuantity uses
        // Menge with four.
        if (p.Basismenge is { } einheiten)
            w.Wert("cbc", "BaseQuantity", Betrag(einheiten), attribut: "unitCode",
                attributWert: p.Einheit);

        // Here the discount is recomputed from the gross price rounded to two decimals and the net
        // price rounded to four. Example: gross 10.00 and net 8.3333 give 1.6667, which is not a
        // whole cent and is written as "1.6667"; gross 10.00 and net 8.50 give "1.50".
        if (p.Bruttopreis is { } bruttoWert)
        {
            // Nachlass als Differenz aus gerundetem Bruttopreis und Nettopreis
            var brutto = Math.Round(bruttoWert, 2, MidpointRounding.AwayFromZero);
            var nachlass = Math.Round(brutto - Math.Round(p.Nettopreis, 4,
                MidpointRounding.AwayFromZero), 4, MidpointRounding.AwayFromZero);
            w.Start("cac", "AllowanceCharge");
            w.Wert("cbc", "ChargeIndicator", "false");
            w.Wert("cbc", "Amount", nachlass == Math.Round(nachlass, 2)
                ? Betrag(nachlass) : nachlass.ToString("0.####", Inv),
                attribut: "currencyID", attributWert: "EUR");
            w.Wert("cbc", "BaseAmount", Betrag(brutto), attribut: "currencyID", attributWert: "EUR");
            w.Ende();
        }
        w.Ende(); // Price
        w.Ende(); // Line
    }

    // ─────────────────────────────  Belegmodell  ─────────────────────────────

    internal sealed class Partei
    {
        /// <summary>
        /// Never null; filled from the party name, or an empty string for delivery addresses
        /// without a name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string? Kennung { get; set; }
        public string? Strasse { get; set; }
        public string? Zusatz { get; set; }
        public string? Plz { get; set; }
        public string? Ort { get; set; }
        /// <summary>
        /// Defaults to DE like Laendercode; Abbilde always assigns a checked, uppercased code.
        /// </summary>
        public string Land { get; set; } = "DE";
        /// <summary>
        /// Only set for the seller; the writers use it for the legal organization and, in UBL, to
        /// decide on PartyName.
        /// </summary>
        public string? Registernummer { get; set; }
        public Kontakt? Kontakt { get; set; }
        /// <summary>
        /// The electronic address as scheme and value, written as URIUniversalCommunication in CII
        /// and EndpointID in UBL.
        /// </summary>
        public Adresse? Adresse { get; set; }
        public string? UStIdNr { get; set; }
        public string? Steuernummer { get; set; }
    }

    /// <summary>
    /// Each part may be null; KontaktVon only creates one when at least one part is non-blank.
    /// </summary>
    internal sealed record Kontakt(string? Name, string? Telefon, string? Email);

    /// <summary>
    /// Schema is the code written in the schemeID attribute, e.g. "EM" or "0204".
    /// </summary>
    internal sealed record Adresse(string Schema, string Wert);

    /// <summary>
    /// One invoice line as both writers need it: price per price base, signs already normalised,
    /// unit already mapped to a code.
    /// </summary>
    internal sealed class Position
    {
        public string Kennung { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Beschreibung { get; set; }
        public string? Artikelnummer { get; set; }
        public string? Gtin { get; set; }
        public string? Warentarifnummer { get; set; }
        public string? Ursprungsland { get; set; }
        /// <summary>
        /// Per Basismenge units, and never negative after PositionVon.
        /// </summary>
        public decimal Nettopreis { get; set; }
        /// <summary>
        /// Null means the price refers to one unit; set only for price units above 1.
        /// </summary>
        public decimal? Basismenge { get; set; }
        /// <summary>
        /// Set together with Nachlass or both null; the writers check them as a pair.
        /// </summary>
        public decimal? Bruttopreis { get; set; }
        public decimal? Nachlass { get; set; }
        /// <summary>
        /// May be negated relative to the invoice line when the net price was negative.
        /// </summary>
        public decimal Menge { get; set; }
        /// <summary>
        /// The defaults are overwritten by PositionVon on every mapped line.
        /// </summary>
        public string Einheit { get; set; } = "H87";
        public string Kategorie { get; set; } = "S";
        public decimal Satz { get; set; }
        public decimal Netto { get; set; }
    }

    /// <summary>
    /// One document-level allowance (Zuschlag false) or charge (true) with its label, tax category
    /// code and rate.
    /// </summary>
    internal sealed record ZuAbschlag(bool Zuschlag, decimal Betrag, string Grund, string Kategorie, decimal Satz);

    /// <summary>
    /// One row of the tax breakdown; exemption code and reason are null for categories that need
    /// none.
    /// </summary>
    internal sealed record Steuer(decimal Basis, decimal Satz, decimal Betrag, string Kategorie,
        string? BefreiungsCode, string? Befreiungsgrund);

    /// <summary>
    /// Format-neutral document built by Abbilde and read by both writers; the defaults only matter
    /// for fields Abbilde does not assign.
    /// </summary>
    internal sealed class Beleg
    {
        public string Nummer { get; set; } = string.Empty;
        public DateTime Datum { get; set; }
        /// <summary>
        /// Overwritten with the invoice's type code by Abbilde.
        /// </summary>
        public string TypCode { get; set; } = "380";
        public bool Gutschrift { get; set; }
        public string Leitlinie { get; set; } = LeitlinieZugferd;
        public string? Geschaeftsprozess { get; set; }
        /// <summary>
        /// Written in list order; the invoice type note is inserted at the front, so it is always
        /// first.
        /// </summary>
        public List<string> Bemerkungen { get; } = new();
        /// <summary>
        /// Always assigned by Abbilde, falling back to the invoice date.
        /// </summary>
        public DateTime Lieferdatum { get; set; }
        public DateTime? ZeitraumVon { get; set; }
        public DateTime? ZeitraumBis { get; set; }
        public Partei Verkaeufer { get; set; } = new();
        public Partei Kaeufer { get; set; } = new();
        public string? KaeuferReferenz { get; set; }
        public Partei? Lieferanschrift { get; set; }
        public string? Auftragsnummer { get; set; }
        public string? Lieferscheinnummer { get; set; }
        public string? Kostenstelle { get; set; }
        public string? Bestellreferenz { get; set; }
        public string? Vertragsreferenz { get; set; }
        public string? Projektreferenz { get; set; }
        /// <summary>
        /// "58" for credit transfer and "59" for direct debit, chosen by Abbilde.
        /// </summary>
        public string Zahlungsmittel { get; set; } = "58";
        public string? Iban { get; set; }
        public string? Bic { get; set; }
        public string? GlaeubigerId { get; set; }
        public string? Mandatsreferenz { get; set; }
        public string? KundenIban { get; set; }
        public string? Zahlungsbedingung { get; set; }
        public DateTime? Faelligkeit { get; set; }
        public string? Verwendungszweck { get; set; }
        /// <summary>
        /// First collected reference: the correction reference if any, otherwise the first
        /// prepayment reference.
        /// </summary>
        public string? Vorrechnung { get; set; }
        /// <summary>
        /// Only set for a correction reference that has a date.
        /// </summary>
        public DateTime? VorrechnungDatum { get; set; }
        public List<Position> Positionen { get; } = new();
        public List<ZuAbschlag> ZuAbschlaege { get; } = new();
        public List<Steuer> Steuern { get; } = new();
        /// <summary>
        /// Totals copied unchanged from the invoice; the writers only round them to two decimals
        /// when formatting.
        /// </summary>
        public decimal Positionssumme { get; set; }
        public decimal? Zuschlagssumme { get; set; }
        public decimal? Abzugssumme { get; set; }
        public decimal Netto { get; set; }
        public decimal Steuer { get; set; }
        public decimal Brutto { get; set; }
        /// <summary>
        /// Null when the rounding amount is 0, so neither format writes a rounding element.
        /// </summary>
        public decimal? Rundung { get; set; }
        /// <summary>
        /// Null when nothing was prepaid and the invoice is not marked as paid.
        /// </summary>
        public decimal? Vorausgezahlt { get; set; }
        /// <summary>
        /// Always written; 0 when the payment method marks the invoice as already paid.
        /// </summary>
        public decimal Faellig { get; set; }
    }
}
