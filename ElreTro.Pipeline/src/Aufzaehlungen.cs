namespace ElreTro.Pipeline;

/// <summary>
/// Der Geschäftsfall eines Halts. Gespeichert wird der Name (Belegjournal, „Grund-Code:“-Zeilen),
/// nie die Zahl; <see cref="Unbekannt"/> ist der leere Grund und muss 0 bleiben.
/// </summary>
public enum HaltArt
{
    Unbekannt = 0,
    /// <summary>Ausdrücklich kein Halt; das Journal speichert dafür keine Art.</summary>
    Keine,
    Bereit,
    NeuesLayout,
    Lernphase,
    Unsicher,
    PruefungRot,
    Summe,
    Luecken,
    Faelligkeit,
    Leistungsdatum,
    Firmenangaben,
    LeitwegId,
    Mandat,
    KundenUStId,
    Anschrift,
    EuLieferdatum,
    Lieferland,
    AusfuhrLand,
    VerkaeuferKennung,
    Email,
    KeinText,
    FalscheFirma,
    AbgewiesenesLayout,
    FremdeKennung,
    Lieferant,
    FremdesLayout,
    NichtLesbar,
    Programmfehler,
    LayoutBearbeiten,
    Kopie,
    KeinRechnungsbeleg,
    Lizenz,
    SteuerAngabe,
    // Used by ElreTro.Betrieb (check view, overview); stored by name.
    Anschriftzeile,
    EigeneKennungFehlt,
    LayoutUnbekannt,
    Fremdrechnung,
    WartetAufFreigabe,
    Vorlagenprobleme,
    NurAnsehen,
    TemplateVerdaechtigt,
    KeinHinweisAuffindbar,
    EigeneSeite,
    Nullposition,
    ErfassungGestoppt,
    Pruefung,
    ZielsicherheitPruefung,
    NummernPruefungGrenze,
    SollMehrdeutig,
    OhneWort,
    FremdkontaktBestaetigt,
    FremdkontaktEigenerBeleg,
    FremdkontaktRueckfrage,
    FremdkontaktUebergabe,
    Unbestaetigt,
    Dublette,
    Gutschrift,
    Testdruck,
    Nachfrage,
    Korrektur,
    Storno,
    Abbruch,
    Wartend,
    Vorschau,
    Manuell,
}

/// <summary>Der Ausgang eines Vorgangs im Belegjournal; gespeichert wird der Name.</summary>
public enum BelegStatus
{
    /// <summary>Die E-Rechnung ist erstellt.</summary>
    Erstellt,
    /// <summary>Der Beleg wartet in „Zu prüfen“.</summary>
    Wartet,
    /// <summary>Die Verarbeitung ist gescheitert.</summary>
    Fehler,
    /// <summary>Ein Testdruck ist angekommen.</summary>
    Testdruck,
    /// <summary>Im Prüffenster verworfen oder an eine andere Firma übergeben.</summary>
    Verworfen,
}

/// <summary>Die Art einer Layout-Regel; gespeichert wird der Name.</summary>
public enum BelegRegelArt
{
    Summenzeile,
    SummenzeilenZuordnung,
    Steuer,
    Zeilenregel,
    Preise,
    Zahlformat,
    Steuerkennzeichen,
    BereichNieLesen,
    BereichWiederLesen,
    Tabelle,
    // Used by ElreTro.Betrieb (check view, overview); stored by name.
    Betraglos,
    Bezeichnungen,
}

/// <summary>
/// Die Operation einer Positionsänderung. In <c>*.positionen2.json</c> als Zahl gespeichert:
/// neue Werte nur am Ende anfügen.
/// </summary>
public enum PositionsOperation
{
    SetzeWert,
    LegeAn,
    Loesche,
    AlsLangtext,
    AlsZuschlag,
    Teile,
    FuehreZusammen,
    Verschiebe,
}

/// <summary>
/// Was mit einer gelesenen Position geschieht. In <c>*.korrekturen.json</c> als Zahl gespeichert:
/// neue Werte nur am Ende anfügen.
/// </summary>
public enum PositionsKorrekturAktion
{
    /// <summary>Die Zeile ist keine Position und fällt weg.</summary>
    KeinePosition,
    /// <summary>Die Zeile ist ein Zuschlag oder Nachlass auf die Rechnung.</summary>
    Zuschlag,
    /// <summary>Die Zeile ist Langtext der Position darüber.</summary>
    LangtextNachOben,
    /// <summary>Die Zeile ist Langtext der Position darunter.</summary>
    LangtextNachUnten,
    // Used by ElreTro.Betrieb (LernAblage).
    Ausblenden,
}

/// <summary>Wie ein Vorgang ins Belegarchiv gelangt ist.</summary>
public enum ArchivStatus
{
    /// <summary>Im Archivordner eingetragen.</summary>
    Archiviert,
    /// <summary>Archivordner nicht erreichbar; der Vorgang wartet auf diesem PC und wird nachgereicht.</summary>
    Wartet,
    /// <summary>Weder eingetragen noch zum Nachreichen vorgemerkt.</summary>
    Fehler,
}

/// <summary>Der Stand eines Belegs im Archiv.</summary>
public enum ArchivBelegStatus
{
    /// <summary>Die Aufbewahrungsfrist läuft noch.</summary>
    InFrist,
    /// <summary>Die Frist ist abgelaufen; der Beleg kann gelöscht werden.</summary>
    FristAbgelaufen,
    /// <summary>Die Aufbewahrung ist ausgesetzt; der Beleg wird nicht zum Löschen angeboten.</summary>
    Ablaufhemmung,
    /// <summary>Nach Fristablauf gelöscht; es bleibt der Vermerk.</summary>
    Geloescht,
}

/// <summary>
/// Die Art eines Eintrags im Archiv-Protokoll; gespeichert wird der Name (Kettendateien, Suchindex).
/// Nur die ersten drei sind Fassungen eines Belegs.
/// </summary>
public enum ArchivArt
{
    /// <summary>Eine neu erstellte E-Rechnung, oder eine inhaltlich neue Fassung.</summary>
    Erstellt,
    /// <summary>Erneut gedruckt, inhaltlich gleich der letzten Fassung.</summary>
    ErneutErstellt,
    /// <summary>Aus dem bisherigen Archivordner übernommen.</summary>
    Uebernommen,
    /// <summary>Aufbewahrung ausgesetzt (Beleg oder ganzes Archiv).</summary>
    Sperre,
    /// <summary>Aussetzung der Aufbewahrung aufgehoben.</summary>
    Freigabe,
    /// <summary>Nach Fristablauf gelöscht; die Dateien sind fort, der Vermerk bleibt.</summary>
    Loeschung,
}

/// <summary>Die Stufe eines Einrichtungsschritts. Die Zahl ist der Rückgabewert für das Setup: Ok muss 0 bleiben.</summary>
public enum SetupStufe
{
    Ok = 0,
    Warnung = 1,
    Fehler = 2,
}

/// <summary>Ob ein Datenordner schon Programmdaten hält oder neu angelegt wird.</summary>
public enum DatenordnerArt
{
    Bestehend,
    Neu,
}
