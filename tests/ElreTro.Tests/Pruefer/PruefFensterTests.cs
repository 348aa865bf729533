/*
 * Checks the standalone check window that PruefenAllein.Fenster opens for a file, inside the UI
 * test run of Oberflaeche.Lauf. For a faulty XRechnung it pumps the UI dispatcher until the
 * background check is done. It then reads title, result text, inquiry button, hidden XML view and
 * visible texts, and confirms the report callback got the window's own view model. A PDF without
 * an embedded invoice instead yields a hint window whose text names the reason.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElreTro.Desktop.Dienste;
using ElreTro.Desktop.ViewModels;
using ElreTro.Desktop.Views;
using ElreTro.Tests.Desktop;
using ElreTro.Tests.Pdf;
using Xunit;

namespace ElreTro.Tests.Pruefer;

public class PruefFensterTests
{
    /// <summary>
    ///  `--pruefen`: das Prüffenster zeigt Urteil, Befund und Rückfrage aus den Daten; gemeldet wird die Prüfung mit
    /// Ergebnis. Eine Datei ohne E-Rechnung bekommt statt dessen den Hinweis mit dem Grund.
    /// </summary>
    [Fact]
    public void PruefenZeigtDasErgebnisImFensterOderDenHinweis()
    {
        Oberflaeche.Lauf(() =>
        {
            var ordner = Beispiele.Ordner();
            var gemeldet = new List<ERechnungAnsichtViewModel>();

            var fenster = Assert.IsType<ERechnungAnsicht>(
                PruefenAllein.Fenster(Empfangen.XRechnung(ordner, leitwegId: ""), gemeldet.Add));
            fenster.Show();
            var ansicht = (ERechnungAnsichtViewModel)fenster.DataContext!;
            // The check runs in the background and its results reach the window through queued UI
            // jobs, so jobs are pumped until the task is done.
            while (!ansicht.Pruefung.IsCompleted)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            // One more pass runs the jobs queued when the check completed, so the bindings show
            // the final result.
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("E-Rechnung prüfen – rechnung.xml", fenster.Title);
            Assert.Equal("1 Fehler – bitte beim Absender nachfragen", fenster.FindControl<TextBlock>("ErgebnisTitel")!.Text);
            Assert.True(fenster.FindControl<Button>("Rueckfrage")!.IsVisible);
            Assert.False(fenster.FindControl<XmlBetrachter>("XmlAnsicht")!.IsVisible);
            // A TextBlock may hold its text in Inlines rather than Text, so both are read.
            var texte = fenster.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Inlines?.Text ?? t.Text ?? "").ToList();
            Assert.Contains(texte, t => t.Contains("Leitweg-ID fehlt"));
            Assert.Contains("Wartung Heizungsanlage", texte);
            Assert.Same(ansicht, Assert.Single(gemeldet));
            fenster.Close();

            var beleg = Path.Combine(ordner, "beleg.pdf");
            File.WriteAllBytes(beleg, Beispiele.BelegPdf("Rechnung 17"));
            // For a file without an e-invoice, Fenster returns a hint window rather than the check
            // window.
            var hinweis = PruefenAllein.Fenster(beleg, gemeldet.Add);
            Assert.Contains("keine E-Rechnung eingebettet",
                hinweis.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Name == "HinweisText").Text);
        });
    }
}
