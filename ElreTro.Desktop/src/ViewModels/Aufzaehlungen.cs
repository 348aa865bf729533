namespace ElreTro.Desktop.ViewModels;

/// <summary>Woran sich ein Eintrag des Aktionskatalogs richtet.</summary>
public enum ObjektArt
{
    Wert,
    Position,
    ZeileOhnePosition,
    Summenzeile,
    Spalte,
    Tabelle
}

/// <summary>Die Aktionen des Aktionskatalogs im Prüffenster.</summary>
public enum KatalogAktion
{
    Stimmt,
    Bearbeiten,
    ImBelegZeigen,
    Weglassen,
    WieGelesen,
    ZurPositionDarueber,
    ZurPositionDarunter,
    Teilen,
    HierTeilen,
    Zusammenfuehren,
    MitRechterZusammenfuehren,
    AlsZuAbschlag,
    AlsZuschlag,
    AlsAbzug,
    NachOben,
    NachUnten,
    Markieren,
    AlsPositionUebernehmen,
    ZumNetto,
    ZurSteuer,
    Uebernehmen,
    Verwerfen,
    Bedeutung,
    NieLesen,
    Preise,
    Zahlen,
    SpaltenWieGedruckt,
    RahmenNeuZiehen,
    WeitereSeiten,
    Ende
}

/// <summary>Die Griffe, an denen Tabelle, Positionsbereich und Bezahl-Code im Beleg gezogen werden.</summary>
public enum TabellenGriffArt
{
    Oben,
    Unten,
    Links,
    Grenze,
    PositionsAnfang,
    PositionsEnde,
    SeitenEnde,
    FolgeAnfang,
    BezahlCode,
    BezahlCodeGroesse
}

/// <summary>Die Darstellung einer E-Rechnung: Daten, Daten neben dem PDF, oder das XML.</summary>
public enum ERechnungSicht
{
    Daten,
    Nebeneinander,
    Xml
}
