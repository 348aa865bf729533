using ElreTro.Core;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Die Verwaltungsdienste, die alle drei Oberflächen verwenden – damit ergibt die
/// Prüfsoftware dieselben Ergebnisse wie der Verwalter, ohne kopierten Code.
///
/// Bewusst ohne Anzeigen: Die Bedienoberfläche zeigt Dialoge und blättert, diese
/// Klasse liefert Daten, Namen und die Entscheidung. Dadurch läuft sie auch ohne
/// Bildschirm und kann automatisch geprüft werden.
///
/// In die KMU-Datei-Anbindung kommen diese Dienste nicht: Ein Dienst ohne
/// Bildschirm braucht weder ProfilVerwaltung noch diese Fassade – er liest nur
/// die vorhandenen Profile.
/// </summary>
public sealed class VerwaltungsFassade : IDisposable
{
    public VerwaltungsFassade(Arbeitsumgebung umgebung)
    {
        // A null umgebung is refused right here, before ProfilVerwaltung is built from it.
        Umgebung = umgebung ?? throw new ArgumentNullException(nameof(umgebung));
        _verwaltung = new ProfilVerwaltung(umgebung);
    }

    private readonly ProfilVerwaltung _verwaltung;

    public Arbeitsumgebung Umgebung { get; }

    /// <summary>
    /// Wie lange die zwischengespeicherte Profilliste höchstens gilt; auch innerhalb
    /// dieser Spanne wird der Stand der Profil-Dateien verglichen.
    /// </summary>
    private static readonly TimeSpan ProfilCacheDauer = TimeSpan.FromSeconds(2);
    private List<ProfilDatei>? _profilCache;
    private string? _profilCacheBasis;
    private DateTime _profilCacheStand;
    private long _profilCacheFingerprint;

    /// <summary>
    /// Alle Profile in alphabetischer Reihenfolge – jede Oberfläche blättert von hier.
    /// <para />
    /// Die Liste liegt im jeweiligen Programm im Arbeitsspeicher und wird erst mit
    /// dem «Aktualisieren»-Knopf neu gelesen. Wer ohne Neustart mit einem zweiten
    /// Programm auf die gemeinsame Freigabe arbeitet, sähe sonst nie, was der andere
    /// gerade anlegt und verpasst dabei den eigenen Port.
    /// <para />
    /// Vergleichsgrundlage ist erst die Profil-Datei-Übersicht, die schon vorhandene
    /// Verzeichnis-Auflistung – nicht jede Datei einzeln, um die Zeugnisdateien der letzten
    /// Update-Prüfung kommt sonst noch ein Handle pro Profil dazu.
    /// Verlangten alle drei Zugriffsarten
    /// dieselbe Datei, stimmte das Ergebnis zwar, aber erst nach drei
    /// Handle-Eröffnungen statt einer – das sind bei netzbasierten Ablagen
    /// jeweils drei Netzrundgänge je Knopfdruck im Programm.
    /// </summary>
    public List<ProfilDatei> LadeProfile()
    {
        var basis = _verwaltung.BasisOrdner;
        // The cache is used only if the base folder is the same (case ignored), it is younger than
        // 2 seconds and the newest profile state is unchanged. A change by another program on the
        // share therefore shows up no later than the next comparison.
        if (_profilCache is not null
            && string.Equals(_profilCacheBasis, basis, StringComparison.OrdinalIgnoreCase)
            && DateTime.UtcNow - _profilCacheStand < ProfilCacheDauer
            && _verwaltung.NeuesterStand() == _profilCacheFingerprint)
            return _profilCache;

        var profile = _verwaltung.LadeAlle();
        _profilCache = profile;
        _profilCacheBasis = basis;
        _profilCacheStand = DateTime.UtcNow;
        // The fingerprint is read after loading. A change that lands between the two reads is
        // missed until the 2 seconds are up or the next state change.
        _profilCacheFingerprint = _verwaltung.NeuesterStand();
        return profile;
    }

    /// <summary>Der nächste freie Port: 9610, 9611, ... Der Drucker spricht immer auf 127.0.0.1.</summary>
    public int FreierPort() => _verwaltung.FreierPort(WindowsDruckerVerwaltung.StandardPort);

    /// <summary>Ob der Drucker mindestens einen Ausgabe-Kanal eingeschaltet hat.</summary>
    public static bool HatZiel(DruckerEinstellungen drucker)
        => ProfilVerwaltung.HatZiel(drucker);

    public ProfilDatei ProfilAnlegen(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidOperationException("Eine Firma braucht einen Namen.");

        // Die Datei-Kollision reicht nicht: «Testfirma.», «Testfirma?» und
        // «Testfirma_9789» sind verschiedene Namen, ergeben aber denselben Arbeitsordner -
        // der Verwalter machte die halbe Firma kaputt.
        var ordnerKonflikt = OrdnerKonflikt(Umgebung, name);
        if (ordnerKonflikt is not null) throw new InvalidOperationException(ordnerKonflikt);
        if (File.Exists(_verwaltung.DateiFuer(name)))
            throw new InvalidOperationException($"Die Firma '{name}' gibt es schon.");

        var profil = new ProfilDatei { Name = name };
        _verwaltung.Speichere(profil);
        MeldeGeaendert();
        return profil;
    }

    /// <summary>
    /// Ob dieser Name schon einer anderen Firma gehört, die Windows hier nicht
    /// unterscheidet - der <b>erste</b> Konflikt mit einer Fehlermeldung, sonst <c>null</c>.
    /// <para/>
    /// Windows trimmt Pfadbestandteile am rechten Rand: Drei Firmen mit den Namen
    /// «Testfirma.», «Testfirma?» und «Testfirma_9789» hatten drei verschiedene
    /// Profilnamen und dieselben Ordner - der Verwalter wies die beiden aus, die der
    /// Windows-Gleichstand bereinigt hatte, und drehte den Drucker weg.
    /// </summary>
    public static string? OrdnerKonflikt(Arbeitsumgebung umgebung, string name)
    {
        ArgumentNullException.ThrowIfNull(umgebung);
        var ordner = OrdnerKonventionen.Bereinige(name);
        // Each check reads all profiles fresh, without the cache. It compares cleaned folder names
        // with case ignored, because that decides whether Windows sees the same folder.
        var anderer = new ProfilVerwaltung(umgebung).LadeAlle().FirstOrDefault(
            p => string.Equals(OrdnerKonventionen.Bereinige(p.Name), ordner,
                StringComparison.OrdinalIgnoreCase));
        if (anderer is null) return null;
        // If the trimmed names are equal, it is simply the same company. If not, only the folder
        // collides, and the message explains why the name is refused.
        return string.Equals(anderer.Name.Trim(), (name ?? string.Empty).Trim(),
                   StringComparison.OrdinalIgnoreCase)
            ? $"Die Firma „{anderer.Name}“ gibt es schon. Bitte einen anderen Namen wählen."
            : $"Der Name „{name?.Trim()}“ ergäbe denselben Firmenordner („{ordner}“) wie die " +
              $"Firma „{anderer.Name}“ – Windows unterscheidet die beiden Namen nicht. " +
              "Bitte einen anderen Namen wählen.";
    }

    public void Speichere(ProfilDatei profil)
    {
        _verwaltung.Speichere(profil);
        MeldeGeaendert();
    }

    public void ProfilEntfernen(string name)
    {
        var pfad = _verwaltung.DateiFuer(name);
        if (!File.Exists(pfad))
            throw new InvalidOperationException($"Die Firma '{name}' wurde nicht gefunden.");

        // Only the profile file is deleted. Other files of this company are not touched here.
        File.Delete(pfad);
        MeldeGeaendert();
    }

    /// <summary>
    /// Der Druckername ist pro Drucker und gilt als Anzeigename zusätzlich systemweit
    /// eindeutig - er erscheint ohne Firmennamen im Start-Menü, dort waren
    /// zwei doppelte Eintraege nicht zu unterscheiden.
    /// </summary>
    public bool DruckerAnlegen(string profilName, DruckerEinstellungen drucker,
                               List<string> meldungen)
    {
        var profil = LadeProfile().FirstOrDefault(
            p => string.Equals(p.Name, profilName, StringComparison.OrdinalIgnoreCase));
        if (profil is null)
        {
            meldungen.Add($"Die Firma '{profilName}' wurde nicht gefunden.");
            return false;
        }
        if (profil.Drucker.Any(d => string.Equals(d.Name, drucker.Name,
            StringComparison.OrdinalIgnoreCase)))
        {
            meldungen.Add($"Der Druckername '{drucker.Name}' ist bei dieser Firma bereits vergeben.");
            return false;
        }
        // Jeder Drucker braucht einen eigenen Port - ohne Angabe vergibt das Programm
        // den nächsten freien.
        if (drucker.Port <= 0) drucker.Port = _verwaltung.FreierPort(WindowsDruckerVerwaltung.StandardPort);
        if (!ProfilVerwaltung.HatZiel(drucker))
        {
            // Ohne Ziel speichert die Verarbeitung jedes Druckat wie einen
            // Vorschub und vernichtet die Vorlage, nachdem Warteschlange, Protokoll
            // und Benachrichtigung einen Auftrag gemeldet haben - ein Beleg verschwindet
            // spurlos.
            meldungen.Add($"Drucker '{drucker.Name}': Kein aktives Ziel - Rechnungsordner, " +
                          "Archiv oder Mail einschalten. Ein Beleg darf nie spurlos verschwinden.");
            return false;
        }
        // The name and port are checked against all printers of all companies. One call can return
        // several messages, for example a name conflict and a port conflict together.
        var systemweit = SystemweiteKonflikte(profil.Name, drucker, drucker.Port);
        if (systemweit.Count > 0)
        {
            meldungen.AddRange(systemweit);
            return false;
        }

        profil.Drucker.Add(drucker);
        _verwaltung.Speichere(profil);
        MeldeGeaendert();
        return true;
    }

    /// <summary>Ändert einen bestehenden Drucker - Name und Port bleiben unverändert.</summary>
    public bool DruckerAendern(string profilName, DruckerEinstellungen geaendert,
        List<string> meldungen)
    {
        var profil = LadeProfile().FirstOrDefault(
            p => string.Equals(p.Name, profilName, StringComparison.OrdinalIgnoreCase));
        var index = profil?.Drucker.FindIndex(d =>
            string.Equals(d.Name, geaendert.Name, StringComparison.OrdinalIgnoreCase)) ?? -1;
        if (profil is null || index < 0)
        {
            meldungen.Add($"Die Firma '{profilName}' hat keinen Drucker '{geaendert.Name}'.");
            return false;
        }

        var alt = profil.Drucker[index];
        // The port stays fixed because it cannot be changed afterwards. Only a geaendert with the
        // same port gets through.
        if (geaendert.Port != alt.Port)
        {
            meldungen.Add("Der Port eines bestehenden Druckers kann nicht geändert werden.");
            return false;
        }
        // Dasselbe Nichts-ist-erlaubt-Tor wie beim Anlegen: diese Klasse ist die einzige
        // Packung, die Formular und andere Oberflächen verwenden - sonst gelingt gerade
        // der Weg zurück in den Vernichtungszustand, den die Anlege-Seite schließt.
        if (!ProfilVerwaltung.HatZiel(geaendert))
        {
            meldungen.Add($"Drucker '{geaendert.Name}': Kein aktives Ziel - Rechnungsordner, " +
                          "Archiv oder Mail einschalten. Ein Beleg darf nie spurlos verschwinden.");
            return false;
        }
        // The stored name keeps its previous spelling, because the search ignored case and the new
        // object could carry a different one.
        geaendert.Name = alt.Name;
        // The object is replaced as a whole. Fields that geaendert does not set are lost from the
        // old entry.
        profil.Drucker[index] = geaendert;
        _verwaltung.Speichere(profil);
        MeldeGeaendert();
        return true;
    }

    public bool DruckerEntfernen(string druckerName, List<string> meldungen)
    {
        // The first company that owns the named printer wins, with case ignored. Creating a
        // printer prevents the same name appearing twice across companies.
        var profil = LadeProfile().FirstOrDefault(
            p => p.Drucker.Any(d => string.Equals(
                d.Name, druckerName, StringComparison.OrdinalIgnoreCase)));
        if (profil is null)
        {
            meldungen.Add($"Der Drucker '{druckerName}' gehört zu keiner Firma.");
            return false;
        }

        var loeschen = profil.Drucker.First(
            d => string.Equals(d.Name, druckerName, StringComparison.OrdinalIgnoreCase));
        profil.Drucker.Remove(loeschen);
        _verwaltung.Speichere(profil);
        MeldeGeaendert();
        return true;
    }

    private List<string> SystemweiteKonflikte(string profilName, DruckerEinstellungen drucker,
        int port)
    {
        var konflikte = new List<string>();
        foreach (var (profil, anderer) in _verwaltung.LadeAlleDrucker())
        {
            // Only the same name in the same company is skipped. A port clash with that entry is
            // then not reported either.
            if (string.Equals(profil.Name, profilName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(anderer.Name, drucker.Name, StringComparison.OrdinalIgnoreCase))
                continue;   // der Drucker wird gerade nur bearbeitet, mit sich selbst nicht
            if (string.Equals(anderer.Name, drucker.Name, StringComparison.OrdinalIgnoreCase))
                konflikte.Add($"Der Druckername '{drucker.Name}' ist bereits vergeben " +
                              $"(Firma '{profil.Name}').");
            // The port is compared even when the names differ, so two printers can never share a
            // port.
            if (anderer.Port == port)
                konflikte.Add($"Port {port} ist schon von Drucker '{anderer.Name}' " +
                              $"(Firma '{profil.Name}') belegt.");
        }
        return konflikte;
    }

    /// <summary>Der absolute Kunden-Stamm einer Firma - die Datei muss nicht existieren.</summary>
    public string KundenDateiFuer(string profilName) => Umgebung.KundenDateiFuer(profilName);

    /// <summary>
    /// Der Kunden-Stamm einer Firma – leer, wenn keiner angelegt ist (nicht gecacht).
    /// Der Profil-Editor liest die Datei ohnehin je gebaute Seite und legt sie selbst an
    /// (KundenStamm.Aendere): eine Ansichts-Fassung würde fehlende Kunden nur auf der
    /// zuerst geöffneten Seite verschlucken.
    /// </summary>
    public KundenStamm KundenStammFuer(string profilName)
    {
        var datei = KundenDateiFuer(profilName);
        // A missing file gives an empty list and does not create a file.
        return File.Exists(datei) ? KundenStamm.Lade(datei) : new KundenStamm();
    }

    /// <summary>Speichert den Kunden-Stamm einer Firma (Anlegen, Ändern, Löschen einzelner Kunden).</summary>
    public void KundenStammSpeichern(string profilName, KundenStamm stamm)
        => KundenStammAendern(profilName, aktuell => { aktuell.Kunden = stamm.Kunden; return true; });

    /// <summary>
    /// Ändert den Stand der Datei ab einem frischen Lesestand (KundenStamm.Aendere):
    /// Mehrere mit dem Arbeitsplatz lesende Programme ändern den Kunden-Stamm parallel - ein
    /// normales Lesen-dann-Schreiben verlöre gegenseitig Kunden und Nummern. Rückgabe <c>false</c>
    /// aus <paramref name="aenderung"/> bricht ohne Schreiben ab.
    /// </summary>
    public void KundenStammAendern(string profilName, Func<KundenStamm, bool> aenderung)
    {
        var geaendert = false;
        // The flag is set inside the callback, so Geaendert fires only when the change actually
        // asked for a write.
        KundenStamm.Aendere(KundenDateiFuer(profilName), stamm => geaendert = aenderung(stamm));
        if (geaendert) MeldeGeaendert();
    }

    /// <summary>Prüft, ob es Ports gibt, auf die mehr als ein Drucker zeigt.</summary>
    public List<string> PruefeIntegritaet() => _verwaltung.Pruefe();

    /// <summary>
    /// Eine Oberfläche hat die Datenbasis selbst geändert (z.B. im «Position
    /// verdächtig»-Dialog durchgespielte Korrekturen) und meldet das an alle -
    /// die Verwalter-Liste blättert sonst die längst geänderten Dateien.
    /// </summary>
    public void MeldeAenderungVonAussen() => MeldeGeaendert();

    /// <summary>
    /// Eine Profil-Datei hat sich geändert. Nur Verwaltungsprogramme (Verwalter,
    /// Prüfsoftware) melden hier Änderungen - der Drucker liest Profile nur aus und
    /// hört die Meldung nicht.
    /// </summary>
    public event Action? Geaendert;

    private void MeldeGeaendert()
    {
        // Clearing the cache makes the next LadeProfile read the files again. Otherwise a change
        // made here could stay invisible for up to 2 seconds, whenever the fingerprint did not
        // move.
        _profilCache = null;
        _profilCacheBasis = null;
        Geaendert?.Invoke();
    }

    public void Dispose() { }
}
