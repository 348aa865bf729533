using System.Collections.Generic;
using System.Linq;
using ElreTro.Betrieb;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Unter „Klären" offene Arbeit (ein Punkt): eine Position ohne sichere
/// Stelle in der Vorschau, ein unklarer Wert oder ein unklarer Seitentext.
/// Der Klick setzt die Ansicht darauf; Buttons lösen Arbeit aus.
/// </summary>
public sealed class AufgabeZeile : ViewModelBasis
{
    public const string AnsehenText = "Ansehen";

    private readonly System.Collections.Generic.IReadOnlyList<System.Action>? _ziele;
    private readonly string _farbe;
    private int _klick;
    private bool _istAktuell;

    public AufgabeZeile(string symbol, string farbe, string text, System.Action springen,
        string? kurz = null, System.Action? stimmt = null, string stimmtText = "✓ Stimmt",
        string stimmtTipp = "Der gelesene Wert ist richtig (gilt für diesen Beleg)",
        System.Collections.Generic.IReadOnlyList<System.Action>? ziele = null,
        (string Text, string Tipp, System.Action Aktion)? werkzeug = null,
        string folgen = "", bool frage = false,
        System.Collections.Generic.IReadOnlyList<AntwortZeile>? antworten = null,
        (string Text, string Tipp, System.Action Aktion)? werkzeug2 = null)
    {
        Werkzeug2Befehl = werkzeug2 is { } w2 ? new Befehl(w2.Aktion) : null;
        Werkzeug2Text = werkzeug2?.Text ?? string.Empty;
        Werkzeug2Tipp = werkzeug2?.Tipp ?? string.Empty;
        Folgen = folgen;
        Antworten = antworten ?? System.Array.Empty<AntwortZeile>();
        // A question needs both a Stimmt action and a tool; otherwise the flag is ignored.
        IstFrage = frage && stimmt != null && werkzeug != null;
        WerkzeugBefehl = werkzeug is { } w ? new Befehl(w.Aktion) : null;
        WerkzeugText = werkzeug?.Text ?? string.Empty;
        WerkzeugTipp = werkzeug?.Tipp ?? string.Empty;
        // A single target is treated as none; the click then falls back to springen, and Anzahl
        // reports 1.
        _ziele = ziele is { Count: > 1 } ? ziele : null;
        StimmtBefehl = stimmt is null ? null : new Befehl(stimmt);
        StimmtText = stimmtText;
        StimmtTipp = stimmtTipp;
        Symbol = symbol;
        _farbe = farbe;
        Farbe = Avalonia.Media.Brush.Parse(farbe);
        Text = text;
        Kurz = kurz ?? PruefViewModel.ErsterSatz(text, 60);
        Befehl = new Befehl(() =>
        {
            Aktivieren?.Invoke(this);
            // Repeated clicks cycle through the sources: with three targets, clicks go to 0, 1, 2,
            // then back to 0.
            if (_ziele != null) _ziele[_klick++ % _ziele.Count]();
            else springen();
        });
        // KurzKnopfStimmt is evaluated per click; it is true only when StimmtBefehl exists, so the
        // null-forgiving call holds.
        KurzBefehl = new Befehl(() => { if (KurzKnopfStimmt) StimmtBefehl!.Execute(null); else Befehl.Execute(null); });
    }

    /// <summary>Der zugehörige Datensatz; fehlt bei Punkten aus anderer Quelle.</summary>
    public ElreTro.Betrieb.KlaerPunkt? Punkt { get; init; }

    /// <summary>Stand, zu dem der Punkt gehört – gleiche Punkte gehören zum selben Stand.</summary>
    internal object? Stand { get; set; }

    /// <summary>Ist derselbe Punkt wie <paramref name="andere"/>: gleicher Datensatz, gleicher Stand und gleiche Texte, Knöpfe und Eingaben.</summary>
    internal bool GleichtWie(AufgabeZeile andere)
    {
        // Points without a record, or from a different state, never count as equal, even when
        // their texts match.
        if (Punkt == null || andere.Punkt == null || !Equals(Stand, andere.Stand)) return false;
        string schluessel = Punkt.Schluessel; KlaerArt art = Punkt.Art; KlaerStufe stufe = Punkt.Stufe;
        int nummer = Punkt.Nummer; string titel = Punkt.Titel; string satz = Punkt.Satz;
        string schluesselA = andere.Punkt.Schluessel; KlaerArt artA = andere.Punkt.Art; KlaerStufe stufeA = andere.Punkt.Stufe;
        int nummerA = andere.Punkt.Nummer; string titelA = andere.Punkt.Titel; string satzA = andere.Punkt.Satz;
        // Input and offer are compared by reference, and fields element-wise by reference, so a
        // newly built field list counts as different even with equal contents.
        return schluessel == schluesselA && art == artA && stufe == stufeA
            && nummer == nummerA && titel == titelA && satz == satzA
            && Text == andere.Text && StimmtText == andere.StimmtText
            && KannStimmt == andere.KannStimmt
            && WerkzeugText == andere.WerkzeugText && Werkzeug2Text == andere.Werkzeug2Text
            && Folgen == andere.Folgen && ReferenceEquals(Eingabe, andere.Eingabe)
            && ReferenceEquals(Angabe?.Angebot, andere.Angabe?.Angebot)
            && Punkt.Felder.SequenceEqual(andere.Punkt.Felder, ReferenceEqualityComparer.Instance);
    }

    /// <summary>Aktiviert den Punkt – vom Reiter gesetzt.</summary>
    internal System.Action<AufgabeZeile>? Aktivieren { get; set; }

    /// <summary>Das Lesefenster sitzt gerade auf diesem Hinweis – der Punkt wird in „Zu klären“ markiert.</summary>
    public bool IstAktuell
    {
        get => _istAktuell;
        internal set { if (Setze(ref _istAktuell, value)) Melde(nameof(NummerFarbe)); }
    }

    /// <summary>Fortlaufende Punkt-Nummer (→ KlaerPunkt.Nummer) – 0 ohne Datensatz.</summary>
    public int Nummer => Punkt?.Nummer ?? 0;

    /// <summary>Ziffer vor dem Text (z. B. „3"); leer ohne Nummer.</summary>
    public string NummerText => Nummer > 0 ? Nummer.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>Numerierter Punkt – freiwillige Hinweise stehen ohne Ziffer darunter.</summary>
    public bool HatNummer => Nummer > 0;

    /// <summary>Kein offener Klärungsbedarf, sondern ein Vorschlag – grau.</summary>
    public bool IstFreiwillig => Punkt is { Offen: false };

    /// <summary>Ziffernfarbe: freiwilliger Punkt grau; aktueller blau; sonst Ampelfarbe der Zeile.</summary>
    public Avalonia.Media.IBrush NummerFarbe => Avalonia.Media.Brush.Parse(FarbCode);

    /// <summary>
    /// Voluntary grey wins over the blue current-state colour; only open points get highlighted.
    /// </summary>
    internal string FarbCode => IstFreiwillig ? "#9CA3AF" : IstAktuell ? "#3B82F6" : _farbe;

    /// <summary>Kurzüberschrift (fett) über dem Prüfsatz – mit Datensatz der kurze Titel.</summary>
    public string Titel => Punkt?.Titel ?? Kurz;

    /// <summary>Prüfsatz im fertigen Wortlaut – mit Datensatz dessen Satz, sonst der Text.</summary>
    public string Satz => Punkt?.Satz ?? Text;

    /// <summary>Es gibt einen Prüfsatz.</summary>
    public bool HatSatz => Satz.Length > 0;

    /// <summary>Einzeilige Fassung des Punkts – mit Datensatz dessen Zeile, sonst der Text.</summary>
    public string Zeile => Punkt?.Zeile ?? Text;

    /// <summary>Der Punkt stammt aus einer fremden Datenquelle.</summary>
    public bool IstFremd => Punkt?.Art == ElreTro.Betrieb.KlaerArt.FremderBeleg;

    /// <summary>Der Stimmt-Knopf darf direkt in der Kopfzeile stehen.</summary>
    internal bool StimmtDirekt { get; init; } = true;

    /// <summary>Anzahl der Quellen eines Punkts – 1, wo es nur eine gibt (→ SpringeZu).</summary>
    public int Anzahl => _ziele?.Count ?? 1;

    /// <summary>Springt gezielt zur genannten Quelle dieses Punkts.</summary>
    internal void SpringeZu(int teil)
    {
        // Sets the cycle counter to the next source, so a following normal click continues after
        // the one just shown.
        if (_ziele != null) { _klick = teil + 1; _ziele[teil % _ziele.Count](); }
        else Befehl.Execute(null);
    }

    /// <summary>Der Stimmt-Button; null, wenn der Punkt nichts zu bestätigen hat.</summary>
    public Befehl? StimmtBefehl { get; }

    public bool KannStimmt => StimmtBefehl != null;

    /// <summary>
    /// Der Werkzeug-Button – etwa „✎ Umschreiben“ beim unklaren Seitentext; null,
    /// wenn der Punkt ohne Eingriff auskommt.
    /// </summary>
    public Befehl? WerkzeugBefehl { get; }

    public bool KannWerkzeug => WerkzeugBefehl != null;

    /// <summary>Beschriftung des Werkzeug-Buttons.</summary>
    public string WerkzeugText { get; }

    /// <summary>Hinweis am Werkzeug-Button.</summary>
    public string WerkzeugTipp { get; }

    /// <summary>Zweites Werkzeug; null, wenn nur eins da ist.</summary>
    public Befehl? Werkzeug2Befehl { get; }

    public bool KannWerkzeug2 => Werkzeug2Befehl != null;

    /// <summary>Beschriftung des zweiten Werkzeug-Buttons.</summary>
    public string Werkzeug2Text { get; }

    /// <summary>Hinweis am zweiten Werkzeug-Button.</summary>
    public string Werkzeug2Tipp { get; }

    /// <summary>Beschriftung des Stimmt-Buttons (z. B. „✓ Stimmt“).</summary>
    public string StimmtText { get; }
    public string StimmtTipp { get; }

    /// <summary>
    /// Was nach dem Arbeitsgang (Stimmt, Umschreiben, Eingabe) am Tisch liegen bleibt –
    /// nach dem Klick blendet die Ansicht den eigenen Text aus und zeigt diesen.
    /// </summary>
    public string Folgen { get; }
    public bool HatFolgen => Folgen.Length > 0;

    /// <summary>
    /// Der Hinweis ist eine Rückfrage: in der Kopfzeile steht statt des Stimmt-Knopfs „Ansehen".
    /// </summary>
    public bool IstFrage { get; }

    /// <summary>
    /// Questions and points with answers show their answers instead of the small Stimmt button.
    /// </summary>
    public bool KannStimmtKlein => KannStimmt && !IstFrage && !HatAntworten;
    public bool KannWerkzeugKlein => KannWerkzeug && !IstFrage;

    /// <summary>Der Knopf der Kopfzeile ist der Stimmt-Knopf (→StimmtDirekt).</summary>
    private bool KurzKnopfStimmt => KannStimmtKlein && StimmtDirekt;

    /// <summary>Knopf der Kopfzeile: „Ansehen" (Stelle zeigen) oder der Stimmt-Knopf.</summary>
    public string KurzKnopfText => KurzKnopfStimmt ? StimmtText : AnsehenText;

    /// <summary>Hinweis zum Knopf der Kopfzeile: springt zur Stelle oder übernimmt den Vorschlag.</summary>
    public string KurzKnopfTipp => KurzKnopfStimmt ? StimmtTipp : "Klappt den Punkt auf und zeigt die Stelle";

    /// <summary>Knopf der Kopfzeile: klappt den Punkt auf, zeigt die Stelle – oder bestätigt den Wert.</summary>
    public Befehl KurzBefehl { get; }

    /// <summary>Zahlenfeld für Antworten, die als Zahl einzugeben sind (→EingabeZeile).</summary>
    public EingabeZeile? Eingabe { get; init; }

    public bool HatEingabe => Eingabe != null;

    public Befehl? SpeichernBefehl { get; init; }

    /// <summary>Angaben zum Punkt (→AngabenZeile).</summary>
    public AngabenZeile? Angabe { get; init; }

    public bool HatAngabe => Angabe != null;

    /// <summary>Wählbare Antworten der Angaben (→AngabenAntwort); leer ohne Angaben.</summary>
    public System.Collections.Generic.IReadOnlyList<AngabenAntwort> AngabenAntworten =>
        Angabe?.Antworten ?? System.Array.Empty<AngabenAntwort>();

    /// <summary>Wählbare Antworten zur Rückfrage (→AntwortZeile; Tasten 1…n).</summary>
    public System.Collections.Generic.IReadOnlyList<AntwortZeile> Antworten { get; }
    public bool HatAntworten => Antworten.Count > 0;

    public string Kurz { get; }
    public string Symbol { get; }
    public Avalonia.Media.IBrush Farbe { get; }
    public string Text { get; }
    public Befehl Befehl { get; }
}

/// <summary>Eine wählbare Antwort zu einem Punkt – mit Nummer als Taste.</summary>
public sealed class AntwortZeile
{
    public AntwortZeile(int nummer, FeldAntwort antwort, System.Action waehlen)
    {
        Nummer = nummer;
        Antwort = antwort;
        Befehl = new Befehl(waehlen);
    }

    public int Nummer { get; }
    public FeldAntwort Antwort { get; }
    public Befehl Befehl { get; }

    /// <summary>
    /// The number is also the key that selects this answer.
    /// </summary>
    public string Text => $"{Nummer}  {Antwort.Anzeige}";

    public string Tipp => $"{Antwort.Beschriftung} – übernimmt diesen Wert für diesen Beleg (Taste {Nummer}). "
                          + (Antwort.IstGelesen ? "Wie „✓ Stimmt“." : "Wie im Beleg gezeigt.");
}
