/*
 * Builds every view model of the main window from one VerwaltungsFassade, wires their events to
 * each other, and holds two pieces of shared state: the selected company (Firma) and the current
 * page (AktuelleSeite). Changing Firma passes the new value on to every page, and changing the
 * page refreshes whatever is shown. Company switches and navigation away from unsaved edits go
 * through DarfVerlassen, which works through the change bars one at a time and calls itself again
 * after each one is settled. Check windows come from PruefFabrik and are tracked in _offen and
 * PruefungOffen, so only one is open at a time; NachPruefung must run when that window closes.
 * Waiting documents are polled, and the first poll marks all of them as already shown, so only
 * later arrivals open automatically.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.Dienste;
using ElreTro.Pdf;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Der Programm-Rahmen: wenige thematische Ordner, die Pruefung als eigener
/// Arbeitsplatz und ein Seitenmenue mit Zaehlern.
/// </summary>
public sealed class HauptViewModel : ViewModelBasis
{
    /// <summary>
    /// The one facade passed to every child view model, so all pages share its Umgebung and profile
    /// list.
    /// </summary>
    private readonly VerwaltungsFassade _verwaltung;

    /// <summary>
    /// Die Ordnungsliste der Firmen fuer die Auswahl, nach Namen sortiert.
    /// </summary>
    public ObservableCollection<ProfilDatei> Firmen { get; } = new();

    /// <summary>
    /// Backing field for Firma. Assign through the property so that pages are told about the
    /// change.
    /// </summary>
    private ProfilDatei? _firma;
    /// <summary>
    /// Backing field for AktuelleSeite. The constructor sets it directly, which skips the setter's
    /// refresh and abort logic.
    /// </summary>
    private Seite _aktuelleSeite;
    /// <summary>
    /// Sobald true, läuft die Seite „Neue Firma …" gerade — bis zum
    /// Erfolg (Anlegen ist abgeschlossen) oder bis zum Abbruch
    /// (Assistent beendet, Navigation weg von der Belegübersicht).
    /// </summary>
    private bool _neueFirmaAktiv;
    /// <summary>
    /// Die Firma, die vor der Seite „Neue Firma …" gewählt war; beim Abbruch
    /// wird sie wieder gewählt.
    /// </summary>
    private ProfilDatei? _firmaVorNeu;

    /// <summary>Eine Prüfung nach der anderen – nie zwei gleichzeitig.</summary>
    public bool PruefungOffen { get; private set; }

    /// <summary>
    /// Das gerade geöffnete Prüffenster.
    /// </summary>
    private PruefViewModel? _offen;

    public Arbeitsumgebung Umgebung => _verwaltung.Umgebung;

    /// <summary>Wo das Handbuch liegt. Im Test ist nichts zu finden.</summary>
    public Func<string?> HandbuchPfad { get; set; } =
        () => Dienste.HandbuchOeffner.StandardPfad();

    /// <summary>Das Handbuch an der Windows-Stelle für seine Dateiart öffnen.</summary>
    public Action<string> OeffneDatei { get; set; } = HandbuchOeffner.OeffneMitWindows;

    /// <summary>
    /// PDF paths that were already opened or counted as present. The comparison ignores case, so
    /// "A.pdf" and "a.PDF" count as one entry. OeffneWartendeAutomatisch skips these paths.
    /// </summary>
    private readonly HashSet<string> _schonGezeigt = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The order of steps matters: child view models first, then their links to each other, then
    /// Seiten, then handlers that look pages up in Seiten, and finally LadeFirmen, which selects a
    /// company and notifies the pages.
    /// </summary>
    public HauptViewModel(VerwaltungsFassade verwaltung,
        Func<DruckerEinstellungen, string?>? windowsDruckerAnlegen = null,
        Func<DruckerEinstellungen, string?>? windowsDruckerEntfernen = null,
        IDienstSteuerung? dienst = null, IAutostart? autostart = null)
    {
        _verwaltung = verwaltung;
        // Default factory. The property is settable, so another factory can take its place.
        PruefFabrik = beleg =>
            new PruefViewModel(new PruefAnsichtDienst(_verwaltung.Umgebung), beleg);

        Start = new StartViewModel(_verwaltung, dienst);
        Belege = new BelegeViewModel(_verwaltung);
        Kunden = new KundenViewModel(new KundenDienst(_verwaltung));
        Archiv = new ArchivViewModel(_verwaltung.Umgebung);
        FirmenVerwaltung = new FirmenVerwaltungViewModel(_verwaltung);
        Einstellungen = new EinstellungenViewModel(
            new StammdatenViewModel(_verwaltung.Umgebung),
            new DruckerViewModel(_verwaltung, windowsDruckerAnlegen, windowsDruckerEntfernen),
            new AllgemeinViewModel(_verwaltung.Umgebung,
                autostart ?? new SpeicherAutostart(), dienst),
            FirmenVerwaltung, new LayoutsViewModel(_verwaltung));
        Diagnose = new DiagnoseViewModel(_verwaltung);
        // Attached only after both objects exist, because EinstellungenViewModel is built before
        // Diagnose.
        Einstellungen.Diagnose = Diagnose;
        Einrichtung = new EinrichtungsAssistentViewModel(_verwaltung,
            Einstellungen.Stammdaten, Einstellungen.Drucker, FirmenVerwaltung, Kunden);
        Start.Assistent = Einrichtung;
        Start.Belege = Belege;
        // A delegate, so Start reads the company name at the time of the call rather than once
        // here.
        Start.GewaehlteFirma = () => Firma?.Name;
        // Start gets the stricter exit gate, which also asks the open check window; the other
        // pages only get DarfVerlassen.
        Start.VorBeenden = DarfProgrammVerlassen;
        Einstellungen.Allgemein.VorEingriff = DarfVerlassen;
        FirmenVerwaltung.VorEingriff = DarfVerlassen;
        Start.EinrichtungFirmaWaehlen += name =>
        {
            // The name lookup ignores case, so "muster gmbh" matches "Muster GmbH". An unknown
            // name keeps the current company.
            Firma = Firmen.FirstOrDefault(p => string.Equals(p.Name, name,
                StringComparison.OrdinalIgnoreCase)) ?? Firma;
        };
        Einrichtung.Beendet += () =>
        {
            // Ending the wizard while the new-company mode runs counts as an abort, so the
            // previous company is selected again.
            if (_neueFirmaAktiv)
            {
                BrecheNeueFirmaAb();
            }

            Start.SchliesseAssistent();
        };
        Einrichtung.FirmaAngelegt += name =>
        {
            // Reloading while _neueFirmaAktiv is still true leaves Firma null. The next line then
            // selects the new company by name, and only after that is the mode ended.
            LadeFirmen();
            Firma = Firmen.FirstOrDefault(p => string.Equals(p.Name, name,
                StringComparison.OrdinalIgnoreCase)) ?? Firma;
            BeendeNeueFirmaModus();
        };
        FirmenVerwaltung.NeueFirmaAngefordert += StarteNeueFirma;
        // After an import the new company is selected, the Belege page is shown and the setup
        // wizard opens for it.
        FirmenVerwaltung.FirmaImportiert += name =>
        {
            LadeFirmen();
            Firma = Firmen.FirstOrDefault(p => string.Equals(p.Name, name,
                StringComparison.OrdinalIgnoreCase)) ?? Firma;
            BeendeNeueFirmaModus();
            ZeigeBelege();
            Start.OeffneAssistent();
        };
        // The command only raises the event. The view has to supply a file and call
        // OeffneERechnung.
        ERechnungOeffnenBefehl = new Befehl(() => ERechnungDateiGewuenscht?.Invoke());
        ERechnungPruefen = new ERechnungPruefenViewModel(_verwaltung.Umgebung, OeffneERechnung,
            ERechnungOeffnenBefehl);

        // The order of the pages matters: index 0 is the Belege page, which ZeigeBelege and the
        // start page rely on. All other pages are found by the type of their content.
        Seiten = new ObservableCollection<Seite>
        {
            new(BelegeTitel, "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M9 13 H16 M9 17 H16", Start),
            new(KundenTitel,
                "M12 12 A4 4 0 1 0 12 4 A4 4 0 0 0 12 12 Z M4 21 C4 16 8 14 12 14 C16 14 20 16 20 21",
                Kunden),
            new(ArchivTitel, "M4 5 H20 V9 H4 Z M5 9 V19 H19 V9 M10 13 H14", Archiv),
            new(ERechnungPruefenTitel,
                "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M9 14 L11.5 16.5 L16 11.5",
                ERechnungPruefen),
            new(EinstellungenTitel,
                "M4 7 H20 M4 17 H20 M9 4 V10 M15 14 V20", Einstellungen),
        };
        var belegeSeite = Seiten[0];
        Start.PropertyChanged += (_, e) =>
        {
            // Only a change of AnzahlWartend updates the badge. The list itself is reread only
            // when the Belege overview is visible.
            if (e.PropertyName != nameof(StartViewModel.AnzahlWartend)) return;
            belegeSeite.Zahl = Start.AnzahlWartend;
            if (AktuelleSeite?.Inhalt is StartViewModel) Belege.Aktualisiere();
        };

        // Shared by two events. It rereads the companies and refreshes every page that holds
        // company data.
        void FirmenNeuLaden()
        {
            Start.Aktualisiere(vollstaendig: true);
            LadeFirmen();
            Diagnose.Aktualisiere();
            Belege.Aktualisiere();
            Kunden.Aktualisiere();
            Archiv.Aktualisiere();
        }

        Einstellungen.Allgemein.DatenordnerGewechselt += () =>
        {
            // SetzeTaktZurueck runs before the reload, so every page reloads only after that
            // reset.
            ArbeitsplatzDienst.SetzeTaktZurueck();
            FirmenNeuLaden();
        };
        Einstellungen.Allgemein.FirmenZurueckgeholt += FirmenNeuLaden;
        // Set on the field, not the property, so nothing is refreshed before the pages are fully
        // wired.
        _aktuelleSeite = Seiten[0];
        Start.PruefenAngefordert += OeffnePruefung;
        // Der Windows-Dienst spricht aus einem eigenen Thread.
        if (OperatingSystem.IsWindows())
        {
            // The event arrives on another thread, so Post moves the work to the UI thread before
            // view-model state is touched. The message also reaches the open check window, if
            // there is one.
            WindowsDruckerDienst.MailFehlgeschlagen += meldung =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    Start.Hinweis = meldung;
                    _offen?.ZeigeMailFehler(meldung);
                });
            Start.LaeuftAlsAdministrator = WindowsDruckerDienst.LaeuftAlsAdministrator();
        }
        Belege.PruefenAngefordert += OeffnePruefung;
        Belege.ERechnungPruefenAngefordert += PruefeEigeneERechnung;
        // A null name only rereads the list. A name selects that company, suggests the name in the
        // master data and opens the Einstellungen page on tab 0.
        FirmenVerwaltung.FirmenGeaendert += name =>
        {
            LadeFirmen();
            if (name == null) return;
            Firma = Firmen.FirstOrDefault(p => string.Equals(p.Name, name,
                StringComparison.OrdinalIgnoreCase)) ?? Firma;
            Einstellungen.Stammdaten.SchlageNamenVor(name);
            Einstellungen.Reiter = 0;
            AktuelleSeite = Seiten.First(s => s.Inhalt is EinstellungenViewModel);
        };
        Start.GeheZuAngefordert += GeheZu;
        Start.KundenZeigenAngefordert += (firma, namen, grund) =>
        {
            // Navigation comes first, so the company switch happens before the customer list is
            // filtered.
            GeheZu(UebersichtZiel.Kunden, firma);
            Kunden.ZeigeNur(namen, grund);
        };
        Start.LayoutZeigenAngefordert += (firma, layout) =>
        {
            GeheZu(UebersichtZiel.Layouts, firma);
            Einstellungen.Layouts.WaehleVorlage(layout);
        };
        Start.EinrichtenAngefordert += StarteNeueFirma;
        // The callback refuses (returns false) while a check is open.
        Layouts.LayoutBearbeiten = OeffneLayoutBearbeitung;
        // Diagnose tab 0 loads the protocol; tab 1 does not.
        ProtokollBefehl = new Befehl(() => ZeigeDiagnose(0));
        UeberBefehl = new Befehl(() => ZeigeDiagnose(1));
        LizenzBefehl = new Befehl(() => GeheZu(UebersichtZiel.Lizenz, null));
        HandbuchBefehl = new Befehl(OeffneHandbuch);
        // SupportMail builds a mailto URI, and OeffneDatei hands it to the system.
        SupportBefehl = new Befehl(() => OeffneDatei(SupportMail()));
        // Umschalten zwischen hellem und dunklem Design.
        DesignBefehl = new Befehl(() =>
        {
            // DesignSymbol and DesignText are both derived from DunklesDesign, so both are
            // announced after the toggle.
            Einstellungen.Allgemein.DunklesDesign = !Einstellungen.Allgemein.DunklesDesign;
            Melde(nameof(DesignSymbol));
            Melde(nameof(DesignText));
        });
        Einrichtung.DesignGeaendert += () =>
        {
            Melde(nameof(DesignSymbol));
            Melde(nameof(DesignText));
        };
        // Eine Änderungsleiste je Stelle (Stammdaten, Drucker, Kunden) ->
        // die Seiten im Menü zeigen ungespeicherte Änderungen an.
        foreach (var leiste in new[] { Einstellungen.Stammdaten.Leiste,
            Einstellungen.Drucker.Leiste, Kunden.Leiste })
        {
            // A change in any bar recomputes both menu flags. The Einstellungen flag combines the
            // Stammdaten and Drucker bars.
            leiste.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(AenderungsLeiste.HatAenderungen)) return;
                Seiten.First(s => s.Inhalt is EinstellungenViewModel).Ungespeichert =
                    Einstellungen.Stammdaten.Leiste.HatAenderungen
                    || Einstellungen.Drucker.Leiste.HatAenderungen;
                Seiten.First(s => s.Inhalt is KundenViewModel).Ungespeichert =
                    Kunden.Leiste.HatAenderungen;
            };
        }

        // With no prior selection, this picks the first company in name order, or null if there
        // are none.
        LadeFirmen();
        Belege.Aktualisiere();
    }

    /// <summary>
    /// The same three bars that DarfVerlassen checks, in the same order.
    /// </summary>
    public bool HatUngespeicherteAenderungen =>
        Einstellungen.Stammdaten.Leiste.HatAenderungen
        || Einstellungen.Drucker.Leiste.HatAenderungen
        || Kunden.Leiste.HatAenderungen;

    /// <summary>Die Sperre bei einem Eingriff fuer eine andere Firma oder Aenderung.</summary>
    public bool DarfVerlassen(string wohin, Action weiter)
    {
        // The bars are checked in the order Stammdaten, Drucker, Kunden. For the first bar with
        // changes, its page is shown and the decision goes to that bar's Darf. The continuation
        // runs DarfVerlassen again, so with both Stammdaten and Kunden changed, Kunden is asked
        // only after Stammdaten is settled, and weiter runs last.
        if (Einstellungen.Stammdaten.Leiste.HatAenderungen)
        {
            AktuelleSeite = Seiten.First(s => s.Inhalt is EinstellungenViewModel);
            Einstellungen.Reiter = 0;
            return Einstellungen.Stammdaten.Leiste.Darf(wohin, () =>
            { if (DarfVerlassen(wohin, weiter)) weiter(); });
        }

        if (Einstellungen.Drucker.Leiste.HatAenderungen)
        {
            AktuelleSeite = Seiten.First(s => s.Inhalt is EinstellungenViewModel);
            // Tab 1 is the printer tab, as in GeheZu.
            Einstellungen.Reiter = 1;
            return Einstellungen.Drucker.Leiste.Darf(wohin, () =>
            { if (DarfVerlassen(wohin, weiter)) weiter(); });
        }

        if (Kunden.Leiste.HatAenderungen)
        {
            AktuelleSeite = Seiten.First(s => s.Inhalt is KundenViewModel);
            // Kunden has no tabs, so only the page is switched.
            return Kunden.Leiste.Darf(wohin, () => { if (DarfVerlassen(wohin, weiter)) weiter(); });
        }

        // No bar has changes, so the caller may proceed at once.
        return true;
    }

    /// <summary>Ist gerade eine Prüfung mit offener Arbeit geöffnet?</summary>
    public bool HatOffenePruefarbeit => _offen?.HatOffeneArbeit ?? false;

    /// <summary>
    /// Die Sperre beim Programmende: Erst die laufenden Änderungen, dann die
    /// offene Arbeit im Prüffenster.
    /// </summary>
    public bool DarfProgrammVerlassen(string wohin, Action weiter)
    {
        // Unsaved changes are checked first; only after they are cleared does the open work in the
        // check window get asked, so a continuation from the bars comes back here before weiter.
        if (!DarfVerlassen(wohin, () => { if (DarfProgrammVerlassen(wohin, weiter)) weiter(); }))
            return false;
        // A local copy, so the check and the calls below use one reference.
        var offen = _offen;
        if (offen != null && offen.HatOffeneArbeit)
        {
            // The window is brought forward and given weiter, so it can continue the exit itself;
            // until then the exit is held back.
            PruefFensterNachVorn?.Invoke(offen);
            offen.FrageVorSchliessen(weiter);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Der Firmenwechsel: Nur wer gehen darf, kommt auch weg.
    /// </summary>
    public void WaehleFirma(ProfilDatei firma)
    {
        // Reselecting the same object does nothing and asks no bar.
        if (ReferenceEquals(firma, Firma)) return;
        // If a bar holds things up, its continuation sets the company later. If all is clear, the
        // next line sets it at once.
        if (!DarfVerlassen("zur Firma „" + firma.Name + "“ wechseln", () => Firma = firma)) return;
        Firma = firma;
    }

    private void ZeigeBelege() => AktuelleSeite = Seiten[0];

    public event Action<int>? DiagnoseFensterOeffnen;
    private void ZeigeDiagnose(int reiter)
    {
        // The tab is set before the refresh. Only tab 0 also loads the protocol, and the event
        // lets the view open the window.
        Diagnose.Reiter = reiter;
        Diagnose.Aktualisiere();
        if (reiter == 0) Diagnose.LadeProtokoll();
        DiagnoseFensterOeffnen?.Invoke(reiter);
    }

    public Befehl ERechnungOeffnenBefehl { get; }
    public event Action? ERechnungDateiGewuenscht;
    public event Action<ERechnungAnsichtViewModel>? ERechnungAnzeigen;

    public Befehl ProtokollBefehl { get; }

    public void OeffneERechnung(string pfad)
    {
        try
        {
            // On success an earlier error message is cleared. Results with a non-empty
            // Kurzergebnis are remembered on the check page.
            var geladen = ERechnungBetrachter.Oeffne(pfad);
            ERechnungPruefen.Meldung = string.Empty;
            var fenster = new ERechnungAnsichtViewModel(geladen);
            fenster.Geprueft += f =>
            {
                if (f.Kurzergebnis.Length > 0) ERechnungPruefen.Merke(f);
            };
            ERechnungAnzeigen?.Invoke(fenster);
        }
        catch (ERechnungLeseException ex)
        {
            // On a read error the check page is shown with the file name and the message, for
            // example "rechnung.xml: …". Only ERechnungLeseException is caught here.
            ZeigeERechnungPruefen();
            ERechnungPruefen.Meldung = Path.GetFileName(pfad) + ": " + ex.Message;
        }
    }

    public void ZeigeERechnungPruefen() =>
        AktuelleSeite = Seiten.First(s => s.Inhalt is ERechnungPruefenViewModel);

    private void PruefeEigeneERechnung(BelegZeile zeile)
    {
        var pfad = zeile.Eintrag.Datei;
        try
        {
            // Results are stored against this document's path through Belege. A read error goes to
            // ExportMeldung and leaves the current page unchanged.
            var geladen = ERechnungBetrachter.Oeffne(pfad);
            var fenster = new ERechnungAnsichtViewModel(geladen, true);
            fenster.Geprueft += f =>
            {
                if (f.Kurzergebnis.Length > 0) Belege.MerkePruefung(pfad, f.Stufe, f.Kurzergebnis);
            };
            ERechnungAnzeigen?.Invoke(fenster);
        }
        catch (ERechnungLeseException ex)
        {
            Belege.ExportMeldung = Path.GetFileName(pfad) + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Die Belegliste neu lesen, wenn sie gerade angezeigt wird und sich geändert hat.
    /// </summary>
    public void AktualisiereBelegeWennGeaendert()
    {
        // Only while the Belege overview is visible.
        if (AktuelleSeite?.Inhalt is StartViewModel)
            Belege.AktualisiereWennGeaendert();
    }

    /// <summary>Die Belegliste im Hintergrund prüfen; nur bei einer Änderung lesen.</summary>
    public async Task AktualisiereBelegeWennGeaendertImHintergrund()
    {
        // Nothing is done on other pages. Errors are logged instead of thrown, so a background
        // caller never sees them.
        if (AktuelleSeite?.Inhalt is not StartViewModel) return;
        try
        {
            if (await Belege.GeaendertImHintergrund()) Belege.Aktualisiere();
        }
        catch (Exception ex)
        {
            Protokoll.Fehler($"Belegliste im Hintergrund prüfen fehlgeschlagen: {ex.Message}");
        }
    }

    public Befehl UeberBefehl { get; }
    public Befehl LizenzBefehl { get; }
    /// <summary>Fehlersuche und Unterstützung.</summary>
    public Befehl HandbuchBefehl { get; }
    public Befehl SupportBefehl { get; }

    /// <summary>
    /// Ein mailto: mit den Angaben, die zur Fehlersuche gehören – nach außen
    /// geht nichts, solange der Benutzer die Mail nicht selbst absendet.
    /// </summary>
    public string SupportMail()
    {
        // CRLF line breaks. The empty lines leave room for the user's text above the diagnostic
        // block.
        const string n = "\r\n";
        var text = string.Join(n,
            "Guten Tag,",
            "",
            "mein Anliegen:",
            "",
            "",
            "",
            "---",
            $"Version: {Diagnose.Version}",
            $"PC: {Diagnose.Rechner}",
            $"Benutzer: {Diagnose.Benutzer}",
            $"Datenordner: {Diagnose.DatenordnerText}",
            $"Firma: {Firma?.Name ?? "–"}");
        // Subject and body are percent-encoded with Uri.EscapeDataString, so spaces, umlauts and
        // line breaks stay intact inside the URI.
        return $"mailto:support@beispiel-support.example?subject={Uri.EscapeDataString("E-Rechnungsfux: Anfrage an den Support")}" +
               $"&body={Uri.EscapeDataString(text)}";
    }

    /// <summary>
    /// Das Handbuch öffnen. Fehlt es, erscheint die Meldung in der Firmenverwaltung.
    /// </summary>
    private void OeffneHandbuch()
    {
        // The path function and the opener are passed on. An error text is shown as a message in
        // the company administration.
        HandbuchOeffner.Oeffne(HandbuchPfad, OeffneDatei,
            text => FirmenVerwaltung.ZeigeMeldung(text, true));
    }

    public Befehl DesignBefehl { get; }
    /// <summary>
    /// Symbol and text name the design that a click switches to: in dark mode they offer the light
    /// one.
    /// </summary>
    public string DesignSymbol => Einstellungen.Allgemein.DunklesDesign ? "☀" : "☾";
    public string DesignText => Einstellungen.Allgemein.DunklesDesign
        ? "Helles Design" : "Dunkles Design";

    /// <summary>
    /// Anlage einer neuen Firma: Ohne Firmen öffnet sich der Assistent, sonst
    /// läuft die Seite „Neue Firma …".
    /// </summary>
    public void StarteNeueFirma()
    {
        // The Belege page is shown first. With no companies the wizard opens and the mode is not
        // entered.
        ZeigeBelege();
        FirmenVerwaltung.SchliesseLeiste();
        if (Firmen.Count == 0)
        {
            Start.OeffneAssistent();
            return;
        }

        // The previous company is stored only on the first entry, so a second call does not
        // overwrite it with the null set below.
        if (!_neueFirmaAktiv) _firmaVorNeu = Firma;
        _neueFirmaAktiv = true;
        Start.NeueFirmaLaeuft = true;
        // Setting null tells every page that no company is selected during the setup.
        Firma = null;
        Einrichtung.Starte();
    }

    /// <summary>
    /// Abbruch der Seite „Neue Firma …": Kehrt zur vorher gewählten Firma zurück.
    /// </summary>
    private void BrecheNeueFirmaAb()
    {
        // Captured before BeendeNeueFirmaModus clears it. The lookup is by name because Firmen may
        // have been reloaded in the meantime. Otherwise the first company is chosen, or null if
        // the list is empty.
        var zurueck = _firmaVorNeu;
        BeendeNeueFirmaModus();
        Firma = Firmen.FirstOrDefault(p => zurueck != null &&
            string.Equals(p.Name, zurueck.Name, StringComparison.OrdinalIgnoreCase))
            ?? Firmen.FirstOrDefault();
    }

    private void BeendeNeueFirmaModus()
    {
        // The flag is cleared before Start refreshes, so Start no longer sees the setup as
        // running.
        _neueFirmaAktiv = false;
        _firmaVorNeu = null;
        Start.NeueFirmaLaeuft = false;
        Start.Aktualisiere(vollstaendig: true);
    }

    /// <summary>
    /// Aus der Uebersicht: Der Bereich, wo die Arbeit steht – in der gewaehlten Firma.
    /// </summary>
    public void GeheZu(UebersichtZiel ziel, string? firma)
    {
        // An unknown company name leaves the selection as it is; only the page changes.
        if (firma != null)
        {
            var zielFirma = Firmen.FirstOrDefault(f =>
                string.Equals(f.Name, firma, StringComparison.OrdinalIgnoreCase));
            if (zielFirma != null) Firma = zielFirma;
        }

        // Einstellungen tabs: 0 Stammdaten, 1 Drucker, 2 Layouts, 3 for Lizenz, Diagnose and
        // Programm. Diagnose and Programm differ only in DiagnoseZeigen. Any other value changes
        // no page.
        switch (ziel)
        {
            // Ohne Firma die Anlage, sonst die Stammdaten.
            case UebersichtZiel.FirmaAnlegen:
                // With no company yet, creation starts; otherwise the master data open.
                if (Firmen.Count == 0)
                {
                    StarteNeueFirma();
                }
                else
                {
                    AktuelleSeite =
                        Seiten.First(s => s.Inhalt is EinstellungenViewModel);
                    Einstellungen.Reiter = 0;
                }
                break;
            case UebersichtZiel.Stammdaten:
                AktuelleSeite =
                    Seiten.First(s => s.Inhalt is EinstellungenViewModel);
                Einstellungen.Reiter = 0;
                break;
            // Die Seite „Einstellungen", Reiter Drucker.
            case UebersichtZiel.Drucker:
                AktuelleSeite =
                    Seiten.First(s => s.Inhalt is EinstellungenViewModel);
                Einstellungen.Reiter = 1;
                break;
            case UebersichtZiel.Layouts:
                AktuelleSeite =
                    Seiten.First(s => s.Inhalt is EinstellungenViewModel);
                Einstellungen.Reiter = 2;
                break;
            case UebersichtZiel.Kunden:
                AktuelleSeite = Seiten.First(s => s.Inhalt is KundenViewModel);
                break;
            case UebersichtZiel.Lizenz:
                AktuelleSeite =
                    Seiten.First(s => s.Inhalt is EinstellungenViewModel);
                Einstellungen.Reiter = 3;
                break;
            case UebersichtZiel.Diagnose:
            case UebersichtZiel.Programm:
                AktuelleSeite =
                    Seiten.First(s => s.Inhalt is EinstellungenViewModel);
                Einstellungen.Reiter = 3;
                Einstellungen.DiagnoseZeigen = ziel == UebersichtZiel.Diagnose;
                break;
            case UebersichtZiel.Belege:
                ZeigeBelege();
                break;
        }
    }

    public event Action<PruefViewModel>? PruefFensterOeffnen;
    public Func<WartenderBeleg, PruefViewModel> PruefFabrik { get; set; }

    public event Action<PruefViewModel>? PruefFensterNachVorn;

    /// <summary>
    /// Reads the profiles fresh on each call. It runs on the thread pool when
    /// OeffneWartendeImHintergrund calls it.
    /// </summary>
    private IReadOnlyList<WartenderBeleg> WartendeJetzt() =>
        WartendeBelege.Finde(_verwaltung.Umgebung, _verwaltung.LadeProfile());

    /// <summary>
    /// Beim ersten Durchlauf gelten alle schon wartenden Belege als gezeigt.
    /// </summary>
    private bool _startStandErfasst;
    /// <summary>Läuft gerade eine Lesung der wartenden Belege im Hintergrund?</summary>
    private bool _wartendeLaeuft;

    private void OeffnePruefung(WartenderBeleg beleg)
    {
        // A file that has vanished is treated like a finished check, so the state and lists are
        // refreshed instead of opening a window; an open window keeps its state.
        if (!File.Exists(beleg.PdfPfad))
        {
            // A missing file with no window open resets and refreshes through NachPruefung. With a
            // window open, only Start and Belege are refreshed, so the window keeps its state.
            if (!PruefungOffen) NachPruefung();
            else { Start.Aktualisiere(vollstaendig: true); Belege.Aktualisiere(); }
            return;
        }
        // Marked as shown, so automatic opening does not bring this document up again.
        _schonGezeigt.Add(beleg.PdfPfad);
        if (PruefungOffen && _offen != null)
        {
            // In layout mode the window first asks whether to leave it; the continuation gives it
            // back its list function. Otherwise it simply switches document. In both cases no
            // second window opens.
            if (_offen.IstLayoutModus)
            {
                var layoutFenster = _offen;
                layoutFenster.FrageLayoutBeenden(beleg,
                    () => layoutFenster.Belegliste = WartendeJetzt);
            }
            else _offen.WechsleZu(beleg);
            PruefFensterNachVorn?.Invoke(_offen);
            return;
        }

        // Set before the window exists, so calls made in the meantime find a check already open.
        PruefungOffen = true;
        var fenster = PruefFabrik(beleg);
        fenster.Belegliste = WartendeJetzt;
        // Each finished document refreshes Start and Belege, so badge and list match.
        fenster.BelegErledigt += _ =>
        {
            Start.Aktualisiere(vollstaendig: true);
            Belege.Aktualisiere();
        };
        // Fix requests from the window navigate the main window.
        fenster.BehebungAngefordert += GeheZuBehebung;
        _offen = fenster;
        PruefFensterOeffnen?.Invoke(fenster);
    }

    /// <summary>
    /// Aus der Prüfung: Zur genannten Firma und dort die Stelle, die die Störung behebt.
    /// </summary>
    private void GeheZuBehebung(UebersichtZiel ziel, string firma, string kunde, string layout)
    {
        // Empty customer or layout names only navigate, without filtering or choosing a template.
        GeheZu(ziel, firma);
        if (ziel == UebersichtZiel.Kunden && kunde.Length > 0)
            Kunden.ZeigeNur([kunde], "Angaben fehlen");
        else if (ziel == UebersichtZiel.Layouts && layout.Length > 0)
            Layouts.WaehleVorlage(layout);
    }

    /// <summary>
    /// Öffnet einen Beleg zum Bearbeiten eines Layouts, sofern keine Prüfung offen ist.
    /// </summary>
    private bool OeffneLayoutBearbeitung(WartenderBeleg beleg)
    {
        // Unlike OeffnePruefung, this sets no Belegliste and wires no fix requests. Returns false
        // while a check is open.
        if (PruefungOffen) return false;
        PruefungOffen = true;
        var fenster = PruefFabrik(beleg);
        fenster.BelegErledigt += _ =>
        {
            Start.Aktualisiere(vollstaendig: true);
            Belege.Aktualisiere();
        };
        _offen = fenster;
        PruefFensterOeffnen?.Invoke(fenster);
        return true;
    }

    /// <summary>Den nächsten neuen wartenden Beleg automatisch zur Prüfung öffnen.</summary>
    public void OeffneWartendeAutomatisch() =>
        OeffneWartendeAutomatisch(WartendeJetzt());

    /// <summary>
    /// Die wartenden Belege im Hintergrund lesen und danach den nächsten neuen öffnen.
    /// </summary>
    public async Task OeffneWartendeImHintergrund()
    {
        // A second call while a read is still running returns at once. The flag is reset in
        // finally, even after an error.
        if (_wartendeLaeuft) return;
        _wartendeLaeuft = true;
        try
        {
            // The reading happens on the thread pool; only the opening follows after the await.
            var wartende = await Task.Run(WartendeJetzt);
            OeffneWartendeAutomatisch(wartende);
        }
        catch (Exception ex)
        {
            Protokoll.Fehler($"Wartende Belege im Hintergrund lesen fehlgeschlagen: {ex.Message}");
        }
        finally
        {
            _wartendeLaeuft = false;
        }
    }

    private void OeffneWartendeAutomatisch(IReadOnlyList<WartenderBeleg> wartende)
    {
        // First pass: every document present now counts as shown, so documents already waiting at
        // start do not open by themselves. With A and B at start and later A, B, C, only C opens.
        if (!_startStandErfasst)
        {
            _startStandErfasst = true;
            foreach (var b in wartende) _schonGezeigt.Add(b.PdfPfad);
        }
        // With a window open, its list is updated and every current document is marked as shown,
        // so arrivals during a check do not pop up afterwards.
        if (PruefungOffen && _offen != null)
        {
            _offen.AktualisiereBelegliste(wartende);
            foreach (var b in wartende) _schonGezeigt.Add(b.PdfPfad);
            return;
        }
        // Nothing opens automatically without a subscriber that shows the window, or with the
        // setting turned off.
        if (PruefungOffen || PruefFensterOeffnen == null
            || !Einstellungen.Allgemein.PrueffensterAutomatisch) return;
        // The first document in list order that has not yet been shown.
        var eine = wartende.FirstOrDefault(b => !_schonGezeigt.Contains(b.PdfPfad));
        if (eine == null) return;
        Start.Aktualisiere();
        OeffnePruefung(eine);
    }

    /// <summary>
    /// Overload whose signature matches Action&lt;PruefViewModel&gt;. The argument is not used.
    /// </summary>
    public void NachPruefung(PruefViewModel letzte) => NachPruefung();

    /// <summary>
    /// Must run when the check window closes; otherwise PruefungOffen stays true and no further
    /// check can open.
    /// </summary>
    public void NachPruefung()
    {
        PruefungOffen = false;
        _offen = null;
        Start.Aktualisiere(vollstaendig: true);
        Belege.Aktualisiere();
        Kunden.Aktualisiere();
        Layouts.Aktualisiere();
    }

    public StartViewModel Start { get; }
    public KundenViewModel Kunden { get; }
    public ArchivViewModel Archiv { get; }
    public ERechnungPruefenViewModel ERechnungPruefen { get; }
    public BelegeViewModel Belege { get; }
    public EinstellungenViewModel Einstellungen { get; }
    public LayoutsViewModel Layouts => Einstellungen.Layouts;
    public DiagnoseViewModel Diagnose { get; }
    public EinrichtungsAssistentViewModel Einrichtung { get; }
    public FirmenVerwaltungViewModel FirmenVerwaltung { get; }

    public ObservableCollection<Seite> Seiten { get; }
    /// <summary>
    /// Die Ordnung im Seitenmenue: Belege als Eingang und Schaltzentrale zugleich.
    /// </summary>
    public const string BelegeTitel = "Belege";
    public const string KundenTitel = "Kunden";
    public const string ArchivTitel = "Archiv";
    public const string ERechnungPruefenTitel = "E-Rechnung prüfen";
    public const string EinstellungenTitel = "Einstellungen";

    public Seite AktuelleSeite
    {
        get => _aktuelleSeite;
        set
        {
            // Setze returns false for an unchanged value, and then nothing else happens.
            if (!Setze(ref _aktuelleSeite, value)) return;
            // Weg von „Neue Firma …" zu etwas anderem als der Belegübersicht: Die
            // Anlage wird abgebrochen.
            if (_neueFirmaAktiv && value?.Inhalt is not StartViewModel) BrecheNeueFirmaAb();
            // Each page is refreshed as it is shown. The layouts are refreshed only when tab 2 is
            // active.
            if (value?.Inhalt is StartViewModel) Belege.Aktualisiere();
            else if (value?.Inhalt is KundenViewModel kunden) kunden.Aktualisiere();
            else if (value?.Inhalt is ArchivViewModel archiv) archiv.BeimAnzeigen();
            else if (value?.Inhalt is EinstellungenViewModel stBasis && stBasis.Reiter == 2)
                stBasis.Layouts.Aktualisiere();
        }
    }

    public ProfilDatei? Firma
    {
        get => _firma;
        set
        {
            // First the pages in Seiten that implement IFirmenSeite, then the view models outside
            // the menu. Start gets no argument and reads the name through GewaehlteFirma.
            if (!Setze(ref _firma, value)) return;
            foreach (var seite in Seiten.Select(s => s.Inhalt).OfType<IFirmenSeite>())
                seite.FirmaGewechselt(value);
            Diagnose.FirmaGewechselt(value);
            FirmenVerwaltung.FirmaGewechselt(value);
            Einrichtung.FirmaGewechselt(value);
            Start.FirmaGewechselt();
            Melde(nameof(FirmenKnopfText));
        }
    }

    /// <summary>Die Firmenauswahl erscheint, sobald es Firmen gibt.</summary>
    public bool FirmenauswahlSichtbar => Firmen.Count > 0;
    /// <summary>
    /// The button shows the company name. Without a selection it reads "Firma anlegen" when the
    /// list is empty, and "Firma wählen" when it is not.
    /// </summary>
    public string FirmenKnopfText => Firma?.Name
        ?? (Firmen.Count == 0 ? "Firma anlegen" : "Firma wählen");

    /// <summary>
    /// Die Firmenliste neu lesen; die bisher gewählte Firma bleibt gewählt,
    /// sonst die erste. Während der Anlage einer neuen Firma ist keine gewählt.
    /// </summary>
    public void LadeFirmen()
    {
        // The name is kept because the reload creates new ProfilDatei objects. With "Beta"
        // selected before, and Alpha and Beta after, Beta stays selected; if Beta is gone, Alpha
        // is chosen. During the new-company mode the result is null.
        var vorher = Firma?.Name;
        Firmen.Clear();
        foreach (var p in _verwaltung.LadeProfile().OrderBy(p => p.Name,
                     StringComparer.OrdinalIgnoreCase))
            Firmen.Add(p);
        Firma = _neueFirmaAktiv ? null
            : Firmen.FirstOrDefault(p => string.Equals(p.Name, vorher,
                StringComparison.OrdinalIgnoreCase)) ?? Firmen.FirstOrDefault();
        // Both values depend on Firmen.Count, so both are announced after the list changes.
        Melde(nameof(FirmenauswahlSichtbar));
        Melde(nameof(FirmenKnopfText));
        Start.Aktualisiere(vollstaendig: true);
    }
}
