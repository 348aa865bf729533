using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Text;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pdf;
using ElreTro.Pipeline;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Das Belegjournal – die Historie aller PDF-Verarbeitungen eines Datenordners über alle Profile.
/// Sachliche Zeilen (Datum, Firma, Drucker, Beleg, Kunde, Bruttobetrag) bleiben für die
/// Buchhaltung stehen, dazu der Status und die Ziele.
/// </summary>
public sealed class BelegeViewModel : ViewModelBasis
{
    private readonly VerwaltungsFassade _verwaltung;
    private readonly Action<string> _oeffnen;
    private readonly Action<string> _ordnerZeigen;
    private Auswahl<int> _zeitraum;
    private BelegFilter _status;
    private bool _firmaZeigen;
    private bool _herkunftZeigen;
    private bool _mehrereFirmen;
    private bool _mehrerePcs;

    public BelegeViewModel(VerwaltungsFassade verwaltung, Action<string>? oeffnen = null,
        Action<string>? ordnerZeigen = null)
    {
        _verwaltung = verwaltung;
        // Standard: das Windows-Muster für „eine Datei öffnen“.
        _oeffnen = oeffnen ?? OeffneMitWindows;
        // Standard: der Datei-Explorer mit der markierten Datei. Ist nur das Öffnen ersetzt,
        // wird der Ordner damit geöffnet.
        _ordnerZeigen = ordnerZeigen ?? (oeffnen != null
            ? d => _oeffnen(Path.GetDirectoryName(d)!)
            : ZeigeImOrdner);
        // Preselected: 90 days and the "Alle" status filter, which is the last entry.
        _zeitraum = Zeitraeume[2];
        _status = StatusFilter[^1];
        AktualisierenBefehl = new Befehl(Aktualisiere);
        AlleErneutPruefenBefehl = new AsyncBefehl(PruefeAlleAngezeigten, () => !PruefungLaeuft,
            e => ExportMeldung = FehlerText.Meldung("Das Prüfen der E-Rechnungen", e));
    }

    /// <summary>Die angezeigten Belege.</summary>
    public ObservableCollection<BelegZeile> Belege { get; } = [];

    public IReadOnlyList<Auswahl<int>> Zeitraeume { get; } =
    [
        new(7, "Letzte 7 Tage"),
        new(30, "Letzte 30 Tage"),
        new(90, "Letzte 90 Tage"),
        new(365, "Letztes Jahr"),
        new(0, "Alle"),
    ];

    /// <summary>
    /// Die Häkchen im Filter. „Zu prüfen“ und „Fehler“ zuerst – das, was getan werden muss,
    /// nicht erst am Ende der Liste.
    /// </summary>
    public IReadOnlyList<BelegFilter> StatusFilter { get; } =
    [
        new(BelegStatus.Wartet, "Zu prüfen"),
        new(BelegStatus.Fehler, "Fehler"),
        new(BelegStatus.Erstellt, "Fertig"),
        new(BelegStatus.Verworfen, "Ohne E-Rechnung"),
        new(null, "Alle"),
    ];

    public string Suche
    {
        get => _suche;
        set
        {
            if (Setze(ref _suche, value)) Filtere();
        }
    }

    public Auswahl<int> Zeitraum
    {
        get => _zeitraum;
        set
        {
            if (Setze(ref _zeitraum, value)) Aktualisiere();
        }
    }

    public BelegFilter Status
    {
        get => _status;
        set
        {
            // Null is ignored, so there is always a status selected and Filtere can read
            // Status.Wert.
            if (value != null && Setze(ref _status, value)) Filtere();
        }
    }

    public Befehl AktualisierenBefehl { get; }

    /// <summary>Prüft alle angezeigten E-Rechnungen erneut.</summary>
    public AsyncBefehl AlleErneutPruefenBefehl { get; }

    /// <summary>Ein wartender Beleg soll geprüft werden.</summary>
    public event Action<WartenderBeleg>? PruefenAngefordert;

    /// <summary>Die E-Rechnung einer Zeile soll geprüft werden.</summary>
    public event Action<BelegZeile>? ERechnungPruefenAngefordert;

    public string Zusammenfassung => Belege.Count switch
    {
        0 => "Keine Belege im gewählten Zeitraum.",
        1 => "1 Beleg",
        var n => $"{n} Belege",
    };

    /// <summary>
    /// Die Journalstände aller Profile aneinander – wechselt er, ist etwas Neues gekommen.
    /// </summary>
    private string StandJetzt(IReadOnlyList<ProfilDatei> profile) =>
        string.Join("#", profile.Select(p => p.Name + "=" + BelegJournal.Stand(_verwaltung.Umgebung, p.Name)));

    /// <summary>
    /// Aktualisiert die Liste nur, wenn sich das Journal seit der letzten Befüllung geändert hat.
    /// </summary>
    public void AktualisiereWennGeaendert()
    {
        if (StandJetzt(_verwaltung.LadeProfile()) != _stand) Aktualisiere();
    }

    /// <summary>
    /// Prüft im Hintergrund, ob sich das Journal seit der letzten Befüllung geändert hat.
    /// </summary>
    public Task<bool> GeaendertImHintergrund()
    {
        // The stand is copied before the task starts, so the background comparison is against the
        // list that was actually shown, even if Aktualisiere replaces _stand meanwhile.
        string stand = _stand;
        return Task.Run(() => StandJetzt(_verwaltung.LadeProfile()) != stand);
    }

    /// <summary>
    /// Liest das Journal aller Profile für den Zeitraum neu – je Beleg nur die letzte Fassung
    /// (<see cref="BelegJournal.NurNeuesterStandMitAnzahl"/>).
    /// </summary>
    public void Aktualisiere()
    {
        // A value of 0 means "all", so everything since DateTime.MinValue is read.
        DateTime seit = Zeitraum.Wert == 0 ? DateTime.MinValue : DateTime.Now.AddDays(-Zeitraum.Wert);
        List<ProfilDatei> profile = _verwaltung.LadeProfile();
        // The stand is taken before the journal is read, so an entry written in between makes the
        // next comparison differ and triggers another reload instead of being missed.
        _stand = StandJetzt(profile);
        // Rows are ordered newest first, then stably re-sorted so that rows that can still be
        // checked come first; within each group the newest-first order survives because OrderBy is
        // stable.
        _alle = profile
            .SelectMany(p => BelegJournal.NurNeuesterStandMitAnzahl(
                BelegJournal.Lese(_verwaltung.Umgebung, p.Name, seit)))
            .OrderByDescending(t => t.Item1.Zeit)
            .Select(t => new BelegZeile(_verwaltung.Umgebung, t.Item1, _oeffnen, t.Item2,
                Pruefe, ErneutPruefe,
                kannErneutPruefen: t.Item1.Status == BelegStatus.Fehler &&
                                   FehlerBelege.KannErneutPruefen(_verwaltung.Umgebung, t.Item1,
                                       profile),
                z => ERechnungPruefenAngefordert?.Invoke(z), ordnerZeigen: _ordnerZeigen))
            .OrderBy(z => z.KannPruefen ? 0 : 1) // was noch geprüft werden kann, steht oben
            .ToList();
        // Ein nachgeholtes Prüfergebnis bleibt stehen, solange die Datei unverändert ist.
        foreach (BelegZeile zeile in _alle.Where(z => z.HatPruefung && z.DateiVorhanden))
        {
            // The key contains the file's last write time, so a stored result only applies while
            // the file is unchanged; a rewritten file gets a new key and shows its fresh state.
            if (_nachgeprueft.TryGetValue(Schluessel(zeile.Eintrag.Datei), out var v))
                zeile.SetzePruefung(v.Stufe, v.Kurz);
        }

        // Zählt im Filter, was es im Zeitraum gibt.
        foreach (var item in StatusFilter)
            item.Zahl = item.Wert is { } s ? _alle.Count(z => z.Stand == s) : _alle.Count;
        // The company and PC columns switch on automatically only on a change, so the view is
        // notified just when visibility really changes.
        bool mehreres = profile.Count > 1;
        // Skip(1).Any() means "at least two different PCs" without counting them all; blank names
        // and case differences do not count.
        bool mehrereRechner = _alle.Select(z => z.Eintrag.Rechner)
                                   .Where(r => !string.IsNullOrWhiteSpace(r))
                                   .Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any();
        if (mehreres != _mehrereFirmen)
        {
            _mehrereFirmen = mehreres;
            Melde(nameof(FirmaSpalteSichtbar));
            Melde(nameof(Breit));
        }
        if (mehrereRechner != _mehrerePcs)
        {
            _mehrerePcs = mehrereRechner;
            Melde(nameof(HerkunftSichtbar));
        }
        Filtere();
    }

    /// <summary>
    /// Füllt die angezeigte Liste nach Status und Suchtext aus allen geladenen Zeilen.
    /// </summary>
    private void Filtere()
    {
        Belege.Clear();
        string suche = Suche.Trim();
        var sicht = _alle.Where(z => !Status.Wert.HasValue || z.Stand == Status.Wert.Value)
            .Where(z => suche.Length == 0 ||
                        z.Beleg.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                        z.Kunde.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                        z.Firma.Contains(suche, StringComparison.OrdinalIgnoreCase) ||
                        z.Herkunft.Contains(suche, StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var zeile in sicht)
        {
            Belege.Add(zeile);
        }
        Melde(nameof(Zusammenfassung));
    }

    /// <summary>
    /// Prüft alle angezeigten E-Rechnungen mit den aktuellen Regeln, eine nach der anderen.
    /// Je Datei läuft die Prüfung im Hintergrund; der Fortschritt steht im Statustext.
    /// </summary>
    public async Task PruefeAlleAngezeigten()
    {
        var zeilen = Belege.Where(z => z.KannERechnungPruefen).ToList();
        if (zeilen.Count == 0)
        {
            ExportMeldung = "Keine erstellten E-Rechnungen in der Liste.";
            return;
        }
        PruefungLaeuft = true;
        int rot = 0;
        try
        {
            // All rows are set to Offen first, so results left over from an earlier run are not
            // shown as current while the loop is still running.
            foreach (var zeile in zeilen)
                zeile.SetzePruefung(ERechnungStufe.Laeuft, string.Empty);
            for (int i = 0; i < zeilen.Count; i++)
            {
                ExportMeldung = $"Prüfe {i + 1} von {zeilen.Count} …";
                var zeile = zeilen[i];
                string datei = zeile.Eintrag.Datei;
                (ERechnungStufe stufe, string kurz) = await Task.Run(() =>
                {
                    try
                    {
                        // Reading and checking run on a worker thread; only an
                        // ERechnungLeseException is turned into a red result. Any other exception
                        // ends the whole run and goes to the error handler of the command.
                        var bericht = ERechnungBetrachter.Oeffne(datei).Pruefe();
                        return (ERechnungPruefung.Stufe(bericht, null), ERechnungPruefung.Kurz(bericht));
                    }
                    catch (ERechnungLeseException e)
                    {
                        return (ERechnungStufe.Rot, e.Message);
                    }
                });
                if (stufe == ERechnungStufe.Rot)
                    rot++;
                MerkePruefung(datei, stufe, kurz);
                zeile.SetzePruefung(stufe, kurz);
            }
            ExportMeldung = rot == 0
                ? $"{zeilen.Count} E-Rechnung(en) mit den aktuellen Regeln geprüft – alle gültig."
                : $"{zeilen.Count} E-Rechnung(en) geprüft – {rot} nicht gültig (rot in der Spalte „Prüfung“).";
        }
        finally
        {
            // Reset in finally, so the button is enabled again even after a failure.
            PruefungLaeuft = false;
        }
    }

    /// <summary>Läuft gerade ein Prüfungslauf? (Die Schaltfläche kann damit ausgegraut werden.)</summary>
    public bool PruefungLaeuft
    {
        get => _pruefungLaeuft;
        private set
        {
            // The command's CanExecute depends on this flag, so it has to be told about the
            // change.
            if (Setze(ref _pruefungLaeuft, value)) AlleErneutPruefenBefehl.MeldeAenderung();
        }
    }

    private void ErneutPruefe(BelegJournalEintrag eintrag)
    {
        // The list is reloaded after fetching back, so the row shows the new state before a check
        // is requested.
        var holt = FehlerBelege.HoleZurueck(_verwaltung.Umgebung, eintrag, _verwaltung.LadeProfile());
        Aktualisiere();
        ExportMeldung = holt.Fehler ?? string.Empty;
        if (holt.Beleg != null) PruefenAngefordert?.Invoke(holt.Beleg);
    }

    private void Pruefe(BelegJournalEintrag eintrag)
    {
        var beleg = WartendeBelege.Zu(_verwaltung.Umgebung, eintrag.Profil, eintrag.Drucker,
            eintrag.Eingang, _verwaltung.LadeProfile());
        if (beleg != null)
        {
            PruefenAngefordert?.Invoke(beleg);
            return;
        }
        // No waiting receipt found means the entry is outdated; reloading brings the list up to
        // date.
        Aktualisiere();
    }

    /// <summary>Schlüssel einer Datei für das Merken der Prüfung – die Datei und ihren Stand.</summary>
    private static string Schluessel(string datei)
    {
        try
        {
            // Example: a file last written at ticks 638000000000000000 gets the key
            // "path|638000000000000000". If the time cannot be read, the bare path is the key, so
            // the result is kept regardless of the file's state.
            return datei + "|" + File.GetLastWriteTimeUtc(datei).Ticks;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return datei;
        }
    }

    /// <summary>Merkt das Prüfergebnis einer Datei, damit ein neu geholter Eintrag es zeigt.</summary>
    public void MerkePruefung(string datei, ERechnungStufe stufe, string kurz)
    {
        // Stored under the file's current key and pushed into every loaded row with the same path,
        // compared case-insensitively, so the same file in several profiles shows the same result.
        _nachgeprueft[Schluessel(datei)] = (stufe, kurz);
        foreach (var zeile in _alle.Where(z => string.Equals(z.Eintrag.Datei, datei, StringComparison.OrdinalIgnoreCase)))
            zeile.SetzePruefung(stufe, kurz);
    }

    private bool _pruefungLaeuft;
    private List<BelegZeile> _alle = [];
    private string _suche = string.Empty;
    /// <summary>Der letzte Stand des Journals, mit dem die Liste befüllt wurde.</summary>
    private string _stand = string.Empty;
    private readonly Dictionary<string, (ERechnungStufe Stufe, string Kurz)> _nachgeprueft =
        new(StringComparer.OrdinalIgnoreCase);
    private Befehl? _firmaBefehl, _herkunftBefehl;
    private string _exportMeldung = string.Empty;

    /// <summary>Die Firmenspalte – auf Wunsch oder sobald es mehrere Profile gibt.</summary>
    public bool FirmaSpalteSichtbar => _firmaZeigen || _mehrereFirmen;

    /// <summary>
    /// Reicht die Breite des Fensters für die breite Darstellung?
    /// </summary>
    public bool Breit => _breite >= (FirmaSpalteSichtbar ? 1150 : 1040);

    /// <summary>
    /// Starts as infinity, so the layout stays wide until the first real width is set.
    /// </summary>
    private double _breite = double.PositiveInfinity;

    public void SetzeBreite(double breite)
    {
        bool vorher = Breit;
        _breite = breite;
        // Reported only when crossing the threshold, not on every resize.
        if (vorher != Breit) Melde(nameof(Breit));
    }

    public bool HerkunftSichtbar => _herkunftZeigen || _mehrerePcs;

    public bool FirmaZeigen
    {
        get => _firmaZeigen;
        set
        {
            if (Setze(ref _firmaZeigen, value))
            {
                Melde(nameof(FirmaSpalteSichtbar));
                Melde(nameof(Breit));
            }
        }
    }

    public bool HerkunftZeigen
    {
        get => _herkunftZeigen;
        set
        {
            if (Setze(ref _herkunftZeigen, value)) Melde(nameof(HerkunftSichtbar));
        }
    }

    public Befehl FirmaZeigenBefehl =>
        _firmaBefehl ??= new Befehl(() => FirmaZeigen = !FirmaZeigen);

    public Befehl HerkunftZeigenBefehl =>
        _herkunftBefehl ??= new Befehl(() => HerkunftZeigen = !HerkunftZeigen);

    /// <summary>Schreibt die angezeigten Belege als CSV-Datei und gibt ihre Anzahl zurück.</summary>
    public int ExportiereCsv(string ziel)
    {
        var kultur = CultureInfo.GetCultureInfo("de-DE");
        var zeilen = new List<string>
        {
            "Zeit;Firma;Drucker;Beleg;Kunde;Brutto;Status;Datei;PC;Benutzer;Layout;Hinweis",
        };
        foreach (var zeile in Belege)
        {
            var e = zeile.Eintrag;
            zeilen.Add(string.Join(";",
                new[]
                {
                    e.Zeit.ToString("dd.MM.yyyy HH:mm", kultur), e.Profil, e.Drucker, zeile.Beleg, e.Kunde,
                    e.Brutto == 0 ? string.Empty : e.Brutto.ToString("0.00", kultur), e.Status.ToString(),
                    e.Datei, e.Rechner, e.Benutzer, e.Vorlage, zeile.Hinweis,
                }.Select(CsvWert)));
        }
        // UTF-8 with a BOM, so spreadsheet programs read umlauts correctly; semicolons and de-DE
        // number formats match the German list separator.
        File.WriteAllLines(ziel, zeilen, new UTF8Encoding(true));
        return Belege.Count;
    }

    /// <summary>Die Meldung des letzten Exports oder Prüflaufs.</summary>
    public string ExportMeldung
    {
        get => _exportMeldung;
        set => Setze(ref _exportMeldung, value);
    }

    /// <summary>
    /// Zeigt die Datei im Explorer und markiert sie. Außerhalb von Windows wird der Ordner
    /// der Datei geöffnet.
    /// </summary>
    internal static void ZeigeImOrdner(string datei)
    {
        if (!OperatingSystem.IsWindows())
        {
            OeffneMitWindows(Path.GetDirectoryName(datei)!);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe", Arguments = "/select,\"" + datei + "\"", UseShellExecute = false,
            })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Protokoll.Warnung("Konnte " + datei + " nicht im Ordner zeigen: " + e.Message);
        }
    }

    /// <summary>
    /// Öffnet eine Datei oder einen Ordner mit dem zugeordneten Programm des Betriebssystems.
    /// </summary>
    internal static void OeffneMitWindows(string pfad)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = pfad, UseShellExecute = true })?.Dispose();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Protokoll.Warnung("Konnte " + pfad + " nicht öffnen: " + e.Message);
        }
    }

    private static readonly SearchValues<char> CsvSonderzeichen = SearchValues.Create(";\"");

    /// <summary>
    /// Ein Feld für die CSV-Datei: Zeilenumbrüche werden zu Leerzeichen, ein Feld mit
    /// Semikolon oder Anführungszeichen wird in Anführungszeichen gesetzt.
    /// </summary>
    internal static string CsvWert(string? wert)
    {
        // Line breaks become spaces so that each receipt stays on one CSV line.
        string text = (wert ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        if (text.AsSpan().IndexOfAny(CsvSonderzeichen) < 0)
            return text;
        // Quotes inside the value are doubled, as CSV expects. Example: a"b becomes "a""b".
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }
}
