/*
 * Builds two pieces of UI in code and returns each root: a card for one archived entry and a
 * wrapping monospace text line. Build_4 nests a Border, a StackPanel, a two-column header grid,
 * text lines and a wrap panel of buttons. Every changing value comes from a compiled binding made
 * through Bind. Bind sets the context's target property for exactly one ProvideValue call and then
 * clears it, so bindings are created one after another.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;

namespace ElreTro.Desktop.Views;

public partial class ArchivAnsicht : UserControl
{
    private partial class XamlClosure_2
    {
        public static object? Build_4(IServiceProvider P_0)
        {
            // A new context comes from each call's service provider. The card is recorded as its
            // intermediate root before any child is built or bound.
            XamlIlContext.Context<ArchivAnsicht> xamlIlContext = CreateContext(P_0);
            Border karte = new Border { Margin = new Thickness(0, 0, 0, 8) };
            xamlIlContext.IntermediateRoot = karte;
            karte.Classes.Add("Karte");

            StackPanel inhalt = new StackPanel { Spacing = 4 };
            karte.Child = inhalt;

            Grid kopf = new Grid();
            inhalt.Children.Add(kopf);
            // The Star column gives the title all width left over, and the Auto column fits the
            // status text. The title wraps within that space.
            kopf.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            };

            TextBlock titel = new TextBlock();
            kopf.Children.Add(titel);
            Bind(xamlIlContext, titel, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.Constants_254));
            titel.FontWeight = FontWeight.SemiBold;
            titel.TextWrapping = TextWrapping.Wrap;

            TextBlock status = new TextBlock();
            kopf.Children.Add(status);
            // Without this the status would share column 0 and be drawn over the title.
            Grid.SetColumn(status, 1);
            Bind(xamlIlContext, status, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.Constants_255));

            TextBlock angaben = new TextBlock();
            inhalt.Children.Add(angaben);
            Bind(xamlIlContext, angaben, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.Constants_256));
            angaben.Classes.Add("Hinweis");
            angaben.FontSize = 12;

            TextBlock hinweis = new TextBlock();
            inhalt.Children.Add(hinweis);
            Bind(xamlIlContext, hinweis, TextBlock.TextProperty, PropertyPath(XamlIlHelpers.Constants_258));
            hinweis.Classes.Add("Hinweis");
            hinweis.FontSize = 12;
            hinweis.TextWrapping = TextWrapping.Wrap;

            WrapPanel aktionen = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            inhalt.Children.Add(aktionen);
            // This hides the whole button row. The buttons bound at 69 and 76 also have their own
            // visibility, so each shows only when both its own value and the panel's value are
            // true.
            Bind(xamlIlContext, aktionen, Visual.IsVisibleProperty, PropertyPath(XamlIlHelpers.Constants_260));

            Button eRechnung = NeueSchaltflaeche(aktionen, "E-Rechnung öffnen");
            Bind(xamlIlContext, eRechnung, Button.CommandProperty, PropertyPath(XamlIlHelpers.Constants_261));

            Button originaldruck = NeueSchaltflaeche(aktionen, "Originaldruck öffnen");
            Bind(xamlIlContext, originaldruck, Button.CommandProperty, PropertyPath(XamlIlHelpers.Constants_263));
            Bind(xamlIlContext, originaldruck, Visual.IsVisibleProperty, PropertyPath(XamlIlHelpers.Constants_265));

            Button speichern = NeueSchaltflaeche(aktionen, "Speichern unter …");
            Bind(xamlIlContext, speichern, Button.CommandProperty, PropertyPath(XamlIlHelpers.Constants_266));

            Button vergleichen = NeueSchaltflaeche(aktionen, "Mit der Fassung davor vergleichen");
            Bind(xamlIlContext, vergleichen, Button.CommandProperty, PropertyPath(XamlIlHelpers.Constants_268));
            Bind(xamlIlContext, vergleichen, Visual.IsVisibleProperty, PropertyPath(XamlIlHelpers.Constants_270));

            TextBlock geloescht = new TextBlock();
            inhalt.Children.Add(geloescht);
            geloescht.Classes.Add("Hinweis");
            geloescht.FontSize = 12;
            geloescht.Text = "Inhalt nach Ablauf der Frist gelöscht.";
            // The same property that shows the button row is read here through a Not step. The
            // deletion note therefore shows in the opposite case to the buttons.
            Bind(xamlIlContext, geloescht, Visual.IsVisibleProperty, NegatedPropertyPath(XamlIlHelpers.Constants_260));

            return karte;
        }

        public static object? Build_5(IServiceProvider P_0)
        {
            XamlIlContext.Context<ArchivAnsicht> xamlIlContext = CreateContext(P_0);
            TextBlock textBlock = new TextBlock();
            xamlIlContext.IntermediateRoot = textBlock;
            // A binding with no path makes the text the data context itself.
            Bind(xamlIlContext, textBlock, TextBlock.TextProperty, new CompiledBindingExtension());
            // The family string lists fallbacks, and the first of these fonts found on the system
            // is used.
            textBlock.FontFamily = new FontFamily(((IUriContext)xamlIlContext).BaseUri, "Consolas, Menlo, monospace");
            textBlock.FontSize = 12;
            textBlock.TextWrapping = TextWrapping.Wrap;
            return textBlock;
        }

        /// <summary>
        /// The button is added to the panel and returned so the caller can attach its command and
        /// visibility. The right and bottom margins space the buttons when they wrap onto new
        /// lines.
        /// </summary>
        private static Button NeueSchaltflaeche(WrapPanel aktionen, string beschriftung)
        {
            Button button = new Button();
            aktionen.Children.Add(button);
            button.Content = beschriftung;
            button.Margin = new Thickness(0, 0, 8, 4);
            return button;
        }

        /// <summary>
        /// This is a one-step path that reads the property through an INotifyPropertyChanged
        /// accessor. The target updates whenever the source raises a change for that property.
        /// </summary>
        private static CompiledBindingExtension PropertyPath(Avalonia.Data.Core.IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        /// <summary>
        /// Not comes before the property step, so the value read is inverted. A true source hides
        /// the bound element, and a false one shows it.
        /// </summary>
        private static CompiledBindingExtension NegatedPropertyPath(Avalonia.Data.Core.IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Not()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        private static void Bind(XamlIlContext.Context<ArchivAnsicht> xamlIlContext, AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension extension)
        {
            xamlIlContext.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue(xamlIlContext);
            // Clearing the target property keeps a later ProvideValue on this shared context from
            // seeing this binding's property.
            xamlIlContext.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }
    }
}
