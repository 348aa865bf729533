using System.Collections.ObjectModel;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.Dienste;

namespace ElreTro.Desktop.ViewModels;

/// <summary>
/// Der Start-Reiter (E009): was es gibt, wo man weitermacht, und der Hintergrunddienst — mit
/// Erklärung für unkundige Nutzer. Die Oberfläche prüft um den aktuellen
/// <see cref="GewaehlteFirma"/> herum. Thread-Rand wie üblich: Werte im Hintergrund vorbereiten,
/// auf dem UI-Thread melden.
/// </summary>
public sealed class StartViewModel : ViewModelBasis
{
    public StartViewModel(VerwaltungsFassade verwaltung, IDienstSteuerung? dienst = null)
    {
        _verwaltung = verwaltung;
        // Überschreibbar wie die Dienststeuerung — Voreinstellung: direkt lesen.
        DienstStatusLesen =
            () => Core.DienstStatus.Lese(verwaltung.Umgebung);
        _dienst = dienst ?? new OhneDienst();
        AktualisierenBefehl = new Befehl(Aktualisiere); //manuell auffrischen
        EinrichtenBefehl = new Befehl(() => EinrichtenAngefordert?.Invoke()); //Assistent starten
        //Hintergrunddienst steuern — Start, wenn er aus ist, Neustart, wenn er läuft.
        StartenBefehl = new Befehl(() => Steuere(_dienst.Starte,"Hintergrunddienst wird gestartet …", "gestartet"),() => KannStarten && !SteuerungLaeuft);
        NeustartenBefehl = new Befehl(() => Steuere(_dienst.StarteNeu,"Hintergrunddienst wird neu gestartet …", "neu gestartet"),() => Laeuft && !SteuerungLaeuft);
        //Öffnet den ersten wartenden Beleg im Prüffenster (MA-2.8c).
        JetztPruefenBefehl = new Befehl(() =>
        {
            // Guarded because the list can be emptied by a refresh between enablement and click.
            if (Wartend.Count > 0)
            {
                PruefenAngefordert?.Invoke(Wartend[0].Beleg);
            }
        }, () => HatWartende);
        //Einrichtungs-Assistent (MA-2.8d): Weiter führt ab der ersten offenen Aufgabe Schritt für
        //Schritt durch die Einrichtung.
        EinrichtungFortsetzenBefehl = new Befehl(() =>
        {
            //Bei mehreren Firmen wird der Assistent für die nächste offene Firma gestartet.
            if (EinrichtungFirma != null)
            {
                EinrichtungFirmaWaehlen?.Invoke(EinrichtungFirma);
            }
            // Set first, then MeldeAssistent is called explicitly because the setter only notifies
            // on an actual change.
            AssistentGeschlossen = false;
            MeldeAssistent();
            Assistent?.Starte();
        }, null);
        //Erste Lesung des Dienstzustands; die weiteren kommen aus dem Hintergrund (AktualisiereImHintergrund).
        DienstZustand = _dienst.Zustand();
    }

    public BelegeViewModel? Belege { get; set; }
    public Befehl AktualisierenBefehl { get; }
    public Befehl EinrichtenBefehl { get; }
    /// <summary>Die Schaltfläche „Einrichten/Ändern …“ — die Oberfläche öffnet den Assistenten.</summary>
    public event Action? EinrichtenAngefordert;

    /// <summary>Den Hintergrunddienst starten bzw. neu starten.</summary>
    public Befehl StartenBefehl { get; }
    public Befehl NeustartenBefehl { get; }
    /// <summary>„▶ jetzt prüfen“: öffnet den ersten wartenden Beleg im Prüffenster (MA-2.8c).</summary>
    public Befehl JetztPruefenBefehl { get; }
    /// <summary>Der Einrichtungs-Assistent ab der ersten offenen Aufgabe (MA-2.8d).</summary>
    public EinrichtungsAssistentViewModel? Assistent { get; set; }
    /// <summary>Der Assistent wird nicht mehr gezeigt — eingeklappt. Öffnet sich erst wieder mit
    /// dem Weiter-Knopf oder <see cref="OeffneAssistent"/>.</summary>
    public bool AssistentGeschlossen {
        get;
        // Changing the collapsed flag re-evaluates visibility, the continue button and the status
        // sentence together.
        private set { if (Setze(ref field, value)) MeldeAssistent(); }
    }
    /// <summary>Weiter auf der Willkommensseite: den Assistenten von vorn.</summary>
    public Befehl EinrichtungFortsetzenBefehl { get; }

    /// <summary>Den Assistenten einklappen.</summary>
    public void SchliesseAssistent()
    {
        AssistentGeschlossen = true;
    }

    /// <summary>Programmierung (d.5): den Assistenten wieder öffnen (wie nach „Einrichten/Ändern“).</summary>
    public void OeffneAssistent()
    {
        AssistentGeschlossen = false;
        MeldeAssistent();
    }

    /// <summary>
    /// Der Assistent steht an Stelle des Start-Bereichs: immer, solange „Neue Firma“ läuft
    /// (<see cref="NeueFirmaLaeuft"/>); sonst bei der Ersteinrichtung oder offener Einrichtung,
    /// solange er nicht eingeklappt ist und zur gewählten Firma passt.
    /// </summary>
    public bool AssistentSichtbar
        => NeueFirmaLaeuft
           || ((IstNeu || EinrichtungSichtbar) && !AssistentGeschlossen && AssistentFirmaPasst);

    /// <summary>„Neue Firma" läuft (STA-B.11a): der Assistent ist immer zu sehen und wird
    /// dabei wieder ausgeklappt.</summary>
    public bool NeueFirmaLaeuft {
        get;
        set
        {
            if (!Setze(ref field, value)) return;
            // Starting "Neue Firma" always expands the assistant; ending it leaves the collapsed
            // flag as it is.
            if (value) AssistentGeschlossen = false;
            MeldeAssistent();
        }
    }

    /// <summary>Der Einrichten-Assistent, bei mehreren Firmen auf die ausgewählte bezogen (S019).</summary>
    private bool AssistentFirmaPasst => IstNeu || EinrichtungFirma == null
        || string.Equals(EinrichtungFirma, GewaehlteFirma(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Programmierung (d.5): der Weiter-Knopf, solange eingerichtet werden muss, der
    /// Assistent aber nicht zu sehen ist.</summary>
    public bool EinrichtungFortsetzenSichtbar
        => (IstNeu || EinrichtungSichtbar) && !AssistentSichtbar;

    /// <summary>
    /// Die Firma der ersten offenen Einrichtungs-Aufgabe (STA-A.6, S019): Einrichten/Ändern und
    /// der Assistent beziehen sich auf diese Firma.
    /// </summary>
    public string? EinrichtungFirma { get; private set; }

    /// <summary>Die von der Oberfläche gewählte Firma — Voreinstellung: keine.</summary>
    public Func<string?> GewaehlteFirma { get; set; } = () => null;

    /// <summary>
    /// Vor dem Beenden fragen (Aktion, Fortsetzung): liefert true, wenn sofort weitergemacht
    /// werden darf — Voreinstellung: immer.
    /// </summary>
    public Func<string, Action, bool> VorBeenden { get; set; } = (_, _) => true;

    /// <summary>Die Oberfläche hat die Firma gewechselt: Assistent und Hinweisgruppen neu bewerten.</summary>
    public void FirmaGewechselt()
    {
        MeldeAssistent();
        BaueHinweisGruppen();
    }

    /// <summary>
    /// Weiter im Assistenten (STA-A.6): meldet die Firma der ersten offenen Einrichtungs-Aufgabe,
    /// damit die Oberfläche sie wählt.
    /// </summary>
    public event Action<string>? EinrichtungFirmaWaehlen;

    private void MeldeAssistent()
    {
        Melde(nameof(AssistentSichtbar));
        Melde(nameof(EinrichtungFortsetzenSichtbar));
        Melde(nameof(ZustandsSatz));
    }

    /// <summary>
    /// Der Zustands-Satz — die eine Antwort auf „Stimmt hier was?" (MA-2.6f): zuerst die
    /// Einrichtung, dann Dienst, was wartet und Hinweise; erst wenn alles läuft, das Alles-gut-Lob.
    /// </summary>
    public string ZustandsSatz
    {
        get
        {
            if (IstNeu)
                return "Noch nicht eingerichtet – der Assistent führt Schritt für Schritt durch die Einrichtung.";
            //Dienst läuft, wartet aber auf den Datenordner — vor „läuft".
            if (DienstProblem.Length > 0 && Laeuft)
                return "Der Hintergrunddienst wartet auf den Datenordner – eingehende Drucke werden gesammelt.";
            if (DienstZustand is DienstZustand.NichtInstalliert or DienstZustand.Gestoppt)
                return "Der Hintergrunddienst läuft nicht – eingehende Drucke werden noch nicht verarbeitet.";

            // Pattern order matters: 0 and 1 are matched before the general case, giving singular
            // and plural German wording.
            var wartet = AnzahlWartend switch { 0 => "kein Beleg ist zu prüfen", 1 => "1 Beleg ist zu prüfen",
                var n => $"{n} Belege sind zu prüfen" };

            if (HatHinweise)
                return "Es gibt etwas zu erledigen – " + wartet + ".";
            // Reached for transitional or unknown states; DienstText then describes it, e.g.
            // "Hintergrunddienst startet …".
            if (DienstZustand != DienstZustand.Laeuft)
                return DienstText + " – " + wartet + ".";
            return "Alles läuft – " + wartet + ".";
        }
    }

    private void MeldeSatz() => Melde(nameof(ZustandsSatz));

    /// <summary>
    /// Ein Hinweis aus einer Aktion (z.B. ein fehlgeschlagener Neustart) — eine neue Aktion
    /// setzt ihn neu.
    /// </summary>
    public string Hinweis { get => _hinweis; set { if (Setze(ref _hinweis, value ?? string.Empty)) Melde(nameof(HatHinweis)); } }
    private string _hinweis = string.Empty;
    public bool HatHinweis => Hinweis.Length > 0;
    /// <summary>Schließt den Hinweis-Streifen.</summary>
    public Befehl HinweisSchliessenBefehl => new(() => Hinweis = string.Empty);

    /// <summary>
    /// „Normal neu starten“: das Programm ohne Administratorrechte neu starten
    /// (<see cref="NormalNeustart.Starte"/>); Tests ersetzen es. Liefert es eine Meldung, bleibt
    /// das Programm offen und zeigt sie; sonst schließt sich das laufende Programm.
    /// </summary>
    public Func<string?> NormalNeustarten { get; set; } = NormalNeustart.Starte;

    /// <summary>Ob „Normal neu starten“ angeboten wird.</summary>
    public bool NormalNeustartMoeglich { get => _normalNeustartMoeglich;
        // Notifies the command only, not a property change; the command is created lazily and may
        // still be null.
        set { _normalNeustartMoeglich = value;  _normalNeustartBefehl?.MeldeAenderung(); } }
    private bool _normalNeustartMoeglich = NormalNeustart.Moeglich;

    /// <summary>Löst das Schließen des Hauptfensters aus — das Programm beendet sich.</summary>
    public event Action? BeendenAngefordert;
    private Befehl? _normalNeustartBefehl;
    public Befehl NormalNeustartBefehl => _normalNeustartBefehl ??= new Befehl(() =>
    {
        // VorBeenden returning false defers the action; it may then call the passed continuation
        // itself.
        if (VorBeenden("das Programm neu starten", NormalNeustartAusfuehren))
        {
            NormalNeustartAusfuehren();
        }
    }, () => NormalNeustartMoeglich);

    /// <summary>
    /// Die Erklärung, wenn die Oberfläche „Als Administrator“ läuft.
    /// </summary>
    public const string AdminText =
        "Die Oberfläche läuft „Als Administrator“. Das ist nicht nötig und hat Nachteile:" +
        "\n• Das Mail-Fenster öffnet sich nicht: Windows trennt Programme mit Administratorrechten " +
        "von normal laufenden wie Outlook, Belege mit „Mail vorbereiten“ lassen sich so nicht " +
        "abschließen." +
        "\n• Verbundene Netzlaufwerke (z. B. Z:) sind nicht sichtbar – bei der Ordnerwahl für " +
        "Ausgabe oder Archiv fehlen sie; besser den Netzwerkpfad (\\\\Server\\Freigabe) verwenden." +
        "\nAdministratorrechte braucht nur das Anlegen von Windows-Druckern und das Starten des " +
        "Hintergrunddienstes; dafür fragt das Programm jeweils selbst nach. Einstellungen und " +
        "Belege bleiben beim Neustart unverändert.";

    /// <summary>Der Hinweis oben: nur, solange „Als Administrator“ läuft — mit dem Schließknopf
    /// nur bis zum nächsten Programmstart weg.</summary>
    public bool LaeuftAlsAdministrator { get => _alsAdministrator;
        set { if (Setze(ref _alsAdministrator, value)) Melde(nameof(AdminHinweisSichtbar)); } }
    public bool AdminHinweisSichtbar => LaeuftAlsAdministrator && !_adminHinweisAus;
    public Befehl AdminHinweisSchliessenBefehl => new(() =>
    {
        _adminHinweisAus = true;
        Melde(nameof(AdminHinweisSichtbar));
    });

    private bool _alsAdministrator;
    private bool _adminHinweisAus;

    /// <summary>
    /// Beschreibt den Hintergrunddienst für Anwender ohne Fachkenntnis.
    /// </summary>
    public const string DienstErklaerung =
        "Der Hintergrunddienst nimmt die Drucke aus der Warenwirtschaft entgegen und liest sie, " +
        "damit sie zum Prüfen bereitliegen – auch wenn dieses Fenster geschlossen ist. " +
        "Läuft er nicht, werden Drucke gesammelt, aber nicht verarbeitet.";

    public DienstZustand DienstZustand {
        get => _dienstZustand;
        private set
        {
            if (!Setze(ref _dienstZustand, value)) return;
            Melde(nameof(DienstText));
            Melde(nameof(Laeuft));
            MeldeSatz();
            Melde(nameof(ArbeitetNormal));
            Melde(nameof(KannStarten));
            StartenBefehl.MeldeAenderung();
            NeustartenBefehl.MeldeAenderung();
        }
    }
    private DienstZustand _dienstZustand = DienstZustand.Unbekannt;

    /// <summary>Der Hintergrunddienst ist an.</summary>
    public bool Laeuft => DienstZustand == DienstZustand.Laeuft;

    /// <summary>Dienst läuft und meldet kein Problem.</summary>
    public bool ArbeitetNormal => Laeuft && DienstProblem.Length == 0;
    /// <summary>Woher der Status gelesen wird (MA-2.4c) — überschreibbar wie <see cref="WindowsDruckerVorhanden"/>.</summary>
    public Func<DienstStatus?> DienstStatusLesen { get; set; }

    /// <summary>Das aktuelle Problem des Dienstes, leer ohne Problem.</summary>
    public string DienstProblem
    {
        get => _dienstProblem;
        private set
        {
            if (!Setze(ref _dienstProblem, value)) return;
            Melde(nameof(DienstText));
            MeldeSatz();
            Melde(nameof(ArbeitetNormal));
        }
    }
    private string _dienstProblem = string.Empty;

    /// <summary>
    /// Das Problem des Dienstes aus Zustand und zuletzt geschriebenem Status: läuft er, dessen
    /// Meldung; ist er angehalten oder unbekannt und hat sich beendet, der Grund mit Zeitpunkt.
    /// </summary>
    internal static string ProblemAus(DienstZustand zustand, DienstStatus? status)
        => status?.Lage switch
        {
            DienstLage.Laeuft when zustand == DienstZustand.Laeuft => status.Meldung,
            DienstLage.Beendet when zustand is DienstZustand.Gestoppt or DienstZustand.Unbekannt
                => $"Beim letzten Start ({status.Zeit:dd.MM. HH:mm}) hat sich der Hintergrunddienst beendet: {status.Meldung}",
            _ => string.Empty,
        };

    /// <summary>Starten geht nur bei angehaltenem Dienst.</summary>
    public bool KannStarten => DienstZustand == DienstZustand.Gestoppt;
    /// <summary>
    /// While a control runs, the progress text replaces the state-based text.
    /// </summary>
    public string DienstText => SteuerungLaeuft ? _steuerungText : DienstZustand switch
    {
        DienstZustand.Laeuft => DienstProblem.Length > 0
            ? "Hintergrunddienst wartet auf den Datenordner"
            : "Hintergrunddienst läuft",
        DienstZustand.Gestoppt => "Hintergrunddienst angehalten",
        DienstZustand.Startet => "Hintergrunddienst startet …",
        DienstZustand.Stoppt => "Hintergrunddienst hält an …",
        DienstZustand.NichtInstalliert => "Hintergrunddienst nicht installiert",
        _ => "Zustand des Hintergrunddiensts unbekannt"
    };

    private string _dienstMeldung = string.Empty;

    /// <summary>
    /// Die Auskunft der letzten Steuerung, wörtlich; leer bei Erfolg (dann steht
    /// <see cref="DienstErfolg"/>).
    /// </summary>
    public string DienstMeldung { get => _dienstMeldung; private set => Setze(ref _dienstMeldung, value); }

    private string _dienstErfolg = string.Empty;

    /// <summary>
    /// Die Erfolgsmeldung der letzten Steuerung mit Uhrzeit; <see cref="DienstMeldung"/> bleibt
    /// die wörtliche Auskunft.
    /// </summary>
    public string DienstErfolg { get => _dienstErfolg; private set => Setze(ref _dienstErfolg, value); }
    private string _steuerungText = string.Empty;

    /// <summary>
    /// Eine Steuerung des Dienstes läuft im Hintergrund — die Tasten sind dabei gesperrt, der
    /// Zustand springt beim Abschluss um.
    /// </summary>
    public bool SteuerungLaeuft { get => _steuerungLaeuft; private set
        {
            if (!Setze(ref _steuerungLaeuft, value)) return;
            Melde(nameof(DienstText));
            MeldeSatz();
            StartenBefehl.MeldeAenderung();
            NeustartenBefehl.MeldeAenderung();
        } }
    private bool _steuerungLaeuft;

    private void Steuere(Func<string?> befehl, string laufText, string erledigt)
    {
        // Both result texts are cleared before the background run so an old success or error is
        // not shown during the new attempt.
        DienstMeldung = string.Empty;
        DienstErfolg = string.Empty;
        _steuerungText = laufText;
        SteuerungLaeuft = true;
        _ = Task.Run(() =>
        {//Im Hintergrund, damit die Oberfläche nicht steht.
            // SUPPRESS CA1031: Fremdausnahme wörtlich melden.
            string? meldung;
            try { meldung = befehl(); }
            catch (Exception ex) { meldung = "Der Hintergrunddienst konnte nicht gesteuert werden: " + ex.Message; }

            //Nach der Steuerung wird der Dienst-Zustand erneut gelesen.
            var zustand = _dienst.Zustand();
            // The state is read after the control call returns, so the displayed state reflects
            // the outcome rather than the request; both reads stay on the worker thread because
            // the process check can take seconds.
            var problem = ProblemAus(zustand, DienstStatusLesen());
            // All property setters raise change notifications, so results are posted back to the
            // UI thread instead of being set from the worker.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                DienstMeldung = meldung ?? string.Empty;
                DienstErfolg = meldung == null
                    ? $"Der Hintergrunddienst wurde um {DateTime.Now:HH:mm} Uhr {erledigt}."
                    : string.Empty;
                UebernimmDienststand((zustand, problem));
                // Cleared last, so DienstText switches from the running text to the new state only
                // once state and problem are in place.
                SteuerungLaeuft = false;
            });
        });
    }

    /// <summary>Fordert das Prüffenster für einen wartenden Beleg an (MA-2.8c).</summary>
    public event Action<WartenderBeleg>? PruefenAngefordert;

    /// <summary>Zahl der wartenden Belege.</summary>
    public int AnzahlWartend { get => _wartend; private set { if (Setze(ref _wartend, value)) { Melde(nameof(HatWartende)); MeldeSatz(); JetztPruefenBefehl.MeldeAenderung(); } } }
    public bool HatWartende => AnzahlWartend > 0;
    public string TrayDatei => HatWartende ? "tray-wartet.ico" : !ArbeitetNormal ? "tray-fehler.ico" : "tray-bereit.ico";

    /// <summary>Die wartenden Belege.</summary>
    public ObservableCollection<WartendZeile> Wartend { get; } = new();

    public string WartendText => AnzahlWartend switch
    {
        0 => "Keine Belege zu prüfen.",
        1 => "1 Beleg ist zu prüfen – erst danach entsteht die E-Rechnung.",
        _ => $"{AnzahlWartend} Belege sind zu prüfen – erst danach entstehen die E-Rechnungen."
    };

    /// <summary>Ob ein Windows-Drucker vorhanden ist — überschreibbar für Tests.</summary>
    public Func<string, bool?> WindowsDruckerVorhanden { get; set; } = WindowsDrucker.Vorhanden;

    /// <summary>
    /// Zahl der eingerichteten Firmen: keine heißt Erststart.
    /// </summary>
    public int AnzahlFirmen { get => _firmen; private set
        {
            if (Setze(ref _firmen, value))
            {
                Melde(nameof(IstNeu));
                MeldeAssistent();   //S106: der Assistent ist je Firma bezogen
            }
        } }
    private int _firmen;
    public bool IstNeu => AnzahlFirmen == 0;

    /// <summary>Ein Hinweis-Klick springt; die Zielart und ggf. die Firma meldet die Oberfläche (GUI-2.7).</summary>
    public event Action<UebersichtZiel, string?>? GeheZuAngefordert;

    /// <summary>
    /// Der Klick auf „Stammdaten vorhanden“: die Kundennamen gehen an die Oberfläche
    /// (Firma, Kunden, Hinweistext).
    /// </summary>
    public event Action<string, IReadOnlyList<string>, string>? KundenZeigenAngefordert;

    /// <summary>
    /// Der Klick auf „Rechnungslayout“: statt nur hinzuspringen die Layoutdatei öffnen
    /// (Firma, Datei).
    /// </summary>
    public event Action<string, string>? LayoutZeigenAngefordert;

    /// <summary>Eingebetteter Assistent (MA-2.1b): der Titel der Einrichtungs-Box.</summary>
    public string EinrichtungsTitel { get => _einrichtungsTitel; private set => Setze(ref _einrichtungsTitel, value); }
    private string _einrichtungsTitel = string.Empty;
    /// <summary>Es gibt Einrichtungsschritte, und die Einrichtung ist noch nicht fertig.</summary>
    public bool EinrichtungSichtbar { get => _einrichtungSichtbar; private set
        {
            if (Setze(ref _einrichtungSichtbar, value))
            {
                MeldeAssistent();
            }
        } }
    private bool _einrichtungSichtbar;

    public bool HatHinweise { get => _hatHinweise; private set { if (Setze(ref _hatHinweise, value)) MeldeSatz(); } }
    private bool _hatHinweise;

    public bool HatInfos { get => _hatInfos; private set => Setze(ref _hatInfos, value); }
    private bool _hatInfos;

    public string HeuteText { get => _heuteText; private set => Setze(ref _heuteText, value); }
    private string _heuteText = string.Empty;

    /// <summary>
    /// Wie oft die ganze Übersicht (Hinweise, Infos, Einrichtung) neu gelesen wird.
    /// </summary>
    public static readonly TimeSpan UebersichtTakt = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Wie oft der Versions- und Arbeitsplatz-Hinweis neu ermittelt wird.
    /// </summary>
    public static readonly TimeSpan VersionsTakt = TimeSpan.FromMinutes(5);

    /// <summary>Zeitpunkt der letzten vollständig gelesenen Übersicht.</summary>
    private DateTime _uebersichtStand = DateTime.MinValue;

    /// <summary>Zeitpunkt des letzten Versionsvergleichs.</summary>
    private DateTime _versionsStand = DateTime.MinValue;

    private bool _hintergrundLaeuft;

    /// <summary>Aufzählung der Hinweise → im Hinweisfeld.</summary>
    public ObservableCollection<UebersichtZeile> Hinweise { get; } = new();

    /// <summary>Die Hinweisfeld-Zeilen, nach Firma gruppiert.</summary>
    public ObservableCollection<HinweisGruppe> HinweisGruppen { get; } = new();

    /// <summary>
    /// Aufzählung der Infos → im Infofeld (GUI-2.7): reine Anzeige, keine
    /// Handlung nötig.
    /// </summary>
    public ObservableCollection<UebersichtZeile> Infos { get; } = new();

    /// <summary>
    /// Die Einrichtung (GUI-2.7): was bis zum Druck noch fehlt, jede Zeile
    /// ist erledigt oder offen.
    /// </summary>
    public ObservableCollection<UebersichtZeile> Einrichtung { get; } = new();

    /// <summary>Das Erledigenfeld: die Hinweise über alle Firmen in einer Liste, zunächst die
    /// ersten drei; die restlichen nach dem Klick auf „Alle … anzeigen".
    /// <see cref="HinweisGruppen"/> bleibt die Datenbasis.</summary>
    public ObservableCollection<ErledigenZeile> ErledigenZeilen { get; } = new();

    /// <summary>Wie viele der Hinweise das Erledigenfeld zunächst zeigt.</summary>
    public const int ErledigenSichtbar = 3;

    /// <summary>Alle Hinweise werden gezeigt — das Knopf-Wording wechselt.</summary>
    private bool _alleErledigen;
    private Befehl? _erledigenMehr;

    /// <summary>Mehr Hinweise, als das Erledigenfeld zunächst zeigt.</summary>
    public bool HatMehrErledigen => Hinweise.Count > ErledigenSichtbar;

    /// <summary>„Alle N anzeigen" / „Weniger anzeigen".</summary>
    public string ErledigenMehrText => _alleErledigen ? "Weniger anzeigen ▴" : $"Alle {Hinweise.Count} anzeigen ▾";

    public Befehl ErledigenMehrBefehl => _erledigenMehr ??= new Befehl(() =>
    {
        _alleErledigen = !_alleErledigen;
        BaueErledigenZeilen();
    });

    /// <summary>
    /// Das Erledigenfeld neu füllen — aus den <see cref="HinweisGruppen"/>, gekappt auf
    /// <see cref="ErledigenSichtbar"/>, solange nicht alle gezeigt werden.
    /// </summary>
    private void BaueErledigenZeilen()
    {
        ErledigenZeilen.Clear();
        var alle = HinweisGruppen.SelectMany(g => g.Zeilen.Select(z => new ErledigenZeile(g.Ueberschrift, z))).ToList();
        // Shows at most ErledigenSichtbar (3) entries until toggled; with 5 hints the button reads
        // "Alle 5 anzeigen ▾".
        foreach (var z in _alleErledigen ? alle : alle.Take(ErledigenSichtbar)) ErledigenZeilen.Add(z);
        Melde(nameof(HatMehrErledigen));
        Melde(nameof(ErledigenMehrText));
    }

    /// <summary>
    /// Die Hinweisfeld-Gruppen neu zusammensetzen (GUI-2.7): die ohne Firma ganz oben
    /// ohne Überschrift, darunter je Firma eine Gruppe — mit Überschrift nur bei mehreren
    /// Firmen; die gewählte Firma zuerst.
    /// </summary>
    private void BaueHinweisGruppen()
    {
        BaueHinweisGruppenOhneZeilen();
        BaueErledigenZeilen();
    }

    private void BaueHinweisGruppenOhneZeilen()
    {
        HinweisGruppen.Clear();
        // Hints without a company form one untitled group at the top.
        var keine = Hinweise.Where(h => h.Firma == null).ToList();
        if (keine.Count > 0)
        {
            HinweisGruppen.Add(new HinweisGruppe(null, false, keine));
        }

        foreach (var firma in FirmenReihenfolge(Hinweise.Where(h => h.Firma != null).Select(h => h.Firma!)))
        {
            // Headings appear only with more than one company.
            HinweisGruppen.Add(new HinweisGruppe(firma, MitUeberschriften,
                Hinweise.Where(h => string.Equals(h.Firma, firma, StringComparison.OrdinalIgnoreCase)).ToList()));
        }
    }

    private bool MitUeberschriften => AnzahlFirmen > 1;

    private IEnumerable<string> FirmenReihenfolge(IEnumerable<string> firmen)
    {
        var gewählt = GewaehlteFirma();
        //Die gewählte Firma zuerst, die anderen nach Namen — OrdinalIgnoreCase wie überall hier.
        return firmen.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => string.Equals(f, gewählt, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Der Hinweis zu Version und Arbeitsplätzen, leer ohne Hinweis.</summary>
    public string VersionsHinweis
    {
        get => _versionsHinweis;
        private set { if (Setze(ref _versionsHinweis, value ?? string.Empty)) Melde(nameof(HatVersionsHinweis)); }
    }
    private string _versionsHinweis = string.Empty;
    public bool HatVersionsHinweis => VersionsHinweis.Length > 0;

    private string? _updateVersion;
    private DateOnly? _updateErstellt;

    /// <summary>
    /// Die bereitliegende neuere Version, sonst null.
    /// </summary>
    public string? UpdateVersion
    {
        get => _updateVersion;
        private set
        {
            if (Setze(ref _updateVersion, value))
            {
                Melde(nameof(HatUpdate));
                Melde(nameof(UpdateText));
                Melde(nameof(UpdateKopfTipp));
                _updateInstallierenBefehl?.MeldeAenderung();
            }
        }
    }

    public bool HatUpdate => UpdateVersion != null;

    /// <summary>
    /// Die bereitliegende Version mit Erstellungsdatum — im Satz und am Tipp gleich.
    /// </summary>
    public string UpdateAnzeigeText =>
        UpdateVersion is { } v ? UpdateAnzeige(v, _updateErstellt) : string.Empty;

    public string UpdateText => UpdateVersion is { } v
        ? $"Neue Version {UpdateAnzeige(v, _updateErstellt)} verfügbar. Das Programm schließt sich zum Installieren kurz und öffnet sich danach wieder; Windows fragt nicht nach Administratorrechten."
        : string.Empty;

    /// <summary>
    /// Der letzte gescheiterte Update-Versuch — gescheiterte Updates werden gemeldet, nicht
    /// stumm übergangen.
    /// </summary>
    public string? UpdateFehler
    {
        get => _updateFehler;
        private set => Setze(ref _updateFehler, value);
    }
    private string? _updateFehler;

    /// <summary>
    /// Die Version zur Anzeige: mit Revision als „Major.Minor.Build (Lauf Revision)“, sonst wie
    /// geliefert; mit Erstellungsdatum dahinter.
    /// </summary>
    internal static string UpdateAnzeige(string version, DateOnly? erstellt)
    {
        var mitLauf = Version.TryParse(version, out var lokal) && lokal.Revision > 0;
        var text = mitLauf ? $"{lokal!.Major}.{lokal.Minor}.{lokal.Build}" : version;
        if (erstellt is { } t)
        {
            text += " · " + ProgrammStand.StandText(t);
        }
        // The run number is appended after the date, e.g. "2.3.4 · <date> (Lauf 17)".
        return mitLauf ? $"{text} (Lauf {lokal!.Revision})" : text;
    }

    /// <summary>Startet die Installerroutine — das Programm beendet sich kurz. Liefert eine
    /// Fehlermeldung oder null.</summary>
    internal static string? StarteUpdate()
    {
        var programm = Environment.ProcessPath;
        return programm == null ? "Der Programmpfad ist unbekannt." : ProgrammStand.StarteUpdate(programm);
    }

    /// <summary>
    /// Der Tipp am Update-Knopf — derselbe Versionstext wie in <see cref="UpdateText"/>.
    /// </summary>
    public string UpdateKopfTipp => UpdateVersion is { } v
        ? $"Version {UpdateAnzeigeText} jetzt installieren. Programm und Dienst werden kurz beendet, offene Prüffenster schließen sich."
        : string.Empty;

    public const string InstallierenHinweis =
        "Programm und Dienst werden kurz beendet, offene Prüffenster schließen sich.";

    private Befehl? _updateInstallierenBefehl;

    /// <summary>
    /// Installiert die bereitliegende Version, nachdem <see cref="VorBeenden"/> zugestimmt hat.
    /// </summary>
    public Befehl UpdateInstallierenBefehl => _updateInstallierenBefehl ??= new Befehl(() =>
    {
        if (VorBeenden("das Update installieren", UpdateAusfuehren)) UpdateAusfuehren();
    } , () => HatUpdate);

    /// <summary>Der Lizenz-Hinweis für die Übersicht, leer ohne Hinweis.</summary>
    public string LizenzHinweis =>
        Lizenz.Von(_verwaltung.Umgebung).UebersichtHinweis(Lizenz.Heute(_verwaltung.Umgebung));

    public bool HatLizenzHinweis => LizenzHinweis.Length > 0;

    /// <summary>Die Demo läuft ohne Schlüssel — <see cref="DemoAktiv"/>.</summary>
    public bool IstDemo => DemoAktiv;

    /// <summary>Demo-Kennzeichen mit Ablaufdatum; leer ohne Demo.</summary>
    public string DemoText => IstDemo
        ? "DEMO" + (Lizenz.Von(_verwaltung.Umgebung).GueltigBis is { } bis ? " bis " + bis.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) : string.Empty)
        : string.Empty;

    /// <summary>Der Fenstertitel mit der Demo-Kennzeichnung.</summary>
    public string FensterTitel => MitKennzeichen("E-Rechnungsfux");

    /// <summary>
    /// Eine Demo ohne Schlüssel ist aktiv.
    /// </summary>
    private static bool DemoAktiv
    {
        get
        {
            // Reads the licence from OrdnerKonventionen.Umgebung rather than the façade, because
            // this property and MitKennzeichen are static.
            var l = Lizenz.Von(OrdnerKonventionen.Umgebung());
            return l != null && !l.HatSchluessel && l.IstDemo;
        }
    }

    /// <summary>„– DEMOVERSION“ bzw. „– in Entwicklung“ an den Titel hängen.</summary>
    internal static string MitKennzeichen(string titel) =>
        titel + (DemoAktiv ? " – DEMOVERSION" : string.Empty)
              + (InEntwicklung ? " – in Entwicklung" : string.Empty);

    public void Aktualisiere() => Aktualisiere(false);

    /// <summary>
    /// Liest Firmen und wartende Belege neu, fragt Dienst und Version ab und liest die Übersicht,
    /// wenn sie fällig oder <paramref name="vollstaendig"/> verlangt ist.
    /// </summary>
    public void Aktualisiere(bool vollstaendig = false, bool dienstWarten = false)
    {
        StarteAbfragen(vollstaendig, dienstWarten);
        UebernimmStand(LeseStand(vollstaendig || UebersichtFaellig, GewaehlteFirma()));
    }

    private bool UebersichtFaellig => DateTime.Now - _uebersichtStand >= UebersichtTakt;

    /// <inheritdoc cref="Aktualisiere(bool,bool)"/>
    public async Task AktualisiereImHintergrund()
    {//Nicht doppelt laufen lassen.
        // Guards against overlapping timer ticks; it is a plain flag without a lock, which works
        // because the method is entered from the UI thread and only the reading runs in Task.Run.
        if (_hintergrundLaeuft) return;

        _hintergrundLaeuft = true;
        try
        {
            StarteAbfragen();
            // Due-ness and chosen company are captured before Task.Run, since GewaehlteFirma is a
            // UI callback and should not be invoked on the worker.
            var uebersicht = UebersichtFaellig;
            var gewaehlt = GewaehlteFirma();
            UebernimmStand(await Task.Run(() => LeseStand(uebersicht, gewaehlt)));
        }
        // SUPPRESS CA1031: ein Fehler beim Lesen im Hintergrund wird protokolliert.
        catch (Exception ex) { Protokoll.Fehler("Übersicht im Hintergrund lesen fehlgeschlagen: " + ex.Message); }
        finally { _hintergrundLaeuft = false; }
    }

    private StandErgebnis LeseStand(bool uebersichtLesen, string? bevorzugteFirma)
    {
        var profile = _verwaltung.LadeProfile();
        var wartende = WartendeBelege.Finde(_verwaltung.Umgebung, profile);
        return new StandErgebnis(profile, wartende, uebersichtLesen ? ErzeugeUebersicht(profile, bevorzugteFirma) : null);
    }

    /// <summary>Die frisch gelesenen Werte auf dem UI-Thread eintragen.</summary>
    private void UebernimmStand(StandErgebnis stand)
    {
        // Assigning the company count first lets IstNeu settle before the waiting count refreshes
        // the sentence.
        AnzahlFirmen = stand.Profile.Count;
        Wartend.Clear();
        foreach (var beleg in stand.Wartende)
        {
            Wartend.Add(new WartendZeile(beleg, b => PruefenAngefordert?.Invoke(b)));
        }
        // Counted from the rebuilt list, so HatWartende and the check command follow the displayed
        // rows.
        AnzahlWartend = Wartend.Count;

        if (stand.Uebersicht != null)
        {
            UebernimmUebersicht(stand.Uebersicht);
        }
    }

    /// <summary>
    /// Die Abfragen starten, die nicht vom gelesenen Profil abhängen (Dienst, Version, Lizenz) —
    /// auf Wunsch wird auf den Dienstzustand gewartet.
    /// </summary>
    private void StarteAbfragen(bool vollstaendig = false, bool dienstWarten = false)
    {
        var frageDienst = Task.Run(() =>
        {//Im Hintergrund: der Prozesstest kann einige Sekunden dauern.
            var zustand = _dienst.Zustand();
            var problem = ProblemAus(zustand, DienstStatusLesen());
            return (zustand, problem);
        });
        if (dienstWarten)
        {
            // Blocks the calling thread until the service answer arrives; used only when the
            // caller asks for dienstWarten.
            frageDienst.Wait();
            UebernimmDienststand(frageDienst.Result);
        }
        else
        {
            _ = UebernimmSpaeter(frageDienst);
        }

        // A wait for the service also forces an immediate version check, so one explicit refresh
        // brings both up to date.
        AktualisiereVersionsHinweis(vollstaendig || dienstWarten, dienstWarten);
        Melde(nameof(LizenzHinweis)); Melde(nameof(HatLizenzHinweis));
        Melde(nameof(IstDemo)); Melde(nameof(DemoText)); Melde(nameof(FensterTitel));
    }

    private void AktualisiereVersionsHinweis(bool sofort, bool warten)
    {
        // Throttled to once per VersionsTakt (5 minutes) unless forced; the timestamp is set
        // before the query starts, so a failing query is not retried until the next interval.
        if (!sofort && DateTime.Now - _versionsStand < VersionsTakt) return;
        _versionsStand = DateTime.Now;
        var frage = Task.Run(() =>
        {
            ArbeitsplatzDienst.MeldeWennFaellig(_verwaltung.Umgebung, "Oberfläche");
            var arbeitsplaetze = ArbeitsplatzDienst.Lese(_verwaltung.Umgebung);
            var bereit = ProgrammStand.BereitStand(_verwaltung.Umgebung);
            return (string.Join(Environment.NewLine, new[]
            {
                bereit == null ? ArbeitsplatzDienst.VeraltetHinweis(arbeitsplaetze) : null,
                ArbeitsplatzDienst.PcHinweis(arbeitsplaetze, Lizenz.Von(_verwaltung.Umgebung)),
            }.OfType<string>()), Datei: bereit, Fehler: bereit == null ? null : ProgrammStand.LetzterFehler());
        });
        // Synchronous path mirrors the service wait; exceptions surface to the caller here instead
        // of being logged.
        if (warten) { UebernimmVersion(frage.GetAwaiter().GetResult()); return; }
        _ = UebernimmVersionSpaeter(frage);
    }

    private void UebernimmVersion((string Hinweis, (string Version, DateOnly? Erstellt)? Datei, string? Fehler) ergebnis)
    {
        VersionsHinweis = ergebnis.Hinweis;
        _updateErstellt = ergebnis.Datei?.Erstellt;
        UpdateVersion = ergebnis.Datei?.Version;
        // Assumes the stored error text begins with "Fehler:"; the slice drops those seven
        // characters, so a shorter text throws here and is logged by the caller of the background
        // comparison.
        UpdateFehler = ergebnis.Fehler is { } f ? "Der letzte Versuch ist gescheitert: " + f["Fehler:".Length..].Trim() : null;
    }

    // SUPPRESS CA1031: ein fehlgeschlagener Vergleich wird protokolliert.
    private async Task UebernimmVersionSpaeter(Task<(string Hinweis, (string Version, DateOnly? Erstellt)? Datei, string? Fehler)> frage)
    {
        try { UebernimmVersion(await frage); }
        catch (Exception ex) { Protokoll.Fehler("Versionsvergleich fehlgeschlagen: " + ex.Message); }
    }

    // SUPPRESS CA1031: ein fehlgeschlagenes Erfragen wird protokolliert.
    private async Task UebernimmSpaeter(Task<(DienstZustand Zustand, string Problem)> frage)
    {
        try { UebernimmDienststand(await frage); }
        catch (Exception ex) { Protokoll.Fehler("Dienstzustand erfragen fehlgeschlagen: " + ex.Message); }
    }

    /// <summary>
    /// Dienst-Zustand und -Problem übernehmen; läuft der Dienst weiter, ändert sich nur das Problem.
    /// </summary>
    private void UebernimmDienststand((DienstZustand Zustand, string Problem) stand)
    {
        // While the service keeps running, only the problem is updated, so the setter of
        // DienstZustand fires no change events and the start/restart commands are not re-evaluated
        // on every poll.
        if (Laeuft && stand.Zustand == DienstZustand.Laeuft)
        {
            DienstProblem = stand.Problem;
            return;
        }
        DienstZustand = stand.Zustand;
        DienstProblem = stand.Problem;
    }

    private UebersichtStand ErzeugeUebersicht(IReadOnlyList<ProfilDatei> profile, string? bevorzugteFirma)
    {
        try
        {
            return Uebersicht.Erzeuge(_verwaltung.Umgebung, profile, WindowsDruckerVorhanden, null, bevorzugteFirma);
        }
        catch (Exception ex) when(ex is IOException or UnauthorizedAccessException)
        {//Nicht lesbar: ein Hinweis statt der Übersicht.
            // On IOException or UnauthorizedAccessException the overview becomes a single task
            // pointing to Rechtefehler, with zero counts, so the page still renders; other
            // exceptions propagate.
            return new UebersichtStand(string.Empty, Array.Empty<EinrichtungsSchritt>(),
                new[] { new UebersichtHinweis("Übersicht nicht lesbar: " + ex.Message, UebersichtZiel.Diagnose, null, "Ansehen", false, null, null) },
                0, 0, 0, null);
        }
    }

    private void UebernimmUebersicht(UebersichtStand stand)
    {
        UebersichtZeile Zeile(UebersichtHinweis h)
        {//Der Knopf am Hinweis springt zum Ziel (GUI-2.7).
            return new UebersichtZeile(h.Text, false, gehe: () =>
            {
                // Customer names are only shown when the list is non-empty; otherwise the click
                // falls through to a normal jump.
                if (h.Ziel == UebersichtZiel.Kunden
                    && h.Kunden is { Count: > 0 }) //die Kundennamen zeigen
                {
                    KundenZeigenAngefordert?.Invoke(h.Firma!, h.Kunden, h.Text);
                    return;
                }

                // A layout hint without a file falls through to the normal jump as well.
                if (h.Ziel == UebersichtZiel.Layouts) //Rechnungslayout: die Datei selbst öffnen
                {
                    if (h.Layout is { } datei)
                    {
                        LayoutZeigenAngefordert?.Invoke(h.Firma!, datei);
                        return;
                    }
                }

                GeheZuAngefordert?.Invoke(h.Ziel, h.Firma);
            }, knopf: h.Knopf, firma: h.Firma);
        }

        // Stamped before filling, so UebersichtFaellig counts the 30 seconds from this takeover,
        // not from the moment reading started.
        _uebersichtStand = DateTime.Now;
        Hinweise.Clear();
        foreach (var h in stand.Aufgaben) Hinweise.Add(Zeile(h));
        Infos.Clear();
        foreach (var h in stand.Infos) Infos.Add(Zeile(h));
        // Groups and the Erledigen list are rebuilt from Hinweise, so this must follow filling
        // Hinweise.
        BaueHinweisGruppen();
        HatHinweise = Hinweise.Count > 0;
        HatInfos = Infos.Count > 0;
        Einrichtung.Clear();
        foreach (var s in stand.Einrichtung)
        {
            var ziel = s.Ziel;
            Einrichtung.Add(new UebersichtZeile(s.Text, s.Erledigt,
                () => GeheZuAngefordert?.Invoke(ziel, null), "Erledigen"));
        }
        EinrichtungsTitel = stand.EinrichtungsTitel;
        // Set before EinrichtungSichtbar, because that setter raises MeldeAssistent, which reads
        // AssistentFirmaPasst and therefore the company.
        EinrichtungFirma = stand.EinrichtungFirma;//der Einrichtungs-Assistent folgt der Aufgabe (S019)
        EinrichtungSichtbar = stand.Einrichtung.Count > 0 && !stand.EinrichtungFertig;
        // Needed even when visibility is unchanged: a changed EinrichtungFirma alone can flip
        // AssistentFirmaPasst.
        MeldeAssistent();//auch wenn sich die Sichtbarkeit nicht geändert hat: die Firma kann gewechselt haben
        // Uses AnzahlWartend from the same StandErgebnis, set earlier in UebernimmStand, so the
        // "warten" count matches the list.
        HeuteText = AnzahlFirmen == 0 ? string.Empty
            : $"Heute: {stand.HeuteErstellt} E-Rechnung(en) erstellt, {AnzahlWartend} warten, {stand.HeuteFehler} mit Fehler"
              + (stand.HeuteVerworfen > 0 ? $", {stand.HeuteVerworfen} ohne E-Rechnung." : ".");
    }

    /// <summary>
    /// Major version 0 marks a development build and adds "– in Entwicklung" to the title.
    /// </summary>
    public static bool InEntwicklung { get; } = typeof(StartViewModel).Assembly.GetName().Version?.Major == 0;
    /// <summary>
    /// A returned message keeps the program open and shows it; null means the restart started and
    /// the window closes.
    /// </summary>
    private void NormalNeustartAusfuehren() { var r = NormalNeustarten(); if (r == null) BeendenAngefordert?.Invoke(); else Hinweis = r; }
    /// <summary>
    /// The previous error is cleared first so a retry that succeeds shows the running text instead
    /// of the old failure.
    /// </summary>
    private void UpdateAusfuehren() { UpdateFehler = null; if (StarteUpdate() is { } e) UpdateFehler = e; else Hinweis = UpdateLaeuftText; }
    internal const string UpdateLaeuftText = "Das Update läuft. Das Programm schließt sich gleich und öffnet sich danach wieder.";

    /// <summary>Ergebnis der Abfrage: Profile, wartende Belege und ggf. die Übersicht.</summary>
    private sealed record StandErgebnis(IReadOnlyList<ProfilDatei> Profile, IReadOnlyList<WartenderBeleg> Wartende, UebersichtStand? Uebersicht);

    private readonly VerwaltungsFassade _verwaltung;
    private readonly IDienstSteuerung _dienst;
    private int _wartend;
}
