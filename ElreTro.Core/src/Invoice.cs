using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElreTro.Core;

/// <summary>Verkäufer, Käufer und Belegpositionen eines Dokuments.</summary>
public sealed class Invoice
{
	public string Nummer { get; set; } = string.Empty;

	/// <summary>Referenz bzw. Betreff auf dem Beleg.</summary>
	public string Referenz { get; set; } = string.Empty;

	/// <summary>Bestellreferenz des Käufers.</summary>
	public string BestellReferenz { get; set; } = string.Empty;

	/// <summary>Vertragsreferenz des Abrechnungsvertrags.</summary>
	public string VertragsReferenz { get; set; } = string.Empty;

	/// <summary>Projektreferenz des Abrechnungsprojekts.</summary>
	public string ProjektReferenz { get; set; } = string.Empty;

	/// <summary>Kundennummer des Käufers beim Verkäufer.</summary>
	public string KundenNummer { get; set; } = string.Empty;

	/// <summary>Herkunft des Leistungszeitraums.</summary>
	public string LeistungszeitraumQuelle { get; set; } = string.Empty;

	/// <summary>Leitweg-ID des Empfängers (BT-10).</summary>
	public string LeitwegId { get; set; } = string.Empty;

	/// <summary>
	/// Gesetzliche Begründung einer Steuerbefreiung oder einer anderen Steuerart ohne Satz.
	/// </summary>
	public string Befreiungsgrund { get; set; } = string.Empty;

	public string NullsatzHinweis { get; set; } = string.Empty;

	/// <summary>Steuerkategorie des Belegs.</summary>
	public Steuerkategorie Steuerkategorie { get; set; } = Steuerkategorie.Standard;

	/// <summary>
	/// Setzt die Steuerbefreiung des Belegs: Kategorie, gegebenenfalls Begründung und Nullsatz.
	/// </summary>
	public void SetzeSteuerfrei(Steuerkategorie kategorie, string grund = null)
	{
		// The standard category is ignored here. SetzeSteuerFuerBeleg handles the switch back to
		// standard.
		if (kategorie == Steuerkategorie.Standard)
		{
			return;
		}
		Steuerkategorie = kategorie;
		if (!string.IsNullOrWhiteSpace(grund))
		{
			Befreiungsgrund = grund.Trim();
		}
		// Nur Belegpositionen ohne eigene Kategorie erhalten Null; Zu- und Abschläge immer.
		foreach (InvoiceLine zeile in Positionen.Where(p => !p.Steuerkategorie.HasValue))
		{
			zeile.Steuersatz = 0.00M;
		}
		foreach (Zuschlag z in Zuschlaege)
		{
			z.Steuersatz = 0.00M;
		}
		foreach (Abzug a in Abzuege)
		{
			a.Steuersatz = 0.00M;
		}
	}

	/// <summary>
	/// Setzt Kategorie und Steuersatz für den ganzen Beleg. Für andere Kategorien als die
	/// Regelbesteuerung gilt SetzeSteuerfrei.
	/// </summary>
	public void SetzeSteuerFuerBeleg(Steuerkategorie kategorie, decimal satz, string grund = null)
	{
		if (kategorie != Steuerkategorie.Standard)
		{
			Befreiungsgrund = string.Empty;
			// The reason is cleared first, so a reason from an earlier category does not carry
			// over when grund is empty.
			SetzeSteuerfrei(kategorie, grund);
			return;
		}
		// Umstellung auf die Regelbesteuerung: die vorher geführten Freistellungskennzeichen
		// entfallen, sie sind der Regelbesteuerung nicht zugeordnet.
		Steuerkategorie = Steuerkategorie.Standard;
		Befreiungsgrund = string.Empty;
		// Nur Vorgaben des Verkäufers angleichen; abweichend geführte Posten bleiben unverändert.
		foreach (InvoiceLine zeile in Positionen.Where(p => !p.Steuerkategorie.HasValue))
		{
			zeile.Steuersatz = satz;
		}
		foreach (Zuschlag z in Zuschlaege)
		{
			z.Steuersatz = satz;
		}
		foreach (Abzug a in Abzuege)
		{
			a.Steuersatz = satz;
		}
	}

	/// <summary>
	/// Steuerkategorie einer einzelnen Zeile. Ohne eigene Kategorie gilt jene des Belegs; die
	/// Abweichung ist eine Posten- keine Belegeigenschaft.
	/// </summary>
	public Steuerkategorie KategorieVon(InvoiceLine linie) => linie.Steuerkategorie ?? Steuerkategorie;

	/// <summary>
	/// Kategorie eines Zu- oder Abschlags: weicht der Beleg von der Regelbesteuerung ab, zählt ein
	/// Satz ungleich null als Regelbesteuerung, sonst gilt die Kategorie des Belegs.
	/// </summary>
	public Steuerkategorie KategorieFuerBelegebene(decimal satz) =>
		Steuerkategorie != Steuerkategorie.Standard && satz != 0.00M ? Steuerkategorie.Standard : Steuerkategorie;

	/// <summary>
	/// Begründungstext einer Kategorie. Der eingegebene Befreiungsgrund gilt nur für die Kategorie
	/// des Belegs; sonst der Standardtext der Kategorie.
	/// </summary>
	public string BefreiungsgrundFuer(Steuerkategorie kategorie) =>
		kategorie == Steuerkategorie.Standard
			? string.Empty
			: kategorie == Steuerkategorie && !string.IsNullOrWhiteSpace(Befreiungsgrund)
			? Befreiungsgrund
			: SteuerkategorieText.Befreiungsgrund(kategorie);

	/// <summary>Alle auf dem Beleg vorkommenden Kategorien, ohne Wiederholung.</summary>
	public IReadOnlyList<Steuerkategorie> Kategorien() =>
		[.. Positionen.Select(KategorieVon)
			.Concat(Zuschlaege.Select(z => KategorieFuerBelegebene(z.Steuersatz)))
			.Concat(Abzuege.Select(a => KategorieFuerBelegebene(a.Steuersatz)))
			.Distinct()];

	public Zahlungsart Zahlungsart { get; set; }

	public Party? Lieferanschrift { get; set; }

	/// <summary>
	/// Wahr, wenn die Lieferanschrift vom Sitz des Käufers abweicht: bei anderer Postleitzahl,
	/// bei gleicher Postleitzahl und anderer Straße, oder ohne Straßenangaben, wenn der Name der
	/// Lieferanschrift nicht zum Namen des Käufers passt.
	/// </summary>
	public bool LieferanschriftWeichtAb
	{
		get
		{
			Party? lieferung = Lieferanschrift;
			// Without a name or postal code the address cannot be compared and counts as matching.
			if (lieferung is null || string.IsNullOrWhiteSpace(lieferung.Name) || string.IsNullOrWhiteSpace(lieferung.Plz))
			{
				return false;
			}
			// A differing postal code alone decides it; street and name are not checked.
			if (AnschriftNormal(lieferung.Plz) != AnschriftNormal(Kunde.Plz))
			{
				return true;
			}
			if (StrasseNormal(lieferung.Strasse).Length > 0 && StrasseNormal(Kunde.Strasse).Length > 0)
			{
				return !GleicheStrasse(lieferung.Strasse, Kunde.Strasse);
			}
			string namePlusZusatz = AnschriftNormal(lieferung.Name + lieferung.Adresszusatz);
			string nameFirma = AnschriftNormal(Kunde.Name);
			// With no street on either side, compare names: the delivery address differs unless
			// one name contains the other. An empty buyer name counts as different.
			return nameFirma.Length == 0 || (!namePlusZusatz.Contains(nameFirma) && !nameFirma.Contains(AnschriftNormal(lieferung.Name)));
		}
	}

	/// <summary>Wahr, wenn beide Seiten nach Normalisierung dieselbe, nicht leere Straße tragen.</summary>
	public static bool GleicheStrasse(string a, string b) => StrasseNormal(a).Length > 0 && StrasseNormal(a) == StrasseNormal(b);

	/// <summary>Normalisierte Anschrift mit "str" für "strasse" und "straße".</summary>
	private static string StrasseNormal(string t) => AnschriftNormal(t).Replace("strasse", "str").Replace("straße", "str");

	/// <summary>Kleinschreibung, nur Buchstaben und Ziffern.</summary>
	public static string AnschriftNormal(string t) => new((t ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

	/// <summary>Skonto-Wortlaut in Klartext.</summary>
	public string SkontoWortlaut { get; set; }

	public List<InvoiceLine> Positionen { get; } = [];

	/// <summary>Zuschläge auf Belegebene.</summary>
	public List<Zuschlag> Zuschlaege { get; } = [];

	public List<Skonto> Skonti { get; } = [];

	/// <summary>Abschläge auf Belegebene.</summary>
	public List<Abzug> Abzuege { get; } = [];

	public List<Vorauszahlung> Vorauszahlungen { get; } = [];

	/// <summary>
	/// Rounded after summing, not per line, so the line cents add up before rounding.
	/// </summary>
	public decimal PositionenGesamt => Math.Round(Positionen.Sum(p => p.PositionsNetto), 2, MidpointRounding.AwayFromZero);

	/// <summary>Summe der Zuschläge.</summary>
	public decimal ZuschlaegeGesamt => Math.Round(Zuschlaege.Sum(z => z.Betrag), 2, MidpointRounding.AwayFromZero);

	/// <summary>Summe der Abschläge.</summary>
	public decimal AbzuegeGesamt => Math.Round(Abzuege.Sum(a => a.Betrag), 2, MidpointRounding.AwayFromZero);

	/// <summary>Nettobetrag: Positionen zuzüglich Zuschlägen abzüglich Abschlägen.</summary>
	public decimal NettoGesamt => Math.Round(PositionenGesamt + ZuschlaegeGesamt - AbzuegeGesamt, 2, MidpointRounding.AwayFromZero);

	/// <summary>Summe der Steuerbeträge aller Sätze.</summary>
	public decimal SteuerGesamt => Math.Round(SteuerAufstellung().Sum(t => t.Steuer), 2, MidpointRounding.AwayFromZero);

	/// <summary>Nettobetrag plus Steuerbetrag.</summary>
	public decimal BruttoGesamt => Math.Round(NettoGesamt + SteuerGesamt, 2, MidpointRounding.AwayFromZero);

	/// <summary>
	/// Gedruckte Positionsnummern, wenn alle vorhanden und eindeutig sind; sonst fortlaufende Nummern ab 1.
	/// </summary>
	public IReadOnlyList<string> PositionsKennungen()
	{
		List<string> gedruckt = [.. Positionen.Select(p => p.GedruckteNummer.Trim())];
		// Numbers are compared without regard to case, so "A1" and "a1" count as duplicates. Also
		// false when there are no positions, and then the range is empty.
		bool eindeutig = gedruckt.Count > 0
			&& gedruckt.All(n => n.Length > 0)
			&& gedruckt.Distinct(StringComparer.OrdinalIgnoreCase).Count() == gedruckt.Count;
		if (!eindeutig)
		{
			return [.. Enumerable.Range(1, Positionen.Count).Select(i => i.ToString(CultureInfo.InvariantCulture))];
		}
		return gedruckt;
	}

	/// <summary>
	/// Bemessungsgrundlage und Steuerbetrag je Satz. Ein auf dem Beleg gedruckter Steuerbetrag
	/// ersetzt den errechneten, mit dessen Vorzeichen.
	/// </summary>
	public IReadOnlyList<(decimal Satz, decimal Basis, decimal Steuer)> SteuerAufstellung()
	{
		return [.. Positionen.Select(p => (Satz: p.Steuersatz, Netto: p.PositionsNetto))
			.Concat(Zuschlaege.Select(z => (Satz: z.Steuersatz, Netto: z.Betrag)))
			.Concat(Abzuege.Select(a => (Satz: a.Steuersatz, Netto: -a.Betrag)))
			.GroupBy(t => t.Satz)
			.Select(g =>
			{
				// Rounded per rate before the tax is taken, so the tax rests on the two-digit
				// base. Example: 33.335 becomes 33.34, and at 19 the tax is 6.33.
				decimal basis = Math.Round(g.Sum(t => t.Netto), 2, MidpointRounding.AwayFromZero);
				decimal steuer = Math.Round(basis * g.Key / 100.00M, 2, MidpointRounding.AwayFromZero);
				if (GedruckteSteuerJeSatz.TryGetValue(g.Key, out decimal gedruckt))
				{
					// A printed amount takes only its magnitude from the document; the sign
					// follows the computed tax, so a negative base always yields negative tax.
					// Example: basis -100.00 at 19 gives -19.00; printed 19.01 becomes -19.01.
					steuer = Math.Sign(steuer) * Math.Abs(gedruckt);
				}
				return (Satz: g.Key, Basis: basis, Steuer: steuer);
			})
			.OrderBy(t => t.Satz)];
	}

	/// <summary>
	/// Bemessungsgrundlage und Steuerbetrag je Kategorie und Satz. Trägt ein Satz nur eine
	/// Kategorie, gelten die Werte aus SteuerAufstellung.
	/// </summary>
	public IReadOnlyList<(Steuerkategorie Kategorie, decimal Satz, decimal Basis, decimal Steuer)> SteuerAufstellungJeKategorie()
	{
		List<(Steuerkategorie Kat, decimal Satz, decimal Netto)> zeilen =
		[
			.. Positionen.Select(p => (KategorieVon(p), p.Steuersatz, p.PositionsNetto)),
			.. Zuschlaege.Select(z => (KategorieFuerBelegebene(z.Steuersatz), z.Steuersatz, z.Betrag)),
			.. Abzuege.Select(a => (KategorieFuerBelegebene(a.Steuersatz), a.Steuersatz, -a.Betrag))
		];
		Dictionary<decimal, (decimal Satz, decimal Basis, decimal Steuer)> jeSatz = SteuerAufstellung()
			.ToDictionary(t => t.Satz);
		// Grouping is by category code rather than the enum value, so categories that share a code
		// are merged.
		return [.. zeilen.GroupBy(t => (Code: SteuerkategorieText.Code(t.Kat), t.Satz))
			.Select(g =>
			{
				Steuerkategorie kat = g.First().Kat;
				// When a rate carries only one category code, the per-rate figures are reused so
				// that these totals match SteuerAufstellung exactly, printed tax included. With
				// several codes on one rate, each group is recomputed and printed amounts are
				// ignored.
				if (zeilen.Where(t => t.Satz == g.Key.Satz).Select(t => SteuerkategorieText.Code(t.Kat)).Distinct().Count() == 1)
				{
					// jeSatz always has this rate, because both lists are built from the same
					// positions, surcharges and deductions.
					return (Kategorie: kat, Satz: g.Key.Satz, Basis: jeSatz[g.Key.Satz].Basis, Steuer: jeSatz[g.Key.Satz].Steuer);
				}
				decimal basis = Math.Round(g.Sum(t => t.Netto), 2, MidpointRounding.AwayFromZero);
				return (Kategorie: kat, Satz: g.Key.Satz, Basis: basis, Steuer: Math.Round(basis * g.Key.Satz / 100.00M, 2, MidpointRounding.AwayFromZero));
			})
			.OrderBy(t => t.Satz)
			.ThenBy(t => SteuerkategorieText.Code(t.Kategorie), StringComparer.Ordinal)];
	}

	/// <summary>Auf dem Beleg gedruckte Steuerbeträge je Satz.</summary>
	public Dictionary<decimal, decimal> GedruckteSteuerJeSatz { get; } = [];

	public string FremdeWaehrung { get; set; }

	public DateTime Datum { get; set; }

	public DateTime FaelligkeitsDatum { get; set; }

	public DateTime ReferenzDatum { get; set; }

	public DateTime LieferDatum { get; set; }

	public DateTime LeistungVon { get; set; }

	public DateTime LeistungBis { get; set; }

	public bool LeistungszeitraumAbgeleitet { get; set; }

	public decimal Rundungsbetrag { get; set; }

	/// <summary>Bruttobetrag zuzüglich Rundungsbetrag.</summary>
	public decimal BruttoMitRundung => Math.Round(BruttoGesamt + Rundungsbetrag, 2, MidpointRounding.AwayFromZero);

	public string RundungsNachfrage { get; set; } = string.Empty;

	/// <summary>Bereits gezahlter Betrag: bei bezahlten Belegen der ganze Betrag, sonst die Summe der Vorauszahlungen.</summary>
	public decimal BereitsGezahltGesamt => Zahlungsart == Core.Zahlungsart.BereitsBezahlt
		? BruttoMitRundung
		: Math.Round(Vorauszahlungen.Sum(v => v.Betrag), 2, MidpointRounding.AwayFromZero);

	/// <summary>
	/// Vermerk über abgezogene Abschläge und Anzahlungen mit Entgelt und Steuer je Zahlung, oder
	/// null, wenn keine abzuziehen sind.
	/// </summary>
	public string? AbschlagsBemerkung()
	{
		// A note is made only for invoices that are not yet fully paid.
		if (Belegart != Core.Belegart.Rechnung || Zahlungsart == Core.Zahlungsart.BereitsBezahlt)
		{
			return null;
		}
		// Only positive prepayments without a payment channel are listed.
		List<Vorauszahlung> abzuziehen = [.. Vorauszahlungen.Where(v => string.IsNullOrWhiteSpace(v.Zahlungsweg) && v.Betrag > 0.00M)];
		if (abzuziehen.Count == 0)
		{
			return null;
		}
		List<decimal> saetze = [.. SteuerAufstellung().Select(t => t.Satz).Distinct()];
		// Splitting into net and tax is possible only when the document has exactly one rate.
		decimal? einheitlicherSatz = saetze.Count == 1 ? saetze[0] : null;
		List<string> teile = [];
		decimal entgeltSumme = 0.00M;
		decimal steuerSumme = 0.00M;
		decimal bruttoSumme = 0.00M;
		// A single payment that cannot be split makes the sum gross-only, so the totals never mix
		// split and unsplit amounts.
		bool vollstaendig = true;
		for (int i = 0; i < abzuziehen.Count; i++)
		{
			Vorauszahlung v = abzuziehen[i];
			string bezeichnung = string.IsNullOrWhiteSpace(v.ReferenzNummer) ? $"Zahlung {i + 1}" : "Nr. " + v.ReferenzNummer.Trim();
			bruttoSumme += v.Betrag;
			if (EntgeltUndSteuer(v, einheitlicherSatz) is { } werte)
			{
				entgeltSumme += werte.Entgelt;
				steuerSumme += werte.Steuer;
				teile.Add($"{bezeichnung}: Entgelt {Euro(werte.Entgelt)}, USt {Euro(werte.Steuer)}");
			}
			else
			{
				vollstaendig = false;
				teile.Add(bezeichnung + ": " + Euro(v.Betrag) + " brutto");
			}
		}
		string summe = vollstaendig
			? $"Summe: Entgelt {Euro(entgeltSumme)}, USt {Euro(steuerSumme)}, brutto {Euro(bruttoSumme)}"
			: "Summe: " + Euro(bruttoSumme) + " brutto";
		return "Abgezogene Abschläge und Anzahlungen: " + string.Join("; ", teile) + ". " + summe + ".";
	}

	/// <summary>
	/// Entgelt und Steuer einer Vorauszahlung: die gelesenen Werte, wenn sie bis auf einen Cent den
	/// Betrag ergeben, sonst aus dem einheitlichen Satz herausgerechnet; ohne Satz null.
	/// </summary>
	private static (decimal Entgelt, decimal Steuer)? EntgeltUndSteuer(Vorauszahlung v, decimal? satz)
	{
		// Stored net and tax are used only when they add up to the amount within one cent.
		// Example: 84.03 + 15.97 = 100.00 for an amount of 100.00.
		if (v.Netto is decimal netto && v.Steuer is decimal steuer && Math.Abs(netto + steuer - v.Betrag) <= 0.01M)
		{
			return (netto, steuer);
		}
		// With mixed rates there is no basis for the split, so the caller prints only the gross
		// for this payment.
		if (satz is not decimal s)
		{
			return null;
		}
		// Net is taken out of the gross at the single rate, and the tax is the remainder, so the
		// two always add up to the amount exactly. Example: 119.00 at 19 gives 100.00 and 19.00.
		decimal entgelt = Math.Round(v.Betrag / (1.00M + s / 100.00M), 2, MidpointRounding.AwayFromZero);
		return (entgelt, v.Betrag - entgelt);
	}

	/// <summary>
	/// German grouping with a decimal comma, e.g. 1234.5 prints as "1.234,50 EUR".
	/// </summary>
	private static string Euro(decimal betrag) =>
		betrag.ToString("#,##0.00", CultureInfo.GetCultureInfo("de-DE")) + " EUR";

	/// <summary>Noch zu zahlender Betrag.</summary>
	public decimal FaelligerBetrag => Math.Round(BruttoMitRundung - BereitsGezahltGesamt, 2, MidpointRounding.AwayFromZero);

	public Rechnungsart Rechnungsart { get; set; }

	public bool Baubezug { get; set; }

	/// <summary>Dokumentart-Code (UNTDID 1001) für die E-Rechnung.</summary>
	public string TypCode => Belegart switch
	{
		Core.Belegart.Gutschrift => "381",
		Core.Belegart.Rechnungskorrektur => "384",
		_ => Rechnungsart switch
		{
			Core.Rechnungsart.Abschlagsrechnung or Core.Rechnungsart.Teilrechnung => Baubezug ? "875" : "326",
			Core.Rechnungsart.Teilschlussrechnung when Baubezug => "876",
			Core.Rechnungsart.Schlussrechnung when Baubezug => "877",
			_ => "380"
		}
	};

	public Belegart Belegart { get; set; }

	/// <summary>Bezeichnung der Belegart für den Druck.</summary>
	public string BelegartName => Belegart switch
	{
		Core.Belegart.Gutschrift => "Gutschrift",
		Core.Belegart.Rechnungskorrektur => "Rechnungskorrektur",
		_ => Rechnungsart.ToString()
	};

	/// <summary>Wahr bei Gutschrift oder Rechnungskorrektur.</summary>
	public bool IstKorrekturbeleg => Belegart is Core.Belegart.Gutschrift or Core.Belegart.Rechnungskorrektur;

	/// <summary>Korrekturbeleg mit negativem Nettobetrag.</summary>
	public bool GutschriftMitMinus => IstKorrekturbeleg && NettoGesamt < 0;

	/// <summary>Belegart der E-Rechnung: eine Rechnungskorrektur mit negativem Nettobetrag wird Gutschrift.</summary>
	public Belegart BelegartFuerERechnung => Belegart == Core.Belegart.Rechnungskorrektur && NettoGesamt < 0 ? Core.Belegart.Gutschrift : Belegart;

	/// <summary>
	/// Kopie für die E-Rechnung mit umgekehrten Vorzeichen, wenn der Korrekturbeleg negativ ist;
	/// sonst der Beleg selbst.
	/// </summary>
	public Invoice FuerERechnung()
	{
		if (!GutschriftMitMinus)
		{
			return this;
		}
		// Round-trips through JSON to get a deep copy, so the sign flips below never touch this
		// instance. Populate is needed because the collections are get-only: without it,
		// deserialization could not fill Positionen, Zuschlaege, Abzuege, Vorauszahlungen or
		// GedruckteSteuerJeSatz.
		Invoice kopie = JsonSerializer.Deserialize<Invoice>(JsonSerializer.Serialize(this, KopieOptionen), KopieOptionen)!;
		foreach (InvoiceLine p in kopie.Positionen)
		{
			// The quantity is negated instead of the price, so the line net changes sign while
			// unit prices stay positive.
			p.Menge = -p.Menge;
			p.GelesenesNetto = -p.GelesenesNetto;
		}
		foreach (Zuschlag z in kopie.Zuschlaege)
		{
			z.Betrag = -z.Betrag;
		}
		foreach (Abzug a in kopie.Abzuege)
		{
			a.Betrag = -a.Betrag;
		}
		foreach (Vorauszahlung v in kopie.Vorauszahlungen)
		{
			v.Betrag = -v.Betrag;
			v.Netto = v.Netto.HasValue ? -v.Netto.Value : null;
			v.Steuer = v.Steuer.HasValue ? -v.Steuer.Value : null;
		}
		// The rounding amount is flipped along with everything else so that the gross keeps its
		// relation to the net.
		kopie.Rundungsbetrag = -kopie.Rundungsbetrag;
		// Set after the flips. This reads the original's NettoGesamt, so a negative correction
		// becomes a credit note.
		kopie.Belegart = BelegartFuerERechnung;
		// Die gedruckten Steuerbeträge mit demselben Vorzeichen umkehren wie die Beträge.
		List<decimal> schluessel = [.. kopie.GedruckteSteuerJeSatz.Keys];
		foreach (decimal k in schluessel)
		{
			kopie.GedruckteSteuerJeSatz[k] = -kopie.GedruckteSteuerJeSatz[k];
		}
		return kopie;
	}

	private static readonly JsonSerializerOptions KopieOptionen = new()
	{
		PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate
	};

	public string ZahlungsNachfrage { get; set; } = string.Empty;

	public string AuftragsNummer { get; set; } = string.Empty;

	public string MandatsReferenz { get; set; } = string.Empty;

	public string KundenIban { get; set; } = string.Empty;

	public string KundenUStIdNr { get; set; } = string.Empty;

	public string KundenEmail { get; set; } = string.Empty;

	public List<string> UStIdNrnAufBeleg { get; } = [];

	public string Kostenstelle { get; set; } = string.Empty;

	public string LieferscheinNummer { get; set; } = string.Empty;

	public string Lieferantennummer { get; set; } = string.Empty;

	public Party Kunde { get; set; } = new();
}
