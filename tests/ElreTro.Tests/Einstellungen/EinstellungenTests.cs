/*
 * Drives the desktop app's view models for the setup assistant, settings, layouts and firm
 * management, each test inside Oberflaeche.Lauf and against its own data folder. Commands finish
 * in the background, so Bis pumps the Avalonia dispatcher until a condition holds, and Warte uses
 * it to await a task without blocking the UI thread. Several tests swap the Hintergrund delegate
 * for one that runs the work inline, which makes saves complete during Execute. Results are then
 * checked by reading the files back through ProfilVerwaltung, StammdatenDienst or the data folder
 * paths rather than by trusting view model state.
 */
using Avalonia.Threading;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop;
using ElreTro.Desktop.ViewModels;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using ElreTro.Tests.Betrieb;
using ElreTro.Tests.Desktop;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Einstellungen;

/// <summary>
/// The class has no fields and its helpers are static, so each test builds its own HauptViewModel
/// over its own folder and tests share nothing but the UI dispatcher.
/// </summary>
public class EinstellungenTests
{
    /// <summary>Lässt die Oberfläche arbeiten, bis <paramref name="fertig"/> gilt (Befehle laufen im Hintergrund).</summary>
    private static void Bis(Func<bool> fertig)
    {
        // A 30 second deadline bounds the wait, so a condition that never turns true ends the loop
        // and fails the assertion below instead of hanging the test run.
        var ende = DateTime.UtcNow.AddSeconds(30);
        while (!fertig() && DateTime.UtcNow < ende)
        {
            // RunJobs executes the dispatcher work queued for the calling thread; continuations
            // that background commands post back to the UI thread only run here, so without it
            // many conditions could never become true.
            Dispatcher.UIThread.RunJobs();
            // The short pause lets background threads progress between pumps instead of the loop
            // spinning at full speed.
            Thread.Sleep(20);
        }
        // Evaluated once more after the loop, so a timeout surfaces as an ordinary assertion
        // failure.
        Assert.True(fertig());
    }

    /// <summary>Wartet auf eine Aufgabe der Oberfläche, ohne deren UI-Thread zu blockieren.</summary>
    private static void Warte(Task aufgabe)
    {
        // Polls IsCompleted rather than blocking, because a task whose continuation needs the UI
        // thread could never finish while that thread sits in GetResult.
        Bis(() => aufgabe.IsCompleted);
        // The task is already complete here; GetResult rethrows its original exception unwrapped,
        // so a failed task fails the test with the real cause.
        aufgabe.GetAwaiter().GetResult();
    }

    /// <summary>Das Hauptfenster-Modell, wie die App es baut: mit den Windows-Drucker-Schritten.</summary>
    private static HauptViewModel Haupt(string basis) =>
        new(new VerwaltungsFassade(new Arbeitsumgebung(basis)), WindowsDrucker.LegeAn, WindowsDrucker.Entferne);

    /// <summary>
    /// Matches the layout Basis/Firmen/&lt;firm&gt; that the assistant test also checks for its new
    /// firm.
    /// </summary>
    private static string Firmenordner(Datenordner d, string firma) => Path.Combine(d.Basis, "Firmen", firma);

    [Fact]
    public void Der_assistent_legt_auf_leerem_datenordner_firma_und_drucker_an()
    {
        Oberflaeche.Lauf(() =>
        {
            // The folder name takes the first 10 hex digits of a GUID in "N" format, so runs do
            // not share a folder, and the folder starts empty, as the assistant's first-run path
            // requires.
            var basis = Path.Combine(Path.GetTempPath(), "elretro-test-" + Guid.NewGuid().ToString("N")[..10]);
            Directory.CreateDirectory(basis);
            var haupt = Haupt(basis);
            var a = haupt.Einrichtung;
            // Work passed to Hintergrund now runs inline and comes back as an already completed
            // task, so the printer steps do their work during Execute.
            a.Drucker.Hintergrund = arbeit => Task.FromResult(arbeit());
            a.Starte();
            // From the welcome step each WeiterBefehl moves one step: firm, printer, invoice,
            // afterwards, test print.
            Assert.True(a.IstWillkommenSchritt);

            a.WeiterBefehl.Execute(null);
            Assert.True(a.IstFirmaSchritt);
            var s = a.Stammdaten;
            s.Name = "Neu GmbH";
            s.Strasse = "Ring 1"; s.Plz = "10115"; s.Ort = "Berlin";
            s.UStIdNr = "DE123456789"; s.Iban = "DE89370400440532013000";
            s.Registernummer = "HRB 1, Amtsgericht Berlin";
            s.Ansprechpartner = "Erika Muster";
            // Without a legal form the step refuses, in the code's words.
            a.WeiterBefehl.Execute(null);
            Assert.StartsWith("Bitte die Rechtsform wählen", a.Meldung);
            // The key "GmbH" chosen here is the value the final assertion expects to find stored
            // as Rechtsform.
            s.Rechtsform = s.RechtsformListe.First(r => r.Wert.Schluessel == "GmbH");
            a.WeiterBefehl.Execute(null);
            // Passing a.Meldung as the failure message shows the assistant's refusal text if the
            // step did not advance.
            Assert.True(a.IstDruckerSchritt, a.Meldung);

            a.IstXRechnung = false;
            a.WeiterBefehl.Execute(null);
            Assert.True(a.IstRechnungSchritt, a.Meldung);
            a.WeiterBefehl.Execute(null);
            Assert.True(a.IstDanachSchritt, a.Meldung);
            a.WeiterBefehl.Execute(null);
            Assert.True(a.IstTestdruckSchritt);
            // Leaving the test-print step is what saves the setup; the checks below read
            // everything back from disk.
            a.WeiterBefehl.Execute(null);
            // Off Windows the Windows printer step answers with the code's own note.
            Bis(() => a.Meldung.Length > 0 && !a.Drucker.WindowsSchrittLaeuft);
            Assert.Equal("Gespeichert. Den Windows-Drucker bitte auf dem Windows-Rechner anlegen.", a.Meldung);

            var ordner = Path.Combine(basis, "Firmen", "Neu GmbH");
            // A fresh ProfilVerwaltung over a new Arbeitsumgebung reads the profiles from the
            // folder, and Single requires exactly one firm there.
            var profil = new ProfilVerwaltung(new Arbeitsumgebung(basis)).LadeAlle().Single();
            // The single printer the assistant created carries its StandardDruckername.
            Assert.Equal(EinrichtungsAssistentViewModel.StandardDruckername, Assert.Single(profil.Drucker).Name);
            // The tuple compares three stored master data fields in one assertion.
            var stamm = StammdatenDienst.Lade(Path.Combine(ordner, "stammdaten.json"));
            Assert.Equal(("Neu GmbH", "GmbH", "Erika Muster"), (stamm.AbsenderName, stamm.Rechtsform, stamm.AnsprechpartnerName));
        });
    }

    /// <summary>
    /// Each row holds one invalid value and a fragment of the expected message: the first IBAN
    /// differs from the valid one only in its last digit, and the second VAT ID has eight digits
    /// instead of nine.
    /// </summary>
    [Theory]
    [InlineData("DE89370400440532013001", "DE123456789", "IBAN ungültig")]
    [InlineData("DE89370400440532013000", "DE12345678", "USt-IdNr.")]
    public void Stammdaten_werden_gespeichert_falsche_iban_oder_ustidnr_nicht(string iban, string ustId, string grund)
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var s = Haupt(d.Basis).Einstellungen.Stammdaten;

            s.Iban = iban;
            s.UStIdNr = ustId;
            s.SpeichernBefehl.Execute(null);
            Assert.True(s.MeldungIstFehler);
            Assert.Contains(grund, s.Meldung);
            // The stored file still holds the valid IBAN after the refused save, so a rejected
            // value must not reach disk.
            Assert.Equal("DE89370400440532013000", StammdatenDienst.Lade(d.Umgebung.StammdatenDateiFuer(Datenordner.Firma)).Iban);

            // With both values valid again plus a new phone number, the save should pass and write
            // the phone as KontaktTelefon.
            s.Iban = "DE89370400440532013000";
            s.UStIdNr = "DE123456789";
            s.Telefon = "030 7654321";
            s.SpeichernBefehl.Execute(null);
            Assert.False(s.MeldungIstFehler, s.Meldung);
            Assert.Equal("030 7654321", StammdatenDienst.Lade(d.Umgebung.StammdatenDateiFuer(Datenordner.Firma)).KontaktTelefon);
        });
    }

    [Fact]
    public void Drucker_anlegen_speichern_entfernen_und_der_dienst_folgt()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // A free port keeps the prepared printer from clashing with other listeners on the
            // machine.
            d.Drucker.Port = BetriebTests.FreierPort();
            // The profile is written before the service starts, so the service reads the printer
            // with this port.
            new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
            // Update checks are off, and the 100 ms reload delay keeps the wait for the service to
            // pick up the changed profile short.
            using var zentrale = new BetriebsZentrale(d.Umgebung) { UpdatePruefungAktiv = false, NeuladeVerzoegerung = TimeSpan.FromMilliseconds(100) };
            var drucker = 0;
            // The event may fire on another thread, hence Volatile.Write here and Volatile.Read in
            // the wait; a stopped service counts as zero printers.
            zentrale.ZustandGeaendert += z => Volatile.Write(ref drucker, z.Laufend ? z.DruckerAnzahl : 0);
            zentrale.Starte();
            var p = Haupt(d.Basis).Einstellungen.Drucker;
            p.Hintergrund = arbeit => Task.FromResult(arbeit());

            p.NeuBefehl.Execute(null);
            p.Name = "Behoerden";
            // The new printer needs a port of its own, distinct from the prepared printer's.
            p.Port = BetriebTests.FreierPort().ToString();
            p.Format = p.Formate.First(f => f.Wert == ZugferdFormat.XRechnungUbl);
            p.Ausgabeform = p.Ausgabeformen[0];
            p.Ausgabeordner = Path.Combine(d.Basis, "XML");
            p.DateiMuster = "[Belegart] [RG-Nr] [Kunde]";
            p.MailAktiv = true;
            p.MailEmpfaenger = "kunde@example.org";
            p.MailBetreff = "Rechnung [RG-Nr]";
            p.SpeichernBefehl.Execute(null);
            // IstNeu turning false marks the new printer as saved.
            Bis(() => !p.IstNeu);

            var gespeichert = new ProfilVerwaltung(d.Umgebung).LadeAlle().Single().Drucker.Single(x => x.Name == "Behoerden");
            Assert.Equal((ZugferdFormat.XRechnungUbl, "[Belegart] [RG-Nr] [Kunde]", "kunde@example.org"),
                (gespeichert.Zielformat, gespeichert.DateiMuster, gespeichert.Mail?.Empfaenger));
            // The running service notices the changed profile and listens on the new port too.
            Bis(() => Volatile.Read(ref drucker) == 2);

            // Removal first asks; only the confirm command actually deletes.
            p.EntfernenBefehl.Execute(null);
            Assert.True(p.EntfernenFragen);
            p.EntfernenBestaetigenBefehl.Execute(null);
            // Back to the single prepared printer, both in the list and on disk.
            Bis(() => p.Drucker.Count == 1);
            Assert.Single(new ProfilVerwaltung(d.Umgebung).LadeAlle().Single().Drucker);
        });
    }

    [Fact]
    public void Testdruck_von_der_druckerseite_kommt_beim_laufenden_dienst_an()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            d.Drucker.Port = BetriebTests.FreierPort();
            new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
            // Hintergrund is not replaced here, so the test print runs in the background and is
            // awaited through TestdruckLaeuft and the message.
            using var zentrale = new BetriebsZentrale(d.Umgebung) { UpdatePruefungAktiv = false };
            zentrale.Starte();
            var p = Haupt(d.Basis).Einstellungen.Drucker;
            p.Auswahl = p.Drucker[0];

            p.TestdruckBefehl.Execute(null);
            Bis(() => !p.TestdruckLaeuft && p.Meldung.Length > 0);

            // The message must equal the Testdruck.AngekommenHinweis constant, not just resemble
            // it.
            Assert.Equal(Testdruck.AngekommenHinweis, p.Meldung);
            Assert.StartsWith("Testdruck angekommen", p.Meldung);
            Assert.True(p.TestdruckAngekommen);
        });
    }

    [Fact]
    public void Briefpapier_wird_eingelesen_und_einer_seite_zugeordnet()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var p = Haupt(d.Basis).Einstellungen.Drucker;
            p.Hintergrund = arbeit => Task.FromResult(arbeit());
            p.Auswahl = p.Drucker[0];
            var quelle = Path.Combine(d.Basis, "Briefkopf.pdf");
            // The bytes of Datenordner.Rechnung() serve as a one-page letterhead PDF.
            File.WriteAllBytes(quelle, Datenordner.Rechnung());

            p.Briefpapier.Importiere(quelle, "Briefkopf.pdf", "Briefkopf.pdf");
            // One page in the PDF yields exactly one entry in Seiten.
            var seite = Assert.Single(p.Briefpapier.Seiten);
            // The page is assigned AbDieserSeite starting at page 2; both values must survive the
            // save.
            seite.ZuordnungAuswahl = BriefpapierViewModel.Zuordnungen.First(z => z.Wert == BriefpapierZuordnung.AbDieserSeite);
            seite.Von = 2;
            p.BriefpapierAktiv = true;
            p.SpeichernBefehl.Execute(null);
            // HatAenderungen turning false marks the save as done.
            Bis(() => !p.HatAenderungen);

            var brief = new ProfilVerwaltung(d.Umgebung).LadeAlle().Single().Drucker[0].Briefpapier!;
            var gespeichert = Assert.Single(brief.Seiten);
            Assert.Equal((BriefpapierZuordnung.AbDieserSeite, 2), (gespeichert.Zuordnung, gespeichert.Von));
            // The imported file lives under Firmen/<firm>/Briefpapier/<printer>/ with the stored
            // Datei name.
            Assert.True(File.Exists(Path.Combine(d.Basis, "Firmen", Datenordner.Firma, "Briefpapier", Datenordner.DruckerName, gespeichert.Datei)));
        });
    }

    [Fact]
    public void Briefpapier_dessen_form_cmyk_setzt_wird_abgelehnt()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var p = Haupt(d.Basis).Einstellungen.Drucker;
            p.Auswahl = p.Drucker[0];
            var quelle = Path.Combine(d.Basis, "Briefkopf.pdf");
            // The page only draws a form XObject; the form itself fills in CMYK black.
            string[] objekte =
            [
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Fm1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /XObject /Subtype /Form /BBox [0 0 595 842] /Length 26 >>\nstream\n0 0 0 1 k 0 0 99 99 re f\nendstream",
                "<< /Length 8 >>\nstream\n/Fm1 Do\nendstream",
            ];
            // Objects are numbered from 1 in array order; since every character is ASCII, the
            // builder length before each object equals its byte offset in the written file.
            var pdf = new System.Text.StringBuilder("%PDF-1.7\n");
            var versatz = new List<int>();
            for (var i = 0; i < objekte.Length; i++)
            {
                versatz.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objekte[i]}\nendobj\n");
            }
            // The cross-reference table starts right after the last object, and startxref must
            // point at this offset.
            var xref = pdf.Length;
            // The subsection covers object 0 through N; entry 0 is the free list head with
            // generation 65535, so five objects give "0 6".
            pdf.Append($"xref\n0 {objekte.Length + 1}\n0000000000 65535 f \n");
            // Each in-use entry is a ten-digit offset, generation 00000 and "n", exactly 20 bytes
            // including the trailing space and newline.
            versatz.ForEach(v => pdf.Append($"{v:D10} 00000 n \n"));
            // Size counts object 0 too, so five objects give /Size 6.
            pdf.Append($"trailer\n<< /Size {objekte.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(quelle, pdf.ToString());

            // The import is expected to refuse this file and to name CMYK in its message.
            p.Briefpapier.Importiere(quelle, "Briefkopf.pdf", "Briefkopf.pdf");

            Assert.True(p.Briefpapier.MeldungIstFehler);
            Assert.Contains("CMYK", p.Briefpapier.Meldung);
        });
    }

    [Fact]
    public void Bezahlcode_je_drucker_und_probe_code_der_stammdaten()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var e = Haupt(d.Basis).Einstellungen;
            var p = e.Drucker;
            p.Hintergrund = arbeit => Task.FromResult(arbeit());
            p.Auswahl = p.Drucker[0];

            p.BezahlCodeAn = true;
            // A tile is chosen through its own Waehlen command; afterwards exactly one tile counts
            // as selected.
            p.BezahlCodeKacheln.First(k => k.Design == BezahlCodeDesign.Quer).Waehlen.Execute(null);
            Assert.True(p.BezahlCodeKacheln.Single(k => k.Gewaehlt).Design == BezahlCodeDesign.Quer);
            p.SpeichernBefehl.Execute(null);
            Bis(() => !p.HatAenderungen);
            var drucker = new ProfilVerwaltung(d.Umgebung).LadeAlle().Single().Drucker[0];
            Assert.Equal((true, BezahlCodeDesign.Quer), (drucker.BezahlCode, drucker.BezahlCodeDesign));

            // The sample code is built from the master data alone, independent of the printer
            // saved above.
            e.Stammdaten.ProbeCodeBefehl.Execute(null);
            Assert.True(e.Stammdaten.ProbeCodeSichtbar, e.Stammdaten.Meldung);
            // Only the first character of ProbeCodePfad is checked.
            Assert.StartsWith("M", e.Stammdaten.ProbeCodePfad);
            // The sample text carries the prepared firm's name.
            Assert.Contains("Muster GmbH", e.Stammdaten.ProbeCodeText);

            // Without an IBAN the rules refuse the code and say why.
            e.Stammdaten.ProbeCodeBefehl.Execute(null);
            e.Stammdaten.Iban = string.Empty;
            e.Stammdaten.ProbeCodeBefehl.Execute(null);
            // After the IBAN is cleared the sample is hidden and the message gives the refusal.
            Assert.False(e.Stammdaten.ProbeCodeSichtbar);
            Assert.StartsWith("Kein Probe-Code: ", e.Stammdaten.Meldung);
        });
    }

    [Fact]
    public void Layouts_umbenennen_beispiel_versionen_zuruecksetzen_loeschen()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // The store is filled directly with two saves of one template, so it holds at least
            // two versions, and it is disposed before the view model opens the same database.
            using (var store = new SqliteTemplateStore(d.Umgebung.TemplateDbFuer(Datenordner.Firma), umgebung: d.Umgebung))
            {
                var vorlage = new RechnungTemplate { Name = "Lieferant A" };
                vorlage.Regionen.Add(new TemplateRegion { Rolle = RegionRolle.Belegnummer, Typ = RegionTyp.LabelWert, Label = "Beleg-Nr.:" });
                Assert.True(store.Speichere(vorlage, "angelegt", false));
                vorlage.Regionen[0].Label = "Rechnungs-Nr.";
                Assert.True(store.Speichere(vorlage, "geändert", false));
            }
            var l = Haupt(d.Basis).Layouts;
            // The view model loads its list only on Aktualisiere.
            l.Aktualisiere();
            l.AusgewaehlteVorlage = Assert.Single(l.Vorlagen);

            // Renaming is two steps: open the prompt, set NeuerName, then confirm.
            l.UmbenennenBefehl.Execute(null);
            l.NeuerName = "Lieferant B";
            l.UmbenennenBestaetigenBefehl.Execute(null);
            Assert.Equal("Lieferant B", Assert.Single(l.Vorlagen).Name);
            Assert.StartsWith("Layout „Lieferant A“ heißt jetzt „Lieferant B“", l.VorlagenMeldung);

            // The template was saved without a sample document, so the sample command answers with
            // that note.
            l.BeispielBefehl.Execute(null);
            Assert.StartsWith("Zu „Lieferant B“ gibt es keinen Beispielbeleg", l.VorlagenMeldung);

            Assert.True(l.Versionen.Count >= 2);
            l.AusgewaehlteVersion = l.Versionen.Last();
            var zahl = l.Versionen.Count;
            // Resetting to an older version adds a new version instead of dropping the later ones,
            // hence count plus one.
            l.ZuruecksetzenBefehl.Execute(null);
            Assert.StartsWith("Layout „Lieferant B“ auf Version", l.VorlagenMeldung);
            Assert.Equal(zahl + 1, l.Versionen.Count);

            // Deleting, like renaming, needs the confirm command.
            l.LoeschenBefehl.Execute(null);
            Assert.True(l.LoeschenFragen);
            l.LoeschenBestaetigenBefehl.Execute(null);
            Assert.Empty(l.Vorlagen);
        });
    }

    [Fact]
    public void Datenordner_wechseln_und_zurueck_auf_lokal()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var a = Haupt(d.Basis).Einstellungen.Allgemein;
            var geteilt = Path.Combine(d.Basis, "Server");
            Directory.CreateDirectory(geteilt);

            Warte(a.WechsleDatenordnerAsync(geteilt));
            // The chosen folder is recorded in the environment, not only in the view model.
            Assert.Equal(geteilt, d.Umgebung.GewaehlterDatenordner());
            Assert.StartsWith("Datenordner ist jetzt " + geteilt, a.DatenordnerMeldung);
            // The firm's data is expected under Programmdaten/Firmen/<firm> inside the new folder.
            Assert.True(Directory.Exists(Path.Combine(geteilt, "Programmdaten", "Firmen", Datenordner.Firma)));

            // Going back to local also takes two steps, ask and confirm.
            a.DatenordnerLokalBefehl.Execute(null);
            a.DatenordnerLokalJaBefehl.Execute(null);
            // A null GewaehlterDatenordner means the local folder is in use again.
            Bis(() => d.Umgebung.GewaehlterDatenordner() is null);
            Assert.Equal(d.Basis, a.Datenordner);
        });
    }

    [Fact]
    public void Ein_ungueltiger_lizenzschluessel_wird_mit_der_meldung_des_codes_abgewiesen()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var a = Haupt(d.Basis).Einstellungen.Allgemein;

            a.NeuerSchluessel = "ABCD-1234-KEIN-SCHLUESSEL";
            a.SchluesselEintragenBefehl.Execute(null);

            Assert.True(a.LizenzMeldungIstFehler);
            // The exact message is compared, and no license file may be written under
            // Basis/Lizenz.
            Assert.Equal("Der Lizenzschlüssel enthält einen Tippfehler – bitte vollständig aus der Mail kopieren.", a.LizenzMeldung);
            Assert.False(File.Exists(Path.Combine(d.Basis, "Lizenz", "lizenz.txt")));
        });
    }

    [Fact]
    public void Alles_sichern_und_die_sicherung_zurueckholen()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var haupt = Haupt(d.Basis);
            var a = haupt.Einstellungen.Allgemein;
            // The backup is named by the view model's SicherungDateiname and placed in the data
            // folder.
            var zip = Path.Combine(d.Basis, a.SicherungDateiname);

            Warte(a.SichereAsync(zip));
            Assert.True(File.Exists(zip), a.SicherungMeldung);
            Assert.StartsWith("Gesichert: 1 Firma", a.SicherungMeldung);

            // Deleting the firm folder proves the restore really brings back profil.json and the
            // master data file.
            Directory.Delete(Firmenordner(d, Datenordner.Firma), true);
            Warte(a.HoleZurueckAsync(zip));
            Assert.True(File.Exists(Path.Combine(Firmenordner(d, Datenordner.Firma), "profil.json")), a.SicherungMeldung);
            Assert.True(File.Exists(d.Umgebung.StammdatenDateiFuer(Datenordner.Firma)));
        });
    }

    [Fact]
    public void Firma_neu_exportieren_importieren_entfernen()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var haupt = Haupt(d.Basis);
            var f = haupt.FirmenVerwaltung;

            f.StarteNeu();
            f.NeueFirmaName = "Zweite GmbH";
            // Creating the firm should write its profil.json under Firmen/<name>.
            f.NeuAnlegenBefehl.Execute(null);
            Assert.True(File.Exists(Path.Combine(Firmenordner(d, "Zweite GmbH"), "profil.json")), f.Meldung);

            // The new firm's master data form stands unsaved; any step to another firm asks about it first.
            Assert.True(haupt.Einstellungen.Stammdaten.Leiste.HatAenderungen);
            // Discarding the new firm's unsaved form lets WaehleFirma switch without stopping at
            // the question.
            haupt.Einstellungen.Stammdaten.Leiste.VerwerfenBefehl.Execute(null);
            // The export works on the selected firm, so the prepared firm is selected first.
            haupt.WaehleFirma(haupt.Firmen.First(x => x.Name == Datenordner.Firma));
            var zip = Path.Combine(d.Basis, f.ExportDateiname);
            f.Exportiere(zip);
            Assert.True(File.Exists(zip), f.Meldung);
            // The same archive is imported under a new name, which gives a second copy alongside
            // the original.
            f.Importiere(zip, "Kopie GmbH");
            Assert.True(File.Exists(Path.Combine(Firmenordner(d, "Kopie GmbH"), "profil.json")), f.Meldung);

            // Selecting the second firm makes it the one the removal below acts on, as the final
            // assertion checks.
            haupt.WaehleFirma(haupt.Firmen.First(x => x.Name == "Zweite GmbH"));
            f.EntfernenBefehl.Execute(null);
            Assert.True(f.EntfernenFragen);
            f.EntfernenBestaetigenBefehl.Execute(null);
            Assert.DoesNotContain(new ProfilVerwaltung(d.Umgebung).LadeAlle(), x => x.Name == "Zweite GmbH");
        });
    }

    [Fact]
    public void Windows_schritte_antworten_ausserhalb_von_windows_mit_dem_hinweis_des_codes()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var e = Haupt(d.Basis).Einstellungen;
            var p = e.Drucker;
            p.Auswahl = p.Drucker[0];

            // off Windows the switch is held in memory only (no registry).
            e.Allgemein.MitWindowsStarten = true;
            // The switch keeps the value it was set to.
            Assert.True(e.Allgemein.MitWindowsStarten);

            // the Windows printer cannot be created here; the code says so.
            Assert.True(p.WindowsDruckerFehlt);
            p.WindowsDruckerBefehl.Execute(null);
            // The printer command reports in the background, so the wait needs both a finished
            // step and a message.
            Bis(() => !p.WindowsSchrittLaeuft && p.Meldung.Length > 0);
            Assert.Equal("Gespeichert. Den Windows-Drucker bitte auf dem Windows-Rechner anlegen.", p.Meldung);

            // Outlook templates need classic Outlook on Windows.
            Warte(p.VorlageBearbeitenAsync());
            Assert.Equal("Outlook-Vorlagen gibt es nur unter Windows mit Outlook (klassisch).", p.Meldung);
        });
    }
}
