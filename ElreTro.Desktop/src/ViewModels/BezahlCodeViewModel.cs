/*
 * Shows and edits where the payment code (GiroCode) sits on a document preview, reading the
 * planner's result fresh from the coordinator's view on every access. It works in two modes. In
 * the document view, a drag is stored for this one document through the source, and the view is
 * then reloaded. In the layout view (Sicht), drags and size buttons change a draft place, with an
 * undo history, and Speichere stores that draft for the layout. A drag is a sequence of Ziehe
 * calls that keep the live place and grab offset in shared fields, ended by one Losgelassen call
 * that commits and clears them. After each state change, MeldeAlles raises the bound properties
 * and ZeichneNeu redraws.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pdf;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Der Bezahl-Code: Gestaltung, Auswahl im Beleg und alles rund um „Gestaltung (Layout)“.</summary>
public sealed class BezahlCodeViewModel : ViewModelBasis
{
    /// <summary>
    /// Violet is used for the code frame and for the OK status colour; red (#DC2626) marks an
    /// overlapped or occupied place.
    /// </summary>
    private const string CodeFarbe = "#8B5CF6"; // Violett.

    /// <summary>
    /// Tooltip carried by the invisible hit rectangle that ZeichneImBeleg adds around the code
    /// while it is not being dragged.
    /// </summary>
    internal const string BelegCodeTipp =
        "Bezahl-Code (GiroCode), wie er auf die Rechnung gedruckt wird · Ziehen: verschieben, Ecke unten rechts: Größe (gilt für diesen Beleg, fürs Layout unter „Fürs Layout merken“) · Rechtsklick: für diesen Beleg weglassen";

    /// <summary>
    /// Passed to LadeNeu after a drag in the document view has been stored for this document.
    /// </summary>
    internal const string GezogenMeldung =
        "Bezahl-Code an den gewählten Platz gesetzt – gilt für diesen Beleg; fürs Layout unter „Fürs Layout merken“.";

    /// <summary>
    /// Source used to store both the per-document wish and the layout place.
    /// </summary>
    private readonly IBezahlCodeQuelle _quelle;
    private readonly IPruefKoordinator _koordinator;
    /// <summary>
    /// True while the layout view is active; it switches GriffBei, Ziehe and Losgelassen from the
    /// document place to the draft place.
    /// </summary>
    private bool _codeSicht;
    /// <summary>
    /// Draft layout place; null means no fixed place, so the code is placed automatically.
    /// </summary>
    private BezahlCodePlatz? _codePlatz;
    /// <summary>
    /// Tells whether _codePlatz has been seeded from the stored place, so a null draft (automatic)
    /// can be told apart from a draft not yet loaded.
    /// </summary>
    private bool _codeBereit;
    /// <summary>
    /// Unsaved draft changes exist; cleared by Speichere and by undoing every step.
    /// </summary>
    private bool _codeGeaendert;

    internal BezahlCodeViewModel(IBezahlCodeQuelle quelle, IPruefKoordinator koordinator)
    {
        _quelle = quelle;
        _koordinator = koordinator;
    }

    /// <summary>
    /// Not cached: each access reads the coordinator's current view, so a reload is picked up at
    /// once.
    /// </summary>
    private BezahlCodeVorschau? CodeVorschau => _koordinator.Ansicht.BezahlCode;
    /// <summary>
    /// While the layout is being edited, the document-level code line, menu and handles are hidden.
    /// </summary>
    private bool TabelleGewaehlt => _koordinator.LayoutBearbeiten;

    public bool HatBezahlCodeZeile => CodeVorschau is { } && !TabelleGewaehlt;
    public bool BezahlCodeKommt => CodeVorschau?.Plan.MitCode ?? false;
    public bool BezahlCodeInfoZeile => HatBezahlCodeZeile && !PruefBewertung.BezahlCodeFehlt(_koordinator.Ansicht);

    public string BezahlCodeZeile => CodeVorschau?.Plan is { } plan
        ? plan.MitCode ? "Bezahl-Code: " + plan.Text : "Kein Bezahl-Code: " + plan.Grund
        : string.Empty;

    public string BezahlCodeTipp => BezahlCodeKommt
        ? "So steht der Code auf der letzten Seite (violetter Rahmen). Im Beleg ziehen = verschieben, an der Ecke unten rechts ziehen = Größe ändern. Der Platz gilt für diesen Beleg (zurück unter „Änderungen“), fürs Layout unter „Fürs Layout merken“. Ein- und ausschalten und Aussehen: Einstellungen → Drucker, je Kunde unter „Kunden“."
        : "Ein- und ausschalten und Aussehen: Einstellungen → Drucker, je Kunde unter „Kunden“. Die E-Rechnung selbst ist davon nicht betroffen.";

    public bool BezahlCodeUeberdeckt => CodeVorschau?.Plan.Lage?.Ueberdeckt ?? false;

    /// <summary>
    /// Recognises the per-document switch-off only by this exact reason text from the plan.
    /// </summary>
    private bool BezahlCodeAbgeschaltet => CodeVorschau?.Plan.Grund == "Für diesen Beleg abgeschaltet.";

    // Den Code nur für diesen einen Beleg wegklicken, wenn er stört.
    public bool BezahlCodeAusMoeglich => !TabelleGewaehlt && (BezahlCodeKommt || BezahlCodeAbgeschaltet);

    public string BezahlCodeAusText => BezahlCodeAbgeschaltet ? "Wieder einschalten" : "Für diesen Beleg aus";

    private Befehl? _bezahlCodeAusBefehl;
    /// <summary>
    /// Toggles the switch: when currently off, null removes the per-document wish; otherwise a wish
    /// whose first argument is true is stored (a drag stores false with a place). The store runs
    /// through Starte, followed by LadeNeu.
    /// </summary>
    public Befehl BezahlCodeAusBefehl => _bezahlCodeAusBefehl ??= new Befehl(() =>
    {
        // Captured before Starte so the stored wish belongs to the document shown at click time.
        var beleg = _koordinator.Beleg;
        var wunsch = BezahlCodeAbgeschaltet ? null : new BezahlCodeBeleg(true, null);
        _koordinator.Starte(() => _quelle.MerkeBezahlCodeBeleg(beleg, wunsch), _koordinator.LadeNeu);
    });

    internal BezahlCodeLage? BezahlCodeLageImBeleg => CodeVorschau?.Plan.Lage;

    /// <summary>Der im Beleg gezeigte Code-Platz: der aus dem Rahmen oder der selbst gewählte.</summary>
    private BezahlCodePlatz? BelegCodePlatz => _codeGezogen ?? CodeVorschau?.Plan.Lage?.Platz;

    /// <summary>Der Code wird im Beleg auf seiner Seite gezeigt – mit Rahmen, damit man ihn greifen kann.</summary>
    internal void ZeichneImBeleg(int seite, ICollection<TabellenForm> formen)
    {
        // Draws nothing unless the plan prints a code, its place lies on this page and there is a
        // place to show.
        if (CodeVorschau is not { Plan.MitCode: true, Plan.Lage: { } lage } vorschau || lage.Seite != seite
            || BelegCodePlatz is not { } platz)
            return;
        // While dragging, the frame is solid and thicker, and the overlap warning and tooltip are
        // suppressed.
        var gezogen = _codeGezogen is not null;
        var umriss = AktuellerUmriss(platz);
        ZeichneCode(formen, platz, umriss, vorschau.Plan.Inhalt!.GiroCodeText, 0.9);
        var schwach = lage.Ueberdeckt && !gezogen;
        var farbe = schwach ? "#DC2626" : CodeFarbe;
        FuegeCodeRahmen(formen, umriss.Umriss, farbe, gezogen ? 2.4 : 1.4, gestrichelt: !gezogen, fuellDeckkraft: 0);
        // Fully transparent rectangle 2 pt around the outline, used only to carry the tooltip.
        if (!gezogen)
            formen.Add(TabellenForm.Neu(new RectangleGeometry(umriss.Umriss.Inflate(2)), "#00000000", 0, "#000000", 0, false,
                BelegCodeTipp, 1));
    }

    private static void FuegeCodeRahmen(ICollection<TabellenForm> formen, Rect umriss, string farbe, double dicke,
        bool gestrichelt, double fuellDeckkraft)
    {
        // The frame sits 2 pt outside the outline, matching the Inflate(2) hit area in GriffBei.
        var rahmen = umriss.Inflate(2);
        Fuege(formen, new RectangleGeometry(rahmen, 2, 2), farbe, dicke, fuellDeckkraft > 0 ? farbe : null, fuellDeckkraft, gestrichelt);
        // Der Griff für die Größe an der Ecke unten rechts.
        Fuege(formen, new RectangleGeometry(new Rect(rahmen.Right - 3.5, rahmen.Bottom - 3.5, 7, 7)), farbe, 1, farbe, 1);
    }

    private (BezahlCodeForm Form, Rect Umriss) AktuellerUmriss(BezahlCodePlatz p)
        => CodeUmriss(p, _codeSicht || _codeGezogen is not null ? null : CodeVorschau?.Plan.Lage?.Form);

    public IReadOnlyList<TabellenMenuePunkt> CodeMenueBei(double x, double y, Action platzFuersLayout)
    {
        // The menu appears only when a code is printed and the point hits the code or its handle;
        // the first item is a title with no action.
        if (!BezahlCodeKommt || BelegCodeGriffBei(x, y) is null)
            return Array.Empty<TabellenMenuePunkt>();
        return new[]
        {
            new TabellenMenuePunkt("Bezahl-Code", null, false, false),
            new TabellenMenuePunkt("Für diesen Beleg weglassen", () => BezahlCodeAusBefehl.Execute(null)),
            // Die Gestaltung (Layout): dort gilt er für alle Belege mit diesem Layout.
            new TabellenMenuePunkt("Platz für alle Belege dieses Layouts ändern …", platzFuersLayout)
        };
    }

    public TabellenGriff? BelegCodeGriffBei(double x, double y)
    {
        // Hits count only outside layout editing and on the page that carries the code.
        if (TabelleGewaehlt || CodeVorschau?.Plan.Lage?.Seite != _koordinator.Seite)
            return null;
        return GriffBei(x, y);
    }

    private (BezahlCodeForm Form, Rect Umriss) CodeUmriss(BezahlCodePlatz p, BezahlCodeForm? form = null)
    {
        // Without an image the outline is just the bare square at the place, with form Unten.
        if (CodeVorschau?.Bild is not { } bild)
            return (BezahlCodeForm.Unten, new Rect(p.Links, p.Oben, p.Groesse, p.Groesse));
        // The form is taken from the argument, else from the page map's arrangement for this
        // place, else the image's first form.
        var gewaehlt = form ?? CodeVorschau.Karte?.Anordnung(p.Links, p.Oben, p.Groesse, bild) ?? bild.Formen(p.Groesse)[0];
        var masse = bild.Masse(p.Groesse, gewaehlt);
        // The place marks the code square, and the outline is shifted by the code's offset inside
        // the image; e.g. Links 100 with CodeLinks 10 starts the outline at 90.
        return (gewaehlt, new Rect(p.Links - masse.CodeLinks, p.Oben - masse.CodeOben, masse.Breite, masse.Hoehe));
    }

    private void ZeichneCode(ICollection<TabellenForm> formen, BezahlCodePlatz platz,
        (BezahlCodeForm Form, Rect Umriss) umriss, string giroCode, double deckkraft)
    {
        // Opaque white background under the code, so content beneath does not show through it.
        Fuege(formen, new RectangleGeometry(umriss.Umriss), "#00000000", 0, "#FFFFFF", 1, deckkraft: deckkraft);
        if (CodeVorschau?.Bild is not { } bild)
            return;
        foreach (var form in BezahlCodeMaler.Formen(
                     bild.Zeichnung(platz.Links, platz.Oben, platz.Groesse, umriss.Form), giroCode, deckkraft))
            formen.Add(form);
    }

    /// <summary>
    /// The layout view needs an existing layout and a page map to place against.
    /// </summary>
    public bool BezahlCodeSichtMoeglich => _koordinator.BestehendesLayout && CodeVorschau?.Karte is not null;
    public bool BezahlCodeSicht => _codeSicht;

    private Befehl? _bezahlCodeSichtBefehl;
    public Befehl BezahlCodeSichtBefehl => _bezahlCodeSichtBefehl ??= new Befehl(() =>
    {
        // Seeds the draft from the stored place only on the first entry, so re-entering keeps
        // unsaved edits; then it switches to the code's page.
        if (!BezahlCodeSichtMoeglich || _codeSicht)
            return;
        if (!_codeBereit)
        {
            _codePlatz = CodeVorschau!.Gemerkt;
            _codeBereit = true;
        }
        _codeSicht = true;
        _koordinator.SichtGewechselt(CodeVorschau!.Seite);
    });

    /// <summary>
    /// Leaves the draft and history untouched; only VergissEntwurf discards them.
    /// </summary>
    internal void VerlasseSicht() => _codeSicht = false;

    /// <summary>Der Platz, der gerade gilt: der an Ort und Stelle Gezogene, der geänderte oder der im
    /// Beleg gemerkte; liegt nichts gemerkt, der vorgeschlagene.</summary>
    private BezahlCodePlatz? GezeigterCodePlatz
        => _codeGezogen ?? (_codeBereit ? _codePlatz : CodeVorschau?.Gemerkt) ?? CodeVorschau?.Automatisch
           ?? (CodeVorschau?.Karte is { } k ? new BezahlCodePlatz(k.Breite * 0.6, k.Hoehe * 0.6, 30 / 10.0 / 2.54 * 72) : null);

    /// <summary>Der Platz, wie der Code ihn im nächsten Beleg finden wird: der gemerkte, wenn er frei ist,
    /// sonst ein Ersatz.</summary>
    private BezahlCodeStelle? WirksameCodeStelle
        => GezeigterCodePlatz is { } p && CodeVorschau is { Karte: { } karte } v
            ? BezahlCodePlaner.Ausweichplatz(karte, p, v.MindestGroesse, v.Bild) : null;

    /// <summary>
    /// Only the position is compared, so the place counts as free when the fallback search returns
    /// the shown position unchanged.
    /// </summary>
    private bool CodePlatzFrei => GezeigterCodePlatz is { } p && WirksameCodeStelle?.Platz is { } w
                                  && w.Links == p.Links && w.Oben == p.Oben;

    /// <summary>
    /// Undo stack of earlier draft places; a null entry restores automatic placement.
    /// </summary>
    private readonly List<BezahlCodePlatz?> _codeVerlauf = new();

    /// <summary>
    /// Like GezeigterCodePlatz, but without the drag, the suggestion or the default: null here
    /// means no fixed place.
    /// </summary>
    private BezahlCodePlatz? FesterCodePlatz => _codeBereit ? _codePlatz : CodeVorschau?.Gemerkt;

    /// <summary>
    /// With no preview the status is empty. With a fixed place or a drag, it says whether the place
    /// is free, has a fallback, or has no free spot; otherwise it explains automatic placement.
    /// </summary>
    public string BezahlCodeStatus => CodeVorschau is { } ? FesterCodePlatz is not null || _codeGezogen is not null
        ? CodePlatzFrei
            ? "Fester Platz für alle Belege dieses Layouts – hier ist er frei."
            : WirksameCodeStelle is not null
                ? "Hier liegt schon etwas im Beleg – der Code wiche auf diesem Beleg an die grün gestrichelte Stelle aus. Besser an eine freie Stelle ziehen."
                : "Hier liegt schon etwas, und auf der Seite ist kein Platz frei – bitte eine freie Stelle wählen."
        : "Noch kein fester Platz: Der Code sucht sich auf jedem Beleg eine freie Stelle beim Rechnungsbetrag. Zum Festlegen den Code ziehen oder eine Größe wählen." : string.Empty;

    /// <summary>
    /// &amp;&amp; binds before ||: OK when there is neither a fixed place nor a drag, or when the
    /// place is free.
    /// </summary>
    public bool BezahlCodeStatusOk => FesterCodePlatz is null && _codeGezogen is null || CodePlatzFrei;
    public IBrush BezahlCodeStatusFarbe => Brush.Parse(BezahlCodeStatusOk ? CodeFarbe : "#DC2626");

    public string BezahlCodeInhalt => CodeVorschau?.Plan is { } plan
        ? plan.Inhalt is null
            ? $"Auf diesem Beleg käme kein Code ({plan.Grund?.TrimEnd('.')}). Den Platz können Sie trotzdem festlegen."
            : "Im Code: " + plan.Inhalt.Kurz
        : string.Empty;

    /// <summary>
    /// Points back to cm: 85.04 / 72 * 25.4 / 10 = 3.0, shown as "3,0" with the German decimal
    /// comma.
    /// </summary>
    public string BezahlCodeGroesseText => GezeigterCodePlatz is { } p
        ? "Größe: " + (p.Groesse / 72 * 25.4 / 10).ToString("0.0", CultureInfo.GetCultureInfo("de-DE")) + " cm (samt weißem Rand)"
        : string.Empty;

    private Befehl? _codeGroesse25Befehl;
    /// <summary>
    /// Each size button passes millimetres converted to points; 25 mm gives about 70.87 pt.
    /// </summary>
    public Befehl CodeGroesse25Befehl => _codeGroesse25Befehl ??= new Befehl(() => SetzeCodeGroesse(25 / 10.0 / 2.54 * 72));
    private Befehl? _codeGroesse30Befehl;
    public Befehl CodeGroesse30Befehl => _codeGroesse30Befehl ??= new Befehl(() => SetzeCodeGroesse(30 / 10.0 / 2.54 * 72));
    private Befehl? _codeGroesse35Befehl;
    public Befehl CodeGroesse35Befehl => _codeGroesse35Befehl ??= new Befehl(() => SetzeCodeGroesse(35 / 10.0 / 2.54 * 72));
    private Befehl? _codeGroesse40Befehl;
    public Befehl CodeGroesse40Befehl => _codeGroesse40Befehl ??= new Befehl(() => SetzeCodeGroesse(40 / 10.0 / 2.54 * 72));

    private Befehl? _codeAutomatischBefehl;
    public Befehl BezahlCodeAutomatischBefehl => _codeAutomatischBefehl ??= new Befehl(
        () => { if (FesterCodePlatz is not null) AendereCodePlatz(null); }, () => FesterCodePlatz is not null);

    private void SetzeCodeGroesse(double groesse)
    {
        if (GezeigterCodePlatz is not { } p || CodeVorschau?.Karte is not { } karte)
            return;
        // The size is limited to between the minimum and 50 mm (≈ 141.73 pt); then the position is
        // clamped so the square stays on the page, with Math.Max keeping the upper bound at least
        // 0.
        groesse = Math.Clamp(groesse, CodeVorschau!.MindestGroesse, 50.0 / 10 / 2.54 * 72);
        var links = Math.Clamp(p.Links, 0, Math.Max(0, karte.Breite - groesse));
        var oben = Math.Clamp(p.Oben, 0, Math.Max(0, karte.Hoehe - groesse));
        AendereCodePlatz(new BezahlCodePlatz(links, oben, groesse));
    }

    private void AendereCodePlatz(BezahlCodePlatz? platz)
    {
        // Seeds the draft first, so the history entry holds the real previous place rather than an
        // unloaded null.
        if (!_codeBereit)
        {
            _codePlatz = CodeVorschau?.Gemerkt;
            _codeBereit = true;
        }
        _codeVerlauf.Add(_codePlatz);
        _codePlatz = platz;
        _codeGeaendert = true;
        MeldeAlles();
        _koordinator.MeldeBearbeitung();
        _koordinator.ZeichneNeu();
    }

    internal bool Geaendert => _codeGeaendert;
    internal bool KannZurueck => _codeVerlauf.Count > 0;

    internal bool Zurueck()
    {
        if (_codeVerlauf.Count == 0)
            return false;
        _codePlatz = _codeVerlauf[^1];
        _codeVerlauf.RemoveAt(_codeVerlauf.Count - 1);
        // Undoing every step counts as unchanged again, even if the place differs from the stored
        // one only in the same way it did before.
        _codeGeaendert = _codeVerlauf.Count > 0;
        MeldeAlles();
        _koordinator.MeldeBearbeitung();
        _koordinator.ZeichneNeu();
        return true;
    }

    internal void VergissEntwurf()
    {
        // Drops the draft, history and any drag state, so the next entry reloads from the stored
        // place.
        _codeSicht = false;
        _codeBereit = false;
        _codeGeaendert = false;
        _codePlatz = null;
        _codeGezogen = null;
        _codeGriffAbstand = null;
        _codeVerlauf.Clear();
    }

    internal TabellenGriff? GriffBei(double x, double y)
    {
        if (AktuellerCodePlatz is not { } platz)
            return null;
        // The pointer's y is measured against the page height to get the place's vertical
        // coordinate.
        var unten = _koordinator.SeitenHoehe - y;
        var bild = AktuellerUmriss(platz).Umriss.Inflate(2);
        // Within 6 pt of the frame's Right/Bottom corner is the size handle; that check comes
        // before the move test, which covers the whole frame.
        if (Math.Abs(x - bild.Right) <= 6 && Math.Abs(unten - bild.Bottom) <= 6)
            return new TabellenGriff(TabellenGriffArt.BezahlCodeGroesse, 0);
        return bild.Contains(new Point(x, unten)) ? new TabellenGriff(TabellenGriffArt.BezahlCode, 0) : null;
    }

    /// <summary>
    /// In the layout view the draft place is dragged; otherwise the document's place is.
    /// </summary>
    private BezahlCodePlatz? AktuellerCodePlatz => _codeSicht ? GezeigterCodePlatz : BelegCodePlatz;

    /// <summary>
    /// Pointer offset fixed at the first Ziehe call of a drag and cleared in Losgelassen; it keeps
    /// the grab point steady.
    /// </summary>
    private (double, double)? _codeGriffAbstand;
    /// <summary>
    /// Live place during a drag; it takes precedence in BelegCodePlatz and GezeigterCodePlatz, so
    /// each Ziehe builds on the previous one.
    /// </summary>
    private BezahlCodePlatz? _codeGezogen;

    internal void Ziehe(TabellenGriff griff, double x, double y)
    {
        if (AktuellerCodePlatz is not { } platz || CodeVorschau?.Karte is not { } karte)
            return;
        var unten = _koordinator.SeitenHoehe - y;
        if (griff.Art == TabellenGriffArt.BezahlCodeGroesse)
        {
            if (_codeGriffAbstand is null)
            {
                var rahmen = AktuellerUmriss(platz).Umriss.Inflate(2);
                // For the size handle, the offset is the gap between the code square's corner and
                // the frame corner.
                _codeGriffAbstand = (rahmen.Right - (platz.Links + platz.Groesse), rahmen.Bottom - (platz.Oben + platz.Groesse));
            }
            var (rechts, unter) = _codeGriffAbstand.Value;
            // The new size is the larger of the horizontal and vertical reach from the place to
            // the pointer, minus that gap. E.g. Links 100, gap 2, x 190 gives 88, which is then
            // clamped to the minimum and 50 mm.
            var groesse = Math.Clamp(Math.Max(x - rechts - platz.Links, unten - unter - platz.Oben), CodeVorschau.MindestGroesse, 50.0 / 10 / 2.54 * 72);
            _codeGezogen = platz with { Groesse = groesse };
        }
        else
        {
            // The assignment inside ?? stores the offset only on the first call. Grabbing at x 110
            // with Links 100 gives dx 10, so moving to x 160 puts Links at 150, clamped to the
            // page.
            var (dx, dy) = _codeGriffAbstand ?? (_codeGriffAbstand = (x - platz.Links, unten - platz.Oben)).Value;
            _codeGezogen = platz with
            {
                Links = Math.Clamp(x - dx, 0, Math.Max(0, karte.Breite - platz.Groesse)),
                Oben = Math.Clamp(unten - dy, 0, Math.Max(0, karte.Hoehe - platz.Groesse))
            };
        }
        // Lets ZeichneSicht draw a thicker frame while the move handle is active.
        _koordinator.AktiverGriff = griff;
        MeldeAlles();
        _koordinator.ZeichneNeu();
    }

    /// <summary>Am Maus-Loslassen: den Platz übernehmen – im Layout-Tab für das Layout, im Beleg(Seite-Tab)
    /// für diesen Beleg.</summary>
    internal void Losgelassen(bool gezogen)
    {
        // Drag state is cleared before committing, so the redraw shows the committed or stored
        // place rather than the live one.
        var zieh = _codeGezogen;
        _codeGezogen = null;
        _codeGriffAbstand = null;
        _koordinator.AktiverGriff = null;
        if (gezogen && zieh is not null)
        {
            // Stored values are rounded to one decimal.
            var platz = new BezahlCodePlatz(Math.Round(zieh.Links, 1), Math.Round(zieh.Oben, 1), Math.Round(zieh.Groesse, 1));
            // In the layout view the drop becomes an undoable draft change; otherwise it is stored
            // for this document only, and the view reloads with GezogenMeldung.
            if (_codeSicht)
            {
                AendereCodePlatz(platz);
                return;
            }
            var beleg = _koordinator.Beleg;
            _koordinator.Starte(() => _quelle.MerkeBezahlCodeBeleg(beleg, new BezahlCodeBeleg(false, platz)),
                _ => _koordinator.LadeNeu(GezogenMeldung));
        }
        // Also reached on a click without movement, which only refreshes.
        MeldeAlles();
        _koordinator.ZeichneNeu();
    }

    internal void ZeichneSicht(int seite, ICollection<TabellenForm> formen)
    {
        // Draws nothing unless the code's page is this page and a place is known; the code text
        // may be null when this document prints no code.
        if (CodeVorschau is not { } vorschau || vorschau.Seite != seite || GezeigterCodePlatz is not { } platz)
            return;
        var code = vorschau.Plan.Inhalt?.GiroCodeText;
        // Der Platz des nächsten Belegs – wenn der besetzt ist, sucht der Code sich einen freien;
        // hier grün gestrichelt, ziehbar bleibt der violette Platz.
        var ausweich = WirksameCodeStelle;
        // True when the effective place equals the shown one, i.e. the place is free and no green
        // fallback is drawn.
        var ausweicht = ausweich is not null && ausweich.Platz.Links == platz.Links && ausweich.Platz.Oben == platz.Oben;
        if (ausweich is not null && !ausweicht)
            Fuege(formen, new RectangleGeometry(CodeUmriss(ausweich.Platz, ausweich.Form).Umriss, 2, 2), "#2E9E44", 1.6, "#2E9E44", 0.12, gestrichelt: true);
        var umriss = AktuellerUmriss(platz);
        // A free place is drawn almost opaque; an occupied one is faded and framed in red.
        ZeichneCode(formen, platz, umriss, code, ausweicht ? 0.95 : 0.6);
        FuegeCodeRahmen(formen, umriss.Umriss, ausweicht ? CodeFarbe : "#DC2626",
            _koordinator.AktiverGriff?.Art == TabellenGriffArt.BezahlCode ? 2.6 : 1.8, gestrichelt: false, fuellDeckkraft: 0.06);
    }

    /// <summary>
    /// Help text for the layout view.
    /// </summary>
    internal string BezahlCodeHilfe =>
        "Bezahl-Code: Den Code mit der Maus an seinen Platz ziehen, an der Ecke unten rechts die Größe ändern (oder rechts eine Größe wählen). Wo es flach sein muss, wird das Bild quer (bzw. die Beschriftung steht rechts daneben). Der Platz gilt für alle Belege dieses Layouts. Ist er auf einem Beleg belegt, weicht der Code zur nächsten freien Stelle aus.";

    internal void MeldeAlles()
    {
        // Raises every bound property, then the coordinator's dependent properties and the
        // command's can-execute state.
        Melde(nameof(HatBezahlCodeZeile));
        Melde(nameof(BezahlCodeInfoZeile));
        Melde(nameof(BezahlCodeKommt));
        Melde(nameof(BezahlCodeZeile));
        Melde(nameof(BezahlCodeTipp));
        Melde(nameof(BezahlCodeUeberdeckt));
        Melde(nameof(BezahlCodeAusMoeglich));
        Melde(nameof(BezahlCodeAusText));
        Melde(nameof(BezahlCodeSichtMoeglich));
        Melde(nameof(BezahlCodeSicht));
        Melde(nameof(BezahlCodeStatus));
        Melde(nameof(BezahlCodeStatusOk));
        Melde(nameof(BezahlCodeStatusFarbe));
        Melde(nameof(BezahlCodeInhalt));
        Melde(nameof(BezahlCodeGroesseText));
        _koordinator.MeldeAbhaengige();
        BezahlCodeAutomatischBefehl.MeldeAenderung();
    }

    /// <summary>Nur den Platz des Bezahl-Codes sichern – fürs Layout merken.</summary>
    internal void Speichere(Action<string> weiter)
    {
        // Document and draft are captured before Starte. A null draft stores automatic placement.
        var beleg = _koordinator.Beleg;
        var platz = _codePlatz;
        _koordinator.Starte(() => _quelle.MerkeBezahlCodePlatz(beleg, platz), ergebnis =>
        {
            if (ergebnis.Fehler is not null)
            {
                // On error, the draft and history stay as they were, so nothing is lost.
                _koordinator.ZeigeMeldung(ergebnis.Fehler, true);
                return;
            }
            _koordinator.MerkeLayoutAenderung(ergebnis);
            _koordinator.Protokolliere(ergebnis.Meldung);
            // After a successful store, the draft equals the stored place, so the changed flag and
            // the undo history are reset.
            _codeGeaendert = false;
            _codeVerlauf.Clear();
            weiter(ergebnis.Meldung);
        });
    }

    private static void Fuege(ICollection<TabellenForm> formen, Geometry geometrie, string strich, double dicke,
        string? fuellung = null, double fuellDeckkraft = 0, bool gestrichelt = false, double deckkraft = 1)
        => formen.Add(TabellenForm.Neu(geometrie, strich, dicke, fuellung, fuellDeckkraft, gestrichelt, "", deckkraft));
}
