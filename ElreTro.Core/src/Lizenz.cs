using System.Globalization;
using System.Reflection;

namespace ElreTro.Core;

/// <summary>
/// Die Laufzeit- und Kopierschutz-Lizenz (Ticket 027). Drei Zustände: Demo (Ablaufdatum per
/// Build-Metadatum), Vollversion mit Lizenzschlüssel (<c>Lizenz/lizenz.txt</c> im Datenordner)
/// und – ohne Metadatum und ohne Schlüssel – die vollständige Version ohne Ablauf.
/// </summary>
public sealed record Lizenz(Edition Edition, DateOnly? GueltigBis, bool IstDemo)
{
    /// <summary>Keine Einschränkung: Server-Edition ohne Ablauf.</summary>
    public static Lizenz OhneBeschraenkung { get; } = new(Edition.Server, null, false);

    /// <summary>CodeBuild-Metadatum für Demo-Builds: <c>BraritoDemoBis=yyyy-MM-dd</c>.</summary>
    public const string DemoMetadatum = "BraritoDemoBis";

    /// <summary>CodeBuild-Metadatum: Build-Datum des Programms (Ticket 052), <c>BraritoBuildDatum=yyyy-MM-dd</c>.</summary>
    public const string BuildMetadatum = "BraritoBuildDatum";

    /// <summary>Die eingebaute Lizenz aus dem Build-Metadatum des Einstiegs-Programms.</summary>
    private static readonly Lazy<Lizenz> Eingebaut = new(() => Assembly.GetEntryAssembly() is { } assembly
        ? AusMetadaten(assembly)
        : OhneBeschraenkung);

    /// <summary>Nur im asynchronen Ablauf gesetzt (Ticket 027b) – andere Abläufe sehen ihre eigene Lizenz.</summary>
    private static readonly AsyncLocal<Lizenz?> ImAblauf = new();

    /// <summary>Setzt die Lizenz für den aktuellen asynchronen Ablauf; beim Freigeben gilt wieder die vorige.</summary>
    public static IDisposable FuerAblauf(Lizenz lizenz)
    {
        // The previous value is captured so nested calls restore correctly when disposed in
        // reverse order; the AsyncLocal value stays confined to this asynchronous flow and its
        // children.
        var vorher = Lizenz.ImAblauf.Value;
        Lizenz.ImAblauf.Value = lizenz;
        return new Zuruecksetzen(() => Lizenz.ImAblauf.Value = vorher);
    }

    /// <summary>
    /// Die Lizenz: im asynchronen Ablauf die dort gesetzte (Ticket 027b); sonst aus dem Schlüssel
    /// im Datenordner oder eingebaut.
    /// </summary>
    public static Lizenz Von(Arbeitsumgebung umgebung) => ImAblauf.Value ?? AusDatei(umgebung);

    /// <summary>Die Schlüsseldatei im Datenordner der Umgebung (Ticket 029).</summary>
    public static string SchluesselDatei(Arbeitsumgebung umgebung) => SchluesselDateiIn(umgebung.DatenBasis());

    /// <summary>Die Schlüsseldatei im angegebenen Datenordner (Ticket 029).</summary>
    public static string SchluesselDateiIn(string datenordner) => Path.Combine(datenordner, "Lizenz", "lizenz.txt");

    /// <summary>Eine Lizenz aus dem Schlüssel-Text (Datei oder Zwischenablage); ungültig mit der Meldung.</summary>
    public static Lizenz AusText(string text) =>
        LizenzSchluessel.TryLese(text, out var lizenz, out var fehler)
            ? lizenz
            : Eingebaut.Value with { Fehler = fehler };

    /// <summary>Den Schlüssel in den Datenordner schreiben (aus Datei oder Zwischenablage); ungültige Schlüssel werden nicht gespeichert.</summary>
    public static bool SpeichereSchluessel(Arbeitsumgebung umgebung, string text, out Lizenz lizenz)
    {
        lizenz = AusText(text);
        // Only keys that parsed are written, so an invalid text never replaces an existing valid
        // key file.
        if (!lizenz.HatSchluessel) return false;

        var datei = SchluesselDatei(umgebung);
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        // The normalised key from the parsed licence is stored, not the raw input text.
        File.WriteAllText(datei, lizenz.Schluessel + Environment.NewLine);
        return true;
    }

    private static Lizenz AusDatei(Arbeitsumgebung umgebung)
    {
        var datei = SchluesselDatei(umgebung);
        DateTime zeit;
        try
        {
            zeit = File.Exists(datei) ? File.GetLastWriteTimeUtc(datei) : DateTime.MinValue;
        }
        catch (IOException) { zeit = DateTime.MinValue; }
        catch (UnauthorizedAccessException) { zeit = DateTime.MinValue; }

        // Ticket 027: einmal lesen und prüfen, bis sich die Datei ändert.
        lock (Sperre)
        {
            // Cached result is reused only while both the path and the file's UTC write time are
            // unchanged; a new key file, a changed data folder or a missing file invalidates it.
            // DateTime.MinValue stands for "no file or not readable".
            if (Geladen is { } geladen && geladen.Datei == datei && geladen.Geaendert == zeit)
                return geladen.Lizenz;

            Lizenz ergebnis;
            try
            {
                // Without a key file the built-in licence applies; a file with an invalid key
                // yields the built-in licence with Fehler set, so the notice can report why.
                ergebnis = zeit == DateTime.MinValue ? Eingebaut.Value : AusText(File.ReadAllText(datei));
            }
            catch (IOException ex)
            {
                ergebnis = Eingebaut.Value with { Fehler = "Die Lizenzdatei ist nicht lesbar: " + ex.Message };
            }
            catch (UnauthorizedAccessException ex)
            {
                ergebnis = Eingebaut.Value with { Fehler = "Die Lizenzdatei ist nicht lesbar: " + ex.Message };
            }

            // Read errors are cached as well, so a broken file is not reread until its write time
            // changes.
            Geladen = (datei, zeit, ergebnis);
            return ergebnis;
        }
    }

    private static readonly Lock Sperre = new();
    private static (string Datei, DateTime Geaendert, Lizenz Lizenz)? Geladen;

    /// <summary>Die Lizenz aus dem Assembly-Metadatum <c>BraritoDemoBis</c>; ohne gültiges Datum ohne Beschränkung.</summary>
    public static Lizenz AusMetadaten(Assembly assembly)
    {
        var wert = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == DemoMetadatum)?.Value;

        // A missing or malformed date in the metadata gives the unrestricted licence rather than a
        // demo.
        return DateOnly.TryParseExact(wert, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum)
            ? new Lizenz(Edition.Server, datum, IstDemo: true)
            : OhneBeschraenkung;
    }

    /// <summary>
    /// Expiry is exclusive: on the GueltigBis day itself the licence is still valid.
    /// </summary>
    public bool IstAbgelaufen(DateOnly heute) => GueltigBis is { } bis && heute > bis;

    /// <summary>
    /// Only reads or writes the date stamp when there is an expiry date at all.
    /// </summary>
    public bool IstAbgelaufen(Arbeitsumgebung umgebung) => GueltigBis.HasValue && IstAbgelaufen(Heute(umgebung));

    /// <summary>Build-Datum des Programms (Ticket 052, CodeBuild-Metadatum <c>BraritoBuildDatum</c>);
    /// im asynchronen Ablauf das dort gesetzte.</summary>
    public static DateOnly? BuildDatum => BuildDatumImAblauf.Value ?? EingebautesBuildDatum.Value;

    /// <summary>Das Build-Datum des Einstiegs-Programms.</summary>
    private static readonly Lazy<DateOnly?> EingebautesBuildDatum = new(() =>
        Assembly.GetEntryAssembly() is { } assembly ? BuildDatumAus(assembly) : null);

    /// <summary>Das im asynchronen Ablauf gesetzte Build-Datum.</summary>
    private static readonly AsyncLocal<DateOnly?> BuildDatumImAblauf = new();

    /// <summary>Setzt das Build-Datum für den aktuellen asynchronen Ablauf; beim Freigeben gilt wieder das vorige.</summary>
    public static IDisposable FuerBuildDatum(DateOnly datum)
    {
        var vorher = BuildDatumImAblauf.Value;
        BuildDatumImAblauf.Value = datum;
        return new Zuruecksetzen(() => BuildDatumImAblauf.Value = vorher);
    }

    /// <summary>Das Build-Datum aus den Assembly-Metadaten (<c>BraritoBuildDatum=yyyy-MM-dd</c>);
    /// <c>null</c> bei Programmen ohne Kennung.</summary>
    public static DateOnly? BuildDatumAus(Assembly assembly)
    {
        var wert = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == BuildMetadatum)?.Value;

        if (!DateOnly.TryParseExact(wert, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum))
            return null;

        return datum;
    }

    /// <summary>Hat eine lizenzierte Installation eine Programmversion, deren Build-Datum nach dem
    /// der Update-Verträge liegt (Ticket 052/031)? Ohne Schlüssel nie.</summary>
    public bool UpdatesAbgelaufen(DateOnly? buildDatum) =>
        HatSchluessel && UpdatesBis is { } bis && buildDatum is { } gebaut && gebaut > bis;

    /// <summary>Der Hinweistext, wenn <see cref="UpdatesAbgelaufen"/> (Ticket 052/031).</summary>
    public string UpdatesAbgelaufenText(DateOnly buildDatum)
    {
        return $"Diese Programmversion ist vom {buildDatum.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}, die Updates " +
               $"Ihrer Lizenz liefen bis {UpdatesBis?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} – es wurde keine " +
               "E-Rechnung erstellt. Der Beleg bleibt erhalten. Bitte die Wartung verlängern oder die vorige Version installieren.";
    }

    /// <summary>Höchster Abstand in Jahren, um den das gemerkte Datum nach dem Build-Datum liegen darf.</summary>
    public const int HoechstensJahreNachBuild = 2;

    /// <summary>Tage, die eine Firma nach der letzten passenden Prüfung weiterläuft, wenn ihre Kennung
    /// nicht mehr passt (Ticket 032).</summary>
    public const int Uebergangsfrist = 90;

    /// <summary>Die Lizenznummer aus dem Schlüssel; 0 bei der eingebauten Lizenz.</summary>
    public uint Lizenznummer { get; init; }

    /// <summary>Wie die Lizenz entstanden ist (Ticket 049): Kauflizenz, Kulanzlizenz oder Testlizenz.</summary>
    public LizenzArt Art { get; init; }

    /// <summary>Zulässige Arbeitsplätze, mit Schlüssel (Ticket 065).</summary>
    public int Arbeitsplaetze { get; init; }

    /// <summary>Zulässige Firmen, mit Schlüssel (Ticket 032).</summary>
    public int Firmen { get; init; }

    /// <summary>Freigeschaltete Funktionen (Ticket 055).</summary>
    public Modul Module { get; init; } = Modul.Alle;

    /// <summary>Bis wann Programmversionen mit einem Build-Datum bis dahin laufen (Ticket 052): die
    /// Update-Verträge einer lizenzierten Installation (Ticket 031). Ohne Schlüssel gelten die Updates immer.</summary>
    public DateOnly? UpdatesBis { get; init; }

    /// <summary>Für welches Programm die Lizenz gilt (Ticket 034).</summary>
    public Produkt Produkt { get; init; }

    /// <summary>Der Lizenznehmer, nur zur Anzeige (Ticket 028) – die Wirkung liegt in der Kennung (Ticket 032).</summary>
    public string Lizenznehmer { get; init; } = "";

    /// <summary>Die Prüfsummen der im Schlüssel genannten Kennungen (Ticket 032): USt-IdNr. oder
    /// Steuernummer jeder freigeschalteten Firma; leer bei der eingebauten Lizenz (kein Firmenbezug).</summary>
    public IReadOnlyList<string> KennungsPruefsummen { get; init; } = [];

    public string? Schluessel { get; init; }

    /// <summary>Warum ein vorhandener Schlüssel nicht galt (wird beim Laden gemerkt, Ticket 029).</summary>
    public string Fehler { get; init; } = "";

    public bool HatSchluessel => Schluessel is not null;

    /// <summary>Das heutige Datum, nie vor dem zuletzt gemerkten (Schutz gegen zurückgestellte Uhren).</summary>
    /// <param name="umgebung">Die Arbeitsplatz-Kennung aus dem Datenordner (Ticket 065, Stempel je Arbeitsplatz).</param>
    public static DateOnly Heute(Arbeitsumgebung umgebung)
    {
        return Lizenz.Heute(umgebung, DateOnly.FromDateTime(DateTime.Now), BuildDatum);
    }

    /// <param name="gebaut">Das Build-Datum des Programms (Ticket 052): ein gemerktes Datum mehr als
    /// <see cref="HoechstensJahreNachBuild"/> Jahre danach gilt als Uhrfehler.</param>
    internal static DateOnly Heute(Arbeitsumgebung umgebung, DateOnly heute, DateOnly? gebaut)
    {
        // Stempel je Arbeitsplatz (Ticket 065).
        var datei = Path.Combine(umgebung.ArbeitsplatzBasis(), StandDateiName);
        try
        {
            // A stamp is only used when it is today or later than the clock, so the date never
            // moves backwards when the clock is set back. Example: stamp 2025-03-10, clock
            // 2025-03-01, result 2025-03-10.
            if (File.Exists(datei) && DateOnly.TryParseExact(File.ReadAllText(datei).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var stempel) && stempel >= heute)
            {
                // A future stamp counts only within HoechstensJahreNachBuild years after the build
                // date; with build 2024-05-01 any stamp after 2026-05-01 is treated as a clock
                // fault and the clock wins again. Without a build date every later stamp is kept.
                if (stempel == heute || gebaut is null || stempel <= gebaut.Value.AddYears(HoechstensJahreNachBuild))
                    return stempel;

                Protokoll.Warnung($"Lizenz: Das gemerkte Datum {stempel:yyyy-MM-dd} liegt mehr als {HoechstensJahreNachBuild} Jahre nach dem " +
                    $"Erstelldatum des Programms ({gebaut.Value:yyyy-MM-dd}) – Uhrfehler, es gilt wieder die Uhr ({heute:yyyy-MM-dd}).");
            }

            // Reached when there is no stamp, it is unreadable, older than today or rejected; the
            // stamp is then overwritten with today. Read and write failures are swallowed so a
            // locked or read-only folder still yields the clock date.
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            File.WriteAllText(datei, heute.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        return heute;
    }

    /// <summary>Die verbleibenden Tage bis einschließlich <see cref="GueltigBis"/>; null ohne Ablauf.</summary>
    public int? RestTage(DateOnly heute) =>
        GueltigBis is { } bis ? Math.Max(0, bis.DayNumber - heute.DayNumber + 1) : null;

    /// <summary>
    /// Without a key every module is enabled; with a key all requested flag bits must be set.
    /// </summary>
    public bool Hat(Modul modul) => !HatSchluessel || (Module & modul) == modul;

    /// <summary>Der Hinweistext für Ausweis und Auswertung (Ticket 028/002); leer ohne Ablauf.</summary>
    public string Hinweis(DateOnly heute) =>
        GueltigBis is { } bis && (IstDemo || HatSchluessel)
            ? IstAbgelaufen(heute) ? AbgelaufenText()
              : RestTage(heute) is { } rest && !(HatSchluessel && Art != LizenzArt.Kulanz && rest > 30)
                ? $"{Bezeichnung()} – gültig bis {bis.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} (noch {rest} {(rest == 1 ? "Tag" : "Tage")})."
                : ""
            : "";

    /// <summary>"Kauflizenz", "Jahreslizenz" oder "Kulanzlizenz" (Ticket 049); ohne Schlüssel "Vollversion" bzw. "Demoversion".</summary>
    public string Bezeichnung() => HatSchluessel ? Bezeichnung(Art) : IstDemo ? "Demoversion" : "Vollversion";

    public static string Bezeichnung(LizenzArt art) => art switch
    {
        LizenzArt.Kauf => "Kauflizenz",
        LizenzArt.Jahr => "Jahreslizenz",
        LizenzArt.Kulanz => "Kulanzlizenz",
        LizenzArt.Test => "Testlizenz",
        _ => "Partnerlizenz",
    };

    public string AbgelaufenText()
    {
        var bis = GueltigBis?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";
        return IstDemo
            ? $"Die Demoversion ist am {bis} abgelaufen – es wurde keine E-Rechnung erstellt. Der Beleg bleibt erhalten; mit der Vollversion lässt er sich erstellen."
            : $"Die {Bezeichnung()} ist am {bis} abgelaufen – es wurde keine E-Rechnung erstellt. " +
              "Der Beleg bleibt erhalten; mit einem neuen Lizenzschlüssel lässt er sich erstellen.";
    }

    /// <summary>
    /// Ob die Lizenz für die Firma gilt (Ticket 028, Firmenkennung – Ticket 032): der Schlüssel
    /// nennt jede freigeschaltete USt-IdNr. (ohne USt-IdNr. die Steuernummer). Die eingebaute Lizenz und
    /// Schlüssel ohne Kennung entfallen die Firmenprüfung. Passt die Kennung nicht mehr, läuft die Firma
    /// ab der letzten passenden Prüfung noch <see cref="Uebergangsfrist"/> Tage weiter.
    /// </summary>
    public FirmenPruefung PruefeFirma(Stammdaten stammdaten, string firmenOrdner, DateOnly heute)
    {
        ArgumentNullException.ThrowIfNull(stammdaten);

        // Keys without identifiers and the built-in licence skip the firm check entirely and write
        // no firm stamp.
        if (KennungsPruefsummen.Count == 0)
            return FirmenPruefung.Passt;
        if (PasstKennung(stammdaten))
        {
            // The match date is remembered so a later change of VAT ID or tax number starts the
            // grace period from here.
            MerkePassend(Path.Combine(firmenOrdner, FirmenStandDateiName), heute);
            return FirmenPruefung.Passt;
        }

        // The grace period counts from the last day the identifier matched, not from the change.
        // Example: matched on day 100, today day 150, Uebergangsfrist 90 gives 40 days left; from
        // day 190 on the firm is refused. A stamp later than today is ignored so a forward-dated
        // file cannot extend the period.
        if (ZuletztPassend(Path.Combine(firmenOrdner, FirmenStandDateiName)) is { } passend && passend <= heute && heute.DayNumber - passend.DayNumber < Lizenz.Uebergangsfrist)
        {
            var rest = Lizenz.Uebergangsfrist - (heute.DayNumber - passend.DayNumber);
            // If the key holds the tax number but the firm now also has a VAT ID, PasstKennung
            // only compares the VAT ID, so this case lands in the grace period with its own
            // message.
            var ursache = Enthaelt(stammdaten.Steuernummer)
                ? "Der Lizenzschlüssel nennt nur die Steuernummer der Firma; seit sie eine USt-IdNr. hat, zählt nur diese."
                : "Die USt-IdNr. bzw. Steuernummer der Firma hat sich geändert.";
            return new(true, $"{ursache} Bitte kostenlos einen angepassten " +
                                   $"Lizenzschlüssel anfordern – bis dahin läuft die Firma noch {rest} {(rest == 1 ? "Tag" : "Tage")} weiter.");
        }

        // The message names the VAT ID if present, otherwise the tax number, matching the
        // precedence used for the comparison.
        var ausweis = !string.IsNullOrWhiteSpace(stammdaten.UStIdNr) ? "USt-IdNr. " + stammdaten.UStIdNr.Trim()
                    : !string.IsNullOrWhiteSpace(stammdaten.Steuernummer) ? "Steuernummer " + stammdaten.Steuernummer.Trim()
                    : "ohne USt-IdNr. und Steuernummer";
        return new(false,
            $"Die Firma {stammdaten.AbsenderName} ({ausweis}) ist in der Lizenz nicht enthalten – es wurde keine " +
            "E-Rechnung erstellt. Der Beleg bleibt erhalten; eine weitere Firma lässt sich zur Lizenz hinzubuchen.");
    }

    /// <summary>Nur die Zugehörigkeit der Firma, ohne Übergangsfrist und ohne Firmenstempel.</summary>
    public bool EnthaeltFirma(Stammdaten stammdaten)
    {
        ArgumentNullException.ThrowIfNull(stammdaten);
        return KennungsPruefsummen.Count == 0 || PasstKennung(stammdaten);
    }

    private bool PasstKennung(Stammdaten stammdaten)
    {
        // Ticket 032/395: vorhandene USt-IdNr. immer vorrangig / ohne USt-IdNr.: nur die Steuernummer gilt
        return LizenzSchluessel.Pruefsumme(stammdaten.UStIdNr).Length > 0 ? Enthaelt(stammdaten.UStIdNr) : Enthaelt(stammdaten.Steuernummer);
    }

    /// <summary>Der Hinweis für die Hauptansicht (Ticket 028): Lizenz, Ablauf, Updates und Schlüsselfehler.</summary>
    public string UebersichtHinweis(DateOnly heute)
    {
        var hinweis = Hinweis(heute);
        if (BuildDatum is { } gebaut && UpdatesAbgelaufen(gebaut))
            hinweis = hinweis.Length == 0 ? UpdatesAbgelaufenText(gebaut) : hinweis + Environment.NewLine + UpdatesAbgelaufenText(gebaut);

        // A key error comes first so it stays visible, followed by any expiry or update notice.
        return Fehler.Length == 0 ? hinweis : "Der gespeicherte Lizenzschlüssel gilt nicht: " + Fehler + (hinweis.Length > 0 ? Environment.NewLine + hinweis : "");
    }

    private bool Enthaelt(string kennung)
    {
        var zeichen = LizenzSchluessel.Pruefsumme(kennung);
        // An empty checksum never matches, so an empty identifier cannot match an empty entry.
        return zeichen is { Length: > 0 } && KennungsPruefsummen!.Contains(zeichen);
    }

    /// <summary>Der Tag, an dem die Firma zuletzt passte (Ticket 032); null ohne lesbaren Stempel.</summary>
    private static DateOnly? ZuletztPassend(string datei)
    {
        try
        {
            return File.Exists(datei) && DateOnly.TryParseExact(File.ReadAllText(datei).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var passend) ? passend : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Nur ändern, wenn der Tag sich ändert – kein Schreiben je Start.</summary>
    private static void MerkePassend(string datei, DateOnly heute)
    {
        // Skips writing when the stamp already shows today, avoiding a disk write on every check.
        if (ZuletztPassend(datei) == heute)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            File.WriteAllText(datei, heute.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public const string StandDateiName = "lizenz-stand.txt";
    public const string FirmenStandDateiName = "lizenz-firma.txt";

    private sealed class Zuruecksetzen(Action aktion) : IDisposable
    {
        public void Dispose() => aktion();
    }
}
