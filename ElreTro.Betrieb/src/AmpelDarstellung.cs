/*
 * Assigns each check key to a display group label and each traffic-light state to a hex colour.
 * GruppeVon tries its key lists in order, passes keys with the rule prefix on to
 * PruefregelZuordnung, and files any key it does not recognise under Zahlung.
 */
namespace ElreTro.Betrieb;

public static class AmpelDarstellung
{
    public const string Gruen = "#2E9E44", Gelb = "#D6A300", Rot = "#D64545";
    /// <summary>
    /// These display labels are exactly what GruppeVon returns, so editing one changes the group
    /// shown for every key mapped to it.
    /// </summary>
    public const string Empfaenger = "Empfänger", Kopf = "Rechnung", Summen = "Beträge",
        Zahlung = "Zahlung", Absender = "Absender", Bank = "Bankverbindung", Format = "Format";

    /// <summary>
    /// Key matching is exact and ordinal, so a misspelled or differently cased key falls through to
    /// Zahlung. For "Pruefregel-X" only the text after the prefix, "X", goes to
    /// PruefregelZuordnung.GruppeFuer.
    /// </summary>
    public static string GruppeVon(string schluessel) => schluessel switch
    {
        "AbsenderName" or "AbsenderAnschrift" or "VerkaeuferKennung" or "AbsenderUStIdNr"
            or "AbsenderSteuernummer" or "AbsenderRegister" => Absender,
        "KundenPlzOrt" or "KundenLeitwegId" or "Lieferanschrift" or "Kundenname" or "KundenLand"
            or "KundenAdresszusatz" or "Kundenstrasse" or "KundenUStIdNr" or "LeitwegId" or "KundenEmail" => Empfaenger,
        "AbsenderIban" or "GlaeubigerId" or "AbsenderBic" => Bank,
        Format => Format,
        var s when s.StartsWith("Pruefregel-", System.StringComparison.Ordinal) => PruefregelZuordnung.GruppeFuer(s["Pruefregel-".Length..]),
        "Belegnummer" or "LieferDatum" or "Belegdatum" or "AuftragsNummer" or "BestellReferenz"
            or "ProjektReferenz" or "VertragsReferenz" or "KundenNummer" or "Kostenstelle"
            or "LieferscheinNummer" or "Lieferantennummer" or "Leistungszeitraum" or "Referenz"
            or "ReferenzDatum" => Kopf,
        "SteuerSumme" or "BruttoSumme" or "NettoSumme" or "Restbetrag" or "Positionssumme"
            or "Steuerkategorie" or "SteuerJeSatz" or "SteuerAngabe" or "Zuschlag" or "Vorauszahlung"
            or "Summen" or "Steuerart" or "PositionenAusBetragszeilen" or "Rundung" or "Abzug" => Summen,
        _ => Zahlung
    };

    /// <summary>
    /// Only Gruen and Gelb have their own colour; every other Ampel value yields Rot.
    /// </summary>
    public static string FarbeFuer(Ampel ampel) => ampel switch
    {
        Ampel.Gruen => Gruen,
        Ampel.Gelb => Gelb,
        _ => Rot
    };
}
