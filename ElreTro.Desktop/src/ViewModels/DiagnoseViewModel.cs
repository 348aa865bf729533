/*
 * Backs the diagnosis page: it checks the configuration, reads the tail of the protocol with
 * optional firm and keyword filters, lists the workstations that have reported in, and opens the
 * operating folders. The selected firm in _firma is shared state: the folder fallbacks, the
 * protocol firm filter, NurFirmaText and the update report all read it. FirmaGewechselt and
 * Aktualisiere re-raise notifications for derived properties and reload the workstations. They
 * reload the protocol only if it has already been loaded, because the protocol text is empty until
 * the first load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using ElreTro.Betrieb;
using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels
{
    /// <summary>Diagnose: Konfiguration, Arbeitsplätze, Protokoll und Zugriff auf die Betriebsordner.</summary>
    public sealed class DiagnoseViewModel : ViewModelBasis, IFirmenSeite
    {
        /// <summary>
        /// LadeProtokoll shows at most this many lines, counted after filtering.
        /// </summary>
        public const int ProtokollZeilen = 300;
        /// <summary>
        /// Values for Reiter: 0 selects the protocol tab and 1 the program tab.
        /// </summary>
        public const int ProtokollReiter = 0;
        public const int ProgrammReiter = 1;

        private readonly VerwaltungsFassade _verwaltung;
        /// <summary>
        /// Opens a file or folder path. It defaults to BelegeViewModel.OeffneMitWindows but can be
        /// replaced through the constructor.
        /// </summary>
        private readonly Action<string> _oeffnen;

        private ProfilDatei? _firma;
        private bool _nurFirma;
        private int _reiter;
        private string _konfigurationText = string.Empty;
        private string _protokoll = string.Empty;
        private string _protokollFilter = string.Empty;

        /// <summary>Wer diese Software erstellt hat – nur zum Nachlesen.</summary>
        public IReadOnlyList<HerstellerZeile> HerstellerAngaben { get; } =
            Hersteller.Angaben().Select(a => new HerstellerZeile(a.Beschriftung, a.Wert)).ToList();

        public ObservableCollection<ArbeitsplatzZeile> Arbeitsplaetze { get; } = new();
        private string _arbeitsplatzFazit = string.Empty;

        public DiagnoseViewModel(VerwaltungsFassade verwaltung, Action<string>? oeffnen = null)
        {
            _verwaltung = verwaltung;
            _oeffnen = oeffnen ?? BelegeViewModel.OeffneMitWindows;

            ProtokollLadenBefehl = new Befehl(LadeProtokoll);
            ProtokollOrdnerBefehl = new Befehl(() => Oeffne(_verwaltung.Umgebung.LogsOrdner()));
            ERechnungenBefehl = new Befehl(() => Oeffne(ERechnungenOrdner()));
            ArchivBefehl = new Befehl(() => Oeffne(ArchivOrdner()));
            ProgrammdatenBefehl = new Befehl(() => Oeffne(_verwaltung.Umgebung.Basis));
            ArbeitsplaetzeLadenBefehl = new Befehl(LadeArbeitsplaetze);
            // The second argument to Befehl tests whether the file exists each time it is
            // evaluated, so these commands depend on the file being present.
            DrittanbieterBefehl = new Befehl(() => _oeffnen(Hersteller.DrittanbieterDatei()), () => File.Exists(Hersteller.DrittanbieterDatei()));
            LizenzbedingungenBefehl = new Befehl(() => _oeffnen(Hersteller.LizenzbedingungenDatei()), () => File.Exists(Hersteller.LizenzbedingungenDatei()));
        }

        public Befehl DrittanbieterBefehl { get; }
        public Befehl LizenzbedingungenBefehl { get; }
        public Befehl ArbeitsplaetzeLadenBefehl { get; }

        /// <summary>Welcher Reiter zuerst gezeigt wird (Protokoll oder Programm).</summary>
        public int Reiter
        {
            get => _reiter;
            set => Setze(ref _reiter, value);
        }

        public Befehl ProtokollLadenBefehl { get; }
        public Befehl ProtokollOrdnerBefehl { get; }
        public Befehl ERechnungenBefehl { get; }
        public Befehl ArchivBefehl { get; }
        public Befehl ProgrammdatenBefehl { get; }

        /// <summary>E-Rechnungen – wenn noch nichts gedruckt wurde: Vorschlag aus dem Umgebungsschlüssel.</summary>
        public string ERechnungenOrdner()
        {
            // The fallback chain takes the first printer output path that is not blank, but only
            // if that directory exists; the firm's suggested folder comes next, if it exists; the
            // last resort is AblageBasis plus "E-Rechnungen", which may not exist yet. If the
            // first non-blank path is missing, later printers are not tried.
            var vorhanden = Vorhanden(_firma?.Drucker.Select(d => d.Ausgabeordner?.Pfad).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)));
            return vorhanden
                ?? Vorhanden(_firma is null ? null : _verwaltung.Umgebung.AusgabeVorschlagFuer(_firma.Name))
                ?? Path.Combine(_verwaltung.Umgebung.AblageBasis(), "E-Rechnungen");
        }

        public string ArchivOrdner()
        {
            // This is the same three-step fallback as ERechnungenOrdner, using each printer's
            // Archiv path and the archive suggestion.
            var vorhanden = Vorhanden(_firma?.Drucker.Select(d => d.Archiv?.Pfad).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)));
            return vorhanden
                ?? Vorhanden(_firma is null ? null : _verwaltung.Umgebung.ArchivVorschlagFuer(_firma.Name))
                ?? Path.Combine(_verwaltung.Umgebung.AblageBasis(), "Archiv");
        }

        /// <summary>
        /// Returns null for a blank or missing directory, so the ?? chain moves on to the next
        /// candidate.
        /// </summary>
        private static string? Vorhanden(string? ordner)
            => string.IsNullOrWhiteSpace(ordner) || !Directory.Exists(ordner) ? null : ordner;

        public void FirmaGewechselt(ProfilDatei? firma)
        {
            // The firm is stored first because the notifications and reloads that follow all read
            // _firma.
            _firma = firma;
            LadeArbeitsplaetze();
            Melde(nameof(NurFirmaText));
            Melde(nameof(UpdateBericht));
            Melde(nameof(HatUpdateBericht));
            // After a load, the protocol text is never empty ("Keine Einträge." at minimum), so a
            // non-empty value means the protocol was opened before.
            if (_protokoll.Length > 0)
                LadeProtokoll();
        }

        /// <summary>Ergebnis der Prüfung – eine Zeile je Fehler, sonst eine Bestätigung.</summary>
        public string KonfigurationText
        {
            get => _konfigurationText;
            private set => Setze(ref _konfigurationText, value);
        }

        public void PruefeKonfiguration()
        {
            // Each integrity error becomes one line prefixed with ✗.
            var fehler = _verwaltung.PruefeIntegritaet();
            KonfigurationText = fehler.Count == 0
                ? "✓ Konfiguration in Ordnung (Namen, Ports, Ziele, Ordner)."
                : string.Join("\n", fehler.Select(f => "✗ " + f));
        }

        /// <summary>Letzte Einträge des Firmenprotokolls (bzw. des Ersatzprotokolls).</summary>
        public string Protokoll
        {
            get => _protokoll;
            private set => Setze(ref _protokoll, value);
        }

        /// <summary>Nur die Einträge der gewählten Firma anzeigen.</summary>
        public bool NurFirma
        {
            get => _nurFirma;
            set
            {
                // Setze reports whether the value changed, so the protocol is reloaded only on a
                // real change.
                if (Setze(ref _nurFirma, value))
                    LadeProtokoll();
            }
        }

        public string NurFirmaText => _firma is null ? "Nur die gewählte Firma" : $"Nur „{_firma.Name}“";

        /// <summary>Nach einem Stichwort filtern – etwa „Fehler“, „External“ oder eine Rechnungsnummer.</summary>
        public string ProtokollFilter
        {
            get => _protokollFilter;
            set
            {
                if (Setze(ref _protokollFilter, value))
                    LadeProtokoll();
            }
        }

        public string ProtokollDatei => _verwaltung.Umgebung.ProtokollDatei();

        public void LadeProtokoll()
        {
            // Falls back to the replacement protocol only when the firm protocol yields no lines.
            // An unreadable file yields an error line instead and does not trigger the fallback.
            var zeilen = LeseZeilen(_verwaltung.Umgebung.ProtokollDatei());
            if (zeilen.Count == 0)
                zeilen = LeseZeilen(_verwaltung.Umgebung.ProtokollErsatzDatei());

            IEnumerable<string> ausgewaehlt = zeilen;
            // Matching is case-insensitive on the bracketed firm name; for the firm "Muster" a
            // line must contain "[Muster]" or "[muster]".
            if (NurFirma && _firma is not null)
                ausgewaehlt = ausgewaehlt.Where(z => z.Contains("[" + _firma.Name + "]", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(ProtokollFilter))
                ausgewaehlt = ausgewaehlt.Where(z => z.Contains(ProtokollFilter.Trim(), StringComparison.OrdinalIgnoreCase));

            // Reverse then Take puts the newest lines first; with 1,000 matching lines the last
            // 300 are shown, newest at the top.
            var neueste = ausgewaehlt.Reverse().Take(ProtokollZeilen).ToList();
            Protokoll = neueste.Count == 0 ? "Keine Einträge." : string.Join(Environment.NewLine, neueste);
        }

        private static List<string> LeseZeilen(string datei)
        {
            try
            {
                if (!File.Exists(datei))
                    return new List<string>();

                // Sharing ReadWrite and Delete lets the file be read while a logger still has it
                // open or renames or deletes it.
                using var stream = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // Nur die letzten 256 Kilobyte lesen – das schont große Protokolle; die angeschnittene erste Zeile wird übersprungen.
                var ab = Math.Max(0, stream.Length - 256 * 1024);
                // For a 1,000,000-byte file ab is 737,856. For files up to 262,144 bytes ab is 0,
                // so the whole file is read and no line is skipped.
                stream.Seek(ab, SeekOrigin.Begin);
                using var reader = new StreamReader(stream);
                if (ab > 0)
                    reader.ReadLine();

                var liste = new List<string>();
                string? z;
                while ((z = reader.ReadLine()) != null)
                    liste.Add(z);
                return liste;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The error is returned as a protocol line, so it appears in the view and survives
                // the filters only if it matches them.
                return new List<string> { "Protokoll nicht lesbar: " + e.Message };
            }
        }

        /// <summary>Inhalt des letzten Prüfberichts der gewählten Firma.</summary>
        public string UpdateBericht
        {
            get
            {
                if (_firma is null)
                    return string.Empty;
                // The report file is read on every get; HatUpdateBericht reads it again.
                var datei = UpdatePruefung.BerichtDatei(_verwaltung.Umgebung, _firma.Name);
                try
                {
                    return File.Exists(datei) ? File.ReadAllText(datei) : string.Empty;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // An unreadable report is treated like a missing one.
                    return string.Empty;
                }
            }
        }

        public bool HatUpdateBericht => UpdateBericht.Length > 0;

        public bool HatArbeitsplaetze => Arbeitsplaetze.Count > 0;

        public string ArbeitsplatzFazit
        {
            get => _arbeitsplatzFazit;
            private set => Setze(ref _arbeitsplatzFazit, value);
        }

        public void LadeArbeitsplaetze()
        {
            // The observable collection is cleared and refilled in place rather than replaced, so
            // views bound to it keep their binding.
            var zeilen = ArbeitsplatzZeile.Lese(_verwaltung.Umgebung);
            Arbeitsplaetze.Clear();
            foreach (var zeile in zeilen)
                Arbeitsplaetze.Add(zeile);
            var veraltet = zeilen.Count(z => z.Veraltet);
            // For example, three outdated PCs give "3 PCs haben eine ältere Version …", and no
            // rows give the "Noch kein PC" text.
            ArbeitsplatzFazit = zeilen.Count == 0
                ? "Noch kein PC hat sich gemeldet."
                : veraltet switch
                {
                    0 => "Alle PCs haben dieselbe Version.",
                    1 => "1 PC hat eine ältere Version und sollte aktualisiert werden.",
                    _ => $"{veraltet} PCs haben eine ältere Version und sollten aktualisiert werden.",
                };
            // HatArbeitsplaetze is computed from the collection, so its change has to be announced
            // by hand after the refill.
            Melde(nameof(HatArbeitsplaetze));
        }

        public string Version => ProgrammStand.Anzeige();
        public string Rechner => Arbeitsplatz.Rechner;
        public string Benutzer => Arbeitsplatz.Benutzer();
        public string Basis => _verwaltung.Umgebung.Basis;

        /// <summary>Gemeinsamer Datenordner – Protokoll, Updates, Geräteprofile und die Einstellungen, die allen gemeinsam sein sollen.</summary>
        public string Datenordner => _verwaltung.Umgebung.DatenBasis();

        /// <summary>Ob dieser PC den gemeinsamen Datenordner benutzt oder alles noch lokal hält.</summary>
        public bool GemeinsamerDatenordner => _verwaltung.Umgebung.GewaehlterDatenordner() != null;

        /// <summary>
        /// The suffix depends only on whether a shared data folder has been chosen, not on whether
        /// it exists.
        /// </summary>
        public string DatenordnerText =>
            _verwaltung.Umgebung.GewaehlterDatenordner() != null
                ? Datenordner + " (gemeinsam)"
                : Datenordner + " (lokal)";

        /// <summary>
        /// Re-announces every property derived from Umgebung, since the data folder may have
        /// changed, and reloads the lists using the same protocol rule as FirmaGewechselt.
        /// </summary>
        public void Aktualisiere()
        {
            Melde(nameof(Datenordner));
            Melde(nameof(DatenordnerText));
            Melde(nameof(GemeinsamerDatenordner));
            Melde(nameof(ProtokollDatei));
            Melde(nameof(UpdateBericht));
            Melde(nameof(HatUpdateBericht));
            LadeArbeitsplaetze();
            if (_protokoll.Length > 0)
                LadeProtokoll();
        }

        private void Oeffne(string ordner)
        {
            // Creating the folder first lets fallback folders that do not exist yet be opened; for
            // an existing folder the call changes nothing.
            Directory.CreateDirectory(ordner);
            _oeffnen(ordner);
        }
    }
}
