/*
 * Tests the checker for received e-invoices through its view models. Most tests write an invoice
 * with the Empfangen helpers into the folder from Beispiele.Ordner(), then open it with
 * Empfangen.Geprueft, which awaits the background Pruefung before returning. The assertions then
 * read the verdict level, findings, views and commands. The covered cases are a valid and a faulty
 * XRechnung, a ZUGFeRD PDF checked against its printed page, files that are no e-invoice, saving
 * the readable PDF, the mailto query, the persisted "recently checked" list and the batch recheck
 * in BelegeViewModel.
 */
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.ViewModels;
using ElreTro.Pdf;
using ElreTro.Pipeline;
using ElreTro.Tests.Pdf;
using ElreTro.Tests.Pipeline;
using UglyToad.PdfPig;
using Xunit;

namespace ElreTro.Tests.Pruefer;

public class ERechnungPruefenTests
{
    /// <summary>Eine korrekte XRechnung ist grün, ohne Befund und ohne Rückfrage; XML hat keine Seitenansicht.</summary>
    [Fact]
    public async Task KorrekteXRechnungIstGruen()
    {
        var ansicht = await Empfangen.Geprueft(Empfangen.XRechnung(Beispiele.Ordner()));

        Assert.Equal(ERechnungStufe.Gruen, ansicht.Stufe);
        // Symbol and short text are compared as one tuple, so a failure shows both values
        // together.
        Assert.Equal(("✓", "gültig"), (ansicht.ErgebnisZeichen, ansicht.Kurzergebnis));
        Assert.StartsWith("In Ordnung", ansicht.ErgebnisTitel);
        Assert.Empty(ansicht.Befunde);
        Assert.False(ansicht.KannRueckfrage);
        Assert.Contains(ansicht.Angaben, a => a.Name == "Leitweg-ID" && a.Wert == "991-12345-67");
        // The last row of the totals must be the amount payable, whatever rows come before it.
        Assert.Equal("Zu zahlen", ansicht.Summen[^1].Name);

        // An XML invoice has no page view, so the side-by-side command must leave the view on
        // Daten.
        ansicht.NebeneinanderBefehl.Execute(null);
        Assert.Equal(ERechnungSicht.Daten, ansicht.Sicht);
    }

    /// <summary>Eine XRechnung ohne Leitweg-ID ist rot; der Befund steht mit Regel und deutschem Text da.</summary>
    [Fact]
    public async Task VerletzteRegelZeigtDenBefundMitDeutschemText()
    {
        // The empty Leitweg-ID goes into Beispiele.Rechnung through the helper, which makes the
        // invoice break BR-DE-15.
        var ansicht = await Empfangen.Geprueft(Empfangen.XRechnung(Beispiele.Ordner(), leitwegId: ""));

        Assert.Equal(ERechnungStufe.Rot, ansicht.Stufe);
        Assert.Equal("1 Fehler – bitte beim Absender nachfragen", ansicht.ErgebnisTitel);
        var befund = Assert.Single(ansicht.Befunde);
        // The number carries its trailing period ("1."), and Art is the German severity word.
        Assert.Equal(("1.", "BR-DE-15", "Fehler"), (befund.Nr, befund.Regel, befund.Art));
        Assert.Contains("Leitweg-ID", befund.Text);
        // The technical line starts with severity and rule, then a location rooted at the CII
        // element /CrossIndustryInvoice.
        Assert.StartsWith("Fehler BR-DE-15 · /CrossIndustryInvoice", befund.Technik);
    }

    /// <summary>
    ///  Die ZUGFeRD-PDF des Programms öffnet nebeneinander; Nummer, Datum, Betrag und IBAN der Daten stehen auch in
    /// der PDF. Zeigt die PDF eine andere IBAN, ist das eine Abweichung: gelb, mit Rückfrage.
    /// </summary>
    [Theory]
    [InlineData("DE02 1203 0000 0000 2020 51", ERechnungStufe.Gruen, false)]
    [InlineData("DE89370400440532013000", ERechnungStufe.Gelb, true)]
    public async Task ZugferdPdfWirdMitDenDatenAbgeglichen(string gedruckteIban, ERechnungStufe stufe, bool rueckfrage)
    {
        // The first case prints the same IBAN the embedded data carries (the helper's default),
        // and the second prints a different one.
        var ansicht = await Empfangen.Geprueft(Empfangen.ZugferdPdf(Beispiele.Ordner(), gedruckteIban));

        Assert.True(ansicht.IstPdf);
        Assert.Equal(ERechnungSicht.Nebeneinander, ansicht.Sicht);
        Assert.Equal(stufe, ansicht.Stufe);
        Assert.Equal(rueckfrage, ansicht.KannRueckfrage);
        // There are four comparison rows. The first three (number, date, amount) always match, and
        // only the fourth follows the printed IBAN and turns to "!".
        Assert.Equal(4, ansicht.Abgleich.Count);
        Assert.Equal(["✓", "✓", "✓"], ansicht.Abgleich.Take(3).Select(a => a.Zeichen));
        Assert.Equal(rueckfrage ? "!" : "✓", ansicht.Abgleich[3].Zeichen);
    }

    /// <summary>Was keine E-Rechnung ist, lässt sich nicht öffnen; die Meldung sagt, warum.</summary>
    [Theory]
    [InlineData("beleg.pdf", "keine E-Rechnung eingebettet")]
    [InlineData("rechnung.txt", "kann nicht geöffnet werden")]
    [InlineData("liste.xml", "kein lesbares XML")]
    public void DateiOhneERechnungWirdMitGrundAbgelehnt(string name, string grund)
    {
        var pfad = Path.Combine(Beispiele.Ordner(), name);
        // The .pdf case is a printed receipt with nothing embedded. The .txt and .xml cases get
        // the same semicolon text, which for .xml cannot be parsed as XML.
        if (name.EndsWith(".pdf"))
            File.WriteAllBytes(pfad, Beispiele.BelegPdf("Rechnung 17", "Summe 12,00 EUR"));
        else
            File.WriteAllText(pfad, "Rechnung 17; Summe 12,00 EUR");

        // Oeffne is synchronous and reports each refusal as ERechnungLeseException, whose message
        // carries the reason.
        var fehler = Assert.Throws<ERechnungLeseException>(() => ERechnungBetrachter.Oeffne(pfad));

        Assert.Contains(grund, fehler.Message);
    }

    /// <summary>Die lesbare PDF einer XRechnung wird gespeichert; ein fehlender Ordner gibt eine Fehlermeldung.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LesbarePdfWirdGespeichert(bool ordnerDa)
    {
        var ordner = Beispiele.Ordner();
        var ansicht = await Empfangen.Geprueft(Empfangen.XRechnung(ordner));
        // The folder "fehlt" is never created, so in the false case saving must fail and report
        // instead of throwing.
        var ziel = Path.Combine(ordnerDa ? ordner : Path.Combine(ordner, "fehlt"), ansicht.PdfDateiname);

        ansicht.PdfBefehl.Execute(null);
        ansicht.SpeichereUnter(ziel);

        // The name comes from the opened file: rechnung.xml becomes "rechnung (lesbar).pdf".
        Assert.Equal("rechnung (lesbar).pdf", ansicht.PdfDateiname);
        Assert.Equal(!ordnerDa, ansicht.MeldungIstFehler);
        if (!ordnerDa)
        {
            Assert.StartsWith("Die PDF konnte nicht gespeichert werden", ansicht.Meldung);
            return;
        }
        Assert.Equal("Gespeichert: " + ziel, ansicht.Meldung);
        // The saved file is read back with PdfPig, and all words of all pages are joined to find
        // the invoice number.
        using var pdf = PdfDocument.Open(ziel);
        Assert.Contains("RE-2026-0042", string.Join(" ", pdf.GetPages().SelectMany(s => s.GetWords()).Select(w => w.Text)));
    }

    /// <summary>
    ///  Die Rückfrage öffnet eine mailto-Adresse an den Absender mit dem Befund; eine eigene E-Rechnung im
    /// Tester bietet keine Rückfrage.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RueckfrageBautDieMailAnDenAbsender(bool eigene)
    {
        // Both cases use the faulty invoice, so a finding exists, and only the flag for an invoice
        // of one's own differs.
        var ansicht = await Empfangen.Geprueft(Empfangen.XRechnung(Beispiele.Ordner(), leitwegId: ""), eigene);
        var geoeffnet = new List<string>();
        // OeffneAdresse is replaced so the built address is captured in the list instead of
        // opened.
        ansicht.OeffneAdresse = geoeffnet.Add;

        Assert.Equal(!eigene, ansicht.KannRueckfrage);
        Assert.Equal(!eigene, ansicht.RueckfrageBefehl.CanExecute(null));
        if (eigene)
        {
            return;
        }
        ansicht.RueckfrageBefehl.Execute(null);
        var mail = Assert.Single(geoeffnet);
        // The address is percent-encoded: @ becomes %40, spaces %20 and ü the UTF-8 pair %C3%BC.
        Assert.StartsWith("mailto:rechnung%40muster-handwerk.de?subject=R%C3%BCckfrage%20zu%20Ihrer%20E-Rechnung%20RE-2026-0042&body=", mail);
        // The body is unescaped before searching, so the rule text can be matched as written.
        Assert.Contains("Regel BR-DE-15", Uri.UnescapeDataString(mail));
    }

    /// <summary>
    ///  „Zuletzt geprüft“ merkt jede Prüfung einmal je Datei, auch über einen Neustart; erneut prüfen geht nur,
    /// solange die Datei da ist; Entfernen und Leeren räumen die Liste.
    /// </summary>
    [Fact]
    public async Task ZuletztGeprueftMerktPrueftErneutUndRaeumt()
    {
        var ordner = Beispiele.Ordner();
        // Both view models below use this one Arbeitsumgebung, so the second one sees what the
        // first stored.
        var umgebung = new Arbeitsumgebung(Path.Combine(ordner, "Daten"));
        var gut = Empfangen.XRechnung(ordner, "gut.xml");
        var schlecht = Empfangen.XRechnung(ordner, "schlecht.xml", leitwegId: "");
        var geprueft = new List<string>();
        // The recheck callback only records the path it is handed.
        var seite = new ERechnungPruefenViewModel(umgebung, geprueft.Add, new Befehl(() => { }), _ => { });

        seite.Merke(await Empfangen.Geprueft(gut));
        seite.Merke(await Empfangen.Geprueft(schlecht));
        // Checking gut a second time must not add a second row: one entry per file, so two rows
        // remain.
        seite.Merke(await Empfangen.Geprueft(gut));

        Assert.Equal([gut, schlecht], seite.Zuletzt.Select(z => z.Eintrag.Pfad));
        Assert.Equal(("Muster Handwerk GmbH", "217,18 €", "gültig"), (seite.Zuletzt[0].Absender, seite.Zuletzt[0].Betrag, seite.Zuletzt[0].Ergebnis));
        Assert.Equal(ERechnungStufe.Rot, seite.Zuletzt[1].Eintrag.Stufe);
        // Rechecking the red entry hands exactly its path to the callback.
        seite.Zuletzt[1].PruefenBefehl.Execute(null);
        Assert.Equal([schlecht], geprueft);

        File.Delete(gut);
        // A new view model on the same Arbeitsumgebung stands in for a restart and loads the
        // stored list.
        var nachNeustart = new ERechnungPruefenViewModel(umgebung, geprueft.Add, new Befehl(() => { }), _ => { });
        Assert.True(nachNeustart.HatZuletzt);
        Assert.Equal("Datei nicht mehr da", nachNeustart.Zuletzt[0].Ergebnis);
        // The file of gut was deleted, so its entry shows "Datei nicht mehr da" and cannot be
        // rechecked.
        Assert.False(nachNeustart.Zuletzt[0].PruefenBefehl.CanExecute(null));

        nachNeustart.Zuletzt[0].EntfernenBefehl.Execute(null);
        Assert.Equal([schlecht], nachNeustart.Zuletzt.Select(z => z.Eintrag.Pfad));
        nachNeustart.LeerenBefehl.Execute(null);
        Assert.False(nachNeustart.HatZuletzt);
        Assert.False(nachNeustart.LeerenBefehl.CanExecute(null));
        // The cleared list must also be empty on disk, not just in the view model.
        Assert.Empty(ZuletztGeprueft.Lade(umgebung));
    }

    /// <summary>„Alle angezeigten E-Rechnungen erneut prüfen“ setzt je Zeile das Ergebnis und zählt die ungültigen.</summary>
    [Fact]
    public async Task AlleAngezeigtenERechnungenWerdenErneutGeprueft()
    {
        using var daten = new Datenordner();
        var ordner = Beispiele.Ordner();
        foreach (var (name, leitweg) in new[] { ("gut.xml", "991-12345-67"), ("schlecht.xml", "") })
        {
            // Two journal entries point at XRechnung files, one valid and one without Leitweg-ID.
            BelegJournal.Haenge(daten.Umgebung, Datenordner.Firma, new BelegJournalEintrag(DateTime.Now, Datenordner.Firma,
                Datenordner.DruckerName, name, BelegStatus.Erstellt, name, "Beispiel AG", 217.18m,
                Empfangen.XRechnung(ordner, name, leitweg), string.Empty));
        }
        using var verwaltung = new VerwaltungsFassade(daten.Umgebung);
        var belege = new BelegeViewModel(verwaltung, _ => { }, _ => { });
        belege.Aktualisiere();

        await belege.PruefeAlleAngezeigten();

        // The rows are sorted by file name because their display order is not under test.
        Assert.Equal([("gut.xml", "gültig"), ("schlecht.xml", "1 Fehler")],
            belege.Belege.Select(z => (Path.GetFileName(z.Eintrag.Datei), z.PruefText)).OrderBy(t => t.Item1));
        Assert.Equal("2 E-Rechnung(en) geprüft – 1 nicht gültig (rot in der Spalte „Prüfung“).", belege.ExportMeldung);
        // Once the await returns, the running flag must be cleared again.
        Assert.False(belege.PruefungLaeuft);
    }
}
