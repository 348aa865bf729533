/*
 * Tests the online update search against a local HTTPS server that serves files from this test's
 * Server folder and records each request path. Veroeffentliche writes a channel subfolder holding
 * a setup and a version.json built from OnlineStand. Einstellen writes the update settings of one
 * simulated PC. Suche calls OnlineUpdate.Suchen as version 1.0.0 with a signature check that
 * accepts everything. Results are judged by the returned message, the files staged in the PC's
 * local folder, the last-check record and the server's request log. The tests cover download and
 * staging, hash and size checks, the daily schedule with a shorter wait after errors, channel
 * fallback, https rules, stalled downloads and publishing to a shared data folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElreTro.Core;
using ElreTro.Pipeline;
using Xunit;

namespace ElreTro.Tests.Update;

/// <summary>„Jetzt suchen“ und die tägliche Suche des Dienstes, gegen eine lokale HTTPS-Gegenstelle.</summary>
public sealed class UpdateSucheTests : IDisposable
{
    /// <summary>
    /// One temporary root holds both the served files and the simulated PC, and Dispose removes
    /// both.
    /// </summary>
    private readonly string _wurzel = Directory.CreateTempSubdirectory("brarito-suche-").FullName;
    private readonly Gegenstelle _server;

    public UpdateSucheTests()
    {
        // The server starts before any file is published; tests publish afterwards, so it reads
        // the Server folder on each request.
        _server = Gegenstelle.Dateien(Server);
    }

    private string Server => Path.Combine(_wurzel, "Server");
    /// <summary>
    /// Each access builds a new Arbeitsumgebung for the same base path, so anything the code under
    /// test must remember between calls has to be kept on disk.
    /// </summary>
    private Arbeitsumgebung Pc { get => new(Path.Combine(_wurzel, "PC")); }
    private string Bereit => ProgrammVerteilung.LokalerOrdner(Pc);

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_wurzel, recursive: true);
    }

    /// <summary>
    /// The setup content contains its version, so different versions give different bytes and
    /// different hashes.
    /// </summary>
    private static byte[] Setup(string version) => Encoding.UTF8.GetBytes($"MZ Setup {version}");

    /// <summary>Legt Versionsdatei und Setup eines Kanals auf die Gegenstelle; die Summe lässt sich verfälschen.</summary>
    private void Veroeffentliche(string kanal, string version, string? sha256 = null, string? datei = null, long? groesse = null)
    {
        // The channel name becomes the first URL segment: channel "alle" with version 2.0.0 is
        // requested as /alle/version.json and /alle/Setup-2.0.0.exe.
        var ordner = Directory.CreateDirectory(Path.Combine(Server, kanal)).FullName;
        var name = $"Setup-{version}.exe";
        File.WriteAllBytes(Path.Combine(ordner, name), Setup(version));
        // The default hash is lowercase hex of the real bytes, while the staged stand later holds
        // uppercase, so the search accepts either case. datei may be a full URL instead of the
        // file name, and a null groesse announces no size.
        File.WriteAllText(Path.Combine(ordner, "version.json"), JsonSerializer.Serialize(new OnlineStand(
            version, datei ?? name, sha256 ?? Convert.ToHexString(SHA256.HashData(Setup(version))).ToLowerInvariant(),
            new DateOnly(2026, 12, 1), groesse)));
    }

    /// <summary>
    /// Without an address the settings point at the local server; aktiv false turns off only the
    /// scheduled search.
    /// </summary>
    private void Einstellen(bool aktiv = true, string kanal = "alle", string? adresse = null)
        => OnlineUpdate.SchreibeEinstellungen(Pc, new UpdateEinstellungen
        {
            Aktiv = aktiv,
            Kanal = kanal,
            Adresse = adresse ?? _server.Adresse.ToString(),
        });

    /// <summary>
    /// A null from signaturPruefen means the signature passes; jetztUtc fixes the clock for the
    /// schedule tests, and sofort true searches regardless of the schedule.
    /// </summary>
    private string? Suche(bool sofort = true, DateTime? jetzt = null)
        => OnlineUpdate.Suchen(Pc, signaturPruefen: _ => null, eigeneVersion: "1.0.0", jetztUtc: jetzt, sofort: sofort);

    [Fact]
    public void Neuere_version_wird_geladen_geprueft_und_bereitgelegt()
    {
        Veroeffentliche("alle", "2.0.0");
        Einstellen(aktiv: false);

        // An on-demand search runs even with the automatic search switched off.
        Assert.Equal("Update-Suche: Version 2.0.0 heruntergeladen und bereitgelegt.", Suche());

        // The setup is staged under SetupDateiName, not under the server's file name
        // Setup-2.0.0.exe.
        Assert.Equal(Setup("2.0.0"), File.ReadAllBytes(Path.Combine(Bereit, ProgrammVerteilung.SetupDateiName)));
        var stand = ProgrammVerteilung.LeseStand(Bereit)!;
        Assert.Equal("2.0.0", stand.Version);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Setup("2.0.0"))), stand.Sha256);
        // The creation date is taken over from the version file into the staged stand.
        Assert.Equal(new DateOnly(2026, 12, 1), stand.Erstellt);
        Assert.Equal("2.0.0", ProgrammVerteilung.BereitVersion(Pc, "1.0.0"));
        var pruefung = OnlineUpdate.LetztePruefung(Pc)!;
        Assert.Equal(("Version 2.0.0 heruntergeladen und bereitgelegt.", false), (pruefung.Ergebnis, pruefung.Fehler));
        // Exactly two requests, version file first and setup second.
        Assert.Equal(new[] { "/alle/version.json", "/alle/Setup-2.0.0.exe" }, _server.Anfragen);
        // The temporary download folder does not remain after a successful search.
        Assert.False(Directory.Exists(OnlineUpdate.LadeOrdner(Pc)));

        // A second search finds the staged version and downloads nothing.
        Assert.Equal("Update-Suche: Version 2.0.0 liegt schon bereit.", Suche());
        // Only the version file was fetched again, which makes three requests in all.
        Assert.Equal(3, _server.Anfragen.Count);
    }

    [Fact]
    public void Falsche_pruefsumme_wird_abgelehnt()
    {
        // The announced hash belongs to the 1.9.9 bytes while 2.0.0 is served, so the check after
        // the download fails.
        Veroeffentliche("alle", "2.0.0", sha256: Convert.ToHexString(SHA256.HashData(Setup("1.9.9"))));
        Einstellen();

        Assert.Equal("Update-Suche: Die Prüfsumme des heruntergeladenen Setups stimmt nicht.", Suche());

        // Neither stand nor setup is staged, and the temporary download folder is cleaned up on
        // failure as well.
        Assert.Null(ProgrammVerteilung.LeseStand(Bereit));
        Assert.False(File.Exists(Path.Combine(Bereit, ProgrammVerteilung.SetupDateiName)));
        Assert.True(OnlineUpdate.LetztePruefung(Pc)!.Fehler);
        Assert.False(Directory.Exists(OnlineUpdate.LadeOrdner(Pc)));
    }

    [Fact]
    public void Aus_den_einstellungen_endet_auf_linux_an_der_signaturpruefung()
    {
        // 99.0.0 is high enough that the real search goes ahead with the download, as the request
        // log below shows.
        Veroeffentliche("alle", "99.0.0");
        Einstellen();

        // The settings page searches through ProgrammStand with the program's own signature check,
        // which answers only on Windows; the setup was fetched and its hash checked before that.
        Assert.Equal("Die Signatur lässt sich nur unter Windows prüfen.", ElreTro.Betrieb.ProgrammStand.JetztSuchen(Pc));

        // The last request is the setup, so the file was downloaded before the signature check
        // refused it.
        Assert.Equal("/alle/Setup-99.0.0.exe", _server.Anfragen.Last());
        Assert.Null(ProgrammVerteilung.LeseStand(Bereit));
        // A failed search is still recorded with its time.
        Assert.StartsWith("Letzte Suche am ", ElreTro.Betrieb.ProgrammStand.UpdateKurzText(Pc));

        // "Jetzt suchen" searches again at once, not only after the 4 hours the service waits.
        Veroeffentliche("alle", "99.0.0", sha256: new string('0', 64));
        Assert.Equal("Die Prüfsumme des heruntergeladenen Setups stimmt nicht.", ElreTro.Betrieb.ProgrammStand.JetztSuchen(Pc));
        // Version file and setup were fetched a second time (2 + 2 = 4), so the earlier error did
        // not hold back this search.
        Assert.Equal(4, _server.Anfragen.Count);
    }

    [Fact]
    public void Sucht_hoechstens_einmal_am_tag()
    {
        Veroeffentliche("alle", "1.0.0");
        Einstellen();
        var morgens = new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);
        // This overwrites the settings just written, turning the scheduled search off.
        Einstellen(aktiv: false);
        // With the scheduled search off, the call returns null without any request; the single
        // request checked below comes from the next call.
        Assert.Null(Suche(sofort: false, jetzt: morgens));
        Einstellen();

        // This scheduled search runs and records morgens as its time.
        Assert.Equal("Update-Suche: Version 1.0.0 ist aktuell.", Suche(sofort: false, jetzt: morgens));
        // 23 hours is less than a day, so nothing is searched and the request count stays at one.
        Assert.Null(Suche(sofort: false, jetzt: morgens.AddHours(23)));
        Assert.Single(_server.Anfragen);

        Veroeffentliche("alle", "2.0.0");
        // At exactly 24 hours it searches again and picks up the newly published 2.0.0.
        Assert.Equal("Update-Suche: Version 2.0.0 heruntergeladen und bereitgelegt.",
            Suche(sofort: false, jetzt: morgens.AddHours(24)));
        Assert.Equal(morgens.AddHours(24), OnlineUpdate.LetztePruefung(Pc)!.ZeitUtc);
    }

    /// <summary>
    /// Cases: no error and 5 hours later skips the search (under a day); an error and 3 hours later
    /// skips it (under 4 hours); an error and 5 hours later searches; a last check 2 hours in the
    /// future searches.
    /// </summary>
    [Theory]
    [InlineData(false, 5, false)]
    [InlineData(true, 3, false)]    // after an error the wait is 4 hours instead of a day
    [InlineData(true, 5, true)]
    [InlineData(false, -2, true)]   // a time in the future (clock set back) does not block
    public void Wartet_nach_einem_fehler_vier_stunden(bool fehler, int stundenSpaeter, bool sucht)
    {
        Veroeffentliche("alle", "1.0.0");
        Einstellen();
        var zuletzt = new DateTime(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);
        // The last-check record is written directly with a chosen time and error flag, so the
        // schedule is tested without a prior search.
        DateiSicher.SchreibeText(OnlineUpdate.StatusDatei(Pc),
            JsonSerializer.Serialize(new OnlinePruefung(zuletzt, "Keine Verbindung", fehler)));

        var ergebnis = Suche(sofort: false, jetzt: zuletzt.AddHours(stundenSpaeter));

        // Any non-null result means a search ran; null means it was skipped.
        Assert.Equal(sucht, ergebnis is not null);
        // A skipped search makes no request at all, not even for the version file.
        Assert.Equal(sucht ? 1 : 0, _server.Anfragen.Count);
    }

    /// <summary>
    /// With channel "test" the test folder is used when it has a version file; otherwise the search
    /// falls back to "alle".
    /// </summary>
    [Theory]
    [InlineData(true, "/test/Setup-2.1.0.exe")]
    [InlineData(false, "/alle/Setup-2.0.0.exe")]
    public void Testgruppe_nimmt_den_testkanal_sonst_den_produktivstand(bool testVorhanden, string geladen)
    {
        Veroeffentliche("alle", "2.0.0");
        if (testVorhanden)
        {
            Veroeffentliche("test", "2.1.0");
        }
        Einstellen(kanal: "test");

        // The message is not checked; the outcome is read from the request log and the staged
        // stand.
        Suche();

        Assert.Equal(geladen, _server.Anfragen.Last());
        Assert.Equal(testVorhanden ? "2.1.0" : "2.0.0", ProgrammVerteilung.LeseStand(Bereit)!.Version);
    }

    /// <summary>
    /// Each case breaks one rule: a plain http setup URL, the malformed hash "abc", an announced
    /// size of 1000 bytes that the setup does not have, or an http server address.
    /// </summary>
    [Theory]
    [InlineData("http", "Das Setup liegt nicht unter einer https-Adresse.")]
    [InlineData("pruefsumme", "Die Versionsdatei nennt keine gültige Prüfsumme.")]
    [InlineData("groesse", "Das heruntergeladene Setup hat nicht die angekündigte Größe.")]
    [InlineData("adresse", "Der Update-Server muss eine https-Adresse haben.")]
    public void Unsichere_oder_unstimmige_angaben_werden_abgelehnt(string fall, string meldung)
    {
        Veroeffentliche("alle", "2.0.0",
            sha256: fall == "pruefsumme" ? "abc" : null,
            datei: fall == "http" ? $"http://127.0.0.1:{_server.Adresse.Port}/alle/Setup-2.0.0.exe" : null,
            groesse: fall == "groesse" ? 1000 : null);
        Einstellen(adresse: fall == "adresse" ? $"http://127.0.0.1:{_server.Adresse.Port}/" : null);

        Assert.Equal("Update-Suche: " + meldung, Suche());

        // Every refusal is recorded as an error and leaves nothing staged.
        Assert.True(OnlineUpdate.LetztePruefung(Pc)!.Fehler);
        Assert.Null(ProgrammVerteilung.LeseStand(Bereit));
    }

    [Fact]
    public void Stockendes_setup_endet_mit_dem_abbruch()
    {
        // The server sends the headers and a first block, then nothing more.
        using var stockend = Gegenstelle.Starte(async kontext =>
        {
            // Announcing 1000 bytes but sending only 10, then waiting until the client aborts,
            // stalls the download in the middle of the body.
            kontext.Response.ContentLength = 1000;
            await kontext.Response.Body.WriteAsync(new byte[10]);
            await kontext.Response.Body.FlushAsync();
            await Task.Delay(Timeout.Infinite, kontext.RequestAborted);
        });
        // Cancellation is requested after one second.
        using var abbruch = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var ziel = Path.Combine(_wurzel, "Setup.exe");

        // Runs on a pool thread so the test can wait with a bound; 1000 is the expected size
        // passed with the URL and the target path.
        var laden = Task.Run(() => new HttpUpdateAbruf().HoleDatei(new Uri(stockend.Adresse, "Setup.exe"), ziel, 1000, null, abbruch.Token));

        // A 20-second bound, far above the one-second cancellation, so a timeout here means
        // cancellation did not reach the stalled read.
        Assert.True(((IAsyncResult)laden).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)), "Der Download hängt trotz Abbruch.");
        // The task fails with an OperationCanceledException, or a type derived from it, wrapped as
        // its inner exception.
        Assert.IsAssignableFrom<OperationCanceledException>(laden.Exception?.InnerException);
    }

    [Fact]
    public void Weiterleitung_auf_http_wird_abgelehnt()
    {
        using var umleitung = Gegenstelle.Starte(kontext =>
        {
            kontext.Response.StatusCode = 302;
            // Every request is sent to the same path on the file server, but over plain http.
            kontext.Response.Headers.Location = $"http://127.0.0.1:{_server.Adresse.Port}{kontext.Request.Path}";
            return Task.CompletedTask;
        });
        Einstellen(adresse: umleitung.Adresse.ToString());

        // The redirect is refused with its own message instead of being followed.
        Assert.Equal("Update-Suche: Der Update-Server leitet auf eine Adresse ohne https um.", Suche());
    }

    [Fact]
    public void Mit_gemeinsamem_datenordner_liegt_das_setup_fuer_alle_pcs_bereit()
    {
        Veroeffentliche("alle", "2.0.0");
        var ablage = Directory.CreateDirectory(Path.Combine(_wurzel, "Ablage")).FullName;
        // Setting a data folder switches the search from staging locally to publishing for all
        // PCs.
        Pc.SetzeDatenordner(ablage);
        Einstellen();

        Assert.Equal("Update-Suche: Version 2.0.0 heruntergeladen und für alle PCs im Datenordner abgelegt.", Suche());

        var gemeinsam = Path.Combine(ablage, ProgrammVerteilung.GemeinsamerOrdnerName);
        Assert.Equal("2.0.0", ProgrammVerteilung.LeseStand(gemeinsam)!.Version);
        // With a shared data folder the setup goes there and the PC's local folder stays empty.
        Assert.Null(ProgrammVerteilung.LeseStand(Bereit));
    }
}
