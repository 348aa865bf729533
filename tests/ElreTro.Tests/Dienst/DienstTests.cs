/*
 * Tests the background service parts against real sockets and files: the print port listener, the
 * hotfolder watcher, the central operation that reloads changed profiles, the worker's status
 * reports, the layout check after an update, archive upkeep, and the command-line entry of the
 * data folder setup. Work happens on background threads, so the tests poll with Warte under a time
 * limit instead of expecting results at once. Each test owns a fresh data folder that is disposed
 * at the end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;
using ElreTro.Tests.Betrieb;
using ElreTro.Tests.Pipeline;
using ElreTro.WatcherService;
using Xunit;

namespace ElreTro.Tests.Dienst;

public class DienstTests
{
    /// <summary>Schickt Daten wie der Windows-Port an den Drucker-Port: alles, dann Verbindung zu.</summary>
    private static void Drucke(int port, byte[] daten)
    {
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        var strom = client.GetStream();
        strom.Write(daten);
        // The half-close tells the listener the job is complete while this side can still read.
        client.Client.Shutdown(SocketShutdown.Send);
        // The listener closes once it has read everything; waiting for that keeps the job whole.
        strom.ReadByte();
    }

    /// <summary>
    /// Checks the condition every 100 ms and returns false once the deadline passes, so a stuck
    /// background task fails the test instead of hanging it. With the default of 15 seconds, that
    /// is about 150 checks.
    /// </summary>
    private static bool Warte(Func<bool> bedingung, int sekunden = 15)
    {
        var ende = DateTime.UtcNow.AddSeconds(sekunden);
        while (!bedingung())
        {
            if (DateTime.UtcNow > ende) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    [Fact]
    public void Druckjob_am_port_landet_im_eingang_und_nicht_pdf_wird_abgewiesen()
    {
        using var d = new Datenordner();
        var eingang = d.Betrieb.Hotfolder;
        Directory.CreateDirectory(eingang);
        // The event may fire on the listener's thread, so the reports go into a thread-safe queue.
        var berichte = new ConcurrentQueue<DruckJobBericht>();
        var port = BetriebTests.FreierPort();
        using var listener = new DruckPortListener(port, eingang, Datenordner.Firma, basis: d.Basis);
        listener.JobVerarbeitet += berichte.Enqueue;
        listener.Starte();

        Drucke(port, Datenordner.Rechnung());
        // Each send waits for its report, so the second report belongs to the text job.
        Assert.True(Warte(() => berichte.Count == 1));
        Drucke(port, "Das ist kein PDF"u8.ToArray());
        Assert.True(Warte(() => berichte.Count == 2));

        // Only the real PDF is stored; the rejected text leaves no file in the inbox.
        var datei = Assert.Single(Directory.GetFiles(eingang, "*.pdf"));
        Assert.StartsWith("Druck ", Path.GetFileName(datei));
        var abgewiesen = berichte.ToArray()[1];
        Assert.False(abgewiesen.Erfolgreich);
        Assert.NotNull(abgewiesen.Fehler);
    }

    [Fact]
    public void Druckjob_kommt_nach_stopp_und_neustart_des_listeners_an()
    {
        using var d = new Datenordner();
        var eingang = d.Betrieb.Hotfolder;
        var berichte = new ConcurrentQueue<DruckJobBericht>();
        var port = BetriebTests.FreierPort();
        // With one connection slot, a slot still held after a stop would block every later job.
        using var listener = new DruckPortListener(port, eingang, Datenordner.Firma, basis: d.Basis, maxVerbindungen: 1);
        listener.JobVerarbeitet += berichte.Enqueue;

        // Each stop hits the loop while it waits in accept with the only slot taken.
        for (int i = 0; i < 3; i++)
        {
            listener.Starte();
            // The pause lets the accept loop start waiting before Stoppe hits it.
            Thread.Sleep(200);
            listener.Stoppe();
        }
        listener.Starte();

        // Without a free slot the job is never accepted, so the send itself is bounded.
        Assert.True(Task.Run(() => Drucke(port, Datenordner.Rechnung())).Wait(TimeSpan.FromSeconds(15)));
        Assert.True(Warte(() => berichte.Count == 1));
        Assert.True(berichte.Single().Erfolgreich);
    }

    [Fact]
    public void Unlesbare_datei_im_eingang_endet_in_nicht_verarbeitet()
    {
        using var d = new Datenordner();
        Directory.CreateDirectory(d.Betrieb.Hotfolder);
        var kaputt = Path.Combine(d.Betrieb.Hotfolder, "kaputt.pdf");
        File.WriteAllText(kaputt, "%PDF-1.4 abgebrochen");
        using var watcher = new HotfolderWatcher([d.Betrieb], _ => d.Dienst());

        var bericht = watcher.VerarbeiteEreignis(d.Betrieb, kaputt);

        // A missing report gives null, which Assert.False also rejects, so the report must exist
        // and be unsuccessful.
        Assert.False(bericht?.Erfolgreich);
        Assert.False(File.Exists(kaputt));
        // The unreadable file ends in the error folder of the company and printer under its own
        // name.
        Assert.True(File.Exists(Path.Combine(d.Umgebung.FehlerordnerVon(Datenordner.Firma, Datenordner.DruckerName), "kaputt.pdf")));
    }

    [Fact]
    public void Geaendertes_profil_mit_zweitem_drucker_startet_dessen_port()
    {
        using var d = new Datenordner();
        // The first printer gets a free port and is saved before the start, so the central opens a
        // port that is not in use.
        d.Drucker.Port = BetriebTests.FreierPort();
        new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
        // The update check is off and the reload delay is 200 ms, so the profile change below
        // takes effect quickly.
        using var zentrale = new BetriebsZentrale(d.Umgebung) { UpdatePruefungAktiv = false, NeuladeVerzoegerung = TimeSpan.FromMilliseconds(200) };
        zentrale.Starte();
        var zweiter = new DruckerEinstellungen { Name = "Zweiter Drucker", Port = BetriebTests.FreierPort(), Zielformat = ZugferdFormat.ZugferdEn16931 };

        d.Profil.Drucker.Add(zweiter);
        // Saving the changed profile while the central runs is what triggers the reload.
        new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);

        // Connecting throws SocketException until the new printer's listener is up.
        Assert.True(Warte(() =>
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, zweiter.Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }));
        // The reload also creates the hotfolder of the new printer.
        Assert.True(Directory.Exists(new ProfilBetrieb(d.Profil, zweiter, d.Umgebung).Hotfolder));
    }

    [Fact]
    public async Task Dienst_meldet_laufend_und_den_arbeitsplatz_und_nach_dem_stopp_beendet()
    {
        using var d = new Datenordner();
        // No online update search in tests: the data folder switches it off.
        File.WriteAllText(Path.Combine(d.Basis, "updates.json"), "{\"Aktiv\": false}");
        var worker = new WatcherWorker(d.Umgebung);

        await worker.StartAsync(CancellationToken.None);
        // Lese returns null while no status exists yet; the null-conditional keeps that a plain
        // false.
        Assert.True(Warte(() => DienstStatus.Lese(d.Umgebung)?.Lage == DienstLage.Laeuft));
        // The register file is named after this machine.
        Assert.True(Warte(() => File.Exists(ArbeitsplatzRegister.Datei(d.Umgebung, Environment.MachineName))));
        await worker.StopAsync(CancellationToken.None);

        // The status is read right after StopAsync returns, without waiting.
        Assert.Equal(DienstLage.Beendet, DienstStatus.Lese(d.Umgebung)?.Lage);
    }

    [Fact]
    public void Start_des_betriebs_prueft_die_layouts_nach_einem_programmupdate()
    {
        using var d = new Datenordner();
        // A first receipt leaves the company a layout database to check.
        PruefAnsichtTests.ImDienstGehalten(d);
        using var zentrale = new BetriebsZentrale(d.Umgebung);

        zentrale.Starte();

        // The first run after an update only records today's state; the report says so.
        Assert.True(Warte(() => File.Exists(UpdatePruefung.BerichtDatei(d.Umgebung, Datenordner.Firma))));
        Assert.True(Warte(() => File.Exists(UpdatePruefung.StandDatei(d.Umgebung, Datenordner.Firma))));
    }

    [Fact]
    public void Archivpflege_beim_start_reicht_den_wartenden_eintrag_nach()
    {
        // The eight-character Guid prefix gives each run its own temp name. A file at that path
        // blocks creating the Archiv folder below it.
        var sperre = Path.Combine(Path.GetTempPath(), "elretro-archiv-" + Guid.NewGuid().ToString("N")[..8]);
        File.WriteAllText(sperre, "noch keine Freigabe");
        using var d = new Datenordner(Path.Combine(sperre, "Archiv"));
        var beleg = PruefAnsichtTests.ImDienstGehalten(d);
        // While a file stands where the archive folder should be, the created invoice waits on this PC.
        var bericht = HotfolderWatcher.VerarbeiteFuerDrucker(d.Dienst(), d.Betrieb, beleg.PdfPfad,
            new BelegAusnahmen { ImPrueffensterFreigegeben = true });
        Assert.Equal(ArchivStatus.Wartet, bericht.Belegarchiv);
        // Removing the file clears the way, so the upkeep can create the archive folder.
        File.Delete(sperre);

        using (var watcher = new HotfolderWatcher([d.Betrieb], _ => d.Dienst()))
        {
            // Starting the watcher runs the archive upkeep, which files the waiting entry. The
            // poll waits for zero waiting and exactly one archived receipt.
            watcher.Starte();

            var archiv = Belegarchiv.FuerFirma(d.Umgebung, d.Profil)[0];
            Assert.True(Warte(() => archiv.Wartend == 0 && archiv.Belege(null, null).Count() == 1));
        }
        try { Directory.Delete(sperre, true); }
        catch (IOException) { /* The upkeep may still hold the folder; it only stays behind in temp. */ }
    }

    [Theory]
    [InlineData("--setup-datenordner-pruefen")]
    [InlineData("--setup-datenordner-anwenden")]
    public void Datenordner_setup_verlangt_einen_netzwerkpfad(string modus)
    {
        using var d = new Datenordner();
        var ergebnis = Path.Combine(d.Basis, "ergebnis.txt");
        var ausgabe = new StringWriter();

        // The path lies inside the local data folder, not on a network share, so both modes must
        // refuse it.
        var code = DatenordnerSetup.Hauptprogramm([modus, "--pfad", Path.Combine(d.Basis, "Daten"), "--ergebnis", ergebnis],
            d.Umgebung, ausgabe, null, null, true);

        Assert.Equal((int)SetupStufe.Fehler, code);
        // The output names the two-backslash prefix of a network path.
        Assert.Contains("\\\\", ausgabe.ToString());
        // Even on refusal the result file is written, while no data folder configuration is saved.
        Assert.True(File.Exists(ergebnis));
        Assert.False(File.Exists(Path.Combine(d.Basis, "datenordner.json")));
    }
}
