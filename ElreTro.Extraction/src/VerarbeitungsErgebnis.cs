/*
 * Holds everything known about one processed input PDF. The constructor fixes the core results:
 * template, match similarity, document type, invoice and validation. The collections start empty
 * and are public for filling. Luecken and Abweichungen are computed anew on each call: they
 * delegate to ExtraktionsErgebnisBuilder and SteuerAufschluesselung, then add notes derived from
 * HoehererEndbetrag and KennzeichenHinweis.
 */
using System.Globalization;

namespace ElreTro.Extraction;

using ElreTro.Core;

/// <summary>
/// Ergebnis der Verarbeitung eines Eingangsbelegs: erkannte Werte, erzeugte Rechnung, Prüfung und Hinweise.
/// </summary>
public sealed class VerarbeitungsErgebnis
{
    /// <summary>Erkannte Werte je Region.</summary>
    public Dictionary<RegionRolle, ExtrahierterWert> ExtrahierteWerte { get; } = [];
    public List<string> ExtraktionsProbleme { get; } = [];
    public List<KonfidenzNachfrage> Nachfragen { get; } = [];
    public List<BedeutungsVorschlag> BedeutungsVorschlaege { get; } = [];
    public HashSet<RegionRolle> AusGenerischemFallback { get; } = [];
    public List<(LexikonRolle Rolle, KopfAngabe Angabe)> GelernteKopfAngaben { get; } = [];

    /// <summary>Ob die Angabe als gelernte Kopfangabe in das Ergebnis einging – sie lässt sich dort rückgängig machen.</summary>
    public bool KannRueckgaengig(KopfAngabe angabe) =>
        GelernteKopfAngaben.Any(g => g.Angabe.Schluessel == angabe.Schluessel);
    public List<string> Luecken()
    {
        var luecken = ExtraktionsErgebnisBuilder.Luecken(
            ExtrahierteWerte, Rechnung, VerwendetesTemplate, Zeilen, OhnePositionstabelle);
        // The printed amount is compared with the absolute gross total plus a 0.05 tolerance, so
        // negative totals on credit notes work too. For example, with a gross total of -119.97, a
        // printed 120.00 stays below 120.02 and adds no gap, while 120.10 adds one.
        if (HoehererEndbetrag is { } endbetrag && endbetrag > Math.Abs(Rechnung.BruttoGesamt) + 0.05m)
        {
            luecken.Add($"Auf dem Beleg steht ein höherer Endbetrag ({endbetrag:0.00}) als der erkannte Gesamtbetrag "
                + $"({Rechnung.BruttoGesamt:0.00}) - fehlt eine Position oder ein Fremdbetrag?");
        }
        return luecken;
    }
    public HashSet<string> KorrekturenOhneZiel { get; } = new(StringComparer.Ordinal);
    public List<GedruckteSteuerZeile> GedruckteSteuer { get; } = [];
    /// <summary>Erkannte Positionszeilen.</summary>
    public List<RechnungsExtraktor.PositionsZeile> PositionsZeilen { get; } = [];
    /// <summary>
    /// Höherer Endbetrag auf dem Beleg, als der erkannte Gesamtbetrag ausweist - meist fehlt eine Position
    /// oder ein Fremdbetrag.
    /// </summary>
    public decimal? HoehererEndbetrag { get; set; }
    public List<UebergangenePosition> UebergangenePositionen { get; } = [];
    public bool OhnePositionstabelle { get; set; }
    public bool PositionenAusBetragszeilen { get; set; }
    internal string? KennzeichenHinweis()
    {
        var kennzeichen = VerwendetesTemplate?.Steuerkennzeichen;
        // Returns null when the template stores no tax codes, or when no recognised position row
        // carries a code.
        if (kennzeichen is not { Count: > 0 } || !PositionsZeilen.Any(p => p.Steuerkennzeichen.Length > 0))
        {
            return null;
        }
        // Nur wenn erkannte Positionszeilen Kennzeichen tragen, sind die gemerkten Sätze steuerrelevant.
        var inhalt = string.Join(", ", kennzeichen.OrderBy(z => z.Key, StringComparer.OrdinalIgnoreCase).Select(z => z.Key + " = " + z.Value.ToString("0.##", CultureInfo.GetCultureInfo("de-DE")) + " %"));
        return "Das Layout rechnet mit gemerkten Steuerkennzeichen (" + inhalt + "). Hat sich ein Steuersatz geändert, die Zuordnung im Prüffenster in der Linse „Tabelle“ unter „Steuerkennzeichen → Satz“ anpassen.";
    }

    public VerarbeitungsErgebnis(string eingangsPdf, RechnungTemplate? verwendetesTemplate,
        double matchAehnlichkeit, BelegartErkennung belegart,
        Invoice rechnung, ValidierungsErgebnis validierung)
    {
        EingangsPdf = eingangsPdf;
        VerwendetesTemplate = verwendetesTemplate;
        MatchAehnlichkeit = matchAehnlichkeit;
        Belegart = belegart;
        Rechnung = rechnung;
        Validierung = validierung;
    }

    /// <summary>Jede Abweichung ist ein Prüfauftrag an den Menschen, nie eine stille Korrektur.</summary>
    public List<ValidierungsFehler> Abweichungen()
    {
        var alle = ExtraktionsErgebnisBuilder.VergleicheSummen(ExtrahierteWerte, Rechnung)
            .Concat(SteuerAufschluesselung.Vergleiche(GedruckteSteuer, Rechnung)).ToList();
        // The tax-code hint is added only when at least one real discrepancy exists, so it never
        // appears as the sole entry.
        if (alle.Count > 0 && KennzeichenHinweis() is { } hinweis)
        {
            alle.Add(new ValidierungsFehler(hinweis, null));
        }
        return alle;
    }

    public string EingangsPdf { get; }
    public RechnungTemplate? VerwendetesTemplate { get; }
    public double MatchAehnlichkeit { get; }
    public BelegartErkennung Belegart { get; }
    public Invoice Rechnung { get; }
    public ValidierungsErgebnis Validierung { get; }
    /// <summary>
    /// May be null and is passed as-is to Luecken; it is set only from inside this assembly.
    /// </summary>
    public IReadOnlyList<List<TextWort>>? Zeilen { get; internal set; }
    public BelegAusschluss? Ausschluss { get; set; }
}
