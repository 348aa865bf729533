using System.Globalization;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Rücklese-Prüfung einer erzeugten ZUGFeRD-XML.
/// <para>
/// Liest die erzeugte XML erneut und gleicht die verfahrensrelevanten Angaben gegen das Quellmodell ab.
/// Bei einer Abweichung wird eine <see cref="InvalidOperationException"/> ausgelöst. Geprüft wird
/// sowohl eine Datei (<see cref="Pruefe"/>) als auch ein XML-Inhalt im Speicher (<see cref="PruefeBytes"/>).
/// </para>
/// </summary>
public static class XmlIntegritaetsPruefer
{
    /// <summary>
    /// Wirft <see cref="InvalidOperationException"/>, wenn die ZUGFeRD-Datei auf dem Datenträger
    /// fehlt, nicht lesbar ist oder nicht zum Rechnungsmodell passt.
    /// </summary>
    public static void Pruefe(string xmlPfad, Invoice rechnung, Stammdaten stammdaten)
    {
        if (!File.Exists(xmlPfad))
        {
            throw new InvalidOperationException($"ZUGFeRD-XML wurde nicht erzeugt: {xmlPfad}");
        }

        byte[] xml = File.ReadAllBytes(xmlPfad);
        ERechnungInhalt? gelesen;
        try
        {
            gelesen = ERechnungXml.Standard.Lese(xml);
        }
        catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidOperationException($"ZUGFeRD-XML ist nicht rücklesbar (defekt?): {ex.Message}", ex);
        }

        if (gelesen == null)
        {
            throw new InvalidOperationException("ZUGFeRD-XML konnte nicht gelesen werden.");
        }

        Vergleiche(rechnung, stammdaten, gelesen);
    }

    /// <summary>
    /// Wie <see cref="Pruefe"/>, aber gegen einen XML-Inhalt (im Speicher) statt gegen eine Datei.
    /// </summary>
    public static void PruefeBytes(byte[] xml, Invoice rechnung, Stammdaten stammdaten)
    {
        ERechnungInhalt? gelesen;
        try
        {
            gelesen = ERechnungXml.Standard.Lese(xml);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"ZUGFeRD-XML ist nicht ruecklesbar (defekt?): {ex.Message}", ex);
        }

        if (gelesen == null)
        {
            throw new InvalidOperationException("ZUGFeRD-XML konnte nicht gelesen werden.");
        }

        Vergleiche(rechnung, stammdaten, gelesen);
    }

    public static void Vergleiche(Invoice rechnung, Stammdaten stammdaten, ERechnungInhalt gelesen)
    {
        // Die geprüfte XML entspricht dem §14-Auszeichnungsstand, nicht demjenigen vor dem Konvertieren.
        rechnung = rechnung.FuerERechnung();

        if (gelesen.Nummer != rechnung.Nummer)
        {
            throw new InvalidOperationException($"XML-Rücklese-Prüfung: Belegnummer {gelesen.Nummer} != erwartet {rechnung.Nummer}.");
        }

        if (gelesen.Belegart != rechnung.Belegart)
        {
            throw new InvalidOperationException($"XML-Rücklese-Prüfung: Belegart im XML {gelesen.Belegart}, Modell erwartet {rechnung.Belegart}.");
        }

        // An empty type code in the XML is not compared; any non-empty code must match the model.
        if (gelesen.TypCode.Length > 0 && gelesen.TypCode != rechnung.TypCode)
        {
            throw new InvalidOperationException($"XML-Rücklese-Prüfung: Typ-Code im XML {gelesen.TypCode}, Modell erwartet {rechnung.TypCode}.");
        }

        // Netto and Brutto are rebuilt from the tax breakdown rows, not taken from header totals,
        // so a breakdown that drifts from the model fails here even if the header sums match.
        decimal summeNetto = HoleNetto(gelesen);
        // A tolerance of 0.01 absorbs a cent of rounding; e.g. 100.004 against 100.00 passes,
        // 100.02 does not.
        if (Math.Abs(summeNetto - rechnung.NettoGesamt) > 0.01m)
        {
            throw new InvalidOperationException($"XML-Rücklese-Prüfung: Netto {summeNetto.ToString(CultureInfo.InvariantCulture)} != erwartet {rechnung.NettoGesamt.ToString(CultureInfo.InvariantCulture)}.");
        }

        decimal summeBrutto = HoleBrutto(gelesen);
        if (Math.Abs(summeBrutto - rechnung.BruttoGesamt) > 0.01m)
        {
            throw new InvalidOperationException($"XML-Rücklese-Prüfung: Brutto {summeBrutto.ToString(CultureInfo.InvariantCulture)} != erwartet {rechnung.BruttoGesamt.ToString(CultureInfo.InvariantCulture)}.");
        }

        PruefeSummen(rechnung, gelesen);

        // A missing date in the XML yields null, which never equals the expected date, so it
        // fails.
        if (gelesen.Datum?.Date != rechnung.Datum.Date)
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"XML-Rücklese-Prüfung: Belegdatum {gelesen.Datum:yyyy-MM-dd} != erwartet {rechnung.Datum:yyyy-MM-dd}."));
        }

        if (gelesen.Positionen.Count != rechnung.Positionen.Count)
        {
            throw new InvalidOperationException($"XML-Rücklese-Prüfung: {gelesen.Positionen.Count} Positionen im XML, erwartet {rechnung.Positionen.Count}.");
        }

        PruefeKategorien(rechnung, gelesen);

        // Spaces are stripped on both sides, so "DE12 3456" matches "DE123456". Null entries in
        // the list are skipped as non-matching.
        bool ibanPasst = false;
        foreach (string iban in gelesen.Ibans)
        {
            if (iban?.Replace(" ", string.Empty) == stammdaten.Iban.Replace(" ", string.Empty))
            {
                ibanPasst = true;
                break;
            }
        }

        // An empty master-data IBAN or an invoice already paid disables the check, since no bank
        // account is then required; so does a direct debit, for which the writer sets no payee account.
        if (!ibanPasst && !string.IsNullOrWhiteSpace(stammdaten.Iban) && rechnung.Zahlungsart is not (Zahlungsart.BereitsBezahlt or Zahlungsart.Lastschrift))
        {
            throw new InvalidOperationException("XML-Rücklese-Prüfung: IBAN aus dem Stammdatenprofil fehlt im XML.");
        }

        // Bei Kleinunternehmer-Rechnungen darf die Nummer des Leistenden im XML fehlen;
        // bei allen anderen Rechnungen muss die USt-IdNr. aus den Stammdaten im XML stehen.
        bool verkaeuferNummerPasst = false;
        foreach ((string schema, string wert) nummer in gelesen.VerkaeuferSteuerNummern)
        {
            // The master-data ID is first normalized with EigeneXml.UStIdNrFuerXml, so the
            // comparison uses the same form the writer emitted; the scheme part of each entry is
            // ignored.
            if (!string.IsNullOrWhiteSpace(stammdaten.UStIdNr) && nummer.wert == EigeneXml.UStIdNrFuerXml(stammdaten.UStIdNr))
            {
                verkaeuferNummerPasst = true;
                break;
            }
        }

        if (!verkaeuferNummerPasst && !string.IsNullOrWhiteSpace(stammdaten.UStIdNr) && rechnung.Steuerkategorie != Steuerkategorie.Kleinunternehmer)
        {
            throw new InvalidOperationException("XML-Rücklese-Prüfung: USt-IdNr. aus dem Stammdatenprofil fehlt im XML.");
        }
    }

    /// <summary>
    /// Prüft die drei Endsummen-Felder (BT-112 / BT-113 / BT-114) samt Zahlbetrag (BT-115)
    /// gegen die Werte aus <see cref="EigeneXml.Zahlbetraege"/>.
    /// </summary>
    static void PruefeSummen(Invoice rechnung, ERechnungInhalt gelesen)
    {
        (decimal? vorauszahlung, decimal zahlbetrag) = EigeneXml.Zahlbetraege(rechnung);

        // Unlike the Brutto check above, which sums the breakdown, this compares the header field
        // and fails if it is absent.
        Vergleiche("Gesamtbetrag (BT-112)", gelesen.Brutto, rechnung.BruttoGesamt);
        // A missing prepayment counts as 0 on both sides, so absence is accepted when none is
        // expected.
        Vergleiche("Vorauszahlung (BT-113)", gelesen.Vorauszahlung ?? 0m, vorauszahlung ?? 0m);
        Vergleiche("Rundung (BT-114)", gelesen.Rundung ?? 0m, rechnung.Rundungsbetrag);
        Vergleiche("Zahlbetrag (BT-115)", gelesen.Zahlbetrag, zahlbetrag);

        // Gegenabgleich: der gelesene Zahlbetrag muss zu der Formel darunter passen — fehlt er ganz,
        // scheitert der Abgleich bewusst.
        decimal formel = (gelesen.Brutto ?? 0m) - (gelesen.Vorauszahlung ?? 0m) + (gelesen.Rundung ?? 0m);
        // Example: Brutto 119.00, prepayment 20.00, rounding 0.01 gives 99.01, which must equal
        // BT-115 within a cent.
        Vergleiche("Zahlbetrag (BT-115) aus Brutto, Vorauszahlung und Rundung", gelesen.Zahlbetrag, formel);
    }

    /// <summary>
    /// Vergleicht ein Nullable-Summenfeld mit dem erwarteten Wert: ein fehlendes Element gilt
    /// ebenso als Abweichung wie ein falscher Wert.
    /// </summary>
    static void Vergleiche(string feld, decimal? gelesen, decimal erwartet)
    {
        // A null reading always fails, even when the expected value is 0.
        if (gelesen == null || Math.Abs(gelesen.Value - erwartet) > 0.01m)
        {
            throw new InvalidOperationException($"XML-Rücklese-Prüfung: {feld} {gelesen?.ToString(CultureInfo.InvariantCulture) ?? "fehlt"} != erwartet {erwartet.ToString(CultureInfo.InvariantCulture)}.");
        }
    }

    static void PruefeKategorien(Invoice rechnung, ERechnungInhalt gelesen)
    {
        IReadOnlyList<ERechnungPosition> positionen = gelesen.Positionen;
        // Positions are matched by index, which relies on the count check in Vergleiche having run
        // first; otherwise rechnung.Positionen[i] could go out of range.
        for (int i = 0; i < positionen.Count; i++)
        {
            string erwartet = ERechnungXml.Standard.KategorieCode(rechnung.KategorieVon(rechnung.Positionen[i]));
            if (positionen[i].Kategorie != erwartet)
            {
                throw new InvalidOperationException($"XML-Rücklese-Prüfung: Position {i + 1} hat Steuerkategorie {positionen[i].Kategorie}, erwartet {erwartet}.");
            }
        }

        IReadOnlyList<ERechnungSteuer> steuern = gelesen.Steuern;
        // A category and rate pair may appear only once in the breakdown; two rows for S at 19 %
        // are rejected.
        IGrouping<(string Kategorie, decimal Satz), ERechnungSteuer>? doppelt = steuern
            .GroupBy(t => (t.Kategorie, t.Satz))
            .FirstOrDefault(g => g.Count() > 1);
        if (doppelt != null)
        {
            throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"XML-Rücklese-Prüfung: Steuerkategorie {doppelt.Key.Kategorie} mit {doppelt.Key.Satz} % mehrfach aufgeschlüsselt."));
        }

        // Every category other than S must carry 0 tax at a 0 % rate. Rows with a null category
        // are skipped entirely.
        foreach (ERechnungSteuer steuer in steuern.Where(t => t.Kategorie != "S" && t.Kategorie != null))
        {
            if (steuer.Betrag != 0m || steuer.Satz != 0m)
            {
                throw new InvalidOperationException(string.Create(CultureInfo.InvariantCulture, $"XML-Rücklese-Prüfung: Steuerkategorie {steuer.Kategorie} mit Umsatzsteuer {steuer.Betrag} ({steuer.Satz} %)."));
            }

            bool mitBefreiungsgrund = steuer.MitBefreiungsgrund;
            // Z must not carry an exemption reason, while every other non-S category must carry
            // one.
            if (steuer.Kategorie == "Z" && mitBefreiungsgrund)
            {
                throw new InvalidOperationException("XML-Rücklese-Prüfung: Nullsatz (Z) mit Befreiungsgrund (BR-Z-10).");
            }

            if (steuer.Kategorie != "Z" && !mitBefreiungsgrund)
            {
                throw new InvalidOperationException($"XML-Rücklese-Prüfung: Steuerkategorie {steuer.Kategorie} ohne Befreiungsgrund (BT-120/121).");
            }
        }

        // If O appears at all, it must be the only category in the breakdown.
        if (steuern.Any(t => t.Kategorie == "O") && steuern.Any(t => t.Kategorie != "O"))
        {
            throw new InvalidOperationException("XML-Rücklese-Prüfung: „nicht steuerbar“ (O) neben anderen Steuerkategorien (BR-O-11).");
        }
    }

    static decimal HoleNetto(ERechnungInhalt gelesen)
    {
        return gelesen.Steuern.Sum(t => t.Basis);
    }

    static decimal HoleBrutto(ERechnungInhalt gelesen)
    {
        return gelesen.Steuern.Sum(t => t.Basis + t.Betrag);
    }
}
