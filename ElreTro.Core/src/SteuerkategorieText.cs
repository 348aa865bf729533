namespace ElreTro.Core;

/// <summary>
/// Was eine Steuerkategorie unserer E-Rechnung (UNTDID 5305, <see cref="Steuerkategorie"/>), der Umsatzsteuer-Code
/// (BT-118) und der fachliche Befreiungsgrund dazu sind.
/// </summary>
public static class SteuerkategorieText
{
    /// <summary>Der fachliche Befreiungsgrund (BT-120) der Kategorie (kann je nach Fall leicht hiervon abweichen).</summary>
    public static string Befreiungsgrund(Steuerkategorie kategorie) => kategorie switch
    {
        Steuerkategorie.Kleinunternehmer => "Kein Ausweis von Umsatzsteuer, da Kleinunternehmer gemäß § 19 UStG.",
        Steuerkategorie.ReverseCharge => "Steuerschuldnerschaft des Leistungsempfängers (§ 13b UStG).",
        Steuerkategorie.InnergemeinschaftlicheLieferung => "Steuerfreie innergemeinschaftliche Lieferung (§ 4 Nr. 1b UStG).",
        Steuerkategorie.Ausfuhr => "Steuerfreie Ausfuhrlieferung (§ 4 Nr. 1a UStG).",
        Steuerkategorie.Steuerfrei => "Steuerfreie Leistung.",
        Steuerkategorie.NichtSteuerbar => "Nicht steuerbarer Umsatz.",
        _ => string.Empty,
    };

    /// <summary>Der Umsatzsteuer-Code (BT-118) der Kategorie.</summary>
    public static string Code(Steuerkategorie kategorie) => kategorie switch
    {
        Steuerkategorie.Kleinunternehmer or Steuerkategorie.Steuerfrei => "E",
        Steuerkategorie.ReverseCharge => "AE",
        Steuerkategorie.InnergemeinschaftlicheLieferung => "K",
        Steuerkategorie.Ausfuhr => "G",
        Steuerkategorie.NichtSteuerbar => "O",
        Steuerkategorie.Nullsatz => "Z",
        _ => "S",
    };

    /// <summary>
    /// Ob die E-Rechnung für die Kategorie einen Befreiungsgrund trägt – alle Kategorien außer „normal" und
    /// <see cref="Steuerkategorie.Nullsatz"/>.
    /// </summary>
    public static bool MitBefreiungsgrund(Steuerkategorie kategorie) =>
        kategorie is not (Steuerkategorie.Standard or Steuerkategorie.Nullsatz);

    /// <summary>
    /// Ob eine einzelne Position die Kategorie tragen darf – Kleinunternehmer und „nicht steuerbar" gelten nur für
    /// den ganzen Beleg.
    /// </summary>
    public static bool JePositionErlaubt(Steuerkategorie kategorie) =>
        kategorie is not (Steuerkategorie.Kleinunternehmer or Steuerkategorie.NichtSteuerbar);

    /// <summary>Eine kurze Beschreibung zur Anzeige in der App.</summary>
    public static string Anzeige(Steuerkategorie kategorie) => kategorie switch
    {
        Steuerkategorie.Kleinunternehmer => "Kleinunternehmer (§ 19 UStG)",
        Steuerkategorie.ReverseCharge => "Reverse Charge / § 13b",
        Steuerkategorie.InnergemeinschaftlicheLieferung => "EU-Lieferung (innergemeinschaftlich)",
        Steuerkategorie.Ausfuhr => "Ausfuhr (Drittland)",
        Steuerkategorie.Steuerfrei => "steuerfrei",
        Steuerkategorie.NichtSteuerbar => "nicht steuerbar",
        Steuerkategorie.Nullsatz => "Nullsatz (Z) – z. B. Photovoltaik § 12 Abs. 3 UStG",
        _ => "normal (mit Umsatzsteuer)",
    };
}
