using System.Globalization;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.ViewModels;
using ElreTro.Pipeline;
using ElreTro.Tests.Desktop;
using ElreTro.Tests.Pipeline;
using Xunit;

namespace ElreTro.Tests.Archiv;

/// <summary>Die Seite „Archiv“, wie die App sie baut: ArchivViewModel mit der Verwaltung (BelegarchivViewModel) und dem Export der Karte.</summary>
public class ArchivSeiteTests
{
    /// <summary>Eine kleine CII-Rechnung; der Betrag macht zwei Fassungen verschieden.</summary>
    private static string Xml(string ordner, string nummer, decimal brutto)
    {
        Directory.CreateDirectory(ordner);
        var pfad = Path.Combine(ordner, $"{nummer}-{brutto}.xml");
        File.WriteAllText(pfad, $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <rsm:CrossIndustryInvoice xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100" xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100">
              <rsm:ExchangedDocument><ram:ID>{nummer}</ram:ID><ram:TypeCode>380</ram:TypeCode></rsm:ExchangedDocument>
              <ram:GrandTotalAmount>{brutto.ToString(CultureInfo.InvariantCulture)}</ram:GrandTotalAmount>
            </rsm:CrossIndustryInvoice>
            """);
        return pfad;
    }

    /// <summary>Legt eine Fassung so ab, wie das Erstellen einer E-Rechnung sie ins Archiv des Druckers gibt.</summary>
    private static ArchivErgebnis Lege(Belegarchiv archiv, string quelle, string nummer, string kunde, decimal brutto, DateTime datum)
        => archiv.Archiviere(new ArchivAuftrag(
            new ArchivEintrag { Art = ArchivArt.Erstellt, Belegart = "Rechnung", Beleg = "RE-" + nummer, Nummer = nummer, Belegdatum = datum, Kunde = kunde, Brutto = brutto },
            [new ArchivQuelle("E-Rechnung", Xml(quelle, nummer, brutto))]));

    /// <summary>Ein Datenordner mit vier Belegen (RE-1001 in zwei Fassungen, RE-815 aus 2010 nach der Frist).</summary>
    private static Datenordner MitArchiv()
    {
        var d = new Datenordner();
        var archiv = Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, d.Drucker.Archiv.Pfad);
        var quelle = Path.Combine(d.Basis, "Quelle");
        Lege(archiv, quelle, "1001", "Kunde AG", 297.50m, new DateTime(2026, 3, 10));
        Lege(archiv, quelle, "1001", "Kunde AG", 416.50m, new DateTime(2026, 3, 10));
        Lege(archiv, quelle, "1002", "Korn AG", 95.20m, new DateTime(2025, 1, 15));
        Lege(archiv, quelle, "1003", "Kunde AG", 773.50m, new DateTime(2026, 11, 5));
        Lege(archiv, quelle, "815", "Altkunde KG", 107.10m, new DateTime(2010, 6, 1));
        return d;
    }

    /// <summary>Die Archivseite des Hauptfensters, angezeigt wie beim Klick auf „Archiv“; Öffnen wird mitgeschrieben.</summary>
    private static ArchivViewModel Seite(Datenordner d, List<string> geoeffnet)
    {
        var haupt = Oberflaeche.Haupt(d);
        haupt.AktuelleSeite = haupt.Seiten.Single(s => s.Inhalt is ArchivViewModel);
        var seite = haupt.Archiv;
        seite.Oeffne = geoeffnet.Add;
        foreach (var karte in seite.Verwaltung.Archive)
        {
            karte.Oeffne = geoeffnet.Add;
            karte.Export.Oeffne = geoeffnet.Add;
            // The work runs at once instead of on the thread pool, so the commands finish before Execute returns.
            karte.Hintergrund = arbeit => Task.FromResult(arbeit());
            karte.Export.Hintergrund = arbeit => Task.FromResult(arbeit());
        }
        return seite;
    }

    [Fact]
    public void Suche_datum_betrag_ansicht_vergleich_speichern_unter_und_ordner()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = MitArchiv();
            var geoeffnet = new List<string>();
            var seite = Seite(d, geoeffnet);
            Assert.Equal("4 Belege", seite.Zusammenfassung);

            seite.Suche = "kunde ag";
            seite.BetragVon = "500";
            Assert.Equal(["RE-1003"], seite.Belege.Select(z => z.Name));
            seite.ZuruecksetzenBefehl.Execute(null);
            seite.Von = "01.01.2026";
            seite.Bis = "31.03.2026";
            Assert.Equal(["RE-1001"], seite.Belege.Select(z => z.Name));
            seite.Bis = "31.13.2026";
            Assert.True(seite.HatFilterHinweis);
            seite.ZuruecksetzenBefehl.Execute(null);
            seite.LoeschlisteBefehl.Execute(null);
            Assert.Equal(["RE-815"], seite.Belege.Select(z => z.Name));
            Assert.Equal("1 von 4 Belege", seite.Zusammenfassung);

            seite.ZuruecksetzenBefehl.Execute(null);
            seite.Auswahl = seite.Belege.Single(z => z.Name == "RE-1001");
            Assert.Equal(2, seite.Versionen.Count);
            var neueste = seite.Versionen[0];
            neueste.VergleichenBefehl.Execute(null);
            Assert.Equal("Fassung 1 → Fassung 2", seite.VergleichTitel);
            Assert.Contains("Brutto: 297,50 → 416,50", seite.VergleichZeilen);

            // "Speichern unter" asks the view for the target (file dialog), then the page writes the e-invoice there.
            ArchivVersionZeile? angefordert = null;
            seite.SpeichernUnterAngefordert += z => angefordert = z;
            neueste.SpeichernBefehl.Execute(null);
            Assert.Same(neueste, angefordert);
            var ziel = Path.Combine(d.Basis, "Kopie", "RE-1001.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            seite.SpeichereUnter(neueste, ziel);
            Assert.Contains("416.50", File.ReadAllText(ziel));
            Assert.Equal("Gespeichert: " + ziel, seite.Meldung);

            seite.OrdnerBefehl.Execute(null);
            Assert.Equal(d.Drucker.Archiv.Pfad, Assert.Single(geoeffnet));
        });
    }

    [Fact]
    public void Sperre_und_freigabe_von_beleg_und_archiv_und_loeschen_nach_der_frist_mit_bestaetigung()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = MitArchiv();
            var seite = Seite(d, []);
            Assert.Equal(1, seite.AnzahlAbgelaufen);

            seite.Auswahl = seite.Belege.Single(z => z.Name == "RE-815");
            seite.SperreBefehl.Execute(null);
            Assert.True(seite.SperreBelegFragen);
            // Without a reason the hold can't be confirmed.
            Assert.False(seite.SperreBestaetigenBefehl.CanExecute(null));
            seite.SperreGrund = "Einspruch läuft";
            seite.SperreBestaetigenBefehl.Execute(null);
            Assert.True(seite.Auswahl!.IstGesperrt);
            Assert.Equal("Aufbewahrung ausgesetzt: Einspruch läuft", seite.Auswahl.Hinweis);
            Assert.False(seite.LoeschenBefehl.CanExecute(null));
            seite.FreigabeBefehl.Execute(null);
            Assert.True(seite.Auswahl!.KannLoeschen);

            seite.ArchivSperreBefehl.Execute(null);
            Assert.True(seite.SperreArchivFragen);
            seite.SperreGrund = "Betriebsprüfung ab März 2027";
            seite.SperreBestaetigenBefehl.Execute(null);
            Assert.Equal("Betriebsprüfung ab März 2027", seite.ArchivSperreText);
            Assert.False(seite.AlleLoeschenBefehl.CanExecute(null));
            seite.ArchivFreigabeBefehl.Execute(null);
            Assert.False(seite.ArchivGesperrt);

            seite.AlleLoeschenBefehl.Execute(null);
            Assert.True(seite.LoeschenFragen);
            Assert.StartsWith("RE-815 endgültig aus dem Archiv löschen?", seite.LoeschenFrage);
            // The confirmation box must be ticked first.
            Assert.False(seite.LoeschenBestaetigenBefehl.CanExecute(null));
            seite.LoeschenBestaetigt = true;
            seite.LoeschenBestaetigenBefehl.Execute(null);

            Assert.False(seite.MeldungIstFehler);
            Assert.False(seite.LoeschenFragen);
            var geloescht = seite.Belege.Single(z => z.Name == "RE-815");
            Assert.True(geloescht.IstGeloescht);
            Assert.Equal(0, seite.AnzahlAbgelaufen);
            seite.Auswahl = geloescht;
            Assert.False(seite.Versionen[0].OeffnenBefehl.CanExecute(null));
        });
    }

    [Fact]
    public void Pruefung_meldet_eine_geaenderte_datei_uebernahme_und_aufbewahrung()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = new Datenordner();
            // An e-invoice from before the archive lies in the archive folder.
            Xml(Path.Combine(d.Drucker.Archiv.Pfad, "2024"), "999", 130.90m);
            Lege(Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, d.Drucker.Archiv.Pfad),
                Path.Combine(d.Basis, "Quelle"), "1001", "Kunde AG", 297.50m, new DateTime(2026, 3, 10));
            var geoeffnet = new List<string>();
            var seite = Seite(d, geoeffnet);
            seite.ExportBefehl.Execute(null);
            Assert.True(seite.ExportOffen);
            var karte = seite.Karte!;

            Assert.True(karte.HatUebernahme);
            karte.UebernehmenBefehl.Execute(null);
            Assert.StartsWith("1 E-Rechnung übernommen", karte.Meldung);
            seite.ListeZeigenBefehl.Execute(null);
            seite.AktualisierenBefehl.Execute(null);
            Assert.Equal(2, seite.Belege.Count);

            karte.PruefenBefehl.Execute(null);
            Assert.Equal("Geprüft: alles in Ordnung.", karte.Meldung);
            Assert.True(karte.PruefstandIstGut);
            var gespeichert = Directory.GetFiles(Path.Combine(d.Drucker.Archiv.Pfad, Belegarchiv.Unterordner, "Dateien"), "*.xml", SearchOption.AllDirectories)
                .Single(f => File.ReadAllText(f).Contains("297.50"));
            File.SetAttributes(gespeichert, FileAttributes.Normal);
            File.WriteAllText(gespeichert, File.ReadAllText(gespeichert).Replace("297.50", "29.75"));
            karte.PruefenBefehl.Execute(null);
            Assert.Equal("Geprüft: Es gibt Fundstellen, Einzelheiten im Prüfbericht.", karte.Meldung);
            Assert.True(karte.PruefstandIstFehler);
            Assert.Contains("wurde verändert", karte.Pruefstand);
            karte.BerichtOeffnenBefehl.Execute(null);
            Assert.EndsWith(".pdf", Assert.Single(geoeffnet));

            seite.Verwaltung.ZehnJahre = true;
            Assert.Contains("\"BelegarchivAufbewahrungJahre\": 10", File.ReadAllText(d.Umgebung.StammdatenDateiFuer(Datenordner.Firma)));
            Assert.Equal("Aufbewahrung: 10 Jahre ab Ende des Rechnungsjahres.", seite.FristErklaerung);
            Assert.Equal("31.12.2036", seite.Belege.Single(z => z.Name == "RE-1001").Frist);
        });
    }

    [Fact]
    public void Export_fuer_die_betriebspruefung_und_vorlage_der_verfahrensdokumentation()
    {
        Oberflaeche.Lauf(() =>
        {
            using var d = MitArchiv();
            var geoeffnet = new List<string>();
            var seite = Seite(d, geoeffnet);
            seite.ExportBefehl.Execute(null);
            var export = seite.Karte!.Export;

            // Without a target folder the export asks for one.
            export.ExportBefehl.Execute(null);
            Assert.True(export.MeldungIstFehler);
            export.Ziel = Path.Combine(d.Basis, "Stick");
            export.Von = "01.01.2026";
            export.Bis = "31.12.2026";
            export.ExportBefehl.Execute(null);

            Assert.False(export.MeldungIstFehler, export.Meldung);
            Assert.StartsWith("2 Belege", export.Meldung);
            foreach (var datei in new[] { "index.xml", "belege.csv", "Prüfbericht.pdf", "Prüfsummen.txt" })
                Assert.True(File.Exists(Path.Combine(export.ErgebnisOrdner, datei)), datei);
            Assert.Equal(Belegarchiv.Pruefsumme(File.ReadAllBytes(Path.Combine(export.ErgebnisOrdner, "Prüfsummen.txt"))), export.Fingerabdruck);
            export.ErgebnisOeffnenBefehl.Execute(null);

            export.VorlageBefehl.Execute(null);
            var vorlage = Path.Combine(export.Ziel, "Verfahrensdokumentation Ausgangsrechnungen.docx");
            Assert.Equal([export.ErgebnisOrdner, vorlage], geoeffnet);
            using var docx = System.IO.Compression.ZipFile.OpenRead(vorlage);
            using var text = new StreamReader(docx.GetEntry("word/document.xml")!.Open());
            Assert.Contains(Datenordner.Firma, text.ReadToEnd());
        });
    }

    [Fact]
    public void Der_dienst_reicht_beim_start_nach_und_prueft_das_archiv()
    {
        using var d = new Datenordner();
        // A file stands where the archive folder should be: the entry waits on this PC.
        var archivOrdner = d.Drucker.Archiv.Pfad;
        File.WriteAllText(archivOrdner, string.Empty);
        var archiv = Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, archivOrdner);
        Lege(archiv, Path.Combine(d.Basis, "Quelle"), "7", "Kunde AG", 70m, DateTime.Today);
        Assert.Equal(1, archiv.Wartend);
        File.Delete(archivOrdner);

        using var watcher = new HotfolderWatcher([d.Betrieb], _ => d.Dienst());
        watcher.Starte();
        var bis = DateTime.Now.AddSeconds(20);
        while ((archiv.Wartend > 0 || archiv.LetztePruefung().Item1 is null) && DateTime.Now < bis) Thread.Sleep(100);

        Assert.Equal(0, archiv.Wartend);
        Assert.Equal(true, archiv.LetztePruefung().Item2);
        Assert.Single(archiv.Belege(null, null));
    }

    [Fact]
    public void Die_app_pflegt_nur_archive_die_der_dienst_nicht_sieht()
    {
        using var d = new Datenordner();
        // A second printer files into a OneDrive folder, which the service can't see.
        var wolke = new DruckerEinstellungen
        {
            Name = "Wolke", Archiv = new ZielOrdner { Pfad = Path.Combine(d.Basis, "OneDrive", "Archiv") },
            Ausgabeordner = new ZielOrdner { Pfad = Path.Combine(d.Basis, "Ausgang") },
        };
        d.Profil.Drucker.Add(wolke);
        new ProfilVerwaltung(d.Umgebung).Speichere(d.Profil);
        var quelle = Path.Combine(d.Basis, "Quelle");
        foreach (var pfad in new[] { d.Drucker.Archiv.Pfad, wolke.Archiv.Pfad })
            Lege(Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, pfad), quelle, "1", "Kunde AG", 10m, DateTime.Today);

        var verwaltung = new VerwaltungsFassade(d.Umgebung);
        var gepflegt = ArchivPflegeOberflaeche.Pflege(d.Umgebung, verwaltung.LadeProfile(), beimStart: true);

        Assert.Equal(1, gepflegt);
        Assert.NotNull(Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, wolke.Archiv.Pfad).LetztePruefung().Item1);
        Assert.Null(Belegarchiv.FuerArchivordner(d.Umgebung, Datenordner.Firma, d.Drucker.Archiv.Pfad).LetztePruefung().Item1);
    }
}
