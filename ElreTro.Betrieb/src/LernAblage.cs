/*
 * Turns one review view into the list of things a layout can learn from a correction, and keeps
 * the user's choices for them across refreshes. Aktualisiere rebuilds the list through Baue and
 * drops comparison results that no longer fit, while explicit ticks and company-wide marks stay.
 * Every entry is identified by a string key built from its kind and content, so the same
 * correction seen again maps to the same choice. Whether an entry is ticked combines an explicit
 * choice, a default tied to NeuesLayout, and a comparison result stored through SetzeAbgleich; a
 * comparison with Moeglich false always removes the tick.
 */
using ElreTro.Core;
using ElreTro.Extraction;
using ElreTro.Pipeline;

namespace ElreTro.Betrieb;

/// <summary>Welche Teile einer Korrektur fürs Layout gemerkt werden sollen.</summary>
public sealed class LernAblage
{
    /// <summary>
    /// Has the same form as the keys Baue gives layout rules ("Regel|" plus the rule key), so it is
    /// the key of a layout rule whose key is "Tabelle".
    /// </summary>
    public const string TabellenSchluessel = "Regel|Tabelle";

    /// <summary>
    /// Fixed keys for the entries that Baue adds at most once per build.
    /// </summary>
    internal const string OhnePositionstabelleSchluessel = "Layout|OhnePositionstabelle";
    internal const string BetragloseSchluessel = "Layout|BetragloseUebernehmen";
    internal const string BezahlCodeSchluessel = "Layout|BezahlCode";

    public const string BetragloseText =
        "Zeilen mit Positionsnummer, aber ohne Betrag künftig als Position übernehmen (0,00 €)";

    public const string OhnePositionstabelleText =
        "Belege dieses Layouts ohne Positionstabelle lesen (Rechnungsbetrag als eine Position)";

    /// <summary>
    /// Ob das Layout noch lernt. Dann kommen Einträge mit Haken, außer der Abgleich zeigt,
    /// dass das Layout sie anders liest.
    /// </summary>
    public bool NeuesLayout { get; private set; }
    /// <summary>
    /// Explicit choices per key. Aktualisiere never clears them, so a choice also holds after a
    /// layout change.
    /// </summary>
    private readonly Dictionary<string, bool> _haken = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys marked company-wide. SetzeFirmenweit only adds keys of entries that allow it.
    /// </summary>
    private readonly HashSet<string> _firmenweit = new(StringComparer.Ordinal);
    /// <summary>
    /// Comparison results per key, kept only for the current layout and the current entries.
    /// </summary>
    private readonly Dictionary<string, AblageAbgleich> _abgleich = new(StringComparer.Ordinal);

    public IReadOnlyList<AblageEintrag> Eintraege => _eintraege;
    public string Layout { get; private set; } = string.Empty;
    private IReadOnlyList<AblageEintrag> _eintraege = [];

    public void Aktualisiere(PruefAnsicht ansicht)
    {
        ArgumentNullException.ThrowIfNull(ansicht);
        // A different Vorlage discards all comparisons, while a repeated call with the same
        // Vorlage keeps those whose key is still listed.
        if (!string.Equals(Layout, ansicht.Vorlage, StringComparison.Ordinal))
        {
            _abgleich.Clear();
            Layout = ansicht.Vorlage;
        }

        NeuesLayout = ansicht.LayoutLernt;
        // An empty layout name gives no entries, which also makes Titel empty.
        _eintraege = Layout.Length > 0 ? Baue(ansicht) : [];
        var schluessel = _eintraege.Select(e => e.Schluessel).ToHashSet(StringComparer.Ordinal);
        // The stale keys are copied into a list first, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (var alt in _abgleich.Keys.Where(k => !schluessel.Contains(k)).ToList())
            _abgleich.Remove(alt);
    }

    /// <summary>
    /// Builds the entries in a fixed order: field positions, word meanings, label mappings,
    /// position rules, then the single layout flags and the layout rules. The first four groups
    /// skip keys already present, and the later groups add without that check.
    /// </summary>
    private static List<AblageEintrag> Baue(PruefAnsicht ansicht)
    {
        var eintraege = new List<AblageEintrag>();
        foreach (var aenderung in ansicht.Aenderungen.Where(IstGezeigteStelle))
        {
            var feld = ansicht.Felder.FirstOrDefault(f => f.Schluessel == aenderung.Feld);
            // Changes whose field has no position on the receipt or only a blank value give no
            // entry.
            if (feld?.Stelle == null || string.IsNullOrWhiteSpace(feld.Wert)) continue;
            // The value is trimmed, so a field "Nummer" with " 42 " or "42" gives the same key
            // "Stelle|Nummer|42" and only one entry.
            var schluessel = "Stelle|" + feld.Schluessel + "|" + feld.Wert.Trim();
            if (eintraege.Any(e => e.Schluessel == schluessel)) continue;
            // For the customer name the title leaves out the value.
            var titel = feld.Schluessel == "Kundenname"
                ? feld.Bezeichnung + ": künftig so lesen wie hier bestätigt"
                : feld.Bezeichnung + " „" + Kurz(feld.Wert) + "“ künftig an dieser Stelle lesen";
            eintraege.Add(new AblageEintrag(schluessel, AblageArt.Stelle, titel,
                feld.Schluessel, feld.Wert, feld.Stelle));
        }

        foreach (var vorschlag in ansicht.BedeutungsVorschlaege)
        {
            var schluessel = "Wort|" + vorschlag.Label.Trim() + "|" + vorschlag.Rolle;
            if (eintraege.Any(e => e.Schluessel == schluessel)) continue;
            eintraege.Add(new AblageEintrag(schluessel, AblageArt.Wort,
                "Wort „" + vorschlag.Label.Trim() + "“ heißt " + RollenText(vorschlag.Rolle),
                vorschlag.Rolle.ToString(), vorschlag.Label.Trim(), null, vorschlag));
        }

        foreach (var zuordnung in ansicht.AngabenZuordnungen)
        {
            var schluessel = "Angabe|" + zuordnung.Beschriftung + "|" + zuordnung.Ziel.Rolle;
            if (eintraege.Any(e => e.Schluessel == schluessel)) continue;
            eintraege.Add(new AblageEintrag(schluessel, AblageArt.Beschriftung,
                BeschriftungText(zuordnung), zuordnung.Ziel.Feld, zuordnung.Beschriftung,
                zuordnung.Stelle, Angabe: zuordnung));
        }

        // Hidden positions never become rules.
        foreach (var aktion in ansicht.PositionsAktionen.Where(a => a.Aktion != PositionsKorrekturAktion.Ausblenden))
        {
            var position = ansicht.Positionen.FirstOrDefault(p => p.Nummer == aktion.Nummer);
            // Positions added by hand, and positions without a recognisable start in their
            // Bezeichnung, are skipped because the rule keys on that start.
            if (position == null || position.Herkunft == PositionsHerkunft.Neu) continue;
            var anfang = PositionsRegeln.Anfang(position.Bezeichnung);
            if (anfang == null) continue;
            var schluessel = "Position|" + aktion.Aktion + "|" + anfang;
            if (eintraege.Any(e => e.Schluessel == schluessel)) continue;
            eintraege.Add(new AblageEintrag(schluessel, AblageArt.Positionsregel,
                "Zeilen, die mit „" + anfang + "“ beginnen, künftig " + PositionsRegelText(aktion.Aktion),
                aktion.Aktion.ToString(), anfang, null));
        }

        // Offered only when the layout does not already read without a position table and the
        // correction touched this flag.
        if (!ansicht.OhnePositionstabelleImLayout
            && ansicht.Aenderungen.Any(a => a.Feld == "OhnePositionstabelle"))
        {
            eintraege.Add(new AblageEintrag(OhnePositionstabelleSchluessel,
                AblageArt.OhnePositionstabelle, OhnePositionstabelleText,
                "OhnePositionstabelle", "ja", null));
        }

        // Offered only when the layout does not already take over lines without an amount and at
        // least one printed line was set to amount 0.
        if (!ansicht.BetragloseImLayout
            && ansicht.PositionsAenderungen.Any(IstBetraglosUebernommen))
        {
            eintraege.Add(new AblageEintrag(BetragloseSchluessel, AblageArt.BetragloseUebernehmen,
                BetragloseText, "BetragloseUebernehmen", "ja", null));
        }

        if (ansicht.BezahlCodePlatzAmBeleg is { } platz)
        {
            eintraege.Add(new AblageEintrag(BezahlCodeSchluessel, AblageArt.BezahlCodePlatz,
                PruefAnsichtDienst.BezahlCodePlatzText(platz), "BezahlCode",
                new BezahlCodeBeleg(false, platz).Wert, null));
        }

        foreach (var regel in ansicht.LayoutRegelnAmBeleg)
        {
            eintraege.Add(new AblageEintrag("Regel|" + regel.Schluessel, AblageArt.Layoutregel,
                regel.Text, regel.Art.ToString(), regel.Schluessel, null, Regel: regel));
        }

        return eintraege;
    }

    /// <summary>Eine gedruckte Zeile, die mit dem Betrag 0 übernommen wurde.</summary>
    internal static bool IstBetraglosUebernommen(PositionsAenderung a)
    {
        // Counts only a SetzeWert change on a printed line whose "Betrag" parses to exactly 0. A
        // missing, unparsable or non-zero amount does not count.
        return a.Operation == PositionsOperation.SetzeWert
            && a.Gedruckt != null
            && a.Werte != null
            && a.Werte.TryGetValue("Betrag", out var wert)
            && RechnungsExtraktor.TryParseDezimal(wert, out var betrag)
            && betrag == 0m;
    }

    internal static string PositionsRegelText(PositionsKorrekturAktion aktion)
    {
        // Every action other than the two named gets the discount or surcharge text.
        return aktion switch
        {
            PositionsKorrekturAktion.LangtextNachOben => "als Langtext zur Position darüber",
            PositionsKorrekturAktion.KeinePosition => "weglassen (keine Position)",
            _ => "als Rabatt/Zuschlag",
        };
    }

    public static bool IstGezeigteStelle(BelegAenderung a)
    {
        // The change must concern a field, its text must end with "im Beleg gezeigt", and header
        // fields are excluded.
        return a.Art == AenderungsArt.Feld
               && a.Text.EndsWith("im Beleg gezeigt", StringComparison.Ordinal)
               && !KlickKorrektur.IstKopfFeld(a.Feld);
    }

    public static string BeschriftungText(AngabenZuordnung z)
        => "„" + z.Beschriftung + "“ heißt " + z.Ziel.Name;

    private static string Kurz(string wert)
    {
        var einzeilig = wert.Replace('\n', ' ').Trim();
        // The result is at most 40 characters long: a 50-character value becomes its first 39
        // characters plus "…".
        return einzeilig.Length <= 40 ? einzeilig : einzeilig[..39] + "…";
    }

    /// <summary>
    /// Unnamed roles fall back to the catalogue label, or else to the enum name.
    /// </summary>
    internal static string RollenText(RegionRolle rolle) => rolle switch
    {
        RegionRolle.NettoSumme => "Nettosumme",
        RegionRolle.SteuerSumme => "Umsatzsteuer",
        RegionRolle.BruttoSumme => "Gesamtbetrag",
        _ => FeldKatalog.Feld(rolle.ToString())?.Bezeichnung ?? rolle.ToString(),
    };

    /// <summary>Ob ein bekannter Eintrag einen Haken hat (einmal entschieden gilt für immer).</summary>
    public bool Gewaehlt(AblageEintrag eintrag)
    {
        // A comparison with Moeglich false forces false. A missing comparison does not, and then
        // the explicit choice wins over the default.
        return Abgleich(eintrag) is not { Moeglich: false }
               && (_haken.TryGetValue(eintrag.Schluessel, out var haken) ? haken : Vorgabe(eintrag));
    }

    /// <summary>
    /// Der Haken ohne eigene Wahl: bei neuem Layout gesetzt, außer der Abgleich fand Abweichungen.
    /// </summary>
    private bool Vorgabe(AblageEintrag eintrag)
    {
        // True only for a new layout whose comparison is missing, has no list of differences, or
        // has an empty one.
        return NeuesLayout && Abgleich(eintrag)?.Anders?.Count is not (> 0);
    }

    /// <summary>Wie viele Einträge von Hand geändert wurden (Haken oder Ablage).</summary>
    public int EigeneWahl => _eintraege.Count(e =>
        _haken.TryGetValue(e.Schluessel, out var haken) && haken != Vorgabe(e) || _firmenweit.Contains(e.Schluessel));

    /// <summary>
    /// The choice is stored even when it equals the default, but EigeneWahl only counts choices
    /// that differ from it.
    /// </summary>
    public void Waehle(AblageEintrag eintrag, bool haken) => _haken[eintrag.Schluessel] = haken;

    /// <summary>Der vorbereitete Zustand, ohne Eintragsliste (Sitzung, Tests).</summary>
    public bool Gewaehlt(string schluessel, bool anders)
    {
        // A listed key uses the full logic and ignores anders. Otherwise anders takes the place of
        // the comparison in the default.
        var eintrag = _eintraege.FirstOrDefault(e => e.Schluessel == schluessel);
        return eintrag is not null
            ? Gewaehlt(eintrag)
            : _haken.TryGetValue(schluessel, out var haken) ? haken : NeuesLayout && !anders;
    }

    /// <summary>
    /// Keys that are not listed yet may be stored here too and take effect once an entry with that
    /// key appears.
    /// </summary>
    public void Waehle(string schluessel, bool haken) => _haken[schluessel] = haken;

    public bool Firmenweit(AblageEintrag eintrag) => eintrag.FirmenweitMoeglich && _firmenweit.Contains(eintrag.Schluessel);

    public void SetzeFirmenweit(AblageEintrag eintrag, bool firmenweit)
    {
        // Entries that cannot be company-wide are left unchanged without any signal.
        if (!eintrag.FirmenweitMoeglich) return;
        if (firmenweit) _firmenweit.Add(eintrag.Schluessel);
        else _firmenweit.Remove(eintrag.Schluessel);
    }

    public AblageAbgleich? Abgleich(AblageEintrag eintrag)
        => _abgleich.GetValueOrDefault(eintrag.Schluessel);

    public void SetzeAbgleich(AblageEintrag eintrag, AblageAbgleich abgleich)
        => _abgleich[eintrag.Schluessel] = abgleich;

    /// <summary>Die Einträge, für die noch kein Abgleich vorliegt.</summary>
    public IReadOnlyList<AblageEintrag> OhneAbgleich =>
        _eintraege.Where(e => !_abgleich.ContainsKey(e.Schluessel)).ToList();

    /// <summary>
    /// Die zu merkenden Einträge, die nur durch die Vorgabe einen Haken haben und noch keinen Abgleich.
    /// </summary>
    public IReadOnlyList<AblageEintrag> VorgesetztOhneVergleich =>
        ZuMerken.Where(e => Abgleich(e) == null && !_haken.ContainsKey(e.Schluessel)).ToList();

    /// <summary>Die Einträge, die das Layout um die Erfahrung des Anwenders reicher machen.</summary>
    public IReadOnlyList<AblageEintrag> ZuMerken => _eintraege.Where(e =>
        Gewaehlt(e) && Abgleich(e) is not { Moeglich: false }).ToList();

    /// <summary>
    /// For example, with 5 entries of which 3 are ticked and not blocked, the title reads "(3 von
    /// 5)".
    /// </summary>
    public string Titel => _eintraege.Count == 0
        ? string.Empty
        : $"Fürs Layout merken ({ZuMerken.Count} von {_eintraege.Count})";

    public string Hinweis => NeuesLayout
        ? "Neues Layout: Beim Erstellen lernt es, was einen Haken hat. " +
          "Ohne Haken gilt die Korrektur nur für diesen Beleg."
        : "Beim Erstellen lernt das Layout nur, was Sie hier abhaken. " +
          "Ohne Haken gilt die Korrektur nur für diesen Beleg.";
}
