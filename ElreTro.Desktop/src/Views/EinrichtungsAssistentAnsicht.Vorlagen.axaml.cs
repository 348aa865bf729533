/*
 * Builds three shared templates for this view in code: a rounded, bordered frame around a
 * control's content, a one-row grid for step items, and a title per step that can be styled as
 * current.
 */
namespace ElreTro.Desktop.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using ElreTro.Desktop.ViewModels;

public partial class EinrichtungsAssistentAnsicht : UserControl
{
    /// <summary>Framed box around the content of a templated control.</summary>
    private static readonly IControlTemplate RahmenVorlage = new FuncControlTemplate((vorlagenEltern, namensraum) =>
    {
        Border rahmen = new Border { Name = "Rahmen" };
        // Registering the border under its name lets the template part be found by that name.
        namensraum.Register("Rahmen", rahmen);

        // Resource observables update the brush whenever the named resource changes, such as on a
        // theme switch.
        rahmen.Bind(
            Border.BackgroundProperty,
            rahmen.GetResourceObservable("SystemControlBackgroundAltHighBrush"),
            BindingPriority.Template
        );
        rahmen.Bind(
            Border.BorderBrushProperty,
            rahmen.GetResourceObservable("KarteRand"),
            BindingPriority.Template
        );

        rahmen.SetValue(Border.BorderThicknessProperty, new Thickness(1.5, 1.5, 1.5, 1.5), BindingPriority.Template);
        rahmen.SetValue(Border.CornerRadiusProperty, new CornerRadius(8d, 8d, 8d, 8d), BindingPriority.Template);
        rahmen.SetValue(Border.PaddingProperty, new Thickness(12d, 10d, 12d, 10d), BindingPriority.Template);

        ContentPresenter inhalt = new ContentPresenter();
        rahmen.Child = inhalt;
        // TemplateBinding passes the templated control's Content to the presenter, so that content
        // appears inside the frame.
        inhalt.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

        return rahmen;
    });

    /// <summary>Lays the steps out in a single row.</summary>
    private static readonly ITemplate<Panel?> SchrittLeistenVorlage = new FuncTemplate<Panel?>(() =>
    {
        UniformGrid leiste = new UniformGrid();
        // With Rows fixed at 1, UniformGrid gives every item an equal column in one row. With
        // three steps, each step gets a third of the width.
        leiste.SetValue(UniformGrid.RowsProperty, 1, BindingPriority.Template);
        return leiste;
    });

    /// <summary>Title of a single step, marked when it is the current one.</summary>
    private static readonly IDataTemplate SchrittTitelVorlage = new FuncDataTemplate<SchrittAnzeige>((schritt, namensraum) =>
    {
        TextBlock titel = new TextBlock();
        titel.Classes.Add("Schrittname");
        // IstAktuell toggles the Aktuell class, which styles can use to mark the current step.
        titel.BindClass("Aktuell", new Binding(nameof(SchrittAnzeige.IstAktuell)), null!);
        titel.Bind(TextBlock.TextProperty, new Binding(nameof(SchrittAnzeige.Text)));
        return titel;
    });
}
