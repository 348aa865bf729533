/*
 * Exposes ZUGFeRD XML export: the overloads without a format default to ZugferdEn16931,
 * ErzeugeXmlBytes counts the call and delegates to ERechnungXml.Standard, and SchreibeXml writes
 * those bytes through DateiSicher. Zahlungsbedingung separately builds the German payment-terms
 * text for an invoice.
 */
using System.Globalization;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Facade for exporting ZUGFeRD invoice XML.
/// </summary>
public sealed class ZugferdXmlGenerator
{
    public static void SchreibeXml(Invoice rechnung, Stammdaten stammdaten, string zielPfad) =>
        SchreibeXml(rechnung, stammdaten, zielPfad, ZugferdFormat.ZugferdEn16931);

    public static void SchreibeXml(Invoice rechnung, Stammdaten stammdaten, string zielPfad, ZugferdFormat format)
    {
        DateiSicher.SchreibeBytes(zielPfad, ErzeugeXmlBytes(rechnung, stammdaten, format));
    }

    public static byte[] ErzeugeXmlBytes(Invoice rechnung, Stammdaten stammdaten) =>
        ErzeugeXmlBytes(rechnung, stammdaten, ZugferdFormat.ZugferdEn16931);

    public static byte[] ErzeugeXmlBytes(Invoice rechnung, Stammdaten stammdaten, ZugferdFormat format)
    {
        Messzaehler.XmlErzeugt();
        return ERechnungXml.Standard.Erzeuge(rechnung, stammdaten, format);
    }

    public static string Zahlungsbedingung(Invoice rechnung)
    {
        List<string> teile = new();
        // With discounts the due-date sentence ends with a plain period; without them it states
        // that no deduction is allowed.
        string abzug = rechnung.Skonti.Count > 0 ? "." : " ohne Abzug.";
        if (rechnung.FaelligkeitsDatum != default)
        {
            // A due date on or before the invoice date yields "Zahlbar sofort" instead of a date.
            teile.Add(rechnung.FaelligkeitsDatum.Date <= rechnung.Datum.Date
                ? "Zahlbar sofort" + abzug
                : $"Zahlbar bis {rechnung.FaelligkeitsDatum:dd.MM.yyyy}" + abzug);
        }
        CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The given wording only applies when discounts exist; with none it is ignored.
        if (rechnung.Skonti.Count > 0 && !string.IsNullOrWhiteSpace(rechnung.SkontoWortlaut))
        {
            // Den vorgegebenen Skonto-Wortlaut unverändert übernehmen.
            teile.Add(rechnung.SkontoWortlaut.Trim());
        }
        else
        {
            foreach (Skonto skonto in rechnung.Skonti)
            {
                // German formatting drops trailing zeros, so 2.5 percent prints as "2,5 %".
                teile.Add(
                    $"{skonto.Prozent.ToString("0.##", de)} % Skonto bei Zahlung innerhalb von {skonto.Tage} Tagen.");
            }
        }
        // Without a due date and without discounts the result is null rather than an empty string.
        if (teile.Count == 0)
        {
            return null;
        }
        string wert = string.Join("\n", teile);
        // Strukturmarker je Skonto mit Tagen und Prozentsatz.
        foreach (Skonto skonto in rechnung.Skonti)
        {
            // Uses invariant two-decimal format: 10 days at 2 percent gives
            // "#SKONTO#TAGE=10#PROZENT=2.00#".
            wert += $"\n#SKONTO#TAGE={skonto.Tage}#PROZENT={skonto.Prozent.ToString("0.00", inv)}#";
        }
        // A trailing newline is only added when markers were appended.
        return rechnung.Skonti.Count > 0 ? wert + "\n" : wert;
    }
}
