/*
 * Tests BelegVerarbeiter against invoices that RechnungsPdf generates. Verarbeite returns either a
 * result from a stored template or a proposed template. VerarbeiteMitVorlage then reads the same
 * PDF with that proposal. The tests check the read header, items, totals and deductions, how
 * learned templates are stored and found again, and how the own firm's VAT ID decides whether a
 * receipt belongs to the firm.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using Xunit;

namespace ElreTro.Tests.Extraction;

/// <summary>Liest Rechnungen wie die Pipeline: Verarbeite, sonst mit dem Vorschlag lesen; Vorlage lernen.</summary>
public sealed class BelegVerarbeiterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder, and
    /// Dispose removes it.
    /// </summary>
    private readonly string _ordner = Directory.CreateTempSubdirectory("extraktion-").FullName;

    /// <summary>
    /// The default ID is the one RechnungsPdf prints in the footer; any other ID makes the receipt
    /// foreign.
    /// </summary>
    private static Absender EigeneFirma(string ustId = "DE123456789") =>
        new("Muster Handwerk GmbH", "10115", "Berlin")
        {
            Kennungen = new Dictionary<string, string> { [Absender.UStIdNr] = ustId }
        };

    public void Dispose() => Directory.Delete(_ordner, true);

    private string Pdf(string name, RechnungsPdf.Angaben angaben) =>
        RechnungsPdf.Schreibe(Path.Combine(_ordner, name), angaben);

    [Fact]
    public void Rechnung_ohne_vorlage_wird_mit_dem_vorschlag_gelesen()
    {
        var pdf = Pdf("erste.pdf", RechnungsPdf.Erste);
        using var store = new SqliteTemplateStore(Path.Combine(_ordner, "vorlagen.db"));
        // Only the template store and the own firm are passed; the other arguments stay null or
        // false, as in the other tests.
        var verarbeiter = new BelegVerarbeiter(store, null, false, EigeneFirma(), null);

        // A new database holds no template, so there is no result but there is a proposal.
        var (ergebnis, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");
        Assert.Null(ergebnis);
        Assert.NotNull(vorschlag);
        // The own VAT ID is printed in the footer, so the receipt belongs to this firm.
        Assert.False(verarbeiter.OhneEigeneKennung);
        Assert.Null(verarbeiter.LetzterAusschluss);

        var gelesen = verarbeiter.VerarbeiteMitVorlage(pdf, vorschlag);
        var r = gelesen.Rechnung;
        Assert.Equal("RE-2026-0417", r.Nummer);
        Assert.Equal(new DateTime(2026, 3, 12), r.Datum);
        Assert.Equal(Belegart.Rechnung, r.Belegart);
        Assert.Equal(("Beispiel Bau AG", "Kundenweg 5", "80331", "Muenchen"),
            (r.Kunde.Name, r.Kunde.Strasse, r.Kunde.Plz, r.Kunde.Ort));
        // Ten at 2.50 is 25.00, four at 12.50 is 50.00; net 75.00, 19 % tax 14.25, gross 89.25.
        Assert.Equal((75.00m, 14.25m, 89.25m), (r.NettoGesamt, r.SteuerGesamt, r.BruttoGesamt));
        Assert.Equal(["Schrauben verzinkt", "Muttern M8"], r.Positionen.Select(p => p.Bezeichnung));
        Assert.Equal([(10m, 2.50m, 19m), (4m, 12.50m, 19m)], r.Positionen.Select(p => (p.Menge, p.Einzelpreis, p.Steuersatz)));
        // Printed totals and the computed ones agree.
        Assert.Empty(gelesen.Abweichungen());
    }

    [Fact]
    public void Lexikon_labels_liefern_den_wert_ohne_label()
    {
        // "Rechnungsnummer:" and "Datum:" are built-in lexicon labels; the learner gives their
        // regions no pattern, so the value is the text right of the label.
        var pdf = RechnungsPdf.Schreibe(Path.Combine(_ordner, "lexikon.pdf"), RechnungsPdf.Erste, "Rechnungsnummer:");
        // Even without a store, Verarbeite still yields a proposal.
        var verarbeiter = new BelegVerarbeiter(null, null, false, EigeneFirma(), null);
        var (_, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");

        var ergebnis = verarbeiter.VerarbeiteMitVorlage(pdf, vorschlag);

        Assert.Equal("RE-2026-0417", ergebnis.Rechnung.Nummer);
        // The date region has no pattern, so the value is the printed string, not a parsed date.
        Assert.Equal("12.03.2026", ergebnis.ExtrahierteWerte[RegionRolle.Belegdatum].Wert);
    }

    [Fact]
    public void Gelerntes_layout_liest_die_naechste_rechnung_aus_der_vorlagen_db()
    {
        var db = Path.Combine(_ordner, "vorlagen.db");
        string name;
        // The first store is disposed before the file is opened again below.
        using (var store = new SqliteTemplateStore(db))
        {
            var (_, vorschlag) = new BelegVerarbeiter(store, null, false, EigeneFirma(), null)
                .Verarbeite(Pdf("erste.pdf", RechnungsPdf.Erste), "Standardlayout");
            name = vorschlag.Name;
            // Speichere reports true when the proposal is stored.
            Assert.True(store.Speichere(vorschlag, "Automatisch angelegt aus erste.pdf", false));
        }

        // A new store on the same file stands for the next run of the service.
        using var wieder = new SqliteTemplateStore(db);
        var verarbeiter = new BelegVerarbeiter(wieder, null, false, EigeneFirma(), null);
        var (ergebnis, neuerVorschlag) = verarbeiter.Verarbeite(Pdf("zweite.pdf", RechnungsPdf.Zweite), "Standardlayout");

        // A matching stored template means Verarbeite proposes nothing new.
        Assert.Null(neuerVorschlag);
        Assert.NotNull(ergebnis);
        Assert.Equal(name, ergebnis.VerwendetesTemplate?.Name);
        // The second invoice shares the layout, so the match similarity reaches at least 0.85.
        Assert.True(ergebnis.MatchAehnlichkeit >= 0.85);
        var r = ergebnis.Rechnung;
        Assert.Equal("RE-2026-0533", r.Nummer);
        Assert.Equal(new DateTime(2026, 4, 2), r.Datum);
        Assert.Equal(("Nordlicht Technik GmbH", "20095", "Hamburg"), (r.Kunde.Name, r.Kunde.Plz, r.Kunde.Ort));
        Assert.Equal(["Duebel 8 mm", "Holzleim", "Anfahrt"], r.Positionen.Select(p => p.Bezeichnung));
        // 100 × 0.40 + 2 × 15.00 + 1 × 30.00 = 100.00 net, plus 19.00 tax, is 119.00.
        Assert.Equal(119.00m, r.BruttoGesamt);
        Assert.Empty(ergebnis.Abweichungen());
    }

    [Fact]
    public void Gelernte_fusszeile_schneidet_die_positionen_darueber_nicht_ab()
    {
        var pdf = Pdf("fuss.pdf", RechnungsPdf.Erste);
        var verarbeiter = new BelegVerarbeiter(null, null, false, EigeneFirma(), null);
        var (_, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");
        // The footer line at y = 60 ends below this edge; everything of the table lies above it.
        vorschlag.FusszeileOben = 75;

        var r = verarbeiter.VerarbeiteMitVorlage(pdf, vorschlag).Rechnung;

        Assert.Equal(["Schrauben verzinkt", "Muttern M8"], r.Positionen.Select(p => p.Bezeichnung));
    }

    [Fact]
    public void Pdf_ohne_text_ergibt_weder_ergebnis_noch_vorschlag()
    {
        var pdf = RechnungsPdf.SchreibeOhneText(Path.Combine(_ordner, "bild.pdf"));
        var verarbeiter = new BelegVerarbeiter(null, null, false, EigeneFirma(), null);

        var (ergebnis, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");

        // The pipeline halts with "kein Text" on exactly this state.
        Assert.Null(ergebnis);
        Assert.Null(vorschlag);
        // No words at all is the state that leaves both values null.
        Assert.Equal(0, verarbeiter.WoerterGefunden);
    }

    [Fact]
    public void Beleg_ohne_eigene_kennung_nennt_die_fremde()
    {
        var pdf = Pdf("fremd.pdf", RechnungsPdf.Erste);
        // The footer prints DE123456789, which does not match this firm's ID, so that ID is
        // reported as a foreign one.
        var verarbeiter = new BelegVerarbeiter(null, null, false, EigeneFirma("DE987654321"), null);

        verarbeiter.Verarbeite(pdf, "Standardlayout");

        Assert.True(verarbeiter.OhneEigeneKennung);
        Assert.Contains(verarbeiter.FremdeKennungen, k => k.Contains("DE123456789"));
    }

    [Fact]
    public void Abzug_mit_angehaengtem_minus_wird_abgezogen()
    {
        // 75.00 minus the 3.75 deduction is 71.25; 19 % of it rounds to 13.54, and the gross is
        // 84.79. The trailing minus marks the deduction, and the amount is stored as a positive
        // 3.75.
        var pdf = Pdf("abzugminus.pdf", RechnungsPdf.Erste with
        {
            Netto = "71,25", Steuer = "13,54", Brutto = "84,79", Abzug = ("Nachlass", "3,75-"),
        });
        var verarbeiter = new BelegVerarbeiter(null, null, false, EigeneFirma(), null);
        var (_, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");

        var r = verarbeiter.VerarbeiteMitVorlage(pdf, vorschlag).Rechnung;

        Assert.Equal([3.75m], r.Abzuege.Select(a => a.Betrag));
        Assert.Equal((71.25m, 84.79m), (r.NettoGesamt, r.BruttoGesamt));
    }

    [Fact]
    public void Angekreuzte_rechnung_mit_leerem_kopie_kaestchen_bleibt_rechnung()
    {
        // The title ticks Rechnung and leaves Kopie empty; LetzterAusschluss stays null, so the
        // receipt is not excluded.
        var pdf = Pdf("kaestchen.pdf", RechnungsPdf.Erste with { Titel = "[x] Rechnung [ ] Kopie" });
        var verarbeiter = new BelegVerarbeiter(null, null, false, EigeneFirma(), null);

        verarbeiter.Verarbeite(pdf, "Standardlayout");

        Assert.Null(verarbeiter.LetzterAusschluss);
    }

    [Fact]
    public void Abzug_unter_der_tabelle_traegt_den_ermaessigten_satz_der_positionen()
    {
        // All lines at 7 %; the deduction printed below the table must carry 7 %, not 19 %.
        var pdf = Pdf("abzug7.pdf", RechnungsPdf.Erste with
        {
            Netto = "71,25", Steuer = "4,99", Brutto = "76,24", Satz = "7", Abzug = ("Nachlass", "3,75 -"),
        });
        var verarbeiter = new BelegVerarbeiter(null, null, false, EigeneFirma(), null);
        var (_, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");

        var r = verarbeiter.VerarbeiteMitVorlage(pdf, vorschlag).Rechnung;

        // 7 % of 71.25 is 4.9875, printed as 4.99; the gross is 76.24. Here the minus stands after
        // a space.
        Assert.Equal([(3.75m, 7m)], r.Abzuege.Select(a => (a.Betrag, a.Steuersatz)));
        Assert.Equal((71.25m, 4.99m, 76.24m), (r.NettoGesamt, r.SteuerGesamt, r.BruttoGesamt));
    }
}
