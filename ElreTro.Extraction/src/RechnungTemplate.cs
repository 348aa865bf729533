using System.Text.Json.Serialization;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Ein gelerntes Rechnungs-Layout: die Regionen inkl. Anker, damit die Werte in einer
/// neuen Rechnung gleicher Vorlage automatisch an die richtige Stelle kommen.
/// Das Feld <see cref="Name"/> ist der Bezug zwischen Regionen und den Tags des
/// Rechnungsdeckblatts.
/// </summary>
public sealed class RechnungTemplate
{
    /// <summary>Die FormatVersion, die der Programmstand kennt.</summary>
    public const int BekannteFormatVersion = 12;

    /// <summary>
    /// Die Meldung für eine Layout-Datei aus einer NEUEREN Version. So erkennst du
    /// im Betrieb, dass auf einem anderen PC schon eine neuere Version läuft.
    /// </summary>
    public const string NeuereVersionMeldung =
        "Layout stammt aus neuerer Version: Auf einem anderen PC läuft bereits " +
        "eine neuere Version. Bitte diesen PC aktualisieren – sonst lassen sich " +
        "neuere Layouts hier nur lesen";

    /// <summary>
    /// Beschriftungen, die der ERKENNER selbst setzt und nur er kennt. So kann die
    /// Ansicht sie vom eingetippten Text unterscheiden – sonst würden zwei gleiche
    /// Zeilenanfänge zusammenfallen.
    /// </summary>
    public const string KopfPositionszeilen = "(Zeilen mit Positionsnummer)";
    public const string EndeBetragszeile = "(Betragszeile ohne Beschriftung)";

    /// <summary>
    /// Die FormatVersion der DATEI, wie sie auf dem Datenträger steht – null
    /// heißt 1, wie altes JSON es einliest. Der Programmstand kennt Stufen bis
    /// zur Version 12 (<see cref="FormatStufen"/>); ist das gelesene Layout
    /// NEUER, wird es nur gelesen – sonst nähme dieser PC die neueren
    /// Eigenschaften stillschweigend weg und schriebe sie beim Speichern
    /// ebenso stillschweigend gelöscht zurück.
    /// </summary>
    [JsonPropertyName("FormatVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FormatVersionRoh { get; set; }

    /// <summary>
    /// Die eingetragene Formatversion (1, wenn keine in der Datei steht). Welche
    /// Eigenschaft die Datei ECHT braucht, steht in <see cref="FormatStufen"/> und
    /// <see cref="ErforderlicheFormatVersion"/>.
    /// </summary>
    [JsonIgnore]
    public int FormatVersion
    {
        // A missing value reads as version 1, matching what older JSON deserializes to.
        get => FormatVersionRoh ?? 1;
        // Versions 1 and below are stored as null, so a file that needs no newer format writes no
        // FormatVersion property at all; reading it back still yields 1.
        set => FormatVersionRoh = value <= 1 ? null : value;
    }

    /// <summary>Beim Lesen: das Layout ist neuer als der Programmstand und wird nur gelesen.</summary>
    [JsonIgnore]
    public bool NurLesbar { get; set; }

    /// <summary>Die FormatVersion, mit der die geladene Datei gelesen wurde.</summary>
    [JsonIgnore]
    public int? GeleseneVersion { get; set; }

    /// <summary>
    /// Die Formatversion, die ein Speichern braucht: die höchste Stufe, deren
    /// Eigenschaften die Vorlage nutzt.
    /// </summary>
    public int ErforderlicheFormatVersion()
    {
        // Walks the stages from the highest down, so the first stage whose test passes gives the
        // highest version the layout needs.
        for (int n = FormatStufen.Count - 1; n >= 0; n--)
            if (FormatStufen[n].Nutzt(this)) return FormatStufen[n].Version;
        // Below stage 3 there are only versions 1 and 2: a column with an explicit Typ, a role
        // that is not an old type, or a rule taking amount-less lines forces version 2.
        if (!Spalten.Any(s => s.Typ != null || !SpaltenTyp.IstAlterTyp(s.Rolle))
            && !PositionsRegeln.Any(r => r.Aktion == PositionsRegelAktion.BetragloseUebernehmen))
            return 1;
        // Version 2 needs no stage entry; without any of the old-format features the result is 1.
        return 2;
    }

    /// <summary>
    /// Dieselbe Vorlage im Stand vor der Formatversion <paramref name="version"/> –
    /// alle Eigenschaften dieser und der höheren Stufen sauber zurückgefallen.
    /// Null, wenn es nichts zurückzuschreiben gibt.
    /// </summary>
    public RechnungTemplate OhneFormat(int version,
        System.Text.Json.JsonSerializerOptions optionen)
    {
        // Only versions that have a stage entry are accepted; 1 and 2 throw, because no stage
        // describes them.
        var stufe = FormatStufen.FirstOrDefault(s => s.Version == version)
            ?? throw new ArgumentOutOfRangeException(nameof(version), version, "Keine Format-Stufe");
        // Returns null instead of a copy when the layout uses nothing from this stage, so the
        // caller can tell there is nothing to write down.
        if (!stufe.Nutzt(this)) return null;
        // A JSON round trip gives a deep copy, so the removal steps below change lists and nested
        // objects of the copy and never those of this instance. Properties marked JsonIgnore are
        // not carried over.
        var flach = System.Text.Json.JsonSerializer
            .Deserialize<RechnungTemplate>(
                System.Text.Json.JsonSerializer.Serialize(this, optionen), optionen);
        // die Stufen ab dieser Version entfernen — jede entfernt ihre eigenen
        // Eigenschaften
        for (int n = FormatStufen.Count - 1; n >= 0; n--)
            if (FormatStufen[n].Version >= version)
                FormatStufen[n].Entferne(flach);
        // Recomputed after the removal, so the copy records the version it still needs, which can
        // be lower than the requested one, e.g. 2 or 1.
        flach.FormatVersion = flach.ErforderlicheFormatVersion();
        return flach;
    }

    /// <summary>
    /// The fixed-number wrappers all delegate to OhneFormat; adding a stage needs only a new entry
    /// in FormatStufen.
    /// </summary>
    public RechnungTemplate OhneFormat3(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(3, optionen);

    public RechnungTemplate OhneFormat4(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(4, optionen);

    public RechnungTemplate OhneFormat5(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(5, optionen);

    public RechnungTemplate OhneFormat6(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(6, optionen);

    public RechnungTemplate OhneFormat7(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(7, optionen);

    public RechnungTemplate OhneFormat8(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(8, optionen);

    public RechnungTemplate OhneFormat9(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(9, optionen);

    public RechnungTemplate OhneFormat10(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(10, optionen);

    public RechnungTemplate OhneFormat11(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(11, optionen);

    /// <summary>
    /// Stage 12 is the highest known version, so this removes only the newest stage.
    /// </summary>
    public RechnungTemplate OhneFormat12(System.Text.Json.JsonSerializerOptions optionen) =>
        OhneFormat(BekannteFormatVersion, optionen);

    /// <summary>Ob die Aktion eine der Zeilenregeln ist (Format-Stufe 5).</summary>
    public static bool IstZeilenRegel(PositionsRegelAktion aktion) =>
        aktion is PositionsRegelAktion.ZeileUeberspringen
            or PositionsRegelAktion.ZeileAlsRabatt
            or PositionsRegelAktion.ZeileAlsZuschlag;

    /// <summary>
    /// Shallow copy: lists and nested objects stay shared with the original, so changing them
    /// through the copy also changes the original.
    /// </summary>
    internal RechnungTemplate FlacheKopie() => (RechnungTemplate)MemberwiseClone();

    /// <summary>Die Formularart, aus der die Vorlage gelernt wurde (siehe <see cref="FormularTyp"/>).</summary>
    public FormularTyp Formular { get; set; }

    /// <summary>Welche Art Rechnung diese Vorlage abbildet.</summary>
    public Belegart? Belegart { get; set; }

    /// <summary>
    /// Textbeschriftung der Tabellenkopf-Zeile: den Anker setzen, der diese Zeile
    /// wiedererkennt (<see cref="KopfIstPositionsPraefix"/>).
    /// </summary>
    public string TabellenKopfLabel { get; set; }

    /// <summary>
    /// Steht in <see cref="TabellenKopfLabel"/> der Text einer Positionszeile selbst.
    /// </summary>
    public bool KopfIstPositionsPraefix { get; set; }

    /// <summary>
    /// Textbeschriftung unter der Positionstabelle: nach der letzten Positionszeile
    /// beginnt die Fußzeile.
    /// </summary>
    public string TabellenEndeLabel { get; set; }

    /// <summary>
    /// Wie das Ende der Tabelle aussieht, was die Beschriftung nicht sagt — ohne sie
    /// der Spiegel von <see cref="EndeOhneText"/>. Die Beschriftung bleibt
    /// daneben gespeichert.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TabellenEndeArt? TabellenEnde { get; set; }

    /// <summary>
    /// Bei <see cref="TabellenEndeArt.NachZeilen"/>: WIEVIELE Zeilen das
    /// Tabellen-Ende umfasst.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TabellenEndeZeilen { get; set; }

    /// <summary>Beschriftung am Ende einer Seite zwischen Tabellen-Ende und Fußtext.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string SeitenEndeLabel { get; set; }

    /// <summary>Beschriftung, mit der die Tabelle nach einem Seitenwechsel wieder anfängt.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string FolgeAnfangLabel { get; set; }

    /// <summary>
    /// Was nach einem Seitenwechsel ZWISCHEN Tabellen-Kopf und -Ende kommt.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FolgeseitenArt? Folgeseiten { get; set; }

    /// <summary>Die obere Kante der Fußzeile der Tabelle.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? FusszeileOben { get; set; }

    /// <summary>Die Musterposition.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Musterposition Musterposition { get; set; }

    /// <summary>Der QR-/BezahlCode-Bereich.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BezahlCodePlatz BezahlCode { get; set; }

    /// <summary>
    /// „Tabellen-Ende ohne Text“ ist eine WAHL, nicht Zubehör des Textfelds.
    /// Spiegel der Enum.
    /// </summary>
    [JsonIgnore]
    public bool EndeOhneText =>
        TabellenEnde is TabellenEndeArt.Seitenende or TabellenEndeArt.NachZeilen;

    /// <summary>Das Ende der Tabelle ist GELERNT.</summary>
    [JsonIgnore]
    public bool HatTabellenEnde =>
        EndeOhneText || !string.IsNullOrWhiteSpace(TabellenEndeLabel);

    /// <summary>Ob das Label eine der Beschriftungen ist, die der Erkenner selbst setzt.</summary>
    public static bool IstMarker(string label) =>
        label != null && (label.Trim() == KopfPositionszeilen || label.Trim() == EndeBetragszeile);

    /// <summary>Der Fingerabdruck zum Wiedererkennen der Vorlage.</summary>
    public FingerprintDaten FingerprintDaten { get; set; }

    /// <summary>
    /// Ob die Vorlage fremde Kennungen hinnimmt, die nicht in ihrem Merkmal-Text
    /// stehen.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool FremdeKennungenErlaubt { get; set; }

    /// <summary>
    /// Die Kennungen der Lieferanten, an die dieses Layout gebunden ist.
    /// Leer auf dem eigenen Lernweg.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string> LieferantenKennungen { get; set; }

    /// <summary>Anzeige ZUR Bindung an die Lieferanten.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string LieferantenHinweis { get; set; }

    /// <summary>Ob jeder Beleg dieser Vorlage angezeigt wird.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool JedenBelegZeigen { get; set; }

    /// <summary>
    /// Wie oft die Hand-Kontrolle noch ansteht. Null = sitzt.
    /// </summary>
    public int KontrolleNoch { get; set; }

    /// <summary>Ungeprüft gelernt.</summary>
    public bool Unbestaetigt { get; set; }

    /// <summary>
    /// Das gelernte Bild eines Zählerstands-Blocks: wo welche Zahl der Wertzeile herkommt.
    /// </summary>
    public ZaehlerMerkmale Zaehler { get; set; }

    /// <summary>Gemerkte Summenzeilen des Layouts.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SummenzeilenRegel> SummenzeilenRegeln { get; set; }

    /// <summary>Zugeordnete Summenzeilen.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SummenzeilenZuordnung> SummenzeilenZuordnungen { get; set; }

    /// <summary>Umsatzsteuer aus dem Text: Steuersatz je Steuerkennzeichen und Fallbacksatz.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SteuerRegel SteuerRegel { get; set; }

    /// <summary>
    /// Das Zahlformat der Vorlage: welches Zeichen Tausendertrennzeichen ist.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Zahlformat { get; set; }

    /// <summary>Bereiche der Seite, die nie gelesen werden.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<SperrBereich> Sperrbereiche { get; set; }

    /// <summary>
    /// Der Preis-Schalter: ALLE Preise der Vorlage brutto (true) oder netto (false);
    /// NULL heißt: unentschieden.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PreiseBrutto { get; set; }

    /// <summary>
    /// Je Steuerkennzeichen, das der Lieferant druckt, der zugehörige Steuersatz.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, decimal> Steuerkennzeichen { get; set; }

    /// <summary>
    /// Each list starts out empty rather than null, so the stage tests can call Any and RemoveAll
    /// on them without null checks.
    /// </summary>
    public List<string> ReifeBelege { get; set; } = new();

    public string Name { get; set; } = string.Empty;
    public List<FingerprintEintrag> Fingerprint { get; set; } = new();
    public List<TemplateRegion> Regionen { get; set; } = new();
    public List<SpaltenBand> Spalten { get; set; } = new();
    public List<PositionsRegel> PositionsRegeln { get; set; } = new();

    /// <summary>
    /// Die Format-Stufen — jede neue Eigenschaft, die ältere Programmstände nicht
    /// kennen, hängt hier an. Die Stufe mit der höchsten Version, deren Nutzt-Test
    /// besteht, bestimmt das Mindestformat.
    /// </summary>
    public static readonly IReadOnlyList<FormatStufe> FormatStufen =
    [
        new FormatStufe(3, "ohne Lieferanten-Bindung, „an derselben Stelle“ und vorläufige Regeln",
            t => (t.LieferantenKennungen?.Count ?? 0) > 0
                || t.Regionen.Any(r => r.Typ == RegionTyp.Stelle || r.Vorlaeufig),
            t =>
            {
                // The binding and its display text are removed together, so a downgraded file has
                // no hint left that refers to missing supplier IDs.
                t.LieferantenKennungen = null;
                t.LieferantenHinweis = null;
                // Regions of type Stelle and provisional regions are removed outright, because
                // older versions cannot represent them.
                t.Regionen.RemoveAll(r => r.Typ == RegionTyp.Stelle || r.Vorlaeufig);
            }),
        new FormatStufe(4, "ohne gemerkte Summenzeilen und Steuer des Layouts",
            t => t.SummenzeilenRegeln?.Count > 0 || t.SteuerRegel != null,
            t =>
            {
                // A stage's Entferne must clear exactly what its Nutzt test checks; otherwise
                // OhneFormat would find the stage still in use after removal.
                t.SummenzeilenRegeln = null;
                t.SteuerRegel = null;
            }),
        new FormatStufe(5, "ohne Zahlformat, Preis-Schalter, Steuerkennzeichen, Beträge je Steuersatz, Zeilenregeln und zugeordnete Summenzeilen",
            t => t.Zahlformat != null || t.PreiseBrutto.HasValue
                || t.Steuerkennzeichen?.Count > 0 || t.SteuerRegel?.Befreiungsgrund != null
                || t.SteuerRegel?.Kategorie == Steuerkategorie.Stromsteuer
                || t.Spalten.Any(s => s.Steuersatz.HasValue
                    || s.Rolle == SpaltenTyp.Steuerkennzeichen
                    || s.Rolle == SpaltenTyp.BetragUst)
                || t.SummenzeilenZuordnungen?.Count > 0
                || t.PositionsRegeln.Any(r => IstZeilenRegel(r.Aktion)),
            t =>
            {
                t.Zahlformat = null;
                t.PreiseBrutto = null;
                t.Steuerkennzeichen = null;
                // A tax rule of the electricity-tax category is dropped as a whole; any other rule
                // keeps everything except the exemption reason.
                if (t.SteuerRegel?.Kategorie == Steuerkategorie.Stromsteuer)
                    t.SteuerRegel = null;
                if (t.SteuerRegel != null) t.SteuerRegel.Befreiungsgrund = null;
                // Columns whose role exists only from stage 5 are removed; the remaining columns
                // keep their role and lose only their tax rate.
                t.Spalten.RemoveAll(s => s.Rolle == SpaltenTyp.Steuerkennzeichen
                    || s.Rolle == SpaltenTyp.BetragUst);
                foreach (var s in t.Spalten) s.Steuersatz = null;
                t.SummenzeilenZuordnungen = null;
                t.PositionsRegeln.RemoveAll(r => IstZeilenRegel(r.Aktion));
            }),
        new FormatStufe(6, "ohne Tabellenende ohne Text und Folgeseiten-Regel", t => t.TabellenEnde != null || t.Folgeseiten != null, t =>
        {
            // The line count belongs to the table-end kind, so it is cleared with it even though
            // the stage test does not check it.
            t.TabellenEnde = null;
            t.TabellenEndeZeilen = null;
            t.Folgeseiten = null;
        }),
        new FormatStufe(7, "ohne Musterposition", t => t.Musterposition != null, t => t.Musterposition = null),
        new FormatStufe(8, "ohne „Text gehört zur Position darunter“",
            t => t.PositionsRegeln.Any(r => r.Aktion == PositionsRegelAktion.TextZurPositionDarunter),
            t => t.PositionsRegeln.RemoveAll(r => r.Aktion == PositionsRegelAktion.TextZurPositionDarunter)),
        new FormatStufe(9, "ohne „Layout ohne Positionstabelle“",
            t => t.PositionsRegeln.Any(r => r.Aktion == PositionsRegelAktion.OhnePositionstabelle),
            t => t.PositionsRegeln.RemoveAll(r => r.Aktion == PositionsRegelAktion.OhnePositionstabelle)),
        new FormatStufe(10, "ohne Bereiche, die nie gelesen werden", t => t.Sperrbereiche?.Count > 0, t => t.Sperrbereiche = null),
        new FormatStufe(11, "ohne Tabellenränder je Seite und Fußzeile der Tabelle", t => !TabellenRaender.Aus(t).Leer, t => TabellenRaender.Keine.Setze(t)),
        new FormatStufe(12, "ohne gelernten Aufbau des Adressblocks",
            t => t.Regionen.Any(r => r.NamensAufbau != null),
            t => { foreach (var r in t.Regionen) r.NamensAufbau = null; }),
    ];

    /// <summary>
    /// Absender features and switched-off features are in no stage, so downgrades always keep them.
    /// </summary>
    public List<string> AbsenderMerkmale { get; set; } = new();
    public List<string> AbgeschalteteMerkmale { get; set; } = new();
    public string Herkunft { get; set; } = string.Empty;

    /// <summary>
    /// Nutzt tells whether a layout uses the stage's properties; Entferne clears them in place on
    /// the object it receives.
    /// </summary>
    public sealed record FormatStufe(int Version, string Beschreibung,
        Func<RechnungTemplate, bool> Nutzt, Action<RechnungTemplate> Entferne);
}

/// <summary>
/// Ein Positionszeilen-Sonderfall: beginnt eine Zeile mit diesem Text, bekommt sie
/// immer die Aktion.
/// </summary>
public sealed class PositionsRegel
{
    /// <summary>
    /// The text a position line must start with for the action to apply.
    /// </summary>
    public string Beginnt { get; set; } = string.Empty;
    public PositionsRegelAktion Aktion { get; set; }
}

/// <summary>
/// Vorlagengedächtnis für Zählerstände: welche Zahl der Wertzeile welcher
/// Spalte gehört und wie ihre Pauschale zu vergleichen ist.
/// </summary>
public sealed class ZaehlerMerkmale
{
    /// <summary>
    /// Compares trimmed and case-insensitively, e.g. " status " matches "Status"; a null word
    /// throws.
    /// </summary>
    public bool IstGeraeteWort(string wort) =>
        GeraeteWoerter.Contains(wort.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Die Farben der Zähler (Vorgabe „schwarz“ und „color“).</summary>
    public List<string> Farben { get; set; } = new() { "schwarz", "color" };

    /// <summary>Je Zeilengruppe die Spalten der Wertzeile.</summary>
    public Dictionary<int, List<ZaehlerSpalte>> WertStruktur { get; set; } = new();

    /// <summary>Das Geräte-Wort des Kopfs, nach dem die Zeilen gezählt werden — gelernt.</summary>
    public List<string> GeraeteWoerter { get; set; } = new() { "Status" };

    /// <summary>Die Pauschale-Spalte des Kopfs — der Vergleich gilt nur dort; gelernt.</summary>
    public string PauschaleWort { get; set; } = "Pauschale";

    /// <summary>Die Vertragsnummer-Spalte des Kopfs — gelernt.</summary>
    public string VertragWort { get; set; } = "Vertragsnummer";

    /// <summary>Die Beschriftungen der Wertzeile, die bei der Zuordnung gesucht werden — gelernt.</summary>
    public string NettoWort { get; set; } = "Netto";

    /// <summary>
    /// The label of the final-amount cell searched for in the value line; it is learned like the
    /// other labels.
    /// </summary>
    public string EndbetragWort { get; set; } = "Endbetrag";

    /// <summary>Die Beschriftung der Zählersummen-Zeile — gelernt.</summary>
    public string ZaehlerSummeWort { get; set; } = "Zählersumme";

    /// <summary>In wie vielen Zeilen unter dem Geräte-Text die Vertragsnummer stehen darf — gelernt.</summary>
    public int VertragFenster { get; set; } = 3;
}
