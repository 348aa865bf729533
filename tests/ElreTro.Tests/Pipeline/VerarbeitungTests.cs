/*
 * Drives receipts through the processing pipeline on disk. A receipt first goes through the
 * hotfolder watcher or VerarbeiteFuerDrucker with the service's exceptions; a new layout halts it
 * into the to-check folder with a text beside it and a journal line. A later call with the
 * check-window release produces the ZUGFeRD PDF and the archive copy. Further tests cover the
 * Leitweg-ID taken from the customer master, an expired demo licence that keeps the receipt, and
 * halt reasons that round-trip through header lines. Most tests share ImDienstAngehalten to reach
 * the halted state and the journal through BelegJournal.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using Xunit;

namespace ElreTro.Tests.Pipeline;

public class VerarbeitungTests
{
    [Fact]
    public void Im_dienst_wartet_der_beleg_in_zu_pruefen_mit_begleittext_und_journalzeile()
    {
        using var d = new Datenordner();
        var betrieb = d.Betrieb;
        var pdf = d.LegeRechnung(betrieb.Hotfolder);
        // The factory ignores its argument and returns a new service on each call.
        using var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst());

        // VerarbeiteEreignis handles this one file directly, as if the watcher had seen it appear.
        var bericht = watcher.VerarbeiteEreignis(betrieb, pdf);

        Assert.NotNull(bericht);
        Assert.True(bericht.WartetAufPruefung);
        Assert.Equal(HaltArt.NeuesLayout, bericht.Halt.Art);
        // The receipt has moved out of the hotfolder into the to-check folder, with a .txt file of
        // the same name beside it.
        Assert.False(File.Exists(pdf));
        var wartend = Path.Combine(betrieb.ZuPruefenOrdner, "Rechnung 1001.pdf");
        Assert.True(File.Exists(wartend));
        Assert.True(File.Exists(Path.ChangeExtension(wartend, ".txt")));
        // The journal stores status and halt kind by name, one line per event in this PC's file.
        var zeile = Assert.Single(File.ReadAllLines(d.Umgebung.BelegJournalFuer(Datenordner.Firma)));
        Assert.Contains("\"Status\":\"Wartet\"", zeile);
        Assert.Contains("\"Haltart\":\"NeuesLayout\"", zeile);
        var eintrag = Assert.Single(BelegJournal.Lese(d.Umgebung, Datenordner.Firma, DateTime.Today));
        Assert.Equal(HaltArt.NeuesLayout, eintrag.Halt.Art);
        // OffenerBeleg leads from the journal entry back to the waiting file.
        Assert.Equal(wartend, BelegJournal.OffenerBeleg(d.Umgebung, eintrag));

        // Discarded in the check window: the new line takes the receipt's data from the waiting one.
        BelegJournal.SchreibeVerworfen(d.Umgebung, Datenordner.Firma, Datenordner.DruckerName, wartend, "Doppelt gedruckt");
        // After the discard there are two lines for the receipt; NurNeuesterStand keeps only the
        // latest, whose status is Verworfen.
        var stand = Assert.Single(BelegJournal.NurNeuesterStand(BelegJournal.Lese(d.Umgebung, Datenordner.Firma, DateTime.Today)));
        Assert.Equal((BelegStatus.Verworfen, eintrag.Belegname), (stand.Status, stand.Belegname));
        Assert.EndsWith("Doppelt gedruckt", stand.Hinweis);
    }

    [Fact]
    public void Freigegeben_entsteht_zugferd_pdf_archivkopie_und_journalzeile()
    {
        using var d = new Datenordner();
        var betrieb = d.Betrieb;
        // Leaves the receipt halted in the to-check folder with its journal line, as the service
        // would.
        var pdf = ImDienstAngehalten(d);

        // ImPrueffensterFreigegeben is the release given in the check window, which lets the
        // unconfirmed layout pass.
        var bericht = HotfolderWatcher.VerarbeiteFuerDrucker(d.Dienst(), betrieb, pdf,
            new BelegAusnahmen { ImPrueffensterFreigegeben = true });
        // The test writes the journal line for this run itself.
        BelegJournal.Schreibe(d.Umgebung, Datenordner.Firma, Datenordner.DruckerName, pdf, bericht);

        Assert.True(bericht.Erfolgreich, bericht.Fehler);
        Assert.StartsWith(Path.Combine(d.Basis, "Ausgang", "2026"), bericht.ZielPdf);
        // A non-null result means the output PDF has an XML file embedded.
        Assert.NotNull(EingebetteteDateien.ErstesXml(bericht.ZielPdf));
        Assert.True(File.Exists(bericht.ArchivDatei));
        Assert.Equal(ArchivStatus.Archiviert, bericht.Belegarchiv);
        // The archive began with this receipt: its second copy beside it is no earlier stock to take over.
        Assert.True(Belegarchiv.FuerFirma(d.Umgebung, d.Profil)[0].UebernahmeErledigt);
        var beleg = Assert.Single(Belegarchiv.FuerFirma(d.Umgebung, d.Profil)[0].Belege(null, null));
        Assert.Contains("1001", beleg.Beleg);
        // The gross total read from the archive matches the invoice's 297,50.
        Assert.Equal(297.50m, beleg.Brutto);
        var eintrag = BelegJournal.Lese(d.Umgebung, Datenordner.Firma, DateTime.Today)[0];
        Assert.Equal(BelegStatus.Erstellt, eintrag.Status);
        Assert.Equal(bericht.ZielPdf, eintrag.Datei);
        // The journal stores the checksum of the output PDF as written.
        Assert.Equal(ArchivVersionen.Pruefsumme(bericht.ZielPdf), eintrag.Pruefsumme);
    }

    [Fact]
    public void XRechnung_nimmt_die_leitweg_id_aus_dem_kundenstamm_und_haelt_ohne_sie_an()
    {
        using var d = new Datenordner();
        // Changed in memory only; d.Betrieb builds a new object from this same Drucker, so the
        // calls below see XRechnung.
        d.Drucker.Zielformat = ZugferdFormat.XRechnungCii;
        var pdf = d.LegeRechnung(d.Betrieb.ZuPruefenOrdner);
        var freigabe = new BelegAusnahmen { ImPrueffensterFreigegeben = true };

        // An unknown customer: the receipt names no Leitweg-ID either, so the check window asks for it.
        var ohne = HotfolderWatcher.VerarbeiteFuerDrucker(d.Dienst(), d.Betrieb, pdf, HotfolderWatcher.ImDienst(d.Betrieb));
        Assert.True(ohne.Halt.Enthaelt(HaltArt.LeitwegId));

        // The customer added here matches the name and customer number printed on the invoice.
        KundenStamm.Aendere(KundenStamm.PfadNebenStammdaten(d.Umgebung.StammdatenDateiFuer(Datenordner.Firma)), stamm =>
        {
            stamm.Kunden.Add(new Kunde { Name = "Kunde AG", Kundennummer = "K-4711", LeitwegId = "991-12345-67", Strasse = "Ringstrasse 5", Plz = "80331", Ort = "Muenchen", Land = "DE" });
            return true;
        });
        var bericht = HotfolderWatcher.VerarbeiteFuerDrucker(d.Dienst(), d.Betrieb, pdf, freigabe);

        Assert.True(bericht.Erfolgreich, bericht.Fehler);
        // Exactly one of the generated files ends in .xml, and that file carries the Leitweg-ID.
        var xml = Assert.Single(bericht.ErzeugteDateien, f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        Assert.Contains("991-12345-67", File.ReadAllText(xml));
    }

    [Fact]
    public void Abgelaufene_demo_haelt_die_erstellung_an_und_behaelt_den_beleg()
    {
        using var d = new Datenordner();
        var pdf = ImDienstAngehalten(d);
        // The using scope ends the licence override when the test ends; the licence given has long
        // expired and its demo flag is set.
        using var _ = Lizenz.FuerAblauf(new Lizenz(Edition.Einzelplatz, new DateOnly(2020, 1, 31), true));

        var bericht = HotfolderWatcher.VerarbeiteFuerDrucker(d.Dienst(), d.Betrieb, pdf,
            new BelegAusnahmen { ImPrueffensterFreigegeben = true });

        Assert.False(bericht.Erfolgreich);
        Assert.True(bericht.WartetAufPruefung);
        // The layout is still unconfirmed, so the licence halt travels as the core of the new-layout reason.
        Assert.Equal(HaltArt.Lizenz, bericht.Halt.Kern.Art);
        // The receipt stays where it was, and the output folder, if it exists at all, holds no
        // PDF.
        Assert.True(File.Exists(pdf));
        Assert.False(Directory.Exists(Path.Combine(d.Basis, "Ausgang")) && Directory.EnumerateFiles(Path.Combine(d.Basis, "Ausgang"), "*.pdf", SearchOption.AllDirectories).Any());
    }

    /// <summary>
    /// The service's run, as the check window finds it: the new layout halts the receipt, which
    /// then lies in "Zu prüfen".
    /// </summary>
    private static string ImDienstAngehalten(Datenordner d)
    {
        var pdf = d.LegeRechnung(d.Betrieb.ZuPruefenOrdner);
        var bericht = HotfolderWatcher.VerarbeiteFuerDrucker(d.Dienst(), d.Betrieb, pdf, HotfolderWatcher.ImDienst(d.Betrieb));
        BelegJournal.Schreibe(d.Umgebung, Datenordner.Firma, Datenordner.DruckerName, pdf, bericht);
        Assert.Equal(HaltArt.NeuesLayout, bericht.Halt.Art);
        return pdf;
    }

    [Fact]
    public void Haltgrund_kommt_ueber_kopfzeilen_und_journal_mit_seinem_namen_zurueck()
    {
        // A Leitweg-ID reason that wraps a mandate reason, to test that a nested reason survives
        // the round trip.
        var grund = HaltGrund.LeitwegId("Stadt Beispiel", HaltGrund.Mandat("Stadt Beispiel", true));
        // Kopfzeilen renders the reason as lines joined with NewLine; splitting on the same
        // separator feeds them back to AusKopfzeilen.
        var zurueck = HaltGrund.AusKopfzeilen(grund.Kopfzeilen().Split(Environment.NewLine));
        Assert.Equal(grund.Text, zurueck?.Text);
        Assert.StartsWith(HaltGrund.CodeZeile + "LeitwegId", grund.Kopfzeilen());
        // A name this version does not know reads as Unbekannt and yields no reason.
        Assert.Null(HaltGrund.AusKopfzeilen([HaltGrund.CodeZeile + "GibtEsNicht"]));
        Assert.Equal(HaltArt.Unbekannt, HaltGrund.Keiner.Art);
        // Unbekannt is enum value 0, so a default HaltArt reads as Unbekannt.
        Assert.Equal(0, (int)HaltArt.Unbekannt);
    }
}
