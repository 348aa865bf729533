using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Extraction;

/// <summary>
/// Erkennt das <b>Fälligkeitsdatum</b> eines Belegs aus seinen Zahlungssätzen.
/// <para>
/// Ein Satz kann über eine Zeilengrenze hinweg umbrechen („…zahlbar ohne Abzug innerhalb 30 Tagen /
/// netto.“); eine kurze, mit Punkt endende Folgezeile wird dann an den Satzanfang gehängt.
/// </para>
/// <para>
/// Ein auf der Zeile stehendes Datum (<c>zahlbar bis 19.02.2014</c>, <c>fällig am 31.01.2010</c>,
/// <c>Fälligkeitsdatum: 08.01.2011</c>) gilt unverändert; relative Angaben wie
/// <c>innerhalb N Tagen</c> zählen ab Rechnungsdatum. Skonto-Teile bleiben unberücksichtigt.
/// </para>
/// </summary>
public static class ZahlungsZielErkenner
{
    /// <summary>Deutsche Kurzdatum-Formate der Sätze (tolerant, führende Null optional).</summary>
    private static readonly string[] DatumFormate = { "dd.MM.yyyy", "d.M.yyyy", "dd.M.yyyy", "d.MM.yyyy" };

    /// <summary>Satzwort für „Zahlung/fällig/Skonto/Abzug/Tage/sofort“-Fragmente.</summary>
    private static readonly Regex ZahlungsWort = new("zahl|f(?:ä|ae|a)llig|skonto|abzug|tage|sofort", RegexOptions.IgnoreCase);

    /// <summary>
    /// Ermittelt das Fälligkeitsdatum, sofern der Beleg eines nennt; sonst <c>null</c>.
    /// </summary>
    /// <param name="zeilen">Zeilen mit Wörtern (PdfPig-Gruppierung).</param>
    /// <param name="rechnungsDatum">Rechnungsdatum; dient der Auflösung relativer Fälligkeiten.</param>
    /// <returns>Das Fälligkeitsdatum, oder <c>null</c>, wenn der Beleg keinen Zahlungssatz mit
    /// Fälligkeit nennt.</returns>
    public static DateTime? Erkenne(IReadOnlyList<List<TextWort>> zeilen, DateTime rechnungsDatum)
    {
        // Sentences are checked in document order; the first one with a due date wins.
        foreach (var text in SatzTexte(zeilen))
        {
            var gefunden = ErkenneAusZeile(text, rechnungsDatum);
            if (gefunden is not null)
            {
                return gefunden.Value;
            }
        }
        return null;
    }

    /// <summary>
    /// Bildet die Belegzeilen zu Text-Zeilen. Ein Satzanfang (<see cref="IstSatzAnfang"/>) nimmt die
    /// unmittelbar folgende Zeile mit, falls <see cref="IstSatzEnde"/> greift.
    /// </summary>
    /// <param name="zeilen">Zeilen mit Wörtern (PdfPig-Gruppierung).</param>
    /// <returns>Text-Zeilen in Belegreihenfolge.</returns>
    public static IReadOnlyList<string> SatzTexte(IReadOnlyList<List<TextWort>> zeilen)
    {
        var saetze = new List<string>();
        for (var i = 0; i < zeilen.Count; i++)
        {
            var text = string.Join(" ", zeilen[i].Select(w => w.Text)).Trim();
            // Nur Zahlungssatz-Anfänge ziehen ihre Folgezeile nach: der Beschreibungs-Schwanz
            // einer Tabellenzeile bliebe sonst am Anfang nächster Zeilen hängen.
            if (i + 1 < zeilen.Count && IstSatzAnfang(text, zeilen[i]) && IstSatzEnde(zeilen[i], zeilen[i + 1]))
            {
                var folge = string.Join(" ", zeilen[i + 1].Select(w => w.Text)).Trim();
                saetze.Add(text + " " + folge);
                // The joined line is consumed so it does not appear again as a sentence of its
                // own.
                i++;
            }
            else
            {
                saetze.Add(text);
            }
        }
        return saetze;
    }

    /// <summary>
    /// Eine Zeile mit Zahlungsvermerk, die nicht mit einem Satzzeichen endet.
    /// </summary>
    /// <param name="text">Der Zeilentext.</param>
    /// <param name="zeile">Zeilen-Wörter gruppiert (wie PdfPig sie je Zeile liefert).</param>
    private static bool IstSatzAnfang(string text, List<TextWort> zeile) =>
        zeile.Count > 0 && text.Length > 0 && !".:;!?".Contains(text[^1]) && ZahlungsWort.IsMatch(text);

    /// <summary>
    /// Die Folgezeile schließt den Satz: höchstens zwölf Wörter, das letzte endet mit Punkt,
    /// gleiche Seite und höchstens 2,5 Zeilenhöhen entfernt.
    /// </summary>
    /// <param name="zeile">Zeilen-Wörter des Satzanfangs.</param>
    /// <param name="folge">Zeilen-Wörter der Folgezeile (n+1).</param>
    private static bool IstSatzEnde(List<TextWort> zeile, List<TextWort> folge)
    {
        var inhalt = folge.Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        // Lines on another page, longer than twelve words or without a closing dot do not continue
        // the sentence.
        if (inhalt.Count > 12 || inhalt.Count == 0 || !inhalt[^1].Text.EndsWith('.') || folge[0].Seite != zeile[0].Seite)
        {
            return false;
        }
        // The height is at least 1, so a zero word height does not shrink the allowed gap to
        // nothing.
        var hoehe = Math.Max(zeile.Max(w => w.Hoehe), 1d);
        return Math.Abs(zeile[0].Y - folge[0].Y) <= 2.5 * hoehe;
    }

    /// <summary>
    /// Erkennt ein Fälligkeitsdatum in einem Satz; Skonto-Teile bleiben außen vor.
    /// <para>
    /// Rückgabewert: <c>null</c>, wenn kein Satzfragment mit Fälligkeitssemantik gefunden ist.
    /// </para>
    /// </summary>
    private static DateTime? ErkenneAusZeile(string text, DateTime rechnungsDatum)
    {
        if (text.Length == 0)
        {
            return null;
        }
        // Cash-discount parts are removed first so their day counts and dates are not taken as the
        // due date.
        text = string.Join(", ", SkontoErkenner.Teile(text).Where(t => !SkontoErkenner.IstSkontoTeil(t)));
        if (text.Trim(' ', ',').Length == 0)
        {
            return null;
        }

        var datumMitLabel = Regex.Match(text,
            @"f(?:ä|ae|a)llig(?:keits?(?:datum|termin|tag)?)?\s*:?\s*(?:am\s+)?(\d{1,2}\.\d{1,2}\.\d{4})",
            RegexOptions.IgnoreCase);
        // A labelled due date before the invoice date is ignored here; the verb pattern below may
        // still accept it.
        if (datumMitLabel.Success && TryParseDatum(datumMitLabel.Groups[1].Value, out var fall) &&
            fall >= rechnungsDatum.Date)
        {
            return fall;
        }

        var datumMitVerb = Regex.Match(text,
            @"(?:f[äa]llig|zahlbar)\s+(?:am|bis(?:\s+zum)?)\s+(\d{1,2}\.\d{1,2}\.\d{4})",
            RegexOptions.IgnoreCase);
        if (datumMitVerb.Success && TryParseDatum(datumMitVerb.Groups[1].Value, out var bisDatum))
        {
            // Ein Datum hinter „fällig am“/„zahlbar bis“ ist die Frist, auch wenn es vor dem
            // Rechnungsdatum liegt.
            return bisDatum;
        }

        // „bis“/„Zahlungsziel“ mit Datum zählt nur neben einem Zahlungsvermerk.
        var ziel = Regex.Match(text, @"(?:\bbis\s+(?:zum\s+)?|zahlungsziel\s*:?\s*)(\d{1,2}\.\d{1,2}\.\d{4})", RegexOptions.IgnoreCase);
        // A bare "bis" date counts only next to payment wording, so delivery or period dates are
        // not taken as due dates.
        if (ziel.Success && Regex.IsMatch(text, @"ohne\s+abzug|netto|zahlbar|zahlungs|f[äa]llig|(?:ü|ue)berweis|begleich", RegexOptions.IgnoreCase) &&
            TryParseDatum(ziel.Groups[1].Value, out var zielDatum) && zielDatum >= rechnungsDatum.Date)
        {
            return zielDatum;
        }

        var tage = new List<int>();
        // Day counts of 0 to 365 are accepted; of several counts the largest is used, e.g. "8
        // Tagen 2 % Skonto, 30 Tagen netto" gives 30.
        foreach (Match treffer in Regex.Matches(text, @"(?:binnen|innerhalb)?\s*(\d{1,3})\s*tagen?\b", RegexOptions.IgnoreCase))
        {
            if (int.TryParse(treffer.Groups[1].Value, out var wert) && wert is >= 0 and <= 365)
            {
                tage.Add(wert);
            }
        }
        if (tage.Count > 0)
        {
            // The time of day of the invoice date carries over to the result.
            return rechnungsDatum.AddDays(tage.Max());
        }

        // "sofort" counts only together with due or payable wording, and then the invoice date
        // itself is the due date.
        if (Regex.IsMatch(text, @"sofort", RegexOptions.IgnoreCase) &&
            Regex.IsMatch(text, @"f[äa]llig|zahlbar|abzug", RegexOptions.IgnoreCase))
        {
            return rechnungsDatum;
        }
        return null;
    }

    /// <summary>Liest ein deutsches Kurzdatum.</summary>
    private static bool TryParseDatum(string wert, out DateTime datum) =>
        DateTime.TryParseExact(wert.Trim(), DatumFormate, CultureInfo.InvariantCulture, DateTimeStyles.None, out datum);
}
