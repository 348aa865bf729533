using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreTro.Extraction;

/// <summary>
/// Layout-Fingerprint zur Template-Vorerkennung. Beschreibt eine Seite über drei Merkmale:
/// die normierten Wörter der Seite, ein 10×10-Positionsraster der Wörter sowie die
/// Spalten-Dichteverteilung der Wortmitten von links nach rechts. Ein Template ist einem
/// Beleg ähnlich, wenn seine Ankerlabels wiedergefunden werden und das Seitenlayout
/// (Raster/Spalten) übereinstimmt.
/// </summary>
public sealed class LayoutFingerprint
{
    /// <summary>Mindestähnlichkeit, wenn alle Anker gefunden wurden und das Template tabellenverankert ist.</summary>
    public const double StandardAehnlichkeit = 0.85;

    /// <summary>Ankerlabels dominieren die Entscheidung gegenüber Layout und Zellraster.</summary>
    public const double LabelGewicht = 0.6;
    /// <summary>
    /// The three weights sum to 1.0, so with all inputs in 0..1 the combined score stays in 0..1;
    /// change them together.
    /// </summary>
    public const double SpaltenGewicht = 0.25;
    public const double RasterGewicht = 0.15;

    /// <summary>Normierte Wörter der Seite (kleingeschrieben, ohne abschließenden Doppelpunkt).</summary>
    public HashSet<string> Woerter { get; } = new();

    /// <summary>Belegte 10×10-Raster-Zellen (Jaccard-Überlappung).</summary>
    public HashSet<string> RasterZellen { get; } = new();

    /// <summary>Normierte Spalten-Dichteverteilung der Wortmitten (10 Bins Links→Rechts).</summary>
    public double[] SpaltenVektor { get; set; } = new double[10];

    /// <summary>Seitenanzahl des Belegs; Mehrseiter werden nicht mit Einseitern verwechselt.</summary>
    public int Seitenzahl { get; set; } = 1;

    public static LayoutFingerprint Erzeuge(IReadOnlyList<TextWort> woerter, double seitenBreite, double seitenHoehe, int seitenzahl = 1)
    {
        // Page size is clamped to at least 1 so a zero or negative size cannot divide by zero;
        // positions then simply fall into the edge bins.
        var f = new LayoutFingerprint { Seitenzahl = seitenzahl };
        var hoehe = Math.Max(seitenHoehe, 1);
        var breite = Math.Max(seitenBreite, 1);
        foreach (var w in woerter)
        {
            var wort = w.Text.Trim();
            // A lone middle dot is kept out of the word set but still counts for the grid and the
            // column vector below.
            if (wort.Length > 0 && wort != "·")
            {
                f.Woerter.Add(wort.TrimEnd(':').ToLowerInvariant());
            }

            // Rasterzelle: Zeile; Spalte.
            var zeile = LayoutFingerprint.Quantisiere(1 - w.Y / hoehe);
            var spalte = LayoutFingerprint.Quantisiere(w.X / breite);
            // Cells are keyed as "row;column" strings so they can be compared as sets in the
            // Jaccard measure.
            f.RasterZellen.Add(zeile + ";" + spalte);

            // Spaltenmodell: Zählung der Wortmitten je horizontalem Bin.
            var mitte = (w.X + w.Breite / 2) / breite;
            // Quantisiere clamps to 0..9, so a word centre past the right edge lands in bin 9
            // rather than overflowing the array.
            f.SpaltenVektor[LayoutFingerprint.Quantisiere(mitte)]++;
        }

        // A page without words keeps an all-zero vector; the template comparison treats an
        // all-zero template vector as having none and switches to the 0.7/0.3 formula.
        var summe = f.SpaltenVektor.Sum();
        if (summe > 0)
        {
            for (var i = 0; i < f.SpaltenVektor.Length; i++)
            {
                // After this the bins sum to 1; e.g. counts 3 and 1 become 0.75 and 0.25.
                f.SpaltenVektor[i] /= summe;
            }
        }

        return f;
    }

    /// <summary>Relativer Wert (0..1) abgerundet auf einen von zehn Bins, begrenzt 0..9.</summary>
    public static int Quantisiere(double relativ)
        => Math.Max(0, Math.Min(9, (int)Math.Floor(relativ * 10)));

    /// <summary>
    /// Ähnlichkeit dieses Belegs zu einem Template (0..1): 0.6 Anker + 0.25 Spalten + 0.15 Raster
    /// (ohne Spaltenvektor 0.7 Anker + 0.3 Raster). Unterschiedliche Seitenanzahl halbiert,
    /// sofern nicht alle Anker gefunden wurden.
    /// </summary>
    public double AehnlichkeitGegenTemplate(LayoutFingerprint template, IReadOnlyList<string> ankerLabels)
        => AehnlichkeitGegenTemplate(template, ankerLabels.Select(l => new[] { l }).ToList());

    /// <summary>
    /// Wie oben, aber ein Anker kann auch über ein Synonym gefunden werden (mind. eine
    /// Variante der Gruppe reicht).
    /// </summary>
    public double AehnlichkeitGegenTemplate(LayoutFingerprint template, IReadOnlyList<string[]> ankerGruppen)
        => AehnlichkeitGegenTemplate(template, ankerGruppen, tabellenAnker: true);

    /// <summary>
    /// <paramref name="tabellenAnker"/>: ist das Template tabellenkopf-/endverankert? Nur dann
    /// hebt das Wiederfinden aller Anker die Ähnlichkeit mindestens auf
    /// <see cref="StandardAehnlichkeit"/>.
    /// </summary>
    public double AehnlichkeitGegenTemplate(LayoutFingerprint template, IReadOnlyList<string[]> ankerGruppen,
        bool tabellenAnker)
    {
        // No template or no anchors gives 0, so such a template can never beat a real match.
        if (template == null || ankerGruppen.Count == 0)
        {
            return 0;
        }

        var gefunden = 0;
        foreach (var gruppe in ankerGruppen)
        {
            if (gruppe.Any(Gefunden))
            {
                gefunden++;
            }
        }

        // Fraction of anchor groups found; e.g. 3 of 4 groups gives 0.75.
        var anker = gefunden / (double)ankerGruppen.Count;
        var raster = LayoutFingerprint.Jaccard(RasterZellen, template.RasterZellen);
        double layout;
        if (template.SpaltenVektor != null && template.SpaltenVektor.Length > 0
            && template.SpaltenVektor.Any(v => v > 0))
        {
            var spalten = SpaltenAehnlichkeit(SpaltenVektor, template.SpaltenVektor);
            layout = LabelGewicht * anker + SpaltenGewicht * spalten + RasterGewicht * raster;
        }
        else
        {
            layout = 0.7 * anker + 0.3 * raster;
        }

        // A differing page count halves the score only while some anchor is missing; e.g. 0.7
        // becomes 0.35.
        if (Seitenzahl != template.Seitenzahl && anker < 1.0)
        {
            layout *= 0.5;
        }

        // The floor is applied after halving, so a table-anchored template with all anchors found
        // always scores at least 0.85.
        if (anker >= 1.0 && tabellenAnker)
        {
            layout = Math.Max(layout, StandardAehnlichkeit);
        }

        return layout;
    }

    /// <summary>
    /// Wie oben PLUS der Roh-Score ohne Mindestboden: zwei Templates können nach dem Boden
    /// denselben Wert melden — der höhere Roh-Score ist der besser passende.
    /// </summary>
    public double AehnlichkeitGegenTemplateMitRohscore(LayoutFingerprint template, IReadOnlyList<string[]> ankerGruppen,
        out double rohscore, bool tabellenAnker = true)
    {
        // Both scores are computed from the same inputs; the raw score differs from the result
        // only by the missing 0.85 floor.
        rohscore = RohscoreGegenTemplate(template, ankerGruppen);
        return AehnlichkeitGegenTemplate(template, ankerGruppen, tabellenAnker);
    }

    /// <summary>Roh-Score (ohne Mindestboden, mit Seitenzahl-Halbierung): dient als Tie-Break,
    /// wenn mehrere Templates dasselbe Endergebnis haben.</summary>
    private double RohscoreGegenTemplate(LayoutFingerprint template, IReadOnlyList<string[]> ankerGruppen)
    {
        if (template == null || ankerGruppen.Count == 0)
        {
            return 0;
        }

        var gefunden = 0;
        foreach (var gruppe in ankerGruppen)
        {
            if (gruppe.Any(Gefunden))
            {
                gefunden++;
            }
        }

        var anker = gefunden / (double)ankerGruppen.Count;
        var raster = LayoutFingerprint.Jaccard(RasterZellen, template.RasterZellen);
        double layout;
        if (template.SpaltenVektor != null && template.SpaltenVektor.Length > 0
            && template.SpaltenVektor.Any(v => v > 0))
        {
            var spalten = SpaltenAehnlichkeit(SpaltenVektor, template.SpaltenVektor);
            layout = LabelGewicht * anker + SpaltenGewicht * spalten + RasterGewicht * raster;
        }
        else
        {
            layout = 0.7 * anker + 0.3 * raster;
        }

        // The page-count halving is kept here so the tie-break ranks the same way as the score did
        // before the floor.
        if (Seitenzahl != template.Seitenzahl && anker < 1.0)
        {
            layout *= 0.5;
        }

        return layout;
    }

    /// <summary>Anker am Beleg gefunden? Voll-Wort-Vergleich (Doppelpunkt abgestreift), bei
    /// Phrasen Wort für Wort, sonst ab drei Zeichen als Teilstring eines Wortes (z.B.
    /// "Rechnung" in "Beispiel-Rechnung").</summary>
    internal bool Gefunden(string label)
    {
        var gesucht = label.Trim().TrimEnd(':').ToLowerInvariant();
        if (Woerter.Contains(gesucht))
        {
            return true;
        }

        // Every word of a phrase must occur somewhere on the page, in any order and position.
        if (gesucht.Contains(' ')
            && gesucht.Split(' ').All(t => Woerter.Contains(t.TrimEnd(':'))))
        {
            return true;
        }

        // Substring search starts at three characters so very short labels do not match inside
        // arbitrary words.
        return gesucht.Length >= 3 && Woerter.Any(w => w.Contains(gesucht, StringComparison.Ordinal));
    }

    /// <summary>Jaccard-Ähnlichkeit zweier Mengen; zwei leere Mengen gelten als gleich.</summary>
    private static double Jaccard(HashSet<string> a, HashSet<string> b)
    {
        if (a.Count == 0 && b.Count == 0)
        {
            return 1;
        }

        if (a.Count == 0 || b.Count == 0)
        {
            return 0;
        }

        // Intersection size; the divisor is the union size, e.g. 2 shared of 3 and 4 cells gives
        // 2/5 = 0.4.
        var schnitt = a.Count(b.Contains);
        return schnitt / (double)(a.Count + b.Count - schnitt);
    }

    /// <summary>1 − L1-Distanz (gekappt bei 1) → 0..1 (1 = identische Spaltenverteilung).</summary>
    private static double SpaltenAehnlichkeit(double[] a, double[] b)
    {
        double abstand = 0;
        // Only the common length is compared, so extra bins on one side are ignored.
        var n = Math.Min(a.Length, b.Length);
        for (var i = 0; i < n; i++)
        {
            abstand += Math.Abs(a[i] - b[i]);
        }

        // The L1 distance of two normalised vectors lies in 0..2 and is capped at 1, so any
        // distance of 1 or more scores 0.
        return 1 - Math.Min(abstand, 1);
    }
}
