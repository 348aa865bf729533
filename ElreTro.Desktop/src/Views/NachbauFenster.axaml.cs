/*
 * Shows a document page by page in two columns, with the original on the left and the rebuilt copy
 * on the right, and replaces the word under a click on either page in the copy. The constructor
 * wires the view model's events: page list changes and the marking switch trigger a full redraw, a
 * save request opens a save dialog, opening the window starts the build, and closing cleans up.
 * Each redraw rebuilds every control from the view model's pages.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ElreTro.Desktop.ViewModels;

namespace ElreTro.Desktop.Views;

public partial class NachbauFenster : Window
{
    private static readonly string[] PdfMuster = new[] { "*.pdf" };
    /// <summary>
    /// Alpha 90 of 255 (about 35% opacity) lets the page image show through the marking.
    /// </summary>
    private static readonly IBrush Markierung = new SolidColorBrush(Color.FromArgb(90, 255, 200, 0));

    public NachbauFenster()
    {
        InitializeComponent();
        // The null-forgiving operator assumes the button exists in the markup.
        this.FindControl<Button>("Schliessen")!.Click += (_, _) => Close();
    }

    /// <summary>Das Fenster zum Nachbau eines Belegs: links der Beleg, rechts der Nachbau.</summary>
    public NachbauFenster(NachbauViewModel vm) : this()
    {
        DataContext = vm;
        // The pages come with each build of the copy, and the marks follow the switch, so both redraw.
        vm.Seiten.CollectionChanged += (_, _) => ZeichneSeiten(vm);
        // Other property changes need no redraw because the page images follow their bindings.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(NachbauViewModel.ErsetztesMarkieren)) ZeichneSeiten(vm); };
        vm.SpeichernGewuenscht += () => Sicher.Lauf(() => SpeichereAsync(vm), "Nachbau speichern");
        Opened += (_, _) => Sicher.Lauf(vm.LadeAsync, "Nachbau bauen");
        // The temporary copy belongs to the window's session.
        Closed += (_, _) => vm.Aufraeumen();
        // Draws pages already present when the window is built.
        ZeichneSeiten(vm);
    }

    // Zweispaltig je Seite: links der Beleg, rechts der Nachbau. Ein Klick auf
    // eine der beiden Seiten ersetzt das Wort unter dem Klick im Nachbau.
    private void ZeichneSeiten(NachbauViewModel vm)
    {
        var stapel = this.FindControl<StackPanel>("SeitenStapel")!;
        // Each redraw starts empty, so repeated calls don't stack duplicate rows.
        stapel.Children.Clear();
        foreach (var seite in vm.Seiten)
        {
            // "*,*" splits the row into two equal halves.
            var zweispaltig = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 };
            zweispaltig.Children.Add(Seite(vm, seite, false));
            var rechts = Seite(vm, seite, true);
            Grid.SetColumn(rechts, 1);
            zweispaltig.Children.Add(rechts);
            stapel.Children.Add(zweispaltig);
        }
    }

    private Border Seite(NachbauViewModel vm, NachbauSeite seite, bool nachbau)
    {
        // The canvas uses the page's own size, and the Viewbox scales it later, so positions taken
        // from it stay in page coordinates.
        var flaeche = new Canvas
        {
            Width = seite.Breite,
            Height = seite.Hoehe,
            Background = Brushes.White,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        var bild = new Image { Width = seite.Breite, Height = seite.Hoehe, Stretch = Stretch.Fill };
        // Binding to the property instead of copying the image lets a rebuilt copy show through
        // the binding.
        bild[!Image.SourceProperty] = new Avalonia.Data.Binding(nachbau ? nameof(NachbauSeite.Nachbau) : nameof(NachbauSeite.Original)) { Source = seite };
        flaeche.Children.Add(bild);
        if (vm.ErsetztesMarkieren)
            foreach (var r in seite.Ersetzt)
            {
                // Not hit-testable, so a click on a mark still reaches the canvas and the word
                // beneath.
                var m = new Rectangle { Width = r.Breite, Height = r.Hoehe, Fill = Markierung, IsHitTestVisible = false };
                Canvas.SetLeft(m, r.X);
                Canvas.SetTop(m, r.Y);
                flaeche.Children.Add(m);
            }
        flaeche.PointerPressed += (_, e) =>
        {
            // Taken relative to the canvas, so the Viewbox scaling is already undone.
            var punkt = e.GetPosition(flaeche);
            Sicher.Lauf(() => vm.SchwaerzeAsync(seite.Nummer, punkt.X, punkt.Y), "Nachbau schwärzen");
        };
        ToolTip.SetTip(flaeche, "Auf ein Wort klicken, das nicht mitgehen soll – es wird ersetzt");

        return new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Avalonia.Thickness(1),
            Child = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Child = flaeche }
        };
    }

    private async System.Threading.Tasks.Task SpeichereAsync(NachbauViewModel vm)
    {
        var datei = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Nachbau speichern",
            SuggestedFileName = "Anonymer Nachbau.pdf",
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = PdfMuster } }
        });
        // Null when the dialog is cancelled or the file has no local path; then nothing is saved.
        var ziel = datei?.TryGetLocalPath();
        if (ziel != null)
            vm.Speichere(ziel);
    }
}
