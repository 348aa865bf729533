using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

public sealed partial class PruefAnsichtDienst : IBezahlCodeQuelle, IPruefQuelle, ISperrbereichQuelle,
    ILayoutwerkzeugQuelle, ISteuerUndSummenQuelle, IGedruckteSpaltenQuelle, ILesartenQuelle,
    IZuKlaerenQuelle, INachbauQuelle
{
    /// <summary>Deutsche Zahlen- und Datumsschreibweise der Anzeige.</summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Die Muster zu Wortfolgen, einmal gebaut.</summary>
    private static readonly ConcurrentDictionary<string, Regex> MusterCache = new(StringComparer.Ordinal);

    /// <summary>Die zuletzt ermittelten Hinweise auf frühere Fassungen je Firma und Belegname.</summary>
    private static readonly ConcurrentDictionary<string, (DateTime Zeit, string Hinweis)> FruehereFassungen = new(StringComparer.Ordinal);

    /// <summary>Die Meldung, wenn ohne erkannten Kunden nichts gespeichert werden kann.</summary>
    private static readonly IReadOnlyList<string> KundeNichtErkannt =
        ["Der Kunde wurde auf dem Beleg nicht erkannt – die Angaben bitte unter „Kunden“ eintragen."];

    /// <summary>Ein Geldbetrag in deutscher Schreibweise, auch mit Euro-Zeichen oder Minus dahinter.</summary>
    private static readonly Regex GeldBetrag = new(@"^-?€?\s?-?(\d{1,3}(\.\d{3})+|\d+),\d{2}\s?€?-?$", RegexOptions.CultureInvariant);

    /// <summary>Ein Wort, das ein Betrag ist (deutsch oder mit Dezimalpunkt).</summary>
    private static readonly Regex Betragswort = new(@"^-?€?(\d{1,3}([.,]\d{3})+|\d+)[.,]\d{2}€?-?$", RegexOptions.CultureInvariant);

    /// <summary>Ein deutscher Betrag: Tausenderpunkte, Dezimalkomma.</summary>
    private static readonly Regex DeutscherBetrag = new(@"^-?(\d{1,3}(\.\d{3})+|\d+),\d{2}-?$", RegexOptions.CultureInvariant);

    /// <summary>Ein Betrag mit Dezimalpunkt (englische Schreibweise).</summary>
    private static readonly Regex PunktBetrag = new(@"^-?(\d{1,3}(,\d{3})+|\d+)\.\d{2}-?$", RegexOptions.CultureInvariant);

    /// <summary>Eine ganze Zahl ohne Komma.</summary>
    private static readonly Regex GanzeZahl = new(@"^-?\d+$", RegexOptions.CultureInvariant);

    /// <summary>Ein Wort der Umsatzsteuer.</summary>
    private static readonly Regex SteuerWort = new(@"\b(USt|MwSt|Mehrwertsteuer|Umsatzsteuer|Steuer|VAT)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Rundung oder Skonto – keine Zuschläge, sondern Zahlungsbedingungen.</summary>
    private static readonly Regex RundungSkontoWort = new(@"(Rundung|gerundet|Skonto)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Ein Datum in einem Feldwert.</summary>
    private static readonly Regex DatumImFeld = new(@"\b\d{1,2}\.\d{1,2}\.(\d{4}|\d{2})\b", RegexOptions.CultureInvariant);

    /// <summary>Ein Datum im Text, mit oder ohne Jahr.</summary>
    private static readonly Regex DatumImText = new(@"\b(\d{1,2})\.(\d{1,2})\.(\d{4}|\d{2})?", RegexOptions.CultureInvariant);

    /// <summary>Eine Positionsnummer am Zeilenanfang („3“, „3.“, „3)“, „003“).</summary>
    private static readonly Regex PositionsNummerVorn = new(@"^\d{1,4}[.)]?", RegexOptions.CultureInvariant);

    /// <summary>
    /// Die Felder, denen eine unbeachtete Angabe im Kopf zugeordnet werden kann, mit den Arten
    /// ihrer Werte und dem Wort ihrer Beschriftung.
    /// </summary>
    private static readonly IReadOnlyList<(AngabenZiel Ziel, AngabenArt[] Art, Regex Wort)> Ziele =
    [
        (new AngabenZiel("Faelligkeit", "Fälligkeit", LexikonRolle.Faelligkeit), [AngabenArt.Datum],
            new Regex(@"(f(ä|ae)llig|zahlbar|zahlungsziel)", RegexOptions.IgnoreCase)),
        (new AngabenZiel("LieferDatum", "Leistungsdatum", LexikonRolle.Lieferdatum), [AngabenArt.Datum],
            new Regex(@"(liefer|leistung)", RegexOptions.IgnoreCase)),
        (new AngabenZiel("KundenNummer", "Kundennummer", LexikonRolle.Kundennummer), [AngabenArt.Nummer, AngabenArt.Text],
            new Regex(@"(kunden|kd)[\s.-]*(nr|nummer)", RegexOptions.IgnoreCase)),
        (new AngabenZiel("BestellReferenz", "Bestellreferenz", LexikonRolle.Bestellreferenz), [AngabenArt.Nummer, AngabenArt.Text],
            new Regex(@"(bestell|ihre\s+zeichen|ihr\s+auftrag)", RegexOptions.IgnoreCase)),
        (new AngabenZiel("AuftragsNummer", "Auftragsnummer", LexikonRolle.Auftragsnummer), [AngabenArt.Nummer, AngabenArt.Text],
            new Regex(@"auftrag", RegexOptions.IgnoreCase)),
        (new AngabenZiel("LieferscheinNummer", "Lieferschein", LexikonRolle.Lieferscheinnummer), [AngabenArt.Nummer, AngabenArt.Text],
            new Regex(@"lieferschein", RegexOptions.IgnoreCase)),
    ];

    /// <summary>Die Wörter einer Zeile als ein Text.</summary>
    private static string ZeilenText(List<TextWort> zeile)
        => string.Join(" ", zeile.Select(w => w.Text.Trim()).Where(t => t.Length > 0));

    /// <summary>
    /// Prüft eine Fundstelle gegen die gemeldete Lage: ein Betrag muss auf der gemeldeten Seite
    /// stehen; ohne Seite gilt jede Fundstelle.
    /// </summary>
    private static Markierung? Pruefen(Markierung? fund, ExtrahierterWert wert, bool betrag)
    {
        if (fund is null)
            return null;
        // Amounts often repeat (net in the table and in the totals), so a match on another page
        // than the reported one is not taken.
        return betrag && wert.Seite > 0 && fund.Seite != wert.Seite ? null : fund;
    }

    /// <summary>Eine Position oder Summe des Ergebnisses steht auf dieser Zeile.</summary>
    private static bool Gelesen(VerarbeitungsErgebnis ergebnis, List<TextWort> zeile)
        => zeile.Count > 0 && ergebnis.PositionsZeilen.Any(p => p.Seite == zeile[0].Seite && Math.Abs(p.Y - zeile[0].Y) < 2.5);

    /// <summary>Das Wort ist eine der gelesenen Summen (Netto, Steuer, Gesamt).</summary>
    private static bool IstGeleseneSumme(VerarbeitungsErgebnis ergebnis, TextWort wort)
        => new[] { RegionRolle.NettoSumme, RegionRolle.SteuerSumme, RegionRolle.BruttoSumme }
            .Any(r => ergebnis.ExtrahierteWerte.TryGetValue(r, out var w)
                      && w.Seite == wort.Seite && Math.Abs(w.Y - wort.Y) < 2.5);

    /// <summary>Die Zeile liest das Layout schon als Summenzeile (Zuschlag, Abzug oder Teilsumme).</summary>
    private static bool IstSummenzeile(VerarbeitungsErgebnis ergebnis, List<TextWort> zeile)
    {
        var text = ZeilenText(zeile);
        var vorlage = ergebnis.VerwendetesTemplate;
        return vorlage is not null
               && ((vorlage.SummenzeilenRegeln?.Any(r => r.Beschriftung.Length > 0 && text.Contains(r.Beschriftung, StringComparison.OrdinalIgnoreCase)) ?? false)
                   || (vorlage.SummenzeilenZuordnungen?.Any(r => r.Beschriftung.Length > 0 && text.Contains(r.Beschriftung, StringComparison.OrdinalIgnoreCase)) ?? false));
    }

    /// <summary>
    /// Die Summe mit diesem Schlüssel setzt das Layout aus Teilzeilen zusammen – dann darf eine
    /// Zeile an ihrer Stelle trotzdem ein Zu- oder Abschlag sein.
    /// </summary>
    private bool AusTeilen(WartenderBeleg beleg, string schluessel)
    {
        var art = schluessel switch
        {
            "NettoSumme" => SummenzeilenArt.TeilNetto,
            "SteuerSumme" => SummenzeilenArt.TeilSteuer,
            _ => (SummenzeilenArt?)null,
        };
        return art is not null
               && LadeVorlageWieGelesen(beleg).Vorlage?.SummenzeilenZuordnungen?.Any(z => z.Art == art) == true;
    }

    /// <summary>Ein Positionsfeld von Hand setzen – nur für diesen Beleg, im Korrektur-Protokoll.</summary>
    private static void SetzePositionsFeld(WartenderBeleg beleg, PruefPosition position, string feld, string wert)
        => BelegKorrekturen.FuegePositionsAenderungHinzu(beleg.PdfPfad, new PositionsAenderung
        {
            Operation = PositionsOperation.SetzeWert, Id = position.Id, Feld = feld, Wert = wert,
        }, a => a.Operation == PositionsOperation.SetzeWert && a.Id == position.Id && a.Feld == feld);

    /// <summary>
    /// Der Rang einer Position aus dem Protokoll: steht sie hinter einer anderen, dahinter;
    /// <c>null</c>, wenn das Protokoll nichts dazu sagt.
    /// </summary>
    private static double? RangAusProtokoll(PruefPosition p, int i, IReadOnlyList<PruefPosition> positionen,
        IReadOnlyList<PositionsAenderung> protokoll, IReadOnlyDictionary<string, double> schluessel)
    {
        var eintrag = protokoll.LastOrDefault(a => a.Id == p.Id && a.Nach is not null && schluessel.ContainsKey(a.Nach));
        if (eintrag is not null)
            return schluessel[eintrag.Nach!];
        // Without an entry the position follows its predecessor in the list, if that one is placed.
        return i > 0 && schluessel.TryGetValue(positionen[i - 1].Id, out var vorher) ? vorher : null;
    }

    /// <summary>
    /// Die Auswege, die nur diesen Beleg betreffen: „ist doch eine Rechnung“ bei einer Kopie oder
    /// einem anderen Beleg, „ohne Mandatsdaten“ bei fehlenden Lastschriftangaben.
    /// </summary>
    private static IEnumerable<AktionsAngebot> AuswegeNurDieserBeleg(HaltGrund halt, ProfilBetrieb? betrieb)
    {
        if (halt.Enthaelt(HaltArt.Kopie) || halt.Enthaelt(HaltArt.KeinRechnungsbeleg))
            yield return new AktionsAngebot(BelegAktion.IstDochRechnung,
                "Ist doch eine Rechnung – Nur dieser Beleg",
                "Der Beleg wird als Rechnung gelesen (keine Kopie, kein Angebot). Gilt nur für diesen Beleg.",
                "Ist doch eine Rechnung");
        if (halt.Enthaelt(HaltArt.Mandat))
            yield return new AktionsAngebot(BelegAktion.OhneMandatsdaten,
                "Ohne Mandatsdaten erstellen – Nur dieser Beleg",
                "Die E-Rechnung entsteht ohne Gläubiger-ID und Mandatsreferenz; der Kunde zahlt dann nicht per Lastschrift aus dieser Rechnung.",
                "Ohne Mandatsdaten");
    }

    /// <summary>Die Aktion einer Zeilenregel als Text für die Anzeige.</summary>
    internal static string ZeilenRegelText(PositionsRegelAktion aktion) => aktion switch
    {
        PositionsRegelAktion.KeinePosition => "keine Position",
        PositionsRegelAktion.ZurPositionDarueber => "Text zur Position darüber",
        PositionsRegelAktion.TextZurPositionDarunter => "Text zur Position darunter",
        PositionsRegelAktion.Zuschlag => "als Rabatt/Zuschlag",
        PositionsRegelAktion.LangtextZeileWeglassen => "Langtextzeile weglassen",
        PositionsRegelAktion.BetragloseUebernehmen => "Zeilen ohne Betrag als Position",
        PositionsRegelAktion.PauschaleUebernehmen => "Pauschale als Position",
        PositionsRegelAktion.BetragszeilenUebernehmen => "Betragszeilen als Position",
        PositionsRegelAktion.MengeMalPreisToleranz => "Menge × Preis mit Rundung",
        PositionsRegelAktion.OhnePositionstabelle => "ohne Positionstabelle",
        PositionsRegelAktion.LangtextZeileBehalten => "Langtextzeile behalten",
        PositionsRegelAktion.ZeileUeberspringen => "Zeile überspringen",
        PositionsRegelAktion.ZeileAlsRabatt => "Zeile als Rabatt",
        PositionsRegelAktion.ZeileAlsZuschlag => "Zeile als Zuschlag",
        PositionsRegelAktion.SteuerschluesselAntworten => "Steuerschlüssel beantwortet",
        PositionsRegelAktion.WeitereSteuerschluessel => "weitere Steuerschlüssel",
        PositionsRegelAktion.TelekomKopfUeberschreiben => "Kopfzeile als Bezeichnung",
        PositionsRegelAktion.UebersetzungZeile => "Übersetzungszeile zur Position",
        _ => aktion.ToString(),
    };
}
