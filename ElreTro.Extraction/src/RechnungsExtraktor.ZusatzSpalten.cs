/*
 * Provides helpers for reading extra columns of an invoice's line-item table.
 * PositionsZeile.MitGesamt copies a row with a new total. ZusatzSpalten keeps only the column
 * bands whose role SpaltenTyp.IstZusatz accepts. It gathers the words whose X lies inside a band
 * of a given role and writes article number, unit, tax rate, tax code and discounts into a row.
 * ZeilenBefund carries the per-line state that classification fills in, Zeilenklasse names its
 * outcomes, and ZeilenRegelSchalter turns a template's position rules into switches.
 */
using ElreTro.Core;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
    public sealed partial class PositionsZeile
    {
        /// <summary>
        /// Builds a new row instead of changing this one and copies the listed properties across.
        /// BetragGelesen is set to true whatever the source row held.
        /// </summary>
        public PositionsZeile MitGesamt(decimal gesamt) => new(Position, Bezeichnung, Beschreibung, Menge, Einzelpreis, gesamt, Seite, X, Y, NummerAusPdf)
        {
            Steuersatz = Steuersatz, Steuerkennzeichen = Steuerkennzeichen, Preiseinheit = Preiseinheit, Zuschlag = Zuschlag, PreisGelesen = PreisGelesen, BetragGelesen = true, ArtikelNummer = ArtikelNummer, Einheit = Einheit, RabattProzent = RabattProzent, RabattBetrag = RabattBetrag, GedruckterPreis = GedruckterPreis, GedruckteNummer = GedruckteNummer, Merkmale = Merkmale
        };
    }

    /// <summary>
    /// Fuelle relies on the bands kept here and, for tax codes, on the optional code-to-rate map.
    /// </summary>
    private sealed class ZusatzSpalten
    {
        private readonly List<SpaltenBand> _baender;
        private readonly IReadOnlyDictionary<string, decimal>? _kennzeichen;

        private ZusatzSpalten(List<SpaltenBand> baender, IReadOnlyDictionary<string, decimal>? kennzeichen)
        {
            _baender = baender;
            _kennzeichen = kennzeichen;
        }

        /// <summary>
        /// The optional map goes from tax code to rate; without it, tax codes found in a row never
        /// set a rate.
        /// </summary>
        public static ZusatzSpalten Aus(List<SpaltenBand> spalten, IReadOnlyDictionary<string, decimal>? kennzeichen = null) =>
            new(spalten.Where(s => SpaltenTyp.IstZusatz(s.Rolle)).ToList(), kennzeichen);

        public bool Leer => _baender.Count == 0;
        public bool HatArtikel => Hat("Artikelnummer");
        private bool Hat(string rolle) => _baender.Any(b => b.Rolle == rolle);
        /// <summary>
        /// Bounds are inclusive and a band of any role counts, so a midpoint exactly on Von or Bis
        /// is occupied.
        /// </summary>
        public bool Belegt(double mitte) =>
            _baender.Any(b => mitte >= b.Von && mitte <= b.Bis);

        /// <summary>Text aller Wörter in Band <paramref name="rolle"/>, in Spaltenreihenfolge.</summary>
        public string Text(List<(TextWort Wort, double X)> werte, string rolle) =>
            string.Join(" ", werte
                .Where(t => _baender.Any(b => b.Rolle == rolle && t.X >= b.Von && t.X <= b.Bis))
                .OrderBy(t => t.Wort.X)
                .Select(t => t.Wort.Text.Trim())
                .Where(t => t.Length > 0));

        /// <summary>
        /// A role may own several bands, so this can yield more than one pair.
        /// </summary>
        public IEnumerable<(double Von, double Bis)> Baender(string rolle) =>
            _baender.Where(b => b.Rolle == rolle).Select(b => (b.Von, b.Bis));

        /// <summary>Trägt die Zusatzspalten zu einer PositionsZeile ein.</summary>
        public void Fuelle(PositionsZeile zeile, List<(TextWort Wort, double X)> werte)
        {
            // With no extra columns the row is left exactly as it was.
            if (Leer)
            {
                return;
            }

            var artikel = Text(werte, "Artikelnummer");
            if (artikel.Length > 0)
            {
                zeile.ArtikelNummer = artikel;
            }

            var einheit = Text(werte, "Einheit");
            if (einheit.Length > 0)
            {
                // Trailing dots and commas are dropped, so "Stk." becomes "Stk".
                zeile.Einheit = einheit.TrimEnd('.', ',');
            }

            var satz = Zahl(Text(werte, "UstSatz"));
            // Zahl strips "%", so "19 %" gives 19 and is kept. "119" falls outside 0 to 30 and is
            // ignored, as is an unparsable value, which is null.
            if (satz is >= 0 and <= 30)
            {
                zeile.Steuersatz = satz;
            }

            var kennzeichen = NormalisiereKennzeichen(Text(werte, "Steuerkennzeichen"));
            if (kennzeichen.Length > 0)
            {
                zeile.Steuerkennzeichen = kennzeichen;

                // Unbekanntes Kennzeichen kann den Satz nicht herausziehen, also nichts vorgeben.
                satz = SatzFuerKennzeichen(_kennzeichen, kennzeichen);
                // A rate found for the tax code overrides the rate read from the UstSatz column.
                if (satz is not null)
                {
                    zeile.Steuersatz = satz;
                }
            }

            // Both discounts are assigned unconditionally, so an empty column sets them to null
            // and overwrites any earlier value.
            zeile.RabattProzent = Zahl(Text(werte, "RabattProzent"));
            zeile.RabattBetrag = Zahl(Text(werte, "RabattBetrag"));
        }

        private static decimal? Zahl(string text)
        {
            var wert = text.Replace("%", string.Empty).Trim();
            // Empty or unparsable text yields null rather than zero.
            return wert.Length > 0 && TryParseDezimal(wert, out var zahl) ? zahl : null;
        }
    }

    /// <summary>
    /// Index and the word list are fixed at creation; every other property starts at its default
    /// (Werte empty, Klasse Kandidat) and is filled in later.
    /// </summary>
    private sealed class ZeilenBefund(int index, List<TextWort> zeile)
    {
        public int Index { get; } = index;
        public List<TextWort> Zeile { get; } = zeile;
        public List<(TextWort Wort, double X)> Werte { get; set; } = [];
        public Zeilenklasse Klasse { get; set; }
        public bool UnterPosition { get; set; }
        public bool Folgezeile { get; set; }
        public (string Key, string Wert)? Kopf { get; set; }
        public TextWort? Menge { get; set; }
        public TextWort? Einzelpreis { get; set; }
        public TextWort? Gesamt { get; set; }
        public decimal? MengeLautRegel { get; set; }
        public PositionsZeile? Position { get; set; }
        public (string Artikel, string Bezeichnung, double X)? Trennung { get; set; }

        public bool Optional { get; set; }
    }

    /// <summary>Was eine Zeile im Tabellenbereich ist, wie die Klassifizierung sie sieht.</summary>
    private enum Zeilenklasse
    {
        // Kandidat comes first: a fresh ZeilenBefund is a candidate until classified.
        Kandidat,
        Position,
        Positionskopf,
        Gruppentitel,
        Gruppenkopf,
        Artikelfolge,
        Tabellenkopf,
        FolgeseitenRahmen,
        KopfdatenRahmen,
        KurzeZeile,
        OhneMenge,
        OhneBetrag,
        OhneBezeichnung,
        Fliesstext,
        Nullzeile,
        Textzahl,
        PraefixText,
        Zwischensumme,
        Zuschlagszeile,
        Korrekturzeile,
        KeinGeldbetrag
    }

    private readonly record struct ZeilenRegelSchalter(bool OhneMenge, bool JedeBetragszeile, bool Toleranz)
    {
        public static ZeilenRegelSchalter Aus(RechnungTemplate vorlage)
        {
            bool Hat(PositionsRegelAktion a) => vorlage.PositionsRegeln.Any(r => r.Aktion == a);
            // BetragszeilenUebernehmen switches on both OhneMenge and JedeBetragszeile, while
            // PauschaleUebernehmen switches on OhneMenge only.
            var menge = Hat(PositionsRegelAktion.BetragszeilenUebernehmen);
            return new(menge || Hat(PositionsRegelAktion.PauschaleUebernehmen),
                menge, Hat(PositionsRegelAktion.MengeMalPreisToleranz));
        }

        /// <summary>
        /// Yields 2 when OhneMenge is set, otherwise 3.
        /// </summary>
        public int MindestWoerter => OhneMenge ? 2 : 3;
    }
}
