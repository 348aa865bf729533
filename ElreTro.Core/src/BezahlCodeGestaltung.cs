/*
 * Decides whether an invoice shows the payment code and with which design and help text. Printer
 * settings take precedence over the company master data. A printer switch that is null falls back
 * to the company switch. The company text is borrowed only when the printer sets neither a switch
 * nor a text, and a blank result becomes the design's default text.
 */
namespace ElreTro.Core;

/// <summary>
///     Die Darstellung des Bezahl-Codes: Design und Hinweistext.
/// </summary>
public sealed record BezahlCodeGestaltung(BezahlCodeDesign Design, string Text)
{
    public static BezahlCodeGestaltung Standard { get; } = new(BezahlCodeDesign.Kopfband, StandardText(BezahlCodeDesign.Kopfband));

    /// <summary>Was in die Hilfezeile kommt, wenn der Nutzer keinen eigenen Text eingibt.</summary>
    public static string StandardText(BezahlCodeDesign design) => design switch
    {
        BezahlCodeDesign.Schlicht => BezahlCodeRegeln.Hinweis,
        BezahlCodeDesign.FertigAusgefuellt => "Mit Ihrer Banking-App scannen – alles ist schon ausgefüllt.",
        _ => "Bezahlen per Banking-App"
    };

    /// <summary>Zeigt die Rechnung den Code? Drucker gilt vor Firma.</summary>
    public static bool An(DruckerEinstellungen drucker, Stammdaten stammdaten) => An(drucker?.BezahlCode, stammdaten);

    /// <summary>
    /// For example, printer null with company true gives true, while printer false gives false even
    /// if the company is true. When both are null, the result is false.
    /// </summary>
    public static bool An(bool? drucker, Stammdaten stammdaten) => drucker ?? stammdaten?.BezahlCode ?? false;

    /// <summary>
    /// Without printer settings the design falls back to Kopfband, and switch and text are null, so
    /// the company text can apply.
    /// </summary>
    public static BezahlCodeGestaltung Fuer(DruckerEinstellungen drucker, Stammdaten stammdaten) =>
        Fuer(drucker?.BezahlCode, drucker?.BezahlCodeDesign ?? BezahlCodeDesign.Kopfband, drucker?.BezahlCodeText, stammdaten);

    public static BezahlCodeGestaltung Fuer(bool? an, BezahlCodeDesign design, string? text, Stammdaten stammdaten)
    {
        // Once the printer has its own switch, even false, a blank printer text yields the design
        // default rather than the company text.
        if (string.IsNullOrWhiteSpace(text) && an == null)
        {
            var aus = stammdaten?.BezahlCodeText;
            // A company text equal to the plain Hinweis is ignored, so Kopfband then gets
            // "Bezahlen per Banking-App" instead.
            if (!string.IsNullOrWhiteSpace(aus) && aus!.Trim() != BezahlCodeRegeln.Hinweis) text = aus!;
        }

        return new BezahlCodeGestaltung(design, string.IsNullOrWhiteSpace(text) ? StandardText(design) : text!.Trim());
    }
}
