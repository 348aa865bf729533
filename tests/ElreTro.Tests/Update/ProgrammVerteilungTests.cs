/*
 * Tests that a setup lying in a PC's own program folder is published into a shared folder under
 * the chosen data folder, and that other PCs pick it up from there. Each test builds simulated PCs
 * under one temporary root, and all PCs with a data folder share the same "Ablage" folder.
 * ProgrammVerteilung.Abgleichen is the entry point: it takes the environment, the running version
 * and the program folder, and returns a message or null. The shared folder holds the setup plus a
 * stand file with version and SHA-256 hex, while each PC's local folder holds copies staged for
 * installation. The tests cover publishing once, keeping a newer shared copy, removing outdated
 * staged copies and doing nothing without a data folder.
 */
using System.Security.Cryptography;
using System.Text;
using ElreTro.Core;
using ElreTro.Pipeline;
using Xunit;

namespace ElreTro.Tests.Update;

/// <summary>Verteilung des Programms über den gemeinsamen Datenordner, von PC A zu PC B.</summary>
public sealed class ProgrammVerteilungTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, so PCs and shared folders never carry over
    /// between tests; Dispose deletes it recursively.
    /// </summary>
    private readonly string _wurzel = Directory.CreateTempSubdirectory("brarito-verteilung-").FullName;

    public void Dispose() => Directory.Delete(_wurzel, recursive: true);

    private string Ablage => Path.Combine(_wurzel, "Ablage");
    /// <summary>
    /// Every PC built with a data folder points at the same Ablage, so all of them resolve to this
    /// one shared folder.
    /// </summary>
    private string Gemeinsam => Path.Combine(Ablage, ProgrammVerteilung.GemeinsamerOrdnerName);

    /// <summary>Ein PC mit eigener Basis und eigenem Programmordner, der denselben Datenordner gewählt hat.</summary>
    private (Arbeitsumgebung Umgebung, string Programm) Pc(string name, string? setup = null, bool mitDatenordner = true)
    {
        // Each PC gets a base folder named after it, so PC A's local state stays apart from PC
        // B's.
        var umgebung = new Arbeitsumgebung(Path.Combine(_wurzel, name));
        Directory.CreateDirectory(umgebung.Basis);
        if (mitDatenordner)
        {
            // CreateDirectory returns the existing folder on a second call, so the second PC ends
            // up with the same data folder as the first.
            umgebung.SetzeDatenordner(Directory.CreateDirectory(Ablage).FullName);
        }
        var programm = Path.Combine(_wurzel, name + "-Programm");
        if (setup is not null)
        {
            // The parent folder must exist before writing; EigenesSetup gives the path where
            // Abgleichen looks for this PC's own setup.
            Directory.CreateDirectory(Path.GetDirectoryName(ProgrammVerteilung.EigenesSetup(programm))!);
            File.WriteAllText(ProgrammVerteilung.EigenesSetup(programm), setup);
        }
        return (umgebung, programm);
    }

    [Fact]
    public void Neueres_setup_wird_veroeffentlicht_und_auf_dem_naechsten_pc_geprueft()
    {
        var a = Pc("A", setup: "MZ Setup 2.0.0");
        var b = Pc("B");

        // The expected message embeds the shared folder path, so a change in the folder layout
        // breaks this assertion.
        Assert.Equal($"Setup 2.0.0 im Datenordner abgelegt ({Gemeinsam}).",
            ProgrammVerteilung.Abgleichen(a.Umgebung, "2.0.0", a.Programm));
        var stand = ProgrammVerteilung.LeseStand(Gemeinsam)!;
        // The stand stores the hash as uppercase hex from Convert.ToHexString, taken over the
        // UTF-8 bytes that Pc wrote as the setup.
        Assert.Equal(("2.0.0", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("MZ Setup 2.0.0")))),
            (stand.Version, stand.Sha256));
        // Publishing happens once; the next round finds its own version there.
        Assert.Null(ProgrammVerteilung.Abgleichen(a.Umgebung, "2.0.0", a.Programm));

        // PC B copies the setup and checks its hash; the signature check is Windows-only, so here it
        // answers with its reason and the copy is not staged.
        var lokal = ProgrammVerteilung.LokalerOrdner(b.Umgebung);
        // Calling the check directly pins the reason why a non-Windows run stops at the signature
        // step.
        Assert.Equal("Die Signatur lässt sich nur unter Windows prüfen.",
            SetupSignatur.Pruefe(Path.Combine(Gemeinsam, ProgrammVerteilung.SetupDateiName)));
        // B runs 1.0.0, below the published 2.0.0, so it takes the setup; because the signature
        // check answers with a reason, the result stays null.
        Assert.Null(ProgrammVerteilung.Abgleichen(b.Umgebung, "1.0.0", b.Programm));
        Assert.True(Directory.Exists(lokal));
        // The local folder is created but left without files, so a copy that did not pass the
        // signature check does not remain.
        Assert.Empty(Directory.EnumerateFiles(lokal));
        Assert.Null(ProgrammVerteilung.BereitStand(b.Umgebung, "1.0.0"));
    }

    [Fact]
    public void Aelteres_eigenes_setup_ueberschreibt_den_datenordner_nicht()
    {
        var neu = Pc("A", setup: "MZ Setup 2.0.0");
        ProgrammVerteilung.Abgleichen(neu.Umgebung, "2.0.0", neu.Programm);
        var alt = Pc("B", setup: "MZ Setup 1.5.0");

        ProgrammVerteilung.Abgleichen(alt.Umgebung, "1.5.0", alt.Programm);

        Assert.Equal("2.0.0", ProgrammVerteilung.LeseStand(Gemeinsam)!.Version);
        Assert.Equal("MZ Setup 2.0.0", File.ReadAllText(Path.Combine(Gemeinsam, ProgrammVerteilung.SetupDateiName)));
    }

    [Fact]
    public void Ueberholtes_bereitgelegtes_setup_wird_entfernt()
    {
        var b = Pc("B");
        var lokal = Directory.CreateDirectory(ProgrammVerteilung.LokalerOrdner(b.Umgebung)).FullName;
        File.WriteAllText(Path.Combine(lokal, ProgrammVerteilung.SetupDateiName), "MZ Setup 2.0.0");
        // The stand file is written by hand and its hash does not belong to the setup text; the
        // assertion below depends only on the version it names.
        File.WriteAllText(Path.Combine(lokal, ProgrammVerteilung.StandDateiName),
            """{"Version":"2.0.0","Sha256":"AB","Pc":"A","ZeitUtc":"2026-12-01T08:00:00Z"}""");
        // While this PC runs 1.0.0, the staged 2.0.0 counts as newer and is offered.
        Assert.Equal("2.0.0", ProgrammVerteilung.BereitVersion(b.Umgebung, "1.0.0"));

        // Once this PC runs 2.0.0 itself, the staged copy is no longer offered and is removed.
        Assert.Null(ProgrammVerteilung.Abgleichen(b.Umgebung, "2.0.0", b.Programm));

        // Both the staged setup and its stand file are gone, not just one of them.
        Assert.Empty(Directory.EnumerateFiles(lokal));
    }

    [Fact]
    public void Ohne_gewaehlten_datenordner_wird_nichts_verteilt()
    {
        // mitDatenordner false skips SetzeDatenordner, so this PC has its own setup but no shared
        // folder.
        var a = Pc("A", setup: "MZ Setup 2.0.0", mitDatenordner: false);

        Assert.Null(ProgrammVerteilung.Abgleichen(a.Umgebung, "2.0.0", a.Programm));

        // The shared folder is not created as a side effect of reconciling.
        Assert.False(Directory.Exists(ProgrammVerteilung.GemeinsamerOrdner(a.Umgebung)));
    }
}
