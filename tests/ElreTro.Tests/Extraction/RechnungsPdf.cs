/*
 * Builds one-page A4 text PDFs in a fixed layout with PdfPig's document builder, so extraction
 * tests can change the values but not their positions. Angaben holds every value as the printed
 * string. Erste and Zweite are two invoices whose items and totals agree. Schreibe draws the
 * header, customer address, title, number and date, item table, an optional deduction, the totals
 * and a footer carrying the firm's VAT ID. SchreibeOhneText gives a page that holds only a drawn
 * rectangle.
 */
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Tests.Extraction;

/// <summary>Baut Text-PDFs einer einfachen Rechnung (ein Layout, wechselnde Werte) für die Tests.</summary>
internal static class RechnungsPdf
{
    /// <summary>
    /// All fields are printed strings with a decimal comma; nothing here parses them.
    /// </summary>
    public sealed record Position(string Nr, string Bezeichnung, string Menge, string Preis, string Gesamt);

    public sealed record Angaben(string Nummer, string Datum, string Kunde, string Strasse, string PlzOrt,
        IReadOnlyList<Position> Positionen, string Netto, string Steuer, string Brutto)
    {
        /// <summary>Der Titel über der Tabelle, z. B. eine Zeile mit Auswahlkästchen.</summary>
        public string Titel { get; init; } = "Rechnung";

        /// <summary>Der gedruckte Steuersatz der Summenzeile.</summary>
        public string Satz { get; init; } = "19";

        /// <summary>Eine Abzugszeile (Label, Betrag) zwischen Tabelle und Nettobetrag, oder keine.</summary>
        public (string Label, string Betrag)? Abzug { get; init; }
    }

    /// <summary>
    /// The items add up to the printed net, and tax and gross follow from a rate of 19 %.
    /// </summary>
    public static Angaben Erste => new("RE-2026-0417", "12.03.2026", "Beispiel Bau AG", "Kundenweg 5", "80331 Muenchen",
        [new("1", "Schrauben verzinkt", "10", "2,50", "25,00"), new("2", "Muttern M8", "4", "12,50", "50,00")],
        "75,00", "14,25", "89,25");

    public static Angaben Zweite => new("RE-2026-0533", "02.04.2026", "Nordlicht Technik GmbH", "Am Deich 12", "20095 Hamburg",
        [new("1", "Duebel 8 mm", "100", "0,40", "40,00"), new("2", "Holzleim", "2", "15,00", "30,00"), new("3", "Anfahrt", "1", "30,00", "30,00")],
        "100,00", "19,00", "119,00");

    /// <summary>Schreibt die Rechnung als PDF in die Datei.</summary>
    public static string Schreibe(string pfad, Angaben a, string nummernLabel = "Beleg-Nr.:")
    {
        var builder = new PdfDocumentBuilder();
        var schrift = builder.AddStandard14Font(Standard14Font.Helvetica);
        var fett = builder.AddStandard14Font(Standard14Font.HelveticaBold);
        // PDF coordinates start at the bottom left, so a larger y sits higher on the page, and the
        // rows go down by lowering y.
        var seite = builder.AddPage(PageSize.A4);

        void Links(string text, double x, double y, int groesse = 10, PdfDocumentBuilder.AddedFont? f = null) =>
            seite.AddText(text, groesse, new PdfPoint(x, y), f ?? schrift);
        // Amounts are right-aligned at the column edge, as printed invoices do.
        void Rechts(string text, double rechts, double y)
        {
            // The width is the largest baseline end of the measured letters at x 0; the text
            // starts at the column edge minus that width.
            var breite = seite.MeasureText(text, 10, new PdfPoint(0, y), schrift).Max(l => l.EndBaseLine.X);
            Links(text, rechts - breite, y);
        }

        Links("Muster Handwerk GmbH", 56, 800, 14, fett);
        Links("Hauptstrasse 1, 10115 Berlin", 56, 784);
        Links("Muster Handwerk GmbH - Hauptstrasse 1 - 10115 Berlin", 56, 730, 7);
        Links(a.Kunde, 56, 710);
        Links(a.Strasse, 56, 696);
        Links(a.PlzOrt, 56, 682);
        Links(a.Titel, 56, 620, 16, fett);
        // Label and value share one line, with the value starting at x 440.
        Links(nummernLabel, 340, 650);
        Links(a.Nummer, 440, 650);
        Links("Datum:", 340, 636);
        Links(a.Datum, 440, 636);

        Links("Pos", 56, 580);
        Links("Bezeichnung", 90, 580);
        Links("Menge", 320, 580);
        Links("Einzelpreis", 390, 580);
        Links("Gesamt", 500, 580);
        // Item rows start at y 560 and go down by 16 each: 560 and 544 for Erste.
        double y = 560;
        foreach (var p in a.Positionen)
        {
            Links(p.Nr, 56, y);
            Links(p.Bezeichnung, 90, y);
            Rechts(p.Menge, 350, y);
            Rechts(p.Preis, 440, y);
            Rechts(p.Gesamt, 535, y);
            y -= 16;
        }

        // For Erste, y is 528 after the rows and 508 after this gap. Net is at 508, tax at 492 and
        // gross at 476; a deduction takes 508 and pushes the totals down by 16.
        y -= 20;
        if (a.Abzug is { } abzug)
        {
            Links(abzug.Label, 300, y);
            Rechts(abzug.Betrag, 535, y);
            y -= 16;
        }
        Links("Nettobetrag", 390, y);
        Rechts(a.Netto, 535, y);
        Links($"zzgl. {a.Satz} % MwSt.", 390, y - 16);
        Rechts(a.Steuer, 535, y - 16);
        Links("Gesamtbetrag", 390, y - 32, 10, fett);
        Rechts(a.Brutto, 535, y - 32);

        Links("Zahlbar innerhalb von 14 Tagen ohne Abzug.", 56, 200);
        // The footer at y 60 carries the VAT ID DE123456789, which the tests' own firm uses by
        // default.
        Links("Muster Handwerk GmbH - USt-IdNr. DE123456789 - IBAN DE89 3704 0044 0532 0130 00", 56, 60, 8);
        File.WriteAllBytes(pfad, builder.Build());
        return pfad;
    }

    /// <summary>Ein PDF mit einer leeren Seite: kein Text, wie ein als Bild gedruckter Beleg.</summary>
    public static string SchreibeOhneText(string pfad)
    {
        var builder = new PdfDocumentBuilder();
        // The rectangle gives the page content but no text.
        builder.AddPage(PageSize.A4).DrawRectangle(new PdfPoint(50, 50), 200, 100);
        File.WriteAllBytes(pfad, builder.Build());
        return pfad;
    }
}
