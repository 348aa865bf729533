using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Der Punkt-für-Punkt-Durchlauf: alle offenen Punkte eines Belegs, der Punkt, den man gerade betrachtet, und die
/// freiwilligen Punkte. Springt man zu einem anderen Punkt, meldet das Modell den Wechsel dem Koordinator. Alle Arbeit
/// übernimmt der Dienst.
/// </summary>
public sealed class ZuKlaerenViewModel : ViewModelBasis
{
    private readonly IZuKlaerenQuelle _quelle;
    private readonly IPruefKoordinator _koordinator;

    private string? _beleg;
    private string? _aktuellSchluessel;
    private int _aktuellIndex;
    private int _teil;
    private bool _besucht;
    private bool _freiwilligOffen;
    private Befehl? _vorigerBefehl;
    private Befehl? _freiwilligUmschaltenBefehl;

    /// <summary>
    /// Die angezeigten Punkte in Reihenfolge. Der Punkt, an dem man steht, steht zusätzlich in <see cref="Aktuell"/>.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<AufgabeZeile> Aufgaben { get; } = new();

    internal ZuKlaerenViewModel(IZuKlaerenQuelle quelle, IPruefKoordinator koordinator)
    {
        _quelle = quelle;
        _koordinator = koordinator;
    }

    /// <summary>Der Punkt, der gerade bearbeitet wird.</summary>
    public AufgabeZeile? Aktuell { get; private set; }

    /// <summary>
    /// Ob <see cref="Aktuell"/> gezeigt wird: nur bei Punkten, die nicht fremd sind.
    /// </summary>
    public bool ZeigtAktuell => Aktuell is {IstFremd: false};

    /// <summary>Die übrigen Punkte – alle außer dem gerade bearbeiteten.</summary>
    public IReadOnlyList<AufgabeZeile> Uebrige
        => Aufgaben.Where(a => a != Aktuell).ToList();

    /// <summary>
    /// With a current point, "others" means more than one row. Without one, any row counts.
    /// </summary>
    public bool HatUebrige => Aufgaben.Count > (Aktuell is null ? 0 : 1);

    /// <summary>Ob mehr als ein Punkt zu klären ist.</summary>
    public bool MehrerePunkte => Aufgaben.Count > 1;

    /// <summary>
    /// Die freiwilligen Punkte. Die Oberfläche zeigt sie unter den Aufgaben in einer eigenen, aufklappbaren Zeile.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<AufgabeZeile> Freiwillige { get; } = new();

    public bool HatFreiwillig => Freiwillige.Count > 0;

    /// <summary>
    /// Ob die freiwilligen Punkte aufgeklappt sind – nur, wenn es welche gibt.
    /// </summary>
    public bool FreiwilligOffen
    {
        // The stored wish stays set when the optional list empties, and it shows again once
        // optional points come back.
        get => _freiwilligOffen && HatFreiwillig;
        set
        {
            _freiwilligOffen = value;
            Melde(nameof(FreiwilligOffen));
            Melde(nameof(FreiwilligTitel));
            // Auf- wie Zuklappen ändert die Ansicht: der Koordinator wird wie bei einem Punktwechsel benachrichtigt.
            _koordinator.PunktGewechselt();
        }
    }

    /// <summary>
    /// Die Überschrift der Freiwillig-Zeile: Zahl der freiwilligen Punkte und ihre Titel.
    /// </summary>
    public string FreiwilligTitel
        => $"{(FreiwilligOffen ? "▾" : "▸")} Freiwillig ({Freiwillige.Count}) – {string.Join(" · ", Freiwillige.Select(f => f.Titel))}";

    public Befehl FreiwilligUmschaltenBefehl
        => _freiwilligUmschaltenBefehl ??= new Befehl(() => FreiwilligOffen = !FreiwilligOffen);

    /// <summary>
    /// Both commands are created lazily and then cached, so the view always binds the same
    /// instance.
    /// </summary>
    public Befehl VorigerBefehl => _vorigerBefehl ??= new Befehl(() => Springe(-1));

    /// <summary>
    /// Übernimmt die Liste des Dienstes. Der zuletzt betrachtete Punkt wird über seinen Schlüssel wiedergefunden,
    /// sonst über seine bisherige Stelle.
    /// </summary>
    internal void Setze(IReadOnlyList<AufgabeZeile> zeilen)
    {
        var beleg = _koordinator.Beleg.PdfPfad;
        if (!string.Equals(_beleg, beleg, StringComparison.OrdinalIgnoreCase))
        {
            // Ein anderer Beleg – der Durchlauf fängt oben an.
            _beleg = beleg;
            _aktuellSchluessel = null;
            _aktuellIndex = 0;
            _freiwilligOffen = false;
        }

        // Bekannte Zeilen bleiben bestehen, damit ihre Ansicht erhalten bleibt.
        var alt = Aufgaben.Concat(Freiwillige).ToList();
        // Rows are matched by GleichtWie against both old lists, so an existing row object is
        // reused even if it moves between the optional and the main list.
        var neu = zeilen.Select(z => alt.FirstOrDefault(a => a.GleichtWie(z)) ?? z).ToList();

        // Jeder Punktwechsel läuft über MacheAktuell – auch aus den Freiwillig-Zeilen heraus.
        foreach (var punkt in neu) punkt.Aktivieren = MacheAktuell;
        // Aktivieren is rewired on every row before the lists are aligned, so reused rows never
        // keep a handler from an earlier call.
        Gleiche(Aufgaben, neu.Where(z => !z.IstFreiwillig).ToList());
        Gleiche(Freiwillige, neu.Where(z => z.IstFreiwillig).ToList());

        // The key is looked up only among the main rows. A point that became optional counts as
        // lost, and the view falls back to the old index.
        var aktuell = _aktuellSchluessel is null ? null
            : Aufgaben.FirstOrDefault(a => a.Punkt?.Schluessel == _aktuellSchluessel);
        if (aktuell is null)
        {
            _besucht = false;
            _teil = 0;
        }

        // The saved index is clamped to the new length. With 5 points and index 4, if 3 remain,
        // the view lands on the last one (index 2).
        SetzeAktuell(aktuell ?? (Aufgaben.Count == 0 ? null : Aufgaben[Math.Min(_aktuellIndex, Aufgaben.Count - 1)]));
        Melde(nameof(HatFreiwillig));
        Melde(nameof(FreiwilligOffen));
        Melde(nameof(FreiwilligTitel));
        Melde(nameof(MehrerePunkte));
    }

    /// <summary>Zeilen angleichen: neue einfügen, verschwundene entfernen, Reihenfolge folgen.</summary>
    private static void Gleiche(System.Collections.ObjectModel.ObservableCollection<AufgabeZeile> liste, List<AufgabeZeile> ziel)
    {
        // Removal walks backwards, so RemoveAt never shifts an index that is still to be checked.
        for (var i = liste.Count - 1; i >= 0; i--)
            if (!ziel.Contains(liste[i])) liste.RemoveAt(i);
        for (var i = 0; i < ziel.Count; i++)
        {
            // After this loop the list equals ziel in order. Move is used instead of remove and
            // insert so the rows' views stay intact.
            if (i < liste.Count && liste[i] == ziel[i]) continue;
            var alt = liste.IndexOf(ziel[i]);
            if (alt >= 0) liste.Move(alt, i);
            else liste.Insert(i, ziel[i]);
        }
    }

    private void SetzeAktuell(AufgabeZeile? zeile)
    {
        // Aktuell is announced only on a real change, but the derived values are announced every
        // time, because Setze may have changed the lists under them.
        var gleich = Aktuell == zeile;
        Aktuell = zeile;
        _aktuellSchluessel = zeile?.Punkt?.Schluessel;
        _aktuellIndex = zeile is null ? 0 : Aufgaben.IndexOf(zeile);
        foreach (var a in Aufgaben) a.IstAktuell = ReferenceEquals(a, zeile);
        if (!gleich) Melde(nameof(Aktuell));
        Melde(nameof(ZeigtAktuell));
        Melde(nameof(Uebrige));
        Melde(nameof(HatUebrige));
    }

    /// <summary>Macht die angeklickte Zeile zum aktuellen Punkt und meldet den Wechsel dem Koordinator.</summary>
    internal void MacheAktuell(AufgabeZeile zeile)
    {
        if (zeile.IstFreiwillig)
        {
            // Die freiwilligen Punkte stehen in der eigenen Zeile – aufklappen, damit der Punkt sichtbar wird.
            if (Freiwillige.Contains(zeile) && !FreiwilligOffen) FreiwilligOffen = true;
            return;
        }
        if (!Aufgaben.Contains(zeile)) return;
        _besucht = true;
        // Clicking the current point again marks it as visited but does not reset the sub-point or
        // notify the coordinator.
        if (ReferenceEquals(zeile, Aktuell)) return;
        _teil = 0;
        SetzeAktuell(zeile);
        _koordinator.PunktGewechselt();
    }

    /// <summary>
    /// Blättert durch die Punkte und ihre Unterpunkte. Rückwärts landet man am vorigen Punkt auf dem <i>letzten</i>
    /// Unterpunkt.
    /// </summary>
    /// <remarks>
    /// Der Wechsel des Punkts läuft über <c>MacheAktuell</c>.
    /// </remarks>
    public bool Springe(int richtung)
    {
        if (Aufgaben.Count == 0) return false;
        var wo = Aktuell is null ? -1 : Aufgaben.IndexOf(Aktuell);
        if (richtung > 0)
        {
            // The first forward step on a point that has not been visited stays on that point and
            // shows its first sub-point instead of moving on.
            if (wo >= 0 && !_besucht) _teil = 0;
            else if (wo >= 0 && _teil + 1 < Aufgaben[wo].Anzahl) _teil++;
            else { wo = (wo + 1) % Aufgaben.Count; _teil = 0; }
        }
        else if (wo >= 0 && _besucht && _teil > 0) _teil--;
        else { wo = wo >= 0 ? (wo - 1 + Aufgaben.Count) % Aufgaben.Count : Aufgaben.Count - 1; _teil = Math.Max(0, Aufgaben[wo].Anzahl - 1); }
        // MacheAktuell resets _teil to 0 when the point changes, so the computed sub-point is
        // saved here and written back afterwards.
        var teil = _teil;
        MacheAktuell(Aufgaben[wo]);
        _besucht = true;
        _teil = teil;
        Aufgaben[wo].SpringeZu(teil);
        return true;
    }

    /// <summary>
    /// Beginnt die Durchsicht beim ersten Punkt – auch dann, wenn er der Punkt ist, an dem man schon steht. Auf dem
    /// ersten Unterpunkt.
    /// </summary>
    public bool SpringeZumErsten()
    {
        if (Aufgaben.Count == 0) return false;
        MacheAktuell(Aufgaben[0]);
        _besucht = true;
        _teil = 0;
        Aufgaben[0].SpringeZu(0);
        return true;
    }

    /// <summary>Der Punkt zu einem Eingabefeld: der Punkt, zu dessen Feldern es gehört.</summary>
    internal AufgabeZeile? PunktVon(PruefFeld feld)
        => Aufgaben.Concat(Freiwillige).FirstOrDefault(a => a.Punkt is not null && a.Punkt.Felder.Any(f => f == feld));

    /// <summary>
    /// Der Punkt hinter einer offenen Position ohne Eingabefelder, gefunden über die Nummer der Position.
    /// </summary>
    internal AufgabeZeile? PunktVonPosition(int nummer)
        => nummer > 0 ? Aufgaben.FirstOrDefault(a => a.Punkt is {Art: KlaerArt.Punkt,
            Position: int p, Felder.Count: 0 } && p == nummer) : null;

    /// <summary>
    /// Der Punkt hinter einer Warnung zu einer Position, gefunden über die Nummer der Position. Ohne Treffer nichts.
    /// </summary>
    internal AufgabeZeile? PunktVonWarnung(int nummer)
        => nummer > 0 ? Aufgaben.FirstOrDefault(a => a.Punkt is {Art: KlaerArt.Punkt,
            Punkt: {Art: PunktArt.AuffaelligePosition}, Position: int p } && p == nummer) : null;

    /// <summary>
    /// Keine der angebotenen Angaben trifft zu. Der Dienst hält das für diesen Beleg fest, danach wird neu geladen –
    /// der Punkt verschwindet aus der Liste.
    /// </summary>
    internal void KeineAngabe(AngabenAngebot angebot)
    {
        // Nothing starts while a task is running or while the coordinator is still asking about a
        // table change.
        if (_koordinator.Laeuft || _koordinator.FragtWegenTabellenAenderung()) return;
        _koordinator.LeereAntwortVorschau();
        // The document is captured before the background task starts, so a document switch during
        // the run does not redirect the call.
        var beleg = _koordinator.Beleg;
        _koordinator.Starte(() => _quelle.KeineAngabe(beleg, angebot), fehler =>
        {
            if (fehler != null) { _koordinator.ZeigeMeldung(fehler, true); return; }
            _koordinator.LadeNeu($"{angebot.Text}: keine der angebotenen Angaben – gilt für diesen Beleg.");
        });
    }
}
