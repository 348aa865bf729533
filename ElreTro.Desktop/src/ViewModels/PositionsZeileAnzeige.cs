using System.Globalization;
using Avalonia.Media;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Eine Rechnungsposition als Zeile der Positionsprüfung – vor dem Anlegen als Entwurf,
/// nach dem Anlegen mit ihrer Korrektur (Langtext, weggelassen, Rabatt) und dem Zurück-Knopf.
/// </summary>
public sealed class PositionsZeileAnzeige : ViewModelBasis
{
    private bool _imListe = true;
    public bool ImListe { get => _imListe; internal set => Setze(ref _imListe, value); }

    private bool _istGewaehlt, _istMarkiert, _istHover, _istEinfuegeZiel, _teilenOffen;
    public bool IstGewaehlt
    {
        get => _istGewaehlt;
        internal set
        {
            // Setze returns false when the value is unchanged; the dependent notifications are
            // sent only on a real change, so the pencil, grip and long-text properties stay in
            // step with the selection.
            if (!Setze(ref _istGewaehlt, value)) return;
            Melde(nameof(StiftSichtbar));
            Melde(nameof(GriffSichtbar));
            Melde(nameof(LangtextZeilen));
            Melde(nameof(LangtextRest));
            Melde(nameof(HatLangtextRest));
        }
    }

    public bool IstMarkiert { get => _istMarkiert; internal set => Setze(ref _istMarkiert, value); }

    public bool IstHover
    {
        get => _istHover;
        internal set
        {
            // Hover feeds both the pencil and the grip, so both are re-announced on every change.
            if (!Setze(ref _istHover, value)) return;
            Melde(nameof(StiftSichtbar));
            Melde(nameof(GriffSichtbar));
        }
    }

    /// <summary>
    /// Die Position lässt sich verschieben: nicht entfernt, kein Entwurf und nicht der
    /// Ersatz aus dem Rechnungsbetrag.
    /// </summary>
    public bool KannVerschieben => !IstEntfernt && !IstEntwurf && !IstErsatz;

    /// <summary>
    /// Der Griff ⠿ ist sichtbar – bei verschiebbaren Positionen, solange die Maus darüber steht
    /// oder die Position gewählt ist.
    /// </summary>
    public bool GriffSichtbar => KannVerschieben && (IstHover || IstGewaehlt);

    /// <summary>
    /// Beim Verschieben: an dieser Stelle würde die gezogene Position eingehängt (nur Hinweis vor dem Fallenlassen).
    /// </summary>
    public bool IstEinfuegeZiel
    {
        get => _istEinfuegeZiel;
        internal set => Setze(ref _istEinfuegeZiel, value);
    }

    /// <summary>Das Teilen der Position ist gerade aufgeklappt.</summary>
    public bool TeilenOffen
    {
        get => _teilenOffen;
        internal set => Setze(ref _teilenOffen, value);
    }

    // ── Positionszeilen ──

    private string _lfdNr = string.Empty;
    /// <summary>
    /// Lfd. Nr. der Position; leer, wenn die Rechnung keine hat.
    /// </summary>
    public string LfdNr
    {
        get => _lfdNr;
        internal set
        {
            // AnzeigeNr reads _lfdNr, so a new running number must be announced there as well.
            if (Setze(ref _lfdNr, value)) Melde(nameof(AnzeigeNr));
        }
    }

    /// <summary>
    /// Die große Nummer vorn: fehlt die gedruckte Nummer, steht hier die Lfd. Nr.,
    /// sonst die Nummer der Position.
    /// </summary>
    public string AnzeigeNr => !IstEntwurf && string.IsNullOrEmpty(Position.GedrucktNr) && _lfdNr.Length > 0 ? _lfdNr : Nummer;

    private string _warnung = string.Empty;
    /// <summary>Grund für Orange statt Grün – der Hinweis unter der Zeile.</summary>
    public string Warnung
    {
        get => _warnung;
        internal set
        {
            // An unchanged warning returns early; otherwise colour, HatWarnung and every
            // point-dependent property change together, since ZeigtPunkt and WarnungSichtbar both
            // depend on HatWarnung.
            if (!Setze(ref _warnung, value)) return;
            Melde(nameof(HatWarnung));
            Melde(nameof(Farbe));
            MeldePunkt();
        }
    }

    /// <summary>Der zugehörige Punkt unter „Zu klären“ – per Klick springt die Seite dorthin.</summary>
    public AufgabeZeile? Punkt
    {
        get;
        internal set
        {
            // The setter raises no change itself; MeldePunkt announces Punkt together with
            // everything derived from it.
            field = value;
            MeldePunkt();
        }
    }

    internal void MeldePunkt()
    {
        Melde(nameof(Punkt));
        Melde(nameof(ZeigtPunkt));
        Melde(nameof(PunktFarbe));
        Melde(nameof(PunktTipp));
        // Der Warntext unter der Zeile erscheint nur, wenn der Satz mit der Begründung
        // NICHT schon im Punkt steht.
        Melde(nameof(WarnungSichtbar));
    }

    /// <summary>Die Warnung steht schon im Text des Punkts – sonst käme sie doppelt.</summary>
    private bool SatzStehtImPunkt =>
        ZeigtPunkt && (Punkt!.Text + " " + Punkt.Satz).Contains(ElreTro.Core.Klartext.Bereinige(_warnung));

    /// <summary>Die Warnung hat einen Punkt unter „Zu klären“.</summary>
    public bool ZeigtPunkt => HatWarnung && Punkt is not null;

    /// <summary>Der Begründungstext unter der Zeile: nur wo er nicht schon im Punkt steht.</summary>
    public bool WarnungSichtbar => HatWarnung && !SatzStehtImPunkt;

    /// <summary>
    /// Without a point the brush falls back to the same amber that FarbCode uses for warnings.
    /// </summary>
    public Avalonia.Media.IBrush PunktFarbe => Avalonia.Media.Brush.Parse(Punkt?.FarbCode ?? "#D6A300");

    public string PunktTipp => Punkt is { } p
        ? (p.HatNummer ? $"Punkt {p.NummerText} unter „Zu klären“: " : "Unter „Zu klären“: ")
          + $"{p.Zeile} – Klick klappt den Punkt auf. " +
          "Nur ein Hinweis: Ansehen (Position wählen) genügt, dann ist der Punkt erledigt."
        : string.Empty;

    // Ein Klick auf den Hinweis aktiviert den zugehörigen Punkt unter „Zu klären“.
    private Befehl? _punktBefehl;
    /// <summary>
    /// The command is created once, on first access. It reads Punkt when it runs, so it still works
    /// after Punkt is replaced later.
    /// </summary>
    public Befehl PunktBefehl => _punktBefehl ??= new Befehl(
        () => { if (Punkt?.Aktivieren is { } a) a(Punkt); });

    private bool _inBearbeitung;
    /// <summary>
    /// Die Zeile wird gerade bearbeitet – der Stift ist dann ausgeblendet.
    /// </summary>
    public bool InBearbeitung
    {
        get => _inBearbeitung;
        internal set { if (Setze(ref _inBearbeitung, value)) Melde(nameof(StiftSichtbar)); }
    }

    /// <summary>
    /// Der Stift ist sichtbar, solange die Maus darüber steht oder die Position gewählt ist
    /// und sie nicht gerade bearbeitet wird.
    /// </summary>
    public bool StiftSichtbar => !InBearbeitung && (IstHover || IstGewaehlt);

    /// <summary>
    /// Wie viele Zeilen der Langtext zeigt: zwei im Überblick; gewählt alle –
    /// Null hebt die Begrenzung im Template auf.
    /// </summary>
    public int LangtextZeilen => IstGewaehlt ? 0 : 2;

    /// <summary>
    /// Hinweis unter dem zweizeiligen Text im Überblick; leer bei kurzen
    /// Texten und wenn die Zeile gewählt ist.
    /// </summary>
    public string LangtextRest
    {
        get
        {
            if (IstGewaehlt || string.IsNullOrWhiteSpace(Position.Beschreibung)) return string.Empty;
            // Empty and blank lines are not counted. Example: five non-empty lines with
            // LangtextZeilen 2 give rest 3, so the hint reads "… 3 weitere Zeilen".
            int rest = Position.Beschreibung.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Length - LangtextZeilen;
            return rest switch
            {
                > 1 => $"… {rest} weitere Zeilen – Klick zeigt alles",
                > 0 => "… 1 weitere Zeile – Klick zeigt alles",
                _ => string.Empty,
            };
        }
    }

    public bool HatLangtextRest => LangtextRest.Length > 0;

    /// <summary>
    /// The order matters: removed, draft, new and hand-corrected rows stay grey even when they
    /// carry a warning. Green needs at least one located Stelle; otherwise the row is grey.
    /// </summary>
    internal string FarbCode =>
        IstEntfernt || IstEntwurf || IstNeu || VonHand ? "#9CA3AF" :
        HatWarnung || IstErsatz ? "#D6A300" :
        Position.Stellen.Count > 0 ? "#2E9E44" : "#9CA3AF";

    public IBrush Farbe => Brush.Parse(FarbCode);
    public bool HatWarnung => _warnung.Length > 0;

    /// <summary>
    /// Die Prüfung zu einer strittigen Position (→PruefViewModel); sonst null.
    /// </summary>
    public PruefViewModel? Pruefung { get; init; }

    public PositionsZeileAnzeige(ElreTro.Betrieb.PruefPosition p,
        ElreTro.Pipeline.PositionsKorrektur? korrektur = null, bool vonHand = false)
    {
        Position = p;
        Korrektur = korrektur;
        VonHand = vonHand;
    }

    public PositionsEntwurf? Entwurf { get; init; }
    public bool IstEntwurf => Entwurf is not null;
    /// <summary>
    /// The getter-only Position is always set by the constructor; the members below dereference it
    /// without null checks.
    /// </summary>
    public ElreTro.Betrieb.PruefPosition? Position { get; }
    public ElreTro.Pipeline.PositionsKorrektur? Korrektur { get; internal set; }

    /// <summary>Die Zeile wird als Rabatt oder Zuschlag ohne Position geführt.</summary>
    public bool IstNachlass => Korrektur?.Aktion == ElreTro.Pipeline.PositionsKorrekturAktion.Zuschlag;
    public bool VonHand { get; internal set; }
    public bool Verschoben { get; init; }

    /// <summary>
    /// Kurztext zur Korrektur der Position; leer ohne Korrektur.
    /// </summary>
    public string KorrekturText => IstErsatz
        ? Korrektur == null ? (OhnePositionenBestaetigt
            ? "keine Positionstabelle – Rechnungsbetrag als eine Position übernommen (dieser Beleg, bei bekanntem Layout auch weitere Belege)"
            : "keine Tabelle gelesen – Rechnungsbetrag aus dem Summenbereich; entfällt, sobald Positionen angelegt sind")
            : ErsatzDurchAngelegte ? "entfällt – ersetzt durch die angelegten Positionen" : "weggelassen"
        : Korrektur switch
        {
            null when IstEntwurf => "Entwurf – noch nicht angelegt",
            null when Position.Herkunft == ElreTro.Betrieb.PositionsHerkunft.Neu => "neu angelegt (Nur dieser Beleg)",
            null when VonHand => "von Hand korrigiert",
            null when Verschoben => "verschoben",
            null => string.Empty,
            var k when k.Aktion == ElreTro.Pipeline.PositionsKorrekturAktion.LangtextNachOben => "als Langtext zur Position darüber",
            var k when k.Aktion == ElreTro.Pipeline.PositionsKorrekturAktion.LangtextNachUnten => "als Langtext zur Position darunter",
            var k when k.Aktion == ElreTro.Pipeline.PositionsKorrekturAktion.KeinePosition => "weggelassen",
            var k when k.Aktion == ElreTro.Pipeline.PositionsKorrekturAktion.Zuschlag => "als Rabatt/Zuschlag ohne Position geführt",
            _ => string.Empty,
        };

    /// <summary>
    /// Die Position ist gegenüber dem Gelesenen verändert – korrigiert, verschoben, neu angelegt
    /// oder der Ersatz aus dem Rechnungsbetrag.
    /// </summary>
    public bool HatKorrektur => Korrektur != null || VonHand || Verschoben
                                || Position.Herkunft == ElreTro.Betrieb.PositionsHerkunft.Neu || IstErsatz;

    public bool IstErsatz => Position.Herkunft == ElreTro.Betrieb.PositionsHerkunft.Ersatz;
    public bool ErsatzDurchAngelegte { get; init; }

    /// <summary>Bestätigt: der Beleg hat keine Positionstabelle.</summary>
    public bool OhnePositionenBestaetigt { get; init; }

    /// <summary>
    /// A draft has nothing to undo, and a substitute row without a correction, or one replaced by
    /// created positions, offers no way back.
    /// </summary>
    public bool HatZurueckKnopf => HatKorrektur && !IstEntwurf &&
                                   !(IstErsatz && (Korrektur == null || ErsatzDurchAngelegte));
    public bool IstNeu => Position.Herkunft == ElreTro.Betrieb.PositionsHerkunft.Neu;
    /// <summary>
    /// Any correction, including long text or discount, counts as removed and is drawn at half
    /// opacity.
    /// </summary>
    public bool IstEntfernt => Korrektur != null;
    public double Deckkraft => IstEntfernt ? 0.5 : IstErsatz ? 0.7 : 1.0;

    public string Kopf => $"{Nummer}  {(string.IsNullOrEmpty(Position.ArtikelNummer) ? "" : Position.ArtikelNummer + "  ")}{Position.Bezeichnung}";

    public string Werte => $"Menge {MengeText(Position.Menge)}  ·  {Position.Gesamt.ToString("N2", De)} €";

    // Nummer und Bezeichnung je für sich – die Listenzeile genügt der Kopf, die
    // Einzelansicht braucht die Nummer als kleine, die Bezeichnung als große Zeile.
    public string Nummer => IstEntwurf
        ? (string.IsNullOrEmpty(Entwurf!.Gedruckt) ? "neu" : $"{Entwurf.Gedruckt}.")
        : string.IsNullOrEmpty(Position.GedrucktNr) ? $"{Position.Nummer}." : $"{Position.GedrucktNr}.";

    public string Bezeichnung => IstEntwurf && string.IsNullOrWhiteSpace(Position.Bezeichnung)
        ? "(neue Position)"
        : string.IsNullOrEmpty(Position.ArtikelNummer) ? Position.Bezeichnung : $"{Position.Bezeichnung}  ({Position.ArtikelNummer})";

    public string Menge => MengeText(Position.Menge);

    /// <summary>
    /// Up to ten decimals, and trailing zeros are dropped: 2.5 shows as "2,5" and 1234 as "1.234".
    /// </summary>
    internal static string MengeText(decimal menge) => menge.ToString("#,##0.##########", De);

    // Einzelpreis je Preiseinheit: mit Rabatt der gelesene Einzelpreis; bei einer Preiseinheit > 1
    // der gelesene, wenn er zu Menge und Gesamt passt; sonst aus Gesamt und Menge errechnet.
    public string Einzelpreis
    {
        get
        {
            // With quantity zero no unit price can be derived, so the field stays empty.
            if (Position.Menge == 0m) return string.Empty;
            decimal einheit = Position.Preiseinheit > 1m ? Position.Preiseinheit : 1m;
            // Example with price unit 100: quantity 250, read price 0.12 and total 30.00 match
            // (250 × 0.12 = 30.00), so 12.00 per 100 is shown. If they don't match, the price
            // comes from the total and 2.5 blocks.
            decimal voll = HatRabatt
                ? Position.Einzelpreis!.Value * einheit
                : einheit > 1m && Position.Einzelpreis is decimal e && decimal.Round(Position.Menge * e, 2, System.MidpointRounding.AwayFromZero) == Position.Gesamt
                    ? e * einheit
                    : ElreTro.Core.InvoiceLine.PreisZuBetrag(Position.Gesamt, Position.Menge / einheit);
            return voll.ToString("#,##0.00##", De);
        }
    }

    /// <summary>Einzelpreis bezieht sich auf einen Preiseinheit-Block – Hinweis im Überblick (· je NNN).</summary>
    public bool HatPreiseinheit => Position.Preiseinheit > 1m && Position.Menge != 0m;
    public string PreiseinheitText => HatPreiseinheit ? $"je {Position.Preiseinheit.ToString("0", De)}" : string.Empty;

    /// <summary>Rabatt mit Einzelpreis: der Rabatt steht als eigener Text in der Zeile.</summary>
    public bool HatRabatt => Position.Rabatt is > 0m && Position.Einzelpreis is > 0m;
    /// <summary>
    /// HatRabatt guarantees Rabatt has a value here.
    /// </summary>
    public string RabattText => HatRabatt ? $"− {Position.Rabatt!.Value.ToString("0.##", De)} %" : string.Empty;

    public string Betrag => $"{Position.Gesamt.ToString("N2", De)} €";
    public string Einheit => Position.Einheit;
    public string Steuersatz => Position.Steuersatz is decimal s ? s.ToString("0.##", De) + " %" : string.Empty;

    /// <summary>
    /// Beschreibung der Position: im Überblick gekappt auf zwei Zeilen (→LangtextZeilen),
    /// gewählt der ganze Text.
    /// </summary>
    public string Langtext => Position.Beschreibung;

    public bool HatLangtext => !string.IsNullOrWhiteSpace(Position.Beschreibung);
    public string Merkmale => Position.Merkmale;
    public bool HatMerkmale => !string.IsNullOrWhiteSpace(Position.Merkmale);

    /// <summary>Zahlenformat für Menge, Einzelpreis und Betrag: Tausenderpunkt, Komma fürs Cent.</summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
}
