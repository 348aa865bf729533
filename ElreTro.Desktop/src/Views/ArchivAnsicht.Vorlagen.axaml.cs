/*
 * Builds the archive view's templates in code. A label-only item template binds to Bezeichnung, a
 * panel template lays items out in a horizontal strip, and a row template creates a seven-column
 * grid of bound text cells with a message line beneath it. Each template call creates new
 * controls, whose bindings resolve against the item's data context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Code-behind für <c>ArchivAnsicht</c>.
/// </summary>
public partial class ArchivAnsicht : UserControl
{
    /// <summary>
    /// Vorlage für einen Eintrag, der nur seine Bezeichnung zeigt.
    /// </summary>
    internal static readonly FuncDataTemplate<object> AuswahlVorlage = new((_, _) =>
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Bezeichnung"));
        return text;
    });

    /// <summary>
    /// Waagerechte Leiste mit Abstand 6 als Element-Panel.
    /// </summary>
    public static readonly FuncTemplate<Panel?> LeisteVorlage = new(() =>
        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 });

    /// <summary>
    /// Vorlage für eine Zeile des Archivs mit optionaler Meldung darunter.
    /// </summary>
    internal static readonly FuncDataTemplate<object> ArchivZeileVorlage = new((_, _) => ErstelleArchivZeile());

    /// <inheritdoc />
    private static Control ErstelleArchivZeile()
    {
        // The star column takes whatever width the six fixed columns (628 px in total) leave, so
        // at 900 px the filename column gets 272 px.
        var zeile = new Grid { ColumnDefinitions = new ColumnDefinitions("118,*,88,96,90,96,140") };

        // Ellipsis trimming keeps long dates and filenames inside their fixed or shared column
        // instead of overlapping neighbours.
        var datum = ErstelleSpalte("DatumText", 0);
        datum.TextTrimming = TextTrimming.CharacterEllipsis;
        zeile.Children.Add(datum);

        var datei = ErstelleSpalte("Dateiname", 1);
        datei.TextTrimming = TextTrimming.CharacterEllipsis;
        zeile.Children.Add(datei);

        zeile.Children.Add(ErstelleSpalte("Rechnungsnummer", 2));

        var betrag = ErstelleSpalte("BetragText", 3);
        betrag.HorizontalAlignment = HorizontalAlignment.Right;
        // The 16 px right margin keeps the right-aligned amount from touching the profile column.
        betrag.Margin = new Avalonia.Thickness(0, 0, 16, 0);
        zeile.Children.Add(betrag);

        zeile.Children.Add(ErstelleSpalte("Profil", 4));
        zeile.Children.Add(ErstelleSpalte("Status", 5));
        zeile.Children.Add(ErstelleSpalte("Drucker", 6));

        var meldung = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        meldung.Bind(TextBlock.TextProperty, new Binding("Meldung"));
        meldung.Classes.Add("Hinweis");
        // Visibility follows the same Meldung path, so a null or empty message hides the line and
        // the row takes no extra height.
        meldung.Bind(IsVisibleProperty, new Binding("Meldung") { Converter = StringConverters.IsNotNullOrEmpty });

        var eintrag = new StackPanel();
        eintrag.Children.Add(zeile);
        eintrag.Children.Add(meldung);
        return eintrag;
    }

    /// <summary>
    /// Puts a vertically centred TextBlock into the given grid column and binds its text to the
    /// given path.
    /// </summary>
    private static TextBlock ErstelleSpalte(string pfad, int spalte)
    {
        var text = new TextBlock();
        Grid.SetColumn(text, spalte);
        text.Bind(TextBlock.TextProperty, new Binding(pfad));
        text.VerticalAlignment = VerticalAlignment.Center;
        return text;
    }
}
