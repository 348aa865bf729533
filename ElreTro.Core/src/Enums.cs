namespace ElreTro.Core;

public enum AusgabeForm
{
    ZugferdPdf,
    ZugferdPdfMitXml,
    NurXml
}

public enum Belegart
{
    Rechnung,
    Gutschrift,
    Rechnungskorrektur,
    /// <summary>Gutschrift über zurückgesandte Ware (wird in Vorlagen als Belegart gemerkt).</summary>
    GutschriftMitRuecksendung,
    /// <summary>Belegart nicht festgelegt: Name und Typcode stehen am Beleg.</summary>
    Automatisch
}

/// <summary>Wie der Bezahl-Code auf der Rechnung erscheint.</summary>
public enum BezahlCodeDesign
{
    Kopfband,
    Quer,
    Schlicht,
    FertigAusgefuellt,
    /// <summary>Ohne Bezahl-Code.</summary>
    Keiner
}

public enum Lastschriftart
{
    Basis,
    Firmen
}

public enum Steuerkategorie
{
    Standard,
    Kleinunternehmer,
    ReverseCharge,
    InnergemeinschaftlicheLieferung,
    Ausfuhr,
    Steuerfrei,
    NichtSteuerbar,
    Nullsatz,
    /// <summary>Stromsteuer-Regel einer Vorlage (Format-Stufe 5).</summary>
    Stromsteuer
}

public enum Zahlungsart
{
    Ueberweisung,
    Lastschrift,
    BereitsBezahlt,
    /// <summary>Noch nicht bekannt: die Nachfrage im Prüffenster bietet es als ersten Punkt an.</summary>
    Unbekannt
}

public enum GrafikenEntfernen
{
    Keine,
    KopfUndFuss,
    Alle
}

public enum Rechnungsart
{
    Rechnung,
    Abschlagsrechnung,
    Teilrechnung,
    Anzahlungsrechnung,
    Teilschlussrechnung,
    Schlussrechnung
}

/// <summary>
/// Combine modules with |; test membership with HasFlag or a bitmask.
/// </summary>
[Flags]
public enum Modul : ushort
{
    Keine = 0,
    Mail = 1,
    Briefpapier = 2,
    Sepa = 4,
    Buchhaltung = 8,
    Ki = 16,
    Ocr = 32,
    /// <summary>
    /// All 16 bits are set, which includes bits no named module uses.
    /// </summary>
    Alle = 65535
}

/// <summary>
/// Backed by byte, so values must stay within 0..255; the implicit numbers follow declaration
/// order.
/// </summary>
public enum LizenzArt : byte
{
    Kauf,
    Jahr,
    Kulanz,
    Test,
    Partner
}

public enum Edition
{
    Einzelplatz,
    Arbeitsgruppe,
    Server
}

public enum OrdnerLage
{
    Normal,
    OneDrive,
    Benutzerordner,
    Netzlaufwerk
}

public enum BriefpapierZuordnung
{
    GenauDieseSeite,
    AbDieserSeite,
    VonBis,
    AlleSeiten,
    LetzteSeite
}

public enum FixQuelle
{
    Stammdaten,
    Kunde,
    Literal,
    Berechnet
}

/// <summary>
/// Byte-backed; inserting a member shifts the numbers of the later ones.
/// </summary>
public enum Produkt : byte
{
    ZugferdDrucker,
    WinFuxOcr
}

public enum UpdatePhase
{
    Suche,
    Laden,
    Pruefen
}

/// <summary>Was der Lauf mit einer erstellten Ausgabe tut.</summary>
public enum ZielArt
{
    /// <summary>Die fertige Ausgabe schreiben.</summary>
    Ausgabe,
    /// <summary>Quelle und Ausgabe ins Archiv ablegen.</summary>
    Archiv,
    Lastschrift
}

public enum PruefVerhalten
{
    Nie,
    Immer,
    NurBeiNachfragen
}

/// <summary>
/// Beim Erzeugen einer E-Rechnung angenommenes ZUGFeRD-/XRechnung-Format.
/// </summary>
public enum ZugferdFormat
{
    /// <summary>Hybridrechnung: PDF mit eingebettetem ZUGFeRD-Datensatz. Standard.</summary>
    ZugferdEn16931,
    /// <summary>Reine XRechnung im UN/CEFACT-CII-Format, ohne PDF-Hülle.</summary>
    XRechnungCii,
    /// <summary>Reine XRechnung im OASIS-UBL-Format, ohne PDF-Hülle.</summary>
    XRechnungUbl
}

public enum DienstLage
{
    Laeuft,
    WartetAufDaten,
    Fehler,
    Gestoppt,
    Beendet
}

public enum PruefErgebnis
{
    Gueltig,
    Ungueltig,
    NichtGeprueft
}
