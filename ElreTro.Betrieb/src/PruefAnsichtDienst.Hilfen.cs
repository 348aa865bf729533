using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>
/// Implementiert alle Prüf- und Layout-Ansicht-Quellen via Verarbeitung einer einzelnen PDF:
/// Bezahlcode-Muster, Sperrbereiche, Prüfliste, Lesarten, Steuer/Summen, gedruckte Spalten,
/// selektierbare Wörter.
/// </summary>
public sealed partial class PruefAnsichtDienst
    : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle, ILayoutwerkzeugQuelle,
      ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle, IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>Nicht-leere Wörter einer Zeile (für Zeilenblöcke / Gruppenerkennung).</summary>
    internal static IEnumerable<TextWort> NichtLeereWoerter(List<TextWort> zeile)
        => zeile.Where(w => !string.IsNullOrWhiteSpace(w.Text));

    /// <summary>
    /// Wort für Musterabgleich (Bezahlcode): Leerraum, sanfte Trennzeichen (U+00AD) und
    /// Zeilen-Binde-Trennstriche (Wort- bzw. Zeilenende) entfernt.
    /// </summary>
    internal static string MusterWort(string t)
        => Regex.Replace(t, @"[\s\u00ad]|-(?=\s*$)", string.Empty);

    /// <summary>
    /// Text für den Sperrbereich-Abgleich normalisieren: nur Buchstaben und Ziffern in
    /// Kleinschreibung. Unterschiede in Leerzeichen, Umbruch- und Trennzeichen sowie
    /// Groß-/Kleinschreibung sind so bedeutungslos.
    /// </summary>
    internal static string SperrbereichText(string text)
        => new((text ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Numerischen Wert einer Korrektur lesen (ohne lokale Formate).</summary>
    internal static decimal? KorrekturWert(PositionsAenderung? a)
        => a?.Wert != null
           && decimal.TryParse(a.Wert, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d : null;

    /// <summary>Jüngste Korrektur eines Feldes innerhalb einer Korrekturgruppe.</summary>
    internal static PositionsAenderung? JuengsteKorrektur(IEnumerable<PositionsAenderung> gruppe, string feld)
        => gruppe.LastOrDefault(a => a.Feld == feld);

    /// <summary>Dezimal ohne lokale Formate formatieren (Kulturregel).</summary>
    internal static string Invariant(decimal d)
        => d.ToString(CultureInfo.InvariantCulture);

    /// <summary>Anzahl der Zuschläge, Abzüge und Vorauszahlungen der Rechnung.</summary>
    internal static int ZuUndAbschlagAnzahl(VerarbeitungsErgebnis e)
        => e.Rechnung.Zuschlaege.Count + e.Rechnung.Abzuege.Count + e.Rechnung.Vorauszahlungen.Count;
}
