/*
 * Tests the desktop customer page model by driving its commands and properties the way the view
 * would. Each test runs on the headless UI thread over a fresh data folder. The usual order is:
 * start a new entry, set the fields, save, then check the message, the customer file on disk and
 * the list. The list follows the search text, so tests clear the search before they assert on the
 * full list.
 */
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Desktop;

public class KundenTests
{
    [Fact]
    public void Kunde_anlegen_speichern_suchen_entfernen()
    {
        // Lauf blocks until the body has run on the UI thread, so every assertion fails the test
        // directly.
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var kunden = Oberflaeche.Haupt(d).Kunden;

            // The fields below are set only after NeuBefehl, and SpeichernBefehl then stores them.
            kunden.NeuBefehl.Execute(null);
            kunden.Name = "Kunde AG";
            kunden.Kundennummer = "K-4711";
            kunden.SpeichernBefehl.Execute(null);

            Assert.Equal("Gespeichert.", kunden.Meldung);
            Assert.Contains("Kunde AG", File.ReadAllText(d.Umgebung.KundenDateiFuer(Datenordner.Firma)));
            // "4711" appears only in the customer number, not in the name, so the search also
            // filters on the number.
            kunden.Suche = "4711";
            Assert.Single(kunden.Kunden);
            kunden.Suche = "Niemand";
            Assert.Empty(kunden.Kunden);
            // Clearing the search restores the full list, so Kunden[0] exists for the selection
            // below.
            kunden.Suche = string.Empty;

            kunden.Auswahl = kunden.Kunden[0];
            kunden.EntfernenBefehl.Execute(null);
            // EntfernenBefehl only raises the question; the customer stays until the confirm
            // command runs.
            Assert.True(kunden.EntfernenFragen);
            kunden.EntfernenBestaetigenBefehl.Execute(null);
            Assert.Empty(kunden.Kunden);
        });
    }

    [Fact]
    public void Ein_neuer_kunde_den_die_suche_ausblendet_bleibt_beim_zweiten_speichern_derselbe()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var kunden = Oberflaeche.Haupt(d).Kunden;
            // The search hides the new customer from its first save on. The second save must
            // update that same record, so exactly one customer appears once the search is cleared.
            kunden.Suche = "Niemand";

            kunden.NeuBefehl.Execute(null);
            kunden.Name = "Kunde AG";
            kunden.SpeichernBefehl.Execute(null);
            kunden.Kundennummer = "K-4711";
            kunden.SpeichernBefehl.Execute(null);

            Assert.Equal("Gespeichert.", kunden.Meldung);
            kunden.Suche = string.Empty;
            Assert.Equal("K-4711", Assert.Single(kunden.Kunden).Kunde.Kundennummer);
        });
    }

    [Fact]
    public void Ein_unlesbares_mandatsdatum_wird_nicht_gespeichert()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var kunden = Oberflaeche.Haupt(d).Kunden;

            kunden.NeuBefehl.Execute(null);
            kunden.Name = "Kunde AG";
            // "31.02." has no year, and February has no 31st.
            kunden.MandatsDatum = "31.02.";
            kunden.SpeichernBefehl.Execute(null);

            Assert.True(kunden.MeldungIstFehler);
            Assert.Equal("Das Mandatsdatum bitte als TT.MM.JJJJ eingeben.", kunden.Meldung);
            Assert.Empty(kunden.Kunden);
            // The failed save leaves the draft unsaved, so the bar still reports changes.
            Assert.True(kunden.Leiste.HatAenderungen);
        });
    }

    [Theory]
    [InlineData("Name;Kundennummer\nKunde AG;K-1\nMuster KG;K-2\n", 2, false)]
    [InlineData("Name;Ort\n;Berlin\n", 0, false)]
    [InlineData("Ort;Plz\nBerlin;10115\n", 0, true)]
    public void Csv_import_nimmt_kunden_auf_und_verweigert_zeilen_ohne_namen(string csv, int anzahl, bool fehler)
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var kunden = Oberflaeche.Haupt(d).Kunden;
            var datei = Path.Combine(d.Basis, "kunden.csv");
            File.WriteAllText(datei, csv);

            kunden.ImportiereCsv(datei);

            // With the rows above, the counts are 2, 0 (the only row has no name) and 0 (no name
            // column, flagged as an error).
            Assert.Equal(anzahl, kunden.Kunden.Count);
            Assert.Equal(fehler, kunden.MeldungIstFehler);
            // A file without a name or number column is refused as a whole; a row without a name is skipped.
            Assert.StartsWith($"Import: {anzahl} neu", kunden.Meldung);
        });
    }
}
