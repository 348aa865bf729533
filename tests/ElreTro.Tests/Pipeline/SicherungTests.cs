/*
 * Covers three ways data leaves a data folder. A full backup is restored into a second folder; it
 * only brings a company back once that company's profile file is gone there, and it carries master
 * data and journal along. A single company is exported and then imported into the same folder
 * under a new name; the import refuses the existing name and switches off a printer whose name is
 * already taken. Procedure documentation is generated as a docx package whose main XML names the
 * company and archive path, marks gaps with yellow highlight and parses as XML. A further class
 * drives the data-folder setup command line with an account object that does not sign in.
 */
using System.IO.Compression;
using ElreTro.Core;
using ElreTro.Pipeline;
using Xunit;

namespace ElreTro.Tests.Pipeline;

public class SicherungTests
{
    [Fact]
    public void Datensicherung_holt_alle_firmen_auf_einem_neuen_rechner_zurueck()
    {
        using var alt = new Datenordner();
        BelegJournal.SchreibeTestdruck(alt.Umgebung, Datenordner.Firma, Datenordner.DruckerName, "Testdruck.pdf");
        // The backup's file name comes from Datensicherung.Dateiname for a fixed moment and is
        // placed inside the old folder.
        var zip = Path.Combine(alt.Basis, Datensicherung.Dateiname(new DateTime(2026, 3, 1, 12, 0, 0)));

        // Sichere reports one company, the only one the fixture created.
        Assert.Equal(1, Datensicherung.Sichere(alt.Umgebung, zip));
        Assert.Equal([Datenordner.Firma], Datensicherung.LeseFirmen(zip));

        using var neu = new Datenordner();
        // On the new PC the same company name is taken: it stays as it is.
        Assert.Empty(Datensicherung.HoleZurueck(neu.Umgebung, zip).Firmen);
        // Removing the new folder's profile file is what lets the second restore bring the company
        // back.
        File.Delete(neu.Umgebung.ProfilDateiFuer(Datenordner.Firma));
        var ergebnis = Datensicherung.HoleZurueck(neu.Umgebung, zip);

        Assert.Equal([Datenordner.Firma], ergebnis.Firmen);
        Assert.Equal("DE123456789", VerarbeitungsDienst.LadeStammdaten(neu.Umgebung.StammdatenDateiFuer(Datenordner.Firma)).UStIdNr);
        // The test-print entry written in the old folder is the only journal entry found in the
        // new one.
        Assert.Equal(BelegStatus.Testdruck, Assert.Single(BelegJournal.Lese(neu.Umgebung, Datenordner.Firma, DateTime.MinValue)).Status);
    }

    [Fact]
    public void Firmenexport_wird_unter_neuem_namen_importiert_und_doppelte_drucker_ausgeschaltet()
    {
        using var d = new Datenordner();
        // The export file carries FirmenTransfer.Endung as its extension.
        var zip = Path.Combine(d.Basis, "firma" + FirmenTransfer.Endung);
        FirmenTransfer.Exportiere(d.Umgebung, Datenordner.Firma, zip);
        Assert.Equal(Datenordner.Firma, FirmenTransfer.LeseFirmenname(zip));
        // Importing under the name that already exists in the same folder throws.
        Assert.Throws<InvalidOperationException>(() => FirmenTransfer.Importiere(d.Umgebung, zip));

        // Given a new name, the same package imports into the folder that still holds the original
        // company.
        var ergebnis = FirmenTransfer.Importiere(d.Umgebung, zip, "Zweite GmbH");

        Assert.Equal("Zweite GmbH", ergebnis.Firma);
        var profil = ProfilDatei.Lade(d.Umgebung.ProfilDateiFuer("Zweite GmbH"));
        Assert.Equal("Zweite GmbH", profil.Name);
        // The printer name is already used by the first company, so the copy is switched off.
        Assert.False(Assert.Single(profil.Drucker).Aktiv);
        // The note is matched by substring only.
        Assert.Contains(ergebnis.Hinweise, h => h.Contains("gibt es schon"));
        Assert.True(File.Exists(d.Umgebung.StammdatenDateiFuer("Zweite GmbH")));
    }

    [Fact]
    public void Verfahrensdokumentation_ist_ein_docx_mit_den_druckern_und_gelben_luecken()
    {
        using var d = new Datenordner();
        // The details come from the profile, the master data and a version string; the with
        // expression sets a retention period of 10 years.
        var angaben = VerfahrensdokuAngaben.Aus(d.Profil, d.Stammdaten, "1.2.3") with { AufbewahrungJahre = 10 };

        var bytes = VerfahrensdokuVorlage.Erzeuge(angaben);

        // A docx file is a zip package, and its main text lives in word/document.xml.
        using var zip = new ZipArchive(new MemoryStream(bytes));
        using var leser = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        var dokument = leser.ReadToEnd();
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        Assert.Contains("Muster GmbH", dokument);
        Assert.Contains(d.Drucker.Archiv.Pfad, dokument);
        Assert.Contains("31.12.2036", dokument);
        // Both "\"/>" and "\" />" are turned into the spaced form, so the match does not depend on
        // how the writer spaces self-closing elements.
        Assert.Contains("<w:highlight w:val=\"yellow\" />", dokument.Replace("\"/>", "\" />"));
        // Parse throws on malformed XML, which fails the test.
        System.Xml.Linq.XDocument.Parse(dokument);
    }
}

/// <summary>
/// Runs DatenordnerSetup.Hauptprogramm the way the installer calls it and checks the exit codes it
/// returns.
/// </summary>
public class DatenordnerSetupTests
{
    /// <summary>Führt die Prüfung unter dem Konto aus, ohne sich anzumelden – und merkt sich, für wen.</summary>
    private sealed class KontoOhneAnmeldung : IKontoZugriff
    {
        public string? Konto { get; private set; }

        /// <summary>
        /// No sign-in takes place: the account is recorded for the assertions and the work runs
        /// directly.
        /// </summary>
        public SetupErgebnis Ausfuehren(string konto, string kennwort, Func<SetupErgebnis> arbeit)
        {
            Konto = konto;
            return arbeit();
        }
    }

    [Fact]
    public void Setup_meldet_dem_installer_die_stufe_als_rueckgabewert_und_setzt_danach_das_dienstkonto()
    {
        using var d = new Datenordner();
        var ziel = Path.Combine(d.Basis, "Server", "BRARITO");
        var ausgabe = new StringWriter();
        var konto = new KontoOhneAnmeldung();
        string? gesetzt = null;
        // Records the service and account it was given and reports success, so the test can see
        // what the apply step passed on.
        SetupErgebnis Setze(string dienst, string name, string kennwort)
        {
            gesetzt = dienst + " " + name;
            return SetupErgebnis.Ok("Konto gesetzt.");
        }

        // A drive path is refused: the service does not see mapped drives.
        Assert.Equal((int)SetupStufe.Fehler, DatenordnerSetup.Hauptprogramm(
            ["--setup-datenordner-pruefen", "--pfad", "C:\\Daten", "--art", "neu"], d.Umgebung, ausgabe, konto, Setze, uncPflicht: true));
        // Fehler is exit code 2, the value the installer receives.
        Assert.Equal(2, (int)SetupStufe.Fehler);
        // With uncPflicht false a local path is accepted; the check runs through the account
        // object, which records the account given.
        Assert.Equal(0, DatenordnerSetup.Hauptprogramm(
            ["--setup-datenordner-pruefen", "--pfad", ziel, "--art", "neu", "--konto", "FIRMA\\dienst"], d.Umgebung, ausgabe, konto, Setze, uncPflicht: false));
        Assert.Equal("FIRMA\\dienst", konto.Konto);
        // The apply step passes service and account to Setze and creates the Firmen folder under
        // the target's program-data path.
        Assert.Equal(0, DatenordnerSetup.Hauptprogramm(
            ["--setup-datenordner-anwenden", "--pfad", ziel, "--art", "neu", "--konto", "FIRMA\\dienst", "--dienst", "ZugferdDrucker"],
            d.Umgebung, ausgabe, konto, Setze, uncPflicht: false));

        Assert.Equal("ZugferdDrucker FIRMA\\dienst", gesetzt);
        Assert.True(Directory.Exists(Path.Combine(OrdnerKonventionen.ProgrammdatenIn(ziel), "Firmen")));
        // The message returned by Setze ends up in the output writer.
        Assert.Contains("Konto gesetzt.", ausgabe.ToString());
    }
}
