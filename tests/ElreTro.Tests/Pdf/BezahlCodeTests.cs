using ElreTro.Core;
using ElreTro.Pdf;
using UglyToad.PdfPig;
using Xunit;

namespace ElreTro.Tests.Pdf;

public class BezahlCodeTests
{
    /// <summary>Der geplante GiroCode wird auf die Seite gestempelt: der Beleg bleibt, der Code kommt an die freie Stelle dazu.</summary>
    [Fact]
    public void GiroCodeWirdAufDieSeiteGestempelt()
    {
        var ordner = Beispiele.Ordner();
        var quelle = Path.Combine(ordner, "beleg.pdf");
        var ziel = Path.Combine(ordner, "mit-code.pdf");
        var rechnung = Beispiele.Rechnung();
        File.WriteAllBytes(quelle, Beispiele.BelegPdf("Rechnung RE-2026-0042", "Wartung Heizungsanlage", $"Gesamtbetrag {rechnung.BruttoGesamt:0.00} EUR"));

        var plan = BezahlCodePlaner.Plane(quelle, rechnung, Beispiele.Stammdaten(), false, null, rechnung.Datum);
        Assert.True(plan.MitCode, plan.Text);
        BezahlCodeStempel.Stemple(quelle, ziel, plan.Lage!);

        using var vorher = PdfDocument.Open(quelle);
        using var nachher = PdfDocument.Open(ziel);
        var seite = nachher.GetPage(1);
        Assert.Equal(vorher.GetPage(1).Text, string.Concat(seite.Letters.Take(vorher.GetPage(1).Letters.Count).Select(l => l.Value)));
        // The code's dark modules are filled paths inside the planned square (top-left origin in the plan).
        var lage = plan.Lage!;
        var imCode = seite.Paths.Where(p => p.IsFilled && p.GetBoundingRectangle() is { } r
            && r.Left >= lage.Links - 0.5 && r.Right <= lage.Links + lage.Groesse + 0.5
            && 842 - r.Top >= lage.Oben - 0.5 && 842 - r.Bottom <= lage.Oben + lage.Groesse + 0.5).ToList();
        Assert.NotEmpty(imCode);
        Assert.Empty(vorher.GetPage(1).Paths);
        // The planner keeps the whole drawing off the text already on the page.
        Assert.DoesNotContain(vorher.GetPage(1).Letters, l =>
            l.BoundingBox.Right > lage.GesamtLinks && l.BoundingBox.Left < lage.GesamtLinks + lage.GesamtBreite
            && 842 - l.BoundingBox.Bottom > lage.GesamtOben && 842 - l.BoundingBox.Top < lage.GesamtOben + lage.GesamtHoehe);
    }
}
