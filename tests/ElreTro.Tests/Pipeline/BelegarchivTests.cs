/*
 * These tests cover Belegarchiv: versions based on content, the integrity check Pruefe with its
 * findings for changed stored files and changed chain files, retention holds on one receipt or on
 * the whole archive, a waiting queue while the archive folder can't be reached, takeover of
 * e-invoices already in the folder, and the export for a tax audit. Each test builds a Datenordner
 * and opens the archive at the printer's archive path or at a path of its own. Lege sends one
 * receipt with a single e-invoice source through Archiviere, and the helper Xml writes the minimal
 * CII file for it.
 */
using ElreTro.Pipeline;
using Xunit;

namespace ElreTro.Tests.Pipeline;

public class BelegarchivTests
{
    /// <summary>Eine kleine CII-Rechnung; der Betrag macht zwei Fassungen verschieden.</summary>
    private static string Xml(string ordner, string nummer, decimal brutto)
    {
        Directory.CreateDirectory(ordner);
        // The file name contains number and amount, so the two versions of invoice 1001 go to
        // different files, "1001-119.xml" and "1001-238.xml".
        var pfad = Path.Combine(ordner, $"{nummer}-{brutto}.xml");
        File.WriteAllText(pfad, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <rsm:CrossIndustryInvoice xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100">
              <rsm:ExchangedDocument><ram:ID>{nummer}</ram:ID><ram:TypeCode>380</ram:TypeCode></rsm:ExchangedDocument>
              <ram:GrandTotalAmount>{brutto.ToString(System.Globalization.CultureInfo.InvariantCulture)}</ram:GrandTotalAmount>
            </rsm:CrossIndustryInvoice>
            """);
        return pfad;
    }

    /// <summary>
    /// The receipt key is "RE-" plus the number, so number 2026 becomes "RE-2026"; the deletion
    /// test passes that key as a receipt still within its period.
    /// </summary>
    private static ArchivErgebnis Lege(Belegarchiv archiv, string datei, string nummer, decimal brutto, DateTime belegdatum)
        => archiv.Archiviere(new ArchivAuftrag(
            new ArchivEintrag { Art = ArchivArt.Erstellt, Belegart = "Rechnung", Beleg = "RE-" + nummer, Nummer = nummer, Belegdatum = belegdatum, Kunde = "Kunde AG", Brutto = brutto },
            [new ArchivQuelle("E-Rechnung", datei)]));

    [Fact]
    public void Fassungen_gleicher_inhalt_ist_keine_neue_version_und_die_pruefung_findet_eine_veraenderte_datei()
    {
        using var d = new Datenordner();
        var archiv = Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, d.Drucker.Archiv.Pfad);
        var quelle = Path.Combine(d.Basis, "Quelle");

        var erste = Lege(archiv, Xml(quelle, "1001", 119m), "1001", 119m, new DateTime(2026, 3, 10));
        // The same content a second time is stored as ErneutErstellt and keeps version 1; only the
        // changed amount on the next line gives version 2.
        var gleich = Lege(archiv, Xml(quelle, "1001", 119m), "1001", 119m, new DateTime(2026, 3, 10));
        var zweite = Lege(archiv, Xml(quelle, "1001", 238m), "1001", 238m, new DateTime(2026, 3, 10));

        Assert.Equal((ArchivStatus.Archiviert, 1), (erste.Status, erste.Eintrag.Version));
        Assert.Equal((ArchivArt.ErneutErstellt, 1), (gleich.Eintrag.Art, gleich.Eintrag.Version));
        Assert.Equal((ArchivArt.Erstellt, 2), (zweite.Eintrag.Art, zweite.Eintrag.Version));
        // Equal checksums for the first and the repeated entry show that the version is chosen by
        // content.
        Assert.Equal(erste.Eintrag.Dateien[0].Pruefsumme, gleich.Eintrag.Dateien[0].Pruefsumme);
        var beleg = Assert.Single(archiv.Belege(null, null));
        // The receipt is at version 2 but has three entries, since the repeated entry is also
        // kept; the gross amount of 238 comes from the latest version.
        Assert.Equal((2, 3, 238m, ArchivBelegStatus.InFrist), (beleg.Version, beleg.Versionen.Count, beleg.Brutto, beleg.Status));
        Assert.Equal(new DateTime(2034, 12, 31), beleg.FristEnde);
        Assert.True(archiv.Pruefe().InOrdnung);
        // The first and the third entry differ in their amount, so the comparison must report a
        // difference.
        Assert.False(archiv.Vergleiche(beleg.Versionen[0], beleg.Versionen[2], 50).Gleich);

        // Someone changes the stored e-invoice of version 2.
        var gespeichert = Directory.GetFiles(Path.Combine(archiv.Archivordner, Belegarchiv.Unterordner, "Dateien"), "*.xml", SearchOption.AllDirectories)
            .Single(f => File.ReadAllText(f).Contains("238"));
        // Replacing the text with "23.8" changes the content while the file stays in place, so
        // only a content check can catch it.
        File.WriteAllText(gespeichert, File.ReadAllText(gespeichert).Replace("238", "23.8"));
        var pruefung = archiv.Pruefe();

        Assert.False(pruefung.InOrdnung);
        var befund = Assert.Single(pruefung.Befunde);
        Assert.Contains("wurde verändert", befund.Text);
        // The finding names entry 3, the entry of version 2, and not the two earlier entries.
        Assert.Equal(3, befund.Nr);
        Assert.True(File.Exists(pruefung.Bericht));
        // The second tuple value of the last check is false after this failed check.
        Assert.Equal(false, archiv.LetztePruefung().Item2);
    }

    [Fact]
    public void Eine_nachtraeglich_geaenderte_kettendatei_bricht_die_kette()
    {
        using var d = new Datenordner();
        var archiv = Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, d.Drucker.Archiv.Pfad);
        var quelle = Path.Combine(d.Basis, "Quelle");
        Lege(archiv, Xml(quelle, "1", 10m), "1", 10m, DateTime.Today);
        Lege(archiv, Xml(quelle, "2", 20m), "2", 20m, DateTime.Today);
        // All entries of this archive sit in a single chain folder.
        var kette = Directory.GetDirectories(Path.Combine(archiv.Archivordner, Belegarchiv.Unterordner, "Kette")).Single();

        // Editing the first chain file gives two findings: entry 1 is reported as changed, and
        // entry 2 as a broken chain.
        var erster = Path.Combine(kette, "000001.json");
        File.WriteAllText(erster, File.ReadAllText(erster).Replace("Kunde AG", "Andere AG"));
        var pruefung = archiv.Pruefe();

        Assert.Contains(pruefung.Befunde, b => b.Nr == 1 && b.Text.Contains("verändert"));
        Assert.Contains(pruefung.Befunde, b => b.Nr == 2 && b.Text.Contains("Kette ist unterbrochen"));
    }

    [Fact]
    public void Ablaufhemmung_sperrt_das_loeschen_nach_der_frist_bis_zur_freigabe()
    {
        using var d = new Datenordner();
        var archiv = Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, d.Drucker.Archiv.Pfad);
        var quelle = Path.Combine(d.Basis, "Quelle");
        // One receipt is far past its retention period, the other one is still within it.
        Lege(archiv, Xml(quelle, "2010", 50m), "2010", 50m, new DateTime(2010, 6, 1));
        Lege(archiv, Xml(quelle, "2026", 60m), "2026", 60m, new DateTime(2026, 6, 1));
        var alt = archiv.Belege(null, null).Single(b => b.Nummer == "2010");
        Assert.Equal(ArchivBelegStatus.FristAbgelaufen, alt.Status);

        archiv.SetzeSperre(alt.Belegart, alt.Beleg, true, "Einspruch läuft");
        // While the receipt is held, deletion removes nothing and its status shows the hold.
        var gesperrt = archiv.LoescheNachFrist([(alt.Belegart, alt.Beleg)], true, null);
        Assert.Equal(0, gesperrt.Geloescht);
        Assert.Equal(ArchivBelegStatus.Ablaufhemmung, archiv.Belege(null, null).Single(b => b.Nummer == "2010").Status);

        // Empty receipt type and key set a hold on the whole archive, which also blocks deletion
        // after the single hold is lifted.
        archiv.SetzeSperre(string.Empty, string.Empty, true, "Betriebsprüfung");
        archiv.SetzeSperre(alt.Belegart, alt.Beleg, false, "Ablaufhemmung aufgehoben");
        // The hold on the whole archive still keeps the expired receipt.
        Assert.Equal("Betriebsprüfung", archiv.ArchivSperre());
        Assert.Equal(0, archiv.LoescheNachFrist([(alt.Belegart, alt.Beleg)], true, null).Geloescht);

        archiv.SetzeSperre(string.Empty, string.Empty, false, "Ablaufhemmung aufgehoben");
        // Only the old receipt is deleted; "RE-2026" is still within its period and comes back in
        // Uebersprungen.
        var ergebnis = archiv.LoescheNachFrist([(alt.Belegart, alt.Beleg), ("Rechnung", "RE-2026")], true, null);

        Assert.Equal((1, 1), (ergebnis.Geloescht, ergebnis.Dateien));
        Assert.Equal(["RE-2026"], ergebnis.Uebersprungen);
        var geloescht = archiv.Belege(null, null).Single(b => b.Nummer == "2010");
        Assert.Equal(ArchivBelegStatus.Geloescht, geloescht.Status);
        Assert.NotNull(geloescht.GeloeschtAm);
        // The deleted file can no longer be copied for viewing, while the receipt's entry with its
        // deletion time stays in the list.
        Assert.Throws<FileNotFoundException>(() => archiv.KopiereZumAnsehen(geloescht.Versionen[0].Dateien[0]));
        // Files deleted on purpose are no finding; the chain keeps the note.
        Assert.True(archiv.Pruefe().InOrdnung);
    }

    [Fact]
    public void Ohne_erreichbaren_archivordner_wartet_der_eintrag_und_wird_nachgereicht()
    {
        using var d = new Datenordner();
        // A file stands where the server's folder should be: the folder cannot be reached.
        var server = Path.Combine(d.Basis, "Server");
        // A plain file named Server means the folder Server/Archiv can't be created, so the
        // archive folder can't be reached.
        File.WriteAllText(server, string.Empty);
        var ordner = Path.Combine(server, "Archiv");
        var archiv = Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, ordner);

        var ergebnis = Lege(archiv, Xml(Path.Combine(d.Basis, "Quelle"), "7", 70m), "7", 70m, DateTime.Today);

        Assert.Equal(ArchivStatus.Wartet, ergebnis.Status);
        Assert.Equal(1, archiv.Wartend);
        // Once the blocking file is gone the folder can be created, and Nachreichen writes the
        // waiting entry as version 1.
        File.Delete(server);
        archiv.Nachreichen();
        Assert.Equal(0, archiv.Wartend);
        Assert.Equal(1, Assert.Single(archiv.Belege(null, null)).Version);
    }

    [Fact]
    public void Uebernahme_und_export_fuer_die_betriebspruefung()
    {
        using var d = new Datenordner();
        var archiv = Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, d.Drucker.Archiv.Pfad);
        // E-invoices from before the archive, and a file that is none.
        Xml(archiv.Archivordner, "A-1", 11m);
        File.WriteAllText(Path.Combine(archiv.Archivordner, "notiz.xml"), "<notiz/>");
        Assert.True(archiv.HatAltbestand());

        var uebernahme = archiv.Uebernimm();
        Assert.Equal((1, 0, 1), (uebernahme.Uebernommen, uebernahme.SchonImArchiv, uebernahme.KeineERechnung));
        // A second takeover finds the invoice already archived and takes over nothing new.
        Assert.Equal(1, archiv.Uebernimm().SchonImArchiv);
        Assert.True(archiv.UebernahmeErledigt);
        Assert.Equal(ArchivArt.Uebernommen, Assert.Single(archiv.Belege(null, null)).Versionen[0].Art);

        Lege(archiv, Xml(Path.Combine(d.Basis, "Quelle"), "1001", 119m), "1001", 119m, new DateTime(2026, 3, 10));
        // The export covers one calendar year and writes CSV lists, an XML index and a PDF check
        // report into its folder.
        var export = archiv.ExportiereFuerPruefung(new DateOnly(2026, 1, 1), new DateOnly(2026, 12, 31), Path.Combine(d.Basis, "Export"));

        Assert.Equal((2, 2, 0), (export.Belege, export.Dateien, export.FehlendeDateien));
        Assert.True(export.PruefungInOrdnung);
        foreach (var datei in new[] { "belege.csv", "dateien.csv", "kette.csv", "index.xml", "Prüfbericht.pdf" })
            Assert.True(File.Exists(Path.Combine(export.Ordner, datei)), datei);
        // The reported fingerprint must equal the archive checksum of the hash list file as
        // written.
        Assert.Equal(Belegarchiv.Pruefsumme(File.ReadAllBytes(export.Hashliste)), export.HashlisteFingerabdruck);
        Assert.Contains("1001", File.ReadAllText(Path.Combine(export.Ordner, "belege.csv")));
    }
}
