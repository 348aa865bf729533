using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Das Belegarchiv im Ablauf-Fenster: pro Firma das Archiv samt Prüftaste, mit den Einstellungen zur Aufbewahrung.
/// </summary>
public sealed class BelegarchivViewModel : ViewModelBasis, IFirmenSeite
{
    private readonly Arbeitsumgebung _umgebung;
    private bool _hatFirma;
    private ProfilDatei? _firma; // die gerade angezeigte Firma — für das Neuladen und für die Stammdatenablage
    private bool _laedt; // beim Einrichten gehen keine Einstellungen zurück in die Stammdaten

    public BelegarchivViewModel(Arbeitsumgebung umgebung)
    {
        _umgebung = umgebung;
    }

    private IReadOnlyList<ArchivKarteViewModel> _archive = Array.Empty<ArchivKarteViewModel>();

    public IReadOnlyList<ArchivKarteViewModel> Archive
    {
        get => _archive;
        // Setting Archive also re-raises KeinArchiv, because that value depends on both the list
        // and HatFirma.
        private set { if (Setze(ref _archive, value)) Melde(nameof(KeinArchiv)); }
    }

    public bool HatFirma
    {
        get => _hatFirma;
        // HatFirma re-raises KeinArchiv for the same reason, so "no firm" and "firm without
        // archive" stay distinct in the view.
        private set { if (Setze(ref _hatFirma, value)) Melde(nameof(KeinArchiv)); }
    }

    /// <summary>Eine Firma ist ausgewählt, hat aber noch kein Archiv — etwas anderes als "keine Firma".</summary>
    public bool KeinArchiv => HatFirma && Archive.Count == 0;

    /// <summary>Wird für jede neu angelegte Karte aufgerufen, bevor sie ihren Stand liest.</summary>
    public Action<ArchivKarteViewModel>? KarteEinrichten { get; set; }

    private bool _mitOriginaldruck = true;
    private string _meldung = string.Empty;

    /// <summary>Ob der Original-PDF mit ins Belegarchiv geht. Liegt in den Stammdaten der Firma.</summary>
    public bool MitOriginaldruck
    {
        get => _mitOriginaldruck;
        // Setting the field and then saving means a change made while _laedt is true updates only
        // the view, not the firm's stored settings.
        set { if (Setze(ref _mitOriginaldruck, value)) SpeichereEinstellung(s => s.BelegarchivMitOriginaldruck = value); }
    }

    private bool _zehnJahre;

    /// <summary>Die verlängerte Aufbewahrung von zehn statt acht Jahren.</summary>
    public bool ZehnJahre
    {
        get => _zehnJahre;
        // Stored as years, not as a flag: 10 when enabled, otherwise 8. Reading it back treats any
        // value other than 10 as eight years.
        set { if (Setze(ref _zehnJahre, value)) SpeichereEinstellung(s => s.BelegarchivAufbewahrungJahre = value ? 10 : 8); }
    }

    /// <summary>Die Aufbewahrungszeit in Jahren — 8 oder 10 (erweitert). Andere Werte sind in dieser App nicht einstellbar.</summary>
    public int AufbewahrungJahre => ZehnJahre ? 10 : 8;

    public event Action? EinstellungGespeichert;

    /// <summary>Was beim Speichern einer Einstellung schiefging — es steht neben den Einstellungen.</summary>
    public string Meldung
    {
        get => _meldung;
        private set => Setze(ref _meldung, value);
    }

    /// <summary>Lädt die Firma frisch von der Platte und baut ihre Archive neu auf.</summary>
    public void Aktualisiere()
    {
        // If reloading fails or the file is gone, LadeNeu returns the firm that was passed in, so
        // the refresh still shows something.
        if (_firma != null) _firma = LadeNeu(_firma);
        FirmaGewechselt(_firma);
    }

    /// <summary>
    /// Die Angaben für die Verfahrensdokumentation — die Stammdatei der Firma von der Platte geholt, nicht aus irgendeinem gemerkten Stand.
    /// </summary>
    private VerfahrensdokuAngaben VerfahrensdokuAngabenVon(ProfilDatei firma)
    {
        // Ohne Stammdatei (nie gespeichert) gibt es nichts einzutragen.
        Stammdaten? stamm = null;
        try
        {
            // The master-data file is looked up by firm name. A file that is missing or unreadable
            // leaves stamm null, and Aus gets null rather than defaults.
            string pfad = _umgebung.StammdatenDateiFuer(firma.Name);
            if (File.Exists(pfad)) stamm = StammdatenDienst.Lade(pfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Protokoll.Warnung($"Stammdaten für die Vorlage nicht gelesen ({ex.Message}).");
        }
        // The profile is reloaded here as well, so the export uses the state on disk at export
        // time.
        return VerfahrensdokuAngaben.Aus(LadeNeu(firma), stamm, ProgrammStand.Anzeige());
    }

    // Die Firma frisch von der Platte; fehlt die Datei, gilt die übergebene.
    private ProfilDatei LadeNeu(ProfilDatei firma)
    {
        string pfad = _umgebung.ProfilDateiFuer(firma.Name);
        try { return File.Exists(pfad) ? ProfilDatei.Lade(pfad) : firma; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return firma; } // beschädigt? Die gerade gezeigte gilt weiter.
    }

    /// <summary>Die Stammdaten der einen Firma von der Platte — fehlt die Datei, gelten die Vorgaben.</summary>
    private Stammdaten LadeStammdaten(string firma)
    {
        string pfad = _umgebung.StammdatenDateiFuer(firma);
        // Defaults for a firm whose master-data file was never saved. Every other field keeps the
        // Stammdaten default value.
        return File.Exists(pfad) ? StammdatenDienst.Lade(pfad) : new() { KundenAutomatischAnlegen = true, FaelligkeitAbfragen = true, LeistungsdatumAbfragen = true };
    }

    /// <summary>Schreibt eine Einstellungsangabe in die Stammdaten dieser Firma — die Datei wird frisch geladen und nur dieses Feld geändert, der Rest der Angaben bleibt.</summary>
    private void SpeichereEinstellung(Action<Stammdaten> setze)
    {
        // While FirmaGewechselt is applying values loaded from disk, the setters would otherwise
        // write those same values straight back.
        if (_laedt || _firma == null) return; // die Angaben kommen von der Platte, sie gehen nicht im selben Schritt dorthin zurück
        try
        {
            // The file is loaded fresh before one field is changed, so fields saved elsewhere
            // since the last load are not overwritten with stale values.
            var stamm = LadeStammdaten(_firma.Name);
            setze(stamm);
            StammdatenDienst.Speichere(_umgebung.StammdatenDateiFuer(_firma.Name), stamm);
            Meldung = string.Empty;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Meldung = $"Die Einstellung ließ sich nicht speichern: {ex.Message}";
        }
        // AufbewahrungJahre is re-raised and the event fires even after a failed save, because the
        // view already shows the new toggle state.
        Melde(nameof(AufbewahrungJahre));
        EinstellungGespeichert?.Invoke();
    }

    public void FirmaGewechselt(ProfilDatei? firma)
    {
        _firma = firma;
        HatFirma = firma != null;

        // Beim Einrichten nichts zurück in die Stammdaten — die Werte kommen von der Platte.
        _laedt = true;
        try
        {
            // With no firm, plain Stammdaten defaults are used and nothing is read from disk.
            var stamm = firma == null ? new Stammdaten() : LadeStammdaten(firma.Name);
            MitOriginaldruck = stamm.BelegarchivMitOriginaldruck;
            ZehnJahre = stamm.BelegarchivAufbewahrungJahre == 10;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Protokoll.Warnung($"Stammdaten für das Belegarchiv nicht gelesen ({ex.Message}).");
        }
        finally { _laedt = false; }
        // AufbewahrungJahre is not raised by the ZehnJahre setter while loading, so it is raised
        // once here.
        Melde(nameof(AufbewahrungJahre));

        Meldung = string.Empty;
        // ToList builds all cards immediately. Each card is set up by KarteEinrichten before its
        // first Aktualisiere, so the replaced Oeffne and Hintergrund already apply to that first
        // read.
        Archive = firma == null
            ? Array.Empty<ArchivKarteViewModel>()
            : Belegarchiv.FuerFirma(_umgebung, firma).Select(a =>
            {
                // The provider captures this firm, not _firma, so a card keeps exporting for the
                // firm it was created for even after a switch.
                var karte = new ArchivKarteViewModel(a, () => VerfahrensdokuAngabenVon(firma));
                KarteEinrichten?.Invoke(karte);
                karte.Aktualisiere();
                return karte;
            }).ToList();
    }
}

/// <summary>
/// Ein Belegarchiv: sein Inhalt, die letzte Prüfung und die Übernahme des bisherigen Archivs.
/// </summary>
public sealed class ArchivKarteViewModel : ViewModelBasis
{
    private readonly Belegarchiv _archiv;

    public ArchivKarteViewModel(Belegarchiv archiv, Func<VerfahrensdokuAngaben>? angaben = null)
    {
        _archiv = archiv;
        // Der Export samt Verfahrensdokumentation hängt an genau diesem Archiv. Die Angaben kommen über den
        // Anbieter — der liest sie zum Zeitpunkt des Exports, nicht schon beim Anlegen der Karte.
        Export = new ArchivExportViewModel(archiv, angaben);
        Ordner = archiv.Archivordner;
        // Checking and taking over share the Laeuft flag, so neither can start while the other is
        // running.
        PruefenBefehl = new AsyncBefehl(PruefeAsync, () => !Laeuft, e => Meldung = FehlerText.Meldung("Das Prüfen des Archivs", e));
        UebernehmenBefehl = new AsyncBefehl(UebernimmAsync, () => !Laeuft, e => Meldung = FehlerText.Meldung("Die Übernahme", e));
        BerichtOeffnenBefehl = new Befehl(() => Oeffne(Bericht), () => Bericht.Length > 0); // ohne Prüfung kein Bericht
        OrdnerOeffnenBefehl = new Befehl(() => Oeffne(Ordner), null);
    }

    public ArchivExportViewModel Export { get; }

    public AsyncBefehl PruefenBefehl { get; }
    public AsyncBefehl UebernehmenBefehl { get; }
    public Befehl BerichtOeffnenBefehl { get; }
    public Befehl OrdnerOeffnenBefehl { get; }

    /// <summary>Öffnet den Prüfbericht oder den Archivordner; von außen austauschbar.</summary>
    public Action<string> Oeffne { get; set; } = BelegeViewModel.OeffneMitWindows;

    /// <summary>Führt die Arbeit abseits des UI-Threads aus.</summary>
    public Func<Func<string>, Task<string>> Hintergrund { get; set; } = arbeit => Task.Run(arbeit);

    public string Ordner { get; }

    private string _bestand = string.Empty;
    public string Bestand
    {
        get => _bestand;
        private set => Setze(ref _bestand, value);
    }

    private string _pruefstand = string.Empty;
    public string Pruefstand
    {
        get => _pruefstand;
        private set => Setze(ref _pruefstand, value);
    }

    private bool _pruefstandIstFehler;
    public bool PruefstandIstFehler
    {
        get => _pruefstandIstFehler;
        private set => Setze(ref _pruefstandIstFehler, value);
    }

    private bool _pruefstandIstGut;
    public bool PruefstandIstGut
    {
        get => _pruefstandIstGut;
        private set => Setze(ref _pruefstandIstGut, value);
    }

    private string _bericht = string.Empty;
    public string Bericht
    {
        get => _bericht;
        // The open-report button depends on Bericht being non-empty, so it is refreshed whenever
        // Bericht changes.
        private set { if (Setze(ref _bericht, value)) BerichtOeffnenBefehl.MeldeAenderung(); }
    }

    private string _uebernahme = string.Empty;
    /// <summary>Der Stand der Übernahme — leer heißt: nichts übernommen und nichts zu übernehmen.</summary>
    public string Uebernahme
    {
        get => _uebernahme;
        private set { if (Setze(ref _uebernahme, value)) Melde(nameof(HatUebernahme)); }
    }

    public bool HatUebernahme => Uebernahme.Length > 0;

    private bool _laeuft;
    public bool Laeuft
    {
        get => _laeuft;
        private set
        {
            // The command states are re-queried only on a real change.
            if (!Setze(ref _laeuft, value)) return;
            PruefenBefehl.MeldeAenderung();
            UebernehmenBefehl.MeldeAenderung();
        }
    }

    private string _meldung = string.Empty;
    public string Meldung
    {
        get => _meldung;
        private set => Setze(ref _meldung, value);
    }

    /// <summary>Zählt das Archiv nach und liest den Stand der letzten Prüfung.</summary>
    public void Aktualisiere()
    {
        var ueberblick = _archiv.Ueberblick();

        Bestand = (ueberblick.Belege == 0 ? "Noch keine Belege im Archiv." : $"{Zahl(ueberblick.Belege, "Beleg", "Belege")} im Archiv ({Zahl(ueberblick.Eintraege, "Eintrag", "Einträge")}).")
            + (ueberblick.Wartend > 0 ? $" {Zahl(ueberblick.Wartend, "Beleg wartet", "Belege warten")} auf diesem PC, weil der Archivordner nicht erreichbar ist." : string.Empty);

        if (ueberblick.ZuletztGeprueft is { } geprueftAm)
        {
            Pruefstand = $"Zuletzt geprüft am {geprueftAm.ToLocalTime().ToString("dd.MM.yyyy 'um' HH:mm", De)}: {ueberblick.ZuletztErgebnis}";
            // ZuletztInOrdnung is compared with true and false explicitly, so an unknown result
            // sets neither flag and the status shows neutral.
            PruefstandIstFehler = ueberblick.ZuletztInOrdnung == false;
            PruefstandIstGut = ueberblick.ZuletztInOrdnung == true;
        }
        else
        {
            Pruefstand = "Noch nicht geprüft.";
            PruefstandIstGut = PruefstandIstFehler = false;
        }

        // A report path whose file has since been deleted counts as no report, which disables the
        // open button.
        Bericht = File.Exists(ueberblick.ZuletztBericht) ? ueberblick.ZuletztBericht : string.Empty;

        // An earlier takeover takes precedence. The hint about old invoices is shown only if
        // nothing has been taken over yet.
        Uebernahme = ueberblick.UebernahmeAm is { } uebernommenAm
            ? $"Frühere E-Rechnungen aus dem Archivordner am {uebernommenAm.ToLocalTime().ToString("dd.MM.yyyy", De)} übernommen ({Zahl(ueberblick.UebernahmeAnzahl, "E-Rechnung", "E-Rechnungen")}). Erneut übernehmen nimmt nur Neues mit."
            : _archiv.HatAltbestand() ? "Im Archivordner liegen E-Rechnungen von früher. Übernehmen Sie sie ins Belegarchiv, damit alle Belege geprüft werden können. Die Dateien selbst bleiben, wie sie sind."
            : string.Empty;
    }

    private async Task PruefeAsync()
    {
        Laeuft = true;
        Meldung = "Das Archiv wird geprüft …";
        try
        {
            // Pruefe runs on the background delegate, and only the resulting text comes back to
            // the caller.
            Meldung = await Hintergrund(() => _archiv.Pruefe().InOrdnung
                ? "Geprüft: alles in Ordnung."
                : "Geprüft: Es gibt Fundstellen, Einzelheiten im Prüfbericht.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Der Fehler steht neben dem Knopf, nicht als Programmabsturz im Ablauf.
            Meldung = $"Das Archiv ließ sich nicht prüfen: {ex.Message}";
        }
        finally { Laeuft = false; }
        Aktualisiere();
    }

    private async Task UebernimmAsync()
    {
        Laeuft = true;
        Meldung = "Das bisherige Archiv wird übernommen …";
        try
        {
            // The takeover can continue where it stopped, so a failed run needs no rollback here.
            Meldung = await Hintergrund(() => _archiv.Uebernimm().Zusammenfassung);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Netzpfad weg, Schreibrecht entzogen, Datei gesperrt — Bereits Übernommenes bleibt, der nächste Versuch macht weiter.
            Meldung = $"Übernahme abgebrochen: {ex.Message} Bereits Übernommenes bleibt; ein neuer Versuch macht weiter.";
        }
        finally { Laeuft = false; }
        Aktualisiere();
    }

    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    private static string Zahl(int n, string eins, string mehrere)
        => n == 1 ? $"1 {eins}" : $"{n.ToString("N0", De)} {mehrere}";
}
