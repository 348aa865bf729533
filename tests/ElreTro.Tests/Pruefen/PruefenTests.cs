/*
 * Works the check window through PruefViewModel, each test inside Oberflaeche.Lauf on a
 * Datenordner whose receipt the service has halted via PruefAnsichtTests.ImDienstGehalten. Oeffne
 * reaches the model the way the main window does: it refreshes the start page and runs its
 * check-now command. After commands that work in the background, Dispatcher.UIThread.RunJobs runs
 * the queued UI jobs so results are in place before the assertions. The tests cover creating the
 * e-invoice with and without mail, header and position edits, split and merge, discarding, the XML
 * view, the anonymised rebuild, the payment-code size, a layout learned for the next receipt and
 * handing a receipt to another company. Results are read back from output files, embedded XML and
 * the journal.
 */
using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.ViewModels;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using ElreTro.Tests.Betrieb;
using ElreTro.Tests.Desktop;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Pruefen;

/// <summary>Die Arbeit im Prüffenster über dem PruefViewModel, wie die App es zum gehaltenen Beleg baut.</summary>
public class PruefenTests
{
    /// <summary>Das Modell des Prüffensters über dem ersten wartenden Beleg, so wie HauptViewModel es öffnet.</summary>
    private static PruefViewModel Oeffne(Datenordner d)
    {
        var haupt = Oberflaeche.Haupt(d);
        PruefViewModel? offen = null;
        // The handler is attached before the command runs, so the model it raises is not missed.
        haupt.PruefFensterOeffnen += vm => offen = vm;
        // A full refresh makes the start page find the waiting receipt that the check-now command
        // then opens.
        haupt.Start.Aktualisiere(vollstaendig: true);
        haupt.Start.JetztPruefenBefehl.Execute(null);
        // Opening completes through queued UI jobs; offen is only set once they have run.
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(offen);
        return offen!;
    }

    [Fact]
    public void Der_neue_layout_beleg_zeigt_ampeln_und_die_punkte_zu_klaeren()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            // The number is read with a green light, the invoice's two positions are there, and
            // the gross value keeps the printed comma format.
            Assert.Equal(Ampel.Gruen, vm.Felder.Single(f => f.Feld.Schluessel == "Belegnummer").Feld.Ampel);
            Assert.Equal(2, vm.Positionen.Count);
            Assert.Contains(vm.Felder, f => f.Feld.Schluessel == "BruttoSumme" && f.Feld.Wert == "297,50");
            Assert.NotEmpty(vm.Aufgaben);
        });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void E_rechnung_erstellen_legt_zugferd_pdf_ab_und_der_beleg_verlaesst_zu_pruefen(bool mail)
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // The mail setting is saved to the profile before the receipt is halted, so both the
            // service and the window work with it.
            d.Drucker.Mail = new MailEinstellungen { Aktiv = mail };
            new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
            var beleg = PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);
            var erledigt = new List<WartenderBeleg>();
            vm.BelegErledigt += erledigt.Add;

            // Both comparisons are confirmed before the main action is run.
            vm.KopfVerglichen = true;
            vm.PositionenVerglichen = true;
            vm.HauptAktion!.Befehl.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(vm.Erledigt, vm.Meldung);
            Assert.True(vm.FertigSichtbar);
            // Off Windows the mail handover answers with the code's own message; the e-invoice stays made.
            Assert.Equal(mail && !OperatingSystem.IsWindows(), vm.FertigHatMailFehler);
            // BelegErledigt fires once, for the receipt that was opened.
            Assert.Equal(beleg.PdfPfad, Assert.Single(erledigt).PdfPfad);
            Assert.False(File.Exists(beleg.PdfPfad));
            Assert.Single(Directory.GetFiles(d.Drucker.Ausgabeordner.Pfad, "*.pdf", SearchOption.AllDirectories));
            // The company's journal is the only .jsonl file under Firmen, and it now holds a line
            // with status Erstellt.
            Assert.Contains("Erstellt", File.ReadAllText(Directory.GetFiles(Path.Combine(d.Basis, "Firmen"), "*.jsonl", SearchOption.AllDirectories).Single()));
        });
    }

    [Fact]
    public void Eine_aus_dem_zahlungsziel_errechnete_faelligkeit_haelt_das_erstellen_nicht_auf()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // A term given in days instead of a fixed date; the due date is then worked out from
            // the invoice date plus 14 days.
            PruefAnsichtTests.ImDienstGehalten(d, zahlung: "Zahlbar innerhalb 14 Tagen ohne Abzug.");
            var vm = Oeffne(d);

            vm.KopfVerglichen = true;
            vm.PositionenVerglichen = true;
            vm.HauptAktion!.Befehl.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(vm.Erledigt, vm.Meldung);
            var pdf = Directory.GetFiles(d.Drucker.Ausgabeordner.Pfad, "*.pdf", SearchOption.AllDirectories).Single();
            // The embedded XML carries that computed due date in its compact digit form.
            Assert.Contains("20260324", System.Text.Encoding.UTF8.GetString(ElreTro.Extraction.EingebetteteDateien.ErstesXml(pdf)!));
        });
    }

    [Fact]
    public void Die_im_prueffenster_eingetragene_leitweg_id_erstellt_die_xrechnung()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            d.Drucker.Zielformat = ZugferdFormat.XRechnungCii;
            // NurXml makes the output a single XML file without a PDF.
            d.Drucker.Ausgabeform = AusgabeForm.NurXml;
            new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
            var beleg = PruefAnsichtTests.ImDienstGehalten(d);
            // The fixture has no customer master entry, so the receipt is held for a missing
            // Leitweg-ID.
            Assert.True(beleg.Halt.Enthaelt(HaltArt.LeitwegId));
            var vm = Oeffne(d);

            // The value typed into the input with key LeitwegId ends up as BuyerReference in the
            // XRechnung.
            vm.Eingaben.Single(e => e.Anfrage.Schluessel == "LeitwegId").Wert = "04011000-1234512345-06";
            vm.KopfVerglichen = true;
            vm.PositionenVerglichen = true;
            vm.HauptAktion!.Befehl.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(vm.Erledigt, vm.Meldung);
            var xml = Directory.GetFiles(d.Drucker.Ausgabeordner.Pfad, "*.xml", SearchOption.AllDirectories).Single();
            Assert.Contains("<ram:BuyerReference>04011000-1234512345-06</ram:BuyerReference>", File.ReadAllText(xml));
        });
    }

    [Fact]
    public void Eine_lastschrift_ohne_mandatsdaten_entsteht_mit_zahlungsmittel_59()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d, zahlung: "Der Betrag wird per SEPA-Lastschrift eingezogen.");
            var vm = Oeffne(d);

            // The direct-debit action without mandate data takes effect only after confirmation,
            // and its result arrives through queued UI jobs.
            vm.EigenerBelegAktionen.Single(a => a.Angebot.Aktion == BelegAktion.OhneMandatsdaten).Befehl.Execute(null);
            vm.BestaetigenBefehl.Execute(null);
            Dispatcher.UIThread.RunJobs();
            vm.KopfVerglichen = true;
            vm.PositionenVerglichen = true;
            vm.HauptAktion!.Befehl.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(vm.Erledigt, vm.Meldung);
            var pdf = Assert.Single(Directory.GetFiles(d.Drucker.Ausgabeordner.Pfad, "*.pdf", SearchOption.AllDirectories));
            // TypeCode 59 is the payment-means code for SEPA direct debit.
            Assert.Contains("<ram:TypeCode>59</ram:TypeCode>", System.Text.Encoding.UTF8.GetString(EingebetteteDateien.ErstesXml(pdf)!));
        });
    }

    [Fact]
    public void Ein_eingetragener_kopfwert_bietet_wie_gelesen_und_nimmt_sich_zurueck()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);
            FeldZeile Kundennummer() => vm.Felder.Single(f => f.Feld.Schluessel == "KundenNummer");

            // Bearbeite opens the field for editing, and the save command takes the value from
            // FeldWertEingabe.
            vm.Bearbeite(Kundennummer());
            vm.FeldWertEingabe = "K-4712";
            vm.FeldWertSpeichernBefehl.Execute(null);
            Assert.Equal("K-4712", Kundennummer().Feld.Wert);

            // An own correction is offered back "as read".
            var wieGelesen = vm.WertMenue(Kundennummer()).Single(p => p.Text.Contains("Wie gelesen"));
            // Choosing "Wie gelesen" restores the value printed on the receipt.
            wieGelesen.Aktion!();
            Assert.Equal("K-4711", Kundennummer().Feld.Wert);
        });
    }

    [Fact]
    public void Ein_weggelassenes_kopffeld_ist_beantwortet_und_haelt_das_erstellen_nicht_auf()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);
            FeldZeile Kundennummer() => vm.Felder.Single(f => f.Feld.Schluessel == "KundenNummer");

            // Choosing "Weglassen" counts as an answer for this field on this receipt only.
            vm.WertMenue(Kundennummer()).Single(p => p.Text.Contains("Weglassen")).Aktion!();
            // The omission is the answer for this receipt: no place to confirm, no point left open.
            Assert.DoesNotContain(vm.WertMenue(Kundennummer()), p => p.Text.Contains("Stimmt"));
            Assert.DoesNotContain(vm.Aufgaben, a => a.Text.StartsWith("Kundennummer"));

            vm.KopfVerglichen = true;
            vm.PositionenVerglichen = true;
            vm.HauptAktion!.Befehl.Execute(null);
            Assert.True(vm.Erledigt, vm.Meldung);
            var pdf = Directory.GetFiles(d.Drucker.Ausgabeordner.Pfad, "*.pdf", SearchOption.AllDirectories).Single();
            // The customer number printed on the invoice is absent from the embedded XML.
            Assert.DoesNotContain("K-4711", System.Text.Encoding.UTF8.GetString(ElreTro.Extraction.EingebetteteDateien.ErstesXml(pdf)!));
        });
    }

    [Fact]
    public void Position_bearbeiten_als_zuschlag_und_weglassen()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            // The label is edited through the position form, the second position is marked as a
            // discount or surcharge, and the first is omitted; each step leaves an entry in
            // Aenderungen.
            vm.Bearbeite(vm.Positionen[0]);
            vm.PositionWerteBezeichnung = "Beratung vor Ort";
            vm.PositionWerteSpeichernBefehl.Execute(null);
            Assert.Equal("Beratung vor Ort", vm.Positionen[0].Position.Bezeichnung);

            vm.PositionZuschlagBefehl.Execute(vm.Positionen[1]);
            Assert.Contains(vm.Aenderungen, a => a.Text.Contains("Rabatt/Zuschlag"));

            vm.PositionWegBefehl.Execute(vm.Positionen[0]);
            Assert.Contains(vm.Aenderungen, a => a.Text.Contains("weggelassen"));
        });
    }

    [Fact]
    public void Geteilt_und_wieder_zusammengefuehrt_steht_die_position_einmal_da()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            // Splitting the first position by the value 1 leaves three rows; merging the first
            // with the next gives back the totals 200 and 50, and the sum check shows no
            // difference.
            vm.OeffneTeilen(vm.Positionen[0]);
            vm.TeilenWert = "1";
            vm.TeilenBefehl.Execute(null);
            Assert.Equal(3, vm.Positionen.Count);
            vm.PositionsMenue(vm.Positionen[0]).Single(p => p.Text.EndsWith("Mit der nächsten zusammenführen")).Aktion!();

            Assert.Equal([200m, 50m], vm.Positionen.Select(p => p.Position.Gesamt));
            Assert.DoesNotContain("Unterschied", vm.SummenProbeText);
        });
    }

    [Fact]
    public void Keine_e_rechnung_verwirft_den_beleg_nach_rueckfrage()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var beleg = PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            // Discarding asks first: the file is still there until BestaetigenBefehl confirms it.
            vm.VerwerfenAktion!.Befehl.Execute(null);
            Assert.True(File.Exists(beleg.PdfPfad));
            vm.BestaetigenBefehl.Execute(null);

            Assert.False(File.Exists(beleg.PdfPfad));
            Assert.Contains("Verworfen", File.ReadAllText(Directory.GetFiles(Path.Combine(d.Basis, "Firmen"), "*.jsonl", SearchOption.AllDirectories).Single()));
        });
    }

    [Fact]
    public void Neu_lesen_steht_beim_halt_mit_luecken_auf_dem_hauptknopf()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // A receipt held for gaps offers "Neu lesen" as its main action (PruefAnsichtDienst.HauptAngebot).
            var beleg = PruefAnsichtTests.ImDienstGehalten(d) with { Haltgrund = HaltGrund.Luecken(["Lieferdatum"]) };
            // The model is built directly, without Oeffne, so the replaced halt reason is the one
            // it sees.
            var vm = new PruefViewModel(new PruefAnsichtDienst(d.Umgebung), beleg);
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(BelegAktion.NeuLesen, vm.HauptAktion?.Angebot.Aktion);
            Assert.Equal(PruefAnsichtDienst.NeuLesenText, vm.HauptAktion!.Text);
        });
    }

    [Fact]
    public void Xml_ansehen_zeigt_die_rechnung_als_xml_ohne_regelbefund()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            // The XML view is filled in the background, hence RunJobs before the assertions.
            vm.XmlAnsehenBefehl.Execute(null);
            Dispatcher.UIThread.RunJobs();

            Assert.True(vm.XmlSichtbar);
            Assert.True(vm.IstXml, vm.XmlHinweis);
            Assert.Contains("<ram:ID>1001</ram:ID>", vm.XmlText);
            // The receipt's XML keeps every rule, so no findings are listed.
            Assert.False(vm.HatXmlPruefregeln, vm.XmlPruefregeln);
        });
    }

    [Fact]
    public void Der_nachbau_schwaerzt_eine_stelle_und_speichert_pdf_und_notiz()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);
            NachbauViewModel? nachbau = null;
            vm.NachbauGewuenscht += n => nachbau = n;

            vm.NachbauBefehl.Execute(null);
            // LadeAsync is awaited synchronously, since the test runs on the UI thread's loop.
            nachbau!.LadeAsync().GetAwaiter().GetResult();
            var seite = Assert.Single(nachbau.Seiten);
            var vorher = seite.Ersetzt.Count;
            // A click on the printed label "Kundennummer" (baseline 644 pt from the bottom, kept by
            // the rebuild) blacks it out; the window passes page units from the top edge.
            Assert.True(nachbau.SchwaerzeAsync(1, 60, 842 - 644 - 4).GetAwaiter().GetResult());
            Assert.True(nachbau.Seiten.Single().Ersetzt.Count > vorher);

            var ziel = Path.Combine(d.Basis, "Anonymer Nachbau.pdf");
            nachbau.Speichere(ziel);
            Assert.True(File.Exists(ziel));
            Assert.True(File.Exists(Path.ChangeExtension(ziel, ".txt")));
            // Aufraeumen is called after saving so the rebuild's working files are removed.
            nachbau.Aufraeumen();
        });
    }

    [Fact]
    public void Die_groesse_aus_der_bezahlcode_linse_steht_im_erstellten_pdf()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            d.Drucker.BezahlCode = true;
            new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            // The 4.0 cm command sets the size that the created PDF must then show.
            vm.BezahlCode.CodeGroesse40Befehl.Execute(null);
            Assert.Contains("4,0 cm", vm.BezahlCode.BezahlCodeGroesseText);
            vm.KopfVerglichen = true;
            vm.PositionenVerglichen = true;
            vm.HauptAktion!.Befehl.Execute(null);
            Assert.True(vm.Erledigt, vm.Meldung);

            var pdf = Directory.GetFiles(d.Drucker.Ausgabeordner.Pfad, "*.pdf", SearchOption.AllDirectories).Single();
            using var dokument = UglyToad.PdfPig.PdfDocument.Open(pdf);
            var woerter = dokument.GetPage(1).GetWords().ToList();
            // The stamped card carries the amount and its reference line below the code; that line
            // spans the 40 mm card (113 pt) less its margins.
            Assert.Contains(woerter, w => w.Text == "EUR");
            var zeile = woerter.SkipWhile(w => w.Text != "EUR").Skip(1).ToList();
            // The 40 mm card is 40 / 25.4 × 72 ≈ 113.4 pt wide, so the line from its first to its
            // last word must span between 90 and that width.
            Assert.InRange(zeile[^1].BoundingBox.Right - zeile[0].BoundingBox.Left, 90, 113.4);
        });
    }

    [Fact]
    public void Ohne_eingeschalteten_bezahlcode_zeigt_das_prueffenster_keinen()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var vm = Oeffne(d);

            // The fixture never switches BezahlCode on, so the window announces no payment code.
            Assert.False(vm.BezahlCode.BezahlCodeKommt);
        });
    }

    [Fact]
    public void Das_beim_erstellen_angelernte_layout_liest_den_naechsten_beleg_ohne_punkte()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            PruefAnsichtTests.ImDienstGehalten(d);
            var erster = Oeffne(d);
            Assert.True(erster.ZeigtHaken);
            erster.KopfVerglichen = true;
            erster.PositionenVerglichen = true;
            erster.HauptAktion!.Befehl.Execute(null);
            Assert.True(erster.Erledigt, erster.Meldung);

            // The second receipt, number 1002, uses the layout learned when the first was created,
            // so it opens with no tasks and the same two positions.
            PruefAnsichtTests.ImDienstGehalten(d, "1002");
            var zweiter = Oeffne(d);

            Assert.False(zweiter.ZeigtHaken);
            Assert.Empty(zweiter.Aufgaben);
            Assert.Equal(2, zweiter.Positionen.Count);
        });
    }

    [Fact]
    public void Ein_beleg_der_anderen_firma_wird_an_sie_uebergeben()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // The first company's printer is switched on and saved before the handover is looked
            // for.
            d.Drucker.Aktiv = true;
            new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
            // A second company on this PC whose printer got the first company's invoice.
            var drucker = new DruckerEinstellungen
            {
                Name = "Zweitdrucker", Aktiv = true, Zielformat = ZugferdFormat.ZugferdEn16931, Ausgabeform = AusgabeForm.ZugferdPdf,
                Ausgabeordner = new ZielOrdner { Pfad = Path.Combine(d.Basis, "Ausgang2") },
            };
            var zweit = new ProfilDatei { Name = "Zweit GmbH", Drucker = { drucker } };
            new ProfilVerwaltung(d.Umgebung).Speichere(zweit);
            // The invoice drawn by Rechnung names the first company as sender, not the second
            // company's master data, so the window offers a handover to the first company.
            File.WriteAllText(d.Umgebung.StammdatenDateiFuer(zweit.Name), System.Text.Json.JsonSerializer.Serialize(new Stammdaten
            {
                AbsenderName = zweit.Name, AbsenderStrasse = "Nebenweg 2", AbsenderPlz = "20095", AbsenderOrt = "Hamburg",
                UStIdNr = "DE811907980", Iban = "DE02120300000000202051", Steuernummer = "11/222/33333",
            }));
            var betrieb = new ProfilBetrieb(zweit, drucker, d.Umgebung);
            // The watcher is disposed right after handling the one file dropped into the second
            // company's hotfolder.
            using (var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst()))
                watcher.VerarbeiteEreignis(betrieb, d.LegeRechnung(betrieb.Hotfolder));
            // Only the second company is searched, so the single waiting receipt is the one just
            // halted.
            var beleg = WartendeBelege.Finde(d.Umgebung, [zweit]).Single();
            var vm = new PruefViewModel(new PruefAnsichtDienst(d.Umgebung), beleg);

            var uebergeben = vm.Aktionen.Single(a => a.Text == "An Muster GmbH übergeben");
            uebergeben.Befehl.Execute(null);
            vm.BestaetigenBefehl.Execute(null);

            // The file has left the second company's to-check folder and is now the single PDF in
            // the first company's.
            Assert.False(File.Exists(beleg.PdfPfad));
            Assert.Single(Directory.GetFiles(d.Betrieb.ZuPruefenOrdner, "*.pdf"));
        });
    }
}
