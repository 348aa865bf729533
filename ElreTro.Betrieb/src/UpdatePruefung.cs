using System.Text.Json;
using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>Wie ein Layout nach einem Update gegen seine eigenen früheren Belege läuft.</summary>
/// <param name="Geprueft">Wie viele frühere Belege gegengelesen wurden.</param>
/// <param name="NeuAnders">
/// Die Fälle, die vor dem Update anders gelesen wurden als heute – je „datei: feld“.
/// Das ist die eigentliche Meldung: Ein Update darf bekannte Belege nicht heimlich anders lesen.
/// Fälle, die schon vor dem Update nicht gelangen, stehen hier nie drin.
/// </param>
public sealed record UpdatePruefVorlage(
    string Profil, string Vorlage, int Geprueft, IReadOnlyList<string> NeuAnders);

/// <summary>
/// Prüft bei einem Update, ob die freigegebenen Layouts bekannte Belege noch gleich lesen.
/// </summary>
/// <remarks>
/// Warum: Viele Layouts lernen sich fast selbst, kaum jemand prüft sie danach. Was die
/// bekannten Belege vor einem Update gelesen haben, steht in der Prüf-Datenbank – dagegen
/// läuft die neue Version danach. Weicht ein Ergebnis ab, geht dieselbe Kontrolle wieder
/// an wie bei einer frischen Abweichung.
/// Die Datenbank ist räumlich begrenzt (je Layout nur die neuesten Belege), und jeder
/// Update-Lauf schiebt den Stand nach sich. Der Stand steht deshalb zusätzlich pro Profil
/// im Ordner „Update-Prüfung“: Was beim letzten Lauf geprüft wurde und welche Abweichungen schon
/// bekannt sind, gilt als durchgesehen. Nur Abweichungen, die dem letzten Lauf nicht
/// bekannt waren, melden sich wieder.
/// Die Regeln und Fälle entstehen lokal und bleiben beim Kunden – deshalb prüft die lokale
/// Datenbank, nicht der Hersteller.
/// </remarks>
public static class UpdatePruefung
{
    private sealed class Stand
    {
        public string Version { get; set; } = string.Empty;
        public List<string> Geprueft { get; set; } = new();
        public List<string> Bekannt { get; set; } = new();
    }

    /// <summary>
    /// Für so viele Abweichungen wird das Layout nach der Meldung weiter geprüft,
    /// dieselbe Kontrolle wie bei einer frischen Abweichung.
    /// </summary>
    public const int KontrolleNachAbweichung = 3;

    /// <summary>Pfad des Stands je Profil im Ordner „Update-Prüfung“.</summary>
    public static string StandDatei(Arbeitsumgebung umgebung, string profilName)
        => Path.Combine(umgebung.UpdatePruefungOrdner(),
            OrdnerKonventionen.Bereinige(profilName) + ".json");

    /// <summary>Der Prüfbericht je Profil, zum Nachblättern.</summary>
    public static string BerichtDatei(Arbeitsumgebung umgebung, string profilName)
        => Path.Combine(umgebung.UpdatePruefungOrdner(),
            OrdnerKonventionen.Bereinige(profilName) + ".txt");

    /// <summary>
    /// Der Stand liegt im Ordner „Update-Prüfung“ – außerhalb des Temp-Speichers, den
    /// <see cref="TempOrdnung.RaeumeAuf"/> leert.
    /// </summary>
    private static string StandPfad(Arbeitsumgebung umgebung, string profilName)
        => StandDatei(umgebung, profilName);

    /// <summary>
    /// Ob die Prüfung für dieses Profil für die aktuelle Version noch läuft.
    /// Ist das Programm nach ihr erneut aktualisiert worden, warten zwei Versionen – dann
    /// prüft diese nachträglich, was die erste nicht mehr gesehen hat.
    /// </summary>
    public static bool IstFaellig(Arbeitsumgebung umgebung, string profilName, string version)
        => LadeStand(umgebung, profilName)?.Version != version;

    private static Stand? LadeStand(Arbeitsumgebung umgebung, string profilName)
    {
        try
        {
            var pfad = StandPfad(umgebung, profilName);
            // A file containing the JSON literal null also deserialises to null and counts as
            // having no state.
            return File.Exists(pfad)
                ? JsonSerializer.Deserialize<Stand>(File.ReadAllText(pfad))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Any file or JSON error ends in the same place as having no state. The check then
            // counts as due, and nothing is reported as a new finding.
            return null;   // unlesbar: behandeln, als gäbe es keinen Stand
        }
    }

    /// <summary>
    /// <paramref name="belegeJeVorlage"/> frühere Belege je Layout gegen die aktuellen
    /// Layouts des Profils; merkt sich zugleich, was die Abweichungen waren.
    /// </summary>
    /// <param name="version">Die Programmversion dieser Prüfung.</param>
    /// <param name="fruehereBelege">
    /// Speicherort der früheren Belege eines Layouts; Voreinstellung
    /// <see cref="VorlagenPruefDienst.FruehereBelege"/> der letzten 730 Tage.
    /// Die zentrale Prüf-Datenbank wird nie ausgewertet - sie sammelt regulär auch
    /// Fehleinlesungen, die bei Änderungen am Kern künstlich wieder als Abweichungen auftauchen.
    /// </param>
    public static IReadOnlyList<UpdatePruefVorlage> Pruefe(Arbeitsumgebung umgebung,
        string profilName, string version, int belegeJeVorlage = 10,
        Func<string, string, IReadOnlyList<string>>? fruehereBelege = null)
    {
        // By default the lookup goes back 730 days and fetches belegeJeVorlage receipts per
        // layout.
        fruehereBelege ??= (profil, vorlage) => VorlagenPruefDienst.FruehereBelege(
            umgebung, profil, vorlage, belegeJeVorlage, 730);

        var dbPfad = umgebung.TemplateDbFuer(profilName);
        var ergebnisse = new List<UpdatePruefVorlage>();
        // Without a layout database there is nothing to compare, and no state or report is written
        // either.
        if (!File.Exists(dbPfad)) return ergebnisse;

        var stand = LadeStand(umgebung, profilName);
        // Both sets ignore case, so a file name that differs only in case still counts as seen
        // before. A missing or unreadable state gives empty sets, and then no deviation is
        // reported.
        var geprueft = new HashSet<string>(stand?.Geprueft ?? [], StringComparer.OrdinalIgnoreCase);
        var bekannt = new HashSet<string>(stand?.Bekannt ?? [], StringComparer.OrdinalIgnoreCase);
        // The new state starts empty and is filled only from this run. Files and deviations that
        // no longer come up drop out of it, so the saved state never grows beyond the last run.
        var neuerStand = new Stand { Version = version };

#pragma warning disable LearningPipeline001 // Update-Pruefung haertet das Layout selbst
        new VorlagenPruefDienst();
#pragma warning restore LearningPipeline001
        using var store = new SqliteTemplateStore(dbPfad, RechnungTemplate.BekannteFormatVersion,
            umgebung: umgebung);
        foreach (var vorlage in store.LadeAlle())
        {
            var belege = fruehereBelege(profilName, vorlage.Name);
            // A layout without earlier receipts gets no result line, and its entries disappear
            // from the new state.
            if (belege.Count == 0) continue;

#pragma warning disable CS0618 // 'Gegentest' ist intern
            var ergebnis = VorlagenPruefDienst.Gegentest(vorlage, belege);
#pragma warning restore CS0618
            var neueFunde = new List<string>();
            foreach (var b in belege)
                neuerStand.Geprueft.Add(vorlage.Name + "|" + Path.GetFileName(b));
            foreach (var abweichung in ergebnis.Anders)
                foreach (var feld in abweichung.Felder)
                {
                    // The key is "layout|file|field", for example "Invoice|a.pdf|Total". One
                    // deviating file with two fields gives two keys, and each is judged on its
                    // own.
                    var schluessel = $"{vorlage.Name}|{abweichung.Datei}|{feld.Feld}";
                    neuerStand.Bekannt.Add(schluessel);
                    // Nur, was schon beim letzten Lauf bekannt war, gilt als durchgesehen.
                    if (geprueft.Contains(vorlage.Name + "|" + abweichung.Datei)
                        && !bekannt.Contains(schluessel))
                        neueFunde.Add($"{abweichung.Datei}: {feld.Feld} "
                            + $"(Soll '{feld.Soll}', jetzt '{feld.Ist}')");
                }
            ergebnisse.Add(new UpdatePruefVorlage(profilName, vorlage.Name,
                ergebnis.Geprueft, neueFunde));

            // Neue Abweichung: dasselbe Mass wie bei einer frischen Abweichung –
            // laenger offen halten, damit die folgenden Belege die Regeln auffrischen.
            if (neueFunde.Count > 0)
            {
                // Max keeps a longer control period that is already running. It never shortens
                // one, even though each new finding asks for only 3 receipts.
                vorlage.KontrolleNoch = Math.Max(vorlage.KontrolleNoch, KontrolleNachAbweichung);
                store.Speichere(vorlage,
                    $"Update-Pr\u00fcfung ({version}): {neueFunde.Count} Abweichung(en) - " +
                    $"die n\u00e4chsten {KontrolleNachAbweichung} Belege zur Kontrolle");
                foreach (var f in neueFunde)
                    Protokoll.Warnung($"Update-Pr\u00fcfung, Vorlage '{vorlage.Name}': {f}");
            }
        }

        // Stand immer fortschreiben: nach diesem Lauf gilt beim nächsten Lauf schon das
        // Nachher dieses Updates als bekannt.
        try
        {
            Directory.CreateDirectory(umgebung.UpdatePruefungOrdner());
            File.WriteAllText(StandPfad(umgebung, profilName), JsonSerializer.Serialize(neuerStand));
            File.WriteAllLines(BerichtDatei(umgebung, profilName),
                Bericht(version, ergebnisse, ersterLauf: stand is null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Protokoll.Warnung($"Update-Prüfung: Stand für '{profilName}' nicht " +
                              $"gespeichert ({ex.Message}).");
        }

        return ergebnisse;
    }

    /// <summary>
    /// Der lesbare Bericht einer Update-Prüfung, je Layout mit den neu abweichenden Fällen.
    /// </summary>
    public static IReadOnlyList<string> Bericht(string version,
        IReadOnlyList<UpdatePruefVorlage> ergebnisse, bool ersterLauf)
    {
        // The time in the header is local time. Its format is dd.MM.yyyy HH:mm.
        var zeilen = new List<string>
        {
            $"Update-Prüfung {DateTime.Now:dd.MM.yyyy HH:mm}, Programmversion {version}",
            ersterLauf
                ? "Erster Lauf: Der heutige Stand wird gemerkt, gemeldet wird ab dem nächsten Update."
                : ergebnisse.All(e => e.NeuAnders.Count == 0)
                    ? "Alle Layouts lesen ihre früheren Belege wie zuvor."
                    : $"{ergebnisse.Count(e => e.NeuAnders.Count > 0)} Layout(s) lesen "
                      + "frühere Belege anders – bitte die nächsten Belege dieser Layouts "
                      + "im Prüffenster besonders genau ansehen.",
        };
        foreach (var e in ergebnisse)
        {
            zeilen.Add($"  {e.Vorlage}: {e.Geprueft} Beleg(e) geprüft, " +
                       (e.NeuAnders.Count == 0 ? "unverändert"
                                               : $"{e.NeuAnders.Count} neu anders"));
            zeilen.AddRange(e.NeuAnders.Select(a => "    " + a));
        }
        return zeilen;
    }
}
