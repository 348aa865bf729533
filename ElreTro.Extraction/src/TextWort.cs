/*
 * Holds one positioned word as read-only values: its text, page number, X and Y position, width
 * and height, all set once by the constructor.
 */
namespace ElreTro.Extraction;

public sealed class TextWort
{
    public string Text { get; }

    public int Seite { get; }

    public double X { get; }

    public double Y { get; }

    /// <summary>
    /// Added to X to find a word's right edge when measuring the gap to the next word.
    /// </summary>
    public double Breite { get; }

    public double Hoehe { get; }

    public TextWort(string text, int seite, double x, double y, double breite, double hoehe)
    {
        Text = text;
        Seite = seite;
        X = x;
        Y = y;
        Breite = breite;
        Hoehe = hoehe;
    }
}
