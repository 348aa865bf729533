/*
 * Tests UpdateInstallation, which installs a staged setup for a program folder and writes its
 * outcome into a status file. Installiere refuses symbolic links on its paths, checks the copy at
 * Ziel for its signature, compares its file version with the installed service, starts the setup
 * silently and removes the copy. It returns 0 on success and 1 on a refusal, and a refusal writes
 * a status text beginning with "Fehler: ". The tests set SignaturPruefen and SetupStarten to
 * delegates that record each call, so the sequence can be asserted. StarteKopie hands control to a
 * copy of the updater placed in an emptied work folder.
 */
extern alias Updater;
using System.Text;
using Updater::ElreTro.Updater;
using Xunit;

namespace ElreTro.Tests.Updater;

public sealed class UpdateInstallationTests : IDisposable
{
    /// <summary>
    /// Every test gets its own temporary root; Programm and Basis are only paths inside it, and
    /// each test creates the folders it needs.
    /// </summary>
    private readonly string _wurzel = Directory.CreateTempSubdirectory("brarito-update-").FullName;
    private string Programm => Path.Combine(_wurzel, "Programm");
    private string Basis => Path.Combine(_wurzel, "Basis");

    public void Dispose() => Directory.Delete(_wurzel, recursive: true);

    // The signature check and the setup are Windows hosts; these stand-ins record what reaches them.
    private UpdateInstallation Installation(List<string> aufrufe, int setupCode = 0) =>
        new(Programm, Basis)
        {
            SignaturPruefen = datei => { aufrufe.Add("pruefe " + datei); return null; },
            SetupStarten = (exe, argumente) => { aufrufe.Add($"setup {exe} {argumente}"); return setupCode; },
        };

    /// <summary>
    /// Stages through a separate instance with the same paths, so the instance under test finds the
    /// file on disk; Bereit must exist before Quelle can be written into it.
    /// </summary>
    private void LegeBereit(string datei)
    {
        var installation = new UpdateInstallation(Programm, Basis);
        Directory.CreateDirectory(installation.Bereit);
        File.Copy(datei, installation.Quelle);
    }

    private string Status(UpdateInstallation installation)
    {
        // Reads raw bytes rather than text, because ReadAllText would strip the byte order mark
        // that is checked next.
        var bytes = File.ReadAllBytes(installation.Status);
        // The status file is written with a UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // Decodes what follows the three BOM bytes.
        return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
    }

    [Fact]
    public void Ohne_bereitgelegten_stand_meldet_fehler()
    {
        var aufrufe = new List<string>();
        var installation = Installation(aufrufe);

        // With nothing staged it returns 1 before any signature check or setup call.
        Assert.Equal(1, installation.Installiere());
        Assert.Equal("Fehler: Es liegt kein neuer Programmstand bereit.", Status(installation));
        Assert.Empty(aufrufe);
    }

    /// <summary>
    /// The link sits at the staged file, at the staging folder or at the work folder.
    /// </summary>
    [Theory]
    [InlineData("Quelle")]
    [InlineData("Bereit")]
    [InlineData("Arbeit")]
    public void Umleitung_wird_nicht_installiert(string wo)
    {
        var aufrufe = new List<string>();
        var installation = Installation(aufrufe);
        // A folder outside the update paths serves as the link target.
        var fremd = Directory.CreateDirectory(Path.Combine(_wurzel, "fremd")).FullName;
        var setup = Path.Combine(fremd, Path.GetFileName(installation.Quelle));
        File.WriteAllText(setup, "setup");
        switch (wo)
        {
            case "Quelle":
                Directory.CreateDirectory(installation.Bereit);
                File.CreateSymbolicLink(installation.Quelle, setup);
                break;
            case "Bereit":
                Directory.CreateDirectory(Path.GetDirectoryName(installation.Bereit)!);
                // The parent of Bereit is created first so that the directory link can be placed
                // there.
                Directory.CreateSymbolicLink(installation.Bereit, fremd);
                break;
            default:
                // Here the setup is staged properly, and only the work folder is a link to an
                // empty folder.
                LegeBereit(setup);
                Directory.CreateDirectory(Programm);
                Directory.CreateSymbolicLink(installation.Arbeit, Directory.CreateDirectory(Path.Combine(_wurzel, "leer")).FullName);
                break;
        }

        Assert.Equal(1, installation.Installiere());
        var status = Status(installation);
        Assert.StartsWith("Fehler: Der ", status);
        Assert.Contains("ist eine Umleitung", status);
        // Refused before copying: nothing was checked or started, and no copy exists behind the link.
        Assert.Empty(aufrufe);
        // The linked empty folder holds no copy of the setup.
        Assert.False(File.Exists(Path.Combine(_wurzel, "leer", Path.GetFileName(installation.Ziel))));
    }

    /// <summary>
    /// Cases: with no installed service or an older one the setup runs; with the same version it is
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("keiner", true)]
    [InlineData("aelter", true)]
    [InlineData("gleich", false)]
    public void Nur_ein_neuerer_stand_als_der_dienst_wird_installiert(string installiert, bool laeuft)
    {
        // Managed assemblies carry a file version on Linux too: CoreLib (10.x) is staged, the
        // updater (1.0.0.0) stands in for an older service.
        var neu = typeof(object).Assembly.Location;
        var alt = typeof(UpdateInstallation).Assembly.Location;
        LegeBereit(neu);
        Directory.CreateDirectory(Programm);
        if (installiert != "keiner")
        {
            // The installed service is recognised by this file name in the program folder.
            File.Copy(installiert == "aelter" ? alt : neu, Path.Combine(Programm, "ElreTro.WatcherService.exe"));
        }
        var aufrufe = new List<string>();
        var installation = Installation(aufrufe);
        // Version4 turns the staged file's version text into a four-part Version that appears in
        // both expected messages.
        var version = UpdateInstallation.Version4(System.Diagnostics.FileVersionInfo.GetVersionInfo(neu).FileVersion);

        Assert.Equal(laeuft ? 0 : 1, installation.Installiere());
        if (laeuft)
        {
            Assert.Equal($"fertig {version}", Status(installation));
            // The signature is checked on the copy at Ziel before the setup starts silently with
            // its log path.
            Assert.Equal(new[]
            {
                "pruefe " + installation.Ziel,
                $"setup {installation.Ziel} /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{installation.Log}\"",
            }, aufrufe);
        }
        else
        {
            // The refusal names both versions, here the same value twice; the signature had
            // already been checked before the versions were compared.
            Assert.Equal($"Fehler: Der bereitgelegte Stand {version} ist nicht neuer als der installierte ({version}).", Status(installation));
            Assert.Equal(new[] { "pruefe " + installation.Ziel }, aufrufe);
        }
        // The checked copy is removed in every case.
        Assert.False(File.Exists(installation.Ziel));
    }

    [Fact]
    public void Abgelehnte_signatur_startet_kein_setup()
    {
        // The staged file does not matter here, because the signature check refuses first.
        LegeBereit(typeof(object).Assembly.Location);
        var gestartet = false;
        var installation = new UpdateInstallation(Programm, Basis)
        {
            SignaturPruefen = _ => "Das Setup ist nicht gültig signiert (0x800B0100). Es wird nicht installiert.",
            SetupStarten = (_, _) => { gestartet = true; return 0; },
        };

        Assert.Equal(1, installation.Installiere());
        // The refusal text is passed through unchanged after "Fehler: ".
        Assert.Equal("Fehler: Das Setup ist nicht gültig signiert (0x800B0100). Es wird nicht installiert.", Status(installation));
        Assert.False(gestartet);
        Assert.False(File.Exists(installation.Ziel));
    }

    [Fact]
    public void Setup_mit_fehlercode_wird_gemeldet()
    {
        LegeBereit(typeof(object).Assembly.Location);
        // The setup delegate reports exit code 5 to simulate a failed setup.
        var installation = Installation(new List<string>(), setupCode: 5);

        Assert.Equal(1, installation.Installiere());
        // The message includes the setup's log path so the failure can be traced.
        Assert.Equal($"Fehler: Das Setup endete mit Code 5 (Protokoll: {installation.Log}).", Status(installation));
    }

    /// <summary>
    /// Cases: two parts are padded with zeros, surrounding spaces are trimmed and build metadata
    /// after "+" is dropped.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0.0")]
    [InlineData(" 10.0.1.7 ", "10.0.1.7")]
    [InlineData("2.1.3+abcdef", "2.1.3.0")]
    public void Dateiversion_wird_vierstellig_gelesen(string text, string erwartet) =>
        Assert.Equal(Version.Parse(erwartet), UpdateInstallation.Version4(text));

    [Fact]
    public void Uebergibt_an_die_geschuetzte_kopie()
    {
        var geschuetzt = new List<string>();
        // OrdnerSchuetzen records each folder passed to it instead of changing it.
        var installation = new UpdateInstallation(Programm, Basis) { OrdnerSchuetzen = geschuetzt.Add };
        // A subfolder and a file are left in the work folder before the handover.
        Directory.CreateDirectory(Path.Combine(installation.Arbeit, "alt"));
        File.WriteAllText(Path.Combine(installation.Arbeit, "rest.exe"), "");
        var eigene = Path.Combine(Directory.CreateDirectory(Path.Combine(_wurzel, "bin")).FullName, "BRARITO-Update.exe");
        File.WriteAllText(eigene, "updater");
        (string Exe, string Argumente)? start = null;

        // A starter that returns true means the copy started, and StarteKopie then returns 0.
        Assert.Equal(0, installation.StarteKopie(eigene, (exe, argumente) => { start = (exe, argumente); return true; }));
        var kopie = Path.Combine(installation.Arbeit, "BRARITO-Update.exe");
        // The copy starts with --aus-kopie and the quoted program folder, so it knows which
        // installation to update.
        Assert.Equal((kopie, $"--aus-kopie \"{Programm}\""), start);
        // Only the work folder was passed for protection, and only once.
        Assert.Equal(new[] { installation.Arbeit }, geschuetzt);
        // The work folder was emptied before the copy went in.
        Assert.Equal(new[] { kopie }, Directory.EnumerateFileSystemEntries(installation.Arbeit));
        // A successful handover writes "läuft" as the status.
        Assert.Equal("läuft", Status(installation));

        // A starter that returns false makes StarteKopie return 1 and write its own error status.
        Assert.Equal(1, installation.StarteKopie(eigene, (_, _) => false));
        Assert.Equal("Fehler: Die Arbeitskopie des Update-Programms ließ sich nicht starten.", Status(installation));
    }
}
