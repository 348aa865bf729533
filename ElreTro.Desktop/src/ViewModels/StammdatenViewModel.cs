/*
 * Holds the master data of one selected company as bindable properties, loads them from that
 * company's master-data file in FirmaGewechselt and writes them back in Speichern. Every tracked
 * setter goes through Aendere, which compares a joined snapshot of all fields with the snapshot
 * taken after the last load or save and passes the result to HatAenderungen and from there to the
 * bottom bar Leiste. Derived texts such as hints, labels and the payment-purpose example are
 * computed properties that the setters they depend on re-announce through Melde. FirmaGewechselt
 * sets _firma and _laedt before assigning the fields and takes the snapshot only afterwards, so
 * loading itself never counts as an edit. Whether XRechnung contact details are mandatory follows
 * from the company's printers and adds a second validation step on save.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;
using Pdfausgabe = ElreTro.Pdf;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Die Stammdatenseite einer ausgewählten Firma, mit einer Leiste unten, die anzeigt,
/// sobald etwas geändert ist, bis zur Sicherung.
/// </summary>
public sealed class StammdatenViewModel : PruefendesViewModel, IFirmenSeite
{
    private readonly StammdatenDienst _dienst = new();
    private ProfilDatei? _firma;
    private string _meldung = string.Empty;
    private bool _meldungIstFehler;
    /// <summary>
    /// Null until FirmaGewechselt picks an entry; readers that must work before that go through
    /// AktuelleRechtsform.
    /// </summary>
    private Auswahl<RechtsformEintrag>? _rechtsform;
    private bool _pflichtXRechnung;
    private bool _faelligkeitAbfragen;
    private bool _leistungsdatumAbfragen;
    private bool _bezahlCode;
    private bool _probeCodeSichtbar;
    private Befehl? _probeCodeBefehl;
    private bool _kleinunternehmer;
    /// <summary>
    /// Mirrors whether the current snapshot differs from _gespeichert; only the HatAenderungen
    /// setter writes it, and it forwards changes to Leiste.
    /// </summary>
    private bool _hatAenderungen;
    /// <summary>
    /// True only while FirmaGewechselt assigns the loaded values, so Aendere skips the comparison
    /// for each of those assignments.
    /// </summary>
    private bool _laedt;
    private string _name = string.Empty;
    private string _strasse = string.Empty;
    private string _plz = string.Empty;
    private string _ort = string.Empty;
    private string _land = "DE";
    private string _uStIdNr = string.Empty;
    private string _steuernummer = string.Empty;
    private string _registernummer = string.Empty;
    private string _iban = string.Empty;
    private string _bic = string.Empty;
    private string _bankName = string.Empty;
    private string _glaeubigerId = string.Empty;
    private bool _nullZaehlerAlsPosition = true;
    private bool _nullpositionen = true;
    private string _kontoinhaber = string.Empty;
    /// <summary>
    /// Default purpose text; FirmaGewechselt and Speichern also fall back to it whenever the stored
    /// or entered text is blank.
    /// </summary>
    private string _bezahlCodeZweck = "Rechnung [RG-Nr], Kd-Nr. [Kundennummer]";
    private bool _bezahlCodeSkontoHinweis = true;
    private string _probeCodePfad = string.Empty;
    private string _probeCodeText = string.Empty;
    private string _ansprechpartner = string.Empty;
    private string _abteilung = string.Empty;
    private string _email = string.Empty;
    private string _telefon = string.Empty;
    /// <summary>
    /// Snapshot from Momentaufnahme after the last load or successful save; Aendere compares
    /// against it.
    /// </summary>
    private string _gespeichert = string.Empty;

    /// <summary>Die Arbeitsumgebung, aus der die Stammdatendatei der gewählten Firma gelesen wird.</summary>
    public Arbeitsumgebung Umgebung => _umgebung;
    private readonly Arbeitsumgebung _umgebung;

    /// <summary>
    /// One selectable entry per Rechtsformen.Liste item, built once per instance; FirmaGewechselt
    /// looks the stored legal form up here with First, which throws if no entry matches.
    /// </summary>
    public IReadOnlyList<Auswahl<RechtsformEintrag>> RechtsformListe { get; } =
        Rechtsformen.Liste.Select(r => new Auswahl<RechtsformEintrag>(r, r.Anzeige)).ToList();

    public StammdatenViewModel(Arbeitsumgebung umgebung)
    {
        _umgebung = umgebung;
        // The command can run only while a company is chosen; FirmaGewechselt calls MeldeAenderung
        // so this is re-evaluated after a switch.
        SpeichernBefehl = new Befehl(Speichern, () => _firma != null);
        // Save in the bar runs the synchronous Speichern and returns a finished task; discard
        // reloads the current company through FirmaGewechselt, replacing every edit with the file
        // contents.
        Leiste = new AenderungsLeiste(
            () =>
            {
                Speichern();
                return Task.CompletedTask;
            },
            () => FirmaGewechselt(_firma));
    }

    /// <summary>
    /// Die Fußleiste der Firmenansicht mit Speichern und Verwerfen; sie zeigt an, ob Änderungen offen sind.
    /// </summary>
    public AenderungsLeiste Leiste { get; }

    /// <summary>Eine Firma ist gewählt.</summary>
    public bool HatFirma => _firma != null;

    public void SchlageNamenVor(string name)
    {
        // Fills the name only for a chosen company whose name is still blank, and does so through
        // the setter, so it counts as an unsaved change.
        if (_firma != null && string.IsNullOrWhiteSpace(Name))
        {
            Name = name;
        }
    }

    public Befehl SpeichernBefehl { get; }

    // Absender

    public string Name
    {
        get => _name;
        set
        {
            Aendere(ref _name, value);
            // The name hint, the account-holder suggestion and the visibility of the zero-counter
            // checkbox all read Name, so they are re-announced here.
            MeldeNameHinweis();
            Melde(nameof(KontoinhaberVorschlag));
            Melde(nameof(ZaehlerHakenSichtbar));
        }
    }

    /// <summary>
    /// Hinweis zum Namen, passend zur gewählten Rechtsform. Die Sachebene entscheidet die Regel.
    /// </summary>
    public string NameHinweis => Rechtsformen.KurznameHinweis(Name, AktuelleRechtsform.Schluessel);

    public bool HatNameHinweis => NameHinweis.Length > 0;

    private void MeldeNameHinweis()
    {
        Melde(nameof(NameHinweis));
        Melde(nameof(HatNameHinweis));
    }

    public string Strasse
    {
        get => _strasse;
        set => Aendere(ref _strasse, value);
    }

    public string Plz
    {
        get => _plz;
        set => Aendere(ref _plz, value);
    }

    public string Ort
    {
        get => _ort;
        set => Aendere(ref _ort, value);
    }

    public string Land
    {
        get => _land;
        set
        {
            Aendere(ref _land, value);
            // The check runs after the value is stored, so an invalid entry stays in the field and
            // is only flagged.
            PruefeFormat("KundenLand", value, nameof(Land));
        }
    }

    public string UStIdNr
    {
        get => _uStIdNr;
        set
        {
            Aendere(ref _uStIdNr, value);
            PruefeFormat("UStIdNr", value, nameof(UStIdNr));
            // SteuerKennungFehlt reads both UStIdNr and Steuernummer, so both setters announce it.
            Melde(nameof(SteuerKennungFehlt));
        }
    }

    public string Steuernummer
    {
        get => _steuernummer;
        set
        {
            Aendere(ref _steuernummer, value);
            Melde(nameof(SteuerKennungFehlt));
        }
    }

    /// <summary>
    /// Weder USt-IdNr. noch Steuernummer ist eingetragen.
    /// </summary>
    public bool SteuerKennungFehlt => string.IsNullOrWhiteSpace(UStIdNr) && string.IsNullOrWhiteSpace(Steuernummer);

    public string Registernummer
    {
        get => _registernummer;
        set
        {
            Aendere(ref _registernummer, value);
            MeldeRegisterHinweis();
        }
    }

    public string RegisterErklaerung => "mit Registergericht, z. B. " + RegisterBeispiel;

    /// <summary>
    /// Hinweis, wenn zur Registernummer das dazugehörige Gericht fehlt – häufiger Eingabefehler
    /// ("HRB 12345" statt "Amtsgericht Musterstadt HRB 12345"). Leer, wenn das Feld leer ist
    /// oder ein Gericht genannt ist.
    /// </summary>
    public string RegisterGerichtHinweis => RegisterOhneGericht(Registernummer)
        ? "Es fehlt das Registergericht (z. B. „Amtsgericht Musterstadt“) – Registernummer und Gericht gehören zusammen."
        : string.Empty;

    /// <summary>
    /// RegisterOhneGericht is true for a non-blank entry without Amtsgericht, Registergericht or a
    /// standalone AG, ignoring case: "HRB 12345" gives a hint, "AG Musterstadt HRB 12345" does not,
    /// and a blank field never does.
    /// </summary>
    public bool HatRegisterGerichtHinweis => RegisterGerichtHinweis.Length > 0;

    /// <summary>
    /// Die Eingabe ist nicht leer und nennt kein Gericht (Amtsgericht, Registergericht oder AG) –
    /// der übliche Fehler; das Gericht gehört davor.
    /// </summary>
    internal static bool RegisterOhneGericht(string eingabe) =>
        !string.IsNullOrWhiteSpace(eingabe)
        && !System.Text.RegularExpressions.Regex.IsMatch(
            eingabe, @"Amtsgericht|Registergericht|\bAG\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private void MeldeRegisterHinweis()
    {
        Melde(nameof(RegisterGerichtHinweis));
        Melde(nameof(HatRegisterGerichtHinweis));
    }

    public Auswahl<RechtsformEintrag> Rechtsform
    {
        // Null-forgiving: before the first load this still returns null.
        get => _rechtsform!;
        set
        {
            // Register visibility, label, example, explanation, register hint and name hint all
            // depend on the legal form, so each is re-announced.
            Aendere(ref _rechtsform, value);
            Melde(nameof(RegisterSichtbar));
            Melde(nameof(RegisterBeschriftung));
            Melde(nameof(RegisterBeispiel));
            Melde(nameof(RegisterErklaerung));
            MeldeRegisterHinweis();
            MeldeNameHinweis();
        }
    }

    /// <summary>
    /// Falls back to the first list entry while nothing is chosen, so the derived texts and
    /// Momentaufnahme work before the first load.
    /// </summary>
    private RechtsformEintrag AktuelleRechtsform => Rechtsform?.Wert ?? Rechtsformen.Liste[0];

    /// <summary>Das Registergericht und die Registernummer erscheinen nur, wenn die Rechtsform eines hat.</summary>
    public bool RegisterSichtbar => AktuelleRechtsform.Register != null;

    /// <summary>
    /// A register name X whose RegisterPflicht is set becomes "X *", the star marking a mandatory
    /// field; without the duty the name stands alone.
    /// </summary>
    public string RegisterBeschriftung =>
        AktuelleRechtsform.Register + (AktuelleRechtsform.RegisterPflicht ? " *" : string.Empty);

    public string RegisterBeispiel => AktuelleRechtsform.RegisterBeispiel;

    /// <summary>
    /// Ein Drucker der Firma erzeugt XRechnung; dann sind die Kontaktangaben Pflicht.
    /// </summary>
    public bool PflichtXRechnung
    {
        get => _pflichtXRechnung;
        private set
        {
            // Setze, not Aendere, so this derived duty never affects the change state; labels are
            // announced only when the value actually flips.
            if (Setze(ref _pflichtXRechnung, value))
            {
                MeldeKontaktBeschriftungen();
            }
        }
    }

    public string AnsprechpartnerBeschriftung => "Ansprechpartner" + (PflichtXRechnung ? " *" : string.Empty);
    public string TelefonBeschriftung => "Telefon" + (PflichtXRechnung ? " *" : string.Empty);
    public string EmailBeschriftung => "E-Mail" + (PflichtXRechnung ? " *" : string.Empty);

    public string KontaktHinweis => PflichtXRechnung
        ? "Pflicht, weil ein Drucker XRechnung erzeugt: Ansprechpartner oder Abteilung, Telefon und E-Mail."
        : "Für ZUGFeRD freiwillig. Erzeugt ein Drucker XRechnung, sind Ansprechpartner oder Abteilung, "
            + "Telefon und E-Mail Pflicht.";

    private void MeldeKontaktBeschriftungen()
    {
        Melde(nameof(AnsprechpartnerBeschriftung));
        Melde(nameof(TelefonBeschriftung));
        Melde(nameof(EmailBeschriftung));
        Melde(nameof(KontaktHinweis));
    }

    /// <summary>
    /// Works out whether any printer of the company produces XRechnung; called after each load and
    /// before each save.
    /// </summary>
    public void AktualisierePflichten()
    {
        if (_firma == null)
        {
            // Without a company nothing is mandatory.
            PflichtXRechnung = false;
            return;
        }

        var pfad = _umgebung.ProfilDateiFuer(_firma.Name);
        // Prefers the profile file on disk when it exists, so printers saved there since the
        // profile object was loaded are taken into account.
        var drucker = File.Exists(pfad) ? ProfilDatei.Lade(pfad).Drucker : _firma.Drucker;
        // Any printer whose target format is not ZugferdEn16931 makes the contact details
        // mandatory; with no printers at all Any yields false.
        PflichtXRechnung = drucker.Any(d => d.Zielformat != ZugferdFormat.ZugferdEn16931);
    }

    // Bankverbindung

    public string Iban
    {
        get => _iban;
        set
        {
            Aendere(ref _iban, value);
            PruefeFormat("Iban", value, nameof(Iban));
        }
    }

    public string Bic
    {
        get => _bic;
        set => Aendere(ref _bic, value);
    }

    public string BankName
    {
        get => _bankName;
        set => Aendere(ref _bankName, value);
    }

    public string GlaeubigerId
    {
        get => _glaeubigerId;
        set
        {
            Aendere(ref _glaeubigerId, value);
            PruefeFormat("GlaeubigerId", value, nameof(GlaeubigerId));
        }
    }

    // Einstellungen

    public bool FaelligkeitAbfragen
    {
        get => _faelligkeitAbfragen;
        set => Aendere(ref _faelligkeitAbfragen, value);
    }

    public bool LeistungsdatumAbfragen
    {
        get => _leistungsdatumAbfragen;
        set => Aendere(ref _leistungsdatumAbfragen, value);
    }

    public bool NullZaehlerAlsPosition
    {
        get => _nullZaehlerAlsPosition;
        set
        {
            Aendere(ref _nullZaehlerAlsPosition, value);
            // ZaehlerHakenSichtbar reads this flag and Name, so it is announced from both setters.
            Melde(nameof(ZaehlerHakenSichtbar));
        }
    }

    /// <summary>
    /// Der Haken ist sichtbar, solange er nicht gesetzt ist oder der Name der des Herstellers ist.
    /// </summary>
    public bool ZaehlerHakenSichtbar => !NullZaehlerAlsPosition || Hersteller.IstHersteller(Name);
    public bool Nullpositionen
    {
        get => _nullpositionen;
        set => Aendere(ref _nullpositionen, value);
    }

    public bool BezahlCode
    {
        get => _bezahlCode;
        set
        {
            Aendere(ref _bezahlCode, value);
            // Any change to a payment-code input refreshes the example and hides a shown probe
            // code.
            MeldeBezahlCode();
        }
    }

    public string Kontoinhaber
    {
        get => _kontoinhaber;
        set
        {
            Aendere(ref _kontoinhaber, value);
            MeldeBezahlCode();
        }
    }

    public string BezahlCodeZweck
    {
        get => _bezahlCodeZweck;
        set
        {
            Aendere(ref _bezahlCodeZweck, value);
            MeldeBezahlCode();
        }
    }

    public bool BezahlCodeSkontoHinweis
    {
        get => _bezahlCodeSkontoHinweis;
        set => Aendere(ref _bezahlCodeSkontoHinweis, value);
    }

    public IReadOnlyList<PlatzhalterEintrag> ZweckPlatzhalter => Platzhalter.ZweckListe;

    /// <summary>Zeigt den Verwendungszweck an einem Beispielbeleg.</summary>
    public string BezahlCodeBeispiel => "Beispiel: "
        + BezahlCodeRegeln.Verwendungszweck(Platzhalter.BeispielBeleg(), BezahlCodeZweck);

    /// <summary>Vorschlag für den Kontoinhaber: der Firmenname.</summary>
    public string KontoinhaberVorschlag => string.IsNullOrWhiteSpace(Name) ? "wie Firmenname" : Name.Trim();

    /// <summary>
    /// Set only through Setze, so showing or hiding the probe code never counts as an edit.
    /// </summary>
    public bool ProbeCodeSichtbar
    {
        get => _probeCodeSichtbar;
        private set => Setze(ref _probeCodeSichtbar, value);
    }

    public string ProbeCodePfad
    {
        get => _probeCodePfad;
        private set => Setze(ref _probeCodePfad, value);
    }

    public string ProbeCodeText
    {
        get => _probeCodeText;
        private set => Setze(ref _probeCodeText, value);
    }

    /// <summary>
    /// Created on first access and reused afterwards.
    /// </summary>
    public Befehl ProbeCodeBefehl => _probeCodeBefehl ??= new Befehl(ZeigeProbeCode);

    /// <summary>
    /// Erzeugt zur Probe einen Bezahlcode aus den eingetragenen Werten und einem Beispielbeleg;
    /// ist er schon sichtbar, wird er wieder ausgeblendet.
    /// </summary>
    private void ZeigeProbeCode()
    {
        // A second press hides the code instead of building a new one.
        if (ProbeCodeSichtbar)
        {
            ProbeCodeSichtbar = false;
            return;
        }

        // A temporary record with only the payment-relevant fields, all trimmed; it is never
        // saved, and the discount hint is always off for the probe.
        var stamm = new Stammdaten
        {
            AbsenderName = Name.Trim(),
            Kontoinhaber = Kontoinhaber.Trim(),
            Iban = Iban.Trim(),
            Bic = Bic.Trim(),
            BezahlCodeZweck = BezahlCodeZweck,
            BezahlCodeSkontoHinweis = false,
        };
        // Checks the entries against the example receipt with today's date and returns either the
        // code content or a reason.
        var (inhalt, grund) = BezahlCodeRegeln.Pruefe(Platzhalter.BeispielBeleg(), stamm, false, null, DateTime.Today);
        // On failure the reason becomes an error message and the code stays hidden.
        if (inhalt == null)
        {
            Meldung = "Kein Probe-Code: " + grund;
            MeldungIstFehler = true;
            return;
        }

        // Only the first element of the tuple from Umriss is kept, as the path string for the
        // view.
        ProbeCodePfad = Pdfausgabe.BezahlCodePlaner.Umriss(inhalt.GiroCodeText).Item1;
        ProbeCodeText = $"Mit der Banking-App scannen und prüfen: Empfänger „{inhalt.Empfaenger}\u201c, {inhalt.Kurz}. "
            + "Die Überweisung bitte nicht absenden. Warnt die App beim Namen, den Kontoinhaber so eintragen, "
            + "wie ihn die Bank führt.";
        ProbeCodeSichtbar = true;
    }

    private void MeldeBezahlCode()
    {
        Melde(nameof(BezahlCodeBeispiel));
        Melde(nameof(KontoinhaberVorschlag));
        // Hiding here ensures a shown probe code never reflects older inputs; the user has to
        // press the button again.
        ProbeCodeSichtbar = false;
    }

    public bool Kleinunternehmer
    {
        get => _kleinunternehmer;
        set => Aendere(ref _kleinunternehmer, value);
    }

    // Ansprechpartner

    public string Ansprechpartner
    {
        get => _ansprechpartner;
        set => Aendere(ref _ansprechpartner, value);
    }

    public string Abteilung
    {
        get => _abteilung;
        set => Aendere(ref _abteilung, value);
    }

    public string Email
    {
        get => _email;
        set
        {
            Aendere(ref _email, value);
            // The format check uses the rule key passed here; as with the other checked fields,
            // the value is already stored when it runs.
            PruefeFormat("KundenEmail", value, nameof(Email));
        }
    }

    public string Telefon
    {
        get => _telefon;
        set => Aendere(ref _telefon, value);
    }

    // Änderungsstand

    /// <summary>Ob die angezeigten Angaben von denen in der Datei abweichen.</summary>
    public bool HatAenderungen
    {
        get => _hatAenderungen;
        private set
        {
            // The bar is told only when the state actually changes.
            if (Setze(ref _hatAenderungen, value))
            {
                Leiste.HatAenderungen = value;
            }
        }
    }

    /// <summary>
    /// Setzt einen Wert und leitet daraus ab, ob die Angaben noch von der gesicherten Stammdatei abweichen.
    /// Während des Ladens oder ohne gewählte Firma bleibt der Änderungsstand unberührt.
    /// Die Leiste darunter stellt nur dar, was hier gemeldet wird.
    /// </summary>
    private void Aendere<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
    {
        // Nothing to compare when the value did not change, while loading, or without a company.
        if (!Setze(ref feld, wert, name) || _laedt || _firma == null)
        {
            return;
        }

        // Comparing full snapshots means undoing an edit clears the state again: changing Name
        // from "A" to "B" sets HatAenderungen, changing it back to "A" makes the snapshot equal
        // and resets it.
        var geaendert = Momentaufnahme() != _gespeichert;
        // When nothing is or was changed, the message is left alone, so "Gespeichert." stays
        // visible after a set that restores the saved state.
        if (geaendert || HatAenderungen)
        {
            HatAenderungen = geaendert;
            Meldung = string.Empty;
            MeldungIstFehler = false;
        }
    }

    private string Momentaufnahme() => string.Join(
        "\u001F",
        new[]
        {
            Name, Strasse, Plz, Ort, Land, UStIdNr, Steuernummer, Registernummer,
            AktuelleRechtsform.Schluessel, Iban, Bic, BankName, GlaeubigerId,
            Ansprechpartner, Abteilung, Email, Telefon,
        }.Select(t => (t ?? string.Empty).Trim())) + "\u001F"
        + Kleinunternehmer + "\u001F" + FaelligkeitAbfragen + "\u001F" + LeistungsdatumAbfragen + "\u001F"
        + NullZaehlerAlsPosition + "\u001F" + Nullpositionen + "\u001F"
        + BezahlCode + "\u001F" + Kontoinhaber.Trim() + "\u001F" + BezahlCodeZweck.Trim() + "\u001F"
        + BezahlCodeSkontoHinweis;

    public string Meldung
    {
        get => _meldung;
        // Set through Setze, so messages never change HatAenderungen.
        private set => Setze(ref _meldung, value);
    }

    public bool MeldungIstFehler
    {
        get => _meldungIstFehler;
        private set => Setze(ref _meldungIstFehler, value);
    }

    // Laden und Speichern

    public void FirmaGewechselt(ProfilDatei? firma)
    {
        // _firma must be set first because Aendere checks it, and _laedt stops every following
        // assignment from being compared against the old snapshot.
        _firma = firma;
        _laedt = true;

        // Without a company the fields are filled from a fresh, empty Stammdaten.
        var stamm = firma == null ? new Stammdaten() : LadeOderLeer(firma.Name);
        Name = stamm.AbsenderName;
        Strasse = stamm.AbsenderStrasse;
        Plz = stamm.AbsenderPlz;
        Ort = stamm.AbsenderOrt;
        Land = stamm.AbsenderLand;
        UStIdNr = stamm.UStIdNr;
        Steuernummer = stamm.Steuernummer;
        Registernummer = stamm.Registernummer;
        // Maps the stored key through Rechtsformen.Zu to one entry of RechtsformListe; First
        // throws if none matches.
        Rechtsform = RechtsformListe.First(r => r.Wert == Rechtsformen.Zu(stamm.Rechtsform));

        Iban = stamm.Iban;
        Bic = stamm.Bic;
        BankName = stamm.BankName;
        GlaeubigerId = stamm.GlaeubigerId;

        Kleinunternehmer = stamm.Kleinunternehmer;
        FaelligkeitAbfragen = stamm.FaelligkeitAbfragen;
        LeistungsdatumAbfragen = stamm.LeistungsdatumAbfragen;
        NullZaehlerAlsPosition = stamm.NullZaehlerAlsPosition;
        Nullpositionen = stamm.Nullpositionen;
        BezahlCode = stamm.BezahlCode;
        Kontoinhaber = stamm.Kontoinhaber;
        // A blank stored purpose is shown as the default text.
        BezahlCodeZweck = string.IsNullOrWhiteSpace(stamm.BezahlCodeZweck)
            ? "Rechnung [RG-Nr], Kd-Nr. [Kundennummer]"
            : stamm.BezahlCodeZweck;
        BezahlCodeSkontoHinweis = stamm.BezahlCodeSkontoHinweis;

        Ansprechpartner = stamm.AnsprechpartnerName;
        Abteilung = stamm.AnsprechpartnerAbteilung;
        Email = stamm.KontaktEmail;
        Telefon = stamm.KontaktTelefon;

        // Cleared before the snapshot so that later edits are tracked again.
        _laedt = false;
        AktualisierePflichten();
        // Taken only after every field is assigned, so the freshly loaded state counts as
        // unchanged.
        _gespeichert = Momentaufnahme();
        HatAenderungen = false;
        Meldung = string.Empty;
        MeldungIstFehler = false;
        Melde(string.Empty);
        // Re-evaluates the save command, whose availability depends on _firma.
        SpeichernBefehl.MeldeAenderung();
    }

    /// <summary>
    /// Liest die Stammdaten der Firma. Liegt keine Datei vor, ist die Seite leer bis auf die Vorbelegungen
    /// automatische Kundenanlage, Fälligkeits- und Leistungsdatumsabfrage.
    /// </summary>
    private Stammdaten LadeOderLeer(string firma)
    {
        var datei = _umgebung.StammdatenDateiFuer(firma);
        // Without a file the page starts with automatic customer creation and both date prompts
        // switched on.
        if (!File.Exists(datei))
        {
            return new Stammdaten
            {
                KundenAutomatischAnlegen = true,
                FaelligkeitAbfragen = true,
                LeistungsdatumAbfragen = true,
            };
        }

        return StammdatenDienst.Lade(datei);
    }

    private void Speichern()
    {
        // Nothing is saved without a company.
        if (_firma == null)
        {
            return;
        }

        // Schon vorhandene Werte, die diese Seite nicht zeigt, bleiben erhalten.
        var stamm = LadeOderLeer(_firma.Name);
        stamm.AbsenderName = Name.Trim();
        stamm.AbsenderStrasse = Strasse.Trim();
        stamm.AbsenderPlz = Plz.Trim();
        stamm.AbsenderOrt = Ort.Trim();
        // A blank country becomes "DE", any other entry is trimmed and upper-cased, so " at " is
        // saved as "AT".
        stamm.AbsenderLand = string.IsNullOrWhiteSpace(Land) ? "DE" : Land.Trim().ToUpperInvariant();
        stamm.UStIdNr = UStIdNr.Trim();
        stamm.Steuernummer = Steuernummer.Trim();
        stamm.Registernummer = Registernummer.Trim();
        stamm.Rechtsform = AktuelleRechtsform.Schluessel;

        stamm.Iban = Iban.Trim();
        stamm.Bic = Bic.Trim();
        stamm.BankName = BankName.Trim();
        stamm.GlaeubigerId = GlaeubigerId.Trim();

        stamm.Kleinunternehmer = Kleinunternehmer;
        stamm.FaelligkeitAbfragen = FaelligkeitAbfragen;
        stamm.LeistungsdatumAbfragen = LeistungsdatumAbfragen;
        stamm.NullZaehlerAlsPosition = NullZaehlerAlsPosition;
        stamm.Nullpositionen = Nullpositionen;
        stamm.BezahlCode = BezahlCode;
        stamm.Kontoinhaber = Kontoinhaber.Trim();
        // A blank purpose is saved as the default text, matching what a reload would show.
        stamm.BezahlCodeZweck = string.IsNullOrWhiteSpace(BezahlCodeZweck)
            ? "Rechnung [RG-Nr], Kd-Nr. [Kundennummer]"
            : BezahlCodeZweck.Trim();
        stamm.BezahlCodeSkontoHinweis = BezahlCodeSkontoHinweis;

        stamm.AnsprechpartnerName = Ansprechpartner.Trim();
        stamm.AnsprechpartnerAbteilung = Abteilung.Trim();
        stamm.KontaktEmail = Email.Trim();
        stamm.KontaktTelefon = Telefon.Trim();

        // Printers may have changed since loading, so the duty is worked out again before
        // validating.
        AktualisierePflichten();
        // General checks always run; the XRechnung checks are added only while a printer produces
        // XRechnung.
        var probleme = new List<string>(StammdatenDienst.Validiere(stamm));
        if (PflichtXRechnung)
        {
            probleme.AddRange(StammdatenValidator.ValidateXRechnung(stamm));
        }

        // With any problem the messages are shown one per line as an error, nothing is written and
        // the snapshot stays, so the unsaved state remains.
        if (probleme.Count > 0)
        {
            Meldung = string.Join(Environment.NewLine, probleme);
            MeldungIstFehler = true;
            return;
        }

        StammdatenDienst.Speichere(_umgebung.StammdatenDateiFuer(_firma.Name), stamm);
        // The new snapshot comes from the current fields, so HatAenderungen can be cleared without
        // reloading the file.
        _gespeichert = Momentaufnahme();
        HatAenderungen = false;
        Meldung = "Gespeichert.";
        MeldungIstFehler = false;
    }
}
