using System.Text.Json.Serialization;

namespace ElreTro.Extraction;

/// <summary>
/// Rolle eines beschrifteten Wertes.
/// </summary>
public enum LexikonRolle
{
    /// <summary>
    /// Default value meaning the label has no role.
    /// </summary>
    Keine,
    Belegnummer,
    Belegdatum,
    Referenz,
    NettoSumme,
    SteuerSumme,
    BruttoSumme,
    TabellenKopf,
    TabellenEnde,
    KundenAnker,
    RechnungsMerkmal,
    GutschriftMerkmal,
    Menge,
    Einzelpreis,
    Gesamt,
    Pos,
    Artikelnummer,
    Bezeichnung,
    Einheit,
    RabattProzent,
    RabattBetrag,
    UstSatz,
    KorrekturMerkmal,
    Faelligkeit,
    Lieferdatum,
    Kundennummer,
    Bestellreferenz,
    Auftragsnummer,
    Lieferscheinnummer
}

/// <summary>
/// Selects the layout of the source form; Standard is the default.
/// </summary>
public enum FormularTyp
{
    Standard,
    /// <summary>
    /// Zaehlerabrechnungsbogen.
    /// </summary>
    Zaehler
}

public enum RegionRolle
{
    Belegnummer, Belegdatum, Referenz,
    Kundenname, Kundenstrasse, KundenPlzOrt,
    NettoSumme, SteuerSumme, Steuersatz, BruttoSumme,
    // Appended: templates store the role by number.
    Einzelpreis, Gesamtpreis,
    Wechselnd, Kernlabel, Kernwert, Stammdaten, Seitenfuß,
    // Used by ElreTro.Betrieb (click correction).
    Kundennummer,
}

public enum RegionTyp
{
    /// <summary>Der Wert steht rechts neben dem Label in derselben Zeile.</summary>
    LabelWert,
    AnkerZeilenOffset,
    RegexZeile,
    LabelSpalte,
    Stelle,
}

public enum SeitenKantenArt
{
    Ende,
    Anfang
}

/// <summary>
/// Ways a position table can end: at a label, at the end of the page, or after a number of rows.
/// </summary>
public enum TabellenEndeArt
{
    Label,
    Seitenende,
    NachZeilen
}

/// <summary>
/// How a subtotal row inside a table is treated: as partial net, as partial tax, or ignored.
/// </summary>
public enum SummenzeilenArt
{
    TeilNetto,
    TeilSteuer,
    Ignorieren
}

public enum ZaehlerSpalte
{
    ZaehlerAlt, Freikopien, Kopien, Preis, Netto
}

/// <summary>
/// How a table continues across pages. Automatisch is the default.
/// </summary>
public enum FolgeseitenArt
{
    Automatisch,
    KopfWiederholt,
    KopfNurErsteSeite,
    EndetAufErsterSeite
}

public enum AngabenArt
{
    Datum,
    Nummer,
    Text
}

/// <summary>
/// Aktion einer Zeilenregel.
/// </summary>
public enum PositionsRegelAktion
{
    KeinePosition,
    ZurPositionDarueber,
    Zuschlag,
    LangtextZeileWeglassen,
    BetragloseUebernehmen,
    PauschaleUebernehmen,
    BetragszeilenUebernehmen,
    MengeMalPreisToleranz,
    TextZurPositionDarunter,
    OhnePositionstabelle,
    // Appended: templates store the action by number.
    LangtextZeileBehalten,
    /// <summary>Zeilenregeln (Format-Stufe 5).</summary>
    ZeileUeberspringen,
    ZeileAlsRabatt,
    ZeileAlsZuschlag,
    // Used by ElreTro.Betrieb (line rules of the check view).
    SteuerschluesselAntworten,
    WeitereSteuerschluessel,
    TelekomKopfUeberschreiben,
    UebersetzungZeile,
}
