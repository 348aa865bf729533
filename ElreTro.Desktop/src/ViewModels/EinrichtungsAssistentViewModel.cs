/*
 * Runs a setup wizard with six steps: welcome, company data, printer, invoice options, what
 * happens after an invoice is created, and a test print. Most settings are kept on the wrapped
 * printer, master-data and customer view models, and this class re-raises their changes so the
 * wizard's views update. Weiter calls one handler per step; each handler either sets an error
 * message and stays, or calls GeheZu. GeheZu clears the message, clamps the step, prepares the
 * printer form and announces the derived properties. Starte and FirmaGewechselt choose the first
 * step that is not yet done. The printer is saved only at the test-print step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.Dienste;

namespace ElreTro.Desktop.ViewModels;

public sealed class EinrichtungsAssistentViewModel : ViewModelBasis
{
    /// <summary>
    /// Steps are numbered 0 to 5 in the order they are walked. GeheZu clamps to this range, and
    /// Fortschritt and Schrittleiste compare against these numbers, so the order of the values
    /// matters.
    /// </summary>
    public const int WillkommenSchritt = 0;
    public const int FirmaSchritt = 1;
    public const int DruckerSchritt = 2;
    public const int RechnungSchritt = 3;
    public const int DanachSchritt = 4;
    public const int TestdruckSchritt = 5;

    /// <summary>Der vorgeschlagene Name des Druckers.</summary>
    public const string StandardDruckername = "E-Rechnungsfux";

    private readonly VerwaltungsFassade _verwaltung;
    /// <summary>
    /// The chosen company profile, or null if none is chosen. While it is null and no profiles are
    /// stored, the wizard starts at the welcome step.
    /// </summary>
    private ProfilDatei? _firma;
    private int _schritt;
    private bool _meldungIstFehler;
    private bool _testdruckAngekommen;
    /// <summary>
    /// Set when Testdruck first had to create the Windows printer. WindowsDruckerGeaendert uses it
    /// to start the test print once that printer exists.
    /// </summary>
    private bool _testdruckNachWindows;
    private bool _nurDieserPc;
    /// <summary>
    /// Makes sure the payment-code default is applied only once per company. FirmaGewechselt clears
    /// it when the company name changes.
    /// </summary>
    private bool _vorschlaegeGesetzt;
    private string _meldung = string.Empty;

    /// <summary>Wird im Fenster verdrahtet, statt das Betriebssystem aus einer Schicht darunter anzurufen.</summary>
    public Action<string> OeffneOrdner { get; set; } = BelegeViewModel.OeffneMitWindows;

    public EinrichtungsAssistentViewModel(
        VerwaltungsFassade verwaltung,
        StammdatenViewModel stammdaten,
        DruckerViewModel drucker,
        FirmenVerwaltungViewModel firmen,
        KundenViewModel? kunden = null)
    {
        _verwaltung = verwaltung;
        Stammdaten = stammdaten;
        Drucker = drucker;
        Firmen = firmen;
        Kunden = kunden;

        // The wizard handles a missing Windows printer itself, in Testdruck through
        // WindowsDruckerBefehl. So the printer view model's switch is turned off here.
        Drucker.WindowsDruckerBeimAnlegen = false;

        WeiterBefehl = new Befehl(Weiter);
        // Back goes one step down. The can-execute check keeps it from going below ErsterSchritt.
        // With a company already chosen, that is step 1, so the welcome page cannot be reached
        // again.
        ZurueckBefehl = new Befehl(() => GeheZu(Schritt - 1),
            () => Schritt > ErsterSchritt);
        // Both Later and Finish only raise Beendet, and the subscriber decides what follows.
        LaterBefehl = new Befehl(() => Beendet?.Invoke());
        FertigBefehl = new Befehl(() => Beendet?.Invoke());
        OrdnerOeffnenBefehl = new Befehl(() => OeffneOrdner(Rechnungsordner), () => Rechnungsordner.Length > 0);

        // Changes on the printer view model are turned into notifications for the wrapper
        // properties of this wizard that read them.
        Drucker.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(DruckerViewModel.Meldung) or nameof(DruckerViewModel.MeldungIstFehler))
            {
                // Passes the printer's message through, but only on the test step; MeldeTestdruck
                // decides this.
                MeldeTestdruck();
            }
            else if (e.PropertyName == nameof(DruckerViewModel.TestdruckAngekommen))
            {
                TestdruckAngekommen = Drucker.TestdruckAngekommen;
            }
            else if (e.PropertyName == nameof(DruckerViewModel.WindowsDruckerFehlt))
            {
                WindowsDruckerGeaendert();
            }
            else if (e.PropertyName == nameof(DruckerViewModel.Format))
            {
                Melde(nameof(IstZugferd));
                Melde(nameof(IstXRechnung));
            }
            else if (e.PropertyName == nameof(DruckerViewModel.Ausgabeordner))
            {
                Melde(nameof(Rechnungsordner));
            }
            else if (e.PropertyName == nameof(DruckerViewModel.MailWeg))
            {
                Melde(nameof(MailOutlook));
                Melde(nameof(MailStandard));
            }
        };
    }

    public StammdatenViewModel Stammdaten { get; }
    public DruckerViewModel Drucker { get; }
    public FirmenVerwaltungViewModel Firmen { get; }
    public KundenViewModel? Kunden { get; }
    public Befehl WeiterBefehl { get; }
    public Befehl ZurueckBefehl { get; }
    public Befehl LaterBefehl { get; }
    public Befehl FertigBefehl { get; }
    public Befehl OrdnerOeffnenBefehl { get; }
    public event Action? Beendet;
    public event Action<string>? FirmaAngelegt;
    public event Action? DesignGeaendert;

    public int Schritt
    {
        get => _schritt;
        private set
        {
            // Setze returns false when the value is unchanged, and then nothing is announced.
            if (!Setze(ref _schritt, value))
            {
                return;
            }
            Melde(nameof(IstWillkommenSchritt));
            Melde(nameof(IstFirmaSchritt));
            Melde(nameof(IstDruckerSchritt));
            Melde(nameof(IstRechnungSchritt));
            Melde(nameof(IstDanachSchritt));
            Melde(nameof(IstTestdruckSchritt));
            Melde(nameof(Ueberschrift));
            Melde(nameof(WeiterText));
            Melde(nameof(Fortschritt));
            Melde(nameof(ZeigtFortschritt));
            Melde(nameof(ZurueckSichtbar));
            Melde(nameof(Schrittleiste));
            ZurueckBefehl.MeldeAenderung();
        }
    }

    public bool IstWillkommenSchritt => Schritt == WillkommenSchritt;
    public bool IstFirmaSchritt => Schritt == FirmaSchritt;
    public bool IstDruckerSchritt => Schritt == DruckerSchritt;
    public bool IstRechnungSchritt => Schritt == RechnungSchritt;
    public bool IstDanachSchritt => Schritt == DanachSchritt;
    public bool IstTestdruckSchritt => Schritt == TestdruckSchritt;

    /// <summary>„Drucker auf diesem PC“: der versetzte Mandant kennt seine Firma schon und soll
    /// nur den Drucker bekommen – ohne den Weg durch Willkommen und Firmendaten.</summary>
    public bool NurDieserPc
    {
        get => _nurDieserPc;
        private set
        {
            if (Setze(ref _nurDieserPc, value))
            {
                Melde(nameof(TestdruckHinweisSichtbar));
            }
        }
    }

    /// <summary>
    /// The welcome step is only first when no company is chosen and LadeProfile returns no
    /// profiles. LadeProfile is called on every evaluation, including each can-execute check of
    /// ZurueckBefehl.
    /// </summary>
    private int ErsterSchritt => _firma is null && _verwaltung.LadeProfile().Count == 0 ? WillkommenSchritt : FirmaSchritt;

    /// <summary>
    /// Hidden in NurDieserPc mode, because that path starts at the test step and has no earlier
    /// steps to go back to.
    /// </summary>
    public bool ZurueckSichtbar => Schritt > ErsterSchritt && !NurDieserPc;

    /// <summary>
    /// The default arm covers TestdruckSchritt (5), because GeheZu keeps Schritt between 0 and 5.
    /// </summary>
    public string Ueberschrift => Schritt switch
    {
        WillkommenSchritt => "Willkommen",
        FirmaSchritt => "1 von 5 – Ihre Firma",
        DruckerSchritt => "2 von 5 – Drucker für die Warenwirtschaft",
        RechnungSchritt => "3 von 5 – Auf der Rechnung",
        DanachSchritt => "4 von 5 – Nach dem Erstellen",
        _ => NurDieserPc ? "Drucker auf diesem PC" : "5 von 5 – Drucker einrichten",
    };

    /// <summary>0 … 5.</summary>
    public int Fortschritt => Schritt;

    public bool ZeigtFortschritt => !IstWillkommenSchritt && !NurDieserPc;

    /// <summary>Der Weg als Zählerreihe.</summary>
    public IReadOnlyList<SchrittAnzeige> Schrittleiste => new[]
    {
        new SchrittAnzeige(1, "Firma", Schritt),
        new SchrittAnzeige(2, "Drucker", Schritt),
        new SchrittAnzeige(3, "Auf der Rechnung", Schritt),
        new SchrittAnzeige(4, "Danach", Schritt),
        new SchrittAnzeige(5, "Einrichten", Schritt),
    };

    /// <summary>
    /// On the test step, "Nochmal prüfen" shows only for a saved printer whose Windows printer
    /// exists and whose last message was an error. In every other case the button reads "Drucker
    /// einrichten".
    /// </summary>
    public string WeiterText => Schritt switch
    {
        WillkommenSchritt => "Los geht’s",
        TestdruckSchritt => !Drucker.IstNeu && Drucker.WindowsDruckerFehlt == false && MeldungIstFehler
            ? "Nochmal prüfen" : "Drucker einrichten",
        _ => "Weiter",
    };

    public string Meldung
    {
        get => _meldung;
        private set { if (Setze(ref _meldung, value)) Melde(nameof(MeldungSichtbar)); }
    }

    public bool MeldungIstFehler
    {
        get => _meldungIstFehler;
        private set
        {
            if (Setze(ref _meldungIstFehler, value))
            {
                Melde(nameof(MeldungSichtbar));
                Melde(nameof(WeiterText));
            }
        }
    }

    /// <summary>
    /// An error message shows whenever it is not empty. A normal message disappears once the test
    /// print has arrived.
    /// </summary>
    public bool MeldungSichtbar => Meldung.Length > 0 && (MeldungIstFehler || !TestdruckAngekommen);

    public bool TestdruckHinweisSichtbar => !TestdruckAngekommen && !NurDieserPc;

    public bool HatFirma => _firma is not null;
    public string FirmaName => _firma?.Name ?? string.Empty;

    /// <summary>Der Weg, den der Drucker schreibt.</summary>
    public string Rechnungsordner => Drucker.Ausgabeordner ?? string.Empty;

    /// <summary>
    /// With Rechnungsordner "D:\Rechnungen" and Jahresordner on, the example reads
    /// "D:\Rechnungen\&lt;current year&gt;\Rechnung 12345.pdf". With Jahresordner off, the year
    /// folder is left out.
    /// </summary>
    public string RechnungsordnerBeispiel => Rechnungsordner.Length == 0
        ? string.Empty
        : "Zum Beispiel: " + (Drucker.Jahresordner
            ? Path.Combine(Rechnungsordner, DateTime.Today.Year.ToString(CultureInfo.InvariantCulture), "Rechnung 12345.pdf")
            : Path.Combine(Rechnungsordner, "Rechnung 12345.pdf"));

    /// <summary>
    /// True as soon as Umgebung reports a chosen data folder.
    /// </summary>
    public bool IstArbeitsgruppe => _verwaltung.Umgebung.GewaehlterDatenordner() is not null;
    public string Datenordner => _verwaltung.Umgebung.GewaehlterDatenordner() ?? string.Empty;

    public bool TestdruckAngekommen
    {
        get => _testdruckAngekommen;
        private set
        {
            if (Setze(ref _testdruckAngekommen, value))
            {
                Melde(nameof(MeldungSichtbar));
                Melde(nameof(TestdruckHinweisSichtbar));
            }
        }
    }

    /// <summary>„“ folgt Windows.</summary>
    public string Design
    {
        // The settings are loaded on every read. An empty result means the look follows Windows.
        get => OberflaechenEinstellungen.Lade(_verwaltung.Umgebung).Design ?? string.Empty;
        set
        {
            // Empty and null both mean "follow Windows" and are stored as null. An ordinal
            // comparison with the stored value skips saving and applying when nothing changed.
            var design = value ?? string.Empty;
            var einstellung = OberflaechenEinstellungen.Lade(_verwaltung.Umgebung);
            if (string.Equals(einstellung.Design ?? string.Empty, design, StringComparison.Ordinal))
            {
                return;
            }
            einstellung.Design = design.Length == 0 ? null : design;
            einstellung.Speichere(_verwaltung.Umgebung);
            Erscheinungsbild.Anwenden(einstellung.Design);
            Melde(nameof(Design));
            Melde(nameof(DesignHell));
            Melde(nameof(DesignDunkel));
            Melde(nameof(DesignWieWindows));
            // Die geöffneten Fenster folgen erst, wenn das Hauptfenster einen neuen Ressourcensatz bekommt.
            DesignGeaendert?.Invoke();
        }
    }

    /// <summary>
    /// These follow the radio-button pattern: a setter acts only on true. So the false written to
    /// the button being deselected cannot change Design.
    /// </summary>
    public bool DesignHell { get => Design == "Hell"; set { if (value) Design = "Hell"; } }
    public bool DesignDunkel { get => Design == "Dunkel"; set { if (value) Design = "Dunkel"; } }
    public bool DesignWieWindows { get => Design.Length == 0; set { if (value) Design = string.Empty; } }

    /// <summary>
    /// Choosing ZUGFeRD selects the first entry of Formate. The getter counts only ZugferdEn16931
    /// as ZUGFeRD.
    /// </summary>
    public bool IstZugferd { get => Drucker.Format.Wert == ZugferdFormat.ZugferdEn16931; set { if (value) Drucker.Format = Drucker.Formate[0]; } }
    /// <summary>
    /// This is the plain negation, so any format other than ZugferdEn16931 reads as XRechnung. The
    /// setter changes the format only when it is currently ZUGFeRD.
    /// </summary>
    public bool IstXRechnung { get => !IstZugferd; set { if (value && IstZugferd) Drucker.Format = Drucker.Formate.First(f => f.Wert == ZugferdFormat.XRechnungCii); } }

    /// <summary>Beim Anlegen vorgeschlagen - hier der Schalter, wie auf der Druckerseite nachher auch.</summary>
    public bool BezahlCodeAn
    {
        // Stored on the printer. BereiteDruckerVor turns it on once for a new printer.
        get => Drucker.BezahlCodeAn;
        set
        {
            if (Drucker.BezahlCodeAn == value)
            {
                return;
            }
            Drucker.BezahlCodeAn = value;
            Melde(nameof(BezahlCodeAn));
        }
    }

    public bool BriefpapierAn
    {
        get => Drucker.BriefpapierAktiv;
        set
        {
            if (value == Drucker.BriefpapierAktiv)
            {
                return;
            }
            Drucker.BriefpapierAktiv = value;
            Melde(nameof(BriefpapierAn));
        }
    }

    public bool WawiGrafikenWeglassen
    {
        // True for every Grafiken value except Keine. Setting it only ever selects Alle or Keine
        // from GrafikenWahl.
        get => Drucker.Briefpapier.Grafiken.Wert != GrafikenEntfernen.Keine;
        set
        {
            if (value == WawiGrafikenWeglassen)
            {
                return;
            }
            var wert = value ? GrafikenEntfernen.Alle : GrafikenEntfernen.Keine;
            Drucker.Briefpapier.Grafiken = Drucker.Briefpapier.GrafikenWahl.First(g => g.Wert == wert);
            Melde(nameof(WawiGrafikenWeglassen));
        }
    }

    public string BriefpapierDatei => Drucker.Briefpapier.Seiten.FirstOrDefault()?.Anzeige ?? string.Empty;

    /// <summary>
    /// Clears the existing pages first, so exactly one file becomes the letterhead, and imports it
    /// under its file name. A message stays only if the import failed or Briefpapier reported an
    /// error. It is then shown as an error, and a successful import still switches BriefpapierAn
    /// on.
    /// </summary>
    public void SetzeBriefpapier(string pfad)
    {
        Drucker.Briefpapier.Seiten.Clear();
        var name = Path.GetFileName(pfad);
        var importiert = Drucker.Briefpapier.Importiere(pfad, name, name);
        Meldung = importiert && !Drucker.Briefpapier.MeldungIstFehler ? string.Empty : Drucker.Briefpapier.Meldung;
        MeldungIstFehler = Meldung.Length > 0;
        if (importiert)
        {
            BriefpapierAn = true;
        }
        Melde(nameof(BriefpapierDatei));
    }

    /// <summary>
    /// The standard mail way is the "Mapi" entry. Any MailWeg other than "Outlook" reads as
    /// standard.
    /// </summary>
    public bool MailOutlook { get => Drucker.MailWeg.Wert == "Outlook"; set { if (value) Drucker.MailWeg = Drucker.MailWege.First(w => w.Wert == "Outlook"); } }
    public bool MailStandard { get => !MailOutlook; set { if (value) Drucker.MailWeg = Drucker.MailWege.First(w => w.Wert == "Mapi"); } }

    public bool KundenAutomatisch
    {
        // Without a customer view model, this reads as true and writes are ignored.
        get => Kunden?.KundenAutomatischAnlegen ?? true;
        set
        {
            if (Kunden is null)
            {
                return;
            }
            Kunden.KundenAutomatischAnlegen = value;
            Melde(nameof(KundenAutomatisch));
        }
    }

    /// <summary>
    /// Resumes a test print that had to wait for the Windows printer. The flag is cleared before
    /// the test starts, so a later change notification cannot start a second print.
    /// </summary>
    private void WindowsDruckerGeaendert()
    {
        Melde(nameof(WeiterText));
        if (IstTestdruckSchritt && _testdruckNachWindows && !Drucker.WindowsDruckerFehlt && !Drucker.MeldungIstFehler)
        {
            _testdruckNachWindows = false;
            Drucker.TestdruckBefehl.Execute(null);
        }
    }

    /// <summary>
    /// While the printer's test is running, a waiting text replaces the printer's own message.
    /// </summary>
    private void MeldeTestdruck()
    {
        if (!IstTestdruckSchritt)
        {
            return;
        }
        Meldung = Drucker.TestdruckLaeuft ? "Einen Moment, der Drucker wird geprüft …" : Drucker.Meldung;
        MeldungIstFehler = Drucker.MeldungIstFehler;
    }

    /// <summary>Aufgerufen, wenn oben eine andere Firma gewählt oder eben angelegt wurde.</summary>
    public void FirmaGewechselt(ProfilDatei? firma)
    {
        // Names are compared case-insensitively, and null against null counts as the same.
        // Choosing the same company again keeps the applied defaults, while any other company gets
        // them again.
        var neueFirma = !string.Equals(_firma?.Name, firma?.Name, StringComparison.OrdinalIgnoreCase);
        _firma = firma;
        if (neueFirma)
        {
            _vorschlaegeGesetzt = false;
        }
        Melde(nameof(HatFirma));
        Melde(nameof(FirmaName));
        Starte();
    }

    /// <summary>
    /// Der erste noch nicht erledigte Schritt.
    /// </summary>
    public void Starte()
    {
        // A new start forgets an earlier successful test print.
        TestdruckAngekommen = false;
        var schritt = ErsterOffenerSchritt();
        // Ein bestehender Drucker und ordentliche Stammdaten bedeuten: dieser PC fehlt noch, sonst nichts
        NurDieserPc = schritt == TestdruckSchritt;
        GeheZu(schritt);
    }

    /// <summary>
    /// Checks in this order. No company gives ErsterSchritt. Incomplete master data gives
    /// FirmaSchritt. A profile with at least one printer gives the test step, and otherwise the
    /// printer step. If no profile matches the name, null &gt; 0 is false, so the result is
    /// DruckerSchritt.
    /// </summary>
    private int ErsterOffenerSchritt()
    {
        if (_firma is null)
        {
            return ErsterSchritt;
        }
        if (!StammdatenVollstaendig(_firma.Name))
        {
            return FirmaSchritt;
        }
        return _verwaltung.LadeProfile().FirstOrDefault(p =>
            string.Equals(p.Name, _firma.Name, StringComparison.OrdinalIgnoreCase))?.Drucker.Count > 0
                ? TestdruckSchritt
                : DruckerSchritt;
    }

    // Steht eine Datei auf dem Platz und ist sie kaputt, ist sie nicht vollständig – dann fragt der Assistent wie bei einer Firma ohne Datei.
    private bool StammdatenVollstaendig(string firma)
    {
        // A missing file counts as incomplete, and so does one that fails validation. Read, access
        // and JSON errors also give false, while any other exception is passed on.
        var datei = _verwaltung.Umgebung.StammdatenDateiFuer(firma);
        try
        {
            return File.Exists(datei) && StammdatenDienst.Validiere(StammdatenDienst.Lade(datei)).Count == 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private void GeheZu(int schritt)
    {
        // The message is cleared before every step change, so no step opens with an old error.
        // Handlers that report an error return without calling GeheZu.
        Meldung = string.Empty;
        MeldungIstFehler = false;
        // Example: a request for 7 lands on 5, and a request for -1 lands on 0.
        Schritt = Math.Clamp(schritt, WillkommenSchritt, TestdruckSchritt);
        switch (Schritt)
        {
            case DruckerSchritt or RechnungSchritt or DanachSchritt:
                BereiteDruckerVor();
                break;
            case TestdruckSchritt:
                BereiteTestdruckVor();
                break;
        }
        Melde(nameof(Rechnungsordner));
        Melde(nameof(RechnungsordnerBeispiel));
        Melde(nameof(IstZugferd));
        Melde(nameof(IstXRechnung));
        Melde(nameof(MailOutlook));
        Melde(nameof(MailStandard));
        Melde(nameof(KundenAutomatisch));
        Melde(nameof(BriefpapierDatei));
        Melde(nameof(BriefpapierAn));
        Melde(nameof(WawiGrafikenWeglassen));
        Melde(nameof(IstArbeitsgruppe));
        OrdnerOeffnenBefehl.MeldeAenderung();
    }

    /// <summary>
    /// Does nothing without a company. Otherwise it opens a new printer form if none is shown and
    /// fills in the default name if it is empty. For a new printer it calls MerkeStand each time
    /// one of steps 2 to 4 is entered.
    /// </summary>
    private void BereiteDruckerVor()
    {
        if (_firma is null)
        {
            return;
        }
        if (!Drucker.FormularSichtbar)
        {
            Drucker.NeuBefehl.Execute(null);
        }
        if (string.IsNullOrWhiteSpace(Drucker.Name))
        {
            Drucker.Name = StandardDruckername;
        }
        if (Drucker.IstNeu && !_vorschlaegeGesetzt)
        {
            _vorschlaegeGesetzt = true;
            BezahlCodeAn = true;
        }
        if (Drucker.IstNeu)
        {
            Drucker.MerkeStand();
        }
        Melde(nameof(ArchivAn));
    }

    public bool ArchivAn
    {
        // Switching the archive on stores the folder Umgebung suggests for the company, and
        // switching it off clears it. Both are ignored while no company is chosen.
        get => !string.IsNullOrWhiteSpace(Drucker.Archiv);
        set
        {
            if (value == ArchivAn || _firma is null)
            {
                return;
            }
            Drucker.Archiv = value ? _verwaltung.Umgebung.ArchivVorschlagFuer(_firma.Name) : string.Empty;
            Melde(nameof(ArchivAn));
        }
    }

    public void SetzeArchivordner(string pfad)
    {
        Drucker.Archiv = pfad;
        Melde(nameof(ArchivAn));
    }

    private void BereiteTestdruckVor()
    {
        // Ohne Auswahl bekommt der Testdruck nichts zu drucken.
        if (!Drucker.IstNeu && Drucker.Auswahl is null && Drucker.Drucker.Count > 0)
        {
            Drucker.Auswahl = Drucker.Drucker[0];
        }
        // Der Ordner kann nachher angelegt oder geändert worden sein
        Melde(nameof(Rechnungsordner));
        Melde(nameof(WeiterText));
    }

    /// <summary>
    /// The example path depends on the folder, so it is announced together with it.
    /// </summary>
    public void SetzeRechnungsordner(string pfad)
    {
        Drucker.Ausgabeordner = pfad;
        Melde(nameof(Rechnungsordner));
        Melde(nameof(RechnungsordnerBeispiel));
    }

    private void Weiter()
    {
        // Each handler decides itself whether to move on. The step after creation only moves
        // forward, and the default arm is the test step.
        switch (Schritt)
        {
            case WillkommenSchritt:
                GeheZu(FirmaSchritt);
                return;
            case FirmaSchritt:
                SpeichereFirma();
                return;
            case DruckerSchritt:
                PruefeDrucker();
                return;
            case RechnungSchritt:
                SpeichereRechnung();
                return;
            case DanachSchritt:
                GeheZu(TestdruckSchritt);
                return;
            default:
                Testdruck();
                return;
        }
    }

    /// <summary>
    /// Creates the company first if none is chosen. If creating it fails, the message from
    /// LegeFirmaAn stays and nothing else happens.
    /// </summary>
    private void SpeichereFirma()
    {
        if (_firma is null && !LegeFirmaAn())
        {
            return;
        }
        // This catches both a missing legal form and one whose key is empty.
        if (Stammdaten.Rechtsform?.Wert.Schluessel is null or "")
        {
            Meldung = "Bitte die Rechtsform wählen (z. B. GmbH, oder „Einzelunternehmen“ ohne Registereintrag).";
            MeldungIstFehler = true;
            return;
        }
        Stammdaten.SpeichernBefehl.Execute(null);
        // Die Stammdatenseite meldet fehlende Pflichtangaben als Meldung; die Meldung wird hier mitgenommen.
        if (Stammdaten.MeldungIstFehler || Stammdaten.HatAenderungen)
        {
            Meldung = string.IsNullOrWhiteSpace(Stammdaten.Meldung)
                ? "Die Angaben sind noch nicht vollständig."
                : Stammdaten.Meldung;
            MeldungIstFehler = true;
            return;
        }
        // Goes on at least to the printer step. If the profile already has printers,
        // ErsterOffenerSchritt gives 5 and the wizard jumps straight to the test print.
        var schritt = Math.Max(ErsterOffenerSchritt(), DruckerSchritt);
        // Von hier an ist es ein normaler, gehbarer Weg.
        NurDieserPc = false;
        GeheZu(schritt);
    }

    /// <summary>
    /// The entered values are copied before ProfilAnlegen and FirmaAngelegt and written back after
    /// them, so whatever those calls do to the master-data fields, the entries survive. The method
    /// returns false if _firma is still null after the event, which only a handler can change, for
    /// example through FirmaGewechselt.
    /// </summary>
    private bool LegeFirmaAn()
    {
        var name = Stammdaten.Name.Trim();
        if (name.Length == 0)
        {
            Meldung = "Bitte den Namen der Firma eingeben.";
            MeldungIstFehler = true;
            return false;
        }
        var (rechtsform, strasse, plz, ort, land, ustIdNr, steuernummer, registernummer, iban) =
            (Stammdaten.Rechtsform, Stammdaten.Strasse, Stammdaten.Plz, Stammdaten.Ort, Stammdaten.Land,
             Stammdaten.UStIdNr, Stammdaten.Steuernummer, Stammdaten.Registernummer, Stammdaten.Iban);
        var (ansprechpartner, email, telefon) = (Stammdaten.Ansprechpartner, Stammdaten.Email, Stammdaten.Telefon);
        try
        {
            // Any exception from creating the profile is shown as an error message, and the
            // company stays uncreated.
            _verwaltung.ProfilAnlegen(name);
        }
        catch (Exception ex)
        {
            Meldung = ex.Message;
            MeldungIstFehler = true;
            return false;
        }
        FirmaAngelegt?.Invoke(name);
        if (_firma is null)
        {
            return false;
        }
        // Die erfassten Angaben bleiben im Dialog.
        Stammdaten.Rechtsform = rechtsform;
        Stammdaten.Name = name;
        Stammdaten.Strasse = strasse;
        Stammdaten.Plz = plz;
        Stammdaten.Ort = ort;
        Stammdaten.Land = land;
        Stammdaten.UStIdNr = ustIdNr;
        Stammdaten.Steuernummer = steuernummer;
        Stammdaten.Registernummer = registernummer;
        Stammdaten.Iban = iban;
        Stammdaten.Ansprechpartner = ansprechpartner;
        Stammdaten.Email = email;
        Stammdaten.Telefon = telefon;
        return true;
    }

    /// <summary>
    /// An existing printer skips steps 3 and 4 and goes straight to the test step. A new one needs
    /// a name and, for XRechnung, complete contact data. Nothing is saved here.
    /// </summary>
    private void PruefeDrucker()
    {
        if (!Drucker.IstNeu)
        {
            GeheZu(TestdruckSchritt);
            return;
        }
        if (string.IsNullOrWhiteSpace(Drucker.Name))
        {
            Meldung = "Bitte einen Namen für den Drucker eingeben.";
            MeldungIstFehler = true;
            return;
        }
        var kontaktFehlt = KontaktFehlt();
        if (kontaktFehlt is not null)
        {
            Meldung = kontaktFehlt;
            MeldungIstFehler = true;
            return;
        }
        GeheZu(RechnungSchritt);
    }

    /// <summary>
    /// Only checks the letterhead; nothing is written here.
    /// </summary>
    private void SpeichereRechnung()
    {
        // „Ich drucke auf vorhandenem Papier“ ohne Bild – die Meldung sagt, was zu tun ist.
        if (BriefpapierAn && Drucker.Briefpapier.Seiten.Count == 0)
        {
            Meldung = "Bitte das Briefpapier als PDF wählen – oder den Schalter ausschalten.";
            MeldungIstFehler = true;
            return;
        }
        GeheZu(DanachSchritt);
    }

    /// <summary>
    /// An existing printer needs no saving. If the printer is still new after SpeichernBefehl, the
    /// save did not go through, and the printer's message is shown as an error.
    /// </summary>
    private bool SpeichereDrucker()
    {
        if (!Drucker.IstNeu)
        {
            return true;
        }
        Drucker.SpeichernBefehl.Execute(null);
        if (Drucker.IstNeu || Drucker.MeldungIstFehler)
        {
            Meldung = Drucker.Meldung;
            MeldungIstFehler = true;
            return false;
        }
        Meldung = string.Empty;
        MeldungIstFehler = false;
        Melde(nameof(Rechnungsordner));
        Melde(nameof(WeiterText));
        OrdnerOeffnenBefehl.MeldeAenderung();
        return true;
    }

    /// <summary>Was für den gewählten Drucker fehlt: der XRechnung-Empfänger der Firma – bei ZUGFeRD wird nichts gelesen.</summary>
    private string? KontaktFehlt()
    {
        if (Drucker.Format.Wert == ZugferdFormat.ZugferdEn16931 || _firma is null)
        {
            return null;
        }
        try
        {
            var stammdaten = StammdatenDienst.Lade(_verwaltung.Umgebung.StammdatenDateiFuer(_firma.Name));
            var fehlend = StammdatenValidator.ValidateXRechnung(stammdaten);
            return fehlend.Count == 0
                ? null
                : string.Join(Environment.NewLine, fehlend) + Environment.NewLine
                    + "Bitte mit „Zurück“ ergänzen – oder als Format ZUGFeRD wählen.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The printer is saved first. If the Windows printer is missing, it is created and the test
    /// print follows later through WindowsDruckerGeaendert; otherwise the test starts at once.
    /// </summary>
    private void Testdruck()
    {
        if (!SpeichereDrucker())
        {
            return;
        }
        if (Drucker.WindowsDruckerFehlt)
        {
            _testdruckNachWindows = true;
            Drucker.WindowsDruckerBefehl.Execute(null);
        }
        else
        {
            Drucker.TestdruckBefehl.Execute(null);
        }
    }
}

/// <summary>Ein Schritt der Zählerreihe: erledigt, aktuell oder zu tun.</summary>
public sealed record SchrittAnzeige(int Nummer, string Name, int Aktuell)
{
    /// <summary>
    /// Aktuell is the wizard's Schritt. With Aktuell 3, number 2 shows "✓ Drucker" and number 4
    /// shows "4 Danach".
    /// </summary>
    public bool Erledigt => Nummer < Aktuell;
    public bool IstAktuell => Nummer == Aktuell;

    public string Text => Erledigt ? "✓ " + Name : Nummer + " " + Name;
}
