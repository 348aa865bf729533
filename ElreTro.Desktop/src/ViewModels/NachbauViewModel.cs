using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using ElreTro.Betrieb;
using ElreTro.Pdf.Nachbau;

namespace ElreTro.Desktop.ViewModels;

/// <summary>Ein Rechteck auf einer Seite, Y von oben gezählt.</summary>
public sealed record SeitenRechteck(double X, double Y, double Breite, double Hoehe);

/// <summary>Eine Seite der Vorschau: das Original, der sichtbar gemachte Nachbau und wo er anders ist.</summary>
public sealed class NachbauSeite : ViewModelBasis
{
    private Bitmap? _original;
    private Bitmap? _nachbau;

    public NachbauSeite(int nummer, double breite, double hoehe, IReadOnlyList<SeitenRechteck> ersetzt)
    {
        Nummer = nummer;
        Breite = breite;
        Hoehe = hoehe;
        Ersetzt = ersetzt;
    }

    public int Nummer { get; }
    public double Breite { get; }
    public double Hoehe { get; }

    /// <summary>Die im Nachbau ersetzten Stellen der Seite.</summary>
    public IReadOnlyList<SeitenRechteck> Ersetzt { get; }

    public Bitmap? Original { get => _original; set => Setze(ref _original, value); }
    public Bitmap? Nachbau { get => _nachbau; set => Setze(ref _nachbau, value); }
}

/// <summary>Das Senden des Nachbaus an BRARITO – mit Original und Nachbau Seite an Seite.</summary>
public sealed class NachbauViewModel : ViewModelBasis
{
    private readonly INachbauQuelle _quelle;
    // Derselbe Startwert für jeden Neubau dieser Sitzung.
    private readonly int _startwert = RandomNumberGenerator.GetInt32(int.MaxValue);
    private readonly List<NachbauStelle> _geschwaerzt = new();
    private readonly bool _sofort;
    private NachbauVorschau? _vorschau;
    private bool _laeuft;
    private bool _bestaetigt;
    private bool _gesendet;
    private bool _markieren = true;
    private string _beschreibung = "";
    private string _kontakt = "";
    private string _status = "";

    public ObservableCollection<NachbauSeite> Seiten { get; } = new();

    public NachbauViewModel(INachbauQuelle quelle, WartenderBeleg beleg, bool sofort = false)
    {
        _quelle = quelle ?? throw new ArgumentNullException(nameof(quelle));
        Beleg = beleg ?? throw new ArgumentNullException(nameof(beleg));
        _sofort = sofort;
        SendenBefehl = new AsyncBefehl(SendeAsync, () => KannSenden, ex => Status = FehlerText.Meldung("Das Senden", ex));
        SpeichernBefehl = new Befehl(() => SpeichernGewuenscht?.Invoke(), () => Vorschau?.Sauber == true && !Laeuft);
        RueckgaengigBefehl = new AsyncBefehl(NimmZurueckAsync, () => _geschwaerzt.Count > 0 && !Laeuft, null);
    }

    public WartenderBeleg Beleg { get; }

    /// <summary>Der saubere Nachbau soll gespeichert werden.</summary>
    public event Action? SpeichernGewuenscht;

    public AsyncBefehl SendenBefehl { get; }
    public Befehl SpeichernBefehl { get; }
    public AsyncBefehl RueckgaengigBefehl { get; }

    /// <summary>Die Vorschau des Nachbaus – leer, solange er nicht gebaut ist.</summary>
    public NachbauVorschau? Vorschau
    {
        get => _vorschau;
        private set
        {
            // The dependent texts are only raised when the preview really changed, because they
            // are all derived from it.
            if (!Setze(ref _vorschau, value)) return;
            Melde(nameof(BetraegeHinweis));
            Melde(nameof(ProbeHinweis));
            Melde(nameof(Bericht));
            Melde(nameof(ResteHinweis));
            Melde(nameof(HatReste));
            Melde(nameof(Bereit));
            MeldeBefehle();
        }
    }

    /// <summary>Läuft gerade ein Schritt (Bau oder Senden)?</summary>
    public bool Laeuft
    {
        get => _laeuft;
        private set { if (Setze(ref _laeuft, value)) MeldeBefehle(); }
    }

    /// <summary>Die Vorschau ist gebaut.</summary>
    public bool Bereit => _vorschau is not null;

    /// <summary>Das Markieren der ersetzten Stellen – aus oder an.</summary>
    public bool ErsetztesMarkieren
    {
        get => _markieren;
        set => Setze(ref _markieren, value);
    }

    public string Beschreibung
    {
        get => _beschreibung;
        set { if (Setze(ref _beschreibung, value ?? "")) Melde(nameof(Bericht)); }
    }

    public string Kontakt
    {
        get => _kontakt;
        // Changing the contact affects the report, the error text and whether sending is allowed,
        // so all three are raised.
        set { if (Setze(ref _kontakt, value ?? "")) { Melde(nameof(Bericht)); Melde(nameof(KontaktFehler)); MeldeBefehle(); } }
    }

    /// <summary>Leer ist erlaubt, aber was eingetragen ist, muss eine Adresse sein.</summary>
    public string KontaktFehler
        => PruefAnsichtDienst.NachbauKontaktGueltig(Kontakt) ? "" : "Das sieht nicht wie eine E-Mail-Adresse aus (name@firma.de). Leer lassen geht auch.";

    /// <summary>Der bewusste Klick: ohne ihn geht der Nachbau nicht raus.</summary>
    public bool Bestaetigt
    {
        get => _bestaetigt;
        set { if (Setze(ref _bestaetigt, value)) MeldeBefehle(); }
    }

    /// <summary>Die Rückmeldung unten.</summary>
    public string Status
    {
        get => _status;
        private set => Setze(ref _status, value);
    }

    /// <summary>Gesendet wird nur ein sauberer, bestätigter Nachbau mit gültigem Kontakt, und nur einmal.</summary>
    public bool KannSenden
        => Vorschau?.Sauber == true && Bestaetigt && !Laeuft && !_gesendet && PruefAnsichtDienst.NachbauKontaktGueltig(Kontakt);

    /// <summary>Die Beträge im Nachbau – ehrlich gesagt, denn genau das sieht BRARITO.</summary>
    public string BetraegeHinweis => Vorschau is null ? ""
        : Vorschau.BetraegeVerfremdet
            ? "Die Beträge sind mit einem geheimen Faktor umgerechnet: ähnliche Größe, aber nicht Ihre – und sie gehen trotzdem aufs Cent auf."
            : "Die Beträge stehen wie gedruckt: Umgerechnet hätte das Programm diese Rechnung anders gelesen. Sollen sie nicht mitgehen, schwärzen Sie sie mit einem Klick.";

    /// <summary>Die Probe: wie das Programm den Nachbau liest.</summary>
    public string ProbeHinweis => Vorschau is null ? ""
        : Vorschau.Unterschiede.Count == 0
            ? "Probe: Das Programm liest den Nachbau genauso wie Ihren Beleg."
            : "Probe: Das Programm liest den Nachbau etwas anders als Ihren Beleg ("
              + string.Join(", ", Vorschau.Unterschiede) + "). Senden Sie ihn trotzdem – auch das hilft.";

    /// <summary>Steht im Nachbau noch der Text der Rechnung? Dann lässt er sich nicht senden.</summary>
    public bool HatReste => Vorschau is { Sauber: false };

    public string ResteHinweis => !HatReste ? ""
        : "Im Nachbau steht noch Text Ihres Belegs. Bitte klicken Sie auf die Stelle, damit sie geschwärzt wird – erst dann lässt er sich senden.";

    /// <summary>Was an BRARITO geht – samt Begleittext.</summary>
    public string Bericht => Vorschau is null ? ""
        : "Gesendet wird nur der Nachbau (rechts), nie Ihr Beleg.\n\n"
          + PruefAnsichtDienst.NachbauBegleittext(Vorschau, Beschreibung, Kontakt);

    /// <summary>Baut den Nachbau und liest die Vorschau – im Hintergrund.</summary>
    public async Task LadeAsync()
    {
        Laeuft = true;
        Status = "Der Nachbau wird gebaut und zur Probe gelesen …";
        try
        {
            // Copies the list first: the build may run on a worker thread while a click or an undo
            // changes _geschwaerzt, so it gets a snapshot of the redactions as they stand now.
            var stellen = _geschwaerzt.ToList();
            var vorschau = _sofort
                ? _quelle.BaueNachbau(Beleg, stellen, _startwert)
                : await Task.Run(() => _quelle.BaueNachbau(Beleg, stellen, _startwert));
            // The old file is deleted only after the new build has returned. If building throws,
            // the previous preview and its PDF stay in place and still match each other.
            LoescheDatei(Vorschau?.PdfPfad); // die vorige Probe – der Nachbau gehört der Sitzung
            Vorschau = vorschau;
            Status = vorschau is null ? "Für diesen Beleg lässt sich kein Nachbau bauen." : "";
            if (vorschau is not null) await LadeSeitenAsync(vorschau);
        }
        finally
        {
            Laeuft = false;
        }
    }

    private async Task LadeSeitenAsync(NachbauVorschau vorschau)
    {
        // Keeps the rendered originals by page number. The invoice itself does not change between
        // rebuilds, so only the copy has to be rendered again.
        var alte = Seiten.ToDictionary(s => s.Nummer);
        Seiten.Clear();
        for (var i = 0; i < vorschau.SeitenGroessen.Count; i++)
        {
            var (breite, hoehe) = vorschau.SeitenGroessen[i];
            var nummer = i + 1;
            // Die PDF zählt Y von unten, das Fenster von oben.
            var ersetzt = vorschau.Woerter
                .Where(w => w.Seite == nummer && w.Ersetzt)
                .Select(w => new SeitenRechteck(w.X, hoehe - w.Y - w.Hoehe, w.Breite, w.Hoehe))
                .ToList();
            var seite = new NachbauSeite(nummer, breite, hoehe, ersetzt)
            {
                // Das Original bleibt von der vorigen Vorschau – der Nachbau kommt, sobald er gelesen ist.
                Original = alte.TryGetValue(nummer, out var alt) ? alt.Original : null,
            };
            // The page is added before its images load, so it shows at once and gets filled in
            // afterwards. Because of the awaits, pages appear one after another.
            Seiten.Add(seite);
            // Renders the original only when the previous preview had no image for this page
            // number.
            seite.Original ??= await Bild(Beleg.PdfPfad, nummer);
            seite.Nachbau = await Bild(vorschau.PdfPfad, nummer);
        }
    }

    private async Task<Bitmap?> Bild(string pdf, int seite)
    {
        var datei = _sofort ? _quelle.PdfSeitenbild(pdf, seite, 110) : await Task.Run(() => _quelle.PdfSeitenbild(pdf, seite, 110));
        // A missing page image gives null, and the page shows without a picture.
        return datei is null ? null : new Bitmap(datei);
    }

    /// <summary>
    /// Eine Stelle im Nachbau anklicken: das kleinste noch nicht ersetzte Wort unter dem Klick wird geschwärzt
    /// und der Nachbau neu gebaut. Gibt an, ob etwas geschwärzt wurde.
    /// </summary>
    public async Task<bool> SchwaerzeAsync(int seite, double x, double y)
    {
        // No redaction is possible while a build or a send is running, or after the copy has been
        // sent. Otherwise the copy on screen would no longer match what went out.
        if (Vorschau is null || Laeuft || _gesendet || seite < 1 || seite > Vorschau.SeitenGroessen.Count) return false;
        // The click comes in window coordinates, with Y counted from the top, while the words are
        // stored with Y from the bottom. Example: on a page 842 high, a click at y=100 gives
        // yUnten=742.
        var yUnten = Vorschau.SeitenGroessen[seite - 1].Hoehe - y;
        var wort = Vorschau.Woerter
            .Where(w => w.Seite == seite && !w.Ersetzt && x >= w.X - 1 && x <= w.X + w.Breite + 1
                        && yUnten >= w.Y - 1 && yUnten <= w.Y + w.Hoehe + 1)
            .OrderBy(w => w.Breite * w.Hoehe)
            .FirstOrDefault();
        if (wort is null) return false;
        // Das Wort mit einem halben Punkt Rand.
        _geschwaerzt.Add(new NachbauStelle(seite, wort.X - 0.5, wort.Y - 0.5, wort.Breite + 1, wort.Hoehe + 1));
        await LadeAsync();
        return true;
    }

    private async Task NimmZurueckAsync()
    {
        if (_geschwaerzt.Count == 0) return;
        // Only the most recent redaction is removed. Undo works in reverse order of the clicks.
        _geschwaerzt.RemoveAt(_geschwaerzt.Count - 1);
        await LadeAsync();
    }

    /// <summary>Nur der Nachbau geht an BRARITO – nie die Rechnung.</summary>
    private async Task SendeAsync()
    {
        // Checks again because the command can be triggered while the state is changing. The
        // preview is captured here so that the whole send works on the same copy.
        if (!KannSenden || Vorschau is not { } vorschau) return;
        Laeuft = true;
        Status = "Wird gesendet …";
        try
        {
            // Description and contact are read on the UI thread. The background send then uses
            // these values even if the user keeps typing.
            var beschreibung = Beschreibung;
            var kontakt = Kontakt;
            var sendung = _sofort
                ? _quelle.SendeNachbau(vorschau, beschreibung, kontakt)
                : await Task.Run(() => _quelle.SendeNachbau(vorschau, beschreibung, kontakt));
            // Set only from the result. A failed send leaves _gesendet false, so the user can try
            // again.
            _gesendet = sendung.Gesendet;
            Status = sendung.Text;
        }
        finally
        {
            Laeuft = false;
        }
    }

    /// <summary>Speichert den sauberen Nachbau – die PDF unter dem Namen des Ziels, dazu die Begleitnotiz.</summary>
    public void Speichere(string pdfZiel)
    {
        // Only a copy with no remaining invoice text is ever saved, the same rule that gates
        // sending.
        if (Vorschau is not { Sauber: true } vorschau) return;
        var notiz = PruefAnsichtDienst.SpeichereNachbau(vorschau, Beschreibung, Kontakt, pdfZiel);
        Status = $"Gespeichert: {pdfZiel} und {Path.GetFileName(notiz)}.";
    }

    public void Aufraeumen() => LoescheDatei(Vorschau?.PdfPfad);

    private static void LoescheDatei(string? pfad)
    {
        if (pfad is null) return;
        // A temporary file that is locked or already gone is not an error here. Deleting it is
        // best-effort cleanup.
        try { File.Delete(pfad); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Every change that affects Laeuft, Vorschau, Bestaetigt or Kontakt must come through here, so
    /// that the enabled state of all three commands follows it.
    /// </summary>
    private void MeldeBefehle()
    {
        Melde(nameof(KannSenden));
        SendenBefehl.MeldeAenderung();
        SpeichernBefehl.MeldeAenderung();
        RueckgaengigBefehl.MeldeAenderung();
    }
}

/// <summary>Ein vorgeschlagener Abgleich im Lernfenster – mit der Wahl, die der Kunde hat.</summary>
public sealed class AblageZeile : ViewModelBasis
{
    private readonly LernAblage _ablage;
    private readonly Action _geaendert;

    internal AblageZeile(LernAblage ablage, AblageEintrag eintrag, Action geaendert)
    {
        _ablage = ablage;
        Eintrag = eintrag;
        _geaendert = geaendert;
    }

    public AblageEintrag Eintrag { get; }

    /// <summary>Der abgelegte Text.</summary>
    public string Text => Eintrag.Text;

    public bool Gewaehlt
    {
        get => _ablage.Gewaehlt(Eintrag);
        set
        {
            // Skips writes that change nothing, so the store and the _geaendert callback only
            // react to real changes.
            if (value == Gewaehlt) return;
            _ablage.Waehle(Eintrag, value);
            Melde(nameof(Gewaehlt));
            _geaendert();
        }
    }

    /// <summary>
    /// A missing comparison result (still running) counts as selectable. Only an explicit
    /// Moeglich=false blocks the choice.
    /// </summary>
    public bool KannWaehlen => _ablage.Abgleich(Eintrag) is not { Moeglich: false };

    public string AbgleichText => _ablage.Abgleich(Eintrag)?.Text ?? "Vergleich mit früheren Belegen läuft …";

    public bool HatAnders => _ablage.Abgleich(Eintrag)?.Anders?.Count > 0;

    /// <summary>Was sich unter der Wahl ändern würde – bewusst mit dem Feldnamen, der Kunde weiß ihn.</summary>
    public IReadOnlyList<string> AndersZeilen => Zeilen(_ablage.Abgleich(Eintrag));

    /// <summary>Je abweichender Datei eine Zeile, darunter ihre geänderten Felder.</summary>
    internal static IReadOnlyList<string> Zeilen(AblageAbgleich? abgleich)
        => abgleich is null ? Array.Empty<string>() : abgleich.Anders
            .SelectMany(b => new[] { b.Datei }.Concat(b.Felder.Select(f =>
                $"   {f.Feld}: bisher „{f.Soll}“, danach „{(f.Ist.Length == 0 ? "leer" : f.Ist)}“")))
            .ToList();

    /// <summary>Ist der Eintrag ein Wort?</summary>
    public bool IstWort => Eintrag.Art == AblageArt.Wort;

    public bool KannFirmenweit => Eintrag.FirmenweitMoeglich;

    public bool Firmenweit
    {
        get => _ablage.Firmenweit(Eintrag);
        set
        {
            if (value == Firmenweit) return;
            _ablage.SetzeFirmenweit(Eintrag, value);
            Melde(nameof(Firmenweit));
        }
    }

    internal void MeldeAbgleich()
    {
        Melde(nameof(AbgleichText));
        Melde(nameof(HatAnders));
        Melde(nameof(AndersZeilen));
        Melde(nameof(KannWaehlen));
        // Gewaehlt is raised too, because a new comparison result can change what the store
        // reports as chosen.
        Melde(nameof(Gewaehlt));
    }
}
