namespace ElreTro.Extraction;

/// <summary>
/// Ein von der Auslese ausgenommener Bereich einer Vorlage.
///
/// Die Koordinaten sind in Punkt angegeben. Ein Wort fällt aus, wenn sein
/// Mittelpunkt im Bereich liegt.
/// </summary>
public sealed class SperrBereich
{
    /// <summary>1: nur die erste Seite, sonst die Folgeseiten.</summary>
    public int Seite { get; set; } = 1;

    public double Links { get; set; }

    public double Unten { get; set; }

    public double Rechts { get; set; }

    public double Oben { get; set; }

    /// <summary>
    /// Rahmt einen Bereich aus zwei Ecken – gleich, in welcher Reihenfolge man sie setzt.
    /// </summary>
    public static SperrBereich AusRahmen(int seite, double x1, double y1, double x2, double y2)
        => new()
        {
            Seite = seite <= 1 ? 1 : 2,
            Links = Math.Round(Math.Min(x1, x2), 1),
            Unten = Math.Round(Math.Min(y1, y2), 1),
            Rechts = Math.Round(Math.Max(x1, x2), 1),
            Oben = Math.Round(Math.Max(y1, y2), 1),
        };

    /// <summary>
    /// A Seite above 1 covers every page from 2 onward. A Seite of 1 or less covers page 1 only.
    /// </summary>
    public bool GiltAuf(int seite) => Seite > 1 ? seite >= 2 : seite == 1;

    public bool Enthaelt(TextWort w)
    {
        var mx = w.X + w.Breite / 2;
        var my = w.Y + w.Hoehe / 2;
        // All four edges are inclusive. This relies on Links ≤ Rechts and Unten ≤ Oben, which
        // AusRahmen guarantees.
        return GiltAuf(w.Seite) && mx >= Links && mx <= Rechts && my >= Unten && my <= Oben;
    }

    /// <summary>
    /// Points are converted via 72 pt per inch and 2.54 cm per inch, so a width of 144 pt shows as
    /// 5.1 cm.
    /// </summary>
    public string Anzeige => (Seite <= 1 ? "Seite 1" : "Folgeseiten") +
        $", {Math.Round((Rechts - Links) / 72 * 2.54, 1)} × {Math.Round((Oben - Unten) / 72 * 2.54, 1)} cm";

    /// <summary>
    /// Nimmt die Wörter weg, die auf einem der Bereiche liegen.
    /// </summary>
    public static IReadOnlyList<TextWort> Ohne(IReadOnlyList<TextWort> woerter, IReadOnlyList<SperrBereich>? bereiche)
    {
        if (bereiche is not { Count: > 0 })
            return woerter;

        var liste = woerter.Where(w => !bereiche.Any(b => b.Enthaelt(w))).ToList();
        // The same list instance comes back when no word was removed.
        return liste.Count == woerter.Count ? woerter : liste;
    }
}
