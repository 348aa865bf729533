extern alias Updater;
using System.Security.Cryptography;
using System.Text.Json;
using ElreTro.Core;
using ElreTro.Pipeline;
using Updater::ElreTro.Updater;
using Xunit;

namespace ElreTro.Tests.Update;

/// <summary>
///  Installation des bereitgelegten Stands – die Übergabe an die Windows-Aufgabe, dahinter der
/// Updater, der denselben Ordner liest und seinen Stand in die Statusdatei schreibt.
/// </summary>
public sealed class InstallationsUebergabeTests : IDisposable
{
    private readonly string _wurzel = Directory.CreateTempSubdirectory("brarito-installation-").FullName;

    public void Dispose() => Directory.Delete(_wurzel, recursive: true);

    [Fact]
    public void Der_bereitgelegte_stand_geht_ueber_die_aufgabe_an_den_updater()
    {
        // The server offers a managed assembly as the setup: it carries a file version on Linux too.
        var setup = typeof(object).Assembly.Location;
        var server = Directory.CreateDirectory(Path.Combine(_wurzel, "Server", "alle")).FullName;
        File.Copy(setup, Path.Combine(server, "Setup.exe"));
        File.WriteAllText(Path.Combine(server, "version.json"), JsonSerializer.Serialize(
            new OnlineStand("99.0.0", "Setup.exe", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setup))))));
        using var gegenstelle = Gegenstelle.Dateien(Path.GetDirectoryName(server)!);
        var basis = Path.Combine(_wurzel, "Basis");
        var umgebung = new Arbeitsumgebung(basis);
        OnlineUpdate.SchreibeEinstellungen(umgebung, new UpdateEinstellungen { Adresse = gegenstelle.Adresse.ToString() });
        OnlineUpdate.Suchen(umgebung, signaturPruefen: _ => null, eigeneVersion: "1.0.0", sofort: true);
        Assert.Equal("99.0.0", ProgrammVerteilung.BereitVersion(umgebung, "1.0.0"));

        // The hand-over is the scheduled task, a Windows host; here the code answers with its reason.
        Assert.Equal("Das Update geht nur unter Windows.", ProgrammVerteilung.StarteUpdate("BRARITO-ZUGFeRD.exe"));

        // The task runs BRARITO-Update, which takes the very file the update search staged and reports into the status
        // file the program reads back.
        var programm = Path.Combine(_wurzel, "Programm");
        var gestartet = new List<string>();
        var installation = new UpdateInstallation(programm, basis)
        {
            SignaturPruefen = _ => null,
            SetupStarten = (exe, _) => { gestartet.Add(exe); return 0; },
        };
        Assert.Equal(Path.Combine(ProgrammVerteilung.LokalerOrdner(umgebung), ProgrammVerteilung.SetupDateiName),
            installation.Quelle);
        Assert.Equal(installation.Status, ProgrammVerteilung.StatusDatei(programm));

        Assert.Equal(0, installation.Installiere());

        Assert.Single(gestartet);
        var version = UpdateInstallation.Version4(System.Diagnostics.FileVersionInfo.GetVersionInfo(setup).FileVersion);
        Assert.Equal($"Version {version} installiert", ProgrammVerteilung.LetzteInstallation(programm)!.Value.Anzeige);
        Assert.Null(ProgrammVerteilung.LetzterFehler(programm));
    }

    [Theory]
    [InlineData("läuft", 0, "läuft gerade")]
    [InlineData("läuft", 2, "wurde nicht beendet (der PC wurde vielleicht neu gestartet)")]
    [InlineData("Fehler: Das Setup endete mit Code 5.", 0, "Fehler: Das Setup endete mit Code 5.")]
    public void Statusdatei_des_updaters_wird_gelesen(string inhalt, int stundenAlt, string anzeige)
    {
        var programm = Path.Combine(_wurzel, "Programm");
        var datei = ProgrammVerteilung.StatusDatei(programm);
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        File.WriteAllText(datei, inhalt, new System.Text.UTF8Encoding(true));
        var jetzt = File.GetLastWriteTime(datei).AddHours(stundenAlt);

        Assert.Equal(anzeige, ProgrammVerteilung.LetzteInstallation(programm, jetzt)!.Value.Anzeige);
        Assert.Equal(inhalt.StartsWith("Fehler", StringComparison.Ordinal) ? inhalt : null,
            ProgrammVerteilung.LetzterFehler(programm));
    }

    [Fact]
    public void Neustartskript_setzt_pfade_in_einfache_anfuehrungszeichen()
    {
        var skript = ProgrammVerteilung.NeustartSkript(@"C:\O'Brien\status.txt", @"C:\Programme\BRARITO-ZUGFeRD.exe");

        Assert.StartsWith(@"$s = 'C:\O''Brien\status.txt'; $exe = 'C:\Programme\BRARITO-ZUGFeRD.exe'; ", skript);
        Assert.Contains("-match '^(fertig|Fehler)'", skript);
    }
}
