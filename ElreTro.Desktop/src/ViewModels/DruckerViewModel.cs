/*
 * Manages the printers of one company. It loads the company's printer list from the profiles of
 * the VerwaltungsFassade and copies one printer's DruckerEinstellungen into bindable form fields.
 * On save it rebuilds the settings from those fields and sends creates, changes and removals
 * through the facade, then runs the Windows printer step through the Hintergrund delegate. Unsaved
 * edits are found by comparing a JSON snapshot of the form with the snapshot taken when the form
 * was filled. FirmaGewechselt must run before any command can act, because every command and most
 * methods return early while no company is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ElreTro.Desktop.ViewModels
{
    /// <summary>
    /// Drucker dieser Firma: Überblick, Bearbeiten, Löschen per Rückfrage, plus das Einrichten
    /// des Windows-Druckers. Alle Änderungen laufen über die Verwaltungs-Fassade.
    /// </summary>
    public sealed class DruckerViewModel : ViewModelBasis, IFirmenSeite
    {
        /// <summary>
        /// Source of the company profiles and the only path for writes. Its Umgebung also supplies
        /// every file and folder location used here.
        /// </summary>
        private readonly VerwaltungsFassade _verwaltung;
        /// <summary>
        /// Returns null on success and otherwise a message that is shown as an error. When the
        /// constructor receives null, both delegates become no-ops that return null, so the Windows
        /// step always reports success.
        /// </summary>
        private readonly Func<DruckerEinstellungen, string?> _windowsDruckerAnlegen;
        private readonly Func<DruckerEinstellungen, string?> _windowsDruckerEntfernen;
        /// <summary>
        /// Backs the removal confirmation question. It is cleared whenever a printer is loaded and
        /// when removal starts.
        /// </summary>
        private bool _entfernenFragen;

        // Der Starter schließt das Windows-Einrichten ohnehin an Speichern/Übernehmen an;
        // bei „Übernehmen & schließen“ zählt das Ergebnis aber zum Verlassen, nicht danach.
        public bool WindowsDruckerBeimAnlegen { get; set; } = true;

        /// <summary>
        /// Stays null until FirmaGewechselt runs. The New and Save commands stay disabled until
        /// then, and loading, saving and file lookups return early.
        /// </summary>
        private ProfilDatei? _firma;
        /// <summary>
        /// Card currently highlighted in the overview. Lade, Neu and EntfernenAsync write it
        /// directly to bypass the guarded Auswahl setter.
        /// </summary>
        private DruckerKarte? _auswahl;
        /// <summary>
        /// Settings the form was filled from. A new printer gets the fresh object from Neu. Test
        /// print, Windows setup and removal use this saved state rather than the form fields. It is
        /// also the base for fields the form does not edit, and it is cleared after a removal.
        /// </summary>
        private DruckerEinstellungen? _original;
        private bool _istNeu;
        private bool _formularSichtbar;
        private string _meldung = string.Empty;
        private bool _meldungIstFehler;

        /// <summary>
        /// The first entry serves as the start value and as the fallback when a stored Zielformat
        /// has no entry here.
        /// </summary>
        public IReadOnlyList<Auswahl<ZugferdFormat>> Formate { get; } =
        [
            new(ZugferdFormat.ZugferdEn16931, "ZUGFeRD (PDF mit eingebetteter E-Rechnung)"),
            new(ZugferdFormat.XRechnungUbl, "XRechnung für öffentliche Auftraggeber (Standard, UBL)"),
            new(ZugferdFormat.XRechnungCii, "XRechnung, Variante CII (nur wenn der Empfänger es verlangt)"),
        ];

        /// <summary>
        /// Each Wert is matched case-insensitively against the stored mail Schnittstelle, and the
        /// literal "Outlook" also drives MailOutlook. The first entry is the fallback.
        /// </summary>
        public IReadOnlyList<Auswahl<string>> MailWege { get; } =
        [
            new("Mapi", "Standard-Mailprogramm (MAPI, nur Text)"),
            new("Outlook", "Outlook (klassisch)"),
        ];

        /// <summary>Outlook-Vorlagen (KAPITEL_24): auf Windows der Klassiker, sonst null.</summary>
        public ElreTro.Pipeline.IOutlookVorlagen? Vorlagen { get; set; }
            = OperatingSystem.IsWindows() ? new ElreTro.Pipeline.OutlookVorlagen() : null;

        /// <summary>
        /// Filled only by Lade, which clears the list and adds a new card for each stored printer.
        /// Card instances do not survive a reload.
        /// </summary>
        public ObservableCollection<DruckerKarte> Drucker { get; } = [];

        /// <summary>
        /// Führt Arbeiten, die Windows-Rückfragen auslösen (Spoolerdienst, Administratorrecht),
        /// hinter dem Fenster aus, damit es nicht einfriert.
        /// </summary>
        public Func<Func<string?>, Task<string?>> Hintergrund { get; set; } = arbeit => Task.Run(arbeit);

        /// <summary>Windows-Druckerdienst: ob der Systemdrucker noch vorhanden ist.</summary>
        public Func<string, bool?> WindowsDruckerVorhanden { get; set; } = WindowsDrucker.Vorhanden;

        public DruckerViewModel(VerwaltungsFassade verwaltung,
            Func<DruckerEinstellungen, string?>? windowsDruckerAnlegen = null,
            Func<DruckerEinstellungen, string?>? windowsDruckerEntfernen = null)
        {
            // Also captured by the default TestdruckSenden closure below, so the test print uses
            // the same environment as the facade.
            _verwaltung = verwaltung;
            TestdruckSenden = (firma, drucker) =>
                TestdruckDienst.Sende(verwaltung.Umgebung, firma, drucker);
            // A null delegate is replaced by one that returns null, which the callers read as
            // success.
            _windowsDruckerAnlegen = windowsDruckerAnlegen ?? (_ => null);
            _windowsDruckerEntfernen = windowsDruckerEntfernen ?? (_ => null);
            // The first callback copies an imported file into the printer's letterhead folder and
            // the second checks it; both return null or a message. The third re-raises
            // BriefpapierAktiv.
            _briefpapier = new BriefpapierViewModel(
                ImportiereBriefpapier,
                PruefeBriefpapier,
                () => Melde(nameof(BriefpapierAktiv)));
            // Only when both delegates are missing does the background runner become synchronous.
            // If either delegate is supplied, the Task.Run default stays.
            if (windowsDruckerAnlegen is null && windowsDruckerEntfernen is null)
            {
                // synchron (Tests ohne Dispatcher) – der Starter hängt jeweils Task.Run davor
                Hintergrund = arbeit => Task.FromResult(arbeit());
            }
            // These selections are made before any Bearbeite call so that BaueEinstellungen and
            // the Format-dependent properties never see null.
            _format = Formate[0];
            _ausgabeform = Ausgabeformen[0];
            _mailWeg = MailWege[0];
            // The can-execute predicates are only re-evaluated when MeldeAenderung is called,
            // which the setters of FormularSichtbar, IstNeu, WindowsSchrittLaeuft and the
            // test-print path do.
            NeuBefehl = new Befehl(Neu, () => _firma is not null);
            SpeichernBefehl = new AsyncBefehl(SpeichernAsync, () => _firma is not null && FormularSichtbar,
                ex => ZeigeFehler("Das Speichern", ex));
            WindowsDruckerBefehl = new AsyncBefehl(WindowsDruckerEinrichtenAsync,
                () => FormularSichtbar && !IstNeu && !WindowsSchrittLaeuft,
                ex => ZeigeFehler("Das Einrichten des Windows-Druckers", ex));
            EntfernenBefehl = new Befehl(() => EntfernenFragen = true, () => FormularSichtbar && !IstNeu);
            EntfernenAbbrechenBefehl = new Befehl(() => EntfernenFragen = false);
            // This command has no predicate of its own; EntfernenAsync itself ignores calls while
            // nothing saved is open.
            EntfernenBestaetigenBefehl = new AsyncBefehl(EntfernenAsync, null,
                ex => ZeigeFehler("Das Entfernen", ex));
            // No error callback is passed here, because both template methods catch their own
            // exceptions and show a message.
            VorlageBearbeitenBefehl = new AsyncBefehl(VorlageBearbeiten);
            VorlageUebernehmenBefehl = new AsyncBefehl(VorlageUebernehmen);
            TestdruckBefehl = new AsyncBefehl(TestdruckAsync,
                () => FormularSichtbar && !IstNeu && !_testdruckLaeuft,
                ex => ZeigeFehler("Der Testdruck", ex));
            // The change bar saves or discards through this view model, and its Darf check guards
            // switching printers and starting a new one.
            Leiste = new AenderungsLeiste(SpeichernAsync, Verwerfen);
            // Every property change except HatAenderungen triggers a new snapshot comparison.
            // Excluding HatAenderungen stops its own notification from starting another
            // comparison, and each check serializes the whole form.
            PropertyChanged += (_, e) => { if (e.PropertyName != nameof(HatAenderungen)) PruefeAenderungen(); };
        }

        // --- Bezahlcode ---
        private bool _bezahlCodeAn;
        /// <summary>
        /// One value of the enum; the matching tile is marked as chosen.
        /// </summary>
        private BezahlCodeDesign _bezahlCodeDesign;
        /// <summary>
        /// An empty value means no custom text, so the preview and the save fall back to the
        /// design's standard text.
        /// </summary>
        private string _bezahlCodeText = string.Empty;
        /// <summary>
        /// Company master data used by the QR code preview and by the on/off default. It stays null
        /// when the file is missing or cannot be read.
        /// </summary>
        private Stammdaten? _stammdaten;
        /// <summary>
        /// Created on the first read of BezahlCodeKacheln and reused after that, so later changes
        /// only redraw the images.
        /// </summary>
        private List<BezahlCodeKachel>? _kacheln;
        /// <summary>
        /// One tile is created per enum value, in declaration order.
        /// </summary>
        private static readonly BezahlCodeDesign[] Designs = Enum.GetValues<BezahlCodeDesign>();

        /// <summary>
        /// Set from the stored settings together with the master data by LadeBezahlCode, and saved
        /// as BezahlCode.
        /// </summary>
        public bool BezahlCodeAn { get => _bezahlCodeAn; set => Setze(ref _bezahlCodeAn, value); }

        public BezahlCodeDesign BezahlCodeDesign
        {
            get => _bezahlCodeDesign;
            set
            {
                // Setze returns false for an unchanged value, so the tiles and the suggested text
                // are left alone.
                if (!Setze(ref _bezahlCodeDesign, value)) return;
                foreach (var kachel in BezahlCodeKacheln)
                {
                    // After this loop exactly one tile, the one whose design equals the new value,
                    // is marked chosen.
                    kachel.Gewaehlt = kachel.Design == value;
                }
                Melde(nameof(BezahlCodeTextVorschlag));
            }
        }

        public string BezahlCodeText
        {
            get => _bezahlCodeText;
            // Every tile shows the custom text, so a text change redraws all of them, not only the
            // chosen one.
            set { if (Setze(ref _bezahlCodeText, value)) ZeichneKacheln(); }
        }

        /// <summary>
        /// Standard text of the chosen design; BezahlCodeDesign re-raises it on every design
        /// change.
        /// </summary>
        public string BezahlCodeTextVorschlag => BezahlCodeGestaltung.StandardText(BezahlCodeDesign);

        /// <summary>
        /// Clicking a tile calls back into the BezahlCodeDesign setter, which then updates the
        /// Gewaehlt flag of every tile.
        /// </summary>
        public IReadOnlyList<BezahlCodeKachel> BezahlCodeKacheln =>
            _kacheln ??= Designs
                .Select(d => new BezahlCodeKachel(d, KachelBild(d), w => BezahlCodeDesign = w) { Gewaehlt = d == BezahlCodeDesign })
                .ToList();

        private void LadeBezahlCode(DruckerEinstellungen d)
        {
            // The master data must be loaded first, because the on/off default, the stored design
            // and text, and the tile previews all depend on it.
            _stammdaten = LadeStammdaten();
            BezahlCodeAn = BezahlCodeGestaltung.An(d, _stammdaten);
            BezahlCodeDesign = d.BezahlCodeDesign;
            var gestaltung = BezahlCodeGestaltung.Fuer(d, _stammdaten);
            // A stored text that equals the design's standard text is shown as empty, so the field
            // means "no custom text". The field is written directly, and the notification and
            // redraw follow explicitly. That way the tiles are redrawn with the new master data
            // even when the text did not change.
            _bezahlCodeText = gestaltung.Text == BezahlCodeGestaltung.StandardText(gestaltung.Design) ? string.Empty : gestaltung.Text;
            Melde(nameof(BezahlCodeText));
            ZeichneKacheln();
        }

        /// <summary>Eigener Text nur, wenn er vom Standardtext des Designs abweicht, sonst null.</summary>
        private string? BezahlCodeTextFuerSpeichern() =>
            !string.IsNullOrWhiteSpace(BezahlCodeText) && BezahlCodeText.Trim() != BezahlCodeGestaltung.StandardText(BezahlCodeDesign)
                ? BezahlCodeText.Trim()
                : null;

        /// <summary>
        /// Returns null when no company is set, when the master data file does not exist, or when
        /// reading it fails with one of the listed exception types. Any other exception propagates
        /// to the caller.
        /// </summary>
        private Stammdaten? LadeStammdaten()
        {
            if (_firma is null)
            {
                return null;
            }
            try
            {
                // The file name is derived from the company name through the environment.
                var datei = _verwaltung.Umgebung.StammdatenDateiFuer(_firma.Name);
                return File.Exists(datei) ? StammdatenDienst.Lade(datei) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Does nothing before the tiles exist; the first read of BezahlCodeKacheln draws them from
        /// the current state.
        /// </summary>
        private void ZeichneKacheln()
        {
            if (_kacheln is null) return;
            foreach (var kachel in _kacheln)
            {
                kachel.Bild = KachelBild(kachel.Design);
            }
        }

        private DrawingImage KachelBild(BezahlCodeDesign design)
        {
            // With a blank custom text each tile shows its own design's standard text; otherwise
            // all tiles show the same trimmed custom text.
            var text = string.IsNullOrWhiteSpace(BezahlCodeText) ? BezahlCodeGestaltung.StandardText(design) : BezahlCodeText.Trim();
            // 30 mm in Punkt
            return BezahlCodeMaler.Bild(
                new ElreTro.Pdf.BezahlCodeBild(new BezahlCodeGestaltung(design, text), BezahlCodeMaler.Vorschau(_stammdaten)),
                85.03937007874016);
        }

        /// <summary>
        /// Change bar shown above the form; it receives the HatAenderungen state from the setter
        /// below.
        /// </summary>
        public AenderungsLeiste Leiste { get; }
        private bool _hatAenderungen;

        public bool HatAenderungen
        {
            get => _hatAenderungen;
            // Forwarded only on a real change, so the bar is not notified repeatedly with the same
            // value.
            private set { if (Setze(ref _hatAenderungen, value)) Leiste.HatAenderungen = value; }
        }

        /// <summary>
        /// Snapshot taken when the form was last filled or marked, compared by PruefeAenderungen.
        /// </summary>
        private string _gespeichert = string.Empty;

        /// <summary>Formular = Momentaufnahme (JSON) wie in den anderen Seiten.</summary>
        private string Momentaufnahme() =>
            JsonSerializer.Serialize(BaueEinstellungen(netzpfade: false));

        /// <summary>
        /// Makes the current form state the new baseline, so the form counts as unchanged from here
        /// on.
        /// </summary>
        internal void MerkeStand()
        {
            _gespeichert = Momentaufnahme();
            HatAenderungen = false;
        }

        private void PruefeAenderungen()
        {
            // Skipped while Bearbeite fills the fields, since each partly filled state would
            // differ from the old baseline; Bearbeite takes a fresh baseline at its end.
            if (_laedt) return;
            // A hidden form, or a page without a company, never counts as changed.
            HatAenderungen = FormularSichtbar && _firma is not null && Momentaufnahme() != _gespeichert;
        }

        /// <summary>Zurück zum letzten gespeicherten Stand dieses Druckers bzw. neuem Drucker schließen.</summary>
        private void Verwerfen()
        {
            // A new, unsaved printer has nothing to go back to, so the form closes. An existing
            // printer is reloaded from its saved settings, which also resets the baseline.
            if (IstNeu || _original is null)
            {
                FormularSichtbar = false;
                Meldung = string.Empty;
                HatAenderungen = false;
            }
            else
            {
                Bearbeite(_original, istNeu: false);
            }
        }

        public AsyncBefehl TestdruckBefehl { get; }
        private bool _testdruckLaeuft;
        private bool _testdruckAngekommen;
        /// <summary>
        /// Read-only view of the running flag; the flag is a plain field, so the command is
        /// refreshed by hand.
        /// </summary>
        public bool TestdruckLaeuft => _testdruckLaeuft;
        /// <summary>Die Testzeile erschien im Druckpfad – Grundlage für den Satz nach dem Testdruck.</summary>
        public bool TestdruckAngekommen
        {
            get => _testdruckAngekommen;
            private set => Setze(ref _testdruckAngekommen, value);
        }

        /// <summary>Sendet echt (speichert/druckt/prüft/bestätigt) – Kopplung an das Versand-Journal.</summary>
        public Func<string, DruckerEinstellungen, TestdruckErgebnis> TestdruckSenden { get; set; }

        private void ZeigeFehler(string was, Exception ex)
        {
            // Builds the message from the description of the failed action and the exception.
            Meldung = FehlerText.Meldung(was, ex);
            MeldungIstFehler = true;
        }

        private async Task TestdruckAsync()
        {
            // The test print needs a saved printer and a company; otherwise the call does nothing.
            if (_original is null || _firma is null) return;
            // Edits in the form that are not saved yet do not take part in the test print.
            var drucker = _original;   // die unverändert gespeicherten Einstellungen (§6.6)
            var firma = _firma.Name;
            _testdruckLaeuft = true;
            // Disables the test print command while the flag is set, because its predicate reads
            // the flag.
            TestdruckBefehl.MeldeAenderung();
            Meldung = "Testdruck wird gesendet und bestätigt …";
            MeldungIstFehler = false;
            try
            {
                // The send runs on the thread pool, so the window stays responsive while the
                // result is confirmed.
                var ergebnis = await Task.Run(() => TestdruckSenden(firma, drucker));
                _testdruckLaeuft = false;
                Meldung = ergebnis.Meldung;
                // A print that did not arrive is shown as an error, and the same result sets
                // TestdruckAngekommen.
                MeldungIstFehler = !ergebnis.Angekommen;
                TestdruckAngekommen = ergebnis.Angekommen;
            }
            finally
            {
                // Runs on failure too, so the command is enabled again before an exception
                // propagates.
                _testdruckLaeuft = false;
                TestdruckBefehl.MeldeAenderung();
            }
        }

        /// <summary>Kurzbezeichnung des Zielformats für den Hinweistext.</summary>
        public static string FormatText(ZugferdFormat format) => format switch
        {
            ZugferdFormat.XRechnungCii => "XRechnung (CII)",
            ZugferdFormat.XRechnungUbl => "XRechnung (UBL)",
            _ => "ZUGFeRD",
        };

        /// <summary>
        /// Mögliche Ausgabeformen je Zielformat: bei ZUGFeRD ist das PDF der Regelfall, bei
        /// XRechnung gibt es kein PDF (KAPITEL_16 §3.1) – dort reine XML-Dateien.
        /// </summary>
        public static IReadOnlyList<Auswahl<AusgabeForm>> AusgabeformenFuer(ZugferdFormat format) =>
            format == ZugferdFormat.ZugferdEn16931
                ? [new(AusgabeForm.ZugferdPdf, "PDF (E-Rechnung eingebettet)"),
                   new(AusgabeForm.ZugferdPdfMitXml, "PDF, zusätzlich XML-Datei")]
                : [new(AusgabeForm.NurXml, "Nur XML-Datei"),
                   new(AusgabeForm.ZugferdPdf, "XML-Datei, zusätzlich PDF fürs Archiv")];

        /// <summary>
        /// A new list is built on each read from the current Format; the Format setter raises this
        /// property when the format changes.
        /// </summary>
        public IReadOnlyList<Auswahl<AusgabeForm>> Ausgabeformen => AusgabeformenFuer(Format.Wert);

        /// <summary>
        /// Picks the option for a stored output form within the list of the given format.
        /// </summary>
        private static Auswahl<AusgabeForm> PassendeAusgabeform(ZugferdFormat format, AusgabeForm form)
        {
            var optionen = AusgabeformenFuer(format);
            // The XRechnung lists have no ZugferdPdfMitXml entry. It is mapped to ZugferdPdf, and any other
            // value that is missing falls back to the first option.
            if (format != ZugferdFormat.ZugferdEn16931 && form == AusgabeForm.ZugferdPdfMitXml)
            {
                form = AusgabeForm.ZugferdPdf; // ZUGFeRD-Profil kann XRechnung-Format geladen haben
            }
            // Example: XRechnungUbl with ZugferdPdfMitXml becomes ZugferdPdf, shown as "XML-Datei,
            // zusätzlich PDF fürs Archiv". ZugferdEn16931 with NurXml finds no match and falls
            // back to ZugferdPdf.
            return optionen.FirstOrDefault(f => f.Wert == form) ?? optionen[0];
        }

        public AsyncBefehl VorlageBearbeitenBefehl { get; }
        public AsyncBefehl VorlageUebernehmenBefehl { get; }

        /// <summary>Alle bekannten Platzhalter (für den „?"-Bereich im Datei- und Mailbetreff-Feld).</summary>
        public IReadOnlyList<PlatzhalterEintrag> PlatzhalterListe => Platzhalter.Liste;

        public Befehl NeuBefehl { get; }
        public Befehl EntfernenBefehl { get; }
        public Befehl EntfernenAbbrechenBefehl { get; }
        public AsyncBefehl EntfernenBestaetigenBefehl { get; }

        /// <summary>
        /// Shows or hides the confirmation question. EntfernenBefehl sets it, and cancelling,
        /// confirming or loading a printer clears it.
        /// </summary>
        public bool EntfernenFragen
        {
            get => _entfernenFragen;
            set => Setze(ref _entfernenFragen, value);
        }

        /// <summary>
        /// Uses the Name from the form; Bearbeite re-raises this text after it fills the fields.
        /// </summary>
        public string EntfernenFrage =>
            $"Drucker „{Name}“ wirklich entfernen? Der Windows-Drucker wird ebenfalls entfernt " +
            "(Rückfrage nach Administratorrechten). Bereits erstellte Rechnungen und die Ordner bleiben erhalten.";

        public AsyncBefehl SpeichernBefehl { get; }
        public AsyncBefehl WindowsDruckerBefehl { get; }

        public DruckerKarte? Auswahl
        {
            // While a reset is in progress the getter reports null, so the list drops its
            // highlight.
            get => _setztZurueck ? null : _auswahl;
            set
            {
                if (_setztZurueck) { return; }
                // Reselecting the open card does nothing and asks nothing.
                if (value == _auswahl) { return; }
                // When Darf returns false the selection is not applied and the highlight is moved
                // back. The callback looks the card up again by name, because a reload may have
                // replaced the card objects in the meantime.
                if (value is not null
                    && !Leiste.Darf($"Drucker „{value.Name}“ öffnen",
                        () => WaehleNachFrage(Drucker.FirstOrDefault(k => string.Equals(k.Name, value.Name, StringComparison.OrdinalIgnoreCase)))))
                {
                    // Abbrechen: die Hervorhebung im Überblick wieder auf den offenen Eintrag setzen
                    AuswahlZuruecksetzen();
                    return;
                }
                // Only a real change reloads the form from the card's settings.
                if (Setze(ref _auswahl, value) && value is not null)
                {
                    Bearbeite(value.Drucker, istNeu: false);
                }
            }
        }

        /// <summary>Solange gesetzt, liefert <see cref="Auswahl"/> kurz null.</summary>
        private bool _setztZurueck;

        /// <summary>
        /// Meldet die Auswahl kurz als null und dann wieder als den offenen Eintrag, damit die
        /// Liste ihre Hervorhebung zurücksetzt.
        /// </summary>
        private void AuswahlZuruecksetzen()
        {
            // Queued on the UI thread instead of run at once, so it takes effect after the current
            // setter has returned. The two notifications, first null and then the real card, make
            // the list drop and restore its highlight.
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                _setztZurueck = true;
                Melde(nameof(Auswahl));
                _setztZurueck = false;
                Melde(nameof(Auswahl));
            });
        }

        /// <summary>
        /// The Save, Windows, Remove and test print predicates all read this value, so a change
        /// refreshes all four commands.
        /// </summary>
        public bool FormularSichtbar
        {
            get => _formularSichtbar;
            private set
            {
                if (Setze(ref _formularSichtbar, value))
                {
                    SpeichernBefehl.MeldeAenderung();
                    WindowsDruckerBefehl.MeldeAenderung();
                    EntfernenBefehl.MeldeAenderung();
                    TestdruckBefehl?.MeldeAenderung();
                    // WindowsDruckerFehlt is false while the form is hidden, so it is re-raised as
                    // well.
                    Melde(nameof(WindowsDruckerFehlt));
                }
            }
        }

        /// <summary>
        /// Switches the form title and re-evaluates the commands that are only available for saved
        /// printers.
        /// </summary>
        public bool IstNeu
        {
            get => _istNeu;
            private set
            {
                if (Setze(ref _istNeu, value))
                {
                    Melde(nameof(FormularTitel));
                    WindowsDruckerBefehl.MeldeAenderung();
                    EntfernenBefehl.MeldeAenderung();
                    TestdruckBefehl?.MeldeAenderung();
                }
            }
        }

        public string FormularTitel => IstNeu ? "Neuer Drucker" : "Drucker bearbeiten";

        private bool _windowsSchrittLaeuft;

        /// <summary>
        /// While true, the Windows setup command is disabled so that a second request cannot start
        /// during the first.
        /// </summary>
        public bool WindowsSchrittLaeuft
        {
            get => _windowsSchrittLaeuft;
            private set { if (Setze(ref _windowsSchrittLaeuft, value)) WindowsDruckerBefehl.MeldeAenderung(); }
        }

        /// <summary>Kein Windows-Drucker (mehr) zum Drucker im Formular (§8.4).</summary>
        public bool WindowsDruckerFehlt =>
            FormularSichtbar && !IstNeu && _original is not null
            && !(WindowsDruckerVorhanden(_original.Name) ?? false);

        /// <summary>Führt einen Windows-Schritt hinter dem Fenster aus (Rückfragen ohne Einfrieren).</summary>
        private async Task<string?> WindowsSchritt(Func<string?> schritt, string laeuftText)
        {
            // Raising the flag disables the Windows command before the step starts, and the
            // running text is shown as a normal message.
            WindowsSchrittLaeuft = true;
            Meldung = laeuftText;
            MeldungIstFehler = false;
            // Returns the step's result, where null means success. An exception still clears the
            // flag in the finally block.
            try { return await Hintergrund(schritt); }
            finally
            {
                WindowsSchrittLaeuft = false;
                // The step may have created or removed the system printer, so the missing-printer
                // warning is checked again.
                Melde(nameof(WindowsDruckerFehlt));
            }
        }

        public string Meldung
        {
            get => _meldung;
            private set => Setze(ref _meldung, value);
        }

        public bool MeldungIstFehler
        {
            get => _meldungIstFehler;
            private set => Setze(ref _meldungIstFehler, value);
        }

        // --- Formular ---
        private string _name = string.Empty, _port = string.Empty;
        /// <summary>
        /// The defaults of these fields only matter before the first Bearbeite, which overwrites
        /// every one of them.
        /// </summary>
        private bool _aktiv = true;
        private Auswahl<ZugferdFormat> _format;
        private Auswahl<AusgabeForm> _ausgabeform;
        private bool _langtext;
        private string _ausgabeordner = string.Empty;
        private string _archiv = string.Empty, _lastschriftOrdner = string.Empty;
        private bool _jahresordner = true;
        private bool _mailAktiv;
        private string _mailEmpfaenger = string.Empty;
        /// <summary>
        /// The same default pattern is used by Bearbeite and BaueEinstellungen when a stored or
        /// entered pattern is blank.
        /// </summary>
        private string _mailBetreff = "[Belegart] [RG-Nr]";
        private string _dateiMuster = "[Belegart] [RG-Nr]", _mailText = string.Empty;
        private Auswahl<string> _mailWeg;
        private bool _mailHtml, _mailVorlage;
        private string _mailAbsender = string.Empty;
        private bool _mailSignatur = true;

        public string Name { get => _name; set => Setze(ref _name, value); }
        public string Port { get => _port; set => Setze(ref _port, value); }

        public Auswahl<ZugferdFormat> Format
        {
            get => _format;
            set
            {
                // A null value is ignored, and an unchanged value leaves the chosen output form as
                // it is.
                if (value is null || !Setze(ref _format, value)) return;
                Melde(nameof(Ausgabeformen));
                Melde(nameof(IstXRechnung));
                // Each format change resets the output form to the first option of the new list,
                // so no output form from the old format's list stays selected.
                _ausgabeform = Ausgabeformen[0];
                Melde(nameof(Ausgabeform));
            }
        }

        /// <summary>Das gewählte Zielformat ist eine XRechnung (kein ZUGFeRD).</summary>
        public bool IstXRechnung => Format.Wert != ZugferdFormat.ZugferdEn16931;

        public Auswahl<AusgabeForm> Ausgabeform
        {
            get => _ausgabeform;
            // A null value is ignored, so the last valid choice is kept.
            set { if (value is not null) Setze(ref _ausgabeform, value); }
        }

        public bool Langtext { get => _langtext; set => Setze(ref _langtext, value); }
        private bool _briefpapierAktiv;
        /// <summary>
        /// Saved letterhead pages are only written while this is true; BaueEinstellungen stores
        /// null otherwise.
        /// </summary>
        public bool BriefpapierAktiv
        {
            get => _briefpapierAktiv;
            set => Setze(ref _briefpapierAktiv, value);
        }

        public bool Aktiv { get => _aktiv; set => Setze(ref _aktiv, value); }

        public string Ausgabeordner
        {
            get => _ausgabeordner;
            // The hint and the warning are computed from the path, so both are re-raised with it.
            set { if (Setze(ref _ausgabeordner, value)) { Melde(nameof(AusgabeHinweis)); Melde(nameof(AusgabeWarnung)); } }
        }
        public string Archiv
        {
            get => _archiv;
            set { if (Setze(ref _archiv, value)) { Melde(nameof(ArchivHinweis)); Melde(nameof(ArchivWarnung)); } }
        }
        public string LastschriftOrdner
        {
            get => _lastschriftOrdner;
            set { if (Setze(ref _lastschriftOrdner, value)) { Melde(nameof(LastschriftHinweis)); Melde(nameof(LastschriftWarnung)); } }
        }

        /// <summary>
        /// Hint and warning come from the same call; each property keeps only its own part of the
        /// result.
        /// </summary>
        public string AusgabeHinweis => OrdnerHinweis(Ausgabeordner, ZielArt.Ausgabe, out _);
        public bool AusgabeWarnung => OrdnerWarnung(Ausgabeordner, ZielArt.Ausgabe);
        public string ArchivHinweis => OrdnerHinweis(Archiv, ZielArt.Archiv, out _);
        public bool ArchivWarnung => OrdnerWarnung(Archiv, ZielArt.Archiv);
        public string LastschriftHinweis => OrdnerHinweis(LastschriftOrdner, ZielArt.Lastschrift, out _);
        public bool LastschriftWarnung => OrdnerWarnung(LastschriftOrdner, ZielArt.Lastschrift);

        /// <summary>
        /// The result depends on where the path lies and on whether a data folder has been chosen
        /// in the environment.
        /// </summary>
        private string OrdnerHinweis(string? pfad, ZielArt art, out bool warnung) =>
            DienstOrdnerSicht.Hinweis(DienstOrdnerSicht.Lage(pfad), art,
                _verwaltung.Umgebung.GewaehlterDatenordner() is not null, out warnung);

        private bool OrdnerWarnung(string? pfad, ZielArt art)
        {
            // Runs the hint logic only to read its warning flag; the text itself is discarded.
            OrdnerHinweis(pfad, art, out var warnung);
            return warnung;
        }
        public bool Jahresordner { get => _jahresordner; set => Setze(ref _jahresordner, value); }

        public bool MailAktiv
        {
            get => _mailAktiv;
            set => Setze(ref _mailAktiv, value);
        }
        public string MailEmpfaenger { get => _mailEmpfaenger; set => Setze(ref _mailEmpfaenger, value); }
        /// <summary>Betreffmuster der Mail mit Platzhaltern.</summary>
        public string MailBetreff
        {
            get => _mailBetreff;
            // Keeps the subject preview up to date on every edit.
            set { if (Setze(ref _mailBetreff, value)) Melde(nameof(BetreffVorschau)); }
        }
        /// <summary>Dateimuster mit Platzhaltern – ohne Rechnungsnummer wird sie hinten angehängt.</summary>
        public string DateiMuster
        {
            get => _dateiMuster;
            set
            {
                if (Setze(ref _dateiMuster, value))
                {
                    Melde(nameof(DateiVorschau));
                    Melde(nameof(DateiHinweis));
                }
            }
        }
        /// <summary>Live-Beispiele mit Beispielrechnung und Nummernwechsel.</summary>
        public string DateiVorschau
        {
            get
            {
                // The same sample document is rendered twice, first with its own number and then
                // with the number replaced, so the preview shows which part of the name changes
                // with the number.
                var beleg = Platzhalter.BeispielBeleg();
                var unter = DateinamenFabrik.ErzeugeDateiBasis(DateiMuster, beleg, _firma?.Name);
                beleg.Nummer = "2026/0815";
                var anders = DateinamenFabrik.ErzeugeDateiBasis(DateiMuster, beleg, _firma?.Name);
                return $"Beispiel: {unter}  ·  bei Nummer „{"2026/0815"}“: {anders}";
            }
        }
        /// <summary>Hinweis unter dem Dateimuster – ob die Nummer fehlt und angehängt wird.</summary>
        public string DateiHinweis => !Platzhalter.EnthaeltNummer(DateiMuster) && !string.IsNullOrWhiteSpace(DateiMuster)
            ? "Die Rechnungsnummer fehlt im Muster und wird hinten automatisch angehängt. "
              + "Zeichen wie / \\ : * ? \" < > | ersetzt das Programm durch „_“."
            : "Die Rechnungsnummer ist Pflicht. Zeichen wie / \\ : * ? \" < > | ersetzt das Programm durch „_“.";
        /// <summary>Live-Vorschau des Betreffs mit dem Beispielbeleg der Seite Platzhalter.</summary>
        public string BetreffVorschau =>
            $"Beispiel: {MailTexte.ErzeugeBetreff(MailBetreff, Platzhalter.BeispielBeleg(), _firma?.Name ?? "Musterfirma", _beispielAnhang)}";
        /// <summary>
        /// A single attachment name for the subject preview, in case the pattern refers to
        /// attachments.
        /// </summary>
        private static readonly string[] _beispielAnhang = ["Beispiel.pdf"];
        public Auswahl<string> MailWeg
        {
            get => _mailWeg;
            set
            {
                // A null value is ignored; a real change refreshes the three Outlook-dependent
                // visibility flags.
                if (value is not null && Setze(ref _mailWeg, value))
                {
                    Melde(nameof(MailOutlook));
                    Melde(nameof(MailOhneVorlage));
                    Melde(nameof(MailOutlookOhneVorlage));
                }
            }
        }
        /// <summary>Eigene Vorlagen (Outlook-Vorlage-Modus) gibt es nur mit Outlook (KAPITEL_24 §2).</summary>
        public bool MailOutlook => MailWeg.Wert == "Outlook";
        public string MailText { get => _mailText; set => Setze(ref _mailText, value); }
        public bool MailHtml { get => _mailHtml; set => Setze(ref _mailHtml, value); }
        public string MailAbsender { get => _mailAbsender; set => Setze(ref _mailAbsender, value); }
        public bool MailSignatur { get => _mailSignatur; set => Setze(ref _mailSignatur, value); }
        /// <summary>
        /// Replaced in the constructor by the instance that is wired to the import and check
        /// callbacks.
        /// </summary>
        private BriefpapierViewModel _briefpapier = new BriefpapierViewModel(null, null, null);
        public BriefpapierViewModel Briefpapier
        {
            get => _briefpapier;
            private set => Setze(ref _briefpapier, value);
        }
        public bool MailVorlage
        {
            get => _mailVorlage;
            set
            {
                // The template flag changes which mail fields are visible and what the template
                // status says.
                if (Setze(ref _mailVorlage, value))
                {
                    Melde(nameof(MailOhneVorlage));
                    Melde(nameof(MailOutlookOhneVorlage));
                    Melde(nameof(VorlageStand));
                }
            }
        }
        /// <summary>Was zur Vorlagendatei dieses Druckers gesagt wird (leer = noch keine).</summary>
        public string VorlageStand
        {
            get
            {
                // Without a company or a printer name there is no template path yet.
                if (_firma is null || string.IsNullOrWhiteSpace(Name)) { return "Noch keine Vorlage – „In Outlook bearbeiten“ legt sie an."; }
                // The path is built from the company and the trimmed form name, so renaming the
                // printer in the form points it at a different file.
                var datei = VorlagePfad();
                if (!File.Exists(datei))
                {
                    return "Noch keine Vorlage – „In Outlook bearbeiten“ legt sie aus Mailtext und Signatur an.";
                }
                // The file is checked on every read; VorlageStand is re-raised after loading,
                // after editing and after taking over the template.
                return $"Vorlage gespeichert (zuletzt geändert {File.GetLastWriteTime(datei):dd.MM.yyyy HH:mm}).";
            }
        }

        /// <summary>
        /// Plain mail fields are shown unless Outlook with its own template is chosen.
        /// </summary>
        public bool MailOhneVorlage => !MailOutlook || !MailVorlage;
        public bool MailOutlookOhneVorlage => MailOutlook && !MailVorlage;

        // --- Firma / Auswahl / Neu ---

        public void FirmaGewechselt(ProfilDatei firma)
        {
            // Hides the form first, so no printer from the previous company stays open.
            _firma = firma;
            FormularSichtbar = false;
            Meldung = string.Empty;
            // Reloads the list without a selection, so the user picks a printer afresh.
            Lade();
            // The New command's predicate depends on _firma, so it is re-evaluated here.
            NeuBefehl.MeldeAenderung();
        }

        private void Lade(string? auswaehlen = null)
        {
            // Cleared even when no company is set, so the overview never shows another company's
            // printers.
            Drucker.Clear();
            if (_firma is null)
            {
                return;
            }
            // The profile is found by company name, ignoring case; if none matches, the list stays
            // empty.
            var drucker = _verwaltung.LadeProfile().FirstOrDefault(p => string.Equals(p.Name, _firma.Name, StringComparison.OrdinalIgnoreCase))?.Drucker
                          ?? [];
            foreach (var eintrag in drucker)
            {
                Drucker.Add(new DruckerKarte(eintrag));
            }
            if (auswaehlen is not null)
            {
                // Written to the field to bypass the Auswahl setter, which would ask the change
                // bar and skip an unchanged value. Bearbeite is called explicitly instead.
                _auswahl = Drucker.FirstOrDefault(k => string.Equals(k.Name, auswaehlen, StringComparison.OrdinalIgnoreCase));
                Melde(nameof(Auswahl));
                if (_auswahl is not null)
                {
                    Bearbeite(_auswahl.Drucker, istNeu: false);
                }
            }
        }

        /// <summary>
        /// Continuation for the change bar: selects the card after the user confirmed leaving the
        /// open printer.
        /// </summary>
        private void WaehleNachFrage(DruckerKarte? eintrag) => Auswahl = eintrag;

        private void Neu()
        {
            // Darf gets this method as its continuation, so a confirmed question calls Neu again.
            if (_firma is null || !Leiste.Darf("einen neuen Drucker anlegen", Neu)) { return; }
            // Clears the highlight without the guarded setter, since the change bar was already
            // asked.
            _auswahl = null;
            Melde(nameof(Auswahl));
            // A new printer starts with a free port from the facade and the suggested output
            // folder of the company. All other values come from the settings defaults.
            var neu = new DruckerEinstellungen
            {
                Port = _verwaltung.FreierPort(),
                Ausgabeordner = new ZielOrdner { Pfad = _verwaltung.Umgebung.AusgabeVorschlagFuer(_firma.Name) },
            };
            // The fresh object becomes _original; IstNeu tells Verwerfen and the commands that it
            // is not saved yet.
            Bearbeite(neu, istNeu: true);
        }

        // --- Formular füllen / bauen ---

        private bool _laedt;

        private void Bearbeite(DruckerEinstellungen d, bool istNeu)
        {
            // Suppresses the change check while the fields are filled one by one.
            _laedt = true;
            _original = d;
            // Set before the fields, so the title and command states are already right when the
            // form becomes visible.
            IstNeu = istNeu;
            Melde(nameof(WindowsDruckerFehlt));
            Name = d.Name;
            Port = d.Port.ToString(CultureInfo.InvariantCulture);
            // A stored format with no entry in Formate falls back to ZUGFeRD.
            Format = Formate.FirstOrDefault(f => f.Wert == d.Zielformat) ?? Formate[0];
            // Must come after Format, because the Format setter resets the output form to the
            // first option.
            Ausgabeform = PassendeAusgabeform(Format.Wert, d.Ausgabeform);
            Langtext = d.Langtext;
            Aktiv = d.Aktiv;
            Ausgabeordner = d.Ausgabeordner?.Pfad ?? string.Empty;
            Archiv = d.Archiv?.Pfad ?? string.Empty;
            LastschriftOrdner = d.LastschriftOrdner;
            Jahresordner = d.UnterordnerJeJahr;
            MailAktiv = d.Mail?.Aktiv ?? false;
            MailEmpfaenger = d.Mail?.Empfaenger ?? string.Empty;
            // Blank patterns get the default; stored patterns are converted to the current
            // placeholder notation before being shown.
            DateiMuster = string.IsNullOrWhiteSpace(d.DateiMuster) ? "[Belegart] [RG-Nr]" : Platzhalter.NeueSchreibweise(d.DateiMuster);
            MailBetreff = string.IsNullOrWhiteSpace(d.Mail?.BetreffMuster) ? "[Belegart] [RG-Nr]" : Platzhalter.NeueSchreibweise(d.Mail.BetreffMuster);
            MailWeg = MailWege.FirstOrDefault(w => string.Equals(w.Wert, d.Mail?.Schnittstelle, StringComparison.OrdinalIgnoreCase)) ?? MailWege[0];
            MailText = Platzhalter.NeueSchreibweise(d.Mail?.Text);
            MailHtml = d.Mail?.Html ?? false;
            MailAbsender = d.Mail?.Absender ?? string.Empty;
            MailSignatur = d.Mail?.OutlookSignatur ?? true;
            MailVorlage = d.Mail?.OutlookVorlage ?? false;
            // Loads the stored letterhead pages into the sub view model, with the check used for
            // each page.
            Briefpapier.Lade(d.Briefpapier, PruefeBriefpapier);
            // A null letterhead compares null > 0, which is false, so letterhead is active only
            // with at least one page.
            BriefpapierAktiv = d.Briefpapier?.Seiten.Count > 0;
            LadeBezahlCode(d);
            Melde(nameof(VorlageStand));
            Meldung = string.Empty;
            EntfernenFragen = false;
            Melde(nameof(EntfernenFrage));
            // The form becomes visible only after all fields hold the loaded values.
            FormularSichtbar = true;
            _laedt = false;
            // The baseline is taken after all conversions, so converted patterns or defaults do
            // not count as changes.
            _gespeichert = Momentaufnahme();
            HatAenderungen = false;
        }

        /// <summary>
        /// Formular → Einstellungen.
        /// <paramref name="netzpfade"/> false nur für die Momentaufnahme zum Vergleich –
        /// Speichern löst die Pfade in Netzpfade auf.
        /// </summary>
        internal DruckerEinstellungen BaueEinstellungen(bool netzpfade = true)
        {
            // Only Prueffenster is taken from the base; every other value comes from the form.
            var basis = _original ?? new DruckerEinstellungen();
            // Port text that does not parse becomes 0, for example "abc" gives 0 and " 9100 "
            // gives 9100 after trimming.
            var d = new DruckerEinstellungen
            {
                Name = Name.Trim(),
                Port = int.TryParse(Port.Trim(), out var port) ? port : 0,
                Aktiv = Aktiv,
                Zielformat = Format.Wert,
                Ausgabeform = Ausgabeform.Wert,
                Prueffenster = basis.Prueffenster,
                Langtext = Langtext,
                UnterordnerJeJahr = Jahresordner,
                DateiMuster = string.IsNullOrWhiteSpace(DateiMuster) ? "[Belegart] [RG-Nr]" : DateiMuster.Trim(),
                LastschriftOrdner = netzpfade ? NetzPfad.Aufloesen(LastschriftOrdner) : (LastschriftOrdner ?? string.Empty).Trim(),
                Ausgabeordner = string.IsNullOrWhiteSpace(Ausgabeordner) ? null : new ZielOrdner { Pfad = netzpfade ? NetzPfad.Aufloesen(Ausgabeordner) : Ausgabeordner.Trim() },
                Archiv = string.IsNullOrWhiteSpace(Archiv) ? null : new ZielOrdner { Pfad = netzpfade ? NetzPfad.Aufloesen(Archiv) : Archiv.Trim() },
                Briefpapier = BriefpapierAktiv ? Briefpapier.Baue() : null,
                BezahlCode = BezahlCodeAn,
                BezahlCodeDesign = BezahlCodeDesign,
                BezahlCodeText = BezahlCodeTextFuerSpeichern(),
                Mail = MailAktiv
                    ? new MailEinstellungen
                    {
                        Aktiv = true,
                        Empfaenger = MailEmpfaenger.Trim(),
                        BetreffMuster = string.IsNullOrWhiteSpace(MailBetreff) ? "[Belegart] [RG-Nr]" : MailBetreff.Trim(),
                        Schnittstelle = MailWeg.Wert,
                        Text = MailText.TrimEnd(),
                        Html = MailHtml,
                        Absender = MailAbsender.Trim(),
                        OutlookSignatur = MailSignatur,
                        OutlookVorlage = MailVorlage,
                    }
                    : null,
            };
            // With mail off, Mail is null, so mail fields typed while mail is off are neither
            // saved nor counted as changes.
            return d;
        }

        // --- Speichern über die Fassade ---

        private async Task EntfernenAsync()
        {
            // The question closes before anything else happens, including the early returns.
            EntfernenFragen = false;
            // Only a saved printer of a loaded company can be removed.
            if (_firma is null || _original is null || IstNeu)
            {
                return;
            }
            var meldungen = new List<string>();
            // If the facade refuses, its messages are shown and the Windows printer is left
            // untouched.
            if (!_verwaltung.DruckerEntfernen(_original.Name, meldungen))
            {
                ZeigeMeldung(string.Join(Environment.NewLine, meldungen), fehler: true);
                return;
            }
            // Kept for the Windows step and the messages, because _original is cleared next.
            var entfernt = _original;
            _original = null;
            _auswahl = null;
            Melde(nameof(Auswahl));
            FormularSichtbar = false;
            // Reloads the overview without a selection, so the form stays closed.
            Lade();
            // The Windows printer is removed only after the profile entry is gone; its message is
            // appended to the confirmation.
            var windowsMeldung = await WindowsSchritt(() => _windowsDruckerEntfernen(entfernt!),
                $"Drucker „{entfernt.Name}“ entfernt. Windows-Drucker wird entfernt – bitte die Windows-Rückfrage bestätigen …");
            ZeigeMeldung(windowsMeldung is null ? $"Drucker „{entfernt.Name}“ entfernt." : $"Drucker „{entfernt.Name}“ entfernt. {windowsMeldung}",
                windowsMeldung is not null);
        }

        private async Task WindowsDruckerEinrichtenAsync()
        {
            // Works only from saved settings, never from unsaved form values.
            if (_original is null)
            {
                return;
            }
            var drucker = _original;
            string? meldung = await WindowsSchritt(() => _windowsDruckerAnlegen(drucker),
                "Windows-Drucker wird eingerichtet – bitte die Windows-Rückfrage bestätigen …");
            // A null result from the step counts as success.
            Meldung = meldung ?? "Windows-Drucker eingerichtet.";
            MeldungIstFehler = meldung is not null;
        }

        /// <summary>Vorlagendatei dieses Druckers in der Firma.</summary>
        private string VorlagePfad() => _verwaltung.Umgebung.MailVorlageVon(_firma!.Name, Name.Trim());

        /// <summary>Öffnet die Vorlage dieses Druckers in Outlook (neu aus Mailtext und Signatur, falls noch keine da ist).</summary>
        internal async Task VorlageBearbeitenAsync()
        {
            // Without a company there is no template path.
            if (_firma is null) { return; }
            if (string.IsNullOrWhiteSpace(Name))
            {
                ZeigeMeldung("Bitte zuerst einen Namen für den Drucker eingeben.", fehler: true);
                return;
            }
            // Vorlagen is only set on Windows, so other systems get a message instead.
            if (Vorlagen is null)
            {
                ZeigeMeldung("Outlook-Vorlagen gibt es nur unter Windows mit Outlook (klassisch).", fehler: true);
                return;
            }
            var datei = VorlagePfad();
            // Checked before opening, since opening may create the file.
            var neu = !File.Exists(datei);
            // Plain mail text is converted to HTML for the draft, and HTML text is passed as it
            // is. Subject pattern, sender and signature choice come from the form.
            var entwurf = new ElreTro.Pipeline.MailEntwurf(
                MailBetreff, string.Empty, [], MailHtml ? MailText : MailTexte.TextAlsHtml(MailText),
                true, MailAbsender, MailSignatur);
            ZeigeMeldung("Outlook wird geöffnet …", fehler: false);
            try
            {
                await Vorlagen.OeffneAsync(datei, entwurf);
                ZeigeMeldung((neu ? "Neue Vorlage" : "Vorlage") + " ist in Outlook geöffnet. Dort gestalten "
                             + "(Text, Logo, Platzhalter wie [RG-Nr]), dann hier „Aus Outlook übernehmen“ klicken.", fehler: false);
            }
            catch (Exception ex)
            {
                ZeigeMeldung("Outlook ließ sich nicht öffnen: " + ex.Message, fehler: true);
            }
        }

        /// <summary>In Outlook geöffnete Vorlage zurückholen und den Drucker damit speichern.</summary>
        internal async Task VorlageUebernehmenAsync()
        {
            // No template service outside Windows.
            if (Vorlagen is null)
            {
                ZeigeMeldung("Outlook-Vorlagen gibt es nur unter Windows mit Outlook (klassisch).", fehler: true);
                return;
            }
            try
            {
                // Null means no template is open in Outlook.
                var datei = await Vorlagen.UebernehmeAsync();
                if (datei is null)
                {
                    ZeigeMeldung("In Outlook ist keine Vorlage zum Bearbeiten geöffnet – zuerst „In Outlook bearbeiten“ klicken.", fehler: true);
                    return;
                }
                // The path comparison ignores case. A template that belongs to another printer is
                // not saved into this one.
                if (_firma is not null && !string.Equals(datei, VorlagePfad(), StringComparison.OrdinalIgnoreCase))
                {
                    ZeigeMeldung("Die offene Vorlage gehört zu einem anderen Drucker und wurde dort gespeichert " +
                                 $"({Path.GetFileNameWithoutExtension(datei)}).", fehler: false);
                    return;
                }
                // The flag is set before saving, so the saved mail settings say that a template is
                // used.
                MailVorlage = true;
                // The save is awaited, so the MeldungIstFehler check below sees its failure
                // message, and an exception from it reaches the catch below.
                await SpeichernAsync();
                Melde(nameof(VorlageStand));
                // The success text is only shown if the save left no error message.
                if (!MeldungIstFehler) { ZeigeMeldung("Vorlage übernommen und gespeichert.", fehler: false); }
            }
            catch (Exception ex)
            {
                ZeigeMeldung("Vorlage konnte nicht gespeichert werden: " + ex.Message, fehler: true);
            }
        }

        private Task VorlageBearbeiten() => VorlageBearbeitenAsync();

        private Task VorlageUebernehmen() => VorlageUebernehmenAsync();

        private string? ImportiereBriefpapier(string quellPfad, string zielName)
        {
            // The target folder is derived from the company and printer name, so both are
            // required.
            if (_firma is null || string.IsNullOrWhiteSpace(Name))
            {
                return "Bitte zuerst einen Namen für den Drucker eingeben.";
            }
            if (!File.Exists(quellPfad))
            {
                return "Datei nicht gefunden: " + quellPfad;
            }
            try
            {
                var ordner = _verwaltung.Umgebung.BriefpapierOrdnerVon(_firma.Name, Name.Trim());
                Directory.CreateDirectory(ordner);
                // The file name is cleaned by OrdnerKonventionen.Bereinige before use.
                var basis = OrdnerKonventionen.Bereinige(zielName);
                var ziel = Path.Combine(ordner, basis);
                var zaehler = 1;
                // Finds a free name, for example "Kopf.pdf", then "Kopf-1.pdf", then "Kopf-2.pdf".
                // The loop also stops when the target is the source file itself.
                while (File.Exists(ziel) && !string.Equals(ziel, quellPfad, StringComparison.OrdinalIgnoreCase))
                {
                    ziel = Path.Combine(ordner,
                        $"{Path.GetFileNameWithoutExtension(basis)}-{zaehler}{Path.GetExtension(basis)}");
                    zaehler++;
                }
                // Never overwrites an existing file; a copy error becomes the message below.
                File.Copy(quellPfad, ziel, overwrite: false);
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "Briefpapier konnte nicht kopiert werden: " + ex.Message;
            }
        }

        private string? PruefeBriefpapier(string dateiName, string beschriftung)
        {
            // Without a company or a name nothing is checked, and the page counts as fine.
            if (_firma is null || string.IsNullOrWhiteSpace(Name))
            {
                return null;
            }
            // Builds a one-page letterhead setting only for the check.
            var vorschlag = new BriefpapierEinstellungen
            {
                Seiten = { new BriefpapierSeiteEinstellungen { Datei = dateiName, Name = beschriftung } },
            };
            var pruefung = ElreTro.Pdf.BriefpapierMerger.PruefeDateien(
                _verwaltung.Umgebung, _firma.Name, Name.Trim(), vorschlag);
            // Only the first finding is reported; none means the file passed.
            return pruefung is { Count: > 0 } ? pruefung[0].Meldung : null;
        }

        /// <summary>
        /// Sets the text and the error flag together, so they always describe the same message.
        /// </summary>
        private void ZeigeMeldung(string text, bool fehler)
        {
            Meldung = text;
            MeldungIstFehler = fehler;
        }

        private async Task SpeichernAsync()
        {
            if (_firma is null)
            {
                return;
            }
            // Here network paths are resolved, unlike for the snapshot.
            var d = BaueEinstellungen();
            var meldungen = new List<string>();
            if (string.IsNullOrWhiteSpace(d.Name))
            {
                meldungen.Add("Bitte einen Namen für den Drucker eingeben.");
            }

            // With an empty name the facade is not called at all; otherwise new printers are
            // created and existing ones changed.
            var gespeichert = meldungen.Count == 0
                && (IstNeu ? _verwaltung.DruckerAnlegen(_firma.Name, d, meldungen)
                    : _verwaltung.DruckerAendern(_firma.Name, d, meldungen));
            if (!gespeichert)
            {
                Meldung = string.Join(Environment.NewLine, meldungen);
                MeldungIstFehler = true;
                return;
            }

            // Captured before the reload, because Lade reopens the printer through Bearbeite,
            // which sets IstNeu to false.
            var wareNeu = IstNeu;
            // Reloads the overview and reopens the saved printer by name, which also takes a new
            // baseline.
            Lade(d.Name);
            // neuer Drucker → Windows-Drucker einrichten (Rückfrage)
            var windowsMeldung = wareNeu && WindowsDruckerBeimAnlegen
                ? await WindowsSchritt(() => _windowsDruckerAnlegen(d),
                    "Gespeichert. Windows-Drucker wird eingerichtet – bitte die Windows-Rückfrage bestätigen …")
                : null;
            Meldung = windowsMeldung is null ? "Gespeichert." : "Gespeichert. " + windowsMeldung;
            // A message from the Windows step marks the result as an error even though the save
            // succeeded.
            MeldungIstFehler = windowsMeldung is not null;
        }
    }
}
