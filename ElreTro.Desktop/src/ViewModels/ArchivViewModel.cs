/*
 * Presents the documents of one chosen archive of the current company as a filterable list, shows
 * the versions of the selected document, and compares a version with its predecessor. It also
 * suspends retention for a document or the whole archive, and deletes documents whose period has
 * expired. FirmaGewechselt loads the company's archives and picks the first. Setting Archiv or
 * calling Aktualisiere rereads all rows into _alle, and Filtere then copies the matching rows into
 * Belege. Each lock, release or delete reports through Zeige and ends with Aktualisiere, which
 * restores the previous selection by its key. Opening the lock prompt closes the delete prompt,
 * and the reverse.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Archiv: die Belege des gewählten Archivs werden gesucht, ihre Fassungen angesehen und verglichen,
/// die Aufbewahrung ausgesetzt und nach Fristablauf gelöscht.
/// </summary>
public sealed class ArchivViewModel : ViewModelBasis, IFirmenSeite
{
    private ProfilDatei? _firma;
    /// <summary>
    /// Current status filter. It starts as the first entry of AnsichtFilter, whose value null means
    /// no status filter.
    /// </summary>
    private Auswahl<ArchivBelegStatus?> _ansicht;
    private string _meldung = string.Empty;
    private bool _meldungIstFehler;
    private readonly Arbeitsumgebung _umgebung;
    private bool _exportOffen;
    private Belegarchiv? _gewaehlt;
    /// <summary>
    /// Every row of the chosen archive as last read by Aktualisiere. Belege holds only the subset
    /// that passes Filtere, while the expired counts and the delete-all command look at this full
    /// list.
    /// </summary>
    private List<ArchivZeile> _alle = [];
    private string _suche = string.Empty;
    private string _von = string.Empty;
    private string _bis = string.Empty;
    private string _betragVon = string.Empty;
    private string _betragBis = string.Empty;
    private string _filterHinweis = string.Empty;

    /// <summary>Öffnet eine Datei oder einen Ordner mit dem zugeordneten Programm.</summary>
    public Action<string> Oeffne { get; set; } = BelegeViewModel.OeffneMitWindows;

    /// <summary>
    /// Builds the commands. Each can-execute lambda reads current state, so every setter that
    /// changes such state calls MeldeAenderung on the matching command.
    /// </summary>
    public ArchivViewModel(Arbeitsumgebung umgebung)
    {
        _umgebung = umgebung;
        _ansicht = AnsichtFilter[0];

        Verwaltung = new BelegarchivViewModel(umgebung);
        // When the retention setting is saved, the new year count is copied onto every loaded
        // archive before refreshing, so FristErklaerung shows it afterwards.
        Verwaltung.EinstellungGespeichert += () =>
        {
            foreach (var beleg in Archive) beleg.AufbewahrungJahre = Verwaltung.AufbewahrungJahre;
            Aktualisiere();
        };

        AktualisierenBefehl = new Befehl(Aktualisiere);
        ZuruecksetzenBefehl = new Befehl(Zuruecksetzen);
        // Switches the view to index 2 of AnsichtFilter, the filter for documents whose retention
        // period has expired.
        LoeschlisteBefehl = new Befehl(() => Ansicht = AnsichtFilter[2]);

        // A document can be locked only while its status is InFrist or FristAbgelaufen, not when
        // it is already suspended or deleted.
        SperreBefehl = new Befehl(() => OeffneSperre(false),
            () => Auswahl is { Beleg.Status: ArchivBelegStatus.InFrist or ArchivBelegStatus.FristAbgelaufen });
        FreigabeBefehl = new Befehl(GibFrei, () => Auswahl?.IstGesperrt == true);
        ArchivSperreBefehl = new Befehl(() => OeffneSperre(true));
        ArchivFreigabeBefehl = new Befehl(GibArchivFrei, () => ArchivSperreText.Length > 0);
        SperreBestaetigenBefehl = new Befehl(SetzeSperre, () => SperreGrund.Trim().Length > 0);
        SperreAbbrechenBefehl = new Befehl(() => SperreFragen = false);

        // The selection is wrapped in a one-element list. With no selection, the empty list makes
        // OeffneLoeschen return without opening the prompt.
        LoeschenBefehl = new Befehl(
            () => OeffneLoeschen(Auswahl is { } z ? [z] : Array.Empty<ArchivZeile>()),
            () => Auswahl is { KannLoeschen: true });
        AlleLoeschenBefehl = new Befehl(
            () => OeffneLoeschen([.. _alle.Where(z => z.KannLoeschen)]),
            () => _alle.Any(z => z.KannLoeschen));
        // Confirming needs both the tick in LoeschenBestaetigt and at least one remaining target.
        LoeschenBestaetigenBefehl = new Befehl(Loesche, () => LoeschenBestaetigt && _loeschZiel.Count > 0);
        LoeschenAbbrechenBefehl = new Befehl(() => LoeschenFragen = false);

        ExportBefehl = new Befehl(() => ExportOffen = true, () => Karte is not null);
        ListeZeigenBefehl = new Befehl(() => ExportOffen = false);
        // Opens the chosen archive's folder through Oeffne, which defaults to
        // BelegeViewModel.OeffneMitWindows.
        OrdnerBefehl = new Befehl(() => { if (Archiv is not null) Oeffne(Archiv.Archivordner); }, () => Archiv is not null);
        // Clearing the title is how a comparison is closed, because HatVergleich only tests the
        // title's length.
        VergleichSchliessenBefehl = new Befehl(() => VergleichTitel = string.Empty);
    }

    /// <summary>Verwaltung der Archive: Standort, Aufbewahrung, Hinweise.</summary>
    public BelegarchivViewModel Verwaltung { get; }

    /// <summary>Die Karte der Verwaltung, deren Ordner zum gewählten Archiv gehört.</summary>
    public ArchivKarteViewModel? Karte => Archiv is null ? null
        : Verwaltung.Archive.FirstOrDefault(k => string.Equals(k.Ordner, Archiv.Archivordner, StringComparison.OrdinalIgnoreCase));

    /// <summary>Exportmodus: statt des gewählten Belegs wird der Export des Archivs gezeigt.</summary>
    public bool ExportOffen
    {
        get => _exportOffen;
        private set
        {
            // The visibility properties that depend on ExportOffen are announced only when the
            // value actually changes.
            if (!Setze(ref _exportOffen, value)) return;
            Melde(nameof(ListeSichtbar));
            Melde(nameof(ListenSpalten));
            Melde(nameof(BelegSichtbar));
            Melde(nameof(LeereAnsichtSichtbar));
        }
    }

    public bool ListeSichtbar => HatArchiv && !ExportOffen;

    public int ListenSpalten => ExportOffen ? 3 : 1;

    /// <summary>Die Fassung soll unter anderem Namen auf den Datenträger. Ohne Dateidialog entsteht sie nicht.</summary>
    public event Action<ArchivVersionZeile>? SpeichernUnterAngefordert;

    public IReadOnlyList<Belegarchiv> Archive
    {
        get => _archive;
        private set
        {
            // HatArchiv, ListeSichtbar, KeinArchiv and MehrereArchive all derive from this list,
            // so they are announced together.
            if (!Setze(ref _archive, value)) return;
            Melde(nameof(HatArchiv));
            Melde(nameof(ListeSichtbar));
            Melde(nameof(KeinArchiv));
            Melde(nameof(MehrereArchive));
        }
    }

    private IReadOnlyList<Belegarchiv> _archive = Array.Empty<Belegarchiv>();

    public Belegarchiv? Archiv
    {
        get => _gewaehlt;
        set
        {
            // A new archive changes Karte and whether export and folder are enabled, and its rows
            // are read at once.
            if (!Setze(ref _gewaehlt, value)) return;
            Melde(nameof(Karte));
            ExportBefehl.MeldeAenderung();
            OrdnerBefehl.MeldeAenderung();
            Aktualisiere();
        }
    }

    public bool HatArchiv => Archive.Count > 0;
    /// <summary>
    /// This stays false without a company, so the empty-archive notice appears only when a company
    /// is loaded but has no archive.
    /// </summary>
    public bool KeinArchiv => _firma is not null && Archive.Count == 0;
    public bool MehrereArchive => Archive.Count > 1;

    /// <summary>Die Ansichtsauswahl filtert die Belege nach ihrem Status.</summary>
    public IReadOnlyList<Auswahl<ArchivBelegStatus?>> AnsichtFilter { get; } =
    [
        new Auswahl<ArchivBelegStatus?>(null, "Alle"),
        new Auswahl<ArchivBelegStatus?>(ArchivBelegStatus.InFrist, "In der Frist"),
        new Auswahl<ArchivBelegStatus?>(ArchivBelegStatus.FristAbgelaufen, "Frist abgelaufen"),
        new Auswahl<ArchivBelegStatus?>(ArchivBelegStatus.Ablaufhemmung, "Ablaufhemmung"),
        new Auswahl<ArchivBelegStatus?>(ArchivBelegStatus.Geloescht, "Gelöscht"),
    ];

    public Befehl AktualisierenBefehl { get; }
    public Befehl ZuruecksetzenBefehl { get; }
    public Befehl LoeschlisteBefehl { get; }
    public Befehl SperreBefehl { get; }
    public Befehl FreigabeBefehl { get; }
    public Befehl ArchivSperreBefehl { get; }
    public Befehl ArchivFreigabeBefehl { get; }
    public Befehl SperreBestaetigenBefehl { get; }
    public Befehl SperreAbbrechenBefehl { get; }
    public Befehl LoeschenBefehl { get; }
    public Befehl AlleLoeschenBefehl { get; }
    public Befehl LoeschenBestaetigenBefehl { get; }
    public Befehl LoeschenAbbrechenBefehl { get; }
    public Befehl ExportBefehl { get; }
    public Befehl ListeZeigenBefehl { get; }
    public Befehl OrdnerBefehl { get; }
    public Befehl VergleichSchliessenBefehl { get; }

    public ObservableCollection<ArchivZeile> Belege { get; } = [];

    public ObservableCollection<ArchivVersionZeile> Versionen { get; } = [];

    public string Suche
    {
        get => _suche;
        // Each filter field refilters immediately on change, from the rows already in memory and
        // without rereading the archive.
        set { if (Setze(ref _suche, value)) Filtere(); }
    }

    public string Von
    {
        get => _von;
        set { if (Setze(ref _von, value)) Filtere(); }
    }

    public string Bis
    {
        get => _bis;
        set { if (Setze(ref _bis, value)) Filtere(); }
    }

    public string BetragVon
    {
        get => _betragVon;
        set { if (Setze(ref _betragVon, value)) Filtere(); }
    }

    public string BetragBis
    {
        get => _betragBis;
        set { if (Setze(ref _betragBis, value)) Filtere(); }
    }

    public Auswahl<ArchivBelegStatus?> Ansicht
    {
        get => _ansicht;
        set { if (Setze(ref _ansicht, value)) Filtere(); }
    }

    /// <summary>Weshalb die Liste leer geblieben ist — sonst steht einer vor ihr und glaubt, sein Archiv sei weg.</summary>
    public string Meldung
    {
        get => _meldung;
        private set { if (Setze(ref _meldung, value)) Melde(nameof(HatMeldung)); }
    }

    public bool HatMeldung => Meldung.Length > 0;

    /// <summary>Ob die Meldung einen Fehler beschreibt.</summary>
    public bool MeldungIstFehler
    {
        get => _meldungIstFehler;
        private set => Setze(ref _meldungIstFehler, value);
    }

    /// <summary>Was beim Eingeben nicht verstanden wurde. Ohne Hinweis blieben die Bereichsfelder wirkungslos, und man sähe nur die ungefilterte Liste.</summary>
    public string FilterHinweis
    {
        get => _filterHinweis;
        private set { if (Setze(ref _filterHinweis, value)) Melde(nameof(HatFilterHinweis)); }
    }

    public bool HatFilterHinweis => FilterHinweis.Length > 0;

    /// <summary>
    /// If the filter hides rows, the text reads for example "12 von 40 Belege". Otherwise it gives
    /// only the count, such as "1 Beleg" or "40 Belege".
    /// </summary>
    public string Zusammenfassung => _alle.Count == 0 && HatArchiv
        ? "Noch keine Belege im Archiv."
        : Belege.Count != _alle.Count
            ? $"{Belege.Count} von {Zahl(_alle.Count, "Beleg", "Belege")}"
            : Zahl(Belege.Count, "Beleg", "Belege");

    /// <summary>Wie viele Belege nicht mehr aufbewahrungspflichtig sind und gelöscht werden können.</summary>
    public int AnzahlAbgelaufen => _alle.Count(z => z.KannLoeschen);
    public bool HatAbgelaufene => AnzahlAbgelaufen > 0;
    /// <summary>
    /// Singular and plural need different sentences. For example, 3 gives "3 Belege sind … können
    /// gelöscht werden".
    /// </summary>
    public string AbgelaufenText => AnzahlAbgelaufen == 1
        ? "1 Beleg ist nicht mehr aufbewahrungspflichtig und kann gelöscht werden."
        : $"{AnzahlAbgelaufen} Belege sind nicht mehr aufbewahrungspflichtig und können gelöscht werden.";

    /// <summary>Die Aufbewahrungsfrist des gewählten Archivs.</summary>
    public string FristErklaerung => Archiv is null ? string.Empty
        : $"Aufbewahrung: {Archiv.AufbewahrungJahre} Jahre ab Ende des Rechnungsjahres.";

    /// <summary>Die Sperre des ganzen Archivs — sie gilt für alle Belege.</summary>
    public string ArchivSperreText
    {
        get => _archivSperre;
        private set
        {
            // A change toggles ArchivGesperrt and the release command, because both follow from a
            // non-empty lock text.
            if (!Setze(ref _archivSperre, value)) return;
            Melde(nameof(ArchivGesperrt));
            ArchivFreigabeBefehl.MeldeAenderung();
        }
    }

    private string _archivSperre = string.Empty;

    public bool ArchivGesperrt => ArchivSperreText.Length > 0;

    public ArchivZeile? Auswahl
    {
        get => _auswahl;
        set
        {
            // A new selection reloads its versions, which also closes any open comparison. It then
            // refreshes the commands and visibility flags that depend on the selected row.
            if (!Setze(ref _auswahl, value)) return;
            LadeVersionen();
            SperreBefehl.MeldeAenderung();
            FreigabeBefehl.MeldeAenderung();
            LoeschenBefehl.MeldeAenderung();
            Melde(nameof(HatAuswahl));
            Melde(nameof(BelegSichtbar));
            Melde(nameof(LeereAnsichtSichtbar));
        }
    }

    private ArchivZeile? _auswahl;

    public bool HatAuswahl => Auswahl is not null;
    public bool BelegSichtbar => HatAuswahl && !ExportOffen;
    public bool LeereAnsichtSichtbar => !HatAuswahl && !ExportOffen;

    public void FirmaGewechselt(ProfilDatei? firma)
    {
        _firma = firma;
        // Export mode is left first, so the list of the new company shows.
        ExportOffen = false;
        Verwaltung.FirmaGewechselt(firma);

        Archive = firma == null ? Array.Empty<Belegarchiv>() : Belegarchiv.FuerFirma(_umgebung, firma);
        // Archiv falls back to null when the company has no archives.
        Archiv = Archive.Count > 0 ? Archive[0] : null;
        // When Archiv was already null, its setter sees no change and skips its refresh, so the
        // empty state is refreshed here explicitly.
        if (Archive.Count == 0) Aktualisiere();
    }

    public void BeimAnzeigen()
    {
        // Reloads the archive cards, then announces Karte again because the matching card may be a
        // new object, and rereads the rows.
        Verwaltung.Aktualisiere();
        Melde(nameof(Karte));
        ExportBefehl.MeldeAenderung();
        Aktualisiere();
    }

    public void Aktualisiere()
    {
        Karte?.Aktualisiere();
        // The selected key is remembered, so the same document can be found again after the rows
        // are rebuilt.
        var gemerkt = Auswahl?.Beleg.Schluessel;
        try
        {
            // Any IO, access or SQLite failure leaves an empty list and shows an error message
            // instead of throwing.
            _alle = Archiv?.Belege(null, null).Select(b => new ArchivZeile(b)).ToList() ?? [];
            ArchivSperreText = Archiv?.ArchivSperre() ?? string.Empty;
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            _alle = [];
            Zeige("Das Archiv ließ sich nicht lesen: " + fehler.Message, fehler: true);
        }
        Filtere();
        // Matching is done by key rather than by object because the rows were just rebuilt. If the
        // document is filtered out or gone, the selection becomes null.
        Auswahl = gemerkt is null ? null : Belege.FirstOrDefault(z => z.Beleg.Schluessel == gemerkt);
        Melde(nameof(FristErklaerung));
        Melde(nameof(AnzahlAbgelaufen));
        Melde(nameof(HatAbgelaufene));
        Melde(nameof(AbgelaufenText));
        AlleLoeschenBefehl.MeldeAenderung();
    }

    private void Zuruecksetzen()
    {
        // Writes the backing fields directly, so Filtere runs once at the end instead of once per
        // property setter. Each name is then announced by hand.
        _suche = _von = _bis = _betragVon = _betragBis = string.Empty;
        _ansicht = AnsichtFilter[0];
        foreach (var name in new[] { nameof(Suche), nameof(Von), nameof(Bis), nameof(BetragVon), nameof(BetragBis), nameof(Ansicht) })
        {
            Melde(name);
        }
        Filtere();
    }

    /// <summary>Suche nach Beleg, Nummer oder Kunde, Zeitraum nach Belegdatum, Betrag bruttobasiert.</summary>
    private void Filtere()
    {
        // Rebuilds Belege from _alle. The hint is cleared first; Datum or Betrag set it again when
        // a field can't be parsed, and that bound is then simply ignored.
        Belege.Clear();
        FilterHinweis = string.Empty;
        var von = Datum(Von);
        var bis = Datum(Bis);
        var mindest = Betrag(BetragVon);
        var hoechst = Betrag(BetragBis);
        var suche = Suche.Trim();

        foreach (var zeile in _alle)
        {
            var b = zeile.Beleg;
            if (Ansicht.Wert is { } status && b.Status != status) continue;
            // The text search is case-insensitive and matches in Beleg, Nummer or Kunde; one hit
            // is enough.
            if (suche.Length > 0
                && !b.Beleg.Contains(suche, StringComparison.OrdinalIgnoreCase)
                && !b.Nummer.Contains(suche, StringComparison.OrdinalIgnoreCase)
                && !b.Kunde.Contains(suche, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // A row without Belegdatum counts as MinValue for the lower bound and MaxValue for the
            // upper, so it is dropped once either bound is set. Only dates are compared, so Bis
            // 31.03.2026 keeps a document dated 31.03.2026 at 18:00.
            if (von is { } a && (b.Belegdatum ?? DateTime.MinValue).Date < a.Date) continue;
            if (bis is { } e && (b.Belegdatum ?? DateTime.MaxValue).Date > e.Date) continue;
            // Both amount bounds are inclusive and compare against Brutto.
            if (mindest is { } u && b.Brutto < u) continue;
            if (hoechst is { } o && b.Brutto > o) continue;
            Belege.Add(zeile);
        }
        Melde(nameof(Zusammenfassung));
        // A selected row that no longer passes the filter is deselected, so Auswahl always points
        // into Belege.
        if (Auswahl is not null && !Belege.Contains(Auswahl)) Auswahl = null;
    }

    private DateTime? Datum(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Parsed with de-DE, so 31.03.2026 means 31 March. Unparsable input sets the hint and
        // returns null, which leaves that bound open.
        if (DateTime.TryParse(text.Trim(), De, DateTimeStyles.None, out var ergebnis)) return ergebnis;
        FilterHinweis = "Das Datum bitte als TT.MM.JJJJ eingeben, z. B. 31.03.2026.";
        return null;
    }

    private decimal? Betrag(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The euro sign is stripped first. With de-DE and NumberStyles.Number, "1.190,00 €"
        // becomes 1190.00, because the dot is the thousands separator.
        if (decimal.TryParse(text.Replace("€", string.Empty).Trim(), NumberStyles.Number, De, out var ergebnis)) return ergebnis;
        FilterHinweis = "Den Betrag bitte als Zahl eingeben, z. B. 1.190,00.";
        return null;
    }

    /// <summary>Die Fassungen des gewählten Belegs, neueste oben.</summary>
    private void LadeVersionen()
    {
        Versionen.Clear();
        // Clearing VergleichTitel closes any comparison left over from the previous selection.
        VergleichTitel = string.Empty;
        var zeile = Auswahl;
        if (zeile is null || Archiv is null) return;
        var geloescht = zeile.IstGeloescht;
        var alle = zeile.Beleg.Versionen;
        // Walks the stored list from its end. For each entry, the inner loop searches backwards
        // for the nearest earlier entry with a strictly lower Version and skips equal numbers. For
        // example, versions 1, 2, 2, 3 give 3→2, 2→1, 2→1, and 1 with no predecessor.
        for (var i = alle.Count - 1; i >= 0; i--)
        {
            // Die nächstältere Fassung dient dem Vergleich.
            ArchivEintrag? vorherige = null;
            for (var j = i - 1; j >= 0 && vorherige is null; j--)
            {
                if (alle[j].Version < alle[i].Version) vorherige = alle[j];
            }
            // Each version row gets callbacks to open a file, to request a save target through
            // SpeichernUnterAngefordert, and to compare itself with its predecessor.
            Versionen.Add(new ArchivVersionZeile(alle[i], vorherige, geloescht, Oeffne_, zeile1 => SpeichernUnterAngefordert?.Invoke(zeile1), Vergleiche));
        }
    }

    private void Oeffne_(ArchivVersionZeile zeile, string rolle)
    {
        // The role text "E-Rechnung" selects the e-invoice file, and any other role selects the
        // original. The file is opened from the copy returned by KopiereZumAnsehen, and success
        // clears the message.
        var datei = rolle == "E-Rechnung" ? zeile.ERechnung : zeile.Original;
        if (datei is null || Archiv is null) return;
        try
        {
            Oeffne(Archiv.KopiereZumAnsehen(datei));
            Zeige(string.Empty);
        }
        catch (IOException fehler)
        {
            Zeige(fehler.Message, fehler: true);
        }
    }

    /// <summary>Die E-Rechnung an den gewählten Ort. Die Datei im Archiv bleibt, wo sie ist.</summary>
    public void SpeichereUnter(ArchivVersionZeile zeile, string ziel)
    {
        // This is called with the target chosen after SpeichernUnterAngefordert. Without an
        // e-invoice, or without a chosen archive, nothing happens.
        if (zeile.ERechnung is null || Archiv is null) return;
        try
        {
            Archiv.SpeichereUnter(zeile.ERechnung, ziel);
            Zeige("Gespeichert: " + ziel);
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
        {
            Zeige(fehler.Message, fehler: true);
        }
    }

    /// <summary>Überschrift des geöffneten Vergleichs; leer heißt, es ist keiner offen.</summary>
    public string VergleichTitel
    {
        get => _vergleichTitel;
        private set
        {
            if (!Setze(ref _vergleichTitel, value)) return;
            Melde(nameof(HatVergleich));
        }
    }

    private string _vergleichTitel = string.Empty;

    public bool HatVergleich => VergleichTitel.Length > 0;

    /// <summary>Vergleicht eine Fassung mit der vorherigen: erst die Eckdaten, dann die Zeilen der E-Rechnung.</summary>
    private void Vergleiche(ArchivVersionZeile zeile)
    {
        if (zeile.Vorherige is null || Archiv is null) return;
        var v = Archiv.Vergleiche(zeile.Vorherige, zeile.Eintrag, 200);
        VergleichZeilen.Clear();
        // Key data come first as "name: vorher → nachher" lines, followed by the lines on the XML.
        // If both are empty, XmlGleich decides between "same content" and "unreadable".
        foreach (var (name, vorher, nachher) in v.Eckdaten) VergleichZeilen.Add($"{name}: {vorher} → {nachher}");
        foreach (var satz in v.XmlZeilen) VergleichZeilen.Add(satz);
        if (VergleichZeilen.Count == 0)
            VergleichZeilen.Add(v.XmlGleich ? "Beide Fassungen sind inhaltlich gleich." : "Die E-Rechnungen ließen sich nicht lesen.");
        // The title is set last, so the comparison opens only after its lines are filled.
        VergleichTitel = $"Fassung {zeile.Vorherige.Version} → Fassung {zeile.Eintrag.Version}";
    }

    /// <summary>Die Zeilen des geöffneten Vergleichs.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> VergleichZeilen { get; } = [];

    public bool SperreFragen
    {
        get => _sperreFragen;
        private set
        {
            if (!Setze(ref _sperreFragen, value)) return;
            Melde(nameof(SperreBelegFragen));
            Melde(nameof(SperreArchivFragen));
        }
    }

    private bool _sperreFragen;
    private bool _sperreGanzesArchiv;

    /// <summary>
    /// The prompt shows one of two variants, chosen by _sperreGanzesArchiv.
    /// </summary>
    public bool SperreBelegFragen => SperreFragen && !_sperreGanzesArchiv;
    public bool SperreArchivFragen => SperreFragen && _sperreGanzesArchiv;

    public string SperreGrund
    {
        get => _sperreGrund;
        set { if (Setze(ref _sperreGrund, value)) SperreBestaetigenBefehl.MeldeAenderung(); }
    }

    private string _sperreGrund = string.Empty;

    public string SperreFrage => _sperreGanzesArchiv
        ? "Die Aufbewahrung des ganzen Archivs aussetzen? Solange das gilt, bietet das Programm nichts zum Löschen an. Warum (z. B. Betriebsprüfung ab März 2027)?"
        : $"Die Aufbewahrung von {Auswahl?.Name} aussetzen? Der Beleg wird auch nach Fristende nicht zum Löschen angeboten. Warum (z. B. Einspruch läuft)?";

    private void OeffneSperre(bool ganzesArchiv)
    {
        _sperreGanzesArchiv = ganzesArchiv;
        SperreGrund = string.Empty;
        // SperreFrage and both variant flags are announced explicitly. SperreFragen may already be
        // true, and then its setter would skip them although the target changed.
        Melde(nameof(SperreFrage));
        LoeschenFragen = false;
        SperreFragen = true;
        Melde(nameof(SperreBelegFragen));
        Melde(nameof(SperreArchivFragen));
    }

    private void SetzeSperre()
    {
        if (Archiv is null) return;
        try
        {
            // An archive-wide lock is stored with an empty document type and number. The prompt
            // closes and the list refreshes even when the call fails.
            if (_sperreGanzesArchiv) Archiv.SetzeSperre(string.Empty, string.Empty, true, SperreGrund);
            else if (Auswahl is { } z) Archiv.SetzeSperre(z.Beleg.Belegart, z.Beleg.Beleg, true, SperreGrund);
            Zeige(_sperreGanzesArchiv
                ? "Das ganze Archiv ist gesperrt: Es wird nichts zum Löschen angeboten."
                : "Die Aufbewahrung des Belegs ist ausgesetzt.");
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Zeige(fehler.Message, fehler: true);
        }
        SperreFragen = false;
        Aktualisiere();
    }

    private void GibFrei()
    {
        if (Archiv is null || Auswahl is null) return;
        // Releasing uses the same SetzeSperre call with false and a fixed reason text.
        Gib(() => Archiv.SetzeSperre(Auswahl.Beleg.Belegart, Auswahl.Beleg.Beleg, false,
            "Ablaufhemmung aufgehoben"), "Die Ablaufhemmung des Belegs ist aufgehoben.");
    }

    private void GibArchivFrei()
    {
        Gib(() => Archiv?.SetzeSperre(string.Empty, string.Empty, false, "Ablaufhemmung aufgehoben"),
            "Die Sperre des Archivs ist aufgehoben.");
    }

    /// <summary>
    /// Runs a release action and reports either success or an IO or access error. It refreshes in
    /// both cases.
    /// </summary>
    private void Gib(Action aktion, string erfolg)
    {
        try
        {
            aktion();
            Zeige(erfolg);
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
        {
            Zeige(fehler.Message, fehler: true);
        }
        Aktualisiere();
    }

    public bool LoeschenFragen
    {
        get => _loeschenFragen;
        private set => Setze(ref _loeschenFragen, value);
    }

    public bool LoeschenBestaetigt
    {
        get => _loeschenBestaetigt;
        set { if (Setze(ref _loeschenBestaetigt, value)) LoeschenBestaetigenBefehl.MeldeAenderung(); }
    }

    private bool _loeschenFragen;
    private bool _loeschenBestaetigt;

    public string LoeschenFrage => _loeschZiel.Count == 1
        ? _loeschZiel[0].Name + " endgültig aus dem Archiv löschen? Die Aufbewahrungsfrist ist abgelaufen. Alle Fassungen mit E-Rechnung und Originaldruck werden entfernt; im Archiv bleibt ein Vermerk mit Datum und Benutzer. Das lässt sich nicht rückgängig machen."
        : $"{_loeschZiel.Count} Belege endgültig aus dem Archiv löschen? Die Aufbewahrungsfrist ist bei allen abgelaufen. Alle Fassungen mit E-Rechnung und Originaldruck werden entfernt; im Archiv bleibt je Beleg ein Vermerk mit Datum und Benutzer. Das lässt sich nicht rückgängig machen.";

    private IReadOnlyList<ArchivZeile> _loeschZiel = Array.Empty<ArchivZeile>();

    private void OeffneLoeschen(IReadOnlyList<ArchivZeile> ziel)
    {
        // Only deletable rows are kept, so an ineligible row never reaches the target list, and
        // with none left the prompt stays closed. The tick is reset, so every deletion must be
        // confirmed again.
        _loeschZiel = [.. ziel.Where(z => z.KannLoeschen)];
        if (_loeschZiel.Count == 0) return;
        LoeschenBestaetigt = false;
        Melde(nameof(LoeschenFrage));
        SperreFragen = false;
        LoeschenFragen = true;
        LoeschenBestaetigenBefehl.MeldeAenderung();
    }

    private void Loesche()
    {
        if (Archiv is null || !LoeschenBestaetigt) return;
        try
        {
            // Targets are sent as (Belegart, Beleg) pairs. The summary is marked as an error when
            // nothing was deleted.
            var ergebnis = Archiv.LoescheNachFrist(_loeschZiel.Select(z => (z.Beleg.Belegart, z.Beleg.Beleg)).ToList(), true, null);
            Zeige(ergebnis.Zusammenfassung, fehler: ergebnis.Geloescht == 0);
        }
        catch (Exception fehler) when (fehler is IOException or UnauthorizedAccessException)
        {
            Zeige("Das Löschen ist fehlgeschlagen: " + fehler.Message, fehler: true);
        }
        // Prompt, tick and targets are reset whatever the outcome, so a later prompt never reuses
        // old targets.
        LoeschenFragen = false;
        LoeschenBestaetigt = false;
        _loeschZiel = Array.Empty<ArchivZeile>();
        Aktualisiere();
    }

    private void Zeige(string text, bool fehler = false)
    {
        // The error flag is set before the text, so when Meldung and HatMeldung change, the kind
        // is already right.
        MeldungIstFehler = fehler;
        Meldung = text;
    }

    /// <summary>
    /// German culture for parsing filter input and for thousands separators in counts.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Singular is used only for exactly 1. For example, 1234 gives "1.234 Belege" and 0 gives "0
    /// Belege".
    /// </summary>
    private static string Zahl(int n, string eins, string mehrere) => n == 1 ? "1 " + eins : n.ToString("N0", De) + " " + mehrere;
}
