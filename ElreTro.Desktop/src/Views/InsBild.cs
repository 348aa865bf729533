using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Angehängte Eigenschaft, die ein Steuerelement beim Einblenden in den sichtbaren Bereich rollt.
/// </summary>
public sealed class InsBild : AvaloniaObject
{
    /// <summary>
    /// Rollt das Ziel in den sichtbaren Bereich, sobald es eingeblendet wird oder seinen Inhalt erhält.
    /// Läuft mit Hintergrundpriorität, also erst nach dem anstehenden Aufbau.
    /// </summary>
    public static readonly AttachedProperty<bool> BeimEinblendenProperty =
        AvaloniaProperty.RegisterAttached<InsBild, Control, bool>("BeimEinblenden");

    static InsBild()
    {
        BeimEinblendenProperty.Changed.AddClassHandler<Control>((control, e) =>
        {
            // Only a change to true attaches the handler; any other value detaches it, so toggling
            // never stacks handlers.
            if (e.NewValue is true)
            {
                control.PropertyChanged += Geaendert;
            }
            else
            {
                control.PropertyChanged -= Geaendert;
            }
        });
    }

    /// <summary>Liest den Schalter BeimEinblenden vom angereicherten Steuerelement ab.</summary>
    public static bool GetBeimEinblenden(Control control) => control.GetValue(BeimEinblendenProperty);

    /// <summary>Setzt den Schalter BeimEinblenden am angereicherten Steuerelement.</summary>
    public static void SetBeimEinblenden(Control control, bool wert) => control.SetValue(BeimEinblendenProperty, wert);

    private static void Geaendert(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (sender is not Control control)
        {
            return;
        }

        bool eingeblendet = e.Property == Visual.IsVisibleProperty && e.NewValue is true;
        // Text only counts once it is non-empty and the control is already visible; otherwise the
        // visibility change triggers the scroll.
        bool inhaltBereit = e.Property == TextBlock.TextProperty
            && e.NewValue is string wert && wert.Length > 0 && control.IsVisible;
        if (eingeblendet || inhaltBereit)
        {
            // Posted at background priority so layout completes first and BringIntoView works with
            // final bounds.
            Dispatcher.UIThread.Post(() => control.BringIntoView(), DispatcherPriority.Background);
        }
    }
}
