/*
 * Keeps an ordered list of letterhead pages, each with its file, display name, check error and the
 * main-document pages it is placed on, and turns that list to and from BriefpapierEinstellungen.
 * BriefpapierSeite recomputes its display texts and validity from Zuordnung, Von and Bis and
 * raises notifications for every dependent property. BriefpapierViewModel fills the list through
 * Lade, adds pages through Importiere and builds settings back through Baue, which returns null
 * when the list is empty. File copying and file checks come from injected delegates. Changes to
 * options, the list or any page's properties are forwarded to the _geaendert callback.
 */
using System.Collections.ObjectModel;
using ElreTro.Core;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Eine Briefpapier-Seite mit ihrer Zuordnung zu den PDF-Seiten des Hauptdokuments.</summary>
public sealed class BriefpapierSeite : ViewModelBasis
{
    /// <summary>Der Dateiname des Briefpapiers.</summary>
    public string DateiName { get; set => Setze(ref field, value); } = string.Empty;

    public string Anzeige { get; set => Setze(ref field, value); } = string.Empty;

    public string Fehler { get; private set => Setze(ref field, value); } = string.Empty;

    /// <summary>
    /// The default is AbDieserSeite from page 1, which ZuordnungText shows as "alle Seiten".
    /// </summary>
    private BriefpapierZuordnung _zuordnung = BriefpapierZuordnung.AbDieserSeite;
    private int _von = 1;
    private int _bis = 1;

    public BriefpapierSeite()
    {
    }

    public BriefpapierSeite(string dateiName, string anzeige, string fehler = "")
    {
        DateiName = dateiName; Anzeige = anzeige; Fehler = fehler;
    }

    /// <summary>
    /// Writes the fields directly, so stored Von and Bis values are kept as given, including values
    /// below 1, without clamping or notifications.
    /// </summary>
    public BriefpapierSeite(string dateiName, string anzeige, BriefpapierZuordnung zuordnung, int von, int bis, string fehler = "")
    {
        DateiName = dateiName; Anzeige = anzeige; _zuordnung = zuordnung; _von = von; _bis = bis; Fehler = fehler;
    }

    /// <summary>Wie das Briefpapier auf die Seiten gelegt wird.</summary>
    public BriefpapierZuordnung Zuordnung
    {
        get => _zuordnung;
        set
        {
            // Derived properties are only re-announced when Setze reports an actual change.
            if (Setze(ref _zuordnung, value))
            {
                ZuordnungGeaendert();
            }
        }
    }

    /// <summary><see cref="Zuordnung"/> als <see cref="Auswahl{T}"/> für die Listenfelder.</summary>
    public Auswahl<BriefpapierZuordnung> ZuordnungAuswahl
    {
        // First throws if _zuordnung has no entry in Zuordnungen.
        get => BriefpapierViewModel.Zuordnungen.First(z => z.Wert == _zuordnung);
        set
        {
            // A null value, as a list control can send while clearing its selection, is ignored.
            if (value is not null && Setze(ref _zuordnung, value.Wert))
            {
                ZuordnungGeaendert();
            }
        }
    }

    private void ZuordnungGeaendert()
    {
        // Announces every property derived from the assignment. Von and Bis keep their values
        // across a switch.
        Melde(nameof(ZuordnungAuswahl)); Melde(nameof(ZeigtVon)); Melde(nameof(ZeigtBis)); Melde(nameof(ZuordnungText)); Melde(nameof(VonText)); Melde(nameof(ZuordnungUngueltig));
    }

    /// <summary>1-basierte Seite des Hauptdokuments. Bei <see cref="BriefpapierZuordnung.AbDieserSeite"/> die erste Seite.</summary>
    public int Von
    {
        get => _von;
        // Values below 1 are stored as 1, so 0 or -3 become 1. ZuordnungUngueltig is re-announced
        // because it compares Von with Bis.
        set { if (Setze(ref _von, Math.Max(1, value))) { Melde(nameof(ZuordnungText)); Melde(nameof(VonText)); Melde(nameof(ZuordnungUngueltig)); } }
    }

    public int Bis
    {
        get => _bis;
        // VonText is not announced here because it depends only on Zuordnung.
        set { if (Setze(ref _bis, Math.Max(1, value))) { Melde(nameof(ZuordnungText)); Melde(nameof(ZuordnungUngueltig)); } }
    }

    /// <summary>
    /// Only a page range can be invalid. For GenauDieseSeite and AbDieserSeite the stored Bis is not used, so
    /// Bis below Von is allowed there.
    /// </summary>
    public bool ZuordnungUngueltig => Zuordnung == BriefpapierZuordnung.VonBis && Bis < Von;

    /// <summary>
    /// False for AlleSeiten and LetzteSeite, where no page number applies.
    /// </summary>
    public bool ZeigtVon => Zuordnung is BriefpapierZuordnung.GenauDieseSeite or BriefpapierZuordnung.AbDieserSeite or BriefpapierZuordnung.VonBis;

    public bool ZeigtBis => Zuordnung == BriefpapierZuordnung.VonBis;

    /// <summary>
    /// Examples: AbDieserSeite with Von 1 gives "alle Seiten" and with Von 3 gives "ab Seite 3".
    /// VonBis with 2 and 5 gives "Seiten 2–5".
    /// </summary>
    public string ZuordnungText => Zuordnung switch
    {
        BriefpapierZuordnung.GenauDieseSeite => $"nur Seite {Von}",
        BriefpapierZuordnung.AbDieserSeite => Von <= 1 ? "alle Seiten" : $"ab Seite {Von}",
        BriefpapierZuordnung.VonBis => $"Seiten {Von}–{Bis}",
        BriefpapierZuordnung.AlleSeiten => "alle Seiten",
        BriefpapierZuordnung.LetzteSeite => "letzte Seite",
        _ => string.Empty
    };

    public string VonText => Zuordnung switch
    {
        BriefpapierZuordnung.GenauDieseSeite => "auf Seite",
        BriefpapierZuordnung.AbDieserSeite => "ab Seite",
        BriefpapierZuordnung.VonBis => "von Seite",
        _ => "Seite"
    };

    /// <summary>
    /// An empty ZuordnungText, from the default arm, leaves only the display name.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(ZuordnungText) ? Anzeige : $"{Anzeige} ({ZuordnungText})";

    /// <summary>
    /// Replaces the file, the name and the error but keeps the assignment and the page numbers.
    /// </summary>
    public void Uebernehme(string dateiName, string anzeige, string fehler)
    {
        DateiName = dateiName;
        Anzeige = anzeige;
        Fehler = fehler;
    }
}

/// <summary>Zustand des Briefpapier-Fensters: die Briefpapier-Seiten, mit denen das Hauptdokument versehen wird. Reihenfolge und Zuordnung bestimmen, was auf welcher Hauptdokument-Seite erscheint.</summary>
public sealed class BriefpapierViewModel : ViewModelBasis
{
    /// <summary>
    /// Static and shared by all pages. ZuordnungAuswahl looks up its entry in this list.
    /// </summary>
    public static readonly IReadOnlyList<Auswahl<BriefpapierZuordnung>> Zuordnungen =
        [
            new(BriefpapierZuordnung.GenauDieseSeite, "Nur auf einer Seite …"),
            new(BriefpapierZuordnung.AbDieserSeite, "Ab Seite …"),
            new(BriefpapierZuordnung.AlleSeiten, "Auf allen Seiten"),
            new(BriefpapierZuordnung.LetzteSeite, "Nur auf der letzten Seite"),
            new(BriefpapierZuordnung.VonBis, "Seitenbereich von – bis …")
        ];

    /// <summary>
    /// Per instance. The first entry is the fallback for Grafiken.
    /// </summary>
    public IReadOnlyList<Auswahl<GrafikenEntfernen>> GrafikenWahl { get; } =
        [
            new(GrafikenEntfernen.Keine, "Alle Grafiken behalten"),
            new(GrafikenEntfernen.KopfUndFuss, "Grafiken in Kopf- und Fußzeile entfernen"),
            new(GrafikenEntfernen.Alle, "Alle Grafiken entfernen")
        ];

    /// <summary>
    /// Without delegates, every import fails with a message, every file passes the check and change
    /// notifications go nowhere.
    /// </summary>
    public BriefpapierViewModel(Func<string, string, string?>? import = null, Func<string, string, string?>? pruefe = null,
                               Action? geaendert = null)
    {
        _import = import ?? ((_, _) => "Import nur in der Oberfläche möglich.");
        _pruefe = pruefe ?? ((_, _) => null);
        _geaendert = geaendert ?? (() => { });
        Seiten = [];
        NeuBefehl = new Befehl(Neu);
        EntfernenBefehl = new Befehl(Entfernen, () => Gewaehlt is not null);
    }

    /// <summary>Prüft die Datei und liefert eine Fehlermeldung oder <c>null</c>.</summary>
    private Func<string, string, string?> _pruefe;
    /// <summary>
    /// Called after each change the owner must learn about: options, added or removed pages and any
    /// property change of a listed page.
    /// </summary>
    private readonly Action _geaendert;
    /// <summary>
    /// Copies the source file under the target name and returns an error message, or null on
    /// success.
    /// </summary>
    private Func<string, string, string?> _import;

    /// <summary>Die Briefpapier-Seiten in der Reihenfolge, in der sie auf das Hauptdokument gelegt werden.</summary>
    public ObservableCollection<BriefpapierSeite> Seiten { get; }

    /// <summary>Die Zuordnungsarten als Auswahl-Einträge.</summary>
    public IReadOnlyList<Auswahl<BriefpapierZuordnung>> ZuordnungsAuswahl => Zuordnungen;

    public Befehl NeuBefehl { get; }

    public Befehl EntfernenBefehl { get; }

    private BriefpapierSeite? _gewaehlt;

    public BriefpapierSeite? Gewaehlt
    {
        get => _gewaehlt;
        // Changing the selection re-evaluates whether EntfernenBefehl can run.
        set { if (Setze(ref _gewaehlt, value)) { Melde(nameof(IstSeiteGewaehlt)); EntfernenBefehl.MeldeAenderung(); } }
    }

    public string Meldung { get; private set => Setze(ref field, value); } = string.Empty;

    public bool MeldungIstFehler { get; private set => Setze(ref field, value); }

    public bool IstSeiteGewaehlt => _gewaehlt is not null;

    private bool _weisseFlaechenEntfernen = true;

    public bool WeisseFlaechenEntfernen
    {
        get => _weisseFlaechenEntfernen;
        set { if (Setze(ref _weisseFlaechenEntfernen, value)) { _geaendert(); } }
    }

    private Auswahl<GrafikenEntfernen>? _grafiken;

    public Auswahl<GrafikenEntfernen> Grafiken
    {
        // Until a value is set, the first entry "Alle Grafiken behalten" applies.
        get => _grafiken ?? GrafikenWahl[0];
        set { if (value is not null && Setze(ref _grafiken, value)) { _geaendert(); } }
    }

    private bool _imVordergrund;

    public bool ImVordergrund
    {
        get => _imVordergrund;
        set { if (Setze(ref _imVordergrund, value)) { _geaendert(); } }
    }

    /// <summary>Liest die Briefpapier-Einstellungen in die Oberfläche. <paramref name="pruefe"/> liefert die Fehlermeldung zu einer Datei.</summary>
    public void Lade(BriefpapierEinstellungen? briefpapier, Func<string, string, string?>? pruefe = null)
    {
        // Without a new checker, the previous one is kept.
        if (pruefe is not null)
        {
            _pruefe = pruefe;
        }

        // Removed pages keep their PropertyChanged handlers, but they are no longer in Seiten.
        Seiten.Clear();
        if (briefpapier is not null)
        {
            foreach (var seite in briefpapier.Seiten)
            {
                // A blank stored name falls back to the file name.
                var anzeige = string.IsNullOrWhiteSpace(seite.Name) ? seite.Datei : seite.Name;
                // A null result from the checker becomes an empty string, which means the page has
                // no error.
                var fehler = _pruefe(seite.Datei, anzeige) ?? string.Empty;
                FuegeHinzu(new BriefpapierSeite(seite.Datei, anzeige, seite.Zuordnung, seite.Von, seite.Bis, fehler));
            }
        }

        Gewaehlt = null;
        WeisseFlaechenEntfernen = briefpapier?.WeisseFlaechenEntfernen ?? true;
        ImVordergrund = briefpapier?.ImVordergrund ?? false;
        // Missing settings or an unlisted value fall back to the first entry.
        Grafiken = GrafikenWahl.FirstOrDefault(z => z.Wert == briefpapier?.GrafikenEntfernen) ?? GrafikenWahl[0];
        Meldung = string.Empty;
        Melde(nameof(StehtZurVerfuegung));
    }

    /// <summary>Die eingestellten Briefpapier-Einstellungen. <c>null</c>, wenn keine Briefpapier-Seite vorhanden ist.</summary>
    public BriefpapierEinstellungen? Baue() => Seiten.Count > 0
        ? new BriefpapierEinstellungen
        {
            Seiten = [.. Seiten.Select(s => new BriefpapierSeiteEinstellungen
            {
                Datei = s.DateiName,
                Name = string.IsNullOrWhiteSpace(s.Anzeige) || s.Anzeige == s.DateiName ? string.Empty : s.Anzeige.Trim(),
                Zuordnung = s.Zuordnung,
                Von = s.Zuordnung is BriefpapierZuordnung.AlleSeiten or BriefpapierZuordnung.LetzteSeite ? 1 : s.Von,
                Bis = Math.Max(s.Bis, s.Zuordnung == BriefpapierZuordnung.VonBis ? s.Von : 1)
            })],
            WeisseFlaechenEntfernen = WeisseFlaechenEntfernen,
            ImVordergrund = ImVordergrund,
            GrafikenEntfernen = Grafiken.Wert
        }
        : null;

    /// <summary>
    /// True for an empty list and when no page carries an error.
    /// </summary>
    public bool StehtZurVerfuegung => Seiten.All(s => string.IsNullOrEmpty(s.Fehler));

    public bool Importiere(string quellPfad, string zielName, string beschriftung)
    {
        // The file is copied first. On failure no page is added, the message is shown as an error
        // and false is returned.
        var importFehler = _import(quellPfad, zielName);
        if (importFehler is not null)
        {
            Meldung = importFehler;
            MeldungIstFehler = true;
            return false;
        }

        // The check runs on the target name inside the program, not on the source path.
        var fehler = _pruefe(zielName, beschriftung) ?? string.Empty;
        // The display name comes from the source path: "C:\Vorlagen\Kopf.pdf" gives "Kopf". The
        // beschriftung argument only goes to the checker. The initializer runs before FuegeHinzu
        // subscribes, so setting Zuordnung and Von does not call _geaendert.
        var seite = new BriefpapierSeite(zielName, Path.GetFileNameWithoutExtension(quellPfad), fehler)
        {
            Zuordnung = Seiten.Count == 0 ? BriefpapierZuordnung.GenauDieseSeite : BriefpapierZuordnung.AbDieserSeite,
            Von = Seiten.Count == 0 ? 1 : 2
        };
        FuegeHinzu(seite);
        Gewaehlt = seite;
        // The message shows either the success text or the check error.
        Meldung = string.IsNullOrEmpty(fehler) ? $"Briefpapier „{seite.Anzeige}“ übernommen." : fehler;
        MeldungIstFehler = !string.IsNullOrEmpty(fehler);
        Melde(nameof(StehtZurVerfuegung));
        _geaendert();
        return true;
    }

    private void FuegeHinzu(BriefpapierSeite seite)
    {
        // Forwards every property change of the page to _geaendert. The handler is never detached.
        seite.PropertyChanged += (_, _) => _geaendert();
        Seiten.Add(seite);
    }

    /// <summary>
    /// Only shows a hint. Pages are added through Importiere.
    /// </summary>
    private void Neu() => (Meldung, MeldungIstFehler) = ("Bitte über „PDF wählen …” ein Briefpapier-PDF auswählen.", false);

    private void Entfernen()
    {
        if (_gewaehlt is null)
        {
            return;
        }

        Seiten.Remove(_gewaehlt);
        // The last remaining page becomes selected, or none when the list is empty.
        Gewaehlt = Seiten.LastOrDefault();
        Melde(nameof(StehtZurVerfuegung));
        _geaendert();
    }
}
