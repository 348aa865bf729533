using System.Globalization;
using ElreTro.Betrieb;
using ElreTro.Core;
using ElreTro.Desktop.ViewModels;
using ElreTro.Pdf;
using ElreTro.Tests.Pdf;

namespace ElreTro.Tests.Pruefer;

/// <summary>
/// Empfangene E-Rechnungen für die Tests des Prüfers: XRechnung als XML und ZUGFeRD-PDF, wie sie das Programm
/// schreibt, dazu Dateien, die keine E-Rechnung sind.
/// </summary>
internal static class Empfangen
{
    /// <summary>Eine XRechnung (CII) der Beispielrechnung; ohne Leitweg-ID verletzt sie BR-DE-15.</summary>
    public static string XRechnung(string ordner, string name = "rechnung.xml", string leitwegId = "991-12345-67")
    {
        var pfad = Path.Combine(ordner, name);
        File.WriteAllBytes(pfad, ZugferdXmlGenerator.ErzeugeXmlBytes(
            Beispiele.Rechnung(leitwegId), Beispiele.Stammdaten(), ZugferdFormat.XRechnungCii));
        return pfad;
    }

    /// <summary>
    /// Eine ZUGFeRD-PDF vom Schreiber des Programms: der gedruckte Beleg zeigt Nummer, Datum, Betrag und die
    /// IBAN, die eingebettete XML trägt die Daten der Beispielrechnung.
    /// </summary>
    public static string ZugferdPdf(string ordner, string gedruckteIban = "DE02 1203 0000 0000 2020 51")
    {
        var rechnung = Beispiele.Rechnung();
        var beleg = Path.Combine(ordner, "beleg.pdf");
        File.WriteAllBytes(beleg, Beispiele.BelegPdf(
            "Muster Handwerk GmbH",
            "Rechnung RE-2026-0042",
            "Datum 02.03.2026",
            "Zu zahlen " + rechnung.BruttoGesamt.ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " EUR",
            "IBAN " + gedruckteIban));
        var xml = Path.Combine(ordner, "factur-x.xml");
        ZugferdXmlGenerator.SchreibeXml(rechnung, Beispiele.Stammdaten(), xml);
        return new PdfPigZugferdWriter().ErzeugeZugferdPdf(beleg, xml, Path.Combine(ordner, "RE-2026-0042.pdf"));
    }

    /// <summary>Öffnet die Datei wie das Programm und wartet, bis die Prüfung gelaufen ist.</summary>
    public static async Task<ERechnungAnsichtViewModel> Geprueft(string pfad, bool eigene = false)
    {
        var ansicht = new ERechnungAnsichtViewModel(ERechnungBetrachter.Oeffne(pfad), eigene);
        await ansicht.Pruefung;
        return ansicht;
    }
}
