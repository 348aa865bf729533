/*
 * Lets the user export the archived documents for a chosen date range into a folder, and save a
 * fillable document template into that same folder. The range starts as the previous calendar
 * year, and two commands can reset it. Both async commands parse the user's input first, then set
 * Laeuft to block each other. The file work runs through Hintergrund, and the outcome is reported
 * through Meldung and MeldungIstFehler. A finished export stores the result folder and
 * fingerprint, which enables the open-result command and the HatFingerabdruck binding.
 */
using System.Globalization;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Dieses ViewModel bedient den Export der Archiv-Belege für den
/// Betriebsprüfer.
/// </summary>
public sealed class ArchivExportViewModel : ViewModelBasis
{
    /// <summary>
    /// German culture, so dates are read and written as dd.MM.yyyy and amounts get German
    /// separators.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    private readonly Belegarchiv _archiv;
    private readonly Func<VerfahrensdokuAngaben> _angaben;
    /// <summary>
    /// Von and Bis keep the raw text the user typed; it is only parsed when an export starts.
    /// </summary>
    private string _von;
    private string _bis;
    private string _ziel = string.Empty;
    private bool _laeuft;
    private string _meldung = string.Empty;
    private bool _meldungIstFehler;
    private string _ergebnisOrdner = string.Empty;
    private string _fingerabdruck = string.Empty;

    public ArchivExportViewModel(Belegarchiv archiv,
        Func<VerfahrensdokuAngaben>? angaben = null)
    {
        _archiv = archiv;
        // Without a supplier, the template data carries only the archive's company name.
        _angaben = angaben ?? (() => new VerfahrensdokuAngaben { Firma = archiv.Firma });
        var vorjahr = DateTime.Today.Year - 1;
        _von = $"01.01.{vorjahr}";
        _bis = $"31.12.{vorjahr}";

        // Both async commands can run only while nothing else is running, so an export and a
        // template write never overlap.
        ExportBefehl = new AsyncBefehl(ExportiereAsync,
            () => !Laeuft, e => ZeigeFehler("Der Export", e));
        VorlageBefehl = new AsyncBefehl(VorlageAsync,
            () => !Laeuft, e => ZeigeFehler("Das Anlegen der Vorlage", e));
        VorjahrBefehl = new Befehl(() => SetzeJahr(DateTime.Today.Year - 1), null);
        DiesesJahrBefehl = new Befehl(() => SetzeJahr(DateTime.Today.Year, true), null);
        ErgebnisOeffnenBefehl = new Befehl(() => Oeffne(ErgebnisOrdner),
            () => ErgebnisOrdner.Length > 0);
    }

    public AsyncBefehl ExportBefehl { get; }
    public AsyncBefehl VorlageBefehl { get; }
    public Befehl VorjahrBefehl { get; }
    public Befehl DiesesJahrBefehl { get; }
    public Befehl ErgebnisOeffnenBefehl { get; }

    public string Von { get => _von; set => Setze(ref _von, value); }
    public string Bis { get => _bis; set => Setze(ref _bis, value); }
    public string Ziel { get => _ziel; set => Setze(ref _ziel, value); }
    public bool Laeuft
    {
        get => _laeuft;
        private set
        {
            // Setze reports whether the value changed; only then are the two commands told to
            // re-query their enabled state.
            if (!Setze(ref _laeuft, value)) return;
            ExportBefehl.MeldeAenderung();
            VorlageBefehl.MeldeAenderung();
        }
    }

    private void ZeigeFehler(string was, Exception ex)
    {
        Meldung = FehlerText.Meldung(was, ex);
        MeldungIstFehler = true;
    }

    public string Meldung { get => _meldung; private set => Setze(ref _meldung, value); }
    public bool MeldungIstFehler { get => _meldungIstFehler; private set => Setze(ref _meldungIstFehler, value); }
    public string ErgebnisOrdner
    {
        get => _ergebnisOrdner;
        // The open-result command is enabled only for a non-empty folder, so it must be re-queried
        // whenever the folder changes.
        private set { if (Setze(ref _ergebnisOrdner, value)) ErgebnisOeffnenBefehl.MeldeAenderung(); }
    }
    public string Fingerabdruck
    {
        get => _fingerabdruck;
        // HatFingerabdruck is computed from this value, so its change is announced by hand.
        private set { if (Setze(ref _fingerabdruck, value)) Melde(nameof(HatFingerabdruck)); }
    }
    public bool HatFingerabdruck => Fingerabdruck.Length > 0;

    public Action<string> Oeffne { get; set; } = BelegeViewModel.OeffneMitWindows;
    /// <summary>
    /// Runs the file work off the calling thread by default; the closure's return value becomes the
    /// awaited result.
    /// </summary>
    public Func<Func<string>, Task<string>> Hintergrund { get; set; } =
        arbeit => Task.Run(arbeit);

    private void SetzeJahr(int jahr, bool bisHeute = false)
    {
        Von = $"01.01.{jahr}";
        // Mitten im laufenden Jahr ist der Zeitraum „seit Jahresanfang
        // bis heute” gemeint, nicht das ganze Kalenderjahr bis Dezember.
        Bis = bisHeute ? DateTime.Today.ToString("dd.MM.yyyy", De)
            : $"31.12.{jahr}";
    }

    /// <summary>
    /// Checks the start first, then the end, then their order, and reports only the first problem.
    /// Surrounding blanks are trimmed, and null text fails to parse. For example, 01.01.2024 to
    /// 31.12.2023 is rejected because the end lies before the start.
    /// </summary>
    private bool PruefeEingaben(out DateOnly von, out DateOnly bis)
    {
        // Needed because bis is not assigned when the first parse already fails.
        bis = default;
        return DateOnly.TryParse(Von?.Trim(), De, DateTimeStyles.None, out von)
            ? DateOnly.TryParse(Bis?.Trim(), De, DateTimeStyles.None, out bis)
                ? bis < von ? Fehler("Der letzte Tag liegt vor dem ersten.") : true
                : Fehler("Der letzte Tag ist kein Datum. Bitte so eintragen: 31.12.2025")
            : Fehler("Der erste Tag ist kein Datum. Bitte so eintragen: 01.01.2025");
    }

    /// <summary>
    /// Returns false so it can stand directly as the failing branch of a check.
    /// </summary>
    private bool Fehler(string text)
    {
        Meldung = text;
        MeldungIstFehler = true;
        return false;
    }

    private async Task ExportiereAsync()
    {
        if (!PruefeEingaben(out var von, out var bis)) return;
        if (string.IsNullOrWhiteSpace(Ziel))
        {
            Fehler("Bitte zuerst einen Ordner wählen, in dem das Prüfpaket entstehen soll.");
            return;
        }

        Laeuft = true;
        // Clears the error flag of an earlier attempt, so the new summary is not shown as an
        // error.
        MeldungIstFehler = false;
        try
        {
            // The worker sets this through the closure; it is only read after the await, once the
            // export has finished.
            ArchivExportErgebnis ergebnis = null!;
            Meldung = await Hintergrund(() =>
            {
                ergebnis = _archiv.ExportiereFuerPruefung(von, bis, Ziel.Trim());
                return ergebnis.Zusammenfassung;
            });
            ErgebnisOrdner = ergebnis.Ordner;
            Fingerabdruck = ergebnis.HashlisteFingerabdruck;
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or OutOfMemoryException)
        {
            // Only these exception types are turned into a message here; any other exception
            // leaves the method after the finally block.
            Fehler("Der Export ist gescheitert: " + ex.Message);
        }
        finally
        {
            // Resetting in finally re-enables both commands, even after a failure.
            Laeuft = false;
        }
    }

    /// <summary>
    /// Legt die Verfahrensdokumentation als ausfüllbare Vorlage im Ziel-Ordner ab.
    /// </summary>
    private async Task VorlageAsync()
    {
        if (string.IsNullOrWhiteSpace(Ziel))
        {
            Fehler("Bitte zuerst einen Ordner wählen, in dem die Vorlage gespeichert werden soll.");
            return;
        }

        Laeuft = true;
        MeldungIstFehler = false;
        try
        {
            var pfad = await Hintergrund(() =>
            {
                var inhalt = VerfahrensdokuVorlage.Erzeuge(_angaben());
                Directory.CreateDirectory(Ziel.Trim());
                var datei = Path.Combine(Ziel.Trim(), "Verfahrensdokumentation Ausgangsrechnungen.docx");
                // Ein bereits vorhandenes Exemplar wird nicht überschrieben:
                // es könnte schon ausgefüllt sein.
                var nummer = 2;
                // A template that already exists may be filled in, so a free name is searched:
                // "... (2).docx", then "(3)" and so on.
                while (File.Exists(datei))
                {
                    datei = Path.Combine(Ziel.Trim(),
                        Path.GetFileNameWithoutExtension("Verfahrensdokumentation Ausgangsrechnungen.docx")
                        + $" ({nummer}).docx");
                    nummer++;
                }
                File.WriteAllBytes(datei, inhalt);
                return datei;
            });
            Meldung = "Die Vorlage liegt unter " + pfad
                + ". Gelb hinterlegte Stellen füllen Sie aus.";
            // Opening happens inside the try, so an I/O error while opening is reported as a save
            // failure, although the file was written.
            Oeffne(pfad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            Fehler("Die Vorlage ließ sich nicht speichern: " + ex.Message);
        }
        finally
        {
            Laeuft = false;
        }
    }
}
