/*
 * Checks that the check view and the layout overview read halt kinds under the names the
 * processing writes. The cases are a receipt that matches another company of the data folder, a
 * table-less PDF run through HotfolderWatcher, and journal entries with uncertain fields summed up
 * by LayoutUebersicht. OhneTabelle builds that PDF with PdfPig.
 */
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Pipeline;
using ElreTro.Tests.Pipeline;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace ElreTro.Tests.Betrieb;

/// <summary>Die Prüfansicht und die Layout-Übersicht lesen die Haltarten unter den Namen, die der Dienst schreibt.</summary>
public class HaltNamenTests
{
    [Fact]
    public void Beleg_einer_anderen_firma_bekommt_im_prueffenster_seinen_anlass()
    {
        using var d = new Datenordner();
        // The receipt carries the identifiers of a second company of this data folder, none of its own.
        var andere = new ProfilDatei { Name = "Andere GmbH" };
        new ProfilVerwaltung(d.Umgebung).Speichere(andere);
        // The other company's master data copy the first company's identifiers before they are
        // changed below. The receipt from ImDienstGehalten therefore matches the other company and
        // not its own.
        File.WriteAllText(d.Umgebung.StammdatenDateiFuer(andere.Name), System.Text.Json.JsonSerializer.Serialize(new Stammdaten
        {
            AbsenderName = andere.Name, UStIdNr = d.Stammdaten.UStIdNr, Iban = d.Stammdaten.Iban, Steuernummer = d.Stammdaten.Steuernummer,
        }));
        d.Stammdaten.UStIdNr = "DE987654321";
        d.Stammdaten.Iban = "DE02120300000000202051";
        d.Stammdaten.Steuernummer = "99/999/99999";
        // The changed identifiers are stored, so the service compares the receipt against the new
        // values.
        d.SpeichereStammdaten();
        var beleg = PruefAnsichtTests.ImDienstGehalten(d);

        var ansicht = new PruefAnsichtDienst(d.Umgebung).Erzeuge(beleg);

        Assert.Equal(HaltArt.FalscheFirma, ansicht.Halt.Art);
        Assert.Equal("Beleg einer anderen Firma", PruefBewertung.Anlass(ansicht));
        Assert.False(PruefBewertung.FremdFrage(ansicht));
    }

    [Fact]
    public void Beleg_ohne_positionstabelle_heisst_layout_nicht_lesbar()
    {
        using var d = new Datenordner();
        var pdf = Path.Combine(d.Betrieb.Hotfolder, "Schreiben.pdf");
        Directory.CreateDirectory(d.Betrieb.Hotfolder);
        File.WriteAllBytes(pdf, OhneTabelle());
        // The watcher gets a factory that returns the data folder's service, and
        // VerarbeiteEreignis is called directly with the file path. Because of ?., a missing
        // report gives null, and Assert.True fails on it.
        using var watcher = new HotfolderWatcher([d.Betrieb], _ => d.Dienst());
        Assert.True(watcher.VerarbeiteEreignis(d.Betrieb, pdf)?.WartetAufPruefung);
        var beleg = WartendeBelege.Finde(d.Umgebung, [d.Profil]).Single();

        var ansicht = new PruefAnsichtDienst(d.Umgebung).Erzeuge(beleg);

        Assert.Equal(HaltArt.NichtLesbar, ansicht.Halt.Art);
        Assert.Equal("Layout nicht lesbar", PruefBewertung.Anlass(ansicht));
        // For a NichtLesbar halt, BehebungFuer must offer the "Tabelle zeigen" button even with an
        // empty second argument.
        Assert.Equal("Tabelle zeigen", PruefAnsichtDienst.BehebungFuer(ansicht.Halt, string.Empty)?.Knopf);
    }

    [Fact]
    public void Layoutuebersicht_nennt_die_unsicher_gelesenen_felder()
    {
        using var d = new Datenordner();
        var bericht = new VerarbeitungsBericht
        {
            WartetAufPruefung = true, VerwendetesTemplate = "Muster",
            Halt = HaltGrund.Unsicher(["Belegdatum", "Kundenname"], ["unsicher", "unsicher"]),
        };
        // Two entries report the same two fields, yet the expected list names each field once, so
        // the overview does not repeat a field per report.
        for (var i = 0; i < 2; i++)
            BelegJournal.Schreibe(d.Umgebung, Datenordner.Firma, Datenordner.DruckerName, $"Rechnung {i}.pdf", bericht);

        var nutzung = LayoutUebersicht.FuerProfil(d.Umgebung, Datenordner.Firma)["Muster"];

        Assert.Equal(["Belegdatum", "Kundenname"], nutzung.UnsicherePunkte.Select(p => p.Name));
    }

    /// <summary>Ein Schreiben der Firma mit ihren Kennungen, aber ohne Positionstabelle.</summary>
    private static byte[] OhneTabelle()
    {
        // One A4 page in Helvetica at 10 points. Each line sits 20 points below the last, starting
        // at y 800, so the ten lines end at y 620. It has the sender, address, number, date, a
        // prose sentence and the tax and bank identifiers, but no item table.
        var builder = new PdfDocumentBuilder();
        var seite = builder.AddPage(PageSize.A4);
        var schrift = builder.AddStandard14Font(Standard14Font.Helvetica);
        var y = 800.0;
        foreach (var text in new[]
        {
            "Muster GmbH - Hauptstrasse 1 - 10115 Berlin", "Kunde AG", "Ringstrasse 5", "80331 Muenchen",
            "Rechnung", "Rechnungs-Nr. 2001", "Rechnungsdatum 10.03.2026",
            "Fuer die Beratung im Maerz berechnen wir pauschal den vereinbarten Betrag.",
            "USt-IdNr.: DE123456789 - Steuernummer: 27/123/45678",
            "IBAN: DE89 3704 0044 0532 0130 00 - BIC: COBADEFFXXX",
        })
        {
            seite.AddText(text, 10, new PdfPoint(50, y), schrift);
            y -= 20;
        }
        return builder.Build();
    }
}
