/*
 * Holds the data for reviewing one document as a class whose properties can only be set when it is
 * created. Unset lists default to empty and unset strings to empty text. A few properties are
 * computed on every read from what the creator supplied. The title, the summary, the credit-note
 * flag and the position hints come from Felder. The halt reason comes from Beleg. The position
 * hints come from PruefBewertung.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;
using ElreTro.Pdf;

namespace ElreTro.Betrieb;

public sealed class PruefAnsicht
{
    public IReadOnlyList<VerwaisteAenderung> Verwaiste { get; init; } = [];
    public IReadOnlyList<UebergangeneZeile> UebergangeneZeilen { get; init; } = [];
    public IReadOnlyList<BelegAenderung> Aenderungen { get; init; } = [];
    public string Stand { get; init; } = string.Empty;
    public IReadOnlyList<PositionsWarnung> PlausibilitaetsWarnungen { get; init; } = [];
    public IReadOnlyList<(string Art, decimal Wert)> ZuUndAbschlaege { get; init; } = [];
    public string Grund { get; init; } = string.Empty;
    public string Vorlage { get; init; } = string.Empty;
    public IReadOnlyList<BelegRegel> LayoutRegelnAmBeleg { get; init; } = [];
    public string OhnePositionenGrund { get; init; } = string.Empty;
    public PraegnantePosition? PraegnantePosition { get; init; }
    public LueckenVorschlag? SummenLuecke { get; init; }
    public WartenderBeleg? Beleg { get; init; }
    public bool GutschriftMitMinus { get; init; }
    public decimal? NettoGedruckt { get; init; }
    /// <summary>
    /// Goes through Halt, so with no Beleg the result rests on HaltGrund.Keiner.
    /// </summary>
    public bool NurKontrolle => Halt.Art == HaltArt.NurAnsehen;
    /// <summary>
    /// The null! only silences the compiler's null warning, so an instance created without setting
    /// Ergebnis holds null here.
    /// </summary>
    internal VerarbeitungsErgebnis Ergebnis { get; init; } = null!;
    public bool LayoutLernt { get; init; }
    public bool OhnePositionstabelle { get; init; }
    public bool OhnePositionstabelleImLayout { get; init; }
    public bool BetragloseImLayout { get; init; }
    public BezahlCodePlatz BezahlCodePlatzAmBeleg { get; init; }
    public bool LayoutHatTabelle { get; init; }
    public bool HatSteuerkennzeichen { get; init; }
    public TabellenBild? Tabellenbild { get; init; }
    internal PositionsKennungen? Kennungen { get; init; }
    /// <summary>
    /// Falls back to HaltGrund.Keiner when no Beleg was set.
    /// </summary>
    public HaltGrund Halt => Beleg?.Halt ?? HaltGrund.Keiner;
    /// <summary>
    /// Each read calls PruefBewertung.Bewerte again with this instance, and nothing is cached.
    /// PositionenBittePruefen reads it once more.
    /// </summary>
    public IReadOnlyList<string> PositionsHinweise =>
        PruefBewertung.Bewerte(this, null).PositionsHinweise;
    public bool PositionenBittePruefen => PositionsHinweise.Count > 0;
    /// <summary>
    /// True when any field keyed "Format" has a value containing "381", compared ordinally.
    /// </summary>
    public bool IstGutschrift => Felder.Any(f =>
        f.Schluessel == "Format" && f.Wert.Contains("381", StringComparison.Ordinal));

    public string BelegTitel
    {
        get
        {
            if (IstGutschrift)
            {
                return "GUTSCHRIFT";
            }
            // Takes only the first "Format" field, whereas IstGutschrift checks every one.
            var format = Felder.FirstOrDefault(f => f.Schluessel == "Format")?.Wert;
            // Finds the last " · " separator. For example, "A · Handelsrechnung (B)" gives
            // "Handelsrechnung (B)", which is cut at " (" and returned as "HANDELSRECHNUNG".
            var trenn = format?.LastIndexOf(" · ", StringComparison.Ordinal) ?? -1;
            var name = trenn < 0 ? string.Empty : format![(trenn + 3)..];
            var klammer = name.IndexOf(" (", StringComparison.Ordinal);
            name = (klammer < 0 ? name : name[..klammer]).Trim();
            // Falls back to "RECHNUNG" in these cases: no Format field, no separator, an empty
            // name, or a name containing a comma.
            return name.Length != 0 && !name.Contains(',')
                ? name.ToUpperInvariant()
                : "RECHNUNG";
        }
    }

    public BezahlCodeVorschau? BezahlCode { get; init; }
    public Behebung? Behebung { get; init; }
    public string Zusammenfassung
    {
        get
        {
            var rot = Felder.Count(f => f.Ampel == Ampel.Rot);
            var gelb = Felder.Count(f => f.Ampel == Ampel.Gelb);
            // Checked after counting, but before the colour test, so a review with no fields never
            // reports that all values fit.
            if (Felder.Count == 0)
            {
                return "Keine Werte erkannt.";
            }
            if (rot == 0 && gelb == 0)
            {
                return "Alle erkannten Werte passen.";
            }
            // For example, two red fields and one yellow field give "2 Angaben fehlen oder gehen
            // nicht auf, 1 Angabe bitte ansehen."; fields of other colours are not counted.
            var teile = new List<string>();
            if (rot > 0)
            {
                teile.Add(rot == 1
                    ? "1 Angabe fehlt oder geht nicht auf"
                    : $"{rot} Angaben fehlen oder gehen nicht auf");
            }
            if (gelb > 0)
            {
                teile.Add(gelb == 1
                    ? "1 Angabe bitte ansehen"
                    : $"{gelb} Angaben bitte ansehen");
            }
            return string.Join(", ", teile) + ".";
        }
    }

    public IReadOnlyList<PositionsKorrektur> PositionsAktionen { get; init; } = [];
    public IReadOnlyList<PositionsWerte> PositionsWerte { get; init; } = [];
    public IReadOnlyList<PositionsAenderung> PositionsAenderungen { get; init; } = [];
    public IReadOnlyList<decimal> Steuersaetze { get; init; } = [];
    public int Seitenzahl { get; init; } = 1;
    public double SeitenBreite { get; init; } = 595;
    public double SeitenHoehe { get; init; } = 842;
    public IReadOnlyList<PruefFeld> Felder { get; init; } = [];
    public IReadOnlyList<PruefPosition> Positionen { get; init; } = [];
    public IReadOnlyList<BedeutungsVorschlag> BedeutungsVorschlaege { get; init; } = [];
    public IReadOnlyList<AngabenAngebot> AngabenAngebote { get; init; } = [];
    public IReadOnlyList<AngabenZuordnung> AngabenZuordnungen { get; init; } = [];
    public IReadOnlyList<AktionsAngebot> Aktionen { get; init; } = [];
    public IReadOnlyList<EingabeAnfrage> Eingaben { get; init; } = [];
    public string KundeName { get; init; } = string.Empty;
    public string KundenNummer { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true when the creator does not set it.
    /// </summary>
    public bool AnEigeneFirma { get; init; } = true;

    public string FruehereFassung { get; init; } = string.Empty;
}
