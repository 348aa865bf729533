using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;

namespace ElreTro.Extraction;

/// <summary>Hilfen rund um Konfidenzwerte.</summary>
public static class Konfidenz
{
    /// <summary>Mittelwert der Konfidenzen; ohne Werte gilt volle Sicherheit (1).</summary>
    public static double Mittel(IEnumerable<double> werte)
        => werte.Any() ? werte.Average() : 1.0;
}

/// <summary>Eine extrahierte Kopfangabe mit Beschriftung, Wert und Koordinate.</summary>
public sealed record KopfAngabe(
    string Beschriftung,
    string Wert,
    AngabenArt Art,
    int Seite,
    double X,
    double Y,
    double Breite,
    double Hoehe)
{
    /// <summary>Eindeutiger Schlüssel (nicht an Seitenzahl oder Position gebunden).</summary>
    public string Schluessel => Beschriftung + "|" + Wert;

    /// <summary>der Satz inkl. Beschriftung, in dem diese Angabe steht (z. B. „nach 8 TAGEN 3.0 % Skonto erhalten“).</summary>
    public string Satz { get; init; } = string.Empty;

    /// <summary>Steht die Angabe in einem Skonto-Satz (siehe <see cref="SkontoErkenner"/>)?</summary>
    public bool ImSkontoSatz => SkontoErkenner.Teile(Satz).Any(SkontoErkenner.IstSkontoTeil)
        || Satz.Contains("skonto", StringComparison.OrdinalIgnoreCase);

    /// <summary>Prüft, ob der Punkt (Seite, x, y) mit etwas Toleranz im Rechteck dieser Angabe liegt.</summary>
    public bool Enthaelt(int seite, double x, double y)
        => seite == Seite && x >= X - 2 && x <= X + Breite + 2
           && y >= Y - 2 && y <= Y + Hoehe + 2;
}
