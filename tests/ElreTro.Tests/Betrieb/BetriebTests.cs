/*
 * Tests of the running service side: a helper finds a free loopback port, and the tests use it to
 * start a BetriebsZentrale, send a test print, recover from a failed start and check the license
 * display and license setup. Each test makes its own Datenordner and disposes it through using.
 */
using System.Net;
using System.Net.Sockets;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Betrieb;

public class BetriebTests
{
    /// <summary>Ein freier Port auf diesem PC.</summary>
    internal static int FreierPort()
    {
        // Binding to port 0 lets the operating system choose an unused port. The listener is
        // stopped at once, so the number is only known to have been free when it was read.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void Testdruck_kommt_ueber_den_port_beim_laufenden_betrieb_an_und_steht_im_journal()
    {
        using var d = new Datenordner();
        d.Drucker.Port = FreierPort();
        // The profile is saved before the BetriebsZentrale is created, so the started zentrale can
        // listen on the printer port set above.
        new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
        using var zentrale = new BetriebsZentrale(d.Umgebung) { UpdatePruefungAktiv = false };
        zentrale.Starte();

        var ergebnis = TestdruckDienst.Sende(d.Umgebung, Datenordner.Firma, d.Drucker);

        Assert.True(ergebnis.Angekommen, ergebnis.Meldung);
        Assert.Equal(Testdruck.AngekommenHinweis, ergebnis.Meldung);
        // The journal is read for today's date and must hold exactly one entry, the test print.
        var eintrag = Assert.Single(BelegJournal.Lese(d.Umgebung, Datenordner.Firma, DateTime.Today));
        Assert.Equal(BelegStatus.Testdruck, eintrag.Status);
        // A test print is only journaled: no e-invoice, nothing waits in "Zu prüfen".
        Assert.False(Directory.Exists(d.Betrieb.ZuPruefenOrdner) && Directory.EnumerateFiles(d.Betrieb.ZuPruefenOrdner).Any());
    }

    [Fact]
    public void Fehlgeschlagener_start_gibt_die_sperre_frei_fuer_den_naechsten_start()
    {
        using var d = new Datenordner();
        d.Drucker.Port = FreierPort();
        new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
        // A file where the input folder belongs makes the folder watcher fail to start.
        Directory.CreateDirectory(Path.GetDirectoryName(d.Betrieb.Hotfolder)!);
        File.WriteAllText(d.Betrieb.Hotfolder, string.Empty);
        using var zentrale = new BetriebsZentrale(d.Umgebung) { UpdatePruefungAktiv = false };
        // A file now stands where the watcher's folder belongs, so Starte must throw an
        // IOException or a subclass of it.
        Assert.ThrowsAny<IOException>(zentrale.Starte);

        // After the failed start the zentrale must not count as running, and it must be startable
        // again once the file is gone.
        Assert.False(zentrale.Laufend);

        File.Delete(d.Betrieb.Hotfolder);
        zentrale.Starte();

        // The second start really starts the watcher, which creates the input folder.
        Assert.True(zentrale.Laufend);
        Assert.True(Directory.Exists(d.Betrieb.Hotfolder));
    }

    [Fact]
    public void Testdruck_ohne_laufenden_dienst_meldet_dass_der_port_nicht_antwortet()
    {
        using var d = new Datenordner();
        d.Drucker.Port = FreierPort();

        // No zentrale is started here, so nothing listens on the chosen port.
        var ergebnis = TestdruckDienst.Sende(d.Umgebung, Datenordner.Firma, d.Drucker);

        Assert.False(ergebnis.Angekommen);
        Assert.Contains($"Port {d.Drucker.Port} antwortet nicht", ergebnis.Meldung);
    }

    [Fact]
    public void Lizenzanzeige_nennt_den_ungueltigen_schluessel_und_die_vollversion_ohne_schluessel()
    {
        var lizenz = Lizenz.AusText("KEIN-GUELTIGER-SCHLUESSEL");

        var zeilen = LizenzAnzeige.Zeilen(lizenz, new DateOnly(2026, 3, 10), 1, []);

        Assert.StartsWith("Der gespeicherte Lizenzschlüssel gilt nicht: ", zeilen[0]);
        Assert.Equal(2, zeilen.Count);
        Assert.Equal(["Vollversion ohne Lizenzschlüssel (ohne Beschränkung)."], LizenzAnzeige.Zeilen(Lizenz.OhneBeschraenkung, new DateOnly(2026, 3, 10), 1, []));
    }

    [Fact]
    public void Lizenzsetup_weist_einen_ungueltigen_schluessel_mit_exitcode_1_ab_und_speichert_nichts()
    {
        using var d = new Datenordner();
        var ergebnisDatei = Path.Combine(d.Basis, "ergebnis.txt");
        var ausgabe = new StringWriter();

        // The result file is passed with --ergebnis. It must be written even though the key is
        // rejected, while the exit code is 1 and no key file is stored.
        var code = LizenzSetup.Hauptprogramm(["--setup-lizenz", "--schluessel", "ABCD-1234", "--ergebnis", ergebnisDatei], d.Umgebung, ausgabe);

        Assert.Equal(1, code);
        Assert.StartsWith("Der Lizenzschlüssel wurde nicht eingetragen: ", ausgabe.ToString());
        Assert.True(File.Exists(ergebnisDatei));
        Assert.False(File.Exists(Lizenz.SchluesselDatei(d.Umgebung)));
    }
}
