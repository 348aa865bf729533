using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.Dienste;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Allgemein: Erscheinung (Design), Anwendungs-Einstellungen (Prüffenster, Fertig-Karte) und
/// Dienst (mit Windows starten). Ein Wert wird sofort gespeichert.
/// </summary>
public sealed class AllgemeinViewModel : ViewModelBasis
{
    private readonly IAutostart _autostart;
    private readonly IDienstSteuerung? _dienst;

    private bool _datenordnerMeldungIstFehler;
    private bool _wechselLaeuft;
    private bool _lizenzMeldungIstFehler;
    private readonly Arbeitsumgebung _umgebung;
    private bool _sucheLaeuft;
    private double _sucheProzent;
    private bool _lokalFragen;

    /// <summary>Frage vor dem Zurückstellen auf lokal, eine Stelle für Schaltfläche und Prüfung.</summary>
    public const string LokalFrage = "Wirklich zurück auf lokal? Dieser PC verlässt die Arbeitsgruppe und "
        + "arbeitet wieder nur mit seinen eigenen Daten; der Hintergrunddienst wird neu gestartet. "
        + "Die Daten im gemeinsamen Ordner bleiben unverändert.";

    private bool _sicherungMeldungIstFehler;
    private bool _sicherungLaeuft;
    private string _neuerDatenordner = string.Empty;
    private bool _firmenMitnehmen = true;
    private string _datenordnerMeldung = string.Empty;

    private string _neuerSchluessel = string.Empty;
    private string _lizenzMeldung = string.Empty;

    private string _updateMeldung = string.Empty;
    private string _sucheText = string.Empty;
    private bool _sucheUnbestimmt = true;
    private string _sicherungMeldung = string.Empty;

    /// <summary>
    /// Prüfung vor einem Eingriff in die Daten: bekommt, was geschehen soll, und wie es weitergeht.
    /// Liefert sie <c>false</c>, unterbleibt der Eingriff vorerst. Ohne Prüfung wird nicht gefragt.
    /// </summary>
    public System.Func<string, Action, bool>? VorEingriff { get; set; }

    /// <summary>
    /// Without a registered check every intervention is allowed, so a missing VorEingriff never
    /// blocks a switch or restore.
    /// </summary>
    private bool DarfEingreifen(string wohin, Action weiter)
        => VorEingriff?.Invoke(wohin, weiter) ?? true;

    /// <summary>
    /// When the check declines, nothing happens now; the check is handed a continuation that starts
    /// the switch later without awaiting it. The guard in WechsleDatenordnerAsync keeps that later
    /// run from overlapping one already in progress.
    /// </summary>
    private Task WechsleDatenordnerMitFrageAsync(string? neu)
        => DarfEingreifen("den Datenordner wechseln", () => _ = WechsleDatenordnerAsync(neu))
            ? WechsleDatenordnerAsync(neu)
            : Task.CompletedTask;

    public AllgemeinViewModel(Arbeitsumgebung umgebung, IAutostart autostart, IDienstSteuerung? dienst = null)
    {
        _umgebung = umgebung;
        _autostart = autostart;
        _dienst = dienst;
        DatenordnerUebernehmenBefehl = new AsyncBefehl(
            () => WechsleDatenordnerMitFrageAsync(NeuerDatenordner),
            () => !_wechselLaeuft && !string.IsNullOrWhiteSpace(NeuerDatenordner),
            e => DatenordnerFehler("Der Wechsel des Datenordners", e));
        // Going back to local is only possible while a shared folder is selected and no switch is
        // running.
        DatenordnerLokalBefehl = new Befehl(() => LokalFragen = true, () => !_wechselLaeuft && IstGemeinsam);
        // The question is hidden before switching. null as the target means back to local data
        // storage.
        DatenordnerLokalJaBefehl = new AsyncBefehl(() => { LokalFragen = false; return WechsleDatenordnerMitFrageAsync(null); },
            () => !_wechselLaeuft,
            e => DatenordnerFehler("Das Zurückstellen auf lokal", e));
        DatenordnerLokalAbbrechenBefehl = new Befehl(() => LokalFragen = false);
        SchluesselEintragenBefehl = new Befehl(TrageSchluesselEin, () => !string.IsNullOrWhiteSpace(NeuerSchluessel));
        JetztSuchenBefehl = new AsyncBefehl(
            SucheJetztAsync,
            () => !_sucheLaeuft,
            e => UpdateMeldung = FehlerText.Meldung("Die Suche nach Updates", e));
        JetztInstallierenBefehl = new Befehl(Installiere, () => UpdateBereit && !_sucheLaeuft);
    }

    /// <summary>Der Datenordner wurde gewechselt.</summary>
    public event Action? DatenordnerGewechselt;

    /// <summary>Das Programm beim Anmelden an Windows starten.</summary>
    public bool MitWindowsStarten
    {
        get => _autostart.IstAktiv;
        set { _autostart.Setze(value); Melde(nameof(MitWindowsStarten)); }
    }

    /// <summary>Das Prüffenster automatisch öffnen.</summary>
    public bool PrueffensterAutomatisch
    {
        // Every read loads the settings again. The value always reflects what is stored, not a
        // cached copy.
        get => OberflaechenEinstellungen.Lade(_umgebung).PrueffensterAutomatisch;
        set
        {
            // Geladen, geändert, gespeichert: andere Einstellungen bleiben unberührt.
            OberflaechenEinstellungen e = OberflaechenEinstellungen.Lade(_umgebung);
            e.PrueffensterAutomatisch = value;
            e.Speichere(_umgebung);
            Melde(nameof(PrueffensterAutomatisch));
        }
    }

    /// <summary>Die Fertig-Karte nach getaner Arbeit einblenden.</summary>
    public bool FertigKarteZeigen
    {
        get => OberflaechenEinstellungen.Lade(_umgebung).FertigKarteZeigen;
        set
        {
            OberflaechenEinstellungen e = OberflaechenEinstellungen.Lade(_umgebung);
            e.FertigKarteZeigen = value;
            e.Speichere(_umgebung);
            Melde(nameof(FertigKarteZeigen));
        }
    }

    /// <summary>Das gemerkte Design: hell oder dunkel. Wirkt sofort und wird gespeichert.</summary>
    public bool DunklesDesign
    {
        get => Erscheinungsbild.IstDunkel;
        set
        {
            string design = value ? "Dunkel" : "Hell";
            // The design is applied before saving. If saving throws, the new look is visible but
            // not persisted.
            Erscheinungsbild.Anwenden(design); // sofort
            OberflaechenEinstellungen e = OberflaechenEinstellungen.Lade(_umgebung);
            e.Design = design;
            e.Speichere(_umgebung);
            Melde(nameof(DunklesDesign));
        }
    }

    /// <summary>
    /// Die Lizenz: Rechte, Gültigkeit, die gezählten Arbeitsplätze und die Firmen im Datenordner.
    /// </summary>
    public string LizenzText
        => string.Join(Environment.NewLine, LizenzAnzeige.Zeilen(
            Lizenz.Von(_umgebung),
            Lizenz.Heute(_umgebung),
            ArbeitsplatzDienst.Lese(_umgebung).Select(e => e.Pc).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            LizenzAnzeige.FirmenImDatenordner(_umgebung)));

    /// <summary>Der Lizenzschlüssel, wie er von Hand eingetragen wird.</summary>
    public string NeuerSchluessel
    {
        get => _neuerSchluessel;
        set { if (Setze(ref _neuerSchluessel, value)) SchluesselEintragenBefehl.MeldeAenderung(); }
    }

    /// <summary>Rückmeldung nach dem Eintragen: die neue Lizenz, oder warum der Schlüssel abgelehnt wurde.</summary>
    public string LizenzMeldung { get => _lizenzMeldung; private set => Setze(ref _lizenzMeldung, value); }

    /// <summary>Ob <see cref="LizenzMeldung"/> eine Abweisung ist.</summary>
    public bool LizenzMeldungIstFehler { get => _lizenzMeldungIstFehler; private set => Setze(ref _lizenzMeldungIstFehler, value); }

    /// <summary>Den eingetragenen Schlüssel prüfen und speichern.</summary>
    public Befehl SchluesselEintragenBefehl { get; }

    internal void TrageSchluesselEin()
    {
        try
        {
            // ergebnis is used in both branches. On rejection, its Fehler text becomes the
            // message.
            bool gueltig = Lizenz.SpeichereSchluessel(_umgebung, NeuerSchluessel, out Lizenz ergebnis);
            LizenzMeldungIstFehler = !gueltig;
            LizenzMeldung = gueltig
                ? $"Lizenzschlüssel eingetragen: Lizenz {ergebnis.Lizenznummer}, {ergebnis.Bezeichnung()}."
                : ergebnis.Fehler;

            if (!gueltig)
            {
                return;
            }

            Protokoll.Info($"Lizenzschlüssel eingetragen (Lizenz {ergebnis.Lizenznummer}).");
            // Clearing the field through the setter also disables the enter command again.
            NeuerSchluessel = string.Empty; // der Schlüssel ist jetzt die Datei, nicht mehr das Feld
            Melde(nameof(LizenzText));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LizenzMeldungIstFehler = true;
            LizenzMeldung = "Der Schlüssel ließ sich nicht speichern: " + ex.Message;
        }
    }

    /// <summary>Im Internet nach Updates suchen.</summary>
    public bool UpdatesAusDemInternet
    {
        get => ProgrammStand.UpdateSuche(_umgebung).Aktiv;
        // Each setter saves both values, taking the other one from what is currently stored.
        set => SpeichereUpdates(value, Testgruppe);
    }

    /// <summary>Entwicklungsstände beim Suchen einschließen.</summary>
    public bool Testgruppe
    {
        get => ProgrammStand.UpdateSuche(_umgebung).IstTestgruppe;
        set => SpeichereUpdates(UpdatesAusDemInternet, value);
    }

    /// <summary>Stand und bereits geholtes Paket in einer Zeile.</summary>
    public string UpdateStandText => ProgrammStand.UpdateKurzText(_umgebung);

    /// <summary>Warum das letzte Update gescheitert ist; leer, solange alles glatt läuft.</summary>
    public string InstallationsFehler => ProgrammStand.GescheiterteInstallation(_umgebung);

    /// <summary>Ein Paket ist geholt und wartet auf die Installation.</summary>
    public bool UpdateBereit => ProgrammStand.BereitStand(_umgebung) is not null;

    /// <summary>Was die Suche gerade tut, für Menschen lesbar.</summary>
    public string SucheText
    {
        get => _sucheText;
        private set => Setze(ref _sucheText, value);
    }

    /// <summary>Zu welchem Teil die Suche fertig ist, in Prozent.</summary>
    public double SucheProzent
    {
        get => _sucheProzent;
        private set => Setze(ref _sucheProzent, value);
    }

    /// <summary>Ob der Fortschritt unbestimmt läuft, sonst zeigt der Balken <see cref="SucheProzent"/>.</summary>
    public bool SucheUnbestimmt
    {
        get => _sucheUnbestimmt;
        private set => Setze(ref _sucheUnbestimmt, value);
    }

    /// <summary>Ob gerade gesucht wird.</summary>
    public bool SucheLaeuft => _sucheLaeuft;
    /// <summary>Das bereitliegende Update jetzt installieren.</summary>
    public Befehl JetztInstallierenBefehl { get; }

    /// <summary>
    /// Zeile, Fertig-Stand und Fehler neu einlesen, nachdem im Hintergrund ein Ergebnis kam.
    /// </summary>
    public void AktualisiereUpdateStand()
    {
        Melde(nameof(UpdateStandText));
        Melde(nameof(UpdateBereit));
        Melde(nameof(InstallationsFehler));
        JetztInstallierenBefehl.MeldeAenderung();
    }

    private void Installiere()
    {
        string? fehler = StartViewModel.StarteUpdate();
        // A null result from StarteUpdate means the update was started; any other value is shown
        // as the reason it was not.
        UpdateMeldung = fehler ?? "Das Update läuft. Das Programm schließt sich gleich und öffnet sich danach wieder.";
    }

    /// <summary>Rückmeldung nach "Jetzt prüfen": was gefunden wurde, oder der Grund.</summary>
    public string UpdateMeldung
    {
        get => _updateMeldung;
        private set => Setze(ref _updateMeldung, value);
    }

    /// <summary>Einmal nachsehen, genau jetzt.</summary>
    public AsyncBefehl JetztSuchenBefehl { get; }

    private void SpeichereUpdates(bool aktiv, bool testgruppe)
    {
        try
        {
            ProgrammStand.SpeichereUpdateSuche(_umgebung, aktiv, testgruppe);
            UpdateMeldung = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) 
        {
            UpdateMeldung = "Die Einstellung ließ sich nicht speichern: " + ex.Message;
        }

        // Both properties are announced even after a failed save, so the view falls back to the
        // values actually stored.
        Melde(nameof(UpdatesAusDemInternet));
        Melde(nameof(Testgruppe));
    }

    private async Task SucheJetztAsync()
    {
        // _sucheLaeuft is set before the commands are notified, so that both search and install
        // read it as disabled.
        _sucheLaeuft = true;
        JetztSuchenBefehl.MeldeAenderung();
        JetztInstallierenBefehl.MeldeAenderung();
        UpdateMeldung = string.Empty;
        ZeigeFortschritt(new UpdateFortschritt(UpdatePhase.Suche, null, 0));
        Melde(nameof(SucheLaeuft));

        // Progress captures the current synchronisation context when it is created. Reports from
        // the background search therefore reach ZeigeFortschritt on the UI thread.
        var fortschritt = new Progress<UpdateFortschritt>(ZeigeFortschritt);
        try
        {
            // Die Suche läuft im Hintergrund, die Oberfläche zeigt den Fortschritt weiter an.
            string ergebnis = await Task.Run(() => ProgrammStand.JetztSuchen(_umgebung, fortschritt)).ConfigureAwait(true);
            UpdateMeldung = ergebnis;
        }
        finally
        {
            // Runs even when the search throws, so the search button is never left disabled.
            // Refreshing the update state afterwards re-enables install if a package arrived.
            _sucheLaeuft = false;
            Melde(nameof(SucheLaeuft));
            JetztSuchenBefehl.MeldeAenderung();
            AktualisiereUpdateStand();
        }
    }

    /// <summary>Den Fortschritt auf die Eigenschaften legen (Text, Prozent, ob unbestimmt).</summary>
    private void ZeigeFortschritt(UpdateFortschritt f)
    {
        SucheText = f.Text;
        // A missing percentage means indeterminate; the bar value then falls back to 0. For
        // example, Prozent null gives SucheUnbestimmt true and SucheProzent 0.
        SucheUnbestimmt = f.Prozent is null;
        SucheProzent = f.Prozent ?? 0;
    }

    /// <summary>Der fachliche Datenordner (Einstellungen, Ablage).</summary>
    public string Datenordner => _umgebung.DatenBasis();

    /// <summary>Ob ein gemeinsamer Datenordner gewählt ist.</summary>
    public bool IstGemeinsam => _umgebung.GewaehlterDatenordner() is not null;

    /// <summary>Die kurze Anzeige: gemeinsam oder lokal, dazu der Pfad.</summary>
    public string DatenordnerText
        => IstGemeinsam
            ? $"Gemeinsamer Datenordner: {Datenordner}"
            : $"Lokal auf diesem PC: {this.Datenordner}";

    /// <summary>Hinweis dazu, welche Ordner immer auf diesem PC bleiben.</summary>
    public string ArbeitsplatzText
        => $"PC „{Arbeitsplatz.Rechner}“, Benutzer „{Arbeitsplatz.Benutzer()}“. Eingang, „Zu prüfen“ und „Nicht verarbeitet“ bleiben immer auf diesem PC: {_umgebung.ArbeitsplatzBasis()}";

    /// <summary>Der Ordner, auf den gewechselt werden soll.</summary>
    public string NeuerDatenordner
    {
        get => _neuerDatenordner;
        set { if (Setze(ref _neuerDatenordner, value)) DatenordnerUebernehmenBefehl.MeldeAenderung(); }
    }

    /// <summary>Firmen aus dem alten Ordner mitnehmen.</summary>
    public bool FirmenMitnehmen { get => _firmenMitnehmen; set => Setze(ref _firmenMitnehmen, value); }

    /// <summary>Ergebnis des letzten Wechsels (Erfolg oder der Grund, warum es nicht ging).</summary>
    public string DatenordnerMeldung { get => _datenordnerMeldung; private set => Setze(ref _datenordnerMeldung, value); }

    /// <summary>Ob <see cref="DatenordnerMeldung"/> ein Fehler (statt Erfolg) ist.</summary>
    public bool DatenordnerMeldungIstFehler { get => _datenordnerMeldungIstFehler; private set => Setze(ref _datenordnerMeldungIstFehler, value); }

    /// <summary>Auf den eingetragenen Datenordner wechseln.</summary>
    public AsyncBefehl DatenordnerUebernehmenBefehl { get; }

    /// <summary>Zurück auf lokale Datenhaltung (zuerst Nachfrage).</summary>
    public Befehl DatenordnerLokalBefehl { get; }

    /// <summary>Die eigentliche Rückkehr nach lokal, nach der Nachfrage.</summary>
    public AsyncBefehl DatenordnerLokalJaBefehl { get; }

    /// <summary>Nachfrage abbrechen: den Ordner nicht verlassen.</summary>
    public Befehl DatenordnerLokalAbbrechenBefehl { get; }

    /// <summary>Ob die Nachfrage wegen dem Zurückstellen auf lokal zu sehen ist.</summary>
    public bool LokalFragen
    {
        get => _lokalFragen;
        private set => Setze(ref _lokalFragen, value);
    }

    private void DatenordnerFehler(string was, Exception ex)
    {
        DatenordnerMeldung = FehlerText.Meldung(was, ex);
        DatenordnerMeldungIstFehler = true;
    }

    internal async Task WechsleDatenordnerAsync(string? neu)
    {
        if (_wechselLaeuft)
        {
            return;
        }

        // The flag is set before notifying, because both commands read it in their CanExecute.
        _wechselLaeuft = true;
        DatenordnerUebernehmenBefehl.MeldeAenderung();
        DatenordnerLokalBefehl.MeldeAenderung();

        try
        {
            // The switch runs off the UI thread. The await resumes on the captured context, so the
            // property setters below run where the bindings expect them.
            DatenordnerErgebnis ergebnis = await Task.Run(() => DatenordnerDienst.Wechsle(_umgebung, neu, FirmenMitnehmen));
            // The error flag is set before the text so the view styles the new message correctly.
            // On failure, the entered folder is kept so it can be corrected.
            DatenordnerMeldungIstFehler = !ergebnis.Erfolgreich;
            if (!ergebnis.Erfolgreich)
            {
                DatenordnerMeldung = ergebnis.Meldung;
                return;
            }

            // Ein laufender Dienst wird neu gestartet, damit er den neuen Ordner verwendet.
            string meldung = ergebnis.Meldung;
            // Only a service that is currently running is restarted. A stopped service, or none at
            // all, keeps the message from DatenordnerDienst unchanged.
            if (_dienst is not null && _dienst.Zustand() == DienstZustand.Laeuft)
            {
                string? dienstfehler = await Task.Run(_dienst.StarteNeu);
                // The replacement only takes effect if the result message contains exactly this
                // sentence; otherwise the message stays as it was. If the restart fails, its error
                // text is appended instead.
                meldung = dienstfehler is null
                    ? meldung.Replace("Bitte den Dienst neu starten, damit er den neuen Ordner verwendet.", "Der Hintergrunddienst wurde neu gestartet.")
                    : meldung + " " + dienstfehler;
            }

            DatenordnerMeldung = meldung;
            // Clearing the field goes through the setter, which also re-evaluates the apply
            // command. With an empty field that command cannot run.
            NeuerDatenordner = string.Empty;
            Melde(nameof(Datenordner));
            Melde(nameof(IstGemeinsam));
            Melde(nameof(DatenordnerText));
            // The licence text depends on the data folder, because the workstations and companies
            // are read from it.
            Melde(nameof(LizenzText));
            DatenordnerGewechselt?.Invoke();
        }
        finally
        {
            // The flag is reset even when Wechsle throws. The exception then reaches the error
            // handler given to the AsyncBefehl in the constructor.
            _wechselLaeuft = false;
            DatenordnerUebernehmenBefehl.MeldeAenderung();
            DatenordnerLokalBefehl.MeldeAenderung();
        }
    }

    /// <summary>Zurückgeholt: die Firmen sind wieder da.</summary>
    public event Action FirmenZurueckgeholt;

    /// <summary>Dateiname des Vorschlags für die nächste Sicherung.</summary>
    public string SicherungDateiname => DatenordnerDienst.SicherungDateiname();

    /// <summary>Wann zuletzt gesichert wurde.</summary>
    public string SicherungText
    {
        get
        {
            DateTime? zuletzt = DatenordnerDienst.LetzteSicherung(_umgebung);
            // Without a recorded backup, a fixed text is shown instead of a date.
            return zuletzt is { } s
                ? $"Letzte Sicherung: {s:dd.MM.yyyy HH:mm}."
                : "Noch keine Sicherung.";
        }
    }

    /// <summary>Rückmeldung nach "Sichern…": was gesichert wurde, oder der Grund für das Ausbleiben.</summary>
    public string SicherungMeldung { get => _sicherungMeldung; private set => Setze(ref _sicherungMeldung, value); }

    /// <summary>Ob <see cref="SicherungMeldung"/> ein Fehler (statt Erfolg) ist.</summary>
    public bool SicherungMeldungIstFehler { get => _sicherungMeldungIstFehler; private set => Setze(ref _sicherungMeldungIstFehler, value); }

    internal async Task SichereAsync(string zielZip)
    {
        // One flag guards both backup and restore, so they never run at the same time. A second
        // request while one is running is silently dropped.
        if (_sicherungLaeuft)
        {
            return;
        }

        _sicherungLaeuft = true;
        try
        {
            int firmen = await Task.Run(() => DatenordnerDienst.Sichere(_umgebung, zielZip));
            SicherungMeldungIstFehler = false;
            // For example, firmen 1 gives "1 Firma" and firmen 3 gives "3 Firmen".
            SicherungMeldung = $"Gesichert: {(firmen == 1 ? "1 Firma" : $"{firmen} Firmen")} in {zielZip}. Bitte die Datei an einem anderen Ort aufbewahren (USB-Stick, Server, Cloud).";
            Melde(nameof(SicherungText));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            SicherungMeldungIstFehler = true;
            SicherungMeldung = "Die Sicherung ist fehlgeschlagen: " + ex.Message;
        }
        finally
        {
            _sicherungLaeuft = false;
        }
    }

    internal async Task HoleZurueckAsync(string zip)
    {
        if (_sicherungLaeuft)
        {
            return;
        }

        // The check runs before _sicherungLaeuft is set, so a declined request leaves backup and
        // restore free. The continuation re-enters this method from the top, including the guard
        // above.
        if (!DarfEingreifen("die Sicherung zurückholen", () => _ = HoleZurueckAsync(zip)))
        {
            return;
        }

        _sicherungLaeuft = true;
        try
        {
            SicherungsErgebnis ergebnis = await Task.Run(() => DatenordnerDienst.HoleZurueck(_umgebung, zip));
            SicherungMeldungIstFehler = false;
            string kopf = ergebnis.Firmen.Count == 0
                ? "Keine Firma angelegt."
                : "Zurückgeholt: " + string.Join(", ", ergebnis.Firmen) + ".";
            // The header line comes first, followed by each hint from the restore on its own line.
            SicherungMeldung = string.Join(Environment.NewLine, new[] { kopf }.Concat(ergebnis.Hinweise));
            Melde(nameof(LizenzText));
            // The event fires only when at least one company came back. An empty backup only
            // updates the message.
            if (ergebnis.Firmen.Count > 0)
            {
                FirmenZurueckgeholt?.Invoke();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
        {
            SicherungMeldungIstFehler = true;
            SicherungMeldung = "Die Sicherung ließ sich nicht zurückholen: " + ex.Message;
        }
        finally
        {
            _sicherungLaeuft = false;
        }
    }
}
