using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pdf;
using ElreTro.Pipeline;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Tests.Pipeline;

/// <summary>Ein Datenordner unter dem Temp-Ordner mit einer Firma, einem Drucker, Stammdaten und Textrechnungen.</summary>
internal sealed class Datenordner : IDisposable
{
    public const string Firma = "Muster GmbH";
    public const string DruckerName = "E-Rechnung";

    public Datenordner(string? archiv = null)
    {
        Basis = Path.Combine(Path.GetTempPath(), "elretro-test-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(Basis);
        Umgebung = new Arbeitsumgebung(Basis);
        Drucker = new DruckerEinstellungen
        {
            Name = DruckerName,
            Zielformat = ZugferdFormat.ZugferdEn16931,
            Ausgabeform = AusgabeForm.ZugferdPdf,
            Ausgabeordner = new ZielOrdner { Pfad = Path.Combine(Basis, "Ausgang") },
            Archiv = new ZielOrdner { Pfad = archiv ?? Path.Combine(Basis, "Archiv") },
        };
        Profil = new ProfilDatei { Name = Firma, Drucker = { Drucker } };
        new ProfilVerwaltung(Umgebung).Speichere(Profil);
        Stammdaten = new Stammdaten
        {
            AbsenderName = Firma, AbsenderStrasse = "Hauptstraße 1", AbsenderPlz = "10115", AbsenderOrt = "Berlin",
            UStIdNr = "DE123456789", Iban = "DE89370400440532013000", Bic = "COBADEFFXXX", Steuernummer = "27/123/45678",
            KontaktEmail = "info@muster.example", KontaktTelefon = "030 1234567", AnsprechpartnerName = "Erika Muster",
        };
        SpeichereStammdaten();
    }

    public string Basis { get; }
    public Arbeitsumgebung Umgebung { get; }
    public DruckerEinstellungen Drucker { get; }
    public ProfilDatei Profil { get; }
    public Stammdaten Stammdaten { get; }
    public ProfilBetrieb Betrieb => new(Profil, Drucker, Umgebung);

    public void SpeichereStammdaten()
        => File.WriteAllText(Umgebung.StammdatenDateiFuer(Firma), System.Text.Json.JsonSerializer.Serialize(Stammdaten));

    public VerarbeitungsDienst Dienst()
        => new(Umgebung, db => new SqliteTemplateStore(db, umgebung: Umgebung), () => new PdfPigZugferdWriter());

    /// <summary>Eine einseitige Textrechnung der Firma, wie sie die Warenwirtschaft druckt.</summary>
    public static byte[] Rechnung(string nummer = "1001", string zahlung = "Zahlbar bis 24.03.2026 ohne Abzug.")
    {
        var builder = new PdfDocumentBuilder();
        var seite = builder.AddPage(PageSize.A4);
        var schrift = builder.AddStandard14Font(Standard14Font.Helvetica);
        var y = 800.0;
        void Zeile(double x, string text, double abstand = 0)
        {
            seite.AddText(text, 10, new PdfPoint(x, y), schrift);
            y -= abstand;
        }
        Zeile(50, "Muster GmbH - Hauptstrasse 1 - 10115 Berlin", 40);
        Zeile(50, "Kunde AG", 14);
        Zeile(50, "Ringstrasse 5", 14);
        Zeile(50, "80331 Muenchen", 40);
        Zeile(50, "Rechnung", 20);
        Zeile(50, "Rechnungs-Nr."); Zeile(180, nummer, 14);
        Zeile(50, "Rechnungsdatum"); Zeile(180, "10.03.2026", 14);
        Zeile(50, "Kundennummer"); Zeile(180, "K-4711", 30);
        Zeile(50, "Pos"); Zeile(90, "Bezeichnung"); Zeile(330, "Menge"); Zeile(400, "Einzelpreis"); Zeile(490, "Gesamt", 16);
        Zeile(50, "1"); Zeile(90, "Beratung"); Zeile(330, "2"); Zeile(400, "100,00"); Zeile(490, "200,00", 14);
        Zeile(50, "2"); Zeile(90, "Reisekosten"); Zeile(330, "1"); Zeile(400, "50,00"); Zeile(490, "50,00", 30);
        Zeile(330, "Nettobetrag"); Zeile(490, "250,00", 14);
        Zeile(330, "USt 19%"); Zeile(490, "47,50", 14);
        Zeile(330, "Gesamtbetrag"); Zeile(490, "297,50", 40);
        Zeile(50, zahlung, 14);
        Zeile(50, "USt-IdNr.: DE123456789 - Steuernummer: 27/123/45678", 14);
        Zeile(50, "IBAN: DE89 3704 0044 0532 0130 00 - BIC: COBADEFFXXX", 14);
        return builder.Build();
    }

    public string LegeRechnung(string ordner, string name = "Rechnung 1001.pdf", string nummer = "1001", string zahlung = "Zahlbar bis 24.03.2026 ohne Abzug.")
    {
        Directory.CreateDirectory(ordner);
        var pfad = Path.Combine(ordner, name);
        File.WriteAllBytes(pfad, Rechnung(nummer, zahlung));
        return pfad;
    }

    public void Dispose()
    {
        try
        {
            foreach (var datei in Directory.EnumerateFiles(Basis, "*", SearchOption.AllDirectories))
                File.SetAttributes(datei, FileAttributes.Normal);
            Directory.Delete(Basis, true);
        }
        catch (IOException)
        {
            // A folder still held open only stays behind in temp.
        }
    }
}
