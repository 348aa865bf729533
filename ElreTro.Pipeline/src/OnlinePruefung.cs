using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using ElreTro.Core;

namespace ElreTro.Pipeline;

/// <summary>
/// Online-Update für Arbeitsplätze ohne gemeinsames Netzlaufwerk.
///
/// Die Versionsdatei auf dem Update-Server nennt Version, Setup-Datei und deren
/// SHA-256-Summe. Das Setup wird erst nach Prüfung von Größe, Prüfsumme und Signatur
/// im Verteilungsordner bereitgelegt, lokal oder im Datenordner für alle PCs.
/// </summary>
public sealed record OnlinePruefung(DateTime ZeitUtc, string Ergebnis, bool Fehler = false);

public static class OnlineUpdate
{
  public const string StandardAdresse = "https://updates.example/zugferd/";
  public const string KanalAlle = "alle";
  public const string KanalTest = "test";
  public const string EinstellungenDateiName = "updates.json";
  public const string StatusDateiName = "update-suche.json";
  public const string VersionsDateiName = "version.json";

  /// <summary>
  /// Setup hat eine feste Obergrenze. Ohne sie könnte eine endlose Antwort den Datenordner füllen.
  /// Reale Setups bleiben weit darunter.
  /// </summary>
  public const long HoechstGroesse = 1024L * 1024 * 1024;

  /// <summary>Zwischen zwei Suchen vergehen mindestens diese Abstände.</summary>
  public static readonly TimeSpan Abstand = TimeSpan.FromDays(1);

  public static readonly TimeSpan AbstandNachFehler = TimeSpan.FromHours(4);

  private static readonly JsonSerializerOptions Indentiert = new() { WriteIndented = true };

  public static string EinstellungenDatei(Arbeitsumgebung umgebung)
    => Path.Combine(umgebung.DatenBasis(), EinstellungenDateiName);

  /// <summary>Der Zustand ist je Arbeitsplatz, nicht Teil der geteilten Daten.</summary>
  public static string StatusDatei(Arbeitsumgebung umgebung)
    => Path.Combine(umgebung.ArbeitsplatzBasis(), StatusDateiName);

  /// <summary>
  /// Ort der heruntergeladenen Setups. Bewusst nicht im Datenordner: Die geteilte
  /// Verteilung liegt auf derselben Freigabe, und Update-Zustand gehört je Arbeitsplatz.
  /// </summary>
  public static string LadeOrdner(Arbeitsumgebung umgebung)
    => Path.Combine(umgebung.ArbeitsplatzBasis(), "Update-Download");

  public static UpdateEinstellungen LeseEinstellungen(Arbeitsumgebung umgebung)
  {
    try
    {
      string datei = EinstellungenDatei(umgebung);
      return File.Exists(datei)
        ? JsonSerializer.Deserialize<UpdateEinstellungen>(File.ReadAllText(datei)) ?? new UpdateEinstellungen()
        : new UpdateEinstellungen();
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
    {
      return new UpdateEinstellungen();
    }
  }

  public static void SchreibeEinstellungen(Arbeitsumgebung umgebung, UpdateEinstellungen einstellungen)
  {
    var datei = EinstellungenDatei(umgebung);
    using var sperre = DateiSicher.Sperre(datei);
    DateiSicher.SchreibeText(datei, JsonSerializer.Serialize(einstellungen, Indentiert));
  }

  public static OnlinePruefung? LetztePruefung(Arbeitsumgebung umgebung)
  {
    try
    {
      string datei = StatusDatei(umgebung);
      return File.Exists(datei)
        ? JsonSerializer.Deserialize<OnlinePruefung>(File.ReadAllText(datei))
        : null;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
    {
      return null;
    }
  }

  /// <summary>
  /// Sucht im Hintergrund nach einer neueren Verteilung. Der Rückgabewert nennt,
  /// was geschehen ist. Fehler sind dabei ein normaler Ausgang. Prüfung, Ergebnis und
  /// Abstand werden als Datei abgelegt.
  /// </summary>
  public static string? Suchen(
    Arbeitsumgebung umgebung,
    IUpdateAbruf? abruf = null,
    Func<string, string?>? signaturPruefen = null,
    string? eigeneVersion = null,
    DateTime? jetztUtc = null,
    bool sofort = false,
    IProgress<UpdateFortschritt>? fortschritt = null,
    CancellationToken abbruch = default)
  {
    var einstellungen = LeseEinstellungen(umgebung);
    // An on-demand search runs even when automatic updates are switched off.
    if (!einstellungen.Aktiv && !sofort)
      return null;

    var jetzt = jetztUtc ?? DateTime.UtcNow;

    if (!sofort)
    {
      var letzte = LetztePruefung(umgebung);
      // A last check time in the future (clock set back) does not block the search, so a wrong
      // timestamp cannot suppress updates indefinitely.
      if (letzte is not null && jetzt - letzte.ZeitUtc < (letzte.Fehler ? AbstandNachFehler : Abstand)
        && letzte.ZeitUtc <= jetzt)
      {
        return null;
      }
    }

    OnlinePruefung ergebnis;

    try
    {
      ergebnis = new OnlinePruefung(
        jetzt,
        SucheUndLege(
        umgebung,
        einstellungen,
        abruf ?? new HttpUpdateAbruf(),
        signaturPruefen ?? SetupSignatur.Pruefe,
        ArbeitsplatzRegister.SaubereVersion(eigeneVersion ?? ProgrammVersion.Aktuell()),
        fortschritt,
        abbruch));
    }
    catch (UpdateAbgelehntException ex)
    {
      ergebnis = new OnlinePruefung(jetzt, ex.Message, Fehler: true);
      Protokoll.Warnung($"Update aus dem Internet abgelehnt: {ex.Message}");
    }
    catch (Exception ex) when (ex is
      IOException or UnauthorizedAccessException or HttpRequestException
      or JsonException or System.Security.Cryptography.CryptographicException
      or UriFormatException or TaskCanceledException or OperationCanceledException
      or InvalidOperationException)
    {
      ergebnis = new OnlinePruefung(
        jetzt,
        $"Der Update-Server war nicht erreichbar: {Grund(ex)}", Fehler: true);
    }
    finally
    {
      // The download folder is deleted after every attempt, successful or not, because Lege has
      // already copied the setup out of it; under a redirected folder it is left alone.
      if (OrdnerUmleitung.Finde(umgebung.Basis, LadeOrdner(umgebung)) is null)
        Aufraeumen(LadeOrdner(umgebung));
    }

    try
    {
      // The status is written even after a failure, so the shorter retry interval applies to the
      // next scheduled search.
      DateiSicher.SchreibeText(
        StatusDatei(umgebung),
        JsonSerializer.Serialize(ergebnis, Indentiert));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      Protokoll.Warnung($"Ergebnis der Update-Suche nicht gespeichert: {ex.Message}");
    }

    return $"Update-Suche: {ergebnis.Ergebnis}";
  }

  /// <summary>
  /// Mit der innersten Ursache. "HTTP-Fehler" nennt nicht, ob DNS, Zertifikat oder
  /// Firewall scheitern.
  /// </summary>
  internal static string Grund(Exception ex)
  {
    var wurzel = ex;
    while (wurzel.InnerException is not null) wurzel = wurzel.InnerException;

    // Gar nicht mehr anhängen, wenn die innerste Ursache nichts Neues nennt.
    string zusatz = wurzel == ex ? string.Empty : $" ({wurzel.Message.TrimEnd('.')})";
    return ex switch
    {
      HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }
        => $"Das Sicherheitszertifikat des Servers wurde nicht angenommen{zusatz}. "
         + "Meist passt das Zertifikat nicht zur Adresse oder ist abgelaufen.",
      HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }
        => $"Die Adresse ist unbekannt (kein Internet oder DNS-Problem){zusatz}.",
      HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError }
        => $"Keine Verbindung (Firewall, Proxy oder kein Internet){zusatz}.",
      TaskCanceledException or OperationCanceledException => "Zeitüberschreitung.",
      _ => $"{ex.Message}{zusatz}"
    };
  }

  /// <summary>Null aus der Versionsdatei ist kein Fehler: Es gibt nichts zu tun.</summary>
  private static string SucheUndLege(
    Arbeitsumgebung umgebung,
    UpdateEinstellungen einstellungen,
    IUpdateAbruf abruf,
    Func<string, string?> signaturPruefen,
    string eigene,
    IProgress<UpdateFortschritt>? fortschritt,
    CancellationToken abbruch)
  {
    fortschritt?.Report(new UpdateFortschritt(UpdatePhase.Suche));

    var basis = ServerAdresse(einstellungen);
    var (stand, adresse) = NeuesterStand(abruf, basis, einstellungen.IstTestgruppe, abbruch);

    // Eine Suche ohne Ergebnis ist ausdrücklich ausgewiesen.
    if (ArbeitsplatzRegister.Vergleiche(stand.Version, eigene) <= 0)
      return $"Version {eigene} ist aktuell.";

    var gemeinsam = umgebung.GewaehlterDatenordner() is not null;
    var zielOrdner = gemeinsam
      ? ProgrammVerteilung.GemeinsamerOrdner(umgebung)
      : ProgrammVerteilung.LokalerOrdner(umgebung);
    var bereit = ProgrammVerteilung.LeseStand(zielOrdner);
    // An equal or newer setup already staged in the target folder is not downloaded again.
    if (bereit is not null && ArbeitsplatzRegister.Vergleiche(bereit.Version, stand.Version) >= 0)
      return $"Version {bereit.Version} liegt schon bereit.";

    // A SHA-256 digest is 32 bytes, so exactly 64 hex characters.
    if (stand.Sha256.Length != 64 || !IstHex(stand.Sha256))
      throw new UpdateAbgelehntException("Die Versionsdatei nennt keine gültige Prüfsumme.");
    // Size is optional; when given it must be in 1..HoechstGroesse, otherwise the download limit
    // falls back to HoechstGroesse.
    if (stand.Groesse is { } groesse && (groesse <= 0 || groesse > HoechstGroesse))
      throw new UpdateAbgelehntException("Die Versionsdatei nennt eine unplausible Größe.");

    // Die Setup-Adresse kommt aus der Versionsdatei. Ein http-Link darf dort
    // nicht durchgehen.
    var quelle = new Uri(adresse, stand.Datei);
    if (quelle.Scheme != Uri.UriSchemeHttps)
      throw new UpdateAbgelehntException("Das Setup liegt nicht unter einer https-Adresse.");

    var ordner = LadeOrdner(umgebung);
    // Ausgelagert unter einem verbotenen Pfad darf der Download erst recht nicht
    // starten (Entwicklungs-Ordnerumleitung).
    foreach (var zu in gemeinsam ? new[] { ordner } : new[] { ordner, zielOrdner })
    {
      if (OrdnerUmleitung.Finde(umgebung.Basis, zu) is { } verboten)
        throw new UpdateAbgelehntException(OrdnerUmleitung.Meldung(verboten, "Herunterladen des Updates"));
    }

    Directory.CreateDirectory(ordner);
    var datei = Path.Combine(ordner, "BRARITO-ZUGFeRD-Drucker-Setup.exe");

    fortschritt?.Report(new UpdateFortschritt(UpdatePhase.Laden, stand.Version, 0, stand.Groesse));
    abruf.HoleDatei(quelle, datei, stand.Groesse ?? HoechstGroesse,
      fortschritt is null ? null : geladen => fortschritt.Report(
        new UpdateFortschritt(UpdatePhase.Laden, stand.Version, geladen, stand.Groesse)),
      abbruch);
    fortschritt?.Report(new UpdateFortschritt(UpdatePhase.Pruefen, stand.Version));

    // The size check runs before hashing so an incomplete file is rejected with a clearer message.
    if (stand.Groesse is { } laenge && new FileInfo(datei).Length != laenge)
      throw new UpdateAbgelehntException("Das heruntergeladene Setup hat nicht die angekündigte Größe.");

    var pruefsumme = Pruefsumme(datei);
    if (!string.Equals(pruefsumme, stand.Sha256, StringComparison.OrdinalIgnoreCase))
      throw new UpdateAbgelehntException("Die Prüfsumme des heruntergeladenen Setups stimmt nicht.");

    // The signature check returns null on success and an error text otherwise.
    if (signaturPruefen(datei) is { } fehler)
      throw new UpdateAbgelehntException(fehler);

    Lege(
      zielOrdner,
      datei,
      new SetupStand(
        ArbeitsplatzRegister.SaubereVersion(stand.Version),
        pruefsumme,
        $"{Arbeitsplatz.Rechner} (Internet)",
        DateTime.UtcNow,
        stand.Erstellt));

    return gemeinsam
      ? $"Version {stand.Version} heruntergeladen und für alle PCs im Datenordner abgelegt."
      : $"Version {stand.Version} heruntergeladen und bereitgelegt.";
  }

  /// <summary>
  /// Im Testkanal ist vorbereitete Software die untere Grenze. Ist dort nichts
  /// Neueres oder ist der Teststand nicht lesbar, gilt der Produktivstand.
  /// </summary>
  private static (OnlineStand Stand, Uri Verteilung) NeuesterStand(
    IUpdateAbruf abruf, Uri basis, bool test, CancellationToken abbruch)
  {
    var produktiv = LeseVersion(abruf, new Uri(basis, $"{KanalAlle}/{VersionsDateiName}"), abbruch);
    if (!test)
      return produktiv;

    try
    {
      // Any failure reading the test channel falls back to the already loaded productive state;
      // other exception types still propagate.
      var testversion = LeseVersion(abruf, new Uri(basis, $"{KanalTest}/{VersionsDateiName}"), abbruch);

      // On equal versions the test channel wins, so its setup file is used.
      return ArbeitsplatzRegister.Vergleiche(testversion.Stand.Version, produktiv.Stand.Version) >= 0
        ? testversion : produktiv;
    }
    catch (Exception ex) when (ex is HttpRequestException or JsonException or UpdateAbgelehntException)
    {
      return produktiv;
    }
  }

  private static (OnlineStand Stand, Uri Verteilung) LeseVersion(
    IUpdateAbruf abruf, Uri adresse, CancellationToken abbruch)
  {
    var stand = JsonSerializer.Deserialize<OnlineStand>(abruf.HoleText(adresse, abbruch));
    if (stand is not { Version.Length: > 0, Datei.Length: > 0, Sha256.Length: > 0 })
      throw new UpdateAbgelehntException("Die Versionsdatei auf dem Update-Server ist unvollständig.");

    return (stand, adresse);
  }

  public static Uri ServerAdresse(UpdateEinstellungen einstellungen)
  {
    var text = string.IsNullOrWhiteSpace(einstellungen.Adresse) ? StandardAdresse : einstellungen.Adresse.Trim();
    // Without a trailing slash, new Uri(basis, "alle/...") would replace the last path segment
    // instead of appending to it.
    if (!text.EndsWith('/')) text += '/';

    var adresse = new Uri(text, UriKind.Absolute);

    if (adresse.Scheme != Uri.UriSchemeHttps)
      throw new UpdateAbgelehntException("Der Update-Server muss eine https-Adresse haben.");

    return adresse;
  }

  private static void Lege(string ordner, string setup, SetupStand stand)
  {
    Directory.CreateDirectory(ordner);
    var standDatei = Path.Combine(ordner, "setup.json");
    // The lock on setup.json serializes PCs staging into the same shared folder; the version is
    // re-read under the lock because another PC may have staged meanwhile.
    using var sperre = DateiSicher.Sperre(standDatei);

    var bereit = ProgrammVerteilung.LeseStand(ordner);
    if (bereit is not null && ArbeitsplatzRegister.Vergleiche(bereit.Version, stand.Version) >= 0)
      return;

    // The setup is copied before setup.json is written, so a reader never sees a state entry
    // without its file.
    DateiSicher.Kopiere(setup, Path.Combine(ordner, "BRARITO-ZUGFeRD-Drucker-Setup.exe"));
    DateiSicher.SchreibeText(standDatei, JsonSerializer.Serialize(stand, Indentiert));
  }

  /// <summary>Vergebliche Downloads nicht liegen lassen.</summary>
  private static void Aufraeumen(string ordner)
  {
    try { if (Directory.Exists(ordner)) Directory.Delete(ordner, recursive: true); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
  }

  private static bool IstHex(string text)
  {
    foreach (char zeichen in text)
      if (!Uri.IsHexDigit(zeichen))
        return false;

    return true;
  }

  private static string Pruefsumme(string datei)
  {
    using var strom = File.OpenRead(datei);
    // ToHexString yields upper case; the comparison with the version file is therefore
    // case-insensitive.
    return Convert.ToHexString(SHA256.HashData(strom));
  }
}

/// <summary>
/// Ablehnung aus Sicherheitsgründen. Anders als der normale "Server nicht erreichbar"-Fehler
/// wird sie als Warnung protokolliert.
/// </summary>
public sealed class UpdateAbgelehntException : Exception
{
  public UpdateAbgelehntException() { }
  public UpdateAbgelehntException(string message) : base(message) { }
  public UpdateAbgelehntException(string message, Exception inner) : base(message, inner) { }
}

public sealed class HttpUpdateAbruf : IUpdateAbruf
{
  /// <summary>
  /// One shared client for all calls; PooledConnectionLifetime lets long-lived connections pick up
  /// DNS changes.
  /// </summary>
  private static readonly HttpClient Client = Erzeuge();

  private static HttpClient Erzeuge()
  {
    // Ohne gesetzten User-Agent lehnen einige Server die Anfrage ab (403).
    var client = new HttpClient(new SocketsHttpHandler
    {
      // Eine weiterleitung nach http wäre der stille Abstieg, den wir vermeiden wollen
      AllowAutoRedirect = false,
      PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
      // Covers the request up to the headers only; HoleText and HoleDatei apply it again to the
      // body read, so a large setup must arrive within 30 minutes.
      Timeout = TimeSpan.FromMinutes(30)
    };
    client.DefaultRequestHeaders.UserAgent.ParseAdd(
      "BRARITO-ZUGFeRD-Drucker/" + ArbeitsplatzRegister.SaubereVersion(ProgrammVersion.Aktuell()));
    return client;
  }

  /// <summary>Eine Versionsdatei hat ein paar hundert Bytes; 64 KiB lassen reichlich Spielraum.</summary>
  internal const int MaxVersionsdatei = 64 * 1024;

  public string HoleText(Uri adresse, CancellationToken abbruch)
  {
    using var antwort = Hole(adresse, abbruch);
    // Die Längenangabe wird kontrolliert: Eine Versionsdatei ist ein paar hundert Bytes,
    // und ohne die Prüfung ließe sich der Speicher damit füllen.
    if (antwort.Content.Headers.ContentLength is > MaxVersionsdatei)
      throw new UpdateAbgelehntException("Die Versionsdatei ist zu groß.");

    // The client timeout ends with the headers, so the body read gets the same deadline again.
    using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
    zeit.CancelAfter(Client.Timeout);
    using var strom = antwort.Content.ReadAsStream(zeit.Token);
    // Obergrenze, die sich nicht auf den angegebenen Wert verlässt.
    return LiesText(strom, MaxVersionsdatei, zeit.Token);
  }

  /// <summary>
  /// Bis zu hoehstens+1 Bytes lesen; ein read bringt nicht garantiert alles.
  /// Bei einem Strom der auf Groesse+1 haelt, wird nie mehr gelesen als
  /// bis dahin gebraucht.
  /// </summary>
  internal static string LiesText(Stream quelle, int hoechstens, CancellationToken abbruch = default)
  {
    // One byte beyond the limit is read to tell "exactly at the limit" from "too large".
    byte[] puffer = new byte[hoechstens + 1];
    int gelesen = 0;
    int n;
    while (gelesen < puffer.Length && (n = quelle.ReadAsync(puffer, gelesen, puffer.Length - gelesen, abbruch).GetAwaiter().GetResult()) > 0)
      gelesen += n;

    if (gelesen > hoechstens)
      throw new UpdateAbgelehntException("Die Versionsdatei ist zu groß.");

    // A leading byte order mark is removed because it would break JSON parsing.
    return Encoding.UTF8.GetString(puffer, 0, gelesen).TrimStart('\uFEFF');
  }

  public void HoleDatei(
    Uri adresse,
    string ziel,
    long hoechstens,
    Action<long>? geladen,
    CancellationToken abbruch)
  {
    using var antwort = Hole(adresse, abbruch);
    // Dieselbe Obergrenze, aber schon vor dem Schreiben.
    if (antwort.Content.Headers.ContentLength is { } laenge && laenge > hoechstens)
      throw new UpdateAbgelehntException("Das Setup ist größer als angekündigt.");

    // Der Client-Timeout endet mit den Kopfzeilen; für den Inhalt gilt dieselbe Frist erneut.
    using var zeit = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
    zeit.CancelAfter(Client.Timeout);
    using var quelle = antwort.Content.ReadAsStream(zeit.Token);
    // FileMode.Create truncates a leftover from an earlier attempt.
    using var datei = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None);

    var puffer = new byte[81920];
    long gelesen = 0;
    long gemeldet = 0;
    int anzahl;
    while ((anzahl = quelle.ReadAsync(puffer, 0, puffer.Length, zeit.Token).GetAwaiter().GetResult()) > 0)
    {
      // Ohne Content-Length begrenzt der laufende Zähler die Menge. Wird die Grenze
      // überschritten, bleibt eine angefangene Datei zurück; der Download-Ordner
      // wird danach aufgeräumt.
      gelesen += anzahl;
      // Checked before writing, so the file never grows beyond the limit.
      if (gelesen > hoechstens) throw new UpdateAbgelehntException("Das Setup ist größer als angekündigt.");
      datei.Write(puffer, 0, anzahl);

      // Alle paar hundert KiB melden, was fertig ist, nicht jeden einzelnen Block.
      if (geladen is not null && gelesen - gemeldet >= 512L * 1024)
      {
        gemeldet = gelesen;
        geladen(gelesen);
      }

      // Cancellation is also checked between blocks; a stalled read ends through the token
      // passed to ReadAsync.
      abbruch.ThrowIfCancellationRequested();
    }
  }

  private static HttpResponseMessage Hole(Uri adresse, CancellationToken abbruch)
  {
    // Die Weiterleitungen folgt von Hand, damit jedes Ziel erneut geprüft wird:
    // ein https-Link dürfte auf http umleiten und ließe sich so umgehen.
    int weiter = 0;
    while (true)
    {
      if (adresse.Scheme != Uri.UriSchemeHttps)
        throw new UpdateAbgelehntException("Der Update-Server leitet auf eine Adresse ohne https um.");

      using var anfrage = new HttpRequestMessage(HttpMethod.Get, adresse);
      // ResponseHeadersRead returns before the body arrives, so the length limits act before the
      // content is read.
      var antwort = Client.Send(anfrage, HttpCompletionOption.ResponseHeadersRead, abbruch);

      int code = (int)antwort.StatusCode;
      // After 5 redirects the 3xx response is not followed further and ends as an HTTP error
      // below.
      if (code is >= 300 and < 400 && antwort.Headers.Location is { } ziel && weiter < 5)
      {
        // A relative Location is resolved against the current address, then checked for https on
        // the next pass.
        adresse = ziel.IsAbsoluteUri ? ziel : new Uri(adresse, ziel);
        antwort.Dispose();
        weiter++;
        continue;
      }

      if (!antwort.IsSuccessStatusCode)
      {
        antwort.Dispose();
        throw new HttpRequestException($"{adresse} antwortet mit {code}.");
      }

      return antwort;
    }
  }
}
