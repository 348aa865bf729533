/*
 * Holds the loading, completion and view-preference state of the review view model for one waiting
 * document. The constructor builds every command and gives one shared coordinator to all six
 * sub-view-models. It either builds the review view at once or leaves a placeholder for LadeAsync,
 * which builds the view on a worker thread and drops results that arrive after a newer call or a
 * switch of document. The rest of the members keep the completion card, the page layout settings
 * and the page-turn arrows, the order in which Esc closes open layers, and the opening and closing
 * of the field editor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElreTro.Betrieb;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;
using ElreTro.Desktop.Dienste;
namespace ElreTro.Desktop.ViewModels
{
	public sealed partial class PruefViewModel : ViewModelBasis
	{
		private LernAblage _ablage = new LernAblage();

		private readonly List<VerlaufSchritt> _schritte = new List<VerlaufSchritt>();

		private readonly List<VerlaufSchritt> _wiederher = new List<VerlaufSchritt>();

		private readonly List<BearbeitungsSchritt> _verlauf = new List<BearbeitungsSchritt>();

		/// <summary>
		/// These three values are set together only by ZeigeFertig; an empty string means no saved
		/// file or no mail error, which is what FertigHatDatei and FertigHatMailFehler test with
		/// Length &gt; 0.
		/// </summary>
		private string _fertigText = string.Empty;

		private string _fertigDatei = string.Empty;

		private string _fertigMailFehler = string.Empty;

		/// <summary>
		/// Starts true and changes only through SetzeTabellenbreite once a positive width is
		/// reported.
		/// </summary>
		private bool _tabelleBreit = true;

		/// <summary>
		/// With sofort true the view is built right away; with sofort false a placeholder view
		/// holding only Beleg and Grund is used, and LadeAsync must build the real one.
		/// </summary>
		public PruefViewModel(IPruefQuelle dienst, WartenderBeleg beleg, bool sofort = true)
		{
			_dienst = dienst;
			Beleg = beleg;
			// One coordinator instance is passed to all six sub-view-models, so they all work
			// against this view model.
			Koordinator koordinator = new Koordinator(this);
			BezahlCode = new BezahlCodeViewModel(dienst, koordinator);
			Sperrbereiche = new SperrbereichViewModel(dienst, koordinator);
			Layoutwerkzeuge = new LayoutwerkzeugeViewModel(dienst, koordinator);
			SteuerUndSummen = new SteuerUndSummenViewModel(dienst, koordinator);
			GedruckteSpaltenSicht = new GedruckteSpaltenViewModel(dienst, koordinator);
			ZuKlaeren = new ZuKlaerenViewModel(dienst, koordinator);
			_sofort = sofort;
			// _laedt is the inverse of sofort, so LadeAsync does nothing for a view model that was
			// built synchronously.
			_laedt = !sofort;
			_ansicht = sofort ? ErzeugeOderNotansicht(beleg) : new PruefAnsicht
			{
				Beleg = beleg,
				Grund = beleg.Grund
			};
			// The two page commands keep Seite within 1..Seitenzahl; with three pages, on page 3
			// only ZurueckBefehl is enabled and on page 1 only VorBefehl.
			VorBefehl = new Befehl(() => Seite++, () => Seite < _ansicht.Seitenzahl);
			ZurueckBefehl = new Befehl(() => Seite--, () => Seite > 1);
			BestaetigenBefehl = new Befehl(Bestaetige);
			AbbrechenBefehl = new Befehl(delegate
			{
				OffeneBestaetigung = null;
			});
			// Closing for later is disabled while Laeuft; the close event is passed to
			// MitOffenerArbeit as its callback instead of being raised directly.
			SpaeterBefehl = new Befehl(delegate
			{
				MitOffenerArbeit(delegate
				{
					this.Geschlossen?.Invoke();
				});
			}, () => !Laeuft);
			ErgaenzenBefehl = new Befehl(Ergaenze);
			ZeigenAbbrechenBefehl = new Befehl(delegate
			{
				BeendeZeigen();
				FeldWertEingabe = Auswahl?.Feld.Wert ?? string.Empty;
			});
			ZuruecknehmenBefehl = new Befehl(Zuruecknehmen, () => AuswahlGezeigt);
			GibtEsNichtBefehl = new Befehl(GibtEsNicht, () => KannGibtEsNicht);
			PositionDarueberBefehl = new Befehl<PositionsZeileAnzeige>(delegate (PositionsZeileAnzeige z)
			{
				PositionsAktion(PositionsKorrekturAktion.LangtextNachOben, z);
			});
			PositionWegBefehl = new Befehl<PositionsZeileAnzeige>(delegate (PositionsZeileAnzeige z)
			{
				PositionsAktion(PositionsKorrekturAktion.KeinePosition, z);
			});
			PositionZuschlagBefehl = new Befehl<PositionsZeileAnzeige>(delegate (PositionsZeileAnzeige z)
			{
				PositionsAktion(PositionsKorrekturAktion.Zuschlag, z);
			});
			PositionZurueckBefehl = new Befehl<PositionsZeileAnzeige>(PositionsAktionZurueck);
			PositionWerteSpeichernBefehl = new Befehl(PositionWerteSpeichern, () => _positionBearbeiten != null);
			// A draft row is deselected before its values are dropped, so a cancelled new position
			// does not stay selected.
			PositionWerteAbbrechenBefehl = new Befehl(delegate
			{
				if (PositionsAuswahl is { IstEntwurf: true })
				{
					PositionsAuswahl = null;
				}
				PositionWerteAbbrechen();
			});
			FeldWertSpeichernBefehl = new Befehl(FeldUebernehmen, () => FeldBearbeitenSichtbar);
			FeldWertAbbrechenBefehl = new Befehl(FeldWertAbbrechen);
			AlleZuruecknehmenBefehl = new Befehl(NimmAllesZurueck, () => !Laeuft && Aenderungen.Count > 0);
			// Nachbar is checked in the enabled test and again when the command runs, so a list
			// change in between simply does nothing.
			VorigerBelegBefehl = new Befehl(delegate
			{
				WartenderBeleg voriger = Nachbar(-1);
				if (voriger != null)
				{
					WechsleZu(voriger);
				}
			}, () => !Laeuft && Nachbar(-1) != null);
			NaechsterBelegBefehl = new Befehl(delegate
			{
				WartenderBeleg naechster = Nachbar(1);
				if (naechster != null)
				{
					WechsleZu(naechster);
				}
			}, () => !Laeuft && Nachbar(1) != null);
			// Uebernimm runs last, after all commands and sub-view-models exist; LadeAsync calls
			// it again after replacing _ansicht.
			InitialisierePositionskarteBefehle();
			InitialisiereZellen();
			Uebernimm();
		}

		public bool Laedt
		{
			get
			{
				return _laedt;
			}
			private set
			{
				Setze(ref _laedt, value, "Laedt");
			}
		}

		/// <summary>
		/// Any exception from Erzeuge becomes an error message plus the fallback view from
		/// PruefAnsichtDienst.Notansicht, so the constructor does not throw from here.
		/// </summary>
		private PruefAnsicht ErzeugeOderNotansicht(WartenderBeleg beleg)
		{
			try
			{
				return _dienst.Erzeuge(beleg);
			}
			catch (Exception ex)
			{
				Meldung = FehlerText.Meldung("Das Lesen des Belegs", ex);
				MeldungIstFehler = true;
				return PruefAnsichtDienst.Notansicht(beleg);
			}
		}

		/// <summary>
		/// Each call takes a new run number from _ladeLauf and runs Erzeuge on the thread pool; if
		/// call A gets 1 and call B gets 2, A finds _ladeLauf at 2 when it finishes and returns
		/// without touching any state.
		/// </summary>
		public async Task LadeAsync()
		{
			if (!Laedt)
			{
				return;
			}
			// Beleg is read before the await so the check afterwards can detect that another
			// document was opened meanwhile.
			WartenderBeleg beleg = Beleg;
			PruefAnsicht ansicht;
			int lauf = ++_ladeLauf;
			// The error text is held back until the staleness check passes, so a discarded run
			// shows no message.
			string fehler = null;
			try
			{
				ansicht = await Task.Run<PruefAnsicht>(() => _dienst.Erzeuge(beleg));
			}
			catch (Exception ex)
			{
				ansicht = PruefAnsichtDienst.Notansicht(beleg);
				fehler = FehlerText.Meldung("Das Lesen des Belegs", ex);
			}
			if (lauf != _ladeLauf || beleg != Beleg)
			{
				return;
			}
			_ansicht = ansicht;
			if (fehler != null)
			{
				Meldung = fehler;
				MeldungIstFehler = true;
			}
			// Laedt is cleared before Uebernimm so the refreshed display no longer shows the
			// loading state.
			Laedt = false;
			Uebernimm();
		}

		public event Action Geschlossen;

		public event Action<WartenderBeleg> BelegErledigt;

		public WartenderBeleg Beleg { get; private set; }

		public string Titel => StartViewModel.MitKennzeichen("Beleg prüfen – " + Path.GetFileName(Beleg.PdfPfad));

		public string Dateiname => Beleg.ProfilName + " · " + Path.GetFileName(Beleg.PdfPfad);

		public string AenderungenKnopfText => $"Änderungen ({Aenderungen.Count}) ↶";

		/// <summary>
		/// The first matching mode wins, and the order matters because several can be active at
		/// once: with a table selected and the payment-code view on, a non-empty GriffText is
		/// shown, otherwise the payment-code help.
		/// </summary>
		public string BelegHinweis
		{
			get
			{
				if (SteuerUndSummen.SteuerZeigenAktiv)
				{
					return "Steuer laut Hinweis – im Beleg auf den gedruckten Steuerhinweis klicken (z. B. „MwSt 19 %“, „Steuerfrei nach § 4“). Esc bricht ab.";
				}
				if (Layoutwerkzeuge.SummenZeigenAktiv)
				{
					return "Summenbereich: im Beleg auf die Zeile klicken (z. B. „Versand“, „Warenwert 19 %“) – dann wählen, wie das Layout sie liest. Esc bricht ab.";
				}
				if (TabelleGewaehlt && BezahlCode.BezahlCodeSicht)
				{
					return (GriffText.Length > 0) ? GriffText : BezahlCode.BezahlCodeHilfe;
				}
				if (WartetAufTabellenKlick || TabelleAufziehenAktiv)
				{
					return TabellenKlickText;
				}
				if (TabelleGewaehlt && GriffText.Length > 0)
				{
					return GriffText;
				}
				if (Sperrbereiche.SperrRahmenAktiv)
				{
					return "Bereich nie lesen: im Beleg einen Rahmen um den Kasten ziehen, der nicht zur Rechnung gehört (z. B. Werbung, Bankdaten) – gilt für alle Belege dieses Layouts. Esc bricht ab.";
				}
				if (PositionRahmenAktiv)
				{
					return "Neue Position: im Beleg einen Rahmen um die ganze Position ziehen (mit Langtext) – Menge, Preis und Betrag werden den Spalten der Tabelle zugeordnet. Esc bricht ab.";
				}
				if (TabelleGewaehlt)
				{
					return TabellenLegende;
				}
				if (_eingabeZiel != null)
				{
					return "„" + _eingabeZiel.Anfrage.Bezeichnung + "“: im Beleg auf den Wert klicken oder einen Rahmen darum ziehen.";
				}
				if (ZeigeModus)
				{
					return "„" + Auswahl.Bezeichnung + "“: im Beleg auf den richtigen Wert klicken oder einen Rahmen darum ziehen (auch über mehrere Zeilen).";
				}
				return BelegLegende;
			}
		}

		/// <summary>
		/// The folder part is added only when the path has one; a bare "x.pdf" yields just the
		/// quoted file name and the closing sentence.
		/// </summary>
		public string FertigDetail
		{
			get
			{
				if (_fertigDatei.Length != 0)
				{
					return "Gespeichert als „" + Path.GetFileName(_fertigDatei) + "“" + ((!string.IsNullOrEmpty(Path.GetDirectoryName(_fertigDatei))) ? (" in " + Path.GetDirectoryName(_fertigDatei)) : string.Empty) + ". Keine weiteren Belege warten auf Sie.";
				}
				return "Keine weiteren Belege warten auf Sie.";
			}
		}

		public bool FertigHatDatei => _fertigDatei.Length > 0;

		public string FertigMailFehler
		{
			get
			{
				if (_fertigMailFehler.Length != 0)
				{
					return _fertigMailFehler + " Bitte die E-Rechnung selbst an die Mail anhängen.";
				}
				return string.Empty;
			}
		}

		public bool FertigHatMailFehler => _fertigMailFehler.Length > 0;

		/// <summary>
		/// Replaceable delegate that both the open-file and open-folder commands call.
		/// </summary>
		public Action<string> Oeffne { get; set; } = BelegeViewModel.OeffneMitWindows;

		public Befehl FertigOeffnenBefehl
		{
			get
			{
				// Created on first access and kept, so ZeigeFertig notifies the same instance the
				// view is bound to.
				return _fertigOeffnenBefehl ??= new Befehl(delegate
				{
					Oeffne(_fertigDatei);
				}, () => FertigHatDatei);
			}
		}

		public Befehl FertigOrdnerBefehl
		{
			get
			{
				return _fertigOrdnerBefehl ??= new Befehl(delegate
				{
					// GetFullPath is applied first so a relative file name still yields a folder
					// to open.
					Oeffne(Path.GetDirectoryName(Path.GetFullPath(_fertigDatei)));
				}, () => FertigHatDatei);
			}
		}

		public Befehl FertigSchliessenBefehl
		{
			get
			{
				return _fertigSchliessenBefehl ??= new Befehl(delegate
				{
					this.Geschlossen?.Invoke();
				});
			}
		}

		/// <summary>
		/// Not cached: every read loads the settings, and every write loads, changes and saves them
		/// before notifying.
		/// </summary>
		public bool FertigKarteAus
		{
			get
			{
				return !FertigKarteErwuenscht;
			}
			set
			{
				OberflaechenEinstellungen oberflaechenEinstellungen = OberflaechenEinstellungen.Lade(_dienst.Umgebung);
				oberflaechenEinstellungen.FertigKarteZeigen = !value;
				oberflaechenEinstellungen.Speichere(_dienst.Umgebung);
				Melde("FertigKarteAus");
			}
		}

		private bool FertigKarteErwuenscht => OberflaechenEinstellungen.Lade(_dienst.Umgebung).FertigKarteZeigen;

		/// <summary>
		/// All three values are stored and Meldung is cleared before any notification, so bindings
		/// read a consistent card; the two open commands are re-evaluated because their enabled
		/// state depends on FertigHatDatei.
		/// </summary>
		private void ZeigeFertig(string text, string zielPdf, string mailFehler = "")
		{
			_fertigText = text;
			_fertigDatei = zielPdf;
			_fertigMailFehler = mailFehler;
			Meldung = string.Empty;
			Melde("FertigSichtbar");
			Melde("FertigText");
			Melde("FertigDetail");
			Melde("FertigHatDatei");
			Melde("FertigMailFehler");
			Melde("FertigHatMailFehler");
			FertigOeffnenBefehl.MeldeAenderung();
			FertigOrdnerBefehl.MeldeAenderung();
		}

		private static string MailFehlerText(string mailFehler, string zielPdf)
		{
			// The file location is appended only when zielPdf is non-empty.
			return mailFehler + ((zielPdf.Length > 0) ? (" Die E-Rechnung liegt unter „" + zielPdf + "“.") : string.Empty);
		}

		public void ZeigeMailFehler(string meldung)
		{
			Meldung = meldung;
			MeldungIstFehler = true;
		}

		private string ErfolgText(bool erstellt, string zielPdf, string rechnungsnummer, string weiter, string ersatzText = null)
		{
			// Precedence is ersatzText (trailing dots removed), then "Beleg verworfen" when
			// nothing was created, then the invoice number, then the file name; erstellt true,
			// empty number, "a/b.pdf" and weiter null give "✓ b.pdf erstellt".
			string text = ((ersatzText != null) ? ersatzText.TrimEnd('.') : ((!erstellt) ? "Beleg verworfen" : ((rechnungsnummer.Length <= 0) ? (Path.GetFileName(zielPdf) + " erstellt") : ("Rechnung " + rechnungsnummer + " erstellt"))));
			return "✓ " + text + ((weiter == null) ? string.Empty : (" – " + weiter));
		}

		public bool BreiteFuellen
		{
			get
			{
				// The nullable field caches the stored setting on first read; the setter writes
				// and saves only when the value actually changes.
				return _seitenbreite ??= OberflaechenEinstellungen.Lade(_dienst.Umgebung).PrueffensterSeitenbreite;
			}
			set
			{
				if (BreiteFuellen != value)
				{
					_seitenbreite = value;
					OberflaechenEinstellungen oberflaechenEinstellungen = OberflaechenEinstellungen.Lade(_dienst.Umgebung);
					oberflaechenEinstellungen.PrueffensterSeitenbreite = value;
					oberflaechenEinstellungen.Speichere(_dienst.Umgebung);
					Melde("BreiteFuellen");
					MeldeSeitenansicht();
				}
			}
		}

		/// <summary>
		/// Fit-page is what remains when neither page-width nor an active two-page layout applies.
		/// </summary>
		public bool GanzeSeite => !BreiteFuellen && !ZweiSeitenAktiv;

		public bool ZweiSeiten
		{
			get
			{
				return _zweiSeiten ??= OberflaechenEinstellungen.Lade(_dienst.Umgebung).PrueffensterZweiSeiten;
			}
			set
			{
				if (ZweiSeiten != value)
				{
					_zweiSeiten = value;
					OberflaechenEinstellungen oberflaechenEinstellungen = OberflaechenEinstellungen.Lade(_dienst.Umgebung);
					oberflaechenEinstellungen.PrueffensterZweiSeiten = value;
					oberflaechenEinstellungen.Speichere(_dienst.Umgebung);
					MeldeSeitenansicht();
				}
			}
		}

		/// <summary>
		/// Two-page layout needs the stored preference, more than one page and page-width off; for
		/// a one-page document with the preference on and page-width off, GanzeSeite is true.
		/// </summary>
		public bool ZweiSeitenAktiv => ZweiSeiten && MehrereSeiten && !BreiteFuellen;

		public int SeitenJeZeile
		{
			get
			{
				if (!ZweiSeitenAktiv)
				{
					return 1;
				}
				return 2;
			}
		}

		private void MeldeSeitenansicht()
		{
			Melde("ZweiSeiten");
			Melde("ZweiSeitenAktiv");
			Melde("SeitenJeZeile");
			Melde("GanzeSeite");
		}

		public Befehl GanzeSeiteBefehl
		{
			get
			{
				return _ganzeSeiteBefehl ??= new Befehl(delegate
				{
					BreiteFuellen = false;
					ZweiSeiten = false;
					this.AnsichtVoreinstellungGewaehlt?.Invoke();
				});
			}
		}

		public Befehl SeitenbreiteBefehl
		{
			get
			{
				return _seitenbreiteBefehl ??= new Befehl(delegate
				{
					BreiteFuellen = true;
					this.AnsichtVoreinstellungGewaehlt?.Invoke();
				});
			}
		}

		/// <summary>
		/// BreiteFuellen is cleared first because ZweiSeitenAktiv stays false while page-width is
		/// on.
		/// </summary>
		public Befehl ZweiSeitenBefehl
		{
			get
			{
				return _zweiSeitenBefehl ??= new Befehl(delegate
				{
					BreiteFuellen = false;
					ZweiSeiten = true;
					this.AnsichtVoreinstellungGewaehlt?.Invoke();
				});
			}
		}

		public bool MiniaturenOffen
		{
			get
			{
				return _miniaturenOffen ??= OberflaechenEinstellungen.Lade(_dienst.Umgebung).PrueffensterMiniaturen;
			}
			set
			{
				if (MiniaturenOffen != value)
				{
					_miniaturenOffen = value;
					OberflaechenEinstellungen oberflaechenEinstellungen = OberflaechenEinstellungen.Lade(_dienst.Umgebung);
					oberflaechenEinstellungen.PrueffensterMiniaturen = value;
					oberflaechenEinstellungen.Speichere(_dienst.Umgebung);
					Melde("MiniaturenOffen");
					Melde("MiniaturenSichtbar");
					Melde("MiniaturenKnopfText");
				}
			}
		}

		public bool MiniaturenSichtbar => MehrereSeiten && MiniaturenOffen;

		public string MiniaturenKnopfText => MiniaturenOffen ? "‹ Seiten" : "› Seiten";


		private readonly Dictionary<int, Bitmap> _bilder = new Dictionary<int, Bitmap>();

		private int _seite = 1;

		private string _meldung = string.Empty;
		public bool TabelleBreit
		{
			get
			{
				return _tabelleBreit;
			}
			private set
			{
				Setze(ref _tabelleBreit, value, "TabelleBreit");
			}
		}

		/// <summary>
		/// Zero or negative widths are ignored; the table counts as wide when the width minus
		/// SpaltenMitPreis still leaves at least BezeichnungMindestens.
		/// </summary>
		public void SetzeTabellenbreite(double breite)
		{
			if (breite > 0.0)
			{
				TabelleBreit = breite - SpaltenMitPreis >= BezeichnungMindestens;
			}
		}

		private readonly HashSet<int> _bildLaeuft = new HashSet<int>();

		private List<WartenderBeleg> _liste = new List<WartenderBeleg>();

		/// <summary>
		/// Evaluated from an empty view so the field is never null before the first real
		/// evaluation.
		/// </summary>
		private PruefBewertung _bewertung = PruefBewertung.Bewerte(new PruefAnsicht());

		private IReadOnlyCollection<FeldZeile> _folgen = System.Array.Empty<FeldZeile>();

		private string _kundenWertEingabe = string.Empty;


		private readonly List<(string Hinweis, int Zeile)> _hakenSchritte = new List<(string, int)>();
		public bool PfeilLinks
		{
			get
			{
				return _pfeilLinks;
			}
			private set
			{
				Setze(ref _pfeilLinks, value, "PfeilLinks");
			}
		}

		public bool PfeilRechts
		{
			get
			{
				return _pfeilRechts;
			}
			private set
			{
				Setze(ref _pfeilRechts, value, "PfeilRechts");
			}
		}

		public void ZeigerImBild(double x, double breite, bool ziehtRahmen = false)
		{
			// Page arrows appear only for multi-page documents and only when no frame is being
			// dragged and no show, input-show, frame or table mode is active.
			bool mitSeitenpfeilen = MehrereSeiten && !ziehtRahmen && !ZeigeModus && !EingabeZeigeModus && !RahmenModus && !TabelleGewaehlt;
			// The left arrow needs the pointer within PfeilZone of the left edge and a previous
			// page; the right arrow mirrors this against the right edge and the last page.
			PfeilLinks = mitSeitenpfeilen && x <= PfeilZone && Seite > 1;
			PfeilRechts = mitSeitenpfeilen && x >= breite - PfeilZone && Seite < _ansicht.Seitenzahl;
		}

		public void ZeigerAusDemBild()
		{
			PfeilLinks = false;
			PfeilRechts = false;
		}

		/// <summary>
		/// Esc: eine offene Bestätigung/Anleitung schließt vor dem Feld selbst –
		/// sonst ginge mit dem offenen Summenfeld auch dessen Erklärung zu.
		/// </summary>
		public bool SchliesseKarte()
		{
			// Each Esc closes exactly one layer and returns true; the order is tax hint, sums,
			// split, non-draft position edit, position selection, open field, field selection,
			// table, and false means nothing was open.
			if (SteuerUndSummen.SteuerZeigenAbbrechen())
			{
				return true;
			}
			if (Layoutwerkzeuge.SummenZeigenAbbrechen())
			{
				return true;
			}
			if (SchliesseTeilen())
			{
				return true;
			}
			if (_positionBearbeiten is { IstEntwurf: false })
			{
				PositionWerteAbbrechen();
				return true;
			}
			if (PositionsAuswahl != null)
			{
				PositionsAuswahl = null;
				return true;
			}
			if (_feldOffen)
			{
				SchliesseFeld();
				return true;
			}
			if (Auswahl != null)
			{
				Auswahl = null;
				return true;
			}
			if (TabelleGewaehlt)
			{
				TabelleSchliessenBefehl.Execute(null);
				return true;
			}
			return false;
		}

		public bool FeldOffen => _feldOffen;

		public Befehl<object> BearbeitenBefehl
		{
			get
			{
				return _bearbeitenBefehl ??= new Befehl<object>(Bearbeite);
			}
		}
		/// <summary>
		/// Klick auf die eigene Bearbeiten-Schaltfläche: immer auf die Zeile dieSES
		/// Knopfs – nicht auf die bevorzugte, wenn mehrere geöffnete Karten dasselbe
		/// Feld behalten haben. Ohne Ziel (Schaltfläche außerhalb eines Blattes,
		/// z. B. Tastatur): erst die Positionsauswahl, sonst die Feldauswahl.
		/// </summary>
		public void Bearbeite(object ziel)
		{
			ziel = ziel ?? ((object)PositionsAuswahl ?? Auswahl);
			if (ziel is FeldZeile feld)
			{
				if (Auswahl != feld)
				{
					Auswahl = feld;
				}
				// The editor opens only if Auswahl now equals the field, so a selection change
				// that did not take effect opens nothing.
				if (Auswahl == feld)
				{
					OeffneFeld(feld);
				}
			}
			else if (ziel is PositionsZeileAnzeige zeile)
			{
				if (PositionsAuswahl != zeile)
				{
					PositionsAuswahl = zeile;
				}
				// A row that is already being edited is not reopened.
				if (PositionsAuswahl == zeile && _positionBearbeiten != zeile)
				{
					PositionWerteBearbeiten(zeile);
				}
			}
		}

		/// <summary>
		/// F2 bzw. Doppelklick: das jeweils ausgewählte Feld öffnen – erst die
		/// Positionswerte, sonst das aktuell markierte Seitenfeld.
		/// </summary>
		public bool BearbeiteAuswahl()
		{
			// A position selection wins only while no position edit is open; the return value
			// tells the caller whether an editor was requested.
			if (PositionsAuswahl != null && _positionBearbeiten == null)
			{
				Bearbeite(PositionsAuswahl);
				return true;
			}
			if (Auswahl is { KannBearbeiten: true } && !_feldOffen)
			{
				Bearbeite(Auswahl);
				return true;
			}
			return false;
		}

		internal void OeffneFeld(FeldZeile feld)
		{
			// Only the currently selected, editable field opens, and only while no other field is
			// open.
			if (Auswahl != feld || !feld.KannBearbeiten || _feldOffen)
			{
				return;
			}
			_feldOffen = true;
			// _feldBearbeiten is set only for keys that KlickKorrektur.IstZeigbar accepts, and
			// stays null otherwise.
			_feldBearbeiten = (KlickKorrektur.IstZeigbar(feld.Feld.Schluessel) ? feld : null);
			// A displayed "–" starts as empty input; otherwise the raw Feld.Wert is used, not the
			// displayed text.
			FeldWertEingabe = ((feld.Wert == "–") ? string.Empty : feld.Feld.Wert);
			feld.InBearbeitung = true;
			MeldeFeldOffen();
		}

		private void SchliesseFeld()
		{
			_feldBearbeiten = null;
			// InBearbeitung flags are cleared on every field even when no field counts as open; in
			// that case only the save command is re-evaluated.
			foreach (FeldZeile item in Felder.Where((FeldZeile f) => f.InBearbeitung))
			{
				item.InBearbeitung = false;
			}
			if (!_feldOffen)
			{
				FeldWertSpeichernBefehl.MeldeAenderung();
				return;
			}
			_feldOffen = false;
			BeendeZeigen();
			MeldeFeldOffen();
		}

		public bool KannGibtEsNichtOffen
		{
			get
			{
				if (KannGibtEsNicht && FeldBearbeitenSichtbar)
				{
					// Hidden for the "Vorauszahlung" key; with no selection the comparison yields
					// true.
					return Auswahl?.Feld.Schluessel != "Vorauszahlung";
				}
				return false;
			}
		}

		public Befehl ImBelegZeigenBefehl
		{
			get
			{
				return _imBelegZeigenBefehl ??= new Befehl(delegate
				{
					if (Auswahl != null)
					{
						Markierung stelle = Auswahl.Feld.Stelle;
						// The location request is raised only when the field has a Stelle, but the
						// hint message is shown either way.
						if (stelle != null)
						{
							this.StelleAngefordert?.Invoke(stelle);
						}
						Meldung = "„" + Auswahl.Bezeichnung + "“: im Beleg links auf den richtigen Wert klicken oder einen Rahmen darum ziehen.";
						MeldungIstFehler = false;
					}
				});
			}
		}

		private void MeldeFeldOffen()
		{
			Melde("KannGibtEsNichtOffen");
			Melde("FeldOffen");
			Melde("FeldBearbeitenSichtbar");
			Melde("FeldBearbeitenTitel");
			Melde("ZeigeModus");
			Melde("BelegHinweis");
			Melde("AbsenderEditorOffen");
			Melde("FussEditorOffen");
			SteuerUndSummen.AuswahlGeaendert();
			Layoutwerkzeuge.AuswahlGeaendert();
			FeldWertSpeichernBefehl.MeldeAenderung();
		}

		private string _pwBezeichnung = string.Empty;

		private string _pwBeschreibung = string.Empty;

		private string _pwMenge = string.Empty;

		private string _pwBetrag = string.Empty;

		private string _pwArtikel = string.Empty;

		private string _pwEinheit = string.Empty;

		private string _pwPreis = string.Empty;

		private string _pwRabatt = string.Empty;

		private string _pwSteuer = string.Empty;

		private string _pwNummer = string.Empty;

		private string _pwNummerStart = string.Empty;

		private string _feldWert = string.Empty;

		private string _markierteSatzEingabe = string.Empty;

		private string _markierteEinheitEingabe = string.Empty;

		private string _markierteRabattEingabe = string.Empty;

		private bool _tabellenEintragGewaehlt = true;
		/// <summary>
		/// Red when the evaluation marks its points red, otherwise yellow.
		/// </summary>
		public IBrush AufgabenFarbe => Brush.Parse((!_bewertung.PunkteRot) ? Gelb : Rot);

		/// <summary>
		/// Red as soon as any input is not optional, otherwise blue.
		/// </summary>
		public IBrush EingabenFarbe => Brush.Parse(Eingaben.Any((EingabeZeile e) => !e.Anfrage.Optional) ? Rot : Blau);

		private void MeldePositionOffen()
		{
			foreach (PositionsZeileAnzeige listenZeile in ListenZeilen)
			{
				// Exactly the row equal to _positionBearbeiten is marked; a null edit clears every
				// row.
				listenZeile.InBearbeitung = listenZeile == _positionBearbeiten;
			}
			Melde("PositionBearbeitenSichtbar");
		}

		public bool LasseGewaehltePositionWeg()
		{
			// Only a selected non-draft row, and only while nothing runs, is dropped; the command
			// receives null as its row.
			if (PositionsAuswahl is not { IstEntwurf: false } || Laeuft)
			{
				return false;
			}
			PositionWegBefehl.Execute(null);
			return true;
		}

		private int _verworfeneHaken = -1;

		private string _teilenWert = string.Empty;

		private string _steuerNachbar = string.Empty;

		private string _steuerNachbarNr = string.Empty;

		private readonly HashSet<string> _gesehen = new HashSet<string>();
	}
}
