/*
 * Tests drive the review view service end to end over a temporary Datenordner. ImDienstGehalten
 * drops a generated invoice into the hotfolder, lets the watcher process it and returns the
 * receipt that then waits in „Zu prüfen“. Each test builds a view with Erzeuge, applies
 * corrections or actions through the service, and usually rereads through a new
 * PruefAnsichtDienst. What is checked afterwards therefore comes back through a separate instance
 * and not through the one that wrote it.
 */
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Betrieb;

public class PruefAnsichtTests
{
    /// <summary>Der Lauf des Dienstes: der Beleg wartet danach in „Zu prüfen“, wie ihn das Prüffenster findet.</summary>
    internal static WartenderBeleg ImDienstGehalten(Datenordner d, string nummer = "1001",
        string zahlung = "Zahlbar bis 24.03.2026 ohne Abzug.")
    {
        // The number goes into both the file name and the content; the lookup below finds the
        // receipt by that number in its path, which lets tests hold "1001" and "1002" side by
        // side.
        var pdf = d.LegeRechnung(d.Betrieb.Hotfolder, $"Rechnung {nummer}.pdf", nummer, zahlung);
        // The factory ignores its argument and returns d.Dienst() each time; the using statement
        // disposes the watcher before the receipt is returned.
        using var watcher = new HotfolderWatcher([d.Betrieb], _ => d.Dienst());
        var bericht = watcher.VerarbeiteEreignis(d.Betrieb, pdf);
        // A null report fails as well, because Assert.True on a nullable bool fails for null.
        Assert.True(bericht?.WartetAufPruefung);
        // Single throws unless exactly one waiting receipt has a path containing the number.
        return WartendeBelege.Finde(d.Umgebung, [d.Profil]).Single(b => b.PdfPfad.Contains(nummer));
    }

    [Fact]
    public void Gehaltener_beleg_zeigt_kopffelder_mit_ampel_positionen_und_summen()
    {
        using var d = new Datenordner();
        var beleg = ImDienstGehalten(d);

        var ansicht = new PruefAnsichtDienst(d.Umgebung).Erzeuge(beleg);

        var nummer = ansicht.Felder.Single(f => f.Schluessel == "Belegnummer");
        Assert.Contains("1001", nummer.Wert);
        Assert.Equal(Ampel.Gruen, nummer.Ampel);
        Assert.NotNull(nummer.Stelle);
        Assert.Equal("Kunde AG", ansicht.KundeName);
        Assert.Equal(["Beratung", "Reisekosten"], ansicht.Positionen.Select(p => p.Bezeichnung));
        // The two item totals, 200 and 50, add up to the net sum of 250,00 checked below.
        Assert.Equal([200m, 50m], ansicht.Positionen.Select(p => p.Gesamt));
        Assert.All(ansicht.Positionen, p => Assert.NotEmpty(p.Stellen));
        Assert.Equal("250,00", ansicht.Felder.Single(f => f.Schluessel == "NettoSumme").Wert);
        // 297,50 is 250,00 plus 19 percent (47,50).
        Assert.Equal("297,50", ansicht.Felder.Single(f => f.Schluessel == "BruttoSumme").Wert);
        Assert.Equal("Alle erkannten Werte passen.", ansicht.Zusammenfassung);
        // For a view in which every value passes, the main action is reprocessing.
        Assert.Equal(BelegAktion.ErneutVerarbeiten, PruefBewertung.Hauptaktion(ansicht)?.Aktion);
    }

    [Fact]
    public void Korrektur_an_feld_und_position_bleibt_beim_neu_lesen_erhalten()
    {
        using var d = new Datenordner();
        var beleg = ImDienstGehalten(d);
        var dienst = new PruefAnsichtDienst(d.Umgebung);
        // The place of the read due date stands in for where the user would click.
        var faellig = dienst.Erzeuge(beleg).Felder.Single(f => f.Schluessel == "Faelligkeit").Stelle;

        // The user points at the printed due date and types another value, then edits line 2.
        var auswahl = ((IPruefQuelle)dienst).TextDerStelle(beleg, "Faelligkeit", faellig, "24.03.2026");
        Assert.NotNull(auswahl);
        // A null result means the call succeeded; the same holds for the other service calls
        // asserted null here.
        Assert.Null(dienst.Zeige(beleg, auswahl!, "31.03.2026"));
        Assert.Null(dienst.SetzePositionsWerte(beleg, 2, "Reisekosten Bahn", "", "1", "60,00"));

        // A fresh service rereads the receipt, so both corrections must come back from what was
        // stored for the PDF.
        var neu = new PruefAnsichtDienst(d.Umgebung).Erzeuge(beleg);
        Assert.Equal("31.03.2026", neu.Felder.Single(f => f.Schluessel == "Faelligkeit").Wert);
        var zwei = neu.Positionen.Single(p => p.Nummer == 2);
        Assert.Equal(("Reisekosten Bahn", 60m), (zwei.Bezeichnung, zwei.Gesamt));
        // Both the correction file and its log are derived from the PDF path.
        Assert.True(File.Exists(BelegKorrekturen.DateiFuer(beleg.PdfPfad)));
        Assert.True(File.Exists(BelegKorrekturen.ProtokollDateiFuer(beleg.PdfPfad)));
        Assert.Contains(neu.Aenderungen, a => a.Art == AenderungsArt.PositionsWerte && a.Nummer == 2);
    }

    [Fact]
    public void Korrekturstand_nimmt_zurueck_und_wiederholt()
    {
        using var d = new Datenordner();
        var beleg = ImDienstGehalten(d);
        var dienst = new PruefAnsichtDienst(d.Umgebung);
        // A blank new item is placed after item 1 with a description and an amount.
        Assert.Null(dienst.LegePositionMitWerten(beleg, 1, NeuePositionArt.Leer,
            new Dictionary<string, string> { ["Bezeichnung"] = "Anfahrt", ["Betrag"] = "10" }));
        // The correction state is captured before the reset so that it can be restored afterwards.
        var stand = dienst.KorrekturStand(beleg)!;

        // The empty state removes the added line, which leaves only the two read items.
        dienst.SetzeKorrekturStand(beleg, BelegStand.Leer);
        Assert.Equal(["Beratung", "Reisekosten"], dienst.Erzeuge(beleg).Positionen.Select(p => p.Bezeichnung));
        dienst.SetzeKorrekturStand(beleg, stand);

        // The added line comes back behind the one it was added after.
        Assert.Equal(["Beratung", "Anfahrt", "Reisekosten"], dienst.Erzeuge(beleg).Positionen.Select(p => p.Bezeichnung));
        // The captured state holds one entry, and that entry created exactly one item.
        Assert.Single(Assert.Single(stand.Eintraege).Erzeugt);
    }

    [Fact]
    public void Zuruecknehmen_einer_angelegten_position_laesst_die_werte_der_anderen_stehen()
    {
        using var d = new Datenordner();
        var beleg = ImDienstGehalten(d);
        var dienst = new PruefAnsichtDienst(d.Umgebung);
        Assert.Null(dienst.LegePositionMitWerten(beleg, 1, NeuePositionArt.Leer,
            new Dictionary<string, string> { ["Bezeichnung"] = "Anfahrt", ["Betrag"] = "10" }));
        Assert.Null(dienst.LegePositionMitWerten(beleg, 2, NeuePositionArt.Leer,
            new Dictionary<string, string> { ["Bezeichnung"] = "Parken", ["Betrag"] = "5" }));
        var parken = dienst.Erzeuge(beleg).Positionen.Single(p => p.Bezeichnung == "Parken");
        // The second added item is renamed by hand before the first one is taken back.
        Assert.Null(dienst.SetzePositionsWerte(beleg, parken.Nummer, "Parkhaus", "", "", ""));

        // Taking back the first added line leaves the value set by hand on the second one.
        var anfahrt = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad)
            .Single(a => a.Operation == PositionsOperation.LegeAn && a.Anzeige == "Anfahrt");
        dienst.NimmPositionsAenderungZurueck(beleg, anfahrt.Nr);

        var bezeichnungen = dienst.Erzeuge(beleg).Positionen.Select(p => p.Bezeichnung).ToList();
        Assert.Contains("Parkhaus", bezeichnungen);
        Assert.DoesNotContain("Anfahrt", bezeichnungen);
    }

    [Fact]
    public void Angelegter_zuschlag_der_danach_geloescht_wird_zaehlt_nicht_mehr()
    {
        using var d = new Datenordner();
        var beleg = ImDienstGehalten(d);
        var dienst = new PruefAnsichtDienst(d.Umgebung);
        Assert.Null(dienst.LegePositionMitWerten(beleg, 2, NeuePositionArt.Zuschlag,
            new Dictionary<string, string> { ["Bezeichnung"] = "Fracht", ["Betrag"] = "10" }));
        // The only change logged so far is the creation of the surcharge, so index 0 yields its
        // id.
        var neueId = BelegKorrekturen.LadePositionsAenderungen(beleg.PdfPfad)[0].Id;
        // The log deletes the created line after it was turned into a surcharge.
        BelegKorrekturen.FuegePositionsAenderungHinzu(beleg.PdfPfad,
            new PositionsAenderung { Operation = PositionsOperation.Loesche, Id = neueId });

        var ansicht = dienst.Erzeuge(beleg);

        // Once the created line is deleted, no surcharge or discount remains.
        Assert.Empty(ansicht.ZuUndAbschlaege);
    }

    [Fact]
    public void Erstellen_aus_dem_pruefenster_schreibt_zugferd_und_das_layout_liest_den_naechsten_beleg_ohne_halt()
    {
        using var d = new Datenordner();
        var beleg = ImDienstGehalten(d);

        // Reprocessing from the review window builds the e-invoice for the held receipt.
        var ergebnis = new PruefAnsichtDienst(d.Umgebung).Fuehre(beleg, BelegAktion.ErneutVerarbeiten);

        Assert.True(ergebnis.Erledigt, ergebnis.Bericht.Fehler);
        Assert.NotNull(EingebetteteDateien.ErstesXml(ergebnis.Bericht.ZielPdf));
        // After a successful run the receipt is no longer at its waiting path.
        Assert.False(File.Exists(beleg.PdfPfad));
        // The layout learned with the first receipt reads the next one; the service still holds it,
        // but only for the release.
        var zweiter = ImDienstGehalten(d, "1002");
        // The second receipt is held only for release, as the comment above says: its stop kind is
        // Bereit.
        Assert.Equal(HaltArt.Bereit, zweiter.Halt.Art);
        var ansicht = new PruefAnsichtDienst(d.Umgebung).Erzeuge(zweiter);
        // The layout learned from the first receipt reads the second one, so this view does not
        // learn again.
        Assert.False(ansicht.LayoutLernt);
        Assert.Equal(2, ansicht.Positionen.Count);
    }

    [Fact]
    public void Positionsregel_mit_anderer_aktion_fuer_denselben_anfang_ersetzt_die_alte()
    {
        using var d = new Datenordner();
        // The first receipt is processed so that the second one is read with a learned layout.
        Assert.True(new PruefAnsichtDienst(d.Umgebung).Fuehre(ImDienstGehalten(d), BelegAktion.ErneutVerarbeiten).Erledigt);
        var zweiter = ImDienstGehalten(d, "1002");
        var dienst = new PruefAnsichtDienst(d.Umgebung);
        Assert.Null(dienst.UebernimmPositionsRegel(zweiter, PositionsKorrekturAktion.LangtextNachOben, PositionsRegeln.Anfang("Reisekosten")));

        // The user changes the mind: lines starting with "Reisekosten" are no position at all.
        Assert.Null(dienst.UebernimmPositionsRegel(zweiter, PositionsKorrekturAktion.KeinePosition, PositionsRegeln.Anfang("Reisekosten")));

        // Only "Beratung" remains and the "Reisekosten" text is not merged into it, so the later
        // rule for the same start replaced the earlier one.
        var ansicht = new PruefAnsichtDienst(d.Umgebung).Erzeuge(zweiter);
        var beratung = Assert.Single(ansicht.Positionen);
        Assert.DoesNotContain("Reisekosten", beratung.Beschreibung ?? string.Empty);
    }

    [Fact]
    public void Xml_vorschau_im_pruefenster_legt_keinen_lernbeleg_ab()
    {
        using var d = new Datenordner();
        var beleg = ImDienstGehalten(d);

        // The preview returns XML text that starts with the declaration.
        Assert.StartsWith("<?xml", new PruefAnsichtDienst(d.Umgebung).XmlVorschau(beleg));

        var lernbelege = d.Umgebung.LernbelegeOrdner(Datenordner.Firma);
        // The learning folder may be missing or empty, but it must hold no file at any depth.
        Assert.False(Directory.Exists(lernbelege) && Directory.EnumerateFiles(lernbelege, "*", SearchOption.AllDirectories).Any());
    }

    [Fact]
    public void Unlesbares_pdf_bekommt_die_notansicht_mit_verwerfen()
    {
        using var d = new Datenordner();
        Directory.CreateDirectory(d.Betrieb.ZuPruefenOrdner);
        var pdf = Path.Combine(d.Betrieb.ZuPruefenOrdner, "kaputt.pdf");
        // The file has only a PDF header line and no content, so reading it fails.
        File.WriteAllText(pdf, "%PDF-1.7 kein Inhalt");
        // The receipt is built by hand with the reason "Nicht lesbar." instead of going through
        // the hotfolder.
        var beleg = new WartenderBeleg(Datenordner.Firma, Datenordner.DruckerName, pdf, DateTime.Now, "Nicht lesbar.");

        var ansicht = new PruefAnsichtDienst(d.Umgebung).Erzeuge(beleg);

        Assert.Empty(ansicht.Felder);
        // The fallback view offers discarding as its only action.
        Assert.Equal([BelegAktion.Verwerfen], ansicht.Aktionen.Select(a => a.Aktion));
    }
}
