using Avalonia;
using Avalonia.Media;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using System;
using Avalonia.Threading;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Der abgetretene Schritt für den Rück-Schritt: der vollständige TabellenEntwurf vor dem
/// Schritt plus der Stand, von dem aus er angesehen wurde.
/// </summary>
internal sealed record BearbeitungsSchritt(
    ElreTro.Betrieb.TabellenEntwurf Entwurf,
    ElreTro.Betrieb.MusterRahmen? Muster,
    bool WarVorschau,
    System.Action? Zurueck = null);

/// <summary>Ein Rahmen auf der Seitenvorschau — Lage, Farbe und Tipp einer Markierung.</summary>
public sealed class MarkierungsRahmen
{
    public double Links { get; }
    public double Oben { get; }
    public double Breite { get; }
    public double Hoehe { get; }
    public IBrush Farbe { get; }
    public Thickness Dicke { get; init; }
    public IBrush Fuellung { get; init; }
    public string Beschriftung { get; init; } = string.Empty;
    public string Tipp { get; }
    /// <summary>
    /// An empty hint becomes null so that no empty tooltip is shown.
    /// </summary>
    public string? Tooltip => Tipp.Length > 0 ? Tipp : null;
    public bool IstPosition { get; }
    public IBrush BeschriftungFarbe { get; init; } = Brushes.White;
    public double BeschriftungGroesse { get; init; } = 8.5;
    public double Deckkraft { get; init; } = 1;

    /// <summary>Hat der Rahmen eine Beschriftung?</summary>
    public bool HatBeschriftung => Beschriftung.Length > 0;

    /// <summary>Ein gefülltes Reiterchen ohne Rand, mit Beschriftung.</summary>
    public static MarkierungsRahmen Reiter(Markierung m, double seitenHoehe, string farbe, string text, string tipp, double deckkraft = 1)
    {
        // The tab leaves out position frames and the highlight; the object initializer then
        // overrides the fill and border width set in the constructor.
        return new MarkierungsRahmen(m, seitenHoehe, farbe, tipp, position: false) { Fuellung = Brush.Parse(farbe), Dicke = new Thickness(0), Beschriftung = text, Deckkraft = deckkraft };
    }

    public MarkierungsRahmen(Markierung m, double seitenHoehe, string farbe, string tipp, bool position, bool hervorgehoben = false, bool blass = false)
    {
        // Pale frames are drawn at 0.35 opacity, for example for marks that are not currently
        // relevant.
        Deckkraft = blass ? 0.35 : 1;
        Dicke = new Thickness(hervorgehoben ? 3 : 1.2);
        // The fill only appears when the frame is highlighted. Position frames are tinted more
        // lightly (0.12) than other marks (0.25) so the text stays readable.
        Fuellung = hervorgehoben ? new SolidColorBrush(Color.Parse(farbe), position ? 0.12 : 0.25) : Brushes.Transparent;
        Links = m.X;
        // Page coordinates have their origin at the bottom edge, the preview's at the top, so the
        // top edge is flipped. Example: page height 842, Y 100, height 50 gives Oben 692.
        Oben = seitenHoehe - (m.Y + m.Hoehe);
        Breite = m.Breite;
        Hoehe = m.Hoehe;
        Farbe = Brush.Parse(farbe);
        Tipp = tipp;
        IstPosition = position;
    }
}

/// <summary>Ein fehlender Wert — die Anfrage, der eingegebene Text und die Prüfung darauf.</summary>
public sealed class EingabeZeile : ViewModelBasis
{
    public EingabeZeile(EingabeAnfrage anfrage, Action<EingabeZeile>? zeigen = null, Action? uebernehmen = null)
    {
        Anfrage = anfrage;
        // Die Befehle sind von Anfang an da; ohne Rückruf bleibt der jeweilige Knopf aus.
        ZeigenBefehl = new Befehl(() => zeigen?.Invoke(this), () => zeigen is not null);
        UebernehmenBefehl = new Befehl(() => uebernehmen?.Invoke(), () => uebernehmen is not null);
    }

    public EingabeAnfrage Anfrage { get; }
    public Befehl UebernehmenBefehl { get; }
    public Befehl ZeigenBefehl { get; }

    bool _wirdGezeigt;
    /// <summary>Ist das Feld gerade auf dem Beleg aufgemacht? Der Knopf da rechts sagt das.</summary>
    public bool WirdGezeigt
    {
        get => _wirdGezeigt;
        // ZeigenText is derived from WirdGezeigt and must be announced along with it, or the
        // button keeps its old label.
        internal set { if (Setze(ref _wirdGezeigt, value)) Melde(nameof(ZeigenText)); }
    }
    /// <summary>„Im Beleg zeigen", solange noch nicht — „Abbrechen", wenn das Feld schon auf ist.</summary>
    public string ZeigenText => WirdGezeigt ? "Abbrechen" : "Im Beleg zeigen";
    public string Bezeichnung => Anfrage.Optional ? Anfrage.Bezeichnung + " (optional)" : Anfrage.Bezeichnung;
    public string Hinweis => Anfrage.Hinweis;
    /// <summary>
    /// Worauf der Wert sich auswirkt — wird beim Bestätigen am Stammdatensatz geschrieben oder
    /// gilt nur für den einen Beleg. Steht am Feld, nicht nur am Knopf der Auflösung.
    /// </summary>
    public string Ziel => Anfrage.Schluessel switch
    {
        "GlaeubigerId" => "wird bei der Firma gespeichert",
        "Leistungsdatum" or "Faelligkeit" => "gilt nur für diesen Beleg",
        _ => "wird beim Kunden gespeichert",
    };

    string _wert = string.Empty;
    public string Wert
    {
        get => _wert;
        set
        {
            // Bei jeder Änderung neu prüfen.
            if (!Setze(ref _wert, value ?? string.Empty)) return;
            // The check runs only after a real change. A null input is treated as empty text, and
            // a null result from the check counts as "no error".
            Fehler = DruckEingaben.PruefeWert(Anfrage.Schluessel, _wert) ?? string.Empty;
        }
    }

    string _fehler = string.Empty;
    /// <summary>Warum das, was drinsteht, noch nicht gilt — leer, solange alles stimmt.</summary>
    public string Fehler
    {
        get => _fehler;
        // HatFehler depends only on Fehler, so it is announced only when Fehler actually changes.
        private set { if (Setze(ref _fehler, value)) Melde(nameof(HatFehler)); }
    }
    public bool HatFehler => Fehler.Length > 0;
}

/// <summary>Eine Miniatur im Seitenpanel — Seitennummer und Vorschaubild.</summary>
public sealed class MiniaturSeite : ViewModelBasis
{
    public MiniaturSeite(int nummer)
    {
        Nummer = nummer;
    }

    public int Nummer { get; }
    public string Text => $"Seite {Nummer}";

    Avalonia.Media.Imaging.Bitmap? _bild;
    public Avalonia.Media.Imaging.Bitmap? Bild
    {
        get => _bild;
        set => Setze(ref _bild, value);
    }
}

/// <summary>Eine Änderung, die die Auflösung für einen Beleg gemacht hat — zum Einsehen, zum Zurücknehmen.</summary>
public sealed class AenderungsZeile
{
    private readonly string? _schrittText;

    public AenderungsZeile(BelegAenderung aenderung, Action<BelegAenderung> zuruecknehmen)
    {
        Aenderung = aenderung;
        ZurueckBefehl = new Befehl(() => zuruecknehmen(aenderung));
    }

    /// <summary>Eine Handlung, die nicht an ein Geschäftsdokument gehört — etwa ein Layout-Schritt mit Rückgängig.</summary>
    public AenderungsZeile(string text, bool istLayout, Action zuruecknehmen, Func<bool> kannZurueck)
    {
        _schrittText = text;
        IstLayout = istLayout;
        // The step decides for itself when it can be undone; the change constructor leaves the
        // button always active.
        ZurueckBefehl = new Befehl(zuruecknehmen, kannZurueck);
    }

    public BelegAenderung? Aenderung { get; }
    public bool IstLayout { get; }
    /// <summary>
    /// Exactly one constructor sets either the text or the change. Without a step text, Aenderung
    /// is set by the other constructor, so the null-forgiving access holds.
    /// </summary>
    public string Text => _schrittText ?? Aenderung!.Text;
    public Befehl ZurueckBefehl { get; }
}

/// <summary>Einer der Knöpfe aus der Aktionsleiste.</summary>
public sealed class AktionsKnopf
{
    public AktionsKnopf(AktionsAngebot angebot, Action<AktionsAngebot> ausfuehren)
    {
        Angebot = angebot;
        Befehl = new Befehl(() => ausfuehren(angebot));
    }

    public AktionsAngebot Angebot { get; }
    public string Text => Angebot.Text;
    // Die kurze Beschriftung, solange es eine gibt — sonst der volle Text.
    public string KurzText => Angebot.Kurz.Length > 0 ? Angebot.Kurz : Angebot.Text;
    public string Erklaerung => Angebot.Warnung;
    public Befehl Befehl { get; }
}

/// <summary>Eine Tabelle, wie sie gelesen wurde, mit dem Satz, der sagt, woran sie erkannt wird.</summary>
public sealed class LesartZeile : ViewModelBasis
{
    bool _gezeigt;

    internal LesartZeile(TabellenLesart lesart, Action<LesartZeile> ansehen)
    {
        Lesart = lesart;
        AnsehenBefehl = new Befehl(() => ansehen(this));
    }

    public TabellenLesart Lesart { get; }
    public string Name => Lesart.Name;
    public string Satz => Lesart.Bewertung.Satz;
    public Befehl AnsehenBefehl { get; }

    /// <summary>Wird sie gerade auf dem Seiten-Vorschaubild gezeigt?</summary>
    public bool Gezeigt
    {
        get => _gezeigt;
        // AnsehenText follows Gezeigt; without this notification the button would not switch to
        // "wird gezeigt".
        internal set { if (Setze(ref _gezeigt, value)) Melde(nameof(AnsehenText)); }
    }
    /// <summary>Der kleine Knopf hinter dem Absatz: ansehen — oder was gerade passiert.</summary>
    public string AnsehenText => Gezeigt ? "wird gezeigt" : "ansehen";
}

/// <summary>Die sieben Beschriftungs-Farben der Kopfleiste — eine pro Spalte ihres Blocks. <see cref="Keine"/> zeichnet nichts.</summary>
public sealed record KopfStriche(IBrush Pos, IBrush Bezeichnung, IBrush Menge, IBrush Einheit, IBrush Einzelpreis, IBrush Gesamt, IBrush Ust)
{
    private static readonly IBrush Ohne = Brushes.Transparent;
    public static readonly KopfStriche Keine = new(Ohne, Ohne, Ohne, Ohne, Ohne, Ohne, Ohne);
    /// <summary>
    /// Visibility is tested by reference, not by record equality. Another instance with seven
    /// transparent brushes would still count as visible.
    /// </summary>
    public bool Sichtbar => !ReferenceEquals(this, Keine);
}

/// <summary>Eine Spalte der Kopfzeile — Grenzen, Name der Spalte, die Farbe, und ob sie gelesen worden ist.</summary>
public sealed record KopfleistenSpalte(double Von, double Bis, string Text, string Farbe, bool Gelesen, string Tipp, double KlickX, double KlickY, string Kurz = "")
{
    /// <summary>Wie die Kopfleiste die Spalte abgekürzt nennt.</summary>
    public static string KurzName(string typ) => SpaltenTyp.Basis(typ) switch
    {
        "Pos" => "Pos.",
        "Artikelnummer" => "Art.",
        "Bezeichnung" => "Bez.",
        "Langtext" => "Lang.",
        "Menge" => "Mg.",
        "Einheit" => "Eh.",
        "Einzelpreis" => "EP",
        "RabattProzent" => "Rab.%",
        "RabattBetrag" => "Rab.",
        "UstSatz" => "USt",
        "Steuerkennzeichen" => "Kz.",
        "Gesamt" or "BetragUst" => "Betr.",
        _ => "–",
    };
    /// <summary>
    /// Farbe must be a colour text that Brush.Parse can read, otherwise reading this throws; a new
    /// brush is created on every access.
    /// </summary>
    public IBrush Pinsel => Brush.Parse(Farbe);
    /// <summary>
    /// Columns not yet read are shown dimmed at 0.6.
    /// </summary>
    public double Deckkraft => Gelesen ? 1 : 0.6;
}
