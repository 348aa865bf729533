/*
 * Shared file-type filters for Avalonia file pickers: each pairs a display name with glob
 * patterns, and all six are also wrapped in one-element arrays for options that take a list of
 * types.
 */
using Avalonia.Platform.Storage;

namespace ElreTro.Desktop.Views;

internal static class DateiFilter
{
    /// <summary>
    /// Filter für den Firmen-Export/Import (.zip).
    /// </summary>
    public static readonly FilePickerFileType FirmenExport = new("Firmen-Export")
    {
        Patterns = ["*.zip"]
    };

    /// <summary>
    /// Every name matching the first pattern also ends in .zip, so the second pattern lets any .zip
    /// file through.
    /// </summary>
    public static readonly FilePickerFileType Sicherung = new("Datensicherung")
    {
        Patterns = ["*.nitsicherung.zip", "*.zip"]
    };

    public static readonly FilePickerFileType Pdf = new("PDF")
    {
        Patterns = ["*.pdf"]
    };

    /// <summary>
    /// Shares the display name "CSV" with CsvText, which also admits *.txt.
    /// </summary>
    public static readonly FilePickerFileType Csv = new("CSV")
    {
        Patterns = ["*.csv"]
    };

    /// <summary>
    /// Filter für CSV- und Textdateien.
    /// </summary>
    public static readonly FilePickerFileType CsvText = new("CSV")
    {
        Patterns = ["*.csv", "*.txt"]
    };

    /// <summary>
    /// One filter covers both formats, so picking a file does not tell which format it is.
    /// </summary>
    public static readonly FilePickerFileType ERechnung = new("E-Rechnung (XRechnung oder ZUGFeRD)")
    {
        Patterns = ["*.xml", "*.pdf"]
    };

    /// <summary>
    /// With only one entry, the picker offers no other type to switch to.
    /// </summary>
    public static readonly FilePickerFileType[] NurERechnung = [ERechnung];

    /// <summary>Datei-Filter für die Import-Auswahl des Firmen-Exports (.zip).</summary>
    public static readonly FilePickerFileType[] NurFirmenExport = [FirmenExport];

    public static readonly FilePickerFileType[] NurSicherung = [Sicherung];

    public static readonly FilePickerFileType[] NurPdf = [Pdf];

    public static readonly FilePickerFileType[] NurCsv = [Csv];

    /// <summary>Filter .csv + .txt.</summary>
    public static readonly FilePickerFileType[] NurCsvText = [CsvText];
}
