/*
 * Tests the receipt pages of the desktop interface inside Oberflaeche.Lauf: the start page with a
 * waiting receipt, the status filter, re-checking a receipt that failed and the CSV export. Most
 * start from Oberflaeche.MitWartendemBeleg, whose data folder holds one receipt waiting for
 * review.
 */
using ElreTro.Pipeline;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Desktop;

public class BelegeTests
{
    [Fact]
    public void Die_startseite_zeigt_den_wartenden_beleg_der_firma()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            // Another PC of the data folder already runs a newer version.
            Directory.CreateDirectory(Path.Combine(d.Basis, "Angemeldete PCs"));
            // The registration names version 9.0.0 and was seen just now, which is the newer
            // version the start page must mention in VersionsHinweis.
            File.WriteAllText(Path.Combine(d.Basis, "Angemeldete PCs", "BUERO-2.json"),
                $$"""{"Pc":"BUERO-2","Version":"9.0.0","FormatVersion":12,"ZuletztGesehenUtc":"{{DateTime.UtcNow:O}}","Rolle":"Oberfläche"}""");
            var start = Oberflaeche.Haupt(d).Start;

            start.Aktualisiere(vollstaendig: true, dienstWarten: true);

            Assert.Equal(1, start.AnzahlWartend);
            Assert.Equal(Datenordner.Firma, Assert.Single(start.Wartend).ProfilName);
            Assert.StartsWith("1 Beleg ist zu prüfen", start.WartendText);
            // Off Windows there is no service control; the sentence says so first.
            Assert.StartsWith("Der Hintergrunddienst läuft nicht", start.ZustandsSatz);
            // With a receipt waiting, the tray shows the waiting icon.
            Assert.Equal("tray-wartet.ico", start.TrayDatei);
            Assert.True(start.JetztPruefenBefehl.CanExecute(null));
            Assert.Contains("9.0.0", start.VersionsHinweis);
        });
    }

    [Fact]
    public void Die_belegliste_filtert_nach_status()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var belege = Oberflaeche.Haupt(d).Belege;

            var zeile = Assert.Single(belege.Belege);
            Assert.Equal(BelegStatus.Wartet, zeile.Eintrag.Status);
            Assert.True(zeile.KannPruefen);

            // The Erstellt filter empties the list because the only receipt waits, and the Wartet
            // filter brings it back.
            belege.Status = belege.StatusFilter.First(f => f.Wert == BelegStatus.Erstellt);
            Assert.Empty(belege.Belege);
            belege.Status = belege.StatusFilter.First(f => f.Wert == BelegStatus.Wartet);
            Assert.Single(belege.Belege);
        });
    }

    [Fact]
    public void Erneut_pruefen_holt_einen_nicht_verarbeiteten_beleg_zur_pruefung_zurueck()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            var betrieb = d.Betrieb;
            Directory.CreateDirectory(betrieb.Hotfolder);
            var kaputt = Path.Combine(betrieb.Hotfolder, "Kaputt.pdf");
            // Text behind a .pdf name cannot be read as a PDF, so processing ends with status
            // Fehler.
            File.WriteAllText(kaputt, "kein PDF");
            using (var watcher = new HotfolderWatcher([betrieb], _ => d.Dienst()))
                watcher.VerarbeiteEreignis(betrieb, kaputt);
            var vm = Oberflaeche.Haupt(d);
            var angefordert = new List<ElreTro.Betrieb.WartenderBeleg>();
            vm.Belege.PruefenAngefordert += angefordert.Add;

            // An unreadable file is not offered again; once it reads, it is.
            var zeile = Assert.Single(vm.Belege.Belege);
            Assert.Equal(BelegStatus.Fehler, zeile.Eintrag.Status);
            Assert.False(zeile.KannErneutPruefen);
            // The search covers every folder under Basis with a wildcard, since the filed copy may
            // sit in a subfolder under a changed name. It must be the only match.
            var abgelegt = Directory.EnumerateFiles(d.Basis, "Kaputt*.pdf", SearchOption.AllDirectories).Single();
            // A valid invoice replaces the filed content, so after Aktualisiere the same journal
            // line may be checked again.
            File.WriteAllBytes(abgelegt, Datenordner.Rechnung());
            vm.Belege.Aktualisiere();
            zeile = Assert.Single(vm.Belege.Belege);
            Assert.True(zeile.KannErneutPruefen);
            zeile.ErneutPruefenBefehl.Execute(null);

            var beleg = Assert.Single(angefordert);
            Assert.Equal(betrieb.ZuPruefenOrdner, Path.GetDirectoryName(beleg.PdfPfad));
            Assert.True(File.Exists(beleg.PdfPfad));
        });
    }

    [Fact]
    public void Die_belegliste_wird_als_csv_gespeichert()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var belege = Oberflaeche.Haupt(d).Belege;
            var ziel = Path.Combine(d.Basis, "Belege.csv");

            Assert.Equal(1, belege.ExportiereCsv(ziel));

            var zeilen = File.ReadAllLines(ziel);
            Assert.StartsWith("Zeit;Firma;Drucker;Beleg", zeilen[0]);
            Assert.Contains($";{Datenordner.Firma};{Datenordner.DruckerName};", zeilen[1]);
            Assert.Contains(";Wartet;", zeilen[1]);
        });
    }
}
