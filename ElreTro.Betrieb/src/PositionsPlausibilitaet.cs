using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElreTro.Betrieb;

/// <summary>
/// Prüft gelesene Positionen auf Unplausibles und meldet es als <see cref="PositionsWarnung"/>en.
/// Die Ausreißerprüfung braucht alle Positionen des Vorgangs.
/// </summary>
public static class PositionsPlausibilitaet
{
    /// <summary>
    /// Erst von dieser Anzahl Positionen mit Betrag an gibt es ein „normales“ Niveau, an dem sich ein
    /// Ausreißer messen lässt.
    /// </summary>
    public const int MindestAnzahl = 4;

    /// <summary>
    /// Mehr Nachkommastellen hat eine richtig gelesene Menge kaum: „1,234 t“ kommt vor, mehr als drei Stellen nicht.
    /// </summary>
    public const int MaxMengeStellen = 3;

    /// <summary>Eine Beschriftung: endet auf „:“ und hat höchstens drei Wörter.</summary>
    private static bool NurBeschriftung(string text)
        => text.EndsWith(':') && text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length <= 3;

    /// <summary>
    /// Warum die Bezeichnung nicht nach einer Leistung aussieht – leer, nur eine Zahl, nur eine Einheit
    /// oder nur eine Beschriftung –, sonst ein leerer Text.
    /// </summary>
    public static string BezeichnungUnplausibel(string bezeichnung)
    {
        var text = (bezeichnung ?? string.Empty).Trim();
        if (text.Length == 0)
            return "hat keine Bezeichnung";
        // Ohne Buchstaben, oder nur aus Ziffern, Währungs- und Prozentzeichen, Leerraum, Satzzeichen und „x“.
        if (!text.Any(char.IsLetter) || text.All(c => char.IsDigit(c) || c is '$' or '%' or '€' || char.IsWhiteSpace(c) || char.IsPunctuation(c) || c == 'x'))
            return $"Bezeichnung „{Kuerze(text)}“ ist nur eine Zahl";
        if (NurEinheit.IsMatch(text))
            return $"Bezeichnung „{Kuerze(text)}“ ist nur eine Einheit";
        if (NurBeschriftung(text))
            return $"Bezeichnung „{Kuerze(text)}“ ist nur eine Beschriftung";
        return string.Empty;
    }

    /// <summary>Die Nachkommastellen des Werts ohne nachgestellte Nullen.</summary>
    private static int Stellen(decimal wert) => (decimal.GetBits(Math.Abs(wert) / 1.0000000000000000000000000000m)[3] >> 16) & 0xFF;

    /// <summary>
    /// Die Warnungen zum Vorgang: Beträge weit über den anderen, unplausible Bezeichnungen, Mengen mit
    /// zu vielen Nachkommastellen und Menge × Einzelpreis weit neben dem Betrag.
    /// </summary>
    public static IReadOnlyList<PositionsWarnung> Pruefe(IReadOnlyList<Zeile> zeilen)
    {
        string Name(Zeile z)
            => string.IsNullOrWhiteSpace(z.Bezeichnung)
                ? $"Position {z.Nummer}"
                : $"Position {z.Nummer} („{Kuerze(z.Bezeichnung)}“)";

        var warnungen = new List<PositionsWarnung>();

        // Zero amounts are left out, so blank or text-only positions neither count towards
        // MindestAnzahl nor pull the median down.
        var beträge = zeilen.Where(z => z.Gesamt != 0).Select(z => Math.Abs(z.Gesamt)).OrderBy(b => b).ToList();
        if (beträge.Count >= MindestAnzahl)
        {
            // For an even count this takes the upper of the two middle values: amounts 1, 2, 3,
            // 5000 give mitte 3.
            var mitte = beträge[beträge.Count / 2];
            // The outlier must also stand ten times above the second-largest, so two large
            // positions together never warn; with 1, 2, 3, 5000, mitte 3 needs ≥ 3000 and the
            // second-largest 3 needs ≥ 30, so 5000 warns.
            var zweitgroesster = beträge[^2];
            foreach (var z in zeilen.Where(z => mitte > 0 && Math.Abs(z.Gesamt) >= mitte * AusreisserFaktor
                                                && Math.Abs(z.Gesamt) >= zweitgroesster * IsolationsFaktor))
                warnungen.Add(new PositionsWarnung(z.Nummer, "Betrag", $"{Name(z)}: Betrag {z.Gesamt.ToString("N2", De)}\u00a0€"
                             + " ist um Größenordnungen höher als bei den anderen Positionen – richtig gelesen?"));
        }

        foreach (var z in zeilen)
        {
            var problem = BezeichnungUnplausibel(z.Bezeichnung);
            if (problem.Length > 0)
                warnungen.Add(new PositionsWarnung(z.Nummer, "Bezeichnung", $"Position {z.Nummer}: {problem} – richtig gelesen?"));

            // Trailing zeros don't count: 1.2500 has two places and passes, 0.3333 has four and
            // warns.
            if (Stellen(z.Menge) > MaxMengeStellen)
                warnungen.Add(new PositionsWarnung(z.Nummer, "Menge", $"{Name(z)}: Menge {z.Menge.ToString("0.#############", De)} hat ungewöhnlich viele Nachkommastellen – richtig gelesen?"));

            // Any zero field skips the check, which also keeps the division by Gesamt safe.
            if (z.Menge != 0 && z.Einzelpreis != 0 && z.Gesamt != 0)
            {
                var faktor = Math.Abs(z.Menge * z.Einzelpreis / z.Gesamt);
                // The test is symmetric: 5 × 10 against 4.99 gives about 10.02 and warns, as does
                // 50 against 501.
                if (faktor > RechenFaktor || faktor < 1 / RechenFaktor)
                    warnungen.Add(new PositionsWarnung(z.Nummer, "Rechnung", $"{Name(z)}: Menge × Einzelpreis ({(z.Menge * z.Einzelpreis).ToString("N2", De)}\u00a0€) liegt um eine Größenordnung neben dem Betrag ({z.Gesamt.ToString("N2", De)}\u00a0€) – richtig gelesen?"));
            }
        }

        return warnungen;
    }

    private static string Kuerze(string text)
        => text.Length <= 32 ? text : text[..31] + "…";

    /// <summary>So viel mal über dem mittleren Betrag muss ein Betrag liegen, um als Ausreißer zu gelten.</summary>
    public const decimal AusreisserFaktor = 1000;   // decimal – Dezimalarithmetik, kein Float
    /// <summary>Und so viel mal über dem zweitgrößten Betrag.</summary>
    public const decimal IsolationsFaktor = 10;   // decimal – Dezimalarithmetik, kein Float
    /// <summary>Um mehr als diesen Faktor darf Menge × Einzelpreis nicht vom Betrag abweichen.</summary>
    public const decimal RechenFaktor = 10;   // decimal – Dezimalarithmetik, kein Float

    /// <summary>Wie der Vorgang sonst schon rechnet (deutsch: Tausenderpunkt, Dezimalkomma).</summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Eine Bezeichnung, die nur aus einer Einheit besteht („Stk.“, „m²“).</summary>
    private static readonly Regex NurEinheit = new(
        @"^(stk|st|stck|stück|h|std|stunden?|min|m|lfm|m2|m²|qm|m3|m³|cbm|kg|g|t|l|ltr|psch|pausch|pauschal|pal|ve|pak|pck|kart|rolle|satz|paar|tag|tage|monat|ea|pcs?|pc|unit|units|x)\.?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <param name="Nummer">Die Nummer der Position.</param>
    /// <param name="Bezeichnung">Die gelesene Bezeichnung.</param>
    public readonly record struct Zeile(int Nummer, string Bezeichnung, decimal Menge, decimal Einzelpreis, decimal Gesamt);
}
