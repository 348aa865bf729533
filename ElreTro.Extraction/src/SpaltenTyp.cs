/*
 * Defines the fixed role names for printed table columns, with a lookup table giving each role a
 * display label and flags for whether it is required for Nachweise and whether it may appear on
 * several columns. Column names may carry a suffix after '#'. Anzeige and MehrfachErlaubt strip
 * that suffix with Basis before looking up the role. Bekannt and the group checks compare the raw
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreTro.Extraction;

/// <summary>
/// Kanonische Druckspalten-Rollen.
/// </summary>
public static class SpaltenTyp
{
	public const string Pos = "Pos";
	public const string Artikelnummer = "Artikelnummer";
	public const string Bezeichnung = "Bezeichnung";
	public const string Langtext = "Langtext";
	public const string Menge = "Menge";
	public const string Einheit = "Einheit";
	public const string Einzelpreis = "Einzelpreis";
	public const string RabattProzent = "RabattProzent";
	public const string RabattBetrag = "RabattBetrag";
	public const string UstSatz = "UstSatz";
	public const string Gesamt = "Gesamt";
	public const string Ignorieren = "Ignorieren";
	public const string Steuerkennzeichen = "Steuerkennzeichen";
	public const string BetragUst = "BetragUst";

	/// <summary>
	/// Alle Rollen mit Anzeige-Bezeichnung.
	/// </summary>
	public static readonly IReadOnlyList<(string Typ, string Anzeige, bool PflichtBeiNachweisen, bool MehrfachErlaubt)> Alle =
	[
		(Pos, "Positionsnummer", false, false),
		(Artikelnummer, "Artikelnummer", false, false),
		(Bezeichnung, "Bezeichnung", true, false),
		(Langtext, "Langtext", false, false),
		(Menge, "Menge", false, false),
		(Einheit, "Einheit", false, false),
		(Einzelpreis, "Einzelpreis", false, false),
		(RabattProzent, "Rabatt in %", false, false),
		(RabattBetrag, "Rabatt als Betrag", false, false),
		(UstSatz, "USt-Satz", false, false),
		(Steuerkennzeichen, "Steuerkennzeichen", false, false),
		(Gesamt, "Betrag", true, false),
		(BetragUst, "Betrag (USt x %)", false, true),
		(Ignorieren, "Nie lesen", false, true)
	];

	/// <summary>Nur die Basis vor <c>#</c> (<c>Pos#3</c> → <c>Pos</c>).</summary>
	public static string Basis(string name)
	{
		// Ordinal search for the first '#': "Pos#3" gives index 3, so the result is "Pos". Without
		// a '#', the name is returned unchanged.
		int hash = name.IndexOf('#', StringComparison.Ordinal);
		return hash >= 0 ? name.Substring(0, hash) : name;
	}
	/// <summary>
	/// Eine der Rollen »Positionsnummer«, »Bezeichnung«, »Menge«, »Einzelpreis« oder »Gesamt«.
	/// </summary>
	public static bool IstAlterTyp(string rolle) => rolle is Pos or Bezeichnung or Menge or Einzelpreis or Gesamt;
	/// <summary>
	/// The exact string is compared without Basis, so "Pos#3" counts as unknown here.
	/// </summary>
	public static bool Bekannt(string typ) => Alle.Any(t => t.Typ == typ);
	/// <summary>
	/// With no match, FirstOrDefault yields the default tuple whose Anzeige is null, so the input
	/// is returned as given; "Foo#2" stays "Foo#2".
	/// </summary>
	public static string Anzeige(string typ) => Alle.FirstOrDefault(t => t.Typ == Basis(typ)).Anzeige ?? typ;
	/// <summary>
	/// Only BetragUst and Ignorieren have the flag set, so "BetragUst#2" gives true.
	/// </summary>
	public static bool MehrfachErlaubt(string typ) => Alle.Any(t => t.Typ == Basis(typ) && t.MehrfachErlaubt);

	/// <summary>
	/// Optionale Zusatzrollen.
	/// </summary>
	public static bool IstZusatz(string rolle) => rolle is
		Artikelnummer or Langtext or Einheit or UstSatz or RabattBetrag or RabattProzent or Steuerkennzeichen or Ignorieren;
}
