using ElreTro.Betrieb;
using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Die Firmenleiste: eine Firma neu anlegen, entfernen, als .zip-Datei exportieren oder aus einer solchen importieren.</summary>
public sealed class FirmenVerwaltungViewModel : ViewModelBasis, IFirmenSeite
{
    /// <summary>Vom Fenster verdrahtet: bekommt die Beschreibung des Eingriffs und die Fortsetzung;
    /// gibt es false zurück, unterbleibt der Eingriff vorerst.</summary>
    public Func<string, Action, bool>? VorEingriff { get; set; }

    /// <summary>Die Datei-Dialoge öffnet das Fenster selbst: Import-Datei wählen bzw. Export-Datei wählen.</summary>
    public event Action? ImportDateiGewuenscht;
    public event Action? ExportDateiGewuenscht;

    public Befehl ImportWaehlenBefehl { get; }
    public Befehl ExportWaehlenBefehl { get; }

    private readonly VerwaltungsFassade _verwaltung;
    private ProfilDatei? _firma;
    private bool _neuOffen;
    private bool _entfernenFragen;
    private bool _meldungIstFehler;
    private string? _importDatei;
    private string _neueFirmaName = string.Empty;
    private string _meldung = string.Empty;
    private bool _mitBelegjournal = true;

    public FirmenVerwaltungViewModel(VerwaltungsFassade verwaltung)
    {
        _verwaltung = verwaltung;
        #pragma warning disable MA0134
        // When the window handles new companies itself, the bar does not open its own entry for a
        // new company.
        NeuBefehl = new Befehl(() => { if (NeueFirmaAngefordert is not null) NeueFirmaAngefordert(); else StarteNeu(); });
        #pragma warning restore MA0134
        NeuAbbrechenBefehl = new Befehl(Schliesse);
        NeuAnlegenBefehl = new Befehl(Anlegen);
        EntfernenBefehl = new Befehl(FrageEntfernen, () => _firma is not null);
        EntfernenAbbrechenBefehl = new Befehl(Schliesse);
        EntfernenBestaetigenBefehl = new Befehl(Entfernen);
        // The path cannot be null here, because the command can only run while _importDatei is
        // set.
        ImportUnterNamenBefehl = new Befehl(() => Importiere(_importDatei!, NeueFirmaName), () => _importDatei is not null);
        #pragma warning disable MA0134
        ImportWaehlenBefehl = new Befehl(() => ImportDateiGewuenscht?.Invoke());
        ExportWaehlenBefehl = new Befehl(() => ExportDateiGewuenscht?.Invoke(), () => _firma is not null);
        #pragma warning restore MA0134
    }

    /// <summary>Eine Firma wurde angelegt (ihr Name) oder entfernt (null).</summary>
    public event Action<string?>? FirmenGeaendert;
    /// <summary>Ist das verdrahtet, übernimmt es die Neuanlage statt der Leiste.</summary>
    public event Action? NeueFirmaAngefordert;

    /// <summary>Nach einem Import: das Fenster lädt die importierte Firma; ohne Verdrahtung geht stattdessen <c>FirmenGeaendert</c>.</summary>
    public event Action<string>? FirmaImportiert;

    public Befehl NeuBefehl { get; }
    public Befehl NeuAbbrechenBefehl { get; }
    public Befehl NeuAnlegenBefehl { get; }
    public Befehl EntfernenBefehl { get; }
    public Befehl EntfernenAbbrechenBefehl { get; }
    public Befehl EntfernenBestaetigenBefehl { get; }
    public Befehl ImportUnterNamenBefehl { get; }

    public bool HatFirma => _firma is not null;

    /// <summary>Der vorgeschlagene Dateiname für den Export der aktiven Firma.</summary>
    public string ExportDateiname => (_firma is null ? "Firma"
        : OrdnerKonventionen.Bereinige(_firma.Name)) + ".nitfirma.zip";

    public bool MitBelegjournal
    {
        get => _mitBelegjournal;
        set => Setze(ref _mitBelegjournal, value);
    }

    /// <summary>Steuert die Sichtbarkeit der Import-Namenseingabe.</summary>
    public bool ImportNameOffen => _importDatei is not null;

    /// <summary>Die Leiste wird nur gezeigt, solange sie etwas zu tun hat – Neuanlage, Bestätigung oder Meldung.</summary>
    public bool NeuOffen
    {
        get => _neuOffen;
        private set { if (Setze(ref _neuOffen, value)) Melde(nameof(LeisteSichtbar)); }
    }

    public string NeueFirmaName
    {
        get => _neueFirmaName;
        set => Setze(ref _neueFirmaName, value);
    }

    public bool EntfernenFragen
    {
        get => _entfernenFragen;
        private set { if (Setze(ref _entfernenFragen, value)) Melde(nameof(LeisteSichtbar)); }
    }

    public string EntfernenFrage => _firma is null ? string.Empty
        : $"Firma „{_firma.Name}“ wirklich entfernen? Sie verschwindet aus der Oberfläche und wird nicht mehr verarbeitet. " +
          "Kunden, Layouts und Protokolle bleiben im Firmenordner erhalten.";

    public string Meldung
    {
        get => _meldung;
        private set { if (Setze(ref _meldung, value)) Melde(nameof(LeisteSichtbar)); }
    }

    public bool MeldungIstFehler
    {
        get => _meldungIstFehler;
        private set => Setze(ref _meldungIstFehler, value);
    }

    /// <summary>
    /// The bar stays visible while any of these four states is active. Every setter that can change
    /// one of them must raise LeisteSichtbar.
    /// </summary>
    public bool LeisteSichtbar => NeuOffen || EntfernenFragen || ImportNameOffen || Meldung.Length > 0;

    /// <summary>Die aktive Firma hat gewechselt: eine offene Bestätigung wird zurückgenommen.</summary>
    public void FirmaGewechselt(ProfilDatei? firma)
    {
        _firma = firma;
        // A confirmation that is still open belongs to the old company, so it is withdrawn before
        // it can remove the new one.
        EntfernenFragen = false;
        Melde(nameof(EntfernenFrage));
        Melde(nameof(HatFirma));
        Melde(nameof(ExportDateiname));
        EntfernenBefehl.MeldeAenderung();
        ExportWaehlenBefehl.MeldeAenderung();
    }

    /// <summary>Öffnet die Leiste für die Neuanlage mit leerem Namen.</summary>
    public void StarteNeu()
    {
        NeueFirmaName = string.Empty;
        EntfernenFragen = false;
        SetzeImport(null);
        Meldung = string.Empty;
        NeuOffen = true;
    }

    /// <summary>Firmenleiste schließen.</summary>
    public void SchliesseLeiste() => Schliesse();

    private void Schliesse()
    {
        NeuOffen = false;
        EntfernenFragen = false;
        SetzeImport(null);
        Meldung = string.Empty;
    }

    private void SetzeImport(string? datei)
    {
        _importDatei = datei;
        Melde(nameof(ImportNameOffen));
        Melde(nameof(LeisteSichtbar));
        ImportUnterNamenBefehl.MeldeAenderung();
    }

    /// <summary>Die aktive Firma als .zip-Datei exportieren, auf Wunsch mit Belegjournal.</summary>
    public void Exportiere(string zielZip)
    {
        if (_firma is null) return;
        try
        {
            DatenordnerDienst.FirmaExportieren(_verwaltung.Umgebung, _firma.Name, zielZip, MitBelegjournal);
            ZeigeMeldung($"Firma „{_firma.Name}“ exportiert: {zielZip}. " +
                "Auf dem anderen PC unter Einstellungen → Firma → „Importieren …“ einlesen.", fehler: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            ZeigeMeldung($"Export fehlgeschlagen: {ex.Message}", fehler: true);
        }
    }

    /// <summary>Eine exportierte Firma einlesen. Lässt sie sich unter dem Namen nicht anlegen,
    /// erscheint die Namenseingabe mit einem vorgeschlagenen Namen.</summary>
    public void Importiere(string zip, string? neuerName = null)
    {
        // When VorEingriff returns false, nothing happens now. The same call is handed over as the
        // continuation so it can be run later.
        if (VorEingriff?.Invoke("die Firma importieren", () => Importiere(zip, neuerName)) == false) return;
        NeuOffen = false;
        EntfernenFragen = false;
        try
        {
            var ergebnis = DatenordnerDienst.FirmaImportieren(_verwaltung.Umgebung, zip,
                string.IsNullOrWhiteSpace(neuerName) ? null : neuerName);
            // The import changes the data folder behind the facade's back, so the facade is told
            // about it first.
            _verwaltung.MeldeAenderungVonAussen();
            SetzeImport(null);
            ZeigeMeldung($"Firma „{ergebnis.Firma}“ importiert." +
                         (ergebnis.Hinweise.Count == 0 ? "" : " " + string.Join(" ", ergebnis.Hinweise)),
                fehler: false);
            // Only one of the two events is raised, so the window does not load the company twice.
            if (FirmaImportiert is not null) FirmaImportiert(ergebnis.Firma);
            else FirmenGeaendert?.Invoke(ergebnis.Firma);
        }
        catch (InvalidOperationException ex)
        {
            // Name schon vergeben: Namenseingabe mit vorgeschlagenem Namen.
            string vorname;
            // If the name cannot be read from the archive, "Firma" is used as the suggestion, so
            // the name field still opens.
            try { vorname = DatenordnerDienst.LeseFirmenname(zip); } catch (Exception e) when (e is IOException or InvalidDataException) { vorname = "Firma"; }
            // Example: if the archive holds the name "Muster", the field suggests "Muster
            // (Import)". A name the user entered earlier takes priority over the archive name.
            NeueFirmaName = (string.IsNullOrWhiteSpace(neuerName) ? vorname : neuerName) + " (Import)";
            // The path is kept so that ImportUnterNamenBefehl can import the same file again under
            // the new name.
            SetzeImport(zip);
            ZeigeMeldung(ex.Message, fehler: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            // For unreadable archives no name field is offered; only the message stays.
            SetzeImport(null);
            ZeigeMeldung($"Import fehlgeschlagen: {ex.Message}", fehler: true);
        }
    }

    internal void ZeigeMeldung(string text, bool fehler)
    {
        Meldung = text;
        MeldungIstFehler = fehler;
    }

    /// <summary>Legt die Firma unter dem eingegebenen Namen an; die Angaben werden danach unter Einstellungen → Firma ausgefüllt.</summary>
    private void Anlegen()
    {
        var name = NeueFirmaName.Trim();
        if (name.Length == 0)
        {
            ZeigeMeldung("Bitte einen Namen für die Firma eingeben.", fehler: true);
            return;
        }
        // The name is checked before asking VorEingriff, so an empty field never reaches the
        // question.
        if (VorEingriff?.Invoke("eine Firma anlegen", Anlegen) == false) return;
        // Any failure while creating the company becomes a message, and the bar stays open so the
        // name can be corrected.
        try { _verwaltung.ProfilAnlegen(name); }
        catch (Exception ex) { ZeigeMeldung(ex.Message, fehler: true); return; }
        NeuOffen = false;
        ZeigeMeldung($"Firma „{name}“ angelegt. " +
                     "Bitte unter Einstellungen → Firma die Angaben ausfüllen und speichern, danach unter „Drucker“ einen Drucker anlegen.", fehler: false);
        FirmenGeaendert?.Invoke(name);
    }

    // Erst die Bestätigung. Hat die Firma noch Drucker, nennt die Leiste den Ausweg, statt den Klick zu verschlucken.
    private void FrageEntfernen()
    {
        if (_firma is null) return;
        NeuOffen = false;
        // A company that still has printers is never removed. The bar shows an error instead of
        // asking for confirmation.
        if (_firma.Drucker.Count > 0)
        {
            ZeigeMeldung("Die Firma hat noch Drucker. Bitte zuerst unter Einstellungen → Drucker alle Drucker entfernen " +
                         "(dabei wird auch der Windows-Drucker entfernt).", fehler: true);
            return;
        }
        Meldung = string.Empty;
        EntfernenFragen = true;
    }

    private void Entfernen()
    {
        // The confirmation is closed first, so it also disappears when the removal is postponed or
        // fails.
        EntfernenFragen = false;
        if (_firma is null) return;
        var name = _firma.Name;
        if (VorEingriff?.Invoke("die Firma „" + name + "“ entfernen", Entfernen) == false) return;
        try { _verwaltung.ProfilEntfernen(name); }
        catch (Exception ex) { ZeigeMeldung(ex.Message, fehler: true); return; }
        ZeigeMeldung($"Firma „{name}“ entfernt.", fehler: false);
        FirmenGeaendert?.Invoke(null);
    }
}
