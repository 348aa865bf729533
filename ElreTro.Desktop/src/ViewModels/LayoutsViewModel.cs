/*
 * Manages the learned layouts of one company profile: it reads the templates from the profile's
 * template database and turns them into sortable rows with usage data, and lets the user rename,
 * delete, open a sample, start editing in learning mode, change the settings and reset to an older
 * version. Control starts in FirmaGewechselt, which sets _firma and calls LadeVorlagen.
 * LadeVorlagen clears the selection, and setting AusgewaehlteVorlage reloads the versions,
 * settings and remembered rules of the selected layout. Every write goes to a static service using
 * DbPfad, then reloads through Aktualisiere or LadeVorlagen and reports in VorlagenMeldung, where
 * errors start with "✗". The row classes below the view model wrap templates, versions, remembered
 * rules, choice items and tax marks for binding.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Layouts des Profils: ansehen, erlernte löschen. Ohne Lernen gibt es kein Layout.</summary>
public sealed class LayoutsViewModel : ViewModelBasis, IFirmenSeite
{
    /// <summary>
    /// Source of Umgebung, which every service call and the database path use.
    /// </summary>
    private readonly VerwaltungsFassade _verwaltung;
    /// <summary>
    /// Opens a file path such as a sample receipt; the constructor falls back to
    /// BelegeViewModel.OeffneMitWindows when no action is passed.
    /// </summary>
    private readonly Action<string> _oeffnen;
    /// <summary>
    /// Stays null until FirmaGewechselt; every loader and command checks it before touching DbPfad.
    /// </summary>
    private ProfilDatei? _firma;
    private VorlageZeile? _ausgewaehlteVorlage;
    private bool _loeschenFragen;
    private bool _umbenennenOffen;
    /// <summary>
    /// Created lazily by the LieferantLoesenBefehl property on first access.
    /// </summary>
    private Befehl? _lieferantLoesenBefehl;
    /// <summary>
    /// Reset to null whenever the version list is reloaded, so a reset never refers to a version of
    /// another layout.
    /// </summary>
    private VersionZeile? _ausgewaehlteVersion;

    public LayoutsViewModel(VerwaltungsFassade verwaltung, Action<string>? oeffnen = null)
    {
        _verwaltung = verwaltung;
        LayoutDienst = new PruefAnsichtDienst(verwaltung.Umgebung);
        _oeffnen = oeffnen ?? BelegeViewModel.OeffneMitWindows;
        // The second argument gates the command; the selection setter and MeldeBefehle call
        // MeldeAenderung so that these gates are read again after the company or the selected
        // layout changes.
        VorlagenLadenBefehl = new Befehl(LadeVorlagen, () => _firma != null);
        LoeschenBefehl = new Befehl(() => LoeschenFragen = true, () => AusgewaehlteVorlage != null);
        LoeschenAbbrechenBefehl = new Befehl(() => LoeschenFragen = false);
        // Has no gate of its own; Loesche checks for a company and a selection itself.
        LoeschenBestaetigenBefehl = new Befehl(Loesche);
        UmbenennenBefehl = new Befehl(StarteUmbenennen, () => AusgewaehlteVorlage != null);
        UmbenennenBestaetigenBefehl = new Befehl(Benenne);
        UmbenennenAbbrechenBefehl = new Befehl(() => UmbenennenOffen = false);
        BeispielBefehl = new Befehl(ZeigeBeispiel, () => AusgewaehlteVorlage != null);
        BearbeitenBefehl = new Befehl(Bearbeite, () => AusgewaehlteVorlage != null);
        // Only a version other than the current one can be reset to; the current one is the row at
        // index 0 of Versionen.
        ZuruecksetzenBefehl = new Befehl(SetzeZurueck, () => AusgewaehlteVersion is { IstAktuell: false });
    }

    public ObservableCollection<VorlageZeile> Vorlagen { get; } = new();
    private string _vorlagenMeldung = string.Empty;
    private string _neuerName = string.Empty;
    /// <summary>
    /// Starts read-only, so the settings cannot be changed until LayoutEinstellungen.Lade has
    /// returned real values for a selected layout.
    /// </summary>
    private LayoutEinstellung _einstellung = new(AbsenderPruefen: false, NurLesbar: true);

    /// <summary>Setzt die gewählte Firma und lädt ihre Layouts neu.</summary>
    public void FirmaGewechselt(ProfilDatei firma)
    {
        // Must be set before LadeVorlagen because DbPfad reads the company name from it.
        _firma = firma;
        LoeschenFragen = false;
        Melde(nameof(FirmaText));
        LadeVorlagen();
        MeldeBefehle();
    }

    /// <summary>Erklärzeile: welche Firma gerade gewählt ist.</summary>
    public string FirmaText =>
        _firma is not null ? "Layouts der Firma „" + _firma.Name + "“." : "Keine Firma gewählt.";

    /// <summary>
    /// Re-reads the gates of the commands that depend on the company or the selected layout;
    /// ZuruecksetzenBefehl follows AusgewaehlteVersion instead.
    /// </summary>
    private void MeldeBefehle()
    {
        VorlagenLadenBefehl.MeldeAenderung();
        LoeschenBefehl.MeldeAenderung();
        UmbenennenBefehl.MeldeAenderung();
        BeispielBefehl.MeldeAenderung();
        BearbeitenBefehl.MeldeAenderung();
    }
    /// <summary>Gemerktes als Zeilen – „Gemerkt · Rechnungsnummer“, Entfernen.</summary>
    public ObservableCollection<GemerkteRegelZeile> GemerkteRegeln { get; } = new();

    /// <summary>Alle Versionen des gewählten Layouts, neueste zuerst – zum Zurücknehmen.</summary>
    public ObservableCollection<VersionZeile> Versionen { get; } = new();

    /// <summary>
    /// Precondition: _firma is not null, because the null-forgiving access fails otherwise; every
    /// caller checks _firma first.
    /// </summary>
    private string DbPfad => _verwaltung.Umgebung.TemplateDbFuer(_firma!.Name);

    /// <summary>
    /// LadeVorlagen sets the selection to null, so the fallback after ?? is that null, and an
    /// unknown name leaves nothing selected; the match is an exact, case-sensitive string
    /// comparison.
    /// </summary>
    public void WaehleVorlage(string name)
    {
        LadeVorlagen();
        AusgewaehlteVorlage = Vorlagen.FirstOrDefault(v => v.Name == name) ?? AusgewaehlteVorlage;
    }

    public VorlageZeile? AusgewaehlteVorlage
    {
        get => _ausgewaehlteVorlage;
        set
        {
            // Runs only when Setze reports a change; selecting the same row again reloads nothing.
            if (Setze(ref _ausgewaehlteVorlage, value))
            {
                // Open delete or rename prompts belonged to the previous layout and are closed; a
                // null selection, as set by LadeVorlagen, also empties the versions and the
                // settings.
                LoeschenFragen = false;
                UmbenennenOffen = false;
                LoeschenBefehl.MeldeAenderung();
                UmbenennenBefehl.MeldeAenderung();
                BeispielBefehl.MeldeAenderung();
                BearbeitenBefehl.MeldeAenderung();
                LadeVersionen();
                LadeEinstellungen();
            }
        }
    }

    public bool LoeschenFragen
    {
        get => _loeschenFragen;
        // LoeschenFrage is derived from the selection, so it is notified along with the flag.
        set { if (Setze(ref _loeschenFragen, value)) Melde(nameof(LoeschenFrage)); }
    }

    /// <summary>
    /// Empty when nothing is selected.
    /// </summary>
    public string LoeschenFrage =>
        AusgewaehlteVorlage is { } v
            ? "Layout „" + v.Name + "“ löschen? Belege dieses Layouts werden danach neu erkannt bzw. landen in „Zu prüfen“."
            : string.Empty;

    public string VorlagenMeldung
    {
        get => _vorlagenMeldung;
        // HatVorlagenMeldung is derived from the text and is notified with it.
        private set { if (Setze(ref _vorlagenMeldung, value)) Melde(nameof(HatVorlagenMeldung)); }
    }

    public bool HatVorlagenMeldung => VorlagenMeldung.Length > 0;
    public Befehl VorlagenLadenBefehl { get; }
    public Befehl LoeschenBefehl { get; }
    public Befehl LoeschenAbbrechenBefehl { get; }
    public Befehl LoeschenBestaetigenBefehl { get; }
    public Befehl UmbenennenBefehl { get; }
    public Befehl UmbenennenBestaetigenBefehl { get; }
    public Befehl UmbenennenAbbrechenBefehl { get; }
    public Befehl BeispielBefehl { get; }

    public bool UmbenennenOffen
    {
        get => _umbenennenOffen;
        private set => Setze(ref _umbenennenOffen, value);
    }

    public string NeuerName
    {
        get => _neuerName;
        set => Setze(ref _neuerName, value);
    }

    /// <summary>Öffnet den Beispielbeleg.</summary>
    internal Action<string> OeffneBeispiel => _oeffnen;

    /// <summary>
    /// Prefills the input with the current name, so confirming without edits renames to the same
    /// name.
    /// </summary>
    private void StarteUmbenennen()
    {
        if (AusgewaehlteVorlage is null) return;
        LoeschenFragen = false;
        NeuerName = AusgewaehlteVorlage.Name;
        UmbenennenOffen = true;
    }

    /// <summary>
    /// The service returns an error text or null for success; only I/O, SQLite and access
    /// exceptions are shown, and other exception types are not caught here. After success the list
    /// is reloaded and the new name reselected; for example, the input " Neu " is trimmed to "Neu"
    /// both for the rename and for the reselection.
    /// </summary>
    private void Benenne()
    {
        if (_firma is null || AusgewaehlteVorlage is null) return;
        var alt = AusgewaehlteVorlage.Name;
        var neu = NeuerName.Trim();
        try
        {
            var meldung = AnlernDienst.BenenneTemplate(_verwaltung.Umgebung, DbPfad, _firma.Name, alt, neu);
            if (meldung is not null)
            {
                VorlagenMeldung = "✗ " + meldung;
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or SqliteException or UnauthorizedAccessException)
        {
            VorlagenMeldung = "✗ Layout konnte nicht umbenannt werden: " + ex.Message;
            return;
        }

        // Reached only on success, so after an error the rename panel stays open with the error
        // message.
        UmbenennenOffen = false;
        LadeVorlagen();
        AusgewaehlteVorlage = Vorlagen.FirstOrDefault(v => v.Name == neu) ?? AusgewaehlteVorlage;
        // A rename to the same name leaves no message.
        VorlagenMeldung = alt == neu ? string.Empty : $"Layout „{alt}“ heißt jetzt „{neu}“. Die Belegliste führt frühere Belege weiter unter dem alten Namen.";
    }

    /// <summary>Den Beispielbeleg einer Vorlage suchen. Kein Beispiel: null.
    /// Geteilt von „Beispiel“ und „Bearbeiten“.</summary>
    internal string? FindeBeispiel(string vorlage)
    {
        // Without a company there is no database path, so no sample can be looked up.
        if (_firma is null) return null;
        return LayoutUebersicht.FindeBeispiel(_verwaltung.Umgebung, _firma.Name, DbPfad, vorlage);
    }

    private void ZeigeBeispiel()
    {
        if (AusgewaehlteVorlage is null) return;
        var pfad = FindeBeispiel(AusgewaehlteVorlage.Name);
        if (pfad is null)
        {
            // Only a message; the list and the selection stay unchanged.
            VorlagenMeldung = "Zu „" + AusgewaehlteVorlage.Name + "“ gibt es keinen Beispielbeleg mehr – die erstellten E-Rechnungen sind verschoben oder gelöscht.";
            return;
        }
        VorlagenMeldung = string.Empty;
        _oeffnen(pfad);
    }

    /// <summary>Desktop setzt den Aufruf: Prüffenster mit Lernmodus für diesen Beleg; false, wenn schon eines offen ist.</summary>
    public Func<WartenderBeleg, bool>? LayoutBearbeiten { get; set; }

    /// <summary>Start des Lernmodus aus der Layoutansicht.</summary>
    internal PruefAnsichtDienst LayoutDienst { get; set; }

    public Befehl BearbeitenBefehl { get; }

    /// <summary>
    /// Stops at the first failing step: no sample path, the service returns no receipt (its error
    /// text is shown, or nothing), or the host callback is missing or returns false. Only when all
    /// steps succeed is the message cleared.
    /// </summary>
    private void Bearbeite()
    {
        if (_firma is null || AusgewaehlteVorlage is null) return;
        var vorlage = AusgewaehlteVorlage;
        var pfad = FindeBeispiel(vorlage.Name);
        if (pfad is null)
        {
            VorlagenMeldung = "Zu „" + vorlage.Name + "“ gibt es noch keinen Beispielbeleg. Er wird beim nächsten Beleg dieses Layouts gemerkt – dann lässt sich das Layout hier bearbeiten.";
            return;
        }
        // The selected row is held in a local, so the later steps use the same layout even if the
        // selection changes.
        var (beleg, fehler) = LayoutDienst.BeginneLayoutBearbeitung(_firma.Name, vorlage.Name, pfad, vorlage.WarumText);
        if (beleg is null)
        {
            VorlagenMeldung = fehler ?? string.Empty;
            return;
        }
        // A missing callback gives the same message as a refusal because of the short-circuit.
        if (LayoutBearbeiten is null || !LayoutBearbeiten(beleg))
        {
            VorlagenMeldung = "Bitte zuerst das offene Prüffenster schließen.";
            return;
        }
        VorlagenMeldung = string.Empty;
    }

    /// <summary>Nach Bearbeiten/Rückläufer: Liste neu laden, gleiches Layout wieder wählen, Meldung stehen lassen.</summary>
    public void Aktualisiere()
    {
        // Name and message are saved first because LadeVorlagen clears the selection and replaces
        // the message with the layout count. A saved message is put back unless it is empty or
        // starts with "✗": "Layout „A“ gelöscht." survives, while an old error is replaced by a
        // line such as "3 Layouts.". If the name is gone after the reload, nothing is selected.
        if (_firma is null) return;
        var name = AusgewaehlteVorlage?.Name;
        var meldung = VorlagenMeldung;
        LadeVorlagen();
        if (name is not null)
            AusgewaehlteVorlage = Vorlagen.FirstOrDefault(v => v.Name == name);
        if (meldung.Length > 0 && !meldung.StartsWith('✗'))
            VorlagenMeldung = meldung;
    }

    // Für die Detailanzeige neben der Liste.

    public bool HatAuswahl => AusgewaehlteVorlage != null;

    /// <summary>
    /// Notified from LadeEinstellungen, which runs on every change of the selection.
    /// </summary>
    public string AuswahlErklaerung => AusgewaehlteVorlage?.LangeErklaerung ?? string.Empty;

    public bool AuswahlBrauchtHilfe => AusgewaehlteVorlage is { HatProbleme: true };

    // --- Bestätigung & Fallback des gewählten Layouts --------------------------------

    /// <summary>Nur änderbar, wenn die Einstellungen des gewählten Layouts gelesen werden konnten.</summary>
    public bool EinstellungenAenderbar => !_einstellung.NurLesbar;

    /// <summary>
    /// Ehrlich sagen, was gebunden ist – aus Belegen eines einzigen Lieferanten gelernte Layouts gelten sonst ohne
    /// jede Warnung für jeden Beleg gleichen Aufbaus, auch den eines anderen Lieferanten.
    /// </summary>
    public string LieferantText =>
        _einstellung.Lieferant is { } l
            ? "Gilt nur für den Lieferanten des Beispielbelegs"
                + (l.Length > 0 ? " (" + l + ")." : ".")
            : string.Empty;

    /// <summary>
    /// Null means no supplier binding; an empty supplier string still counts as bound, and
    /// LieferantText then has no parentheses.
    /// </summary>
    public bool HatLieferant => _einstellung.Lieferant != null;

    /// <summary>
    /// The service returns an error text or null; Speichere turns that into the message and
    /// reloads.
    /// </summary>
    public Befehl LieferantLoesenBefehl => _lieferantLoesenBefehl ??= new Befehl(() =>
    {
        if (AusgewaehlteVorlage is null || _firma is null) return;
        Speichere(LayoutEinstellungen.LoeseLieferantenBindung(_verwaltung.Umgebung, DbPfad, AusgewaehlteVorlage.Name),
            "Lieferanten-Bindung gelöst – das Layout gilt wieder für jeden Beleg mit diesem Aufbau.");
    });

    /// <summary>
    /// Ignores values that change nothing and calls without a selection or company; after a failed
    /// write Speichere reloads the settings, so the bound checkbox returns to the stored value.
    /// </summary>
    public bool AbsenderPruefen
    {
        get => _einstellung.AbsenderPruefen;
        set
        {
            if (value == _einstellung.AbsenderPruefen || AusgewaehlteVorlage is null || _firma is null) return;
            Speichere(LayoutEinstellungen.SetzeAbsenderPruefen(_verwaltung.Umgebung, DbPfad, AusgewaehlteVorlage.Name, value),
                value ? "Der Absender wird wieder geprüft: Belege ohne Kennung Ihrer Firma werden angehalten."
                      : "Der Absender wird nicht mehr geprüft – Belege dieses Layouts gelten als Ihre (wie „Ist unser Beleg“).");
        }
    }

    /// <summary>
    /// Error path: the settings are reloaded so the view shows the stored state again. Success
    /// path: Aktualisiere reloads the list, reselects the layout and with it reloads the settings,
    /// versions and rules; the success text is written afterwards so it replaces the count line.
    /// </summary>
    private void Speichere(string? fehler, string erfolg)
    {
        if (fehler != null) { VorlagenMeldung = "✗ " + fehler; LadeEinstellungen(); return; }
        // Listen neu lesen.
        Aktualisiere();
        VorlagenMeldung = erfolg + " Zurücknehmen: unter Versionen.";
    }

    /// <summary>
    /// Reset to the read-only default first, so a missing file, a null result or a SQLite error
    /// leaves the settings non-editable. Only SqliteException is caught. The remembered rules are
    /// reloaded here as well, and then every settings-derived property is notified.
    /// </summary>
    private void LadeEinstellungen()
    {
        _einstellung = new LayoutEinstellung(AbsenderPruefen: false, NurLesbar: true);
        if (_firma is not null && AusgewaehlteVorlage is not null && File.Exists(DbPfad))
        {
            try
            {
                _einstellung = LayoutEinstellungen.Lade(_verwaltung.Umgebung, DbPfad, AusgewaehlteVorlage.Name) ?? _einstellung;
            }
            catch (SqliteException ex)
            {
                VorlagenMeldung = "✗ Einstellungen des Layouts nicht lesbar: " + ex.Message;
            }
        }

        LadeGemerkteRegeln();
        Melde(nameof(AbsenderPruefen));
        Melde(nameof(LieferantText));
        Melde(nameof(HatLieferant));
        Melde(nameof(EinstellungenAenderbar));
        Melde(nameof(HatAuswahl));
        Melde(nameof(AuswahlErklaerung));
        Melde(nameof(AuswahlBrauchtHilfe));
    }

    public bool HatGemerkteRegeln => GemerkteRegeln.Count > 0;

    /// <summary>
    /// Each row's remove action captures the layout name and the rule key at load time, so it
    /// removes that rule even after the selection changes; it goes through Speichere, which reloads
    /// everything.
    /// </summary>
    private void LadeGemerkteRegeln()
    {
        GemerkteRegeln.Clear();
        if (_firma is not null && AusgewaehlteVorlage is not null && File.Exists(DbPfad))
        {
            try
            {
                var name = AusgewaehlteVorlage.Name;
                // Fully qualified because the property GemerkteRegeln of this class hides the
                // class of the same name.
                foreach (var regel in Betrieb.GemerkteRegeln.Lade(_verwaltung.Umgebung, DbPfad, name))
                    GemerkteRegeln.Add(new GemerkteRegelZeile(regel, () =>
                        Speichere(Betrieb.GemerkteRegeln.Entferne(_verwaltung.Umgebung, DbPfad, name, regel.Schluessel), "Entfernt: " + regel.Text + ".")));
            }
            catch (SqliteException ex)
            {
                VorlagenMeldung = "✗ Gemerkte Angaben nicht lesbar: " + ex.Message;
            }
        }
        Melde(nameof(HatGemerkteRegeln));
    }

    // --- Versionen: zurücknehmen ----------------------------------------------


    public VersionZeile? AusgewaehlteVersion
    {
        get => _ausgewaehlteVersion;
        // Only the reset command depends on the version choice.
        set { if (Setze(ref _ausgewaehlteVersion, value)) ZuruecksetzenBefehl.MeldeAenderung(); }
    }

    public bool HatVersionen => Versionen.Count > 0;
    public Befehl ZuruecksetzenBefehl { get; }

    /// <summary>
    /// The service list is treated as newest first, so only index 0 is marked current. Clearing the
    /// selection first disables the reset until a row is picked again.
    /// </summary>
    private void LadeVersionen()
    {
        Versionen.Clear();
        AusgewaehlteVersion = null;
        if (_firma is not null && AusgewaehlteVorlage is not null && File.Exists(DbPfad))
        {
            var liste = AnlernDienst.LadeVersionen(_verwaltung.Umgebung, DbPfad, AusgewaehlteVorlage.Name);
            for (var i = 0; i < liste.Count; i++)
                Versionen.Add(new VersionZeile(liste[i], istAktuell: i == 0));
        }
        Melde(nameof(HatVersionen));
    }

    /// <summary>
    /// nummer is the version number of the selected row, not its position in the list.
    /// </summary>
    private void SetzeZurueck()
    {
        if (_firma is null || AusgewaehlteVorlage is null || AusgewaehlteVersion is null) return;
        var name = AusgewaehlteVorlage.Name;
        var nummer = AusgewaehlteVersion.Version.Version;
        // A reset is stored as a new version, so the layout list, versions and settings are
        // reloaded. When it fails and no reason is returned, no message is shown.
        if (AnlernDienst.SetzeZurueck(_verwaltung.Umgebung, DbPfad, name, nummer))
        {
            // Aktualisiere first, because its reload would otherwise replace this message with the
            // count line.
            Aktualisiere();
            VorlagenMeldung = $"Layout „{name}“ auf Version {nummer} zurückgesetzt (als neue Version gespeichert).";
            return;
        }
        // Asked only after a failure, to explain why the reset did not happen.
        var grund = AnlernDienst.ZuruecksetzenGehtNicht(_verwaltung.Umgebung, DbPfad, name, nummer);
        if (grund is not null)
            VorlagenMeldung = $"Layout „{name}“ nicht zurückgesetzt: {grund}.";
    }

    /// <summary>
    /// The selection is set to null first, which through the setter also empties versions and
    /// settings. Without a database file the message is empty when no company is chosen, and says
    /// that no layouts are learned otherwise. The usage map is looked up by exact name; a layout
    /// without an entry gets null usage. Any exception is shown as a load error.
    /// </summary>
    private void LadeVorlagen()
    {
        Vorlagen.Clear();
        AusgewaehlteVorlage = null;
        if (_firma is null || !File.Exists(DbPfad))
        {
            VorlagenMeldung = _firma is null ? string.Empty : "Noch keine Layouts gelernt.";
            return;
        }
        try
        {
            // Übersicht zuerst: die Nutzung kommt aus dem Belegbestand, die Vorlagen aus der Datei dieses Profils.
            var nutzung = LayoutUebersicht.FuerProfil(_verwaltung.Umgebung, _firma.Name);
            // Die, die Hilfe brauchen, nach vorn – danach nach Name aufsteigend.
            foreach (var t in AnlernDienst.LadeTemplates(_verwaltung.Umgebung, DbPfad)
                         .OrderByDescending(t => nutzung.TryGetValue(t.Name, out var n) && n.BrauchtHilfe)
                         .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                Vorlagen.Add(new VorlageZeile(t, nutzung.TryGetValue(t.Name, out var n) ? n : null, _firma.Name));

            // Summary examples: 0 rows give "Noch keine Layouts gelernt.", 1 gives "1 Layout.", 4
            // rows with 2 problem rows give "4 Layouts, 2 lesen oft nicht sicher (oben)."
            var mitProblemen = Vorlagen.Count(v => v.HatProbleme);
            VorlagenMeldung = Vorlagen.Count == 0 ? "Noch keine Layouts gelernt."
                : (Vorlagen.Count == 1 ? "1 Layout" : $"{Vorlagen.Count} Layouts")
                  + (mitProblemen > 0 ? $", {mitProblemen} lesen oft nicht sicher (oben)." : ".");
        }
        catch (Exception ex)
        {
            VorlagenMeldung = "✗ Layouts konnten nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// The question is closed first, so the prompt also closes on the early return; after deleting,
    /// the reload's count line is replaced by the deletion message. Any exception is shown as a
    /// message.
    /// </summary>
    private void Loesche()
    {
        LoeschenFragen = false;
        if (_firma is null || AusgewaehlteVorlage is null) return;
        var name = AusgewaehlteVorlage.Name;
        try
        {
            AnlernDienst.LoescheTemplate(_verwaltung.Umgebung, DbPfad, name);
            LadeVorlagen();
            VorlagenMeldung = "Layout „" + name + "“ gelöscht.";
        }
        catch (Exception ex)
        {
            VorlagenMeldung = "✗ Layout konnte nicht gelöscht werden: " + ex.Message;
        }
    }
}

/// <summary>Eine gemerkte Angabe als Zeile in der Liste „Fürs Layout gemerkt“.</summary>
public sealed class GemerkteRegelZeile
{
    /// <summary>
    /// The remove action comes from the view model, which knows the database path and the layout
    /// name.
    /// </summary>
    public GemerkteRegelZeile(GemerkteRegel regel, Action entfernen)
    {
        Regel = regel;
        EntfernenBefehl = new Befehl(entfernen);
    }

    public GemerkteRegel Regel { get; }
    /// <summary>Die Art der gemerkten Angabe.</summary>
    public string Art => Regel.Art;
    /// <summary>Was gemerkt ist, so wie im Beleg – etwa „Rechnungsnummer: 2025-0418“.</summary>
    public string Text => Regel.Text;
    public Befehl EntfernenBefehl { get; }
}

/// <summary>Eine Zeile der Layout-Liste.</summary>
public sealed class VorlageZeile
{
    /// <summary>
    /// Combines a learned template, its optional usage from the receipt records and the company
    /// name shown for its own layouts.
    /// </summary>
    private readonly RechnungTemplate _template;
    private readonly LayoutNutzung? _nutzung;
    private readonly string _firma;

    public VorlageZeile(RechnungTemplate template, LayoutNutzung? nutzung = null, string firma = "")
    {
        _template = template;
        _nutzung = nutzung;
        _firma = firma;
    }

    public string Name => _template.Name;

    /// <summary>
    /// Auf wessen Beleg das Layout gilt: ein Lieferant oder die eigene Firma mit den Kennungen, an denen sie erkannt wird.
    /// </summary>
    public string Absender
    {
        get
        {
            // A template with supplier IDs is labeled as a supplier, with the hint appended if
            // present. Otherwise it shows the company name, or "Eigene Firma" when that is empty,
            // and lists the ID kinds only if the sender is checked: kinds UStIdNr and Iban give
            // "<company> · an USt-IdNr., IBAN".
            if (_template.LieferantenKennungen is { Count: > 0 })
                return string.IsNullOrWhiteSpace(_template.LieferantenHinweis)
                    ? "Lieferant"
                    : "Lieferant · " + _template.LieferantenHinweis;

            var eigene = _firma.Length > 0 ? _firma : "Eigene Firma";
            var arten = Arten();
            return arten.Count > 0 && PrueftAbsender ? eigene + " · an " + string.Join(", ", arten) : eigene;
        }
    }

    /// <summary>
    /// MerkmalText passes unknown kinds through unchanged, so only empty kinds are dropped here.
    /// </summary>
    private List<string> Arten() =>
        _template.AbsenderMerkmale.Select(MerkmalText).Where(t => t.Length > 0).ToList();

    /// <summary>Prüft das Layout den Absender?</summary>
    public bool PrueftAbsender => LayoutUebersicht.PrueftAbsender(_template);

    /// <summary>Erklärt, woran das Layout den Absender erkennt.</summary>
    public string AbsenderErklaerung
    {
        get
        {
            var arten = Arten();
            // Precedence: supplier binding, then sender check switched off, then known ID kinds,
            // then the case with no company ID on the source receipt.
            if (_template.LieferantenKennungen is { Count: > 0 })
                return "Aus einer Lieferantenrechnung angelernt: Das Layout gilt nur für Belege, auf denen eine Kennung dieses Lieferanten steht" +
                    " (USt-IdNr./IBAN; gemerkt als Prüfsumme, angezeigt nur die letzten 4 Zeichen)." +
                    " Lösen unter „Gewähltes Layout“.";
            if (!PrueftAbsender)
                return "Absender prüfen ist für dieses Layout aus (wie „Ist unser Beleg“ für das ganze Layout):" +
                    " Auch Belege ohne Kennung Ihrer Firma werden gelesen. Einschalten unter „Gewähltes Layout“.";
            return arten.Count > 0
                ? "Ihre Belege erkennt das Programm an " + string.Join(", ", arten) +
                  " auf dem Beleg. Fehlt diese Angabe, hält es den Beleg an – vermutlich ist er nicht von Ihnen."
                : "Auf dem Beleg, aus dem das Layout gelernt wurde, stand keine Kennung Ihrer Firma" +
                  " (USt-IdNr., IBAN, Steuernummer). Darum prüft das Programm den Absender hier nur über fremde Kennungen. Das ist kein Fehler.";
        }
    }

    /// <summary>
    /// Maps stored kind keys to display labels; any other key is shown as it is.
    /// </summary>
    private static string MerkmalText(string art) => art switch
    {
        "UStIdNr" => "USt-IdNr.",
        "Iban" => "IBAN",
        "Steuernummer" => "Steuernummer",
        _ => art
    };

    /// <summary>Wie das Layout gerade genutzt wird – aus dem Belegbestand, nicht geraten.</summary>
    public string Nutzung => _nutzung?.Text ?? "noch kein Beleg in den letzten 12 Monaten";

    /// <summary>Liest dieses Layout oft nicht sicher? Dann vorn in der Liste angezeigt.</summary>
    public bool HatProbleme => _nutzung?.BrauchtHilfe == true;

    /// <summary>
    /// Shows 0 when there is no usage entry.
    /// </summary>
    public string BelegeText => (_nutzung?.Gesamt ?? 0).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A dash stands for no usage date.
    /// </summary>
    public string ZuletztText => _nutzung?.Zuletzt is { } z ? z.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "–";

    public bool InLernphase => _template.Unbestaetigt;

    /// <summary>Kurzstatus: neu, bestätigt oder braucht Hilfe.</summary>
    public string Status => !InLernphase ? HatProbleme ? "▲ Braucht Hilfe" : "✓ Bestätigt" : "◐ Neu";

    /// <summary>
    /// The learning phase comes first: an unconfirmed layout is shown as new even if it has
    /// problems.
    /// </summary>
    public string StatusErklaerung => _template.Unbestaetigt
        ? "Neu – wartet auf Ihre Bestätigung im Prüffenster."
        : HatProbleme
            ? "Liest oft nicht sicher – mit „Layout bearbeiten“ am Beispielbeleg korrigieren und „Fürs Layout merken“ wählen."
            : "Läuft: Belege mit diesem Layout werden sicher gelesen und warten nur noch auf Ihr „E-Rechnung erstellen“ im Prüffenster.";

    /// <summary>Warum das Layout oft nicht sicher liest, in Worte gefasst.</summary>
    public string WarumText => _nutzung?.WarumText ?? string.Empty;

    /// <summary>Der vollständige Text – im Tooltip und in der Detailansicht der Auswahl.</summary>
    public string LangeErklaerung =>
        HatProbleme && !InLernphase
            ? "Dieses Layout liest oft nicht sicher" + (WarumText.Length > 0 ? " (" + WarumText + ")" : string.Empty)
              + ". „Layout bearbeiten“ öffnet den Beispielbeleg im Prüffenster: dort den richtigen Wert zeigen und „Fürs Layout merken“ wählen. Es entsteht dabei keine E-Rechnung."
            : StatusErklaerung;
    /// <summary>
    /// Example: no receipt type, 5 regions, 3 columns and an empty origin give "Belegart
    /// automatisch · 5 Felder · 3 Spalten".
    /// </summary>
    public string Beschreibung =>
        (_template.Belegart is { } b ? b.ToString() : "Belegart automatisch") +
        $" · {_template.Regionen.Count} Felder · {_template.Spalten.Count} Spalten" +
        (_template.Herkunft.Length > 0 ? " · " + _template.Herkunft : string.Empty);
}

/// <summary>Eine Zeile der Versionsliste unter „Versionen“.</summary>
public sealed class VersionZeile
{
    /// <summary>
    /// istAktuell comes from the caller; LadeVersionen sets it only for the first row.
    /// </summary>
    public VersionZeile(VorlagenVersion version, bool istAktuell)
    {
        Version = version;
        IstAktuell = istAktuell;
    }

    public VorlagenVersion Version { get; }
    public bool IstAktuell { get; }

    /// <summary>
    /// The stored time is converted to local time before it is formatted.
    /// </summary>
    public string Text =>
        $"Version {Version.Version} · {Version.GespeichertAm.ToLocalTime():dd.MM.yyyy HH:mm}" +
        (IstAktuell ? " · aktuell" : string.Empty);

    /// <summary>Was in dieser Version stand – „Aus Beleg … gelernt“, „Zurückgesetzt auf Version …“.</summary>
    public string Beschreibung =>
        string.IsNullOrWhiteSpace(Version.Beschreibung) ? "angelernt" : Version.Beschreibung;
}

/// <summary>Ein anklickbarer Zweig der Einmalrückfrage.</summary>
public sealed class WahlPunkt
{
    /// <summary>
    /// The marker ● or ○ is built into Text at construction; both properties are read-only, so a
    /// changed choice needs new instances.
    /// </summary>
    public WahlPunkt(string text, bool gewaehlt, Action aktion)
    {
        Text = (gewaehlt ? "● " : "○ ") + text;
        Gewaehlt = gewaehlt;
        Befehl = new Befehl(aktion);
    }

    public string Text { get; }
    public bool Gewaehlt { get; }
    public Befehl Befehl { get; }
}

/// <summary>
/// Ein Kennzeichen aus der Legende am Fuß des Belegs mit seinem Steuersatz – „Umsatzsteuer“ und dahinter „7%“.
/// </summary>
public sealed class KennzeichenZeile : ViewModelBasis
{
    /// <summary>
    /// Kept as editable text, not as a number, so the user can type freely.
    /// </summary>
    private string _satz;

    public KennzeichenZeile(string kennzeichen, decimal? satz, decimal? vorschlag)
    {
        // de-DE gives a decimal comma.
        var de = CultureInfo.GetCultureInfo("de-DE");
        Kennzeichen = kennzeichen;
        // 2 % als „2%“, 0,55 % als „0,55%“ – 0,55 % darf nicht zu „1%“ werden, wo die Legende sie gibt.
        _satz = (satz ?? vorschlag)?.ToString("0.##", de) ?? string.Empty;
        // Precedence: stored rate, then the suggestion from the legend, then missing; satz null
        // with vorschlag 7 gives "7" and "aus der Legende im Beleg". The hint is fixed at
        // construction and does not change when Satz is edited.
        Hinweis = satz is not null ? "gemerkt" : vorschlag is not null ? "aus der Legende im Beleg" : "Satz fehlt";
    }

    public string Kennzeichen { get; }
    public string Satz { get => _satz; set => Setze(ref _satz, value); }
    public string Hinweis { get; }
}
