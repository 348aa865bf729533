using ElreTro.Pipeline;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Desktop;

public class BelegeTests
{
    [Fact]
    public void D11_die_startseite_zeigt_den_wartenden_beleg_der_firma()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var start = Oberflaeche.Haupt(d).Start;

            start.Aktualisiere(vollstaendig: true);

            Assert.Equal(1, start.AnzahlWartend);
            Assert.Equal(Datenordner.Firma, Assert.Single(start.Wartend).ProfilName);
            Assert.StartsWith("1 Beleg ist zu prüfen", start.WartendText);
            // Off Windows there is no service control; the sentence says so first.
            Assert.StartsWith("Der Hintergrunddienst läuft nicht", start.ZustandsSatz);
            Assert.Equal("tray-wartet.ico", start.TrayDatei);
            Assert.True(start.JetztPruefenBefehl.CanExecute(null));
        });
    }

    [Fact]
    public void D21_die_belegliste_filtert_nach_status()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = Oberflaeche.MitWartendemBeleg();
            var belege = Oberflaeche.Haupt(d).Belege;

            var zeile = Assert.Single(belege.Belege);
            Assert.Equal(BelegStatus.Wartet, zeile.Eintrag.Status);
            Assert.True(zeile.KannPruefen);

            belege.Status = belege.StatusFilter.First(f => f.Wert == BelegStatus.Erstellt);
            Assert.Empty(belege.Belege);
            belege.Status = belege.StatusFilter.First(f => f.Wert == BelegStatus.Wartet);
            Assert.Single(belege.Belege);
        });
    }

    [Fact]
    public void D22_die_belegliste_wird_als_csv_gespeichert()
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
