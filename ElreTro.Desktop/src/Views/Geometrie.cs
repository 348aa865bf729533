/*
 * Converts bound path-markup strings into Avalonia Geometry objects.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ElreTro.Desktop.Views;

public static class Geometrie
{
    /// <summary>
    /// Null or empty text gives null without calling Parse.
    /// </summary>
    public static readonly IValueConverter AusText = new FuncValueConverter<string, Geometry?>(
        t => string.IsNullOrEmpty(t) ? null : Geometry.Parse(t));
}
