namespace ElreTro.Core;

/// <summary>
/// Prüft Firmen- und Bankdaten — getrennt von der Rechnung (<see cref="RechnungsValidator"/>), denn diese Daten
/// stehen in den Einstellungen und prüfen sich beim Speichern der Stammdaten, beim Senden in die Warteschlange und
/// beim Senden vom Telefon.
/// </summary>
public static class StammdatenValidator
{
    /// <summary>
    /// Die Fehlermeldung, wenn die E-Rechnung keine Kennung der eigenen Firma tragen kann (BR-CO-26): weder eine
    /// USt-IdNr, die auf dem Beleg gilt, noch eine Registernummer, noch unsere Lieferantennummer beim Kunden.
    /// Die Steuernummer in den Stammdaten genügt nicht.
    /// </summary>
    public const string VerkaeuferKennungFehlt = "Kennung der eigenen Firma fehlt (BR-CO-26): Ohne USt-IdNr. in der E-Rechnung (bei „nicht steuerbar“ entfällt sie) braucht sie die Registernummer "
        + "(Einstellungen → Firma, Rechtsform mit Register) oder unsere Lieferantennummer beim Kunden (Kunden → „Unsere Lieferantennr.“) – die Steuernummer allein genügt nicht.";

    /// <summary>Verwendbare Fehlermeldungen zu den eigenen Firmendaten, in der Reihenfolge der Felder.</summary>
    public static IReadOnlyList<string> Validate(Stammdaten s)
    {
        // Messages are collected in field order and never short-circuit, so the settings screen
        // can list every missing field at once; an empty list means the master data passes.
        var m = new List<string>();
        if (string.IsNullOrWhiteSpace(s.AbsenderName))     m.Add("Absender-Name fehlt.");
        if (string.IsNullOrWhiteSpace(s.AbsenderStrasse))  m.Add("Absender-Straße fehlt.");
        if (string.IsNullOrWhiteSpace(s.AbsenderPlz))      m.Add("Absender-PLZ fehlt.");
        if (string.IsNullOrWhiteSpace(s.AbsenderOrt))      m.Add("Absender-Ort fehlt.");
        // Any country other than DE is rejected here, even a valid one, because the e-invoice
        // follows German VAT law; blank and foreign get different messages.
        if (string.IsNullOrWhiteSpace(s.AbsenderLand))     m.Add("Absender-Land fehlt.");
        else if (!string.Equals(s.AbsenderLand.Trim(), "DE", StringComparison.OrdinalIgnoreCase))
            m.Add(FirmaImAuslandText(s.AbsenderLand));
        // A blank IBAN and a malformed one get separate messages, so the checksum test only runs
        // on non-empty input.
        if (string.IsNullOrWhiteSpace(s.Iban))             m.Add("IBAN fehlt.");
        else if (!IbanValidator.IstGueltig(s.Iban))        m.Add("IBAN ungültig: " + s.Iban);
        // The VAT ID is optional, but if one is entered it must be well-formed; an empty value is
        // judged only by the rule below.
        if (!string.IsNullOrWhiteSpace(s.UStIdNr) && !UStIdNrValidator.IstGueltig(s.UStIdNr))
            m.Add("USt-IdNr. ungültig (erwartet z. B. DE123456789): " + s.UStIdNr);
        // At least one tax identifier is required; a tax number alone passes here even though it
        // does not satisfy BR-CO-26 in PruefeVerkaeuferKennung.
        if (string.IsNullOrWhiteSpace(s.UStIdNr) && string.IsNullOrWhiteSpace(s.Steuernummer))
            m.Add("USt-IdNr. oder Steuernummer fehlt (eins von beiden ist Pflicht).");
        // The legal form decides whether a register number is mandatory and which register name
        // appears in the message.
        var rechtsform = Rechtsformen.Zu(s.Rechtsform);
        if (rechtsform.RegisterPflicht && string.IsNullOrWhiteSpace(s.Registernummer))
            m.Add(rechtsform.Register + "-Nummer fehlt (Pflicht für " + rechtsform.Anzeige + ").");
        return m;
    }

    /// <summary>Die Fehlermeldung, wenn die eigene Firma ihren Sitz außerhalb Deutschlands hat.</summary>
    public static string FirmaImAuslandText(string land) =>
        "Firmen mit Sitz außerhalb Deutschlands (Land „" + land.Trim().ToUpperInvariant() + "“) unterstützt diese Version noch nicht: Die E-Rechnung folgt dem deutschen Umsatzsteuerrecht. "
        + "Rechnungen an Kunden im Ausland gehen.";

    /// <summary>
    /// BR-CO-26 – die eigenen Kennungen. Die USt-IdNr. des Verkäufers zählt, solange sie auf dem Beleg nicht
    /// entfällt (<see cref="UStIdNrEntfaellt"/>); sonst genügt die Registernummer für die XML oder unsere
    /// Lieferantennummer beim Kunden. Fehlt alles, kommt <see cref="VerkaeuferKennungFehlt"/>, sonst <c>null</c>.
    /// </summary>
    public static string? PruefeVerkaeuferKennung(Stammdaten s, Invoice rechnung) =>
        (!string.IsNullOrWhiteSpace(s.UStIdNr) && !UStIdNrEntfaellt(rechnung)) || s.RegisternummerFuerXml() != null
        || !string.IsNullOrWhiteSpace(rechnung.Lieferantennummer) ? null : VerkaeuferKennungFehlt;

    /// <summary>
    /// Auf diesem Beleg entfällt die USt-IdNr. des Verkäufers als Kennung der eigenen Firma (BR-CO-26) – bei einem
    /// Beleg „nicht steuerbar".
    /// </summary>
    public static bool UStIdNrEntfaellt(Invoice rechnung) =>
        rechnung.Steuerkategorie == Steuerkategorie.NichtSteuerbar;

    /// <summary>
    /// Die Kontaktangaben des Verkäufers, die die XRechnung zusätzlich verlangt: Ansprechpartner (Name oder
    /// Abteilung), Telefonnummer und E-Mail-Adresse.
    /// </summary>
    public static IReadOnlyList<string> ValidateXRechnung(Stammdaten s)
    {
        // These checks only add to Validate for XRechnung output; either a contact name or a
        // department is enough.
        var m = new List<string>();
        if (string.IsNullOrWhiteSpace(s.AnsprechpartnerName) && string.IsNullOrWhiteSpace(s.AnsprechpartnerAbteilung))
            m.Add("Für XRechnung fehlt der Ansprechpartner (Name oder Abteilung) in den Stammdaten.");
        if (string.IsNullOrWhiteSpace(s.KontaktTelefon))  m.Add("Für XRechnung fehlt die Kontakt-Telefonnummer in den Stammdaten.");
        if (string.IsNullOrWhiteSpace(s.KontaktEmail))    m.Add("Für XRechnung fehlt die Kontakt-E-Mail-Adresse in den Stammdaten.");
        return m;
    }
}
