/*
 * Declares named value sets for states, choices and kinds used in document processing, with no
 * logic of their own. None sets explicit numbers, so each member takes its declaration position
 * starting at 0. Inserting or reordering members changes these numbers wherever a value is handled
 * numerically. A default or uninitialized field takes the first member.
 */
namespace ElreTro.Betrieb;

public enum AblageArt
{
	Stelle,
	Wort,
	Positionsregel,
	OhnePositionstabelle,
	Layoutregel,
	BetragloseUebernehmen,
	BezahlCodePlatz,
	Beschriftung,
}

public enum AenderungsArt
{
	Feld,
	PositionsAktion,
	PositionsWerte,
	PositionsStruktur,
	PositionsVerwaist,
	/// <summary>Nur ein Hinweis in der Liste der Änderungen, nichts zurückzunehmen.</summary>
	Hinweis,
	/// <summary>Ein Schritt des Bearbeitungsverlaufs.</summary>
	Verlauf,
}

/// <summary>
/// The default Ampel is Gruen (0), not Unbekannt, so an unset field reads as green.
/// </summary>
public enum Ampel
{
	Gruen,
	Gelb,
	Rot,
	/// <summary>Grau: noch nicht beurteilt.</summary>
	Unbekannt,
}

public enum BelegAktion
{
	ErneutVerarbeiten,
	NeuLesen,
	OhneMandatsdaten,
	IstDochRechnung,
	IstEigenerBeleg,
	IstEigenerBelegFuerLayout,
	ZuLayoutZuordnen,
	LayoutBearbeitungBeenden,
	AnAndereFirmaUebergeben,
	Verwerfen,
}

public enum ERechnungQuelleArt
{
	Xml,
	ZugferdPdf,
}

/// <summary>
/// ZuletztGeprueft stores these values by name. Renaming a member leaves the stored names
/// unreadable; Lade then catches the JsonException and returns an empty list.
/// </summary>
public enum ERechnungStufe
{
	Laeuft,
	Gruen,
	Gelb,
	Rot,
}

public enum EingabeZiel
{
	NurDieserBeleg,
	Kundenstamm,
	Firmenstammdaten,
}

public enum FeldHerkunft
{
	Beleg,
	Kunden,
	Firma,
	Automatisch,
}

public enum HalteUrsache
{
	KeinProblem,
	KundeEmail,
	KundeUStId,
	KundeAnschrift,
	KundeMandat,
	Firma,
	Leistungsdatum,
	Faelligkeit,
	Lesen,
}

public enum HinweisStufe
{
	KurzeBestaetigung,
	AusdruecklicherHinweis,
}

public enum KlaerAbschnitt
{
	FremderBeleg,
	Kopf,
	Tabelle,
	Summen,
	Zahlung,
	FehlendeAngaben,
}

public enum KlaerArt
{
	FremderBeleg,
	Punkt,
	KopfVergleichen,
	PositionenVergleichen,
	Summen,
	Tabelle,
	Eingabe,
	KopfAngabe,
	BezahlCode,
}

public enum KlaerStufe
{
	Muss,
	Pruefen,
	Freiwillig,
}

public enum KorrekturAktion
{
	Stimmt,
	WertAendern,
	AndereStelleZeigen,
	GibtEsNicht,
	FuerVorlageAbschalten,
}

public enum KorrekturReichweite
{
	NurDieserBeleg,
	DieseVorlage,
}

public enum KorrekturUrsache
{
	LabelFehlt,
	AndereStelle,
	AnderesLabel,
}

public enum NeuePositionArt
{
	Leer,
	Kopie,
	Zuschlag,
}

public enum PositionsHerkunft
{
	Gelesen,
	Geaendert,
	Neu,
	Ersatz,
}

public enum PositionsTeilung
{
	NachMenge,
	NachBetrag,
	AbLangtextzeile,
}

public enum PunktArt
{
	Feld,
	Plausibilitaet,
	AuffaelligePosition,
	UebergangeneZeilen,
	OhneTabelle,
	KeinePositionen,
	TabelleOhnePositionen,
	/// <summary>Der Name einer Spalte ist zu prüfen.</summary>
	SpaltenName,
	/// <summary>Der Kopf einer Spalte ist zu prüfen.</summary>
	Spaltenkopf,
}

public enum UebersichtZiel
{
	FirmaAnlegen,
	Stammdaten,
	Drucker,
	Layouts,
	Belege,
	Diagnose,
	Programm,
	Kunden,
	/// <summary>Die Lizenz auf der Seite „Einstellungen“, Reiter Programm.</summary>
	Lizenz,
}

public enum ZeilenRolle
{
	Bezeichnung,
	Langtext,
	Rabatt,
	NichtUebernommen,
	Artikelnummer,
}
