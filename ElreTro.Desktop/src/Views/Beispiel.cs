using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Globalization;

namespace ElreTro.Desktop.Views;

/// <summary>
/// Zeigt ein dezentes Beispiel im <c>InnerRightContent</c> eines Eingabefelds, ohne den eingegebenen Text zu überdecken.
///
/// Zeigen <see cref="ZeigenProperty"/> steuert, ob der Platzhalter des Eingabefelds als Beispiel erscheint.
/// Text <see cref="TextProperty"/> ist ein eigenes Beispiel, das den Platzhalter ersetzt und auch ohne Platzhalter erscheint.
/// In beiden Fällen wird es als Beispiel angehängt: "z. B. …"
/// </summary>
public static class Beispiel
{
    public static readonly AttachedProperty<bool> ZeigenProperty =
        AvaloniaProperty.RegisterAttached<TextBox, TextBox, bool>("Zeigen");

    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<TextBox, TextBox, string?>("Text");

    public static bool GetZeigen(TextBox box) => box.GetValue(ZeigenProperty);
    public static void SetZeigen(TextBox box, bool wert) => box.SetValue(ZeigenProperty, wert);

    public static string? GetText(TextBox box) => box.GetValue(TextProperty);
    public static void SetText(TextBox box, string? wert) => box.SetValue(TextProperty, wert);

    static Beispiel()
    {
        // Both properties feed one result, so a change to either rebuilds the example.
        ZeigenProperty.Changed.AddClassHandler<TextBox>((box, _) => Aktualisieren(box));
        TextProperty.Changed.AddClassHandler<TextBox>((box, _) => Aktualisieren(box));
    }

    /// <summary>Legt je nach Einstellung ein Beispiel an oder entfernt es wieder aus dem InnerRightContent.</summary>
    private static void Aktualisieren(TextBox box)
    {
        // Nichts einzublenden: vorhandenes Beispiel entfernen.
        if (!GetZeigen(box) && GetText(box) is null)
        {
            box.InnerRightContent = null;
            return;
        }

        // This reuses the block this class created earlier, which its class marks. A second
        // PropertyChanged handler is then only added when a new block is made.
        if (box.InnerRightContent is TextBlock vorhanden && vorhanden.Classes.Contains(Klasse))
        {
            Anzeigen(box, vorhanden);
            return;
        }

        var hinweis = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, AussenabstandRechts, 0),
            FontSize = 12,
            Opacity = 0.55,
            IsHitTestVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = BeispielMaximaleBreite,
        };
        // This class is how the check above recognises the block as its own. Any other InnerRightContent
        // gets replaced by a new block.
        hinweis.Classes.Add(Klasse);

        // Das Beispiel folgt dem Eingabetext, dem Platzhalter und der Breite des Felds.
        box.PropertyChanged += (_, e) =>
        {
            // Any of these three can change whether the example fits or what it says. Other
            // property changes leave it as it is.
            if (e.Property == TextBox.TextProperty
                || e.Property == TextBox.PlaceholderTextProperty
                || e.Property == Visual.BoundsProperty)
            {
                Anzeigen(box, hinweis);
            }
        };

        box.InnerRightContent = hinweis;
        Anzeigen(box, hinweis);
    }

    private static void Anzeigen(TextBox box, TextBlock hinweis)
    {
        hinweis.Text = Formatieren(box.PlaceholderText, GetText(box), box.Text, GetZeigen(box));
        // A null text means there is nothing to show, so the block is hidden without being
        // measured.
        hinweis.IsVisible = hinweis.Text is not null && PasstNebenText(box, hinweis.Text);
    }

    /// <summary>
    /// Prüft, ob Eingabetext und Beispiel in den verfügbaren Platz passen, damit sie sich nicht überlappen.
    ///
    /// Gemessen werden Eingabetext und Beispiel mit der Schrift des Eingabefelds; zwischen beiden bleibt ein eigener Abstand.
    /// </summary>
    private static bool PasstNebenText(TextBox box, string beispiel)
    {
        double Breite(string t, double groesse) =>
            new FormattedText(t, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                              new Typeface(box.FontFamily), groesse, null).Width;

        // Breite des TextBoxes nach Abzug von Innenabstand und Rahmen.
        double innen = box.Bounds.Width
            - box.Padding.Left - box.Padding.Right
            - box.BorderThickness.Left - box.BorderThickness.Right;
        // Before the first layout, Bounds is zero, so the example stays hidden. The Bounds change
        // handler checks it again later.
        if (innen <= 0) return false;

        // The example is measured at 12, the block's FontSize, and capped at 240, the block's
        // MaxWidth, because trimming never lets it grow wider than that.
        double beispielBreite = Math.Min(Breite(beispiel, 12), BeispielMaximaleBreite);
        double reserviert = beispielBreite + AussenabstandRechts;

        double text = Breite(box.Text ?? string.Empty, box.FontSize);

        // Passt der Text samt Reserve in das Feld?
        return innen >= text + reserviert + PolsterText;
    }

    /// <summary>Rechter Außenabstand des Beispiels.</summary>
    private const double AussenabstandRechts = 8;

    /// <summary>Zwischen Eingabetext und Beispiel.</summary>
    private const double PolsterText = 16;

    /// <summary>Über diesen Wert hinaus wird das Beispiel gekürzt.</summary>
    private const double BeispielMaximaleBreite = 240;

    /// <summary>Dezente Darstellung im InnerRightContent.</summary>
    private const string Klasse = "Beispiel";

    /// <summary>
    /// Das eigene Beispiel ersetzt den Platzhalter, falls es belegt ist; sonst dient der Platzhalter als Beispiel,
    /// sofern er gezeigt werden soll. Angezeigt wird es nur neben einem ausgefüllten Eingabetext.
    /// </summary>
    internal static string? Formatieren(string? platzhalter, string? eigener, string? text, bool zeigen)
    {
        // An empty custom text counts as unset, so the placeholder is used instead, and only when
        // Zeigen is true.
        string? beispiel = !string.IsNullOrEmpty(eigener)
            ? eigener
            : (zeigen ? platzhalter : null);
        // With an empty input there is no example at all. That keeps the faint example from
        // sitting beside the placeholder, which already shows in an empty field.
        return !string.IsNullOrEmpty(beispiel) && !string.IsNullOrEmpty(text) ? BeispielPrefix + beispiel : null;
    }

    private const string BeispielPrefix = "z. B. ";
}
