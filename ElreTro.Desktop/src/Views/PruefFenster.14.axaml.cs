/*
 * Builds the control tree for one row of the check list: a bordered row whose three-column grid
 * holds a colour bar, a text column and an edit button, followed by a field editor below the row.
 * Every changing value reaches the controls through compiled bindings made by PfadBindung, which
 * resolve their property path against the row's data context. The buttons WertPunkt and WertStimmt
 * are registered by name in the scope taken from the service provider. Styling comes from the
 * classes set here and from the resources TextGedaempft, EingabeAnStelle and FeldEditor, which are
 * looked up through the same provider.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using ElreTro.Desktop.ViewModels;
using ElreTro.Extraction;

namespace ElreTro.Desktop.Views;

public partial class PruefFenster : Window
{
    private partial class XamlClosure_12
    {
        /// <summary>
        /// Each call creates a new, independent tree and returns its root StackPanel typed as
        /// object, so a caller can build one per row.
        /// </summary>
        public static object Build_27(IServiceProvider provider)
        {
            // The cast yields null when the provider has no name scope; the later `?.Register`
            // calls are then skipped and the controls stay unnamed in any scope.
            var nameScope = provider.GetService(typeof(INameScope)) as INameScope;
            var root = new StackPanel();

            var zeile = new Border();
            zeile.Classes.Add("Zeile");
            // BindClass adds "Gewaehlt" to the row while the bound value is true and removes it
            // when it turns false; "Hover" on the next line works the same way.
            zeile.BindClass("Gewaehlt", PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ifl()), null);
            zeile.BindClass("Hover", PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ifo()), null);
            zeile.Bind(ToolTip.TipProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ifq()));
            root.Children.Add(zeile);

            // The Auto column widths let the colour bar and the pen button take only the room they
            // need, while the content in the star column fills the rest.
            var raster = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            zeile.Child = raster;

            var balken = new Border();
            balken.Classes.Add("Balken");
            balken.Bind(Border.BackgroundProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ifs()));
            raster.Children.Add(balken);

            // Without a column set, the panel would stay in column 0 with the bar; the left margin
            // of 6 keeps the text off the bar.
            var inhalt = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            Grid.SetColumn(inhalt, 1);
            raster.Children.Add(inhalt);

            var kopf = new DockPanel();
            inhalt.Children.Add(kopf);

            // The dot is docked left and the title is added last, so the DockPanel's last child
            // fills the remaining width beside it.
            var wertPunkt = new Button { Name = "WertPunkt", Content = "●" };
            DockPanel.SetDock(wertPunkt, Dock.Left);
            nameScope?.Register("WertPunkt", wertPunkt);
            AutomationProperties.SetName(wertPunkt, "Zum Punkt unter „Zu klären“");
            wertPunkt.Classes.Add("WertPunkt");
            wertPunkt.Bind(TemplatedControl.ForegroundProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ifu()));
            wertPunkt.Bind(Button.CommandProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ifw()));
            wertPunkt.Bind(Visual.IsVisibleProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ify()));
            wertPunkt.Bind(ToolTip.TipProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.iga()));
            kopf.Children.Add(wertPunkt);

            // The label, the extra text and the value are three runs in one TextBlock, so they
            // wrap together as a single line of text.
            var titel = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
            titel.Bind(TextBlock.FontWeightProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igc()));

            var bezeichnung = new Run { FontWeight = FontWeight.Bold, FontSize = SeitenAbstand };
            bezeichnung.Bind(Run.TextProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ige()));
            bezeichnung.Bind(TextElement.ForegroundProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igg()));
            titel.Inlines!.Add(bezeichnung);

            var zusatz = new Run { FontSize = SeitenAbstand };
            zusatz.Bind(Run.TextProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igi()));
            // A dynamic resource keeps the muted colour in step when the resource changes at run
            // time.
            zusatz.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("TextGedaempft").ProvideValue(provider));
            titel.Inlines.Add(zusatz);

            var wert = new Run();
            wert.Bind(Run.TextProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igk()));
            titel.Inlines.Add(wert);

            kopf.Children.Add(titel);

            var meldung = new TextBlock { FontSize = SeitenAbstand, TextWrapping = TextWrapping.Wrap };
            meldung.Bind(TextBlock.TextProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igm()));
            // Uses the same path as the label's foreground, so the message and the label always
            // share one colour.
            meldung.Bind(TextBlock.ForegroundProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igg()));
            meldung.Bind(Visual.IsVisibleProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igo()));
            inhalt.Children.Add(meldung);

            var hinweis = new TextBlock { FontSize = SeitenAbstand, TextWrapping = TextWrapping.Wrap };
            hinweis.Bind(TextBlock.TextProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igq()));
            hinweis.Classes.Add("Hinweis");
            hinweis.Bind(Visual.IsVisibleProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igs()));
            inhalt.Children.Add(hinweis);

            var wertStimmt = new Button
            {
                Name = "WertStimmt",
                Content = PruefViewModel.WertStimmtText,
                FontSize = SeitenAbstand,
                Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            nameScope?.Register("WertStimmt", wertStimmt);
            wertStimmt.Classes.Add("Link");
            // The path has two steps: the first reads an object from the row and the second reads
            // the command from that object; the pen button and the field editor start from the
            // same first step.
            wertStimmt.Bind(Button.CommandProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igv(), CompiledAvaloniaXaml.XamlIlHelpers.igx()));
            wertStimmt.Bind(Visual.IsVisibleProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igz()));
            ToolTip.SetTip(wertStimmt, PruefViewModel.WertStimmtTipp);
            inhalt.Children.Add(wertStimmt);

            var eingabe = new ContentControl();
            eingabe.Bind(ContentControl.ContentProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ihc()));
            // Resolved once while building; if the resource is not an IDataTemplate, the `as` cast
            // leaves ContentTemplate null.
            eingabe.ContentTemplate = new StaticResourceExtension("EingabeAnStelle").ProvideValue(provider) as IDataTemplate;
            eingabe.Bind(Visual.IsVisibleProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ihe()));
            inhalt.Children.Add(eingabe);

            var stift = new Button { Content = "✎" };
            AutomationProperties.SetName(stift, "Ändern");
            Grid.SetColumn(stift, 2);
            stift.Classes.Add("Stift");
            stift.BindClass("Sichtbar", PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ihg()), null);
            stift.Bind(Button.CommandProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igv(), CompiledAvaloniaXaml.XamlIlHelpers.ihi()));
            // With no properties the path is empty, so the command parameter is the row's data
            // context itself.
            stift.Bind(Button.CommandParameterProperty, PfadBindung());
            ToolTip.SetTip(stift, "Ändern (auch Doppelklick oder Enter)");
            raster.Children.Add(stift);

            // The editor is added to root rather than to the bordered row, so it appears below the
            // row, and it is limited to a width of 440.
            var feldEditor = new ContentControl
            {
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            feldEditor.Bind(ContentControl.ContentProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.igv()));
            feldEditor.ContentTemplate = new StaticResourceExtension("FeldEditor").ProvideValue(provider) as IDataTemplate;
            feldEditor.Bind(Visual.IsVisibleProperty, PfadBindung(CompiledAvaloniaXaml.XamlIlHelpers.ihl()));
            root.Children.Add(feldEditor);

            return root;
        }

        /// <summary>
        /// Joins the given properties, in argument order, into one path; each step reads the object
        /// that the step before it produced.
        /// </summary>
        private static CompiledBinding PfadBindung(params IPropertyInfo[] eigenschaften)
        {
            var pfad = new CompiledBindingPathBuilder();
            foreach (var eigenschaft in eigenschaften)
            {
                // Each step uses an INotifyPropertyChanged accessor, so a change at any level of
                // the path updates the bound target.
                pfad.Property(eigenschaft, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            return new CompiledBinding(pfad.Build());
        }
    }
}
